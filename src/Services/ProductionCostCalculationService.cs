/*
 * Turns job measurements and rates into weeding time, machine runtime and cost figures in a single
 * pure call. Negative inputs count as zero, and the result object carries both the intermediate
 * minutes and the derived costs.
 */
namespace ZalriTia.Services;

/// <summary>
/// Immutable carrier for one calculation; every value is set once through init accessors in
/// Calculate.
/// </summary>
public sealed class ProductionCostResult
{
    public decimal TransferFilmCost { get; init; }
    public decimal WeedingMinutesPerSqm { get; init; }
    public decimal WeedingTimeMinutes { get; init; }
    public decimal TotalWorkHours { get; init; }
    public decimal MachineRuntimeMinutes { get; init; }
    public decimal MachineCost { get; init; }
    public decimal WorkshopSurchargePercent { get; init; }
    public decimal WorkshopSurchargeCost { get; init; }
    public decimal CleaningCost { get; init; }
    public decimal AppliedCleaningWorkMinutes { get; init; }
}

public static class ProductionCostCalculationService
{
    public static ProductionCostResult Calculate(
        decimal grossAreaSqm,
        decimal netAreaSqm,
        decimal requiredLengthM,
        decimal baseWorkHours,
        bool useTransferFilm,
        decimal transferFilmPricePerSqm,
        string weedingLevel,
        decimal machineMinutesPerMeter,
        decimal machineCostPerMinute,
        decimal baseMaterialCost = 0m,
        decimal workshopSurchargePercent = 0m,
        bool useAssembly = false,
        decimal cleaningFlatFee = 0m,
        decimal cleaningWorkMinutes = 0m)
    {
        // Any level other than Complex or Medium falls back to 5 minutes per square metre, and so
        // does a null or misspelled level.
        var minutesPerSqm = weedingLevel switch
        {
            WeedingLevels.Complex => 60m,
            WeedingLevels.Medium => 20m,
            _ => 5m
        };

        // Weeding time comes from the net area, for example 2 square metres at Medium gives 2 × 20
        // = 40 minutes.
        var weedingMinutes = Math.Max(0m, netAreaSqm) * minutesPerSqm;
        var machineMinutes = Math.Max(0m, requiredLengthM) * Math.Max(0m, machineMinutesPerMeter);
        // Transfer film is priced on the gross area, not the net area used for weeding, and costs
        // nothing when the film is not used.
        var transferCost = useTransferFilm ? Math.Max(0m, grossAreaSqm) * Math.Max(0m, transferFilmPricePerSqm) : 0m;
        var surcharge = Math.Max(0m, workshopSurchargePercent);
        // The surcharge applies only to material plus transfer film, not to machine or labour
        // cost, for example (100 + 20) × 10 / 100 = 12.
        var surchargeCost = ((Math.Max(0m, baseMaterialCost) + transferCost) * surcharge) / 100m;
        // The cleaning fee and cleaning minutes count only when assembly is selected, and are
        // otherwise forced to zero whatever was passed.
        var cleaningCost = useAssembly ? Math.Max(0m, cleaningFlatFee) : 0m;
        var appliedCleaningWorkMinutes = useAssembly ? Math.Max(0m, cleaningWorkMinutes) : 0m;

        // Total hours add weeding and cleaning minutes to the base hours, for example 1.5 + (40 +
        // 20) / 60 = 2.5.
        return new ProductionCostResult
        {
            TransferFilmCost = transferCost,
            WeedingMinutesPerSqm = minutesPerSqm,
            WeedingTimeMinutes = weedingMinutes,
            TotalWorkHours = Math.Max(0m, baseWorkHours) + ((weedingMinutes + appliedCleaningWorkMinutes) / 60m),
            MachineRuntimeMinutes = machineMinutes,
            MachineCost = machineMinutes * Math.Max(0m, machineCostPerMinute),
            WorkshopSurchargePercent = surcharge,
            WorkshopSurchargeCost = surchargeCost,
            CleaningCost = cleaningCost,
            AppliedCleaningWorkMinutes = appliedCleaningWorkMinutes
        };
    }
}
