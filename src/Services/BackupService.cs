/*
 * Builds timestamped ZIP backups of the SQLite database, settings.json and license.lic, and
 * validates and restores such archives. CreateBackup assembles its files in a temporary staging
 * folder and zips that folder. InspectBackup and RestoreBackup both go through ExtractAndValidate,
 * which checks entry paths, extracts only the database entry and checks its integrity, schema
 * version and required tables. RestoreBackup replaces live files only after validation succeeds
 * and a safety backup of the current data exists. Every staging folder is deleted in a finally
 * block, so failures leave no temporary files behind.
 */
using System;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services;

/// <summary>
/// Erstellt und stellt vollständige ZIP-Datenbanksicherungen wieder her.
/// Diese App nutzt SQLite, daher wird keine externe MariaDB-Software verwendet.
/// </summary>
public static class BackupService
{
    private const string BackupFolderEnvironmentVariable =
        "ZALRITIA_BACKUP_DIR";


    /// <summary>
    /// Creates a backup and returns the full path of the new ZIP in the backup folder.
    /// </summary>
    public static string CreateBackup()
    {
        // Running migration and initialization first ensures the live database exists and is at
        // the current schema before it is copied.
        DatabaseMigrationService.InitializeAndMigrate();
        DatabaseService.Initialize();

        string backupFolder = GetBackupFolder();
        Directory.CreateDirectory(backupFolder);

        // Milliseconds are included so that two backups in the same second get different names,
        // because ZipFile.CreateFromDirectory throws if the target ZIP already exists.
        string now = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        string zipPath = Path.Combine(
            backupFolder,
            $"ZalriTia_Backup_{now}.zip");

        // A fresh GUID subfolder keeps concurrent backups from sharing or deleting each other's
        // staging files.
        string stagingFolder = Path.Combine(
            Path.GetTempPath(),
            "ZalriTiaBackup",
            Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(stagingFolder);

        try
        {
            CreateConsistentDatabaseCopy(
                Path.Combine(
                    stagingFolder,
                    "zalritia.sqlite"));

            // Missing optional files are skipped, so an archive may contain only the database and
            // backup-info.txt.
            CopyIfPresent(
                "settings.json",
                stagingFolder);

            CopyIfPresent(
                "license.lic",
                stagingFolder);

            File.WriteAllText(
                Path.Combine(
                    stagingFolder,
                    "backup-info.txt"),
                $"ZalriTia Datenbanksicherung" +
                $"{Environment.NewLine}" +
                $"Erstellt: {DateTime.Now:yyyy-MM-dd HH:mm:ss}" +
                $"{Environment.NewLine}" +
                $"Schema-Version: " +
                $"{DatabaseIntegrityService.CurrentSchemaVersion}" +
                $"{Environment.NewLine}");

            ZipFile.CreateFromDirectory(
                stagingFolder,
                zipPath);

            return zipPath;
        }
        finally
        {
            // Deleting staging does not touch the ZIP, which was written to the backup folder.
            if (Directory.Exists(stagingFolder))
            {
                Directory.Delete(
                    stagingFolder,
                    recursive: true);
            }
        }
    }

    /// <summary>
    /// If the environment variable is unset or whitespace, this falls back to
    /// Documents\ZalriTia\Backups. A relative value is resolved against the current working
    /// directory. The folder is created before returning.
    /// </summary>
    public static string GetBackupFolder()
    {
        string? configuredFolder =
            Environment.GetEnvironmentVariable(
                BackupFolderEnvironmentVariable);

        string backupFolder =
            string.IsNullOrWhiteSpace(configuredFolder)
                ? Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.MyDocuments),
                    "ZalriTia",
                    "Backups")
                : Path.GetFullPath(configuredFolder);

        Directory.CreateDirectory(backupFolder);

