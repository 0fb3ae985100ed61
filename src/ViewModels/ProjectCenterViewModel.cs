/*
 * Builds one summary row per project, counting its offers, orders, invoices, measurements, media
 * entries, schedule items and material calculations, and turns those counts into a progress
 * percentage and a status text. Load fetches the projects, optionally narrowed by a search string,
 * and links each related record to a project through Match on title or customer name. Every
 * command reruns Load, and selecting a row replaces the summary with that project's details.
 */
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ZalriTia.ViewModels;

public class ProjectCenterViewModel : ViewModelBase
{
    public ObservableCollection<ProjectCenterItem> ProjectItems { get; } = new();

    private ProjectCenterItem? selectedProject;
    public ProjectCenterItem? SelectedProject
    {
        get => selectedProject;
        set
        {
            // The summary is rebuilt only when SetProperty reports a changed selection.
            if (SetProperty(ref selectedProject, value))
                UpdateSummary();
        }
    }
    private string searchText = "";
    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }

    /// <summary>
    /// Starts with the prompt shown while no project is selected; the Load in the constructor
    /// replaces it with a count.
    /// </summary>
    private string projectSummary = LanguageManager.GetString("ProjectCenterSelectPrompt");
    public string ProjectSummary
    {
        get => projectSummary;
        set => SetProperty(ref projectSummary, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand ResetSearchCommand { get; }

    public ProjectCenterViewModel()
    {
        RefreshCommand = new RelayCommand(_ => Load());
        SearchCommand = new RelayCommand(_ => Load(SearchText));
        ResetSearchCommand = new RelayCommand(_ =>
        {
            SearchText = "";
            Load();
        });

        Load();
    }

    public void Load(string search = "")
    {
        ProjectItems.Clear();

        // The search narrows only the project list; the related lists are fetched whole once per
        // Load and then scanned once per project.
        var projects = DatabaseService.GetProjects(search);
        var offers = DatabaseService.GetOffers();
        var orders = SalesOrderService.GetOrders();
        var invoices = DatabaseService.GetInvoices();
        var measurements = DatabaseService.GetMeasurements();
        var media = DatabaseService.GetProjectMedia();
        var schedule = DatabaseService.GetScheduleItems();
        var calculations = DatabaseService.GetMaterialCalculations();

        foreach (var project in projects)
        {
            var title = project.Title ?? "";
            var customer = project.CustomerName ?? "";

            // A record counts for a project when either its title or its customer name matches, so
            // a record that shares only the customer is counted for every project of that
            // customer.
            var item = new ProjectCenterItem
            {
                ProjectTitle = title,
                CustomerName = customer,
                OffersCount = offers.Count(x => Match(x.Title, title) || Match(x.CustomerName, customer)),
                OrdersCount = orders.Count(x => Match(x.Title, title) || Match(x.CustomerName, customer)),
                InvoicesCount = invoices.Count(x => Match(x.Title, title) || Match(x.CustomerName, customer)),
                MeasurementsCount = measurements.Count(x => Match(x.ProjectTitle, title) || Match(x.CustomerName, customer)),
                MediaCount = media.Count(x => Match(x.ProjectTitle, title) || Match(x.CustomerName, customer)),
                ScheduleCount = schedule.Count(x => Match(x.ProjectTitle, title) || Match(x.CustomerName, customer)),
                MaterialCalculationsCount = calculations.Count(x => Match(x.ProjectTitle, title) || Match(x.CustomerName, customer))
            };

            // Each of the seven kinds of record adds one step if at least one record of that kind
            // exists, however many there are.
            var progressSteps = 0;
            if (item.OffersCount > 0) progressSteps++;
            if (item.OrdersCount > 0) progressSteps++;
            if (item.MeasurementsCount > 0) progressSteps++;
            if (item.MaterialCalculationsCount > 0) progressSteps++;
            if (item.ScheduleCount > 0) progressSteps++;
            if (item.MediaCount > 0) progressSteps++;
            if (item.InvoicesCount > 0) progressSteps++;

            // Multiplying before the integer division keeps the result in whole percent: 3 of 7
            // steps gives 300 / 7 = 42, and all 7 give 100.
            item.ProgressPercent = progressSteps * 100 / 7;
            item.StatusSummary = LanguageManager.Format(
                "ProjectCenterStatusSummaryWithOrders",
                item.OffersCount,
                item.OrdersCount,
                item.MeasurementsCount,
                item.MaterialCalculationsCount,
                item.ScheduleCount,
                item.MediaCount,
                item.InvoicesCount);

            ProjectItems.Add(item);
        }

        // Runs after the rows are built, so it overwrites any summary of a selected project with
        // the count.
        ProjectSummary = ProjectItems.Count == 0
            ? LanguageManager.GetString("ProjectCenterNoProjects")
            : LanguageManager.Format("ProjectCenterLoaded", ProjectItems.Count);
    }

    private void UpdateSummary()
    {
        if (SelectedProject == null)
        {
            ProjectSummary = LanguageManager.GetString("ProjectCenterSelectPrompt");
            return;
        }

        ProjectSummary = LanguageManager.Format(
            "ProjectCenterProjectSummary",
            SelectedProject.ProjectTitle,
            SelectedProject.CustomerName,
            SelectedProject.ProgressPercent,
            SelectedProject.StatusSummary);
    }

    /// <summary>
    /// Compares case-insensitively by containment in either direction, so a project titled
    /// "Kitchen" matches a record titled "Kitchen renovation" and the reverse. An empty or
    /// whitespace value on either side never matches, because an empty string would otherwise be
    /// contained in everything.
    /// </summary>
    private static bool Match(string? value, string search)
    {
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(search))
            return false;

        return value.ToLower().Contains(search.ToLower()) ||
               search.ToLower().Contains(value.ToLower());
    }
}
