/*
 * Manages the billing documents attached to a sales order: design fees, prepayment requests,
 * partial invoices and one final invoice. They are stored in SQLite tables for documents, their
 * line items and the payments recorded against them. Creation goes through CreateDocument, which
 * inserts a document and its prepared lines in one transaction. Partial and final invoices get an
 * official Invoice from InvoiceComplianceService right away, while design fees and prepayment
 * requests get theirs in AddPayment once payments cover them. CreateFinalInvoice turns paid,
 * unapplied documents into credits and marks them Applied, and CancelDocument releases them again.
 * Money is read back from the cents columns, and a document's paid amount is the sum of its
 * payment rows.
 */
using System.Globalization;
using ZalriTia.Models;
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services;

/// <summary>
/// Each call opens its own connection. Each public method reaches EnsureSchema, directly or through
/// GetDocuments or CreateDocument, before it reads or writes the workflow tables. Schema setup
/// therefore runs again on every call and has to stay repeatable.
/// </summary>
public static class DocumentWorkflowService
{
    /// <summary>
    /// Setup is repeatable because the CREATE statements use IF NOT EXISTS and the later columns go
    /// through TryAddColumn, so an existing database is left as it is. DatabaseService.Initialize
    /// runs first, and the legacy number repair runs last, after this connection is closed.
    /// </summary>
    public static void EnsureSchema()
    {
        DatabaseService.Initialize();
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using (var command = connection.CreateCommand())
        {
            // The unique index on DocumentNumber makes any insert or update that repeats a number
            // fail. Money is kept both as REAL and as integer cents, and Map reads only the cents
            // columns. Only the item table declares ON DELETE CASCADE toward its document.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS WorkflowDocuments (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    SalesOrderId INTEGER NOT NULL,
                    ProjectId INTEGER NOT NULL DEFAULT 0,
                    InvoiceId INTEGER NOT NULL DEFAULT 0,
                    AppliedToWorkflowDocumentId INTEGER NOT NULL DEFAULT 0,
                    DocumentType TEXT NOT NULL,
                    DocumentNumber TEXT NOT NULL,
                    Title TEXT NOT NULL,
                    Description TEXT NOT NULL DEFAULT '',
                    NetAmount REAL NOT NULL DEFAULT 0,
                    NetAmountCents INTEGER NOT NULL DEFAULT 0,
                    VatRate REAL NOT NULL DEFAULT 19,
                    GrossAmount REAL NOT NULL DEFAULT 0,
                    GrossAmountCents INTEGER NOT NULL DEFAULT 0,
                    IncludedCorrections INTEGER NOT NULL DEFAULT 3,
                    AdditionalChangesChargeable INTEGER NOT NULL DEFAULT 1,
                    Status TEXT NOT NULL DEFAULT 'Open',
                    CreatedAt TEXT NOT NULL,
                    PaidAt TEXT NOT NULL DEFAULT '',
                    FOREIGN KEY (SalesOrderId) REFERENCES SalesOrders(Id)
                );
                CREATE TABLE IF NOT EXISTS WorkflowPayments (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    WorkflowDocumentId INTEGER NOT NULL,
                    Amount REAL NOT NULL,
                    AmountCents INTEGER NOT NULL DEFAULT 0,
                    PaymentDate TEXT NOT NULL,
                    PaymentMethod TEXT NOT NULL DEFAULT '',
                    Reference TEXT NOT NULL DEFAULT '',
                    CreatedAt TEXT NOT NULL,
                    FOREIGN KEY (WorkflowDocumentId) REFERENCES WorkflowDocuments(Id)
                );
                CREATE TABLE IF NOT EXISTS WorkflowDocumentItems (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    WorkflowDocumentId INTEGER NOT NULL,
                    Position INTEGER NOT NULL,
                    Description TEXT NOT NULL DEFAULT '',
                    Unit TEXT NOT NULL DEFAULT '',
                    Quantity REAL NOT NULL DEFAULT 1,
                    UnitPriceCents INTEGER NOT NULL DEFAULT 0,
                    VatRate REAL NOT NULL DEFAULT 19,
                    FOREIGN KEY (WorkflowDocumentId) REFERENCES WorkflowDocuments(Id)
                        ON DELETE CASCADE
                );
                CREATE UNIQUE INDEX IF NOT EXISTS UX_WorkflowDocuments_Number
                    ON WorkflowDocuments(DocumentNumber);
                CREATE INDEX IF NOT EXISTS IX_WorkflowDocuments_Order
                    ON WorkflowDocuments(SalesOrderId,Id);
                CREATE INDEX IF NOT EXISTS IX_WorkflowPayments_Document
                    ON WorkflowPayments(WorkflowDocumentId,Id);
                CREATE INDEX IF NOT EXISTS IX_WorkflowDocumentItems_Document
                    ON WorkflowDocumentItems(WorkflowDocumentId,Position,Id);
                """;
            command.ExecuteNonQuery();
        }
        // These two columns are added outside CREATE TABLE because a table that already exists
        // would not receive them from IF NOT EXISTS. TryAddColumn ignores only the
        // duplicate-column error, so the second and later runs pass.
        TryAddColumn(connection,
            "ALTER TABLE WorkflowDocuments ADD COLUMN CancellationReason TEXT NOT NULL DEFAULT '';");
        TryAddColumn(connection,
            "ALTER TABLE WorkflowDocuments ADD COLUMN CancelledAt TEXT NOT NULL DEFAULT '';");
        connection.Close();

        DatabaseNumberService.RepairLegacyPaymentDocumentNumbers();
    }

    /// <summary>
    /// Returns all documents of one order, newest Id first, each with its item lines loaded.
    /// PaidAmount comes from the SUM of its payment cents, which COALESCE turns into 0 when there
    /// are no payments. An unknown order id gives an empty list.
    /// </summary>
    public static List<WorkflowDocument> GetDocuments(int salesOrderId)
    {
        EnsureSchema();
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
                SELECT d.Id,d.SalesOrderId,d.ProjectId,d.InvoiceId,
                d.AppliedToWorkflowDocumentId,d.DocumentType,d.DocumentNumber,d.Title,
                d.Description,d.NetAmountCents,d.VatRate,d.GrossAmountCents,
                COALESCE((SELECT SUM(p.AmountCents) FROM WorkflowPayments p
                          WHERE p.WorkflowDocumentId=d.Id),0),
                d.IncludedCorrections,d.AdditionalChangesChargeable,d.Status,
                d.CreatedAt,d.PaidAt
                FROM WorkflowDocuments d WHERE d.SalesOrderId=$OrderId
                ORDER BY d.Id DESC;
                """;
        command.Parameters.AddWithValue("$OrderId", salesOrderId);
        var result = new List<WorkflowDocument>();
        using (var reader = command.ExecuteReader())
            while (reader.Read()) result.Add(Map(reader));

        // Items are read only after the reader above is disposed, with one extra query per
        // document on the same open connection.
        foreach (var document in result)
            document.Items = GetDocumentItems(connection, document.Id);

        return result;
    }

