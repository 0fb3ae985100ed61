/*
 * Reads the update and license key ids and their Base64 public keys from assembly metadata once,
 * when the class is first used. A missing or blank entry throws inside the static initializer, so
 * first access fails with a TypeInitializationException.
 */
using System.Reflection;

namespace ZalriTia.Services;

public static class SigningTrustConfiguration
{
    public static string UpdateKeyId { get; } = Read("ZalriTia.UpdateKeyId");
    public static string UpdatePublicKeyBase64 { get; } = Read("ZalriTia.UpdatePublicKey");
    public static string LicenseKeyId { get; } = Read("ZalriTia.LicenseKeyId");
    public static string LicensePublicKeyBase64 { get; } = Read("ZalriTia.LicensePublicKey");
    /// <summary>
    /// True when either key id contains "dev" in any case, for example "DevKey1".
    /// </summary>
    public static bool IsDevelopmentTrust =>
        UpdateKeyId.Contains("dev", StringComparison.OrdinalIgnoreCase) ||
        LicenseKeyId.Contains("dev", StringComparison.OrdinalIgnoreCase);

    private static string Read(string key)
    {
        var value = typeof(SigningTrustConfiguration).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))?.Value;
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("SIGNING_TRUST_CONFIGURATION_MISSING:" + key);
        }

        return value;
    }
}
