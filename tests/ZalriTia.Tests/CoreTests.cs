/*
 * Tests the core services directly: customer numbering and duplicates, yearly document number
 * counters, and the offer-to-order-to-invoice path with VAT per rate and discount. It also covers
 * settings storage and the error codes of the customer CSV reader. The CSV test writes its files
 * under Root, which comes from TestEnvironment.
 */
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.Tests;

public class CoreTests : TestEnvironment
{
    [Fact]
    public void CustomerRepositoryNumbersRefusesDuplicateAndDeletes()
    {
        var first = new Customer { CompanyName = "Alpha GmbH" };
        CustomerRepository.Save(first);
        var saved = Assert.Single(CustomerRepository.GetCustomers());
        // The same number with a leading space and in lower case still counts as a duplicate on
        // Save.
        var duplicate = new Customer { CompanyName = "Beta AG", CustomerNumber = " " + first.CustomerNumber.ToLowerInvariant() };

        var error = Assert.Throws<InvalidOperationException>(() => CustomerRepository.Save(duplicate));
        CustomerRepository.Delete(saved.Id);

        Assert.StartsWith("KD-", first.CustomerNumber);
        Assert.Equal("CUSTOMER_NUMBER_DUPLICATE", error.Message);
        Assert.Empty(CustomerRepository.GetCustomers());
    }

    [Fact]
    public void DocumentNumbersCountUpPerKindAndYear()
    {
        AppDataStartup.Prepare();
        var year = DateTime.Today.Year;
        // The first offer is stored before the next number is drawn, which then ends in 0002.
        var firstOffer = DatabaseNumberService.GenerateOfferNumber();
        DatabaseService.AddOffer(new Offer { OfferNumber = firstOffer, CustomerName = "Alpha", Title = "Schild" });

        Assert.EndsWith(year + "-0001", firstOffer);
        Assert.EndsWith(year + "-0002", DatabaseNumberService.GenerateOfferNumber());
        // Sales orders keep their own counter, and partial invoice numbers are counted in the year
        // passed.
        Assert.EndsWith(year + "-0001", DatabaseNumberService.GenerateSalesOrderNumber());
        Assert.EndsWith(year - 1 + "-0001", DatabaseNumberService.GeneratePartialInvoiceNumber(year - 1));
    }

    [Fact]
    public void OfferBecomesOrderAndInvoiceDraftWithVatPerRateAndDiscount()
    {
        AppDataStartup.Prepare();
        var offer = new Offer
        {
            OfferNumber = DatabaseNumberService.GenerateOfferNumber(), CustomerName = "Alpha", Title = "Fahrzeugbeschriftung",
            DiscountAmount = 20m, NetAmount = 180m, VatRate = 19m, GrossAmount = 207.40m,
            Items =
            [
                new OfferItem { Position = 1, Description = "Folie", Quantity = 2m, UnitPrice = 50m, TaxRate = 19m },
                new OfferItem { Position = 2, Description = "Druckschrift", Quantity = 1m, UnitPrice = 100m, TaxRate = 7m }
            ]
        };
        DatabaseService.AddOffer(offer);

        var order = SalesOrderService.ConvertOfferToOrder(Assert.Single(DatabaseService.GetOffers()).Id);
        var invoice = InvoiceComplianceService.CreateDraftFromSalesOrder(order.Id);

        Assert.Equal(2, order.Items.Count);
        // The lines sum to 2 × 50 + 100 = 200 before the discount of 20, which is 10 %.
        Assert.Equal(10m, order.DiscountPercent);
        Assert.Equal(180m, invoice.NetAmount);
        Assert.Equal(180m, invoice.Items.Sum(item => item.NetTotal));
        // 100 at 19 % and 100 at 7 %, each less half of the discount: 90 * 19 % + 90 * 7 %.
        Assert.Equal(180m + 17.10m + 6.30m, invoice.GrossAmount);
        // After the two item lines come two discount lines of −10, one per tax rate.
        Assert.Equal([-10m, -10m], invoice.Items.Skip(2).Select(item => item.UnitPrice).ToArray());
        // A second draft from the same order is refused.
        Assert.Throws<InvalidOperationException>(() => InvoiceComplianceService.CreateDraftFromSalesOrder(order.Id));
    }

    [Fact]
    public void SettingsAreSavedAndLoadedWithNumbersNormalised()
    {
        var settings = SettingsService.Load();
        settings.CompanyName = "Schilder Meyer";
        // A decimal comma is stored and loaded as typed.
        settings.VatRate = "7,5";
        SettingsService.Save(settings);
        var loaded = SettingsService.Load();

        // An exponent form is not kept; after saving it, loading gives the default VAT rate of a
        // new AppSettingItem.
        settings.VatRate = "1e2";
        SettingsService.Save(settings);

        Assert.Equal("Schilder Meyer", loaded.CompanyName);
        Assert.Equal("7,5", loaded.VatRate);
        Assert.Equal(new AppSettingItem().VatRate, SettingsService.Load().VatRate);
    }

    [Fact]
    public void CustomerCsvReaderReadsQuotedCellsAndRefusesBrokenFiles()
    {
        string Write(string name, string content)
        {
            var path = Path.Combine(Root, name);
            File.WriteAllText(path, content);
            return path;
        }
        string Code(string content) => Assert.Throws<InvalidDataException>(() => CustomerCsvService.Read(Write("bad.csv", content))).Message;

        // Semicolon-delimited file; the delimiter inside a quoted cell is kept as text.
        var document = CustomerCsvService.Read(Write("ok.csv", "Firma;Ort\n\"Meyer; Söhne\";Köln\n"));

        Assert.Equal(["Firma", "Ort"], document.Headers);
        Assert.Equal(["Meyer; Söhne", "Köln"], document.Rows.Single());
        // A header with no data rows counts as empty.
        Assert.Equal("CUSTOMER_IMPORT_EMPTY", Code("Firma;Ort\n"));
        // A single column gives no delimiter to detect.
        Assert.Equal("CUSTOMER_IMPORT_DELIMITER_UNKNOWN", Code("Firma\nMeyer\n"));
        // An opening quote that is never closed is refused.
        Assert.Equal("CUSTOMER_IMPORT_QUOTES_INVALID", Code("Firma;Ort\n\"Meyer;Köln\n"));
        // 10,001 data rows is over the row limit.
        Assert.Equal("CUSTOMER_IMPORT_TOO_MANY_ROWS", Code("Firma;Ort\n" + string.Concat(Enumerable.Repeat("A;B\n", 10_001))));
        // This file is one byte past 10 MiB and also has no delimiter, yet it reports the size
        // error, so the size is checked first.
        Assert.Equal("CUSTOMER_IMPORT_FILE_TOO_LARGE", Code(new string('x', 10 * 1024 * 1024 + 1)));
    }
}
