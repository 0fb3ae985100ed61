/*
 * Holds the application's settings as one mutable object: company master data, tax and bank data,
 * document number prefixes and start values, default texts, SMTP and e-mail templates, update and
 * legal fields, workshop surcharges, logo sizing and PDF document design. Every property has a
 * default, so a fresh instance is usable without loading anything. The per-document-type design
 * map is the only part with logic. EnsurePdfDocumentDesigns fills a missing or null entry for each
 * code in PdfDocumentTypeCodes.All, and GetPdfDocumentDesign runs that fill before every lookup.
 */
using System.Collections.Generic;

namespace ZalriTia.Models;

public class AppSettingItem
{
    public bool IndustrySetupCompleted { get; set; }
    public bool AutomaticEmailSending { get; set; }
    public bool AutomaticBccToSender { get; set; }
    public bool PrivacyPolicyApproved { get; set; }
    public bool TermsOfUseApproved { get; set; }
    public bool CodeSigningReady { get; set; }
    public bool UpdateInfrastructureReady { get; set; }
    public bool WindowsSystemTestsPassed { get; set; }

    /// <summary>
    /// Repeated calls only add what is missing, because existing non-null entries are never
    /// touched. A missing prepayment or partial-invoice design becomes a clone of the invoice
    /// design when one is already stored. Otherwise the entry is built from the global accent
    /// color, font and footer. The loop follows the order of PdfDocumentTypeCodes.All, so whether a
    /// missing invoice entry exists before those two codes depends on that order.
    /// </summary>
    public void EnsurePdfDocumentDesigns()
    {
        // Covers a dictionary set to null, for example by a deserializer reading an explicit null.
        PdfDocumentDesigns ??= new();
        foreach (var code in PdfDocumentTypeCodes.All)
        {
            // Both an absent key and a key mapped to null count as missing.
            if (!PdfDocumentDesigns.TryGetValue(code, out var design) || design is null)
            {
                if ((code == PdfDocumentTypeCodes.Prepayment || code == PdfDocumentTypeCodes.PartialInvoice)
                    && PdfDocumentDesigns.TryGetValue(PdfDocumentTypeCodes.Invoice, out var invoiceDesign) && invoiceDesign is not null)
                {
                    // The continue skips the generic default below, so these two types start from
                    // the invoice's settings.
                    PdfDocumentDesigns[code] = invoiceDesign.Clone();
                    continue;
                }

                // Blank global settings fall back to the same values the properties start with,
                // and a null footer becomes an empty string.
                PdfDocumentDesigns[code] = new PdfDocumentDesignSetting
                {
                    AccentColor = string.IsNullOrWhiteSpace(DocumentAccentColor) ? "#C40018" : DocumentAccentColor,
                    FontFamily = string.IsNullOrWhiteSpace(DocumentFontFamily) ? "Arial" : DocumentFontFamily,
                    FooterText = DocumentFooterText ?? ""
                };
            }
        }
    }

