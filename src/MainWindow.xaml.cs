/*
 * Builds the main window and switches its content area between screens chosen in a navigation
 * list. The constructor sizes the window to the work area, then registers each screen under a
 * string tag with its ViewModel, a view factory and an optional reload action. A selection change
 * looks up the tag, creates the view on first use, binds it to the kept ViewModel, runs the reload
 * and swaps it in. The schedule's project link is wired to preselect that project on the Projects
 * screen before navigating there.
 */
using System.Windows;
using System.Windows.Controls;
using ZalriTia.Services;
using ZalriTia.ViewModels;
using ZalriTia.Views;

namespace ZalriTia;

/// <summary>
/// The shell: a navigation list beside the content area. Each screen's ViewModel is created once
/// and kept (the project-scoped ones subscribe to CurrentProjectService for good); its view is
/// created on first show.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// ViewModel and factory are fixed per screen; View starts null and caches the first created
    /// view, so later visits reuse it.
    /// </summary>
    private sealed record Screen(object ViewModel, Func<FrameworkElement> CreateView, Action? OnShow)
    {
        public FrameworkElement? View { get; set; }
    }

    /// <summary>
    /// Ordinal comparison means a tag must match the navigation entry's Tag exactly, including
    /// case, or the selection is ignored.
    /// </summary>
    private readonly Dictionary<string, Screen> screens = new(StringComparer.Ordinal);

    public MainWindow()
    {
        InitializeComponent();
        var layout = WindowLayoutService.CalculateInitial(SystemParameters.WorkArea);
        (Left, Top, Width, Height, MinWidth, MinHeight) = (layout.Left, layout.Top, layout.Width, layout.Height, layout.MinWidth, layout.MinHeight);
        // Once the window's handle exists, the stored bounds are clamped to the work area again,
        // so a window that would reach past it is pulled back inside.
        SourceInitialized += (_, _) =>
        {
            var clamped = WindowLayoutService.ClampToWorkingArea(SystemParameters.WorkArea, new Rect(Left, Top, Width, Height));
            (Left, Top, Width, Height) = (clamped.Left, clamped.Top, clamped.Width, clamped.Height);
        };

        // Overview and projects
        var dashboard = new DashboardViewModel();
        Register("Dashboard", dashboard, () => new DashboardView(), dashboard.Refresh);
        var projects = new ProjectsViewModel();
        Register("Projects", projects, () => new ProjectsView(), () => projects.Load(projects.SearchText));
        var projectCenter = new ProjectCenterViewModel();
        Register("ProjectCenter", projectCenter, () => new ProjectCenterView(), () => projectCenter.Load(projectCenter.SearchText));
        var workspace = new ProjectWorkspaceViewModel();
        Register("ProjectWorkspace", workspace, () => new ProjectWorkspaceView(), workspace.Refresh);
        var crm = new CrmViewModel();
        Register("Crm", crm, () => new CrmView(), crm.Refresh);
        var schedule = new ScheduleViewModel();
        Register("Schedule", schedule, () => new ScheduleView(), schedule.Refresh);
        // Projects reloads on show and keeps its own selection, so the linked project is selected there first,
        // in the unfiltered list: a search left on Projects would otherwise hide it and bring back the old one.
        schedule.ProjectNavigationRequested += (_, project) =>
        {
            projects.SearchText = "";
            projects.Load();
            // If the project is not in the reloaded list, the previous selection is kept rather
            // than cleared.
            projects.SelectedProject = projects.Projects.FirstOrDefault(x => x.Id == project.Id) ?? projects.SelectedProject;
            Navigate("Projects");
        };
        var measurements = new MeasurementsViewModel();
        Register("Measurements", measurements, () => new MeasurementsView(), measurements.Refresh);
        var media = new ProjectMediaViewModel();
        Register("ProjectMedia", media, () => new ProjectMediaView(), media.Refresh);

        // Customers
        var customers = new CustomersViewModel();
        Register("Customers", customers, () => new CustomersView(), customers.Load);
        var customerFile = new CustomerFileViewModel();
        Register("CustomerFile", customerFile, () => new CustomerFileView(), customerFile.Load);
        var customerContacts = new CustomerContactsViewModel();
        Register("CustomerContacts", customerContacts, () => new CustomerContactsView(), customerContacts.Load);

        // Materials and catalogue
        var materials = new MaterialsViewModel();
        Register("Materials", materials, () => new MaterialsView(), () => materials.Load(materials.SearchText));
        var materialCalculation = new MaterialCalculationViewModel();
        Register("MaterialCalculation", materialCalculation, () => new MaterialCalculationView(), materialCalculation.Refresh);
        var catalog = new CatalogManagementViewModel();
        Register("Catalog", catalog, () => new CatalogManagementView(), catalog.Load);
        // No reload action is given, so this screen shows its ViewModel as it is on every visit.
        Register("AiCenter", new AiCenterViewModel(), () => new AiCenterView());

        // Sales and billing
        var salesOrders = new SalesOrdersViewModel();
        Register("SalesOrders", salesOrders, () => new SalesOrdersView(), () => salesOrders.Load(salesOrders.SearchText, true));
        var documentWorkflow = new DocumentWorkflowViewModel();
        Register("DocumentWorkflow", documentWorkflow, () => new DocumentWorkflowView(), documentWorkflow.Load);

        // Settings
        var settings = new SettingsViewModel();
        Register("Settings", settings, () => new SettingsView(), settings.Load);

        // This runs after every Register call so that the first entry's tag is already in the
        // dictionary when its screen is shown.
        Navigation.SelectedIndex = 0;
    }

    /// <summary>Registers a screen under the Tag of its navigation entry.</summary>
    private void Register(string tag, object viewModel, Func<FrameworkElement> createView, Action? onShow = null)
        => screens[tag] = new Screen(viewModel, createView, onShow);

    /// <summary>Shows the screen whose navigation entry carries the tag.</summary>
    private void Navigate(string tag)
        => Navigation.SelectedItem = Navigation.Items.OfType<ListBoxItem>().FirstOrDefault(item => Equals(item.Tag, tag));

    private void Navigation_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Entries without a string Tag, or with a tag that was never registered, leave the current
        // content unchanged.
        if (Navigation.SelectedItem is not ListBoxItem { Tag: string tag } || !screens.TryGetValue(tag, out var screen)) return;
        // The view is built only on the first visit; for example, opening Customers twice creates
        // one CustomersView and reuses it.
        screen.View ??= screen.CreateView();
        screen.View.DataContext = screen.ViewModel;
        // The reload runs before the content is swapped, so the screen appears with fresh data
        // rather than showing old rows first.
        screen.OnShow?.Invoke();
        ScreenHost.Content = screen.View;
    }
}
