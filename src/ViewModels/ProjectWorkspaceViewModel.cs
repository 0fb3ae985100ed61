/*
 * Collects the rows of seven record kinds (measurements, media, material calculations, offers,
 * invoices, schedule items and CRM activities) that belong to the project selected in
 * CurrentProjectService, and exposes them as observable lists with counts and totals. The
 * constructor subscribes to the service's change event and calls Refresh, and both paths end in
 * Load for a project or Clear for none. Load sets CurrentProject first, then runs one loader per
 * kind. Each loader empties its list, fetches rows from DatabaseService, keeps those whose
 * ProjectId matches in memory, refills the list and sets its figures.
 */
using System.Collections.ObjectModel;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.ViewModels;

public class ProjectWorkspaceViewModel : ViewModelBase
{
    /// <summary>
    /// Every loader filters by this project's Id, so it must be set before any loader runs.
    /// </summary>
    private Project? currentProject;
    /// <summary>
    /// Starts with the same localized text that Clear writes back, so a fresh instance and a
    /// cleared one show the same status.
    /// </summary>
    private string statusText = LanguageManager.GetString("ProjectsStatusNoneSelected");

    /// <summary>
    /// The figures below are set only by the loaders and reset to zero only by Clear; nothing else
    /// writes them.
    /// </summary>
    private int measurementCount;
    private decimal totalAreaSqm;
    private decimal totalLinearMeters;

    private int mediaCount;
    private int photoCount;
    private int sketchCount;
    private int signatureCount;

    private int calculationCount;
    private decimal totalMaterialCost;
    private decimal totalCalculationSelling;
    private decimal totalProfit;

    private int offerCount;
    private decimal totalOfferNet;
    private decimal totalOfferGross;

    private int invoiceCount;
    private decimal totalInvoiceNet;
    private decimal totalInvoiceGross;
    private decimal openInvoiceGross;

    private int appointmentCount;
    private int openActivityCount;

    public Project? CurrentProject
    {
        get => currentProject;
        private set => SetProperty(ref currentProject, value);
    }

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    public int MeasurementCount
    {
        get => measurementCount;
        private set => SetProperty(ref measurementCount, value);
    }

    public decimal TotalAreaSqm
    {
        get => totalAreaSqm;
        private set => SetProperty(ref totalAreaSqm, value);
    }

    public decimal TotalLinearMeters
    {
        get => totalLinearMeters;
        private set => SetProperty(ref totalLinearMeters, value);
    }

    public int MediaCount
    {
        get => mediaCount;
        private set => SetProperty(ref mediaCount, value);
    }

    public int PhotoCount
    {
        get => photoCount;
        private set => SetProperty(ref photoCount, value);
    }

    public int SketchCount
    {
        get => sketchCount;
        private set => SetProperty(ref sketchCount, value);
    }

    public int SignatureCount
    {
        get => signatureCount;
        private set => SetProperty(ref signatureCount, value);
    }

    public int CalculationCount
    {
        get => calculationCount;
        private set => SetProperty(ref calculationCount, value);
    }

    public decimal TotalMaterialCost
    {
        get => totalMaterialCost;
        private set => SetProperty(ref totalMaterialCost, value);
    }

    public decimal TotalCalculationSelling
    {
        get => totalCalculationSelling;
        private set => SetProperty(ref totalCalculationSelling, value);
    }

    public decimal TotalProfit
    {
        get => totalProfit;
        private set => SetProperty(ref totalProfit, value);
    }

    public int OfferCount
    {
        get => offerCount;
        private set => SetProperty(ref offerCount, value);
    }

    public decimal TotalOfferNet
    {
        get => totalOfferNet;
        private set => SetProperty(ref totalOfferNet, value);
    }

    public decimal TotalOfferGross
    {
        get => totalOfferGross;
        private set => SetProperty(ref totalOfferGross, value);
    }

    public int InvoiceCount
    {
        get => invoiceCount;
        private set => SetProperty(ref invoiceCount, value);
    }

    public decimal TotalInvoiceNet
    {
        get => totalInvoiceNet;
        private set => SetProperty(ref totalInvoiceNet, value);
    }

    public decimal TotalInvoiceGross
    {
        get => totalInvoiceGross;
        private set => SetProperty(ref totalInvoiceGross, value);
    }

    public decimal OpenInvoiceGross
    {
        get => openInvoiceGross;
        private set => SetProperty(ref openInvoiceGross, value);
    }

    public int AppointmentCount
    {
        get => appointmentCount;
        private set => SetProperty(ref appointmentCount, value);
    }

    public int OpenActivityCount
    {
        get => openActivityCount;
        private set => SetProperty(ref openActivityCount, value);
    }

