/*
 * Persists sales orders in SQLite: it turns a stored offer into a sales order with copied amounts
 * and line items, reads orders back with their items and any linked invoice number, and later
 * changes only workflow, document-text and production fields. Each public method opens its own
 * connection, and the offer conversion runs every read and write inside one transaction. Amounts
 * are written as decimal values and as cents through MoneyMath, but reads use only the cents
 * columns. GetOrders and GetOrder share Map, which reads columns by position, so both SELECT lists
 * must keep the same column order.
 */
using ZalriTia.Models;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System;

namespace ZalriTia.Services
{
    /// <summary>
    /// Owns all sales order database work.
    /// </summary>
    public static class SalesOrderService
    {
        /// <summary>
        /// Creates an immutable order with a complete snapshot of the accepted offer.
        /// </summary>
        public static SalesOrder ConvertOfferToOrder(
            int offerId,
            string? requestedOrderNumber = null)
        {
            // The connection, transaction and commands are declared with using, so an exception
            // before Commit disposes the transaction uncommitted and none of the order or item
            // rows are kept.
            DatabaseService.Initialize();
            using var connection = DatabaseConfiguration.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();

            // The duplicate check runs inside the same transaction as the insert. Each offer can
            // have at most one order here, and a second conversion of the same offer id throws
            // before anything is written.
            if (OrderExists(connection, transaction, offerId))
                throw new InvalidOperationException("SALES_ORDER_ALREADY_EXISTS");
            // LoadOffer returns null for an unknown id, which becomes an exception. The offer and
            // its items are read through the same transaction that the inserts use.
            var offer = LoadOffer(connection, transaction, offerId)
                ?? throw new InvalidOperationException("OFFER_NOT_FOUND");
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // A blank requested number gets a generated number for the current local year. A
            // non-blank number is checked for uniqueness and used as given after trimming.
            var number = ResolveOrderNumber(
                connection, transaction, requestedOrderNumber, DateTime.Now.Year);

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The row is inserted with Status 'Confirmed', empty DueDate and Notes, and IsLocked
            // 0. The trailing SELECT last_insert_rowid() returns the new Id through ExecuteScalar
            // in the same command.
            command.CommandText = @"INSERT INTO SalesOrders
                (ProjectId,OfferId,OrderNumber,OfferNumber,CustomerName,Title,
                 ServiceType,MaterialCost,WorkHours,HourlyRate,DiscountAmount,
                 MaterialCostCents,HourlyRateCents,DiscountAmountCents,
                 NetAmount,VatRate,GrossAmount,NetAmountCents,GrossAmountCents,Status,OrderDate,DueDate,Notes,
                 IntroductionText,ClosingText,HideItemsTable,
                 CreatedAt,IsLocked)
                VALUES
                ($ProjectId,$OfferId,$OrderNumber,$OfferNumber,$CustomerName,$Title,
                 $ServiceType,$MaterialCost,$WorkHours,$HourlyRate,$DiscountAmount,
                 $MaterialCostCents,$HourlyRateCents,$DiscountAmountCents,
                 $NetAmount,$VatRate,$GrossAmount,$NetAmountCents,$GrossAmountCents,'Confirmed',$OrderDate,'','',
                 $IntroductionText,$ClosingText,$HideItemsTable,
                 $CreatedAt,0);
                SELECT last_insert_rowid();";

            command.Parameters.AddWithValue("$ProjectId", offer.ProjectId);
            command.Parameters.AddWithValue("$OfferId", offer.Id);
            command.Parameters.AddWithValue("$OrderNumber", number);
            command.Parameters.AddWithValue("$OfferNumber", offer.OfferNumber);
            command.Parameters.AddWithValue("$CustomerName", offer.CustomerName);
            command.Parameters.AddWithValue("$Title", offer.Title);
            command.Parameters.AddWithValue("$ServiceType", offer.ServiceType);
            // Each money amount is bound twice, as the decimal value and as its cents form. Map
            // and LoadItems later rebuild amounts from the cents columns only.
            command.Parameters.AddWithValue("$MaterialCost", offer.MaterialCost);
            command.Parameters.AddWithValue("$MaterialCostCents", MoneyMath.ToCents(offer.MaterialCost));
            command.Parameters.AddWithValue("$WorkHours", offer.WorkHours);
            command.Parameters.AddWithValue("$HourlyRate", offer.HourlyRate);
            command.Parameters.AddWithValue("$HourlyRateCents", MoneyMath.ToCents(offer.HourlyRate));
            command.Parameters.AddWithValue("$DiscountAmount", offer.DiscountAmount);
            command.Parameters.AddWithValue("$DiscountAmountCents", MoneyMath.ToCents(offer.DiscountAmount));
            command.Parameters.AddWithValue("$NetAmount", offer.NetAmount);
            command.Parameters.AddWithValue("$NetAmountCents", MoneyMath.ToCents(offer.NetAmount));
            command.Parameters.AddWithValue("$VatRate", offer.VatRate);
            command.Parameters.AddWithValue("$GrossAmount", offer.GrossAmount);
            command.Parameters.AddWithValue("$GrossAmountCents", MoneyMath.ToCents(offer.GrossAmount));
            command.Parameters.AddWithValue(
                "$OrderDate",
                DateTime.Today.ToString("yyyy-MM-dd"));
            // Null texts are stored as empty strings, so reads of these columns get "" rather than
            // NULL.
            command.Parameters.AddWithValue("$IntroductionText", offer.IntroductionText ?? "");
            command.Parameters.AddWithValue("$ClosingText", offer.ClosingText ?? "");
            // Any value that is not false stores 1, otherwise 0. Map later treats only the stored
            // value 1 as true.
            command.Parameters.AddWithValue(
                "$HideItemsTable", offer.HideItemsTable != false ? 1 : 0);
            command.Parameters.AddWithValue("$CreatedAt", now);

            // If ExecuteScalar returns null, the fallback 0L gives orderId 0.
            var orderId = Convert.ToInt32(
                command.ExecuteScalar() ?? 0L);
            // Items are copied in the order LoadOffer returned them, which is by Position then Id.
            // Each copy keeps the offer's Position value.
            foreach (var item in offer.Items)
            {
                // The product name and unit are folded into the stored description, because
                // SalesOrderItems has no product column. For ProductName "Foil", Unit "m2" and
                // Description "Matte", the result is "Foil (m2)\nMatte". A blank or whitespace
                // ProductName keeps the plain description.
                var snapshotDescription = string.IsNullOrWhiteSpace(item.ProductName)
                    ? item.Description
                    : $"{item.ProductName} ({item.Unit})\n{item.Description}";
                using var itemCmd = connection.CreateCommand();
                itemCmd.Transaction = transaction;
                itemCmd.CommandText = @"INSERT INTO SalesOrderItems
                    (SalesOrderId,Position,Description,Unit,Quantity,UnitPrice,UnitPriceCents,VatRate)
                    VALUES ($OrderId,$Position,$Description,$Unit,$Quantity,$UnitPrice,$UnitPriceCents,$VatRate);";
                itemCmd.Parameters.AddWithValue("$OrderId", orderId);
                itemCmd.Parameters.AddWithValue("$Position", item.Position);
                itemCmd.Parameters.AddWithValue("$Description", snapshotDescription);
                itemCmd.Parameters.AddWithValue("$Unit", item.Unit ?? "");
                itemCmd.Parameters.AddWithValue("$Quantity", item.Quantity);
                itemCmd.Parameters.AddWithValue("$UnitPrice", item.UnitPrice);
                itemCmd.Parameters.AddWithValue("$UnitPriceCents", MoneyMath.ToCents(item.UnitPrice));
                // The offer item's TaxRate is stored in the order item's VatRate column.
                itemCmd.Parameters.AddWithValue("$VatRate", item.TaxRate);
                itemCmd.ExecuteNonQuery();
            }
            // The lock flag is set only after the order row and all of its item rows have been
            // written. Because this happens before Commit, readers on other connections see the
            // order with IsLocked 1 once it is committed.
            using (var updateCmd = connection.CreateCommand())
            {
                updateCmd.Transaction = transaction;
                updateCmd.CommandText =
                    "UPDATE SalesOrders SET IsLocked=1 WHERE Id=$Id;";
                updateCmd.Parameters.AddWithValue("$Id", orderId);
                updateCmd.ExecuteNonQuery();
            }
            transaction.Commit();
            // GetOrder opens a new connection. It runs after Commit so that connection can see the
            // committed rows, and the result includes the copied items and mapped values.
            return GetOrder(orderId) ?? throw new InvalidOperationException("SALES_ORDER_NOT_FOUND");
        }
        /// <summary>
        /// Runs the same count as OrderExists, but on its own connection and outside any
        /// transaction. Callers can use it to check whether an offer is already converted.
        /// </summary>
        public static bool HasOrderForOffer(int offerId)
        {
            DatabaseService.Initialize();
            using var connection = DatabaseConfiguration.CreateConnection();
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM SalesOrders WHERE OfferId=$Id;";
            command.Parameters.AddWithValue("$Id", offerId);
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }
        /// <summary>
        /// Returns orders ordered by newest first.
        /// </summary>
        public static List<SalesOrder> GetOrders(string searchText = "")
        {
            // The item lists are filled in a second pass, with one extra query per order after the
            // main reader is closed.
            DatabaseService.Initialize();
            using var connection = DatabaseConfiguration.CreateConnection();
            connection.Open();
            var result = new List<SalesOrder>();
            using (var command = connection.CreateCommand())
            {
                // The nested subquery follows the invoice link table to the invoice number.
                // COALESCE turns a missing link into ''. If several link rows match, SQLite uses
                // the first row the subquery yields.
                command.CommandText = @"SELECT Id,ProjectId,OfferId,OrderNumber,
                OfferNumber,CustomerName,Title,ServiceType,MaterialCostCents,WorkHours,
                HourlyRateCents,DiscountAmountCents,NetAmountCents,VatRate,GrossAmountCents,Status,
                OrderDate,DueDate,ProductionDate,VehicleModel,LicensePlate,VehicleColor,
                Notes,IntroductionText,ClosingText,HideItemsTable,CreatedAt,IsLocked,
                ProductionStartedAt,ReadyAt,CompletedAt,CancelledAt,
                COALESCE((SELECT InvoiceNumber FROM Invoices
                    WHERE Id=(SELECT InvoiceId FROM SalesOrderInvoiceLinks
                              WHERE SalesOrderId=SalesOrders.Id)),'')
                FROM SalesOrders
                WHERE $Search='' OR OrderNumber LIKE $Like OR OfferNumber LIKE $Like
                   OR CustomerName LIKE $Like OR Title LIKE $Like
                   OR ServiceType LIKE $Like OR Status LIKE $Like
                ORDER BY Id DESC;";
                // An empty or null search makes $Search '' and matches every row. Otherwise, for
                // "mil" the pattern is "%mil%", which SQLite LIKE matches case-insensitively for
                // ASCII letters in any of the six listed columns. A % or _ typed into the search
                // text acts as a wildcard.
                command.Parameters.AddWithValue("$Search", searchText ?? "");
                // With a null searchText the pattern becomes "%%", but $Search is already '' in
                // that case, so the filter is true anyway.
                command.Parameters.AddWithValue("$Like", $"%{searchText}%");
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    result.Add(Map(reader));
            }
            // The using block above has already disposed the reader, so LoadItems runs its own
            // query on the same connection.
            foreach (var order in result)
                order.Items = LoadItems(connection, order.Id);
            return result;
        }
        /// <summary>
        /// Loads one order with snapshotted values and line items.
        /// </summary>
        public static SalesOrder? GetOrder(int orderId)
        {
            using var connection = DatabaseConfiguration.CreateConnection();
            connection.Open();
            using var command = connection.CreateCommand();
            // This column list must match the one in GetOrders position for position, because Map
            // reads by ordinal.
            command.CommandText = @"SELECT Id,ProjectId,OfferId,OrderNumber,
                OfferNumber,CustomerName,Title,ServiceType,MaterialCostCents,WorkHours,
                HourlyRateCents,DiscountAmountCents,NetAmountCents,VatRate,GrossAmountCents,Status,
                OrderDate,DueDate,ProductionDate,VehicleModel,LicensePlate,VehicleColor,
                Notes,IntroductionText,ClosingText,HideItemsTable,CreatedAt,IsLocked,
                ProductionStartedAt,ReadyAt,CompletedAt,CancelledAt,
                COALESCE((SELECT InvoiceNumber FROM Invoices
                    WHERE Id=(SELECT InvoiceId FROM SalesOrderInvoiceLinks
                              WHERE SalesOrderId=SalesOrders.Id)),'')
                FROM SalesOrders WHERE Id=$Id;";
            command.Parameters.AddWithValue("$Id", orderId);
            using var reader = command.ExecuteReader();
            // An unknown id returns null. ConvertOfferToOrder turns that null into
            // SALES_ORDER_NOT_FOUND.
            if (!reader.Read())
                return null;
            var order = Map(reader);
            // The order reader is closed before LoadItems starts its item query on the same
            // connection.
            reader.Close();
            order.Items = LoadItems(connection, order.Id);
            return order;
        }
        /// <summary>
        /// Updates mutable workflow fields only.
        /// Financial snapshots remain untouched.
        /// </summary>
        public static void UpdateWorkflow(
            int orderId,
            string status,
            string dueDate,
            string notes)
        {
            DatabaseService.Initialize();
            using var connection = DatabaseConfiguration.CreateConnection();
            connection.Open();
            // The normalized status is what gets stored and what the CASE branches compare
            // against. Those comparisons only match the exact spellings listed in the SQL.
            var normalized = SalesOrderStatusCodes.Normalize(status);
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using var command = connection.CreateCommand();
            // Each milestone timestamp is set only while it is NULL or empty, so it records the
            // first time a status reached that stage and is never overwritten. For example,
            // setting 'Completed' on an order that never started stamps ProductionStartedAt,
            // ReadyAt and CompletedAt with the same $Now. Moving the order back to 'InProduction'
            // later keeps all three. 'Cancelled' sets only CancelledAt.
            command.CommandText = @"UPDATE SalesOrders SET
                Status=$Status,DueDate=$DueDate,Notes=$Notes,
                ProductionStartedAt=CASE
                    WHEN $Status IN ('InProduction','ReadyForInstallation','Completed')
                         AND COALESCE(ProductionStartedAt,'')='' THEN $Now
                    ELSE ProductionStartedAt END,
                ReadyAt=CASE
                    WHEN $Status IN ('ReadyForInstallation','Completed')
                         AND COALESCE(ReadyAt,'')='' THEN $Now
                    ELSE ReadyAt END,
                CompletedAt=CASE
                    WHEN $Status='Completed' AND COALESCE(CompletedAt,'')='' THEN $Now
                    ELSE CompletedAt END,
                CancelledAt=CASE
                    WHEN $Status='Cancelled' AND COALESCE(CancelledAt,'')='' THEN $Now
                    ELSE CancelledAt END
                WHERE Id=$Id;";
            command.Parameters.AddWithValue("$Status", normalized);
            command.Parameters.AddWithValue("$DueDate", dueDate ?? "");
            command.Parameters.AddWithValue("$Notes", notes ?? "");
            command.Parameters.AddWithValue("$Now", now);
            command.Parameters.AddWithValue("$Id", orderId);
            // An id that matches no row updates 0 rows and throws. Only exactly one affected row
            // counts as success.
            if (command.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("SALES_ORDER_NOT_FOUND");
        }
        /// <summary>
        /// Updates only document texts and display settings.
        /// Financial snapshots stay untouched.
        /// </summary>
        public static void UpdateDocumentText(
            int orderId,
            string introductionText,
            string closingText,
            bool hideItemsTable,
            IEnumerable<SalesOrderItem> items)
        {
            // The header update and all description updates share one transaction, so they are
            // committed together or not at all. No row-count check is made, so an unknown orderId
            // changes nothing and does not throw.
            using var connection = DatabaseConfiguration.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"UPDATE SalesOrders SET IntroductionText=$IntroductionText,
                    ClosingText=$ClosingText,HideItemsTable=$HideItemsTable WHERE Id=$Id;";
                command.Parameters.AddWithValue("$IntroductionText", introductionText ?? "");
                command.Parameters.AddWithValue("$ClosingText", closingText ?? "");
                command.Parameters.AddWithValue("$HideItemsTable", hideItemsTable ? 1 : 0);
                command.Parameters.AddWithValue("$Id", orderId);
                command.ExecuteNonQuery();
            }
            // Only each item's Description is written. Quantity, price and tax stay as they were
            // copied.
            foreach (var item in items)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The SalesOrderId condition means an item id that belongs to another order
                // matches no row and is left unchanged.
                command.CommandText = "UPDATE SalesOrderItems SET Description=$Description WHERE Id=$Id AND SalesOrderId=$OrderId;";
                command.Parameters.AddWithValue("$Description", item.Description ?? "");
                command.Parameters.AddWithValue("$Id", item.Id);
                command.Parameters.AddWithValue("$OrderId", orderId);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        /// <summary>
        /// Updates production dates, vehicle details and due date.
        /// Financial snapshots remain untouched.
        /// </summary>
        public static void UpdateProductionDetails(
            int orderId,
            string productionDate,
            string deliveryDate,
            string vehicleModel,
            string licensePlate,
            string vehicleColor)
        {
            DatabaseService.Initialize();
            using var connection = DatabaseConfiguration.CreateConnection();
            connection.Open();
            using var command = connection.CreateCommand();
            // The delivery date is written to DueDate, the same column that UpdateWorkflow sets,
            // so whichever method runs last decides the stored value.
            command.CommandText = @"UPDATE SalesOrders SET
                ProductionDate=$ProductionDate,DueDate=$DeliveryDate,
                VehicleModel=$VehicleModel,LicensePlate=$LicensePlate,VehicleColor=$VehicleColor
                WHERE Id=$Id;";
            // Each input is trimmed, and null becomes "", so the columns never receive NULL from
            // this method.
            command.Parameters.AddWithValue("$ProductionDate", productionDate?.Trim() ?? "");
            command.Parameters.AddWithValue("$DeliveryDate", deliveryDate?.Trim() ?? "");
            command.Parameters.AddWithValue("$VehicleModel", vehicleModel?.Trim() ?? "");
            command.Parameters.AddWithValue("$LicensePlate", licensePlate?.Trim() ?? "");
            command.Parameters.AddWithValue("$VehicleColor", vehicleColor?.Trim() ?? "");
            command.Parameters.AddWithValue("$Id", orderId);
            // As in UpdateWorkflow, an id that matches no row throws.
            if (command.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("SALES_ORDER_NOT_FOUND");
        }
        /// <summary>
        /// This check is bound to the caller's transaction so that it sees the same database state
        /// as the insert that follows it.
        /// </summary>
        private static bool OrderExists(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int offerId)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "SELECT COUNT(*) FROM SalesOrders WHERE OfferId=$Id;";
            command.Parameters.AddWithValue("$Id", offerId);
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }
        /// <summary>
        /// Reads one offer and its items through the caller's transaction and returns null when no
        /// offer row has the id. Amounts are rebuilt from the cents columns with
        /// MoneyMath.FromCents. WorkHours and the rates are read as doubles and converted to
        /// decimal.
        /// </summary>
        private static Offer? LoadOffer(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int offerId)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"SELECT Id,ProjectId,OfferNumber,CustomerName,
                Title,ServiceType,MaterialCostCents,WorkHours,HourlyRateCents,DiscountAmountCents,
                NetAmountCents,VatRate,GrossAmountCents,Status,IntroductionText,ClosingText,HideItemsTable
                FROM Offers WHERE Id=$Id;";
            command.Parameters.AddWithValue("$Id", offerId);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
                return null;
            // Ordinals follow the SELECT list above. OfferNumber and Title are read without a null
            // check, unlike the columns guarded by IsDBNull.
            var offer = new Offer
            {
                Id = reader.GetInt32(0),
                ProjectId = reader.GetInt32(1),
                OfferNumber = reader.GetString(2),
                CustomerName = reader.IsDBNull(3) ? "" : reader.GetString(3),
                Title = reader.GetString(4),
                ServiceType = reader.IsDBNull(5) ? "" : reader.GetString(5),
                MaterialCost = MoneyMath.FromCents(reader.GetInt64(6)),
                WorkHours = Convert.ToDecimal(reader.GetDouble(7)),
                HourlyRate = MoneyMath.FromCents(reader.GetInt64(8)),
                DiscountAmount = MoneyMath.FromCents(reader.GetInt64(9)),
                NetAmount = MoneyMath.FromCents(reader.GetInt64(10)),
                VatRate = Convert.ToDecimal(reader.GetDouble(11)),
                GrossAmount = MoneyMath.FromCents(reader.GetInt64(12)),
                Status = reader.IsDBNull(13) ? "" : reader.GetString(13),
                IntroductionText = reader.IsDBNull(14) ? "" : reader.GetString(14),
                ClosingText = reader.IsDBNull(15) ? "" : reader.GetString(15),
                HideItemsTable = !reader.IsDBNull(16) && reader.GetInt32(16) == 1
            };
            // The offer reader is closed before the item query runs on the same connection.
            reader.Close();
            using var itemCommand = connection.CreateCommand();
            itemCommand.Transaction = transaction;
            // Sorting by Position and then Id keeps items with equal positions in a stable order.
            // That order is the one in which ConvertOfferToOrder copies them.
            itemCommand.CommandText = @"SELECT Id,OfferId,Position,CatalogItemId,ProductName,
                                                Description,Unit,Quantity,UnitPriceCents,TaxRate
                FROM OfferItems WHERE OfferId=$Id ORDER BY Position,Id;";
            itemCommand.Parameters.AddWithValue("$Id", offerId);
            using var items = itemCommand.ExecuteReader();
            while (items.Read())
            {
                offer.Items.Add(new OfferItem
                {
                    Id = items.GetInt32(0),
                    OfferId = items.GetInt32(1),
                    Position = items.GetInt32(2),
                    CatalogItemId = items.GetInt32(3),
                    ProductName = items.GetString(4),
                    Description = items.GetString(5),
                    Unit = items.GetString(6),
                    Quantity = Convert.ToDecimal(items.GetDouble(7)),
                    UnitPrice = MoneyMath.FromCents(items.GetInt64(8)),
                    TaxRate = Convert.ToDecimal(items.GetDouble(9))
                });
            }
            return offer;
        }
        /// <summary>
        /// Passes the conversion's connection and transaction on, so the generated number is
        /// produced within the same unit of work as the order insert.
        /// </summary>
        private static string AllocateNumber(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int year)
        {
            return DatabaseNumberService.GenerateSalesOrderNumber(
                connection, transaction, year);
        }

