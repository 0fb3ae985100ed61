/*
 * Defines the status and priority strings that are stored for production tasks, and maps any
 * stored value onto one of them. The resource-key methods normalize first, so each input, known or
 * not, yields exactly one display key.
 */
namespace ZalriTia.Services;

/// <summary>
/// Stable persisted task classifications.
/// </summary>
public static class ProductionTaskCodes
{
    /// <summary>
    /// These values are stored, so changing one would stop existing records from matching it.
    /// </summary>
    public const string StatusPlanned = "Planned";
    public const string StatusInProgress = "InProgress";
    public const string StatusBlocked = "Blocked";
    public const string StatusCompleted = "Completed";

    public const string PriorityLow = "Low";
    public const string PriorityNormal = "Normal";
    public const string PriorityHigh = "High";
    public const string PriorityUrgent = "Urgent";

    /// <summary>
    /// Matching is exact and case-sensitive, so null, "inprogress" or any unknown text becomes
    /// Planned.
    /// </summary>
    public static string NormalizeStatus(string? value)
        => value switch
        {
            StatusInProgress => StatusInProgress,
            StatusBlocked => StatusBlocked,
            StatusCompleted => StatusCompleted,
            _ => StatusPlanned
        };

    /// <summary>
    /// Anything other than Low, High or Urgent, including null, becomes Normal.
    /// </summary>
    public static string NormalizePriority(string? value)
        => value switch
        {
            PriorityLow => PriorityLow,
            PriorityHigh => PriorityHigh,
            PriorityUrgent => PriorityUrgent,
            _ => PriorityNormal
        };

    /// <summary>
    /// Because the value is normalized first, an unrecognized status gets the Planned key instead
    /// of having no key at all.
    /// </summary>
    public static string StatusResourceKey(string value)
        => NormalizeStatus(value) switch
        {
            StatusInProgress => "ProductionStatusInProgress",
            StatusBlocked => "ProductionStatusBlocked",
            StatusCompleted => "ProductionStatusCompleted",
            _ => "ProductionStatusPlanned"
        };

    public static string PriorityResourceKey(string value)
        => NormalizePriority(value) switch
        {
            PriorityLow => "ProductionPriorityLow",
            PriorityHigh => "ProductionPriorityHigh",
            PriorityUrgent => "ProductionPriorityUrgent",
            _ => "ProductionPriorityNormal"
        };
}
