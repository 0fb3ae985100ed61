/*
 * String codes for each outcome of license validation, from valid and trial through expiry,
 * signature, installation, version and clock checks to a missing license.
 */
namespace ZalriTia.Models;

public static class LicenseValidationCodes
{
    public const string Valid = "VALID";
    public const string Trial = "TRIAL";
    public const string Expired = "EXPIRED";
    public const string NotYetValid = "NOT_YET_VALID";
    public const string SignatureInvalid = "SIGNATURE_INVALID";
    public const string WrongInstallation = "WRONG_INSTALLATION";
    public const string UnsupportedVersion = "UNSUPPORTED_VERSION";
    public const string ClockRollback = "CLOCK_ROLLBACK";
    public const string Missing = "MISSING";
}