        /// <summary>
        /// For a requested value of "  A-7 ", the trimmed "A-7" is checked. If any order already
        /// has that exact OrderNumber, the method throws. Otherwise "A-7" is returned. Null or
        /// whitespace-only input skips the check and allocates a number.
        /// </summary>
        private static string ResolveOrderNumber(
            SqliteConnection connection,
            SqliteTransaction transaction,
            string? requestedOrderNumber,
            int year)
        {
            var supplied = requestedOrderNumber?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(supplied))
                return AllocateNumber(connection, transaction, year);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "SELECT COUNT(*) FROM SalesOrders WHERE OrderNumber=$Number;";
            command.Parameters.AddWithValue("$Number", supplied);
            if (Convert.ToInt32(command.ExecuteScalar()) > 0)
                throw new InvalidOperationException("SALES_ORDER_NUMBER_ALREADY_EXISTS");
            return supplied;
        }
        /// <summary>
        /// Reads the current row of a reader produced by the shared SELECT in GetOrders or
        /// GetOrder, with ordinals 0 to 32 matching that column list. Nullable text becomes "".
        /// Money comes from cents columns. A flag is true only when it is stored as 1. The status
        /// is passed through SalesOrderStatusCodes.Normalize on the way out, the same as on the way
        /// in.
        /// </summary>
        private static SalesOrder Map(SqliteDataReader reader)
        {
            return new SalesOrder
            {
                Id = reader.GetInt32(0),
                ProjectId = reader.GetInt32(1),
                OfferId = reader.GetInt32(2),
                OrderNumber = reader.GetString(3),
                OfferNumber = reader.IsDBNull(4) ? "" : reader.GetString(4),
                CustomerName = reader.IsDBNull(5) ? "" : reader.GetString(5),
                Title = reader.GetString(6),
                ServiceType = reader.IsDBNull(7) ? "" : reader.GetString(7),
                MaterialCost = MoneyMath.FromCents(reader.GetInt64(8)),
                WorkHours = Convert.ToDecimal(reader.GetDouble(9)),
                HourlyRate = MoneyMath.FromCents(reader.GetInt64(10)),
                DiscountAmount = MoneyMath.FromCents(reader.GetInt64(11)),
                NetAmount = MoneyMath.FromCents(reader.GetInt64(12)),
                VatRate = Convert.ToDecimal(reader.GetDouble(13)),
                GrossAmount = MoneyMath.FromCents(reader.GetInt64(14)),
                Status = SalesOrderStatusCodes.Normalize(reader.GetString(15)),
                OrderDate = reader.IsDBNull(16) ? "" : reader.GetString(16),
                DueDate = reader.IsDBNull(17) ? "" : reader.GetString(17),
                ProductionDate = reader.IsDBNull(18) ? "" : reader.GetString(18),
                VehicleModel = reader.IsDBNull(19) ? "" : reader.GetString(19),
                LicensePlate = reader.IsDBNull(20) ? "" : reader.GetString(20),
                VehicleColor = reader.IsDBNull(21) ? "" : reader.GetString(21),
                Notes = reader.IsDBNull(22) ? "" : reader.GetString(22),
                IntroductionText = reader.IsDBNull(23) ? "" : reader.GetString(23),
                ClosingText = reader.IsDBNull(24) ? "" : reader.GetString(24),
                HideItemsTable = !reader.IsDBNull(25) && reader.GetInt32(25) == 1,
                CreatedAt = reader.IsDBNull(26) ? "" : reader.GetString(26),
                IsLocked = !reader.IsDBNull(27) && reader.GetInt32(27) == 1,
                ProductionStartedAt = reader.IsDBNull(28) ? "" : reader.GetString(28),
                ReadyAt = reader.IsDBNull(29) ? "" : reader.GetString(29),
                CompletedAt = reader.IsDBNull(30) ? "" : reader.GetString(30),
                CancelledAt = reader.IsDBNull(31) ? "" : reader.GetString(31),
                InvoiceNumber = reader.IsDBNull(32) ? "" : reader.GetString(32)
            };
        }
        /// <summary>
        /// Returns the items of one order sorted by Position and then Id, or an empty list when
        /// none exist. It takes no transaction, so within an open transaction it reads only what
        /// this connection can see.
        /// </summary>
        private static List<SalesOrderItem> LoadItems(
            SqliteConnection connection,
            int orderId)
        {
            var result = new List<SalesOrderItem>();
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT Id,SalesOrderId,Position,Description,Unit,Quantity,UnitPriceCents,VatRate
                FROM SalesOrderItems WHERE SalesOrderId=$Id ORDER BY Position,Id;";
            command.Parameters.AddWithValue("$Id", orderId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new SalesOrderItem
                {
                    Id = reader.GetInt32(0),
                    SalesOrderId = reader.GetInt32(1),
                    Position = reader.GetInt32(2),
                    Description = reader.GetString(3),
                    Unit = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    Quantity = Convert.ToDecimal(reader.GetDouble(5)),
                    UnitPrice = MoneyMath.FromCents(reader.GetInt64(6)),
                    VatRate = reader.IsDBNull(7)
                        ? 19m : Convert.ToDecimal(reader.GetDouble(7))
                });
            }
            return result;
        }
    }
}
