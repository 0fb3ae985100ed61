/*
 * Stores and loads a customer's projects in the CustomerProjects table of the shared SQLite
 * database. Every public method calls Initialize first, so the table exists before any query runs,
 * and then opens its own short-lived connection; nothing is kept between calls. Save chooses
 * Insert or Update from the project's Id, and both write local-time text timestamps. Each row
 * points at CustomersV11 through a cascading foreign key, so removing a customer also removes its
 * projects.
 */
using ZalriTia.Models;
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services
{
    public static class CustomerProjectRepository
    {
        /// <summary>
        /// This is read on every access, so it follows whatever DatabaseConfiguration returns at
        /// that moment, including a switch between the demo and the normal database file.
        /// </summary>
        private static string ConnectionString =>
            DatabaseConfiguration.ConnectionString;
        // ==========================================
        // INITIALIZE
        // ==========================================

        public static void Initialize()
        {
            // This runs on every public call. CREATE TABLE IF NOT EXISTS makes repeats a no-op,
            // but it never changes a table that already exists, so columns added to this statement
            // later would not reach databases that already have the table.
            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            using var command =
                connection.CreateCommand();

            // ON DELETE CASCADE only takes effect because the connection string enables
            // ForeignKeys; with it on, deleting a CustomersV11 row deletes that customer's
            // projects too. Dates and timestamps are stored as text and EstimatedAmount as REAL.
            command.CommandText =

                @"CREATE TABLE IF NOT EXISTS CustomerProjects
            (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CustomerId INTEGER NOT NULL,
                ProjectNumber TEXT,
                Title TEXT,
                ProjectType TEXT,
                Status TEXT,
                Location TEXT,
                StartDate TEXT,
                DueDate TEXT,
                EstimatedAmount REAL,
                Notes TEXT,
                CreatedAt TEXT,
                UpdatedAt TEXT,

                FOREIGN KEY(CustomerId)
                    REFERENCES CustomersV11(Id)
                    ON DELETE CASCADE
            );";

            command.ExecuteNonQuery();
        }

        // ==========================================
        // PROJECT NUMBER
        // ==========================================

        public static string GenerateProjectNumber()
        {
            // Makes sure the table exists, then hands number generation to DatabaseNumberService.
            Initialize();
            return DatabaseNumberService.GenerateCustomerProjectNumber();
        }

        // ==========================================
        // LOAD
        // ==========================================

        public static List<CustomerProject>
            GetByCustomerId(int customerId)
        {
            Initialize();

            var list =
                new List<CustomerProject>();

            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            using var command =
                connection.CreateCommand();

            // AUTOINCREMENT ids only grow, so ORDER BY Id DESC puts the most recently inserted
            // project first. An unknown customer id returns an empty list.
            command.CommandText =

                @"SELECT * FROM CustomerProjects
              WHERE CustomerId=$CustomerId
              ORDER BY Id DESC;";

            command.Parameters.AddWithValue(
                "$CustomerId",
                customerId);

            using var reader =
                command.ExecuteReader();

            while (reader.Read())
            {
                // A NULL text column arrives as DBNull, whose ToString gives an empty string, so
                // missing values become "". EstimatedAmount needs its own DBNull check because
                // Convert.ToDecimal throws on DBNull. Convert.ToInt32 narrows SQLite's 64-bit
                // integers to int.
                list.Add(
                    new CustomerProject
                    {
                        Id = Convert.ToInt32(reader["Id"]),
                        CustomerId = Convert.ToInt32(reader["CustomerId"]),
                        ProjectNumber = reader["ProjectNumber"]?.ToString() ?? "",
                        Title = reader["Title"]?.ToString() ?? "",
                        ProjectType = reader["ProjectType"]?.ToString() ?? "",
                        Status = reader["Status"]?.ToString() ?? "",
                        Location = reader["Location"]?.ToString() ?? "",
                        StartDate = reader["StartDate"]?.ToString() ?? "",
                        DueDate = reader["DueDate"]?.ToString() ?? "",
                        EstimatedAmount = reader["EstimatedAmount"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["EstimatedAmount"]),
                        Notes = reader["Notes"]?.ToString() ?? "",
                        CreatedAt = reader["CreatedAt"]?.ToString() ?? "",
                        UpdatedAt = reader["UpdatedAt"]?.ToString() ?? ""
                    });
            }

            return list;
        }

        // ==========================================
        // SAVE
        // ==========================================

        public static void Save(
            CustomerProject project)
        {
            Initialize();

            // A project with Id 0 or below counts as new; any positive Id counts as an existing
            // row.
            if (project.Id <= 0)
                Insert(project);
            else
                Update(project);
        }

        private static void Insert(
            CustomerProject project)
        {
            // Local time in a zero-padded 24-hour format, so these strings sort in time order as
            // plain text. CreatedAt and UpdatedAt get the same value on insert.
            var now =
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            using var command =
                connection.CreateCommand();

            command.CommandText =

                @"INSERT INTO CustomerProjects
            (CustomerId,ProjectNumber,Title,ProjectType,Status,Location,StartDate,DueDate,EstimatedAmount,Notes,CreatedAt,UpdatedAt)
            VALUES
            ($CustomerId,$ProjectNumber,$Title,$ProjectType,$Status,$Location,$StartDate,$DueDate,$EstimatedAmount,$Notes,$CreatedAt,$UpdatedAt);";

            command.Parameters.AddWithValue(
                "$CustomerId",
                project.CustomerId);

            // Null text properties are stored as empty strings, not NULL. If
            // DatabaseIntegrityService has created its partial unique index, a non-blank
            // ProjectNumber that another row already uses makes ExecuteNonQuery throw, while blank
            // numbers may repeat.
            command.Parameters.AddWithValue(
                "$ProjectNumber",
                project.ProjectNumber ?? "");

            command.Parameters.AddWithValue(
                "$Title",
                project.Title ?? "");

            command.Parameters.AddWithValue(
                "$ProjectType",
                project.ProjectType ?? "");

            command.Parameters.AddWithValue(
                "$Status",
                project.Status ?? "");

            command.Parameters.AddWithValue(
                "$Location",
                project.Location ?? "");

            command.Parameters.AddWithValue(
                "$StartDate",
                project.StartDate ?? "");

            command.Parameters.AddWithValue(
                "$DueDate",
                project.DueDate ?? "");

            command.Parameters.AddWithValue(
                "$EstimatedAmount",
                project.EstimatedAmount);

            command.Parameters.AddWithValue(
                "$Notes",
                project.Notes ?? "");

            command.Parameters.AddWithValue(
                "$CreatedAt",
                now);

            command.Parameters.AddWithValue(
                "$UpdatedAt",
                now);

            command.ExecuteNonQuery();
        }

        private static void Update(
            CustomerProject project)
        {
            var now =
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            using var command =
                connection.CreateCommand();

            // CustomerId and CreatedAt are not in the SET list, so an update can neither move a
            // project to another customer nor change its creation time. An Id with no matching row
            // changes nothing and raises no error.
            command.CommandText =

                @"UPDATE CustomerProjects SET
            ProjectNumber=$ProjectNumber,
            Title=$Title,
            ProjectType=$ProjectType,
            Status=$Status,
            Location=$Location,
            StartDate=$StartDate,
            DueDate=$DueDate,
            EstimatedAmount=$EstimatedAmount,
            Notes=$Notes,
            UpdatedAt=$UpdatedAt
            WHERE Id=$Id;";

            command.Parameters.AddWithValue("$Id", project.Id);
            command.Parameters.AddWithValue("$ProjectNumber", project.ProjectNumber ?? "");
            command.Parameters.AddWithValue("$Title", project.Title ?? "");
            command.Parameters.AddWithValue("$ProjectType", project.ProjectType ?? "");
            command.Parameters.AddWithValue("$Status", project.Status ?? "");
            command.Parameters.AddWithValue("$Location", project.Location ?? "");
            command.Parameters.AddWithValue("$StartDate", project.StartDate ?? "");
            command.Parameters.AddWithValue("$DueDate", project.DueDate ?? "");
            command.Parameters.AddWithValue("$EstimatedAmount", project.EstimatedAmount);
            command.Parameters.AddWithValue("$Notes", project.Notes ?? "");
            command.Parameters.AddWithValue("$UpdatedAt", now);

            command.ExecuteNonQuery();
        }

        // ==========================================
        // DELETE
        // ==========================================

        public static void Delete(
            int id)
        {
            Initialize();

            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            using var command =
                connection.CreateCommand();

            // Removes one project by Id; an unknown Id deletes nothing and does not throw.
            command.CommandText =
                @"DELETE FROM CustomerProjects WHERE Id=$Id;";

            command.Parameters.AddWithValue(
                "$Id",
                id);

            command.ExecuteNonQuery();
        }
    }
}
