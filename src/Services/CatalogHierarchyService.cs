/*
 * Maps catalog items onto a fixed two-level tree of six categories and their subcategories, each
 * identified by a short code and a resource key. Classify joins an item's text fields into one
 * normalized string. It first trusts the item's category resource key and otherwise falls back to
 * ordered keyword tests; Subcategory then picks a leaf inside the chosen category the same way.
 * The tree is static, so the overloads that take items return the same groups and names as those
 * that don't. Keywords are matched against text that Normalize has lowercased and stripped of
 * accents, spaces and punctuation.
 */
using System.Globalization;
using System.Text;
using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Fuehrt die fachlich gewachsene Bezeichnung und die stamm-schluesselinvariante
/// Navigationssystematik explizit zusammen.
///
/// Die Klassifikation entsteht ausschliesslich aus den gelieferten CatalogItem-
/// Feldern, ohne Presentation-Code oder darstellungsabhaengige DE-Literale.
/// </summary>
public static class CatalogHierarchyService
{
    /// <summary>
    /// Static tree read by every name query. Group codes here are the category codes Classify
    /// returns, and leaf codes are the subcategory codes that Subcategory and ExplicitSubcategory
    /// return, so a code renamed here must also be renamed in those switches.
    /// </summary>
    public static IReadOnlyList<CatalogHierarchyGroup> Groups { get; } = new[]
    {
        Group("advertising", "CatalogTreeAdvertising",
            Leaf("consulting", "CatalogTreeConsultingPlanningImplementation")),
        Group("signage", "CatalogTreeSignage",
            Leaf("signs", "CatalogTreeSigns"),
            Leaf("dibond", "CatalogTreeAluDibondSigns"),
            Leaf("acrylic", "CatalogTreeAcrylicWallDesign"),
            Leaf("windows", "CatalogTreeWindowLettering"),
            Leaf("pylon", "CatalogTreePylon"),
            Leaf("tension", "CatalogTreeTensionFrameSystems"),
            Leaf("sun", "CatalogTreeSunProtectionSystems")),
        Group("print", "CatalogTreePrint",
            Leaf("digital", "CatalogTreeDigitalPrint"),
            Leaf("banner", "CatalogTreeBanner"),
            Leaf("mesh", "CatalogTreeMeshBanner"),
            Leaf("stickers", "CatalogTreeStickersLabels"),
            Leaf("xxl", "CatalogTreeXxlPrints"),
            Leaf("textile", "CatalogTreeTextilePrint"),
            Leaf("wallpaper", "CatalogTreeWallpaper"),
            Leaf("stationery", "CatalogTreeBusinessStationery")),
        Group("promotion", "CatalogTreePromotion",
            Leaf("rollup", "CatalogTreeRollUp"),
            Leaf("pavement", "CatalogTreePavementSigns"),
            Leaf("walls", "CatalogTreeWallSystems"),
            Leaf("brochure", "CatalogTreeBrochureStands"),
            Leaf("beach", "CatalogTreeBeachFlags")),
        Group("vehicle", "CatalogTreeVehicleLettering",
            Leaf("wrapping", "CatalogTreeWrapping"),
            Leaf("trailer", "CatalogTreeTrailerLettering"),
            Leaf("partial", "CatalogTreePartialCarWrapping"),
            Leaf("full", "CatalogTreeFullCarWrapping")),
        Group("media", "CatalogTreeMediaDesign",
            Leaf("graphic", "CatalogTreeGraphicDesign"),
            Leaf("web", "CatalogTreeWebDesign"))
    };

    /// <summary>
    /// Ignores items and returns the static tree, so the result never depends on what the catalog
    /// contains.
    /// </summary>
    public static IReadOnlyList<CatalogHierarchyGroup> GetGroups(
        IEnumerable<CatalogItem> items) =>
        Groups;

