/*
 * Covers materials, roll-based calculations, the standard catalog and offer templates through the
 * database services. The constructor prepares the application data before every test, and that
 * preparation already seeds the standard catalog. The tests then add, import or edit rows and read
 * them back. One test also runs the roll and production cost calculators on fixed numbers and
 * stores a calculation record.
 */
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.Tests;

public class MaterialTests : TestEnvironment
{
    /// <summary>
    /// xUnit creates a new instance for each test, so this preparation runs before every test in
    /// the class.
    /// </summary>
    public MaterialTests() => AppDataStartup.Prepare();

    [Fact]
    public void MaterialKeepsItsRollWidthsAndDeleteRemovesIt()
    {
        var material = new MaterialItem { Manufacturer = "Orafol", ProductName = "751C", RollWidthCm = 126, RollLengthM = 50, PurchasePrice = 100 };
        DatabaseService.AddMaterial(material);
        // The widths are passed unordered; reading them back must return them in ascending order.
        DatabaseService.ReplaceMaterialRollWidths(material, [152m, 126m, 61m]);

        var saved = Assert.Single(DatabaseService.GetMaterials("751C"));
        Assert.Equal([61m, 126m, 152m], saved.RollWidths.Select(width => width.WidthCm));
        // Every width gets the same price per metre: the purchase price of 100 over the 50 m roll
        // length gives 2.
        Assert.All(saved.RollWidths, width => Assert.Equal(2m, width.PurchasePricePerM));

        DatabaseService.DeleteMaterial(saved.Id);
        Assert.Empty(DatabaseService.GetMaterials());
    }

    [Fact]
    public void SupplierImportAddsMaterialsAndUpdatesThemOnTheSecondRun()
    {
        var file = Path.Combine(Root, "orafol.csv");
        // The file is semicolon-separated with a decimal comma in the price column. 150,00 over a
        // 50 m roll gives the 3 per metre checked below.
        File.WriteAllText(file, "SKU;Name;Width;Rollenlänge (m);Price\n751-010;Weiß glänzend;126;50;150,00\n751-070;Schwarz;61;50;75,00\n");
        // The import profile is picked by its code from the service's fixed list.
        var orafol = MaterialImportService.Profiles.Single(profile => profile.Code == "orafol");

        var first = MaterialImportService.ImportCsv(file, orafol);
        // The same file is imported twice. The second run finds both article numbers and updates
        // them instead of adding.
        var second = MaterialImportService.ImportCsv(file, orafol);

        Assert.Equal((2, 0), (first.Added, first.Updated));
        Assert.Equal((0, 2), (second.Added, second.Updated));
        var white = Assert.Single(DatabaseService.GetMaterials(), material => material.ArticleNumber == "751-010");
        // The profile fills both manufacturer and supplier with the same name.
        Assert.Equal(("Orafol", "Orafol"), (white.Manufacturer, white.Supplier));
        var roll = Assert.Single(white.RollWidths);
        Assert.Equal((126m, 3m), (roll.WidthCm, roll.PurchasePricePerM));
    }

    [Fact]
    public void CalculationPicksTheRollWithLeastWasteAndIsSaved()
    {
        var material = new MaterialItem { RollWidths = [new() { WidthCm = 61 }, new() { WidthCm = 126 }, new() { WidthCm = 152 }] };

        // 1000 x 500 mm twice: across a 126 cm roll 1.26 m², turned on the 61 cm roll 1.22 m².
        var roll = RollMaterialCalculationService.Calculate(material, 1000, 500, 2);
        // Rotated, each 500 mm side lies across the 61 cm roll, so 2 pieces of 1 m need 2 m of
        // length. That is 0.61 m × 2 m = 1.22 m² gross. Subtracting 2 × 1 m × 0.5 m = 1 m² net
        // leaves 0.22 m² waste.
        Assert.Equal((61m, true, 2m, 1.22m, 0.22m), (roll.SelectedRollWidth!.WidthCm, roll.IsRotated, roll.RequiredLengthM, roll.GrossAreaSqm, roll.WasteSqm));
        // A 2000 × 2000 mm piece is wider than the widest 152 cm roll in either orientation, so no
        // roll is chosen.
        Assert.Null(RollMaterialCalculationService.Calculate(material, 2000, 2000, 1).SelectedRollWidth);

        var cost = ProductionCostCalculationService.Calculate(1.22m, 1m, 2m, 1m, true, 5m, WeedingLevels.Medium, 3m, 0.5m, 100m, 10m, true, 10m, 10m);
        Assert.Equal((6.1m, 20m, 6m, 3m, 10.61m, 10m, 1.5m),
            (cost.TransferFilmCost, cost.WeedingTimeMinutes, cost.MachineRuntimeMinutes, cost.MachineCost, cost.WorkshopSurchargeCost, cost.CleaningCost, cost.TotalWorkHours));
        // The arguments are the same except that the two booleans are false. Transfer film cost,
        // cleaning cost and applied cleaning minutes must then all be zero.
        var withoutAssembly = ProductionCostCalculationService.Calculate(1.22m, 1m, 2m, 1m, false, 5m, WeedingLevels.Medium, 3m, 0.5m, 100m, 10m, false, 10m, 10m);
        Assert.Equal((0m, 0m, 0m), (withoutAssembly.TransferFilmCost, withoutAssembly.CleaningCost, withoutAssembly.AppliedCleaningWorkMinutes));

        var number = DatabaseService.GenerateMaterialCalculationNumber();
        DatabaseService.AddMaterialCalculation(new MaterialCalculation { ProjectId = 7, CalculationNumber = number, MaterialName = "Orafol 751C", WidthMm = 1000, HeightMm = 500, Quantity = 2, RollWidthCm = 61, IsRotated = true, WeedingLevel = WeedingLevels.Medium, TotalSelling = 123.45m });
        // An empty filter lists every calculation, and the stored record must return each field as
        // given.
        var saved = Assert.Single(DatabaseService.GetMaterialCalculations(""));
        Assert.Equal((7, number, 61m, true, WeedingLevels.Medium, 123.45m), (saved.ProjectId, saved.CalculationNumber, saved.RollWidthCm, saved.IsRotated, saved.WeedingLevel, saved.TotalSelling));
    }

