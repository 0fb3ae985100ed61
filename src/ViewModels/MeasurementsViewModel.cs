/*
 * Backs a measurements screen tied to the project held by CurrentProjectService. The list shows
 * only that project's measurements, or all of them while no project is chosen. Selecting a row
 * copies it into the form and into editedMeasurement, and Save inserts when that is null and
 * updates otherwise. Width, height and quantity recalculate area and linear meters on every
 * change. A project change arrives through CurrentProjectChanged, which clears editedMeasurement
 * and reloads; saving needs a project and takes the customer and title from it.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.ViewModels;

public class MeasurementsViewModel : ViewModelBase
{
    private string searchText = "";

    /// <summary>
    /// Copy of the service's project, set by ApplyCurrentProject and by the change handler. It
    /// drives both the list filter and Save.
    /// </summary>
    private Project? currentProject;

    private string customerName = "";
    private string projectTitle = "";
    private string areaName = "";
    private string positionName = "";
    private string materialName = "";
    private decimal widthMm = 0;
    private decimal heightMm = 0;
    /// <summary>
    /// Quantity may be set to 0 or less. Calculate and Save treat such a value as 1.
    /// </summary>
    private int quantity = 1;
    /// <summary>
    /// Derived values that only Calculate writes.
    /// </summary>
    private decimal areaSqm = 0;
    private decimal linearMeters = 0;
    private string installerName = "";
    private string measurementDate = "";
    private string status = LanguageManager.GetString("MeasurementsDefaultStatus");
    private string checklist = "";
    private string notes = "";
    private string projectStatusText = LanguageManager.GetString("ProjectsStatusNoneSelected");

    private MeasurementItem? selectedMeasurement;
    // The measurement whose values the form holds, kept apart from the list selection, which a
    // search or a project change may clear; null while a new measurement is entered.
    private MeasurementItem? editedMeasurement;

    public ObservableCollection<MeasurementItem> Measurements { get; } = new();

    public MeasurementItem? SelectedMeasurement
    {
        get => selectedMeasurement;
        set
        {
            // No reload happens when SetProperty reports no change. A null value leaves the form
            // and editedMeasurement as they are.
            if (!SetProperty(ref selectedMeasurement, value))
                return;

            if (value is not null)
            {
                LoadSelectedMeasurement(value);
                ProjectStatusText = LanguageManager.Format("MeasurementsStatusSelected", value.MeasurementNumber);
            }
        }
    }

    public Project? CurrentProject
    {
        get => currentProject;
        private set => SetProperty(ref currentProject, value);
    }

    /// <summary>
    /// 0 when no project is set, which Load treats as no filter.
    /// </summary>
    public int CurrentProjectId => CurrentProject?.Id ?? 0;

    public string ProjectStatusText
    {
        get => projectStatusText;
        private set => SetProperty(ref projectStatusText, value);
    }

    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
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

    public string AreaName
    {
        get => areaName;
        set => SetProperty(ref areaName, value);
    }

    public string PositionName
    {
        get => positionName;
        set => SetProperty(ref positionName, value);
    }

    public string MaterialName
    {
        get => materialName;
        set => SetProperty(ref materialName, value);
    }

    public decimal WidthMm
    {
        get => widthMm;
        // Area and linear meters are recomputed on each change of width, height or quantity, so
        // the derived values track these three fields.
        set
        {
            if (SetProperty(ref widthMm, value))
                Calculate();
        }
    }

    public decimal HeightMm
    {
        get => heightMm;
        set
        {
            if (SetProperty(ref heightMm, value))
                Calculate();
        }
    }

    public int Quantity
    {
        get => quantity;
        set
        {
            if (SetProperty(ref quantity, value))
                Calculate();
        }
    }

    public decimal AreaSqm
    {
        get => areaSqm;
        private set => SetProperty(ref areaSqm, value);
    }

    public decimal LinearMeters
    {
        get => linearMeters;
        private set => SetProperty(ref linearMeters, value);
    }

    public string InstallerName
    {
        get => installerName;
        set => SetProperty(ref installerName, value);
    }

    public string MeasurementDate
    {
        get => measurementDate;
        set => SetProperty(ref measurementDate, value);
    }

    public string Status
    {
        get => status;
        set => SetProperty(ref status, value);
    }

    public string Checklist
    {
        get => checklist;
        set => SetProperty(ref checklist, value);
    }

    public string Notes
    {
        get => notes;
        set => SetProperty(ref notes, value);
    }

    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CalculateCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand ResetSearchCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ExportPdfCommand { get; }
    public ICommand RefreshCommand { get; }

    public MeasurementsViewModel()
    {
        NewCommand = new RelayCommand(_ => NewMeasurement());
        SaveCommand = new RelayCommand(_ => Save());
        CalculateCommand = new RelayCommand(_ => Calculate());
        SearchCommand = new RelayCommand(_ => Load(SearchText));
        ResetSearchCommand = new RelayCommand(_ =>
        {
            SearchText = "";
            Load("");
        });
        DeleteCommand = new RelayCommand(_ => DeleteSelected());
        ExportPdfCommand = new RelayCommand(_ => ExportPdf());
        RefreshCommand = new RelayCommand(_ => Refresh());

        CurrentProjectService.CurrentProjectChanged += OnCurrentProjectChanged;

        // ApplyCurrentProject must run before Load so the first list is already filtered by the
        // project.
        ApplyCurrentProject();
        Load("");
        // Called explicitly because the initial zero width and height never pass through the
        // setters.
        Calculate();
    }

    /// <summary>
    /// Unlike the list's initial load, this keeps the search text. It re-reads the project from the
    /// service instead of waiting for the change event.
    /// </summary>
    public void Refresh()
    {
        ApplyCurrentProject();
        Load(SearchText);
    }

    /// <summary>
    /// The search is done by DatabaseService.GetMeasurements, and the project filter is applied
    /// afterwards in memory; with CurrentProjectId 0 every match is shown. The selection is
    /// restored by Id, falling back to the first row, then to null. A null selection leaves the
    /// form as it was, and no status text is set here.
    /// </summary>
    public void Load(string search = "")
    {
        var selectedMeasurementId = SelectedMeasurement?.Id;

        Measurements.Clear();

        var measurementItems = DatabaseService.GetMeasurements(search);

        if (CurrentProjectId > 0)
        {
            measurementItems = measurementItems
                .Where(x => x.ProjectId == CurrentProjectId)
                .ToList();
        }

        foreach (var m in measurementItems)
        {
            Measurements.Add(m);
        }

        SelectedMeasurement = selectedMeasurementId is null
            ? Measurements.FirstOrDefault()
            : Measurements.FirstOrDefault(measurement => measurement.Id == selectedMeasurementId.Value) ?? Measurements.FirstOrDefault();
    }

    private void ApplyCurrentProject()
    {
        // With no project, CustomerName and ProjectTitle keep whatever they held, whereas
        // OnCurrentProjectChanged clears them.
        CurrentProject = CurrentProjectService.CurrentProject;

        if (CurrentProject is null)
        {
            ProjectStatusText = LanguageManager.GetString("ProjectsStatusNoneSelected");
            return;
        }

        CustomerName = CurrentProject.CustomerName;
        ProjectTitle = CurrentProject.Title;
        ProjectStatusText = LanguageManager.Format("MeasurementsStatusForProject", CurrentProject.DisplayName);
    }

    private void OnCurrentProjectChanged(object? sender, Project? project)
    {
        CurrentProject = project;
        // Cleared so that, if the new list is empty, the next Save inserts a new measurement
        // instead of updating one from the previous project.
        editedMeasurement = null;

        if (project is null)
        {
            ProjectStatusText = LanguageManager.GetString("ProjectsStatusNoneSelected");
            CustomerName = "";
            ProjectTitle = "";
            Load(SearchText);
            return;
        }

        CustomerName = project.CustomerName;
        ProjectTitle = project.Title;
        ProjectStatusText = LanguageManager.Format("MeasurementsStatusForProject", project.DisplayName);

        // Load may then select a row, whose stored customer and title overwrite the values just
        // set.
        Load(SearchText);
    }

    private void Calculate()
    {
        // Quantity 0 or less counts as 1. Example: 1200 mm by 2500 mm with quantity 2 gives 1.2 ×
        // 2.5 × 2 = 6 m². Linear meters come to 2.5 × 2 = 5, since only the height enters the
        // linear value.
        var safeQuantity = Quantity <= 0 ? 1 : Quantity;
        AreaSqm = (WidthMm / 1000m) * (HeightMm / 1000m) * safeQuantity;
        LinearMeters = (HeightMm / 1000m) * safeQuantity;
    }

    private void Save()
    {
        if (CurrentProject is null)
        {
            ProjectStatusText = LanguageManager.GetString("ProjectsStatusSelectFirst");
            return;
        }

        // The form's title is checked, yet the saved row takes its customer and title from
        // CurrentProject. A blank title returns without a status message.
        if (string.IsNullOrWhiteSpace(ProjectTitle))
            return;

        // Recomputed so the stored area and linear meters match the dimensions being saved.
        Calculate();

        var isNewMeasurement = editedMeasurement is null;
        // An existing measurement keeps its number, while a new one gets a number from
        // GenerateMeasurementNumber before the insert. The row is written with the current
        // project's Id, and a quantity of 0 or less is stored as 1.
        var measurement = new MeasurementItem
        {
            Id = editedMeasurement?.Id ?? 0,
            ProjectId = CurrentProject.Id,
            MeasurementNumber = editedMeasurement?.MeasurementNumber ?? DatabaseService.GenerateMeasurementNumber(),
            CustomerName = CurrentProject.CustomerName,
            ProjectTitle = CurrentProject.Title,
            AreaName = AreaName,
            PositionName = PositionName,
            MaterialName = MaterialName,
            WidthMm = WidthMm,
            HeightMm = HeightMm,
            Quantity = Quantity <= 0 ? 1 : Quantity,
            AreaSqm = AreaSqm,
            LinearMeters = LinearMeters,
            InstallerName = InstallerName,
            MeasurementDate = MeasurementDate,
            Status = Status,
            Checklist = Checklist,
            Notes = Notes
        };

        if (isNewMeasurement)
        {
            DatabaseService.AddMeasurement(measurement);
        }
        else
        {
            DatabaseService.UpdateMeasurement(measurement);
        }

        // The number is used to reselect because it is known before the insert, while a new row's
        // Id depends on AddMeasurement.
        var savedMeasurementNumber = measurement.MeasurementNumber;
        // Set before Load so that, if Load selects nothing, the next Save updates this row instead
        // of inserting a copy.
        editedMeasurement = measurement;
        Load(SearchText);
        // Reselected by number. If the search hides it, nothing ends up selected, and the form
        // keeps the measurement Load picked, or the saved one when Load picked none.
        SelectedMeasurement = Measurements.FirstOrDefault(existingMeasurement => existingMeasurement.MeasurementNumber == savedMeasurementNumber);

        ProjectStatusText = LanguageManager.Format(isNewMeasurement ? "MeasurementsStatusSaved" : "MeasurementsStatusUpdated", CurrentProject.DisplayName);
    }

    private void NewMeasurement()
    {
        // Clearing the selection and the measurement in the form first makes the next Save add a
        // new row. ApplyCurrentProject then
        // refills the customer and title from the project.
        SelectedMeasurement = null;
        editedMeasurement = null;
        ClearEntryFields();
        ApplyCurrentProject();
        ProjectStatusText = LanguageManager.GetString("MeasurementsStatusNew");
    }

    private void LoadSelectedMeasurement(MeasurementItem measurement)
    {
        editedMeasurement = measurement;
        // Shows the stored customer and title, which may differ from the current project's. Save
        // writes the project's values regardless.
        CustomerName = measurement.CustomerName;
        ProjectTitle = measurement.ProjectTitle;
        AreaName = measurement.AreaName;
        PositionName = measurement.PositionName;
        MaterialName = measurement.MaterialName;
        WidthMm = measurement.WidthMm;
        HeightMm = measurement.HeightMm;
        Quantity = measurement.Quantity;
        InstallerName = measurement.InstallerName;
        MeasurementDate = measurement.MeasurementDate;
        Status = measurement.Status;
        Checklist = measurement.Checklist;
        Notes = measurement.Notes;

        // AreaSqm and LinearMeters are recomputed from width, height and quantity rather than
        // copied from the stored row. The explicit call covers the case where none of those
        // setters reported a change.
        Calculate();
    }

    /// <summary>
    /// Leaves CustomerName and ProjectTitle alone; NewMeasurement refills them from the project
    /// afterwards.
    /// </summary>
    private void ClearEntryFields()
    {
        AreaName = "";
        PositionName = "";
        MaterialName = "";
        WidthMm = 0;
        HeightMm = 0;
        Quantity = 1;
        InstallerName = "";
        MeasurementDate = "";
        Status = LanguageManager.GetString("MeasurementsDefaultStatus");
        Checklist = "";
        Notes = "";
        Calculate();
    }

    private void DeleteSelected()
    {
        // With nothing selected, it returns without a status message.
        if (SelectedMeasurement is null)
            return;

        DatabaseService.DeleteMeasurement(SelectedMeasurement.Id);

        // Cleared before the reload so Load falls back to the first row, and so a Save on an empty
        // list adds a new measurement.
        SelectedMeasurement = null;
        editedMeasurement = null;
        Load(SearchText);
        ProjectStatusText = LanguageManager.GetString("MeasurementsStatusDeleted");
    }

    private void ExportPdf()
    {
        if (SelectedMeasurement is null)
            return;

        // Exports the selected row as it came from the database, so unsaved form edits do not
        // appear in the PDF.
        var path = PdfService.ExportMeasurement(SelectedMeasurement);
        DocumentPreviewService.Show(path, false);
    }
}
