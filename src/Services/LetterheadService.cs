/*
 * Copies a chosen letterhead file into a Letterheads folder under the app folder, named by
 * document code, and supplies an image path for previewing it. Image files serve as their own
 * preview, while PDFs get a PNG rendered from page 0. A failed render yields an empty preview path
 * instead of an error. EnsurePdfPreview can also be called on its own to render the preview again
 * for an imported PDF.
 */
namespace ZalriTia.Services;

public static class LetterheadService
{
    public static LetterheadImportResult Import(string sourcePath, string documentCode)
    {
        // The extension is lowercased, so ".PDF" and ".JPG" are accepted too.
        string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (extension is not (".png" or ".jpg" or ".jpeg" or ".pdf"))
            throw new InvalidOperationException("LETTERHEAD_UNSUPPORTED_FORMAT");

        string folder = Path.Combine(DatabaseConfiguration.AppFolder, "Letterheads");
        Directory.CreateDirectory(folder);
        // A blank code becomes "Document"; any other code goes into the file name unchanged.
        string safeCode = string.IsNullOrWhiteSpace(documentCode) ? "Document" : documentCode;
        string sourceTarget = Path.Combine(folder, safeCode + "-source" + extension);
        // Importing again with the same code and extension overwrites the earlier copy.
        File.Copy(sourcePath, sourceTarget, true);
        if (extension != ".pdf") return new(sourceTarget, sourceTarget);

        string preview = EnsurePdfPreview(sourceTarget, safeCode);
        // The copied PDF is kept even when no preview could be rendered.
        if (string.IsNullOrWhiteSpace(preview)) return new(sourceTarget, "");
        return new(sourceTarget, preview);
    }

    public static string EnsurePdfPreview(string pdfPath, string documentCode)
    {
        if (!File.Exists(pdfPath) || !string.Equals(Path.GetExtension(pdfPath), ".pdf", StringComparison.OrdinalIgnoreCase)) return "";
        string folder = Path.Combine(DatabaseConfiguration.AppFolder, "Letterheads");
        Directory.CreateDirectory(folder);
        string safeCode = string.IsNullOrWhiteSpace(documentCode) ? "Document" : documentCode;
        string target = Path.Combine(folder, safeCode + "-preview.png");
        return TryCreatePdfPreview(pdfPath, target) ? target : "";
    }

    private static bool TryCreatePdfPreview(string pdfPath, string previewPath)
    {
        try
        {
            // The old preview is deleted first so the existence check below reflects only this
            // render.
            if (File.Exists(previewPath)) File.Delete(previewPath);
            PdfPreviewRenderService.RenderPage(pdfPath, previewPath, 0, 1190);
            // A zero-length output file counts as failure.
            return File.Exists(previewPath) && new FileInfo(previewPath).Length > 0;
        }
        catch (Exception ex)
        {
            // Any rendering exception is logged and reported as false rather than rethrown.
            ErrorLogService.Write("PDF-Briefbogenvorschau konnte nicht erzeugt werden", ex);
            return false;
        }
    }
}
