/*
 * Runs a release self-test and writes its outcome as indented JSON. WriteReport reads the SQLite
 * schema version and integrity result, then lays SettingsView out off-screen. It confirms the view
 * renders its Grid content within a narrow width and exposes enabled, writable text boxes bound to
 * the company fields. It saves some company fields and reads them back through a second
 * SettingsViewModel, then checks initial window placement for several screen sizes and scale
 * factors. Each failed check throws an InvalidOperationException carrying a code string before any
 * report is written, and WriteFailureReport turns such an exception into a "failed" report.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using ZalriTia.Models;
using ZalriTia.ViewModels;
using ZalriTia.Views;

namespace ZalriTia.Services;

public static class ReleaseSelfTestService
{
    public static void WriteReport(string path)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        var schemaVersion = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        command.CommandText = "PRAGMA quick_check;";
        var quickCheck = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "unknown";

        var settingsViewModel = new SettingsViewModel();
        // The same view model is bound to three freshly built views at a 713 by 480 size; All
        // stops at the first view that fails, and the 0.01 slack allows for rounding in layout.
        var fallbackOpenedRepeatedly = Enumerable.Range(0, 3).All(_ =>
        {
            var view = new SettingsView { DataContext = settingsViewModel };
            view.Measure(new Size(713, 480));
            view.Arrange(new Rect(0, 0, 713, 480));
            return view.Content is Grid && view.ActualWidth <= 713.01;
        });
        if (!fallbackOpenedRepeatedly)
        {
            throw new InvalidOperationException("SETTINGS_VIEW_FALLBACK_ACTIVE");
        }

        // The view is measured and arranged at a larger size so its visual tree is built before
        // FindBoundTextBox walks it.
        var editableSettingsView = new SettingsView { DataContext = settingsViewModel };
        editableSettingsView.Measure(new Size(1366, 900));
        editableSettingsView.Arrange(new Rect(0, 0, 1366, 900));
        var editableBindings = new[]
        {
            nameof(SettingsViewModel.CompanyName), nameof(SettingsViewModel.Email), nameof(SettingsViewModel.Phone),
            nameof(SettingsViewModel.Website), nameof(SettingsViewModel.Street), nameof(SettingsViewModel.City),
            nameof(SettingsViewModel.ZipCode), nameof(SettingsViewModel.CountryCode), nameof(SettingsViewModel.TaxNumber),
            nameof(SettingsViewModel.VatId), nameof(SettingsViewModel.Iban), nameof(SettingsViewModel.Bic), nameof(SettingsViewModel.BankName)
        };
        // Every listed property must resolve to a TextBox bound to it that is enabled and not
        // read-only; a property with no matching box fails the whole check.
        var editableFieldsReady = editableBindings.All(bindingPath =>
        {
            var textBox = FindBoundTextBox(editableSettingsView, bindingPath);
            return textBox is not null && !textBox.IsReadOnly && textBox.IsEnabled;
        });
        if (!editableFieldsReady)
        {
            throw new InvalidOperationException("COMPANY_INPUT_FIELDS_NOT_EDITABLE");
        }

        // A company profile save must survive a fresh settings load.
        settingsViewModel.CompanyName = "Self Test Company";
        settingsViewModel.Website = "https://self-test.invalid";
        settingsViewModel.Street = "Test Street 1";
        settingsViewModel.City = "Test City";
        settingsViewModel.ZipCode = "12345";
        settingsViewModel.CountryCode = "DE";
        settingsViewModel.SaveCommand.Execute(null);
        // A new view model is used so the comparison reads the values back from what SaveCommand
        // persisted, not from the instance that was edited.
        var reloadedSettingsViewModel = new SettingsViewModel();
        var companyFieldValuesSaved =
            reloadedSettingsViewModel.CompanyName == "Self Test Company" &&
            reloadedSettingsViewModel.Website == "https://self-test.invalid" &&
            reloadedSettingsViewModel.Street == "Test Street 1" &&
            reloadedSettingsViewModel.City == "Test City" &&
            reloadedSettingsViewModel.ZipCode == "12345" &&
            reloadedSettingsViewModel.CountryCode == "DE";
        if (!companyFieldValuesSaved)
        {
            throw new InvalidOperationException("COMPANY_INPUT_FIELDS_NOT_SAVED");
        }

        var responsiveLayoutsValid = VerifyResponsiveLayouts();
        if (!responsiveLayoutsValid)
        {
            throw new InvalidOperationException("RESPONSIVE_WINDOW_LAYOUT_INVALID");
        }

        // The version prefers the file version of the running executable and falls back to the
        // assembly version, then to "unknown".
        Write(path, new
        {
            status = "ok",
            version = FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? "").FileVersion ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
            schemaVersion,
            quickCheck,
            appFolderExists = Directory.Exists(DatabaseConfiguration.AppFolder),
            projectFolderExists = Directory.Exists(ProjectFolderService.ProjectsFolder),
            language = SettingsService.Load().LanguageCode,
            settingsFallbackHealthy = fallbackOpenedRepeatedly,
            editableCompanyFieldsExposed = editableFieldsReady,
            companyFieldValuesSaved,
            companySettingsFilePresent = File.Exists(Path.Combine(DatabaseConfiguration.AppFolder, "settings.json")),
            responsiveLayoutsValid
        });
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first TextBox whose Text binding path
    /// equals bindingPath exactly (ordinal comparison); returns null when no element matches.
    /// </summary>
    private static TextBox? FindBoundTextBox(DependencyObject root, string bindingPath)
    {
        if (root is TextBox textBox &&
            string.Equals(textBox.GetBindingExpression(TextBox.TextProperty)?.ParentBinding.Path?.Path, bindingPath, StringComparison.Ordinal))
        {
            return textBox;
        }

        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < childCount; index++)
        {
            var match = FindBoundTextBox(VisualTreeHelper.GetChild(root, index), bindingPath);
            if (match is not null) return match;
        }

        return null;
    }

    /// <summary>
    /// Each tuple is a physical width, height and scale factor; dividing by the scale gives the
    /// work area in device-independent units, so 1920 by 1040 at 1.5 becomes 1280 by about 693.3,
    /// and a requested 1280 by 800 window has to shrink to stay inside it.
    /// </summary>
    private static bool VerifyResponsiveLayouts()
    {
        return new[]
        {
            (1366d, 728d, 1.0d),
            (1366d, 728d, 1.25d),
            (1920d, 1040d, 1.25d),
            (1920d, 1040d, 1.5d)
        }.All(configuration =>
        {
            var workArea = new Rect(0, 0, configuration.Item1 / configuration.Item3, configuration.Item2 / configuration.Item3);
            var layout = WindowLayoutService.CalculateInitial(workArea, 1280, 800);
            return layout.Left >= workArea.Left &&
                   layout.Top >= workArea.Top &&
                   layout.Left + layout.Width <= workArea.Right + 0.01 &&
                   layout.Top + layout.Height <= workArea.Bottom + 0.01 &&
                   layout.Width <= workArea.Width &&
                   layout.Height <= workArea.Height;
        });
    }

    public static void WriteFailureReport(string path, Exception exception)
    {
        // The empty catch keeps failure reporting from raising a second exception while the first
        // is being recorded.
        try { Write(path, new { status = "failed", type = exception.GetType().Name, message = exception.Message, exception = exception.ToString() }); }
        catch { }
    }

    private static void Write(string path, object report)
    {
        var fullPath = Path.GetFullPath(path);
        // The target directory is created before writing so a report path in a new folder still
        // succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllText(fullPath, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
    }

}
