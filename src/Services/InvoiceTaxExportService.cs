/*
 * Writes one invoice to a timestamped file in a tax-export subfolder of the invoices folder, as
 * CSV or as indented JSON, and returns the written path. Both formats carry the schema version and
 * a UTC export timestamp. The CSV flattens the invoice into one row per item and repeats the
 * invoice fields on each row, while the JSON nests the items under the invoice.
 */
using System.Text;
using ZalriTia.Models;

namespace ZalriTia.Services;

public static class InvoiceTaxExportService
{
    /// <summary>
    /// Written into every CSV row and at the root of the JSON document.
    /// </summary>
    public const string SchemaVersion = "ZalriTia.InvoiceExport/1.0";

    /// <summary>
    /// These 21 names match the row array in ExportCsv by position only, so adding, removing or
    /// reordering a column means changing both lists in step.
    /// </summary>
    private static readonly string[] Headers =
    [
        "SchemaVersion", "ExportedAtUtc", "InvoiceNumber", "Status", "CreatedAt", "LockedAt",
        "IsCancellation", "OriginalInvoiceId", "ProjectId", "CustomerName", "Title", "ServiceType", "DueDate",
        "NetAmount", "VatRate", "GrossAmount", "Position", "Description", "Quantity", "UnitPrice", "PositionNetAmount"
    ];

    public static string ExportCsv(Invoice invoice)
    {
        string path = CreatePath(invoice, "csv");
        var builder = new StringBuilder();
        builder.AppendLine(string.Join(",", Headers.Select(Escape)));
        // An invoice without items still produces one row, driven by a single null entry that
        // leaves the five item columns empty.
        foreach (var item in invoice.Items.Count > 0 ? invoice.Items.Cast<InvoiceItem?>() : [null])
        {
            string[] row =
            [
                SchemaVersion, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture), invoice.InvoiceNumber, invoice.Status,
                invoice.CreatedAt, invoice.LockedAt, invoice.IsCancellation ? "true" : "false",
                invoice.OriginalInvoiceId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                invoice.ProjectId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                invoice.CustomerName, invoice.Title, invoice.ServiceType, invoice.DueDate,
                Decimal(invoice.NetAmount), Decimal(invoice.VatRate), Decimal(invoice.GrossAmount),
                item?.Position.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                item?.Description ?? "", item is null ? "" : Decimal(item.Quantity),
                item is null ? "" : Decimal(item.UnitPrice), item is null ? "" : Decimal(item.NetTotal)
            ];
            // Every field is quoted through Escape, including numbers and empty values.
            builder.AppendLine(string.Join(",", row.Select(Escape)));
        }
        // The CSV is written as UTF-8 with a byte order mark, unlike the JSON below, which has
        // none.
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(true));
        return path;
    }

    public static string ExportJson(Invoice invoice)
    {
        string path = CreatePath(invoice, "json");
        // Property names of the anonymous objects become the JSON keys. Numbers are serialized
        // directly rather than through the Decimal helper.
        var payload = new
        {
            SchemaVersion,
            ExportedAtUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            Invoice = new
            {
                invoice.Id, invoice.ProjectId, invoice.InvoiceNumber, invoice.CustomerName, invoice.Title,
                invoice.ServiceType, invoice.NetAmount, invoice.VatRate, invoice.GrossAmount,
                invoice.Status, invoice.DueDate, invoice.Notes, invoice.CreatedAt, invoice.IsLocked,
                invoice.LockedAt, invoice.PrintedAt, invoice.IsCancellation, invoice.OriginalInvoiceId,
                Items = invoice.Items.Select(item => new
                {
                    item.Position, item.Description, item.Quantity, item.UnitPrice, item.VatRate, item.NetTotal
                })
            }
        };
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        return path;
    }

    private static string CreatePath(Invoice invoice, string extension)
    {
        // Folders are initialized before InvoicesFolder is read, and the subfolder is created if
        // it is missing.
        ProjectFolderService.InitializeFolders();
        string folder = Path.Combine(ProjectFolderService.InvoicesFolder, "Steuerexport");
        Directory.CreateDirectory(folder);
        string safeInvoiceNumber = MakeSafeFileName(invoice.InvoiceNumber);
        // The file name uses local time to the second, so two exports of the same invoice and
        // format within one second get the same path, and WriteAllText overwrites the first.
        return Path.Combine(folder, $"{safeInvoiceNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.{extension}");
    }

    /// <summary>
    /// Always two decimals and at most six, with a period separator: 19 becomes "19.00" and
    /// 0.1234567 becomes "0.123457".
    /// </summary>
    private static string Decimal(decimal value) => value.ToString("0.00####", System.Globalization.CultureInfo.InvariantCulture);

    private static string Escape(string? value)
    {
        string text = value ?? "";
        // Quotes inside the text are doubled and the whole value is wrapped in quotes, so He said
        // "hi" becomes "He said ""hi""" and null becomes "".
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    private static string MakeSafeFileName(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        foreach (char character in invalid)
            value = value.Replace(character, '_');
        // Each invalid character becomes an underscore, so "RE/7" becomes "RE_7". A blank invoice
        // number falls back to "Rechnung".
        return string.IsNullOrWhiteSpace(value) ? "Rechnung" : value;
    }
}
