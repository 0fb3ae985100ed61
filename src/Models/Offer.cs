/*
 * Holds an offer's recipient data, amounts, texts and line items, and adds read-only properties
 * that turn stored codes and timestamps into localized text. NetAmount counts as the amount after
 * discount, so the discount percentage is measured against NetAmount plus DiscountAmount.
 */
using System.Globalization;
using ZalriTia.Services;

namespace ZalriTia.Models;

public class Offer
{
    public int Id { get; set; }
    public string OfferNumber { get; set; } = "";
    public int ProjectId { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string RecipientContact { get; set; } = "";
    public string RecipientStreet { get; set; } = "";
    public string RecipientZipCode { get; set; } = "";
    public string RecipientCity { get; set; } = "";
    public string RecipientCountry { get; set; } = "";
    public string RecipientEmail { get; set; } = "";
    public string RecipientPhone { get; set; } = "";
    public string Title { get; set; } = "";
    public string ServiceType { get; set; } = "";
    public decimal MaterialCost { get; set; }
    public decimal WorkHours { get; set; }
    public decimal HourlyRate { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>
    /// Rebuilds the pre-discount base as NetAmount + DiscountAmount. For example, net 900 with
    /// discount 100 passes a base of 1000 and the 100 discount to MoneyMath.
    /// </summary>
    public decimal DiscountPercent =>
        MoneyMath.CalculateDiscountPercent(NetAmount + DiscountAmount, DiscountAmount);
    public decimal NetAmount { get; set; }
    public decimal VatRate { get; set; } = 19;
    public decimal GrossAmount { get; set; }
    public string Status { get; set; } = "Entwurf";
    public bool HideItemsTable { get; set; }
    public string IntroductionText { get; set; } = "";
    public string ClosingText { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string EmailSentAt { get; set; } = "";
    public string EmailStatusDisplay =>
        string.IsNullOrWhiteSpace(EmailSentAt)
        ? LanguageManager.GetString("DocumentEmailNotSent")
        : LanguageManager.GetString("DocumentEmailSentStatus");
    /// <summary>
    /// Only the code "Sent", in any letter case, is translated; every other status is shown exactly
    /// as stored.
    /// </summary>
    public string StatusDisplay =>
        string.Equals(Status, "Sent", StringComparison.OrdinalIgnoreCase)
            ? LanguageManager.GetString("DocumentEmailSentStatus")
            : Status;
    /// <summary>
    /// Parses CreatedAt only in this exact invariant pattern and prints its date in the current
    /// culture's short date format. Text in any other shape is returned unchanged instead of
    /// failing.
    /// </summary>
    public string CreatedDateDisplay =>
        DateTime.TryParseExact(
            CreatedAt,
            "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var parsed)
            ? parsed.ToString("d", LanguageManager.CurrentCulture)
            : CreatedAt;
    public string DisplayName => OfferNumber + " - " + Title;

    public List<OfferItem> Items { get; set; } = new();
}
