/*
 * Drives a customer CSV import. A chosen file is parsed by CustomerCsvService, its headers become
 * column options, and each import field starts on a column suggested by CustomerImportService; up
 * to five rows are shown as a text preview. Import turns the chosen mapping into a dictionary from
 * field code to column index and passes it, together with the file path, to CustomerImportService,
 * raising ImportCompleted with the counts on success. Exceptions from reading or importing become
 * localized text in StatusText.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Win32;
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.ViewModels;

public sealed class CustomerCsvImportViewModel : ViewModelBase
{
    private string filePath = "";
    private string statusText = "";
    /// <summary>
    /// Set by a successful LoadFile and reset to null by a failed one; Import needs it together
    /// with FilePath.
    /// </summary>
    private CustomerCsvDocument? document;

    public event EventHandler<CustomerImportResult>? ImportCompleted;

    public ObservableCollection<CustomerCsvColumnOption> Columns { get; } = [];
    public ObservableCollection<CustomerImportMappingItem> Mappings { get; } = [];
    public ObservableCollection<string> PreviewRows { get; } = [];

    public string FilePath
    {
        get => filePath;
        private set => SetProperty(ref filePath, value);
    }

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    public ICommand BrowseCommand { get; }
    public ICommand ImportCommand { get; }

    public CustomerCsvImportViewModel()
    {
        BrowseCommand = new RelayCommand(_ => Browse());
        ImportCommand = new RelayCommand(_ => Import());
        RebuildEmptyMappings();
        StatusText = LanguageManager.GetString("CustomerImportStatusReady");
    }

    private void Browse()
    {
        var dialog = new OpenFileDialog
        {
            Title = LanguageManager.GetString("CustomerImportDialogTitle"),
            Filter = LanguageManager.GetString("CustomerImportDialogFilter")
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        LoadFile(dialog.FileName);
    }

    public void LoadFile(string path)
    {
        try
        {
            // Path, columns, mappings and preview are set only after Read succeeds; any exception
            // in these steps resets all of them, so a failed load keeps no mapping from an earlier
            // file.
            document = CustomerCsvService.Read(path);
            FilePath = path;
            BuildColumnsAndMappings(document);
            BuildPreview(document);
            StatusText = LanguageManager.Format("CustomerImportStatusLoaded", document.Rows.Count, document.Headers.Count);
        }
        catch (Exception exception)
        {
            document = null;
            FilePath = "";
            RebuildEmptyMappings();
            PreviewRows.Clear();
            StatusText = ErrorText(exception);
        }
    }

    private void Import()
    {
        if (document == null || string.IsNullOrWhiteSpace(FilePath))
        {
            StatusText = LanguageManager.GetString("CustomerImportErrorSelectFile");
            return;
        }

        // Mappings with no column, or a column index below 0, are dropped. Keys compare without
        // regard to case, so the companyName check also accepts other casings, and one column may
        // serve several fields.
        var mapping = Mappings
            .Where(item => item.SelectedColumn?.Index >= 0)
            .ToDictionary(item => item.Field.Code, item => item.SelectedColumn!.Index, StringComparer.OrdinalIgnoreCase);

        if (!mapping.ContainsKey("companyName"))
        {
            StatusText = LanguageManager.GetString("CustomerImportErrorCompanyMapping");
            return;
        }

        try
        {
            // The service receives the file path, not the parsed document; ImportCompleted fires
            // only after the call returns without throwing.
            var result = CustomerImportService.Import(FilePath, mapping);
            StatusText = LanguageManager.Format("CustomerImportStatusComplete", result.Added, result.Updated, result.Skipped);
            ImportCompleted?.Invoke(this, result);
        }
        catch (Exception exception)
        {
            StatusText = ErrorText(exception);
        }
    }

    private void BuildColumnsAndMappings(CustomerCsvDocument csv)
    {
        // Columns[0] is the empty option that fields without a suggestion start on. File columns
        // follow with their header position as Index, so headers A, B give the options none, 0:A
        // and 1:B.
        Columns.Clear();
        Columns.Add(new CustomerCsvColumnOption());

        for (var index = 0; index < csv.Headers.Count; index++)
        {
            Columns.Add(new CustomerCsvColumnOption { Index = index, Header = csv.Headers[index] });
        }

        var suggestions = CustomerImportService.SuggestMappings(csv);
        Mappings.Clear();

        foreach (var field in CustomerImportService.Fields)
        {
            CustomerCsvColumnOption selected = Columns[0];
            if (suggestions.TryGetValue(field.Code, out var columnIndex))
            {
                // A suggested index without a matching column makes First throw, and LoadFile's
                // catch turns that into an error status.
                selected = Columns.First(option => option.Index == columnIndex);
            }

            Mappings.Add(new CustomerImportMappingItem(field, selected));
        }
    }

    private void BuildPreview(CustomerCsvDocument csv)
    {
        PreviewRows.Clear();
        PreviewRows.Add(string.Join("  |  ", csv.Headers));

        // Shows at most the first five rows. CR and LF inside values become spaces, so a
        // multi-line value stays on one preview line; for example, "a\r\nb" becomes "a  b".
        foreach (var row in csv.Rows.Take(5))
        {
            PreviewRows.Add(string.Join("  |  ", row.Select(value => value.Replace("\r", " ").Replace("\n", " "))));
        }
    }

    /// <summary>
    /// Leaves only the empty option and maps every field to that single instance, so there is one
    /// mapping entry per field even without a file.
    /// </summary>
    private void RebuildEmptyMappings()
    {
        Columns.Clear();
        CustomerCsvColumnOption none = new();
        Columns.Add(none);
        Mappings.Clear();

        foreach (var field in CustomerImportService.Fields)
        {
            Mappings.Add(new CustomerImportMappingItem(field, none));
        }
    }

    private static string ErrorText(Exception exception)
    {
        // Known service message codes map to their own text; any other message is shown unchanged
        // inside the generic error text.
        var key = exception.Message switch
        {
            "CUSTOMER_IMPORT_FILE_TOO_LARGE" => "CustomerImportErrorFileTooLarge",
            "CUSTOMER_IMPORT_EMPTY" => "CustomerImportErrorEmpty",
            "CUSTOMER_IMPORT_TOO_MANY_ROWS" => "CustomerImportErrorTooManyRows",
            "CUSTOMER_IMPORT_DELIMITER_UNKNOWN" => "CustomerImportErrorDelimiter",
            "CUSTOMER_IMPORT_QUOTES_INVALID" => "CustomerImportErrorQuotes",
            "CUSTOMER_IMPORT_COMPANY_MAPPING_REQUIRED" => "CustomerImportErrorCompanyMapping",
            "CUSTOMER_IMPORT_MAPPING_INVALID" => "CustomerImportErrorMapping",
            _ => ""
        };

        return string.IsNullOrEmpty(key)
            ? LanguageManager.Format("CustomerImportStatusError", exception.Message)
            : LanguageManager.GetString(key);
    }
}
