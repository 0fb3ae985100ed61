/*
 * Reads a supplier or manufacturer price list in CSV form and writes each data row into the
 * Materials table, either adding a new material or updating a matching one. ImportCsv drives the
 * flow: it decodes the file, guesses the delimiter, splits the text into rows, and maps header
 * names to logical fields through general and profile-specific aliases. Then, inside one
 * transaction, it looks up each row with FindExisting, writes it with Insert or Update, and
 * mirrors its width and prices into MaterialRollWidths. The parsing helpers work only on strings.
 * Every database helper shares the connection and transaction opened by ImportCsv, so nothing is
 * committed until all rows have been written.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ZalriTia.Models;
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services
{
    /// <summary>
    /// Importiert Materialpreislisten verschiedener Lieferanten/Hersteller in die
    /// materialeigene Tabelle.
    /// </summary>
    public static class MaterialImportService
    {
        /// <summary>
        /// Maps each logical field to the header spellings that identify it. The spellings are
        /// already in Normalize form (lower case, umlauts written out, no spaces or punctuation),
        /// because BuildColumnMap normalizes both sides before comparing. "widthmm" is its own
        /// field and is read only when the centimetre width is missing or not positive.
        /// </summary>
        private static readonly Dictionary<string, string[]> Aliases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["sku"] = new[] { "sku", "artikelnummer", "artikelnr", "artnr", "artikel", "haendlerartikelnummer", "lieferantenartikelnummer", "itemnumber", "itemno", "productcode", "productnumber", "materialnummer", "reference", "referenz", "code" },
            ["name"] = new[] { "name", "produktname", "produkt", "artikelbezeichnung", "bezeichnung", "description", "productname", "itemdescription", "kurztext" },
            ["manufacturer"] = new[] { "hersteller", "manufacturer", "marke", "brand", "fabrikat" },
            ["category"] = new[] { "kategorie", "category", "warengruppe", "produktgruppe", "productgroup", "sortiment" },
            ["color"] = new[] { "farbe", "color", "colour", "farbname" },
            ["width"] = new[] { "rollenbreite", "rollenbreitecm", "breite", "breitecm", "width", "widthcm", "formatbreite" },
            ["widthmm"] = new[] { "rollenbreitemm", "breitemm", "widthmm" },
            ["length"] = new[] { "rollenlaenge", "rollenlaengem", "laenge", "laengem", "length", "lengthm" },
            ["purchase"] = new[] { "einkaufspreis", "ek", "ekpreis", "purchaseprice", "nettopreis", "haendlerpreis", "preisnetto", "price" },
            ["selling"] = new[] { "verkaufspreis", "vk", "vkpreis", "sellingprice", "listenpreis", "retailprice" },
            ["stock"] = new[] { "bestand", "lagermenge", "stock", "stockmeters", "lagerbestand", "verfuegbar" },
            ["minimum"] = new[] { "mindestbestand", "minimumstock", "meldebestand", "minbestand" },
            ["supplier"] = new[] { "lieferant", "supplier", "haendler", "vendor" },
            ["location"] = new[] { "lagerort", "storagelocation", "lagerplatz", "location" },
            ["notes"] = new[] { "notizen", "bemerkung", "hinweise", "notes", "langtext" }
        };

        /// <summary>
        /// Extra header spellings per profile code, appended to the general list for that field
        /// rather than replacing it. A profile code with no entry here, such as "universal",
        /// matches on the general aliases alone.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string[]>> ProfileAliases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["spandex"] = new() { ["sku"] = new[] { "partnumber", "productid" }, ["name"] = new[] { "productdescription" }, ["purchase"] = new[] { "tradeprice", "customerprice" } },
            ["groener"] = new() { ["sku"] = new[] { "lieferantenartikelnr" }, ["name"] = new[] { "kurzbezeichnung" }, ["purchase"] = new[] { "nettoek", "kundenpreis" } },
            ["antalis"] = new() { ["sku"] = new[] { "productid", "materialcode" }, ["name"] = new[] { "designation", "productdescription" }, ["purchase"] = new[] { "netprice", "customerprice" } },
            ["igepa"] = new() { ["sku"] = new[] { "materialnr", "igepaartikelnummer" }, ["name"] = new[] { "materialbezeichnung" }, ["purchase"] = new[] { "kundennettopreis" } },
            ["yellotools"] = new() { ["sku"] = new[] { "itemcode" }, ["name"] = new[] { "itemname" }, ["purchase"] = new[] { "dealerprice" } },
            ["vink"] = new() { ["sku"] = new[] { "productnummer" }, ["name"] = new[] { "artikelomschrijving", "productomschrijving" }, ["purchase"] = new[] { "nettoprijs" } },
            ["orafol"] = new() { ["sku"] = new[] { "orafolcode" }, ["name"] = new[] { "productdescription" }, ["color"] = new[] { "colourcode" } },
            ["avery"] = new() { ["sku"] = new[] { "averyitemnumber" }, ["name"] = new[] { "itemdescription" }, ["color"] = new[] { "colourname" } },
            ["3m"] = new() { ["sku"] = new[] { "3mmaterialid", "materialid" }, ["name"] = new[] { "materialdescription" } },
            ["hexis"] = new() { ["sku"] = new[] { "productreference" }, ["name"] = new[] { "designationproduit" }, ["purchase"] = new[] { "prixnet" } }
        };

        /// <summary>
        /// The first value of each entry is the code used as the key into ProfileAliases and as the
        /// "universal" test in FindExisting. ImportCsv also stores that code on every material it
        /// writes.
        /// </summary>
        public static IReadOnlyList<CsvImportProfile> Profiles { get; } = new[]
        {
            new CsvImportProfile("spandex", "SmartCsvGroupWholesale", "Spandex", ""),
            new CsvImportProfile("groener", "SmartCsvGroupWholesale", "Gröner", ""),
            new CsvImportProfile("antalis", "SmartCsvGroupWholesale", "Antalis", ""),
            new CsvImportProfile("igepa", "SmartCsvGroupWholesale", "Igepa", ""),
            new CsvImportProfile("yellotools", "SmartCsvGroupWholesale", "Yellotools", ""),
            new CsvImportProfile("vink", "SmartCsvGroupWholesale", "Vink", ""),
            new CsvImportProfile("orafol", "SmartCsvGroupManufacturer", "Orafol", "Orafol"),
            new CsvImportProfile("avery", "SmartCsvGroupManufacturer", "Avery Dennison", "Avery Dennison"),
            new CsvImportProfile("3m", "SmartCsvGroupManufacturer", "3M", "3M"),
            new CsvImportProfile("hexis", "SmartCsvGroupManufacturer", "Hexis", "Hexis"),
            new CsvImportProfile("universal", "SmartCsvGroupUniversal", "SmartCsvUniversalProfile", "")
        };

        /// <summary>
        /// Returns counts of added, updated and skipped rows. It throws before opening the database
        /// if the file is missing, has no data row, or lacks a column for either the SKU or the
        /// name.
        /// </summary>
        public static MaterialImportResult ImportCsv(string filePath, CsvImportProfile profile)
        {
            if (!File.Exists(filePath)) throw new FileNotFoundException(filePath);
            string content = ReadText(filePath);
            char delimiter = DetectDelimiter(content);
            var rows = ParseCsv(content, delimiter);
            // ParseCsv has already dropped blank lines, so fewer than two rows means at most a
            // header line.
            if (rows.Count < 2) throw new InvalidDataException(LanguageManager.GetString("SmartCsvErrorEmpty"));
            var columns = BuildColumnMap(rows[0], profile);
            if (!columns.ContainsKey("sku") || !columns.ContainsKey("name"))
                throw new InvalidDataException(LanguageManager.GetString("SmartCsvErrorColumns"));

            // TotalRows excludes the header, so TotalRows equals Added + Updated + Skipped once
            // the loop finishes.
            var result = new MaterialImportResult { TotalRows = rows.Count - 1 };
            using var connection = DatabaseConfiguration.CreateConnection();
            connection.Open();
            // A single transaction covers the whole file. If any row throws, the transaction is
            // disposed without Commit and is rolled back, so no row of the file is kept.
            using var transaction = connection.BeginTransaction();
            foreach (var row in rows.Skip(1))
            {
                string sku = Value(row, columns, "sku").Trim();
                string name = Value(row, columns, "name").Trim();
                // Rows without a SKU or a name cannot be matched or stored, so they are counted
                // and skipped without touching the database.
                if (string.IsNullOrWhiteSpace(sku) || string.IsNullOrWhiteSpace(name)) { result.Skipped++; continue; }
                // The lookup runs before the item is built so that the existing Id can be placed
                // on it. A result of 0 means no match, and the row takes the insert branch below.
                int existingId = FindExisting(connection, transaction, profile, sku);
                string manufacturer = Value(row, columns, "manufacturer").Trim();
                // When the file has no manufacturer column or the cell is blank, the manufacturer
                // falls back to the profile's DefaultManufacturer.
                if (string.IsNullOrWhiteSpace(manufacturer)) manufacturer = profile.DefaultManufacturer;
                string supplier = Value(row, columns, "supplier").Trim();
                // When the supplier cell is blank, the profile's Name is used instead.
                // FindExisting compares against the same Name, so later imports can find these
                // rows again.
                if (string.IsNullOrWhiteSpace(supplier)) supplier = profile.Name;
                // Fields whose column is absent come through as "" or 0 and are written like any
                // other value, so an update replaces existing data with these blanks.
                var item = new MaterialItem
                {
                    Id = existingId,
                    Manufacturer = manufacturer,
                    ProductName = name,
                    ArticleNumber = sku,
                    SupplierSku = sku,
                    SourceProfile = profile.Code,
                    Category = Value(row, columns, "category"),
                    Color = Value(row, columns, "color"),
                    RollWidthCm = ToDecimal(Value(row, columns, "width")),
                    RollLengthM = ToDecimal(Value(row, columns, "length")),
                    PurchasePrice = ToDecimal(Value(row, columns, "purchase")),
                    SellingPrice = ToDecimal(Value(row, columns, "selling")),
                    StockMeters = ToDecimal(Value(row, columns, "stock")),
                    MinimumStockMeters = ToDecimal(Value(row, columns, "minimum")),
                    Supplier = supplier,
                    StorageLocation = Value(row, columns, "location"),
                    Notes = Value(row, columns, "notes")
                };
                // This is a fallback to a width given in millimetres. For example, a "Breite mm"
                // cell of 1370 yields 1370 / 10 = 137 cm. If that column is also missing, the
                // width stays 0.
                if (item.RollWidthCm <= 0m) item.RollWidthCm = ToDecimal(Value(row, columns, "widthmm")) / 10m;
                if (existingId > 0) { Update(connection, transaction, item); result.Updated++; }
                else { item.Id = Insert(connection, transaction, item); result.Added++; }
                // This runs after Insert so that a new item already carries its database Id when
                // MaterialRollWidths is written.
                SyncDefaultRollWidth(connection, transaction, item);
            }
            // Commit runs only after every row has been written successfully.
            transaction.Commit();
            return result;
        }

        /// <summary>
        /// Prefers a material this profile imported earlier, matched by SourceProfile and
        /// SupplierSku. Failing that, it takes a row with no source profile whose ArticleNumber
        /// equals the SKU and whose Supplier equals the profile Name, ignoring case and surrounding
        /// spaces. The universal profile drops the supplier condition. Ties go to the lowest Id.
        /// Because Update then writes SourceProfile, a matched unassigned row belongs to this
        /// profile from then on.
        /// </summary>
        private static int FindExisting(SqliteConnection connection, SqliteTransaction transaction,
            CsvImportProfile profile, string sku)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"SELECT Id FROM Materials
                                    WHERE (SourceProfile=$Profile AND SupplierSku=$Sku)
                                       OR (TRIM(COALESCE(SourceProfile,''))='' AND ArticleNumber=$Sku
                                           AND ($IsUniversal=1 OR LOWER(TRIM(COALESCE(Supplier,'')))=LOWER($Supplier)))
                                    ORDER BY CASE WHEN SourceProfile=$Profile AND SupplierSku=$Sku THEN 0 ELSE 1 END, Id
                                    LIMIT 1;";
            command.Parameters.AddWithValue("$Profile", profile.Code);
            command.Parameters.AddWithValue("$Sku", sku);
            command.Parameters.AddWithValue("$Supplier", profile.Name);
            command.Parameters.AddWithValue("$IsUniversal", profile.Code == "universal" ? 1 : 0);
            object value = command.ExecuteScalar();
            // ExecuteScalar gives null when no row matches, and that case is returned as 0.
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// The INSERT and the SELECT run as one command on the same connection, so
        /// last_insert_rowid() returns the Id of the row just added. That Id is handed back to
        /// ImportCsv.
        /// </summary>
        private static int Insert(SqliteConnection connection, SqliteTransaction transaction, MaterialItem item)
        {
            using var command = CreateWriteCommand(connection, transaction, item, includeId: false);
            command.CommandText = @"INSERT INTO Materials
                (Manufacturer,ProductName,ArticleNumber,SupplierSku,SourceProfile,Category,Color,RollWidthCm,RollLengthM,PurchasePrice,SellingPrice,StockMeters,MinimumStockMeters,Supplier,StorageLocation,Notes,CreatedAt)
                VALUES ($Manufacturer,$ProductName,$ArticleNumber,$SupplierSku,$SourceProfile,$Category,$Color,$RollWidthCm,$RollLengthM,$PurchasePrice,$SellingPrice,$StockMeters,$MinimumStockMeters,$Supplier,$StorageLocation,$Notes,$CreatedAt);
                SELECT last_insert_rowid();";
            // CreatedAt is set only here. Update never touches it, so a material keeps its
            // original creation time across re-imports.
            command.Parameters.AddWithValue("$CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// Overwrites every imported column of the material with this Id, including stock and
        /// location, with the values from the current file.
        /// </summary>
        private static void Update(SqliteConnection connection, SqliteTransaction transaction, MaterialItem item)
        {
            using var command = CreateWriteCommand(connection, transaction, item, includeId: true);
            command.CommandText = @"UPDATE Materials SET Manufacturer=$Manufacturer,ProductName=$ProductName,
                ArticleNumber=$ArticleNumber,SupplierSku=$SupplierSku,SourceProfile=$SourceProfile,
                Category=$Category,Color=$Color,RollWidthCm=$RollWidthCm,RollLengthM=$RollLengthM,
                PurchasePrice=$PurchasePrice,SellingPrice=$SellingPrice,StockMeters=$StockMeters,
                MinimumStockMeters=$MinimumStockMeters,Supplier=$Supplier,StorageLocation=$StorageLocation,Notes=$Notes
                WHERE Id=$Id;";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Binds the shared parameters, adding $Id only when asked, and leaves CommandText to the
        /// caller. The caller owns the returned command and disposes it.
        /// </summary>
        private static SqliteCommand CreateWriteCommand(SqliteConnection connection, SqliteTransaction transaction,
            MaterialItem item, bool includeId)
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            if (includeId) command.Parameters.AddWithValue("$Id", item.Id);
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
            return command;
        }

        /// <summary>
        /// Keeps one MaterialRollWidths row per material and width in step with the imported
        /// values.
        /// </summary>
        private static void SyncDefaultRollWidth(SqliteConnection connection,
            SqliteTransaction transaction, MaterialItem item)
        {
            // No width row is written when neither width column produced a positive value.
            if (item.RollWidthCm <= 0) return;
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The upsert relies on a unique constraint on (MaterialId, WidthCm); re-importing the
            // same width overwrites its prices and stock instead of adding a second row. CreatedAt
            // is only set on first insert. The imported width becomes the only default.
            command.CommandText = @"UPDATE MaterialRollWidths SET IsDefault=0 WHERE MaterialId=$MaterialId AND WidthCm<>$WidthCm;
                INSERT INTO MaterialRollWidths
                (MaterialId,WidthCm,PurchasePricePerM,SellingPricePerM,StockMeters,MinimumStockMeters,IsDefault,CreatedAt)
                VALUES ($MaterialId,$WidthCm,$Purchase,$Selling,$Stock,$Minimum,1,$CreatedAt)
                ON CONFLICT(MaterialId,WidthCm) DO UPDATE SET PurchasePricePerM=$Purchase,
                SellingPricePerM=$Selling,StockMeters=$Stock,MinimumStockMeters=$Minimum,IsDefault=1;";
            command.Parameters.AddWithValue("$MaterialId", item.Id);
            command.Parameters.AddWithValue("$WidthCm", item.RollWidthCm);
            // The file's prices are treated as per roll and divided by the roll length to get a
            // price per metre. For example, 250 for a 50 m roll gives 5 per metre. When the length
            // is 0 or missing, the price is stored unchanged.
            command.Parameters.AddWithValue("$Purchase", item.RollLengthM > 0 ? item.PurchasePrice / item.RollLengthM : item.PurchasePrice);
            command.Parameters.AddWithValue("$Selling", item.RollLengthM > 0 ? item.SellingPrice / item.RollLengthM : item.SellingPrice);
            command.Parameters.AddWithValue("$Stock", item.StockMeters);
            command.Parameters.AddWithValue("$Minimum", item.MinimumStockMeters);
            command.Parameters.AddWithValue("$CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// For each logical field, the leftmost header whose normalized text equals any normalized
        /// alias gets that field's column index. Fields with no matching header are left out of the
        /// map, and Value then returns "" for them.
        /// </summary>
        private static Dictionary<string, int> BuildColumnMap(IReadOnlyList<string> headers, CsvImportProfile profile)
        {
            var normalized = headers.Select(Normalize).ToList();
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var (field, candidates) in Aliases)
            {
                var aliases = candidates;
                if (ProfileAliases.TryGetValue(profile.Code, out var profileFields) &&
                    profileFields.TryGetValue(field, out var specific))
                    aliases = candidates.Concat(specific).ToArray();
                int index = normalized.FindIndex(header =>
                    aliases.Any(alias => Normalize(alias) == header));
                if (index >= 0) map[field] = index;
            }
            return map;
        }

        /// <summary>
        /// Returns "" both when the field was not mapped and when a short row has fewer cells than
        /// the mapped index, so ragged rows do not throw.
        /// </summary>
        private static string Value(IReadOnlyList<string> row, IReadOnlyDictionary<string, int> columns, string field) =>
            columns.TryGetValue(field, out int index) && index < row.Count ? row[index].Trim() : "";

        private static string Normalize(string value)
        {
            // ä, ö, ü and ß are first written out as ae, oe, ue and ss, so "Länge" and "Laenge"
            // both become "laenge". FormD then splits other accented letters into base letter plus
            // combining mark, and dropping the marks together with spaces and punctuation turns
            // "Rollen-Breite (cm)" into "rollenbreitecm". Only letters and digits survive.
            var text = (value ?? "").Trim().ToLowerInvariant()
                .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
                .Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder();
            foreach (char ch in text)
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
                    builder.Append(ch);
            return builder.ToString();
        }

        /// <summary>
        /// Strips currency signs, "CHF" in any case, and plain spaces before normalizing. For
        /// example, "€ 12" becomes "12".
        /// </summary>
        private static decimal ToDecimal(string value)
        {
            value = (value ?? "").Trim().Replace("€", "").Replace("$", "").Replace("£", "")
                .Replace("₺", "").Replace("CHF", "", StringComparison.OrdinalIgnoreCase).Replace(" ", "");
            // The parse accepts only an optional sign, digits and a '.' decimal point in invariant
            // culture, so the normalized text must be in that form. Any failure, including an
            // empty cell, yields 0 rather than an error.
            return FlexibleNumberConverter.TryNormalize(value, out string normalized) &&
                decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal parsed)
                    ? parsed : 0m;
        }

        /// <summary>
        /// Decodes the file strictly as UTF-8 without BOM handling, so invalid byte sequences
        /// throw.
        /// </summary>
        internal static string ReadText(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            try { return new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) {
                // Latin-1 maps every byte to a character, so this fallback cannot fail.
                return Encoding.Latin1.GetString(bytes); }
        }

        /// <summary>
        /// Only the first line is inspected. OrderByDescending is stable, so on a tie, or when no
        /// candidate appears at all, the earlier candidate wins and ';' is preferred.
        /// </summary>
        internal static char DetectDelimiter(string content)
        {
            string firstLine = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)[0];
            return new[] { ';', ',', '\t' }.OrderByDescending(candidate => CountUnquoted(firstLine, candidate)).First();
        }

        /// <summary>
        /// Counts delimiters outside double quotes. For example, in "a;b",c,d the semicolon is
        /// quoted, so ';' counts 0 and ',' counts 2.
        /// </summary>
        private static int CountUnquoted(string line, char delimiter)
        {
            bool inQuotes = false; int count = 0;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"') inQuotes = !inQuotes;
                else if (line[i] == delimiter && !inQuotes) count++;
            }
            return count;
        }

        /// <summary>
        /// This is a single-pass state machine. A delimiter outside quotes ends a cell, and CR, LF
        /// or CRLF outside quotes ends a row. Inside quotes, delimiters and line breaks stay in the
        /// cell, and a doubled quote adds one literal quote. The quote characters themselves are
        /// not kept.
        /// </summary>
        internal static List<List<string>> ParseCsv(string content, char delimiter)
        {
            var rows = new List<List<string>>(); var row = new List<string>(); var cell = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < content.Length; i++)
            {
                char ch = content[i];
                if (ch == '"')
                {
                    if (inQuotes && i + 1 < content.Length && content[i + 1] == '"') { cell.Append('"'); i++; }
                    else inQuotes = !inQuotes;
                }
                else if (ch == delimiter && !inQuotes)
                { row.Add(cell.ToString()); cell.Clear(); }
                else if ((ch == '\r' || ch == '\n') && !inQuotes)
                {
                    // A CR followed by LF is consumed as one line break, so Windows line endings
                    // do not produce an extra empty row.
                    if (ch == '\r' && i + 1 < content.Length && content[i + 1] == '\n') i++;
                    row.Add(cell.ToString()); cell.Clear();
                    // Rows whose cells are all empty or whitespace are dropped here and do not
                    // count toward TotalRows.
                    if (row.Any(value => !string.IsNullOrWhiteSpace(value))) rows.Add(row);
                    row = new List<string>();
                }
                else cell.Append(ch);
            }
            // The last row is flushed here because the content may not end with a line break.
            row.Add(cell.ToString());
            if (row.Any(value => !string.IsNullOrWhiteSpace(value))) rows.Add(row);
            // Strict UTF-8 decoding keeps a leading byte-order mark as U+FEFF, which would
            // otherwise remain at the start of the first header cell.
            if (rows.Count > 0 && rows[0].Count > 0) rows[0][0] = rows[0][0].TrimStart('\uFEFF');
            return rows;
        }
    }
}
