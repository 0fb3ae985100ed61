/*
 * Plain data classes for sales documents: order, invoice and offer lines, e-mail drafts and their
 * send history, and schedule appointments with the options they can be linked to. Line totals are
 * get-only properties computed through MoneyMath.RoundMoney, so they always follow the current
 * quantity and price. InvoiceItem takes every field of SalesOrderItem, while OfferItem builds on
 * OfferTemplateItem.
 */
using ZalriTia.Services;

namespace ZalriTia.Models;

public class SalesOrderItem
{
    public int    Id           { get; set; }
    public int    SalesOrderId { get; set; }
    public int    Position     { get; set; }
    public string Description  { get; set; } = "";
    public string Unit         { get; set; } = "";
    /// <summary>
    /// Defaults to one, so a new line gets a non-zero total as soon as UnitPrice is set.
    /// </summary>
    public decimal Quantity    { get; set; } = 1;
    public decimal UnitPrice   { get; set; }
    /// <summary>
    /// The default rate is held as 19, not as a fraction such as 0.19.
    /// </summary>
    public decimal VatRate     { get; set; } = 19;
    /// <summary>
    /// Recomputed on every read: for example, 3 × 12.345 gives 37.035 before RoundMoney brings it
    /// to money precision.
    /// </summary>
    public decimal Total       => MoneyMath.RoundMoney(Quantity * UnitPrice);
}

/// <summary>
/// An invoice line: the shape of an order line, with InvoiceId; NetTotal is the rounded line net.
/// </summary>
public class InvoiceItem : SalesOrderItem
{
    public int    InvoiceId    { get; set; }
    /// <summary>
    /// Same value as Total under a second name, so both always agree.
    /// </summary>
    public decimal NetTotal    => Total;
}

/// <summary>
/// An offer line: the shape of a template line, with OfferId.
/// </summary>
public class OfferItem : OfferTemplateItem
{
    public int OfferId { get; set; }
}

public enum DocumentEmailType
{
    Offer,
    OrderConfirmation,
    Invoice,
    PaymentReminder
}

/// <summary>
/// An e-mail before sending; the compose window edits it in place.
/// </summary>
public class DocumentEmailDraft
{
    public string Recipient { get; set; } = "";
    public string Cc { get; set; } = "";
    public string Bcc { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>
    /// Starts as an empty list rather than null, so callers can add attachments without a null
    /// check.
    /// </summary>
    public List<string> Attachments { get; set; } = new();
}

public class DocumentEmailHistoryItem
{
    public string DocumentType { get; set; } = "";
    public int DocumentId { get; set; }
    public int CustomerId { get; set; }
    public string DocumentNumber { get; set; } = "";
    public string Recipient { get; set; } = "";
    public string Subject { get; set; } = "";
    /// <summary>
    /// Already formatted as local time for display.
    /// </summary>
    public string SentAt { get; set; } = "";
}

public class ScheduleItem
{
    public int    Id             { get; set; }
    public int    ProjectId      { get; set; }
    public int    LinkedOrderId  { get; set; }
    public string LinkedOrderNumber { get; set; } = "";
    public string AppointmentDate { get; set; } = "";
    public string StartTime      { get; set; } = "";
    public string EndTime        { get; set; } = "";
    public string CustomerName    { get; set; } = "";
    public string ProjectTitle    { get; set; } = "";
    public string AppointmentType { get; set; } = "Montage";
    public string InstallerName   { get; set; } = "";
    public string Vehicle         { get; set; } = "";
    public string Location        { get; set; } = "";
    public string Status          { get; set; } = "Geplant";
    public string Notes           { get; set; } = "";
    public string CreatedAt       { get; set; } = "";
    /// <summary>
    /// Trim only strips the outer spaces. With no date or time the text becomes "- Title", and with
    /// no title it ends in " -".
    /// </summary>
    public string DisplayName     => $"{AppointmentDate} {StartTime} - {ProjectTitle}".Trim();
}

public sealed class ScheduleLinkOption
{
    public int    ProjectId       { get; init; }
    public int    OrderId         { get; init; }
    public string ReferenceNumber { get; init; } = "";
    public string CustomerName    { get; init; } = "";
    public string ProjectTitle    { get; init; } = "";
    public string Description     { get; init; } = "";
    public string DisplayName     { get; init; } = "";
    /// <summary>
    /// An option counts as an order link only when OrderId is positive; zero or negative means it
    /// is not treated as an order.
    /// </summary>
    public bool   IsOrder         => OrderId > 0;
}
