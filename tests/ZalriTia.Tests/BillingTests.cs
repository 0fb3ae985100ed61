/*
 * Tests the billing path through the services. Each test stores an offer and turns it into a sales
 * order. From that order it drives invoice drafts, workflow documents, payments, production tasks
 * or CSV exports, then checks what was stored. Some tests write rows with raw SQL to set up states
 * the services are not called to create, such as an old-style partial invoice number or a
 * prepayment already applied to a final invoice. The constructor calls AppDataStartup.Prepare
 * before any test body runs.
 */
using Microsoft.Data.Sqlite;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.Tests;

public class BillingTests : TestEnvironment
{
    public BillingTests() => AppDataStartup.Prepare();

    /// <summary>
    /// Stores an offer under a freshly generated number at 19 % VAT, with gross as net times 1.19
    /// rounded. It then reads the offer back by that number to get the Id that ConvertOfferToOrder
    /// takes. Net and discount are stored as passed, not computed from the items.
    /// </summary>
    private static SalesOrder Order(decimal net, decimal discount, params OfferItem[] items)
    {
        var number = DatabaseNumberService.GenerateOfferNumber();
        DatabaseService.AddOffer(new Offer
        {
            OfferNumber = number, CustomerName = "Alpha", Title = "Schild", DiscountAmount = discount,
            NetAmount = net, VatRate = 19m, GrossAmount = MoneyMath.RoundMoney(net * 1.19m), Items = [.. items]
        });
        return SalesOrderService.ConvertOfferToOrder(DatabaseService.GetOffers().Single(offer => offer.OfferNumber == number).Id);
    }

    /// <summary>
    /// Two lines, 2 × 50 and 1 × 50, so the net of 150 matches the lines; at 19 % the gross is
    /// 178.50.
    /// </summary>
    private static SalesOrder OrderWithLines() => Order(150m, 0m,
        new OfferItem { Position = 1, Description = "Folie", Quantity = 2m, UnitPrice = 50m, TaxRate = 19m },
        new OfferItem { Position = 2, Description = "Montage", Quantity = 1m, UnitPrice = 50m, TaxRate = 19m });

    [Fact]
    public void DraftIsPrintedUnderItsOwnNumberAndThenOnlyItsTextsChange()
    {
        var draft = InvoiceComplianceService.CreateDraftFromSalesOrder(OrderWithLines().Id);
        // Printing keeps the draft's number and locks the invoice, as the asserts on printed show.
        var printed = InvoiceComplianceService.MarkPrinted(draft.Id);
        // Introduction, closing text and the hide-items flag are still accepted after printing,
        // while UpdateDraft below refuses the title change.
        InvoiceComplianceService.UpdateDocumentTexts(draft.Id, "Einleitung", "Gruß", true);
        var locked = InvoiceComplianceService.GetInvoice(draft.Id)!;
        locked.Title = "Anders";
        var refused = Assert.Throws<InvalidOperationException>(() => InvoiceComplianceService.UpdateDraft(locked));
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        // Changing the amount with raw SQL fails inside SQLite with INVOICE_LOCKED, so the lock
        // also holds when the service is bypassed.
        command.CommandText = "UPDATE Invoices SET NetAmountCents=1 WHERE Id=$Id";
        command.Parameters.AddWithValue("$Id", draft.Id);
        var blocked = Assert.Throws<SqliteException>(() => command.ExecuteNonQuery());
        // An order without lines keeps its discount: one line before the discount, one discount line.
        var withoutLines = InvoiceComplianceService.CreateDraftFromSalesOrder(Order(90m, 10m).Id);

        // Both drafts draw from one yearly counter: the first draft gets 0001 and the draft of the
        // second order gets 0002.
        Assert.EndsWith(DateTime.Today.Year + "-0001", draft.InvoiceNumber);
        Assert.Equal((draft.InvoiceNumber, true, "Printed"), (printed.InvoiceNumber, printed.IsLocked, printed.Status));
        Assert.EndsWith(DateTime.Today.Year + "-0002", withoutLines.InvoiceNumber);
        Assert.Equal(("Einleitung", "Gruß", true, 150m), (locked.IntroductionText, locked.ClosingText, locked.HideItemsTable, locked.NetAmount));
        Assert.Equal("INVOICE_LOCKED", refused.Message);
        Assert.Contains("INVOICE_LOCKED", blocked.Message);
        // Net 90 is 100 before the discount less 10, and the gross is 90 × 1.19 = 107.10.
        Assert.Equal((90m, 107.10m), (withoutLines.NetAmount, withoutLines.GrossAmount));
        Assert.Equal([100m, -10m], withoutLines.Items.Select(item => item.UnitPrice));
    }

