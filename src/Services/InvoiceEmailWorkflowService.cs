/*
 * Builds everything needed to email an invoice or a payment reminder. Prepare reloads the invoice
 * through the compliance step, loads settings, finds the customer, renders the PDF attachment and,
 * for plain invoices, optionally adds an e-invoice before asking the template service for a draft.
 * ResolveCustomer first follows a sales-order link in the database to an offer's customer, then
 * falls back to matching the invoice's customer name against company names. A missing customer or
 * email address stops preparation with an exception, while a failed e-invoice export is only
 * logged.
 */
using ZalriTia.Models;

namespace ZalriTia.Services;

public static class InvoiceEmailWorkflowService
{
    public static InvoiceEmailPreparation Prepare(Invoice selectedInvoice, bool paymentReminder = false)
    {
        ArgumentNullException.ThrowIfNull(selectedInvoice);
        // Only the Id of the passed invoice is used; every later step works on the invoice
        // returned by the compliance step.
        Invoice invoice = InvoiceComplianceService.PrepareForEmail(selectedInvoice.Id);
        AppSettingItem settings = SettingsService.Load();
        Customer customer = ResolveCustomer(invoice) ?? throw new InvalidOperationException("EMAIL_CUSTOMER_NOT_FOUND");
        if (string.IsNullOrWhiteSpace(customer.Email)) throw new InvalidOperationException("EMAIL_RECIPIENT_MISSING");
        // The attachment label differs between reminder and invoice, and the invoice number is
        // passed along with it.
        string attachment = EmailAttachmentService.Prepare(PdfService.ExportInvoice(invoice, null), paymentReminder ? "Zahlungserinnerung" : "Rechnung", invoice.InvoiceNumber);
        List<string> attachments = [attachment];
        // Reminders never get an e-invoice, whatever the setting says.
        if (!paymentReminder && settings.AttachEInvoiceToInvoiceEmail)
        {
            try
            {
                EInvoiceExportResult export = EInvoiceService.Export(invoice, settings.DefaultEInvoiceFormat);
                // The PDF form of the export is preferred, and the XML file is used when there is
                // none.
                attachments.Add(export.PdfFile ?? export.XmlFile);
            }
            catch (Exception ex)
            {
                // Any export exception is swallowed after logging, so the email is still prepared
                // with only the PDF.
                ErrorLogService.Write("Optionaler E-Rechnungs-Anhang konnte nicht erstellt werden", ex);
            }
        }
        // The reminder draft gets only the single PDF path, while the invoice draft gets the whole
        // attachment list.
        DocumentEmailDraft draft = paymentReminder
            ? DocumentEmailTemplateService.CreatePaymentReminderDraft(settings, invoice, customer, attachment)
            : DocumentEmailTemplateService.CreateDraft(settings, DocumentEmailType.Invoice, invoice.InvoiceNumber, customer, attachments.ToArray());
        return new InvoiceEmailPreparation(invoice, customer, settings, draft);
    }

    public static Customer? ResolveCustomer(Invoice invoice)
    {
        IReadOnlyList<Customer> customers = CustomerRepository.GetCustomers("");
        int linkedCustomerId = ResolveLinkedCustomerId(invoice);
        if (linkedCustomerId > 0)
        {
            // A linked id with no matching customer in the list falls through to the name match
            // below.
            Customer? linkedCustomer = customers.FirstOrDefault(customer => customer.Id == linkedCustomerId);
            if (linkedCustomer is not null) return linkedCustomer;
        }
        // Names are trimmed and compared case-insensitively, with null treated as empty, so " nord
        // bau " matches "Nord Bau"; the first match wins, and null is returned if nothing matches.
        string company = (invoice.CustomerName ?? "").Trim();
        return customers.FirstOrDefault(customer => string.Equals((customer.CompanyName ?? "").Trim(), company, StringComparison.OrdinalIgnoreCase));
    }

    private static int ResolveLinkedCustomerId(Invoice invoice)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        // Finds a sales order linked to this invoice or to its original invoice, preferring the
        // direct link through the ORDER BY. The LEFT JOIN and COALESCE turn an order without an
        // offer into 0.
        command.CommandText = """
            SELECT COALESCE(o.CustomerId,0)
            FROM SalesOrderInvoiceLinks link
            JOIN SalesOrders salesOrder ON salesOrder.Id=link.SalesOrderId
            LEFT JOIN Offers o ON o.Id=salesOrder.OfferId
            WHERE link.InvoiceId=$InvoiceId OR link.InvoiceId=$OriginalInvoiceId
            ORDER BY CASE WHEN link.InvoiceId=$InvoiceId THEN 0 ELSE 1 END
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$InvoiceId", invoice.Id);
        command.Parameters.AddWithValue("$OriginalInvoiceId", invoice.OriginalInvoiceId);
        object? value = command.ExecuteScalar();
        // No row and a NULL value both map to 0, which ResolveCustomer treats as no link.
        return value is null or DBNull ? 0 : Convert.ToInt32(value);
    }
}