    [Fact]
    public void StandardCatalogSeedsOnceKeepsEditsAndHidesDeactivatedEntries()
    {
        // The catalog was seeded by the preparation in the constructor. The argument true includes
        // deactivated entries, as the checks further down show.
        var seeded = DatabaseService.GetCatalogItems(true);
        // Seeding again must not add anything, so the count stays the same.
        DatabaseService.SeedStandardCatalogItems();
        Assert.NotEmpty(seeded);
        Assert.Equal(seeded.Count, DatabaseService.GetCatalogItems(true).Count);

        var banner = seeded.Single(item => item.ResourcePrefix == "CatalogPrintFrontlit");
        banner.SellingPrice = 35m;
        DatabaseService.UpdateCatalogItem(banner);
        DatabaseService.SetCatalogItemActive(banner.Id, false);
        // A reseed after the edit must neither reset the price nor reactivate the entry.
        DatabaseService.SeedStandardCatalogItems();

        Assert.Equal(35m, DatabaseService.GetCatalogItems(true).Single(item => item.Id == banner.Id).SellingPrice);
        Assert.DoesNotContain(DatabaseService.GetCatalogItems(), item => item.Id == banner.Id);
        // Classification maps each catalog entry to a pair of category and subcategory keys.
        Assert.Equal(("print", "banner"), CatalogHierarchyService.Classify(banner));
        Assert.Equal(("promotion", "beach"), CatalogHierarchyService.Classify(seeded.Single(item => item.ResourcePrefix == "CatalogStandardBeachFlag")));
    }

    [Fact]
    public void OfferTemplatesComeFromTheCatalogAndCanBeHidden()
    {
        // The banner template's items point at catalog entries by id. The test resolves them to
        // prefixes and expects quantities 1 and 4 in this order.
        DatabaseService.SeedStandardOfferTemplates();
        var banner = Assert.Single(DatabaseService.GetOfferTemplates(), template => template.ResourcePrefix == "OfferTemplateBanner");
        Assert.Equal([("CatalogPrintFrontlit", 1m), ("CatalogPrintFinishing", 4m)],
            banner.Items.Select(item => (DatabaseService.GetCatalogItems(true).Single(catalog => catalog.Id == item.CatalogItemId).ResourcePrefix, item.Quantity)));

        // The surrounding spaces of the name are trimmed, and items are numbered from 1 in the
        // order given.
        var id = DatabaseService.AddOfferTemplate(" Schaufenster ", "Folie und Montage",
            [new OfferItem { ProductName = "Folie", Unit = "m²", Quantity = 3, UnitPrice = 40, TaxRate = 19 }, new OfferItem { ProductName = "Montage", Unit = "Std.", Quantity = 2, UnitPrice = 75, TaxRate = 19 }]);
        var own = Assert.Single(DatabaseService.GetOfferTemplates(), template => template.Id == id);
        Assert.Equal("Schaufenster", own.Name);
        Assert.Equal([(1, "Folie", 3m), (2, "Montage", 2m)], own.Items.Select(item => (item.Position, item.ProductName, item.Quantity)));

        // Deactivation hides the template from the default list only; the argument true still
        // includes it, and activation brings it back.
        DatabaseService.DeactivateOfferTemplate(id);
        Assert.DoesNotContain(DatabaseService.GetOfferTemplates(), template => template.Id == id);
        Assert.Contains(DatabaseService.GetOfferTemplates(true), template => template.Id == id);
        DatabaseService.ActivateOfferTemplate(id);
        Assert.Contains(DatabaseService.GetOfferTemplates(), template => template.Id == id);
    }
}
