/*
 * Pairs a stored offer template with its items and localizes its name and description through
 * resource keys built from ResourcePrefix, falling back to the stored text. The definition classes
 * describe templates through resource prefixes and, for items, catalog prefixes with quantities.
 */
using ZalriTia.Services;

namespace ZalriTia.Models;

public class OfferTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string ResourcePrefix { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public string DisplayName
    {
        get
        {
            var localizedName = Localized("Name", Name);
            // An inactive template's localized name is passed into the OffersTemplateInactiveName
            // format; an active one is shown as is.
            return IsActive
                ? localizedName
                : LanguageManager.Format("OffersTemplateInactiveName", localizedName);
        }
    }
    public bool IsInactive => !IsActive;
    public string DisplayDescription => Localized("Description", Description);
    public List<OfferTemplateItem> Items { get; set; } = new();

    private string Localized(string suffix, string fallback)
    {
        if (string.IsNullOrWhiteSpace(ResourcePrefix))
        {
            return fallback;
        }

        var key = ResourcePrefix + suffix;
        var translated = LanguageManager.GetString(key);
        // A lookup that returns the key itself is treated as missing. For example, prefix "Foil"
        // with suffix "Name" builds "FoilName", and if "FoilName" comes back unchanged the stored
        // fallback is used.
        return translated == key ? fallback : translated;
    }
}

public sealed class OfferTemplateDefinition
{
    public string ResourcePrefix { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public IReadOnlyList<OfferTemplateDefinitionItem> Items { get; init; } =
        new List<OfferTemplateDefinitionItem>();
}

public sealed class OfferTemplateDefinitionItem
{
    public string CatalogResourcePrefix { get; init; } = "";
    public decimal Quantity { get; init; } = 1;
}
