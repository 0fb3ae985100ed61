/*
 * Seeds the SQLite CatalogItems table with a standard set of sign-making, large-format print,
 * vehicle-wrap, design and labour items, and brings existing standard rows into the current
 * category layout. The single method first calls Initialize, then opens one connection and builds
 * the entries in memory: object initializers plus a prefix-to-subcategory map first, then a second
 * list made through the local Standard helper. It writes the entries inside one transaction. For
 * each entry it inserts a row only if no row has that ResourcePrefix, then rewrites the category
 * columns of non-customized rows with that prefix. It then deactivates four prefixes and commits
 * everything at once. ResourcePrefix is the identity that ties a seed entry to its row across
 * runs, and IsCustomized = 0 is the condition every update here requires before it changes a row.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using ZalriTia.Models;

namespace ZalriTia.Services;

public static partial class DatabaseService
{
    /// <summary>
    /// Can run on every start: rows already present are matched by ResourcePrefix and not inserted
    /// again, so a second run adds no rows and only repeats the category and IsActive updates.
    /// Nothing here changes the name, description, unit or prices of an existing row. A row whose
    /// IsCustomized is not 0 is left entirely as it is.
    /// </summary>
    public static void SeedStandardCatalogItems()
    {
        // Positional helper for the second list. Note that the prefix comes first, while in the
        // object initializers it comes last. For example,
        // Standard("CatalogPrintHem","Dienstleistung",…,"lfm",2.00m,9.00m,…) yields ResourcePrefix
        // CatalogPrintHem, ItemType Dienstleistung, Unit lfm, PurchasePrice 2.00 and SellingPrice
        // 9.00. Swapping two neighbouring string arguments, such as category and categoryKey,
        // still compiles but stores the texts in the wrong columns. Properties it does not set,
        // such as TaxRate, keep whatever CatalogItem gives them by default.
        CatalogItem Standard(string prefix, string type, string name, string description, string unit,
            decimal purchasePrice, decimal sellingPrice, string category, string categoryKey,
            string subcategory, string subcategoryKey) => new()
        {
            ItemType = type, Category = category, CategoryResourceKey = categoryKey,
            Subcategory = subcategory, SubcategoryResourceKey = subcategoryKey, ProductName = name,
            Description = description, Unit = unit, PurchasePrice = purchasePrice,
            SellingPrice = sellingPrice, ResourcePrefix = prefix
        };

        // Runs before any connection is opened here. The SQL below assumes a CatalogItems table
        // that already has every column it names, including IsActive, IsCustomized and
        // ResourcePrefix.
        Initialize();
        // The connection is opened right away because BeginTransaction needs an open connection.
        // The using declaration closes it when the method returns or throws, after the transaction
        // has also been disposed.
        using var connection = new SqliteConnection(ConnectionString); connection.Open();
        // The first list is written as object initializers. The fifteen entries before the section
        // headers set Category but no Subcategory. The entries under the headers set both. Every
        // entry has a distinct ResourcePrefix, which is the key the subcategory map below looks
        // up.
        var catalog = new[]
        {
        new CatalogItem { ItemType="Material", Category="Fahrzeugfolierung", CategoryResourceKey="CatalogCategoryVehicle",
            ProductName="Premium-Digitaldruckfolie inkl. Schutzlaminat",
            Description="Hochleistungs-Gussfolie für extreme Fahrzeugwölbungen, inkl. UV- und Kratzschutzlaminat, gedruckt im Latexdruckverfahren.",
            Unit="m²", PurchasePrice=39.00m, SellingPrice=79.00m, ResourcePrefix="CatalogVehiclePremium" },
        new CatalogItem { ItemType="Material", Category="Fahrzeugfolierung", CategoryResourceKey="CatalogCategoryVehicle",
            ProductName="Plotterfolie / Farbfolie Standard",
            Description="Farbige Hochleistungs-Klebefolie für Logos und Texte, inkl. Entgittern und Übertragungstape.",
            Unit="lfm", PurchasePrice=18.00m, SellingPrice=39.00m, ResourcePrefix="CatalogVehiclePlotter" },
        new CatalogItem { ItemType="Dienstleistung", Category="Fahrzeugfolierung", CategoryResourceKey="CatalogCategoryVehicle",
            ProductName="Fahrzeug-Vorreinigung & Entklebung",
            Description="Professionelle Reinigung, Entfettung mit Isopropanol oder materialschonende Entfernung von Altfolien mittels Heißluft.",
            Unit="Std.", PurchasePrice=0.00m, SellingPrice=65.00m, ResourcePrefix="CatalogVehicleCleaning" },
        new CatalogItem { ItemType="Dienstleistung", Category="Fahrzeugfolierung", CategoryResourceKey="CatalogCategoryVehicle",
            ProductName="Montageaufwand Fahrzeugfolierung",
            Description="Fachgerechte Verklebung und Temperung der Folien am Fahrzeug durch zertifizierte Werbetechniker.",
            Unit="m²", PurchasePrice=0.00m, SellingPrice=85.00m, ResourcePrefix="CatalogVehicleInstallation" },
        new CatalogItem { ItemType="Material", Category="Schildersysteme & Platten", CategoryResourceKey="CatalogCategorySigns",
            ProductName="Alu-Dibond-Platte 3mm",
            Description="Aluminium-Verbundplatte 3mm, extrem witterungsbeständig, inkl. mattem oder glänzendem UV-Direktdruck und Zuschnitt.",
            Unit="m²", PurchasePrice=35.00m, SellingPrice=89.00m, ResourcePrefix="CatalogSignDibond" },
        new CatalogItem { ItemType="Material", Category="Schildersysteme & Platten", CategoryResourceKey="CatalogCategorySigns",
            ProductName="Acrylglas / PLEXIGLAS® 5mm",
            Description="Edles Acrylglas transparent, Kanten diamantpoliert, inkl. rückseitigem Druck und blickdichter Weißhinterlegung.",
            Unit="m²", PurchasePrice=65.00m, SellingPrice=149.00m, ResourcePrefix="CatalogSignAcrylic" },
        new CatalogItem { ItemType="Material", Category="Schildersysteme & Platten", CategoryResourceKey="CatalogCategorySigns",
            ProductName="Hartschaumplatte / Forex 5mm",
            Description="Leichte PVC-Hartschaumplatte für den Innenbereich, Messebau oder temporäre Beschilderungen im Direktdruck.",
            Unit="m²", PurchasePrice=18.00m, SellingPrice=49.00m, ResourcePrefix="CatalogSignForex" },
        new CatalogItem { ItemType="Material", Category="Großformatdruck & Banner", CategoryResourceKey="CatalogCategoryLargeFormat",
            ProductName="PVC-Frontlit-Banner 510g",
            Description="Klassisches, schweres Werbebanner (LKW-Plane), reißfest und wetterbeständig, im hochauflösenden Großformatdruck.",
            Unit="m²", PurchasePrice=9.00m, SellingPrice=29.00m, ResourcePrefix="CatalogPrintFrontlit" },
        new CatalogItem { ItemType="Material", Category="Großformatdruck & Banner", CategoryResourceKey="CatalogCategoryLargeFormat",
            ProductName="Mesh-Banner (Netzgitter)",
            Description="Winddurchlässiges Netzgittergewebe für Großflächen, Bauzäune oder Gerüste, windlastoptimiert.",
            Unit="m²", PurchasePrice=10.00m, SellingPrice=32.00m, ResourcePrefix="CatalogPrintMesh" },
        new CatalogItem { ItemType="Dienstleistung", Category="Großformatdruck & Banner", CategoryResourceKey="CatalogCategoryLargeFormat",
            ProductName="Banner-Konfektionierung",
            Description="Rundum randverstärkt verschweißt/verklebt und alle 50cm mit stabilen Metallösen versehen.",
            Unit="lfm", PurchasePrice=2.00m, SellingPrice=8.00m, ResourcePrefix="CatalogPrintFinishing" },
        new CatalogItem { ItemType="Material", Category="Großformatdruck & Banner", CategoryResourceKey="CatalogCategoryLargeFormat",
            ProductName="Roll-Up Display Standard komplett",
            Description="Mobiles Präsentationssystem inkl. Aluminium-Kassette, Transporttasche und blickdichtem Druck auf Polypropylen-Folie.",
            Unit="Stk.", PurchasePrice=55.00m, SellingPrice=119.00m, ResourcePrefix="CatalogPrintRollup" },
        new CatalogItem { ItemType="Dienstleistung", Category="Arbeitszeit & Pauschalen", CategoryResourceKey="CatalogCategoryLabour",
            ProductName="Grafikdesign / Datenprüfung / Vektorisierung",
            Description="Erstellung von Layouts, professionelle Reinzeichnung, Vektorisierung von Logos oder technischer Datencheck.",
            Unit="Std.", PurchasePrice=0.00m, SellingPrice=75.00m, ResourcePrefix="CatalogLabourDesign" },
        new CatalogItem { ItemType="Dienstleistung", Category="Arbeitszeit & Pauschalen", CategoryResourceKey="CatalogCategoryLabour",
            ProductName="Maschinenlaufzeit (Fräse/Plotter/Laser)",
            Description="Maschinennutzungsgebühr für computergesteuerte Zuschnitte, Gravuren oder Konturfräsungen.",
            Unit="Std.", PurchasePrice=15.00m, SellingPrice=80.00m, ResourcePrefix="CatalogLabourMachine" },
        new CatalogItem { ItemType="Dienstleistung", Category="Arbeitszeit & Pauschalen", CategoryResourceKey="CatalogCategoryLabour",
            ProductName="Montage / Montagehelfer vor Ort",
            Description="Fachgerechte Montage der Werbeanlagen vor Ort beim Kunden, exklusive Anfahrt.",
            Unit="Std.", PurchasePrice=0.00m, SellingPrice=75.00m, ResourcePrefix="CatalogLabourInstallation" },
        new CatalogItem { ItemType="Dienstleistung", Category="Arbeitszeit & Pauschalen", CategoryResourceKey="CatalogCategoryLabour",
            ProductName="Steiger- / Hubarbeitsbühnen-Pauschale",
            Description="Bereitstellung und Miete einer Hubarbeitsbühne für Höhenmontagen und Fassadenwerbung.",
            Unit="Tag", PurchasePrice=250.00m, SellingPrice=450.00m, ResourcePrefix="CatalogLabourLift" },

        // ----- Fahrzeugfolierung & Beschriftung -----
        new CatalogItem { ItemType="Material", Category="Fahrzeugfolierung", CategoryResourceKey="CatalogCategoryVehicle",
            Subcategory="Voll- & Teilfolierung", SubcategoryResourceKey="CatalogSubVehicleWrapping",
            ProductName="Farbwechsel-Vollfolierung Premiumfolie",
            Description="Gegossene Premium-Car-Wrapping-Folie für vollständige Farbwechsel, inklusive fachgerechter Kanten- und Sickenverarbeitung.",
            Unit="m²", PurchasePrice=45.00m, SellingPrice=95.00m, ResourcePrefix="CatalogVehicleColorChange" },
        new CatalogItem { ItemType="Dienstleistung", Category="Fahrzeugfolierung", CategoryResourceKey="CatalogCategoryVehicle",
            Subcategory="Beschriftung & Dekor", SubcategoryResourceKey="CatalogSubVehicleLettering",
            ProductName="Fahrzeugbeschriftung Basis-Paket",
            Description="Individuelle Fahrzeugbeschriftung mit Firmenlogo, Kontaktdaten und Grundlayout; Produktion und Montage nach Freigabe.",
            Unit="Stk.", PurchasePrice=0.00m, SellingPrice=149.00m, ResourcePrefix="CatalogVehicleLetteringSet" },
        new CatalogItem { ItemType="Material", Category="Fahrzeugfolierung", CategoryResourceKey="CatalogCategoryVehicle",
            Subcategory="Scheiben- & Lackschutz", SubcategoryResourceKey="CatalogSubVehicleProtection",
            ProductName="Sonnenschutzfolie Fahrzeug",
            Description="Tönungsfolie für Fahrzeugscheiben mit UV- und Wärmeschutz gemäß zulässiger Anwendung und Fahrzeugtyp.",
            Unit="m²", PurchasePrice=25.00m, SellingPrice=69.00m, ResourcePrefix="CatalogVehicleWindowTint" },
        new CatalogItem { ItemType="Material", Category="Fahrzeugfolierung", CategoryResourceKey="CatalogCategoryVehicle",
            Subcategory="Scheiben- & Lackschutz", SubcategoryResourceKey="CatalogSubVehicleProtection",
            ProductName="Lackschutzfolie PPF transparent",
            Description="Transparente, selbstheilende Schutzfolie gegen Steinschlag, Kratzer und Umwelteinflüsse an belasteten Fahrzeugflächen.",
            Unit="m²", PurchasePrice=65.00m, SellingPrice=145.00m, ResourcePrefix="CatalogVehiclePpf" },
        new CatalogItem { ItemType="Dienstleistung", Category="Fahrzeugfolierung", CategoryResourceKey="CatalogCategoryVehicle",
            Subcategory="Vorbereitung & Demontage", SubcategoryResourceKey="CatalogSubVehiclePreparation",
            ProductName="Altfolien-Entfernung",
            Description="Materialschonende Entfernung vorhandener Fahrzeugfolien inklusive Erwärmung und Entfernung üblicher Kleberückstände.",
            Unit="Std.", PurchasePrice=0.00m, SellingPrice=75.00m, ResourcePrefix="CatalogVehicleFilmRemoval" },

        // ----- Schildersysteme & Platten -----
        new CatalogItem { ItemType="Dienstleistung", Category="Schildersysteme & Platten", CategoryResourceKey="CatalogCategorySigns",
            Subcategory="Druck & Bearbeitung", SubcategoryResourceKey="CatalogSubSignsProcessing",
            ProductName="UV-Plattendirektdruck",
            Description="Hochauflösender UV-Direktdruck auf geeignete Plattenmaterialien; Plattenmaterial und Sonderfarben separat.",
            Unit="m²", PurchasePrice=12.00m, SellingPrice=35.00m, ResourcePrefix="CatalogSignDirectPrint" },
        new CatalogItem { ItemType="Dienstleistung", Category="Schildersysteme & Platten", CategoryResourceKey="CatalogCategorySigns",
            Subcategory="Druck & Bearbeitung", SubcategoryResourceKey="CatalogSubSignsProcessing",
            ProductName="Konturfräsen / Formzuschnitt Platte",
            Description="Computergesteuerter Form- oder Konturzuschnitt von Platten nach freigegebener Vektordatei.",
            Unit="m²", PurchasePrice=10.00m, SellingPrice=39.00m, ResourcePrefix="CatalogSignContourCut" },
        new CatalogItem { ItemType="Dienstleistung", Category="Schildersysteme & Platten", CategoryResourceKey="CatalogCategorySigns",
            Subcategory="Befestigung & Montage", SubcategoryResourceKey="CatalogSubSignsMounting",
            ProductName="Bohrungen und Befestigungspunkte",
            Description="Maschinelle Bohrungen und Vorbereitung definierter Befestigungspunkte am Schild.",
            Unit="Stk.", PurchasePrice=0.50m, SellingPrice=3.50m, ResourcePrefix="CatalogSignDrilling" },
        new CatalogItem { ItemType="Material", Category="Schildersysteme & Platten", CategoryResourceKey="CatalogCategorySigns",
            Subcategory="Befestigung & Montage", SubcategoryResourceKey="CatalogSubSignsMounting",
            ProductName="Edelstahl-Abstandhalter Set",
            Description="Dekoratives Abstandhaltersystem aus Edelstahl für die sichtbare Wandmontage von Schildern und Acrylglas.",
            Unit="Stk.", PurchasePrice=4.00m, SellingPrice=12.00m, ResourcePrefix="CatalogSignStandoff" },

        // ----- Großformatdruck & Banner -----
        new CatalogItem { ItemType="Material", Category="Großformatdruck & Banner", CategoryResourceKey="CatalogCategoryLargeFormat",
            Subcategory="Digitaldruckfolien", SubcategoryResourceKey="CatalogSubPrintFilms",
            ProductName="Selbstklebende Digitaldruckfolie Standard",
            Description="Weiße selbstklebende Druckfolie für ebene Flächen, hochauflösend bedruckt; Laminat optional.",
            Unit="m²", PurchasePrice=18.00m, SellingPrice=49.00m, ResourcePrefix="CatalogPrintAdhesiveFilm" },
        new CatalogItem { ItemType="Material", Category="Großformatdruck & Banner", CategoryResourceKey="CatalogCategoryLargeFormat",
            Subcategory="Poster & Backlit", SubcategoryResourceKey="CatalogSubPrintPoster",
            ProductName="Posterpapier Großformat",
            Description="Hochwertiges Posterpapier für Innenwerbung, Plakate und Präsentationen im Großformatdruck.",
            Unit="m²", PurchasePrice=6.00m, SellingPrice=19.00m, ResourcePrefix="CatalogPrintPoster" },
        new CatalogItem { ItemType="Material", Category="Großformatdruck & Banner", CategoryResourceKey="CatalogCategoryLargeFormat",
            Subcategory="Poster & Backlit", SubcategoryResourceKey="CatalogSubPrintPoster",
            ProductName="Backlit-Folie für Leuchtkästen",
            Description="Lichtstreuende Spezialfolie für hinterleuchtete Motive mit hoher Farbdichte und gleichmäßiger Durchleuchtung.",
            Unit="m²", PurchasePrice=22.00m, SellingPrice=59.00m, ResourcePrefix="CatalogPrintBacklit" },
        new CatalogItem { ItemType="Material", Category="Großformatdruck & Banner", CategoryResourceKey="CatalogCategoryLargeFormat",
            Subcategory="Banner-Materialien", SubcategoryResourceKey="CatalogSubPrintBanners",
            ProductName="Blockout-Banner doppelseitig",
            Description="Blickdichtes Bannermaterial mit Sperrschicht für beidseitige Anwendungen und lichtundurchlässige Motive.",
            Unit="m²", PurchasePrice=14.00m, SellingPrice=39.00m, ResourcePrefix="CatalogPrintBlockout" },
        new CatalogItem { ItemType="Material", Category="Großformatdruck & Banner", CategoryResourceKey="CatalogCategoryLargeFormat",
            Subcategory="Displaysysteme", SubcategoryResourceKey="CatalogSubPrintDisplays",
            ProductName="X-Banner Display komplett",
            Description="Leichtes mobiles X-Banner-System inklusive bedrucktem Banner und Transporttasche.",
            Unit="Stk.", PurchasePrice=45.00m, SellingPrice=89.00m, ResourcePrefix="CatalogPrintXBanner" },

        // ----- Arbeitszeit & Pauschalen -----
        new CatalogItem { ItemType="Dienstleistung", Category="Arbeitszeit & Pauschalen", CategoryResourceKey="CatalogCategoryLabour",
            Subcategory="Maschinenzeiten", SubcategoryResourceKey="CatalogSubLabourMachines",
            ProductName="Plotterlaufzeit",
            Description="Maschinenzeit für computergesteuertes Schneiden von Folien, Papier und geeigneten Medien.",
            Unit="Std.", PurchasePrice=8.00m, SellingPrice=55.00m, ResourcePrefix="CatalogLabourPlotter" },
        new CatalogItem { ItemType="Dienstleistung", Category="Arbeitszeit & Pauschalen", CategoryResourceKey="CatalogCategoryLabour",
            Subcategory="Fahrt & Einrichtung", SubcategoryResourceKey="CatalogSubLabourTravel",
            ProductName="Anfahrt / Fahrzeugkosten",
            Description="Fahrtkosten für Service- oder Montageeinsätze; Berechnung je gefahrenem Kilometer.",
            Unit="km", PurchasePrice=0.45m, SellingPrice=0.90m, ResourcePrefix="CatalogLabourTravel" }
        };
        // Maps a ResourcePrefix to a (display name, resource key) subcategory pair. It has exactly
        // one key for each of the fifteen entries above that lack a subcategory; for example,
        // CatalogSignDibond maps to ("Plattenmaterialien","CatalogSubSignsBoards"). Several
        // prefixes can share one pair, as the three board materials do. Each key must be unique,
        // because a duplicate key in a collection initializer throws at runtime.
        var treeMap = new Dictionary<string, (string Name, string Key)>
        {
            ["CatalogVehiclePremium"] = ("Voll- & Teilfolierung","CatalogSubVehicleWrapping"),
            ["CatalogVehiclePlotter"] = ("Beschriftung & Dekor","CatalogSubVehicleLettering"),
            ["CatalogVehicleCleaning"] = ("Vorbereitung & Demontage","CatalogSubVehiclePreparation"),
            ["CatalogVehicleInstallation"] = ("Montage Fahrzeug","CatalogSubVehicleInstallation"),
            ["CatalogSignDibond"] = ("Plattenmaterialien","CatalogSubSignsBoards"),
            ["CatalogSignAcrylic"] = ("Plattenmaterialien","CatalogSubSignsBoards"),
            ["CatalogSignForex"] = ("Plattenmaterialien","CatalogSubSignsBoards"),
            ["CatalogPrintFrontlit"] = ("Banner-Materialien","CatalogSubPrintBanners"),
            ["CatalogPrintMesh"] = ("Banner-Materialien","CatalogSubPrintBanners"),
            ["CatalogPrintFinishing"] = ("Banner-Konfektionierung","CatalogSubPrintFinishing"),
            ["CatalogPrintRollup"] = ("Displaysysteme","CatalogSubPrintDisplays"),
            ["CatalogLabourDesign"] = ("Grafik & Daten","CatalogSubLabourDesign"),
            ["CatalogLabourMachine"] = ("Maschinenzeiten","CatalogSubLabourMachines"),
            ["CatalogLabourInstallation"] = ("Montage vor Ort","CatalogSubLabourInstallation"),
            ["CatalogLabourLift"] = ("Geräte & Miete","CatalogSubLabourEquipment")
        };
        // CatalogItem is a reference type, so setting properties on the loop variable changes the
        // array's own entries. Prefixes missing from the map keep the subcategory they were given.
        // Since each of the fifteen unplaced entries has a map key, every entry in this array has
        // a Subcategory after the loop. For example, CatalogPrintMesh gets Banner-Materialien with
        // key CatalogSubPrintBanners.
        foreach (var item in catalog)
            if (treeMap.TryGetValue(item.ResourcePrefix, out var tree)) { item.Subcategory=tree.Name; item.SubcategoryResourceKey=tree.Key; }

        // Reassigns catalog to the list built through Standard. This array of 44 entries is the
        // one the write loop below walks, so each of these is inserted if missing and then has its
        // category placement applied. Every entry passes an explicit category and subcategory, so
        // no parameter bound below is null. Each ResourcePrefix must appear only once here: a
        // repeated prefix would be skipped by the insert, but its category update would then
        // overwrite the placement set by the earlier entry.
        catalog = new[]
        {
            // GROSSFORMATDRUCK & BANNER | Digitaldruck (Rollenmedien)
            Standard("CatalogPrintFrontlit","Material","PVC-Banner (Frontlit 510g) – inkl. hochauflösendem UV-Druck","Schweres, reißfestes und wetterbeständiges PVC-Werbebanner mit hochauflösendem UV-Druck.","m²",9.00m,29.00m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Digitaldruck (Rollenmedien)","CatalogSubPrintRollMedia"),
            Standard("CatalogPrintMesh","Material","Mesh-Banner (Netzgewebe für Gerüste/Windlast)","Winddurchlässiges Netzgittergewebe für Großflächen, Bauzäune und Gerüste, windlastoptimiert bedruckt.","m²",10.00m,32.00m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Digitaldruck (Rollenmedien)","CatalogSubPrintRollMedia"),
            Standard("CatalogPrintBlockout","Material","Blockout-Banner (beidseitig bedruckbar, blickdicht)","Blickdichtes Bannermaterial mit Sperrschicht für beidseitig bedruckte und lichtundurchlässige Anwendungen.","m²",14.00m,39.00m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Digitaldruck (Rollenmedien)","CatalogSubPrintRollMedia"),

            // GROSSFORMATDRUCK & BANNER | Plattendirektdruck (Plattenmedien)
            Standard("CatalogSignDibond","Material","Alu-Dibond 3mm (Premium-Verbundplatte)","Witterungsbeständige Aluminium-Verbundplatte, inklusive hochwertigem Plattendirektdruck.","m²",35.00m,89.00m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Plattendirektdruck (Plattenmedien)","CatalogSubPrintBoards"),
            Standard("CatalogSignForex","Material","Forex / Hartschaumplatte 5mm (Leichtgewicht für Innen)","Leichte PVC-Hartschaumplatte für Innenwerbung, Messebau und temporäre Beschilderung im Direktdruck.","m²",18.00m,49.00m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Plattendirektdruck (Plattenmedien)","CatalogSubPrintBoards"),
            Standard("CatalogSignAcrylic","Material","Acrylglas / PLEXIGLAS® 5mm (Edle Optik, rückseitig bedruckt)","Transparentes Acrylglas mit hochwertigem rückseitigem Druck für eine edle, geschützte Optik.","m²",65.00m,149.00m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Plattendirektdruck (Plattenmedien)","CatalogSubPrintBoards"),

            // GROSSFORMATDRUCK & BANNER | Konfektionierung (Weiterverarbeitung)
            Standard("CatalogPrintFinishing","Dienstleistung","Banner randverstärkt und alle 50cm geöst","Banner rundum randverstärkt verschweißt oder verklebt und alle 50 cm mit stabilen Metallösen versehen.","lfm",2.00m,8.00m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Konfektionierung (Weiterverarbeitung)","CatalogSubPrintFinishing"),
            Standard("CatalogPrintHem","Dienstleistung","Hohlsaum schweißen/nähen (oben und unten)","Hohlsaum oben und unten passend für Stangen- oder Spannsysteme geschweißt oder genäht.","lfm",2.00m,9.00m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Konfektionierung (Weiterverarbeitung)","CatalogSubPrintFinishing"),
            Standard("CatalogPrintPlateCut","Dienstleistung","Plattenzuschnitt auf Wunschmaß / Freiform fräsen","Präziser Plattenzuschnitt auf Wunschmaß oder computergesteuerter Freiformzuschnitt nach Vektordatei.","Stk.",8.00m,29.00m,"Großformatdruck & Banner (LFP)","CatalogCategoryLargeFormat","Konfektionierung (Weiterverarbeitung)","CatalogSubPrintFinishing"),

            // FAHRZEUGFOLIERUNG & BESCHRIFTUNG | Fahrzeug-Vollverklebung (Car Wrapping)
            Standard("CatalogVehicleFullCar","Dienstleistung","Vollverklebung PKW (Premium-Gussfolie, z. B. Avery/3M)","Komplette fachgerechte Fahrzeugvollverklebung eines PKW mit hochwertiger gegossener Premiumfolie.","Pauschal",650.00m,1990.00m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Fahrzeug-Vollverklebung (Car Wrapping)","CatalogSubVehicleFullWrap"),
            Standard("CatalogVehicleFullVan","Dienstleistung","Vollverklebung Transporter (Kastenwagen lang/hoch)","Komplette fachgerechte Vollverklebung eines langen oder hohen Kastenwagens mit Premium-Gussfolie.","Pauschal",1200.00m,3490.00m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Fahrzeug-Vollverklebung (Car Wrapping)","CatalogSubVehicleFullWrap"),

            // FAHRZEUGFOLIERUNG & BESCHRIFTUNG | Teilbeschriftung & Plotterfolien
            Standard("CatalogVehiclePlotter","Material","Flottenschnitt / Logo-Plot (Hochleistungs-Vinylfolie entgittert)","Konturgeschnittene Hochleistungs-Vinylfolie für Logos und Schriften, entgittert und mit Übertragungstape vorbereitet.","lfm",18.00m,39.00m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Teilbeschriftung & Plotterfolien","CatalogSubVehicleLettering"),
            Standard("CatalogVehiclePremium","Material","Digitaldruck-Aufkleber mit Konturschnitt (Schutzlaminat)","Hochauflösend bedruckter Aufkleber mit individuellem Konturschnitt und UV- sowie Kratzschutzlaminat.","m²",39.00m,79.00m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Teilbeschriftung & Plotterfolien","CatalogSubVehicleLettering"),
            Standard("CatalogVehicleOneWay","Material","Lochfolie / One-Way-Vision (für Heckscheiben mit TÜV)","Bedruckte Lochfolie für Fahrzeugheckscheiben mit geeigneter Laminierung und erforderlicher Bauartgenehmigung.","m²",28.00m,69.00m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Teilbeschriftung & Plotterfolien","CatalogSubVehicleLettering"),

            // FAHRZEUGFOLIERUNG & BESCHRIFTUNG | Scheibentönung (Tönungsfolie ab B-Säule)
            Standard("CatalogTintRear","Dienstleistung","Heckscheibe einzeln (z. B. Austausch nach Beschädigung)","Professionelle Tönung der Heckscheibe mit Premium-Sonnenschutzfolie ([X] % Tönung). Inkl. Reinigung, staubfreier Heißluft-Anpassung und Montage. Mit ABG (Zulassung). Fahrzeug: [Fahrzeugtyp eintragen]","Stk.",25.00m,99.00m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Scheibentönung (Tönungsfolie ab B-Säule)","CatalogSubVehicleTinting"),
            Standard("CatalogTintThreeSmall","Dienstleistung","3 Scheiben – Kleinwagen (3-Türer)","Professionelle Scheibentönung von 3 Scheiben ab der B-Säule mit Premium-Sonnenschutzfolie ([X] % Tönung). Inkl. Reinigung, staubfreier Heißluft-Anpassung und Montage. Mit ABG (Zulassung). Fahrzeug: [Fahrzeugtyp eintragen]","Pauschal",55.00m,199.00m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Scheibentönung (Tönungsfolie ab B-Säule)","CatalogSubVehicleTinting"),
            Standard("CatalogTintThreeSedan","Dienstleistung","3 Scheiben – Coupé / Limousine","Professionelle Scheibentönung von 3 Scheiben ab der B-Säule mit Premium-Sonnenschutzfolie ([X] % Tönung). Inkl. Reinigung, staubfreier Heißluft-Anpassung und Montage. Mit ABG (Zulassung). Fahrzeug: [Fahrzeugtyp eintragen]","Pauschal",65.00m,219.00m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Scheibentönung (Tönungsfolie ab B-Säule)","CatalogSubVehicleTinting"),
            Standard("CatalogTintFiveCompact","Dienstleistung","5 Scheiben – Kompaktwagen (5-Türer)","Professionelle Scheibentönung von 5 Scheiben ab der B-Säule mit Premium-Sonnenschutzfolie ([X] % Tönung). Inkl. Reinigung, staubfreier Heißluft-Anpassung und Montage. Mit ABG (Zulassung). Fahrzeug: [Fahrzeugtyp eintragen]","Pauschal",75.00m,229.00m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Scheibentönung (Tönungsfolie ab B-Säule)","CatalogSubVehicleTinting"),
            Standard("CatalogTintFiveSuv","Dienstleistung","5 Scheiben – Kombi / SUV","Professionelle Scheibentönung von 5 Scheiben ab der B-Säule mit Premium-Sonnenschutzfolie ([X] % Tönung). Inkl. Reinigung, staubfreier Heißluft-Anpassung und Montage. Mit ABG (Zulassung). Fahrzeug: [Fahrzeugtyp eintragen, z. B. Audi A6 Avant]","Pauschal",95.00m,249.00m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Scheibentönung (Tönungsfolie ab B-Säule)","CatalogSubVehicleTinting"),
            Standard("CatalogTintSevenVan","Dienstleistung","7 Scheiben – Familien-Van / Bus","Professionelle Scheibentönung von 7 Scheiben ab der B-Säule mit Premium-Sonnenschutzfolie ([X] % Tönung). Inkl. Reinigung, staubfreier Heißluft-Anpassung und Montage. Mit ABG (Zulassung). Fahrzeug: [Fahrzeugtyp eintragen]","Pauschal",130.00m,299.00m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Scheibentönung (Tönungsfolie ab B-Säule)","CatalogSubVehicleTinting"),
            Standard("CatalogTintSunStrip","Dienstleistung","Blendstreifen / Sonnenschutzstreifen für die Windschutzscheibe","Passgenauer Blend- oder Sonnenschutzstreifen für den oberen Bereich der Windschutzscheibe ([X] % Tönung), im gesetzlich zulässigen Rahmen. Fahrzeug: [Fahrzeugtyp eintragen]","Stk.",12.00m,69.00m,"Fahrzeugfolierung & Beschriftung","CatalogCategoryVehicle","Scheibentönung (Tönungsfolie ab B-Säule)","CatalogSubVehicleTinting"),

            // LICHTWERBUNG & BESCHILDERUNG | Werbeanlagen
            Standard("CatalogLightboxLed","Material","LED-Leuchtkasten (Aluminium-Profil, Acrylfront)","Individuell gefertigter LED-Leuchtkasten aus Aluminiumprofil mit bedruckter oder beschrifteter Acrylfront.","Stk.",250.00m,690.00m,"Lichtwerbung & Beschilderung","CatalogCategorySigns","Werbeanlagen","CatalogSubLightSigns"),
            Standard("CatalogChannelLetters","Material","Profilbuchstaben (Profil 5, LED-Rückleuchter)","Dreidimensionale Profilbuchstaben mit energieeffizienter LED-Rückbeleuchtung für eine hochwertige Lichtwirkung.","Stk.",75.00m,189.00m,"Lichtwerbung & Beschilderung","CatalogCategorySigns","Werbeanlagen","CatalogSubLightSigns"),

            // LICHTWERBUNG & BESCHILDERUNG | Glas- & Gebäudefolierung
            Standard("CatalogBuildingPrivacy","Material","Sichtschutz / Milchglasfolie (Sandstrahleffekt)","Transluzente Sichtschutzfolie in hochwertiger Sandstrahloptik für Glasflächen, Büros und Schaufenster.","m²",22.00m,65.00m,"Lichtwerbung & Beschilderung","CatalogCategorySigns","Glas- & Gebäudefolierung","CatalogSubLightBuildingFilm"),
            Standard("CatalogBuildingSolar","Material","Sonnenschutz- / UV-Schutzfolie (Außenverlegung)","Leistungsfähige Außenfolie zur Reduzierung von Wärmeeintrag, Blendung und schädlicher UV-Strahlung.","m²",35.00m,95.00m,"Lichtwerbung & Beschilderung","CatalogCategorySigns","Glas- & Gebäudefolierung","CatalogSubLightBuildingFilm"),

            // DESIGN, SERVICE & MASCHINEN | Grafik & Druckvorstufe
            Standard("CatalogLabourDesign","Dienstleistung","Grafik-Stundensatz (Layout, Reinzeichnung, Vektorisierung)","Professionelle Gestaltung, Reinzeichnung und Vektorisierung von Logos und Werbemotiven.","Std.",0.00m,75.00m,"Design, Service & Maschinen","CatalogCategoryLabour","Grafik & Druckvorstufe","CatalogSubServiceDesign"),
            Standard("CatalogLabourDataCheck","Dienstleistung","Datencheck / Druckdatenerstellung (Pauschal pro Auftrag)","Technische Prüfung angelieferter Daten und druckfertige Aufbereitung für den jeweiligen Produktionsprozess.","Stk.",0.00m,39.00m,"Design, Service & Maschinen","CatalogCategoryLabour","Grafik & Druckvorstufe","CatalogSubServiceDesign"),

            // DESIGN, SERVICE & MASCHINEN | Montage & Werbetechnik-Service
            Standard("CatalogLabourInstallation","Dienstleistung","Montage-Stundensatz Facharbeiter (Vor-Ort-Verklebung)","Fachgerechte Montage oder Verklebung vor Ort durch einen qualifizierten Werbetechniker, exklusive Anfahrt.","Std.",0.00m,75.00m,"Design, Service & Maschinen","CatalogCategoryLabour","Montage & Werbetechnik-Service","CatalogSubServiceInstallation"),
            Standard("CatalogLabourHelper","Dienstleistung","Helfer-Stundensatz (Zweitmann für Großmontagen)","Zusätzlicher Montagehelfer für sichere und effiziente Großmontagen oder Arbeiten mit schweren Bauteilen.","Std.",0.00m,49.00m,"Design, Service & Maschinen","CatalogCategoryLabour","Montage & Werbetechnik-Service","CatalogSubServiceInstallation"),
            Standard("CatalogLabourWorkshop","Dienstleistung","Werkstatt-Grundpauschale (Reinigung, Entfettung, Werkzeug)","Grundpauschale für Reinigung, Entfettung, übliches Kleinmaterial und Werkzeugbereitstellung.","Stk.",5.00m,25.00m,"Design, Service & Maschinen","CatalogCategoryLabour","Montage & Werbetechnik-Service","CatalogSubServiceInstallation"),

            // DESIGN, SERVICE & MASCHINEN | Maschinenzeiten (Interne Verrechnung)
            Standard("CatalogLabourMachine","Dienstleistung","CNC-Fräse / Laser-Cutter Betriebszeit","Interne Maschinenzeit für computergesteuerte Fräs-, Gravur-, Schneid- oder Laserarbeiten.","Std.",15.00m,80.00m,"Design, Service & Maschinen","CatalogCategoryLabour","Maschinenzeiten (Interne Verrechnung)","CatalogSubServiceMachines"),
            Standard("CatalogLabourPlotter","Dienstleistung","Großformat-Plotter / Druckzeit","Interne Maschinenzeit für Großformatdrucker und Plotter während der laufenden Produktion.","Std.",8.00m,55.00m,"Design, Service & Maschinen","CatalogCategoryLabour","Maschinenzeiten (Interne Verrechnung)","CatalogSubServiceMachines"),


            // WERBUNG | Beratung, Planung, Umsetzung
            Standard("CatalogStandardProjectConsulting","Dienstleistung","Projektberatung und Konzeptentwicklung vor Ort","Persönliche Beratung, Bedarfsanalyse und Entwicklung eines umsetzbaren Werbekonzepts direkt vor Ort.","Std.",0m,85m,"WERBUNG","CatalogTreeAdvertising","Beratung, Planung, Umsetzung","CatalogTreeConsultingPlanningImplementation"),
            Standard("CatalogStandardLayoutPlanning","Dienstleistung","Grafische Layoutplanung und Korrekturabzug","Planung und Ausarbeitung eines kundengerechten Layouts inklusive digitalem Korrekturabzug zur Freigabe.","Std.",0m,75m,"WERBUNG","CatalogTreeAdvertising","Beratung, Planung, Umsetzung","CatalogTreeConsultingPlanningImplementation"),

            // WERBETECHNIK | Spannrahmsysteme
            Standard("CatalogStandardTensionFrame45","Material","Alu-Spannrahmen Profil 45mm inkl. Montagezubehör","Aluminium-Spannrahmenprofil mit 45 mm Bautiefe inklusive passendem Montage- und Befestigungszubehör.","lfm",25m,49m,"WERBETECHNIK","CatalogTreeSignage","Spannrahmsysteme","CatalogTreeTensionFrameSystems"),
            Standard("CatalogStandardSambaTextile","Material","Samba-Textildruck für Spannrahmsystem B1 zertifiziert","Hochwertiger Samba-Textildruck für Spannrahmensysteme, schwer entflammbar nach B1 und konfektioniert zur Montage.","m²",12m,34m,"WERBETECHNIK","CatalogTreeSignage","Spannrahmsysteme","CatalogTreeTensionFrameSystems"),

            // WERBETECHNIK | Sonnenschutzsysteme
            Standard("CatalogStandardExteriorSolarFilm","Material","Sonnenschutzfolie Außenverlegung starker Hitzeschutz","Leistungsstarke Sonnenschutzfolie für die Außenverlegung zur deutlichen Reduzierung von Hitze, Blendung und UV-Strahlung.","m²",18m,59m,"WERBETECHNIK","CatalogTreeSignage","Sonnenschutzsysteme","CatalogTreeSunProtectionSystems"),

            // DRUCK | Tapete
            Standard("CatalogStandardPhotoWallpaper","Material","Fototapete Vlies inkl. Digitaldruck Latextinte","Dimensionsstabile Vlies-Fototapete inklusive hochauflösendem Digitaldruck mit geruchsarmer Latextinte.","m²",9.5m,28.5m,"DRUCK","CatalogTreePrint","Tapete","CatalogTreeWallpaper"),

            // DRUCK | Geschäftspapiere
            Standard("CatalogStandardBusinessCards","Dienstleistung","Visitenkarten 400g Bilderdruck matt beidseitig","Beidseitig bedruckte Visitenkarten auf stabilem 400-g-Bilderdruckkarton mit matter Oberfläche.","Pauschal",15m,45m,"DRUCK","CatalogTreePrint","Geschäftspapiere","CatalogTreeBusinessStationery"),
            Standard("CatalogStandardFlyerA4","Dienstleistung","Flyer DIN A4 135g glänzend Falzung auf DIN lang","Hochwertige DIN-A4-Flyer auf 135-g-Bilderdruckpapier glänzend, fertig gefalzt auf DIN lang.","Pauschal",35m,95m,"DRUCK","CatalogTreePrint","Geschäftspapiere","CatalogTreeBusinessStationery"),

            // REKLAME | Beach-Flags
            Standard("CatalogStandardBeachFlag","Material","Beach-Flag Drop Form inkl. Kreuzfuß und Transporttasche","Komplettes Beach-Flag-System in Tropfenform inklusive bedruckter Flagge, Kreuzfuß und praktischer Transporttasche.","Pauschal",45m,119m,"REKLAME","CatalogTreePromotion","Beach-Flags","CatalogTreeBeachFlags"),

            // REKLAME | Prospektständer
            Standard("CatalogStandardBrochureStand","Material","Prospektständer faltbar DIN A4 inkl. Alukoffer","Faltbarer mobiler Prospektständer für DIN-A4-Materialien inklusive stabilem Aluminium-Transportkoffer.","Pauschal",39m,89m,"REKLAME","CatalogTreePromotion","Prospektständer","CatalogTreeBrochureStands"),

            // MEDIENDESIGN | Grafikdesign
            Standard("CatalogStandardCompanyLogo","Dienstleistung","Erstellung Firmenlogo inkl. uneingeschränkter Nutzungsrechte","Individuelle Entwicklung eines professionellen Firmenlogos inklusive finaler Druck- und Vektordaten sowie uneingeschränkter Nutzungsrechte.","Pauschal",0m,350m,"MEDIENDESIGN","CatalogTreeMediaDesign","Grafikdesign","CatalogTreeGraphicDesign"),

            // MEDIENDESIGN | Webdesign
            Standard("CatalogStandardOnePageWeb","Dienstleistung","Webdesign One-Page Landingpage responsive","Konzeption und Umsetzung einer responsiven One-Page-Landingpage für eine optimale Darstellung auf Desktop, Tablet und Smartphone.","Pauschal",0m,850m,"MEDIENDESIGN","CatalogTreeMediaDesign","Webdesign","CatalogTreeWebDesign")
        };

        // One transaction covers every insert, every category update and the deactivation, so the
        // catalog is either changed as a whole or not at all. If any statement throws before
        // Commit, disposing the transaction rolls back everything written so far. It also saves
        // SQLite from committing each statement on its own.
        using var tx = connection.BeginTransaction();
        // For each entry, the insert must run before the category update. That way a row created
        // in this pass already exists when the update looks for it. A newly inserted row simply
        // gets the same category values written again.
        foreach (var item in catalog)
        {
            // A fresh command is created for each item, so parameters from the previous item never
            // carry over. The using declaration disposes it at the end of each iteration.
            using var command = connection.CreateCommand();
            // Microsoft.Data.Sqlite requires a command on a connection with a pending transaction
            // to carry that transaction. Without this assignment, executing the command would
            // throw.
            command.Transaction = tx;
            // INSERT … SELECT … WHERE NOT EXISTS makes the insert conditional. When a row with the
            // same ResourcePrefix exists, the SELECT returns no row and nothing is written,
            // whatever the other columns hold. The one $ResourcePrefix binding serves both the
            // value list and the existence check. IsActive is a literal 1, so only newly inserted
            // rows start active. IsCustomized is not listed, so a new row gets that column's
            // default.
            command.CommandText = @"INSERT INTO CatalogItems
                    (ItemType,Category,Subcategory,ProductName,Description,Unit,PurchasePrice,SellingPrice,
                     TaxRate,CategoryResourceKey,SubcategoryResourceKey,ResourcePrefix,IsActive,CreatedAt)
                    SELECT $ItemType,$Category,$Subcategory,$ProductName,$Description,$Unit,$PurchasePrice,$SellingPrice,
                           $TaxRate,$CategoryResourceKey,$SubcategoryResourceKey,$ResourcePrefix,1,$CreatedAt
                    WHERE NOT EXISTS (SELECT 1 FROM CatalogItems WHERE ResourcePrefix=$ResourcePrefix);";
            command.Parameters.AddWithValue("$ItemType", item.ItemType);
            command.Parameters.AddWithValue("$Category", item.Category);
            // Every entry in the current list supplies a Subcategory string, so this parameter
            // always receives text rather than null.
            command.Parameters.AddWithValue("$Subcategory", item.Subcategory);
            command.Parameters.AddWithValue("$ProductName", item.ProductName);
            command.Parameters.AddWithValue("$Description", item.Description);
            command.Parameters.AddWithValue("$Unit", item.Unit);
            // Prices are passed as C# decimal values exactly as written in the list, such as 9.5m
            // and 28.5m for the photo wallpaper. No rounding or markup is applied here; the
            // selling price is stored independently of the purchase price.
            command.Parameters.AddWithValue("$PurchasePrice", item.PurchasePrice);
            command.Parameters.AddWithValue("$SellingPrice", item.SellingPrice);
            // TaxRate is never set by Standard or by the initializers in this method. The stored
            // rate is therefore whatever value CatalogItem holds for it by default.
            command.Parameters.AddWithValue("$TaxRate", item.TaxRate);
            command.Parameters.AddWithValue("$CategoryResourceKey", item.CategoryResourceKey);
            command.Parameters.AddWithValue("$SubcategoryResourceKey", item.SubcategoryResourceKey);
            // This value is both the stored key of the new row and the one the NOT EXISTS check
            // compares against. It must match the prefix later used by the relocate and deactivate
            // statements for the same item.
            command.Parameters.AddWithValue("$ResourcePrefix", item.ResourcePrefix);
            // Local time is formatted without a time zone, to whole seconds. It is computed once
            // per item, so entries written in the same run can differ by a second. The value only
            // reaches the table when the row is actually inserted.
            command.Parameters.AddWithValue("$CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // The affected-row count is ignored, so a skipped insert (0 rows) and a new row (1
            // row) are handled the same way. The category update runs in both cases.
            command.ExecuteNonQuery();
            // A separate command with its own parameter set moves the row into the current
            // category tree. It is also bound to the transaction for the same reason as the
            // insert.
            using var relocateCommand = connection.CreateCommand();
            relocateCommand.Transaction = tx;
            // Only the four placement columns are rewritten, and only for rows with IsCustomized =
            // 0. Suppose a non-customized CatalogPrintFrontlit row has Subcategory
            // Banner-Materialien. It gets Category "Großformatdruck & Banner (LFP)", Subcategory
            // "Digitaldruck (Rollenmedien)" and key CatalogSubPrintRollMedia. Its name, prices and
            // IsActive flag stay as stored.
            relocateCommand.CommandText = @"UPDATE CatalogItems
                    SET Category=$Category,CategoryResourceKey=$CategoryResourceKey,
                        Subcategory=$Subcategory,SubcategoryResourceKey=$SubcategoryResourceKey
                    WHERE ResourcePrefix=$ResourcePrefix AND IsCustomized=0;";
            // Display texts and resource keys are written together, so a row's label and its key
            // come from the same entry. Some keys are shared by different labels in the list; for
            // example, CatalogCategorySigns is used with "Lichtwerbung & Beschilderung".
            relocateCommand.Parameters.AddWithValue("$Category", item.Category);
            relocateCommand.Parameters.AddWithValue("$CategoryResourceKey", item.CategoryResourceKey);
            relocateCommand.Parameters.AddWithValue("$Subcategory", item.Subcategory);
            relocateCommand.Parameters.AddWithValue("$SubcategoryResourceKey", item.SubcategoryResourceKey);
            // The prefix is the only identity used to match rows. If several rows share a prefix,
            // all non-customized ones are moved together.
            relocateCommand.Parameters.AddWithValue("$ResourcePrefix", item.ResourcePrefix);
            // Zero affected rows is normal when the row exists but is marked customized; the loop
            // simply continues.
            relocateCommand.ExecuteNonQuery();
        }
        // Runs after the loop, inside the same transaction, so the retirement commits or rolls
        // back together with the new entries.
        using (var deactivate = connection.CreateCommand())
        {
            deactivate.Transaction = tx;
            // Retires four prefixes that do not occur in the current list, so this statement only
            // affects rows already in the table. Rows are flagged inactive rather than deleted,
            // and customized rows keep their flag. No statement here sets IsActive back to 1 on
            // existing rows, so once deactivated they stay inactive on later runs.
            deactivate.CommandText = @"UPDATE CatalogItems SET IsActive=0
                    WHERE ResourcePrefix IN ('CatalogVehicleCleaning','CatalogVehicleInstallation',
                                             'CatalogPrintRollup','CatalogLabourLift')
                      AND IsCustomized=0;";
            // If none of the four prefixes exist, zero rows change and the method continues to the
            // commit.
            deactivate.ExecuteNonQuery();
        }
        // Commit makes all inserts and updates visible at once. Without it, disposing the
        // transaction at the end of the method would roll the whole seeding back.
        tx.Commit();
    }
}
