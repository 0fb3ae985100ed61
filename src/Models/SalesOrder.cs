/*
 * Holds a sales order linked to an offer and a project, with totals, vehicle and scheduling data,
 * lifecycle timestamps and line items. Read-only properties localize the status and email state,
 * build a one-line label of order number, customer, date and title, and report whether an invoice
 * number is set.
 */
using ZalriTia.Services;

namespace ZalriTia.Models;

public class SalesOrder
{
    public int Id { get; set; }
    public string OrderNumber { get; set; } = "";
    public int ProjectId { get; set; }
    public int OfferId { get; set; }
    public string OfferNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CustomerNumber { get; set; } = "";
    public string Title { get; set; } = "";
    public string ServiceType { get; set; } = "";

    public decimal MaterialCost { get; set; }
    public decimal WorkHours { get; set; }
    public decimal HourlyRate { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>
    /// Uses the same rule as offers: NetAmount is the amount after discount, so net 450 with
    /// discount 50 gives a base of 500 for the percentage.
    /// </summary>
    public decimal DiscountPercent =>
        MoneyMath.CalculateDiscountPercent(NetAmount + DiscountAmount, DiscountAmount);
    public decimal NetAmount { get; set; }
    public decimal VatRate { get; set; } = 19;
    public decimal GrossAmount { get; set; }

    /// <summary>
    /// New orders start with the Confirmed code from SalesOrderStatusCodes.
    /// </summary>
    public string Status { get; set; } = SalesOrderStatusCodes.Confirmed;
    public bool HideItemsTable { get; set; }
    public string OrderDate { get; set; } = "";
    public string DueDate { get; set; } = "";
    public string ProductionDate { get; set; } = "";
    public string VehicleModel { get; set; } = "";
    public string LicensePlate { get; set; } = "";
    public string VehicleColor { get; set; } = "";
    public string Notes { get; set; } = "";
    public string IntroductionText { get; set; } = "";
    public string ClosingText { get; set; } = "";
    public string ProductionStartedAt { get; set; } = "";
    public string ReadyAt { get; set; } = "";
    public string CompletedAt { get; set; } = "";
    public string CancelledAt { get; set; } = "";
    public string InvoiceNumber { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string EmailSentAt { get; set; } = "";
    public string EmailStatusDisplay =>
        string.IsNullOrWhiteSpace(EmailSentAt)
        ? LanguageManager.GetString("DocumentEmailNotSent")
        : LanguageManager.GetString("DocumentEmailSentStatus");
    /// <summary>
    /// Defaults to true, so a newly constructed order stays locked until something sets this to
    /// false.
    /// </summary>
    public bool IsLocked { get; set; } = true;

    public string StatusDisplay => LanguageManager.GetString(
        SalesOrderStatusCodes.ResourceKey(Status));
    public string DisplayName => OrderNumber + " - " + Title;
    public string InvoiceSelectionDisplay
    {
        get
        {
            // The customer number is prefixed only when present, and the date segment is dropped
            // when blank. For example, order "A-1", customer number "K-7", name "Test", no date
            // and title "Wrap" give "A-1 · K-7 · Test · Wrap".
            var customer = string.IsNullOrWhiteSpace(CustomerNumber)
                ? CustomerName
                : CustomerNumber + " · " + CustomerName;
            var orderDate = string.IsNullOrWhiteSpace(OrderDate) ? "" : " · " + OrderDate;
            return $"{OrderNumber} · {customer}{orderDate} · {Title}";
        }
    }
    /// <summary>
    /// Only a non-blank invoice number counts, so whitespace alone does not mark the order as
    /// invoiced.
    /// </summary>
    public bool HasInvoice => !string.IsNullOrWhiteSpace(InvoiceNumber);

    public List<SalesOrderItem> Items { get; set; } = new();
}
