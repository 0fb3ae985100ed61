/*
 * Fills an empty demo data folder with sample company settings, customers, projects, offers,
 * orders, invoices, appointments and materials, and can wipe that folder and relaunch the program
 * in demo mode. EnsureSeeded runs the seed steps in a fixed order, because later steps read back
 * records the earlier ones saved. Offers find their customer and project by matching company
 * names, and appointments are made for whatever projects exist at that point. A marker file in the
 * demo folder records a finished seed, so later starts skip seeding. ResetAndRestart deletes the
 * folder, marker included, so the relaunched instance seeds again.
 */
using System;
using System.IO;
using System.Linq;
using ZalriTia.Models;
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services;

public static class DemoDataService
{
    /// <summary>
    /// The seed counts as done only while a file with this name exists in the demo folder.
    /// </summary>
    private const string SeedMarkerName = "demo-seed-v1.ok";
    /// <summary>
    /// Does nothing outside demo mode or once the marker exists, so it can be called on every
    /// start.
    /// </summary>
    public static void EnsureSeeded()
    {
        if (!DemoModeService.IsDemoMode) return;
        Directory.CreateDirectory(DemoModeService.DemoFolder);
        string marker = Path.Combine(DemoModeService.DemoFolder, SeedMarkerName);
        if (File.Exists(marker)) return;
        // Customers and projects must be saved before offers, and projects before appointments,
        // because those later steps look them up by name or list them.
        SeedSettings();
        SeedCustomers();
        SeedProjects();
        SeedOffersOrdersAndInvoices();
        SeedAppointments();
        SeedMaterials();
        // The marker is written only after every step has returned; if any step throws, no marker
        // exists and the next call runs the whole seed again.
        File.WriteAllText(marker, DateTime.UtcNow.ToString("O"));
    }
    /// <summary>
    /// Deletes the demo folder and starts a new process with --demo, then shuts down this WPF
    /// application.
    /// </summary>
    public static void ResetAndRestart()
    {
        if (!DemoModeService.IsDemoMode) return;
        // Trailing separators are trimmed so that the ending check below sees the folder name
        // itself.
        string target = Path.GetFullPath(DemoModeService.DemoFolder).TrimEnd(Path.DirectorySeparatorChar);
        string expectedLeaf = Path.DirectorySeparatorChar + "Demo";
        // Without a ZALRITIA_DEMO_DIR override, the folder must end in "\Demo" (compared
        // case-insensitively), as the default LocalAppData\ZalriTiaBeta\Demo does. Otherwise
        // nothing is deleted and this throws. When an override is set, this check is skipped.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ZALRITIA_DEMO_DIR")) &&
            !target.EndsWith(expectedLeaf, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("INVALID_DEMO_FOLDER");
        // Pooled SQLite connections can keep database files in the folder open, which would make
        // the recursive delete fail.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(target)) Directory.Delete(target, true);
        // Throws before anything is started if the process path is unknown; by then the folder has
        // already been deleted.
        string executable = Environment.ProcessPath ?? throw new InvalidOperationException("EXECUTABLE_PATH_UNAVAILABLE");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = executable, Arguments = "--demo", UseShellExecute = true,
            WorkingDirectory = AppContext.BaseDirectory
        });
        // Shutting down only after the new process has been started avoids a moment with no
        // running instance.
        System.Windows.Application.Current.Shutdown();
    }
    /// <summary>
    /// Fixed sample company data; the SMTP fields and the logo path are set to empty strings.
    /// </summary>
    private static void SeedSettings() => SettingsService.Save(new AppSettingItem
    {
        CompanyName = "Muster Werbetechnik", CompanyOwner = "Max Mustermann", Email = "demo@example.com",
        Phone = "01234 567890", Website = "https://example.com", Street = "Musterstraße 12", ZipCode = "55555", City = "Musterstadt",
        CountryCode = "DE", TaxNumber = "DEMO – NICHT GÜLTIG", VatId = "DEMO", Iban = "DEMO", Bic = "DEMO", BankName = "DEMO-Bank",
        CurrencyCode = "EUR", LanguageCode = "de", SmtpHost = "", SmtpUserName = "", SmtpPasswordProtected = "", SmtpFromAddress = "", LogoPath = ""
    });
    private static void SeedCustomers()
    {
        // Tuples in the order number, company, salutation, contact, street, ZIP code, city.
        var data = new[]
        {
            ("KD-DEMO-0001", "Bäckerei Morgenrot GmbH", "Frau", "Anna Becker", "Hauptstraße 18", "55555", "Musterstadt"),
            ("KD-DEMO-0002", "Autohaus König", "Herr", "Thomas König", "Industrieweg 7", "55556", "Beispielheim"),
            ("KD-DEMO-0003", "Café Sonnenseite", "Frau", "Laura Sommer", "Marktplatz 3", "55555", "Musterstadt"),
            ("KD-DEMO-0004", "Elektro Blitz GmbH", "Herr", "Daniel Wolf", "Am Gewerbepark 21", "55557", "Probestadt"),
            ("KD-DEMO-0005", "Fitnessstudio Aktiv", "Frau", "Miriam Stark", "Sportallee 9", "55555", "Musterstadt"),
            ("KD-DEMO-0006", "Gärtnerei Blumenreich", "Firma", "Familie Grün", "Gartenweg 14", "55558", "Musterdorf"),
            ("KD-DEMO-0007", "Hotel Stadtblick", "Herr", "Jonas Berg", "Bahnhofstraße 2", "55555", "Musterstadt"),
            ("KD-DEMO-0008", "Kita Regenbogen", "Frau", "Sophie Klein", "Schulweg 5", "55559", "Beispielhausen"),
            ("KD-DEMO-0009", "Malerbetrieb Farbenfroh", "Herr", "Michael Braun", "Werkstraße 11", "55556", "Beispielheim"),
            ("KD-DEMO-0010", "Praxis Dr. Linde", "Frau", "Dr. Eva Linde", "Parkstraße 6", "55555", "Musterstadt")
        };
        foreach (var row in data)
        {
            var customer = new Customer
            {
                CustomerNumber = row.Item1, CompanyName = row.Item2, Salutation = row.Item3, ContactPerson = row.Item4,
                Street = row.Item5, ZipCode = row.Item6, City = row.Item7, Country = "Deutschland",
                Phone = $"01234 5678{row.Item1[^1]}", Email = $"demo{row.Item1[^1]}@example.com", TaxNumber = "DEMO",
                Status = "Aktiv", PaymentStatus = "OK", Notes = "Beispieldatensatz für Präsentationen – keine echte Person."
            };
            CustomerRepository.Save(customer);
        }
    }
    private static void SeedProjects()
    {
        // Due dates are stored as yyyy-MM-dd text relative to today, so the projects always appear
        // 2, 4 and 8 days ahead.
        var projects = new[]
        {
            new Project { ProjectNumber="PRJ-DEMO-001", CustomerName="Autohaus König", Title="Fahrzeugbeschriftung Transporter", ServiceType="Fahrzeugbeschriftung", Status="In Arbeit", DueDate=DateTime.Today.AddDays(4).ToString("yyyy-MM-dd"), Location="Beispielheim", ContactName="Thomas König", Notes="Entwurf freigegeben, Montage vorbereitet." },
            new Project { ProjectNumber="PRJ-DEMO-002", CustomerName="Café Sonnenseite", Title="Schaufensterbeschriftung", ServiceType="Scheibentönung und Folierung", Status="Angebot", DueDate=DateTime.Today.AddDays(8).ToString("yyyy-MM-dd"), Location="Musterstadt", ContactName="Laura Sommer", Notes="Aufmaß vor Ort abgeschlossen." },
            new Project { ProjectNumber="PRJ-DEMO-003", CustomerName="Praxis Dr. Linde", Title="Praxisschild und Wegweiser", ServiceType="Schilder", Status="Montage", DueDate=DateTime.Today.AddDays(2).ToString("yyyy-MM-dd"), Location="Musterstadt", ContactName="Dr. Eva Linde", Notes="Alu-Dibond, matt laminiert." }
        };
        foreach (var project in projects) DatabaseService.AddProject(project);
    }
    private static void SeedOffersOrdersAndInvoices()
    {
        // The customers and projects saved by the previous steps are read back here so their Ids
        // can be attached to the offers.
        var customers = CustomerRepository.GetCustomers("");
        var projects = DatabaseService.GetProjects("");
        var offerDefinitions = new[]
        {
            ("ANG-DEMO-0001", "Autohaus König", "Fahrzeugbeschriftung Transporter", "Fahrzeugbeschriftung", 1290m),
            ("ANG-DEMO-0002", "Café Sonnenseite", "Schaufensterbeschriftung", "Scheibentönung", 780m),
            ("ANG-DEMO-0003", "Praxis Dr. Linde", "Praxisschild und Wegweiser", "Schilder", 560m),
            ("ANG-DEMO-0004", "Bäckerei Morgenrot GmbH", "Beach-Flag und Banner", "Werbeanlagen", 420m)
        };
        foreach (var definition in offerDefinitions)
        {
            // Matching is by exact company name. When nothing matches, the Ids fall back to 0 and
            // the recipient fields to empty strings.
            var customer = customers.FirstOrDefault(c => c.CompanyName == definition.Item2);
            // ANG-DEMO-0004 (Bäckerei Morgenrot) has no seeded project, so its ProjectId stays 0.
            var project = projects.FirstOrDefault(p => p.CustomerName == definition.Item2);
            // The tuple amount is used as the net amount and the unit price; the gross amount is
            // 19% on top, e.g. 1290 becomes 1535.10 and 420 becomes 499.80, after
            // MoneyMath.RoundMoney.
            var gross = definition.Item5;
            var offer = new Offer
            {
                ProjectId = project?.Id ?? 0, CustomerId = customer?.Id ?? 0, OfferNumber = definition.Item1,
                CustomerName = definition.Item2, RecipientContact = customer?.ContactPerson ?? "", RecipientStreet = customer?.Street ?? "",
                RecipientZipCode = customer?.ZipCode ?? "", RecipientCity = customer?.City ?? "", RecipientCountry = "Deutschland",
                RecipientEmail = customer?.Email ?? "", Title = definition.Item3, ServiceType = definition.Item4,
                NetAmount = gross, VatRate = 19, GrossAmount = MoneyMath.RoundMoney(gross * 1.19m), Status = "Entwurf",
                IntroductionText = "Vielen Dank für Ihre Anfrage. Gern bieten wir Ihnen folgende Leistungen an:",
                ClosingText = "Dieses Dokument enthält ausschließlich Demonstrationsdaten.",
                Items = [new OfferItem { Position = 1, ProductName = definition.Item3, Description = "Planung, Produktion und fachgerechte Ausführung gemäß Aufmaß.", Unit = "Pauschal", Quantity = 1, UnitPrice = gross, TaxRate = 19 }]
            };
            DatabaseService.AddOffer(offer);
        }
        // Offers are read back because ConvertOfferToOrder needs their stored Ids; Single throws
        // unless exactly one fetched offer has the given number.
        var savedOffers = DatabaseService.GetOffers("");
        SalesOrderService.ConvertOfferToOrder(savedOffers.Single(o => o.OfferNumber == "ANG-DEMO-0001").Id, "AB-DEMO-0001");
        SalesOrderService.ConvertOfferToOrder(savedOffers.Single(o => o.OfferNumber == "ANG-DEMO-0003").Id, "AB-DEMO-0002");
        // The first invoice is tied to the Praxis Dr. Linde project (Id 0 if it is missing), which
        // matches the 560 offer converted to AB-DEMO-0002.
        var invoiceProject = projects.FirstOrDefault(p => p.CustomerName == "Praxis Dr. Linde");
        var invoice = new Invoice
        {
            ProjectId = invoiceProject?.Id ?? 0, InvoiceNumber = "RE-DEMO-0001", CustomerName = "Praxis Dr. Linde", Title = "Praxisschild und Wegweiser",
            ServiceType = "Schilder", VatRate = 19, DueDate = DateTime.Today.AddDays(14).ToString("yyyy-MM-dd"), Status = InvoiceStatusCodes.Open, Notes = "DEMO – NICHT GÜLTIG",
            Items = [new InvoiceItem { Position=1, Description="Alu-Dibond-Praxisschild inklusive Druck und Montage", Unit="Pauschal", Quantity=1, UnitPrice=560, VatRate=19 }]
        };
        InvoiceComplianceService.SaveNew(invoice);
        // The second invoice is a partial invoice of 645 against the 1290 net Autohaus König
        // offer.
        var invoice2 = new Invoice
        {
            ProjectId = projects.FirstOrDefault(p => p.CustomerName == "Autohaus König")?.Id ?? 0,
            InvoiceNumber = "RE-DEMO-0002", CustomerName = "Autohaus König", Title = "Teilproduktion Fahrzeugbeschriftung",
            ServiceType = "Fahrzeugbeschriftung", VatRate = 19, DueDate = DateTime.Today.AddDays(10).ToString("yyyy-MM-dd"), Status = InvoiceStatusCodes.Open, Notes = "DEMO – NICHT GÜLTIG",
            Items = [new InvoiceItem { Position=1, Description="Folienproduktion und Datenaufbereitung", Unit="Pauschal", Quantity=1, UnitPrice=645, VatRate=19 }]
        };
        InvoiceComplianceService.SaveNew(invoice2);
    }
    private static void SeedAppointments()
    {
        // One appointment per project in list order: index i is booked i+1 days from today.
        var projects = DatabaseService.GetProjects("");
        // Start times cycle by index, so a fourth project would start at 08:30 again.
        var times = new[] { "08:30", "10:00", "13:30" };
        for (int i = 0; i < projects.Count; i++)
        {
            var project = projects[i];
            // Only the first project gets a Montage ending at 12:00. All others are Aufmaß
            // appointments ending at 15:30, e.g. index 2 runs from 13:30 to 15:30.
            var item = new ScheduleItem
            {
                ProjectId = project.Id, AppointmentDate = DateTime.Today.AddDays(i + 1).ToString("yyyy-MM-dd"),
                StartTime = times[i % times.Length], EndTime = i == 0 ? "12:00" : "15:30", CustomerName = project.CustomerName,
                ProjectTitle = project.Title, AppointmentType = i == 0 ? "Montage" : "Aufmaß", InstallerName = "Demo-Team",
                Location = project.Location, Status = "Geplant", Notes = "DEMO-Termin – keine echte Planung."
            };
            DatabaseService.AddScheduleItem(item);
        }
    }
    private static void SeedMaterials()
    {
        // The first and third materials have stock below their minimum (3 < 8 and 2 < 5 meters),
        // while the second is above it (22 ≥ 10); the plate has no roll dimensions.
        var materials = new[]
        {
            new MaterialItem { Manufacturer="Avery", ProductName="Car-Wrapping-Folie Schwarz matt", ArticleNumber="DEMO-FOL-001", Category="Folie", Color="Schwarz matt", RollWidthCm=152, RollLengthM=25, PurchasePrice=390, SellingPrice=750, StockMeters=3, MinimumStockMeters=8, Supplier="Demo Großhandel", StorageLocation="Regal A1", Notes="Niedriger Bestand – DEMO" },
            new MaterialItem { Manufacturer="Orafol", ProductName="Plotterfolie Weiß glänzend", ArticleNumber="DEMO-FOL-002", Category="Folie", Color="Weiß", RollWidthCm=126, RollLengthM=50, PurchasePrice=220, SellingPrice=480, StockMeters=22, MinimumStockMeters=10, Supplier="Demo Großhandel", StorageLocation="Regal A2" },
            new MaterialItem { Manufacturer="Muster", ProductName="Alu-Dibond 3 mm", ArticleNumber="DEMO-PLA-001", Category="Platten", Color="Weiß", PurchasePrice=42, SellingPrice=89, StockMeters=2, MinimumStockMeters=5, Supplier="Demo Plattenhandel", StorageLocation="Plattenlager", Notes="Nachbestellung erforderlich – DEMO" }
        };
        foreach (var material in materials) DatabaseService.AddMaterial(material);
    }
}
