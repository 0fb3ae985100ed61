/*
 * Maps stored sales-order status strings onto five known codes, and maps those codes to the
 * resource keys used to look up their display text. ResourceKey normalizes its input first, so
 * every input yields a key.
 */
using System.Data.Common;
using ZalriTia.Models;
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services;

public static class SalesOrderStatusCodes
{
    public const string Confirmed = "Confirmed";
    public const string InProduction = "InProduction";
    public const string ReadyForInstallation = "ReadyForInstallation";
    public const string Completed = "Completed";
    public const string Cancelled = "Cancelled";

    /// <summary>
    /// Matching is exact and case-sensitive, so null, empty, "completed" or any unknown string all
    /// become Confirmed.
    /// </summary>
    public static string Normalize(string? status)
    {
        return status switch
        {
            InProduction => InProduction,
            ReadyForInstallation => ReadyForInstallation,
            Completed => Completed,
            Cancelled => Cancelled,
            _ => Confirmed
        };
    }

    /// <summary>
    /// For example, null and "bogus" both give SalesOrdersStatusConfirmed.
    /// </summary>
    public static string ResourceKey(string? status)
    {
        return Normalize(status) switch
        {
            InProduction => "SalesOrdersStatusInProduction",
            ReadyForInstallation => "SalesOrdersStatusReadyForInstallation",
            Completed => "SalesOrdersStatusCompleted",
            Cancelled => "SalesOrdersStatusCancelled",
            _ => "SalesOrdersStatusConfirmed"
        };
    }
}
