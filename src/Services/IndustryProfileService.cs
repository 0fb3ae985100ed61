/*
 * Defines a fixed set of six German-language trade profiles, each with a starter catalog of priced
 * service and material items, and applies the chosen profile to the application settings. The
 * first-run setup path calls CompleteInitialSetup, which records the profile code, overwrites the
 * default document and e-mail texts, saves the settings and optionally seeds the profile's items
 * into the database. Later calls to EnsureSelectedStarterCatalog read the stored code back through
 * Get and pass the item prefixes of that profile to the database before seeding it again. Get and
 * both of those setup methods depend on the shared static Profiles list, which is built once.
 */
using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Stateless apart from the read-only Profiles list, so its methods can be called in any order.
/// Every write goes either to the AppSettingItem passed in or through SettingsService and
/// DatabaseService.
/// </summary>
public static class IndustryProfileService
{
    /// <summary>
    /// Built once by the static initializer and never changed afterwards, so every caller receives
    /// the same IndustryProfile and CatalogItem instances. The order matters because Get falls back
    /// to index 0, which is the "general" profile. Item keys use their own short prefixes (for
    /// example "clean_" for building_cleaning and "land_" for landscaping) instead of repeating the
    /// profile code. Each price pair is purchase price first and selling price second. For example,
    /// painting_01 is bought at 3.50 and sold at 12.50 per m², and items with a purchase price of 0
    /// carry only a selling price.
    /// </summary>
    public static IReadOnlyList<IndustryProfile> Profiles { get; } =
    [
        Profile("general", "Allgemeiner Handwerks- oder Dienstleistungsbetrieb",
            "Neutraler Startkatalog für Handwerk und Dienstleistungen.",
            S("general_01", "Arbeitszeit", "Fachleistung", "Facharbeiter-Stundensatz", "Ausführung der vereinbarten Fachleistung nach Aufwand.", "Std.", 0m, 65m),
            S("general_02", "Arbeitszeit", "Helfer", "Helfer-Stundensatz", "Unterstützende Arbeiten durch eine Hilfskraft.", "Std.", 0m, 42m),
            S("general_03", "Planung & Beratung", "Beratung", "Beratung und Projektbesprechung", "Fachliche Beratung und Abstimmung des Leistungsumfangs.", "Std.", 0m, 75m),
            S("general_04", "Planung & Beratung", "Aufmaß", "Aufmaß vor Ort", "Erfassung der erforderlichen Maße und örtlichen Gegebenheiten.", "Pauschal", 0m, 59m),
            S("general_05", "Logistik", "Anfahrt", "Anfahrt / Fahrzeugkosten", "Anfahrt zum Einsatzort einschließlich üblicher Fahrzeugkosten.", "Pauschal", 0m, 35m),
            S("general_06", "Logistik", "Transport", "Materialtransport", "Transport des benötigten Materials zum Einsatzort.", "Pauschal", 10m, 49m),
            S("general_07", "Maschinen & Geräte", "Geräteeinsatz", "Maschinen- und Geräteeinsatz", "Einsatz der vereinbarten Maschine inklusive Bedienung.", "Std.", 15m, 75m),
            M("general_08", "Material", "Verbrauchsmaterial", "Verbrauchs- und Kleinmaterial", "Übliches Verbrauchs- und Kleinmaterial für die Ausführung.", "Pauschal", 10m, 25m),
            S("general_09", "Pauschalen", "Einrichtung", "Baustellen- / Einsatzstelleneinrichtung", "Einrichten und Absichern des Arbeitsbereichs.", "Pauschal", 10m, 45m),
            S("general_10", "Pauschalen", "Entsorgung", "Entsorgungspauschale", "Sortierung und fachgerechte Entsorgung üblicher Reststoffe.", "Pauschal", 15m, 45m),
            S("general_11", "Dokumentation", "Leistungsnachweis", "Dokumentation und Leistungsnachweis", "Erstellung einer nachvollziehbaren Leistungsdokumentation.", "Pauschal", 0m, 29m),
            S("general_12", "Sonderleistungen", "Eilauftrag", "Eil- und Sondereinsatz", "Zuschlag für kurzfristig eingeplante oder außerhalb der Regelzeit ausgeführte Leistungen.", "Pauschal", 0m, 75m)),
        Profile("painting", "Maler- und Lackiererbetrieb",
            "Innen-, Außen-, Lackier- und Tapezierarbeiten mit editierbaren Musterpreisen.",
            S("painting_01", "Innenarbeiten", "Wände & Decken", "Wand- und Deckenanstrich", "Untergrund vorbereiten und deckenden Anstrich fachgerecht ausführen.", "m²", 3.50m, 12.50m),
            S("painting_02", "Innenarbeiten", "Wände & Decken", "Dispersionsanstrich zweifach", "Zweifacher deckender Anstrich auf vorbereitetem Untergrund.", "m²", 4.20m, 15.50m),
            S("painting_03", "Außenarbeiten", "Fassade", "Fassadenanstrich", "Reinigung, Grundierung und wetterbeständiger Fassadenanstrich.", "m²", 6.50m, 24m),
            S("painting_04", "Außenarbeiten", "Holzschutz", "Holzschutzanstrich außen", "Vorbereitung und Schutzbeschichtung von Holzbauteilen.", "m²", 5m, 22m),
            S("painting_05", "Untergrundvorbereitung", "Abdecken & Schützen", "Abdeck- und Schutzarbeiten", "Böden, Bauteile und Einrichtung vor Arbeitsbeginn schützen.", "Pauschal", 15m, 45m),
            S("painting_06", "Untergrundvorbereitung", "Spachteln & Schleifen", "Spachteln und Schleifen Q2", "Unebenheiten spachteln und Flächen für den Anstrich schleifen.", "m²", 3m, 11m),
            S("painting_07", "Untergrundvorbereitung", "Grundierung", "Tiefengrund auftragen", "Saugfähigen Untergrund gleichmäßig grundieren.", "m²", 1.20m, 4.50m),
            S("painting_08", "Lackierarbeiten", "Türen & Zargen", "Türen und Zargen lackieren", "Bauteile anschleifen, grundieren und im vereinbarten System lackieren.", "Stk.", 25m, 145m),
            S("painting_09", "Lackierarbeiten", "Heizkörper", "Heizkörper lackieren", "Heizkörper vorbereiten und mit geeignetem Lack beschichten.", "Stk.", 15m, 89m),
            S("painting_10", "Tapezierarbeiten", "Tapeten", "Raufaser / Vliestapete tapezieren", "Wandfläche vorbereiten und Tapete fachgerecht verkleben.", "m²", 3.50m, 13.50m),
            S("painting_11", "Tapezierarbeiten", "Altbelag entfernen", "Alte Tapete entfernen", "Vorhandene Tapete lösen und Untergrund grob reinigen.", "m²", 1m, 6.50m),
            S("painting_12", "Bodenbeschichtung", "Beschichtung", "Bodenbeschichtung zweikomponentig", "Boden vorbereiten, grundieren und im vereinbarten System beschichten.", "m²", 12m, 39m),
            M("painting_13", "Material", "Farben & Lacke", "Innenwandfarbe Qualitätsklasse 1", "Hochdeckende Innenwandfarbe; Farbton nach Vereinbarung.", "l", 4m, 9.50m),
            M("painting_14", "Material", "Abdeckmaterial", "Abdeckvlies und Folie", "Schutzmaterial für Böden und Einrichtungsgegenstände.", "m²", 0.80m, 2.50m),
            S("painting_15", "Nebenleistungen", "Gerüst & Gerät", "Geräte- und Leiternpauschale", "Bereitstellung üblicher Leitern und Arbeitsgeräte.", "Pauschal", 10m, 39m),
            S("painting_16", "Nebenleistungen", "Entsorgung", "Entsorgung von Altmaterial", "Fachgerechte Entsorgung üblicher Renovierungsreste.", "Pauschal", 20m, 59m)),
        Profile("building_cleaning", "Gebäudereinigung",
            "Unterhalts-, Glas-, Grund-, Bau- und Sonderreinigung.",
            S("clean_01", "Unterhaltsreinigung", "Büro & Verwaltung", "Unterhaltsreinigung nach Leistungsverzeichnis", "Wiederkehrende Reinigung der vereinbarten Räume und Oberflächen.", "Std.", 2m, 34m),
            S("clean_02", "Unterhaltsreinigung", "Treppenhaus", "Treppenhausreinigung", "Reinigung von Treppen, Podesten, Handläufen und Eingangsbereich.", "Pauschal", 3m, 39m),
            S("clean_03", "Glasreinigung", "Fenster & Rahmen", "Glas- und Rahmenreinigung", "Reinigung zugänglicher Glasflächen einschließlich Rahmen und Falzen.", "m²", 0.80m, 5.90m),
            S("clean_04", "Glasreinigung", "Glasfassade", "Glasfassadenreinigung", "Reinigung großflächiger Verglasungen nach örtlicher Zugänglichkeit.", "m²", 1.20m, 8.50m),
            S("clean_05", "Grund- & Sonderreinigung", "Grundreinigung", "Grundreinigung von Bodenflächen", "Intensive maschinelle oder manuelle Reinigung nach Besichtigung.", "m²", 1.50m, 7.50m),
            S("clean_06", "Grund- & Sonderreinigung", "Teppich", "Teppich-Sprühextraktion", "Fasertiefe Reinigung textiler Bodenbeläge.", "m²", 1.80m, 8.90m),
            S("clean_07", "Bauendreinigung", "Baugrobreinigung", "Baugrobreinigung", "Entfernung grober Bauverschmutzungen und Verpackungsreste.", "Std.", 4m, 42m),
            S("clean_08", "Bauendreinigung", "Baufeinreinigung", "Baufeinreinigung bezugsfertig", "Feinreinigung aller vereinbarten Oberflächen vor Übergabe.", "m²", 1.80m, 6.90m),
            S("clean_09", "Sanitär & Hygiene", "Sanitärreinigung", "Sanitär- und Hygienereinigung", "Reinigung und Desinfektion sanitärer Anlagen.", "Std.", 3m, 39m),
            S("clean_10", "Sanitär & Hygiene", "Hygieneservice", "Hygienematerial auffüllen", "Kontrolle und Auffüllen bereitgestellter Verbrauchsmaterialien.", "Pauschal", 2m, 19m),
            S("clean_11", "Außenreinigung", "Hochdruckreinigung", "Hochdruckreinigung Außenfläche", "Reinigung geeigneter Außenflächen mit Hochdruckgerät.", "m²", 1.20m, 6.50m),
            S("clean_12", "Außenreinigung", "Kehrdienst", "Kehr- und Flächenreinigung", "Manuelle oder maschinelle Reinigung der Außenflächen.", "Std.", 3m, 39m),
            M("clean_13", "Material & Hygiene", "Reinigungsmittel", "Reinigungs- und Verbrauchsmittel", "Objektbezogene Reinigungs- und Verbrauchsmittel.", "Pauschal", 8m, 24m),
            S("clean_14", "Maschinen & Geräte", "Maschineneinsatz", "Reinigungsmaschineneinsatz", "Bereitstellung einer geeigneten Reinigungsmaschine.", "Std.", 12m, 49m),
            S("clean_15", "Logistik", "Anfahrt", "Anfahrt zum Objekt", "Anfahrt einschließlich üblicher Fahrzeugkosten.", "Pauschal", 0m, 29m),
            S("clean_16", "Dokumentation", "Qualitätskontrolle", "Qualitätskontrolle und Leistungsnachweis", "Dokumentierte Kontrolle der ausgeführten Reinigungsleistung.", "Pauschal", 0m, 25m)),
        Profile("landscaping", "Garten- und Landschaftsbau",
            "Pflege, Pflanzung, Erdarbeiten, Pflasterbau und Winterdienst.",
            S("land_01", "Gartenpflege", "Pflegearbeiten", "Gartenpflege durch Fachkraft", "Fachgerechte Pflege der vereinbarten Grün- und Außenanlagen.", "Std.", 0m, 58m),
            S("land_02", "Gartenpflege", "Rasenpflege", "Rasen mähen und Kanten schneiden", "Rasenfläche mähen, Kanten nacharbeiten und Schnittgut sammeln.", "m²", 0.15m, 0.65m),
            S("land_03", "Gehölzpflege", "Hecken & Sträucher", "Hecken- und Strauchschnitt", "Fachgerechter Rück- oder Formschnitt inklusive Aufnahme des Schnittguts.", "lfm", 1m, 8.50m),
            S("land_04", "Gehölzpflege", "Baumpflege", "Baumpflege nach Aufwand", "Pflegearbeiten an zugänglichen Bäumen gemäß Abstimmung.", "Std.", 5m, 72m),
            S("land_05", "Pflanzarbeiten", "Pflanzung", "Pflanzung von Gehölzen und Stauden", "Pflanzstelle vorbereiten, Pflanze einsetzen und einschlämmen.", "Std.", 3m, 62m),
            M("land_06", "Pflanzarbeiten", "Pflanzmaterial", "Pflanzen und Gehölze", "Lieferung der vereinbarten Pflanzenqualität.", "Stk.", 10m, 18m),
            S("land_07", "Erdarbeiten", "Bodenarbeiten", "Erd- und Bodenarbeiten", "Ausführung vereinbarter Erdarbeiten mit Handwerkzeugen.", "Std.", 8m, 68m),
            S("land_08", "Erdarbeiten", "Aushub & Abfuhr", "Aushub aufnehmen und abfahren", "Aufnahme, Verladung und Abfuhr des vereinbarten Aushubs.", "m³", 25m, 75m),
            S("land_09", "Wege- & Pflasterbau", "Pflasterarbeiten", "Pflasterfläche herstellen", "Unterbau vorbereiten und Pflaster im vereinbarten Verband verlegen.", "m²", 18m, 69m),
            M("land_10", "Wege- & Pflasterbau", "Baustoffe", "Pflaster- und Bettungsmaterial", "Lieferung des vereinbarten Pflaster- und Bettungsmaterials.", "m²", 22m, 39m),
            S("land_11", "Bewässerung", "Bewässerungssystem", "Bewässerungsanlage montieren", "Leitungen und Komponenten nach Planung verlegen und prüfen.", "Std.", 5m, 68m),
            S("land_12", "Maschinen & Geräte", "Maschineneinsatz", "Maschinen- und Geräteeinsatz", "Einsatz vereinbarter Maschine inklusive Bedienung.", "Std.", 18m, 85m),
            S("land_13", "Entsorgung & Logistik", "Grünschnitt", "Grünschnitt entsorgen", "Abfuhr und fachgerechte Verwertung von Grünschnitt.", "m³", 20m, 55m),
            S("land_14", "Entsorgung & Logistik", "Anfahrt", "Anfahrt Baustelle", "Anfahrt zur Baustelle einschließlich Fahrzeugkosten.", "Pauschal", 0m, 39m),
            S("land_15", "Winterdienst", "Räumen & Streuen", "Winterdienst Einsatz", "Räumen und Streuen der vereinbarten Flächen.", "Einsatz", 8m, 49m),
            M("land_16", "Winterdienst", "Streumittel", "Streumittel", "Bereitstellung des erforderlichen Streumittels.", "kg", 0.50m, 1.50m)),
        Profile("facility_service", "Hausmeister- und Gebäudeservice",
            "Objektbetreuung, Kontrollen, Kleinreparaturen und Außenanlagen.",
            S("facility_01", "Objektbetreuung", "Regelbetreuung", "Objektkontrolle und Hausmeisterdienst", "Kontrolle und Betreuung des Objekts gemäß Leistungsumfang.", "Std.", 0m, 45m),
            S("facility_02", "Objektbetreuung", "Kontrollgang", "Dokumentierter Kontrollgang", "Kontrolle definierter Bereiche mit kurzer Dokumentation.", "Pauschal", 0m, 35m),
            S("facility_03", "Kleinreparaturen", "Allgemeine Reparaturen", "Kleinreparatur nach Aufwand", "Durchführung kleiner Instandsetzungen; Material separat.", "Std.", 0m, 52m),
            S("facility_04", "Kleinreparaturen", "Montagearbeiten", "Montage von Beschlägen und Zubehör", "Montage oder Austausch vereinbarter Kleinbauteile.", "Std.", 2m, 55m),
            S("facility_05", "Außenanlagen", "Pflege", "Pflege der Außenanlage", "Reinigung und Pflege der vereinbarten Außenflächen.", "Std.", 2m, 42m),
            S("facility_06", "Außenanlagen", "Kehrdienst", "Kehr- und Mülltonnenservice", "Reinigung der Zuwege und Bereitstellung der Mülltonnen.", "Pauschal", 1m, 29m),
            S("facility_07", "Reinigung", "Gemeinschaftsflächen", "Reinigung von Gemeinschaftsflächen", "Reinigung vereinbarter Eingangs-, Flur- und Nebenbereiche.", "Std.", 2m, 36m),
            S("facility_08", "Reinigung", "Sonderreinigung", "Sonderreinigung nach Aufwand", "Zusätzliche Reinigung außerhalb des Regelumfangs.", "Std.", 3m, 42m),
            S("facility_09", "Haustechnik", "Sichtprüfung", "Haustechnische Sichtprüfung", "Sicht- und Funktionskontrolle zugänglicher technischer Einrichtungen.", "Pauschal", 0m, 45m),
            S("facility_10", "Haustechnik", "Zählerablesung", "Zählerstände erfassen", "Ablesung und dokumentierte Erfassung vereinbarter Zählerstände.", "Pauschal", 0m, 25m),
            S("facility_11", "Winterdienst", "Räumen & Streuen", "Winterdienst Einsatz", "Räumen und Streuen vereinbarter Verkehrsflächen.", "Einsatz", 8m, 45m),
            M("facility_12", "Winterdienst", "Streumittel", "Streumittel", "Bereitstellung des erforderlichen Streumittels.", "kg", 0.50m, 1.50m),
            S("facility_13", "Notdienst", "Störungseinsatz", "Not- und Störungseinsatz", "Kurzfristige Anfahrt und Erstmaßnahme bei gemeldeter Störung.", "Einsatz", 0m, 95m),
            S("facility_14", "Logistik", "Anfahrt", "Anfahrt zum Objekt", "Anfahrt einschließlich üblicher Fahrzeugkosten.", "Pauschal", 0m, 29m),
            M("facility_15", "Material", "Kleinmaterial", "Befestigungs- und Kleinmaterial", "Übliches Befestigungs- und Kleinmaterial.", "Pauschal", 8m, 22m),
            S("facility_16", "Dokumentation", "Objektbericht", "Monatlicher Objektbericht", "Übersicht über Kontrollen, Maßnahmen und Auffälligkeiten.", "Pauschal", 0m, 39m)),
        Profile("industrial_service", "Industrie-, Maschinen- und Fluidmanagement",
            "Industriereinigung, Anlagenservice, Fluidmanagement, Messung und QM-Dokumentation.",
            S("industrial_01", "Industriereinigung", "Produktionsflächen", "Industriereinigung durch Fachkraft", "Reinigung der vereinbarten Produktionsfläche nach Arbeitsfreigabe.", "Std.", 8m, 72m),
            S("industrial_02", "Industriereinigung", "Maschinenreinigung", "Maschinen- und Anlagenreinigung", "Schonende Reinigung zugänglicher Maschinen- und Anlagenbereiche.", "Std.", 12m, 82m),
            S("industrial_03", "Industriereinigung", "Tiefenreinigung", "Technische Tiefenreinigung", "Intensive Reinigung definierter Komponenten nach Freigabe.", "Std.", 15m, 89m),
            S("industrial_04", "Fluidmanagement", "Kontrolle & Messung", "Fluidkontrolle und Dokumentation", "Prüfung, Messung und Dokumentation der Betriebsflüssigkeiten.", "Std.", 5m, 78m),
            S("industrial_05", "Fluidmanagement", "Konzentration & pH", "Konzentrations- und pH-Messung", "Messung, Bewertung und Protokollierung der vereinbarten Parameter.", "Messung", 2m, 18m),
            S("industrial_06", "Fluidmanagement", "Pflege & Nachdosierung", "Fluidpflege und Nachdosierung", "Nachdosierung nach Messwert und Herstellervorgabe.", "Std.", 8m, 79m),
            S("industrial_07", "Fluidmanagement", "Wechsel & Befüllung", "Fluidwechsel und Neubefüllung", "Entleerung, Reinigung und Neubefüllung nach abgestimmtem Verfahren.", "Std.", 12m, 89m),
            M("industrial_08", "Fluidmanagement", "Betriebsstoffe", "Kühlschmierstoff / Betriebsfluid", "Lieferung des vereinbarten Betriebsstoffs.", "l", 3.50m, 6.90m),
            S("industrial_09", "Wartung & Inspektion", "Sicht- und Funktionsprüfung", "Anlageninspektion nach Checkliste", "Dokumentierte Sicht- und Funktionsprüfung zugänglicher Baugruppen.", "Std.", 4m, 82m),
            S("industrial_10", "Wartung & Inspektion", "Filterservice", "Filterkontrolle und Filterwechsel", "Kontrolle und Austausch vereinbarter Filterelemente.", "Std.", 5m, 78m),
            M("industrial_11", "Wartung & Inspektion", "Ersatz- & Verschleißteile", "Filter- und Verschleißmaterial", "Lieferung des vereinbarten Ersatz- oder Verschleißteils.", "Stk.", 15m, 29m),
            S("industrial_12", "Labor & Analyse", "Probenahme", "Probenahme Betriebsflüssigkeit", "Repräsentative Probenahme, Kennzeichnung und Übergabe.", "Probe", 3m, 24m),
            S("industrial_13", "Labor & Analyse", "Laborprüfung", "Laboranalyse nach Parameterumfang", "Externe oder interne Analyse gemäß vereinbartem Prüfumfang.", "Probe", 35m, 69m),
            S("industrial_14", "Entsorgung", "Altfluid", "Altfluid absaugen und entsorgen", "Aufnahme und fachgerechte Entsorgung nach Stoffklassifizierung.", "l", 0.50m, 1.50m),
            S("industrial_15", "Entsorgung", "Schlamm & Rückstände", "Schlamm und Rückstände entsorgen", "Aufnahme, Verpackung und geregelte Entsorgung der Rückstände.", "kg", 0.80m, 2.40m),
            S("industrial_16", "Dokumentation & QM", "Prüfprotokoll", "Prüf- und Serviceprotokoll", "Nachvollziehbare Dokumentation von Messwerten und Maßnahmen.", "Pauschal", 0m, 35m),
            S("industrial_17", "Dokumentation & QM", "Trendbericht", "Monatlicher Fluidmanagement-Bericht", "Auswertung der Messwerte, Verbräuche und Auffälligkeiten.", "Pauschal", 0m, 95m),
            S("industrial_18", "Arbeitssicherheit", "Absicherung & Freigabe", "Arbeitsbereich absichern und einrichten", "Einrichtung gemäß betrieblicher Freigabe und Sicherheitsvorgaben.", "Pauschal", 15m, 55m),
            S("industrial_19", "Geräte & Einsatz", "Rüstzeit", "Rüst- und Einsatzpauschale", "Vorbereitung, Rüstung und Bereitstellung der Arbeitsmittel.", "Pauschal", 25m, 75m),
            S("industrial_20", "Geräte & Einsatz", "Spezialgerät", "Spezialgeräte- und Pumpeneinsatz", "Bereitstellung eines geeigneten Spezialgeräts inklusive Bedienung.", "Std.", 25m, 95m),
            S("industrial_21", "Logistik", "Anfahrt", "Anfahrt Industrieeinsatz", "Anfahrt zum Einsatzort einschließlich Fahrzeugkosten.", "Pauschal", 0m, 45m),
            S("industrial_22", "Logistik", "Transport", "Gefahrstoffgerechter Transport", "Transport geeigneter Gebinde nach abgestimmtem Umfang.", "Pauschal", 25m, 75m))
    ];