    [Fact]
    public void LegacyPartialInvoiceNumberIsRepairedOnItsLockedInvoice()
    {
        var order = OrderWithLines();
        // SaveNew with status Finalized returns an invoice that is already locked; its number
        // AR-0007 has the old form.
        var invoice = InvoiceComplianceService.SaveNew(new Invoice { InvoiceNumber = "AR-0007", Title = "Abschlag", Status = "Finalized", NetAmount = 50m, VatRate = 19m });
        using (var connection = DatabaseConfiguration.CreateConnection())
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // An old-style workflow row written with raw SQL. The repaired number is expected to
            // end in 2025-0001, the year of this CreatedAt.
            command.CommandText = "INSERT INTO WorkflowDocuments (SalesOrderId,InvoiceId,DocumentType,DocumentNumber,Title,CreatedAt) VALUES ($Order,$Invoice,'PartialInvoice','AR-0007','Abschlag','2025-03-01 10:00:00');";
            command.Parameters.AddWithValue("$Order", order.Id);
            command.Parameters.AddWithValue("$Invoice", invoice.Id);
            command.ExecuteNonQuery();
        }

        // EnsureSchema renumbers the old document and writes the same number onto its invoice,
        // even though that invoice is locked.
        DocumentWorkflowService.EnsureSchema();