    /// <summary>
    /// Returns a pair of category code and subcategory code; every path ends in one of the six
    /// category codes, with advertising as the final fallback.
    /// </summary>
    public static (string CategoryCode, string SubcategoryCode) Classify(CatalogItem item)
    {
        // Fields are joined and then normalized together, so once spaces are removed a keyword may
        // match across field boundaries; for example Category "Roll-Up" and Subcategory "Display"
        // become "rollupdisplay".
        var value = Normalize(
            $"{item.Category} {item.Subcategory} {item.ProductName} {item.ResourcePrefix}");

        // A known category resource key decides the category outright and skips the keyword chain;
        // any other key, including an empty one, yields null.
        string? category = item.CategoryResourceKey switch
        {
            "CatalogTreeAdvertising" => "advertising",
            "CatalogTreeSignage" => "signage",
            "CatalogTreePrint" => "print",
            "CatalogTreePromotion" => "promotion",
            "CatalogTreeVehicleLettering" => "vehicle",
            "CatalogTreeMediaDesign" => "media",
            _ => null
        };

        if (!string.IsNullOrEmpty(category))
        {
            // A recognized subcategory resource key wins; for any other key ExplicitSubcategory
            // returns null and the keyword rules for the chosen category pick the leaf.
            var explicitSubcategory =
                ExplicitSubcategory(item.SubcategoryResourceKey)
                ?? Subcategory(category, value);
            return (category, explicitSubcategory);
        }

        // The first match wins, so the order of these tests is a rule. Text "grafikdesign"
        // contains "sign" but is classed as media because that test runs before signage, and
        // "schaufensterdruck" becomes signage before the print test sees "druck".
        if (Contains(value, "fahrzeug", "vehicle", "carwrapping", "wrapping", "ppf"))
            category = "vehicle";
        else if (Contains(value, "grafik", "graphic", "webdesign", "mediendesign", "vektor"))
            category = "media";
        else if (Contains(value, "rollup", "kundenstopper", "beachflag", "prospektstander",
                          "wandsystem", "xban", "displaykomplett"))
            category = "promotion";
        else if (Contains(value, "schild", "sign", "dibond", "acryl", "plexiglas",
                          "forex", "pylon", "spannrahm", "schaufenster", "windowletter"))
            category = "signage";
        else if (Contains(value, "druck", "print", "banner", "mesh", "poster",
                          "backlit", "aufkleber", "etikett", "textil", "tapete"))
            category = "print";
        else
            category = "advertising";

        return (category, Subcategory(category, value));
    }

    /// <summary>
    /// Maps the subcategory resource keys of the tree's leaves back to their codes; an unknown key
    /// returns null, so Classify falls through to keyword matching.
    /// </summary>
    private static string? ExplicitSubcategory(string resourceKey) =>
        resourceKey switch
        {
            "CatalogTreeConsultingPlanningImplementation" => "consulting",
            "CatalogTreeSigns" => "signs",
            "CatalogTreeAluDibondSigns" => "dibond",
            "CatalogTreeAcrylicWallDesign" => "acrylic",
            "CatalogTreeWindowLettering" => "windows",
            "CatalogTreePylon" => "pylon",
            "CatalogTreeTensionFrameSystems" => "tension",
            "CatalogTreeSunProtectionSystems" => "sun",
            "CatalogTreeDigitalPrint" => "digital",
            "CatalogTreeBanner" => "banner",
            "CatalogTreeMeshBanner" => "mesh",
            "CatalogTreeStickersLabels" => "stickers",
            "CatalogTreeXxlPrints" => "xxl",
            "CatalogTreeTextilePrint" => "textile",
            "CatalogTreeWallpaper" => "wallpaper",
            "CatalogTreeBusinessStationery" => "stationery",
            "CatalogTreeRollUp" => "rollup",
            "CatalogTreePavementSigns" => "pavement",
            "CatalogTreeWallSystems" => "walls",
            "CatalogTreeBrochureStands" => "brochure",
            "CatalogTreeBeachFlags" => "beach",
            "CatalogTreeWrapping" => "wrapping",
            "CatalogTreeTrailerLettering" => "trailer",
            "CatalogTreePartialCarWrapping" => "partial",
            "CatalogTreeFullCarWrapping" => "full",
            "CatalogTreeGraphicDesign" => "graphic",
            "CatalogTreeWebDesign" => "web",
            _ => null,
        };

    /// <summary>
    /// Display names come from the static tree in its declaration order.
    /// </summary>
    public static IEnumerable<string> CategoryNames() =>
        Groups.Select(group => group.DisplayName);

