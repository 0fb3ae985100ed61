using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Reads a customer CSV file with the CSV reader of MaterialImportService (encoding, delimiter,
/// quotes). Errors are thrown as CUSTOMER_IMPORT_* codes, which CustomerCsvImportViewModel maps to
/// texts.
/// </summary>
public static class CustomerCsvService
{
    private const long MaximumFileBytes = 10 * 1024 * 1024;
    private const int MaximumRows = 10_000;

    public static CustomerCsvDocument Read(string path)
    {
        if (new FileInfo(path).Length > MaximumFileBytes)
            throw new InvalidDataException("CUSTOMER_IMPORT_FILE_TOO_LARGE");
        string content = MaterialImportService.ReadText(path);
        // Every quote toggles quoting and an escaped "" toggles twice, so an odd count means a
        // quoted cell that never closes.
        if (content.Count(ch => ch == '"') % 2 != 0)
            throw new InvalidDataException("CUSTOMER_IMPORT_QUOTES_INVALID");
        var rows = MaterialImportService.ParseCsv(content, MaterialImportService.DetectDelimiter(content));
        // The header plus at least one data row are required.
        if (rows.Count < 2) throw new InvalidDataException("CUSTOMER_IMPORT_EMPTY");
        // A header that stays one cell had none of ';', ',' or tab outside quotes.
        if (rows[0].Count < 2) throw new InvalidDataException("CUSTOMER_IMPORT_DELIMITER_UNKNOWN");
        if (rows.Count - 1 > MaximumRows) throw new InvalidDataException("CUSTOMER_IMPORT_TOO_MANY_ROWS");
        return new CustomerCsvDocument(rows[0], rows.Skip(1).ToList());
    }
}
