/*
 * Copies a generated PDF to a name built from the sanitized document type and number, in the same
 * folder, for use as an email attachment.
 */
namespace ZalriTia.Services;

public static class EmailAttachmentService
{
    public static string Prepare(string generatedPdf, string documentType, string documentNumber)
    {
        if (!File.Exists(generatedPdf)) throw new FileNotFoundException("EMAIL_ATTACHMENT_MISSING", generatedPdf);
        var folder = Path.GetDirectoryName(generatedPdf)!;
        var safeType = Sanitize(documentType);
        var safeNumber = Sanitize(documentNumber);
        var target = Path.Combine(folder, safeType + "_" + safeNumber + "_Example_Agency.pdf");
        // The copy is skipped when the names already coincide; otherwise any existing target is
        // overwritten.
        if (!string.Equals(Path.GetFullPath(generatedPdf), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) File.Copy(generatedPdf, target, true);
        return target;
    }

    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters and spaces become underscores, and outer underscores are then
        // trimmed; "Offer A/7" becomes "Offer_A_7".
        var cleaned = new string((value ?? "").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Replace(' ', '_');
        return cleaned.Trim('_');
    }
}