    /// <summary>
    /// These collections are created once and only cleared and refilled, never replaced, so a
    /// binding to them stays attached across project switches.
    /// </summary>
    public ObservableCollection<MeasurementItem> Measurements { get; } = new();
    public ObservableCollection<ProjectMedia> MediaItems { get; } = new();
    public ObservableCollection<MaterialCalculation> Calculations { get; } = new();
    public ObservableCollection<Offer> Offers { get; } = new();
    public ObservableCollection<Invoice> Invoices { get; } = new();
    public ObservableCollection<ScheduleItem> ScheduleItems { get; } = new();
    public ObservableCollection<CrmActivity> Activities { get; } = new();

    /// <summary>
    /// Calling Refresh here picks up a project that was already selected before this view model
    /// existed, because the event only reports later changes.
    /// </summary>
    public ProjectWorkspaceViewModel()
    {
        CurrentProjectService.CurrentProjectChanged += OnCurrentProjectChanged;
        Refresh();
    }

    /// <summary>
    /// Reads the selection from the service rather than from an argument; otherwise it branches
    /// exactly as OnCurrentProjectChanged does.
    /// </summary>
    public void Refresh()
    {
        Project? project = CurrentProjectService.CurrentProject;

        if (project is null)
        {
            Clear();
            return;
        }

        Load(project);
    }

    /// <summary>
    /// The loaders run one after another on the calling thread, and each replaces its own list and
    /// figures completely, so calling Load again for the same project does not double any counts.
    /// </summary>
    public void Load(Project project)
    {
        CurrentProject = project;

        LoadMeasurements();
        LoadMedia();
        LoadCalculations();
        LoadOffers();
        LoadInvoices();
        LoadSchedule();
        LoadCrm();

        // The status changes only after all seven loaders finish, so an exception in a loader
        // leaves the previous status text in place.
        StatusText = LanguageManager.Format("ProjectWorkspaceOpened", project.DisplayName);
    }

    /// <summary>
    /// Clears the lists directly and zeroes every figure without calling the loaders, giving the
    /// same empty state the loaders would reach with no project.
    /// </summary>
    public void Clear()
    {
        CurrentProject = null;

        Measurements.Clear();
        MediaItems.Clear();
        Calculations.Clear();
        Offers.Clear();
        Invoices.Clear();
        ScheduleItems.Clear();
        Activities.Clear();

        MeasurementCount = 0;
        TotalAreaSqm = 0;
        TotalLinearMeters = 0;

        MediaCount = 0;
        PhotoCount = 0;
        SketchCount = 0;
        SignatureCount = 0;

        CalculationCount = 0;
        TotalMaterialCost = 0;
        TotalCalculationSelling = 0;
        TotalProfit = 0;

        OfferCount = 0;
        TotalOfferNet = 0;
        TotalOfferGross = 0;

        InvoiceCount = 0;
        TotalInvoiceNet = 0;
        TotalInvoiceGross = 0;
        OpenInvoiceGross = 0;

        AppointmentCount = 0;
        OpenActivityCount = 0;

        StatusText = LanguageManager.GetString("ProjectsStatusNoneSelected");
    }

    /// <summary>
    /// With no current project it returns after clearing the list, leaving the previous count and
    /// totals untouched; only Clear zeroes them.
    /// </summary>
    private void LoadMeasurements()
    {
        Measurements.Clear();

        if (CurrentProject is null)
        {
            return;
        }

        // Rows are narrowed to this project by ProjectId in memory after the fetch, not by the
        // database call.
        var rows = DatabaseService.GetMeasurements("")
            .Where(x => x.ProjectId == CurrentProject.Id)
            .ToList();

        foreach (var item in rows)
        {
            Measurements.Add(item);
        }

        MeasurementCount = rows.Count;
        // Decimal sums over an empty list give 0; for example, areas of 12.5 and 7.5 give
        // TotalAreaSqm 20.
        TotalAreaSqm = rows.Sum(x => x.AreaSqm);
        TotalLinearMeters = rows.Sum(x => x.LinearMeters);
    }

    /// <summary>
    /// One media row can count toward several figures at once, for example as a photo and as a
    /// signature.
    /// </summary>
    private void LoadMedia()
    {
        MediaItems.Clear();

        if (CurrentProject is null)
        {
            return;
        }

        var rows = DatabaseService.GetProjectMedia("")
            .Where(x => x.ProjectId == CurrentProject.Id)
            .ToList();

        foreach (var item in rows)
        {
            MediaItems.Add(item);
        }

        MediaCount = rows.Count;
        // The type is matched, ignoring case, against the localized label text, so a type that
        // differs from that label's wording counts as neither photo nor sketch.
        PhotoCount = rows.Count(x => string.Equals(x.MediaType, LanguageManager.GetString("ProjectWorkspacePhoto"), StringComparison.OrdinalIgnoreCase));
        SketchCount = rows.Count(x => string.Equals(x.MediaType, LanguageManager.GetString("ProjectWorkspaceSketch"), StringComparison.OrdinalIgnoreCase));
        // A row counts as signed when either the signature name or the signature text is not
        // blank; a row with a name and no text still counts.
        SignatureCount = rows.Count(x => !string.IsNullOrWhiteSpace(x.SignatureName) || !string.IsNullOrWhiteSpace(x.SignatureText));
    }

