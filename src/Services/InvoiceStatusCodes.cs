/*
 * Defines the canonical invoice status strings and maps status text in several spellings onto
 * them. Normalize trims and compares case-insensitively against each status's accepted spellings,
 * and unrecognized input, including null and empty, becomes Open. ResourceKey builds on Normalize
 * to pick a display resource key, while LocksInvoice checks only the canonical names without
 * trimming.
 */
namespace ZalriTia.Services;

public static class InvoiceStatusCodes
{
    public const string Open = "Open";
    public const string Finalized = "Finalized";
    public const string Printed = "Printed";
    public const string Paid = "Paid";
    public const string Cancellation = "Cancellation";

    /// <summary>
    /// Every status except Open locks. For example, "paid" returns true, but " Paid" and "Bezahlt"
    /// return false unless they are passed through Normalize first.
    /// </summary>
    public static bool LocksInvoice(string? status)
        => string.Equals(status, Finalized, StringComparison.OrdinalIgnoreCase)
        || string.Equals(status, Printed, StringComparison.OrdinalIgnoreCase)
        || string.Equals(status, Paid, StringComparison.OrdinalIgnoreCase)
        || string.Equals(status, Cancellation, StringComparison.OrdinalIgnoreCase);

    public static string Normalize(string? status)
    {
        // Null becomes empty, which matches no list and ends at Open.
        string value = (status ?? "").Trim();
        if (value.Equals(Finalized, StringComparison.OrdinalIgnoreCase)
            || value.Equals("Finalisiert", StringComparison.OrdinalIgnoreCase)
            || value.Equals(Finalized, StringComparison.OrdinalIgnoreCase)
            || value.Equals("Finalisé", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Finalizzato", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Kesinleştirildi", StringComparison.OrdinalIgnoreCase))
            return Finalized;
        if (value.Equals(Printed, StringComparison.OrdinalIgnoreCase)
            || value.Equals("Gedruckt", StringComparison.OrdinalIgnoreCase)
            || value.Equals(Printed, StringComparison.OrdinalIgnoreCase)
            || value.Equals("Imprimé", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Stampato", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Yazdırıldı", StringComparison.OrdinalIgnoreCase))
            return Printed;
        if (value.Equals(Paid, StringComparison.OrdinalIgnoreCase) || value.Equals("Bezahlt", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Payé", StringComparison.OrdinalIgnoreCase) || value.Equals("Pagato", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Ödendi", StringComparison.OrdinalIgnoreCase))
            return Paid;

        // Cancellation accepts only its canonical name and "Stornorechnung".
        if (value.Equals(Cancellation, StringComparison.OrdinalIgnoreCase) || value.Equals("Stornorechnung", StringComparison.OrdinalIgnoreCase))
            return Cancellation;

        // Anything not listed above, including the literal "Open", ends here.
        return Open;
    }

    /// <summary>
    /// Example: " bezahlt " normalizes to Paid and gives "InvoicesStatusPaid"; null gives
    /// "InvoicesStatusOpen".
    /// </summary>
    public static string ResourceKey(string? status)
        => Normalize(status) switch
        {
            Finalized => "InvoicesStatusFinalized",
            Printed => "InvoicesStatusPrinted",
            Paid => "InvoicesStatusPaid",
            Cancellation => "InvoicesStatusCancellation",
            _ => "InvoicesStatusOpen"
        };
}