        return backupFolder;
    }

    /// <summary>
    /// Validates an archive without changing any live data. The using block disposes the archive
    /// before finally deletes the staging folder, which is the order deletion needs.
    /// </summary>
    public static BackupInspection InspectBackup(
        string backupFile)
    {
        string stagingFolder = CreateRestoreStagingFolder();

        try
        {
            using ValidatedBackup validated =
                ExtractAndValidate(
                    backupFile,
                    stagingFolder);

            return validated.Inspection;
        }
        finally
        {
            if (Directory.Exists(stagingFolder))
            {
                Directory.Delete(
                    stagingFolder,
                    recursive: true);
            }
        }
    }

    /// <summary>
    /// Validation runs before anything else, so a bad archive throws before the safety backup is
    /// made or any live file is touched.
    /// </summary>
    public static BackupRestoreResult RestoreBackup(
        string backupFile)
    {
        string stagingFolder = CreateRestoreStagingFolder();

        try
        {
            using ValidatedBackup validated =
                ExtractAndValidate(
                    backupFile,
                    stagingFolder);

            // The safety backup reads the still-current database, so it must come before the
            // replacement.
            string safetyBackupFile = CreateBackup();

            Directory.CreateDirectory(
                DatabaseConfiguration.AppFolder);

            // Staging the copy beside the target keeps the later move in the same directory, so
            // the old database is replaced by a single rename.
            string stagedDatabasePath =
                DatabaseConfiguration.DatabasePath
                + ".restore-new";

            File.Copy(
                validated.DatabasePath,
                stagedDatabasePath,
                overwrite: true);

            // Pooled connections may still hold the database file open, and that would make the
            // overwriting move fail.
            SqliteConnection.ClearAllPools();

            File.Move(
                stagedDatabasePath,
                DatabaseConfiguration.DatabasePath,
                overwrite: true);

            // Only settings.json is restored. A license.lic inside the archive is left unused.
            RestoreOptionalFile(
                validated.Archive,
                "settings.json");

            return new BackupRestoreResult(
                validated.Inspection,
                safetyBackupFile);
        }
        finally
        {
            if (Directory.Exists(stagingFolder))
            {
                Directory.Delete(
                    stagingFolder,
                    recursive: true);
            }
        }
    }

    /// <summary>
    /// On success, the returned ValidatedBackup owns the open archive and the caller must dispose
    /// it. On any failure, the archive is disposed here and the exception is rethrown. The
    /// exception messages are fixed error codes.
    /// </summary>
    private static ValidatedBackup ExtractAndValidate(
        string backupFile,
        string stagingFolder)
    {
        if (string.IsNullOrWhiteSpace(backupFile)
            || !File.Exists(backupFile))
        {
            throw new InvalidDataException("BACKUP_FILE_NOT_FOUND");
        }

        ZipArchive archive =
            ZipFile.OpenRead(
                Path.GetFullPath(backupFile));

        try
        {
            // Paths are checked before any entry is extracted.
            ValidateArchivePaths(
                archive,
                stagingFolder);

            // The first entry whose file name matches, case-insensitively, is used, at any folder
            // depth inside the ZIP.
            ZipArchiveEntry? databaseEntry =
                archive.Entries.FirstOrDefault(
                    entry =>
                        string.Equals(
                            Path.GetFileName(entry.FullName),
                            "zalritia.sqlite",
                            StringComparison.OrdinalIgnoreCase));

            if (databaseEntry is null)
            {
                throw new InvalidDataException(
                    "BACKUP_DATABASE_MISSING");
            }

            // The database is always written to the staging root under a fixed name, whatever
            // folder it sat in inside the archive.
            string extractedDatabasePath =
                Path.Combine(
                    stagingFolder,
                    "zalritia.sqlite");

            using (Stream input = databaseEntry.Open())
            using (FileStream output =
                       File.Create(extractedDatabasePath))
            {
                input.CopyTo(output);
            }

            BackupInspection inspection =
                ValidateDatabase(
                    extractedDatabasePath,
                    backupFile);

            return new ValidatedBackup(
                archive,
                extractedDatabasePath,
                inspection);
        }
        catch
        {
            archive.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The database is opened read-only and without pooling, so no handle stays open once the
    /// connection is disposed, and the staging folder can then be deleted.
    /// </summary>
    private static BackupInspection ValidateDatabase(
        string databasePath,
        string backupFile)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };

        using var connection =
            new SqliteConnection(builder.ToString());

        connection.Open();

        using (SqliteCommand integrityCommand =
                   connection.CreateCommand())
        {
            integrityCommand.CommandText =
                "PRAGMA integrity_check;";

            // A healthy database returns the single row "ok". Otherwise the first reported problem
            // comes back here, and a null result becomes "" and also fails.
            string integrity = Convert.ToString(
                integrityCommand.ExecuteScalar())
                ?? "";

            if (!string.Equals(
                    integrity,
                    "ok",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "BACKUP_DATABASE_CORRUPT");
            }
        }

        int schemaVersion;

        using (SqliteCommand versionCommand =
                   connection.CreateCommand())
        {
            versionCommand.CommandText =
                "PRAGMA user_version;";

            // A database whose user_version was never set reports 0, which always passes the
            // too-new check.
            schemaVersion = Convert.ToInt32(
                versionCommand.ExecuteScalar());
        }

        // Accepts older schemas, since migration can raise them later, but rejects anything newer
        // than CurrentSchemaVersion, the version this code writes into backup-info.txt.
        if (schemaVersion > DatabaseIntegrityService.CurrentSchemaVersion)
        {
            throw new InvalidDataException(
                "BACKUP_SCHEMA_TOO_NEW");
        }

        using (SqliteCommand structureCommand =
                   connection.CreateCommand())
        {
            structureCommand.CommandText =
                @"SELECT COUNT(*) FROM sqlite_master
                    WHERE type='table' AND name IN ('Offers','Invoices');";

            // The count must be exactly 2, which means both Offers and Invoices exist. If either
            // is missing, the count is 0 or 1.
            int required = Convert.ToInt32(
                structureCommand.ExecuteScalar());

            if (required != 2)
            {
                throw new InvalidDataException(
                    "BACKUP_SCHEMA_INVALID");
            }
        }

        // The size and time reported come from the ZIP file, not from the extracted database.
        FileInfo info = new(backupFile);

        return new BackupInspection(
            Path.GetFullPath(backupFile),
            schemaVersion,
            info.LastWriteTime,
            info.Length);
    }

    private static void ValidateArchivePaths(
        ZipArchive archive,
        string stagingFolder)
    {
        // The trailing separator stops a sibling folder from passing the prefix test, for example
        // a staging folder named "abc" against a destination in "abcd".
        string root =
            Path.GetFullPath(stagingFolder)
            + Path.DirectorySeparatorChar;

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // An entry such as "../x.txt" resolves above the staging folder and fails the check. A
            // rooted entry name makes Path.Combine return that root, which also fails.
            string destination =
                Path.GetFullPath(
                    Path.Combine(
                        stagingFolder,
                        entry.FullName));

            if (!destination.StartsWith(
                    root,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "BACKUP_UNSAFE_PATH");
            }
        }
    }

    /// <summary>
    /// Replaces one live file with the archive entry of the same name. If the archive has no such
    /// entry, the existing file is kept.
    /// </summary>
    private static void RestoreOptionalFile(
        ZipArchive archive,
        string fileName)
    {
        ZipArchiveEntry? entry =
            archive.Entries.FirstOrDefault(
                item => string.Equals(
                    Path.GetFileName(item.FullName),
                    fileName,
                    StringComparison.OrdinalIgnoreCase));

        if (entry is null)
        {
            return;
        }

        string destination = Path.Combine(
            DatabaseConfiguration.AppFolder,
            fileName);

        using Stream input = entry.Open();

        // Writing to a temporary file first means the destination is only replaced after the copy
        // has fully completed.
        string temp = destination + ".restore-new";

        using (FileStream output = File.Create(temp))
        {
            input.CopyTo(output);
        }

        File.Move(temp, destination, overwrite: true);
    }

    /// <summary>
    /// Restore staging uses its own temporary parent folder, separate from the one used for
    /// backups, with a GUID subfolder for each call.
    /// </summary>
    private static string CreateRestoreStagingFolder()
    {
        string folder =
            Path.Combine(
                Path.GetTempPath(),
                "ZalriTiaRestore",
                Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(folder);

        return folder;
    }

    /// <summary>
    /// Uses SQLite's online backup from an open connection, which yields a consistent snapshot even
    /// while other connections exist. A plain file copy would not guarantee that.
    /// </summary>
    private static void CreateConsistentDatabaseCopy(
        string destinationPath)
    {
        using SqliteConnection source =
            DatabaseConfiguration.CreateConnection();

        source.Open();

        // Opening this connection creates the destination file. Pooling is off so the file is
        // released when this method returns, before zipping and staging cleanup.
        var destinationBuilder =
            new SqliteConnectionStringBuilder
            {
                DataSource = destinationPath,
                Pooling = false
            };

        using var destination =
            new SqliteConnection(
                destinationBuilder.ToString());

        destination.Open();
        source.BackupDatabase(destination);
    }

    /// <summary>
    /// Copies a file from the app folder into the destination folder, and returns silently if the
    /// source does not exist.
    /// </summary>
    private static void CopyIfPresent(
        string fileName,
        string destinationFolder)
    {
        string source = Path.Combine(
            DatabaseConfiguration.AppFolder,
            fileName);

        if (!File.Exists(source))
        {
            return;
        }

        File.Copy(
            source,
            Path.Combine(
                destinationFolder,
                fileName),
            overwrite: true);
    }

    /// <summary>
    /// Holds the open archive so the restore can read optional entries from it after validation.
    /// Dispose closes only the archive, and the extracted database is removed when the caller
    /// deletes the staging folder.
    /// </summary>
    private sealed record ValidatedBackup(
        ZipArchive Archive,
        string DatabasePath,
        BackupInspection Inspection) : IDisposable
    {
        public void Dispose() => Archive.Dispose();
    }
}

/// <summary>
/// A backup archive that passed validation, with the schema version of the database it holds.
/// </summary>
public sealed record BackupInspection(string BackupFile, int SchemaVersion, DateTime LastWriteTime, long Length);

/// <summary>
/// SafetyBackupFile is the backup of the current data taken before the restore.
/// </summary>
public sealed record BackupRestoreResult(BackupInspection Inspection, string SafetyBackupFile);
