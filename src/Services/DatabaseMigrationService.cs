using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services;

/// <summary>
/// Holds no state between calls: every method opens a fresh connection or works on the one handed
/// to it, so the ledger table and the file on disk are the only things that link the steps.
/// </summary>
public static class DatabaseMigrationService
{
    /// <summary>
    /// These strings are the primary keys written to SchemaMigrations.MigrationId; changing a value
    /// after release makes existing databases treat that step as never applied and run it again.
    /// </summary>
    private const string LegacyCustomerMigration =
        "2026-07-14_unify_customer_database";
    private const string MaterialRollWidthsMigration =
        "2026-07-15_material_roll_widths";
    private const string ProductionCostsMigration =
        "2026-07-15_production_costs";
    private const string SmallMaterialsMigration =
        "2026-07-15_small_materials_cleaning";
    private const string InvoiceComplianceMigration =
        "2026-07-15_invoice_compliance";
    /// <summary>
    /// Like the other IDs, this must stay unique among the constants, because a duplicate would
    /// make the second step see the first one's ledger row and skip itself.
    /// </summary>
    private const string SalesOrdersMigration = "2026-07-15_sales_orders";
    private const string SalesOrderProductionInvoiceMigration =
        "2026-07-15_sales_order_production_invoice";
    private const string ProductionPlanningMigration =
        "2026-07-15_production_planning";
    private const string OfferCatalogMigration = "2026-07-15_offer_catalog";
    private const string CatalogHierarchyMigration = "2026-07-16_catalog_hierarchy";
    private const string CatalogManagementMigration = "2026-07-16_catalog_management";
    private const string OfferTemplatesMigration = "2026-07-16_offer_templates";
    private const string ProductionWorkCardMigration = "2026-07-16_production_work_card";
    private const string SmartMaterialImportMigration =
        "2026-07-16_smart_material_import";
    /// <summary>
    /// Pairs with user_version 15 in ApplyFinancialPrecisionMigration, the highest version set in
    /// this class.
    /// </summary>
    private const string FinancialPrecisionMigration =
        "2026-07-18_financial_precision";

    /// <summary>
    /// Runs the startup part of the migration: file seeding, repository setup and the one-time
    /// legacy customer import. The Apply methods handle later schema steps separately.
    /// </summary>
    public static void InitializeAndMigrate()
    {
        // Does nothing if the folder already exists; it has to come before any file is copied into
        // it or any connection opens a database file there.
        Directory.CreateDirectory(DatabaseConfiguration.AppFolder);

        // Must run before anything else touches the database, because it does nothing once the
        // unified file exists; any earlier call that created that file would silently prevent the
        // legacy copy.
        CreateUnifiedDatabaseFromLegacyCore();
        // These run before the import below, which inserts into main.CustomersV11,
        // main.CustomerContacts and main.CustomerProjects and therefore needs those tables present
        // in the unified database.
        CustomerRepository.Initialize();
        CustomerContactRepository.Initialize();
        CustomerProjectRepository.Initialize();

        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();

        // The ledger table has to exist before MigrationWasApplied queries it, or the SELECT fails
        // on a fresh database.
        EnsureMigrationTable(connection);
        // The import commits its ledger row in the same transaction as the copied rows, so this
        // check stops it from running a second time after one successful pass.
        if (!MigrationWasApplied(connection, LegacyCustomerMigration))
        {
            ImportLegacyCustomerDatabase(connection);
        }
    }

    /// <summary>
    /// Turns each material's single roll width into a default row in MaterialRollWidths, converting
    /// roll prices to per-metre prices. For example, PurchasePrice 120 and RollLengthM 50 give 2.4
    /// per metre. When RollLengthM is 0 or negative, the price is copied unchanged. Materials whose
    /// RollWidthCm is 0 or less are left out. Both Materials and MaterialRollWidths must already
    /// exist.
    /// </summary>
    public static void ApplyMaterialRollWidthsMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        EnsureMigrationTable(connection);

        if (MigrationWasApplied(connection, MaterialRollWidthsMigration))
        {
            return;
        }

        // The data copy and the ledger row commit together; if either command throws, disposing
        // the uncommitted transaction rolls both back and the step runs again on the next start.
        using var transaction = connection.BeginTransaction();

