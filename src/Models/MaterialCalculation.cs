/*
 * Holds one saved material calculation: the job's size and roll choice, the computed areas,
 * lengths, times and costs, and the resulting totals, profit and margin. Apart from
 * ProjectDisplay, every member is a plain settable property. Nothing here recalculates the derived
 * figures, so the code that fills them has to keep them consistent with the inputs. The Services
 * import supplies the WeedingLevels default.
 */
using ZalriTia.Services;

namespace ZalriTia.Models;

public class MaterialCalculation
{
    public int Id { get; set; }
    public string CalculationNumber { get; set; } = "";
    public int ProjectId { get; set; }
    public string CustomerName { get; set; } = "";
    public string ProjectTitle { get; set; } = "";
    public string MaterialName { get; set; } = "";
    /// <summary>
    /// Roll width is kept in centimetres while the piece sizes below are in millimetres, so any fit
    /// or area work has to convert one of them before comparing.
    /// </summary>
    public decimal RollWidthCm { get; set; }
    public decimal WidthMm { get; set; }
    public decimal HeightMm { get; set; }
    /// <summary>
    /// Defaults to one piece, so a new calculation counts a single item rather than zero.
    /// </summary>
    public int Quantity { get; set; } = 1;

    public decimal AreaSqm { get; set; }
    public decimal GrossAreaSqm { get; set; }
    public decimal RequiredLengthM { get; set; }
    public decimal WasteSqm { get; set; }
    public int MaterialRollWidthId { get; set; }
    public bool IsRotated { get; set; }
    public bool UseTransferFilm { get; set; }
    public decimal TransferFilmPricePerSqm { get; set; }
    public decimal TransferFilmCost { get; set; }

    public decimal WeedingMinutesPerSqm { get; set; }
    public decimal WeedingTimeMinutes { get; set; }
    public decimal TotalWorkHours { get; set; }
    /// <summary>
    /// Starts at WeedingLevels.Simple rather than an empty string.
    /// </summary>
    public string WeedingLevel { get; set; } = WeedingLevels.Simple;
    public decimal MachineMinutesPerMeter { get; set; }
    public decimal MachineCostPerMinute { get; set; }
    public decimal MachineRuntimeMinutes { get; set; }
    public decimal MachineCost { get; set; }
    public decimal WorkshopSurchargePercent { get; set; }
    public decimal WorkshopSurchargeCost { get; set; }
    public bool UseAssembly { get; set; }
    public decimal CleaningFlatFee { get; set; }
    public decimal CleaningCost { get; set; }
    public decimal CleaningWorkMinutes { get; set; }
    public decimal AppliedCleaningWorkMinutes { get; set; }

    public decimal PurchasePricePerM { get; set; }
    public decimal SellingPricePerM { get; set; }

    public decimal MaterialCost { get; set; }
    public decimal SellingPrice { get; set; }

    public decimal WorkHours { get; set; }
    public decimal HourlyRate { get; set; }

    public decimal TravelCost { get; set; }
    public decimal TotalCost { get; set; }
    public decimal TotalSelling { get; set; }

    public decimal Profit { get; set; }
    public decimal MarginPercent { get; set; }

    public string ProjectDisplay
    {
        get
        {
            // A blank or whitespace-only title falls back to the number. For example, ProjectId 42
            // with title " " shows "Projekt-ID 42".
            if (!string.IsNullOrWhiteSpace(ProjectTitle))
            {
                return ProjectTitle;
            }

            return $"Projekt-ID {ProjectId}";
        }
    }

    public string StockWarning { get; set; } = "";
    public string Notes { get; set; } = "";
    public string CreatedAt { get; set; } = "";
}
