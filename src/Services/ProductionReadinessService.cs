/*
 * Builds a release-readiness report from an AppSettingItem by running a fixed sequence of
 * pass/fail checks, each tagged with a code and a category. Checks are mostly text and format
 * tests, while the two legal checks also look on the local disk for the approved documents.
 */
namespace ZalriTia.Services;

using ZalriTia.Models;

/// <summary>
/// Evaluates legal-entity and release prerequisites without DNS/network access.
/// </summary>
public static class ProductionReadinessService
{
    public static ReadinessReport Evaluate(AppSettingItem settings)
    {
        // Checks are added in a fixed order, so the report always lists the same codes in the same
        // sequence.
        var checks = new List<ReadinessCheckItem>();
        checks.Add(Check("LEGAL_PUBLISHER", "Identity", settings.LegalPublisherName));
        // Every listed company field must be filled in for this check to pass; one blank field
        // fails the whole check.
        checks.Add(Check("COMPANY_IDENTITY", "Identity", settings.CompanyName, settings.Street, settings.ZipCode, settings.City, settings.CountryCode, settings.Email, settings.Phone));
        // Either a VAT ID or a tax number is enough on its own.
        checks.Add(new ReadinessCheckItem("TAX_IDENTITY", "Identity", Has(settings.VatId) || Has(settings.TaxNumber)));
        checks.Add(Check("BANK_DETAILS", "Billing", settings.Iban, settings.BankName));
        checks.Add(new ReadinessCheckItem("SUPPORT_CONTACT", "Support", IsEmail(settings.SupportEmail) && IsHttps(settings.SupportWebsite)));
        // The port must lie from 1 to 65535, and the security mode must match one of the two
        // strings exactly, with matching case.
        checks.Add(new ReadinessCheckItem("SMTP_TLS", "Operations",
            Has(settings.SmtpHost)
            && settings.SmtpPort is > 0 and <= 65535
            && settings.SmtpSecurity is "StartTls" or "SslOnConnect"
            && Has(settings.SmtpFromAddress)));
        checks.Add(new ReadinessCheckItem("HTTPS_UPDATE", "Operations", IsHttps(settings.UpdateManifestUrl) && settings.UpdateInfrastructureReady));
        // An approval flag alone is not enough; the referenced policy file must also exist on
        // disk.
        checks.Add(new ReadinessCheckItem("PRIVACY_APPROVED", "Legal", settings.PrivacyPolicyApproved && ExistingFile(settings.PrivacyPolicyPath)));
        checks.Add(new ReadinessCheckItem("TERMS_APPROVED", "Legal", settings.TermsOfUseApproved && ExistingFile(settings.TermsOfUsePath)));
        checks.Add(new ReadinessCheckItem("CODE_SIGNING", "Security", settings.CodeSigningReady));
        checks.Add(new ReadinessCheckItem("WINDOWS_SYSTEM_TESTS", "Quality", settings.WindowsSystemTestsPassed));
        return new ReadinessReport(checks);
    }

    /// <summary>
    /// Passes only when Has holds for every value passed.
    /// </summary>
    private static ReadinessCheckItem Check(string code, string category, params string[] values)
        => new(code, category, Array.TrueForAll(values, Has));

    /// <summary>
    /// Whitespace-only text counts as missing, just like null or empty text.
    /// </summary>
    private static bool Has(string value) => !string.IsNullOrWhiteSpace(value);
    private static bool ExistingFile(string path) => Has(path) && File.Exists(path);

    private static bool IsEmail(string value)
        => Has(value) && MimeKit.MailboxAddress.TryParse(value, out _);

    private static bool IsHttps(string value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && !uri.IsLoopback;
}