        using var migrate = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to execute a command on a connection with a pending
        // transaction unless the command's Transaction is set, so each command here is bound
        // explicitly.
        migrate.Transaction = transaction;
        // INSERT OR IGNORE skips any row that would break a constraint of MaterialRollWidths
        // instead of aborting the whole copy, so rows already present for a material are kept as
        // they are.
        migrate.CommandText = """
                  INSERT OR IGNORE INTO MaterialRollWidths
                  (MaterialId,WidthCm,PurchasePricePerM,SellingPricePerM,
                   StockMeters,MinimumStockMeters,IsDefault,CreatedAt)
                  SELECT Id,RollWidthCm,
                         CASE WHEN RollLengthM > 0 THEN PurchasePrice / RollLengthM ELSE PurchasePrice END,
                         CASE WHEN RollLengthM > 0 THEN SellingPrice / RollLengthM ELSE SellingPrice END,
                         StockMeters,MinimumStockMeters,1,$CreatedAt
                  FROM Materials
                  WHERE RollWidthCm > 0;
                  """;
        // The timestamp is local time stored as text in the same format as the ledger's AppliedAt
        // values.
        migrate.Parameters.AddWithValue(
            "$CreatedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        migrate.ExecuteNonQuery();

        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // Both statements run in order from one command; the version bump is part of the committed
        // transaction, so user_version only moves to 2 if the copy succeeded.
        insert.CommandText = """
                  INSERT INTO SchemaMigrations (MigrationId,AppliedAt)
                  VALUES ($MigrationId,$AppliedAt);
                  PRAGMA user_version=2;
                  """;
        insert.Parameters.AddWithValue(
            "$MigrationId",
            MaterialRollWidthsMigration);
        insert.Parameters.AddWithValue(
            "$AppliedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        insert.ExecuteNonQuery();

        transaction.Commit();
    }



    /// <summary>
    /// Only records the ledger row and sets user_version to 3; it changes no tables and uses no
    /// explicit transaction, so the single command runs in SQLite's autocommit mode.
    /// </summary>
    public static void ApplyProductionCostsMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();

        EnsureMigrationTable(connection);

        if (MigrationWasApplied(connection, ProductionCostsMigration))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
                  INSERT INTO SchemaMigrations (MigrationId,AppliedAt)
                  VALUES ($MigrationId,$AppliedAt);
                  PRAGMA user_version=3;
                  """;
        command.Parameters.AddWithValue(
            "$MigrationId",
            ProductionCostsMigration);
        command.Parameters.AddWithValue(
            "$AppliedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
    }


    /// <summary>
    /// Same ledger-only pattern as ApplyProductionCostsMigration, moving user_version to 4.
    /// </summary>
    public static void ApplySmallMaterialsMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();

        EnsureMigrationTable(connection);

        if (MigrationWasApplied(connection, SmallMaterialsMigration))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
                  INSERT INTO SchemaMigrations (MigrationId,AppliedAt)
                  VALUES ($MigrationId,$AppliedAt);
                  PRAGMA user_version=4;
                  """;
        command.Parameters.AddWithValue(
            "$MigrationId",
            SmallMaterialsMigration);
        command.Parameters.AddWithValue(
            "$AppliedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Same ledger-only pattern, moving user_version to 5.
    /// </summary>
    public static void ApplyInvoiceComplianceMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();

        EnsureMigrationTable(connection);

        if (MigrationWasApplied(connection, InvoiceComplianceMigration))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
                  INSERT INTO SchemaMigrations (MigrationId,AppliedAt)
                  VALUES ($MigrationId,$AppliedAt);
                  PRAGMA user_version=5;
                  """;
        command.Parameters.AddWithValue(
            "$MigrationId",
            InvoiceComplianceMigration);
        command.Parameters.AddWithValue(
            "$AppliedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Same ledger-only pattern, moving user_version to 6.
    /// </summary>
    public static void ApplySalesOrdersMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();

        EnsureMigrationTable(connection);

        if (MigrationWasApplied(connection, SalesOrdersMigration))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
                  INSERT INTO SchemaMigrations (MigrationId,AppliedAt)
                  VALUES ($MigrationId,$AppliedAt);
                  PRAGMA user_version=6;
                  """;
        command.Parameters.AddWithValue(
            "$MigrationId",
            SalesOrdersMigration);
        command.Parameters.AddWithValue(
            "$AppliedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
    }


    /// <summary>
    /// Same ledger-only pattern, moving user_version to 7.
    /// </summary>
    public static void ApplySalesOrderProductionInvoiceMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();

        EnsureMigrationTable(connection);

        if (MigrationWasApplied(
            connection,
            SalesOrderProductionInvoiceMigration))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
                  INSERT INTO SchemaMigrations (MigrationId,AppliedAt)
                  VALUES ($MigrationId,$AppliedAt);
                  PRAGMA user_version=7;
                  """;
        command.Parameters.AddWithValue(
            "$MigrationId",
            SalesOrderProductionInvoiceMigration);
        command.Parameters.AddWithValue(
            "$AppliedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Same ledger-only pattern, moving user_version to 8.
    /// </summary>
    public static void ApplyProductionPlanningMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();

        EnsureMigrationTable(connection);

        if (MigrationWasApplied(connection, ProductionPlanningMigration))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
                  INSERT INTO SchemaMigrations (MigrationId,AppliedAt)
                  VALUES ($MigrationId,$AppliedAt);
                  PRAGMA user_version=8;
                  """;
        command.Parameters.AddWithValue(
            "$MigrationId",
            ProductionPlanningMigration);
        command.Parameters.AddWithValue(
            "$AppliedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Creates the catalog table and adds catalog link and pricing columns to OfferItems. From this
    /// step on, user_version is written after the commit on a separate statement, not inside the
    /// ledger command.
    /// </summary>
    public static void ApplyOfferCatalogMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        EnsureMigrationTable(connection);
        if (MigrationWasApplied(connection, OfferCatalogMigration))
        {
            // Setting the version even when the ledger row exists brings user_version up to 9 on
            // databases where the ledger row was committed but the version was never written.
            SetUserVersion(connection, 9);
            return;
        }
        using var transaction = connection.BeginTransaction();
        // IF NOT EXISTS leaves an existing CatalogItems table untouched, including any columns it
        // lacks; later steps add those through AddColumnIfMissing.
        ExecuteMigrationSql(
            connection,
            transaction,
            """
                CREATE TABLE IF NOT EXISTS CatalogItems (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ItemType TEXT NOT NULL DEFAULT 'Material',
                    Category TEXT NOT NULL DEFAULT '',
                    ProductName TEXT NOT NULL,
                    Description TEXT NOT NULL DEFAULT '',
                    Unit TEXT NOT NULL DEFAULT 'Stk.',
                    PurchasePrice REAL NOT NULL DEFAULT 0,
                    SellingPrice REAL NOT NULL DEFAULT 0,
                    TaxRate REAL NOT NULL DEFAULT 19,
                    CategoryResourceKey TEXT NOT NULL DEFAULT '',
                    ResourcePrefix TEXT NOT NULL DEFAULT '',
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    CreatedAt TEXT NOT NULL
                );
                """);
        // SQLite only allows ADD COLUMN with NOT NULL when a non-null default is given; existing
        // offer items receive 0, '', 'Stk.' and 19 through these defaults.
        AddColumnIfMissing(
            connection,
            transaction,
            "OfferItems",
            "CatalogItemId",
            "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(
            connection,
            transaction,
            "OfferItems",
            "ProductName",
            "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(
            connection,
            transaction,
            "OfferItems",
            "Unit",
            "TEXT NOT NULL DEFAULT 'Stk.'");
        AddColumnIfMissing(
            connection,
            transaction,
            "OfferItems",
            "TaxRate",
            "REAL NOT NULL DEFAULT 19");
        // The ledger insert shares the transaction with the schema changes, so a failure in any
        // AddColumnIfMissing call leaves no ledger row and the step repeats.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
                  INSERT INTO SchemaMigrations (MigrationId,AppliedAt)
                  VALUES ($MigrationId,$AppliedAt);
                  """;
        command.Parameters.AddWithValue(
            "$MigrationId",
            OfferCatalogMigration);
        command.Parameters.AddWithValue(
            "$AppliedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
        transaction.Commit();
        // Runs after Commit, outside the transaction, so user_version is only raised once the
        // schema changes and ledger row are durable.
        SetUserVersion(connection, 9);
    }

    /// <summary>
    /// Adds the subcategory columns to CatalogItems. That table is created by
    /// ApplyOfferCatalogMigration, so this step fails and rolls back if that one has not run.
    /// </summary>
    public static void ApplyCatalogHierarchyMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        EnsureMigrationTable(connection);
        if (MigrationWasApplied(connection, CatalogHierarchyMigration))
        {
            SetUserVersion(connection, 10);
            return;
        }
        using var transaction = connection.BeginTransaction();
        AddColumnIfMissing(
            connection,
            transaction,
            "CatalogItems",
            "Subcategory",
            "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(
            connection,
            transaction,
            "CatalogItems",
            "SubcategoryResourceKey",
            "TEXT NOT NULL DEFAULT ''");
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
                                    INSERT INTO SchemaMigrations (MigrationId,AppliedAt)
                                    VALUES ($MigrationId,$AppliedAt);
                                    """;
        command.Parameters.AddWithValue(
            "$MigrationId",
            CatalogHierarchyMigration);
        command.Parameters.AddWithValue(
            "$AppliedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
        transaction.Commit();
        SetUserVersion(connection, 10);
    }

    /// <summary>
    /// Adds the IsCustomized flag to CatalogItems with default 0, so every existing catalog row
    /// starts out as not customized; also depends on CatalogItems existing.
    /// </summary>
    public static void ApplyCatalogManagementMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        EnsureMigrationTable(connection);
        if (MigrationWasApplied(connection, CatalogManagementMigration))
        {
            SetUserVersion(connection, 11);
            return;
        }
        using var transaction = connection.BeginTransaction();
        AddColumnIfMissing(
            connection,
            transaction,
            "CatalogItems",
            "IsCustomized",
            "INTEGER NOT NULL DEFAULT 0");
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
                                    INSERT INTO SchemaMigrations (MigrationId,AppliedAt)
                                    VALUES ($MigrationId,$AppliedAt);
                                    """;
        command.Parameters.AddWithValue(
            "$MigrationId", CatalogManagementMigration);
        command.Parameters.AddWithValue(
            "$AppliedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
        transaction.Commit();
        SetUserVersion(connection, 11);
    }

    /// <summary>
    /// Creates the template header and template item tables in one transaction. The item table
    /// carries the same default product fields as OfferItems, plus Position and Quantity.
    /// </summary>
    public static void ApplyOfferTemplatesMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        EnsureMigrationTable(connection);
        if (MigrationWasApplied(connection, OfferTemplatesMigration))
        {
            SetUserVersion(connection, 12);
            return;
        }
        using var transaction = connection.BeginTransaction();
        // The ON DELETE CASCADE on TemplateId removes a template's items only on connections where
        // SQLite foreign key enforcement is switched on; the index supports loading and deleting
        // items by template.
        ExecuteMigrationSql(connection, transaction, """
            CREATE TABLE IF NOT EXISTS OfferTemplates (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Description TEXT NOT NULL DEFAULT '',
                ResourcePrefix TEXT NOT NULL DEFAULT '', IsActive INTEGER NOT NULL DEFAULT 1, CreatedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS OfferTemplateItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, TemplateId INTEGER NOT NULL, Position INTEGER NOT NULL,
                CatalogItemId INTEGER NOT NULL DEFAULT 0, ProductName TEXT NOT NULL DEFAULT '',
                Description TEXT NOT NULL DEFAULT '', Unit TEXT NOT NULL DEFAULT 'Stk.', Quantity REAL NOT NULL DEFAULT 1,
                UnitPrice REAL NOT NULL DEFAULT 0, TaxRate REAL NOT NULL DEFAULT 19,
                FOREIGN KEY (TemplateId) REFERENCES OfferTemplates(Id) ON DELETE CASCADE);
            CREATE INDEX IF NOT EXISTS IX_OfferTemplateItems_TemplateId ON OfferTemplateItems(TemplateId);
            """);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO SchemaMigrations (MigrationId,AppliedAt) VALUES ($MigrationId,$AppliedAt);
            """;
        command.Parameters.AddWithValue("$MigrationId", OfferTemplatesMigration);
        command.Parameters.AddWithValue("$AppliedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
        transaction.Commit();
        SetUserVersion(connection, 12);
    }

    /// <summary>
    /// Adds vehicle and production fields to SalesOrders as nullable TEXT, so existing orders get
    /// NULL. SalesOrderItems.Unit gets a NOT NULL column with an empty-string default.
    /// </summary>
    public static void ApplyProductionWorkCardMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        EnsureMigrationTable(connection);
        if (MigrationWasApplied(connection, ProductionWorkCardMigration))
        {
            SetUserVersion(connection, 13);
            return;
        }
        using var transaction = connection.BeginTransaction();
        AddColumnIfMissing(connection, transaction, "SalesOrders", "ProductionDate", "TEXT");
        AddColumnIfMissing(connection, transaction, "SalesOrders", "VehicleModel", "TEXT");
        AddColumnIfMissing(connection, transaction, "SalesOrders", "LicensePlate", "TEXT");
        AddColumnIfMissing(connection, transaction, "SalesOrders", "VehicleColor", "TEXT");
        AddColumnIfMissing(
            connection, transaction, "SalesOrderItems", "Unit", "TEXT NOT NULL DEFAULT ''");
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
                                    INSERT INTO SchemaMigrations (MigrationId,AppliedAt)
                                    VALUES ($MigrationId,$AppliedAt);
                                    """;
        command.Parameters.AddWithValue("$MigrationId", ProductionWorkCardMigration);
        command.Parameters.AddWithValue("$AppliedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
        transaction.Commit();
        SetUserVersion(connection, 13);
    }

    /// <summary>
    /// Adds supplier SKU and source profile columns to Materials, both defaulting to empty strings.
    /// </summary>
    public static void ApplySmartMaterialImportMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        EnsureMigrationTable(connection);
        if (MigrationWasApplied(connection, SmartMaterialImportMigration))
        {
            SetUserVersion(connection, 14);
            return;
        }
        using var transaction = connection.BeginTransaction();
        AddColumnIfMissing(connection, transaction, "Materials", "SupplierSku", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, transaction, "Materials", "SourceProfile", "TEXT NOT NULL DEFAULT ''");
        // The composite index serves lookups that filter by SourceProfile first and then
        // SupplierSku; a query on SupplierSku alone cannot use it as a prefix.
        ExecuteMigrationSql(connection, transaction, """
                  CREATE INDEX IF NOT EXISTS IX_Materials_SourceProfile_SupplierSku
                  ON Materials(SourceProfile, SupplierSku);
                  """);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
                                    INSERT INTO SchemaMigrations (MigrationId,AppliedAt)
                                    VALUES ($MigrationId,$AppliedAt);
                                    """;
        command.Parameters.AddWithValue("$MigrationId", SmartMaterialImportMigration);
        command.Parameters.AddWithValue("$AppliedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
        transaction.Commit();
        SetUserVersion(connection, 14);
    }

    /// <summary>
    /// Adds integer cent columns next to each money amount, backfills item VAT rates and reinstalls
    /// the lock triggers. All of this happens in one transaction, followed by setting user_version
    /// to 15.
    /// </summary>
    public static void ApplyFinancialPrecisionMigration()
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        EnsureMigrationTable(connection);
        if (MigrationWasApplied(connection, FinancialPrecisionMigration))
        {
            SetUserVersion(connection, 15);
            return;
        }
        using var transaction = connection.BeginTransaction();
        // The lock triggers are dropped first so the UPDATE statements below can rewrite rows of
        // locked orders and invoices without being aborted; they are recreated at the end of the
        // same transaction.
        ExecuteMigrationSql(connection, transaction, """
                  DROP TRIGGER IF EXISTS TR_SalesOrderItems_BlockLockedUpdate;
                  DROP TRIGGER IF EXISTS TR_Invoices_BlockLockedUpdate;
                  DROP TRIGGER IF EXISTS TR_InvoiceItems_BlockLockedUpdate;
                  """);
        // Existing sales order items get 19 from the default, which the backfill further down
        // treats as "not yet set".
        AddColumnIfMissing(connection, transaction, "SalesOrderItems", "VatRate",
            "REAL NOT NULL DEFAULT 19");
        // For each listed amount column, a matching Cents column is added and filled from the
        // current value. For example, Offers.NetAmount gets Offers.NetAmountCents.
        AddMoneyColumns(connection, transaction, "Offers",
            "MaterialCost", "HourlyRate",
            "DiscountAmount", "NetAmount",
            "GrossAmount");
        AddMoneyColumns(connection, transaction, "OfferItems", "UnitPrice");
        AddMoneyColumns(connection, transaction, "SalesOrders",
            "MaterialCost", "HourlyRate",
            "DiscountAmount", "NetAmount",
            "GrossAmount");
        AddMoneyColumns(connection, transaction, "SalesOrderItems",
            "UnitPrice");
        AddMoneyColumns(connection, transaction, "Invoices",
            "NetAmount", "GrossAmount");
        AddMoneyColumns(connection, transaction, "InvoiceItems", "UnitPrice");
        // Items whose VatRate is NULL or 19 take their order's VatRate. For example, an order with
        // VatRate 7 turns its items from 19 into 7. If no matching order row exists or its rate is
        // NULL, COALESCE keeps 19.
        ExecuteMigrationSql(connection, transaction, """
                  UPDATE SalesOrderItems SET VatRate=COALESCE(
                    (SELECT VatRate FROM SalesOrders WHERE Id=SalesOrderItems.SalesOrderId),19)
                  WHERE VatRate IS NULL OR VatRate=19;
                  """);
        // These workflow tables are optional here: the cent columns are only added when the table
        // is present, so databases without them still migrate.
        if (TableExists(connection, transaction, "WorkflowDocuments"))
            AddMoneyColumns(connection, transaction, "WorkflowDocuments",
                "NetAmount", "GrossAmount");
        if (TableExists(connection, transaction, "WorkflowPayments"))
            AddMoneyColumns(connection, transaction, "WorkflowPayments", "Amount");
        // Any UPDATE on an item whose order has IsLocked=1 is aborted with SALES_ORDER_IMMUTABLE.
        // RAISE(ABORT) fails the statement and undoes its changes, and the message reaches the
        // caller in the raised SqliteException.
        ExecuteMigrationSql(connection, transaction, """
                CREATE TRIGGER IF NOT EXISTS TR_SalesOrderItems_BlockLockedUpdate
                BEFORE UPDATE ON SalesOrderItems
                WHEN EXISTS (SELECT 1 FROM SalesOrders WHERE Id=OLD.SalesOrderId AND IsLocked=1)
                BEGIN
                    SELECT RAISE(ABORT, 'SALES_ORDER_IMMUTABLE');
                END;
                """);
        // The first trigger rejects updates to an invoice row that is already locked, judged by
        // its old IsLocked value. The second rejects updates to items of a locked invoice. Both
        // abort with INVOICE_LOCKED.
        ExecuteMigrationSql(connection, transaction, """
                CREATE TRIGGER IF NOT EXISTS TR_Invoices_BlockLockedUpdate
                BEFORE UPDATE ON Invoices
                WHEN OLD.IsLocked = 1
                BEGIN
                    SELECT RAISE(ABORT, 'INVOICE_LOCKED');
                END;
                CREATE TRIGGER IF NOT EXISTS TR_InvoiceItems_BlockLockedUpdate
                BEFORE UPDATE ON InvoiceItems
                WHEN EXISTS (SELECT 1 FROM Invoices WHERE Id=OLD.InvoiceId AND IsLocked=1)
                BEGIN
                    SELECT RAISE(ABORT, 'INVOICE_LOCKED');
                END;
                """);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
                                    INSERT INTO SchemaMigrations (MigrationId,AppliedAt)
                                    VALUES ($MigrationId,$AppliedAt);
                                    """;
        command.Parameters.AddWithValue("$MigrationId", FinancialPrecisionMigration);
        command.Parameters.AddWithValue("$AppliedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.ExecuteNonQuery();
        transaction.Commit();
        SetUserVersion(connection, 15);
    }

    /// <summary>
    /// Table and column names are spliced into the SQL text, not bound as parameters, so each must
    /// be a valid unquoted identifier. The cents value is recomputed for all rows of the table on
    /// every call, whether or not the column already existed.
    /// </summary>
    private static void AddMoneyColumns(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        params string[] columns)
    {
        foreach (var column in columns)
        {
            var centsColumn = column + "Cents";
            AddColumnIfMissing(connection, transaction, table, centsColumn,
                "INTEGER NOT NULL DEFAULT 0");
            // ROUND before CAST avoids truncating binary-float error. For example, 19.99 * 100
            // evaluates to 1998.9999999999998: ROUND gives 1999, whereas CAST alone would store
            // 1998. A NULL amount becomes 0 through COALESCE.
            ExecuteMigrationSql(connection, transaction, $"""
                UPDATE {table} SET {centsColumn}=CAST(ROUND(COALESCE({column},0)*100,0) AS INTEGER);
                """);
        }
    }

    /// <summary>
    /// Queries sqlite_master inside the caller's transaction, so a table created earlier in the
    /// same uncommitted transaction is also found.
    /// </summary>
    private static bool TableExists(
        SqliteConnection connection, SqliteTransaction transaction, string table)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$Name;";
        command.Parameters.AddWithValue("$Name", table);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    private static void SetUserVersion(
    SqliteConnection connection,
    int version)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA user_version={version};";
        command.ExecuteNonQuery();
    }

    private static void AddColumnIfMissing(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        string column,
        string definition)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA table_info(" + table + ");";

        using var reader = command.ExecuteReader();
        var exists = false;

        while (reader.Read())
        {
            // Field 1 of each table_info row is the column name; the comparison ignores case
            // because SQLite treats column names case-insensitively, so "unit" and "Unit" count as
            // the same column.
            if (string.Equals(
                reader.GetString(1),
                column,
                StringComparison.OrdinalIgnoreCase))
            {
                exists = true;
                break;
            }
        }

        // Finishes the table_info read before the ALTER runs on the same connection, rather than
        // leaving the statement open until the using scope ends.
        reader.Close();

        if (exists)
            return;

        ExecuteMigrationSql(
            connection,
            transaction,
            $"ALTER TABLE {table} ADD COLUMN {column} {definition};");
    }

    /// <summary>
    /// Runs one or more statements in the given transaction; Microsoft.Data.Sqlite executes each
    /// statement of a multi-statement text in order and stops at the first error.
    /// </summary>
    private static void ExecuteMigrationSql(
    SqliteConnection connection,
    SqliteTransaction transaction,
    string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Seeds the unified database by copying the legacy core file, but only when the unified file
    /// does not exist yet and the legacy file does. In any other case it returns without touching
    /// the disk.
    /// </summary>
    private static void CreateUnifiedDatabaseFromLegacyCore()
    {
        if (File.Exists(DatabaseConfiguration.DatabasePath))
        {
            return;
        }

        if (!File.Exists(DatabaseConfiguration.LegacyCoreDatabasePath))
        {
            return;
        }

        // The copy goes to a side file first and is then moved into place, so DatabasePath only
        // appears once the whole file has been written.
        var temporaryPath = DatabaseConfiguration.DatabasePath + ".migration-copy";

        try
        {
            // overwrite: true lets a side file left behind by an interrupted earlier run be
            // replaced instead of blocking the copy.
            File.Copy(
                DatabaseConfiguration.LegacyCoreDatabasePath,
                temporaryPath,
                overwrite: true);

            File.Move(temporaryPath, DatabaseConfiguration.DatabasePath);
        }
        finally
        {
            // After a successful move the side file no longer exists; this removes it only when
            // the copy or the move failed part-way.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// MigrationId is the primary key, so recording the same ID twice fails the insert and rolls
    /// back the transaction it belongs to.
    /// </summary>
    private static void EnsureMigrationTable(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
                CREATE TABLE IF NOT EXISTS SchemaMigrations (
                    MigrationId TEXT PRIMARY KEY,
                    AppliedAt TEXT NOT NULL
                );
                """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns true when a ledger row with exactly this ID exists; the comparison is on the raw
    /// string, so the constants must not change between releases.
    /// </summary>
    private static bool MigrationWasApplied(
        SqliteConnection connection,
        string migrationId)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT COUNT(*) FROM SchemaMigrations WHERE MigrationId=$MigrationId;";
        command.Parameters.AddWithValue("$MigrationId", migrationId);

        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Copies customer, contact and project rows from the legacy customer file into the main
    /// database and records the migration. When that file is missing, the ledger row is still
    /// written, so the import is never attempted again.
    /// </summary>
    private static void ImportLegacyCustomerDatabase(SqliteConnection connection)
    {
        var importCustomerTables =
            File.Exists(DatabaseConfiguration.LegacyCustomerDatabasePath);

        // SQLite does not allow ATTACH inside an open transaction, so the legacy file is attached
        // before the transaction begins.
        if (importCustomerTables)
        {
            AttachLegacyCustomerDatabase(connection);
        }

        try
        {
            // Declared inside the try block, so the transaction is committed or rolled back and
            // disposed before the finally block detaches the legacy database. DETACH would fail
            // while the transaction was still open.
            using var transaction = connection.BeginTransaction();

            if (importCustomerTables)
            {
                // Customers are copied first, so contacts and projects that carry a CustomerId
                // find their parent rows already in place.
                CopyCustomers(connection, transaction);
                CopyCustomerContacts(connection, transaction);
                CopyCustomerProjects(connection, transaction);
            }

            using var insertMigration = connection.CreateCommand();
            insertMigration.Transaction = transaction;
            insertMigration.CommandText = """
                      INSERT INTO SchemaMigrations (MigrationId, AppliedAt)
                      VALUES ($MigrationId, $AppliedAt);
                      """;
            insertMigration.Parameters.AddWithValue(
                "$MigrationId",
                LegacyCustomerMigration);
            insertMigration.Parameters.AddWithValue(
                "$AppliedAt",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            insertMigration.ExecuteNonQuery();

            transaction.Commit();
        }
        finally
        {
            if (importCustomerTables)
            {
                DetachLegacyCustomerDatabase(connection);
            }
        }
    }

    /// <summary>
    /// The path is bound as a parameter; the alias LegacyCustomers is the schema name that the copy
    /// queries read from.
    /// </summary>
    private static void AttachLegacyCustomerDatabase(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "ATTACH DATABASE $DatabasePath AS LegacyCustomers;";
        command.Parameters.AddWithValue(
            "$DatabasePath",
            DatabaseConfiguration.LegacyCustomerDatabasePath);
        command.ExecuteNonQuery();
    }

    private static void DetachLegacyCustomerDatabase(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "DETACH DATABASE LegacyCustomers;";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Copies customers with their original Ids, so contacts and projects keep pointing at the
    /// right customer. Rows whose Id already exists in main are skipped, which leaves current data
    /// in place when both databases hold the same Id.
    /// </summary>
    private static void CopyCustomers(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        ExecuteCopy(
            connection,
            transaction,
            """
                  INSERT INTO main.CustomersV11
                  (Id,CustomerNumber,CompanyName,ContactPerson,Phone,Mobile,Email,Website,
                   Street,ZipCode,City,Country,VatId,TaxNumber,CustomerType,CustomerGroup,
                   PriceGroup,Status,PaymentStatus,PaymentTerm,IsActive,CreatedBy,LastEditedBy,
                   LastContactDate,TotalProjects,TotalOffers,TotalInvoices,OpenAmount,Notes,
                   CreatedAt,UpdatedAt)
                  SELECT Id,CustomerNumber,CompanyName,ContactPerson,Phone,Mobile,Email,Website,
                         Street,ZipCode,City,Country,VatId,TaxNumber,CustomerType,CustomerGroup,
                         PriceGroup,Status,PaymentStatus,PaymentTerm,IsActive,CreatedBy,LastEditedBy,
                         LastContactDate,TotalProjects,TotalOffers,TotalInvoices,OpenAmount,Notes,
                         CreatedAt,UpdatedAt
                  FROM LegacyCustomers.CustomersV11 source
                  WHERE NOT EXISTS
                  (SELECT 1 FROM main.CustomersV11 target WHERE target.Id=source.Id);
                  """);
    }

    /// <summary>
    /// Same Id-preserving copy for contacts; legacy rows whose Id is already used in main are left
    /// behind, not renumbered.
    /// </summary>
    private static void CopyCustomerContacts(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        ExecuteCopy(
            connection,
            transaction,
            """
                  INSERT INTO main.CustomerContacts
                  (Id,CustomerId,FirstName,LastName,Position,Phone,Mobile,Email,IsMainContact,
                   Notes,CreatedAt,UpdatedAt)
                  SELECT Id,CustomerId,FirstName,LastName,Position,Phone,Mobile,Email,IsMainContact,
                         Notes,CreatedAt,UpdatedAt
                  FROM LegacyCustomers.CustomerContacts source
                  WHERE NOT EXISTS
                  (SELECT 1 FROM main.CustomerContacts target WHERE target.Id=source.Id);
                  """);
    }

    /// <summary>
    /// Same Id-preserving copy for projects, with existing main rows taking precedence over legacy
    /// rows of the same Id.
    /// </summary>
    private static void CopyCustomerProjects(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        ExecuteCopy(
            connection,
            transaction,
            """
                  INSERT INTO main.CustomerProjects
                  (Id,CustomerId,ProjectNumber,Title,ProjectType,Status,Location,StartDate,DueDate,
                   EstimatedAmount,Notes,CreatedAt,UpdatedAt)
                  SELECT Id,CustomerId,ProjectNumber,Title,ProjectType,Status,Location,StartDate,DueDate,
                         EstimatedAmount,Notes,CreatedAt,UpdatedAt
                  FROM LegacyCustomers.CustomerProjects source
                  WHERE NOT EXISTS
                  (SELECT 1 FROM main.CustomerProjects target WHERE target.Id=source.Id);
                  """);
    }

    /// <summary>
    /// Runs one copy statement in the import transaction, so a failure in any of the three copies
    /// rolls back all of them together with the ledger row.
    /// </summary>
    private static void ExecuteCopy(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
