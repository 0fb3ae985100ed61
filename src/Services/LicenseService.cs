/*
 * Manages this application's licensing state: a per-installation identifier, signed license files
 * and an encrypted trial period. GetCurrentLicense is the entry point. It returns a demo license
 * in demo mode. It verifies license.lic when that file exists, and otherwise falls back to the
 * trial. The installation id and the trial state are each kept in up to three places: a file in
 * the app folder, a copy in the security folder, and a current-user registry value. Each read
 * reconciles these copies and writes them back, so deleting one copy does not reset the id or the
 * trial.
 */
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalriTia.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace ZalriTia.Services;

public static class LicenseService
{
    private const string TrialProtectionSalt = "TRIAL_PROTECTION_SALT_PLACEHOLDER";
    public const int TrialDays = 30;
    public const int OfflineDays = 30;

    /// <summary>
    /// Every path below is recomputed on each access from the configured folders, so changes to
    /// DatabaseConfiguration take effect without restarting.
    /// </summary>
    private static string AppFolder => DatabaseConfiguration.AppFolder;
    private static string LicenseFile => Path.Combine(AppFolder, "license.lic");
    private static string TrialFile => Path.Combine(AppFolder, "trial-state.dat");
    private static string InstallationFile => Path.Combine(AppFolder, "installation.id");
    private static string TrialBackupFile => Path.Combine(DatabaseConfiguration.SecurityFolder, "trial-state.protected");
    private static string InstallationBackupFile => Path.Combine(DatabaseConfiguration.SecurityFolder, "installation.protected");
    /// <summary>
    /// An environment variable, when set, overrides the default registry subkey under the current
    /// user hive.
    /// </summary>
    private static string RegistryPath => Environment.GetEnvironmentVariable("ZALRITIA_LICENSE_REGISTRY_PATH") ?? @"Software\ZalriTia Beta\Licensing";

    /// <summary>
    /// Picks the first copy that parses as a GUID, in the order registry, backup file, local file,
    /// and rewrites the others from it. If none parses, a new GUID is generated and stored in all
    /// three places. Registry writes that fail are silently dropped, so the two files stay the
    /// durable copies.
    /// </summary>
    public static string GetInstallationId()
    {
        Directory.CreateDirectory(AppFolder);
        Directory.CreateDirectory(DatabaseConfiguration.SecurityFolder);
        string localId = File.Exists(InstallationFile) ? File.ReadAllText(InstallationFile).Trim() : "";
        string backupId = File.Exists(InstallationBackupFile) ? File.ReadAllText(InstallationBackupFile).Trim() : "";
        string registryId = ReadRegistryValue("InstallationId") ?? "";

        if (Guid.TryParse(registryId, out _))
        {
            if (!string.Equals(localId, registryId, StringComparison.OrdinalIgnoreCase)) File.WriteAllText(InstallationFile, registryId);
            if (!string.Equals(backupId, registryId, StringComparison.OrdinalIgnoreCase)) File.WriteAllText(InstallationBackupFile, registryId);
            return registryId;
        }

        if (Guid.TryParse(backupId, out _))
        {
            File.WriteAllText(InstallationFile, backupId);
            WriteRegistryValue("InstallationId", backupId);
            return backupId;
        }

        if (Guid.TryParse(localId, out _))
        {
            File.WriteAllText(InstallationBackupFile, localId);
            WriteRegistryValue("InstallationId", localId);
            return localId;
        }

        string id = Guid.NewGuid().ToString("D");
        File.WriteAllText(InstallationFile, id);
        File.WriteAllText(InstallationBackupFile, id);
        WriteRegistryValue("InstallationId", id);
        return id;
    }

    /// <summary>
    /// Any exception while reading or verifying the license file, including malformed JSON or
    /// Base64, is reported as SIGNATURE_INVALID rather than thrown.
    /// </summary>
    public static LicenseInfo GetCurrentLicense()
    {
        if (DemoModeService.IsDemoMode)
            return DemoModeService.CreateDemoLicense();

        Directory.CreateDirectory(AppFolder);
        if (!File.Exists(LicenseFile)) return GetOrCreateTrial();

        try
        {
            return ValidateSignedLicense(File.ReadAllText(LicenseFile));
        }
        catch
        {
            return Invalid("SIGNATURE_INVALID");
        }
    }

