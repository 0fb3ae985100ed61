/*
 * Data shapes for the update check: the release manifest content, the envelope that carries it as
 * a Payload string next to its Signature, and the result comparing the running version with the
 * released one. The envelope's defaults name one key and the ECDSA P-256 with SHA-256 algorithm.
 */
namespace ZalriTia.Models;

public sealed class UpdateManifestPayload
{
    public int SchemaVersion { get; set; } = 1;
    public string ReleaseVersion { get; set; } = "";
    public string MinimumSupportedVersion { get; set; } = "";
    public long InstallerSize { get; set; }
    public DateTime PublishedAtUtc { get; set; }
    public bool Mandatory { get; set; }
    public string InstallerUrl { get; set; } = "";
    public string InstallerSha256 { get; set; } = "";
    public string ReleaseNotesUrl { get; set; } = "";
}

public sealed class SignedUpdateManifest
{
    public string KeyId { get; set; } = "bbs-update-dev-2026-01";
    public string Algorithm { get; set; } = "ECDSA-P256-SHA256";
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";
}

public sealed class UpdateInfo
{
    public Version CurrentVersion { get; init; } = new(0, 0);
    public Version ReleaseVersion { get; init; } = new(0, 0);
    public bool IsUpdateAvailable { get; init; }
    public UpdateManifestPayload Manifest { get; init; } = new();
}
