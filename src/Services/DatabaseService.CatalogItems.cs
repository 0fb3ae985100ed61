/*
 * Maintains the CatalogItems and OfferTemplates tables in a local SQLite database through
 * short-lived connections. Catalogue rows can be listed, added by hand, edited, toggled active,
 * seeded from starter data and pruned. Seeded rows are matched by ResourcePrefix, and any hand
 * edit sets IsCustomized to 1. The prune step deletes only rows still at 0, so edited rows
 * survive. Template seeding first loads the catalogue into a prefix lookup, then copies each
 * referenced item's current name, unit, selling price and tax rate into template lines, so
 * catalogue rows must be seeded first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZalriTia.Models;

namespace ZalriTia.Services;

public static partial class DatabaseService
{
    /// <summary>
    /// Builds 25 in-memory starter items in four categories, each with a distinct ResourcePrefix,
    /// which is the key the seeding and template methods match on. Labour items with a purchase
    /// price of 0 count their whole selling price as margin, e.g. design at 0 to 75 per hour.
    /// Nothing is written to the database here.
    /// </summary>
    private static CatalogItem[] BuildSignMakingCatalog()
    {
        // All arguments are positional strings and decimals, so swapping two neighbours, such as
        // name and description or category and its resource key, still compiles but fills the
        // wrong fields. TaxRate, IsActive and Id are not set here and keep the CatalogItem
        // defaults.
        CatalogItem New(string prefix,string type,string name,string description,string unit,decimal purchase,decimal selling,string category,string categoryKey,string subcategory,string subcategoryKey) => new()
        {
            ItemType=type, Category=category, CategoryResourceKey=categoryKey,
            Subcategory=subcategory, SubcategoryResourceKey=subcategoryKey,
            ProductName=name, Description=description, Unit=unit,
            PurchasePrice=purchase, SellingPrice=selling, ResourcePrefix=prefix
        };

        // Example entry: the frontlit banner is bought at 9 and sold at 29 per m², a margin of 20
        // per m².
        return
        [
            New("CatalogPrintFrontlit","Material","PVC-Banner (Frontlit 510g) – inkl. hochauflösendem UV-Druck","Schweres, reißfestes und wetterbeständiges PVC-Werbebanner mit hochauflösendem UV-Druck.","m²",9m,29m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Digitaldruck (Rollenmedien)","CatalogSubPrintRollMedia"),
            New("CatalogPrintMesh","Material","Mesh-Banner (Netzgewebe für Gerüste/Windlast)","Winddurchlässiges Netzgittergewebe für Großflächen, Bauzäune und Gerüste, windlastoptimiert bedruckt.","m²",10m,32m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Digitaldruck (Rollenmedien)","CatalogSubPrintRollMedia"),
            New("CatalogPrintBlockout","Material","Blockout-Banner (beidseitig bedruckbar, blickdicht)","Blickdichtes Bannermaterial mit Sperrschicht für beidseitig bedruckte und lichtundurchlässige Anwendungen.","m²",14m,39m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Digitaldruck (Rollenmedien)","CatalogSubPrintRollMedia"),
            New("CatalogSignDibond","Material","Alu-Dibond 3mm (Premium-Verbundplatte)","Witterungsbeständige Aluminium-Verbundplatte, inklusive hochwertigem Plattendirektdruck.","m²",35m,89m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Plattendirektdruck (Plattenmedien)","CatalogSubPrintBoards"),
            New("CatalogSignForex","Material","Forex / Hartschaumplatte 5mm (Leichtgewicht für Innen)","Leichte PVC-Hartschaumplatte für Innenwerbung, Messebau und temporäre Beschilderung im Direktdruck.","m²",18m,49m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Plattendirektdruck (Plattenmedien)","CatalogSubPrintBoards"),
            New("CatalogSignAcrylic","Material","Acrylglas / PLEXIGLAS® 5mm (Edle Optik, rückseitig bedruckt)","Transparentes Acrylglas mit hochwertigem rückseitigem Druck für eine edle, geschützte Optik.","m²",65m,149m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Plattendirektdruck (Plattenmedien)","CatalogSubPrintBoards"),
            New("CatalogPrintFinishing","Dienstleistung","Banner randverstärkt und alle 50cm geöst","Banner rundum randverstärkt verschweißt oder verklebt und alle 50 cm mit stabilen Metallösen versehen.","lfm",2m,8m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Konfektionierung (Weiterverarbeitung)","CatalogSubPrintFinishing"),
            New("CatalogPrintHem","Dienstleistung","Hohlsaum schweißen/nähen (oben und unten)","Hohlsaum oben und unten passend für Stangen- oder Spannsysteme geschweißt oder genäht.","lfm",2m,9m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Konfektionierung (Weiterverarbeitung)","CatalogSubPrintFinishing"),
            New("CatalogPrintPlateCut","Dienstleistung","Plattenzuschnitt auf Wunschmaß / Freiform fräsen","Präziser Plattenzuschnitt auf Wunschmaß oder computergesteuerter Freiformzuschnitt nach Vektordatei.","Stk.",8m,29m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Konfektionierung (Weiterverarbeitung)","CatalogSubPrintFinishing"),
            New("CatalogVehicleFullCar","Dienstleistung","Vollverklebung PKW (Premium-Gussfolie, z. B. Avery/3M)","Komplette fachgerechte Fahrzeugvollverklebung eines PKW mit hochwertiger gegossener Premiumfolie.","Pauschal",650m,1990m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Fahrzeug-Vollverklebung (Car Wrapping)","CatalogSubVehicleFullWrap"),
            New("CatalogVehicleFullVan","Dienstleistung","Vollverklebung Transporter (Kastenwagen lang/hoch)","Komplette fachgerechte Vollverklebung eines langen oder hohen Kastenwagens mit Premium-Gussfolie.","Pauschal",1200m,3490m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Fahrzeug-Vollverklebung (Car Wrapping)","CatalogSubVehicleFullWrap"),
            New("CatalogVehiclePlotter","Material","Flottenschnitt / Logo-Plot (Hochleistungs-Vinylfolie entgittert)","Konturgeschnittene Hochleistungs-Vinylfolie für Logos und Schriften, entgittert und mit Übertragungstape vorbereitet.","lfm",18m,39m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Teilbeschriftung & Plotterfolien","CatalogSubVehicleLettering"),
            New("CatalogVehiclePremium","Material","Digitaldruck-Aufkleber mit Konturschnitt (Schutzlaminat)","Hochauflösend bedruckter Aufkleber mit individuellem Konturschnitt und UV- sowie Kratzschutzlaminat.","m²",39m,79m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Teilbeschriftung & Plotterfolien","CatalogSubVehicleLettering"),
            New("CatalogVehicleOneWay","Material","Lochfolie / One-Way-Vision (für Heckscheiben mit TÜV)","Bedruckte Lochfolie für Fahrzeugheckscheiben mit geeigneter Laminierung und erforderlicher Bauartgenehmigung.","m²",28m,69m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Teilbeschriftung & Plotterfolien","CatalogSubVehicleLettering"),
            New("CatalogLightboxLed","Material","LED-Leuchtkasten (Aluminium-Profil, Acrylfront)","Individuell gefertigter LED-Leuchtkasten aus Aluminiumprofil mit bedruckter oder beschrifteter Acrylfront.","Stk.",250m,690m,"Lichtwerbung & Beschilderung","CatalogCategorySigns","Werbeanlagen","CatalogSubLightSigns"),
            New("CatalogChannelLetters","Material","Profilbuchstaben (Profil 5, LED-Rückleuchter)","Dreidimensionale Profilbuchstaben mit energieeffizienter LED-Rückbeleuchtung für eine hochwertige Lichtwirkung.","Stk.",75m,189m,"Lichtwerbung & Beschilderung","CatalogCategorySigns","Werbeanlagen","CatalogSubLightSigns"),
            New("CatalogBuildingPrivacy","Material","Sichtschutz / Milchglasfolie (Sandstrahleffekt)","Transluzente Sichtschutzfolie in hochwertiger Sandstrahloptik für Glasflächen, Büros und Schaufenster.","m²",22m,65m,"Lichtwerbung & Beschilderung","CatalogCategorySigns","Glas- & Gebäudefolierung","CatalogSubLightBuildingFilm"),
            New("CatalogBuildingSolar","Material","Sonnenschutz- / UV-Schutzfolie (Außenverlegung)","Leistungsfähige Außenfolie zur Reduzierung von Wärmeeintrag, Blendung und schädlicher UV-Strahlung.","m²",35m,95m,"Lichtwerbung & Beschilderung","CatalogCategorySigns","Glas- & Gebäudefolierung","CatalogSubLightBuildingFilm"),
            New("CatalogLabourDesign","Dienstleistung","Grafik-Stundensatz (Layout, Reinzeichnung, Vektorisierung)","Professionelle Gestaltung, Reinzeichnung und Vektorisierung von Logos und Werbemotiven.","Std.",0m,75m,"Design, Service & Maschinen","CatalogCategoryLabour","Grafik & Druckvorstufe","CatalogSubServiceDesign"),
            New("CatalogLabourDataCheck","Dienstleistung","Datencheck / Druckdatenerstellung (Pauschal pro Auftrag)","Technische Prüfung angelieferter Daten und druckfertige Aufbereitung für den jeweiligen Produktionsprozess.","Stk.",0m,39m,"Design, Service & Maschinen","CatalogCategoryLabour","Grafik & Druckvorstufe","CatalogSubServiceDesign"),
            New("CatalogLabourInstallation","Dienstleistung","Montage-Stundensatz Facharbeiter (Vor-Ort-Verklebung)","Fachgerechte Montage oder Verklebung vor Ort durch einen qualifizierten Werbetechniker, exklusive Anfahrt.","Std.",0m,75m,"Design, Service & Maschinen","CatalogCategoryLabour","Montage & Werbetechnik-Service","CatalogSubServiceInstallation"),
            New("CatalogLabourHelper","Dienstleistung","Helfer-Stundensatz (Zweitmann für Großmontagen)","Zusätzlicher Montagehelfer für sichere und effiziente Großmontagen oder Arbeiten mit schweren Bauteilen.","Std.",0m,49m,"Design, Service & Maschinen","CatalogCategoryLabour","Montage & Werbetechnik-Service","CatalogSubServiceInstallation"),
            New("CatalogLabourWorkshop","Dienstleistung","Werkstatt-Grundpauschale (Reinigung, Entfettung, Werkzeug)","Grundpauschale für Reinigung, Entfettung, übliches Kleinmaterial und Werkzeugbereitstellung.","Stk.",5m,25m,"Design, Service & Maschinen","CatalogCategoryLabour","Montage & Werbetechnik-Service","CatalogSubServiceInstallation"),
            New("CatalogLabourMachine","Dienstleistung","CNC-Fräse / Laser-Cutter Betriebszeit","Interne Maschinenzeit für computergesteuerte Fräs-, Gravur-, Schneid- oder Laserarbeiten.","Std.",15m,80m,"Design, Service & Maschinen","CatalogCategoryLabour","Maschinenzeiten (Interne Verrechnung)","CatalogSubServiceMachines"),
            New("CatalogLabourPlotter","Dienstleistung","Großformat-Plotter / Druckzeit","Interne Maschinenzeit für Großformatdrucker und Plotter während der laufenden Produktion.","Std.",8m,55m,"Design, Service & Maschinen","CatalogCategoryLabour","Maschinenzeiten (Interne Verrechnung)","CatalogSubServiceMachines"),
        ];
    }

    /// <summary>
    /// Returns catalogue rows in Category, Subcategory, ProductName order, each mapped to a new
    /// CatalogItem. By default only active rows are returned; passing true also returns deactivated
    /// ones. An empty table gives an empty list, not null.
    /// </summary>
    public static List<CatalogItem> GetCatalogItems(bool includeInactive=false)
    {
        // Runs before the connection is opened, as in most methods here, so the tables are
        // expected to be ready before any query.
        Initialize();
        var result=new List<CatalogItem>();
        using var connection=new SqliteConnection(ConnectionString);
        connection.Open();
        using var command=connection.CreateCommand();
        // The single parameter switches the filter: with 1 the OR is always true and every row
        // passes, with 0 only rows with IsActive=1 pass.
        command.CommandText="""
            SELECT Id,ItemType,Category,Subcategory,ProductName,Description,Unit,
                   PurchasePrice,SellingPrice,TaxRate,CategoryResourceKey,
                   SubcategoryResourceKey,ResourcePrefix,IsActive,IsCustomized
            FROM CatalogItems
            WHERE ($IncludeInactive=1 OR IsActive=1)
            ORDER BY Category,Subcategory,ProductName;
            """;
        // SQLite has no boolean type, so the flag is sent as 1 or 0 to compare with the integer
        // column.
        command.Parameters.AddWithValue("$IncludeInactive",includeInactive?1:0);
        using var reader=command.ExecuteReader();
        // The reader uses column ordinals, so the SELECT list order must match the numbers below.
        // Prices and tax rate are read as double and converted, so they pass through double
        // precision on the way to decimal.
        while(reader.Read()) result.Add(new CatalogItem
        {
            Id=reader.GetInt32(0),
            ItemType=reader.GetString(1),
            Category=reader.GetString(2),
            Subcategory=reader.GetString(3),
            ProductName=reader.GetString(4),
            Description=reader.GetString(5),
            Unit=reader.GetString(6),
            PurchasePrice=Convert.ToDecimal(reader.GetDouble(7)),
            SellingPrice=Convert.ToDecimal(reader.GetDouble(8)),
            TaxRate=Convert.ToDecimal(reader.GetDouble(9)),
            CategoryResourceKey=reader.GetString(10),
            SubcategoryResourceKey=reader.GetString(11),
            ResourcePrefix=reader.GetString(12),
            IsActive=reader.GetInt32(13)==1,
            IsCustomized=reader.GetInt32(14)==1
        });
        return result;
    }

    /// <summary>
    /// Inserts a hand-made catalogue row and writes the new Id and IsCustomized back onto the
    /// caller's object. The resource keys and ResourcePrefix are stored as empty strings, whatever
    /// the item holds. The seeding, template lookup and prune methods all skip blank or
    /// non-matching prefixes, so this row is never matched or deleted by them.
    /// </summary>
    public static void AddCatalogItem(CatalogItem item)
    {
        Initialize();
        using var connection=new SqliteConnection(ConnectionString);
        connection.Open();
        using var command=connection.CreateCommand();
        // The INSERT and the SELECT run as one command, so last_insert_rowid() reads the row id
        // created on this same connection.
        command.CommandText="""
            INSERT INTO CatalogItems
                (ItemType,Category,Subcategory,ProductName,Description,Unit,PurchasePrice,SellingPrice,
                 TaxRate,CategoryResourceKey,SubcategoryResourceKey,ResourcePrefix,IsActive,IsCustomized,CreatedAt)
                VALUES ($ItemType,$Category,$Subcategory,$ProductName,$Description,$Unit,$PurchasePrice,$SellingPrice,
                        $TaxRate,'','','',$IsActive,1,$CreatedAt);
                SELECT last_insert_rowid();
            """;
        // The shared helper adds ten parameters; the timestamp is the only extra one this SQL
        // needs.
        AddCatalogParameters(command,item);
        command.Parameters.AddWithValue("$CreatedAt",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        // ExecuteScalar returns the row id from the trailing SELECT; it is converted to int to
        // fill the item's Id.
        item.Id=Convert.ToInt32(command.ExecuteScalar());
        // Mirrors the hard-coded 1 in the SQL so the in-memory item matches the stored row without
        // re-reading it.
        item.IsCustomized=true;
    }

    /// <summary>
    /// Inserts starter items only when no row with the same trimmed ResourcePrefix exists yet, so
    /// calling it again adds nothing and never overwrites rows the user edited. Seeded rows always
    /// start active and uncustomized.
    /// </summary>
    public static void SeedCatalogItems(IEnumerable<CatalogItem> items)
    {
        // Fails fast on a null sequence before any database work.
        ArgumentNullException.ThrowIfNull(items);
        Initialize();
        using var connection=new SqliteConnection(ConnectionString);
        connection.Open();
        // All inserts share one transaction. If any insert throws, the transaction is disposed
        // without Commit and none of the batch is kept.
        using var transaction=connection.BeginTransaction();
        // Items without a prefix are skipped, because the NOT EXISTS check needs a key to match
        // on.
        foreach(var item in items.Where(candidate =>
            !string.IsNullOrWhiteSpace(candidate.ResourcePrefix)))
        {
            using var command=connection.CreateCommand();
            // Microsoft.Data.Sqlite requires each command on a connection with a pending
            // transaction to be enlisted in it; without this the command throws.
            command.Transaction=transaction;
            // The conditional INSERT ... SELECT ... WHERE NOT EXISTS makes each row insert-once. A
            // duplicate prefix later in the same batch is also skipped, since the earlier insert
            // is visible inside the transaction.
            command.CommandText="""
                INSERT INTO CatalogItems
                    (ItemType,Category,Subcategory,ProductName,Description,Unit,PurchasePrice,SellingPrice,
                     TaxRate,CategoryResourceKey,SubcategoryResourceKey,ResourcePrefix,IsActive,IsCustomized,CreatedAt)
                    SELECT $ItemType,$Category,$Subcategory,$ProductName,$Description,$Unit,$PurchasePrice,$SellingPrice,
                           $TaxRate,$CategoryResourceKey,$SubcategoryResourceKey,$ResourcePrefix,1,0,$CreatedAt
                    WHERE NOT EXISTS (
                        SELECT 1 FROM CatalogItems WHERE ResourcePrefix=$ResourcePrefix
                    );
                """;
            AddCatalogParameters(command,item);
            // The trimmed prefix is used both as the stored value and in the existence check, so "
            // CatalogPrintMesh " and "CatalogPrintMesh" count as the same item.
            command.Parameters.AddWithValue("$ResourcePrefix",item.ResourcePrefix.Trim());
            command.Parameters.AddWithValue("$CategoryResourceKey",item.CategoryResourceKey);
            command.Parameters.AddWithValue("$SubcategoryResourceKey",item.SubcategoryResourceKey);
            command.Parameters.AddWithValue("$CreatedAt",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            command.ExecuteNonQuery();
        }
        // Commit is reached only if every insert succeeded.
        transaction.Commit();
    }

    public static void RemoveUnmodifiedAdvertisingCatalogFromTradeEdition()
    {
    }

    /// <summary>
    /// Deletes uncustomized trade starter rows whose prefix is not in the allowed list. An empty or
    /// all-blank list removes every such row.
    /// </summary>
    public static void RemoveUnmodifiedTradeCatalogExcept(IEnumerable<string> allowedResourcePrefixes)
    {
        ArgumentNullException.ThrowIfNull(allowedResourcePrefixes);
        Initialize();
        // Normalises the list before building SQL, e.g. ["Trade_A", " Trade_B ", "", "Trade_A"]
        // becomes ["Trade_A", "Trade_B"].
        var allowed=allowedResourcePrefixes.Where(prefix=>!string.IsNullOrWhiteSpace(prefix)).Select(prefix=>prefix.Trim()).Distinct().ToList();
        using var connection=new SqliteConnection(ConnectionString);
        connection.Open();
        using var command=connection.CreateCommand();
        // Only trade starter rows ("Trade_" + key) that the user never edited are candidates; the
        // standard catalogue and items added by hand carry other prefixes and stay.
        var keep=allowed.Count==0?"":" AND ResourcePrefix NOT IN ("+string.Join(",",allowed.Select((_,index)=>"$Allowed"+index))+")";
        // substr with length 6 compares exactly the six characters of "Trade_" at the start of the
        // prefix.
        command.CommandText="DELETE FROM CatalogItems WHERE substr(ResourcePrefix,1,6)='Trade_' AND IsCustomized=0"+keep+";";
        // Parameter names and values are built with the same index as the placeholders above,
        // keeping them paired.
        for(var index=0;index<allowed.Count;index++)
            command.Parameters.AddWithValue("$Allowed"+index,allowed[index]);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites the editable fields of the row with the item's Id and marks it customized, which
    /// protects seeded rows from the prune step. Resource keys and ResourcePrefix are not touched,
    /// so a seeded row keeps its key and is not re-inserted by later seeding. An unknown Id updates
    /// no row and raises no error.
    /// </summary>
    public static void UpdateCatalogItem(CatalogItem item)
    {
        Initialize();
        using var connection=new SqliteConnection(ConnectionString);
        connection.Open();
        using var command=connection.CreateCommand();
        // IsCustomized is set to 1 in SQL rather than taken from the item, so any update counts as
        // a user edit.
        command.CommandText="""
            UPDATE CatalogItems SET
                ItemType=$ItemType,Category=$Category,Subcategory=$Subcategory,ProductName=$ProductName,
                Description=$Description,Unit=$Unit,PurchasePrice=$PurchasePrice,SellingPrice=$SellingPrice,
                TaxRate=$TaxRate,IsActive=$IsActive,IsCustomized=1 WHERE Id=$Id;
            """;
        AddCatalogParameters(command,item);
        command.Parameters.AddWithValue("$Id",item.Id);
        command.ExecuteNonQuery();
        // Set even when no row matched the Id.
        item.IsCustomized=true;
    }

    /// <summary>
    /// Activating or deactivating also counts as a user edit, so a deactivated trade starter row
    /// stays in the table instead of being pruned.
    /// </summary>
    public static void SetCatalogItemActive(int id,bool isActive)
    {
        Initialize();
        using var connection=new SqliteConnection(ConnectionString);
        connection.Open();
        using var command=connection.CreateCommand();
        // The flag is sent as 1 or 0 for the integer column. An unknown id changes nothing.
        command.CommandText="UPDATE CatalogItems SET IsActive=$IsActive,IsCustomized=1 WHERE Id=$Id;";
        command.Parameters.AddWithValue("$IsActive",isActive?1:0);
        command.Parameters.AddWithValue("$Id",id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds the ten values shared by the insert and update statements; callers add $Id, $CreatedAt
    /// or the resource-key parameters themselves. Text fields are trimmed, so a null string
    /// property throws NullReferenceException before any SQL runs.
    /// </summary>
    private static void AddCatalogParameters(SqliteCommand command,CatalogItem item)
    {
        // Trimming here means stored values carry no leading or trailing spaces, whichever method
        // wrote them.
        command.Parameters.AddWithValue("$ItemType",item.ItemType.Trim());
        command.Parameters.AddWithValue("$Category",item.Category.Trim());
        command.Parameters.AddWithValue("$Subcategory",item.Subcategory.Trim());
        command.Parameters.AddWithValue("$ProductName",item.ProductName.Trim());
        command.Parameters.AddWithValue("$Description",item.Description.Trim());
        command.Parameters.AddWithValue("$Unit",item.Unit.Trim());
        command.Parameters.AddWithValue("$PurchasePrice",item.PurchasePrice);
        command.Parameters.AddWithValue("$SellingPrice",item.SellingPrice);
        command.Parameters.AddWithValue("$TaxRate",item.TaxRate);
        command.Parameters.AddWithValue("$IsActive",item.IsActive?1:0);
    }

    /// <summary>
    /// Creates three fixed offer templates once each, keyed by template prefix. Each template line
    /// copies a catalogue item's current name, description, unit, selling price and tax rate. Later
    /// price changes in the catalogue do not reach lines already created.
    /// </summary>
    public static void SeedStandardOfferTemplates()
    {
        Initialize();
        // Builds a prefix-to-item lookup that includes inactive rows. If two rows share a prefix,
        // the first in Category, Subcategory, ProductName order wins. Prefix matching here is
        // case-sensitive.
        var catalogued=GetCatalogItems(true).Where(x=>!string.IsNullOrWhiteSpace(x.ResourcePrefix))
            .GroupBy(x=>x.ResourcePrefix)
            .ToDictionary(x=>x.Key,x=>x.First());
        // Each part is a catalogue prefix and a quantity, e.g. the banner template asks for 1
        // frontlit banner and 4 running metres of edge finishing.
        var templates=new (string Prefix,string Name,string Description,(string Item,decimal Quantity)[] Items)[]
        {
            ("OfferTemplateTint","Scheibentönung Standard","Scheibentönung inklusive Werkstatt-Grundpauschale.",
                [("CatalogTintFiveSuv",1),("CatalogLabourWorkshop",1)]),
            ("OfferTemplateVehicleLettering","Fahrzeugbeschriftung komplett","Gestaltung, Digitaldruck-Aufkleber und Montage.",
                [("CatalogLabourDesign",1),("CatalogVehiclePremium",3),("CatalogLabourInstallation",2)]),
            ("OfferTemplateBanner","Banner komplett","Frontlit-Banner inklusive Randverstärkung und Ösen.",
                [("CatalogPrintFrontlit",1),("CatalogPrintFinishing",4)])
        };
        using var connection=new SqliteConnection(ConnectionString);
        connection.Open();
        foreach(var template in templates)
        {
            // The existence check runs before the transaction starts, so an already seeded
            // template is skipped without opening one.
            using(var exists=connection.CreateCommand())
            {
                exists.CommandText="SELECT COUNT(*) FROM OfferTemplates WHERE ResourcePrefix=$Prefix;";
                exists.Parameters.AddWithValue("$Prefix",template.Prefix);
                if(Convert.ToInt32(exists.ExecuteScalar())>0) continue;
            }
            // Each template gets its own transaction, so one failing template leaves earlier ones
            // committed.
            using var transaction=connection.BeginTransaction();
            using var command=connection.CreateCommand();
            command.Transaction=transaction;
            command.CommandText="""
                INSERT INTO OfferTemplates (Name,Description,ResourcePrefix,IsActive,CreatedAt)
                    VALUES ($Name,$Description,$Prefix,1,$CreatedAt); SELECT last_insert_rowid();
                """;
            command.Parameters.AddWithValue("$Name",template.Name);
            command.Parameters.AddWithValue("$Description",template.Description);
            command.Parameters.AddWithValue("$Prefix",template.Prefix);
            command.Parameters.AddWithValue("$CreatedAt",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // The id of the new template row is read from last_insert_rowid() and links every line
            // inserted below.
            int templateId=Convert.ToInt32(command.ExecuteScalar());
            // Line numbers start at 1 and advance only when a line is actually inserted. If one of
            // three parts has no catalogue match, the other two are numbered 1 and 2 with no gap.
            // A template whose parts all miss is still created, with no lines.
            var order=1;
            foreach(var part in template.Items)
            {
                // Parts whose prefix is not in the catalogue are skipped silently rather than
                // failing the template.
                if(!catalogued.TryGetValue(part.Item,out var catalogItem)) continue;
                // The open connection and transaction are passed along so the line inserts belong
                // to the same transaction as the template row.
                InsertOfferTemplateItem(connection,transaction,templateId,order++,catalogItem.Id,catalogItem.ProductName,catalogItem.Description,
                    catalogItem.Unit,part.Quantity,catalogItem.SellingPrice,catalogItem.TaxRate);
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Same once-per-prefix seeding as above, but driven by caller-supplied definitions instead of
    /// a fixed list.
    /// </summary>
    public static void SeedOfferTemplates(IEnumerable<OfferTemplateDefinition> definitions)
    {
        Initialize();
        // Unlike the fixed seeding, prefix lookup here ignores case, so "catalogprintfrontlit"
        // would still find "CatalogPrintFrontlit".
        var catalogued = GetCatalogItems(true)
            .Where(item=>!string.IsNullOrWhiteSpace(item.ResourcePrefix))
            .GroupBy(item=>item.ResourcePrefix,StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group=>group.Key,group=>group.First(),StringComparer.OrdinalIgnoreCase);
        using var connection=new SqliteConnection(ConnectionString);
        connection.Open();
        foreach(var definition in definitions)
        {
            // A definition whose ResourcePrefix already exists in OfferTemplates is skipped
            // entirely, including all its items.
            using(var exists=connection.CreateCommand())
            {
                exists.CommandText="SELECT COUNT(*) FROM OfferTemplates WHERE ResourcePrefix=$Prefix;";
                exists.Parameters.AddWithValue("$Prefix",definition.ResourcePrefix);
                if(Convert.ToInt32(exists.ExecuteScalar())>0) continue;
            }
            using var transaction=connection.BeginTransaction();
            using var command=connection.CreateCommand();
            command.Transaction=transaction;
            command.CommandText="""
                INSERT INTO OfferTemplates (Name,Description,ResourcePrefix,IsActive,CreatedAt)
                    VALUES ($Name,$Description,$Prefix,1,$CreatedAt); SELECT last_insert_rowid();
                """;
            command.Parameters.AddWithValue("$Name",definition.Name);
            command.Parameters.AddWithValue("$Description",definition.Description);
            command.Parameters.AddWithValue("$Prefix",definition.ResourcePrefix);
            command.Parameters.AddWithValue("$CreatedAt",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            int templateId=Convert.ToInt32(command.ExecuteScalar());
            var order=1;
            foreach(var item in definition.Items)
            {
                // Unknown item prefixes are skipped, and the line numbering stays contiguous as in
                // the fixed seeding.
                if(!catalogued.TryGetValue(item.CatalogResourcePrefix,out var catalogItem)) continue;
                InsertOfferTemplateItem(connection,transaction,templateId,order++,catalogItem.Id,catalogItem.ProductName,
                    catalogItem.Description,catalogItem.Unit,item.Quantity,catalogItem.SellingPrice,
                    catalogItem.TaxRate);
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Passes exactly the three template prefixes that SeedStandardOfferTemplates creates.
    /// </summary>
    public static void RemoveBuiltInAdvertisingOfferTemplates()
    {
        RemoveOfferTemplatesByPrefixes(["OfferTemplateTint","OfferTemplateVehicleLettering","OfferTemplateBanner"]);
    }
}
