/*
 * Stores and reads CRM activities and schedule items in SQLite, deletes projects by Id, and passes
 * invoice operations on to InvoiceComplianceService. Every public method calls Initialize first.
 * The SQL methods then open their own connection from ConnectionString, run one parameterized
 * command, and dispose everything when the method returns. Each insert runs SELECT
 * last_insert_rowid() in the same command and writes the new Id back onto the object it was given.
 * The list methods can filter with a substring LIKE match over their text columns, and they map
 * NULL columns to 0 or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;
using ZalriTia.Models;

namespace ZalriTia.Services
{
    public static partial class DatabaseService
    {
        /// <summary>
        /// Deleting an Id that matches no row changes nothing and raises no error, and the method
        /// does not report how many rows were removed.
        /// </summary>
        public static void DeleteProject(int id)
        {
            Initialize();

            // The using declarations dispose the command and connection when the method returns,
            // so no connection stays open between calls.
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM Projects WHERE Id = $Id;";
            command.Parameters.AddWithValue("$Id", id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The result is a display text looked up by key, not a value from the database, so calling
        /// this reserves nothing and changes no stored state.
        /// </summary>
        public static string GenerateInvoiceNumber()
        {
            Initialize();

            // Invoice numbers are assigned during finalization/posting only.
            return LanguageManager.GetString("InvoicesNumberAssignedOnFinalization");
        }

        /// <summary>
        /// Invoices are not written with SQL here; this wrapper only adds the Initialize call
        /// before handing the invoice to the compliance service.
        /// </summary>
        public static void AddInvoice(Invoice invoice)
        {
            Initialize();
            InvoiceComplianceService.SaveNew(invoice);
        }

        /// <summary>
        /// Updates go to the service's draft method, and this wrapper adds no check of its own on
        /// the invoice's state.
        /// </summary>
        public static void UpdateInvoice(Invoice invoice)
        {
            Initialize();
            InvoiceComplianceService.UpdateDraft(invoice);
        }

        /// <summary>
        /// Deletion is likewise routed to the service's draft method, with no extra checks in this
        /// wrapper.
        /// </summary>
        public static void DeleteInvoice(int id)
        {
            Initialize();
            InvoiceComplianceService.DeleteDraft(id);
        }


            /// <summary>
            /// The search text, empty by default, is passed to the service unchanged, so any
            /// filtering rules are the service's own.
            /// </summary>
            public static List<Invoice> GetInvoices(string searchText = "")
        {
            Initialize();
            return InvoiceComplianceService.GetInvoices(searchText);
        }


        /// <summary>
        /// Inserts a new activity row and sets activity.Id to the generated rowid, so the caller's
        /// object can be updated or deleted afterwards.
        /// </summary>
        public static void AddCrmActivity(CrmActivity activity)
        {
            Initialize();

            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();

            using var command = connection.CreateCommand();
            // The INSERT and the SELECT run as one command on one connection, which lets
            // ExecuteScalar return the rowid of this insert. Moving the SELECT to a separate
            // connection would not return this row's Id.
            command.CommandText = @"INSERT INTO CrmActivities
                (ProjectId, CustomerName, ContactName, ActivityType, Subject, DueDate, Status, Priority, Notes, CreatedAt)
                VALUES ($ProjectId, $CustomerName, $ContactName, $ActivityType, $Subject, $DueDate, $Status, $Priority, $Notes, $CreatedAt);
                SELECT last_insert_rowid();";

            command.Parameters.AddWithValue("$ProjectId", activity.ProjectId);
            command.Parameters.AddWithValue("$CustomerName", activity.CustomerName);
            command.Parameters.AddWithValue("$ContactName", activity.ContactName);
            command.Parameters.AddWithValue("$ActivityType", activity.ActivityType);
            command.Parameters.AddWithValue("$Subject", activity.Subject);
            command.Parameters.AddWithValue("$DueDate", activity.DueDate);
            command.Parameters.AddWithValue("$Status", activity.Status);
            command.Parameters.AddWithValue("$Priority", activity.Priority);
            command.Parameters.AddWithValue("$Notes", activity.Notes);
            // CreatedAt is stamped here from the local clock, and any value already on the
            // activity is ignored. The zero-padded 24-hour format makes text order match time
            // order.
            command.Parameters.AddWithValue("$CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // ExecuteScalar yields the rowid as a 64-bit integer, and Convert.ToInt32 throws
            // OverflowException if it is above int.MaxValue.
            activity.Id = Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// As with projects, a missing Id deletes nothing and is not reported.
        /// </summary>
        public static void DeleteCrmActivity(int id)
        {
            Initialize();

            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM CrmActivities WHERE Id = $Id;";
            command.Parameters.AddWithValue("$Id", id);
            command.ExecuteNonQuery();
        }

/// <summary>
/// Overwrites every editable column of the row with a matching Id. CreatedAt is left out of the SET
/// list, so the original insert stamp is kept. If no row has that Id, nothing changes and no error
/// is raised.
/// </summary>
public static void UpdateCrmActivity(CrmActivity activity)
{
            Initialize();

            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = @"UPDATE CrmActivities SET
                ProjectId=$ProjectId,
                CustomerName=$CustomerName,
                ContactName=$ContactName,
                ActivityType=$ActivityType,
                Subject=$Subject,
                DueDate=$DueDate,
                Status=$Status,
                Priority=$Priority,
                Notes=$Notes
                WHERE Id=$Id;";

            // Parameters bind by name, so the order of these calls need not match their order in
            // the SQL.
            command.Parameters.AddWithValue("$Id", activity.Id);
            command.Parameters.AddWithValue("$ProjectId", activity.ProjectId);
            command.Parameters.AddWithValue("$CustomerName", activity.CustomerName);
            command.Parameters.AddWithValue("$ContactName", activity.ContactName);
            command.Parameters.AddWithValue("$ActivityType", activity.ActivityType);
            command.Parameters.AddWithValue("$Subject", activity.Subject);
            command.Parameters.AddWithValue("$DueDate", activity.DueDate);
            command.Parameters.AddWithValue("$Status", activity.Status);
            command.Parameters.AddWithValue("$Priority", activity.Priority);
            command.Parameters.AddWithValue("$Notes", activity.Notes);

            command.ExecuteNonQuery();
}

        /// <summary>
        /// Returns activities with the highest Id first, which is normally the newest insert,
        /// optionally filtered by a substring search.
        /// </summary>
        public static List<CrmActivity> GetCrmActivities(string searchText = "")
        {
            Initialize();

            var items = new List<CrmActivity>();

            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();

            using var command = connection.CreateCommand();

            // Null, empty or whitespace-only search text is treated as no filter and returns every
            // row.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                command.CommandText = @"SELECT Id, ProjectId, CustomerName, ContactName, ActivityType, Subject, DueDate, Status, Priority, Notes, CreatedAt
                                        FROM CrmActivities
                                        ORDER BY Id DESC;";
            }
            else
            {
                // The single $Search parameter is reused for each column, so a row matches if any
                // listed column contains the text. ProjectId and CreatedAt are not searched.
                command.CommandText = @"SELECT Id, ProjectId, CustomerName, ContactName, ActivityType, Subject, DueDate, Status, Priority, Notes, CreatedAt
                                        FROM CrmActivities
                                        WHERE CustomerName LIKE $Search
                                           OR ContactName LIKE $Search
                                           OR ActivityType LIKE $Search
                                           OR Subject LIKE $Search
                                           OR DueDate LIKE $Search
                                           OR Status LIKE $Search
                                           OR Priority LIKE $Search
                                           OR Notes LIKE $Search
                                        ORDER BY Id DESC;";
                // Wrapping the text in % turns LIKE into a contains match, so "smi" matches "John
                // Smith". SQLite's LIKE ignores case only for ASCII letters by default. A % or _
                // typed by the user is not escaped and acts as a wildcard.
                command.Parameters.AddWithValue("$Search", $"%{searchText}%");
            }

            using var reader = command.ExecuteReader();

            // Column indexes follow the SELECT list order, so the query and this mapping must be
            // changed together. NULLs become 0 or "", so these properties are never null after a
            // read. Id is read without a NULL check.
            while (reader.Read())
            {
                items.Add(new CrmActivity
                {
                    Id = reader.GetInt32(0),
                    ProjectId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                    CustomerName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    ContactName = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    ActivityType = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    Subject = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    DueDate = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    Status = reader.IsDBNull(7) ? "" : reader.GetString(7),
                    Priority = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    Notes = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    CreatedAt = reader.IsDBNull(10) ? "" : reader.GetString(10)
                });
            }

            return items;
        }

        /// <summary>
        /// Inserts a new schedule row and writes the generated rowid back to item.Id, using the
        /// same single-command insert-then-select pattern as activities.
        /// </summary>
        public static void AddScheduleItem(ScheduleItem item)
        {
            Initialize();

            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = @"INSERT INTO ScheduleItems
                (ProjectId, LinkedOrderId, LinkedOrderNumber, AppointmentDate, StartTime, EndTime, CustomerName, ProjectTitle, AppointmentType, InstallerName, Vehicle, Location, Status, Notes, CreatedAt)
                VALUES ($ProjectId, $LinkedOrderId, $LinkedOrderNumber, $AppointmentDate, $StartTime, $EndTime, $CustomerName, $ProjectTitle, $AppointmentType, $InstallerName, $Vehicle, $Location, $Status, $Notes, $CreatedAt);
                SELECT last_insert_rowid();";

            command.Parameters.AddWithValue("$ProjectId", item.ProjectId);
            command.Parameters.AddWithValue("$LinkedOrderId", item.LinkedOrderId);
            command.Parameters.AddWithValue("$LinkedOrderNumber", item.LinkedOrderNumber);
            command.Parameters.AddWithValue("$AppointmentDate", item.AppointmentDate);
            command.Parameters.AddWithValue("$StartTime", item.StartTime);
            command.Parameters.AddWithValue("$EndTime", item.EndTime);
            command.Parameters.AddWithValue("$CustomerName", item.CustomerName);
            command.Parameters.AddWithValue("$ProjectTitle", item.ProjectTitle);
            command.Parameters.AddWithValue("$AppointmentType", item.AppointmentType);
            command.Parameters.AddWithValue("$InstallerName", item.InstallerName);
            command.Parameters.AddWithValue("$Vehicle", item.Vehicle);
            command.Parameters.AddWithValue("$Location", item.Location);
            command.Parameters.AddWithValue("$Status", item.Status);
            command.Parameters.AddWithValue("$Notes", item.Notes);
            // The creation time is taken from the local clock here in a sortable text format, and
            // any CreatedAt already on the item is ignored.
            command.Parameters.AddWithValue("$CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // Convert.ToInt32 throws OverflowException if the rowid exceeds the int range.
            item.Id = Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// A missing Id deletes nothing and raises no error.
        /// </summary>
        public static void DeleteScheduleItem(int id)
        {
            Initialize();

            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM ScheduleItems WHERE Id = $Id;";
            command.Parameters.AddWithValue("$Id", id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Replaces all editable columns of the matching row, but not CreatedAt, which keeps its
        /// insert value. An unknown Id updates nothing without error.
        /// </summary>
        public static void UpdateScheduleItem(ScheduleItem item)
        {
            Initialize();

            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = @"UPDATE ScheduleItems SET
                ProjectId=$ProjectId,
                LinkedOrderId=$LinkedOrderId,
                LinkedOrderNumber=$LinkedOrderNumber,
                AppointmentDate=$AppointmentDate,
                StartTime=$StartTime,
                EndTime=$EndTime,
                CustomerName=$CustomerName,
                ProjectTitle=$ProjectTitle,
                AppointmentType=$AppointmentType,
                InstallerName=$InstallerName,
                Vehicle=$Vehicle,
                Location=$Location,
                Status=$Status,
                Notes=$Notes
                WHERE Id=$Id;";

            // Bound by name, so this order need not follow the SET list.
            command.Parameters.AddWithValue("$Id", item.Id);
            command.Parameters.AddWithValue("$ProjectId", item.ProjectId);
            command.Parameters.AddWithValue("$LinkedOrderId", item.LinkedOrderId);
            command.Parameters.AddWithValue("$LinkedOrderNumber", item.LinkedOrderNumber);
            command.Parameters.AddWithValue("$AppointmentDate", item.AppointmentDate);
            command.Parameters.AddWithValue("$StartTime", item.StartTime);
            command.Parameters.AddWithValue("$EndTime", item.EndTime);
            command.Parameters.AddWithValue("$CustomerName", item.CustomerName);
            command.Parameters.AddWithValue("$ProjectTitle", item.ProjectTitle);
            command.Parameters.AddWithValue("$AppointmentType", item.AppointmentType);
            command.Parameters.AddWithValue("$InstallerName", item.InstallerName);
            command.Parameters.AddWithValue("$Vehicle", item.Vehicle);
            command.Parameters.AddWithValue("$Location", item.Location);
            command.Parameters.AddWithValue("$Status", item.Status);
            command.Parameters.AddWithValue("$Notes", item.Notes);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Rows sort by AppointmentDate and then StartTime, compared as text, and newer Ids come
        /// first on ties. This is chronological only if the values are zero-padded. For example,
        /// "09:30" sorts before "10:00", but "9:30" sorts after it.
        /// </summary>
        public static List<ScheduleItem> GetScheduleItems(string searchText = "")
        {
            Initialize();

            var items = new List<ScheduleItem>();

            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();

            using var command = connection.CreateCommand();

            // Whitespace-only or empty search text returns every schedule item unfiltered.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                command.CommandText = @"SELECT Id, ProjectId, LinkedOrderId, LinkedOrderNumber, AppointmentDate, StartTime, EndTime, CustomerName, ProjectTitle, AppointmentType, InstallerName, Vehicle, Location, Status, Notes, CreatedAt
                                        FROM ScheduleItems
                                        ORDER BY AppointmentDate ASC, StartTime ASC, Id DESC;";
            }
            else
            {
                // Unlike the activity search, this one also matches AppointmentDate and
                // LinkedOrderNumber. StartTime, EndTime and the numeric Id columns are not
                // searched. The sort order stays the same whether or not a filter is applied.
                command.CommandText = @"SELECT Id, ProjectId, LinkedOrderId, LinkedOrderNumber, AppointmentDate, StartTime, EndTime, CustomerName, ProjectTitle, AppointmentType, InstallerName, Vehicle, Location, Status, Notes, CreatedAt
                                        FROM ScheduleItems
                                        WHERE AppointmentDate LIKE $Search
                                           OR CustomerName LIKE $Search
                                           OR ProjectTitle LIKE $Search
                                           OR AppointmentType LIKE $Search
                                           OR InstallerName LIKE $Search
                                           OR Vehicle LIKE $Search
                                           OR Location LIKE $Search
                                           OR Status LIKE $Search
                                           OR Notes LIKE $Search
                                           OR LinkedOrderNumber LIKE $Search
                                        ORDER BY AppointmentDate ASC, StartTime ASC, Id DESC;";
                // The text is wrapped in % for a contains match, and wildcard characters in it are
                // not escaped.
                command.Parameters.AddWithValue("$Search", $"%{searchText}%");
            }

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                // The indexes here must track the sixteen-column SELECT list. NULL ProjectId or
                // LinkedOrderId reads as 0, and any other NULL column reads as an empty string.
                items.Add(new ScheduleItem
                {
                    Id = reader.GetInt32(0),
                    ProjectId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                    LinkedOrderId = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                    LinkedOrderNumber = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    AppointmentDate = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    StartTime = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    EndTime = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    CustomerName = reader.IsDBNull(7) ? "" : reader.GetString(7),
                    ProjectTitle = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    AppointmentType = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    InstallerName = reader.IsDBNull(10) ? "" : reader.GetString(10),
                    Vehicle = reader.IsDBNull(11) ? "" : reader.GetString(11),
                    Location = reader.IsDBNull(12) ? "" : reader.GetString(12),
                    Status = reader.IsDBNull(13) ? "" : reader.GetString(13),
                    Notes = reader.IsDBNull(14) ? "" : reader.GetString(14),
                    CreatedAt = reader.IsDBNull(15) ? "" : reader.GetString(15)
                });
            }

            return items;
        }
    }
}