    /// <summary>
    /// Matches with an ordinal, case-insensitive comparison, so "PAINTING" returns the painting
    /// profile. An unknown code such as "roofing" returns the general profile at Profiles[0], and
    /// so does null, because string.Equals is false for a null code against every non-null profile
    /// code. Callers therefore always get a profile back and never null.
    /// </summary>
    public static IndustryProfile Get(string code) =>
        Profiles.FirstOrDefault(profile => string.Equals(profile.Code, code, StringComparison.OrdinalIgnoreCase))
        ?? Profiles[0];

    /// <summary>
    /// Runs the one-time industry choice. The settings object is mutated in place and then saved.
    /// The starter catalog is seeded only when the caller asks for it.
    /// </summary>
    public static void CompleteInitialSetup(AppSettingItem settings, IndustryProfile profile, bool seedStarterCatalog)
    {
        // The language is fixed to German regardless of the chosen profile, which matches the
        // German texts applied below.
        settings.LanguageCode = "de";
        // Stores the code that EnsureSelectedStarterCatalog later resolves through Get. A profile
        // that is not one of the built-in codes would resolve to the general profile there.
        settings.IndustryCode = profile.Code;
        // Both flags are the gate checked at the top of EnsureSelectedStarterCatalog. Setting
        // SeedIndustryStarterCatalog to false here means later runs skip catalog maintenance
        // entirely.
        settings.IndustrySetupCompleted = true;
        settings.SeedIndustryStarterCatalog = seedStarterCatalog;
        // This call overwrites any document and e-mail texts already present in the settings. It
        // comes before Save so that the replaced texts are persisted together with the industry
        // choice.
        ApplyShortNeutralDocumentTexts(settings);
        // Settings are saved before any database seeding. If seeding fails, the industry choice
        // and texts are already stored.
        SettingsService.Save(settings);

        // The starter items passed here are the shared instances from Profiles, not copies made by
        // this method.
        if (seedStarterCatalog)
            DatabaseService.SeedCatalogItems(profile.StarterItems);
    }

