/*
 * Workflow documents such as design fees, prepayment requests, partial and final invoices each
 * carry a type code, a status code, amounts and invoice lines. Type and status are plain strings
 * matched against the constants classes, and unknown values are shown exactly as stored. Payment
 * state comes from PaidAmount measured against GrossAmount with a half-cent tolerance. The action
 * flags combine that state with the status and the global demo mode.
 */
using ZalriTia.Services;

namespace ZalriTia.Models;

public static class WorkflowDocumentTypeCodes
{
    /// <summary>
    /// nameof makes each code equal its constant's own name, so stored values read DesignFee,
    /// PrepaymentRequest and so on.
    /// </summary>
    public const string DesignFee = nameof(DesignFee);
    public const string PrepaymentRequest = nameof(PrepaymentRequest);
    public const string PartialInvoice = nameof(PartialInvoice);
    public const string FinalInvoice = nameof(FinalInvoice);
}

public static class WorkflowDocumentStatusCodes
{
    public const string Open = nameof(Open);
    public const string PartiallyPaid = nameof(PartiallyPaid);
    public const string Paid = nameof(Paid);
    public const string Applied = nameof(Applied);
    public const string Cancelled = nameof(Cancelled);
}

public sealed class WorkflowDocument
{
    public int Id { get; set; }
    public int SalesOrderId { get; set; }
    public int ProjectId { get; set; }
    public int InvoiceId { get; set; }
    public string DocumentType { get; set; } = "";
    public string DocumentNumber { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal NetAmount { get; set; }
    public decimal VatRate { get; set; } = 19m;
    public decimal GrossAmount { get; set; }
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// Defaults to 3 included corrections, with further changes marked chargeable by the next
    /// property.
    /// </summary>
    public int IncludedCorrections { get; set; } = 3;
    public bool AdditionalChangesChargeable { get; set; } = true;
    public string Status { get; set; } = WorkflowDocumentStatusCodes.Open;
    public string CreatedAt { get; set; } = "";
    public string PaidAt { get; set; } = "";
    public int AppliedToWorkflowDocumentId { get; set; }
    public string SalesOrderNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string EmailSentAt { get; set; } = "";
    public List<InvoiceItem> Items { get; set; } = new();
    /// <summary>
    /// Never negative: a payment of 120 against a gross of 100 gives 0, not -20.
    /// </summary>
    public decimal OpenAmount => Math.Max(0m, GrossAmount - PaidAmount);
    /// <summary>
    /// Half-cent tolerance: with a gross of 100.00, a payment of 99.995 already counts as paid,
    /// while 99.99 does not.
    /// </summary>
    public bool IsPaid => PaidAmount + 0.005m >= GrossAmount;
    public bool IsApplied => AppliedToWorkflowDocumentId > 0;
    /// <summary>
    /// Refused in demo mode, once the document counts as paid, and when it is cancelled.
    /// </summary>
    public bool CanRecordPayment => !DemoModeService.IsDemoMode && !IsPaid && Status != WorkflowDocumentStatusCodes.Cancelled;
    /// <summary>
    /// Refused only for documents whose status is already Cancelled or Applied.
    /// </summary>
    public bool CanCancel => Status != WorkflowDocumentStatusCodes.Cancelled && Status != WorkflowDocumentStatusCodes.Applied;
    public string TypeDisplay => DocumentType switch
    {
        WorkflowDocumentTypeCodes.DesignFee => LanguageManager.GetString("WorkflowTypeDesignFee"),
        WorkflowDocumentTypeCodes.PrepaymentRequest => LanguageManager.GetString("WorkflowTypePrepayment"),
        WorkflowDocumentTypeCodes.PartialInvoice => LanguageManager.GetString("WorkflowTypePartialInvoice"),
        WorkflowDocumentTypeCodes.FinalInvoice => LanguageManager.GetString("WorkflowTypeFinalInvoice"),
        _ => DocumentType
    };
    /// <summary>
    /// Prepayment, partial and final invoices always show their localized type name, while design
    /// fees and unknown types show the stored Title.
    /// </summary>
    public string TitleDisplay => DocumentType switch
    {
        WorkflowDocumentTypeCodes.PrepaymentRequest => TypeDisplay,
        WorkflowDocumentTypeCodes.PartialInvoice => TypeDisplay,
        WorkflowDocumentTypeCodes.FinalInvoice => TypeDisplay,
        _ => Title
    };
    public string StatusDisplay => Status switch
    {
        WorkflowDocumentStatusCodes.Open => LanguageManager.GetString("WorkflowStatusOpen"),
        WorkflowDocumentStatusCodes.PartiallyPaid => LanguageManager.GetString("WorkflowStatusPartiallyPaid"),
        WorkflowDocumentStatusCodes.Paid => LanguageManager.GetString("WorkflowStatusPaid"),
        WorkflowDocumentStatusCodes.Applied => LanguageManager.GetString("WorkflowStatusApplied"),
        WorkflowDocumentStatusCodes.Cancelled => LanguageManager.GetString("WorkflowStatusCancelled"),
        _ => Status
    };
    /// <summary>
    /// Any non-blank EmailSentAt counts as sent, whatever text it holds.
    /// </summary>
    public string EmailStatusDisplay => !string.IsNullOrWhiteSpace(EmailSentAt) ? LanguageManager.GetString("DocumentEmailSentStatus") : LanguageManager.GetString("DocumentEmailNotSent");
}
