/*
 * Keeps customer master data in the CustomersV11 table: it creates and upgrades the table,
 * searches customers, saves them with a unique customer number and deletes them. Each public
 * method calls Initialize first and opens its own connection. Save trims the customer number and
 * generates one if needed, rejects duplicates through CustomerNumberExists, then hands off to
 * Insert or Update, which share one parameter builder, AddParameters. Reads go through three small
 * helpers that turn NULL columns into empty strings or zero.
 */
using ZalriTia.Models;
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services
{
    public static class CustomerRepository
    {
        /// <summary>
        /// Evaluated on each use, so every connection follows DatabaseConfiguration's current data
        /// folder and demo-mode choice.
        /// </summary>
        private static string ConnectionString =>
            DatabaseConfiguration.ConnectionString;
        // ==========================================
        // INITIALIZE
        // ==========================================

        public static void Initialize()
        {
            // The folder must exist before the connection opens, because SQLite can create the
            // database file but not a missing parent directory.
            Directory.CreateDirectory(DatabaseConfiguration.AppFolder);

            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            using var command =
                connection.CreateCommand();

            // On a fresh database this creates the full current schema. On an existing table, IF
            // NOT EXISTS leaves the table exactly as it is, which is why Salutation is also added
            // separately below.
            command.CommandText =

                @"CREATE TABLE IF NOT EXISTS CustomersV11 (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CustomerNumber TEXT,
                CompanyName TEXT NOT NULL,
                Salutation TEXT NOT NULL DEFAULT '',
                ContactPerson TEXT,
                Phone TEXT,
                Mobile TEXT,
                Email TEXT,
                Website TEXT,
                Street TEXT,
                ZipCode TEXT,
                City TEXT,
                Country TEXT,
                VatId TEXT,
                TaxNumber TEXT,
                CustomerType TEXT,
                CustomerGroup TEXT,
                PriceGroup TEXT,
                Status TEXT,
                PaymentStatus TEXT,
                PaymentTerm TEXT,
                IsActive INTEGER,
                CreatedBy TEXT,
                LastEditedBy TEXT,
                LastContactDate TEXT,
                TotalProjects INTEGER,
                TotalOffers INTEGER,
                TotalInvoices INTEGER,
                OpenAmount REAL,
                Notes TEXT,
                CreatedAt TEXT,
                UpdatedAt TEXT
            );";

            command.ExecuteNonQuery();

            // This upgrades tables created before Salutation existed. ADD COLUMN with NOT NULL
            // needs a default, and the '' default fills every existing row. On a table that
            // already has the column, SQLite rejects the statement with error code 1 and a
            // duplicate column message; only that case is swallowed, and any other failure still
            // propagates. Because Initialize runs on every call, this attempt repeats each time.
            try
            {
                using var alterCommand =
                    connection.CreateCommand();

                alterCommand.CommandText =
                    @"ALTER TABLE CustomersV11 ADD COLUMN Salutation TEXT NOT NULL DEFAULT '';";

                alterCommand.ExecuteNonQuery();
            }
            catch (SqliteException exception) when
                (exception.SqliteErrorCode == 1 &&
                 exception.Message.Contains("duplicate column",
                     StringComparison.OrdinalIgnoreCase))
            {
                // The column already exists in the current schema.
            }
        }

        // ==========================================
        // CUSTOMER NUMBER
        // ==========================================

        public static string GenerateCustomerNumber()
        {
            // Ensures the table exists, then leaves number generation to DatabaseNumberService.
            Initialize();
            return DatabaseNumberService.GenerateCustomerNumber();
        }

        // ==========================================
        // LOAD
        // ==========================================

        public static List<Customer>
            GetCustomers(
                string search = "")
        {
            Initialize();

            var customers =
                new List<Customer>();

            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            using var command =
                connection.CreateCommand();

            // A blank or whitespace-only search returns every customer, ordered by company name.
            if (string.IsNullOrWhiteSpace(search))
            {
                command.CommandText =
                    @"SELECT * FROM CustomersV11 ORDER BY CompanyName ASC;";
            }
            else
            {
                command.CommandText =

                    @"SELECT * FROM CustomersV11
                  WHERE CompanyName LIKE $s
                     OR CustomerNumber LIKE $s
                     OR ContactPerson LIKE $s
                  ORDER BY CompanyName ASC;";

                // The trimmed text plus % gives a prefix match on any of the three columns: "Ber"
                // finds "Berger Bau" but not "Alt Berger". By default SQLite's LIKE ignores case
                // only for ASCII letters, and a % or _ typed in the search keeps its wildcard
                // meaning.
                command.Parameters.AddWithValue(
                    "$s",
                    search.Trim() + "%");
            }

            using var reader =
                command.ExecuteReader();

            while (reader.Read())
            {
                // Columns are read by name through GetString, GetInt and GetDecimal, so NULLs
                // become "" or 0 instead of throwing. IsActive is true only when the stored value
                // is exactly 1, so a NULL reads as inactive.
                customers.Add(
                    new Customer
                    {
                        Id =
                            GetInt(
                                reader,
                                "Id"),

                        CustomerNumber =
                            GetString(
                                reader,
                                "CustomerNumber"),

                        CompanyName =
                            GetString(
                                reader,
                                "CompanyName"),

                        Salutation =
                            GetString(
                                reader,
                                "Salutation"),

                        ContactPerson =
                            GetString(
                                reader,
                                "ContactPerson"),

                        Phone =
                            GetString(
                                reader,
                                "Phone"),

                        Mobile =
                            GetString(
                                reader,
                                "Mobile"),

                        Email =
                            GetString(
                                reader,
                                "Email"),

                        Website =
                            GetString(
                                reader,
                                "Website"),

                        Street =
                            GetString(
                                reader,
                                "Street"),

                        ZipCode =
                            GetString(
                                reader,
                                "ZipCode"),

                        City =
                            GetString(
                                reader,
                                "City"),

                        Country =
                            GetString(
                                reader,
                                "Country"),

                        VatId =
                            GetString(
                                reader,
                                "VatId"),

                        TaxNumber =
                            GetString(
                                reader,
                                "TaxNumber"),

                        CustomerType =
                            GetString(
                                reader,
                                "CustomerType"),

                        CustomerGroup =
                            GetString(
                                reader,
                                "CustomerGroup"),

                        PriceGroup =
                            GetString(
                                reader,
                                "PriceGroup"),

                        Status =
                            GetString(
                                reader,
                                "Status"),

                        PaymentStatus =
                            GetString(
                                reader,
                                "PaymentStatus"),

                        PaymentTerm =
                            GetString(
                                reader,
                                "PaymentTerm"),

                        IsActive =
                            GetInt(
                                reader,
                                "IsActive") == 1,

                        CreatedBy =
                            GetString(
                                reader,
                                "CreatedBy"),

                        LastEditedBy =
                            GetString(
                                reader,
                                "LastEditedBy"),

                        LastContactDate =
                            GetString(
                                reader,
                                "LastContactDate"),

                        TotalProjects =
                            GetInt(
                                reader,
                                "TotalProjects"),

                        TotalOffers =
                            GetInt(
                                reader,
                                "TotalOffers"),

                        TotalInvoices =
                            GetInt(
                                reader,
                                "TotalInvoices"),

                        OpenAmount =
                            GetDecimal(
                                reader,
                                "OpenAmount"),

                        Notes =
                            GetString(
                                reader,
                                "Notes"),
                        CreatedAt =
                            GetString(
                                reader,
                                "CreatedAt"),

                        UpdatedAt =
                                         GetString(
                                reader,
                                "UpdatedAt")
                    });
            }

            return customers;
        }

        // ==========================================
        // SAVE
        // ==========================================

        public static void Save(
            Customer customer)
        {
            Initialize();
            // This trims the number on the caller's own object, so the caller sees the trimmed or
            // generated value after Save returns; a null number becomes "" first.
            customer.CustomerNumber = (customer.CustomerNumber ?? "").Trim();

            if (string.IsNullOrWhiteSpace(customer.CustomerNumber))
            {
                // A blank number is replaced by a generated one, which then goes through the same
                // duplicate check.
                customer.CustomerNumber = GenerateCustomerNumber();
            }

            // The customer's own row is excluded by Id, so saving it again with the same number
            // passes. For a new customer the excluded Id is 0 or below, which matches no
            // autoincrement row. Example: saving Id 7 with "K-100" fails only if another row holds
            // k-100 in any letter case or with surrounding spaces.
            if (CustomerNumberExists(customer.CustomerNumber, customer.Id))
            {
                // Callers can recognize this case by the exact message text. No row is written.
                throw new InvalidOperationException("CUSTOMER_NUMBER_DUPLICATE");
            }

            if (customer.Id <= 0)
                Insert(customer);
            else
                Update(customer);
        }

        public static bool CustomerNumberExists(
            string customerNumber,
            int excludingCustomerId = 0)
        {
            // Initialize runs even for a blank number, which is then reported as not existing.
            Initialize();

            if (string.IsNullOrWhiteSpace(customerNumber))
            {
                return false;
            }

            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            using var command =
                connection.CreateCommand();

            // Both sides are trimmed and lowercased, and a NULL stored number counts as '', so "
            // k-100 " in the table matches "K-100". This check is stricter than the database's
            // unique index, which compares the raw column and would let k-100 and K-100 coexist.
            // SQLite's LOWER folds only ASCII letters.
            command.CommandText =
                @"SELECT COUNT(*) FROM CustomersV11
                                    WHERE LOWER(TRIM(COALESCE(CustomerNumber,'')))=LOWER(TRIM($Number))
                                      AND Id<>$ExcludedId;";

            command.Parameters.AddWithValue("$Number", customerNumber);
            command.Parameters.AddWithValue("$ExcludedId", excludingCustomerId);

            // COUNT(*) comes back as a 64-bit integer; any count above zero means a clash.
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }

        // ==========================================
        // INSERT
        // ==========================================

        private static void Insert(
            Customer customer)
        {
            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            using var command =
                connection.CreateCommand();

            // Lists every column except Id, which AUTOINCREMENT assigns. Each $name here must
            // match a parameter that AddParameters adds.
            command.CommandText =

                @"INSERT INTO CustomersV11
            (
                CustomerNumber,
                CompanyName,
                Salutation,
                ContactPerson,
                Phone,
                Mobile,
                Email,
                Website,
                Street,
                ZipCode,
                City,
                Country,
                VatId,
                TaxNumber,
                CustomerType,
                CustomerGroup,
                PriceGroup,
                Status,
                PaymentStatus,
                PaymentTerm,
                IsActive,
                CreatedBy,
                LastEditedBy,
                LastContactDate,
                TotalProjects,
                TotalOffers,
                TotalInvoices,
                OpenAmount,
                Notes,
                CreatedAt,
                UpdatedAt
            )
            VALUES
            (
                $CustomerNumber,
                $CompanyName,
                $Salutation,
                $ContactPerson,
                $Phone,
                $Mobile,
                $Email,
                $Website,
                $Street,
                $ZipCode,
                $City,
                $Country,
                $VatId,
                $TaxNumber,
                $CustomerType,
                $CustomerGroup,
                $PriceGroup,
                $Status,
                $PaymentStatus,
                $PaymentTerm,
                $IsActive,
                $CreatedBy,
                $LastEditedBy,
                $LastContactDate,
                $TotalProjects,
                $TotalOffers,
                $TotalInvoices,
                $OpenAmount,
                $Notes,
                $CreatedAt,
                $UpdatedAt
            );";

            // With isNew set to true, AddParameters stamps CreatedAt and UpdatedAt with the same
            // current time.
            AddParameters(
                command,
                customer,
                true);

            command.ExecuteNonQuery();
        }

        // ==========================================
        // UPDATE
        // ==========================================

        private static void Update(
            Customer customer)
        {
            using var connection =
                new SqliteConnection(
                    ConnectionString);

            connection.Open();

            using var command =
                connection.CreateCommand();

            // CreatedAt is not in the SET list, so the stored creation time survives every update
            // whatever AddParameters supplies for it. Every other column, including the totals and
            // OpenAmount, is overwritten with whatever the object holds.
            command.CommandText =

                @"UPDATE CustomersV11 SET
                CustomerNumber = $CustomerNumber,
                CompanyName = $CompanyName,
                Salutation = $Salutation,
                ContactPerson = $ContactPerson,
                Phone = $Phone,
                Mobile = $Mobile,
                Email = $Email,
                Website = $Website,
                Street = $Street,
                ZipCode = $ZipCode,
                City = $City,
                Country = $Country,
                VatId = $VatId,
                TaxNumber = $TaxNumber,
                CustomerType = $CustomerType,
                CustomerGroup = $CustomerGroup,
                PriceGroup = $PriceGroup,
                Status = $Status,
                PaymentStatus = $PaymentStatus,
                PaymentTerm = $PaymentTerm,
                IsActive = $IsActive,
                CreatedBy = $CreatedBy,
                LastEditedBy = $LastEditedBy,
                LastContactDate = $LastContactDate,
                TotalProjects = $TotalProjects,
                TotalOffers = $TotalOffers,
                TotalInvoices = $TotalInvoices,
                OpenAmount = $OpenAmount,
                Notes = $Notes,
                UpdatedAt = $UpdatedAt
              WHERE Id = $Id;";

            // $Id is added here because AddParameters only covers the column values shared with
            // Insert.
            command.Parameters.AddWithValue(
                "$Id",
                customer.Id);

            AddParameters(
                command,
                customer,
                false);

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

            // With ForeignKeys enabled in the connection string, deleting a customer also deletes
            // its CustomerProjects rows through their ON DELETE CASCADE key. An unknown Id deletes
            // nothing and does not throw.
            command.CommandText =
                @"DELETE FROM CustomersV11 WHERE Id = $Id;";

            command.Parameters.AddWithValue(
                "$Id",
                id);

            command.ExecuteNonQuery();
        }
        // ==========================================
        // PARAMETERS
        // ==========================================

        private static void AddParameters(
            SqliteCommand command,
            Customer customer,
            bool isNew)
        {
            // Computed once, so a new row's CreatedAt and UpdatedAt hold identical text. The value
            // is local time in a zero-padded 24-hour format, so it sorts correctly as a string.
            string now =
                DateTime.Now.ToString(
                    "yyyy-MM-dd HH:mm:ss");

            command.Parameters.AddWithValue(
                "$CustomerNumber",
                customer.CustomerNumber ?? "");

            command.Parameters.AddWithValue(
                "$CompanyName",
                customer.CompanyName ?? "");

            // Salutation is the one field that goes through
            // DocumentEmailTemplateService.NormalizeSalutation rather than a plain null fallback,
            // so the stored value is that method's result, not the raw input.
            command.Parameters.AddWithValue(
                "$Salutation",
                DocumentEmailTemplateService.NormalizeSalutation(customer.Salutation));

            command.Parameters.AddWithValue(
                "$ContactPerson",
                customer.ContactPerson ?? "");

            command.Parameters.AddWithValue(
                "$Phone",
                customer.Phone ?? "");

            command.Parameters.AddWithValue(
                "$Mobile",
                customer.Mobile ?? "");

            command.Parameters.AddWithValue(
                "$Email",
                customer.Email ?? "");

            command.Parameters.AddWithValue(
                "$Website",
                customer.Website ?? "");

            command.Parameters.AddWithValue(
                "$Street",
                customer.Street ?? "");

            command.Parameters.AddWithValue(
                "$ZipCode",
                customer.ZipCode ?? "");

            command.Parameters.AddWithValue(
                "$City",
                customer.City ?? "");

            // Country, Status and PaymentStatus fall back to "Deutschland", "Aktiv" and "OK" only
            // when the property is null; an empty string is stored as empty.
            command.Parameters.AddWithValue(
                "$Country",
                customer.Country ?? "Deutschland");

            command.Parameters.AddWithValue(
                "$VatId",
                customer.VatId ?? "");

            command.Parameters.AddWithValue(
                "$TaxNumber",
                customer.TaxNumber ?? "");

            command.Parameters.AddWithValue(
                "$CustomerType",
                customer.CustomerType ?? "");

            command.Parameters.AddWithValue(
                "$CustomerGroup",
                customer.CustomerGroup ?? "");

            command.Parameters.AddWithValue(
                "$PriceGroup",
                customer.PriceGroup ?? "");

            command.Parameters.AddWithValue(
                "$Status",
                customer.Status ?? "Aktiv");

            command.Parameters.AddWithValue(
                "$PaymentStatus",
                customer.PaymentStatus ?? "OK");

            command.Parameters.AddWithValue(
                "$PaymentTerm",
                customer.PaymentTerm ?? "");

            // Writes 1 unless IsActive is false. This pairs with the reader's == 1 test, so the
            // flag round-trips.
            command.Parameters.AddWithValue(
                "$IsActive",
                customer.IsActive != false ? 1 : 0);

            command.Parameters.AddWithValue(
                "$CreatedBy",
                customer.CreatedBy ?? "");

            command.Parameters.AddWithValue(
                "$LastEditedBy",
                customer.LastEditedBy ?? "");

            command.Parameters.AddWithValue(
                "$LastContactDate",
                customer.LastContactDate ?? "");

            command.Parameters.AddWithValue(
                "$TotalProjects",
                customer.TotalProjects);

            command.Parameters.AddWithValue(
                "$TotalOffers",
                customer.TotalOffers);

            command.Parameters.AddWithValue(
                "$TotalInvoices",
                customer.TotalInvoices);

            command.Parameters.AddWithValue(
                "$OpenAmount",
                customer.OpenAmount);

            command.Parameters.AddWithValue(
                "$Notes",
                customer.Notes ?? "");

            // For Insert this is always the current time; the Update statement never uses
            // $CreatedAt.
            command.Parameters.AddWithValue(
                "$CreatedAt",
                isNew
                    ? now
                    : customer.CreatedAt ?? now);

            command.Parameters.AddWithValue(
                "$UpdatedAt",
                now);
        }

        // ==========================================
        // HELPER
        // ==========================================

        private static string GetString(
            SqliteDataReader reader,
            string name)
        {
            // GetOrdinal throws when the column is not in the result set, so a renamed column
            // fails at once rather than reading as empty. A NULL value yields "".
            int index =
                reader.GetOrdinal(name);

            return
                reader.IsDBNull(index)
                    ? ""
                    : reader.GetString(index);
        }

        private static int GetInt(
            SqliteDataReader reader,
            string name)
        {
            int index =
                reader.GetOrdinal(name);

            // NULL reads as 0, which the counters and the IsActive flag rely on.
            return
                reader.IsDBNull(index)
                    ? 0
                    : reader.GetInt32(index);
        }

        private static decimal GetDecimal(
            SqliteDataReader reader,
            string name)
        {
            int index =
                reader.GetOrdinal(name);

            // OpenAmount is stored as REAL, so it is read as a double and then converted.
            // Convert.ToDecimal(double) keeps at most 15 significant digits, which turns a stored
            // 0.1 back into 0.1m rather than its exact binary value. NULL reads as 0.
            return
                reader.IsDBNull(index)
                    ? 0
                    : Convert.ToDecimal(
                        reader.GetDouble(index));
        }
    }
} 
