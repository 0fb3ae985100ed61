/*
 * A view model for a roll-material job calculator: the user picks a material, enters piece size,
 * quantity and cost inputs, and a change to most of those inputs reruns Calculate. Calculate gets
 * area, roll length and roll choice from RollMaterialCalculationService and production costs from
 * ProductionCostCalculationService, then sums cost, selling price, profit, margin and a stock
 * warning. Saved calculations are read from the database, filtered to the current project when one
 * is set, and selecting one copies its stored inputs into the form. The private editedCalculation
 * field decides whether Save adds or updates a record. A project change raised by
 * CurrentProjectService clears that field and reloads the list.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZalriTia.Commands;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.ViewModels;

public class MaterialCalculationViewModel : ViewModelBase
{
    public ObservableCollection<MaterialCalculation> Calculations { get; } = new();
    /// <summary>
    /// Refilled from the database on every Load, before the calculation list, so that the
    /// reselection at the end of Load matches material names against the fresh list.
    /// </summary>
    public ObservableCollection<MaterialItem> Materials { get; } = new();

    private MaterialCalculation? selectedCalculation;
    // The calculation whose values the form holds, kept apart from the list selection, which a
    // search or a project change may clear; null while a new calculation is entered.
    private MaterialCalculation? editedCalculation;
    /// <summary>
    /// Only a changed, non-null value loads into the form. Setting null leaves the form values and
    /// editedCalculation as they are, which is why NewCalculation and DeleteSelected clear
    /// editedCalculation themselves.
    /// </summary>
    public MaterialCalculation? SelectedCalculation
    {
        get => selectedCalculation;
        set
        {
            if (!SetProperty(ref selectedCalculation, value)) return;
            if (value != null)
            {
                LoadSelectedCalculation(value);
                StatusText = LanguageManager.Format("MaterialCalcStatusSelected", value.CalculationNumber);
            }
        }
    }

    private MaterialItem? selectedMaterial;
    /// <summary>
    /// Per-metre prices come from the roll price divided by the roll length. For example, a
    /// purchase price of 120 on a 50 m roll gives 2.4 per metre. A length of 0 or less uses the
    /// price as it stands. The name built here is the key that LoadSelectedCalculation matches on.
    /// Calculate may still replace both prices with the prices of the chosen roll width.
    /// </summary>
    public MaterialItem? SelectedMaterial
    {
        get => selectedMaterial;
        set
        {
            if (SetProperty(ref selectedMaterial, value) && value != null)
            {
                MaterialName = (value.Manufacturer + " " + value.ProductName).Trim();
                PurchasePricePerM = value.RollLengthM > 0 ? value.PurchasePrice / value.RollLengthM : value.PurchasePrice;
                SellingPricePerM = value.RollLengthM > 0 ? value.SellingPrice / value.RollLengthM : value.SellingPrice;
                Calculate();
            }
        }
    }

    private Project? currentProject;
    public Project? CurrentProject { get => currentProject; private set => SetProperty(ref currentProject, value); }
    /// <summary>
    /// Yields 0 when no project is set, and Load treats 0 as no project filter.
    /// </summary>
    public int CurrentProjectId => CurrentProject?.Id ?? 0;

    // Filters and entry inputs.
    private string searchText = "";
    public string SearchText { get => searchText; set => SetProperty(ref searchText, value); }
    private string customerName = "";
    public string CustomerName { get => customerName; set => SetProperty(ref customerName, value); }
    private string projectTitle = "";
    public string ProjectTitle { get => projectTitle; set => SetProperty(ref projectTitle, value); }
    private string materialName = "";
    public string MaterialName { get => materialName; set => SetProperty(ref materialName, value); }
    private decimal rollWidthCm = 152;
    /// <summary>
    /// Calculate writes the field directly with the width of the roll the service picks, or 0 when
    /// none fits. After each Calculate, the shown width therefore follows the chosen roll rather
    /// than the value entered.
    /// </summary>
    public decimal RollWidthCm { get => rollWidthCm; set { if (SetProperty(ref rollWidthCm, value)) Calculate(); } }
    private decimal widthMm;
    public decimal WidthMm { get => widthMm; set { if (SetProperty(ref widthMm, value)) Calculate(); } }
    private decimal heightMm;
    public decimal HeightMm { get => heightMm; set { if (SetProperty(ref heightMm, value)) Calculate(); } }
    private int quantity = 1;
    public int Quantity { get => quantity; set { if (SetProperty(ref quantity, value)) Calculate(); } }
    private decimal areaSqm;
    public decimal AreaSqm { get => areaSqm; private set => SetProperty(ref areaSqm, value); }
    private decimal grossAreaSqm;
    public decimal GrossAreaSqm { get => grossAreaSqm; private set => SetProperty(ref grossAreaSqm, value); }
    private decimal requiredLengthM;
    public decimal RequiredLengthM { get => requiredLengthM; private set => SetProperty(ref requiredLengthM, value); }
    private decimal wasteSqm;
    public decimal WasteSqm { get => wasteSqm; private set => SetProperty(ref wasteSqm, value); }
    private decimal purchasePricePerM;
    public decimal PurchasePricePerM { get => purchasePricePerM; set { if (SetProperty(ref purchasePricePerM, value)) Calculate(); } }
    private decimal sellingPricePerM;
    public decimal SellingPricePerM { get => sellingPricePerM; set { if (SetProperty(ref sellingPricePerM, value)) Calculate(); } }
    private decimal materialCost;
    public decimal MaterialCost { get => materialCost; private set => SetProperty(ref materialCost, value); }
    private decimal sellingPrice;
    public decimal SellingPrice { get => sellingPrice; private set => SetProperty(ref sellingPrice, value); }
    /// <summary>
    /// Results of the last Calculate, kept for Save, which stores the roll id and the rotation. The
    /// stock check also reads selectedRollWidth.
    /// </summary>
    private MaterialRollWidth? selectedRollWidth;
    private bool selectedRollWasRotated;
    private bool useTransferFilm;
    public bool UseTransferFilm { get => useTransferFilm; set { if (SetProperty(ref useTransferFilm, value)) Calculate(); } }
    private decimal transferFilmPricePerSqm;
    public decimal TransferFilmPricePerSqm { get => transferFilmPricePerSqm; set { if (SetProperty(ref transferFilmPricePerSqm, value)) Calculate(); } }
    private decimal transferFilmCost;
    public decimal TransferFilmCost { get => transferFilmCost; private set => SetProperty(ref transferFilmCost, value); }
    private string weedingLevel = WeedingLevels.Simple;
    public string WeedingLevel { get => weedingLevel; set { if (SetProperty(ref weedingLevel, value)) Calculate(); } }
    private decimal weedingMinutesPerSqm;
    public decimal WeedingMinutesPerSqm { get => weedingMinutesPerSqm; private set => SetProperty(ref weedingMinutesPerSqm, value); }
    private decimal weedingTimeMinutes;
    public decimal WeedingTimeMinutes { get => weedingTimeMinutes; private set => SetProperty(ref weedingTimeMinutes, value); }
    private decimal totalWorkHours;
    public decimal TotalWorkHours { get => totalWorkHours; private set => SetProperty(ref totalWorkHours, value); }
    private decimal machineMinutesPerMeter;
    public decimal MachineMinutesPerMeter { get => machineMinutesPerMeter; set { if (SetProperty(ref machineMinutesPerMeter, value)) Calculate(); } }
    private decimal machineCostPerMinute;
    public decimal MachineCostPerMinute { get => machineCostPerMinute; set { if (SetProperty(ref machineCostPerMinute, value)) Calculate(); } }
    private decimal machineRuntimeMinutes;
    public decimal MachineRuntimeMinutes { get => machineRuntimeMinutes; private set => SetProperty(ref machineRuntimeMinutes, value); }
    private decimal machineCost;
    public decimal MachineCost { get => machineCost; private set => SetProperty(ref machineCost, value); }
    /// <summary>
    /// The defaults of 5 here, and of 10 for the cleaning fee and minutes below, are replaced by
    /// the settings values at construction and by ClearEntryFields. These setters are private and
    /// do not rerun Calculate.
    /// </summary>
    private decimal workshopSurchargePercent = 5;
    public decimal WorkshopSurchargePercent { get => workshopSurchargePercent; private set => SetProperty(ref workshopSurchargePercent, value); }
    private decimal workshopSurchargeCost;
    public decimal WorkshopSurchargeCost { get => workshopSurchargeCost; private set => SetProperty(ref workshopSurchargeCost, value); }
    private bool useAssembly;
    public bool UseAssembly { get => useAssembly; set { if (SetProperty(ref useAssembly, value)) Calculate(); } }
    private decimal cleaningFlatFee = 10;
    public decimal CleaningFlatFee { get => cleaningFlatFee; private set => SetProperty(ref cleaningFlatFee, value); }
    private decimal cleaningCost;
    public decimal CleaningCost { get => cleaningCost; private set => SetProperty(ref cleaningCost, value); }
    private decimal cleaningWorkMinutes = 10;
    public decimal CleaningWorkMinutes { get => cleaningWorkMinutes; private set => SetProperty(ref cleaningWorkMinutes, value); }
    private decimal appliedCleaningWorkMinutes;
    public decimal AppliedCleaningWorkMinutes { get => appliedCleaningWorkMinutes; private set => SetProperty(ref appliedCleaningWorkMinutes, value); }
    private decimal workHours;
    public decimal WorkHours { get => workHours; set { if (SetProperty(ref workHours, value)) Calculate(); } }
    /// <summary>
    /// ClearEntryFields restores this same rate of 65.
    /// </summary>
    private decimal hourlyRate = 65;
    public decimal HourlyRate { get => hourlyRate; set { if (SetProperty(ref hourlyRate, value)) Calculate(); } }
    private decimal travelCost;
    public decimal TravelCost { get => travelCost; set { if (SetProperty(ref travelCost, value)) Calculate(); } }

    // Calculated values.
    private decimal totalCost;
    public decimal TotalCost { get => totalCost; private set => SetProperty(ref totalCost, value); }
    private decimal totalSelling;
    public decimal TotalSelling { get => totalSelling; private set => SetProperty(ref totalSelling, value); }
    private decimal profit;
    public decimal Profit { get => profit; private set => SetProperty(ref profit, value); }
    private decimal marginPercent;
    public decimal MarginPercent { get => marginPercent; private set => SetProperty(ref marginPercent, value); }
    private string stockWarning = "";
    public string StockWarning { get => stockWarning; private set => SetProperty(ref stockWarning, value); }
    private string notes = "";
    public string Notes { get => notes; set => SetProperty(ref notes, value); }
    private string statusText = LanguageManager.GetString("ProjectsStatusNoneSelected");
    public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }

    public ICommand NewCommand { get; }
    public ICommand CalculateCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand ResetSearchCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand RefreshCommand { get; }

    /// <summary>
    /// ApplyCurrentProject runs before Load so the project filter is in place for the first list.
    /// Load then selects the first calculation, if any, and loads it. The final Calculate fills the
    /// results when the list is empty.
    /// </summary>
    public MaterialCalculationViewModel()
    {
        NewCommand = new RelayCommand(_ => NewCalculation());
        CalculateCommand = new RelayCommand(_ => Calculate());
        SaveCommand = new RelayCommand(_ => Save());
        SearchCommand = new RelayCommand(_ => Load(SearchText));
        // Clears the text first, so a later Refresh or Save, which reload with SearchText, also
        // shows the full list.
        ResetSearchCommand = new RelayCommand(_ => { SearchText = ""; Load(""); });
        DeleteCommand = new RelayCommand(_ => DeleteSelected());
        RefreshCommand = new RelayCommand(_ => Refresh());

        CurrentProjectService.CurrentProjectChanged += OnCurrentProjectChanged;
        LoadGlobalCostDefaults();
        ApplyCurrentProject();
        Load("");
        Calculate();
    }

    /// <summary>
    /// Reads the project from the service again instead of waiting for its change event, then
    /// reloads with the current search.
    /// </summary>
    public void Refresh()
    {
        ApplyCurrentProject();
        Load(SearchText);
    }

    /// <summary>
    /// The selected id is captured before the lists are refilled. If a calculation with that id
    /// still appears, it is reselected; otherwise the first item is selected, or null when the list
    /// is empty. For example, if id 7 is selected and a search no longer returns it, the first
    /// result becomes selected. The project filter runs in memory after the database search.
    /// </summary>
    public void Load(string search = "")
    {
        int? selectedCalculationId = SelectedCalculation?.Id;
        Materials.Clear();
        foreach (var materialItem in DatabaseService.GetMaterials("")) Materials.Add(materialItem);
        var items = DatabaseService.GetMaterialCalculations(search);
        if (CurrentProjectId > 0)
        {
            items = items.Where(x => x.ProjectId == CurrentProjectId).ToList();
        }
        Calculations.Clear();
        foreach (var item in items) Calculations.Add(item);

        SelectedCalculation = selectedCalculationId == null
            ? Calculations.FirstOrDefault()
            : Calculations.FirstOrDefault(calculation => calculation.Id == selectedCalculationId.Value)
              ?? Calculations.FirstOrDefault();
    }

    /// <summary>
    /// Copies customer and title from the project into the form. Unlike OnCurrentProjectChanged, it
    /// neither clears editedCalculation nor reloads.
    /// </summary>
    private void ApplyCurrentProject()
    {
        CurrentProject = CurrentProjectService.CurrentProject;
        if (CurrentProject == null)
        {
            CustomerName = ""; ProjectTitle = "";
            StatusText = LanguageManager.GetString("ProjectsStatusNoneSelected");
        }
        else
        {
            CustomerName = CurrentProject.CustomerName;
            ProjectTitle = CurrentProject.Title;
            StatusText = LanguageManager.Format("MaterialCalcStatusForProject", CurrentProject.DisplayName);
        }
    }

    /// <summary>
    /// Clearing editedCalculation means that, if the new project has no calculations and Load
    /// selects none, the next Save creates a record instead of updating one from the previous
    /// project. If Load does select a calculation, loading it sets the field again.
    /// </summary>
    private void OnCurrentProjectChanged(object? sender, Project? project)
    {
        CurrentProject = project;
        editedCalculation = null;
        if (project == null)
        {
            CustomerName = "";
            ProjectTitle = "";
            StatusText = LanguageManager.GetString("ProjectsStatusNoneSelected");
        }
        else
        {
            CustomerName = project.CustomerName;
            ProjectTitle = project.Title;
            StatusText = LanguageManager.Format("MaterialCalcStatusForProject", project.DisplayName);
        }
        Load(SearchText);
    }

    /// <summary>
    /// Roll width and prices are written through SetProperty on their fields, not through the
    /// public setters, because those setters call Calculate again.
    /// </summary>
    private void Calculate()
    {
        var result = RollMaterialCalculationService.Calculate(SelectedMaterial, WidthMm, HeightMm, Quantity);
        AreaSqm = result.NetAreaSqm;
        GrossAreaSqm = result.GrossAreaSqm;
        RequiredLengthM = result.RequiredLengthM;
        WasteSqm = result.WasteSqm;
        selectedRollWidth = result.SelectedRollWidth;
        selectedRollWasRotated = result.IsRotated;
        var selectedWidthCm = selectedRollWidth?.WidthCm ?? 0m;
        SetProperty(ref rollWidthCm, selectedWidthCm, nameof(RollWidthCm));

        if (selectedRollWidth != null)
        {
            // Roll-width prices win only when they are positive; otherwise the per-metre prices
            // from the material or from the form stay in use.
            if (selectedRollWidth.PurchasePricePerM > 0)
            {
                SetProperty(ref purchasePricePerM, selectedRollWidth.PurchasePricePerM, nameof(PurchasePricePerM));
            }
            if (selectedRollWidth.SellingPricePerM > 0)
            {
                SetProperty(ref sellingPricePerM, selectedRollWidth.SellingPricePerM, nameof(SellingPricePerM));
            }
        }

        // With no fitting roll, both material amounts are 0. For example, 3.2 m at 2.4 per metre
        // gives a material cost of 7.68.
        MaterialCost = selectedRollWidth == null ? 0 : RequiredLengthM * PurchasePricePerM;
        SellingPrice = selectedRollWidth == null ? 0 : RequiredLengthM * SellingPricePerM;

        var cost = ProductionCostCalculationService.Calculate(
            GrossAreaSqm,
            AreaSqm,
            RequiredLengthM,
            WorkHours,
            UseTransferFilm,
            TransferFilmPricePerSqm,
            WeedingLevel,
            MachineMinutesPerMeter,
            MachineCostPerMinute,
            MaterialCost,
            WorkshopSurchargePercent,
            UseAssembly,
            CleaningFlatFee,
            CleaningWorkMinutes);
        TransferFilmCost = cost.TransferFilmCost;
        WeedingMinutesPerSqm = cost.WeedingMinutesPerSqm;
        WeedingTimeMinutes = cost.WeedingTimeMinutes;
        TotalWorkHours = cost.TotalWorkHours;
        MachineRuntimeMinutes = cost.MachineRuntimeMinutes;
        MachineCost = cost.MachineCost;
        // The percent returned by the cost service replaces the input, so the next call passes
        // that returned value back in.
        WorkshopSurchargePercent = cost.WorkshopSurchargePercent;
        WorkshopSurchargeCost = cost.WorkshopSurchargeCost;
        CleaningCost = cost.CleaningCost;
        AppliedCleaningWorkMinutes = cost.AppliedCleaningWorkMinutes;
        // Labour uses the service's total hours, not the WorkHours input. For example, 1.5 hours
        // at 65 gives 97.5.
        var laborCost = TotalWorkHours * HourlyRate;

        // Both totals share every part except material, so Profit equals SellingPrice minus
        // MaterialCost. For example, a material cost of 7.68 against a selling price of 12.00
        // gives a profit of 4.32. On a TotalSelling of 200, that is a margin of 2.16 percent.
        TotalCost = MaterialCost + laborCost + TravelCost + TransferFilmCost + MachineCost + WorkshopSurchargeCost + CleaningCost;
        TotalSelling = SellingPrice + laborCost + TravelCost + TransferFilmCost + MachineCost + WorkshopSurchargeCost + CleaningCost;
        Profit = TotalSelling - TotalCost;
        // A selling total of 0 or less yields a margin of 0 instead of a division by zero.
        MarginPercent = TotalSelling > 0 ? Profit / TotalSelling * 100 : 0;

        // The warnings come after the totals, so these early returns still leave every amount set.
        if (SelectedMaterial == null)
        {
            StockWarning = LanguageManager.GetString("MaterialCalcWarningNoMaterial");
            return;
        }

        if (selectedRollWidth == null)
        {
            StockWarning = LanguageManager.GetString("MaterialCalcWarningNoFittingRoll");
            return;
        }

        // Stock and minimum values set on the roll width are used when positive; otherwise the
        // material's values apply.
        var availableStockMeters = selectedRollWidth.StockMeters > 0
            ? selectedRollWidth.StockMeters
            : SelectedMaterial.StockMeters;
        var minimumStockMeters = selectedRollWidth.MinimumStockMeters > 0
            ? selectedRollWidth.MinimumStockMeters
            : SelectedMaterial.MinimumStockMeters;

        // The checks run in order. For example, with 20 m available and 3.2 m required, the
        // remainder is 16.8. A minimum of 17 then gives the minimum warning, while a minimum of 10
        // gives the sufficient message.
        if (availableStockMeters <= 0) StockWarning = LanguageManager.GetString("MaterialCalcWarningNoStock");
        else if (availableStockMeters < RequiredLengthM) StockWarning = LanguageManager.GetString("MaterialCalcWarningInsufficient");
        else if (availableStockMeters - RequiredLengthM <= minimumStockMeters) StockWarning = LanguageManager.GetString("MaterialCalcWarningMinimum");
        else StockWarning = LanguageManager.GetString("MaterialCalcWarningSufficient");
    }

    /// <summary>
    /// The current project is required first. Calculate runs before validation, so the stored
    /// derived values match the stored inputs and selectedRollWidth reflects them.
    /// </summary>
    private void Save()
    {
        if (CurrentProject == null)
        {
            StatusText = LanguageManager.GetString("ProjectsStatusSelectFirst");
            return;
        }

        Calculate();

        if (SelectedMaterial == null || string.IsNullOrWhiteSpace(MaterialName) || WidthMm <= 0 || HeightMm <= 0)
        {
            StatusText = LanguageManager.GetString("MaterialCalcStatusInputRequired");
            return;
        }

        if (selectedRollWidth == null)
        {
            StatusText = LanguageManager.GetString("MaterialCalcStatusNoFittingRoll");
            return;
        }

        // A calculation counts as new when the form holds none. An existing one keeps its id and
        // number, and only a new one asks the database for a fresh number.
        bool isNew = editedCalculation == null;
        // Customer and title are taken from the current project, not from the form fields, and a
        // quantity of 0 or less is stored as 1.
        var item = new MaterialCalculation
        {
            Id = editedCalculation?.Id ?? 0,
            ProjectId = CurrentProject.Id,
            CalculationNumber = editedCalculation?.CalculationNumber ?? DatabaseService.GenerateMaterialCalculationNumber(),
            CustomerName = CurrentProject.CustomerName,
            ProjectTitle = CurrentProject.Title,
            MaterialName = MaterialName,
            RollWidthCm = RollWidthCm,
            WidthMm = WidthMm,
            HeightMm = HeightMm,
            Quantity = Quantity <= 0 ? 1 : Quantity,
            AreaSqm = AreaSqm,
            GrossAreaSqm = GrossAreaSqm,
            RequiredLengthM = RequiredLengthM,
            WasteSqm = WasteSqm,
            MaterialRollWidthId = selectedRollWidth.Id,
            IsRotated = selectedRollWasRotated,
            UseTransferFilm = UseTransferFilm,
            TransferFilmPricePerSqm = TransferFilmPricePerSqm,
            TransferFilmCost = TransferFilmCost,
            WeedingLevel = WeedingLevel,
            WeedingMinutesPerSqm = WeedingMinutesPerSqm,
            WeedingTimeMinutes = WeedingTimeMinutes,
            TotalWorkHours = TotalWorkHours,
            MachineMinutesPerMeter = MachineMinutesPerMeter,
            MachineCostPerMinute = MachineCostPerMinute,
            MachineRuntimeMinutes = MachineRuntimeMinutes,
            MachineCost = MachineCost,
            WorkshopSurchargePercent = WorkshopSurchargePercent,
            WorkshopSurchargeCost = WorkshopSurchargeCost,
            UseAssembly = UseAssembly,
            CleaningFlatFee = CleaningFlatFee,
            CleaningCost = CleaningCost,
            CleaningWorkMinutes = CleaningWorkMinutes,
            AppliedCleaningWorkMinutes = AppliedCleaningWorkMinutes,
            PurchasePricePerM = PurchasePricePerM,
            SellingPricePerM = SellingPricePerM,
            MaterialCost = MaterialCost,
            SellingPrice = SellingPrice,
            WorkHours = WorkHours,
            HourlyRate = HourlyRate,
            TravelCost = TravelCost,
            TotalCost = TotalCost,
            TotalSelling = TotalSelling,
            Profit = Profit,
            MarginPercent = MarginPercent,
            StockWarning = StockWarning,
            Notes = Notes
        };

        // AddMaterialCalculation receives an item whose Id is 0.
        if (isNew) DatabaseService.AddMaterialCalculation(item);
        else DatabaseService.UpdateMaterialCalculation(item);

        // Reselection after reload goes by calculation number. If the search hides the item, the
        // selection becomes null, and the form keeps the calculation Load picked, or the saved one
        // when Load picked none.
        var savedCalculationNumber = item.CalculationNumber;
        // Load may select another calculation and so replace editedCalculation. The assignment
        // here covers the case where it selects none.
        editedCalculation = item;
        Load(SearchText);
        SelectedCalculation = Calculations.FirstOrDefault(existingCalculation =>
            existingCalculation.CalculationNumber == savedCalculationNumber);

        // The same status text is used whether or not the saved item is visible after the reload.
        StatusText = LanguageManager.Format(isNew ? "MaterialCalcStatusSaved" : "MaterialCalcStatusUpdated", CurrentProject.DisplayName);
    }

    private void NewCalculation()
    {
        // Clearing the selection and the calculation in the form makes the next Save create a new
        // record rather than update the one that was shown.
        SelectedCalculation = null;
        editedCalculation = null;
        // Customer and title are not cleared with the entry fields; ApplyCurrentProject refills
        // them from the project. The status is set last so it replaces the status
        // ApplyCurrentProject wrote.
        ClearEntryFields();
        ApplyCurrentProject();
        StatusText = LanguageManager.GetString("MaterialCalcStatusNew");
    }

    /// <summary>
    /// editedCalculation is set first so a later Save updates this calculation. The material is
    /// matched by its trimmed manufacturer and product name. When none matches, SelectedMaterial
    /// becomes null and Calculate reports the missing material. Setting a material writes its name
    /// and prices, and the lines below then replace them with the stored values.
    /// </summary>
    private void LoadSelectedCalculation(MaterialCalculation calculation)
    {
        editedCalculation = calculation;
        SelectedMaterial = Materials.FirstOrDefault(material =>
            (material.Manufacturer + " " + material.ProductName).Trim() == calculation.MaterialName);
        CustomerName = calculation.CustomerName;
        ProjectTitle = calculation.ProjectTitle;
        MaterialName = calculation.MaterialName;
        // Calculate replaces this stored width with the width of the roll it picks.
        RollWidthCm = calculation.RollWidthCm;
        WidthMm = calculation.WidthMm;
        HeightMm = calculation.HeightMm;
        Quantity = calculation.Quantity;
        PurchasePricePerM = calculation.PurchasePricePerM;
        SellingPricePerM = calculation.SellingPricePerM;
        WorkHours = calculation.WorkHours;
        HourlyRate = calculation.HourlyRate;
        TravelCost = calculation.TravelCost;
        UseTransferFilm = calculation.UseTransferFilm;
        TransferFilmPricePerSqm = calculation.TransferFilmPricePerSqm;
        // A blank stored level falls back to the simple level.
        WeedingLevel = string.IsNullOrWhiteSpace(calculation.WeedingLevel) ? WeedingLevels.Simple : calculation.WeedingLevel;
        MachineMinutesPerMeter = calculation.MachineMinutesPerMeter;
        MachineCostPerMinute = calculation.MachineCostPerMinute;
        // This value and the two cleaning values have private setters that do not rerun Calculate,
        // so the closing Calculate is what applies them.
        WorkshopSurchargePercent = calculation.WorkshopSurchargePercent;
        UseAssembly = calculation.UseAssembly;
        CleaningFlatFee = calculation.CleaningFlatFee;
        CleaningWorkMinutes = calculation.CleaningWorkMinutes;
        Notes = calculation.Notes;
        Calculate();
    }

    /// <summary>
    /// Setting SelectedMaterial to null does not reset the name or prices, because its setter acts
    /// only on non-null values, so they are reset here. Many of these setters each rerun Calculate;
    /// the closing call covers the values restored from settings.
    /// </summary>
    private void ClearEntryFields()
    {
        SelectedMaterial = null;
        MaterialName = "";
        RollWidthCm = 0;
        WidthMm = 0;
        HeightMm = 0;
        Quantity = 1;
        PurchasePricePerM = 0;
        SellingPricePerM = 0;
        WorkHours = 0;
        HourlyRate = 65;
        TravelCost = 0;
        LoadGlobalCostDefaults();
        UseTransferFilm = false;
        TransferFilmPricePerSqm = 0;
        WeedingLevel = WeedingLevels.Simple;
        MachineMinutesPerMeter = 0;
        MachineCostPerMinute = 0;
        Notes = "";
        Calculate();
    }

    /// <summary>
    /// Reads the settings again on each call, and switches assembly off with the other defaults.
    /// </summary>
    private void LoadGlobalCostDefaults()
    {
        var settings = SettingsService.Load();
        WorkshopSurchargePercent = settings.WorkshopSurchargePercent;
        CleaningFlatFee = settings.CleaningFlatFee;
        CleaningWorkMinutes = settings.CleaningWorkMinutes;
        UseAssembly = false;
    }

    /// <summary>
    /// Deletes by id and clears both the selection and the edited calculation. The reload then has
    /// no id to keep, so it selects the first remaining calculation, or none.
    /// </summary>
    private void DeleteSelected()
    {
        if (SelectedCalculation == null)
        {
            StatusText = LanguageManager.GetString("MaterialCalcStatusSelectCalculation");
            return;
        }
        DatabaseService.DeleteMaterialCalculation(SelectedCalculation.Id);
        SelectedCalculation = null;
        editedCalculation = null;
        Load(SearchText);
        StatusText = LanguageManager.GetString("MaterialCalcStatusDeleted");
    }
}
