/*
 * Manages per-profile data folders under a root folder, where the root can be overridden through
 * an environment variable. PrepareProfile checks the profile code against
 * IndustryProfileService.Profiles and can wipe the profile's folder. It then recreates the folder
 * and publishes it through process environment variables. GetProfileFolder builds the path for
 * each caller and refuses any result outside the Profiles subfolder. CurrentProfileCode is shared
 * static state that only PrepareProfile changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ZalriTia.Models;

namespace ZalriTia.Services
{
    /// <summary>
    /// Provides isolated manufacturer profiles for demo builds of the suite.
    /// </summary>
    public static class ManufacturerModeService
    {
        private const string RootEnvironmentVariable = "ZALRITIA_MANUFACTURER_ROOT";
        private const string DataEnvironmentVariable = "ZALRITIA_DATA_DIR";
        private const string ProjectsEnvironmentVariable = "ZALRITIA_PROJECTS_DIR";


        /// <summary>
        /// Returns the manufacturer root folder.
        /// </summary>
        public static string RootFolder
        {
            get
            {
                // A null, empty or whitespace value falls back to LocalApplicationData plus
                // ZalriTiaBeta, and relative overrides are resolved against the current directory.
                var configuredRoot = Environment.GetEnvironmentVariable(RootEnvironmentVariable);
                return Path.GetFullPath(
                    string.IsNullOrWhiteSpace(configuredRoot)
                        ? Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "ZalriTiaBeta")
                        : configuredRoot);
            }
        }

        /// <summary>
        /// Returns the profile code currently configured for the manufacturer edition.
        /// </summary>
        public static string CurrentProfileCode { get; private set; } = "general";

        /// <summary>
        /// Returns the folder for the currently configured profile.
        /// </summary>
        public static string CurrentProfileFolder => GetProfileFolder(CurrentProfileCode);

        /// <summary>
        /// Configures the manufacturer edition from command-line arguments.
        /// </summary>
        public static void Configure(string[] arguments)
        {
            // The public edition intentionally accepts no mode-related command-line arguments.
        }

        /// <summary>
        /// Prepares the unpacked demo profile before any window or database connection is opened.
        /// </summary>
        public static void PrepareProfile(string profileCode, bool reset)
        {
            // Validation comes before any deletion, so an unknown code throws ArgumentException
            // with nothing removed.
            EnsureKnownProfile(profileCode);
            string profileFolder = GetProfileFolder(profileCode);

            // With reset set, the whole existing folder tree is removed before it is recreated, so
            // the profile starts empty.
            if (reset && Directory.Exists(profileFolder))
            {
                DeleteProfileFolderWithRetry(profileFolder);
            }

            Directory.CreateDirectory(profileFolder);
            Directory.CreateDirectory(Path.Combine(profileFolder, "Documents"));
            CurrentProfileCode = profileCode;
            // The environment variables are set only after both folders exist, so code that reads
            // them later finds real directories.
            Environment.SetEnvironmentVariable(DataEnvironmentVariable, profileFolder);
            Environment.SetEnvironmentVariable(ProjectsEnvironmentVariable, Path.Combine(profileFolder, "Documents"));
        }

        /// <summary>
        /// Builds the profile folder and verifies that the result stays inside the manufacturer root.
        /// </summary>
        public static string GetProfileFolder(string profileCode)
        {
            EnsureKnownProfile(profileCode);

            var profilesRoot = Path.GetFullPath(Path.Combine(RootFolder, "Profiles"));
            var profileFolder = Path.GetFullPath(Path.Combine(profilesRoot, profileCode));
            // The trailing separator keeps a sibling such as Profiles2 from passing the prefix
            // test, and it rejects a code that resolves to the Profiles folder itself. For
            // example, root C:\R\Profiles with code general gives C:\R\Profiles\general, which
            // starts with C:\R\Profiles\ and is returned.
            var rootPrefix = profilesRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                             + Path.DirectorySeparatorChar;

            if (!profileFolder.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Ungültiger Hersteller-Profilordner.");
            }

            return profileFolder;
        }

        /// <summary>
        /// The manufacturer edition never switches industry profiles at runtime.
        /// </summary>
        public static void RestartWithProfile(string profileCode, bool reset)
        {
            // This always throws, whatever arguments are passed.
            throw new InvalidOperationException(
                "Der Branchenwechsel ist nur in der internen Hersteller-Ausgabe verfügbar.");
        }

        /// <summary>
        /// The first argument that matches either prefix decides the result, and the value after
        /// the prefix is trimmed. For example, "--manufacturer-reset= trade " returns "trade". With
        /// no match, the result is general.
        /// </summary>
        private static string ReadProfileCode(string[] arguments)
        {
            foreach (string argument in arguments)
            {
                if (argument.StartsWith("--manufacturer-profile=", StringComparison.OrdinalIgnoreCase))
                {
                    return argument["--manufacturer-profile=".Length..].Trim();
                }

                if (argument.StartsWith("--manufacturer-reset=", StringComparison.OrdinalIgnoreCase))
                {
                    return argument["--manufacturer-reset=".Length..].Trim();
                }
            }

            return "general";
        }

        private static void EnsureKnownProfile(string profileCode)
        {
            // Codes match case-insensitively, so GENERAL is accepted when a profile named general
            // exists.
            if (!IndustryProfileService.Profiles.Any(profile =>
                    string.Equals(profile.Code, profileCode, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException($"Unbekanntes Branchenprofil: {profileCode}", nameof(profileCode));
            }
        }

        private static void DeleteProfileFolderWithRetry(string profileFolder)
        {
            Exception? lastException = null;

            // There are up to 20 attempts 100 ms apart, roughly two seconds, so files that another
            // process briefly holds open can be released.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    Directory.Delete(profileFolder, recursive: true);
                    return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    lastException = ex;
                    Thread.Sleep(100);
                }
            }

            // The final error wraps the exception from the last failed attempt so its cause is
            // kept.
            throw new IOException(
                "Der ausgewählte Branchen-Datenordner konnte nicht zurückgesetzt werden.",
                lastException);
        }
    }
}