    /// <summary>
    /// Lists prepayment requests and partial invoices across all orders. The INNER JOIN adds
    /// columns 18 and 19 (order number and customer name), which Map reads only when present. It
    /// also drops any document whose SalesOrders row is missing.
    /// </summary>
    public static List<WorkflowDocument> GetPaymentDocuments()
    {
        EnsureSchema();
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
                SELECT d.Id,d.SalesOrderId,d.ProjectId,d.InvoiceId,
                d.AppliedToWorkflowDocumentId,d.DocumentType,d.DocumentNumber,d.Title,
                d.Description,d.NetAmountCents,d.VatRate,d.GrossAmountCents,
                COALESCE((SELECT SUM(p.AmountCents) FROM WorkflowPayments p
                          WHERE p.WorkflowDocumentId=d.Id),0),
                d.IncludedCorrections,d.AdditionalChangesChargeable,d.Status,
                d.CreatedAt,d.PaidAt,o.OrderNumber,o.CustomerName
                FROM WorkflowDocuments d
                INNER JOIN SalesOrders o ON o.Id=d.SalesOrderId
                WHERE d.DocumentType IN ('PrepaymentRequest','PartialInvoice')
                ORDER BY d.Id DESC;
                """;

        var result = new List<WorkflowDocument>();
        using (var reader = command.ExecuteReader())
            while (reader.Read()) result.Add(Map(reader));

        foreach (var document in result)
            document.Items = GetDocumentItems(connection, document.Id);

        return result;
    }

    /// <summary>
    /// A blank title or a non-positive net amount is rejected before any database work, and a
    /// negative correction count is stored as 0. No official number is passed, so CreateDocument
    /// generates a DES-prefixed timestamp number. InvoiceId stays 0 until AddPayment sees the
    /// document fully paid.
    /// </summary>
    public static WorkflowDocument CreateDesignFee(
        int salesOrderId, string title, string description,
        decimal netAmount, decimal vatRate, int includedCorrections,
        bool additionalChangesChargeable)
    {
        if (string.IsNullOrWhiteSpace(title) || netAmount <= 0)
            throw new InvalidOperationException("WORKFLOW_INVALID_DESIGN_FEE");

        return CreateDocument(salesOrderId, WorkflowDocumentTypeCodes.DesignFee, "DES", title, description,
            netAmount, vatRate, Math.Max(0, includedCorrections),
            additionalChangesChargeable, 0);
    }

    /// <summary>
    /// The official prepayment invoice number is drawn now and stored as the document number. The
    /// Invoice itself is only created in AddPayment, which reuses that number. Caller items, if
    /// any, are normalized inside CreateDocument.
    /// </summary>
    public static WorkflowDocument CreatePrepaymentRequest(
        int salesOrderId, string description, decimal netAmount, decimal vatRate,
        IEnumerable<InvoiceItem>? items = null)
    {
        if (netAmount <= 0)
            throw new InvalidOperationException("WORKFLOW_INVALID_AMOUNT");

        EnsureSchema();
        var invoiceNumber = DatabaseNumberService.GeneratePrepaymentInvoiceNumber();
        return CreateDocument(salesOrderId, WorkflowDocumentTypeCodes.PrepaymentRequest, "VKA",
            LanguageManager.GetString("WorkflowTypePrepayment"),
            description, netAmount, vatRate, 0, false, 0, invoiceNumber, items: items);
    }

    /// <summary>
    /// Creates the official partial Invoice first, as Finalized with its own generated number, and
    /// then the workflow document pointing at it. Because InvoiceId is set from the start,
    /// AddPayment never builds a second invoice for this document.
    /// </summary>
    public static WorkflowDocument CreatePartialInvoice(
        int salesOrderId, string description, decimal netAmount, decimal vatRate,
        IEnumerable<InvoiceItem>? items = null)
    {
        var order = RequireOrder(salesOrderId);
        // Cancelled partial invoices don't count toward the cap, and a zero or negative amount
        // fails with the same code. The 0.005 tolerance lets rounding differences through: with an
        // order net of 1000 and 600 already invoiced, 400.004 is accepted. A request of 400.01
        // gives 1000.01, which exceeds 1000.005, so it throws.
        var invoicedNet = GetDocuments(salesOrderId)
            .Where(d => d.DocumentType == WorkflowDocumentTypeCodes.PartialInvoice && d.Status != WorkflowDocumentStatusCodes.Cancelled)
            .Sum(d => d.NetAmount);
        if (netAmount <= 0 || invoicedNet + netAmount > order.NetAmount + 0.005m)
            throw new InvalidOperationException("WORKFLOW_PARTIAL_EXCEEDS_ORDER");

        var invoiceNumber = DatabaseNumberService.GeneratePartialInvoiceNumber();
        // Items are prepared once and shared by the invoice and the workflow document.
        // CreateDocument passes them through PrepareDocumentItems again, which renumbers and
        // rounds the same lines.
        var preparedItems = PrepareDocumentItems(order, netAmount, vatRate, items);
        var invoice = CreateOfficialInvoice(order, string.IsNullOrWhiteSpace(description)
                ? LanguageManager.GetString("WorkflowTypePartialInvoice") : description,
            netAmount, vatRate, LanguageManager.GetString("WorkflowTypePartialInvoice")
                + ": " + order.OrderNumber, InvoiceTypeCodes.Partial, InvoiceStatusCodes.Finalized, invoiceNumber, preparedItems);
        return CreateDocument(salesOrderId, WorkflowDocumentTypeCodes.PartialInvoice, "AR",
            LanguageManager.GetString("WorkflowTypePartialInvoice"),
            description, netAmount, vatRate, 0, false, invoice.Id, invoiceNumber,
            items: preparedItems);
    }

    /// <summary>
    /// Records one payment and then recomputes the status from the reloaded sum. The amount must be
    /// positive and at most the open amount plus 0.005; anything else throws before a row is
    /// written.
    /// </summary>
    public static WorkflowDocument AddPayment(
        int workflowDocumentId, decimal amount, string paymentDate,
        string paymentMethod, string reference)
    {
        DemoModeService.EnsureExternalActionAllowed();
        EnsureSchema();
        var document = GetDocument(workflowDocumentId)
            ?? throw new InvalidOperationException("WORKFLOW_DOCUMENT_NOT_FOUND");
        if (amount <= 0 || amount > document.OpenAmount + 0.005m)
            throw new InvalidOperationException("WORKFLOW_INVALID_PAYMENT");

        using (var connection = DatabaseConfiguration.CreateConnection())
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                    INSERT INTO WorkflowPayments
                    (WorkflowDocumentId,Amount,AmountCents,PaymentDate,PaymentMethod,Reference,CreatedAt)
                    VALUES ($DocumentId,$Amount,$AmountCents,$PaymentDate,$Method,$Reference,$CreatedAt);
                    """;
            command.Parameters.AddWithValue("$DocumentId", workflowDocumentId);
            command.Parameters.AddWithValue("$Amount", amount);
            // Both the decimal and its cents are stored, but only AmountCents feeds the SUM that
            // becomes PaidAmount.
            command.Parameters.AddWithValue("$AmountCents", MoneyMath.ToCents(amount));
            // NormalizeDate turns an unparseable date into today, so bad input is not rejected but
            // recorded with today's date.
            command.Parameters.AddWithValue("$PaymentDate", NormalizeDate(paymentDate));
            command.Parameters.AddWithValue("$Method", paymentMethod ?? "");
            command.Parameters.AddWithValue("$Reference", reference ?? "");
            command.Parameters.AddWithValue("$CreatedAt", Now());
            command.ExecuteNonQuery();
        }

