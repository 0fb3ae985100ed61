/*
 * Runs the invoice lifecycle against SQLite: drafts built from sales orders, new and edited
 * invoices, locking by printing or email preparation, full cancellations, deletion of unlocked
 * drafts, and the reads behind them. Most write methods open their own connection, set a busy
 * timeout and run in one transaction that is committed only at the end, so an exception before
 * Commit leaves no partial rows. New rows are inserted first with a DRAFT- placeholder number.
 * ResolveInvoiceNumber then keeps a real number or allocates an official one, and a second UPDATE
 * writes it together with the status and lock fields. Recalculate derives the header totals from
 * the lines before every save, and locking steps and text edits add rows to InvoiceAuditEvents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriTia.Models;
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services;

/// <summary>
/// Central transactional service for the invoice lifecycle: numbering, locking,
/// cancellation and email preparation.
/// </summary>
public static class InvoiceComplianceService
{
    /// <summary>
    /// Builds and stores an open invoice from a sales order in one transaction. The order's lines
    /// are copied, a difference between their sum and the order's net amount becomes extra discount
    /// or adjustment lines, and the invoice gets an official number and a row in
    /// SalesOrderInvoiceLinks. It fails if the order is missing, is cancelled or already has a
    /// linked invoice.
    /// </summary>
    public static Invoice CreateDraftFromSalesOrder(int salesOrderId)
    {
        DatabaseService.Initialize();
        // The order is loaded through SalesOrderService outside this transaction. The check below
        // reads its status and link count again inside the transaction, so the decision rests on
        // the locked view.
        var order=SalesOrderService.GetOrder(salesOrderId)??throw new InvalidOperationException("SALES_ORDER_NOT_FOUND");
        using var connection=DatabaseConfiguration.CreateConnection();connection.Open();SetBusyTimeout(connection);
        using var transaction=connection.BeginTransaction();
        using(var check=connection.CreateCommand()){check.Transaction=transaction;
            // The subquery counts the links already recorded for this order, so one existing link
            // is enough to refuse a second invoice. Only the Cancelled status is rejected; every
            // other status passes.
            check.CommandText=@"SELECT Status,
                    (SELECT COUNT(*) FROM SalesOrderInvoiceLinks WHERE SalesOrderId=$Id)
                    FROM SalesOrders WHERE Id=$Id;";
            check.Parameters.AddWithValue("$Id",salesOrderId);
            using var reader=check.ExecuteReader();
            if(!reader.Read())throw new InvalidOperationException("SALES_ORDER_NOT_FOUND");
            // The stored status is normalized before it is compared with the Cancelled code.
            string status=SalesOrderStatusCodes.Normalize(reader.GetString(0));
            if(reader.GetInt32(1)>0)throw new InvalidOperationException("SALES_ORDER_INVOICE_ALREADY_EXISTS");
            if(status==SalesOrderStatusCodes.Cancelled)
                throw new InvalidOperationException("SALES_ORDER_NOT_READY_FOR_INVOICE");
        }
        // The draft is due 14 days after today and starts as Open. SourceSalesOrderId keeps the
        // order's id on the invoice itself, besides the link row written later.
        var invoice=new Invoice{ProjectId=order.ProjectId,CustomerName=order.CustomerName,
            Title=order.Title,ServiceType=order.ServiceType,VatRate=order.VatRate,
            Status=InvoiceStatusCodes.Open,DueDate=DateTime.Today.AddDays(14).ToString("yyyy-MM-dd"),
            Notes=LocalizedFormat("InvoicesFromOrderNotes","Created from order {0}.",order.OrderNumber),
            IntroductionText=order.IntroductionText,ClosingText=order.ClosingText,HideItemsTable=order.HideItemsTable,
            InvoiceType=InvoiceTypeCodes.Standard,SourceSalesOrderId=order.Id};
        // This is the unrounded sum of quantity times unit price. Example: items 3 × 19.99 and 1 ×
        // 40.03 give 59.97 + 40.03 = 100.00.
        decimal positionSum=0;
        foreach(var item in order.Items)
        {
            positionSum+=item.Quantity*item.UnitPrice;
            invoice.Items.Add(new InvoiceItem{Position=item.Position,Description=item.Description,
                Quantity=item.Quantity,UnitPrice=item.UnitPrice,VatRate=item.VatRate});
        }
        // An order without items gets a single line for the amount before discount. Example: net
        // 80.00 with discount 20.00 gives one line of 1 × 100.00. The gap below is then -20.00, so
        // a discount line follows.
        if(invoice.Items.Count==0)
        {
            decimal beforeDiscount=MoneyMath.RoundMoney(order.NetAmount+order.DiscountAmount);
            invoice.Items.Add(new InvoiceItem{Position=1,
                Description=string.IsNullOrWhiteSpace(order.Title)?order.ServiceType:order.Title,
                Quantity=1m,UnitPrice=beforeDiscount,VatRate=order.VatRate});
            positionSum=beforeDiscount;
        }
        // The gap is the order's net amount minus the line sum. A negative value means the order
        // is cheaper than its lines.
        decimal gap=MoneyMath.RoundMoney(order.NetAmount-positionSum);
        // Gaps under half a cent after rounding add no lines, so rounding noise does not produce
        // an adjustment line.
        if(Math.Abs(gap)>=.005m)
        {
            // The gap is the order discount when adding the order discount back cancels it to under
            // a cent. Example: gap -10.00 plus discount 10.00 gives 0.00. Only then are the extra
            // lines labelled as a discount; any other gap is labelled as an order adjustment.
            bool hasRealDiscount=order.DiscountAmount>0m&&Math.Abs(gap+order.DiscountAmount)<.01m;
            // The percentage is computed from the line sum before the discount and is used only in
            // the discount label.
            decimal discountPercent=MoneyMath.CalculateDiscountPercent(positionSum,order.DiscountAmount);
            // The invoice lines so far are the order's items, or the fallback line when the order
            // has none; the gap is spread over their VAT rates, so a fallback line carries it at
            // the order's rate.
            foreach(var part in MoneyMath.AllocateByVatRate(invoice.Items.Select(item=>(
                    item.Quantity,item.UnitPrice,item.VatRate)),gap))
            {
                // The gap lines are appended after the copied lines. InsertItems later renumbers
                // every position by list order, so the Position set here only matters to the
                // returned object before the reload.
                invoice.Items.Add(new InvoiceItem{Position=invoice.Items.Count+1,
                    Description=hasRealDiscount
                        ?LocalizedFormat("InvoicesFromOrderDiscount","Discount from order {0} ({1:N2}%)",
                            order.OrderNumber,discountPercent)
                        :LocalizedFormat("InvoicesFromOrderAdjustment","Order adjustment {0}",order.OrderNumber),
                    Quantity=1m,
                    UnitPrice=part.UnitPrice,VatRate=part.VatRate});
            }
        }
        // Recalculate runs after the gap lines are added, so the header net, gross and VAT rate
        // include them.
        Recalculate(invoice);
        string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using(var insert=connection.CreateCommand())
        {
            insert.Transaction=transaction;
            insert.CommandText=@"INSERT INTO Invoices
                    (ProjectId,InvoiceNumber,CustomerName,Title,ServiceType,
                     NetAmount,NetAmountCents,VatRate,GrossAmount,GrossAmountCents,Status,DueDate,Notes,IntroductionText,ClosingText,HideItemsTable,
                     InvoiceType,SourceSalesOrderId,CancellationReason,CreatedAt,
                     IsLocked,LockedAt,PrintedAt,IsCancellation,OriginalInvoiceId)
                    VALUES
                    ($ProjectId,$InvoiceNumber,$CustomerName,$Title,$ServiceType,
                     $NetAmount,$NetAmountCents,$VatRate,$GrossAmount,$GrossAmountCents,'Open',$DueDate,$Notes,$IntroductionText,$ClosingText,$HideItemsTable,
                     $InvoiceType,$SourceSalesOrderId,$CancellationReason,$CreatedAt,
                     0,'','',0,0);
                    SELECT last_insert_rowid();";
            AddInvoiceParameters(insert,invoice);
            // The placeholder starts with DRAFT-, which ResolveInvoiceNumber treats as temporary.
            // The row can therefore exist before its real number is known.
            insert.Parameters.AddWithValue("$InvoiceNumber","DRAFT-"+Guid.NewGuid().ToString("N"));
            insert.Parameters.AddWithValue("$CreatedAt",now);
            // last_insert_rowid comes back as a 64-bit integer. The conversion gives the new
            // invoice Id that the items, the number check and the link row all use.
            invoice.Id=Convert.ToInt32(insert.ExecuteScalar()??0L);
        }
        InsertItems(connection,transaction,invoice.Id,invoice.Items);
        // Passing an empty requested number always allocates a new official number, for the
        // current calendar year.
        invoice.InvoiceNumber=ResolveInvoiceNumber(connection,transaction,"",invoice.Id,DateTime.Now.Year);
        invoice.CreatedAt=now;
        using(var update=connection.CreateCommand())
        {
            update.Transaction=transaction;
            update.CommandText="UPDATE Invoices SET InvoiceNumber=$Number WHERE Id=$Id;";
            update.Parameters.AddWithValue("$Number",invoice.InvoiceNumber);
            update.Parameters.AddWithValue("$Id",invoice.Id);
            update.ExecuteNonQuery();
        }
        // The link row makes the link count checked above nonzero, so a second call for the same
        // order fails.
        using(var link=connection.CreateCommand())
        {
            link.Transaction=transaction;
            link.CommandText=@"INSERT INTO SalesOrderInvoiceLinks
                    (SalesOrderId,InvoiceId,CreatedAt)
                    VALUES ($OrderId,$InvoiceId,$CreatedAt);";
            link.Parameters.AddWithValue("$OrderId",order.Id);
            link.Parameters.AddWithValue("$InvoiceId",invoice.Id);
            link.Parameters.AddWithValue("$CreatedAt",now);
            link.ExecuteNonQuery();
        }
        // Nothing is visible to other connections until this commit. An exception earlier disposes
        // the transaction uncommitted and rolls back the invoice, its items and the link.
        transaction.Commit();
        return invoice;
    }

    /// <summary>
    /// Inserts a new invoice and its items, assigns its final number, and sets status and lock
    /// fields from the requested status, all in one transaction. The caller's object is updated in
    /// place and returned.
    /// </summary>
    public static Invoice SaveNew(Invoice invoice)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        SetBusyTimeout(connection);
        using var transaction = connection.BeginTransaction();
        // The requested status is normalized first. LocksInvoice decides whether the invoice is
        // stored locked with that status or unlocked as Open.
        string requestedStatus = InvoiceStatusCodes.Normalize(invoice.Status);
        bool locks = InvoiceStatusCodes.LocksInvoice(requestedStatus);
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Totals are recomputed from the lines before they are written, so header amounts set by
        // the caller are replaced whenever items exist.
        Recalculate(invoice);

        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // Neue Entwürfe erhalten sofort einen eindeutigen Draft-Code als
        // Platzhalter, der anschließend durch die endgültige Nummer ersetzt wird.
        insert.CommandText = @"INSERT INTO Invoices
                (ProjectId,InvoiceNumber,CustomerName,Title,ServiceType,
                 NetAmount,NetAmountCents,VatRate,GrossAmount,GrossAmountCents,Status,DueDate,Notes,IntroductionText,ClosingText,HideItemsTable,
                 InvoiceType,SourceSalesOrderId,CancellationReason,CreatedAt,
                 IsLocked,LockedAt,PrintedAt,IsCancellation,OriginalInvoiceId)
                VALUES
                ($ProjectId,$InvoiceNumber,$CustomerName,$Title,$ServiceType,
                 $NetAmount,$NetAmountCents,$VatRate,$GrossAmount,$GrossAmountCents,'Open',$DueDate,$Notes,$IntroductionText,$ClosingText,$HideItemsTable,
                 $InvoiceType,$SourceSalesOrderId,$CancellationReason,$CreatedAt,
                 0,'','',$IsCancellation,$OriginalInvoiceId);
                SELECT last_insert_rowid();";
        AddInvoiceParameters(insert, invoice);
        insert.Parameters.AddWithValue("$InvoiceNumber", "DRAFT-" + Guid.NewGuid().ToString("N"));
        insert.Parameters.AddWithValue("$CreatedAt", now);
        // The row is inserted with status Open and unlocked, whatever was requested. The real
        // status and lock fields arrive in the finalize UPDATE below.
        invoice.Id = Convert.ToInt32(insert.ExecuteScalar() ?? 0L);
        InsertItems(connection, transaction, invoice.Id, invoice.Items);
        // A caller-supplied number that is not blank or temporary is kept if no other row uses it.
        // Otherwise a new official number is allocated.
        invoice.InvoiceNumber = ResolveInvoiceNumber(connection, transaction, invoice.InvoiceNumber,
            invoice.Id, DateTime.Now.Year);
        // A status that does not lock falls back to Open. PrintedAt is set only when Printed was
        // requested.
        invoice.Status = locks ? requestedStatus : InvoiceStatusCodes.Open;
        invoice.IsLocked = locks;
        invoice.LockedAt = locks ? now : "";
        invoice.PrintedAt = requestedStatus == InvoiceStatusCodes.Printed ? now : "";
        invoice.CreatedAt = now;
        using var finalize = connection.CreateCommand();
        finalize.Transaction = transaction;
        finalize.CommandText = @"UPDATE Invoices SET
                InvoiceNumber=$InvoiceNumber,Status=$Status,IsLocked=$IsLocked,
                LockedAt=$LockedAt,PrintedAt=$PrintedAt
                WHERE Id=$Id;";
        finalize.Parameters.AddWithValue("$InvoiceNumber", invoice.InvoiceNumber);
        finalize.Parameters.AddWithValue("$Status", invoice.Status);
        finalize.Parameters.AddWithValue("$IsLocked", invoice.IsLocked ? 1 : 0);
        finalize.Parameters.AddWithValue("$LockedAt", invoice.LockedAt);
        finalize.Parameters.AddWithValue("$PrintedAt", invoice.PrintedAt);
        finalize.Parameters.AddWithValue("$Id", invoice.Id);
        finalize.ExecuteNonQuery();
        // Only a locking save is audited. The status is recorded as the event type and the number
        // as the details.
        if(locks)
            AddAuditEvent(connection,transaction,invoice.Id,invoice.Status,invoice.InvoiceNumber);
        transaction.Commit();
        return invoice;
    }

    /// <summary>
    /// Replaces an unlocked invoice's header and all of its lines in one transaction. It may also
    /// lock it when the requested status locks. It throws INVOICE_NOT_FOUND for an unknown Id and
    /// INVOICE_LOCKED for a locked one.
    /// </summary>
    public static Invoice UpdateDraft(Invoice invoice)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        SetBusyTimeout(connection);
        using var transaction = connection.BeginTransaction();
        // The current row is read inside the transaction, because Microsoft.Data.Sqlite needs the
        // active transaction set on every command run on this connection.
        Invoice existing = GetInvoice(connection, invoice.Id, transaction)
                           ?? throw new InvalidOperationException("INVOICE_NOT_FOUND");
        if (existing.IsLocked) throw new InvalidOperationException("INVOICE_LOCKED");

        string requestedStatus = InvoiceStatusCodes.Normalize(invoice.Status);
        bool locks = InvoiceStatusCodes.LocksInvoice(requestedStatus);
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        Recalculate(invoice);

        // Lines are replaced wholesale. Old rows are deleted and the current list is inserted
        // again, with positions renumbered from 1.
        using (var deleteItems = connection.CreateCommand())
        {
            deleteItems.Transaction = transaction;
            deleteItems.CommandText = "DELETE FROM InvoiceItems WHERE InvoiceId=$Id;";
            deleteItems.Parameters.AddWithValue("$Id", invoice.Id);
            deleteItems.ExecuteNonQuery();
        }
        InsertItems(connection, transaction, invoice.Id, invoice.Items);
        // A blank number on the incoming object falls back to the stored number. That number is
        // kept when it is real and unique, and replaced when it is still a DRAFT- or ENTWURF-
        // placeholder.
        invoice.InvoiceNumber = ResolveInvoiceNumber(connection, transaction,
            string.IsNullOrWhiteSpace(invoice.InvoiceNumber) ? existing.InvoiceNumber : invoice.InvoiceNumber,
            invoice.Id, DateTime.Now.Year);
        invoice.Status = locks ? requestedStatus : InvoiceStatusCodes.Open;
        invoice.IsLocked = locks;
        invoice.LockedAt = locks ? now : "";
        invoice.PrintedAt = requestedStatus == InvoiceStatusCodes.Printed ? now : "";
        // CreatedAt is not in the UPDATE. It is copied from the stored row only so the returned
        // object matches the database.
        invoice.CreatedAt = existing.CreatedAt;

        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // The IsLocked=0 condition guards against a lock set by another connection after the
        // earlier check. In that case no row changes, INVOICE_LOCKED is thrown, and the line
        // changes roll back with the transaction.
        update.CommandText = @"UPDATE Invoices SET
                ProjectId=$ProjectId,InvoiceNumber=$InvoiceNumber,
                CustomerName=$CustomerName,Title=$Title,ServiceType=$ServiceType,
                NetAmount=$NetAmount,NetAmountCents=$NetAmountCents,VatRate=$VatRate,
                GrossAmount=$GrossAmount,GrossAmountCents=$GrossAmountCents,
                Status=$Status,DueDate=$DueDate,Notes=$Notes,
                IntroductionText=$IntroductionText,ClosingText=$ClosingText,HideItemsTable=$HideItemsTable,
                InvoiceType=$InvoiceType,SourceSalesOrderId=$SourceSalesOrderId,CancellationReason=$CancellationReason,
                IsLocked=$IsLocked,LockedAt=$LockedAt,PrintedAt=$PrintedAt
                WHERE Id=$Id AND IsLocked=0;";
        AddInvoiceParameters(update, invoice);
        update.Parameters.AddWithValue("$InvoiceNumber", invoice.InvoiceNumber);
        update.Parameters.AddWithValue("$Status", invoice.Status);
        update.Parameters.AddWithValue("$IsLocked", invoice.IsLocked ? 1 : 0);
        update.Parameters.AddWithValue("$LockedAt", invoice.LockedAt);
        update.Parameters.AddWithValue("$PrintedAt", invoice.PrintedAt);
        update.Parameters.AddWithValue("$Id", invoice.Id);
        if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("INVOICE_LOCKED");
        if(locks)
            AddAuditEvent(connection,transaction,invoice.Id,invoice.Status,invoice.InvoiceNumber);

        transaction.Commit();
        return invoice;
    }

    /// <summary>
    /// Locks an invoice as Printed and returns it reloaded with its items. An invoice that is
    /// already locked keeps its stored fields, but the print is still added to the audit log.
    /// </summary>
    public static Invoice MarkPrinted(int invoiceId)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        SetBusyTimeout(connection);
        using var transaction = connection.BeginTransaction();
        Invoice invoice = GetInvoice(connection, invoiceId, transaction) ?? throw new InvalidOperationException("INVOICE_NOT_FOUND");
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        if (!invoice.IsLocked)
        {
            // A draft keeps the official number it got at creation; only a temporary or empty one
            // is replaced inside this transaction, so a failed UPDATE rolls that back with the lock.
            invoice.InvoiceNumber = ResolveInvoiceNumber(connection, transaction, invoice.InvoiceNumber, invoice.Id, DateTime.Now.Year);
            invoice.Status = InvoiceStatusCodes.Printed;
            invoice.IsLocked = true;
            invoice.LockedAt = now;
            invoice.PrintedAt = now;
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = @"UPDATE Invoices SET
                    InvoiceNumber=$Number,Status='Printed',IsLocked=1,
                    LockedAt=$Now,PrintedAt=$Now
                    WHERE Id=$Id AND IsLocked=0;";
            update.Parameters.AddWithValue("$Number", invoice.InvoiceNumber);
            update.Parameters.AddWithValue("$Now", now);
            update.Parameters.AddWithValue("$Id", invoice.Id);
            // A zero row count means another connection locked the row after it was read. The
            // number allocation above then rolls back too.
            if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("INVOICE_LOCKED");
        }
        // This runs on both branches, so each call records a Printed event, including a reprint of
        // an already locked invoice.
        AddAuditEvent(connection, transaction, invoice.Id,
            InvoiceStatusCodes.Printed, invoice.InvoiceNumber);
        transaction.Commit();
        // Reloads through the public GetInvoice so the result includes items and the cancellation
        // number. The in-memory object is returned only if the reload finds nothing.
        return GetInvoice(invoice.Id) ?? invoice;
    }

    /// <summary>
    /// Replaces the introduction text, the closing text and the hide-items flag of one invoice,
    /// with no check on its lock, and adds a DocumentTextsUpdated audit row. Null texts are stored
    /// as empty strings.
    /// </summary>
    public static void UpdateDocumentTexts(int invoiceId, string introductionText, string closingText, bool hideItemsTable)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        SetBusyTimeout(connection);
        using var transaction = connection.BeginTransaction();
        // The invoice is read first only to fail early on an unknown Id and to take its number for
        // the audit details.
        Invoice invoice = GetInvoice(connection, invoiceId, transaction)
                          ?? throw new InvalidOperationException("INVOICE_NOT_FOUND");
        using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText = @"UPDATE Invoices SET
                    IntroductionText=$IntroductionText,
                    ClosingText=$ClosingText,
                    HideItemsTable=$HideItemsTable
                    WHERE Id=$Id;";
            update.Parameters.AddWithValue("$IntroductionText", introductionText ?? "");
            update.Parameters.AddWithValue("$ClosingText", closingText ?? "");
            update.Parameters.AddWithValue("$HideItemsTable", hideItemsTable ? 1 : 0);
            update.Parameters.AddWithValue("$Id", invoiceId);
            if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("INVOICE_NOT_FOUND");
        }
        AddAuditEvent(connection, transaction, invoiceId, "DocumentTextsUpdated", invoice.InvoiceNumber);
        transaction.Commit();
    }

    /// <summary>
    /// Locks an unlocked invoice for sending by email and records an EmailPrepared event. An
    /// invoice that is already locked is returned unchanged, with no audit row.
    /// </summary>
    public static Invoice PrepareForEmail(int invoiceId)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        SetBusyTimeout(connection);
        using var transaction = connection.BeginTransaction();
        Invoice invoice = GetInvoice(connection, invoiceId, transaction)
                          ?? throw new InvalidOperationException("INVOICE_NOT_FOUND");
        // The read-only transaction is committed and the stored invoice is reloaded with its
        // items. Nothing is written on this path.
        if (invoice.IsLocked)
        {
            transaction.Commit();
            return GetInvoice(invoiceId) ?? invoice;
        }
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        invoice.InvoiceNumber = ResolveInvoiceNumber(connection, transaction, invoice.InvoiceNumber, invoice.Id, DateTime.Now.Year);
        // Preparing for email locks the invoice and keeps or gives it an official number, but leaves Status
        // Open and PrintedAt empty. This keeps it apart from a printed invoice.
        invoice.Status = InvoiceStatusCodes.Open;
        invoice.IsLocked = true;
        invoice.LockedAt = now;
        invoice.PrintedAt = "";
        using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText = @"UPDATE Invoices SET
                    InvoiceNumber=$Number,Status='Open',IsLocked=1,
                    LockedAt=$Now,PrintedAt=''
                    WHERE Id=$Id AND IsLocked=0;";
            update.Parameters.AddWithValue("$Number", invoice.InvoiceNumber);
            update.Parameters.AddWithValue("$Now", now);
            update.Parameters.AddWithValue("$Id", invoice.Id);
            // As in MarkPrinted, a zero row count means the row was locked concurrently. The
            // number allocation rolls back with the transaction.
            if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("INVOICE_LOCKED");
        }
        AddAuditEvent(connection, transaction, invoice.Id,
            "EmailPrepared", invoice.InvoiceNumber);
        transaction.Commit();
        return GetInvoice(invoice.Id) ?? invoice;
    }

    /// <summary>
    /// Creates the single full cancellation of an invoice as a new invoice with negated line
    /// prices. An unlocked original is finalized first. Each step below uses its own connection, so
    /// the finalize and the cancellation insert are committed separately.
    /// </summary>
    public static Invoice CreateCancellation(int originalInvoiceId, string reason)
    {
        // The checks run in this order: the original must exist, must not itself be a
        // cancellation, the reason must be non-blank, and no cancellation may already point at it.
        Invoice original = GetInvoice(originalInvoiceId)
                           ?? throw new InvalidOperationException("INVOICE_NOT_FOUND");
        if (original.IsCancellation)
            throw new InvalidOperationException("INVOICE_CANCELLATION_NOT_ALLOWED");
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("INVOICE_CANCELLATION_REASON_REQUIRED");
        // The duplicate check loads every invoice, with its items, and looks for one with
        // IsCancellation set and this OriginalInvoiceId.
        if (GetInvoices().Any(x => x.IsCancellation && x.OriginalInvoiceId == originalInvoiceId))
            throw new InvalidOperationException("INVOICE_CANCELLATION_NOT_ALLOWED");

        // An unlocked original is saved through UpdateDraft with status Finalized. That gives it
        // an official number if it only has a blank or temporary one, and locks it when that
        // status locks. The returned object carries the number used in the titles below.
        if (!original.IsLocked)
        {
            original.Status = InvoiceStatusCodes.Finalized;
            original = UpdateDraft(original);
        }

        // The trimmed reason is stored in CancellationReason and also appended to Notes after the
        // localized label. SourceSalesOrderId is copied, so the cancellation stays tied to the
        // same order.
        var cancellation = new Invoice
        {
            ProjectId = original.ProjectId,
            CustomerName = original.CustomerName,
            Title = LocalizedFormat("InvoicesCancellationTitle", "Cancellation of invoice {0}", original.InvoiceNumber),
            ServiceType = original.ServiceType,
            // Stornorechnungen sind eigene Dokumente: exakt negierte Beträge und
            // der ursprüngliche Steuersatz bleiben erhalten.
            NetAmount = -original.NetAmount,
            VatRate = original.VatRate,
            GrossAmount = -original.GrossAmount,
            Status = InvoiceStatusCodes.Cancellation,
            DueDate = DateTime.Today.ToString("yyyy-MM-dd"),
            Notes = LocalizedFormat("InvoicesCancellationNotes", "Full cancellation of invoice {0}.", original.InvoiceNumber)
                    + Environment.NewLine
                    + LanguageManager.GetString("InvoicesCancellationReasonLabel")
                    + ": "
                    + reason.Trim(),
            IntroductionText = original.IntroductionText,
            ClosingText = original.ClosingText,
            HideItemsTable = original.HideItemsTable,
            IsCancellation = true,
            OriginalInvoiceId = original.Id,
            InvoiceType = InvoiceTypeCodes.Cancellation,
            SourceSalesOrderId = original.SourceSalesOrderId,
            CancellationReason = reason.Trim()
        };
        // Quantities and VAT rates are copied, and only unit prices are negated. Example: 2 ×
        // 50.00 becomes 2 × -50.00. SaveNew's Recalculate therefore replaces the negated header
        // amounts set above with the totals of these lines.
        foreach (var item in original.Items)
        {
            cancellation.Items.Add(new InvoiceItem
            {
                Position = item.Position,
                Description = item.Description,
                Quantity = item.Quantity,
                UnitPrice = -item.UnitPrice,
                VatRate = item.VatRate
            });
        }
        // SaveNew allocates the number and stores the status, lock and audit row for the
        // Cancellation status in its own transaction.
        return SaveNew(cancellation);
    }

    /// <summary>
    /// Deletes an unlocked invoice row directly, without a transaction or busy timeout. It throws
    /// INVOICE_NOT_FOUND for an unknown Id and INVOICE_LOCKED for a locked row.
    /// </summary>
    public static void DeleteDraft(int invoiceId)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        Invoice invoice = GetInvoice(connection, invoiceId)
                          ?? throw new InvalidOperationException("INVOICE_NOT_FOUND");
        if (invoice.IsLocked) throw new InvalidOperationException("INVOICE_LOCKED");
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM Invoices WHERE Id=$Id AND IsLocked=0;";
        command.Parameters.AddWithValue("$Id", invoiceId);
        // The IsLocked=0 condition makes the delete a no-op if the row was locked after the read,
        // and that case is reported as INVOICE_LOCKED.
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("INVOICE_LOCKED");
    }

    /// <summary>
    /// Lists invoices newest first, by descending Id, each with its items loaded. An empty search
    /// returns every row.
    /// </summary>
    public static List<Invoice> GetInvoices(string searchText = "")
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        var invoices = new List<Invoice>();
        using var command = connection.CreateCommand();
        // The subquery adds the number of the newest cancellation, by highest Id, that points at
        // each invoice, or an empty string when there is none. Amounts are read from the integer
        // cent columns.
        command.CommandText = @"SELECT Id,ProjectId,InvoiceNumber,CustomerName,
                Title,ServiceType,NetAmountCents,VatRate,GrossAmountCents,Status,DueDate,
                Notes,IntroductionText,ClosingText,HideItemsTable,InvoiceType,SourceSalesOrderId,CancellationReason,
                CreatedAt,IsLocked,LockedAt,PrintedAt,IsCancellation,OriginalInvoiceId,
                COALESCE((SELECT c.InvoiceNumber FROM Invoices c
                    WHERE c.OriginalInvoiceId=i.Id AND c.IsCancellation=1
                    ORDER BY c.Id DESC LIMIT 1),'')
                FROM Invoices i
                WHERE $Search='' OR InvoiceNumber LIKE $Like OR CustomerName LIKE $Like
                   OR Title LIKE $Like OR ServiceType LIKE $Like OR Status LIKE $Like
                   OR Notes LIKE $Like
                ORDER BY Id DESC;";
        // When $Search is an empty string the WHERE clause is true for every row. Otherwise a
        // substring match in any of the six text columns selects a row. Example: "Acme" becomes
        // the pattern %Acme%.
        command.Parameters.AddWithValue("$Search", searchText ?? "");
        command.Parameters.AddWithValue("$Like", "%" + searchText + "%");
        using var reader = command.ExecuteReader();
        while (reader.Read()) invoices.Add(MapInvoice(reader));

        // Items are loaded with one query per invoice after all headers have been read.
        foreach (var invoice in invoices)
            invoice.Items = GetItems(connection, invoice.Id);
        return invoices;
    }

    /// <summary>
    /// Opens its own connection and returns the invoice with its items, or null if the Id does not
    /// exist.
    /// </summary>
    public static Invoice? GetInvoice(int invoiceId)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        var invoice = GetInvoice(connection, invoiceId);
        if (invoice != null) invoice.Items = GetItems(connection, invoice.Id);
        return invoice;
    }

    /// <summary>
    /// Reads one header row without items. The optional transaction lets callers inside a
    /// transaction read their own uncommitted changes and meet Microsoft.Data.Sqlite's rule that
    /// commands on such a connection carry the transaction.
    /// </summary>
    private static Invoice? GetInvoice(SqliteConnection connection, int invoiceId,
        SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"SELECT Id,ProjectId,InvoiceNumber,CustomerName,
                Title,ServiceType,NetAmountCents,VatRate,GrossAmountCents,Status,DueDate,
                Notes,IntroductionText,ClosingText,HideItemsTable,InvoiceType,SourceSalesOrderId,CancellationReason,
                CreatedAt,IsLocked,LockedAt,PrintedAt,IsCancellation,OriginalInvoiceId,
                COALESCE((SELECT c.InvoiceNumber FROM Invoices c
                    WHERE c.OriginalInvoiceId=i.Id AND c.IsCancellation=1
                    ORDER BY c.Id DESC LIMIT 1),'')
                FROM Invoices i WHERE Id=$Id;";
        command.Parameters.AddWithValue("$Id", invoiceId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? MapInvoice(reader) : null;
    }

    /// <summary>
    /// Maps a row whose columns must follow the SELECT order of both invoice queries, ordinal for
    /// ordinal. NULL columns become 0, empty strings or false. Flags are true only for the value 1,
    /// and amounts come from the cent columns through MoneyMath.FromCents.
    /// </summary>
    private static Invoice MapInvoice(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt32(0),
        ProjectId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
        InvoiceNumber = reader.IsDBNull(2) ? "" : reader.GetString(2),
        CustomerName = reader.IsDBNull(3) ? "" : reader.GetString(3),
        Title = reader.IsDBNull(4) ? "" : reader.GetString(4),
        ServiceType = reader.IsDBNull(5) ? "" : reader.GetString(5),
        NetAmount = reader.IsDBNull(6) ? 0m : MoneyMath.FromCents(reader.GetInt64(6)),
        VatRate = reader.IsDBNull(7) ? 0m : Convert.ToDecimal(reader.GetDouble(7)),
        GrossAmount = reader.IsDBNull(8) ? 0m : MoneyMath.FromCents(reader.GetInt64(8)),
        Status = InvoiceStatusCodes.Normalize(reader.IsDBNull(9) ? "" : reader.GetString(9)),
        DueDate = reader.IsDBNull(10) ? "" : reader.GetString(10),
        Notes = reader.IsDBNull(11) ? "" : reader.GetString(11),
        IntroductionText = reader.IsDBNull(12) ? "" : reader.GetString(12),
        ClosingText = reader.IsDBNull(13) ? "" : reader.GetString(13),
        HideItemsTable = !reader.IsDBNull(14) && reader.GetInt32(14) == 1,
        InvoiceType = InvoiceTypeCodes.Normalize(reader.IsDBNull(15) ? "" : reader.GetString(15)),
        SourceSalesOrderId = reader.IsDBNull(16) ? 0 : reader.GetInt32(16),
        CancellationReason = reader.IsDBNull(17) ? "" : reader.GetString(17),
        CreatedAt = reader.IsDBNull(18) ? "" : reader.GetString(18),
        IsLocked = !reader.IsDBNull(19) && reader.GetInt32(19) == 1,
        LockedAt = reader.IsDBNull(20) ? "" : reader.GetString(20),
        PrintedAt = reader.IsDBNull(21) ? "" : reader.GetString(21),
        IsCancellation = !reader.IsDBNull(22) && reader.GetInt32(22) == 1,
        OriginalInvoiceId = reader.IsDBNull(23) ? 0 : reader.GetInt32(23),
        CancellationInvoiceNumber = reader.IsDBNull(24) ? "" : reader.GetString(24)
    };

    /// <summary>
    /// Loads an invoice's lines ordered by Position, with Id as tie-breaker. Unit prices are read
    /// from the cent column, and quantity and VAT rate are read as doubles and converted to
    /// decimal.
    /// </summary>
    private static List<InvoiceItem> GetItems(SqliteConnection connection, int invoiceId)
    {
        var items = new List<InvoiceItem>();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT Id,InvoiceId,Position,Description,Quantity,UnitPriceCents,VatRate
                FROM InvoiceItems WHERE InvoiceId=$Id ORDER BY Position,Id;";
        command.Parameters.AddWithValue("$Id", invoiceId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new InvoiceItem
            {
                Id = reader.GetInt32(0),
                InvoiceId = reader.GetInt32(1),
                Position = reader.GetInt32(2),
                Description = reader.GetString(3),
                Quantity = Convert.ToDecimal(reader.GetDouble(4)),
                UnitPrice = MoneyMath.FromCents(reader.GetInt64(5)),
                VatRate = Convert.ToDecimal(reader.GetDouble(6))
            });
        }
        return items;
    }

    /// <summary>
    /// Inserts lines for one invoice inside the caller's transaction. Positions are numbered 1, 2,
    /// 3 in enumeration order, and each item's own Position value is not used.
    /// </summary>
    private static void InsertItems(SqliteConnection connection, SqliteTransaction transaction,
        int invoiceId, IEnumerable<InvoiceItem> items)
    {
        int position = 0;
        foreach (var current in items)
        {
            position++;
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO InvoiceItems
                    (InvoiceId,Position,Description,Quantity,UnitPrice,UnitPriceCents,VatRate)
                    VALUES ($InvoiceId,$Position,$Description,$Quantity,$UnitPrice,$UnitPriceCents,$VatRate);";
            command.Parameters.AddWithValue("$InvoiceId", invoiceId);
            command.Parameters.AddWithValue("$Position", position);
            command.Parameters.AddWithValue("$Description", current.Description ?? "");
            command.Parameters.AddWithValue("$Quantity", current.Quantity);
            command.Parameters.AddWithValue("$UnitPrice", current.UnitPrice);
            // The price is stored both as a decimal and in cents. Reads take only the cents
            // column.
            command.Parameters.AddWithValue("$UnitPriceCents", MoneyMath.ToCents(current.UnitPrice));
            command.Parameters.AddWithValue("$VatRate", current.VatRate);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Passes the caller's connection, transaction and year to DatabaseNumberService, so the number
    /// is generated inside the same transaction as the invoice write.
    /// </summary>
    private static string AllocateOfficialNumber(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int year)
    {
        return DatabaseNumberService.GenerateInvoiceNumber(connection, transaction, year);
    }

    /// <summary>
    /// Returns the number an invoice should carry. A blank value, or one starting with ENTWURF- or
    /// DRAFT- in any letter case after trimming, gets a new official number for the given year. Any
    /// other value is kept only if no other invoice holds it.
    /// </summary>
    private static string ResolveInvoiceNumber(SqliteConnection connection,
        SqliteTransaction transaction, string requestedNumber, int invoiceId, int year)
    {
        string requested=requestedNumber?.Trim()??"";
        bool isTemporaryNumber=requested.StartsWith("ENTWURF-",StringComparison.OrdinalIgnoreCase)
            ||requested.StartsWith("DRAFT-",StringComparison.OrdinalIgnoreCase);
        if(string.IsNullOrWhiteSpace(requested)||isTemporaryNumber)
            return AllocateOfficialNumber(connection,transaction,year);

        using var duplicate=connection.CreateCommand();
        duplicate.Transaction=transaction;
        // The row's own Id is excluded because the invoice already exists when this runs, so
        // keeping its current number is not counted as a duplicate. Example: saving invoice 15
        // with a number held by invoice 12 throws INVOICE_NUMBER_ALREADY_EXISTS.
        duplicate.CommandText=@"SELECT COUNT(*) FROM Invoices
                WHERE InvoiceNumber=$Number AND Id<>$Id;";
        duplicate.Parameters.AddWithValue("$Number",requested);
        duplicate.Parameters.AddWithValue("$Id",invoiceId);
        if(Convert.ToInt32(duplicate.ExecuteScalar())>0)
            throw new InvalidOperationException("INVOICE_NUMBER_ALREADY_EXISTS");
        return requested;
    }

    /// <summary>
    /// Binds the header fields shared by the insert and update statements. Null strings become
    /// empty strings, flags become 0 or 1, and net and gross are bound both as decimals and in
    /// cents. Number, status, lock fields and timestamps are added by each caller.
    /// </summary>
    private static void AddInvoiceParameters(SqliteCommand command, Invoice invoice)
    {
        command.Parameters.AddWithValue("$ProjectId", invoice.ProjectId);
        command.Parameters.AddWithValue("$CustomerName", invoice.CustomerName ?? "");
        command.Parameters.AddWithValue("$Title", invoice.Title ?? "");
        command.Parameters.AddWithValue("$ServiceType", invoice.ServiceType ?? "");
        command.Parameters.AddWithValue("$NetAmount", invoice.NetAmount);
        command.Parameters.AddWithValue("$NetAmountCents", MoneyMath.ToCents(invoice.NetAmount));
        command.Parameters.AddWithValue("$VatRate", invoice.VatRate);
        command.Parameters.AddWithValue("$GrossAmount", invoice.GrossAmount);
        command.Parameters.AddWithValue("$GrossAmountCents", MoneyMath.ToCents(invoice.GrossAmount));
        command.Parameters.AddWithValue("$DueDate", invoice.DueDate ?? "");
        command.Parameters.AddWithValue("$Notes", invoice.Notes ?? "");
        command.Parameters.AddWithValue("$IntroductionText", invoice.IntroductionText ?? "");
        command.Parameters.AddWithValue("$ClosingText", invoice.ClosingText ?? "");
        command.Parameters.AddWithValue("$HideItemsTable", invoice.HideItemsTable ? 1 : 0);
        command.Parameters.AddWithValue("$InvoiceType", InvoiceTypeCodes.Normalize(invoice.InvoiceType));
        command.Parameters.AddWithValue("$SourceSalesOrderId", invoice.SourceSalesOrderId);
        command.Parameters.AddWithValue("$CancellationReason", invoice.CancellationReason ?? "");
        command.Parameters.AddWithValue("$IsCancellation", invoice.IsCancellation ? 1 : 0);
        command.Parameters.AddWithValue("$OriginalInvoiceId", invoice.OriginalInvoiceId);
    }

    /// <summary>
    /// Sets the invoice's net, gross and header VAT rate from its lines through
    /// MoneyMath.Calculate. An invoice without lines is treated as one line of 1 × its current net
    /// amount at its current VAT rate.
    /// </summary>
    public static void Recalculate(Invoice invoice)
    {
        // Positionen werden hier als Wahrheitsquelle behandelt. Kopf und
        // Steueranteile folgen daraus über MoneyMath.
        var lines=invoice.Items.Count>0?invoice.Items.Select(item=>(
                item.Quantity,item.UnitPrice,item.VatRate)):new[]{(1m,invoice.NetAmount,invoice.VatRate)};
        var totals=MoneyMath.Calculate(lines,0m);
        invoice.NetAmount=totals.NetAmount;
        invoice.GrossAmount=totals.GrossAmount;
        invoice.VatRate=totals.HeaderVatRate;
    }

    /// <summary>
    /// Appends one audit row inside the caller's transaction, so it is rolled back with the change
    /// it describes. The timestamp is read from the clock again here, and null details become an
    /// empty string.
    /// </summary>
    private static void AddAuditEvent(SqliteConnection connection, SqliteTransaction transaction,
        int invoiceId, string eventType, string details)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO InvoiceAuditEvents
                (InvoiceId,EventType,EventAt,Details)
                VALUES ($InvoiceId,$EventType,$EventAt,$Details);";
        command.Parameters.AddWithValue("$InvoiceId", invoiceId);
        command.Parameters.AddWithValue("$EventType", eventType);
        command.Parameters.AddWithValue("$EventAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.Parameters.AddWithValue("$Details", details ?? "");
        command.ExecuteNonQuery();
    }

    private static void SetBusyTimeout(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // SQLite's busy_timeout is in milliseconds, so each connection waits up to five seconds
        // for a lock held by another connection before the statement fails as busy. It is set per
        // connection, which is why every write path calls this after Open.
        command.CommandText = "PRAGMA busy_timeout=5000;";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Formats a localized resource with the given values. If LanguageManager.Format throws for any
    /// reason, the English fallback pattern is formatted with the invariant culture instead.
    /// Example: the fallback "Created from order {0}." yields the same sentence with the order
    /// number in place of {0}.
    /// </summary>
    private static string LocalizedFormat(string resourceKey, string fallback, params object[] values)
    {
        try { return LanguageManager.Format(resourceKey, values); }
        catch { return string.Format(System.Globalization.CultureInfo.InvariantCulture, fallback, values); }
    }
}