    /// <summary>
    /// Unlike GetCurrentLicense, this lets parse and decode exceptions propagate to the caller.
    /// </summary>
    public static LicenseInfo InspectLicenseFile(string sourceFile)
    {
        if (!File.Exists(sourceFile)) throw new FileNotFoundException("LICENSE_FILE_NOT_FOUND", sourceFile);
        return ValidateSignedLicense(File.ReadAllText(sourceFile));
    }

    /// <summary>
    /// The source is fully validated before anything is written. Only a license that is both
    /// genuine and currently active replaces the stored one.
    /// </summary>
    public static LicenseInfo ImportLicense(string sourceFile)
    {
        DemoModeService.EnsureExternalActionAllowed();
        LicenseInfo license = InspectLicenseFile(sourceFile);
        if (!license.IsActive || !license.IsGenuine) throw new InvalidDataException(license.ValidationCode);

        Directory.CreateDirectory(AppFolder);
        // The file is copied to a temporary name first and then moved over license.lic, so a
        // failed copy does not leave the live file partly written.
        string temporary = LicenseFile + ".new";
        File.Copy(sourceFile, temporary, true);
        File.Move(temporary, LicenseFile, true);
        return license;
    }

    /// <summary>
    /// Every call re-runs the full license or trial evaluation. On the trial path, each call also
    /// rewrites the trial state.
    /// </summary>
    public static bool CanWrite() => GetCurrentLicense().IsActive;

    /// <summary>
    /// The envelope metadata is checked first, then the ECDSA signature over the raw payload bytes.
    /// Only after that succeeds is the payload deserialized and trusted.
    /// </summary>
    private static LicenseInfo ValidateSignedLicense(string json)
    {
        var envelope = JsonSerializer.Deserialize<SignedLicenseEnvelope>(json) ?? throw new InvalidDataException("LICENSE_FORMAT_INVALID");
        if (envelope.Algorithm != "ECDSA-P256-SHA256" ||
            !string.Equals(envelope.KeyId, SigningTrustConfiguration.LicenseKeyId, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(envelope.Payload) || string.IsNullOrWhiteSpace(envelope.Signature))
            return Invalid("SIGNATURE_INVALID");

        byte[] payloadBytes = Base64UrlDecode(envelope.Payload);
        byte[] signature = Base64UrlDecode(envelope.Signature);

        using var key = ECDsa.Create();
        // The public key is imported as DER SubjectPublicKeyInfo, and the signature must be a DER
        // sequence rather than raw r||s.
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(SigningTrustConfiguration.LicensePublicKeyBase64), out _);
        if (!key.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            return Invalid("SIGNATURE_INVALID");

        var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes) ?? throw new InvalidDataException("LICENSE_PAYLOAD_INVALID");
        string installationId = GetInstallationId();
        DateTime now = DateTime.UtcNow;
        string code = "VALID";
        // Only the first failing check sets the code. The start date allows five minutes of clock
        // skew: a license valid from 12:03 UTC is accepted at 11:58 UTC.
        if (payload.ValidFromUtc > now.AddMinutes(5)) code = "NOT_YET_VALID";
        else if (payload.ValidUntilUtc < now) code = "EXPIRED";
        else if (!string.IsNullOrWhiteSpace(payload.InstallationId) && !string.Equals(payload.InstallationId, installationId, StringComparison.OrdinalIgnoreCase)) code = "WRONG_INSTALLATION";
        else if (payload.MaximumMajorVersion < 15) code = "UNSUPPORTED_VERSION";

        return new LicenseInfo
        {
            Licensee = payload.Licensee,
            LicenseKey = payload.LicenseId,
            LicenseId = payload.LicenseId,
            PlanCode = payload.PlanCode,
            Plan = PlanDisplay(payload.PlanCode),
            IsTrial = false,
            IsGenuine = true,
            IsActive = code == "VALID",
            ValidationCode = code,
            ValidUntil = payload.ValidUntilUtc.ToLocalTime(),
            OfflineAllowedUntil = payload.ValidUntilUtc.ToLocalTime(),
            LastOnlineCheck = DateTime.Today,
            InstallationId = installationId,
            Features = payload.Features
        };
    }

