/*
 * Reads the running assembly's version as major.minor.build, or an empty string when none is set,
 * and formats it for display with a build-channel suffix.
 */
using System.Reflection;

namespace ZalriTia.Services;

/// <summary>
/// Zentrale Versionsnummer der Anwendung.
/// </summary>
public static class VersionService
{
    public static string VersionNumber =>
        Assembly.GetExecutingAssembly().GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{v.Build}"
            : "";

    public static string DisplayVersion =>
        LanguageManager.Format("DashboardVersionFormat", VersionNumber) + BuildChannelConfiguration.VersionSuffix;
}
