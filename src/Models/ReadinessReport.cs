using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriTia.Models;

/// <summary>
/// Aggregates readiness checks for display.
/// </summary>
public sealed class ReadinessReport(IReadOnlyList<ReadinessCheckItem> checks)
{
    public IReadOnlyList<ReadinessCheckItem> Checks { get; } = checks;
    public int PassedCount => Checks.Count(item => item.Passed);
    public int TotalCount => Checks.Count;
    /// <summary>
    /// An empty list is never ready, even though All would return true for it.
    /// </summary>
    public bool IsReady => Checks.Count > 0 && Checks.All(item => item.Passed);
}

/// <summary>
/// One readiness check: its code, the group it is shown in, and whether it passed.
/// </summary>
public sealed record ReadinessCheckItem(string Code, string Category, bool Passed);
