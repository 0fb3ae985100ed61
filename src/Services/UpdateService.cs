/*
 * Checks for, downloads and launches application updates. CheckAsync fetches the manifest only
 * from the configured production URL. ValidateManifest then verifies its ECDSA P-256 signature
 * with the configured key, checks the signed payload's URLs, version, hash format and size, and
 * compares the release with the running assembly's version. DownloadInstallerAsync takes that
 * UpdateInfo, streams the installer to a .download file under the app's Updates folder, passes it
 * through ValidateInstallerFile and only then renames it. StartInstaller runs a file from that
 * folder without prompts, and every failure is thrown with a short error code.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Überprüft Updates über eine signierte Manifestdatei und startet gehashte Installer.
/// </summary>
public static class UpdateService
{
    private static readonly HttpClient Client;

    static UpdateService()
    {
        Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        Client.DefaultRequestHeaders.UserAgent.ParseAdd("ZalriTia/15.21");
    }

    public static Task<UpdateInfo> CheckAsync(CancellationToken cancellationToken = default)
        => CheckAsync(ProductionConfiguration.UpdateManifestUrl, cancellationToken);

    public static async Task<UpdateInfo> CheckAsync(string manifestUrl, CancellationToken cancellationToken = default)
    {
        var manifestUri = RequireExactManifestUri(manifestUrl);
        var content = await Client.GetByteArrayAsync(manifestUri, cancellationToken);
        // Checked once the body has been read; ValidateManifest repeats the limit for callers that
        // pass bytes directly.
        if (content.Length > 1_000_000) throw new InvalidDataException("UPDATE_MANIFEST_TOO_LARGE");
        return ValidateManifest(content);
    }

    /// <summary> Prüft Signatur, Hash-Format und Release-Version vollständig offline. </summary>
    public static UpdateInfo ValidateManifest(byte[] content)
    {
        if (content.Length > 1_000_000) throw new InvalidDataException("UPDATE_MANIFEST_TOO_LARGE");
        var signed = JsonSerializer.Deserialize<SignedUpdateManifest>(content)
            ?? throw new InvalidDataException("UPDATE_MANIFEST_INVALID");
        if (signed.Algorithm != "ECDSA-P256-SHA256" || !string.Equals(signed.KeyId, SigningTrustConfiguration.UpdateKeyId, StringComparison.Ordinal))
            throw new InvalidDataException("UPDATE_SIGNATURE_INVALID");
        // The signature covers the raw base64url-decoded payload bytes, which are parsed as JSON
        // only after verification succeeds, so every field used later comes from signed data.
        var payloadBytes = LicenseService.Base64UrlDecode(signed.Payload);
        var signatureBytes = LicenseService.Base64UrlDecode(signed.Signature);
        using var publicKey = ECDsa.Create();
        publicKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(SigningTrustConfiguration.UpdatePublicKeyBase64), out _);
        if (!publicKey.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("UPDATE_SIGNATURE_INVALID");

        var manifest = JsonSerializer.Deserialize<UpdateManifestPayload>(payloadBytes) ?? throw new InvalidDataException("UPDATE_PAYLOAD_INVALID");
        // The release-notes URL is optional, but when given it must lie under the same approved
        // update directory as the installer.
        RequireUpdateDirectoryUri(manifest.InstallerUrl, "UPDATE_INSTALLER_URL_INVALID");
        if (!string.IsNullOrWhiteSpace(manifest.ReleaseNotesUrl)) RequireUpdateDirectoryUri(manifest.ReleaseNotesUrl, "UPDATE_NOTES_URL_INVALID");
        // Example: version 2.1.0 with a 64-character hex hash and a size of 1 or more passes; a
        // malformed version, a shorter hash or size 0 fails.
        if (!Version.TryParse(manifest.ReleaseVersion, out var releaseVersion)
            || !IsSha256(manifest.InstallerSha256)
            || manifest.InstallerSize <= 0)
            throw new InvalidDataException("UPDATE_PAYLOAD_INVALID");
        var currentVersion = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);
        return new UpdateInfo { CurrentVersion = currentVersion, ReleaseVersion = releaseVersion, IsUpdateAvailable = releaseVersion > currentVersion, Manifest = manifest };
    }

    public static async Task<string> DownloadInstallerAsync(
        UpdateInfo update,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!update.IsUpdateAvailable) throw new InvalidOperationException("UPDATE_NOT_AVAILABLE");
        var uri = RequireUpdateDirectoryUri(update.Manifest.InstallerUrl, "UPDATE_INSTALLER_URL_INVALID");

        // Each release gets its own folder under AppFolder\Updates, the root that StartInstaller
        // later insists on.
        var folder = Path.Combine(DatabaseConfiguration.AppFolder, "Updates", update.ReleaseVersion.ToString());
        Directory.CreateDirectory(folder);
        var extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
        if (extension is not ".msi" and not ".exe") throw new InvalidDataException("UPDATE_INSTALLER_TYPE_INVALID");
        var finalPath = Path.Combine(folder, "ZalriTia-Setup" + extension);
        // Data goes to a .download file first and receives the final name only after the size and
        // hash checks pass.
        var pendingPath = finalPath + ".download";

        using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Reading stops once more than 1 MiB beyond the declared size arrives, and the exact size
        // is enforced afterwards. Example: InstallerSize 50,000,000 allows up to 51,048,576 bytes
        // here.
        var maximum = update.Manifest.InstallerSize + 1_048_576;
        long received = 0;
        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var output = File.Create(pendingPath))
        {
            var buffer = new byte[131072];
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
            {
                received += read;
                if (received > maximum) throw new InvalidDataException("UPDATE_INSTALLER_TOO_LARGE");
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                // Capped at 100 because received may pass the declared size; 25,000,000 of
                // 50,000,000 bytes reports 50.
                progress?.Report((int)Math.Min(100, received * 100 / update.Manifest.InstallerSize));
            }
        }

        // Runs after both streams are disposed, so the file is closed and complete before it is
        // hashed; File.Move then replaces any earlier installer of the same version.
        ValidateInstallerFile(update, pendingPath);
        File.Move(pendingPath, finalPath, true);
        return finalPath;
    }

    public static void ValidateInstallerFile(UpdateInfo update, string filePath)
    {
        var info = new FileInfo(filePath);
        if (!info.Exists || info.Length != update.Manifest.InstallerSize) throw new InvalidDataException("UPDATE_INSTALLER_SIZE_MISMATCH");
        using var input = info.OpenRead();
        // ToHexString gives uppercase, so the comparison ignores case and accepts a lowercase
        // manifest hash.
        var hash = Convert.ToHexString(SHA256.HashData(input));
        if (!string.Equals(hash, update.Manifest.InstallerSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("UPDATE_INSTALLER_HASH_MISMATCH");
    }

    public static void StartInstaller(string installerPath)
    {
        var fullPath = Path.GetFullPath(installerPath);
        var updateRoot = Path.GetFullPath(Path.Combine(DatabaseConfiguration.AppFolder, "Updates"));
        // The prefix test runs on resolved full paths, and the appended separator keeps a sibling
        // folder whose name starts with Updates from matching.
        if (!fullPath.StartsWith(updateRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
            throw new InvalidOperationException("UPDATE_INSTALLER_PATH_INVALID");
        var isMsi = string.Equals(Path.GetExtension(fullPath), ".msi", StringComparison.OrdinalIgnoreCase);
        // MSI packages go through msiexec with a passive UI and no restart; other installers
        // receive switches for silent mode, no message boxes, no restart and closing running
        // applications.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = isMsi ? "msiexec.exe" : fullPath,
            Arguments = isMsi ? $"/i \"{fullPath}\" /passive /norestart" : "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS",
            UseShellExecute = true
        });
    }

    private static Uri RequireHttps(string value, string error)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidDataException(error);
        return uri;
    }

    private static Uri RequireExactManifestUri(string value)
    {
        var uri = RequireHttps(value, "UPDATE_MANIFEST_URL_INVALID");
        // Scheme, host, port and path must equal the configured manifest URI, case-insensitively,
        // and query and fragment must be empty.
        if (Uri.Compare(uri, ProductionConfiguration.UpdateManifestUri, UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0
            || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidDataException("UPDATE_MANIFEST_URL_NOT_APPROVED");
        return uri;
    }

    private static Uri RequireUpdateDirectoryUri(string value, string error)
    {
        var uri = RequireHttps(value, error);
        var approved = ProductionConfiguration.UpdateDirectoryUri;
        // Host and port must match, and the path must begin with the approved directory path,
        // compared case-sensitively.
        if (!string.Equals(uri.Host, approved.Host, StringComparison.OrdinalIgnoreCase)
            || uri.Port != approved.Port
            || !uri.AbsolutePath.StartsWith(approved.AbsolutePath, StringComparison.Ordinal)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidDataException(error);
        return uri;
    }

    private static bool IsSha256(string value)
        => value.Length == 64 && value.All(Uri.IsHexDigit);
}