    /// <summary>
    /// Flattens the leaves of all groups, in group order and then in leaf order.
    /// </summary>
    public static IEnumerable<string> SubcategoryNames() =>
        Groups.SelectMany(group => group.Children)
              .Select(group => group.DisplayName);

    /// <summary>
    /// Same result as the parameterless overload, because GetGroups does not use items.
    /// </summary>
    public static IEnumerable<string> CategoryNames(IEnumerable<CatalogItem> items) =>
        GetGroups(items).Select(group => group.DisplayName);

    public static IEnumerable<string> SubcategoryNames(IEnumerable<CatalogItem> items) =>
        GetGroups(items).SelectMany(group => group.Children)
                        .Select(group => group.DisplayName);

    /// <summary>
    /// Each category's clauses are tried top to bottom, and its unguarded clause is the fallback.
    /// Order matters: "meshbanner" yields mesh because that test precedes banner, and vehicle text
    /// containing both "voll" and "beschriftung" yields full. A category with no clauses of its
    /// own, which here is advertising, gets consulting.
    /// </summary>
    private static string Subcategory(string category, string value) => category switch
    {
        "vehicle" when Contains(value, "voll", "full", "farbwechsel") => "full",
        "vehicle" when Contains(value, "anhanger", "trailer") => "trailer",
        "vehicle" when Contains(value, "teil", "partial", "beschriftung",
                                "lettering", "plotter") => "partial",
        "vehicle" => "wrapping",
        "media" when Contains(value, "web") => "web",
        "media" => "graphic",
        "promotion" when Contains(value, "rollup") => "rollup",
        "promotion" when Contains(value, "kundenstopper", "pavement") => "pavement",
        "promotion" when Contains(value, "prospekt", "brochure") => "brochure",
        "promotion" when Contains(value, "beach") => "beach",
        "promotion" => "walls",
        "signage" when Contains(value, "dibond") => "dibond",
        "signage" when Contains(value, "acryl", "plexiglas") => "acrylic",
        "signage" when Contains(value, "schaufenster", "window") => "windows",
        "signage" when Contains(value, "pylon") => "pylon",
        "signage" when Contains(value, "spannrahm", "tension") => "tension",
        "signage" when Contains(value, "sonnenschutz", "sunprotection") => "sun",
        "signage" => "signs",
        "print" when Contains(value, "mesh") => "mesh",
        "print" when Contains(value, "banner") => "banner",
        "print" when Contains(value, "aufkleber", "etikett", "sticker", "label") => "stickers",
        "print" when Contains(value, "xxl", "poster", "backlit", "grossformat", "largeformat") => "xxl",
        "print" when Contains(value, "textil") => "textile",
        "print" when Contains(value, "tapete", "wallpaper") => "wallpaper",
        "print" when Contains(value, "briefbogen", "visitenkarte", "flyer", "block",
                                "geschaftspapier", "stationery") => "stationery",
        "print" => "digital",
        _ => "consulting"
    };

    /// <summary>
    /// Builds an inner node; params lets the tree list its leaves inline.
    /// </summary>
    private static CatalogHierarchyGroup Group(
        string code,
        string resourceKey,
        params CatalogHierarchyGroup[] children) => new()
    {
        Code = code,
        ResourceKey = resourceKey,
        Children = children
    };

    /// <summary>
    /// Builds a node without setting Children, so it keeps whatever default the model gives it.
    /// </summary>
    private static CatalogHierarchyGroup Leaf(string code, string resourceKey) => new()
    {
        Code = code,
        ResourceKey = resourceKey
    };

    /// <summary>
    /// Returns true when any keyword occurs as a substring. string.Contains is ordinal and
    /// case-sensitive, so keywords must be lowercase and without diacritics to match Normalize
    /// output.
    /// </summary>
    private static bool Contains(string source, params string[] values) =>
        values.Any(source.Contains);

    /// <summary>
    /// Lowercases invariantly and decomposes to FormD, which splits accented letters into a base
    /// letter plus a combining mark. It then keeps only letters and digits: "Prospektständer"
    /// becomes "prospektstander" and "Roll-Up 85 cm" becomes "rollup85cm".
    /// </summary>
    private static string Normalize(string value)
    {
        var decomposed = (value ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder();
        foreach (var ch in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark
                && char.IsLetterOrDigit(ch))
                builder.Append(ch);
        return builder.ToString();
    }
}