        // The document is reloaded so that PaidAmount includes the row just inserted. IsPaid is
        // taken from this fresh copy, not from the one validated above.
        document = GetDocument(workflowDocumentId)!;
        var fullyPaid = document.IsPaid;

        int invoiceId = document.InvoiceId;
        string invoiceNumber = document.DocumentNumber;
        // Design fees and prepayment requests have no invoice until they are fully paid, and this
        // branch creates it once, since InvoiceId is non-zero afterwards. A prepayment becomes a
        // Paid prepayment invoice under its existing number. A design fee becomes a Finalized
        // standard invoice, with an empty number handed to SaveNew.
        if (fullyPaid && invoiceId == 0 &&
            (document.DocumentType == WorkflowDocumentTypeCodes.DesignFee || document.DocumentType == WorkflowDocumentTypeCodes.PrepaymentRequest))
        {
            var order = RequireOrder(document.SalesOrderId);
            var invoice = CreateOfficialInvoice(order, document.Title, document.NetAmount,
                document.VatRate, $"{document.TypeDisplay}: {order.OrderNumber}",
                document.DocumentType == WorkflowDocumentTypeCodes.PrepaymentRequest ? InvoiceTypeCodes.Prepayment : InvoiceTypeCodes.Standard,
                document.DocumentType == WorkflowDocumentTypeCodes.PrepaymentRequest ? InvoiceStatusCodes.Paid : InvoiceStatusCodes.Finalized,
                document.DocumentType == WorkflowDocumentTypeCodes.PrepaymentRequest ? document.DocumentNumber : null,
                document.Items.Count > 0 ? document.Items
                    : PrepareDocumentItems(order, document.NetAmount, document.VatRate, null));
            invoiceId = invoice.Id;
            // The document takes over the saved invoice's number, which for a design fee replaces
            // its DES timestamp number.
            invoiceNumber = invoice.InvoiceNumber;
            if (SettingsService.Load().AutomaticPdfCreation)
                PdfService.ExportInvoice(invoice, null);
        }

