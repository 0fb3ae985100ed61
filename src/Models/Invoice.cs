using ZalriTia.Services;

namespace ZalriTia.Models;

/// <summary>
/// Invoice header with its line items; amounts follow the items through
/// InvoiceComplianceService.Recalculate, dates are stored as text like on SalesOrder.
/// </summary>
public class Invoice
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public string InvoiceNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Title { get; set; } = "";
    public string ServiceType { get; set; } = "";
    public decimal NetAmount { get; set; }
    public decimal VatRate { get; set; } = 19;
    public decimal GrossAmount { get; set; }
    /// <summary>
    /// One of the InvoiceStatusCodes values.
    /// </summary>
    public string Status { get; set; } = InvoiceStatusCodes.Open;
    public string StatusDisplay => LanguageManager.GetString(InvoiceStatusCodes.ResourceKey(Status));
    public string DueDate { get; set; } = "";
    public string Notes { get; set; } = "";
    public string IntroductionText { get; set; } = "";
    public string ClosingText { get; set; } = "";
    public bool HideItemsTable { get; set; }
    /// <summary>
    /// One of the InvoiceTypeCodes values.
    /// </summary>
    public string InvoiceType { get; set; } = InvoiceTypeCodes.Standard;
    public int SourceSalesOrderId { get; set; }
    public string CancellationReason { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public bool IsLocked { get; set; }
    public string LockedAt { get; set; } = "";
    public string PrintedAt { get; set; } = "";
    public bool IsCancellation { get; set; }
    public int OriginalInvoiceId { get; set; }
    public string CancellationInvoiceNumber { get; set; } = "";

    public List<InvoiceItem> Items { get; set; } = new();
}