    /// <summary>
    /// Every stored copy is decrypted and merged, taking the earliest start and the latest
    /// last-seen time. Removing or replacing a single copy therefore cannot extend the trial.
    /// </summary>
    private static LicenseInfo GetOrCreateTrial()
    {
        string installationId = GetInstallationId();
        TrialState state;
        try
        {
            string?[] persisted = [
                File.Exists(TrialFile) ? File.ReadAllText(TrialFile) : null,
                File.Exists(TrialBackupFile) ? File.ReadAllText(TrialBackupFile) : null,
                ReadRegistryValue("TrialState")];

            TrialState[] states = persisted
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => DecryptTrial(value!, installationId))
                .ToArray();

            state = states.Length == 0
                ? new TrialState { InstallationId = installationId, StartedAtUtc = DateTime.UtcNow, LastSeenUtc = DateTime.UtcNow }
                : new TrialState { InstallationId = installationId, StartedAtUtc = states.Min(item => item.StartedAtUtc), LastSeenUtc = states.Max(item => item.LastSeenUtc) };
        }
        catch
        {
            return Invalid("CLOCK_ROLLBACK");
        }

        DateTime now = DateTime.UtcNow;
        // A clock set back more than five minutes is rejected. With LastSeenUtc at 12:00, a
        // current time of 11:56 passes and 11:54 fails.
        if (!string.Equals(state.InstallationId, installationId, StringComparison.OrdinalIgnoreCase) || now < state.LastSeenUtc.AddMinutes(-5)) return Invalid("CLOCK_ROLLBACK");
        // The advanced last-seen time is written to all three stores, so later rollbacks are
        // measured against this call.
        state.LastSeenUtc = now;
        string encrypted = EncryptTrial(state, installationId);
        File.WriteAllText(TrialFile, encrypted);
        Directory.CreateDirectory(DatabaseConfiguration.SecurityFolder);
        File.WriteAllText(TrialBackupFile, encrypted);
        WriteRegistryValue("TrialState", encrypted);

