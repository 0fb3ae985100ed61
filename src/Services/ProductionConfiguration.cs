/*
 * Holds the fixed company, contact, payment-link and update-endpoint values as constants, and also
 * exposes several of the URLs as absolute Uri objects. ApplyFixedParameters writes the support
 * e-mail, support website and update manifest URL into an AppSettingItem, replacing whatever the
 * settings held.
 */
namespace ZalriTia.Services;

using ZalriTia.Models;

/// <summary>
/// Fixed production release parameters.
/// </summary>
public static class ProductionConfiguration
{
    public const string LegalCompanyName = "Northwind Signage Works";
    public const string OwnerName = "Jordan Sample";
    public const string Street = "Sample Street 1";
    public const string PostalCode = "00000";
    public const string City = "Sampletown";
    public const string CountryCode = "DE";
    public const string SupportEmail = "support@northwind-signage.example";
    public const string WebsiteUrl = "https://northwind-signage.example";
    public const string StripeSubscriptionUrl = "https://buy.stripe.com/PAYMENT_LINK_MONTHLY_PLACEHOLDER";
    public const string StripeYearlySubscriptionUrl = "https://buy.stripe.com/PAYMENT_LINK_YEARLY_PLACEHOLDER";
    public const string UpdateDirectoryUrl = "https://northwind-signage.example/business-suite/updates/";
    public const string UpdateManifestUrl = "https://northwind-signage.example/business-suite/updates/manifest.json";

    /// <summary>
    /// These Uri properties are built once, when the class is first used, so a constant that is not
    /// a valid absolute URL would make that first access throw rather than fail later at the call
    /// site.
    /// </summary>
    public static Uri WebsiteUri { get; } = new(WebsiteUrl, UriKind.Absolute);
    public static Uri StripeSubscriptionUri { get; } = new(StripeSubscriptionUrl, UriKind.Absolute);
    public static Uri StripeYearlySubscriptionUri { get; } = new(StripeYearlySubscriptionUrl, UriKind.Absolute);
    public static Uri UpdateDirectoryUri { get; } = new(UpdateDirectoryUrl, UriKind.Absolute);
    public static Uri UpdateManifestUri { get; } = new(UpdateManifestUrl, UriKind.Absolute);

    /// <summary>
    /// Overwrites every release-fixed value. This is intentionally not a defaults-if-empty operation.
    /// </summary>
    public static void ApplyFixedParameters(AppSettingItem settings)
    {
        // A null settings object is rejected before any property is written, so the settings are
        // never left half-overwritten.
        ArgumentNullException.ThrowIfNull(settings);
        // Only the support and update values are copied; the legal name, address and payment-link
        // constants are not written into the settings here.
        settings.SupportEmail = SupportEmail;
        settings.SupportWebsite = WebsiteUrl;
        settings.UpdateManifestUrl = UpdateManifestUrl;
    }
}
