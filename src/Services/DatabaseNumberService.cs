/*
 * Generates display numbers for customers, projects, offers, orders, invoices and other records by
 * reading the values already stored in SQLite tables, and renumbers legacy workflow documents.
 * Three strategies are used: a prefix with a zero-padded counter one above the highest stored one,
 * a prefix with a local timestamp that is retried until no row has it, and a settings-driven
 * prefix plus year plus four-digit counter that never goes below a configured start. The public
 * methods only choose table, column and strategy; the overloads taking a connection and
 * transaction run the read inside the caller's transaction. Only the repair routine writes to the
 * database.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Linq;
using ZalriTia.Models;

namespace ZalriTia.Services;

public static class DatabaseNumberService
{
    /// <summary>
    /// Produces "KD-" plus six digits, e.g. a highest stored KD-000041 yields KD-000042.
    /// </summary>
    public static string GenerateCustomerNumber()
    {
        return GenerateSequentialNumber(
            "CustomersV11",
            "CustomerNumber",
            "KD-",
            6);
    }

    public static string GenerateCustomerProjectNumber()
    {
        return GenerateSequentialNumber(
            "CustomerProjects",
            "ProjectNumber",
            "PR-",
            6);
    }

    /// <summary>
    /// Project numbers are timestamp-based, so they are not consecutive and need no counter scan.
    /// </summary>
    public static string GenerateProjectNumber()
    {
        return GenerateTimestampNumber(
            "Projects",
            "ProjectNumber",
            "PRJ-");
    }

    /// <summary>
    /// Uses the current year; the overload taking a year allows numbering for another year.
    /// </summary>
    public static string GenerateOfferNumber()
    {
        return GenerateConfiguredDocumentNumber(
            "Offers",
            "OfferNumber",
            DocumentNumberType.Offer,
            DateTime.Today.Year);
    }

    public static string GenerateInvoiceNumber()
    {
        return GenerateConfiguredDocumentNumber(
            "Invoices",
            "InvoiceNumber",
            DocumentNumberType.Invoice,
            DateTime.Today.Year);
    }

    /// <summary>
    /// Prepayment numbers live in WorkflowDocuments.DocumentNumber, so only that column is scanned
    /// for the highest counter.
    /// </summary>
    public static string GeneratePrepaymentInvoiceNumber()
    {
        return GeneratePrepaymentInvoiceNumber(DateTime.Today.Year);
    }

    public static string GeneratePrepaymentInvoiceNumber(int year)
    {
        return GenerateConfiguredDocumentNumber(
            "WorkflowDocuments",
            "DocumentNumber",
            DocumentNumberType.PrepaymentInvoice,
            year);
    }

    public static string GeneratePartialInvoiceNumber()
    {
        return GeneratePartialInvoiceNumber(DateTime.Today.Year);
    }

    /// <summary>
    /// Partial invoices share Invoices.InvoiceNumber with regular invoices but have their own
    /// prefix, so only rows with the partial-invoice stem affect this counter.
    /// </summary>
    public static string GeneratePartialInvoiceNumber(int year)
    {
        return GenerateConfiguredDocumentNumber(
            "Invoices",
            "InvoiceNumber",
            DocumentNumberType.PartialInvoice,
            year);
    }

    public static string GenerateSalesOrderNumber()
    {
        return GenerateConfiguredDocumentNumber(
            "SalesOrders",
            "OrderNumber",
            DocumentNumberType.Order,
            DateTime.Today.Year);
    }

    /// <summary>
    /// Reading inside the caller's transaction lets the caller insert the new row before
    /// committing, so the scan and the insert belong to one transaction.
    /// </summary>
    public static string GenerateSalesOrderNumber(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int year)
    {
        return GenerateConfiguredDocumentNumber(
            connection,
            transaction,
            "SalesOrders",
            "OrderNumber",
            DocumentNumberType.Order,
            year);
    }

    public static string GenerateInvoiceNumber(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int year)
    {
        return GenerateConfiguredDocumentNumber(
            connection,
            transaction,
            "Invoices",
            "InvoiceNumber",
            DocumentNumberType.Invoice,
            year);
    }

    /// <summary>
    /// Rewrites workflow documents whose numbers still start with the fixed prefixes "VKA-" or
    /// "AR-" into the configured prefix-year-counter form; if either pass throws, the transaction
    /// is disposed uncommitted and nothing is changed.
    /// </summary>
    public static void RepairLegacyPaymentDocumentNumbers()
    {
        var settings = SettingsService.Load();
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var transaction = connection.BeginTransaction();
        RepairLegacyWorkflowNumbers(
            connection,
            transaction,
            WorkflowDocumentTypeCodes.PrepaymentRequest,
            "VKA",
            settings.PrepaymentInvoicePrefix,
            settings.PrepaymentInvoiceStartNumber,
            DocumentNumberType.PrepaymentInvoice,
            updateLinkedInvoice: false);
        // For partial invoices the linked Invoices row gets the same new number, so both tables
        // keep matching values.
        RepairLegacyWorkflowNumbers(
            connection,
            transaction,
            WorkflowDocumentTypeCodes.PartialInvoice,
            "AR",
            settings.PartialInvoicePrefix,
            settings.PartialInvoiceStartNumber,
            DocumentNumberType.PartialInvoice,
            updateLinkedInvoice: true);
        transaction.Commit();
    }

    public static string GenerateOfferNumber(int year)
    {
        return GenerateConfiguredDocumentNumber(
            "Offers",
            "OfferNumber",
            DocumentNumberType.Offer,
            year);
    }

    public static string GenerateMeasurementNumber()
    {
        return GenerateTimestampNumber(
            "Measurements",
            "MeasurementNumber",
            "AUF-");
    }

    public static string GenerateMediaNumber()
    {
        return GenerateTimestampNumber(
            "ProjectMedia",
            "MediaNumber",
            "MED-");
    }

    public static string GenerateCalculationNumber()
    {
        return GenerateTimestampNumber(
            "MaterialCalculations",
            "CalculationNumber",
            "KAL-");
    }

    /// <summary>
    /// The LIKE filter narrows rows, and the StartsWith check repeats it in code; NumberStyles.None
    /// rejects signs, spaces and separators, so a value such as "KD-12a" is ignored rather than
    /// counted.
    /// </summary>
    private static string GenerateSequentialNumber(
        string tableName,
        string columnName,
        string prefix,
        int digits)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            $"SELECT {columnName} FROM {tableName} " +
            $"WHERE {columnName} LIKE $Prefix;";
        command.Parameters.AddWithValue("$Prefix", prefix + "%");

        using var reader = command.ExecuteReader();
        var usedNumbers = new HashSet<int>();
        while (reader.Read())
        {
            // A NULL value becomes empty, fails the parse and is skipped.
            var number = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            var suffix = number.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? number[prefix.Length..]
                : string.Empty;
            if (int.TryParse(
                suffix,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var numericPart))
            {
                usedNumbers.Add(numericPart);
            }
        }

        // Empty or unparsable tables start at 1, giving e.g. "PR-000001"; a counter wider than the
        // format, such as 1000000, is written in full, not truncated.
        var next = usedNumbers.Count == 0 ? 1 : usedNumbers.Max() + 1;
        return prefix + next.ToString(new string('0', digits),
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Up to 100 attempts are made, sleeping 1 ms between them so the millisecond part can change;
    /// the count check does not reserve the number, it only confirms that no stored row has it yet.
    /// </summary>
    private static string GenerateTimestampNumber(
        string tableName,
        string columnName,
        string prefix)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        for (var attempt = 0; attempt < 100; attempt++)
        {
            // Format is the prefix followed by local date, time and milliseconds, e.g. "MED-" plus
            // yyyyMMdd-HHmmss-fff.
            var number = prefix +
                         DateTime.Now.ToString("yyyyMMdd-HHmmss-fff",
                             System.Globalization.CultureInfo.InvariantCulture);
            using var command = connection.CreateCommand();
            command.CommandText =
                $"SELECT COUNT(*) FROM {tableName} WHERE {columnName}=$Number;";
            command.Parameters.AddWithValue("$Number", number);
            if (Convert.ToInt32(command.ExecuteScalar()) == 0)
            {
                return number;
            }
            Thread.Sleep(1);
        }

        // Reached only when every attempt found an existing row with the generated value.
        throw new InvalidOperationException(
            $"Für {tableName}.{columnName} konnte keine freie Nummer erzeugt werden.");
    }

    /// <summary>
    /// Selects which settings prefix and start number are used and which fallback prefix applies
    /// when the configured prefix is empty.
    /// </summary>
    private enum DocumentNumberType
    {
        Offer,
        Order,
        Invoice,
        PrepaymentInvoice,
        PartialInvoice
    }

    /// <summary>
    /// Opens its own connection and transaction; the commit only ends the read, since the inner
    /// method does not write.
    /// </summary>
    private static string GenerateConfiguredDocumentNumber(
        string tableName,
        string columnName,
        DocumentNumberType type,
        int year)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var transaction = connection.BeginTransaction();
        var number = GenerateConfiguredDocumentNumber(
            connection,
            transaction,
            tableName,
            columnName,
            type,
            year);
        transaction.Commit();
        return number;
    }

    private static string GenerateConfiguredDocumentNumber(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        string columnName,
        DocumentNumberType type,
        int year)
    {
        var settings = SettingsService.Load();
        // Any type not listed, which here is Invoice, falls to the default arm and uses the
        // invoice settings.
        var (prefix, configuredStart) = type switch
        {
            DocumentNumberType.Offer =>
                (settings.OfferPrefix, settings.OfferStartNumber),
            DocumentNumberType.Order =>
                (settings.OrderPrefix, settings.OrderStartNumber),
            DocumentNumberType.PrepaymentInvoice =>
                (settings.PrepaymentInvoicePrefix,
                 settings.PrepaymentInvoiceStartNumber),
            DocumentNumberType.PartialInvoice =>
                (settings.PartialInvoicePrefix,
                 settings.PartialInvoiceStartNumber),
            _ => (settings.InvoicePrefix, settings.InvoiceStartNumber)
        };
        var normalizedPrefix = NormalizeDocumentPrefix(prefix, type);
        // The normalized prefix has no separators, so the year follows it directly, e.g. prefix
        // "RE" and the year form "RE" + year + "-".
        var stem = normalizedPrefix + year + "-";
        // Seeding with start minus one makes the result equal the start when no row matches, and
        // start values of zero or below are treated as 1.
        var highestExisting = Math.Max(1, configuredStart) - 1;

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            $"SELECT {columnName} FROM {tableName} WHERE {columnName} LIKE $Pattern;";
        command.Parameters.AddWithValue("$Pattern", stem + "%");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var value = reader.IsDBNull(0) ? "" : reader.GetString(0);
            // The case-insensitive check mirrors SQLite's ASCII case-insensitive LIKE; the suffix
            // must be digits only, so "RE" + year + "-0012a" is skipped.
            if (value.StartsWith(stem, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(value[stem.Length..],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var candidate))
            {
                highestExisting = Math.Max(highestExisting, candidate);
            }
        }

        // Example: start 500 and highest stored suffix 12 gives max(500, 500) = 500, i.e. "0500";
        // a stored 731 instead gives 732. A counter above 9999 is printed with all its digits.
        var next = Math.Max(Math.Max(1, configuredStart), highestExisting + 1);
        return stem + next.ToString("0000",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rows are buffered and the reader closed before any UPDATE runs on the same table. Within
    /// each creation year the documents receive consecutive numbers in CreatedAt then Id order,
    /// starting above both the configured start and the highest number already using the new stem.
    /// </summary>
    private static void RepairLegacyWorkflowNumbers(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string documentType,
        string legacyPrefix,
        string configuredPrefix,
        int startNumber,
        DocumentNumberType numberType,
        bool updateLinkedInvoice)
    {
        var rows = new List<(
            int DocumentId,
            int InvoiceId,
            int Year)>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                @"SELECT Id,InvoiceId,CreatedAt
                    FROM WorkflowDocuments
                    WHERE DocumentType=$Type AND DocumentNumber LIKE $LegacyPattern
                    ORDER BY CreatedAt,Id;";
            command.Parameters.AddWithValue("$Type", documentType);
            command.Parameters.AddWithValue("$LegacyPattern", legacyPrefix + "-%");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // CreatedAt is read as text; a NULL or unparsable value puts the row into the
                // current year's group.
                var year = DateTime.TryParse(
                    reader.IsDBNull(2) ? "" : reader.GetString(2),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                    out var createdAt)
                    ? createdAt.Year
                    : DateTime.Today.Year;
                // A NULL InvoiceId is stored as 0, which the update step treats as having no
                // linked invoice.
                rows.Add((
                    reader.GetInt32(0),
                    reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                    year));
            }
        }

        var prefix = NormalizeDocumentPrefix(configuredPrefix, numberType);
        // GroupBy keeps the query's ordering within each group, so earlier documents get lower
        // counters.
        foreach (var group in rows.GroupBy(item => item.Year))
        {
            var stem = prefix + group.Key + "-";
            var next = Math.Max(1, startNumber);
            // Including existing WorkflowDocuments numbers prevents the renumbered rows from
            // reusing counters already assigned under the new stem.
            next = Math.Max(
                next,
                GetHighestConfiguredNumber(
                    connection,
                    transaction,
                    "WorkflowDocuments",
                    "DocumentNumber",
                    stem) + 1);
            // Partial invoice numbers also appear in Invoices, so that table's highest counter is
            // taken into account too.
            if (updateLinkedInvoice)
            {
                next = Math.Max(
                    next,
                    GetHighestConfiguredNumber(
                        connection,
                        transaction,
                        "Invoices",
                        "InvoiceNumber",
                        stem) + 1);
            }

            foreach (var row in group)
            {
                // E.g. next 7 gives stem + "0007", and the following row in the same year gets
                // "0008".
                var newNumber = stem + next.ToString("0000",
                    System.Globalization.CultureInfo.InvariantCulture);
                next++;
                using (var update = connection.CreateCommand())
                {
                    update.Transaction = transaction;
                    update.CommandText =
                        @"UPDATE WorkflowDocuments
                            SET DocumentNumber=$Number WHERE Id=$Id;";
                    update.Parameters.AddWithValue("$Number", newNumber);
                    update.Parameters.AddWithValue("$Id", row.DocumentId);
                    update.ExecuteNonQuery();
                }

                if (updateLinkedInvoice && row.InvoiceId > 0)
                {
                    using var update = connection.CreateCommand();
                    update.Transaction = transaction;
                    update.CommandText =
                        @"UPDATE Invoices
                            SET InvoiceNumber=$Number WHERE Id=$Id;";
                    update.Parameters.AddWithValue("$Number", newNumber);
                    update.Parameters.AddWithValue("$Id", row.InvoiceId);
                    update.ExecuteNonQuery();
                }
            }
        }
    }

    /// <summary>
    /// Returns 0 when no value under the stem has a purely numeric suffix, so callers adding 1
    /// start at 1; parsing rules match the configured generator.
    /// </summary>
    private static int GetHighestConfiguredNumber(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        string columnName,
        string stem)
    {
        var highest = 0;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            $"SELECT {columnName} FROM {tableName} WHERE {columnName} LIKE $Pattern;";
        command.Parameters.AddWithValue("$Pattern", stem + "%");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var value = reader.IsDBNull(0) ? "" : reader.GetString(0);
            if (value.StartsWith(stem, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(value[stem.Length..],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var candidate))
            {
                highest = Math.Max(highest, candidate);
            }
        }
        return highest;
    }

    private static string NormalizeDocumentPrefix(
        string value,
        DocumentNumberType type)
    {
        // Used when the configured prefix leaves nothing after filtering.
        var fallback = type switch
        {
            DocumentNumberType.Offer => "ANG",
            DocumentNumberType.Order => "AB",
            DocumentNumberType.PrepaymentInvoice => "VK",
            DocumentNumberType.PartialInvoice => "AR",
            _ => "RE"
        };
        // Keeps letters and digits only, at most 12, and uppercases them, e.g. " re-x " becomes
        // "REX"; null or an all-punctuation prefix becomes the fallback.
        var normalized = new string((value ?? "")
            .Where(char.IsLetterOrDigit)
            .Take(12)
            .ToArray());
        return string.IsNullOrWhiteSpace(normalized)
            ? fallback
            : normalized.ToUpperInvariant();
    }
}
