/*
 * Checks two document outputs end to end: the XRechnung export of an invoice and the import of a
 * PDF letterhead. The first test fills the company settings, saves a customer and a draft invoice,
 * and locks the invoice by preparing it for e-mail. It then parses the exported UBL XML for
 * totals, tax groups and parties, and finally blanks the VAT ID and expects the export to be
 * refused. The second test draws a one-page PDF with PdfSharp and inspects the PNG preview that
 * the import writes.
 */
using System.Buffers.Binary;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.Tests;

public class DocumentTests : TestEnvironment
{
    /// <summary>
    /// These are the UBL aggregate (Cac) and basic (Cbc) component namespaces. Every element
    /// queried below is qualified by one of them.
    /// </summary>
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    [Fact]
    public void XRechnungOfALockedInvoiceCarriesItsTotalsVatRatesAndPartiesAndAnIncompleteSellerWritesNothing()
    {
        AppDataStartup.Prepare();
        var settings = SettingsService.Load();
        (settings.CompanyName, settings.Street, settings.ZipCode, settings.City, settings.CountryCode) = ("Muster Werbetechnik", "Hauptstraße 1", "10115", "Berlin", "DE");
        (settings.Email, settings.Phone, settings.VatId, settings.Iban) = ("info@muster.example", "030 123456", "DE123456789", "DE89 3704 0044 0532 0130 00");
        SettingsService.Save(settings);
        CustomerRepository.Save(new Customer { CompanyName = "Kunde GmbH", Street = "Ring 2", ZipCode = "20095", City = "Hamburg", Country = "Deutschland", Email = "buchhaltung@kunde.example", CustomerNumber = "K-100" });
        var draft = InvoiceComplianceService.SaveNew(new Invoice
        {
            CustomerName = "Kunde GmbH", Title = "Fahrzeugbeschriftung", Status = "Open",
            Items = [new InvoiceItem { Position = 1, Description = "Folie", Quantity = 2, UnitPrice = 100m, VatRate = 19 },
                     new InvoiceItem { Position = 2, Description = "Handbuch", Quantity = 1, UnitPrice = 50m, VatRate = 7 }]
        });
        // Preparing the e-mail locks the invoice and gives it its official number.
        var invoice = InvoiceComplianceService.PrepareForEmail(draft.Id);

        var xml = XDocument.Load(EInvoiceService.Export(invoice, "XRechnung").XmlFile).Root!;

        Assert.Equal(invoice.InvoiceNumber, xml.Element(Cbc + "ID")!.Value);
        var totals = xml.Element(Cac + "LegalMonetaryTotal")!;
        // Net is 2 × 100 + 1 × 50 = 250.00, and tax is 38.00 + 3.50 = 41.50. Payable is 250.00 +
        // 41.50 = 291.50, written with two decimals and a dot.
        Assert.Equal(("250.00", "291.50"), (totals.Element(Cbc + "TaxExclusiveAmount")!.Value, totals.Element(Cbc + "PayableAmount")!.Value));
        var tax = xml.Element(Cac + "TaxTotal")!;
        Assert.Equal("41.50", tax.Element(Cbc + "TaxAmount")!.Value);
        // There is one subtotal per VAT rate: 19 % on 200.00 gives 38.00, and 7 % on 50.00 gives
        // 3.50. The strings are sorted ordinally so the check does not depend on element order;
        // "19:" sorts before "7:".
        Assert.Equal(["19:200.00:38.00", "7:50.00:3.50"], tax.Elements(Cac + "TaxSubtotal")
            .Select(part => $"{part.Descendants(Cbc + "Percent").Single().Value}:{part.Element(Cbc + "TaxableAmount")!.Value}:{part.Element(Cbc + "TaxAmount")!.Value}").Order(StringComparer.Ordinal));
        var seller = xml.Element(Cac + "AccountingSupplierParty")!;
        Assert.Equal(("Muster Werbetechnik", "DE123456789"), (seller.Descendants(Cbc + "RegistrationName").Single().Value, seller.Descendants(Cbc + "CompanyID").Single().Value));
        var buyer = xml.Element(Cac + "AccountingCustomerParty")!;
        // The customer's country, stored as Deutschland, comes out as the code DE.
        Assert.Equal(("Kunde GmbH", "Hamburg", "DE"), (buyer.Descendants(Cbc + "RegistrationName").Single().Value, buyer.Descendants(Cbc + "CityName").Single().Value, buyer.Descendants(Cbc + "IdentificationCode").Single().Value));
        // The buyer reference carries the saved customer's number.
        Assert.Equal("K-100", xml.Element(Cbc + "BuyerReference")!.Value);
        // The IBAN is written without its spaces.
        Assert.Equal("DE89370400440532013000", xml.Descendants(Cac + "PayeeFinancialAccount").Single().Element(Cbc + "ID")!.Value);

        // Without VAT ID and tax number the seller is incomplete: refused before any folder exists.
        Directory.Delete(ProjectFolderService.InvoicesFolder, true);
        // Only the VAT ID is cleared, and the same locked invoice is exported again, so the
        // refusal comes from the settings alone.
        settings.VatId = "";
        SettingsService.Save(settings);
        var refused = Assert.Throws<InvalidOperationException>(() => EInvoiceService.Export(invoice, "XRechnung"));
        Assert.Equal("EINVOICE_SELLER_INCOMPLETE", refused.Message);
        Assert.False(Directory.Exists(ProjectFolderService.InvoicesFolder));
    }

    [Fact]
    public void LetterheadImportOfAPdfLeavesTheRenderedFirstPageAsPngPreview()
    {
        var source = Path.Combine(Root, "briefbogen.pdf");
        // Builds a one-page PDF whose only content is a filled band 80 points high across the page
        // width, saved under the test root.
        using (var document = new PdfDocument())
        {
            var page = document.AddPage();
            using (var graphics = XGraphics.FromPdfPage(page)) graphics.DrawRectangle(XBrushes.DarkRed, 0, 0, page.Width.Point, 80);
            document.Save(source);
        }

        // The import must keep a copy of the source file and write a rendered image of the first
        // page.
        var result = LetterheadService.Import(source, "Invoice");

        Assert.True(File.Exists(result.SourcePath));
        var png = File.ReadAllBytes(result.ImagePath);
        // PNG signature, then the IHDR width: the page is rendered 1190 pixels wide.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
        // Bytes 16 to 19 hold the IHDR width as a big-endian integer. They follow the 8 signature
        // bytes, the chunk's 4-byte length and its 4-byte type.
        Assert.Equal(1190, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
    }
}
