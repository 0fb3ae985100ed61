/*
 * Chooses the roll that needs the least gross material for a cut size and quantity, trying each
 * roll with the piece laid both ways. Calculate clamps the inputs, computes the net area, and
 * builds two candidates per roll through CreateCandidate. It keeps only candidates whose
 * across-roll side fits the roll width and orders them by gross area, then by roll width, then
 * unrotated first. When the material is null or no roll fits, the result has no roll and zero
 * gross area, length and waste, which HasFittingRoll reports.
 */
using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Calculates material requirements for roll-based print media.
///
/// The net rectangle is the real cut size of a product. The gross material
/// area is calculated from the smallest roll that fits that rectangle in
/// either orientation. All dimensions are entered in millimetres and the
/// roll width in centimetres, matching the existing material database model.
/// </summary>
public static class RollMaterialCalculationService
{
    public static RollMaterialCalculationResult Calculate(MaterialItem material, decimal netWidthMm, decimal netHeightMm, int quantity)
    {
        // A quantity of zero or less is treated as 1, and negative dimensions as 0.
        var safeQuantity = quantity <= 0 ? 1 : quantity;
        var safeWidthMm = netWidthMm < 0 ? 0 : netWidthMm;
        var safeHeightMm = netHeightMm < 0 ? 0 : netHeightMm;
        var netWidthM = safeWidthMm / 1000m;
        var netHeightM = safeHeightMm / 1000m;
        var netAreaSqm = netWidthM * netHeightM * safeQuantity;

        // A null material leaves candidates null, so selected is null and the result falls back to
        // zeros; because false sorts before true, an unrotated layout wins when area and roll
        // width tie.
        var candidates = material?.RollWidths
            .SelectMany(roll => new[]
            {
                CreateCandidate(roll, safeWidthMm, safeHeightMm, safeQuantity, isRotated: false),
                CreateCandidate(roll, safeHeightMm, safeWidthMm, safeQuantity, isRotated: true)
            })
            .Where(candidate => candidate.Fits)
            .OrderBy(candidate => candidate.GrossAreaSqm)
            .ThenBy(candidate => candidate.Roll.WidthCm)
            .ThenBy(candidate => candidate.IsRotated)
            .ToList();

        var selected = candidates?.FirstOrDefault();
        var roll = selected?.Roll;
        var requiredLengthM = selected?.RequiredLengthM ?? 0m;
        var grossAreaSqm = selected?.GrossAreaSqm ?? 0m;

        // Waste is clamped at zero so it is never negative.
        return new RollMaterialCalculationResult
        {
            SelectedRollWidth = roll,
            NetAreaSqm = netAreaSqm,
            GrossAreaSqm = grossAreaSqm,
            RequiredLengthM = requiredLengthM,
            IsRotated = selected?.IsRotated ?? false,
            WasteSqm = grossAreaSqm > netAreaSqm ? grossAreaSqm - netAreaSqm : 0m
        };
    }

    /// <summary>
    /// Pieces are laid one after another along the roll, so length is feed length times quantity.
    /// For 600 by 400 mm, quantity 2, on a 50 cm roll, only the rotated layout fits (40 cm across):
    /// the length is 1.2 m and the gross area 0.6 sqm. On a 137 cm roll unrotated, the length is
    /// 0.8 m and the gross area 1.096 sqm, so the 50 cm roll is chosen, with 0.12 sqm waste against
    /// 0.48 net.
    /// </summary>
    private static RollCandidate CreateCandidate(
        MaterialRollWidth roll,
        decimal acrossRollMm,
        decimal feedLengthMm,
        int quantity,
        bool isRotated)
    {
        var requiredLengthM = feedLengthMm / 1000m * quantity;
        return new RollCandidate
        {
            Roll = roll,
            Fits = acrossRollMm / 10m <= roll.WidthCm,
            RequiredLengthM = requiredLengthM,
            GrossAreaSqm = roll.WidthCm / 100m * requiredLengthM,
            IsRotated = isRotated
        };
    }

    private sealed class RollCandidate
    {
        public bool Fits { get; init; }
        public decimal RequiredLengthM { get; init; }
        public decimal GrossAreaSqm { get; init; }
        public bool IsRotated { get; init; }
        public MaterialRollWidth Roll { get; init; } = new();
    }
}

public sealed class RollMaterialCalculationResult
{
    public MaterialRollWidth? SelectedRollWidth { get; init; }
    public decimal NetAreaSqm { get; init; }
    public decimal GrossAreaSqm { get; init; }
    public decimal RequiredLengthM { get; init; }
    public decimal WasteSqm { get; init; }
    public bool IsRotated { get; init; }

    public bool HasFittingRoll => SelectedRollWidth is not null;
}