    /// <summary>
    /// Reapplies the stored profile's starter catalog on later runs. It does nothing unless setup
    /// has finished and seeding was requested.
    /// </summary>
    public static void EnsureSelectedStarterCatalog(AppSettingItem settings)
    {
        // Either flag being false stops the method, so a user who declined the starter catalog
        // during setup never has trade items removed or added here.
        if (!settings.IndustrySetupCompleted || !settings.SeedIndustryStarterCatalog)
            return;

        // If the stored code no longer matches a built-in profile, including an empty or null
        // code, Get returns the general profile and its items are used instead.
        var profile = Get(settings.IndustryCode);
        // The prefixes passed are the ResourcePrefix values of the selected profile, such as
        // "Trade_clean_01" through "Trade_clean_16" for building_cleaning. The Select is lazy, so
        // the sequence is produced only when the database method enumerates it.
        DatabaseService.RemoveUnmodifiedTradeCatalogExcept(profile.StarterItems.Select(item => item.ResourcePrefix));
        // Seeding runs after the removal call, using the same item list whose prefixes were just
        // passed as the exceptions.
        DatabaseService.SeedCatalogItems(profile.StarterItems);
    }

    /// <summary>
    /// Replaces ten settings texts unconditionally, with no check for existing user-edited values.
    /// Called only from CompleteInitialSetup.
    /// </summary>
    private static void ApplyShortNeutralDocumentTexts(AppSettingItem settings)
    {
        // The three default texts for design orders, prepayments and partial invoices are single
        // German sentences without placeholders.
        settings.DefaultDesignOrderText = "Die vereinbarte Planung oder Gestaltung wird gemäß Leistungsbeschreibung ausgeführt.";
        settings.DefaultPrepaymentText = "Bitte überweisen Sie den ausgewiesenen Betrag vor Leistungsbeginn.";
        settings.DefaultPartialInvoiceText = "Abschlagsrechnung gemäß vereinbartem Leistungsstand.";
        // Bracketed tokens such as [Angebotsnummer] are stored exactly as written. This method
        // substitutes nothing into them.
        settings.OfferEmailSubject = "Ihr Angebot - [Angebotsnummer]";
        // The bodies use "\n" for line breaks. Each body starts with the [Anrede_Dynamisch] token
        // followed by a comma and ends with the same closing line.
        settings.OfferEmailBody = "[Anrede_Dynamisch],\n\nanbei erhalten Sie unser Angebot [Angebotsnummer] als PDF.\n\nMit freundlichen Grüßen";
        // The order confirmation subject and body use the [Auftragsnummer] token instead of the
        // offer number.
        settings.OrderConfirmationEmailSubject = "Ihre Auftragsbestätigung - [Auftragsnummer]";
        settings.OrderConfirmationEmailBody = "[Anrede_Dynamisch],\n\nanbei erhalten Sie Ihre Auftragsbestätigung [Auftragsnummer] als PDF.\n\nMit freundlichen Grüßen";
        // The invoice texts and the payment reminder texts below share the [Rechnungsnummer]
        // token.
        settings.InvoiceEmailSubject = "Ihre Rechnung - [Rechnungsnummer]";
        settings.InvoiceEmailBody = "[Anrede_Dynamisch],\n\nanbei erhalten Sie Ihre Rechnung [Rechnungsnummer] als PDF.\n\nMit freundlichen Grüßen";
        // The payment reminder uses its own wording instead of announcing an attached PDF.
        settings.PaymentReminderEmailSubject = "Zahlungserinnerung - [Rechnungsnummer]";
        settings.PaymentReminderEmailBody = "[Anrede_Dynamisch],\n\nbitte prüfen Sie den noch offenen Betrag zur Rechnung [Rechnungsnummer].\n\nMit freundlichen Grüßen";

    }

