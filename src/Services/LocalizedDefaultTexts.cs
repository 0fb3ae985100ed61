namespace ZalriTia.Services;

/// <summary>
/// Sprachbezogene Standardtexte und Betreffzeilen für Dokumente/E-Mails.
/// </summary>
public sealed record LocalizedDefaultTexts(
    string DesignOrderText,
    string PrepaymentText,
    string PartialInvoiceText,
    string OfferEmailSubject,
    string OfferEmailBody,
    string OrderConfirmationEmailSubject,
    string OrderConfirmationEmailBody,
    string InvoiceEmailSubject,
    string InvoiceEmailBody,
    string PaymentReminderEmailSubject,
    string PaymentReminderEmailBody);
