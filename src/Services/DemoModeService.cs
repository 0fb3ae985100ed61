/*
 * Switches the program into demo mode when --demo is passed, sends the data and document folders
 * to the demo folder through process environment variables, supplies a fixed demo license and
 * blocks external actions. Configure must run first, because IsDemoMode stays false until it does.
 */
using System;
using System.Linq;
using System.IO;
using ZalriTia.Models;

namespace ZalriTia.Services;

public static class DemoModeService
{
    private const string DataDirectoryVariable = "ZALRITIA_DATA_DIR";
    private const string ProjectsDirectoryVariable = "ZALRITIA_PROJECTS_DIR";
    public static bool IsDemoMode { get; private set; }
    /// <summary>
    /// An explicit ZALRITIA_DEMO_DIR wins and is made absolute; otherwise the folder is
    /// LocalAppData\ZalriTiaBeta\Demo.
    /// </summary>
    public static string DemoFolder
    {
        get
        {
            string value = Environment.GetEnvironmentVariable("ZALRITIA_DEMO_DIR");
            if (!string.IsNullOrWhiteSpace(value)) return Path.GetFullPath(value);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalriTiaBeta", "Demo");
        }
    }
    public static void Configure(string[] args)
    {
        IsDemoMode = args.Any(argument => string.Equals(argument, "--demo", StringComparison.OrdinalIgnoreCase));
        if (!IsDemoMode) return;
        // Only this process's environment is changed, and only in demo mode; otherwise the
        // variables are left as they were.
        Environment.SetEnvironmentVariable(DataDirectoryVariable, DemoFolder);
        Environment.SetEnvironmentVariable(ProjectsDirectoryVariable, Path.Combine(DemoFolder, "Dokumente"));
    }
    /// <summary>
    /// The license is active, not a trial, and valid and offline-allowed for ten years from today.
    /// </summary>
    public static LicenseInfo CreateDemoLicense() => new()
    {
        Licensee = "Muster Werbetechnik", LicenseKey = "DEMO", LicenseId = "BBS-PRESENTATION-DEMO",
        Plan = "Presentation", PlanCode = "DEMO", IsTrial = false, IsActive = true, IsGenuine = true,
        ValidationCode = "VALID", TrialStartedAt = DateTime.Today, ValidUntil = DateTime.Today.AddYears(10),
        LastOnlineCheck = DateTime.UtcNow, OfflineAllowedUntil = DateTime.Today.AddYears(10), InstallationId = "DEMO",
        Features = ["presentation"]
    };
    /// <summary>
    /// Callers use this as a guard that throws a localized message in demo mode.
    /// </summary>
    public static void EnsureExternalActionAllowed()
    {
        if (IsDemoMode) throw new InvalidOperationException(LanguageManager.GetString("DemoExternalActionDisabled"));
    }
}
