/*
 * Backs a schedule editor made of three parts: a list of appointments read through
 * DatabaseService, a form of bindable fields for one appointment, and a searchable list of link
 * options built from sales orders and projects. Selecting a list row copies its values into the
 * form through LoadSelectedItem. Save checks the link, date and times, then inserts or updates the
 * appointment and reloads the list. Picking a link option overwrites customer, title and notes and
 * makes the linked project current. SelectLinkWithoutApplying moves that selection from code
 * without the overwrite. Refresh reads the current project from CurrentProjectService and rebuilds
 * both lists.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.ViewModels;

public class ScheduleViewModel : ViewModelBase
{
    public ObservableCollection<ScheduleItem> ScheduleItems { get; } = new();
    /// <summary>
    /// Builds 48 half-hour steps from 00:00 to 23:30; for example index 3 is 90 minutes, which
    /// formats as "01:30".
    /// </summary>
    public ObservableCollection<string> TimeOptions { get; } = new(Enumerable.Range(0, 48)
        .Select(index => TimeSpan.FromMinutes(index * 30).ToString(@"hh\:mm", CultureInfo.InvariantCulture)));
    public ObservableCollection<ScheduleLinkOption> LinkOptions { get; } = new();

    private ScheduleItem? selectedItem;
    private Project? currentProject;
    private string linkSearchText = "";
    private ScheduleLinkOption? selectedLink;
    private int linkedProjectId;
    private int linkedOrderId;
    private string linkedOrderNumber = "";
    /// <summary>
    /// True only inside SelectLinkWithoutApplying, so that the SelectedLink setter skips ApplyLink
    /// while code restores a selection.
    /// </summary>
    private bool suppressLinkApplication;
    private string searchText = "";
    private string appointmentDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private DateTime? appointmentDateValue = DateTime.Today;
    private string startTime = "08:00";
    private string endTime = "09:00";
    private string customerName = "";
    private string projectTitle = "";
    /// <summary>
    /// These defaults come from the same LanguageManager keys that NewAppointment resets the form
    /// to.
    /// </summary>
    private string appointmentType = LanguageManager.GetString("ScheduleDefaultType");
    private string installerName = "";
    private string vehicle = "";
    private string location = "";
    private string status = LanguageManager.GetString("ScheduleDefaultStatus");
    private string notes = "";
    private string statusText = LanguageManager.GetString("ProjectsStatusNoneSelected");

    public ScheduleViewModel()
    {
        NewCommand = new RelayCommand(_ => NewAppointment());
        SaveCommand = new RelayCommand(_ => Save());
        SearchCommand = new RelayCommand(_ => Load(SearchText));
        ResetSearchCommand = new RelayCommand(_ => { SearchText = ""; Load(""); });
        DeleteCommand = new RelayCommand(_ => DeleteSelected());
        MarkDoneCommand = new RelayCommand(_ => MarkSelectedDone());
        RefreshCommand = new RelayCommand(_ => Refresh());
        OpenLinkedProjectCommand = new RelayCommand(_ => OpenLinkedProject());

        // Runs at construction so the current project, the link options and the list are filled at
        // once; Load then selects the first row, which also fills the form.
        Refresh();
    }

    // The appointment whose values the form holds, kept apart from the list selection, which a
    // search may clear; null while a new appointment is entered.
    private ScheduleItem? editedItem;

    public ScheduleItem? SelectedItem
    {
        get => selectedItem;
        set
        {
            // SetProperty returns false for an unchanged value, so picking the selected row again
            // does not reload the form; OpenForEditing handles that case. Setting null leaves the
            // form and editedItem untouched, and callers that need a cleared form reset it
            // themselves.
            if (!SetProperty(ref selectedItem, value))
            {
                return;
            }

            if (value != null)
            {
                LoadSelectedItem(value);
                StatusText = LanguageManager.Format("ScheduleStatusSelected", value.DisplayName);
            }
        }
    }

    public Project? CurrentProject
    {
        get => currentProject;
        private set => SetProperty(ref currentProject, value);
    }

    /// <summary>
    /// 0 when no project is current, the same value the link fields use for "none".
    /// </summary>
    public int CurrentProjectId => CurrentProject?.Id ?? 0;
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand ResetSearchCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand MarkDoneCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand OpenLinkedProjectCommand { get; }
    public event EventHandler<Project>? ProjectNavigationRequested;

    public string LinkSearchText
    {
        get => linkSearchText;
        set
        {
            // Every change of the link search text queries the database again and rebuilds
            // LinkOptions.
            if (SetProperty(ref linkSearchText, value))
            {
                LoadLinkOptions(value);
            }
        }
    }

    public ScheduleLinkOption? SelectedLink
    {
        get => selectedLink;
        set
        {
            // ApplyLink runs only for a non-null option chosen outside SelectLinkWithoutApplying;
            // clearing the selection keeps the linked ids.
            if (SetProperty(ref selectedLink, value) && value != null && !suppressLinkApplication)
            {
                ApplyLink(value);
            }
        }
    }

    /// <summary>
    /// An order link whose project could not be matched leaves this false, although Save still
    /// accepts that link.
    /// </summary>
    public bool HasLinkedProject => linkedProjectId > 0;

    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }

    public string AppointmentDate
    {
        get => appointmentDate;
        set
        {
            // The text is parsed in the current culture first and then in invariant culture. Text
            // that parses in neither leaves AppointmentDateValue unchanged, so the two can differ
            // until Save refuses the text or writes it as yyyy-MM-dd.
            if (SetProperty(ref appointmentDate, value) && TryParseDate(value, out var parsedDate))
            {
                SetProperty(ref appointmentDateValue, parsedDate.Date, nameof(AppointmentDateValue));
            }
        }
    }

    public DateTime? AppointmentDateValue
    {
        get => appointmentDateValue;
        set
        {
            if (SetProperty(ref appointmentDateValue, value))
            {
                // This re-enters the AppointmentDate setter, which parses the text back to the
                // same date; the second SetProperty then returns false, so the two setters do not
                // loop. Null gives empty text, which fails to parse, so the value stays null.
                AppointmentDate = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
            }
        }
    }

    public string StartTime
    {
        get => startTime;
        set => SetProperty(ref startTime, value);
    }

    public string EndTime
    {
        get => endTime;
        set => SetProperty(ref endTime, value);
    }

    public string CustomerName
    {
        get => customerName;
        set => SetProperty(ref customerName, value);
    }

    public string ProjectTitle
    {
        get => projectTitle;
        set => SetProperty(ref projectTitle, value);
    }

    public string AppointmentType
    {
        get => appointmentType;
        set => SetProperty(ref appointmentType, value);
    }

    public string InstallerName
    {
        get => installerName;
        set => SetProperty(ref installerName, value);
    }

    public string Vehicle
    {
        get => vehicle;
        set => SetProperty(ref vehicle, value);
    }

    public string Location
    {
        get => location;
        set => SetProperty(ref location, value);
    }

    public string Status
    {
        get => status;
        set => SetProperty(ref status, value);
    }

    public string Notes
    {
        get => notes;
        set => SetProperty(ref notes, value);
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    /// <summary>
    /// Customer and title are taken from the current project, or cleared, before Load picks a row
    /// that may overwrite them again.
    /// </summary>
    public void Refresh()
    {
        CurrentProject = CurrentProjectService.CurrentProject;
        LoadLinkOptions(LinkSearchText);
        if (CurrentProject != null)
        {
            CustomerName = CurrentProject.CustomerName;
            ProjectTitle = CurrentProject.Title;
            StatusText = LanguageManager.Format("ScheduleStatusForProject", CurrentProject.DisplayName);
        }
        else
        {
            CustomerName = "";
            ProjectTitle = "";
            StatusText = LanguageManager.GetString("ProjectsStatusNoneSelected");
        }

        Load(SearchText);
    }

    public void Load(string search = "")
    {
        // The selection is kept by Id across the reload. For example, if row 7 was selected and
        // the new search hides it, the first row is selected instead and loaded into the form; an
        // empty result gives null.
        var selectedItemId = SelectedItem?.Id;
        ScheduleItems.Clear();
        foreach (var item in DatabaseService.GetScheduleItems(search))
        {
            ScheduleItems.Add(item);
        }

        SelectedItem = selectedItemId == null
            ? ScheduleItems.FirstOrDefault()
            : ScheduleItems.FirstOrDefault(item => item.Id == selectedItemId.Value) ?? ScheduleItems.FirstOrDefault();
    }

    /// <summary>
    /// When the item is already selected the setter would do nothing, so the form is reloaded here
    /// explicitly.
    /// </summary>
    public void OpenForEditing(ScheduleItem item)
    {
        if (!ReferenceEquals(SelectedItem, item))
        {
            SelectedItem = item;
            return;
        }

        LoadSelectedItem(item);
        StatusText = LanguageManager.Format("ScheduleStatusSelected", item.DisplayName);
    }

    private void Save()
    {
        // Either a project or an order link is needed; an Id of 0 or less means none.
        if (linkedProjectId <= 0 && linkedOrderId <= 0)
        {
            StatusText = LanguageManager.GetString("ScheduleStatusLinkRequired");
            return;
        }

        // The date is read like the text box reads it and stored as yyyy-MM-dd.
        if (!TryParseDate(AppointmentDate, out var appointmentDay))
        {
            StatusText = LanguageManager.GetString("ScheduleStatusDateRequired");
            return;
        }

        if (!TryNormalizeTime(StartTime, out var normalizedStartTime)
            || !TryNormalizeTime(EndTime, out var normalizedEndTime))
        {
            StatusText = LanguageManager.GetString("ScheduleStatusTimeRequired");
            return;
        }

        // Both times are already normalized to hh:mm, so the exact parse succeeds. End equal to
        // start is refused, as is a span over midnight such as 22:00 to 01:00.
        if (TimeSpan.ParseExact(normalizedEndTime, @"hh\:mm", CultureInfo.InvariantCulture)
            <= TimeSpan.ParseExact(normalizedStartTime, @"hh\:mm", CultureInfo.InvariantCulture))
        {
            StatusText = LanguageManager.GetString("ScheduleStatusEndAfterStart");
            return;
        }

        // The normalized values are written back so the form shows exactly what is stored.
        AppointmentDate = appointmentDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        StartTime = normalizedStartTime;
        EndTime = normalizedEndTime;

        // No appointment in the form means insert, otherwise update by its Id. NewAppointment
        // clears it to start an insert.
        var isNew = editedItem == null;
        // An Id of 0 marks the row for insertion.
        var item = new ScheduleItem
        {
            Id = editedItem?.Id ?? 0,
            ProjectId = linkedProjectId,
            LinkedOrderId = linkedOrderId,
            LinkedOrderNumber = linkedOrderNumber,
            AppointmentDate = AppointmentDate,
            StartTime = StartTime,
            EndTime = EndTime,
            CustomerName = CustomerName,
            ProjectTitle = ProjectTitle,
            AppointmentType = AppointmentType,
            InstallerName = InstallerName,
            Vehicle = Vehicle,
            Location = Location,
            Status = Status,
            Notes = Notes
        };

        if (isNew)
        {
            DatabaseService.AddScheduleItem(item);
        }
        else
        {
            DatabaseService.UpdateScheduleItem(item);
        }

        editedItem = item;
        Load(SearchText);
        // The Id is matched first, then date, start time and project. When several rows share
        // these, the first one is taken. When the search hides the saved row, the form keeps the
        // appointment Load picked, or the saved one when Load picked none.
        SelectedItem = ScheduleItems.FirstOrDefault(existingItem => existingItem.Id == item.Id)
            ?? ScheduleItems.FirstOrDefault(existingItem => existingItem.AppointmentDate == item.AppointmentDate
                && existingItem.StartTime == item.StartTime
                && existingItem.ProjectId == item.ProjectId);
        StatusText = LanguageManager.GetString(isNew ? "ScheduleStatusSaved" : "ScheduleStatusUpdated");
    }

    private void NewAppointment()
    {
        // Setting null does not reload the form, so every field is reset by the lines below.
        SelectedItem = null;
        editedItem = null;
        // The link defaults to the current project; with none it is 0, and Save refuses until a
        // link is chosen.
        linkedProjectId = CurrentProject?.Id ?? 0;
        linkedOrderId = 0;
        linkedOrderNumber = "";
        // linkedProjectId is a plain field, so the change of HasLinkedProject is raised by hand.
        OnPropertyChanged(nameof(HasLinkedProject));
        // Selects the project option, never an order option, without overwriting the fields; no
        // match leaves the selection null.
        SelectLinkWithoutApplying(LinkOptions.FirstOrDefault(option => option.ProjectId == linkedProjectId && !option.IsOrder));
        AppointmentDateValue = DateTime.Today;
        StartTime = "08:00";
        EndTime = "09:00";
        CustomerName = CurrentProject?.CustomerName ?? "";
        ProjectTitle = CurrentProject?.Title ?? "";
        AppointmentType = LanguageManager.GetString("ScheduleDefaultType");
        InstallerName = "";
        Vehicle = "";
        Location = "";
        Status = LanguageManager.GetString("ScheduleDefaultStatus");
        Notes = "";
        StatusText = LanguageManager.GetString("ScheduleStatusNew");
    }

    private void LoadSelectedItem(ScheduleItem item)
    {
        // Set first so that a later Save updates this appointment instead of inserting.
        editedItem = item;
        AppointmentDate = item.AppointmentDate;
        StartTime = item.StartTime;
        EndTime = item.EndTime;
        CustomerName = item.CustomerName;
        ProjectTitle = item.ProjectTitle;
        AppointmentType = item.AppointmentType;
        InstallerName = item.InstallerName;
        Vehicle = item.Vehicle;
        Location = item.Location;
        Status = item.Status;
        Notes = item.Notes;
        linkedProjectId = item.ProjectId;
        linkedOrderId = item.LinkedOrderId;
        linkedOrderNumber = item.LinkedOrderNumber;
        OnPropertyChanged(nameof(HasLinkedProject));
        // Matches by order Id when the appointment has an order, otherwise by the project option.
        // If the option is filtered out by the link search, the selection is null while the linked
        // ids still hold the appointment's values.
        var selectedOption = item.LinkedOrderId > 0
            ? LinkOptions.FirstOrDefault(option => option.OrderId == item.LinkedOrderId)
            : LinkOptions.FirstOrDefault(option => !option.IsOrder && option.ProjectId == item.ProjectId);
        SelectLinkWithoutApplying(selectedOption);
    }

    private void DeleteSelected()
    {
        if (SelectedItem == null)
        {
            StatusText = LanguageManager.GetString("ScheduleStatusSelectFirst");
            return;
        }

        // Refresh afterwards reloads the current project and link options, and its Load selects
        // the first remaining row.
        DatabaseService.DeleteScheduleItem(SelectedItem.Id);
        SelectedItem = null;
        editedItem = null;
        Refresh();
        // Set after Refresh so this message replaces the one Refresh wrote.
        StatusText = LanguageManager.GetString("ScheduleStatusDeleted");
    }

    private void MarkSelectedDone()
    {
        if (SelectedItem == null)
        {
            StatusText = LanguageManager.GetString("ScheduleStatusSelectFirst");
            return;
        }

        // Changes the list instance in place and writes it whole with a fixed status text; unsaved
        // form edits are not included.
        SelectedItem.Status = "Erledigt";
        DatabaseService.UpdateScheduleItem(SelectedItem);
        var completedItemId = SelectedItem.Id;
        Load(SearchText);
        // Null when the current search no longer shows the row, for example a search by status.
        SelectedItem = ScheduleItems.FirstOrDefault(item => item.Id == completedItemId);
        StatusText = LanguageManager.GetString("ScheduleStatusDone");
    }

    /// <summary>
    /// Current culture comes first; invariant culture second still reads the yyyy-MM-dd text this
    /// class writes.
    /// </summary>
    private static bool TryParseDate(string? value, out DateTime date) =>
        DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)
        || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    private static bool TryNormalizeTime(string? value, out string normalized)
    {
        normalized = "";
        // Whitespace is trimmed, then the text is tried in the current culture and then in
        // invariant culture.
        if (!TimeSpan.TryParse(value?.Trim(), CultureInfo.CurrentCulture, out var parsed)
            && !TimeSpan.TryParse(value?.Trim(), CultureInfo.InvariantCulture, out parsed))
        {
            return false;
        }

        // TimeSpan parsing also accepts day counts and negative spans. A bare "8" reads as eight
        // days and is refused here, while "8:5" reads as 08:05.
        if (parsed < TimeSpan.Zero || parsed >= TimeSpan.FromDays(1))
        {
            return false;
        }

        // Seconds are dropped, so 08:05:30 becomes "08:05".
        normalized = parsed.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        return true;
    }

    private void LoadLinkOptions(string? search)
    {
        // The current link is remembered from the selection, or from the linked fields when
        // nothing is selected, before the list is cleared.
        var selectedOrderId = SelectedLink?.OrderId ?? linkedOrderId;
        var selectedProjectId = SelectedLink?.ProjectId ?? linkedProjectId;
        LinkOptions.Clear();
        var projects = DatabaseService.GetProjects(search);
        // The second, unfiltered query runs only when a search is given, so an order the search
        // matched can still find a project the search filtered out.
        var allProjects = string.IsNullOrWhiteSpace(search) ? projects : DatabaseService.GetProjects("");
        foreach (var order in SalesOrderService.GetOrders(search).Take(100))
        {
            var projectId = order.ProjectId;
            // An order without a project Id is matched to the first project with the same customer
            // and title, ignoring case; no match keeps 0.
            if (projectId <= 0)
            {
                projectId = allProjects.FirstOrDefault(project => string.Equals(project.CustomerName, order.CustomerName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(project.Title, order.Title, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
            }

            // Joins service type, notes and up to three item descriptions with " · ", skipping
            // blank parts.
            var description = string.Join(" · ", new[] { order.ServiceType, order.Notes, string.Join("; ", order.Items.Take(3).Select(item => item.Description)) }.Where(value => !string.IsNullOrWhiteSpace(value)));
            LinkOptions.Add(new ScheduleLinkOption
            {
                ProjectId = projectId,
                OrderId = order.Id,
                ReferenceNumber = order.OrderNumber,
                CustomerName = order.CustomerName,
                ProjectTitle = order.Title,
                Description = description,
                DisplayName = LanguageManager.Format("ScheduleLinkOrderDisplay", order.OrderNumber, order.CustomerName, order.Title)
            });
        }

        // Project options follow the order options, each group capped at 100 entries.
        foreach (var project in projects.Take(100))
        {
            var description = string.Join(" · ", new[] { project.ServiceType, project.Notes }.Where(value => !string.IsNullOrWhiteSpace(value)));
            LinkOptions.Add(new ScheduleLinkOption
            {
                ProjectId = project.Id,
                ReferenceNumber = project.ProjectNumber,
                CustomerName = project.CustomerName,
                ProjectTitle = project.Title,
                Description = description,
                DisplayName = LanguageManager.Format("ScheduleLinkProjectDisplay", project.ProjectNumber, project.CustomerName, project.Title)
            });
        }

        // Restores the remembered link without applying it; null when the new search filters it
        // out.
        var selectedOption = selectedOrderId > 0
            ? LinkOptions.FirstOrDefault(option => option.OrderId == selectedOrderId)
            : LinkOptions.FirstOrDefault(option => !option.IsOrder && option.ProjectId == selectedProjectId);
        SelectLinkWithoutApplying(selectedOption);
    }

    private void ApplyLink(ScheduleLinkOption link)
    {
        linkedProjectId = link.ProjectId;
        linkedOrderId = link.OrderId;
        // The order number is kept only for order links; project links clear it.
        linkedOrderNumber = link.IsOrder ? link.ReferenceNumber : "";
        CustomerName = link.CustomerName;
        ProjectTitle = link.ProjectTitle;
        // Notes are replaced, not appended, so any text typed before is lost.
        Notes = LanguageManager.Format(link.IsOrder ? "ScheduleLinkedOrderNotes" : "ScheduleLinkedProjectNotes",
            link.ReferenceNumber,
            link.CustomerName,
            link.ProjectTitle,
            string.IsNullOrWhiteSpace(link.Description) ? LanguageManager.GetString("ScheduleLinkNoDescription") : link.Description);
        // An order link whose project Id is 0 clears CurrentProject here, but
        // CurrentProjectService keeps its previous project because it is set only for a found
        // project.
        CurrentProject = linkedProjectId > 0
            ? DatabaseService.GetProjects("").FirstOrDefault(project => project.Id == linkedProjectId)
            : null;
        if (CurrentProject != null)
        {
            CurrentProjectService.SetCurrentProject(CurrentProject);
        }

        OnPropertyChanged(nameof(HasLinkedProject));
        StatusText = LanguageManager.Format("ScheduleStatusLinked", link.DisplayName);
    }

    private void SelectLinkWithoutApplying(ScheduleLinkOption? link)
    {
        suppressLinkApplication = true;
        SelectedLink = link;
        suppressLinkApplication = false;
    }

    private void OpenLinkedProject()
    {
        // Looks the project up again by Id in the full list; a deleted project gives the missing
        // message.
        var project = linkedProjectId > 0
            ? DatabaseService.GetProjects("").FirstOrDefault(item => item.Id == linkedProjectId)
            : null;
        if (project == null)
        {
            StatusText = LanguageManager.GetString("ScheduleStatusLinkedProjectMissing");
            return;
        }

        // The current project is set before the event is raised so that handlers already see it.
        CurrentProjectService.SetCurrentProject(project);
        ProjectNavigationRequested?.Invoke(this, project);
    }
}