    /// <summary>
    /// The stored per-row values are summed as they are, so TotalProfit is not recomputed from
    /// selling minus cost.
    /// </summary>
    private void LoadCalculations()
    {
        Calculations.Clear();

        if (CurrentProject is null)
        {
            return;
        }

        var rows = DatabaseService.GetMaterialCalculations("")
            .Where(x => x.ProjectId == CurrentProject.Id)
            .ToList();

        foreach (var item in rows)
        {
            Calculations.Add(item);
        }

        CalculationCount = rows.Count;
        TotalMaterialCost = rows.Sum(x => x.MaterialCost);
        TotalCalculationSelling = rows.Sum(x => x.TotalSelling);
        // Example: rows with profits 200 and -50 give TotalProfit 150, since negative values
        // reduce the sum.
        TotalProfit = rows.Sum(x => x.Profit);
    }

    /// <summary>
    /// Offers are counted and summed regardless of their status.
    /// </summary>
    private void LoadOffers()
    {
        Offers.Clear();

        if (CurrentProject is null)
        {
            return;
        }

        var rows = DatabaseService.GetOffers("")
            .Where(x => x.ProjectId == CurrentProject.Id)
            .ToList();

        foreach (var item in rows)
        {
            Offers.Add(item);
        }

        // Net and gross are totaled separately from each row's own fields; the gross total is not
        // derived from the net total.
        OfferCount = rows.Count;
        TotalOfferNet = rows.Sum(x => x.NetAmount);
        TotalOfferGross = rows.Sum(x => x.GrossAmount);
    }

    /// <summary>
    /// The status check below goes through InvoiceStatusCodes.Normalize, so only statuses it maps
    /// to Paid are excluded from the open total.
    /// </summary>
    private void LoadInvoices()
    {
        Invoices.Clear();

        if (CurrentProject is null)
        {
            return;
        }

        var rows = DatabaseService.GetInvoices("")
            .Where(x => x.ProjectId == CurrentProject.Id)
            .ToList();

        foreach (var item in rows)
        {
            Invoices.Add(item);
        }

        InvoiceCount = rows.Count;
        TotalInvoiceNet = rows.Sum(x => x.NetAmount);
        TotalInvoiceGross = rows.Sum(x => x.GrossAmount);
        // Open means any status other than paid, and that includes a blank status. For example,
        // invoices of 1000 open and 500 paid give TotalInvoiceGross 1500 and OpenInvoiceGross 1000.
        OpenInvoiceGross = rows
            .Where(x => InvoiceStatusCodes.Normalize(x.Status) != InvoiceStatusCodes.Paid)
            .Sum(x => x.GrossAmount);
    }

    /// <summary>
    /// Every schedule row linked to the project counts as an appointment, with no filter on date or
    /// kind.
    /// </summary>
    private void LoadSchedule()
    {
        ScheduleItems.Clear();

        if (CurrentProject is null)
        {
            return;
        }

        var rows = DatabaseService.GetScheduleItems("")
            .Where(x => x.ProjectId == CurrentProject.Id)
            .ToList();

        foreach (var item in rows)
        {
            ScheduleItems.Add(item);
        }

        // AppointmentCount always equals the number of items in ScheduleItems after this runs.
        AppointmentCount = rows.Count;
    }

    /// <summary>
    /// The activity list holds every row of the project, while only the open count below is
    /// filtered by status.
    /// </summary>
    private void LoadCrm()
    {
        Activities.Clear();

        if (CurrentProject is null)
        {
            return;
        }

        var rows = DatabaseService.GetCrmActivities("")
            .Where(x => x.ProjectId == CurrentProject.Id)
            .ToList();

        foreach (var item in rows)
        {
            Activities.Add(item);
        }

        // An activity is open unless its status is the stored done value, ignoring case. The
        // list itself keeps done activities as well.
        OpenActivityCount = rows.Count(x =>
            !string.Equals(x.Status, "Erledigt", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the project passed with the event rather than reading the service again, and a null
    /// project routes to Clear just as Refresh does.
    /// </summary>
    private void OnCurrentProjectChanged(object? sender, Project? project)
    {
        if (project is null)
        {
            Clear();
            return;
        }

        Load(project);
    }
}
