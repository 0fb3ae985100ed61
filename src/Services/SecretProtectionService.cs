/*
 * Encrypts and decrypts settings secrets with Windows DPAPI for the current user, mixes in entropy
 * tied to this installation, and stores the result as Base64 text.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZalriTia.Services;

public static class SecretProtectionService
{
    private const string Salt = "ZalriTia/SettingsSecret/2026/v1";

    public static string Protect(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(value);
        // Decryption needs both the same Windows user and the same installation id, because scope
        // and entropy must match.
        var protectedBytes = ProtectedData.Protect(bytes, CreateEntropy(), DataProtectionScope.CurrentUser);

        return Convert.ToBase64String(protectedBytes);
    }

    public static string Unprotect(string? protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return string.Empty;
        }

        try
        {
            var protectedBytes = Convert.FromBase64String(protectedValue);
            var bytes = ProtectedData.Unprotect(protectedBytes, CreateEntropy(), DataProtectionScope.CurrentUser);

            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // Bad Base64, another user or a changed installation id all end here, so callers get
            // an empty string instead of an exception.
            return string.Empty;
        }
    }

    private static byte[] CreateEntropy()
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes(Salt + "|" + LicenseService.GetInstallationId()));
    }
}