    /// <summary>
    /// The params array becomes StarterItems directly, so items keep the order in which they are
    /// listed in Profiles. That order is also the order in which the prefixes are produced in
    /// EnsureSelectedStarterCatalog.
    /// </summary>
    private static IndustryProfile Profile(string code, string name, string description, params CatalogItem[] items) => new()
    {
        Code = code,
        Name = name,
        Description = description,
        StarterItems = items
    };

    /// <summary>
    /// Shorthand for a service entry. It differs from M only in the item type passed to Item, and
    /// both take their arguments in the same order: key, category, subcategory, name, description,
    /// unit, purchase price, selling price.
    /// </summary>
    private static CatalogItem S(string key, string category, string subcategory, string name, string description, string unit, decimal purchasePrice, decimal sellingPrice) =>
        Item(key, CatalogItemTypes.Service, category, subcategory, name, description, unit, purchasePrice, sellingPrice);

    /// <summary>
    /// Shorthand for a material entry, used for consumables, plants, fluids and similar supplies in
    /// the profiles above.
    /// </summary>
    private static CatalogItem M(string key, string category, string subcategory, string name, string description, string unit, decimal purchasePrice, decimal sellingPrice) =>
        Item(key, CatalogItemTypes.Material, category, subcategory, name, description, unit, purchasePrice, sellingPrice);

    /// <summary>
    /// Creates a new CatalogItem for each entry. The key is not stored on its own; it appears only
    /// inside ResourcePrefix, so "painting_13" becomes "Trade_painting_13". Every item gets a tax
    /// rate of 19 regardless of category or type, and the prices are passed through unchanged.
    /// </summary>
    private static CatalogItem Item(string key, string itemType, string category, string subcategory, string name, string description, string unit, decimal purchasePrice, decimal sellingPrice) => new()
    {
        ItemType = itemType,
        Category = category,
        Subcategory = subcategory,
        ProductName = name,
        Description = description,
        Unit = unit,
        PurchasePrice = purchasePrice,
        SellingPrice = sellingPrice,
        TaxRate = 19,
        ResourcePrefix = "Trade_" + key
    };
}
