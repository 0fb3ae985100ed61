/*
 * Backs a catalog editing screen with a sorted, filtered table of catalog entries, a category tree
 * built from the same data, and form fields that edit one entry. Load reads every entry from
 * DatabaseService, applies the inactive and search filters, rebuilds the tree from that result,
 * then narrows the table by the tree filter and restores the previous selection by id. Selecting
 * an entry copies it into the form through LoadSelected, which also records it as the edited
 * entry. Save turns the form into a new CatalogItem and adds or updates it depending on that
 * record. The two tree filter codes are shared state read by the table filter, the tree builder
 * and the filter caption.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.ViewModels;

public class CatalogManagementViewModel : ViewModelBase
{
    private CatalogItem? selectedItem;
    /// <summary>
    /// Always points into the current ItemTypes collection, because BuildItemTypes replaces the
    /// options and then reselects one by code.
    /// </summary>
    private CatalogFilterOption? selectedItemType;
    private decimal purchasePrice;
    private decimal sellingPrice;
    /// <summary>
    /// When true, Load and RefreshFilteredTableOnly also keep entries whose IsActive is false.
    /// </summary>
    private bool showInactive;
    // The entry shown in the form, kept apart from the list selection, which a search or filter
    // may clear; null while a new entry is edited.
    private CatalogItem? editedItem;

    public ObservableCollection<CatalogItem> Items { get; } = [];
    public ObservableCollection<CatalogTreeNode> CatalogTree { get; } = [];
    public ObservableCollection<CatalogFilterOption> ItemTypes { get; } = [];
    public ObservableCollection<string> Categories { get; } = [];
    public ObservableCollection<string> Subcategories { get; } = [];
    /// <summary>
    /// Fixed choices for the unit field; the default "Stk." used by Unit and NewItem is one of
    /// them.
    /// </summary>
    public ObservableCollection<string> Units { get; } = ["m²", "cm", "lfm", "Std.", "Stk.", "Pauschal", "Tag", "km"];
    public CatalogItem? SelectedItem
    {
        get => selectedItem;
        set
        {
            // Picking the same item again, or the reloaded copy of the item in the form, does not
            // reload the form, so any unsaved edits stay in place.
            if (!SetProperty(ref selectedItem, value)) return;
            // A null selection leaves the form and the item it edits as they were; NewItem resets
            // them itself.
            if (value is not null && value.Id != editedItem?.Id) LoadSelected(value);
            // HasSelection and ActiveActionText depend on SelectedItem, so they are raised after
            // every real change, including a change to null.
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(ActiveActionText));
        }
    }
    public CatalogFilterOption? SelectedItemType
    {
        get => selectedItemType;
        set => SetProperty(ref selectedItemType, value);
    }
    private string searchText = "";
    public string SearchText
    {
        get => searchText;
        // Each accepted change rebuilds the table and the tree at once, because the tree is
        // filtered by the search too.
        set { if (SetProperty(ref searchText, value)) Load(); }
    }
    private string category = "";
    public string Category
    {
        get => category;
        set => SetProperty(ref category, value);
    }
    private string subcategory = "";
    public string Subcategory
    {
        get => subcategory;
        set => SetProperty(ref subcategory, value);
    }
    private string productName = "";
    public string ProductName
    {
        get => productName;
        set => SetProperty(ref productName, value);
    }
    private string description = "";
    public string Description
    {
        get => description;
        set => SetProperty(ref description, value);
    }
    private string unit = "Stk.";
    public string Unit
    {
        get => unit;
        set => SetProperty(ref unit, value);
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
    /// <summary>
    /// Same starting value that NewItem restores.
    /// </summary>
    private decimal taxRate = 19m;
    public decimal TaxRate
    {
        get => taxRate;
        set => SetProperty(ref taxRate, value);
    }
    private bool isActive = true;
    public bool IsActive
    {
        get => isActive;
        set => SetProperty(ref isActive, value);
    }
    public bool ShowInactive
    {
        get => showInactive;
        // Reloads so that inactive entries appear or disappear straight away.
        set { if (SetProperty(ref showInactive, value)) Load(); }
    }
    private string statusText = "";
    public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
    public bool HasSelection => SelectedItem is not null;

    /// <summary>
    /// An empty category code means no tree filter; ApplyCatalogTreeFilter fills both codes from a
    /// node code and ResetCatalogFilter clears them.
    /// </summary>
    private string selectedTreeCategoryCode = "";
    private string selectedTreeSubcategoryCode = "";
    public bool HasCatalogFilter => !string.IsNullOrEmpty(selectedTreeCategoryCode);
    /// <summary>
    /// Each read calls FindFilterDisplayName, which queries the database again.
    /// </summary>
    public string CatalogFilterText =>
        HasCatalogFilter
            ? LanguageManager.Format("CatalogTreeFilterActive", FindFilterDisplayName())
            : LanguageManager.GetString("CatalogTreeFilterAll");

    /// <summary>
    /// With no selection, the comparison with true fails, so the reactivate text is shown.
    /// </summary>
    public string ActiveActionText => LanguageManager.GetString(SelectedItem?.IsActive == true
        ? "CatalogManagementDeactivate"
        : "CatalogManagementReactivate");

    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ToggleActiveCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ResetCatalogFilterCommand { get; }

    public CatalogManagementViewModel()
    {
        NewCommand = new RelayCommand(_ => NewItem());
        SaveCommand = new RelayCommand(_ => Save());
        ToggleActiveCommand = new RelayCommand(_ => ToggleActive());
        RefreshCommand = new RelayCommand(_ => Load());
        ResetCatalogFilterCommand = new RelayCommand(_ => ResetCatalogFilter());
        // BuildItemTypes keeps the current type code but recreates the options with names in the
        // new language; LoadSelected then refills the form with the new display texts, replacing
        // any unsaved edits.
        LanguageManager.LanguageChanged += (_, _) =>
        {
            BuildItemTypes(SelectedItemType?.Code);
            OnPropertyChanged(nameof(ActiveActionText));
            Load();
            if (SelectedItem is not null) LoadSelected(SelectedItem);
        };
        BuildItemTypes(CatalogItemTypes.Material);
        Load();
    }

    public void Load()
    {
        // 0 stands for no selection in this method and in the restore below.
        var selectedId = SelectedItem?.Id ?? 0;
        // The unfiltered result is kept for RebuildSuggestions, so the category suggestions come
        // from every returned entry, not only the visible ones.
        var all = DatabaseService.GetCatalogItems(true);
        var filtered = all
            .Where(item => ShowInactive || item.IsActive)
            .Where(item => string.IsNullOrWhiteSpace(SearchText) || item.SearchText.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(item => item.DisplayCategory)
            .ThenBy(item => item.DisplaySubcategory)
            .ThenBy(item => item.DisplayProductName)
            .ToList();

        // The tree is built before the tree filter is applied, so it still lists every category
        // that passes the search while the table shows only one branch.
        BuildCatalogTree(filtered, selectedId);
        OnPropertyChanged(nameof(CatalogFilterText));

        var tableItems = filtered.Where(MatchesCatalogFilter).ToList();
        Items.Clear();
        foreach (var item in tableItems) Items.Add(item);
        RebuildSuggestions(all);

        // A reloaded copy of the edited entry has the same id, so the SelectedItem setter does not
        // refill the form. For example, with entry 7 in the form and a search that hides it,
        // SelectedItem becomes null, but the form and editedItem still hold entry 7, so Save
        // updates it.
        SelectedItem = selectedId > 0 ? Items.FirstOrDefault(x => x.Id == selectedId) : null;
        StatusText = LanguageManager.Format("CatalogManagementLoaded", Items.Count);
    }

    private void Save()
    {
        // Required fields are checked before prices; either failure sets a status text and writes
        // nothing.
        if (string.IsNullOrWhiteSpace(Category) ||
            string.IsNullOrWhiteSpace(ProductName) ||
            string.IsNullOrWhiteSpace(Unit) ||
            SelectedItemType is null)
        {
            StatusText = LanguageManager.GetString("CatalogManagementRequired");
            return;
        }

        if (PurchasePrice < 0 || SellingPrice < 0 || TaxRate < 0)
        {
            StatusText = LanguageManager.GetString("CatalogManagementPricesInvalid");
            return;
        }

        // Decided by editedItem rather than SelectedItem, so an entry hidden from the table is
        // still updated instead of added again.
        var isNew = editedItem is null;
        // New entries get Id 0 and empty resource fields; existing ones keep their resource keys
        // and prefix. Every save marks the entry as customized.
        var item = new CatalogItem
        {
            Id = editedItem?.Id ?? 0,
            ItemType = SelectedItemType.Code,
            Category = Category,
            Subcategory = Subcategory,
            ProductName = ProductName,
            Description = Description,
            Unit = Unit,
            PurchasePrice = PurchasePrice,
            SellingPrice = SellingPrice,
            TaxRate = TaxRate,
            IsActive = IsActive,
            CategoryResourceKey = editedItem?.CategoryResourceKey ?? "",
            SubcategoryResourceKey = editedItem?.SubcategoryResourceKey ?? "",
            ResourcePrefix = editedItem?.ResourcePrefix ?? "",
            IsCustomized = true
        };

        if (isNew) DatabaseService.AddCatalogItem(item);
        else DatabaseService.UpdateCatalogItem(item);
        // The next Save sees a non-null editedItem and goes to UpdateCatalogItem rather than
        // adding a second entry.
        editedItem = item;

        // Read after the database call, so a new entry can be found in the reloaded table by its
        // id only if the add has set that id on item.
        var savedId = item.Id;
        Load();
        // Null if the saved entry is hidden by the search, the tree filter or the inactive
        // setting; the form still edits it.
        SelectedItem = Items.FirstOrDefault(x => x.Id == savedId);
        StatusText = LanguageManager.GetString(isNew ? "CatalogManagementAdded" : "CatalogManagementUpdated");
    }

    /// <summary>
    /// Works on the table selection, not on editedItem, so the entry must be visible in the table.
    /// </summary>
    private void ToggleActive()
    {
        if (SelectedItem is null)
        {
            StatusText = LanguageManager.GetString("CatalogManagementSelectFirst");
            return;
        }

        var newStatus = !SelectedItem.IsActive;
        DatabaseService.SetCatalogItemActive(SelectedItem.Id, newStatus);
        // Keeps the form's active flag in line with the stored value.
        IsActive = newStatus;
        // A deactivated entry is about to drop out of the table when inactive entries are hidden,
        // so the selection is cleared before Load tries to restore it.
        if (!newStatus && !ShowInactive) SelectedItem = null;
        Load();
        StatusText = LanguageManager.GetString(newStatus ? "CatalogManagementReactivatedStatus" : "CatalogManagementDeactivatedStatus");
    }

    private void NewItem()
    {
        // The setter leaves the form untouched on null, so the fields are reset below, and
        // clearing editedItem makes the next Save add a new entry.
        SelectedItem = null;
        editedItem = null;
        BuildItemTypes(CatalogItemTypes.Material);
        // Empty when no category suggestions have been loaded.
        Category = Categories.FirstOrDefault() ?? "";
        Subcategory = "";
        ProductName = "";
        Description = "";
        Unit = "Stk.";
        PurchasePrice = 0m;
        SellingPrice = 0m;
        TaxRate = 19m;
        IsActive = true;
        StatusText = LanguageManager.GetString("CatalogManagementNew");
    }

    /// <summary>
    /// The form receives the display texts, so a later Save stores those texts as Category,
    /// Subcategory, ProductName and Description; the unit is copied as stored.
    /// </summary>
    private void LoadSelected(CatalogItem item)
    {
        editedItem = item;
        BuildItemTypes(item.ItemType);
        Category = item.DisplayCategory;
        Subcategory = item.DisplaySubcategory;
        ProductName = item.DisplayProductName;
        Description = item.DisplayDescription;
        Unit = item.Unit;
        PurchasePrice = item.PurchasePrice;
        SellingPrice = item.SellingPrice;
        TaxRate = item.TaxRate;
        IsActive = item.IsActive;
        StatusText = LanguageManager.Format("CatalogManagementSelected", item.DisplayProductName);
    }

    private void BuildItemTypes(string? selectedCode)
    {
        ItemTypes.Clear();
        ItemTypes.Add(new CatalogFilterOption { Code = CatalogItemTypes.Material, DisplayName = LanguageManager.GetString("CatalogTypeMaterial") });
        ItemTypes.Add(new CatalogFilterOption { Code = CatalogItemTypes.Service, DisplayName = LanguageManager.GetString("CatalogTypeService") });
        // An unknown or null code falls back to the first option, which is Material.
        SelectedItemType = ItemTypes.FirstOrDefault(x => x.Code == selectedCode) ?? ItemTypes.First();
    }

    private void RebuildSuggestions(IEnumerable<CatalogItem> items)
    {
        // Materialized once so both suggestion lists read the same snapshot.
        var all = items.ToList();
        Categories.Clear();
        foreach (var value in CatalogHierarchyService.CategoryNames(all)) Categories.Add(value);
        Subcategories.Clear();
        foreach (var value in CatalogHierarchyService.SubcategoryNames(all)) Subcategories.Add(value);
    }

    private void BuildCatalogTree(IReadOnlyList<CatalogItem> items, int selectedId)
    {
        CatalogTree.Clear();
        var isSearchActive = !string.IsNullOrWhiteSpace(SearchText);
        // Each entry is classified once here instead of once per subcategory loop.
        var classified = items
            .Select(item => new
            {
                Item = item,
                Key = CatalogHierarchyService.Classify(item)
            })
            .ToList();

        foreach (var category in CatalogHierarchyService.GetGroups(items))
        {
            var categoryNode = new CatalogTreeNode
            {
                Code = category.Code,
                DisplayName = category.DisplayName,
                IsExpanded = isSearchActive || category.Code == selectedTreeCategoryCode,
                IsSelected = category.Code == selectedTreeCategoryCode && string.IsNullOrEmpty(selectedTreeSubcategoryCode)
            };
            foreach (var subcategory in category.Children)
            {
                var products = classified
                    .Where(entry => entry.Key.CategoryCode == category.Code && entry.Key.SubcategoryCode == subcategory.Code)
                    .Select(entry => entry.Item)
                    .OrderBy(item => item.DisplayProductName)
                    .ToList();
                // Only while searching are empty subcategories dropped; otherwise they stay with a
                // count of zero.
                if (isSearchActive && products.Count == 0) continue;
                var subcategoryNode = new CatalogTreeNode
                {
                    Code = $"{category.Code}/{subcategory.Code}",
                    DisplayName = subcategory.DisplayName,
                    SecondaryText = LanguageManager.Format("CatalogTreeEntryCount", products.Count),
                    IsExpanded = isSearchActive || (category.Code == selectedTreeCategoryCode && subcategory.Code == selectedTreeSubcategoryCode),
                    IsSelected = category.Code == selectedTreeCategoryCode && subcategory.Code == selectedTreeSubcategoryCode
                };
                foreach (var item in products)
                {
                    // Entry nodes carry Item, which makes ApplyCatalogTreeFilter treat a click on
                    // them as a selection, not a filter.
                    subcategoryNode.Children.Add(new CatalogTreeNode
                    {
                        Code = $"item/{item.Id}",
                        DisplayName = item.DisplayProductName,
                        SecondaryText = LanguageManager.Format("CatalogTreeItemDetails", item.DisplayUnit, CurrencyService.Format(item.SellingPrice), item.TaxRate),
                        Item = item,
                        IsSelected = item.Id == selectedId
                    });
                }
                categoryNode.Children.Add(subcategoryNode);
            }
            // While searching, a category whose subcategories were all dropped is left out of the
            // tree.
            if (!isSearchActive || categoryNode.Children.Count > 0) CatalogTree.Add(categoryNode);
        }
    }

    public void ApplyCatalogTreeFilter(CatalogTreeNode node)
    {
        if (node.Item is not null)
        {
            SelectedItem = node.Item;
            return;
        }
        // Splitting at the first slash only: "A/B" gives category "A" and subcategory "B", while
        // "A" gives category "A" and an empty subcategory.
        var parts = node.Code.Split('/', 2, StringSplitOptions.None);
        selectedTreeCategoryCode = parts[0];
        selectedTreeSubcategoryCode = parts.Length > 1 ? parts[1] : "";
        OnPropertyChanged(nameof(HasCatalogFilter));
        OnPropertyChanged(nameof(CatalogFilterText));
        // Only the table is refreshed, so the tree keeps its nodes and expansion state.
        RefreshFilteredTableOnly();
    }

    private void ResetCatalogFilter()
    {
        selectedTreeCategoryCode = "";
        selectedTreeSubcategoryCode = "";
        OnPropertyChanged(nameof(HasCatalogFilter));
        OnPropertyChanged(nameof(CatalogFilterText));
        // A full Load is used so the tree nodes lose their selected and expanded flags as well.
        Load();
    }

    private bool MatchesCatalogFilter(CatalogItem item)
    {
        // No category code matches every entry; below, an empty subcategory code matches the whole
        // category.
        if (string.IsNullOrEmpty(selectedTreeCategoryCode)) return true;
        var key = CatalogHierarchyService.Classify(item);
        return key.CategoryCode == selectedTreeCategoryCode &&
            (string.IsNullOrEmpty(selectedTreeSubcategoryCode) || key.SubcategoryCode == selectedTreeSubcategoryCode);
    }

    /// <summary>
    /// Applies the same filters and order as Load, then the tree filter, without rebuilding the
    /// tree or the suggestions.
    /// </summary>
    private void RefreshFilteredTableOnly()
    {
        var selectedId = SelectedItem?.Id ?? 0;
        var filtered = DatabaseService.GetCatalogItems(true)
            .Where(item => ShowInactive || item.IsActive)
            .Where(item => string.IsNullOrWhiteSpace(SearchText) || item.SearchText.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase))
            .Where(MatchesCatalogFilter)
            .OrderBy(item => item.DisplayCategory)
            .ThenBy(item => item.DisplaySubcategory)
            .ThenBy(item => item.DisplayProductName)
            .ToList();
        Items.Clear();
        foreach (var item in filtered) Items.Add(item);
        SelectedItem = selectedId > 0 ? Items.FirstOrDefault(item => item.Id == selectedId) : null;
        StatusText = LanguageManager.Format("CatalogManagementLoaded", Items.Count);
    }

    private string FindFilterDisplayName()
    {
        // Groups are built from every returned entry, so the name is still found when the search
        // hides that category.
        var category = CatalogHierarchyService.GetGroups(DatabaseService.GetCatalogItems(true))
            .FirstOrDefault(group => group.Code == selectedTreeCategoryCode);
        if (category is null) return "";
        if (string.IsNullOrEmpty(selectedTreeSubcategoryCode)) return category.DisplayName;
        // Falls back to the category name when the subcategory code is no longer found.
        return category.Children.FirstOrDefault(group => group.Code == selectedTreeSubcategoryCode)?.DisplayName ?? category.DisplayName;
    }
}