    public PdfDocumentDesignSetting GetPdfDocumentDesign(string code)
    {
        // Filling first means any code in PdfDocumentTypeCodes.All is found; a code outside that
        // set that is not already stored makes the indexer throw KeyNotFoundException.
        EnsurePdfDocumentDesigns();
        return PdfDocumentDesigns![code];
    }
    // Firmenstammdaten
    public string CompanyName { get; set; } = string.Empty;
    public string CompanyOwner { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Website { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;

    // Steuern
    public string VatRate { get; set; } = "19";
    public string TaxNumber { get; set; } = string.Empty;
    public string VatId { get; set; } = string.Empty;
    public string ZipCode { get; set; } = string.Empty;
    public string CountryCode { get; set; } = "DE";
    public string CurrencyCode { get; set; } = "EUR";
    public string IndustryCode { get; set; } = string.Empty;
    public bool SeedIndustryStarterCatalog { get; set; } = true;

    // Bankdaten
    public string Iban { get; set; } = string.Empty;
    public string Bic { get; set; } = string.Empty;
    public string BankName { get; set; } = string.Empty;
    public bool ShowGiroCodeOnInvoices { get; set; } = true;

    // Belegnummern und Standardtexte
    public string InvoicePrefix { get; set; } = "RE";
    public string OfferPrefix { get; set; } = "ANG";
    public string OrderPrefix { get; set; } = "AB";
    public string PrepaymentInvoicePrefix { get; set; } = "VK";
    public string PartialInvoicePrefix { get; set; } = "AR";
    public int OfferStartNumber { get; set; } = 1;
    public int OrderStartNumber { get; set; } = 1;
    public int InvoiceStartNumber { get; set; } = 1;
    public int PrepaymentInvoiceStartNumber { get; set; } = 1;
    public int PartialInvoiceStartNumber { get; set; } = 1;
    public int DefaultIncludedCorrections { get; set; } = 3;
    public int DefaultPaymentTermDays { get; set; } = 14;
    public string DefaultDesignOrderText { get; set; } =
        "Die Designpauschale umfasst die beschriebene Gestaltung und die vereinbarten Korrekturrunden. Weitere Änderungen werden nach Aufwand berechnet.";
    public string DefaultPrepaymentText { get; set; } =
        "Bitte überweisen Sie den ausgewiesenen Betrag vor Leistungsbeginn.";
    public string DefaultPartialInvoiceText { get; set; } =
        "Abschlagsrechnung gemäß vereinbartem Leistungsstand.";
    public bool AutomaticCreditApplication { get; set; } = true;
    public bool AutomaticPdfCreation { get; set; } = true;

    // E-Mail
    public string SmtpHost { get; set; } = string.Empty;
    public int SmtpPort { get; set; } = 587;
    public string SmtpSecurity { get; set; } = "StartTls";
    public string SmtpUserName { get; set; } = string.Empty;
    public string SmtpPasswordProtected { get; set; } = string.Empty;
    public string SmtpFromAddress { get; set; } = string.Empty;
    public string SmtpFromName { get; set; } = string.Empty;
    /// <summary>
    /// The subject and body defaults are taken from the German text set at construction,
    /// independent of LanguageCode, which itself defaults to de.
    /// </summary>
    public string OfferEmailSubject { get; set; } = ZalriTia.Services.LocalizedDefaultTextService.Get("de").OfferEmailSubject;
    public string OfferEmailBody { get; set; } = ZalriTia.Services.LocalizedDefaultTextService.Get("de").OfferEmailBody;
    public string OrderConfirmationEmailSubject { get; set; } = ZalriTia.Services.LocalizedDefaultTextService.Get("de").OrderConfirmationEmailSubject;
    public string OrderConfirmationEmailBody { get; set; } = ZalriTia.Services.LocalizedDefaultTextService.Get("de").OrderConfirmationEmailBody;
    public string PaymentReminderEmailSubject { get; set; } = ZalriTia.Services.LocalizedDefaultTextService.Get("de").PaymentReminderEmailSubject;
    public string PaymentReminderEmailBody { get; set; } = ZalriTia.Services.LocalizedDefaultTextService.Get("de").PaymentReminderEmailBody;
    public string InvoiceEmailSubject { get; set; } = ZalriTia.Services.LocalizedDefaultTextService.Get("de").InvoiceEmailSubject;
    public string InvoiceEmailBody { get; set; } = ZalriTia.Services.LocalizedDefaultTextService.Get("de").InvoiceEmailBody;
    public string DefaultEInvoiceFormat { get; set; } = "XRechnung";
    public bool AttachPdfToInvoiceEmail { get; set; } = true;
    public bool AttachEInvoiceToInvoiceEmail { get; set; } = true;

    // Vertrieb, rechtliche Dokumente und produktseitige Updateprüfung
    public string LegalPublisherName { get; set; } = string.Empty;
    public string SupportEmail { get; set; } = "support@vendor.example";
    public string SupportWebsite { get; set; } = "https://vendor.example";
    public string PrivacyPolicyPath { get; set; } = string.Empty;
    public string TermsOfUsePath { get; set; } = string.Empty;
    public string UpdateManifestUrl { get; set; } = "https://vendor.example/app/updates/manifest.json";
    public string LanguageCode { get; set; } = "de";

    // Werkstatt- und Reinigungsarbeiten
    public decimal WorkshopSurchargePercent { get; set; } = 5m;
    public decimal CleaningFlatFee { get; set; } = 10m;
    public decimal CleaningWorkMinutes { get; set; } = 10m;

    public string LogoPath { get; set; } = string.Empty;
    /// <summary>
    /// The default logo box is 45 by 22.5 mm, which matches the default aspect ratio of 2.0 (45 /
    /// 22.5).
    /// </summary>
    public double LogoWidthMm { get; set; } = 45;
    public double LogoHeightMm { get; set; } = 22.5;
    public double LogoAspectRatio { get; set; } = 2.0;
    public string LogoAlignment { get; set; } = "Left";

    // Dokumentendesign
    public string DocumentAccentColor { get; set; } = "#C40018";
    public string DocumentFontFamily { get; set; } = "Arial";
    public string DocumentFooterText { get; set; } = string.Empty;
    /// <summary>
    /// Keyed by document type code; entries may be missing or null until EnsurePdfDocumentDesigns
    /// runs.
    /// </summary>
    public Dictionary<string, PdfDocumentDesignSetting> PdfDocumentDesigns { get; set; } = new();
}
