namespace ZalriTia.Services;

/// <summary>
/// Stored invoice type values are these fixed codes.
/// </summary>
public static class InvoiceTypeCodes
{
    public const string Standard = "Standard";
    public const string Final = "Final";
    public const string Partial = "Partial";
    public const string Prepayment = "Prepayment";
    public const string Cancellation = "Cancellation";

    /// <summary>
    /// Maps a code to its fixed spelling, ignoring case and surrounding spaces; null, empty and
    /// unknown values become Standard.
    /// </summary>
    public static string Normalize(string? invoiceType)
    {
        string value = (invoiceType ?? "").Trim();
        foreach (var code in new[] { Final, Partial, Prepayment, Cancellation })
            if (value.Equals(code, StringComparison.OrdinalIgnoreCase))
                return code;
        return Standard;
    }
}
