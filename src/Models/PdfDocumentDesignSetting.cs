/*
 * Lists seven document type codes and defines one set of PDF design options: accent colour, font,
 * header and footer layout and alignment, logo, and an optional letterhead image with its content
 * margins. Clone produces an independent copy, so one design can be changed without affecting
 * another.
 */
namespace ZalriTia.Models;

public static class PdfDocumentTypeCodes
{
    public const string Offer = "Offer";
    public const string Invoice = "Invoice";
    public const string Prepayment = "Prepayment";
    public const string PartialInvoice = "PartialInvoice";
    public const string SalesOrder = "SalesOrder";
    public const string Production = "Production";
    public const string Measurement = "Measurement";

    /// <summary>
    /// Collects all seven codes in one fixed order. A newly added code must also be listed here to
    /// appear when callers loop over All.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Offer,
        Invoice,
        Prepayment,
        PartialInvoice,
        SalesOrder,
        Production,
        Measurement
    ];
}

public sealed class PdfDocumentDesignSetting
{
    public string AccentColor { get; set; } = "#C40018";
    public string FontFamily { get; set; } = "Arial";
    public string FooterText { get; set; } = "";
    public string HeaderLayout { get; set; } = "Modern";
    public string HeaderTextAlignment { get; set; } = "Left";
    public string FooterTextAlignment { get; set; } = "Center";
    public bool ShowLogo { get; set; } = true;
    public string LetterheadSourcePath { get; set; } = "";
    public string LetterheadImagePath { get; set; } = "";
    public bool LetterheadFirstPageOnly { get; set; } = true;
    /// <summary>
    /// Top and bottom content margins in millimetres used with the letterhead, defaulting to 38 and
    /// 20.
    /// </summary>
    public double LetterheadContentTopMarginMm { get; set; } = 38;
    public double LetterheadContentBottomMarginMm { get; set; } = 20;

    /// <summary>
    /// Copies each property into a new instance. Because every value is a string, bool or double,
    /// the copy shares no mutable state with the source. A property added to the class must also be
    /// added here, or copies will silently reset it to its default.
    /// </summary>
    public PdfDocumentDesignSetting Clone()
    {
        return new PdfDocumentDesignSetting
        {
            AccentColor = AccentColor,
            FontFamily = FontFamily,
            FooterText = FooterText,
            HeaderLayout = HeaderLayout,
            HeaderTextAlignment = HeaderTextAlignment,
            FooterTextAlignment = FooterTextAlignment,
            ShowLogo = ShowLogo,
            LetterheadSourcePath = LetterheadSourcePath,
            LetterheadImagePath = LetterheadImagePath,
            LetterheadFirstPageOnly = LetterheadFirstPageOnly,
            LetterheadContentTopMarginMm = LetterheadContentTopMarginMm,
            LetterheadContentBottomMarginMm = LetterheadContentBottomMarginMm
        };
    }
}
