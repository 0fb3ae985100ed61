/*
 * Checks the first-run trade setup, switching trades, and demo seeding. Trade starter entries are
 * told apart by the Trade_ start of their ResourcePrefix. The two helpers split the catalog on
 * that start into sorted lists, so a snapshot taken early can be compared after later calls. The
 * demo test switches the process into demo mode and clears it again in finally.
 */
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.Tests;

public class StartupFlowTests : TestEnvironment
{
    [Fact]
    public void FirstRunSetupStoresTradeAndSeedsItsStarterCatalogOnce()
    {
        AppDataStartup.Prepare();
        var profile = IndustryProfileService.Get("painting");

        // Completing the setup stores the trade code and the completed flag, and seeds the
        // profile's starter items.
        IndustryProfileService.CompleteInitialSetup(SettingsService.Load(), profile, true);
        var settings = SettingsService.Load();
        var seeded = TradePrefixes();
        // A later start runs this again.
        IndustryProfileService.EnsureSelectedStarterCatalog(settings);

        Assert.True(settings.IndustrySetupCompleted);
        Assert.Equal("painting", settings.IndustryCode);
        Assert.Equal(profile.StarterItems.Select(item => item.ResourcePrefix).Order(), seeded);
        // Running the starter check again must not add entries, so the Trade_ list is unchanged.
        Assert.Equal(seeded, TradePrefixes());

        // An item seeded with explicit category and subcategory keys keeps them.
        DatabaseService.SeedCatalogItems([new CatalogItem { ProductName = "Folie", CategoryResourceKey = "CatalogCategoryVehicle", SubcategoryResourceKey = "CatalogSubVehicleLettering", ResourcePrefix = "Trade_keyed" }]);
        var keyed = DatabaseService.GetCatalogItems(true).Single(item => item.ResourcePrefix == "Trade_keyed");
        Assert.Equal(("CatalogCategoryVehicle", "CatalogSubVehicleLettering"), (keyed.CategoryResourceKey, keyed.SubcategoryResourceKey));
    }

    [Fact]
    public void TradeSwitchRemovesOnlyTheOldTradesUnmodifiedStarterEntries()
    {
        AppDataStartup.Prepare();
        IndustryProfileService.CompleteInitialSetup(SettingsService.Load(), IndustryProfileService.Get("painting"), true);
        var edited = DatabaseService.GetCatalogItems(true).Single(item => item.ResourcePrefix == "Trade_painting_01");
        // This price edit makes the painting entry the one that must survive the switch.
        edited.SellingPrice = 14m;
        DatabaseService.UpdateCatalogItem(edited);
        var standard = OtherPrefixes();
        var landscaping = IndustryProfileService.Get("landscaping");

        IndustryProfileService.CompleteInitialSetup(SettingsService.Load(), landscaping, true);
        IndustryProfileService.EnsureSelectedStarterCatalog(SettingsService.Load());

        // After the switch, the Trade_ entries are the landscaping starters plus only the edited
        // painting entry. The unedited painting entries are gone.
        Assert.Equal(landscaping.StarterItems.Select(item => item.ResourcePrefix).Append("Trade_painting_01").Order(), TradePrefixes());
        Assert.NotEmpty(standard);
        // Entries without the Trade_ start stay exactly as they were.
        Assert.Equal(standard, OtherPrefixes());
    }

    [Fact]
    public void DemoDataIsSeededOnceIntoTheDemoDatabase()
    {
        try
        {
            DemoModeService.Configure(["--demo"]);
            AppDataStartup.Prepare();
            DemoDataService.EnsureSeeded();
            var first = Counts();
            DemoDataService.EnsureSeeded();

            // Demo mode moves the database into a demo folder under the test root.
            Assert.Equal(Path.Combine(Root, "demo", "demo.db"), DatabaseConfiguration.DatabasePath);
            // The first seeding gives ten customers, three projects, two sales orders and three
            // appointments. The second run adds none.
            Assert.Equal((10L, 3L, 2L, 3L), first);
            Assert.Equal(first, Counts());
        }
        finally
        {
            // Clearing the arguments takes the process out of demo mode even if an assertion
            // failed.
            DemoModeService.Configure([]);
        }
    }

    /// <summary>
    /// ToList takes the snapshot now. A deferred query would re-read the catalog at comparison time
    /// and hide any change.
    /// </summary>
    private static IEnumerable<string> TradePrefixes() =>
        DatabaseService.GetCatalogItems(true).Select(item => item.ResourcePrefix).Where(prefix => prefix.StartsWith("Trade_")).Order().ToList();

    private static IEnumerable<string> OtherPrefixes() =>
        DatabaseService.GetCatalogItems(true).Select(item => item.ResourcePrefix).Where(prefix => !prefix.StartsWith("Trade_")).Order().ToList();

    private static (long Customers, long Projects, long Orders, long Appointments) Counts()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        // This local function shares the one open connection. The table names are fixed literals
        // from this method.
        long Count(string table)
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT COUNT(*) FROM {table};";
            return (long)command.ExecuteScalar()!;
        }
        return (Count("CustomersV11"), Count("Projects"), Count("SalesOrders"), Count("ScheduleItems"));
    }
}
