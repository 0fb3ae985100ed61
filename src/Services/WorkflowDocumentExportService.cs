/*
 * Writes one WorkflowDocument to a timestamped file in a Zahlungsbelege subfolder of the invoices
 * folder. The output is either a two-line CSV (header row, then value row) or indented JSON
 * wrapped with the schema version and UTC export time. Both methods return the path they wrote.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Exportiert WorkflowDocument-Daten als strukturierte CSV- oder JSON-Dateien.
/// </summary>
public static class WorkflowDocumentExportService
{
    public const string SchemaVersion = "ZalriTia.WorkflowDocumentExport/1.0";

    public static string ExportCsv(WorkflowDocument document)
    {
        var path = CreatePath(document, "csv");
        var fields = new[]
        {
            "SchemaVersion","ExportedAtUtc","DocumentType","DocumentNumber","SalesOrderNumber",
            "CustomerName","Title","Description","NetAmount","VatRate","GrossAmount","PaidAmount",
            "OpenAmount","Status","CreatedAt","PaidAt"
        };
        // Order must match fields one for one; amounts are formatted invariantly, while CreatedAt
        // and PaidAt are written as the strings the document holds.
        var values = new[]
        {
            SchemaVersion, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            document.DocumentType, document.DocumentNumber, document.SalesOrderNumber,
            document.CustomerName, document.Title, document.Description,
            Decimal(document.NetAmount), Decimal(document.VatRate), Decimal(document.GrossAmount),
            Decimal(document.PaidAmount), Decimal(document.OpenAmount), document.Status,
            document.CreatedAt, document.PaidAt
        };
        // The CSV is written with a UTF-8 byte-order mark, the JSON below without one.
        File.WriteAllText(path,
            string.Join(",", Array.ConvertAll(fields, Escape)) + Environment.NewLine +
            string.Join(",", Array.ConvertAll(values, Escape)) + Environment.NewLine,
            new UTF8Encoding(true));
        return path;
    }

    public static string ExportJson(WorkflowDocument document)
    {
        var path = CreatePath(document, "json");
        var envelope = new
        {
            SchemaVersion,
            ExportedAtUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            Document = document
        };
        File.WriteAllText(path,
            JsonSerializer.Serialize(envelope, new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));
        return path;
    }

    private static string CreatePath(WorkflowDocument document, string extension)
    {
        ProjectFolderService.InitializeFolders();
        var folder = Path.Combine(ProjectFolderService.InvoicesFolder, "Zahlungsbelege");
        Directory.CreateDirectory(folder);
        var safeNumber = document.DocumentNumber;
        // Every character invalid in a file name becomes an underscore, so a number containing a
        // slash gets _ in its place.
        foreach (var c in Path.GetInvalidFileNameChars())
            safeNumber = safeNumber.Replace(c, '_');
        // The name is the cleaned number followed by the local time as yyyyMMdd_HHmmss.
        return Path.Combine(folder, $"{safeNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.{extension}");
    }

    /// <summary>
    /// Example: 12.5 becomes 12.50 and 0.123456 stays 0.123456; the output has two to six decimals
    /// and a period regardless of culture.
    /// </summary>
    private static string Decimal(decimal value)
        => value.ToString("0.00####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so commas and line breaks inside values
    /// stay in one cell; null becomes an empty quoted field.
    /// </summary>
    private static string Escape(string? value)
        => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
}
