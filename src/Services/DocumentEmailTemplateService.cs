/*
 * Builds e-mail drafts for business documents from the subject and body templates held in the
 * settings object. CreateDraft picks a template pair by document type. Replace then fills in the
 * salutation, document number and customer name placeholders, each accepted in several language
 * spellings and matched case-insensitively. DynamicSalutation uses NormalizeSalutation and
 * LastName to choose a personal greeting and falls back to GenericSalutation.
 * CreatePaymentReminderDraft calls CreateDraft first, then runs a second pass for the invoice date
 * and gross amount tokens, which the first pass leaves untouched.
 */
using ZalriTia.Models;

namespace ZalriTia.Services;

public static class DocumentEmailTemplateService
{
    /// <summary>
    /// Any document type other than the three named cases uses the invoice templates, so Invoice is
    /// handled by the default arm rather than by its own case. Both customer and settings must be
    /// non-null, or the method throws before any template is read.
    /// </summary>
    public static DocumentEmailDraft CreateDraft(AppSettingItem settings, DocumentEmailType documentType, string documentNumber, Customer customer, params string[] attachments)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(customer);
        var (subject, body) = documentType switch
        {
            DocumentEmailType.Offer => (settings.OfferEmailSubject, settings.OfferEmailBody),
            DocumentEmailType.OrderConfirmation => (settings.OrderConfirmationEmailSubject, settings.OrderConfirmationEmailBody),
            DocumentEmailType.PaymentReminder => (settings.PaymentReminderEmailSubject, settings.PaymentReminderEmailBody),
            _ => (settings.InvoiceEmailSubject, settings.InvoiceEmailBody)
        };
        // Bcc is empty unless AutomaticBccToSender is set; in that case it is the SMTP sender
        // address, or settings.Email when that address is blank. Blank or whitespace attachment
        // paths are dropped, so a caller can pass "" for a document that has no file.
        return new()
        {
            Recipient = customer.Email ?? "",
            Bcc = settings.AutomaticBccToSender ? string.IsNullOrWhiteSpace(settings.SmtpFromAddress) ? settings.Email : settings.SmtpFromAddress : "",
            Subject = Replace(subject, documentNumber, customer, settings.LanguageCode),
            Body = Replace(body, documentNumber, customer, settings.LanguageCode),
            Attachments = [.. attachments.Where(path => !string.IsNullOrWhiteSpace(path))]
        };
    }

    /// <summary>
    /// The date is inserted as the raw CreatedAt string, while the amount is passed through
    /// CurrencyService.Format first. Because these tokens are replaced only after CreateDraft, a
    /// reminder template can mix number, salutation, date and amount placeholders freely.
    /// </summary>
    public static DocumentEmailDraft CreatePaymentReminderDraft(AppSettingItem settings, Invoice invoice, Customer customer, string attachment)
    {
        var draft = CreateDraft(settings, DocumentEmailType.PaymentReminder, invoice.InvoiceNumber, customer, attachment);
        var amount = CurrencyService.Format(invoice.GrossAmount);
        draft.Subject = draft.Subject
            .Replace("[Rechnungsdatum]", invoice.CreatedAt, StringComparison.OrdinalIgnoreCase)
            .Replace("[InvoiceDate]", invoice.CreatedAt, StringComparison.OrdinalIgnoreCase)
            .Replace("[FaturaTarihi]", invoice.CreatedAt, StringComparison.OrdinalIgnoreCase)
            .Replace("[DateFacture]", invoice.CreatedAt, StringComparison.OrdinalIgnoreCase)
            .Replace("[DataFattura]", invoice.CreatedAt, StringComparison.OrdinalIgnoreCase)
            .Replace("[Bruttobetrag]", amount, StringComparison.OrdinalIgnoreCase)
            .Replace("[GrossAmount]", amount, StringComparison.OrdinalIgnoreCase)
            .Replace("[BrütTutar]", amount, StringComparison.OrdinalIgnoreCase)
            .Replace("[MontantBrut]", amount, StringComparison.OrdinalIgnoreCase)
            .Replace("[ImportoLordo]", amount, StringComparison.OrdinalIgnoreCase);
        draft.Body = draft.Body
            .Replace("[Rechnungsdatum]", invoice.CreatedAt, StringComparison.OrdinalIgnoreCase)
            .Replace("[InvoiceDate]", invoice.CreatedAt, StringComparison.OrdinalIgnoreCase)
            .Replace("[FaturaTarihi]", invoice.CreatedAt, StringComparison.OrdinalIgnoreCase)
            .Replace("[DateFacture]", invoice.CreatedAt, StringComparison.OrdinalIgnoreCase)
            .Replace("[DataFattura]", invoice.CreatedAt, StringComparison.OrdinalIgnoreCase)
            .Replace("[Bruttobetrag]", amount, StringComparison.OrdinalIgnoreCase)
            .Replace("[GrossAmount]", amount, StringComparison.OrdinalIgnoreCase)
            .Replace("[BrütTutar]", amount, StringComparison.OrdinalIgnoreCase)
            .Replace("[MontantBrut]", amount, StringComparison.OrdinalIgnoreCase)
            .Replace("[ImportoLordo]", amount, StringComparison.OrdinalIgnoreCase);
        return draft;
    }

    /// <summary>
    /// Returns a personal greeting only when the contact person yields a last name and the
    /// salutation normalizes to Ms or Mr; otherwise it returns the generic greeting for the
    /// language. For example, salutation "Frau", contact "A. Example" and language "en" give "Dear
    /// Ms Example". A null or unrecognized language code falls back to the German wording.
    /// </summary>
    public static string DynamicSalutation(Customer customer, string languageCode)
    {
        ArgumentNullException.ThrowIfNull(customer);
        var salutation = NormalizeSalutation(customer.Salutation);
        var lastName = LastName(customer.ContactPerson);
        if (string.IsNullOrWhiteSpace(lastName) || salutation == "Company") return GenericSalutation(languageCode);
        return (languageCode ?? "de").ToLowerInvariant() switch
        {
            "en" => salutation == "Ms" ? "Dear Ms " + lastName : "Dear Mr " + lastName,
            "tr" => salutation == "Ms" ? "Sayın Bayan " + lastName : "Sayın Bay " + lastName,
            "fr" => salutation == "Ms" ? "Madame " + lastName : "Monsieur " + lastName,
            "it" => salutation == "Ms" ? "Gentile Sig.ra " + lastName : "Gentile Sig. " + lastName,
            _ => salutation == "Ms" ? "Sehr geehrte Frau " + lastName : "Sehr geehrter Herr " + lastName
        };
    }

    /// <summary>
    /// Trims and lowercases the value, then maps the salutation words of several languages onto Ms,
    /// Mr or Company. Anything unrecognized, including null or empty input, becomes Company, which
    /// makes DynamicSalutation use the generic greeting.
    /// </summary>
    public static string NormalizeSalutation(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "frau" or "ms" or "mrs" or "madame" or "signora" or "bayan" => "Ms",
        "herr" or "mr" or "bay" or "signor" or "monsieur" => "Mr",
        "sirket" or "şirket" or "company" or "azienda" or "firma" or "entreprise" => "Company",
        _ => "Company"
    };

    /// <summary>
    /// Every number placeholder receives the same documentNumber, whether it names an offer, an
    /// order or an invoice, so a template copied between document types still fills correctly. A
    /// null template yields an empty string. {CustomerName} is filled with the company name, not
    /// the contact person. The salutation is computed on each call, so a single draft computes it
    /// twice.
    /// </summary>
    private static string Replace(string template, string documentNumber, Customer customer, string languageCode)
    {
        var dynamicSalutation = DynamicSalutation(customer, languageCode);
        return (template ?? "")
            .Replace("[Anrede_Dynamisch]", dynamicSalutation, StringComparison.OrdinalIgnoreCase)
            .Replace("[Dynamic_Salutation]", dynamicSalutation, StringComparison.OrdinalIgnoreCase)
            .Replace("[Dinamik_Hitap]", dynamicSalutation, StringComparison.OrdinalIgnoreCase)
            .Replace("[Civilite_Dynamique]", dynamicSalutation, StringComparison.OrdinalIgnoreCase)
            .Replace("[Saluto_Dinamico]", dynamicSalutation, StringComparison.OrdinalIgnoreCase)
            .Replace("[Angebotsnummer]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[QuotationNumber]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[TeklifNumarası]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[NumeroDevis]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[NumeroOfferta]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[Auftragsnummer]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[OrderNumber]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[SiparişNumarası]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[NumeroCommande]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[NumeroOrdine]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[Rechnungsnummer]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[InvoiceNumber]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[FaturaNumarası]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[NumeroFacture]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("[NumeroFattura]", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("{OfferNumber}", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("{OrderNumber}", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("{InvoiceNumber}", documentNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("{CustomerName}", customer.CompanyName ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the last whitespace-separated token and trims commas and semicolons from both of its
    /// ends; for example, "A. Example;" gives "Example". Null, empty or whitespace-only input gives
    /// "".
    /// </summary>
    private static string LastName(string? contactPerson)
    {
        var segments = (contactPerson ?? "").Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        return segments.Length == 0 ? "" : segments[^1].Trim([',', ';']);
    }

    /// <summary>
    /// A null or unknown language code gives the German greeting.
    /// </summary>
    private static string GenericSalutation(string languageCode) => (languageCode ?? "de").ToLowerInvariant() switch
    {
        "en" => "Dear Sir or Madam",
        "tr" => "Sayın Yetkili",
        "fr" => "Madame, Monsieur",
        "it" => "Gentili Signore e Signori",
        _ => "Sehr geehrte Damen und Herren"
    };
}
