/*
 * Groups a license payload and its signature with key and algorithm labels that have preset
 * defaults.
 */
namespace ZalriTia.Models;

public sealed class SignedLicenseEnvelope
{
    public string KeyId { get; set; } = "bbs-license-dev-2026-01";
    public string Algorithm { get; set; } = "ECDSA-P256-SHA256";
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";
}
