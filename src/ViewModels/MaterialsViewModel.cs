/*
 * Backs a materials screen with a searchable list from DatabaseService and an entry form made of
 * separate properties. Selecting a row copies it into the form and records it in editedMaterial.
 * Save builds a new MaterialItem from the form, and it inserts when editedMaterial is null and
 * updates otherwise, so NewMaterial, DeleteSelected and the selection setter decide which of the
 * two happens. Every command that touches the database ends in Load, which rebuilds the list and
 * tries to keep the previous selection by Id. Roll widths are edited as one text field and parsed
 * into a sorted list on save.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;
using ZalriTia.Views;

namespace ZalriTia.ViewModels;

public class MaterialsViewModel : ViewModelBase
{
    private string searchText = "";

    /// <summary>
    /// Form fields. Their initial values match the defaults NewMaterial resets to, so a fresh view
    /// and the New command start from the same state.
    /// </summary>
    private string manufacturer = "";
    private string productName = "";
    private string articleNumber = "";
    private string category = LanguageManager.GetString("MaterialsDefaultCategory");
    private string color = "";
    /// <summary>
    /// Filled from a loaded material, but Save ignores it and stores the smallest width parsed from
    /// RollWidthsText instead.
    /// </summary>
    private decimal rollWidthCm = 152m;
    private string rollWidthsText = "152";
    private decimal rollLengthM = 30m;
    private decimal purchasePrice = 0m;
    private decimal sellingPrice = 0m;
    private decimal stockMeters = 0m;
    private decimal minimumStockMeters = 5m;
    private string supplier = "";
    private string storageLocation = "";
    private string notes = "";
    private string statusText = LanguageManager.GetString("MaterialsStatusReady");

    private MaterialItem? selectedMaterial;
    // The material whose values the fields hold, kept apart from the list selection, which a
    // search may clear; null while a new material is entered.
    private MaterialItem? editedMaterial;

    public ObservableCollection<MaterialItem> Materials { get; } = new();

    public MaterialItem? SelectedMaterial
    {
        get => selectedMaterial;
        set
        {
            // When SetProperty reports no change, the form is not reloaded. A null value leaves
            // both the form and editedMaterial as they are.
            if (!SetProperty(ref selectedMaterial, value))
                return;

            if (value is not null)
            {
                LoadSelectedMaterial(value);
                StatusText = LanguageManager.Format("MaterialsStatusSelected", value.ProductName);
            }
        }
    }

    public string SearchText
    {
        get => searchText;
        // Only read when a command runs, so typing alone does not filter the list.
        set => SetProperty(ref searchText, value);
    }

    public string Manufacturer
    {
        get => manufacturer;
        set => SetProperty(ref manufacturer, value);
    }

    public string ProductName
    {
        get => productName;
        set => SetProperty(ref productName, value);
    }

    public string ArticleNumber
    {
        get => articleNumber;
        set => SetProperty(ref articleNumber, value);
    }

    public string Category
    {
        get => category;
        set => SetProperty(ref category, value);
    }

    public string Color
    {
        get => color;
        set => SetProperty(ref color, value);
    }

    public decimal RollWidthCm
    {
        get => rollWidthCm;
        set => SetProperty(ref rollWidthCm, value);
    }

    public string RollWidthsText
    {
        get => rollWidthsText;
        set => SetProperty(ref rollWidthsText, value);
    }

    public decimal RollLengthM
    {
        get => rollLengthM;
        set => SetProperty(ref rollLengthM, value);
    }

    public decimal PurchasePrice
    {
        get => purchasePrice;
        set => SetProperty(ref purchasePrice, value);
    }

    public decimal SellingPrice
    {
        get => sellingPrice;
        set => SetProperty(ref sellingPrice, value);
    }

    public decimal StockMeters
    {
        get => stockMeters;
        set => SetProperty(ref stockMeters, value);
    }

    public decimal MinimumStockMeters
    {
        get => minimumStockMeters;
        set => SetProperty(ref minimumStockMeters, value);
    }

    public string Supplier
    {
        get => supplier;
        set => SetProperty(ref supplier, value);
    }

    public string StorageLocation
    {
        get => storageLocation;
        set => SetProperty(ref storageLocation, value);
    }

    public string Notes
    {
        get => notes;
        set => SetProperty(ref notes, value);
    }

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand ResetSearchCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ImportCsvCommand { get; }
    public ICommand RefreshCommand { get; }

    public MaterialsViewModel()
    {
        // A language switch replaces whatever status was shown with the ready text in the new
        // language.
        LanguageManager.LanguageChanged += (_, _) => StatusText = LanguageManager.GetString("MaterialsStatusReady");

        NewCommand = new RelayCommand(_ => NewMaterial());
        SaveCommand = new RelayCommand(_ => Save());
        SearchCommand = new RelayCommand(_ => Load(SearchText));
        ResetSearchCommand = new RelayCommand(_ =>
        {
            SearchText = "";
            Load("");
        });
        DeleteCommand = new RelayCommand(_ => DeleteSelected());
        ImportCsvCommand = new RelayCommand(_ => ImportCsv());
        // Loads everything but leaves SearchText as typed, so the next Save, Delete or import
        // reloads with that search again.
        RefreshCommand = new RelayCommand(_ => Load(""));

        // The initial fill also selects the first row, which loads it into the form.
        Load("");
    }

    /// <summary>
    /// The selection is restored by Id rather than by reference, because the rows are the objects
    /// the query returns. If that Id is gone, the first row is selected instead. On an empty result
    /// the selection becomes null, which leaves the form and editedMaterial untouched.
    /// </summary>
    public void Load(string search = "")
    {
        var selectedMaterialId = SelectedMaterial?.Id;

        Materials.Clear();

        foreach (var material in DatabaseService.GetMaterials(search))
        {
            Materials.Add(material);
        }

        SelectedMaterial = selectedMaterialId is null
            ? Materials.FirstOrDefault()
            : Materials.FirstOrDefault(material => material.Id == selectedMaterialId.Value) ?? Materials.FirstOrDefault();
        StatusText = LanguageManager.Format("MaterialsStatusLoaded", Materials.Count);
    }

    private void Save()
    {
        // The product name is the only required field, and nothing else is validated.
        if (string.IsNullOrWhiteSpace(ProductName))
        {
            StatusText = LanguageManager.GetString("MaterialsStatusProductRequired");
            return;
        }

        // Captured before editedMaterial is replaced below, for the status message at the end.
        var isNewMaterial = editedMaterial is null;
        // Example: "160; 152; 160", if both numbers parse, gives [152, 160], so the saved
        // RollWidthCm is 152. Text with no valid width gives an empty list and a RollWidthCm of 0.
        var rollWidths = ParseRollWidths(RollWidthsText);

        // SupplierSku and SourceProfile have no entry fields, so they are carried over from the
        // edited material so that an edit does not blank them.
        var material = new MaterialItem
        {
            Id = editedMaterial?.Id ?? 0,
            Manufacturer = Manufacturer,
            ProductName = ProductName,
            ArticleNumber = ArticleNumber,
            SupplierSku = editedMaterial?.SupplierSku ?? "",
            SourceProfile = editedMaterial?.SourceProfile ?? "",
            Category = Category,
            Color = Color,
            RollWidthCm = rollWidths.FirstOrDefault(),
            RollLengthM = RollLengthM,
            PurchasePrice = PurchasePrice,
            SellingPrice = SellingPrice,
            StockMeters = StockMeters,
            MinimumStockMeters = MinimumStockMeters,
            Supplier = Supplier,
            StorageLocation = StorageLocation,
            Notes = Notes
        };

        if (editedMaterial is null)
        {
            DatabaseService.AddMaterial(material);
        }
        else
        {
            DatabaseService.UpdateMaterial(material);
        }

        // Called for inserts and updates alike, after the material row is written, with the full
        // parsed list.
        DatabaseService.ReplaceMaterialRollWidths(material, rollWidths);

        // Read after the database call. A new material whose Id is still 0 here is not reselected.
        var savedMaterialId = material.Id;
        // Set before Load so that, if Load selects nothing, the form still refers to the saved row
        // and the next Save updates it instead of inserting again.
        editedMaterial = material;
        Load(SearchText);

        // After a search, the saved row may not match, and FirstOrDefault then leaves nothing
        // selected; the fields keep the material Load picked, or the saved one when it picked none.
        if (savedMaterialId > 0)
        {
            SelectedMaterial = Materials.FirstOrDefault(existingMaterial => existingMaterial.Id == savedMaterialId);
        }

        StatusText = LanguageManager.GetString(isNewMaterial ? "MaterialsStatusAdded" : "MaterialsStatusUpdated");
    }

    private void NewMaterial()
    {
        // Clearing the material in the fields first makes the next Save insert instead of update.
        SelectedMaterial = null;
        editedMaterial = null;
        Manufacturer = "";
        ProductName = "";
        ArticleNumber = "";
        // These values repeat the field initializers at the top of the class, so the two must be
        // changed together.
        Category = LanguageManager.GetString("MaterialsDefaultCategory");
        Color = "";
        RollWidthCm = 152;
        RollWidthsText = "152";
        RollLengthM = 30;
        PurchasePrice = 0;
        SellingPrice = 0;
        StockMeters = 0;
        MinimumStockMeters = 5;
        Supplier = "";
        StorageLocation = "";
        Notes = "";
        StatusText = LanguageManager.GetString("MaterialsStatusNew");
    }

    private void LoadSelectedMaterial(MaterialItem material)
    {
        // Recorded first so the form and editedMaterial refer to the same material. Save takes the
        // Id, SupplierSku and SourceProfile from it.
        editedMaterial = material;
        Manufacturer = material.Manufacturer;
        ProductName = material.ProductName;
        ArticleNumber = material.ArticleNumber;
        Category = material.Category;
        Color = material.Color;
        RollWidthCm = material.RollWidthCm;
        // Widths are shown ascending, joined with "; ", with at most two decimals in the current
        // culture. For example, 137.5 and 152 give "137.5; 152" where the decimal mark is a point.
        // Without stored widths the single RollWidthCm is shown, or an empty field when it is 0 or
        // less.
        RollWidthsText = material.RollWidths.Count > 0
            ? string.Join("; ", material.RollWidths.OrderBy(width => width.WidthCm).Select(width => width.WidthCm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)))
            : material.RollWidthCm > 0 ? material.RollWidthCm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : "";
        RollLengthM = material.RollLengthM;
        PurchasePrice = material.PurchasePrice;
        SellingPrice = material.SellingPrice;
        StockMeters = material.StockMeters;
        MinimumStockMeters = material.MinimumStockMeters;
        Supplier = material.Supplier;
        StorageLocation = material.StorageLocation;
        Notes = material.Notes;
    }

    /// <summary>
    /// Splits on semicolons and line breaks, trims each part and drops empty ones. Each part goes
    /// through FlexibleNumberConverter.TryNormalize and is then parsed with invariant culture,
    /// allowing only a sign and a decimal point. Parts that fail either step, or that are zero or
    /// negative, are skipped. Duplicates are removed and the list is sorted ascending, so its first
    /// element is the smallest width.
    /// </summary>
    private static List<decimal> ParseRollWidths(string? value)
    {
        var widths = new List<decimal>();
        foreach (var rawPart in (value ?? "").Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (FlexibleNumberConverter.TryNormalize(rawPart, out var normalized)
                && decimal.TryParse(normalized, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var width)
                && width > 0)
            {
                widths.Add(width);
            }
        }

        return widths.Distinct().OrderBy(width => width).ToList();
    }

    private void DeleteSelected()
    {
        // Works on the list selection, not editedMaterial, so a material shown in the form while
        // the search hides it cannot be deleted here.
        if (SelectedMaterial is null)
        {
            StatusText = LanguageManager.GetString("MaterialsStatusSelectFirst");
            return;
        }

        DatabaseService.DeleteMaterial(SelectedMaterial.Id);
        // Cleared before the reload so Load falls back to the first row. This also makes a Save on
        // an empty list insert a new row rather than update the deleted Id.
        SelectedMaterial = null;
        editedMaterial = null;
        Load(SearchText);
        StatusText = LanguageManager.GetString("MaterialsStatusDeleted");
    }

    private void ImportCsv()
    {
        var window = new SmartCsvImportWindow
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };

        // ShowDialog returns a nullable bool, and only true reloads the list. Closing or
        // cancelling the dialog changes nothing here.
        if (window.ShowDialog() != true)
            return;

        Load(SearchText);
        StatusText = LanguageManager.GetString("MaterialsStatusImported");
    }
}
