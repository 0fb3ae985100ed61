/*
 * Creates and upgrades the SQLite schema for customers, offers, catalog and templates, sales
 * orders, invoices, production tasks, CRM, scheduling, materials, measurements and media.
 * Initialize opens one connection and runs every statement on it in a fixed order. New databases
 * get each table from CREATE TABLE IF NOT EXISTS, which leaves an existing table's shape
 * untouched, so ALTER TABLE ADD COLUMN calls through TryExecute bring older tables up to date; a
 * few columns exist only through those calls. Triggers then make sales orders, locked invoices
 * with their items, and audit events immutable, and indexes add uniqueness rules such as one sales
 * order per offer.
 */
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services;

public static partial class DatabaseService
{
    /// <summary>
    /// Can run against an empty file or an existing one, because each CREATE uses IF NOT EXISTS or
    /// follows a DROP, and each ADD COLUMN goes through TryExecute. Initialize opens no
    /// transaction, so if an Execute throws, the steps before it stay applied and the rest are
    /// skipped; running Initialize again resumes from the state already on disk.
    /// </summary>
    public static void Initialize()
    {
        // One connection serves all statements below and is disposed when Initialize returns or
        // throws.
        using var connection = new SqliteConnection(ConnectionString);
        // Opened before the first Execute, since every helper call below receives this connection
        // and runs its statement on it.
        connection.Open();

        // CreatedAt is NOT NULL with no default, so every insert must supply it; each table in
        // this file that declares CreatedAt this way has the same rule.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS Customers (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CompanyName TEXT NOT NULL,
                ContactName TEXT,
                Phone TEXT,
                Email TEXT,
                City TEXT,
                Notes TEXT,
                CreatedAt TEXT NOT NULL
            );
            """);

        // Money is kept twice per amount, as a REAL column and an INTEGER cents column, e.g.
        // MaterialCost 12.34 next to MaterialCostCents 1234. VatRate holds a percentage with
        // default 19. Link columns such as ProjectId, CustomerId and SourceSalesOrderId are NOT
        // NULL with default 0, so an unlinked offer stores 0 rather than NULL. Columns declared
        // here never reach an Offers table that already exists; those get them from the ALTER
        // calls further down.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS Offers (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ProjectId INTEGER NOT NULL DEFAULT 0,
                OfferNumber TEXT NOT NULL,
                CustomerId INTEGER NOT NULL DEFAULT 0,
                CustomerName TEXT,
                RecipientContact TEXT NOT NULL DEFAULT '',
                RecipientStreet TEXT NOT NULL DEFAULT '',
                RecipientZipCode TEXT NOT NULL DEFAULT '',
                RecipientCity TEXT NOT NULL DEFAULT '',
                RecipientCountry TEXT NOT NULL DEFAULT '',
                RecipientEmail TEXT NOT NULL DEFAULT '',
                RecipientPhone TEXT NOT NULL DEFAULT '',
                Title TEXT NOT NULL,
                ServiceType TEXT,
                MaterialCost REAL NOT NULL DEFAULT 0,
                MaterialCostCents INTEGER NOT NULL DEFAULT 0,
                WorkHours REAL NOT NULL DEFAULT 0,
                HourlyRate REAL NOT NULL DEFAULT 0,
                HourlyRateCents INTEGER NOT NULL DEFAULT 0,
                DiscountAmount REAL NOT NULL DEFAULT 0,
                DiscountAmountCents INTEGER NOT NULL DEFAULT 0,
                NetAmount REAL NOT NULL DEFAULT 0,
                NetAmountCents INTEGER NOT NULL DEFAULT 0,
                VatRate REAL NOT NULL DEFAULT 19,
                GrossAmount REAL NOT NULL DEFAULT 0,
                GrossAmountCents INTEGER NOT NULL DEFAULT 0,
                Status TEXT,
                IntroductionText TEXT NOT NULL DEFAULT '',
                ClosingText TEXT NOT NULL DEFAULT '',
                HideItemsTable INTEGER NOT NULL DEFAULT 0,
                InvoiceType TEXT NOT NULL DEFAULT 'Standard',
                SourceSalesOrderId INTEGER NOT NULL DEFAULT 0,
                CancellationReason TEXT NOT NULL DEFAULT '',
                CreatedAt TEXT NOT NULL
            );
            """);

        // Items point to their offer through OfferId without a FOREIGN KEY clause, so the database
        // neither checks that the offer exists nor removes items with it. Position orders an
        // offer's lines and nothing here makes it unique. CatalogItemId is 0 for a line inserted
        // without a catalog link.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS OfferItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                OfferId INTEGER NOT NULL,
                Position INTEGER NOT NULL,
                CatalogItemId INTEGER NOT NULL DEFAULT 0,
                ProductName TEXT NOT NULL DEFAULT '',
                Description TEXT NOT NULL,
                Unit TEXT NOT NULL DEFAULT 'Stk.',
                Quantity REAL NOT NULL DEFAULT 1,
                UnitPrice REAL NOT NULL DEFAULT 0,
                UnitPriceCents INTEGER NOT NULL DEFAULT 0,
                TaxRate REAL NOT NULL DEFAULT 19
            );
            """);

        // SQLite has no boolean type, so flags such as IsActive and IsCustomized are INTEGER 0 or
        // 1, with IsActive starting at 1; HideItemsTable, IsLocked and IsDefault elsewhere in this
        // schema follow the same convention.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS CatalogItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ItemType TEXT NOT NULL DEFAULT 'Material',
                Category TEXT NOT NULL DEFAULT '',
                Subcategory TEXT NOT NULL DEFAULT '',
                ProductName TEXT NOT NULL,
                Description TEXT NOT NULL DEFAULT '',
                Unit TEXT NOT NULL DEFAULT 'Stk.',
                PurchasePrice REAL NOT NULL DEFAULT 0,
                SellingPrice REAL NOT NULL DEFAULT 0,
                TaxRate REAL NOT NULL DEFAULT 19,
                CategoryResourceKey TEXT NOT NULL DEFAULT '',
                SubcategoryResourceKey TEXT NOT NULL DEFAULT '',
                ResourcePrefix TEXT NOT NULL DEFAULT '',
                IsActive INTEGER NOT NULL DEFAULT 1,
                IsCustomized INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL
            );
            """);

        // Parent of OfferTemplateItems; deleting a template removes its items through the cascade
        // declared there, provided foreign key enforcement is switched on for the connection,
        // which SQLite leaves off by default.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS OfferTemplates (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Description TEXT NOT NULL DEFAULT '',
                ResourcePrefix TEXT NOT NULL DEFAULT '',
                IsActive INTEGER NOT NULL DEFAULT 1,
                CreatedAt TEXT NOT NULL
            );
            """);

        // Unlike OfferItems, this table declares its parent link as a FOREIGN KEY with ON DELETE
        // CASCADE, and UnitPrice has no cents column beside it.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS OfferTemplateItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TemplateId INTEGER NOT NULL,
                Position INTEGER NOT NULL,
                CatalogItemId INTEGER NOT NULL DEFAULT 0,
                ProductName TEXT NOT NULL DEFAULT '',
                Description TEXT NOT NULL DEFAULT '',
                Unit TEXT NOT NULL DEFAULT 'Stk.',
                Quantity REAL NOT NULL DEFAULT 1,
                UnitPrice REAL NOT NULL DEFAULT 0,
                TaxRate REAL NOT NULL DEFAULT 19,
                FOREIGN KEY (TemplateId) REFERENCES OfferTemplates(Id) ON DELETE CASCADE
            );
            """);
        // SQLite does not index foreign key columns on its own, so without this index lookups and
        // cascade deletes by TemplateId would scan the whole item table.
        Execute(connection, """
            CREATE INDEX IF NOT EXISTS IX_OfferTemplateItems_TemplateId
                ON OfferTemplateItems(TemplateId);
            """);

        // IsLocked defaults to 1, so an order inserted without an explicit IsLocked=0 is locked at
        // once and the item insert trigger below then rejects any SalesOrderItems for it. The
        // commercial columns (numbers, customer, title, amounts, OrderDate, CreatedAt) are frozen
        // after insert by TR_SalesOrders_BlockCommercialUpdate, while Status, DueDate,
        // ProductionDate, the vehicle fields, Notes and the lifecycle timestamps stay writable.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS SalesOrders (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ProjectId INTEGER NOT NULL DEFAULT 0,
                OfferId INTEGER NOT NULL,
                OrderNumber TEXT NOT NULL,
                OfferNumber TEXT,
                CustomerName TEXT,
                Title TEXT NOT NULL,
                ServiceType TEXT,
                MaterialCost REAL NOT NULL DEFAULT 0,
                MaterialCostCents INTEGER NOT NULL DEFAULT 0,
                WorkHours REAL NOT NULL DEFAULT 0,
                HourlyRate REAL NOT NULL DEFAULT 0,
                HourlyRateCents INTEGER NOT NULL DEFAULT 0,
                DiscountAmount REAL NOT NULL DEFAULT 0,
                DiscountAmountCents INTEGER NOT NULL DEFAULT 0,
                NetAmount REAL NOT NULL DEFAULT 0,
                NetAmountCents INTEGER NOT NULL DEFAULT 0,
                VatRate REAL NOT NULL DEFAULT 19,
                GrossAmount REAL NOT NULL DEFAULT 0,
                GrossAmountCents INTEGER NOT NULL DEFAULT 0,
                Status TEXT NOT NULL DEFAULT 'Confirmed',
                OrderDate TEXT,
                DueDate TEXT,
                ProductionDate TEXT,
                VehicleModel TEXT,
                LicensePlate TEXT,
                VehicleColor TEXT,
                Notes TEXT,
                IntroductionText TEXT NOT NULL DEFAULT '',
                ClosingText TEXT NOT NULL DEFAULT '',
                HideItemsTable INTEGER NOT NULL DEFAULT 0,
                ProductionStartedAt TEXT,
                ReadyAt TEXT,
                CompletedAt TEXT,
                CancelledAt TEXT,
                CreatedAt TEXT NOT NULL,
                IsLocked INTEGER NOT NULL DEFAULT 1,
                FOREIGN KEY (OfferId) REFERENCES Offers(Id)
            );
            """);

        // No cascade is declared here; once the delete trigger below exists, order rows cannot be
        // deleted at all. Unit defaults to empty text, not to the default used by OfferItems.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS SalesOrderItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SalesOrderId INTEGER NOT NULL,
                Position INTEGER NOT NULL,
                Description TEXT NOT NULL,
                Unit TEXT NOT NULL DEFAULT '',
                Quantity REAL NOT NULL DEFAULT 1,
                UnitPrice REAL NOT NULL DEFAULT 0,
                UnitPriceCents INTEGER NOT NULL DEFAULT 0,
                VatRate REAL NOT NULL DEFAULT 19,
                FOREIGN KEY (SalesOrderId) REFERENCES SalesOrders(Id)
            );
            """);

        // One counter row per OrderYear value, with LastNumber starting at 0 when a year's row is
        // first inserted; this method creates the table but writes no rows.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS SalesOrderNumberSequences (
                OrderYear INTEGER PRIMARY KEY,
                LastNumber INTEGER NOT NULL DEFAULT 0
            );
            """);
        // Several statements are passed in one text. The unique index on OfferId allows at most
        // one sales order per offer, so inserting a second order for offer 7 fails with a
        // constraint error; the one on OrderNumber rejects a repeated number. If existing rows
        // already hold such duplicates, creating the index fails and Initialize throws. The item
        // index serves reading an order's lines by Position.
        Execute(connection, """
            CREATE UNIQUE INDEX IF NOT EXISTS IX_SalesOrders_OrderNumber
                ON SalesOrders(OrderNumber);
                CREATE UNIQUE INDEX IF NOT EXISTS IX_SalesOrders_OfferId
                ON SalesOrders(OfferId);
                CREATE INDEX IF NOT EXISTS IX_SalesOrderItems_OrderId
                ON SalesOrderItems(SalesOrderId,Position);
            """);

        // IS NOT is used rather than <> because it compares NULL as a value: with OLD.ServiceType
        // NULL and NEW.ServiceType 'X', NULL <> 'X' yields NULL and would not fire, while NULL IS
        // NOT 'X' is true and aborts. RAISE(ABORT) undoes the current statement and returns the
        // given text as the error message. The delete trigger has no WHEN clause, so no sales
        // order can be deleted. The item triggers test the parent's IsLocked, so items change only
        // while it is 0. The item update trigger created here is replaced further down.
        Execute(connection, """
            CREATE TRIGGER IF NOT EXISTS TR_SalesOrders_BlockCommercialUpdate
                BEFORE UPDATE ON SalesOrders
                WHEN NEW.ProjectId IS NOT OLD.ProjectId
                  OR NEW.OfferId IS NOT OLD.OfferId
                  OR NEW.OrderNumber IS NOT OLD.OrderNumber
                  OR NEW.OfferNumber IS NOT OLD.OfferNumber
                  OR NEW.CustomerName IS NOT OLD.CustomerName
                  OR NEW.Title IS NOT OLD.Title
                  OR NEW.ServiceType IS NOT OLD.ServiceType
                  OR NEW.MaterialCost IS NOT OLD.MaterialCost
                  OR NEW.WorkHours IS NOT OLD.WorkHours
                  OR NEW.HourlyRate IS NOT OLD.HourlyRate
                  OR NEW.DiscountAmount IS NOT OLD.DiscountAmount
                  OR NEW.NetAmount IS NOT OLD.NetAmount
                  OR NEW.VatRate IS NOT OLD.VatRate
                  OR NEW.GrossAmount IS NOT OLD.GrossAmount
                  OR NEW.OrderDate IS NOT OLD.OrderDate
                  OR NEW.CreatedAt IS NOT OLD.CreatedAt
                BEGIN
                    SELECT RAISE(ABORT, 'SALES_ORDER_IMMUTABLE');
                END;

                CREATE TRIGGER IF NOT EXISTS TR_SalesOrders_BlockDelete
                BEFORE DELETE ON SalesOrders
                BEGIN
                    SELECT RAISE(ABORT, 'SALES_ORDER_DELETE_NOT_ALLOWED');
                END;

                CREATE TRIGGER IF NOT EXISTS TR_SalesOrderItems_BlockLockedInsert
                BEFORE INSERT ON SalesOrderItems
                WHEN EXISTS (SELECT 1 FROM SalesOrders WHERE Id=NEW.SalesOrderId AND IsLocked=1)
                BEGIN
                    SELECT RAISE(ABORT, 'SALES_ORDER_IMMUTABLE');
                END;

                CREATE TRIGGER IF NOT EXISTS TR_SalesOrderItems_BlockLockedUpdate
                BEFORE UPDATE ON SalesOrderItems
                WHEN EXISTS (SELECT 1 FROM SalesOrders WHERE Id=OLD.SalesOrderId AND IsLocked=1)
                BEGIN
                    SELECT RAISE(ABORT, 'SALES_ORDER_IMMUTABLE');
                END;

                CREATE TRIGGER IF NOT EXISTS TR_SalesOrderItems_BlockLockedDelete
                BEFORE DELETE ON SalesOrderItems
                WHEN EXISTS (SELECT 1 FROM SalesOrders WHERE Id=OLD.SalesOrderId AND IsLocked=1)
                BEGIN
                    SELECT RAISE(ABORT, 'SALES_ORDER_IMMUTABLE');
                END;
            """);

        // Migration for existing databases
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN ProjectId INTEGER NOT NULL DEFAULT 0;");
        // On an Offers table created by the statement above each of these columns already exists,
        // and SQLite rejects ADD COLUMN for an existing column; these calls go through TryExecute
        // rather than Execute for that case.
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN ServiceType TEXT;");
        // SQLite accepts ADD COLUMN with NOT NULL only together with a non-null DEFAULT; rows
        // already present receive that value, so older offers read MaterialCost as 0.
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN MaterialCost REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN WorkHours REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN HourlyRate REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN DiscountAmount REAL NOT NULL DEFAULT 0;");

        // Projekt-Datenbank
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS Projects (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ProjectNumber TEXT NOT NULL,
                CustomerName TEXT,
                Title TEXT NOT NULL,
                ServiceType TEXT,
                Status TEXT,
                DueDate TEXT,
                Location TEXT,
                ContactName TEXT,
                Notes TEXT,
                FolderPath TEXT,
                CreatedAt TEXT NOT NULL
            );
            """);

        // Every column added here is already declared in the Projects CREATE above, so these calls
        // change only a Projects table that lacks them.
        TryExecute(connection, "ALTER TABLE Projects ADD COLUMN ServiceType TEXT;");
        TryExecute(connection, "ALTER TABLE Projects ADD COLUMN Location TEXT;");
        TryExecute(connection, "ALTER TABLE Projects ADD COLUMN ContactName TEXT;");
        TryExecute(connection, "ALTER TABLE Projects ADD COLUMN Notes TEXT;");
        TryExecute(connection, "ALTER TABLE Projects ADD COLUMN FolderPath TEXT;");


        // This CREATE lacks IsLocked, LockedAt, PrintedAt, IsCancellation, OriginalInvoiceId,
        // InvoiceType, SourceSalesOrderId and CancellationReason; even a new database gets them
        // only from the ALTER calls further down, which run before the status migration that reads
        // IsLocked and LockedAt and before the lock triggers that name them.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS Invoices (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ProjectId INTEGER NOT NULL DEFAULT 0,
                InvoiceNumber TEXT NOT NULL,
                CustomerName TEXT,
                Title TEXT NOT NULL,
                ServiceType TEXT,
                NetAmount REAL NOT NULL DEFAULT 0,
                NetAmountCents INTEGER NOT NULL DEFAULT 0,
                VatRate REAL NOT NULL DEFAULT 19,
                GrossAmount REAL NOT NULL DEFAULT 0,
                GrossAmountCents INTEGER NOT NULL DEFAULT 0,
                Status TEXT,
                DueDate TEXT,
                Notes TEXT,
                IntroductionText TEXT NOT NULL DEFAULT '',
                ClosingText TEXT NOT NULL DEFAULT '',
                HideItemsTable INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL
            );
            """);

        // Deleting an invoice cascades to its items when foreign key enforcement is on; for a
        // locked invoice, the invoice delete trigger aborts before any cascade happens.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS InvoiceItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                InvoiceId INTEGER NOT NULL,
                Position INTEGER NOT NULL,
                Description TEXT NOT NULL,
                Quantity REAL NOT NULL DEFAULT 1,
                UnitPrice REAL NOT NULL DEFAULT 0,
                UnitPriceCents INTEGER NOT NULL DEFAULT 0,
                VatRate REAL NOT NULL DEFAULT 19,
                FOREIGN KEY (InvoiceId) REFERENCES Invoices(Id) ON DELETE CASCADE
            );
            """);

        // Same one-row-per-year counter shape as SalesOrderNumberSequences, keyed by InvoiceYear.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS InvoiceNumberSequences (
                InvoiceYear INTEGER PRIMARY KEY,
                LastNumber INTEGER NOT NULL DEFAULT 0
            );
            """);

        // Events reference Invoices without cascade, so with enforcement on, an invoice that has
        // events cannot be deleted, and the events themselves cannot be updated or deleted once
        // the triggers at the end exist.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS InvoiceAuditEvents (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                InvoiceId INTEGER NOT NULL,
                EventType TEXT NOT NULL,
                EventAt TEXT NOT NULL,
                Details TEXT,
                FOREIGN KEY (InvoiceId) REFERENCES Invoices(Id)
            );
            """);

        // SalesOrderId as primary key gives each order at most one linked invoice, and the UNIQUE
        // InvoiceId gives each invoice at most one order, making the link one-to-one. Deleting an
        // invoice removes its link row by cascade when foreign keys are enforced.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS SalesOrderInvoiceLinks (
                SalesOrderId INTEGER PRIMARY KEY,
                InvoiceId INTEGER NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL,
                FOREIGN KEY (SalesOrderId) REFERENCES SalesOrders(Id),
                FOREIGN KEY (InvoiceId) REFERENCES Invoices(Id) ON DELETE CASCADE
            );
            """);

        // OrderNumber, CustomerName and ProjectTitle are stored on the task as text beside
        // SalesOrderId. Priority and Status default to 'Normal' and 'Planned'; UpdatedAt, like
        // CreatedAt, has no default and must be supplied on insert.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS ProductionTasks (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SalesOrderId INTEGER NOT NULL,
                ProjectId INTEGER NOT NULL DEFAULT 0,
                OrderNumber TEXT NOT NULL,
                CustomerName TEXT,
                ProjectTitle TEXT NOT NULL,
                SourcePosition INTEGER NOT NULL DEFAULT 0,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                WorkStep TEXT NOT NULL,
                AssignedTo TEXT,
                Machine TEXT,
                PlannedDate TEXT,
                PlannedStart TEXT,
                PlannedEnd TEXT,
                Priority TEXT NOT NULL DEFAULT 'Normal',
                Status TEXT NOT NULL DEFAULT 'Planned',
                Notes TEXT,
                CreatedAt TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL,
                CompletedAt TEXT,
                FOREIGN KEY (SalesOrderId) REFERENCES SalesOrders(Id)
            );
            """);
        // The unique index is partial and covers only rows with SourcePosition > 0: an order may
        // hold one task per source position, so a second task for order 5 at position 2 fails,
        // while any number of tasks with SourcePosition 0 can coexist. The planning index serves
        // filtering by Status and PlannedDate, and the order index lists an order's tasks by
        // SortOrder, then Id.
        Execute(connection, """
            CREATE INDEX IF NOT EXISTS IX_ProductionTasks_Planning
                ON ProductionTasks(Status,PlannedDate,Priority);
                CREATE INDEX IF NOT EXISTS IX_ProductionTasks_Order
                ON ProductionTasks(SalesOrderId,SortOrder,Id);
                CREATE UNIQUE INDEX IF NOT EXISTS UX_ProductionTasks_SourcePosition
                ON ProductionTasks(SalesOrderId,SourcePosition)
                WHERE SourcePosition > 0;
            """);

        // CRM-Aktivitäten pro Projekt
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS CrmActivities (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ProjectId INTEGER NOT NULL DEFAULT 0,
                CustomerName TEXT,
                ContactName TEXT,
                ActivityType TEXT,
                Subject TEXT NOT NULL,
                DueDate TEXT,
                Status TEXT,
                Priority TEXT,
                Notes TEXT,
                CreatedAt TEXT NOT NULL
            );
            """);
        // ProjectId is already in the CREATE above, so this call adds the column only to a
        // CrmActivities table that lacks it.
        TryExecute(connection, "ALTER TABLE CrmActivities ADD COLUMN ProjectId INTEGER NOT NULL DEFAULT 0;");

        // Termin-Datenbank
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS ScheduleItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ProjectId INTEGER NOT NULL DEFAULT 0,
                LinkedOrderId INTEGER NOT NULL DEFAULT 0,
                LinkedOrderNumber TEXT NOT NULL DEFAULT '',
                AppointmentDate TEXT,
                StartTime TEXT,
                EndTime TEXT,
                CustomerName TEXT,
                ProjectTitle TEXT,
                AppointmentType TEXT,
                InstallerName TEXT,
                Vehicle TEXT,
                Location TEXT,
                Status TEXT,
                Notes TEXT,
                CreatedAt TEXT NOT NULL
            );
            """);
        // After these additions, rows without a linked order hold ProjectId 0, LinkedOrderId 0 and
        // LinkedOrderNumber ''.
        TryExecute(connection, "ALTER TABLE ScheduleItems ADD COLUMN ProjectId INTEGER NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE ScheduleItems ADD COLUMN LinkedOrderId INTEGER NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE ScheduleItems ADD COLUMN LinkedOrderNumber TEXT NOT NULL DEFAULT '';");

        // Materialdatenbank
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS Materials (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Manufacturer TEXT,
                ProductName TEXT NOT NULL,
                ArticleNumber TEXT,
                SupplierSku TEXT NOT NULL DEFAULT '',
                SourceProfile TEXT NOT NULL DEFAULT '',
                Category TEXT,
                Color TEXT,
                RollWidthCm REAL NOT NULL DEFAULT 0,
                RollLengthM REAL NOT NULL DEFAULT 0,
                PurchasePrice REAL NOT NULL DEFAULT 0,
                SellingPrice REAL NOT NULL DEFAULT 0,
                StockMeters REAL NOT NULL DEFAULT 0,
                MinimumStockMeters REAL NOT NULL DEFAULT 0,
                Supplier TEXT,
                StorageLocation TEXT,
                Notes TEXT,
                CreatedAt TEXT NOT NULL
            );
            """);
        // UNIQUE(MaterialId, WidthCm) allows one row per width of a material, so a second 100 cm
        // row for material 3 fails. Deleting the material removes its widths when foreign keys are
        // enforced. Prices in this table are per meter.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS MaterialRollWidths (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                MaterialId INTEGER NOT NULL,
                WidthCm REAL NOT NULL,
                PurchasePricePerM REAL NOT NULL DEFAULT 0,
                SellingPricePerM REAL NOT NULL DEFAULT 0,
                StockMeters REAL NOT NULL DEFAULT 0,
                MinimumStockMeters REAL NOT NULL DEFAULT 0,
                IsDefault INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL,
                FOREIGN KEY (MaterialId) REFERENCES Materials(Id) ON DELETE CASCADE,
                UNIQUE(MaterialId, WidthCm)
            );
            """);

        // Aufmaßdatenbank
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS Measurements (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ProjectId INTEGER NOT NULL DEFAULT 0,
                MeasurementNumber TEXT NOT NULL,
                CustomerName TEXT,
                ProjectTitle TEXT,
                AreaName TEXT,
                PositionName TEXT,
                MaterialName TEXT,
                WidthMm REAL NOT NULL DEFAULT 0,
                HeightMm REAL NOT NULL DEFAULT 0,
                Quantity INTEGER NOT NULL DEFAULT 1,
                AreaSqm REAL NOT NULL DEFAULT 0,
                LinearMeters REAL NOT NULL DEFAULT 0,
                InstallerName TEXT,
                MeasurementDate TEXT,
                Status TEXT,
                Checklist TEXT,
                Notes TEXT,
                CreatedAt TEXT NOT NULL
            );
            """);
        // Adds ProjectId only to a Measurements table that lacks it; the CREATE above already
        // declares it.
        TryExecute(connection, "ALTER TABLE Measurements ADD COLUMN ProjectId INTEGER NOT NULL DEFAULT 0;");

        // Fotos
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS ProjectMedia (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ProjectId INTEGER NOT NULL DEFAULT 0,
                MediaNumber TEXT NOT NULL,
                CustomerName TEXT,
                ProjectTitle TEXT,
                MediaType TEXT,
                Category TEXT,
                FilePath TEXT,
                LinkedMeasurement TEXT,
                SignatureName TEXT,
                SignatureText TEXT,
                Notes TEXT,
                CreatedAt TEXT NOT NULL
            );
            """);
        // Same ProjectId addition as for Measurements; a newly created ProjectMedia table already
        // has the column.
        TryExecute(connection, "ALTER TABLE ProjectMedia ADD COLUMN ProjectId INTEGER NOT NULL DEFAULT 0;");

        // Materialberechnung
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS MaterialCalculations (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ProjectId INTEGER NOT NULL DEFAULT 0,
                CalculationNumber TEXT NOT NULL,
                CustomerName TEXT,
                ProjectTitle TEXT,
                MaterialName TEXT,
                RollWidthCm REAL NOT NULL DEFAULT 0,
                WidthMm REAL NOT NULL DEFAULT 0,
                HeightMm REAL NOT NULL DEFAULT 0,
                Quantity INTEGER NOT NULL DEFAULT 1,
                AreaSqm REAL NOT NULL DEFAULT 0,
                RequiredLengthM REAL NOT NULL DEFAULT 0,
                WasteSqm REAL NOT NULL DEFAULT 0,
                PurchasePricePerM REAL NOT NULL DEFAULT 0,
                SellingPricePerM REAL NOT NULL DEFAULT 0,
                MaterialCost REAL NOT NULL DEFAULT 0,
                SellingPrice REAL NOT NULL DEFAULT 0,
                WorkHours REAL NOT NULL DEFAULT 0,
                HourlyRate REAL NOT NULL DEFAULT 0,
                TravelCost REAL NOT NULL DEFAULT 0,
                TotalCost REAL NOT NULL DEFAULT 0,
                TotalSelling REAL NOT NULL DEFAULT 0,
                Profit REAL NOT NULL DEFAULT 0,
                MarginPercent REAL NOT NULL DEFAULT 0,
                StockWarning TEXT,
                Notes TEXT,
                CreatedAt TEXT NOT NULL
            );
            """);
        // ProjectId is the only column here that the MaterialCalculations CREATE declares; from
        // GrossAreaSqm on, these calls are the only source of the columns for any database, new
        // ones included.
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN ProjectId INTEGER NOT NULL DEFAULT 0;");
        // Existing calculations read 0 for each new numeric column until they are saved again with
        // real values.
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN GrossAreaSqm REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN MaterialRollWidthId INTEGER NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN IsRotated INTEGER NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN UseTransferFilm INTEGER NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN TransferFilmPricePerSqm REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN TransferFilmCost REAL NOT NULL DEFAULT 0;");
        // WeedingLevel is text with default 'Simple' for existing rows and for inserts that omit
        // it.
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN WeedingLevel TEXT NOT NULL DEFAULT 'Simple';");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN WeedingMinutesPerSqm REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN WeedingTimeMinutes REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN TotalWorkHours REAL NOT NULL DEFAULT 0;");
        // The machine columns sit beside the weeding and work-hour columns above; all of them
        // start at 0 on rows that existed before these additions.
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN MachineMinutesPerMeter REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN MachineCostPerMinute REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN MachineRuntimeMinutes REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN MachineCost REAL NOT NULL DEFAULT 0;");
        // The surcharge is kept both as a percentage and as an amount, each with its own column
        // and default 0.
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN WorkshopSurchargePercent REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN WorkshopSurchargeCost REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN UseAssembly INTEGER NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN CleaningFlatFee REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN CleaningCost REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN CleaningWorkMinutes REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE MaterialCalculations ADD COLUMN AppliedCleaningWorkMinutes REAL NOT NULL DEFAULT 0;");
        // These SalesOrders timestamps are already in the CREATE above. Adding a column fires no
        // UPDATE trigger, so the immutability trigger does not block these calls.
        TryExecute(connection, "ALTER TABLE SalesOrders ADD COLUMN ProductionStartedAt TEXT;");
        TryExecute(connection, "ALTER TABLE SalesOrders ADD COLUMN ReadyAt TEXT;");
        TryExecute(connection, "ALTER TABLE SalesOrders ADD COLUMN CompletedAt TEXT;");
        TryExecute(connection, "ALTER TABLE SalesOrders ADD COLUMN CancelledAt TEXT;");

        // Migrationen für Projekt/Service bei Rechnungen
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN ProjectId INTEGER NOT NULL DEFAULT 0;");
        // ServiceType, NetAmount, VatRate, DueDate and Notes are in the Invoices CREATE, so these
        // calls change only an Invoices table that lacks them.
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN ServiceType TEXT;");
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN NetAmount REAL NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN VatRate REAL NOT NULL DEFAULT 19;");
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN DueDate TEXT;");
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN Notes TEXT;");
        // IsLocked and LockedAt are not in the Invoices CREATE, so these additions are needed on
        // every database before the status and lock UPDATE below reads them; IsLocked starts at 0,
        // leaving existing invoices unlocked until that UPDATE decides.
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN IsLocked INTEGER NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN LockedAt TEXT;");
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN PrintedAt TEXT;");
        // IsCancellation and OriginalInvoiceId default to 0, so existing invoices read as regular
        // invoices pointing to no original invoice.
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN IsCancellation INTEGER NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN OriginalInvoiceId INTEGER NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN IntroductionText TEXT NOT NULL DEFAULT '';");
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN ClosingText TEXT NOT NULL DEFAULT '';");
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN HideItemsTable INTEGER NOT NULL DEFAULT 0;");
        // The recipient and text columns are already in the Offers CREATE; these calls reach only
        // Offers tables that lack them.
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN CustomerId INTEGER NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN RecipientContact TEXT NOT NULL DEFAULT '';");
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN RecipientStreet TEXT NOT NULL DEFAULT '';");
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN RecipientZipCode TEXT NOT NULL DEFAULT '';");
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN RecipientCity TEXT NOT NULL DEFAULT '';");
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN RecipientCountry TEXT NOT NULL DEFAULT '';");
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN RecipientEmail TEXT NOT NULL DEFAULT '';");
        TryExecute(connection, "ALTER TABLE Offers ADD COLUMN RecipientPhone TEXT NOT NULL DEFAULT '';");
        // IntroductionText, ClosingText and HideItemsTable are not named in
        // TR_SalesOrders_BlockCommercialUpdate, so these document fields stay editable on a sales
        // order after insert.
        TryExecute(connection, "ALTER TABLE SalesOrders ADD COLUMN IntroductionText TEXT NOT NULL DEFAULT '';");
        TryExecute(connection, "ALTER TABLE SalesOrders ADD COLUMN ClosingText TEXT NOT NULL DEFAULT '';");
        TryExecute(connection, "ALTER TABLE SalesOrders ADD COLUMN HideItemsTable INTEGER NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN IntroductionText TEXT NOT NULL DEFAULT '';");
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN ClosingText TEXT NOT NULL DEFAULT '';");
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN HideItemsTable INTEGER NOT NULL DEFAULT 0;");
        // InvoiceType, SourceSalesOrderId and CancellationReason exist on Invoices only through
        // these additions; InvoiceType defaults to 'Standard'.
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN InvoiceType TEXT NOT NULL DEFAULT 'Standard';");
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN SourceSalesOrderId INTEGER NOT NULL DEFAULT 0;");
        TryExecute(connection, "ALTER TABLE Invoices ADD COLUMN CancellationReason TEXT NOT NULL DEFAULT '';");
        // CREATE TRIGGER IF NOT EXISTS would leave the earlier form, which rejects every update,
        // in place, so the trigger is dropped and created again on each run. The new form aborts
        // only when a locked order's item changes SalesOrderId, Position, Unit, Quantity,
        // UnitPrice, UnitPriceCents or VatRate; Description is not in the list, so rewording a
        // line on a locked order succeeds.
        Execute(connection, "DROP TRIGGER IF EXISTS TR_SalesOrderItems_BlockLockedUpdate;\n                CREATE TRIGGER TR_SalesOrderItems_BlockLockedUpdate\n                BEFORE UPDATE ON SalesOrderItems\n                WHEN EXISTS (SELECT 1 FROM SalesOrders WHERE Id=OLD.SalesOrderId AND IsLocked=1)\n                  AND (NEW.SalesOrderId IS NOT OLD.SalesOrderId\n                    OR NEW.Position IS NOT OLD.Position\n                    OR NEW.Unit IS NOT OLD.Unit\n                    OR NEW.Quantity IS NOT OLD.Quantity\n                    OR NEW.UnitPrice IS NOT OLD.UnitPrice\n                    OR NEW.UnitPriceCents IS NOT OLD.UnitPriceCents\n                    OR NEW.VatRate IS NOT OLD.VatRate)\n                BEGIN\n                    SELECT RAISE(ABORT, 'SALES_ORDER_IMMUTABLE');\n                END;");

        // The first UPDATE trims and lowercases a status and maps known labels to canonical
        // values, e.g. ' Bezahlt ' becomes 'bezahlt' and then 'Paid'; any other text, and NULL,
        // becomes 'Open'. Status IS NULL is tested separately because NULL NOT IN (...) yields
        // NULL, not true, and would skip the row. The second UPDATE follows the first so that rows
        // just normalized to Finalized, Printed, Paid or Cancellation get locked, with an empty or
        // NULL LockedAt filled from CreatedAt.
        Execute(connection, """
            UPDATE Invoices
            SET Status = CASE
                WHEN lower(trim(Status)) IN ('finalisiert','finalized','finalisé','finalizzato','kesinleştirildi') THEN 'Finalized'
                WHEN lower(trim(Status)) IN ('gedruckt','printed','imprimé','stampato','yazdırıldı') THEN 'Printed'
                WHEN lower(trim(Status)) IN ('bezahlt','paid','payé','pagato','ödendi') THEN 'Paid'
                WHEN lower(trim(Status)) IN ('stornorechnung','cancellation') THEN 'Cancellation'
                ELSE 'Open'
            END
            WHERE Status NOT IN ('Open','Finalized','Printed','Paid','Cancellation') OR Status IS NULL;

            UPDATE Invoices
            SET IsLocked = 1,
                LockedAt = CASE WHEN ifnull(LockedAt,'') = '' THEN CreatedAt ELSE LockedAt END
            WHERE Status IN ('Finalized','Printed','Paid','Cancellation')
              AND IsLocked = 0;
            """);

        // The invoice number index is partial: rows with an empty number are left out, so several
        // invoices may hold '' while two with the same non-empty number are rejected; if existing
        // rows already repeat a non-empty number, creating the index fails and Initialize throws.
        // The item index serves reading an invoice's lines by Position.
        Execute(connection, """
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Invoices_InvoiceNumber
                ON Invoices(InvoiceNumber)
                WHERE InvoiceNumber <> '';
                CREATE INDEX IF NOT EXISTS IX_InvoiceItems_InvoiceId
                ON InvoiceItems(InvoiceId,Position);
                CREATE UNIQUE INDEX IF NOT EXISTS IX_SalesOrderInvoiceLinks_InvoiceId
                ON SalesOrderInvoiceLinks(InvoiceId);
            """);

        // Created after the status and lock migration above, so that backfill can still write
        // IsLocked=1. On later runs the backfill only selects rows with IsLocked=0, and
        // OLD.IsLocked=1 never matches them. Once IsLocked=1, the row cannot be updated, including
        // IsLocked itself, except for the document texts and the table flag
        // (InvoiceComplianceService.UpdateDocumentTexts) and the renumbering of a legacy "AR-"
        // number (DatabaseNumberService.RepairLegacyPaymentDocumentNumbers); it cannot be deleted.
        // Dropped and recreated, like the order item trigger above, so the stricter form from an
        // earlier run or the migration is replaced. Its items cannot be inserted, changed or
        // removed either. Audit events can never be updated or deleted, so they are append-only.
        Execute(connection, """
            DROP TRIGGER IF EXISTS TR_Invoices_BlockLockedUpdate;
            CREATE TRIGGER TR_Invoices_BlockLockedUpdate
                BEFORE UPDATE OF Id,ProjectId,CustomerName,Title,ServiceType,NetAmount,NetAmountCents,VatRate,
                    GrossAmount,GrossAmountCents,Status,DueDate,Notes,CreatedAt,IsLocked,LockedAt,PrintedAt,
                    IsCancellation,OriginalInvoiceId,InvoiceType,SourceSalesOrderId,CancellationReason ON Invoices
                WHEN OLD.IsLocked = 1
                BEGIN
                    SELECT RAISE(ABORT, 'INVOICE_LOCKED');
                END;

                CREATE TRIGGER IF NOT EXISTS TR_Invoices_BlockLockedRenumber
                BEFORE UPDATE OF InvoiceNumber ON Invoices
                WHEN OLD.IsLocked = 1 AND OLD.InvoiceNumber NOT LIKE 'AR-%'
                BEGIN
                    SELECT RAISE(ABORT, 'INVOICE_LOCKED');
                END;

                CREATE TRIGGER IF NOT EXISTS TR_Invoices_BlockLockedDelete
                BEFORE DELETE ON Invoices
                WHEN OLD.IsLocked = 1
                BEGIN
                    SELECT RAISE(ABORT, 'INVOICE_LOCKED');
                END;

                CREATE TRIGGER IF NOT EXISTS TR_InvoiceItems_BlockLockedInsert
                BEFORE INSERT ON InvoiceItems
                WHEN EXISTS (SELECT 1 FROM Invoices WHERE Id=NEW.InvoiceId AND IsLocked=1)
                BEGIN
                    SELECT RAISE(ABORT, 'INVOICE_LOCKED');
                END;

                CREATE TRIGGER IF NOT EXISTS TR_InvoiceItems_BlockLockedUpdate
                BEFORE UPDATE ON InvoiceItems
                WHEN EXISTS (SELECT 1 FROM Invoices WHERE Id=OLD.InvoiceId AND IsLocked=1)
                BEGIN
                    SELECT RAISE(ABORT, 'INVOICE_LOCKED');
                END;

                CREATE TRIGGER IF NOT EXISTS TR_InvoiceItems_BlockLockedDelete
                BEFORE DELETE ON InvoiceItems
                WHEN EXISTS (SELECT 1 FROM Invoices WHERE Id=OLD.InvoiceId AND IsLocked=1)
                BEGIN
                    SELECT RAISE(ABORT, 'INVOICE_LOCKED');
                END;

                CREATE TRIGGER IF NOT EXISTS TR_InvoiceAuditEvents_BlockUpdate
                BEFORE UPDATE ON InvoiceAuditEvents
                BEGIN
                    SELECT RAISE(ABORT, 'AUDIT_EVENT_IMMUTABLE');
                END;

                CREATE TRIGGER IF NOT EXISTS TR_InvoiceAuditEvents_BlockDelete
                BEFORE DELETE ON InvoiceAuditEvents
                BEGIN
                    SELECT RAISE(ABORT, 'AUDIT_EVENT_IMMUTABLE');
                END;
            """);
    }
}
