using System;
using System.Windows.Input;
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.ViewModels;

public sealed class LogoAlignmentOption
{
    /// <summary>
    /// Code is the stored value and DisplayName the text shown to the user.
    /// </summary>
    public LogoAlignmentOption(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
    }

    public string Code { get; }
    public string DisplayName { get; }
}

public sealed class PdfDesignOption
{
    public PdfDesignOption(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
    }

    public string Code { get; }
    public string DisplayName { get; }
}

public sealed class SmtpSecurityOption
{
    public SmtpSecurityOption(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
    }

    public string Code { get; }
    public string DisplayName { get; }
}

public sealed class LanguageOption
{
    public LanguageOption(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
    }

    public string Code { get; }
    public string DisplayName { get; }
    /// <summary>
    /// ToString returns DisplayName so controls bound without a display path still show readable
    /// text.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// Lets the user pick an import profile and a CSV file, runs the import and reports the added,
/// updated and skipped counts in StatusText.
/// </summary>
public sealed class SmartCsvImportViewModel : ViewModelBase
{
    private ZalriTia.Models.CsvImportProfile? selectedProfile;
    public System.Collections.Generic.IReadOnlyList<ZalriTia.Models.CsvImportProfile> Profiles { get; } = ZalriTia.Services.MaterialImportService.Profiles;
    public ZalriTia.Models.CsvImportProfile? SelectedProfile { get => selectedProfile; set => SetProperty(ref selectedProfile, value); }
    private string filePath = "";
    public string FilePath { get => filePath; set => SetProperty(ref filePath, value); }
    private string statusText = "";
    public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
    public System.Windows.Input.ICommand BrowseCommand { get; }
    public System.Windows.Input.ICommand ImportCommand { get; }
    public event EventHandler? ImportCompleted;
    public SmartCsvImportViewModel()
    {
        // Preselects the first profile so Import can run without a choice; with an empty profile
        // list it stays null and Import only shows the select-file error.
        SelectedProfile = Profiles.Count > 0 ? Profiles[0] : null;
        BrowseCommand = new ZalriTia.Commands.RelayCommand(_ => Browse());
        ImportCommand = new ZalriTia.Commands.RelayCommand(_ => Import());
        StatusText = ZalriTia.Services.LanguageManager.GetString("SmartCsvStatusReady");
    }
    private void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = ZalriTia.Services.LanguageManager.GetString("MaterialsImportDialogTitle"),
            Filter = ZalriTia.Services.LanguageManager.GetString("MaterialsImportDialogFilter")
        };
        if (dialog.ShowDialog() == true)
        {
            FilePath = dialog.FileName;
            StatusText = ZalriTia.Services.LanguageManager.GetString("SmartCsvStatusFileSelected");
        }
    }
    /// <summary>
    /// Any exception from the import becomes a status message instead of escaping the command, so a
    /// bad file never ends the app.
    /// </summary>
    private void Import()
    {
        if (SelectedProfile is null || string.IsNullOrWhiteSpace(FilePath))
        {
            StatusText = ZalriTia.Services.LanguageManager.GetString("SmartCsvErrorSelectFile");
            return;
        }
        try
        {
            var result = ZalriTia.Services.MaterialImportService.ImportCsv(FilePath, SelectedProfile);
            StatusText = ZalriTia.Services.LanguageManager.Format("SmartCsvStatusComplete", result.Added, result.Updated, result.Skipped);
            // Raised only after a successful import, so listeners reload data only when something
            // may have changed.
            ImportCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusText = ZalriTia.Services.LanguageManager.Format("SmartCsvStatusError", ex.Message);
        }
    }
}