        // With a start 10 days ago, until is 20 days ahead and the trial stays active. From day 30
        // onward it reports EXPIRED.
        DateTime until = state.StartedAtUtc.AddDays(TrialDays);
        bool active = now <= until;
        return new LicenseInfo
        {
            Licensee = LanguageManager.GetString("LicenseTrialOperation"),
            LicenseKey = "TRIAL-" + installationId[..8].ToUpperInvariant(),
            LicenseId = "TRIAL",
            PlanCode = "TRIAL",
            Plan = LanguageManager.GetString("LicenseTrialPlan"),
            IsTrial = true,
            IsGenuine = true,
            IsActive = active,
            ValidationCode = active ? "TRIAL" : "EXPIRED",
            TrialStartedAt = state.StartedAtUtc.ToLocalTime(),
            ValidUntil = until.ToLocalTime(),
            OfflineAllowedUntil = until.ToLocalTime(),
            LastOnlineCheck = DateTime.Today,
            InstallationId = installationId,
            Features = ["ALL"]
        };
    }

    /// <summary>
    /// A fresh random 12-byte nonce is drawn on every write, so repeated saves of the same state
    /// give different ciphertexts under the same key.
    /// </summary>
    private static string EncryptTrial(TrialState state, string installationId)
    {
        byte[] key = TrialKey(installationId);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(state);
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plaintext, ciphertext, tag);
        return JsonSerializer.Serialize(new TrialEnvelope { Nonce = Convert.ToBase64String(nonce), Ciphertext = Convert.ToBase64String(ciphertext), Tag = Convert.ToBase64String(tag) });
    }

    /// <summary>
    /// AesGcm.Decrypt throws when the tag does not match. Any edited or foreign blob is therefore
    /// rejected, not silently misread.
    /// </summary>
    private static TrialState DecryptTrial(string json, string installationId)
    {
        var envelope = JsonSerializer.Deserialize<TrialEnvelope>(json) ?? throw new InvalidDataException("TRIAL_FORMAT_INVALID");
        byte[] nonce = Convert.FromBase64String(envelope.Nonce);
        byte[] ciphertext = Convert.FromBase64String(envelope.Ciphertext);
        byte[] tag = Convert.FromBase64String(envelope.Tag);
        byte[] plaintext = new byte[ciphertext.Length];
        using var gcm = new AesGcm(TrialKey(installationId), 16);
        gcm.Decrypt(nonce, ciphertext, tag, plaintext);
        return JsonSerializer.Deserialize<TrialState>(plaintext) ?? throw new InvalidDataException("TRIAL_STATE_INVALID");
    }

    /// <summary>
    /// The 32-byte SHA-256 digest serves as an AES-256 key. It is bound to the installation id,
    /// machine name and user name, so any change to one of them makes earlier trial blobs
    /// unreadable.
    /// </summary>
    private static byte[] TrialKey(string installationId)
    {
        string machine = Environment.MachineName;
        string user = Environment.UserName;
        return SHA256.HashData(Encoding.UTF8.GetBytes(TrialProtectionSalt + "|" + installationId + "|" + machine + "|" + user));
    }

    /// <summary>
    /// Returns null when the subkey is missing, the value is absent or not a string, or access
    /// fails.
    /// </summary>
    private static string? ReadRegistryValue(string name)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            return key?.GetValue(name) as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// CreateSubKey opens the key or creates it. All errors are swallowed, so registry storage is
    /// best-effort.
    /// </summary>
    private static void WriteRegistryValue(string name, string value)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)!;
            key.SetValue(name, value, RegistryValueKind.String);
        }
        catch { }
    }

    /// <summary>
    /// Calls GetInstallationId, which may itself create folders, files or registry values.
    /// </summary>
    private static LicenseInfo Invalid(string code) => new()
    {
        Licensee = "",
        LicenseKey = "",
        Plan = LanguageManager.GetString("LicenseNoValidLicense"),
        IsActive = false,
        IsGenuine = false,
        ValidationCode = code,
        ValidUntil = DateTime.Today,
        OfflineAllowedUntil = DateTime.Today,
        InstallationId = GetInstallationId()
    };

    /// <summary>
    /// Matching ignores case, and an unrecognized code is shown as given. For example, "yearly"
    /// maps to the yearly text, while "CUSTOM" is returned unchanged.
    /// </summary>
    private static string PlanDisplay(string planCode) => planCode.ToUpperInvariant() switch
    {
        "MONTHLY" => LanguageManager.GetString("LicenseMonthly"),
        "YEARLY" => LanguageManager.GetString("LicenseYearly"),
        "PERPETUAL" => LanguageManager.GetString("LicensePerpetual"),
        _ => planCode
    };

    private sealed class TrialState
    {
        public DateTime StartedAtUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public string InstallationId { get; set; } = "";
    }

    private sealed class TrialEnvelope
    {
        public string Nonce { get; set; } = "";
        public string Ciphertext { get; set; } = "";
        public string Tag { get; set; } = "";
    }

    public static string Base64UrlEncode(byte[] value)
        => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Restores the standard alphabet and the padding stripped by Base64UrlEncode. A 22-character
    /// input gets (4 - 22 % 4) % 4 = 2 '=' characters, and a 24-character input gets none.
    /// </summary>
    public static byte[] Base64UrlDecode(string value)
    {
        string normalized = value.Replace('-', '+').Replace('_', '/');
        normalized += new string('=', (4 - normalized.Length % 4) % 4);
        return Convert.FromBase64String(normalized);
    }
}
