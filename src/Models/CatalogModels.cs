using System.Collections.ObjectModel;
using ZalriTia.Services;

namespace ZalriTia.Models;

/// <summary>
/// Catalogue entry. Standard entries carry a ResourcePrefix and resource keys for their texts;
/// entries edited by the user (IsCustomized) and entries without a prefix show the stored text.
/// </summary>
public class CatalogItem
{
    public int Id { get; set; }
    public string ItemType { get; set; } = CatalogItemTypes.Material;
    public string Category { get; set; } = "";
    public string CategoryResourceKey { get; set; } = "";
    public string Subcategory { get; set; } = "";
    public string SubcategoryResourceKey { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Unit { get; set; } = "Stk.";
    public decimal PurchasePrice { get; set; }
    public decimal SellingPrice { get; set; }
    public decimal TaxRate { get; set; } = 19;
    public bool IsActive { get; set; } = true;
    public bool IsCustomized { get; set; }
    public string ResourcePrefix { get; set; } = "";

    public string DisplayCategory => Localized(CategoryResourceKey, Category);
    public string DisplaySubcategory => Localized(SubcategoryResourceKey, Subcategory);
    public string DisplayProductName => Localized(Prefixed("Name"), ProductName);
    public string DisplayDescription => Localized(Prefixed("Description"), Description);
    public string DisplayUnit => Localized(Prefixed("Unit"), Unit);
    public string SearchText =>
        $"{DisplayCategory} {DisplaySubcategory} {DisplayProductName} {DisplayDescription} {ItemType}";

    private string Prefixed(string suffix) =>
        string.IsNullOrWhiteSpace(ResourcePrefix) ? "" : ResourcePrefix + suffix;

    /// <summary>
    /// Like OfferTemplate: the stored text is used when there is no key, when the entry was
    /// customized, or when the lookup returns the key itself (no translation).
    /// </summary>
    private string Localized(string key, string fallback)
    {
        if (IsCustomized || string.IsNullOrWhiteSpace(key)) return fallback;
        var translated = LanguageManager.GetString(key);
        return translated == key ? fallback : translated;
    }
}

/// <summary>
/// A node of the fixed catalogue navigation (CatalogHierarchyService.Groups).
/// </summary>
public class CatalogHierarchyGroup
{
    public string Code { get; set; } = "";
    public string ResourceKey { get; set; } = "";
    public IReadOnlyList<CatalogHierarchyGroup> Children { get; set; } = [];
    public string DisplayName => LanguageManager.GetString(ResourceKey);
}

public class CatalogTreeNode
{
    public string Code { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string SecondaryText { get; set; } = "";
    public bool IsExpanded { get; set; }
    public bool IsSelected { get; set; }
    public CatalogItem? Item { get; set; }
    public ObservableCollection<CatalogTreeNode> Children { get; } = [];
}

public sealed class CatalogFilterOption
{
    public string Code { get; init; } = "";
    public string DisplayName { get; init; } = "";
}

/// <summary>
/// A trade profile chosen at initial setup, with the catalogue entries it seeds.
/// </summary>
public class IndustryProfile
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public IReadOnlyList<CatalogItem> StarterItems { get; set; } = [];
}
