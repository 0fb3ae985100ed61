/*
 * Builds a support zip of JSON summaries covering the application, runtime, database health,
 * configuration completeness and readiness checks. It returns the archive's path, its SHA-256 and
 * its size. Configuration is recorded mostly as flags and counts. The manifest's flags and
 * exclusion list are fixed literals, not derived from what is written.
 */
using Microsoft.Data.Sqlite;
using ZalriTia.Models;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalriTia.Services;

public static class SupportBundleService
{
    public static string SupportFolder => Path.Combine(DatabaseConfiguration.AppFolder, "Support");

    public static SupportBundleResult Create(AppSettingItem settings)
    {
        Directory.CreateDirectory(SupportFolder);
        // A UTC timestamp plus a GUID keeps names unique even for several bundles in one second.
        // CreateNew throws rather than overwrite an existing file.
        string archivePath = Path.Combine(SupportFolder, "ZalriTia-Support-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".zip");
        ReadinessReport readiness = ProductionReadinessService.Evaluate(settings);
        using (FileStream stream = new FileStream(archivePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, false))
        {
            WriteJson(archive, "manifest.json", new
            {
                schema = "ZalriTia.SafeSupportBundle.v1",
                createdAtUtc = DateTime.UtcNow.ToString("O"),
                containsCustomerData = false,
                containsSecrets = false,
                excludes = new string[8] { "database", "customers", "documents", "attachments", "passwords", "tokens", "full-error-logs", "absolute-paths" }
            });
            WriteJson(archive, "system.json", new
            {
                application = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
                runtime = RuntimeInformation.FrameworkDescription,
                operatingSystem = RuntimeInformation.OSDescription,
                architecture = RuntimeInformation.ProcessArchitecture.ToString(),
                culture = CultureInfo.CurrentUICulture.Name,
                language = settings.LanguageCode,
                database = DatabaseHealth()
            });
            // Company, tax and SMTP data appear only as completeness flags. updateManifestIsHttps
            // is true for an absolute https URL and false for http or a relative value.
            WriteJson(archive, "configuration-status.json", new
            {
                companyComplete = Filled(settings.CompanyName, settings.Street, settings.ZipCode, settings.City),
                taxIdentifierPresent = !string.IsNullOrWhiteSpace(settings.VatId) || !string.IsNullOrWhiteSpace(settings.TaxNumber),
                smtpComplete = Filled(settings.SmtpHost, settings.SmtpFromAddress),
                smtpSecurity = settings.SmtpSecurity is "StartTls" or "SslOnConnect" ? settings.SmtpSecurity : "invalid",
                defaultEInvoiceFormat = settings.DefaultEInvoiceFormat,
                updateManifestIsHttps = Uri.TryCreate(settings.UpdateManifestUrl, UriKind.Absolute, out Uri? update) && update.Scheme == Uri.UriSchemeHttps,
                legalLinksComplete = Filled(settings.PrivacyPolicyPath, settings.TermsOfUsePath),
                logFileCount = SafeLogCount()
            });
            WriteJson(archive, "readiness.json", new
            {
                isReady = readiness.IsReady,
                passedChecks = readiness.PassedCount,
                readiness.TotalCount,
                checks = readiness.Checks
            });
        }
        // Hashing waits until the using blocks end, because the zip's central directory is written
        // only when the archive is disposed. An earlier hash would cover an incomplete file.
        byte[] archiveBytes = File.ReadAllBytes(archivePath);
        return new SupportBundleResult(archivePath, Convert.ToHexString(SHA256.HashData(archiveBytes)), new FileInfo(archivePath).Length);
    }

    /// <summary>
    /// Returns one of three shapes. No file gives schema 0 and "not-created". Any open or query
    /// failure gives -1 and "check-failed". Otherwise it gives user_version and the first
    /// quick_check row.
    /// </summary>
    private static object DatabaseHealth()
    {
        if (!File.Exists(DatabaseConfiguration.DatabasePath))
        {
            return new { exists = false, schemaVersion = 0, quickCheck = "not-created" };
        }

        try
        {
            using SqliteConnection connection = DatabaseConfiguration.CreateConnection();
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "PRAGMA user_version;";
            int version = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            // The same command is reused by replacing its text after the first scalar is read.
            command.CommandText = "PRAGMA quick_check;";
            string integrity = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "unknown";
            return new { exists = true, schemaVersion = version, quickCheck = integrity };
        }
        catch
        {
            return new { exists = true, schemaVersion = -1, quickCheck = "check-failed" };
        }
    }

    /// <summary>
    /// Returns -1 when listing fails and 0 when the folder is missing. Only *.log files at the top
    /// level are counted.
    /// </summary>
    private static int SafeLogCount()
    {
        try
        {
            string logs = Path.Combine(DatabaseConfiguration.AppFolder, "Logs");
            return Directory.Exists(logs) ? Directory.GetFiles(logs, "*.log", SearchOption.TopDirectoryOnly).Length : 0;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// True only when every value is non-blank; an empty argument list yields true.
    /// </summary>
    private static bool Filled(params string?[] values)
    {
        return Array.TrueForAll(values, static value => !string.IsNullOrWhiteSpace(value));
    }
    /// <summary>
    /// Each entry stream is disposed before the next CreateEntry, since a zip archive in create
    /// mode allows only one open entry at a time.
    /// </summary>
    private static void WriteJson(ZipArchive archive, string name, object value)
    {
        using Stream stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        JsonSerializer.Serialize(stream, value, new JsonSerializerOptions { WriteIndented = true });
    }
}

/// <summary>
/// Sha256 is the archive's hash in upper-case hex.
/// </summary>
public sealed record SupportBundleResult(string FilePath, string Sha256, long Length);
