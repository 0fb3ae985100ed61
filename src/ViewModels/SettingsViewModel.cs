/*
 * Backs a WPF settings screen: nearly every bound property reads and writes through one
 * AppSettingItem held in `settings`. Load replaces that object from SettingsService and raises
 * change notifications for everything bound to it. PDF design properties go through
 * CurrentPdfDesign, so switching the selected document type swaps the design being edited, and
 * RefreshPdfDesignBindings must then re-announce them. Option lists with localized names are
 * rebuilt on every language change while the stored codes are kept. Most edits stay in memory
 * until Save, but selecting a currency, language, logo or letterhead saves the whole object at
 * once. Commands wrap each action so that a failure becomes a log entry and a status message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Single backing store for almost every bound property; Load swaps in a new instance, so every
    /// binding has to be re-notified afterwards.
    /// </summary>
    private AppSettingItem settings = new();
    private string statusText = string.Empty;
    private string updateStatus = string.Empty;
    /// <summary>
    /// Plain SMTP password, kept outside `settings`; only its protected form is written into
    /// `settings`, in Save, and Load fills it from the unprotected stored value.
    /// </summary>
    private string smtpPassword = string.Empty;
    private string smtpTestStatus = string.Empty;
    private Brush smtpTestStatusBrush = Brushes.LightGray;
    private LanguageOption selectedLanguage;
    private CurrencyOption selectedCurrency;
    private LogoAlignmentOption selectedLogoAlignment;
    private PdfDesignOption selectedPdfDocument;
    private LogoAlignmentOption selectedHeaderTextAlignment;
    private LogoAlignmentOption selectedFooterTextAlignment;
    /// <summary>
    /// Re-entrancy guard for the logo width and height setters. Each setter changes both values and
    /// raises notifications for both, so a binding writing a value back mid-update would otherwise
    /// start a second pass.
    /// </summary>
    private bool synchronizingLogoSize;
    /// <summary>
    /// Result of the last successful update check. InstallUpdateAsync requires it, and the
    /// language-change handler uses its absence to reset UpdateStatus.
    /// </summary>
    private UpdateInfo availableUpdate;
    private bool isSmtpTesting;
    private bool isAdminToolsVisible;
    private bool isUpdateAvailable;
    /// <summary>
    /// Rebuilt by RebuildLogoAlignments with localized labels. The same list also feeds the header
    /// and footer text alignment selections.
    /// </summary>
    public IReadOnlyList<LogoAlignmentOption> LogoAlignments { get; private set; } = [];
    public IReadOnlyList<string> DocumentFonts { get; } = ["Arial", "Calibri", "Times New Roman"];

    public IReadOnlyList<string> AccentColors { get; } = [
        "#C40018", "#D4AF37", "#1E6FD9", "#009688", "#2E7D32",
        "#6A1B9A", "#EF6C00", "#455A64", "#111315", "#8B1E3F"
    ];
    public IReadOnlyList<PdfDesignOption> PdfDocuments { get; private set; } = [];
    public IReadOnlyList<SmtpSecurityOption> SmtpSecurityOptions { get; private set; } = [];

    public IReadOnlyList<LanguageOption> Languages { get; } = [
        new("de", "Deutsch"),
        new("en", "English"),
        new("tr", "Türkçe"),
        new("fr", "Français"),
        new("it", "Italiano")
    ];
    public Visibility LanguageSelectionVisibility => Visibility.Visible;
    public IReadOnlyList<CurrencyOption> Currencies { get; } = [
        new("EUR", "Euro"),
        new("USD", "US Dollar"),
        new("GBP", "Pound Sterling"),
        new("CHF", "Swiss Franc"),
        new("TRY", "Turkish Lira")
    ];

    /// <summary>
    /// Besides its own notification, it refreshes the preview company name and the GiroCode
    /// preview, because both are derived from this value.
    /// </summary>
    public string CompanyName { get => settings.CompanyName; set { settings.CompanyName = value; OnPropertyChanged(); OnPropertyChanged(nameof(PdfPreviewCompanyName)); RefreshGiroCodePreview(); } }
    public string Email { get => settings.Email; set { settings.Email = value; OnPropertyChanged(); } }
    public string Phone { get => settings.Phone; set { settings.Phone = value; OnPropertyChanged(); } }
    public string Website { get => settings.Website; set { settings.Website = value; OnPropertyChanged(); } }
    public string Street { get => settings.Street; set { settings.Street = value; OnPropertyChanged(); } }
    public string City { get => settings.City; set { settings.City = value; OnPropertyChanged(); } }
    public string VatRate { get => settings.VatRate; set { settings.VatRate = value; OnPropertyChanged(); } }
    public string TaxNumber { get => settings.TaxNumber; set { settings.TaxNumber = value; OnPropertyChanged(); } }
    public string VatId { get => settings.VatId; set { settings.VatId = value; OnPropertyChanged(); } }
    public string ZipCode { get => settings.ZipCode; set { settings.ZipCode = value; OnPropertyChanged(); } }
    public string CountryCode { get => settings.CountryCode; set { settings.CountryCode = value; OnPropertyChanged(); } }

    /// <summary>
    /// The IBAN is an input to GiroCodeService.TryCreateMatrix, so each change rebuilds the
    /// GiroCode preview.
    /// </summary>
    public string Iban
    {
        get => settings.Iban;
        set
        {
            settings.Iban = value;
            OnPropertyChanged();
            RefreshGiroCodePreview();
        }
    }

    public string Bic
    {
        get => settings.Bic;
        set
        {
            settings.Bic = value;
            OnPropertyChanged();
            RefreshGiroCodePreview();
        }
    }

    public string BankName { get => settings.BankName; set { settings.BankName = value; OnPropertyChanged(); } }

    /// <summary>
    /// Toggling this refreshes the GiroCode preview, since the preview depends on the settings
    /// passed to TryCreateMatrix.
    /// </summary>
    public bool ShowGiroCodeOnInvoices
    {
        get => settings.ShowGiroCodeOnInvoices;
        set
        {
            settings.ShowGiroCodeOnInvoices = value;
            OnPropertyChanged();
            RefreshGiroCodePreview();
        }
    }

    /// <summary>
    /// The value is stored after NormalizeDocumentPrefix, with "RE" passed as this document type's
    /// fallback, so the getter can return something other than what was typed. The preview number
    /// embeds the prefix, so it is re-announced as well.
    /// </summary>
    public string InvoicePrefix
    {
        get => settings.InvoicePrefix;
        set
        {
            settings.InvoicePrefix = SettingsService.NormalizeDocumentPrefix(value, "RE");
            OnPropertyChanged();
            OnPropertyChanged(nameof(PdfPreviewDocumentNumber));
        }
    }

    /// <summary>
    /// Same normalize-and-notify pattern as InvoicePrefix, with "ANG" passed as the fallback.
    /// </summary>
    public string OfferPrefix
    {
        get => settings.OfferPrefix;
        set
        {
            settings.OfferPrefix = SettingsService.NormalizeDocumentPrefix(value, "ANG");
            OnPropertyChanged();
            OnPropertyChanged(nameof(PdfPreviewDocumentNumber));
        }
    }

    /// <summary>
    /// Same pattern with "AB". PdfPreviewDocumentNumber uses this prefix for both sales orders and
    /// production cards.
    /// </summary>
    public string OrderPrefix
    {
        get => settings.OrderPrefix;
        set
        {
            settings.OrderPrefix = SettingsService.NormalizeDocumentPrefix(value, "AB");
            OnPropertyChanged();
            OnPropertyChanged(nameof(PdfPreviewDocumentNumber));
        }
    }

    public string PrepaymentInvoicePrefix
    {
        get => settings.PrepaymentInvoicePrefix;
        set
        {
            settings.PrepaymentInvoicePrefix = SettingsService.NormalizeDocumentPrefix(value, "VK");
            OnPropertyChanged();
            OnPropertyChanged(nameof(PdfPreviewDocumentNumber));
        }
    }

    public string PartialInvoicePrefix
    {
        get => settings.PartialInvoicePrefix;
        set
        {
            settings.PartialInvoicePrefix = SettingsService.NormalizeDocumentPrefix(value, "AR");
            OnPropertyChanged();
            OnPropertyChanged(nameof(PdfPreviewDocumentNumber));
        }
    }

    /// <summary>
    /// Start numbers are floored at 1: entering 0 or -5 stores 1, and the getter then shows 1.
    /// </summary>
    public int OfferStartNumber
    {
        get => settings.OfferStartNumber;
        set
        {
            settings.OfferStartNumber = Math.Max(1, value);
            OnPropertyChanged();
        }
    }

    public int OrderStartNumber
    {
        get => settings.OrderStartNumber;
        set
        {
            settings.OrderStartNumber = Math.Max(1, value);
            OnPropertyChanged();
        }
    }

    public int InvoiceStartNumber
    {
        get => settings.InvoiceStartNumber;
        set
        {
            settings.InvoiceStartNumber = Math.Max(1, value);
            OnPropertyChanged();
        }
    }

    public int PrepaymentInvoiceStartNumber
    {
        get => settings.PrepaymentInvoiceStartNumber;
        set
        {
            settings.PrepaymentInvoiceStartNumber = Math.Max(1, value);
            OnPropertyChanged();
        }
    }

    public int PartialInvoiceStartNumber
    {
        get => settings.PartialInvoiceStartNumber;
        set
        {
            settings.PartialInvoiceStartNumber = Math.Max(1, value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Floored at 0 rather than 1, so zero included corrections is a valid value, while -3 becomes
    /// 0.
    /// </summary>
    public int DefaultIncludedCorrections
    {
        get => settings.DefaultIncludedCorrections;
        set
        {
            settings.DefaultIncludedCorrections = Math.Max(0, value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Payment term days are floored at 0 the same way.
    /// </summary>
    public int DefaultPaymentTermDays
    {
        get => settings.DefaultPaymentTermDays;
        set
        {
            settings.DefaultPaymentTermDays = Math.Max(0, value);
            OnPropertyChanged();
        }
    }

    public string DefaultDesignOrderText
    {
        get => settings.DefaultDesignOrderText;
        set { settings.DefaultDesignOrderText = value; OnPropertyChanged(); }
    }

    public string DefaultPrepaymentText
    {
        get => settings.DefaultPrepaymentText;
        set { settings.DefaultPrepaymentText = value; OnPropertyChanged(); }
    }

    public string DefaultPartialInvoiceText
    {
        get => settings.DefaultPartialInvoiceText;
        set { settings.DefaultPartialInvoiceText = value; OnPropertyChanged(); }
    }

    public bool AutomaticCreditApplication
    {
        get => settings.AutomaticCreditApplication;
        set { settings.AutomaticCreditApplication = value; OnPropertyChanged(); }
    }

    public bool AutomaticPdfCreation
    {
        get => settings.AutomaticPdfCreation;
        set { settings.AutomaticPdfCreation = value; OnPropertyChanged(); }
    }

    public bool AutomaticEmailSending
    {
        get => settings.AutomaticEmailSending;
        set { settings.AutomaticEmailSending = value; OnPropertyChanged(); }
    }

    public string SmtpHost
    {
        get => settings.SmtpHost;
        set { settings.SmtpHost = value; OnPropertyChanged(); }
    }

    public int SmtpPort
    {
        get => settings.SmtpPort;
        set { settings.SmtpPort = value; OnPropertyChanged(); }
    }

    public string SmtpSecurity
    {
        get => settings.SmtpSecurity;
        set
        {
            // Returning early on an unchanged value matters because the port is overwritten below.
            // Without it, a binding that writes back the same security mode during Load would
            // reset a custom port. The null that the ComboBox writes back while its option list is
            // replaced is ignored for the same reason.
            if (value is null || string.Equals(settings.SmtpSecurity, value, StringComparison.Ordinal)) return;

            settings.SmtpSecurity = value;
            OnPropertyChanged();
            // The port follows the security mode: "SslOnConnect" sets 465, and any other code,
            // such as "StartTls", sets 587. The assignment goes through SmtpPort so its binding is
            // notified.
            SmtpPort = value == "SslOnConnect" ? 465 : 587;
        }
    }

    public string SmtpUserName
    {
        get => settings.SmtpUserName;
        set { settings.SmtpUserName = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Bound to the password box. Unlike the other SMTP fields it lives in `smtpPassword`, so
    /// TestSmtpAsync passes it separately and Save protects it before storing.
    /// </summary>
    public string SmtpPassword
    {
        get => smtpPassword;
        set => SetProperty(ref smtpPassword, value);
    }

    public string SmtpFromAddress
    {
        get => settings.SmtpFromAddress;
        set { settings.SmtpFromAddress = value; OnPropertyChanged(); }
    }

    public string SmtpFromName
    {
        get => settings.SmtpFromName;
        set { settings.SmtpFromName = value; OnPropertyChanged(); }
    }

    public string OfferEmailSubject
    {
        get => settings.OfferEmailSubject;
        set { settings.OfferEmailSubject = value; OnPropertyChanged(); }
    }

    public string OfferEmailBody
    {
        get => settings.OfferEmailBody;
        set { settings.OfferEmailBody = value; OnPropertyChanged(); }
    }

    public string OrderConfirmationEmailSubject
    {
        get => settings.OrderConfirmationEmailSubject;
        set { settings.OrderConfirmationEmailSubject = value; OnPropertyChanged(); }
    }

    public string OrderConfirmationEmailBody
    {
        get => settings.OrderConfirmationEmailBody;
        set { settings.OrderConfirmationEmailBody = value; OnPropertyChanged(); }
    }

    public string PaymentReminderEmailSubject
    {
        get => settings.PaymentReminderEmailSubject;
        set { settings.PaymentReminderEmailSubject = value; OnPropertyChanged(); }
    }

    public string PaymentReminderEmailBody
    {
        get => settings.PaymentReminderEmailBody;
        set { settings.PaymentReminderEmailBody = value; OnPropertyChanged(); }
    }

    public bool AutomaticBccToSender
    {
        get => settings.AutomaticBccToSender;
        set { settings.AutomaticBccToSender = value; OnPropertyChanged(); }
    }


    public string InvoiceEmailSubject
    {
        get => settings.InvoiceEmailSubject;
        set { settings.InvoiceEmailSubject = value; OnPropertyChanged(); }
    }

    public string InvoiceEmailBody
    {
        get => settings.InvoiceEmailBody;
        set { settings.InvoiceEmailBody = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Result text of the last SMTP test. SmtpTestStatusBrush colours it: Goldenrod while running,
    /// LimeGreen on success, OrangeRed on failure.
    /// </summary>
    public string SmtpTestStatus
    {
        get => smtpTestStatus;
        private set => SetProperty(ref smtpTestStatus, value);
    }

    public Brush SmtpTestStatusBrush
    {
        get => smtpTestStatusBrush;
        private set => SetProperty(ref smtpTestStatusBrush, value);
    }

    public bool IsSmtpTesting
    {
        get => isSmtpTesting;
        private set => SetProperty(ref isSmtpTesting, value);
    }

    public bool IsAdminToolsVisible
    {
        get => isAdminToolsVisible;
        private set => SetProperty(ref isAdminToolsVisible, value);
    }
    public bool IsUpdateAvailable
    {
        get => isUpdateAvailable;
        private set => SetProperty(ref isUpdateAvailable, value);
    }

    public string DefaultEInvoiceFormat
    {
        get => settings.DefaultEInvoiceFormat;
        set { settings.DefaultEInvoiceFormat = value; OnPropertyChanged(); }
    }

    public bool AttachPdfToInvoiceEmail
    {
        get => settings.AttachPdfToInvoiceEmail;
        set { settings.AttachPdfToInvoiceEmail = value; OnPropertyChanged(); }
    }

    public bool AttachEInvoiceToInvoiceEmail
    {
        get => settings.AttachEInvoiceToInvoiceEmail;
        set { settings.AttachEInvoiceToInvoiceEmail = value; OnPropertyChanged(); }
    }



    public string LegalPublisherName
    {
        get => settings.LegalPublisherName;
        set { settings.LegalPublisherName = value; OnPropertyChanged(); }
    }

    public string SupportEmail
    {
        get => settings.SupportEmail;
        set { settings.SupportEmail = value; OnPropertyChanged(); }
    }

    public string SupportWebsite
    {
        get => settings.SupportWebsite;
        set { settings.SupportWebsite = value; OnPropertyChanged(); }
    }

    public string PrivacyPolicyPath
    {
        get => settings.PrivacyPolicyPath;
        set { settings.PrivacyPolicyPath = value; OnPropertyChanged(); }
    }

    public string TermsOfUsePath
    {
        get => settings.TermsOfUsePath;
        set { settings.TermsOfUsePath = value; OnPropertyChanged(); }
    }

    public bool PrivacyPolicyApproved
    {
        get => settings.PrivacyPolicyApproved;
        set { settings.PrivacyPolicyApproved = value; OnPropertyChanged(); }
    }

    public bool TermsOfUseApproved
    {
        get => settings.TermsOfUseApproved;
        set { settings.TermsOfUseApproved = value; OnPropertyChanged(); }
    }

    public bool CodeSigningReady
    {
        get => settings.CodeSigningReady;
        set { settings.CodeSigningReady = value; OnPropertyChanged(); }
    }

    public bool UpdateInfrastructureReady
    {
        get => settings.UpdateInfrastructureReady;
        set { settings.UpdateInfrastructureReady = value; OnPropertyChanged(); }
    }

    public bool WindowsSystemTestsPassed
    {
        get => settings.WindowsSystemTestsPassed;
        set { settings.WindowsSystemTestsPassed = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Read-only and taken from ProductionConfiguration, not from `settings`. CheckForUpdatesAsync
    /// refuses to run when it is blank.
    /// </summary>
    public string UpdateManifestUrl => ProductionConfiguration.UpdateManifestUrl;

    public string UpdateStatus
    {
        get => updateStatus;
        set => SetProperty(ref updateStatus, value);
    }

    /// <summary>
    /// The surcharge and the two cleaning values below are floored at 0, so a negative entry such
    /// as -10 is stored as 0.
    /// </summary>
    public decimal WorkshopSurchargePercent
    {
        get => settings.WorkshopSurchargePercent;
        set { settings.WorkshopSurchargePercent = Math.Max(0, value); OnPropertyChanged(); }
    }

    public decimal CleaningFlatFee
    { get => settings.CleaningFlatFee; set { settings.CleaningFlatFee = Math.Max(0, value); OnPropertyChanged(); } }

    public decimal CleaningWorkMinutes
    { get => settings.CleaningWorkMinutes; set { settings.CleaningWorkMinutes = Math.Max(0, value); OnPropertyChanged(); } }

    /// <summary>
    /// Private setter: the path only changes through SelectLogo, which copies the file first, and
    /// through ClearLogo.
    /// </summary>
    public string LogoPath { get => settings.LogoPath; private set { settings.LogoPath = value; OnPropertyChanged(); } }

    /// <summary>
    /// Clamps the width to 1 .. min(180, 80 × ratio) and derives the height from the aspect ratio.
    /// With ratio 2, entering 200 gives width min(180, 160) = 160 and height 80; with ratio 4, the
    /// cap is 180 and the height is 45.
    /// </summary>
    public double LogoWidthMm
    {
        get => settings.LogoWidthMm;
        set
        {
            if (synchronizingLogoSize) return;

            synchronizingLogoSize = true;
            // The ratio is clamped to 0.05..100 so the division below can never be by zero or blow
            // up for a degenerate stored ratio.
            var ratio = Math.Clamp(settings.LogoAspectRatio, 0.05, 100);
            settings.LogoWidthMm = Math.Clamp(value, 1, Math.Min(180, 80 * ratio));
            settings.LogoHeightMm = settings.LogoWidthMm / ratio;
            OnPropertyChanged(nameof(LogoWidthMm));
            OnPropertyChanged(nameof(LogoHeightMm));
            synchronizingLogoSize = false;
        }
    }

    /// <summary>
    /// Mirror of LogoWidthMm: the height is clamped to 1 .. min(80, 180 / ratio) and the width
    /// follows. With ratio 2, entering 100 gives height min(80, 90) = 80 and width 160, so both
    /// setters keep the logo within 180 × 80 mm.
    /// </summary>
    public double LogoHeightMm
    {
        get => settings.LogoHeightMm;
        set
        {
            if (synchronizingLogoSize) return;

            synchronizingLogoSize = true;
            var ratio = Math.Clamp(settings.LogoAspectRatio, 0.05, 100);
            settings.LogoHeightMm = Math.Clamp(value, 1, Math.Min(80, 180 / ratio));
            settings.LogoWidthMm = settings.LogoHeightMm * ratio;
            OnPropertyChanged(nameof(LogoWidthMm));
            OnPropertyChanged(nameof(LogoHeightMm));
            synchronizingLogoSize = false;
        }
    }

    /// <summary>
    /// Design entry for the selected document type, falling back to the offer design while nothing
    /// is selected. All Document* and letterhead properties read and write through this, so they
    /// edit whichever document is selected.
    /// </summary>
    private PdfDocumentDesignSetting CurrentPdfDesign => settings.GetPdfDocumentDesign(SelectedPdfDocument?.Code ?? PdfDocumentTypeCodes.Offer);

    /// <summary>
    /// Changing the document switches the target of every design-backed property.
    /// RefreshPdfDesignBindings re-announces them, and the titles, preview number and GiroCode
    /// preview are refreshed because they depend on the document code.
    /// </summary>
    public PdfDesignOption SelectedPdfDocument
    {
        get => selectedPdfDocument;
        set
        {
            // SetProperty returning false means the value did not change, so an unchanged or null
            // selection skips the refresh.
            if (!SetProperty(ref selectedPdfDocument, value) || value == null)
            {
                return;
            }

            RefreshPdfDesignBindings();
            OnPropertyChanged(nameof(PdfPreviewDocumentTitle));
            OnPropertyChanged(nameof(PdfPreviewDocumentNumber));
            OnPropertyChanged(nameof(LetterheadSectionTitle));
            OnPropertyChanged(nameof(LetterheadSectionDescription));
            OnPropertyChanged(nameof(LetterheadUploadButtonText));
            RefreshGiroCodePreview();
        }
    }

    /// <summary>
    /// Written into the currently selected document's design only; other document types keep their
    /// own accent colour, font and footer.
    /// </summary>
    public string DocumentAccentColor
    {
        get => CurrentPdfDesign.AccentColor;
        set { CurrentPdfDesign.AccentColor = value; OnPropertyChanged(); }
    }

    public string DocumentFontFamily
    {
        get => CurrentPdfDesign.FontFamily;
        set { CurrentPdfDesign.FontFamily = value; OnPropertyChanged(); }
    }

    public string DocumentFooterText
    {
        get => CurrentPdfDesign.FooterText;
        set { CurrentPdfDesign.FooterText = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Writes the chosen code into the current design only when the selection actually changes.
    /// RefreshPdfDesignBindings and RebuildLogoAlignments assign the backing field directly, so
    /// loading a design never writes back into it.
    /// </summary>
    public LogoAlignmentOption SelectedHeaderTextAlignment
    {
        get => selectedHeaderTextAlignment;
        set
        {
            if (!SetProperty(ref selectedHeaderTextAlignment, value) || value == null)
            {
                return;
            }

            CurrentPdfDesign.HeaderTextAlignment = value.Code;
        }
    }

    /// <summary>
    /// Same pattern as the header alignment, storing into the current design's FooterTextAlignment.
    /// </summary>
    public LogoAlignmentOption SelectedFooterTextAlignment
    {
        get => selectedFooterTextAlignment;
        set
        {
            if (!SetProperty(ref selectedFooterTextAlignment, value) || value == null)
            {
                return;
            }

            CurrentPdfDesign.FooterTextAlignment = value.Code;
        }
    }

    public bool DocumentShowLogo
    {
        get => CurrentPdfDesign.ShowLogo;
        set { CurrentPdfDesign.ShowLogo = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Path of the imported letterhead source for the current design. DocumentLetterheadImagePath
    /// is the rendered image that SelectLetterhead or RefreshPdfDesignBindings fills in.
    /// </summary>
    public string DocumentLetterheadPath => CurrentPdfDesign.LetterheadSourcePath;

    public string DocumentLetterheadImagePath => CurrentPdfDesign.LetterheadImagePath;

    /// <summary>
    /// Requires the file to exist on disk, not just a stored path, so a moved or deleted letterhead
    /// switches the preview back to the built-in header and footer layout.
    /// </summary>
    public bool HasDocumentLetterhead =>
        !string.IsNullOrWhiteSpace(DocumentLetterheadPath) && File.Exists(DocumentLetterheadPath);

    /// <summary>
    /// True only for an existing .pdf source whose rendered image is missing, either with an empty
    /// path or with no file at that path.
    /// </summary>
    public bool HasPdfLetterheadPreview =>
        string.Equals(Path.GetExtension(DocumentLetterheadPath), ".pdf", StringComparison.OrdinalIgnoreCase) &&
        File.Exists(DocumentLetterheadPath) &&
        (string.IsNullOrWhiteSpace(DocumentLetterheadImagePath) || !File.Exists(DocumentLetterheadImagePath));

    /// <summary>
    /// Production and measurement documents use template wording for the letterhead section. Every
    /// other code, including no selection, uses the letterhead texts.
    /// </summary>
    public string LetterheadSectionTitle => SelectedPdfDocument?.Code switch
    {
        PdfDocumentTypeCodes.Production => ResourceText("SettingsProductionTemplateTitle"),
        PdfDocumentTypeCodes.Measurement => ResourceText("SettingsMeasurementTemplateTitle"),
        _ => ResourceText("SettingsLetterheadTitle")
    };

    public string LetterheadSectionDescription => SelectedPdfDocument?.Code switch
    {
        PdfDocumentTypeCodes.Production => ResourceText("SettingsProductionTemplateDescription"),
        PdfDocumentTypeCodes.Measurement => ResourceText("SettingsMeasurementTemplateDescription"),
        _ => ResourceText("SettingsLetterheadDescription")
    };

    public string LetterheadUploadButtonText => SelectedPdfDocument?.Code switch
    {
        PdfDocumentTypeCodes.Production => ResourceText("SettingsProductionTemplateUpload"),
        PdfDocumentTypeCodes.Measurement => ResourceText("SettingsMeasurementTemplateUpload"),
        _ => ResourceText("SettingsLetterheadUpload")
    };

    /// <summary>
    /// An empty or whitespace company name shows a localized placeholder in the preview instead of
    /// a blank header.
    /// </summary>
    public string PdfPreviewCompanyName =>
        string.IsNullOrWhiteSpace(settings.CompanyName)
            ? ResourceText("SettingsPdfPreviewCompanyPlaceholder")
            : settings.CompanyName;

    /// <summary>
    /// Maps the document code to a localized title. Offer and any unmatched code, including no
    /// selection, share the offer title.
    /// </summary>
    public string PdfPreviewDocumentTitle => SelectedPdfDocument?.Code switch
    {
        PdfDocumentTypeCodes.Invoice => ResourceText("PdfInvoiceTitle"),
        PdfDocumentTypeCodes.Prepayment => ResourceText("WorkflowTypePrepayment"),
        PdfDocumentTypeCodes.PartialInvoice => ResourceText("WorkflowTypePartialInvoice"),
        PdfDocumentTypeCodes.SalesOrder => ResourceText("SalesOrdersPdfTitle"),
        PdfDocumentTypeCodes.Production => ResourceText("ProductionWorkCardTitle"),
        PdfDocumentTypeCodes.Measurement => ResourceText("PdfMeasurementTitle"),
        _ => ResourceText("PdfOfferTitle")
    };

    /// <summary>
    /// Sample number built as prefix, current year and "-0001". With prefix "RE" an invoice preview
    /// reads "RE", the year, then "-0001". Production reuses the order prefix, and measurement
    /// always shows "AUF-0001" without any prefix.
    /// </summary>
    public string PdfPreviewDocumentNumber => SelectedPdfDocument?.Code switch
    {
        PdfDocumentTypeCodes.Invoice => $"{settings.InvoicePrefix}{DateTime.Today.Year}-0001",
        PdfDocumentTypeCodes.Prepayment => $"{settings.PrepaymentInvoicePrefix}{DateTime.Today.Year}-0001",
        PdfDocumentTypeCodes.PartialInvoice => $"{settings.PartialInvoicePrefix}{DateTime.Today.Year}-0001",
        PdfDocumentTypeCodes.SalesOrder => $"{settings.OrderPrefix}{DateTime.Today.Year}-0001",
        PdfDocumentTypeCodes.Production => $"{settings.OrderPrefix}{DateTime.Today.Year}-0001",
        PdfDocumentTypeCodes.Measurement => "AUF-0001",
        _ => $"{settings.OfferPrefix}{DateTime.Today.Year}-0001"
    };

    public bool DocumentLetterheadFirstPageOnly
    {
        get => CurrentPdfDesign.LetterheadFirstPageOnly;
        set { CurrentPdfDesign.LetterheadFirstPageOnly = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Clamped to 15..100 mm, so entering 5 stores 15. The preview margin is re-announced because
    /// it is computed from this value.
    /// </summary>
    public double LetterheadContentTopMarginMm
    {
        get => CurrentPdfDesign.LetterheadContentTopMarginMm;
        set
        {
            CurrentPdfDesign.LetterheadContentTopMarginMm = Math.Clamp(value, 15, 100);
            OnPropertyChanged();
            OnPropertyChanged(nameof(PdfPreviewContentMargin));
        }
    }

    /// <summary>
    /// The bottom margin is clamped to 10..60 mm, so 70 becomes 60.
    /// </summary>
    public double LetterheadContentBottomMarginMm
    {
        get => CurrentPdfDesign.LetterheadContentBottomMarginMm;
        set
        {
            CurrentPdfDesign.LetterheadContentBottomMarginMm = Math.Clamp(value, 10, 60);
            OnPropertyChanged();
            OnPropertyChanged(nameof(PdfPreviewContentMargin));
        }
    }

    /// <summary>
    /// With a letterhead, the top and bottom preview margins scale the stored millimetres by 2.83,
    /// so a 30 mm top margin gives 84.9. Without one, fixed margins of 46, 42, 46 and 32 apply.
    /// </summary>
    public Thickness PdfPreviewContentMargin => HasDocumentLetterhead
        ? new Thickness(46,
            CurrentPdfDesign.LetterheadContentTopMarginMm * 2.83,
            46,
            CurrentPdfDesign.LetterheadContentBottomMarginMm * 2.83)
        : new Thickness(46, 42, 46, 32);

    /// <summary>
    /// The preview header and footer collapse to 0 height while a letterhead exists, leaving the
    /// letterhead margins alone to position the content.
    /// </summary>
    public double PdfPreviewHeaderHeight => HasDocumentLetterhead ? 0 : 128;
    public double PdfPreviewFooterHeight => HasDocumentLetterhead ? 0 : 78;

    /// <summary>
    /// Shown only for invoice, prepayment and partial invoice documents, and only when a matrix can
    /// be built from the current settings with the fixed value 386.75 and the preview number.
    /// </summary>
    public bool ShowGiroCodeInPdfPreview =>
        SelectedPdfDocument?.Code is PdfDocumentTypeCodes.Invoice or PdfDocumentTypeCodes.Prepayment or PdfDocumentTypeCodes.PartialInvoice &&
        GiroCodeService.TryCreateMatrix(settings, 386.75m, PdfPreviewDocumentNumber, out _, out _);

    /// <summary>
    /// Renders the GiroCode matrix as a frozen vector image, or returns null when no matrix can be
    /// built.
    /// </summary>
    public ImageSource GiroCodePreviewImage
    {
        get
        {
            if (!GiroCodeService.TryCreateMatrix(settings, 386.75m, PdfPreviewDocumentNumber, out var matrix, out _))
            {
                return null;
            }

            // GetLength(0) is used for both loops, so the matrix is read as a square of `size` by
            // `size` cells.
            var size = matrix.GetLength(0);
            var geometry = new GeometryGroup();
            for (var row = 0; row < size; row++)
            {
                for (var column = 0; column < size; column++)
                {
                    if (matrix[row, column])
                    {
                        // Each set cell becomes a 1 × 1 square shifted by 4, which leaves a 4-unit
                        // white border. A 25-cell matrix produces a 33 × 33 drawing.
                        geometry.Children.Add(new RectangleGeometry(new Rect(column + 4, row + 4, 1, 1)));
                    }
                }
            }

            // Freezing the geometry, drawing and image makes them immutable, so WPF can render
            // them without tracking changes.
            geometry.Freeze();
            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, size + 8, size + 8))));
            drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, geometry));
            drawing.Freeze();

            var image = new DrawingImage(drawing);
            image.Freeze();
            return image;
        }
    }

    /// <summary>
    /// Called by every setter that changes an input of the GiroCode: company name, IBAN, BIC,
    /// display flag, currency and selected document.
    /// </summary>
    private void RefreshGiroCodePreview()
    {
        OnPropertyChanged(nameof(ShowGiroCodeInPdfPreview));
        OnPropertyChanged(nameof(GiroCodePreviewImage));
    }

    /// <summary>
    /// Stores the chosen code in `settings` only on a real, non-null change. RebuildLogoAlignments
    /// sets the field directly and writes the code itself.
    /// </summary>
    public LogoAlignmentOption SelectedLogoAlignment
    {
        get => selectedLogoAlignment;
        set
        {
            if (!SetProperty(ref selectedLogoAlignment, value) || value == null)
            {
                return;
            }

            settings.LogoAlignment = value.Code;
        }
    }

    public string StatusText { get => statusText; set => SetProperty(ref statusText, value); }

    /// <summary>
    /// Unlike most properties, a currency change is saved at once. SettingsService.Save writes the
    /// whole `settings` object, so other unsaved edits are persisted with it, but the SMTP password
    /// is only stored by Save.
    /// </summary>
    public CurrencyOption SelectedCurrency
    {
        get => selectedCurrency;
        set
        {
            if (!SetProperty(ref selectedCurrency, value) || value == null)
            {
                return;
            }

            settings.CurrencyCode = value.Code;
            SettingsService.Save(settings);
            StatusText = ResourceText("SettingsStatusCurrencySaved");
            RefreshGiroCodePreview();
        }
    }

    /// <summary>
    /// Switching language rewrites the default texts and document prefixes for the new language,
    /// saves, and then loads the language resources. The notifications below cover each property
    /// those two calls can change.
    /// </summary>
    public LanguageOption SelectedLanguage
    {
        get => selectedLanguage;
        set
        {
            if (!SetProperty(ref selectedLanguage, value) || value == null)
            {
                return;
            }

            settings.LanguageCode = value.Code;
            // Runs before SettingsService.Save so the saved file already holds the localized texts
            // and prefixes.
            LocalizedDefaultTextService.Apply(settings, value.Code);
            SettingsService.ApplyLocalizedDocumentPrefixes(settings, value.Code);
            SettingsService.Save(settings);
            LanguageManager.Load(value.Code);
            OnPropertyChanged(nameof(DefaultDesignOrderText));
            OnPropertyChanged(nameof(DefaultPrepaymentText));
            OnPropertyChanged(nameof(DefaultPartialInvoiceText));
            OnPropertyChanged(nameof(OfferEmailSubject));
            OnPropertyChanged(nameof(OfferEmailBody));
            OnPropertyChanged(nameof(OrderConfirmationEmailSubject));
            OnPropertyChanged(nameof(OrderConfirmationEmailBody));
            OnPropertyChanged(nameof(PaymentReminderEmailSubject));
            OnPropertyChanged(nameof(PaymentReminderEmailBody));
            OnPropertyChanged(nameof(InvoiceEmailSubject));
            OnPropertyChanged(nameof(InvoiceEmailBody));
            OnPropertyChanged(nameof(OfferPrefix));
            OnPropertyChanged(nameof(OrderPrefix));
            OnPropertyChanged(nameof(InvoicePrefix));
            OnPropertyChanged(nameof(PrepaymentInvoicePrefix));
            OnPropertyChanged(nameof(PartialInvoicePrefix));
            StatusText = ResourceText("SettingsStatusLanguageSaved");
        }
    }

    public ICommand SaveCommand { get; }
    public ICommand CreateBackupCommand { get; }
    public ICommand OpenBackupFolderCommand { get; }
    public ICommand RestoreBackupCommand { get; }
    public ICommand CheckForUpdatesCommand { get; }
    public ICommand InstallUpdateCommand { get; }
    public ICommand TestSmtpCommand { get; }
    public ICommand ReloadCommand { get; }
    public ICommand SelectLogoCommand { get; }
    public ICommand ClearLogoCommand { get; }
    public ICommand SelectLetterheadCommand { get; }
    public ICommand ClearLetterheadCommand { get; }
    public ICommand SelectPrivacyPolicyCommand { get; }
    public ICommand SelectTermsOfUseCommand { get; }
    public ICommand CheckReadinessCommand { get; }
    public ICommand CreateSupportBundleCommand { get; }
    public ICommand OpenSupportFolderCommand { get; }

    /// <summary>
    /// Each command is built here. Most run inside ExecuteSafely with a context string for the
    /// error log. RestoreBackup and CreateSupportBundle catch their own errors, and the async
    /// commands discard their Task because each handles failures internally.
    /// </summary>
    public SettingsViewModel()
    {
        SaveCommand = new RelayCommand(_ => ExecuteSafely(Save, "Einstellungen speichern"));
        CreateBackupCommand = new RelayCommand(_ => ExecuteSafely(CreateBackup, "Datensicherung erstellen"));
        OpenBackupFolderCommand = new RelayCommand(_ => ExecuteSafely(OpenBackupFolder, "Sicherungsordner öffnen"));
        RestoreBackupCommand = new RelayCommand(_ => RestoreBackup());
        CheckForUpdatesCommand = new RelayCommand(_ => _ = CheckForUpdatesAsync());
        InstallUpdateCommand = new RelayCommand(_ => _ = InstallUpdateAsync());
        TestSmtpCommand = new RelayCommand(_ => _ = TestSmtpAsync());
        ReloadCommand = new RelayCommand(_ => ExecuteSafely(Load, "Einstellungen neu laden"));
        SelectLogoCommand = new RelayCommand(_ => ExecuteSafely(SelectLogo, "Logo auswählen"));
        ClearLogoCommand = new RelayCommand(_ => ExecuteSafely(ClearLogo, "Logo entfernen"));
        SelectLetterheadCommand = new RelayCommand(_ => ExecuteSafely(SelectLetterhead, "Briefbogen auswählen"));
        ClearLetterheadCommand = new RelayCommand(_ => ExecuteSafely(ClearLetterhead, "Briefbogen entfernen"));
        SelectPrivacyPolicyCommand = new RelayCommand(_ => ExecuteSafely(() => SelectLegalDocument(true), "Datenschutzdokument auswählen"));
        SelectTermsOfUseCommand = new RelayCommand(_ => ExecuteSafely(() => SelectLegalDocument(false), "Nutzungsbedingungen auswählen"));
        CheckReadinessCommand = new RelayCommand(_ => ExecuteSafely(CheckReadiness, "Produktionsbereitschaft prüfen"));
        CreateSupportBundleCommand = new RelayCommand(_ => CreateSupportBundle());
        OpenSupportFolderCommand = new RelayCommand(_ => ExecuteSafely(OpenSupportFolder, "Supportordner öffnen"));
        // Option labels come from ResourceText, so a language change rebuilds all three option
        // lists. The status text is reset only while no update has been found, which keeps an
        // "update available" message visible.
        LanguageManager.LanguageChanged += (_, _) =>
        {
            RebuildLogoAlignments();
            RebuildPdfDesignOptions();
            RebuildSmtpSecurityOptions();
            if (availableUpdate is null)
            {
                UpdateStatus = ResourceText("SettingsUpdateCurrent");
            }
        };
        // Load runs last so every command and the handler exist first. A blank update status
        // afterwards gets the localized "current" text as its starting value.
        Load();
        if (string.IsNullOrWhiteSpace(UpdateStatus))
        {
            UpdateStatus = ResourceText("SettingsUpdateCurrent");
        }
    }

    public void ToggleAdminTools()
    {
        IsAdminToolsVisible = false;
    }

    /// <summary>
    /// Replaces `settings` with the stored settings and re-announces every property. Plain string
    /// notifications are needed because the bound values live on the replaced object rather than in
    /// fields. On failure it falls back to fresh defaults instead of throwing.
    /// </summary>
    public void Load()
    {
        try
        {
            settings = SettingsService.Load();
            OnPropertyChanged(nameof(CompanyName));
            OnPropertyChanged(nameof(Email));
            OnPropertyChanged(nameof(Phone));
            OnPropertyChanged(nameof(Website));
            OnPropertyChanged(nameof(Street));
            OnPropertyChanged(nameof(City));
            OnPropertyChanged(nameof(VatRate));
            OnPropertyChanged(nameof(TaxNumber));
            OnPropertyChanged(nameof(VatId));
            OnPropertyChanged(nameof(ZipCode));
            OnPropertyChanged(nameof(CountryCode));
            OnPropertyChanged(nameof(Iban));
            OnPropertyChanged(nameof(Bic));
            OnPropertyChanged(nameof(BankName));
            OnPropertyChanged(nameof(ShowGiroCodeOnInvoices));
            RefreshGiroCodePreview();
            OnPropertyChanged(nameof(InvoicePrefix));
            OnPropertyChanged(nameof(OfferPrefix));
            OnPropertyChanged(nameof(OrderPrefix));
            OnPropertyChanged(nameof(PrepaymentInvoicePrefix));
            OnPropertyChanged(nameof(PartialInvoicePrefix));
            OnPropertyChanged(nameof(OfferStartNumber));
            OnPropertyChanged(nameof(OrderStartNumber));
            OnPropertyChanged(nameof(InvoiceStartNumber));
            OnPropertyChanged(nameof(PrepaymentInvoiceStartNumber));
            OnPropertyChanged(nameof(PartialInvoiceStartNumber));
            OnPropertyChanged(nameof(DefaultIncludedCorrections));
            OnPropertyChanged(nameof(DefaultPaymentTermDays));
            OnPropertyChanged(nameof(DefaultDesignOrderText));
            OnPropertyChanged(nameof(DefaultPrepaymentText));
            OnPropertyChanged(nameof(DefaultPartialInvoiceText));
            OnPropertyChanged(nameof(AutomaticCreditApplication));
            OnPropertyChanged(nameof(AutomaticPdfCreation));
            OnPropertyChanged(nameof(AutomaticEmailSending));
            // The password is set through the field rather than the setter, and is announced with
            // the other SMTP properties below.
            smtpPassword = SecretProtectionService.Unprotect(settings.SmtpPasswordProtected);
            OnPropertyChanged(nameof(SmtpHost));
            OnPropertyChanged(nameof(SmtpPort));
            OnPropertyChanged(nameof(SmtpSecurity));
            OnPropertyChanged(nameof(SmtpUserName));
            OnPropertyChanged(nameof(SmtpPassword));
            OnPropertyChanged(nameof(SmtpFromAddress));
            OnPropertyChanged(nameof(SmtpFromName));
            OnPropertyChanged(nameof(OfferEmailSubject));
            OnPropertyChanged(nameof(OfferEmailBody));
            OnPropertyChanged(nameof(OrderConfirmationEmailSubject));
            OnPropertyChanged(nameof(OrderConfirmationEmailBody));
            OnPropertyChanged(nameof(PaymentReminderEmailSubject));
            OnPropertyChanged(nameof(PaymentReminderEmailBody));
            OnPropertyChanged(nameof(AutomaticBccToSender));
            OnPropertyChanged(nameof(InvoiceEmailSubject));
            OnPropertyChanged(nameof(InvoiceEmailBody));
            OnPropertyChanged(nameof(DefaultEInvoiceFormat));
            OnPropertyChanged(nameof(AttachPdfToInvoiceEmail));
            OnPropertyChanged(nameof(AttachEInvoiceToInvoiceEmail));
            OnPropertyChanged(nameof(LegalPublisherName));
            OnPropertyChanged(nameof(SupportEmail));
            OnPropertyChanged(nameof(SupportWebsite));
            OnPropertyChanged(nameof(PrivacyPolicyPath));
            OnPropertyChanged(nameof(TermsOfUsePath));
            OnPropertyChanged(nameof(PrivacyPolicyApproved));
            OnPropertyChanged(nameof(TermsOfUseApproved));
            OnPropertyChanged(nameof(CodeSigningReady));
            OnPropertyChanged(nameof(UpdateInfrastructureReady));
            OnPropertyChanged(nameof(WindowsSystemTestsPassed));
            OnPropertyChanged(nameof(UpdateManifestUrl));
            OnPropertyChanged(nameof(SelectedCurrency));
            OnPropertyChanged(nameof(WorkshopSurchargePercent));
            OnPropertyChanged(nameof(CleaningFlatFee));
            OnPropertyChanged(nameof(CleaningWorkMinutes));
            OnPropertyChanged(nameof(LogoPath));
            OnPropertyChanged(nameof(LogoWidthMm));
            OnPropertyChanged(nameof(LogoHeightMm));
            OnPropertyChanged(nameof(DocumentAccentColor));
            OnPropertyChanged(nameof(DocumentFontFamily));
            OnPropertyChanged(nameof(DocumentFooterText));
            OnPropertyChanged(nameof(DocumentShowLogo));
            OnPropertyChanged(nameof(DocumentLetterheadPath));
            OnPropertyChanged(nameof(DocumentLetterheadImagePath));
            OnPropertyChanged(nameof(HasDocumentLetterhead));
            OnPropertyChanged(nameof(DocumentLetterheadFirstPageOnly));
            OnPropertyChanged(nameof(LetterheadContentTopMarginMm));
            OnPropertyChanged(nameof(LetterheadContentBottomMarginMm));
            OnPropertyChanged(nameof(PdfPreviewContentMargin));
            OnPropertyChanged(nameof(PdfPreviewHeaderHeight));
            OnPropertyChanged(nameof(PdfPreviewFooterHeight));
            OnPropertyChanged(nameof(SelectedHeaderTextAlignment));
            OnPropertyChanged(nameof(SelectedFooterTextAlignment));
            // The logo alignments have to be rebuilt before the PDF design options, because
            // RefreshPdfDesignBindings looks up the header and footer selections in
            // LogoAlignments.
            RebuildLogoAlignments();
            RebuildPdfDesignOptions();
            RebuildSmtpSecurityOptions();
            // Language and currency go through their fields, not their setters, because the
            // setters would save and reapply localized texts. A missing language code falls back
            // to "de", and an unknown currency falls back to the first entry, EUR.
            selectedLanguage = Languages.FirstOrDefault(language => language.Code == settings.LanguageCode) ?? Languages.First(language => language.Code == "de");
            selectedCurrency = Currencies.FirstOrDefault(currency => currency.Code == CurrencyService.Normalize(settings.CurrencyCode)) ?? Currencies[0];
            OnPropertyChanged(nameof(SelectedLanguage));
            OnPropertyChanged(nameof(SelectedCurrency));
            StatusText = ResourceText("SettingsStatusLoaded");
        }
        catch (Exception exception)
        {
            // Failure path: logs the error, then builds default settings with the fixed production
            // parameters and ensures every PDF document design exists, so CurrentPdfDesign has
            // entries to read.
            ErrorLogService.Write("Einstellungen konnten in der Oberfläche nicht geladen werden", exception);
            settings = new AppSettingItem();
            ProductionConfiguration.ApplyFixedParameters(settings);
            settings.EnsurePdfDocumentDesigns();
            smtpPassword = string.Empty;
            selectedLanguage = Languages.First(language => language.Code == "de");
            selectedCurrency = Currencies[0];
            RebuildLogoAlignments();
            RebuildPdfDesignOptions();
            RebuildSmtpSecurityOptions();
            // An empty property name is the INotifyPropertyChanged convention for "all properties
            // changed", which re-reads every binding against the default settings.
            OnPropertyChanged(string.Empty);
            StatusText = ResourceText("AppActionError");
        }
    }

    /// <summary>
    /// Creates new Left, Center and Right option objects with current labels and reselects them by
    /// code, since the old objects no longer match the new list.
    /// </summary>
    private void RebuildLogoAlignments()
    {
        var selectedCode = settings.LogoAlignment;
        LogoAlignments =
        [
            new("Left", ResourceText("SettingsLogoAlignmentLeft")),
            new("Center", ResourceText("SettingsLogoAlignmentCenter")),
            new("Right", ResourceText("SettingsLogoAlignmentRight"))
        ];
        OnPropertyChanged(nameof(LogoAlignments));
        // An unknown stored code falls back to Left and is written back into `settings`, so the
        // stored value always matches an offered option.
        selectedLogoAlignment = LogoAlignments.FirstOrDefault(x => x.Code == selectedCode) ?? LogoAlignments[0];
        settings.LogoAlignment = selectedLogoAlignment.Code;
        OnPropertyChanged(nameof(SelectedLogoAlignment));
        // The header alignment falls back to Left and the footer alignment to Center, at index 1,
        // when the current design holds an unmatched code.
        selectedHeaderTextAlignment = LogoAlignments.FirstOrDefault(x => x.Code == CurrentPdfDesign.HeaderTextAlignment) ?? LogoAlignments[0];
        selectedFooterTextAlignment = LogoAlignments.FirstOrDefault(x => x.Code == CurrentPdfDesign.FooterTextAlignment) ?? LogoAlignments[1];
        OnPropertyChanged(nameof(SelectedHeaderTextAlignment));
        OnPropertyChanged(nameof(SelectedFooterTextAlignment));
        OnPropertyChanged(nameof(DocumentLetterheadPath));
        OnPropertyChanged(nameof(DocumentLetterheadImagePath));
        OnPropertyChanged(nameof(HasDocumentLetterhead));
        OnPropertyChanged(nameof(HasPdfLetterheadPreview));
        OnPropertyChanged(nameof(LetterheadContentTopMarginMm));
        OnPropertyChanged(nameof(LetterheadContentBottomMarginMm));
        OnPropertyChanged(nameof(PdfPreviewContentMargin));
        OnPropertyChanged(nameof(PdfPreviewHeaderHeight));
        OnPropertyChanged(nameof(PdfPreviewFooterHeight));
        OnPropertyChanged(nameof(PdfPreviewCompanyName));
        OnPropertyChanged(nameof(PdfPreviewDocumentTitle));
        OnPropertyChanged(nameof(PdfPreviewDocumentNumber));
        OnPropertyChanged(nameof(LetterheadSectionTitle));
        OnPropertyChanged(nameof(LetterheadSectionDescription));
        OnPropertyChanged(nameof(LetterheadUploadButtonText));
    }

    /// <summary>
    /// Rebuilds the two SMTP security options with current labels. Their codes, "SslOnConnect" and
    /// "StartTls", are what SmtpSecurity stores and compares.
    /// </summary>
    private void RebuildSmtpSecurityOptions()
    {
        SmtpSecurityOptions =
        [
            new SmtpSecurityOption("SslOnConnect", ResourceText("SettingsSmtpSslOption")),
            new SmtpSecurityOption("StartTls", ResourceText("SettingsSmtpStartTlsOption"))
        ];
        OnPropertyChanged(nameof(SmtpSecurityOptions));
        // The new option objects leave the ComboBox without a selection; this selects the stored
        // code again.
        OnPropertyChanged(nameof(SmtpSecurity));
    }

    /// <summary>
    /// Keeps the selected document across a rebuild by its code. With nothing selected yet, Offer
    /// is used, and a code not in the list falls back to the first entry.
    /// </summary>
    private void RebuildPdfDesignOptions()
    {
        var documentCode = selectedPdfDocument?.Code ?? PdfDocumentTypeCodes.Offer;
        PdfDocuments =
        [
            new PdfDesignOption(PdfDocumentTypeCodes.Offer, ResourceText("SettingsPdfDocumentOffer")),
            new PdfDesignOption(PdfDocumentTypeCodes.Invoice, ResourceText("SettingsPdfDocumentInvoice")),
            new PdfDesignOption(PdfDocumentTypeCodes.Prepayment, ResourceText("SettingsPdfDocumentPrepayment")),
            new PdfDesignOption(PdfDocumentTypeCodes.PartialInvoice, ResourceText("SettingsPdfDocumentPartialInvoice")),
            new PdfDesignOption(PdfDocumentTypeCodes.SalesOrder, ResourceText("SettingsPdfDocumentSalesOrder")),
            new PdfDesignOption(PdfDocumentTypeCodes.Production, ResourceText("SettingsPdfDocumentProduction")),
            new PdfDesignOption(PdfDocumentTypeCodes.Measurement, ResourceText("SettingsPdfDocumentMeasurement"))
        ];
        OnPropertyChanged(nameof(PdfDocuments));
        // The field is set directly, bypassing the setter, and RefreshPdfDesignBindings is called
        // explicitly instead.
        selectedPdfDocument = PdfDocuments.FirstOrDefault(x => x.Code == documentCode) ?? PdfDocuments[0];
        OnPropertyChanged(nameof(SelectedPdfDocument));
        RefreshPdfDesignBindings();
    }

    /// <summary>
    /// Re-announces every property that reads CurrentPdfDesign. It first creates a missing image
    /// preview for a PDF letterhead, and saves only when the service returned a non-blank path.
    /// </summary>
    private void RefreshPdfDesignBindings()
    {
        var design = CurrentPdfDesign;
        if (string.IsNullOrWhiteSpace(design.LetterheadImagePath) &&
            string.Equals(Path.GetExtension(design.LetterheadSourcePath), ".pdf", StringComparison.OrdinalIgnoreCase) &&
            File.Exists(design.LetterheadSourcePath))
        {
            design.LetterheadImagePath = LetterheadService.EnsurePdfPreview(
                design.LetterheadSourcePath,
                SelectedPdfDocument?.Code ?? PdfDocumentTypeCodes.Offer);
            if (!string.IsNullOrWhiteSpace(design.LetterheadImagePath))
            {
                SettingsService.Save(settings);
            }
        }

        OnPropertyChanged(nameof(DocumentAccentColor));
        OnPropertyChanged(nameof(DocumentFontFamily));
        OnPropertyChanged(nameof(DocumentFooterText));
        OnPropertyChanged(nameof(DocumentShowLogo));

        // Both alignments fall back to the first option here, and stay null if LogoAlignments is
        // still empty.
        selectedHeaderTextAlignment = LogoAlignments.FirstOrDefault(x => x.Code == design.HeaderTextAlignment) ?? LogoAlignments.FirstOrDefault();
        selectedFooterTextAlignment = LogoAlignments.FirstOrDefault(x => x.Code == design.FooterTextAlignment) ?? LogoAlignments.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedHeaderTextAlignment));
        OnPropertyChanged(nameof(SelectedFooterTextAlignment));
        OnPropertyChanged(nameof(DocumentLetterheadPath));
        OnPropertyChanged(nameof(DocumentLetterheadImagePath));
        OnPropertyChanged(nameof(HasDocumentLetterhead));
        OnPropertyChanged(nameof(HasPdfLetterheadPreview));
        OnPropertyChanged(nameof(LetterheadContentTopMarginMm));
        OnPropertyChanged(nameof(LetterheadContentBottomMarginMm));
        OnPropertyChanged(nameof(PdfPreviewContentMargin));
        OnPropertyChanged(nameof(PdfPreviewHeaderHeight));
        OnPropertyChanged(nameof(PdfPreviewFooterHeight));
        OnPropertyChanged(nameof(LetterheadSectionTitle));
        OnPropertyChanged(nameof(LetterheadSectionDescription));
        OnPropertyChanged(nameof(LetterheadUploadButtonText));
    }

    /// <summary>
    /// Copies the chosen image into the app folder as "company-logo" plus its lower-cased
    /// extension, overwriting any earlier copy. It then stores the aspect ratio from the copy's
    /// first frame and saves.
    /// </summary>
    private void SelectLogo()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Logo (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        Directory.CreateDirectory(DatabaseConfiguration.AppFolder);
        var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
        var targetPath = Path.Combine(DatabaseConfiguration.AppFolder, "company-logo" + extension);
        File.Copy(dialog.FileName, targetPath, overwrite: true);
        using (var stream = File.OpenRead(targetPath))
        {
            var source = System.Windows.Media.Imaging.BitmapDecoder.Create(
                stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
            // A zero pixel height would divide by zero, so that case uses a ratio of 2.0. A 600 ×
            // 200 image gives a ratio of 3.
            settings.LogoAspectRatio = source.PixelHeight > 0 ? (double)source.PixelWidth / source.PixelHeight : 2.0;
        }

        LogoPath = targetPath;
        // Writing the width back to itself runs the width setter with the new ratio, which
        // re-clamps the width and recomputes the height. With width 60 and ratio 3, the width
        // stays 60 and the height becomes 20.
        LogoWidthMm = settings.LogoWidthMm;
        SettingsService.Save(settings);
        StatusText = ResourceText("SettingsStatusLogoSelected");
    }

    /// <summary>
    /// Imports the chosen file for the selected document type only. The source and rendered paths
    /// returned by LetterheadService are stored on that document's design before saving.
    /// </summary>
    private void SelectLetterhead()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = ResourceText("SettingsLetterheadFilter"),
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var documentCode = SelectedPdfDocument?.Code ?? PdfDocumentTypeCodes.Offer;
        var result = LetterheadService.Import(dialog.FileName, documentCode);
        CurrentPdfDesign.LetterheadSourcePath = result.SourcePath;
        CurrentPdfDesign.LetterheadImagePath = result.ImagePath;
        SettingsService.Save(settings);
        RefreshPdfDesignBindings();
        StatusText = ResourceText("SettingsLetterheadSelected");
    }

    /// <summary>
    /// Only the stored path is emptied; the settings are saved at once.
    /// </summary>
    private void ClearLogo()
    {
        LogoPath = string.Empty;
        SettingsService.Save(settings);
        StatusText = ResourceText("SettingsStatusLogoCleared");
    }

    /// <summary>
    /// Clears both letterhead paths on the current document's design, saves, and refreshes so the
    /// preview returns to the built-in header and footer.
    /// </summary>
    private void ClearLetterhead()
    {
        CurrentPdfDesign.LetterheadSourcePath = string.Empty;
        CurrentPdfDesign.LetterheadImagePath = string.Empty;
        SettingsService.Save(settings);
        RefreshPdfDesignBindings();
        StatusText = ResourceText("SettingsLetterheadCleared");
    }

    /// <summary>
    /// The only place the SMTP password is persisted: it is protected and stored on `settings` just
    /// before the whole object is saved.
    /// </summary>
    private void Save()
    {
        if (SelectedLanguage != null)
        {
            settings.LanguageCode = SelectedLanguage.Code;
        }
        settings.SmtpPasswordProtected = SecretProtectionService.Protect(SmtpPassword);
        SettingsService.Save(settings);
        StatusText = ResourceText("SettingsStatusSaved");
    }

    /// <summary>
    /// Tests the connection with the current unsaved settings and the password from the field. The
    /// IsSmtpTesting check returns at once while a test is running, so repeated clicks do not start
    /// parallel tests.
    /// </summary>
    private async Task TestSmtpAsync()
    {
        if (IsSmtpTesting) return;

        IsSmtpTesting = true;
        SmtpTestStatus = ResourceText("SettingsSmtpTestRunning");
        SmtpTestStatusBrush = Brushes.Goldenrod;

        try
        {
            await EmailDeliveryService.TestConnectionAsync(settings, SmtpPassword);
            SmtpTestStatus = ResourceText("SettingsSmtpTestSuccessPrecise");
            SmtpTestStatusBrush = Brushes.LimeGreen;
            StatusText = SmtpTestStatus;
        }
        catch (Exception ex)
        {
            // An exception message equal to "SMTP_PORT_IS_IMAP" gets its own text. Otherwise
            // EmailDeliveryService classifies the failure, and unmatched categories use the
            // unknown-failure text.
            var messageKey = ex.Message == "SMTP_PORT_IS_IMAP"
                ? "SettingsSmtpImapPortFailed"
                : EmailDeliveryService.ClassifyConnectionFailure(ex) switch
                {
                    SmtpConnectionFailure.Authentication => "SettingsSmtpAuthenticationFailed",
                    SmtpConnectionFailure.TimeoutOrPortBlocked => "SettingsSmtpTimeoutFailed",
                    SmtpConnectionFailure.Encryption => "SettingsSmtpEncryptionFailed",
                    SmtpConnectionFailure.Configuration => "SettingsSmtpConfigurationFailed",
                    SmtpConnectionFailure.Server => "SettingsSmtpServerFailed",
                    _ => "SettingsSmtpUnknownFailed"
                };

            // The innermost exception message is inserted into the localized text as its format
            // argument.
            var baseMessage = ex.GetBaseException().Message;
            SmtpTestStatus = string.Format(ResourceText(messageKey), baseMessage);
            SmtpTestStatusBrush = Brushes.OrangeRed;
            StatusText = SmtpTestStatus;
        }
        finally
        {
            IsSmtpTesting = false;
        }
    }
    /// <summary>
    /// BackupService returns the created backup's path, which is shown in the status text.
    /// </summary>
    private void CreateBackup()
    {
        var path = BackupService.CreateBackup();
        StatusText = string.Format(ResourceText("SettingsStatusBackupCreated"), path);
    }

    /// <summary>
    /// Stores the chosen file path in the privacy-policy or terms-of-use property. Nothing is saved
    /// here, so the path is kept only after Save.
    /// </summary>
    private void SelectLegalDocument(bool privacyPolicy)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = ResourceText("SettingsLegalDocumentFilter"),
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (privacyPolicy)
        {
            PrivacyPolicyPath = dialog.FileName;
        }
        else
        {
            TermsOfUsePath = dialog.FileName;
        }
    }

    /// <summary>
    /// Shows the passed and total check counts from ProductionReadinessService, with a different
    /// text depending on whether the report is ready.
    /// </summary>
    private void CheckReadiness()
    {
        var report = ProductionReadinessService.Evaluate(settings);
        StatusText = report.IsReady
            ? string.Format(ResourceText("SettingsReadinessReady"), report.PassedCount, report.TotalCount)
            : string.Format(ResourceText("SettingsReadinessIncomplete"), report.PassedCount, report.TotalCount);
    }

    /// <summary>
    /// Handles its own exceptions instead of using ExecuteSafely, so the failure message reaches
    /// the status text. On success the bundle path and its SHA-256 value are shown.
    /// </summary>
    private void CreateSupportBundle()
    {
        try
        {
            var result = SupportBundleService.Create(settings);
            StatusText = string.Format(ResourceText("SettingsSupportBundleCreated"), result.FilePath, result.Sha256);
        }
        catch (Exception exception)
        {
            StatusText = string.Format(ResourceText("SettingsSupportBundleFailed"), exception.Message);
        }
    }

    /// <summary>
    /// Creates the support folder first so the shell has a folder to open. UseShellExecute opens
    /// the path in the default file browser.
    /// </summary>
    private void OpenSupportFolder()
    {
        Directory.CreateDirectory(SupportBundleService.SupportFolder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SupportBundleService.SupportFolder)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Opens the folder returned by BackupService through the shell.
    /// </summary>
    private void OpenBackupFolder()
    {
        var folder = BackupService.GetBackupFolder();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>
    /// Inspects the chosen backup and asks for confirmation showing its file and schema version. It
    /// then restores, reports the safety backup created during the restore, relaunches the
    /// executable and shuts the application down. Any failure becomes a status message.
    /// </summary>
    private void RestoreBackup()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = ResourceText("SettingsRestoreFileFilter"),
            CheckFileExists = true,
            InitialDirectory = BackupService.GetBackupFolder()
        };
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var inspection = BackupService.InspectBackup(dialog.FileName);
            var confirmation = MessageBox.Show(
                string.Format(ResourceText("SettingsRestoreConfirm"), inspection.BackupFile, inspection.SchemaVersion),
                ResourceText("SettingsRestoreTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirmation != MessageBoxResult.Yes)
                return;
            var result = BackupService.RestoreBackup(dialog.FileName);
            MessageBox.Show(
                string.Format(ResourceText("SettingsRestoreSuccess"), result.SafetyBackupFile),
                ResourceText("SettingsRestoreTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // The relaunch happens only when the process path is known and ends in ".exe". The
            // shutdown below runs either way.
            var executablePath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(executablePath) &&
                executablePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executablePath)
                {
                    UseShellExecute = true
                });
            }
            Application.Current?.Shutdown();
        }
        catch (Exception exception)
        {
            StatusText = string.Format(ResourceText("SettingsRestoreFailed"), exception.Message);
        }
    }

    /// <summary>
    /// A blank manifest URL stops with a hint. Otherwise the result is stored in availableUpdate
    /// and IsUpdateAvailable for InstallUpdateAsync, and a failure clears both.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (string.IsNullOrWhiteSpace(UpdateManifestUrl))
        {
            UpdateStatus = ResourceText("SettingsUpdateUrlRequired");
            return;
        }

        try
        {
            UpdateStatus = ResourceText("SettingsUpdateChecking");
            availableUpdate = await UpdateService.CheckAsync();
            IsUpdateAvailable = availableUpdate.IsUpdateAvailable;
            UpdateStatus = availableUpdate.IsUpdateAvailable
                ? string.Format(ResourceText("SettingsUpdateAvailable"), availableUpdate.ReleaseVersion)
                : ResourceText("SettingsUpdateCurrent");
        }
        catch (Exception exception)
        {
            availableUpdate = null;
            IsUpdateAvailable = false;
            UpdateStatus = string.Format(ResourceText("SettingsUpdateFailed"), exception.Message);
        }
    }

    /// <summary>
    /// Requires a previous check that found an update, then asks for confirmation. It downloads
    /// with progress reporting, starts the installer and shuts the application down.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        if (availableUpdate?.IsUpdateAvailable != true)
        {
            UpdateStatus = ResourceText("SettingsUpdateCheckFirst");
            return;
        }

        var confirmation = MessageBox.Show(
            string.Format(ResourceText("SettingsUpdateInstallConfirm"), availableUpdate.ReleaseVersion),
            ResourceText("SettingsUpdateTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Progress<int> posts its callback to the context it was created on, so the download
            // percentage updates UpdateStatus on the UI thread.
            var progress = new Progress<int>(value =>
                UpdateStatus = string.Format(ResourceText("SettingsUpdateDownloading"), value));
            var installerPath = await UpdateService.DownloadInstallerAsync(availableUpdate, progress);
            UpdateStatus = ResourceText("SettingsUpdateStarting");
            UpdateService.StartInstaller(installerPath);
            Application.Current?.Shutdown();
        }
        catch (Exception exception)
        {
            UpdateStatus = string.Format(ResourceText("SettingsUpdateFailed"), exception.Message);
        }
    }

    /// <summary>
    /// Runs an action and turns any exception into an error-log entry with the given context, plus
    /// the generic localized error status.
    /// </summary>
    private void ExecuteSafely(Action action, string context)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            ErrorLogService.Write(context, exception);
            StatusText = ResourceText("AppActionError");
        }
    }

    /// <summary>
    /// Looks up a string resource in the running application. It returns the key itself when there
    /// is no application, the key is missing, or the resource is not a string.
    /// </summary>
    private static string ResourceText(string key)
    {
        return Application.Current?.TryFindResource(key) as string ?? key;
    }
}
