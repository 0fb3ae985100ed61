/*
 * Compile-time settings fix this build as the external beta with blank company defaults, and set
 * its product and data-folder names, registry location and version suffix. The file also defines
 * the SMTP failure categories and three weeding complexity levels.
 */
namespace ZalriTia.Services;

public static class BuildChannelConfiguration
{
    public const bool IsManufacturerEdition = false;
    public const bool IsTradeEdition = false;
    public const bool IsExternalBeta = true;
    public const bool UsesBlankCompanyDefaults = true;
    public const string ProductName = "ZalriTia";
    public const string ProductDataFolderName = "ZalriTiaBeta";
    public const string RegistryPath = "Software\\ZalriTia Beta\\Licensing";
    public const string TrialProtectionSalt = "<trial-protection-salt>";
    public const string VersionSuffix = " BETA";
}

public enum SmtpConnectionFailure
{
    Authentication,
    TimeoutOrPortBlocked,
    Encryption,
    Configuration,
    Server,
    Unknown
}

public static class WeedingLevels
{
    public const string Simple  = "Simple";
    public const string Medium  = "Medium";
    public const string Complex = "Complex";
}
