using System.Windows;
using System.Windows.Markup;
using ZalriTia.Services;
using ZalriTia.Views;

namespace ZalriTia;

/// <summary>
/// Start of the program: data folders, database, language, licence check, first-run setup, then
/// the main window.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Both may move the data folders, so they run before anything reads a data path.
        DemoModeService.Configure(e.Args);
        ManufacturerModeService.Configure(e.Args);
        AppDataStartup.Prepare();
        // ViewModel field initialisers read texts, so the language is loaded before any of them.
        LanguageManager.Load(SettingsService.Load().LanguageCode);
        DemoDataService.EnsureSeeded();

        // --self-test <report.json>: the release self-test writes its report, and the program ends
        // with 0 (passed) or 1 (failed) without the first-run setup or the main window.
        var selfTest = Array.IndexOf(e.Args, "--self-test");
        var reportPath = selfTest >= 0 ? e.Args.ElementAtOrDefault(selfTest + 1) ?? "self-test-report.json" : null;

        // The dialogs below show before the main window; closing them must not end the program.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The main window opens only with write access; demo mode has its own licence.
        if (!LicenseService.CanWrite())
        {
            new LicenseWindow().ShowDialog();
            if (!LicenseService.CanWrite())
            {
                // A refused start fails, and a self-test reports it.
                if (reportPath != null)
                    ReleaseSelfTestService.WriteFailureReport(reportPath, new UnauthorizedAccessException(LicenseService.GetCurrentLicense().ValidationCode));
                Shutdown(1);
                return;
            }
        }

        if (reportPath != null)
        {
            try { ReleaseSelfTestService.WriteReport(reportPath); Shutdown(0); }
            catch (Exception exception) { ReleaseSelfTestService.WriteFailureReport(reportPath, exception); Shutdown(1); }
            return;
        }

        var settings = SettingsService.Load();
        // First-run setup fixes the language to German, so the texts are reloaded after it.
        if (!DemoModeService.IsDemoMode && !settings.IndustrySetupCompleted && new InitialSetupWindow(settings).ShowDialog() == true)
            LanguageManager.Load(settings.LanguageCode);
        IndustryProfileService.EnsureSelectedStarterCatalog(settings);

        // Bindings format and parse numbers and dates with the element language, en-US unless set,
        // so the windows take the culture of the loaded language.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(LanguageManager.CurrentCulture.IetfLanguageTag)));
        MainWindow = new MainWindow();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }
}

/// <summary>
/// The data part of the start, free of WPF: creates and migrates the schema. Every step is
/// idempotent, so it runs on every start.
/// </summary>
public static class AppDataStartup
{
    public static void Prepare()
    {
        // The legacy import must run before anything else opens the database.
        DatabaseMigrationService.InitializeAndMigrate();
        DatabaseService.Initialize();
        // The migrations alter tables that Initialize creates; they run in the order of their ids.
        DatabaseMigrationService.ApplyMaterialRollWidthsMigration();
        DatabaseMigrationService.ApplyProductionCostsMigration();
        DatabaseMigrationService.ApplySmallMaterialsMigration();
        DatabaseMigrationService.ApplyInvoiceComplianceMigration();
        DatabaseMigrationService.ApplySalesOrdersMigration();
        DatabaseMigrationService.ApplySalesOrderProductionInvoiceMigration();
        DatabaseMigrationService.ApplyProductionPlanningMigration();
        DatabaseMigrationService.ApplyOfferCatalogMigration();
        DatabaseMigrationService.ApplyCatalogHierarchyMigration();
        DatabaseMigrationService.ApplyCatalogManagementMigration();
        DatabaseMigrationService.ApplyOfferTemplatesMigration();
        DatabaseMigrationService.ApplyProductionWorkCardMigration();
        DatabaseMigrationService.ApplySmartMaterialImportMigration();
        DatabaseMigrationService.ApplyFinancialPrecisionMigration();
        DocumentWorkflowService.EnsureSchema();
        DatabaseIntegrityService.Initialize();
        // The standard catalogue; only entries not yet in the table are added.
        DatabaseService.SeedStandardCatalogItems();
    }
}
