using ZalriTia.Services;

namespace ZalriTia.Models;

/// <summary>
/// The licence state LicenseService reports: trial, signed licence, demo or invalid.
/// </summary>
public class LicenseInfo
{
    public string Licensee { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    public string LicenseId { get; set; } = "";
    /// <summary>
    /// Display text of the plan; PlanCode is the stored code.
    /// </summary>
    public string Plan { get; set; } = "";
    public string PlanCode { get; set; } = "";
    public bool IsTrial { get; set; }
    public bool IsActive { get; set; }
    public bool IsGenuine { get; set; }
    /// <summary>
    /// One of the LicenseValidationCodes values.
    /// </summary>
    public string ValidationCode { get; set; } = LicenseValidationCodes.Missing;
    public DateTime TrialStartedAt { get; set; }
    public DateTime ValidUntil { get; set; }
    public DateTime LastOnlineCheck { get; set; }
    public DateTime OfflineAllowedUntil { get; set; }
    public string InstallationId { get; set; } = "";
    public string[] Features { get; set; } = [];

    /// <summary>
    /// The validation state in words; {0} in the text is the end date.
    /// </summary>
    public string StatusText => LanguageManager.Format(
        ValidationCode switch
        {
            LicenseValidationCodes.Valid => "LicenseStatusValid",
            LicenseValidationCodes.Trial => "LicenseStatusTrial",
            LicenseValidationCodes.Expired => "LicenseStatusExpired",
            LicenseValidationCodes.NotYetValid => "LicenseStatusNotYetValid",
            LicenseValidationCodes.SignatureInvalid => "LicenseStatusSignatureInvalid",
            LicenseValidationCodes.WrongInstallation => "LicenseStatusWrongInstallation",
            LicenseValidationCodes.UnsupportedVersion => "LicenseStatusUnsupportedVersion",
            LicenseValidationCodes.ClockRollback => "LicenseStatusClockRollback",
            _ => "LicenseStatusMissing"
        },
        ValidUntil.ToString("d", LanguageManager.CurrentCulture));
}

/// <summary>
/// The signed part of a licence file: the decoded SignedLicenseEnvelope.Payload.
/// </summary>
public class LicensePayload
{
    public string LicenseId { get; set; } = "";
    public string Licensee { get; set; } = "";
    public string PlanCode { get; set; } = "";
    public DateTime ValidFromUtc { get; set; }
    public DateTime ValidUntilUtc { get; set; }
    /// <summary>
    /// Empty fits any installation.
    /// </summary>
    public string InstallationId { get; set; } = "";
    public int MaximumMajorVersion { get; set; }
    public string[] Features { get; set; } = [];
}