        var document = Assert.Single(DocumentWorkflowService.GetDocuments(order.Id));
        Assert.True(invoice.IsLocked);
        Assert.EndsWith("2025-0001", document.DocumentNumber);
        Assert.Equal(document.DocumentNumber, InvoiceComplianceService.GetInvoice(invoice.Id)!.InvoiceNumber);
    }

    [Fact]
    public void DesignFeeIsAnOrderDocumentButNoPaymentDocumentAndTakesPartPayments()
    {
        var order = OrderWithLines();
        // Net 100 at 19 % gives a gross of 119.
        var fee = DocumentWorkflowService.CreateDesignFee(order.Id, "Logo", "Entwurf", 100m, 19m, -1, true);
        // Paying 50 of 119 leaves 69 open and makes the fee PartiallyPaid.
        var paid = DocumentWorkflowService.AddPayment(fee.Id, 50m, "2026-02-03", "Überweisung", "RE 1");

        // A title of only a space is refused with WORKFLOW_INVALID_DESIGN_FEE.
        var blank = Assert.Throws<InvalidOperationException>(() => DocumentWorkflowService.CreateDesignFee(order.Id, " ", "", 100m, 19m, 3, true));
        // One cent more than the 69 still open is refused with WORKFLOW_INVALID_PAYMENT.
        var over = Assert.Throws<InvalidOperationException>(() => DocumentWorkflowService.AddPayment(fee.Id, 69.01m, "", "", ""));
        var listed = Assert.Single(DocumentWorkflowService.GetDocuments(order.Id));
        Assert.Equal((fee.Id, "DesignFee", 119m, 0), (listed.Id, listed.DocumentType, listed.GrossAmount, listed.IncludedCorrections));
        Assert.Equal(("PartiallyPaid", 69m), (paid.Status, paid.OpenAmount));
        Assert.Equal(("WORKFLOW_INVALID_DESIGN_FEE", "WORKFLOW_INVALID_PAYMENT"), (blank.Message, over.Message));
        // The fee is listed among the order's documents but not among the payment documents.
        Assert.DoesNotContain(DocumentWorkflowService.GetPaymentDocuments(), document => document.Id == fee.Id);
    }

    [Fact]
    public void CancelledFinalInvoiceGivesBackTheCreditsItApplied()
    {
        var order = OrderWithLines();
        using (var connection = DatabaseConfiguration.CreateConnection())
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // In the second statement, last_insert_rowid() is the Id of the final invoice just
            // inserted, so the prepayment request is applied to it.
            command.CommandText = """
                INSERT INTO WorkflowDocuments (SalesOrderId,DocumentType,DocumentNumber,Title,Status,CreatedAt) VALUES ($Order,'FinalInvoice','SR-1','Schluss','Open','2026-03-01 10:00:00');
                INSERT INTO WorkflowDocuments (SalesOrderId,AppliedToWorkflowDocumentId,DocumentType,DocumentNumber,Title,Status,CreatedAt) VALUES ($Order,last_insert_rowid(),'PrepaymentRequest','VKA-1','Anzahlung','Applied','2026-02-01 10:00:00');
                """;
            command.Parameters.AddWithValue("$Order", order.Id);
            command.ExecuteNonQuery();
        }
        var final = DocumentWorkflowService.GetDocuments(order.Id).Single(document => document.DocumentType == "FinalInvoice");

        // Cancelling the final invoice releases the prepayment: it returns to Paid and is no
        // longer applied.
        DocumentWorkflowService.CancelDocument(final.Id, "Falscher Betrag");

        var credit = DocumentWorkflowService.GetDocuments(order.Id).Single(document => document.DocumentType == "PrepaymentRequest");
        Assert.Equal(("Paid", false), (credit.Status, credit.IsApplied));
    }

    [Fact]
    public void PlanMakesOneTaskPerLineAndFinishingThemMovesTheOrder()
    {
        var order = OrderWithLines();
        string Status() => SalesOrderService.GetOrder(order.Id)!.Status;

        // The plan makes one task per order line. The second call adds none, so planning twice
        // makes no duplicates.
        var created = ProductionTaskService.GeneratePlan(order.Id);
        var again = ProductionTaskService.GeneratePlan(order.Id);
        var tasks = ProductionTaskService.GetTasks().Where(task => task.SalesOrderId == order.Id).OrderBy(task => task.SortOrder).ToList();
        // Finishing the first task moves the order to InProduction. Finishing the last moves it to
        // ReadyForInstallation and sets ReadyAt.
        tasks[0].Status = "Completed";
        ProductionTaskService.UpdateTask(tasks[0]);
        var afterFirst = Status();
        tasks[1].Status = "Completed";
        ProductionTaskService.UpdateTask(tasks[1]);

        Assert.Equal((2, 0), (created, again));
        Assert.Equal(["Folie", "Montage"], tasks.Select(task => task.WorkStep));
        Assert.Equal(("InProduction", "ReadyForInstallation"), (afterFirst, Status()));
        Assert.NotEqual("", SalesOrderService.GetOrder(order.Id)!.ReadyAt);
    }

    [Fact]
    public void TaxCsvHoldsTheLinesAndTotalsAndWorkflowCsvTheDocumentTotals()
    {
        var order = OrderWithLines();
        var invoice = InvoiceComplianceService.CreateDraftFromSalesOrder(order.Id);
        var fee = DocumentWorkflowService.CreateDesignFee(order.Id, "Logo", "Entwurf, farbig", 100m, 19m, 3, true);

        var tax = File.ReadAllLines(InvoiceTaxExportService.ExportCsv(invoice));
        // A header plus one row for the fee; the comma in "Entwurf, farbig" stays inside its
        // quoted cell.
        var workflow = File.ReadAllLines(WorkflowDocumentExportService.ExportCsv(fee));

        Assert.Equal(3, tax.Length);
        Assert.Contains($"\"{invoice.InvoiceNumber}\"", tax[1]);
        Assert.EndsWith("\"150.00\",\"19.00\",\"178.50\",\"1\",\"Folie\",\"2.00\",\"50.00\",\"100.00\"", tax[1]);
        Assert.EndsWith("\"2\",\"Montage\",\"1.00\",\"50.00\",\"50.00\"", tax[2]);
        Assert.Equal(2, workflow.Length);
        Assert.Contains($"\"DesignFee\",\"{fee.DocumentNumber}\"", workflow[1]);
        Assert.Contains("\"Logo\",\"Entwurf, farbig\",\"100.00\",\"19.00\",\"119.00\",\"0.00\",\"119.00\",\"Open\"", workflow[1]);
    }
}
