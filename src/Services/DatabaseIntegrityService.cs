/*
 * Adds the unique indexes for business numbers on eight tables and records schema version 15, all
 * inside one transaction. Every table named here must already exist. If any CREATE INDEX fails,
 * whether for a missing table or for non-blank duplicates already stored, the exception propagates
 * and the transaction is disposed without a commit, so nothing is kept, not even the version.
 */
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services;

/// <summary>
/// Creates unique indexes for business numbers.
/// The indexes are partial, so existing blank compatibility values
/// cannot block startup while newly generated numbers remain unique.
/// </summary>
public static class DatabaseIntegrityService
{
    public const int CurrentSchemaVersion = 15;

    public static void Initialize()
    {
        using SqliteConnection connection =
            DatabaseConfiguration.CreateConnection();

        connection.Open();

        using SqliteTransaction transaction =
            connection.BeginTransaction();

        CreateUniqueIndex(connection, transaction, "UX_CustomersV11_CustomerNumber", "CustomersV11", "CustomerNumber");

        CreateUniqueIndex(connection, transaction, "UX_CustomerProjects_ProjectNumber", "CustomerProjects", "ProjectNumber");

        CreateUniqueIndex(connection, transaction, "UX_Projects_ProjectNumber", "Projects", "ProjectNumber");

        CreateUniqueIndex(connection, transaction, "UX_Offers_OfferNumber", "Offers", "OfferNumber");

        CreateUniqueIndex(connection, transaction, "UX_Invoices_InvoiceNumber", "Invoices", "InvoiceNumber");

        CreateUniqueIndex(connection, transaction, "UX_Measurements_MeasurementNumber", "Measurements", "MeasurementNumber");

        CreateUniqueIndex(connection, transaction, "UX_ProjectMedia_MediaNumber", "ProjectMedia", "MediaNumber");

        CreateUniqueIndex(connection, transaction, "UX_MaterialCalculations_CalculationNumber", "MaterialCalculations", "CalculationNumber");

        using SqliteCommand command =
            connection.CreateCommand();

        command.Transaction =
            transaction;

        command.CommandText =
            $"PRAGMA user_version = {CurrentSchemaVersion};";

        command.ExecuteNonQuery();

        transaction.Commit();
    }

    private static void CreateUniqueIndex(SqliteConnection connection, SqliteTransaction transaction, string indexName, string tableName, string columnName)
    {
        using SqliteCommand command =
            connection.CreateCommand();

        command.Transaction =
            transaction;

        // The names are spliced into the SQL because identifiers cannot be parameters; every call
        // passes fixed literals. The index covers raw values, so it is sensitive to case and
        // spaces: "P-1" and "p-1" can coexist, while rows whose number is NULL or only spaces are
        // left out.
        command.CommandText =
            $"CREATE UNIQUE INDEX IF NOT EXISTS {indexName} " +
            $"ON {tableName}({columnName}) " +
            $"WHERE TRIM(COALESCE({columnName}, '')) <> '';";

        command.ExecuteNonQuery();
    }
}
