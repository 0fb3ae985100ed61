using PDFtoImage;

namespace ZalriTia.Services;

/// <summary>
/// Renders PDF pages to PNG files through PDFtoImage (PDFium and SkiaSharp), whose packages bring
/// the native libraries for Windows and Linux on x64 and Arm.
/// </summary>
public static class PdfPreviewRenderService
{
    /// <summary>
    /// Writes page pageIndex (0-based) as a PNG of pixelWidth pixels; the height follows the page's
    /// aspect ratio.
    /// </summary>
    public static void RenderPage(string pdfPath, string pngPath, int pageIndex, int pixelWidth)
    {
        using var pdf = File.OpenRead(pdfPath);
        Conversion.SavePng(pngPath, pdf, pageIndex, options: new RenderOptions(Width: pixelWidth, WithAspectRatio: true));
    }

    public static int GetPageCount(string pdfPath)
    {
        using var pdf = File.OpenRead(pdfPath);
        return Conversion.GetPageCount(pdf);
    }
}
