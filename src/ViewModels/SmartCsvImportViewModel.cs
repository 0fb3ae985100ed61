/*
 * Drives a CSV import dialog: the user picks a profile from MaterialImportService.Profiles and a
 * file, then Import passes both to MaterialImportService.ImportCsv. StatusText reports each stage
 * through language strings, including the added, updated and skipped counts or the exception
 * message. ImportCompleted fires only after an import returns without throwing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.ViewModels;

public sealed class SmartCsvImportViewModel : ViewModelBase
{
    private CsvImportProfile? selectedProfile;
    public IReadOnlyList<CsvImportProfile> Profiles { get; } = MaterialImportService.Profiles;
    public CsvImportProfile? SelectedProfile { get => selectedProfile; set => SetProperty(ref selectedProfile, value); }
    private string filePath = "";
    public string FilePath { get => filePath; set => SetProperty(ref filePath, value); }
    private string statusText = "";
    public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
    public ICommand BrowseCommand { get; }
    public ICommand ImportCommand { get; }
    public event EventHandler? ImportCompleted;
    public SmartCsvImportViewModel()
    {
        // The first profile is preselected; with no profiles it stays null, and Import then
        // refuses to run.
        SelectedProfile = Profiles.Count > 0 ? Profiles[0] : null;
        BrowseCommand = new RelayCommand(_ => Browse());
        ImportCommand = new RelayCommand(_ => Import());
        StatusText = LanguageManager.GetString("SmartCsvStatusReady");
    }
    private void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LanguageManager.GetString("MaterialsImportDialogTitle"),
            Filter = LanguageManager.GetString("MaterialsImportDialogFilter")
        };
        // ShowDialog returns a nullable bool; only true sets the path, so cancelling keeps the
        // previous file and status.
        if (dialog.ShowDialog() == true)
        {
            FilePath = dialog.FileName;
            StatusText = LanguageManager.GetString("SmartCsvStatusFileSelected");
        }
    }
    private void Import()
    {
        // A missing profile or file only sets the error status; nothing is imported.
        if (SelectedProfile is null || string.IsNullOrWhiteSpace(FilePath))
        {
            StatusText = LanguageManager.GetString("SmartCsvErrorSelectFile");
            return;
        }
        try
        {
            var result = MaterialImportService.ImportCsv(FilePath, SelectedProfile);
            StatusText = LanguageManager.Format("SmartCsvStatusComplete", result.Added, result.Updated, result.Skipped);
            // The status is set before the event, so listeners already see the final counts.
            ImportCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Any exception from the import ends here, its message is shown, and ImportCompleted
            // is not raised.
            StatusText = LanguageManager.Format("SmartCsvStatusError", ex.Message);
        }
    }
}
