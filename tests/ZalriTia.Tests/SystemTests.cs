/*
 * Runs the settings screen's system jobs against the real services, each test on the fresh
 * temporary data folders that the base class sets up. The backup test saves data, takes a backup,
 * changes the data and restores it, expecting the saved state back plus a separate safety backup.
 * The support bundle test opens the zip, hashes the file and searches every entry's text for the
 * mail login, password and IBAN. The update tests build manifests with Payload and SignedManifest,
 * then expect ValidateManifest either to accept them or to throw InvalidDataException whose
 * message is a fixed code.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.Tests;

/// <summary>
/// The system jobs of the settings screen: backup, support bundle, readiness, updates and the
/// language switch of the default texts.
/// </summary>
public class SystemTests : TestEnvironment
{
    [Fact]
    public void BackupIsReadAndItsRestoreBringsBackLaterChangedDataAndLeavesSafetyBackup()
    {
        AppDataStartup.Prepare();
        CustomerRepository.Save(new Customer { CompanyName = "Alpha GmbH" });
        var settings = SettingsService.Load();
        settings.CompanyName = "Schilder Meyer";
        SettingsService.Save(settings);
        // The backup holds one customer and the first company name, so the deletion and rename
        // after it are what the restore must undo.
        var backup = BackupService.CreateBackup();
        CustomerRepository.Delete(Assert.Single(CustomerRepository.GetCustomers()).Id);
        settings.CompanyName = "Changed";
        SettingsService.Save(settings);

        var inspection = BackupService.InspectBackup(backup);
        var restore = BackupService.RestoreBackup(backup);

        // Both this assert and the one on the safety backup pin schema version 15, so a schema
        // change must update both.
        Assert.Equal(15, inspection.SchemaVersion);
        Assert.Equal("Alpha GmbH", Assert.Single(CustomerRepository.GetCustomers()).CompanyName);
        Assert.Equal("Schilder Meyer", SettingsService.Load().CompanyName);
        // The restore writes its safety backup to a new file rather than over the file it restores
        // from.
        Assert.NotEqual(backup, restore.SafetyBackupFile);
        Assert.Equal(15, BackupService.InspectBackup(restore.SafetyBackupFile).SchemaVersion);
    }

    [Fact]
    public void SupportBundleHoldsManifestAndReadinessWithItsHashAndNoSecret()
    {
        var settings = SettingsService.Load();
        settings.SmtpUserName = "mailer@schilder-meyer.example";
        settings.SmtpPasswordProtected = "protected-secret-value";
        settings.Iban = "DE02120300000000202051";

        var result = SupportBundleService.Create(settings);
        using var archive = ZipFile.OpenRead(result.FilePath);
        // Every entry is read and joined, so the secret checks cover all entries, not only the two
        // named ones.
        var content = string.Concat(archive.Entries.Select(entry => new StreamReader(entry.Open()).ReadToEnd()));

        // Subset only requires both names among the entries, so the bundle may hold more files.
        Assert.Subset(archive.Entries.Select(entry => entry.FullName).ToHashSet(), new HashSet<string> { "manifest.json", "readiness.json" });
        // Convert.ToHexString gives uppercase hex, so result.Sha256 must use the same casing to
        // match.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(result.FilePath))), result.Sha256);
        Assert.DoesNotContain("mailer@schilder-meyer.example", content);
        Assert.DoesNotContain("protected-secret-value", content);
        Assert.DoesNotContain("DE02120300000000202051", content);
    }

    [Fact]
    public void ReadinessReportsMissingCompanyTaxAndBankDataAndPassesCompleteSetup()
    {
        var settings = SettingsService.Load();
        // Evaluated on freshly loaded settings, before any field is filled in.
        var empty = ProductionReadinessService.Evaluate(settings);

        var legalDocument = Path.Combine(Root, "legal.pdf");
        File.WriteAllText(legalDocument, "%PDF");
        (settings.LegalPublisherName, settings.CompanyName, settings.Street, settings.ZipCode, settings.City) = ("Meyer", "Schilder Meyer", "Hauptstraße 1", "12345", "Musterstadt");
        (settings.Email, settings.Phone, settings.TaxNumber) = ("info@schilder-meyer.example", "0123 456", "12/345/67890");
        (settings.Iban, settings.BankName, settings.SmtpHost, settings.SmtpFromAddress) = ("DE02120300000000202051", "Musterbank", "smtp.schilder-meyer.example", "info@schilder-meyer.example");
        (settings.PrivacyPolicyPath, settings.TermsOfUsePath) = (legalDocument, legalDocument);
        // The chained assignment sets all five flags to true.
        settings.PrivacyPolicyApproved = settings.TermsOfUseApproved = settings.UpdateInfrastructureReady = settings.CodeSigningReady = settings.WindowsSystemTestsPassed = true;
        var complete = ProductionReadinessService.Evaluate(settings);

        Assert.False(empty.IsReady);
        // Other checks may also fail, because only these three codes must be among the failed
        // ones.
        Assert.Subset(empty.Checks.Where(check => !check.Passed).Select(check => check.Code).ToHashSet(), new HashSet<string> { "COMPANY_IDENTITY", "TAX_IDENTITY", "BANK_DETAILS" });
        Assert.True(complete.IsReady);
        Assert.Equal(complete.TotalCount, complete.PassedCount);
    }

    [Fact]
    public void ManifestSignedWithTheDevelopmentKeyIsAcceptedAndReportsNewerRelease()
    {
        // The default payload's release version 99.0.0 is expected to be newer than the running
        // version.
        var update = UpdateService.ValidateManifest(SignedManifest(Payload()));

        Assert.True(update.IsUpdateAvailable);
        Assert.Equal(new Version(99, 0, 0), update.ReleaseVersion);
        Assert.True(update.ReleaseVersion > update.CurrentVersion);
    }

    [Fact]
    public async Task ChangedOrForeignManifestsAndWrongInstallersAreRefused()
    {
        var tampered = SignedManifest(Payload(), tamper: true);
        // The signature is valid, but the key id differs, and the expected code is the same as for
        // the tampered payload.
        var foreignKey = SignedManifest(Payload(), keyId: "other-update-key");
        // The installer URL has a different path on the same host as the default, and it fails
        // with its own code instead of the signature code.
        var outsideInstaller = SignedManifest(Payload(installerUrl: "https://northwind-signage.example/downloads/ZalriTia-Setup.msi"));

        Assert.Equal("UPDATE_SIGNATURE_INVALID", Assert.Throws<InvalidDataException>(() => UpdateService.ValidateManifest(tampered)).Message);
        Assert.Equal("UPDATE_SIGNATURE_INVALID", Assert.Throws<InvalidDataException>(() => UpdateService.ValidateManifest(foreignKey)).Message);
        Assert.Equal("UPDATE_INSTALLER_URL_INVALID", Assert.Throws<InvalidDataException>(() => UpdateService.ValidateManifest(outsideInstaller)).Message);
        var notApproved = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.CheckAsync("https://vendor.example/app/updates/manifest.json"));
        Assert.Equal("UPDATE_MANIFEST_URL_NOT_APPROVED", notApproved.Message);

        var installer = Path.Combine(Root, "ZalriTia-Setup.msi");
        File.WriteAllBytes(installer, [1, 2, 3, 4]);
        // The size of 4 and the hash both match the four bytes just written, so this file is
        // accepted.
        var update = UpdateService.ValidateManifest(SignedManifest(Payload(size: 4, sha256: Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer))))));
        UpdateService.ValidateInstallerFile(update, installer);
        File.WriteAllBytes(installer, [1, 2, 3]);
        Assert.Equal("UPDATE_INSTALLER_SIZE_MISMATCH", Assert.Throws<InvalidDataException>(() => UpdateService.ValidateInstallerFile(update, installer)).Message);
        // The length is the same again and only the last byte differs, so only the hash can fail.
        File.WriteAllBytes(installer, [1, 2, 3, 5]);
        Assert.Equal("UPDATE_INSTALLER_HASH_MISMATCH", Assert.Throws<InvalidDataException>(() => UpdateService.ValidateInstallerFile(update, installer)).Message);
    }

    [Fact]
    public void LanguageSwitchReplacesFactoryAndBlankTextsAndKeepsTextOfTheUser()
    {
        var settings = SettingsService.Load();
        // A subject of only whitespace counts as blank, and the test expects it to be replaced.
        settings.OfferEmailSubject = " ";
        // The test expects this subject to be replaced too, so it is treated as a factory text and
        // not as user text.
        settings.InvoiceEmailSubject = "Rechnung {InvoiceNumber}";
        settings.InvoiceEmailBody = "Hallo, anbei unsere Rechnung. Gruß, Meyer";

        LocalizedDefaultTextService.Apply(settings, "en");
        var english = LocalizedDefaultTextService.Get("en");

        // The design order text was never set, so its loaded value is expected to become the
        // English default.
        Assert.Equal(english.DesignOrderText, settings.DefaultDesignOrderText);
        Assert.Equal(english.OfferEmailSubject, settings.OfferEmailSubject);
        Assert.Equal(english.InvoiceEmailSubject, settings.InvoiceEmailSubject);
        Assert.Equal("Hallo, anbei unsere Rechnung. Gruß, Meyer", settings.InvoiceEmailBody);
    }

    /// <summary>
    /// The default hash is 64 hex characters, the length of a SHA-256 hex string.
    /// </summary>
    private static UpdateManifestPayload Payload(string installerUrl = "https://northwind-signage.example/business-suite/updates/ZalriTia-Setup.msi", long size = 1024, string? sha256 = null) => new()
    {
        ReleaseVersion = "99.0.0",
        InstallerUrl = installerUrl,
        InstallerSize = size,
        InstallerSha256 = sha256 ?? new string('A', 64)
    };

    /// <summary>Signs the payload with the development update key, as the release tooling would.</summary>
    private static byte[] SignedManifest(UpdateManifestPayload payload, string keyId = "bbs-update-dev-2026-01", bool tamper = false)
    {
        using var key = ECDsa.Create();
        // The PEM is read from TestData under the test's output folder.
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TestData", "update-dev-private.pem")));
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        // The signature uses ECDSA over SHA-256 in DER sequence format and covers exactly these
        // serialized bytes.
        var signature = key.SignData(payloadBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // The flip happens after signing, so the signature no longer fits. For a 200-byte payload,
        // the lowest bit of byte 100 flips.
        if (tamper) payloadBytes[payloadBytes.Length / 2] ^= 1;
        return JsonSerializer.SerializeToUtf8Bytes(new SignedUpdateManifest
        {
            KeyId = keyId,
            Payload = LicenseService.Base64UrlEncode(payloadBytes),
            Signature = LicenseService.Base64UrlEncode(signature)
        });
    }
}
