/*
 * Persists offer templates with their line items and materials with their roll widths in SQLite,
 * and reads them back. Every public method calls Initialize before it opens its own connection
 * from ConnectionString, and disposes that connection before returning. Deletions gather matching
 * template Ids with a read first, then hand them to DeleteOfferTemplates, which removes the items
 * before the template row itself. Multi-row writes (a template with its items, or a replaced set
 * of roll widths) share one transaction, so they either all commit or none do. GetMaterials fills
 * each material's RollWidths by calling GetMaterialRollWidths once per row.
 */
using ZalriTia.Models;
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services;

public static partial class DatabaseService
{
    /// <summary>
    /// Removes trade offer templates whose resource prefix is not in the retained set.
    /// </summary>
    public static void RemoveUnmodifiedTradeOfferTemplatesExcept(IEnumerable<string> retainedPrefixes)
    {
        Initialize();
        // Blank or whitespace prefixes are dropped and the comparison ignores case, so
        // "TradeTemplate_A" keeps "tradetemplate_a". An empty or all-blank input leaves nothing
        // retained, and every matching trade template is removed.
        var retained = new HashSet<string>(
            retainedPrefixes.Where(prefix => !string.IsNullOrWhiteSpace(prefix)),
            StringComparer.OrdinalIgnoreCase);
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        var removableIds = new List<int>();
        using (var command = connection.CreateCommand())
        {
            // In LIKE, the underscore matches any single character, so this selects prefixes that
            // start with "TradeTemplate" followed by at least one character. SQLite's LIKE also
            // ignores ASCII case by default. User templates stored with an empty prefix never
            // match.
            command.CommandText = "SELECT Id,ResourcePrefix FROM OfferTemplates WHERE ResourcePrefix LIKE 'TradeTemplate_%';";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A NULL prefix becomes "". Because blanks were filtered out of the retained set,
                // such a row would never count as retained.
                var prefix = reader.IsDBNull(1) ? "" : reader.GetString(1);
                if (!retained.Contains(prefix))
                    removableIds.Add(reader.GetInt32(0));
            }
        }
        // The reader's block has already ended here, so no deletes run while the SELECT is still
        // stepping on this connection.
        DeleteOfferTemplates(connection, removableIds);
    }

    private static void RemoveOfferTemplatesByPrefixes(IEnumerable<string> prefixes)
    {
        Initialize();
        // Unlike the public variant, blanks are not filtered and the whole table is scanned.
        // Passing "" therefore matches every template whose prefix is empty or NULL.
        var retired = new HashSet<string>(prefixes, StringComparer.OrdinalIgnoreCase);
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        var removableIds = new List<int>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT Id,ResourcePrefix FROM OfferTemplates;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var prefix = reader.IsDBNull(1) ? "" : reader.GetString(1);
                if (retired.Contains(prefix))
                    removableIds.Add(reader.GetInt32(0));
            }
        }
        DeleteOfferTemplates(connection, removableIds);
    }

    private static void DeleteOfferTemplates(SqliteConnection connection, IEnumerable<int> templateIds)
    {
        // Each template gets its own transaction. If a delete throws midway, the templates before
        // it stay deleted, and the current one rolls back when its transaction is disposed
        // uncommitted.
        foreach (var templateId in templateIds)
        {
            using var transaction = connection.BeginTransaction();
            using (var deleteItems = connection.CreateCommand())
            {
                deleteItems.Transaction = transaction;
                // Items go first so that no OfferTemplateItems row is left pointing at a
                // TemplateId that no longer exists.
                deleteItems.CommandText = "DELETE FROM OfferTemplateItems WHERE TemplateId=$Id;";
                deleteItems.Parameters.AddWithValue("$Id", templateId);
                deleteItems.ExecuteNonQuery();
                using var deleteTemplate = connection.CreateCommand();
                deleteTemplate.Transaction = transaction;
                deleteTemplate.CommandText = "DELETE FROM OfferTemplates WHERE Id=$Id;";
                deleteTemplate.Parameters.AddWithValue("$Id", templateId);
                deleteTemplate.ExecuteNonQuery();
                transaction.Commit();
            }
        }
    }

    public static List<OfferTemplate> GetOfferTemplates(bool includeInactive = false)
    {
        Initialize();
        var templates = new List<OfferTemplate>();
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                                    SELECT Id,Name,Description,ResourcePrefix,IsActive FROM OfferTemplates
                                    WHERE ($All=1 OR IsActive=1) ORDER BY Name;
                                    """;
            // $All=1 makes the first OR branch true for every row, so inactive templates are
            // included. $All=0 leaves only IsActive=1. Results are ordered by Name.
            command.Parameters.AddWithValue("$All", includeInactive ? 1 : 0);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                templates.Add(new OfferTemplate
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    Description = reader.GetString(2),
                    ResourcePrefix = reader.GetString(3),
                    IsActive = reader.GetInt32(4) == 1
                });
        }
        // Items are loaded with one extra query per template on the same connection, after the
        // template reader has closed. Ten templates cost eleven queries.
        foreach (var template in templates)
            using (var command = connection.CreateCommand())
            {
                // Ordering by Position returns items in the order AddOfferTemplate numbered them,
                // starting at 1.
                command.CommandText = """
                                        SELECT Id,TemplateId,Position,CatalogItemId,ProductName,Description,
                                            Unit,Quantity,UnitPrice,TaxRate FROM OfferTemplateItems
                                            WHERE TemplateId=$TemplateId ORDER BY Position;
                                        """;
                command.Parameters.AddWithValue("$TemplateId", template.Id);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    template.Items.Add(new OfferTemplateItem
                    {
                        Id = reader.GetInt32(0),
                        TemplateId = reader.GetInt32(1),
                        Position = reader.GetInt32(2),
                        CatalogItemId = reader.GetInt32(3),
                        ProductName = reader.GetString(4),
                        Description = reader.GetString(5),
                        Unit = reader.GetString(6),
                        Quantity = Convert.ToDecimal(reader.GetDouble(7)),
                        UnitPrice = Convert.ToDecimal(reader.GetDouble(8)),
                        TaxRate = Convert.ToDecimal(reader.GetDouble(9))
                    });
            }
        return templates;
    }

    /// <summary>Stores a user-defined template as a persistent copy; it is not tied to an internal Resources.resx template.</summary>
    public static int AddOfferTemplate(string name, string description, IEnumerable<OfferItem> items)
    {
        Initialize();
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();
        using var templateCommand = connection.CreateCommand();
        templateCommand.Transaction = transaction;
        // The empty ResourcePrefix marks the template as user-defined, so the TradeTemplate_%
        // cleanup never selects it. last_insert_rowid() in the same command returns the new Id
        // from ExecuteScalar.
        templateCommand.CommandText = """
                INSERT INTO OfferTemplates (Name,Description,ResourcePrefix,IsActive,CreatedAt)
                VALUES ($Name,$Description,'',1,$CreatedAt); SELECT last_insert_rowid();
                """;
        // Trim is called directly, so a null name or description throws before anything is
        // written.
        templateCommand.Parameters.AddWithValue("$Name", name.Trim());
        templateCommand.Parameters.AddWithValue("$Description", description.Trim());
        templateCommand.Parameters.AddWithValue("$CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        var templateId = Convert.ToInt32(templateCommand.ExecuteScalar());
        // Positions are assigned in the order the caller enumerates the items: the first item is
        // 1, the second 2, and so on.
        var position = 1;
        foreach (var item in items)
            InsertOfferTemplateItem(connection, transaction, templateId, position++, item.CatalogItemId, item.ProductName,
                item.Description, item.Unit, item.Quantity, item.UnitPrice, item.TaxRate);
        // The template row and all item rows commit together. If any insert throws, the undisposed
        // commit never happens, and the template row is not kept either.
        transaction.Commit();
        return templateId;
    }

    /// <summary>Archives a template without deleting it.</summary>
    public static void DeactivateOfferTemplate(int id)
    {
        Initialize();
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // An Id with no matching row updates nothing and raises no error. The row stays in place
        // and only drops out of GetOfferTemplates with its default argument.
        command.CommandText = "UPDATE OfferTemplates SET IsActive=0 WHERE Id=$Id;";
        command.Parameters.AddWithValue("$Id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>Restores a template that was hidden.</summary>
    public static void ActivateOfferTemplate(int id)
    {
        Initialize();
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // The same rules apply as for deactivation: an unknown Id is ignored, and the template
        // reappears in the default GetOfferTemplates list.
        command.CommandText = "UPDATE OfferTemplates SET IsActive=1 WHERE Id=$Id;";
        command.Parameters.AddWithValue("$Id", id);
        command.ExecuteNonQuery();
    }

    private static void InsertOfferTemplateItem(SqliteConnection connection, SqliteTransaction? transaction,
        int templateId, int position, int catalogItemId, string productName, string description, string unit,
        decimal quantity, decimal unitPrice, decimal taxRate)
    {
        using var command = connection.CreateCommand();
        // The transaction may be null, in which case the insert runs on its own. AddOfferTemplate
        // passes its open transaction so the items commit with the template.
        command.Transaction = transaction;
        command.CommandText = """
                INSERT INTO OfferTemplateItems
                (TemplateId,Position,CatalogItemId,ProductName,Description,Unit,Quantity,UnitPrice,TaxRate)
                VALUES ($TemplateId,$Position,$CatalogItemId,$ProductName,$Description,$Unit,$Quantity,$UnitPrice,$TaxRate);
                """;
        command.Parameters.AddWithValue("$TemplateId", templateId);
        command.Parameters.AddWithValue("$Position", position);
        command.Parameters.AddWithValue("$CatalogItemId", catalogItemId);
        command.Parameters.AddWithValue("$ProductName", productName);
        command.Parameters.AddWithValue("$Description", description);
        command.Parameters.AddWithValue("$Unit", unit);
        command.Parameters.AddWithValue("$Quantity", quantity);
        command.Parameters.AddWithValue("$UnitPrice", unitPrice);
        command.Parameters.AddWithValue("$TaxRate", taxRate);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes a new Materials row and stores the generated Id back into the caller's item, then
    /// optionally seeds its first roll width.
    /// </summary>
    public static void AddMaterial(MaterialItem item)
    {
        Initialize();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();

        command.CommandText = """
                INSERT INTO Materials
                (Manufacturer, ProductName, ArticleNumber, SupplierSku, SourceProfile, Category, Color, RollWidthCm, RollLengthM, PurchasePrice, SellingPrice, StockMeters, MinimumStockMeters, Supplier, StorageLocation, Notes, CreatedAt)
                VALUES ($Manufacturer, $ProductName, $ArticleNumber, $SupplierSku, $SourceProfile, $Category, $Color, $RollWidthCm, $RollLengthM, $PurchasePrice, $SellingPrice, $StockMeters, $MinimumStockMeters, $Supplier, $StorageLocation, $Notes, $CreatedAt);
                SELECT last_insert_rowid();
                """;
        command.Parameters.AddWithValue("$Manufacturer", item.Manufacturer);
        command.Parameters.AddWithValue("$ProductName", item.ProductName);
        command.Parameters.AddWithValue("$ArticleNumber", item.ArticleNumber);
        command.Parameters.AddWithValue("$SupplierSku", item.SupplierSku);
        command.Parameters.AddWithValue("$SourceProfile", item.SourceProfile);
        command.Parameters.AddWithValue("$Category", item.Category);
        command.Parameters.AddWithValue("$Color", item.Color);
        command.Parameters.AddWithValue("$RollWidthCm", item.RollWidthCm);
        command.Parameters.AddWithValue("$RollLengthM", item.RollLengthM);
        command.Parameters.AddWithValue("$PurchasePrice", item.PurchasePrice);
        command.Parameters.AddWithValue("$SellingPrice", item.SellingPrice);
        command.Parameters.AddWithValue("$StockMeters", item.StockMeters);
        command.Parameters.AddWithValue("$MinimumStockMeters", item.MinimumStockMeters);
        command.Parameters.AddWithValue("$Supplier", item.Supplier);
        command.Parameters.AddWithValue("$StorageLocation", item.StorageLocation);
        command.Parameters.AddWithValue("$Notes", item.Notes);
        // CreatedAt is local time formatted as text. UpdateMaterial never changes it.
        command.Parameters.AddWithValue("$CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        // ExecuteScalar returns last_insert_rowid() from the second statement. Later code needs
        // this Id for the MaterialId of the width row.
        item.Id = Convert.ToInt32(command.ExecuteScalar());

        // Anlegen: erfasste Abrollbreite als erste MaterialRollWidths-Zeile (gleicher Preis/Lager wie Material).
        if (item.RollWidthCm > 0)
        {
            // This insert runs outside any transaction, after the Materials row is already stored.
            // If it throws, the material exists without a width row.
            using var widthCommand = connection.CreateCommand();
            widthCommand.CommandText = """
                    INSERT OR IGNORE INTO MaterialRollWidths
                    (MaterialId,WidthCm,PurchasePricePerM,SellingPricePerM,
                     StockMeters,MinimumStockMeters,IsDefault,CreatedAt)
                    VALUES ($MaterialId,$WidthCm,$PurchasePricePerM,$SellingPricePerM,
                            $StockMeters,$MinimumStockMeters,1,$CreatedAt);
                    """;
            widthCommand.Parameters.AddWithValue("$MaterialId", item.Id);
            widthCommand.Parameters.AddWithValue("$WidthCm", item.RollWidthCm);
            // Roll prices become per-meter prices. For example, a purchase price of 150 with
            // RollLengthM 50 stores 3 per meter. When RollLengthM is 0 or less, the whole price is
            // stored unchanged.
            widthCommand.Parameters.AddWithValue("$PurchasePricePerM",
                item.RollLengthM > 0 ? item.PurchasePrice / item.RollLengthM : item.PurchasePrice);
            widthCommand.Parameters.AddWithValue("$SellingPricePerM",
                item.RollLengthM > 0 ? item.SellingPrice / item.RollLengthM : item.SellingPrice);
            widthCommand.Parameters.AddWithValue("$StockMeters", item.StockMeters);
            widthCommand.Parameters.AddWithValue("$MinimumStockMeters", item.MinimumStockMeters);
            widthCommand.Parameters.AddWithValue("$CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            widthCommand.ExecuteNonQuery();
        }
    }

    public static void DeleteMaterial(int id)
    {
        Initialize();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();

        // Only the Materials row is deleted here. An unknown Id affects no rows.
        command.CommandText = "DELETE FROM Materials WHERE Id = $Id;";
        command.Parameters.AddWithValue("$Id", id);
        command.ExecuteNonQuery();
    }

    public static void UpdateMaterial(MaterialItem item)
    {
        Initialize();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();

        // This writes only the Materials row. Stored MaterialRollWidths rows keep their old
        // per-meter prices and stock until ReplaceMaterialRollWidths rewrites them.
        command.CommandText = """
                UPDATE Materials SET
                Manufacturer=$Manufacturer,
                ProductName=$ProductName,
                ArticleNumber=$ArticleNumber,
                SupplierSku=$SupplierSku,
                SourceProfile=$SourceProfile,
                Category=$Category,
                Color=$Color,
                RollWidthCm=$RollWidthCm,
                RollLengthM=$RollLengthM,
                PurchasePrice=$PurchasePrice,
                SellingPrice=$SellingPrice,
                StockMeters=$StockMeters,
                MinimumStockMeters=$MinimumStockMeters,
                Supplier=$Supplier,
                StorageLocation=$StorageLocation,
                Notes=$Notes
                WHERE Id=$Id;
                """;

        // The WHERE clause uses item.Id, so the item must carry the Id assigned by AddMaterial or
        // read by GetMaterials. An Id of 0 or an unknown Id updates nothing.
        command.Parameters.AddWithValue("$Id", item.Id);
        command.Parameters.AddWithValue("$Manufacturer", item.Manufacturer);
        command.Parameters.AddWithValue("$ProductName", item.ProductName);
        command.Parameters.AddWithValue("$ArticleNumber", item.ArticleNumber);
        command.Parameters.AddWithValue("$SupplierSku", item.SupplierSku);
        command.Parameters.AddWithValue("$SourceProfile", item.SourceProfile);
        command.Parameters.AddWithValue("$Category", item.Category);
        command.Parameters.AddWithValue("$Color", item.Color);
        command.Parameters.AddWithValue("$RollWidthCm", item.RollWidthCm);
        command.Parameters.AddWithValue("$RollLengthM", item.RollLengthM);
        command.Parameters.AddWithValue("$PurchasePrice", item.PurchasePrice);
        command.Parameters.AddWithValue("$SellingPrice", item.SellingPrice);
        command.Parameters.AddWithValue("$StockMeters", item.StockMeters);
        command.Parameters.AddWithValue("$MinimumStockMeters", item.MinimumStockMeters);
        command.Parameters.AddWithValue("$Supplier", item.Supplier);
        command.Parameters.AddWithValue("$StorageLocation", item.StorageLocation);
        command.Parameters.AddWithValue("$Notes", item.Notes);

        command.ExecuteNonQuery();
    }

    public static List<MaterialRollWidth> GetMaterialRollWidths(int materialId)
    {
        Initialize();

        var widths = new List<MaterialRollWidth>();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();

        // Rows come back sorted by width ascending, which matches the order
        // ReplaceMaterialRollWidths writes them in.
        command.CommandText = """
                SELECT Id,MaterialId,WidthCm,PurchasePricePerM,
                       SellingPricePerM,StockMeters,MinimumStockMeters,
                       IsDefault,CreatedAt
                FROM MaterialRollWidths
                WHERE MaterialId=$MaterialId
                ORDER BY WidthCm ASC;
                """;
        command.Parameters.AddWithValue("$MaterialId", materialId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            widths.Add(new MaterialRollWidth
            {
                Id = reader.GetInt32(0),
                MaterialId = reader.GetInt32(1),
                WidthCm = Convert.ToDecimal(reader.GetDouble(2)),
                PurchasePricePerM = Convert.ToDecimal(reader.GetDouble(3)),
                SellingPricePerM = Convert.ToDecimal(reader.GetDouble(4)),
                StockMeters = Convert.ToDecimal(reader.GetDouble(5)),
                MinimumStockMeters = Convert.ToDecimal(reader.GetDouble(6)),
                IsDefault = reader.GetInt32(7) == 1,
                CreatedAt = reader.IsDBNull(8) ? "" : reader.GetString(8)
            });
        }

        return widths;
    }

    /// <summary>
    /// Ersetzt die gepflegten Abrollbreiten eines Materials. Preis und Bestand der Materialzeile werden je Breite
    /// aus Stammdaten/Lager übernommen; die erste Breite gilt später als Standard.
    /// </summary>
    public static void ReplaceMaterialRollWidths(MaterialItem material, IEnumerable<decimal> widths)
    {
        Initialize();
        // Non-positive widths are dropped, duplicates removed and the rest sorted ascending. For
        // example, {125, 0, 100, 100.0, -5} becomes [100, 125], because decimal equality ignores
        // scale. An empty result deletes every width and inserts none.
        var normalized = widths.Where(width => width > 0).Distinct().OrderBy(width => width).ToList();
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();

        // The delete and all inserts share one transaction, so a failure leaves the previous
        // widths intact rather than an empty set.
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM MaterialRollWidths WHERE MaterialId=$MaterialId;";
            delete.Parameters.AddWithValue("$MaterialId", material.Id);
            delete.ExecuteNonQuery();
        }

        for (var index = 0; index < normalized.Count; index++)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                    INSERT INTO MaterialRollWidths
                    (MaterialId,WidthCm,PurchasePricePerM,SellingPricePerM,
                     StockMeters,MinimumStockMeters,IsDefault,CreatedAt)
                    VALUES ($MaterialId,$WidthCm,$PurchasePricePerM,$SellingPricePerM,
                            $StockMeters,$MinimumStockMeters,$IsDefault,$CreatedAt);
                    """;
            command.Parameters.AddWithValue("$MaterialId", material.Id);
            command.Parameters.AddWithValue("$WidthCm", normalized[index]);
            // Every width gets the same per-meter prices and the same stock values, all derived
            // from the material row. With PurchasePrice 80 and RollLengthM 40, each width stores 2
            // per meter.
            command.Parameters.AddWithValue("$PurchasePricePerM",
                material.RollLengthM > 0 ? material.PurchasePrice / material.RollLengthM : material.PurchasePrice);
            command.Parameters.AddWithValue("$SellingPricePerM",
                material.RollLengthM > 0 ? material.SellingPrice / material.RollLengthM : material.SellingPrice);
            command.Parameters.AddWithValue("$StockMeters", material.StockMeters);
            command.Parameters.AddWithValue("$MinimumStockMeters", material.MinimumStockMeters);
            // Only the smallest remaining width, at index 0 after sorting, is flagged as the
            // default.
            command.Parameters.AddWithValue("$IsDefault", index == 0 ? 1 : 0);
            command.Parameters.AddWithValue("$CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    public static List<MaterialItem> GetMaterials(string searchText = "")
    {
        Initialize();

        var materials = new List<MaterialItem>();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();

        // A null, empty or whitespace-only search returns every material without a WHERE clause.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            command.CommandText = """
                    SELECT Id, Manufacturer, ProductName, ArticleNumber, SupplierSku, SourceProfile, Category, Color, RollWidthCm, RollLengthM, PurchasePrice, SellingPrice, StockMeters, MinimumStockMeters, Supplier, StorageLocation, Notes, CreatedAt
                    FROM Materials
                    ORDER BY Manufacturer ASC, ProductName ASC;
                    """;
        }
        else
        {
            // The same $Search parameter is compared against nine text columns. SourceProfile is
            // selected but not searched.
            command.CommandText = """
                    SELECT Id, Manufacturer, ProductName, ArticleNumber, SupplierSku, SourceProfile, Category, Color, RollWidthCm, RollLengthM, PurchasePrice, SellingPrice, StockMeters, MinimumStockMeters, Supplier, StorageLocation, Notes, CreatedAt
                    FROM Materials
                    WHERE Manufacturer LIKE $Search
                       OR ProductName LIKE $Search
                       OR ArticleNumber LIKE $Search
                       OR SupplierSku LIKE $Search
                       OR Category LIKE $Search
                       OR Color LIKE $Search
                       OR Supplier LIKE $Search
                       OR StorageLocation LIKE $Search
                       OR Notes LIKE $Search
                    ORDER BY Manufacturer ASC, ProductName ASC;
                    """;
            // The text is wrapped in % for a substring match. Any % or _ the user types also acts
            // as a wildcard.
            command.Parameters.AddWithValue("$Search", "%" + searchText + "%");
        }

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            materials.Add(new MaterialItem
            {
                Id = reader.GetInt32(0),
                Manufacturer = reader.IsDBNull(1) ? "" : reader.GetString(1),
                ProductName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                ArticleNumber = reader.IsDBNull(3) ? "" : reader.GetString(3),
                SupplierSku = reader.IsDBNull(4) ? "" : reader.GetString(4),
                SourceProfile = reader.IsDBNull(5) ? "" : reader.GetString(5),
                Category = reader.IsDBNull(6) ? "" : reader.GetString(6),
                Color = reader.IsDBNull(7) ? "" : reader.GetString(7),
                RollWidthCm = reader.IsDBNull(8) ? 0 : Convert.ToDecimal(reader.GetDouble(8)),
                RollLengthM = reader.IsDBNull(9) ? 0 : Convert.ToDecimal(reader.GetDouble(9)),
                PurchasePrice = reader.IsDBNull(10) ? 0 : Convert.ToDecimal(reader.GetDouble(10)),
                SellingPrice = reader.IsDBNull(11) ? 0 : Convert.ToDecimal(reader.GetDouble(11)),
                StockMeters = reader.IsDBNull(12) ? 0 : Convert.ToDecimal(reader.GetDouble(12)),
                MinimumStockMeters = reader.IsDBNull(13) ? 0 : Convert.ToDecimal(reader.GetDouble(13)),
                Supplier = reader.IsDBNull(14) ? "" : reader.GetString(14),
                StorageLocation = reader.IsDBNull(15) ? "" : reader.GetString(15),
                Notes = reader.IsDBNull(16) ? "" : reader.GetString(16),
                CreatedAt = reader.IsDBNull(17) ? "" : reader.GetString(17)
            });
        }

        // Closing the reader first ends this query before the per-material lookups begin. Each
        // lookup opens its own connection, so 20 materials cost 21 queries.
        reader.Close();
        foreach (var material in materials)
            material.RollWidths = GetMaterialRollWidths(material.Id);
        return materials;
    }

    public static string GenerateMeasurementNumber()
    {
        Initialize();
        // Initialize runs before the number is generated, as in the other public methods. The
        // number itself comes from DatabaseNumberService.
        return DatabaseNumberService.GenerateMeasurementNumber();
    }
}
