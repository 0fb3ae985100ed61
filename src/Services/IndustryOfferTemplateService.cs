using System.Resources;
using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Vorgefertigte Angebotsbausteine je Gewerk mit Katalogpositionen aus dem Starterkatalog des Gewerks.
/// </summary>
public static class IndustryOfferTemplateService
{
    /// <summary>
    /// Start of every template resource prefix. The industry code and template key are appended,
    /// each followed by an underscore.
    /// </summary>
    private const string PrefixRoot = "TradeTemplate_";

    /// <summary>
    /// Lookup ignores case. The same catalog entry may appear in several templates, for example
    /// general_01 in both "standard" and "site". The key "winter" is used twice but gets different
    /// prefixes because the industry code is part of them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<OfferTemplateDefinition>> Definitions =
        new Dictionary<string, IReadOnlyList<OfferTemplateDefinition>>(StringComparer.OrdinalIgnoreCase)
        {
            ["general"] = [
                T("general", "standard", "Standardauftrag Handwerk", "Fachleistung mit Anfahrt und üblichem Kleinmaterial.",
                    I("general_01"), I("general_05"), I("general_08")),
                T("general", "consulting", "Beratung und Aufmaß", "Projektberatung mit Aufmaß vor Ort.", I("general_03"), I("general_04")),
                T("general", "site", "Einsatzstelle komplett", "Einrichtung, Fachleistung, Geräteeinsatz und Entsorgung.",
                    I("general_09"), I("general_01"), I("general_07"), I("general_10"))],
            ["painting"] = [
                T("painting", "interior", "Innenanstrich komplett", "Abdecken, Untergrund vorbereiten und zweifach streichen.",
                    I("painting_05"), I("painting_06"), I("painting_07"), I("painting_02"), I("painting_14")),
                T("painting", "facade", "Fassadenanstrich", "Fassadenanstrich inklusive Gerätepauschale.", I("painting_03"), I("painting_15")),
                T("painting", "wallpaper", "Tapezierarbeiten", "Altbelag entfernen und neue Tapete fachgerecht anbringen.", I("painting_11"), I("painting_10"))],
            ["building_cleaning"] = [
                T("building_cleaning", "maintenance", "Unterhaltsreinigung", "Regelmäßige Objekt- und Sanitärreinigung inklusive Verbrauchsmaterial.",
                    I("clean_01"), I("clean_09"), I("clean_13"), I("clean_15")),
                T("building_cleaning", "glass", "Glasreinigung", "Glas- und Rahmenreinigung inklusive Anfahrt.", I("clean_03"), I("clean_15")),
                T("building_cleaning", "construction", "Bauendreinigung", "Baugrob- und Baufeinreinigung vor Übergabe.", I("clean_07"), I("clean_08"), I("clean_15"))],
            ["landscaping"] = [
                T("landscaping", "care", "Gartenpflege", "Garten-, Rasen- und Gehölzpflege inklusive Entsorgung.",
                    I("land_01"), I("land_02"), I("land_03"), I("land_13"), I("land_14")),
                T("landscaping", "paving", "Pflasterarbeiten", "Erdarbeiten, Material und Herstellung einer Pflasterfläche.", I("land_07"), I("land_09"), I("land_10"), I("land_12"), I("land_14")),
                T("landscaping", "winter", "Winterdienst", "Räumen und Streuen inklusive Streumittel.", I("land_15"), I("land_16"))],
            ["facility_service"] = [
                T("facility_service", "support", "Objektbetreuung", "Regelbetreuung mit Kontrollgang, Bericht und Anfahrt.",
                    I("facility_01"), I("facility_02"), I("facility_16"), I("facility_14")),
                T("facility_service", "repair", "Kleinreparatur", "Kleinreparatur inklusive üblichem Kleinmaterial und Anfahrt.", I("facility_03"), I("facility_15"), I("facility_14")),
                T("facility_service", "winter", "Winterdienst", "Räumen und Streuen inklusive Streumittel.", I("facility_11"), I("facility_12"))],
            ["industrial_service"] = [
                T("industrial_service", "fluid", "Fluidmanagement Standard", "Kontrolle, Messung, Pflege und nachvollziehbare Dokumentation.",
                    I("industrial_04"), I("industrial_05"), I("industrial_06"), I("industrial_16"), I("industrial_21")),
                T("industrial_service", "change", "Fluidwechsel komplett", "Fluidwechsel mit Betriebsstoff, Entsorgung, Rüstzeit und Dokumentation.",
                    I("industrial_07"), I("industrial_08"), I("industrial_14"), I("industrial_16"), I("industrial_19"), I("industrial_21")),
                T("industrial_service", "cleaning", "Industriereinigung", "Maschinen- und Anlagenreinigung mit Absicherung, Rüstzeit und Anfahrt.",
                    I("industrial_01"), I("industrial_02"), I("industrial_18"), I("industrial_19"), I("industrial_21"))]
        };

    /// <summary>
    /// The code returned by IndustryProfileService decides the lookup. When it has no entry in the
    /// table, the "general" templates are returned, so the result is never an empty lookup failure.
    /// </summary>
    public static IReadOnlyList<OfferTemplateDefinition> GetDefinitions(string? industryCode) =>
        Definitions.TryGetValue(IndustryProfileService.Get(industryCode).Code, out var definitions) ? definitions : Definitions["general"];

    /// <summary>Templates stehen direkt im Angebotsdialog zur Auswahl.</summary>
    public static void EnsureSelectedTemplates(AppSettingItem settings)
    {
        _ = settings;
    }

    /// <summary>
    /// Combines the fixed root, industry code and key. For example, T("painting", "interior", …)
    /// gets the prefix "TradeTemplate_painting_interior_". The params items are stored in the order
    /// given.
    /// </summary>
    private static OfferTemplateDefinition T(string industryCode, string key, string name, string description, params OfferTemplateDefinitionItem[] items) => new()
    {
        ResourcePrefix = $"{PrefixRoot}{industryCode}_{key}_", Name = name, Description = description, Items = items
    };

    /// <summary>
    /// Prefixes the catalog key with "Trade_", so I("clean_01") points at "Trade_clean_01". The
    /// quantity defaults to 1, and every entry in the table above relies on that default.
    /// </summary>
    private static OfferTemplateDefinitionItem I(string catalogKey, decimal quantity = 1) => new()
    {
        CatalogResourcePrefix = "Trade_" + catalogKey, Quantity = quantity
    };
}