        using (var connection = DatabaseConfiguration.CreateConnection())
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Runs after every payment and sets the status to Paid or PartiallyPaid. The CASE
            // overwrites PaidAt only when the document is fully paid, so partial payments leave it
            // unchanged. When no invoice was created, InvoiceId and the number are rewritten with
            // their current values.
            command.CommandText = """
                    UPDATE WorkflowDocuments SET
                    InvoiceId=$InvoiceId,DocumentNumber=$Number,Status=$Status,
                    PaidAt=CASE WHEN $Paid=1 THEN $PaidAt ELSE PaidAt END
                    WHERE Id=$Id;
                    """;
            command.Parameters.AddWithValue("$InvoiceId", invoiceId);
            command.Parameters.AddWithValue("$Number", invoiceNumber);
            command.Parameters.AddWithValue("$Status", fullyPaid ? WorkflowDocumentStatusCodes.Paid : WorkflowDocumentStatusCodes.PartiallyPaid);
            command.Parameters.AddWithValue("$Paid", fullyPaid ? 1 : 0);
            command.Parameters.AddWithValue("$PaidAt", NormalizeDate(paymentDate));
            command.Parameters.AddWithValue("$Id", workflowDocumentId);
            command.ExecuteNonQuery();
        }
        return GetDocument(workflowDocumentId)!;
    }

    /// <summary>
    /// Builds and saves the order's final invoice, and throws if a non-cancelled final invoice
    /// already exists. With AutomaticCreditApplication on, paid documents not yet applied become
    /// credits. They are either listed as negative deduction lines or, when they cover the whole
    /// order net, settle the invoice through a recorded payment.
    /// </summary>
    public static WorkflowDocument CreateFinalInvoice(int salesOrderId)
    {
        var order = RequireOrder(salesOrderId);
        var documents = GetDocuments(salesOrderId);
        if (documents.Any(d => d.DocumentType == WorkflowDocumentTypeCodes.FinalInvoice && d.Status != WorkflowDocumentStatusCodes.Cancelled))
            throw new InvalidOperationException("WORKFLOW_FINAL_ALREADY_EXISTS");

        var settings = SettingsService.Load();
        // Credits are taken only when the setting is on; otherwise the final invoice bills the
        // full order. Cancelled documents, already applied ones and other final invoices are never
        // credits.
        var credits = settings.AutomaticCreditApplication
            ? documents.Where(d => d.IsPaid && !d.IsApplied && d.Status != WorkflowDocumentStatusCodes.Cancelled &&
                d.DocumentType != WorkflowDocumentTypeCodes.FinalInvoice).ToList()
            : new List<WorkflowDocument>();
        var creditTotal = credits.Sum(d => d.NetAmount);
        // Credits above the order net plus 0.005 abort the call before anything is saved.
        if (creditTotal > order.NetAmount + 0.005m)
            throw new InvalidOperationException("WORKFLOW_CREDITS_EXCEED_ORDER");

        // An order net of 1000 with paid credits of 600 and 400 is settled. With only the 600, it
        // is not settled, and the 600 becomes a deduction line. An empty credit list never counts
        // as settled, even for an order net of 0.
        var fullySettled = credits.Count > 0 &&
            creditTotal + 0.005m >= order.NetAmount;
        // One receipt per credit, in the same order as credits, because BuildSettlementNotice
        // pairs them by index.
        var receipts = credits.Select(GetLatestPaymentReceipt).ToList();

        // A settled invoice is saved as Paid from the start; any other is Finalized with a due
        // date from the default payment term.
        var final = new Invoice
        {
            ProjectId = order.ProjectId,
            CustomerName = order.CustomerName,
            Title = $"{LanguageManager.GetString("WorkflowTypeFinalInvoice")} – {order.Title}",
            ServiceType = order.ServiceType,
            VatRate = order.VatRate,
            Status = fullySettled ? InvoiceStatusCodes.Paid : InvoiceStatusCodes.Finalized,
            DueDate = DateTime.Today.AddDays(settings.DefaultPaymentTermDays)
                .ToString("yyyy-MM-dd"),
            Notes = $"{LanguageManager.GetString("WorkflowTypeFinalInvoice")}: {order.OrderNumber}",
            IntroductionText = order.IntroductionText,
            ClosingText = order.ClosingText,
            HideItemsTable = order.HideItemsTable,
            InvoiceType = InvoiceTypeCodes.Final,
            SourceSalesOrderId = order.Id
        };

        // The settlement notice is appended after the order's closing text with a blank line
        // between, or used alone when that text is blank.
        if (fullySettled)
        {
            var settlementNotice = BuildSettlementNotice(credits, receipts);
            final.ClosingText = string.IsNullOrWhiteSpace(final.ClosingText)
                ? settlementNotice
                : final.ClosingText.TrimEnd() + Environment.NewLine + Environment.NewLine
                    + settlementNotice;
        }

        foreach (var item in order.Items)
            final.Items.Add(new InvoiceItem
            {
                Description = item.Description,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                VatRate = item.VatRate
            });
        // An order without lines gets one line carrying NetAmount plus DiscountAmount, the amount
        // before discount, so the gap step below adds the discount back as its own line.
        if (final.Items.Count == 0)
            final.Items.Add(new InvoiceItem
            {
                Description = string.IsNullOrWhiteSpace(order.Title)
                    ? order.ServiceType : order.Title,
                Quantity = 1,
                UnitPrice = MoneyMath.RoundMoney(order.NetAmount + order.DiscountAmount),
                VatRate = order.VatRate
            });

        // gap is what the lines lack to reach the order net. For example, lines summing 1000 with
        // an order net of 900 and a discount of 100 give a gap of -100. Since -100 + 100 = 0 is
        // under 0.01, the adjustment is labeled as the order discount with its percentage. Any
        // other gap of at least 0.005 is labeled as a plain order adjustment.
        var itemsNetTotal = final.Items.Sum(item => item.NetTotal);
        var gap = MoneyMath.RoundMoney(order.NetAmount - itemsNetTotal);
        if (Math.Abs(gap) >= 0.005m)
        {
            var hasRealDiscount = order.DiscountAmount > 0 &&
                Math.Abs(gap + order.DiscountAmount) < 0.01m;
            var discountPercent = MoneyMath.CalculateDiscountPercent(
                itemsNetTotal, order.DiscountAmount);
            // AllocateByVatRate spreads the gap over the order lines' VAT rates, and one
            // adjustment line is added per returned entry. Without order lines, a single source at
            // the items' total and the order VAT rate is used.
            var sourceRates = order.Items
                .Select(item => (Quantity: item.Quantity, UnitPrice: item.UnitPrice,
                    VatRate: item.VatRate))
                .ToArray();
            if (sourceRates.Length == 0)
                sourceRates = [(1m, itemsNetTotal, order.VatRate)];

            foreach (var adjustment in MoneyMath.AllocateByVatRate(sourceRates, gap))
            {
                final.Items.Add(new InvoiceItem
            {
                Description = hasRealDiscount
                    ? LanguageManager.Format("InvoicesFromOrderDiscount",
                        order.OrderNumber, discountPercent)
                    : $"{LanguageManager.GetString("WorkflowOrderAdjustment")} {order.OrderNumber}",
                Quantity = 1,
                UnitPrice = adjustment.UnitPrice,
                VatRate = adjustment.VatRate
            });
            }
        }

        // Each unsettled credit is subtracted as one negative line at its net amount and its own
        // VAT rate. Settled credits appear only in the closing notice.
        if (!fullySettled)
        {
            foreach (var credit in credits)
                final.Items.Add(new InvoiceItem
                {
                    Description = $"{LanguageManager.GetString("WorkflowDeductPrefix")} {credit.TypeDisplay} {credit.DocumentNumber}",
                    Quantity = 1,
                    UnitPrice = -credit.NetAmount,
                    VatRate = credit.VatRate
                });
        }

        // The invoice is saved before the workflow document so that its Id, number and gross can
        // be stored on it. Passing the gross keeps the invoice's own total rather than one
        // computed from the net at the single final.VatRate.
        InvoiceComplianceService.SaveNew(final);
        var document = CreateDocument(salesOrderId, WorkflowDocumentTypeCodes.FinalInvoice, "SR",
            LanguageManager.GetString("WorkflowTypeFinalInvoice"),
            LanguageManager.GetString("WorkflowFinalDescription"), final.NetAmount,
            final.VatRate, 0, false, final.Id, final.InvoiceNumber, final.GrossAmount);

        // This transaction covers only the settlement payment and the credit updates. The document
        // insert has already committed inside CreateDocument.
        using var transactionConnection = DatabaseConfiguration.CreateConnection();
        transactionConnection.Open();
        using var transaction = transactionConnection.BeginTransaction();

        if (fullySettled)
        {
            // PaymentDate strings are compared as text, which orders yyyy-MM-dd values by date.
            // The latest one becomes the settlement date, or today when it is blank.
            var latestReceipt = receipts
                .OrderByDescending(receipt => receipt.PaymentDate)
                .FirstOrDefault();
            string paymentDate = !string.IsNullOrWhiteSpace(latestReceipt.PaymentDate)
                ? latestReceipt.PaymentDate : DateTime.Today.ToString("yyyy-MM-dd");
            // The recorded payment equals the final gross, so the new document's payment sum
            // matches its gross. Its method is the localized applied-credits label, and its
            // reference lists the credit numbers separated by commas.
            using (var creditPayment = transactionConnection.CreateCommand())
            {
                creditPayment.Transaction = transaction;
                creditPayment.CommandText = """
                    INSERT INTO WorkflowPayments
                    (WorkflowDocumentId,Amount,AmountCents,PaymentDate,
                     PaymentMethod,Reference,CreatedAt)
                    VALUES ($DocumentId,$Amount,$AmountCents,$PaymentDate,
                            $Method,$Reference,$CreatedAt);
                    """;
                creditPayment.Parameters.AddWithValue("$DocumentId", document.Id);
                creditPayment.Parameters.AddWithValue("$Amount", final.GrossAmount);
                creditPayment.Parameters.AddWithValue("$AmountCents", MoneyMath.ToCents(final.GrossAmount));
                creditPayment.Parameters.AddWithValue("$PaymentDate", paymentDate);
                creditPayment.Parameters.AddWithValue("$Method",
                    LanguageManager.GetString("WorkflowPaymentMethodAppliedCredits"));
                creditPayment.Parameters.AddWithValue("$Reference",
                    string.Join(", ", credits.Select(credit => credit.DocumentNumber)));
                creditPayment.Parameters.AddWithValue("$CreatedAt", Now());
                creditPayment.ExecuteNonQuery();

                // Marks the final document Paid with the settlement date in the same transaction
                // as the payment row, so neither commits without the other.
                using var paid = transactionConnection.CreateCommand();
                paid.Transaction = transaction;
                paid.CommandText = """
                    UPDATE WorkflowDocuments SET
                    Status='Paid',PaidAt=$PaidAt WHERE Id=$Id;
                    """;
                paid.Parameters.AddWithValue("$PaidAt", paymentDate);
                paid.Parameters.AddWithValue("$Id", document.Id);
                paid.ExecuteNonQuery();
            }
        }

        // Each credit points at the new final document and becomes Applied, which keeps it out of
        // later credit selections until CancelDocument on the final document releases it.
        foreach (var credit in credits)
        {
            using var command = transactionConnection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                    UPDATE WorkflowDocuments SET
                    AppliedToWorkflowDocumentId=$FinalId,Status='Applied' WHERE Id=$Id;
                    """;
            command.Parameters.AddWithValue("$FinalId", document.Id);
            command.Parameters.AddWithValue("$Id", credit.Id);
            command.ExecuteNonQuery();
        }

        transaction.Commit();

        // PDF export runs only after the commit and only when the setting is on; settings are
        // loaded again here.
        if (SettingsService.Load().AutomaticPdfCreation)
            PdfService.ExportInvoice(final, null);
        return document;
    }

    /// <summary>
    /// Builds the same final invoice as CreateFinalInvoice in memory, with a draft number, explicit
    /// positions and Recalculate in place of SaveNew, and writes no rows itself. It does not check
    /// for an existing final invoice or for credits exceeding the order, so it still returns a
    /// preview in those cases. Line logic changed in one method has to be changed in the other for
    /// the preview to match.
    /// </summary>
    public static Invoice BuildFinalInvoicePreview(int salesOrderId)
    {
        var order = RequireOrder(salesOrderId);
        var documents = GetDocuments(salesOrderId);
        var settings = SettingsService.Load();
        var credits = settings.AutomaticCreditApplication
            ? documents.Where(document => document.IsPaid && !document.IsApplied &&
                document.Status != WorkflowDocumentStatusCodes.Cancelled && document.DocumentType != WorkflowDocumentTypeCodes.FinalInvoice).ToList()
            : [];
        var creditTotal = credits.Sum(document => document.NetAmount);
        var fullySettled = credits.Count > 0 && creditTotal + 0.005m >= order.NetAmount;
        var receipts = credits.Select(GetLatestPaymentReceipt).ToList();

        var preview = new Invoice
        {
            ProjectId = order.ProjectId,
            InvoiceNumber = LanguageManager.GetString("DocumentPreviewDraftNumber"),
            CustomerName = order.CustomerName,
            Title = LanguageManager.GetString("WorkflowTypeFinalInvoice") + " - " + order.Title,
            ServiceType = order.ServiceType,
            VatRate = order.VatRate,
            Status = fullySettled ? InvoiceStatusCodes.Paid : InvoiceStatusCodes.Finalized,
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            DueDate = DateTime.Today.AddDays(settings.DefaultPaymentTermDays).ToString("yyyy-MM-dd"),
            Notes = LanguageManager.GetString("WorkflowTypeFinalInvoice") + ": " + order.OrderNumber,
            IntroductionText = order.IntroductionText,
            ClosingText = order.ClosingText,
            HideItemsTable = order.HideItemsTable,
            InvoiceType = InvoiceTypeCodes.Final,
            SourceSalesOrderId = order.Id
        };

        if (fullySettled)
        {
            var settlementNotice = BuildSettlementNotice(credits, receipts);
            preview.ClosingText = string.IsNullOrWhiteSpace(preview.ClosingText)
                ? settlementNotice
                : preview.ClosingText.TrimEnd() + Environment.NewLine + Environment.NewLine
                    + settlementNotice;
        }

        foreach (var item in order.Items)
            preview.Items.Add(new InvoiceItem
            {
                Position = preview.Items.Count + 1,
                Description = item.Description,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                VatRate = item.VatRate
            });
        if (preview.Items.Count == 0)
            preview.Items.Add(new InvoiceItem
            {
                Position = 1,
                Description = string.IsNullOrWhiteSpace(order.Title) ? order.ServiceType : order.Title,
                Quantity = 1,
                UnitPrice = MoneyMath.RoundMoney(order.NetAmount + order.DiscountAmount),
                VatRate = order.VatRate
            });

        var itemsNetTotal = preview.Items.Sum(item => item.NetTotal);
        var gap = MoneyMath.RoundMoney(order.NetAmount - itemsNetTotal);
        if (Math.Abs(gap) >= 0.005m)
        {
            var hasRealDiscount = order.DiscountAmount > 0 &&
                Math.Abs(gap + order.DiscountAmount) < 0.01m;
            var discountPercent = MoneyMath.CalculateDiscountPercent(itemsNetTotal, order.DiscountAmount);
            var sourceRates = order.Items
                .Select(item => (Quantity: item.Quantity, UnitPrice: item.UnitPrice, VatRate: item.VatRate))
                .ToArray();
            if (sourceRates.Length == 0)
                sourceRates = [(1m, itemsNetTotal, order.VatRate)];
            foreach (var adjustment in MoneyMath.AllocateByVatRate(sourceRates, gap))
            {
                preview.Items.Add(new InvoiceItem
                {
                    Position = preview.Items.Count + 1,
                    Description = hasRealDiscount
                        ? LanguageManager.Format("InvoicesFromOrderDiscount",
                            order.OrderNumber, discountPercent)
                        : $"{LanguageManager.GetString("WorkflowOrderAdjustment")} {order.OrderNumber}",
                    Quantity = 1,
                    UnitPrice = adjustment.UnitPrice,
                    VatRate = adjustment.VatRate
                });
            }
        }

        if (!fullySettled)
        {
            foreach (var credit in credits)
            {
                preview.Items.Add(new InvoiceItem
                {
                    Position = preview.Items.Count + 1,
                    Description = LanguageManager.GetString("WorkflowDeductPrefix") + " " +
                        credit.TypeDisplay + " " + credit.DocumentNumber,
                    Quantity = 1,
                    UnitPrice = -credit.NetAmount,
                    VatRate = credit.VatRate
                });
            }
        }

        // Recalculate is used here where CreateFinalInvoice calls SaveNew.
        InvoiceComplianceService.Recalculate(preview);
        return preview;
    }

    /// <summary>
    /// Date, method and reference of one document's most recent payment, used for the settlement
    /// notice and the settlement payment date.
    /// </summary>
    private readonly record struct PaymentReceipt(
        string PaymentDate,
        string PaymentMethod,
        string Reference);

    /// <summary>
    /// Most recent means the highest payment Id, not the latest date. Without a payment row, or
    /// with a NULL date, the document's PaidAt is used. A missing or blank method becomes the
    /// localized transfer label, and a NULL reference becomes an empty string.
    /// </summary>
    private static PaymentReceipt GetLatestPaymentReceipt(WorkflowDocument document)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT PaymentDate,PaymentMethod,Reference
            FROM WorkflowPayments
            WHERE WorkflowDocumentId=$DocumentId
            ORDER BY Id DESC LIMIT 1;
            """;
        command.Parameters.AddWithValue("$DocumentId", document.Id);
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new(reader.IsDBNull(0) ? document.PaidAt : reader.GetString(0),
                reader.IsDBNull(1) || string.IsNullOrWhiteSpace(reader.GetString(1))
                    ? LanguageManager.GetString("WorkflowPaymentMethodTransfer")
                    : reader.GetString(1),
                reader.IsDBNull(2) ? "" : reader.GetString(2))
            : new(document.PaidAt,
                LanguageManager.GetString("WorkflowPaymentMethodTransfer"), "");
    }

    /// <summary>
    /// Produces one header line, then one entry per credit with its method, date and document
    /// number. receipts must be index-aligned with credits and at least as long. A date that parses
    /// under the invariant culture is shown as the current culture's short date; anything else,
    /// such as an empty PaidAt, is shown unchanged.
    /// </summary>
    private static string BuildSettlementNotice(
        IReadOnlyList<WorkflowDocument> credits,
        IReadOnlyList<PaymentReceipt> receipts)
    {
        var lines = new List<string>
        {
            LanguageManager.GetString("WorkflowFinalPaidNotice")
        };
        for (var index = 0; index < credits.Count; index++)
        {
            var receipt = receipts[index];
            var paymentDate = receipt.PaymentDate;
            if (DateTime.TryParse(receipt.PaymentDate,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                paymentDate = parsedDate.ToString("d", LanguageManager.CurrentCulture);
            lines.Add(LanguageManager.Format("WorkflowFinalPaidEntry",
                receipt.PaymentMethod, paymentDate, credits[index].DocumentNumber));
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Checks run in this order: the document exists, the reason is not blank, and CanCancel allows
    /// it. A linked invoice is then cancelled through InvoiceComplianceService unless it already
    /// has a cancellation number, so repeated calls do not create a second cancellation invoice.
    /// </summary>
    public static WorkflowDocument CancelDocument(int workflowDocumentId, string reason)
    {
        EnsureSchema();
        var document = GetDocument(workflowDocumentId)
            ?? throw new InvalidOperationException("WORKFLOW_DOCUMENT_NOT_FOUND");
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("INVOICE_CANCELLATION_REASON_REQUIRED");
        if (!document.CanCancel)
            throw new InvalidOperationException("WORKFLOW_CANCELLATION_NOT_ALLOWED");

        if (document.InvoiceId > 0)
        {
            var linkedInvoice = InvoiceComplianceService.GetInvoice(document.InvoiceId)
                ?? throw new InvalidOperationException("INVOICE_NOT_FOUND");
            if (string.IsNullOrWhiteSpace(linkedInvoice.CancellationInvoiceNumber))
                InvoiceComplianceService.CreateCancellation(linkedInvoice.Id, reason);
        }

        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        // The status guard makes the update match nothing for documents already Cancelled or
        // Applied, and any count other than 1 throws. The stored reason is trimmed, and the time
        // is local.
        command.CommandText = """
            UPDATE WorkflowDocuments SET
                Status='Cancelled',CancellationReason=$Reason,CancelledAt=$CancelledAt
                WHERE Id=$Id AND Status NOT IN ('Cancelled','Applied');
            """;
        command.Parameters.AddWithValue("$Reason", reason.Trim());
        command.Parameters.AddWithValue("$CancelledAt", Now());
        command.Parameters.AddWithValue("$Id", workflowDocumentId);
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("WORKFLOW_CANCELLATION_NOT_ALLOWED");
        // Credits applied to a cancelled final invoice are paid documents again, so the next
        // final invoice deducts them.
        using var release = connection.CreateCommand();
        // Matches no rows when no document was applied to the cancelled one.
        release.CommandText = """
            UPDATE WorkflowDocuments SET
                AppliedToWorkflowDocumentId=0,Status='Paid'
                WHERE AppliedToWorkflowDocumentId=$Id;
            """;
        release.Parameters.AddWithValue("$Id", workflowDocumentId);
        release.ExecuteNonQuery();
        return GetDocument(workflowDocumentId)!;
    }

    /// <summary>
    /// Shared insert for every document type. Gross defaults to the net plus VAT at one rate
    /// through MoneyMath.Calculate. The number is the official one when given, otherwise the prefix
    /// plus a local timestamp. The document row and its items go in one transaction, so a failing
    /// item insert leaves neither behind.
    /// </summary>
    private static WorkflowDocument CreateDocument(
        int salesOrderId, string type, string prefix, string title, string description,
        decimal netAmount, decimal vatRate, int includedCorrections, bool chargeable,
        int invoiceId, string? officialNumber = null, decimal? grossAmount = null,
        IEnumerable<InvoiceItem>? items = null)
    {
        EnsureSchema();
        var order = RequireOrder(salesOrderId);
        var gross = grossAmount ?? MoneyMath.Calculate(
            [(1m, netAmount, vatRate)], 0m).GrossAmount;
        var number = officialNumber ?? GenerateDocumentNumber(prefix);
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The second statement returns the new row id to ExecuteScalar on the same command.
        command.CommandText = """
                INSERT INTO WorkflowDocuments
                (SalesOrderId,ProjectId,InvoiceId,AppliedToWorkflowDocumentId,
                 DocumentType,DocumentNumber,Title,Description,NetAmount,NetAmountCents,VatRate,
                 GrossAmount,GrossAmountCents,IncludedCorrections,AdditionalChangesChargeable,
                 Status,CreatedAt,PaidAt)
                VALUES ($OrderId,$ProjectId,$InvoiceId,0,$Type,$Number,$Title,
                 $Description,$Net,$NetCents,$Vat,$Gross,$GrossCents,$Corrections,$Chargeable,'Open',$CreatedAt,'');
                SELECT last_insert_rowid();
                """;
        command.Parameters.AddWithValue("$OrderId", order.Id);
        command.Parameters.AddWithValue("$ProjectId", order.ProjectId);
        command.Parameters.AddWithValue("$InvoiceId", invoiceId);
        command.Parameters.AddWithValue("$Type", type);
        command.Parameters.AddWithValue("$Number", number);
        command.Parameters.AddWithValue("$Title", title ?? "");
        command.Parameters.AddWithValue("$Description", description ?? "");
        command.Parameters.AddWithValue("$Net", netAmount);
        command.Parameters.AddWithValue("$NetCents", MoneyMath.ToCents(netAmount));
        command.Parameters.AddWithValue("$Vat", vatRate);
        command.Parameters.AddWithValue("$Gross", gross);
        command.Parameters.AddWithValue("$GrossCents", MoneyMath.ToCents(gross));
        command.Parameters.AddWithValue("$Corrections", includedCorrections);
        command.Parameters.AddWithValue("$Chargeable", chargeable ? 1 : 0);
        command.Parameters.AddWithValue("$CreatedAt", Now());
        var id = Convert.ToInt32(command.ExecuteScalar() ?? 0L);
        // Caller items are normalized; without usable ones, lines are derived from the order so
        // that they add up to netAmount.
        foreach (var item in PrepareDocumentItems(order, netAmount, vatRate, items))
        {
            using var itemCommand = connection.CreateCommand();
            itemCommand.Transaction = transaction;
            itemCommand.CommandText = """
                INSERT INTO WorkflowDocumentItems
                    (WorkflowDocumentId,Position,Description,Unit,Quantity,UnitPriceCents,VatRate)
                    VALUES ($DocumentId,$Position,$Description,$Unit,$Quantity,$UnitPriceCents,$VatRate);
                """;
            itemCommand.Parameters.AddWithValue("$DocumentId", id);
            itemCommand.Parameters.AddWithValue("$Position", item.Position);
            itemCommand.Parameters.AddWithValue("$Description", item.Description);
            itemCommand.Parameters.AddWithValue("$Unit", item.Unit);
            itemCommand.Parameters.AddWithValue("$Quantity", item.Quantity);
            itemCommand.Parameters.AddWithValue("$UnitPriceCents", MoneyMath.ToCents(item.UnitPrice));
            itemCommand.Parameters.AddWithValue("$VatRate", item.VatRate);
            itemCommand.ExecuteNonQuery();
        }
        transaction.Commit();
        // The row is re-read so the caller gets cents-based amounts, PaidAmount and items exactly
        // as stored.
        return GetDocument(id)!;
    }

    /// <summary>
    /// Builds an Invoice for one workflow step and returns what InvoiceComplianceService.SaveNew
    /// returns. A null number becomes an empty string. Given items are copied with positions from
    /// 1; with none, a single line of the title, quantity 1 and netAmount at vatRate is used.
    /// </summary>
    private static Invoice CreateOfficialInvoice(
        SalesOrder order, string title, decimal netAmount, decimal vatRate,
        string notes, string invoiceType, string invoiceStatus = InvoiceStatusCodes.Finalized,
        string? invoiceNumber = null, IEnumerable<InvoiceItem>? items = null)
    {
        var invoice = new Invoice
        {
            InvoiceNumber = invoiceNumber ?? "",
            ProjectId = order.ProjectId,
            CustomerName = order.CustomerName,
            Title = title,
            ServiceType = order.ServiceType,
            VatRate = vatRate,
            Status = invoiceStatus,
            DueDate = DateTime.Today.AddDays(
                SettingsService.Load().DefaultPaymentTermDays)
                .ToString("yyyy-MM-dd"),
            Notes = notes,
            InvoiceType = invoiceType,
            SourceSalesOrderId = order.Id
        };
        foreach (var preparedItem in items ?? [])
        {
            invoice.Items.Add(new InvoiceItem
            {
                Position = invoice.Items.Count + 1,
                Description = preparedItem.Description,
                Unit = preparedItem.Unit,
                Quantity = preparedItem.Quantity,
                UnitPrice = preparedItem.UnitPrice,
                VatRate = preparedItem.VatRate
            });
        }
        if (invoice.Items.Count == 0)
            invoice.Items.Add(new InvoiceItem
            {
                Position = 1,
                Description = title,
                Quantity = 1,
                UnitPrice = netAmount,
                VatRate = vatRate
            });
        return InvoiceComplianceService.SaveNew(invoice);
    }

    /// <summary>
    /// Uses the same column list as GetDocuments so that Map reads it the same way, and returns
    /// null when no row has this Id.
    /// </summary>
    private static WorkflowDocument? GetDocument(int id)
    {
        EnsureSchema();
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
                SELECT d.Id,d.SalesOrderId,d.ProjectId,d.InvoiceId,
                d.AppliedToWorkflowDocumentId,d.DocumentType,d.DocumentNumber,d.Title,
                d.Description,d.NetAmountCents,d.VatRate,d.GrossAmountCents,
                COALESCE((SELECT SUM(p.AmountCents) FROM WorkflowPayments p
                          WHERE p.WorkflowDocumentId=d.Id),0),
                d.IncludedCorrections,d.AdditionalChangesChargeable,d.Status,
                d.CreatedAt,d.PaidAt FROM WorkflowDocuments d WHERE d.Id=$Id;
                """;
        command.Parameters.AddWithValue("$Id", id);
        WorkflowDocument? document;
        using (var reader = command.ExecuteReader())
            document = reader.Read() ? Map(reader) : null;
        if (document != null)
            document.Items = GetDocumentItems(connection, document.Id);
        return document;
    }

    /// <summary>
    /// Returns lines in Position order, with Id breaking ties. Quantity and VAT come back as
    /// doubles and are converted to decimal, while the price comes from the cents column.
    /// </summary>
    private static List<InvoiceItem> GetDocumentItems(SqliteConnection connection, int workflowDocumentId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id,Position,Description,Unit,Quantity,
                UnitPriceCents,VatRate FROM WorkflowDocumentItems
                WHERE WorkflowDocumentId=$DocumentId ORDER BY Position,Id;
            """;
        command.Parameters.AddWithValue("$DocumentId", workflowDocumentId);
        using var reader = command.ExecuteReader();
        var result = new List<InvoiceItem>();
        while (reader.Read())
        {
            result.Add(new InvoiceItem
            {
                Id = reader.GetInt32(0),
                Position = reader.GetInt32(1),
                Description = reader.GetString(2),
                Unit = reader.GetString(3),
                Quantity = Convert.ToDecimal(reader.GetDouble(4)),
                UnitPrice = MoneyMath.FromCents(reader.GetInt64(5)),
                VatRate = Convert.ToDecimal(reader.GetDouble(6))
            });
        }
        return result;
    }

    /// <summary>
    /// Builds the lines stored for a document. Supplied lines with a description win: they are
    /// trimmed and renumbered from 1 after blank ones are dropped. A quantity of 0 or less becomes
    /// 1, and prices are rounded but not scaled to targetNet. Otherwise targetNet is split over the
    /// order lines.
    /// </summary>
    private static List<InvoiceItem> PrepareDocumentItems(
        SalesOrder order, decimal targetNet, decimal vatRate,
        IEnumerable<InvoiceItem>? suppliedItems)
    {
        var items = suppliedItems?
            .Where(item => !string.IsNullOrWhiteSpace(item.Description))
            .Select((item, index) => new InvoiceItem
            {
                Position = index + 1,
                Description = item.Description.Trim(),
                Unit = item.Unit,
                Quantity = item.Quantity <= 0 ? 1 : item.Quantity,
                UnitPrice = MoneyMath.RoundMoney(item.UnitPrice),
                VatRate = item.VatRate
            }).ToList() ?? [];
        if (items.Count > 0) return items;

        var orderItems = order.Items
            .Where(item => !string.IsNullOrWhiteSpace(item.Description))
            .ToList();
        var orderTotal = MoneyMath.RoundMoney(orderItems.Sum(item => item.Total));
        // With no usable order lines, or an order total of 0 or less, a single line carries the
        // whole target. It is named after the order title, or the service type when the title is
        // blank.
        if (orderItems.Count == 0 || orderTotal <= 0)
            return [new InvoiceItem
            {
                Position = 1,
                Description = string.IsNullOrWhiteSpace(order.Title)
                    ? order.ServiceType : order.Title,
                Quantity = 1,
                UnitPrice = MoneyMath.RoundMoney(targetNet),
                VatRate = vatRate
            }];

        var result = new List<InvoiceItem>();
        decimal allocated = 0m;
        // Each line gets targetNet in proportion to its share of the order total, rounded. The
        // last line takes whatever remains, so the lines add up to targetNet exactly. For example,
        // a target of 500 over lines of 300 and 700 gives 500*300/1000 = 150, then 500 - 150 =
        // 350. Every line has quantity 1 and keeps its own VAT rate.
        for (int index = 0; index < orderItems.Count; index++)
        {
            var sourceItem = orderItems[index];
            var allocatedNet = index == orderItems.Count - 1
                ? MoneyMath.RoundMoney(targetNet - allocated)
                : MoneyMath.RoundMoney(targetNet * sourceItem.Total / orderTotal);
            allocated += allocatedNet;
            result.Add(new InvoiceItem
            {
                Position = index + 1,
                Description = sourceItem.Description,
                Unit = sourceItem.Unit,
                Quantity = 1,
                UnitPrice = allocatedNet,
                VatRate = sourceItem.VatRate
            });
        }
        return result;
    }

    /// <summary>
    /// Column positions must match the SELECT lists in GetDocuments, GetPaymentDocuments and
    /// GetDocument. Amounts come from the cents columns, not the REAL ones. Columns 18 and 19 exist
    /// only in the payment-document query and default to empty strings.
    /// </summary>
    private static WorkflowDocument Map(SqliteDataReader reader)
        => new()
        {
            Id = reader.GetInt32(0),
            SalesOrderId = reader.GetInt32(1),
            ProjectId = reader.GetInt32(2),
            InvoiceId = reader.GetInt32(3),
            AppliedToWorkflowDocumentId = reader.GetInt32(4),
            DocumentType = reader.GetString(5),
            DocumentNumber = reader.GetString(6),
            Title = reader.GetString(7),
            Description = reader.GetString(8),
            NetAmount = MoneyMath.FromCents(reader.GetInt64(9)),
            VatRate = Convert.ToDecimal(reader.GetDouble(10)),
            GrossAmount = MoneyMath.FromCents(reader.GetInt64(11)),
            PaidAmount = MoneyMath.FromCents(reader.GetInt64(12)),
            IncludedCorrections = reader.GetInt32(13),
            AdditionalChangesChargeable = reader.GetInt32(14) == 1,
            Status = reader.GetString(15),
            CreatedAt = reader.GetString(16),
            PaidAt = reader.GetString(17),
            SalesOrderNumber = reader.FieldCount > 18 && !reader.IsDBNull(18)
                ? reader.GetString(18) : "",
            CustomerName = reader.FieldCount > 19 && !reader.IsDBNull(19)
                ? reader.GetString(19) : ""
        };

    /// <summary>
    /// Throws SALES_ORDER_NOT_FOUND when SalesOrderService returns null.
    /// </summary>
    private static SalesOrder RequireOrder(int salesOrderId)
        => SalesOrderService.GetOrder(salesOrderId)
            ?? throw new InvalidOperationException("SALES_ORDER_NOT_FOUND");

    /// <summary>
    /// The number is the prefix, a hyphen, then the local date and time to the millisecond. Two
    /// numbers with the same prefix in the same millisecond would be rejected by the unique index.
    /// </summary>
    private static string GenerateDocumentNumber(string prefix)
        => $"{prefix}-{DateTime.Now.ToString("yyyyMMdd-HHmmss-fff",
            CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Local time as text, used for CreatedAt and CancelledAt.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Parses with the current culture and drops any time part. An unparseable or empty value falls
    /// back to today.
    /// </summary>
    private static string NormalizeDate(string value)
        => DateTime.TryParse(value, out var date)
            ? date.ToString("yyyy-MM-dd") : DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// Runs one ALTER TABLE. Only SQLite error code 1 with a duplicate column name message is
    /// ignored, which is what a repeated run produces; any other failure propagates.
    /// </summary>
    private static void TryAddColumn(SqliteConnection connection, string commandText)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = commandText;
            command.ExecuteNonQuery();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1 &&
                                         ex.Message.Contains("duplicate column name",
                                             StringComparison.OrdinalIgnoreCase))
        {
        }
    }
}
