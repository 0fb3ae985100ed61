/*
 * Loads, repairs and saves the application settings as indented JSON in the app folder. Load reads
 * the file or builds defaults and runs Normalize. It writes the file back only when the language
 * code, a prefix or a localized text changed. Save normalizes the settings and replaces the file
 * through a temporary copy. Normalize fills nulls, clamps numbers, limits enumerated strings to
 * known values and localizes default prefixes, then applies fixed production parameters last. Any
 * failure in Load is logged and answered with fresh defaults.
 */
using System.IO;
using System.Text.Json;
using ZalriTia.Models;

namespace ZalriTia.Services;

public static class SettingsService
{
    /// <summary>
    /// Reading is lenient: property names ignore case, trailing commas and comments are accepted,
    /// and numbers may arrive as strings, so hand-edited files still load.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
    };

    private static string AppFolder => DatabaseConfiguration.AppFolder;

    internal static string SettingsFile => Path.Combine(AppFolder, "settings.json");

    public static AppSettingItem Load()
    {
        try
        {
            Directory.CreateDirectory(AppFolder);

            // On the first run the defaults are written to disk. A failed write is only logged,
            // and the defaults are still returned.
            if (!File.Exists(SettingsFile))
            {
                var defaults = CreateDefaults();
                TryPersistDefaults(defaults);
                return defaults;
            }

            // A JSON literal null deserializes to null and is replaced by defaults.
            var settings =
                JsonSerializer.Deserialize<AppSettingItem>(File.ReadAllText(SettingsFile), SerializerOptions)
                ?? CreateDefaults();
            // Snapshots the language code, the five prefixes, three default texts and eight email
            // texts. Value tuples compare element by element, so only a change in one of these
            // seventeen fields triggers a rewrite. Other repaired fields, such as clamped numbers,
            // change only in memory here.
            var beforeNormalization = (
                settings.LanguageCode, settings.OfferPrefix, settings.OrderPrefix, settings.InvoicePrefix,
                settings.PrepaymentInvoicePrefix, settings.PartialInvoicePrefix, settings.DefaultDesignOrderText,
                settings.DefaultPrepaymentText, settings.DefaultPartialInvoiceText, settings.OfferEmailSubject,
                settings.OfferEmailBody, settings.OrderConfirmationEmailSubject, settings.OrderConfirmationEmailBody,
                settings.InvoiceEmailSubject, settings.InvoiceEmailBody, settings.PaymentReminderEmailSubject,
                settings.PaymentReminderEmailBody);
            Normalize(settings);
            var afterNormalization = (
                settings.LanguageCode, settings.OfferPrefix, settings.OrderPrefix, settings.InvoicePrefix,
                settings.PrepaymentInvoicePrefix, settings.PartialInvoicePrefix, settings.DefaultDesignOrderText,
                settings.DefaultPrepaymentText, settings.DefaultPartialInvoiceText, settings.OfferEmailSubject,
                settings.OfferEmailBody, settings.OrderConfirmationEmailSubject, settings.OrderConfirmationEmailBody,
                settings.InvoiceEmailSubject, settings.InvoiceEmailBody, settings.PaymentReminderEmailSubject,
                settings.PaymentReminderEmailBody);
            if (!beforeNormalization.Equals(afterNormalization))
            {
                // Goes through the non-throwing save path, so an unwritable folder still lets Load
                // return the repaired settings.
                TryPersistDefaults(settings);
            }

            return settings;
        }
        catch (Exception ex)
        {
            // These defaults are not written, so the unreadable file stays on disk instead of
            // being overwritten.
            ErrorLogService.Write("Einstellungen konnten nicht geladen werden; sichere Standardwerte werden verwendet", ex);
            return CreateDefaults();
        }
    }

    /// <summary>
    /// Normalizes the caller's object in place, so the caller holds the same values that reach the
    /// file. Null throws, and IO errors propagate; TryPersistDefaults is the variant that logs them
    /// instead.
    /// </summary>
    public static void Save(AppSettingItem settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Directory.CreateDirectory(AppFolder);
        Normalize(settings);

        var json = JsonSerializer.Serialize(settings, SerializerOptions);
        // The full JSON goes to a .tmp file that is then moved over settings.json. A write that
        // fails part way therefore never replaces the old file.
        var temporaryPath = SettingsFile + ".tmp";
        File.WriteAllText(temporaryPath, json);
        File.Move(temporaryPath, SettingsFile, overwrite: true);
    }

    /// <summary>
    /// Defaults also pass through Normalize, so they receive localized prefixes and the fixed
    /// production parameters.
    /// </summary>
    private static AppSettingItem CreateDefaults()
    {
        var settings = new AppSettingItem();
        Normalize(settings);
        return settings;
    }

    private static void TryPersistDefaults(AppSettingItem defaults)
    {
        try
        {
            Save(defaults);
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Standard-Einstellungen konnten nicht gespeichert werden", ex);
        }
    }

    /// <summary>
    /// Fallbacks come from a fresh AppSettingItem. Order matters here: prefixes are cleaned and the
    /// language settled before localization compares against them, and the fixed production
    /// parameters run last so nothing here overrides them.
    /// </summary>
    private static void Normalize(AppSettingItem settings)
    {
        var defaults = new AppSettingItem();

        settings.CompanyName = settings.CompanyName ?? defaults.CompanyName;
        settings.CompanyOwner = settings.CompanyOwner ?? defaults.CompanyOwner;
        settings.Email = settings.Email ?? string.Empty;
        settings.Phone = settings.Phone ?? string.Empty;
        settings.Website = settings.Website ?? defaults.Website;
        settings.Street = settings.Street ?? defaults.Street;
        settings.City = settings.City ?? defaults.City;
        settings.TaxNumber = settings.TaxNumber ?? string.Empty;
        settings.VatId = settings.VatId ?? string.Empty;
        settings.ZipCode = settings.ZipCode ?? defaults.ZipCode;
        // A non-blank code is trimmed and upper-cased, so " de " becomes "DE". It is not checked
        // against any list of countries.
        settings.CountryCode =
            string.IsNullOrWhiteSpace(settings.CountryCode)
                ? defaults.CountryCode
                : settings.CountryCode.Trim().ToUpperInvariant();
        settings.CurrencyCode = CurrencyService.Normalize(settings.CurrencyCode);
        settings.IndustryCode = settings.IndustryCode ?? string.Empty;
        settings.Iban = settings.Iban ?? string.Empty;
        settings.Bic = settings.Bic ?? string.Empty;
        settings.BankName = settings.BankName ?? string.Empty;

        // Each prefix keeps at most eight letters, upper-cased. A value with no letters takes the
        // model default.
        settings.InvoicePrefix = NormalizeDocumentPrefix(settings.InvoicePrefix, defaults.InvoicePrefix);
        settings.OfferPrefix = NormalizeDocumentPrefix(settings.OfferPrefix, defaults.OfferPrefix);
        settings.OrderPrefix = NormalizeDocumentPrefix(settings.OrderPrefix, defaults.OrderPrefix);
        settings.PrepaymentInvoicePrefix = NormalizeDocumentPrefix(settings.PrepaymentInvoicePrefix, defaults.PrepaymentInvoicePrefix);
        settings.PartialInvoicePrefix = NormalizeDocumentPrefix(settings.PartialInvoicePrefix, defaults.PartialInvoicePrefix);

        // Start numbers below 1, including zero and negatives, are raised to 1.
        settings.OfferStartNumber = Math.Max(1, settings.OfferStartNumber);
        settings.OrderStartNumber = Math.Max(1, settings.OrderStartNumber);
        settings.InvoiceStartNumber = Math.Max(1, settings.InvoiceStartNumber);
        settings.PrepaymentInvoiceStartNumber = Math.Max(1, settings.PrepaymentInvoiceStartNumber);
        settings.PartialInvoiceStartNumber = Math.Max(1, settings.PartialInvoiceStartNumber);

        // The stored rate is kept unchanged only if FlexibleNumberConverter normalizes it and the
        // result parses in the invariant culture, allowing just a sign and a decimal point, to a
        // value from 0 to 100. Otherwise it is reset to the default.
        if (!FlexibleNumberConverter.TryNormalize(settings.VatRate, out var normalizedVatRate) ||
            !decimal.TryParse(
                normalizedVatRate,
                System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out var vatRate) ||
            vatRate < 0m ||
            vatRate > 100m)
        {
            settings.VatRate = defaults.VatRate;
        }

        // These values are clamped rather than reset: 150 included corrections become 100, and a
        // 5000-day payment term becomes 3650.
        settings.DefaultIncludedCorrections = Math.Clamp(settings.DefaultIncludedCorrections, 0, 100);
        settings.DefaultPaymentTermDays = Math.Clamp(settings.DefaultPaymentTermDays, 0, 3650);
        settings.SmtpHost = settings.SmtpHost ?? string.Empty;
        // Ports outside 1 to 65535, such as 0 or 70000, are reset to the default rather than
        // clamped.
        settings.SmtpPort = settings.SmtpPort is > 0 and <= 65535 ? settings.SmtpPort : defaults.SmtpPort;
        // Only the two exact, case-sensitive names survive; "starttls" or null falls back to the
        // default.
        settings.SmtpSecurity = settings.SmtpSecurity is "StartTls" or "SslOnConnect"
            ? settings.SmtpSecurity
            : defaults.SmtpSecurity;
        settings.SmtpUserName = settings.SmtpUserName ?? string.Empty;
        settings.SmtpPasswordProtected = settings.SmtpPasswordProtected ?? string.Empty;
        settings.SmtpFromAddress = settings.SmtpFromAddress ?? string.Empty;
        settings.SmtpFromName = settings.SmtpFromName ?? string.Empty;
        settings.OfferEmailSubject = settings.OfferEmailSubject ?? defaults.OfferEmailSubject;
        settings.OfferEmailBody = settings.OfferEmailBody ?? defaults.OfferEmailBody;
        settings.OrderConfirmationEmailSubject = settings.OrderConfirmationEmailSubject ?? defaults.OrderConfirmationEmailSubject;
        settings.OrderConfirmationEmailBody = settings.OrderConfirmationEmailBody ?? defaults.OrderConfirmationEmailBody;
        settings.PaymentReminderEmailSubject = settings.PaymentReminderEmailSubject ?? defaults.PaymentReminderEmailSubject;
        settings.PaymentReminderEmailBody = settings.PaymentReminderEmailBody ?? defaults.PaymentReminderEmailBody;
        settings.InvoiceEmailSubject = settings.InvoiceEmailSubject ?? defaults.InvoiceEmailSubject;
        settings.InvoiceEmailBody = settings.InvoiceEmailBody ?? defaults.InvoiceEmailBody;
        settings.DefaultEInvoiceFormat = settings.DefaultEInvoiceFormat is "XRechnung" or "ZUGFeRD" ? settings.DefaultEInvoiceFormat : defaults.DefaultEInvoiceFormat;
        settings.LegalPublisherName = settings.LegalPublisherName ?? defaults.LegalPublisherName;
        settings.SupportEmail = settings.SupportEmail ?? defaults.SupportEmail;
        settings.SupportWebsite = settings.SupportWebsite ?? defaults.SupportWebsite;
        settings.PrivacyPolicyPath = settings.PrivacyPolicyPath ?? string.Empty;
        settings.TermsOfUsePath = settings.TermsOfUsePath ?? string.Empty;
        settings.UpdateManifestUrl = settings.UpdateManifestUrl ?? defaults.UpdateManifestUrl;
        var supportedLanguageCodes = new[] { "de", "en", "tr", "fr", "it" };
        // Matching ignores case and the kept value is lower-cased, so "EN" becomes "en". Null or
        // an unlisted code such as "es" takes the default.
        settings.LanguageCode = supportedLanguageCodes.Contains(settings.LanguageCode, StringComparer.OrdinalIgnoreCase)
            ? settings.LanguageCode.ToLowerInvariant()
            : defaults.LanguageCode;
        // Runs after prefixes and language are settled, so the upper-case, letter-only prefixes
        // can be matched against the built-in defaults.
        ApplyLocalizedDocumentPrefixes(settings, settings.LanguageCode);
        LocalizedDefaultTextService.Apply(settings, settings.LanguageCode);
        settings.WorkshopSurchargePercent = Math.Clamp(settings.WorkshopSurchargePercent, 0m, 1000m);
        settings.CleaningFlatFee = Math.Clamp(settings.CleaningFlatFee, 0m, 1000000m);
        settings.CleaningWorkMinutes = Math.Clamp(settings.CleaningWorkMinutes, 0m, 100000m);
        settings.LogoPath = settings.LogoPath ?? string.Empty;
        // The ratio must be finite and positive before it is clamped to 0.05–100. Zero, negatives,
        // NaN and infinity take the default.
        settings.LogoAspectRatio = double.IsFinite(settings.LogoAspectRatio) && settings.LogoAspectRatio > 0
            ? Math.Clamp(settings.LogoAspectRatio, 0.05, 100.0)
            : defaults.LogoAspectRatio;
        // Width and height only need to be finite; a negative width is clamped up to 1 mm rather
        // than reset.
        settings.LogoWidthMm = double.IsFinite(settings.LogoWidthMm)
            ? Math.Clamp(settings.LogoWidthMm, 1.0, 180.0)
            : defaults.LogoWidthMm;
        settings.LogoHeightMm = double.IsFinite(settings.LogoHeightMm)
            ? Math.Clamp(settings.LogoHeightMm, 1.0, 80.0)
            : defaults.LogoHeightMm;
        settings.LogoAlignment = settings.LogoAlignment is "Left" or "Center" or "Right"
            ? settings.LogoAlignment
            : defaults.LogoAlignment;
        settings.DocumentAccentColor = settings.DocumentAccentColor ?? defaults.DocumentAccentColor;
        settings.DocumentFontFamily = settings.DocumentFontFamily ?? defaults.DocumentFontFamily;
        settings.DocumentFooterText = settings.DocumentFooterText ?? string.Empty;
        settings.EnsurePdfDocumentDesigns();
        // A design with a blank colour or font inherits the model's default, not the settings'
        // current DocumentAccentColor or DocumentFontFamily.
        foreach (var design in settings.PdfDocumentDesigns.Values)
        {
            design.AccentColor = string.IsNullOrWhiteSpace(design.AccentColor) ? defaults.DocumentAccentColor : design.AccentColor;
            design.FontFamily = string.IsNullOrWhiteSpace(design.FontFamily) ? defaults.DocumentFontFamily : design.FontFamily;
            design.FooterText = design.FooterText ?? string.Empty;
            design.LetterheadSourcePath = design.LetterheadSourcePath ?? string.Empty;
            design.LetterheadImagePath = design.LetterheadImagePath ?? string.Empty;
            // Non-finite letterhead margins become literal 38 mm and 20 mm. Other values are
            // clamped to 15–100 mm and 10–60 mm.
            design.LetterheadContentTopMarginMm = double.IsFinite(design.LetterheadContentTopMarginMm) ? Math.Clamp(design.LetterheadContentTopMarginMm, 15, 100) : 38;
            design.LetterheadContentBottomMarginMm = double.IsFinite(design.LetterheadContentBottomMarginMm) ? Math.Clamp(design.LetterheadContentBottomMarginMm, 10, 60) : 20;
            // Unknown header layouts become Modern. Header text alignment falls back to Left, and
            // footer text alignment to Center.
            design.HeaderLayout = design.HeaderLayout is "Modern" or "Classic" or "Compact" ? design.HeaderLayout : "Modern";
            design.HeaderTextAlignment = NormalizeTextAlignment(design.HeaderTextAlignment, "Left");
            design.FooterTextAlignment = NormalizeTextAlignment(design.FooterTextAlignment, "Center");
        }

        // Placed last so these fixed values win over everything normalized above.
        ProductionConfiguration.ApplyFixedParameters(settings);
    }

    /// <summary>
    /// Keeps only letters, takes the first eight and upper-cases them. For example, "re-2024/x"
    /// gives "REX", "Rechnungen" gives "RECHNUNG", and "2024" gives the fallback.
    /// </summary>
    public static string NormalizeDocumentPrefix(string? value, string fallback)
    {
        var normalized = new string((value ?? string.Empty).Where(char.IsLetter).Take(8).ToArray()).ToUpperInvariant();
        return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
    }

    /// <summary>
    /// Replaces a prefix only when it equals, ignoring case, a built-in default for its document
    /// type in any supported language; custom prefixes stay. OfferPrefix "ANG" with "en" becomes
    /// "QUO", while "XYZ" is kept. Null or an unlisted code selects the last tuple.
    /// </summary>
    public static void ApplyLocalizedDocumentPrefixes(AppSettingItem settings, string? languageCode)
    {
        var localized = languageCode?.ToLowerInvariant() switch
        {
            "en" => ("QUO", "OC", "INV", "PRE", "PAR"),
            "tr" => ("TEK", "SO", "FAT", "ON", "HAK"),
            "fr" => ("DEV", "BC", "FAC", "AV", "ACP"),
            "it" => ("PRE", "CO", "FAT", "ANT", "ACC"),
            _ => ("ANG", "AB", "RE", "VK", "AR")
        };
        // Each list is checked only against its own field, so "PRE", which is both an offer and a
        // prepayment default, never mixes the two. An offer prefix "PRE" with "en" becomes "QUO".
        string[] knownOffers = ["ANG", "QUO", "TEK", "DEV", "PRE"];
        string[] knownOrders = ["AB", "OC", "SO", "BC", "CO"];
        string[] knownInvoices = ["RE", "INV", "FAT", "FAC"];
        string[] knownPrepayments = ["VK", "PRE", "ON", "AV", "ANT"];
        string[] knownPartials = ["AR", "PAR", "HAK", "ACP", "ACC"];
        if (knownOffers.Contains(settings.OfferPrefix, StringComparer.OrdinalIgnoreCase)) settings.OfferPrefix = localized.Item1;
        if (knownOrders.Contains(settings.OrderPrefix, StringComparer.OrdinalIgnoreCase)) settings.OrderPrefix = localized.Item2;
        if (knownInvoices.Contains(settings.InvoicePrefix, StringComparer.OrdinalIgnoreCase)) settings.InvoicePrefix = localized.Item3;
        if (knownPrepayments.Contains(settings.PrepaymentInvoicePrefix, StringComparer.OrdinalIgnoreCase)) settings.PrepaymentInvoicePrefix = localized.Item4;
        if (knownPartials.Contains(settings.PartialInvoicePrefix, StringComparer.OrdinalIgnoreCase)) settings.PartialInvoicePrefix = localized.Item5;
    }

    /// <summary>
    /// Exact, case-sensitive match, so "left" or null returns the fallback.
    /// </summary>
    private static string NormalizeTextAlignment(string? value, string fallback)
    {
        return value is "Left" or "Center" or "Right" ? value : fallback;
    }
}
