/*
 * Turns a locked invoice into an electronic invoice: either an XRechnung UBL XML file, or a
 * ZUGFeRD/Factur-X PDF carrying a CII XML attachment. Export loads settings, finds the customer by
 * company name and runs Validate before anything is written. CreateUbl and CreateCii then build
 * their trees from the same invoice, settings and customer through shared helpers. Both call
 * Totals, which recomputes amounts from the line items and stops when they differ from the stored
 * invoice totals. Amounts are formatted by Amount and Money, and quantities and rates by Number,
 * always with invariant culture.
 */
using System.Globalization;
using System.Xml.Linq;
using ZalriTia.Models;
using QuestPDF.Fluent;

namespace ZalriTia.Services;

public static class EInvoiceService
{
    /// <summary>
    /// Ubl, Cac and Cbc qualify the XRechnung (UBL) elements; Rsm, Ram and Udt qualify the CII
    /// elements used for ZUGFeRD.
    /// </summary>
    private static readonly XNamespace Ubl = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

    /// <summary>
    /// Any format other than a case-insensitive "ZUGFeRD" produces XRechnung, so an unknown or
    /// empty format string still exports XML rather than failing. The result carries the format
    /// label, the XML path and, only for ZUGFeRD, the PDF path.
    /// </summary>
    public static EInvoiceExportResult Export(Invoice invoice, string format)
    {
        var settings = SettingsService.Load();
        var customer = FindCustomer(invoice.CustomerName);
        // Validation runs before the folder is created, so an incomplete invoice leaves no files
        // or folders behind.
        Validate(invoice, settings, customer);
        var folder = ProjectFolderService.InvoicesFolder;
        Directory.CreateDirectory(folder);
        if (string.Equals(format, "ZUGFeRD", StringComparison.OrdinalIgnoreCase)) return ExportZugferd(invoice, settings, customer, folder);
        // The file is named after the invoice number and overwritten by Save if it already exists,
        // so exporting the same invoice twice replaces the earlier XML.
        var path = Path.Combine(folder, invoice.InvoiceNumber + "-XRechnung.xml");
        CreateUbl(invoice, settings, customer).Save(path);
        return new EInvoiceExportResult("XRechnung 3.0.2", path, null);
    }

    /// <summary>
    /// Throws InvalidOperationException with a message code on the first failed check, in this
    /// order: unlocked invoice, missing number or no items, incomplete seller, incomplete buyer,
    /// missing IBAN. Whitespace-only values count as missing.
    /// </summary>
    public static void Validate(Invoice invoice, AppSettingItem settings, Customer customer)
    {
        if (!invoice.IsLocked) throw new InvalidOperationException("EINVOICE_REQUIRES_LOCKED");
        if (string.IsNullOrWhiteSpace(invoice.InvoiceNumber) || invoice.Items.Count == 0) throw new InvalidOperationException("EINVOICE_INVOICE_INCOMPLETE");
        // The seller needs every listed contact field and at least one of VAT ID or tax number;
        // either one alone is enough.
        if (Missing(settings.CompanyName, settings.Street, settings.ZipCode, settings.City, settings.CountryCode, settings.Email, settings.Phone)
            || (string.IsNullOrWhiteSpace(settings.VatId) && string.IsNullOrWhiteSpace(settings.TaxNumber))) throw new InvalidOperationException("EINVOICE_SELLER_INCOMPLETE");
        // The buyer's country is not checked here, because NormalizeCountry maps any unusable
        // value to DE.
        if (Missing(customer.CompanyName, customer.Street, customer.ZipCode, customer.City, customer.Email, customer.CustomerNumber)) throw new InvalidOperationException("EINVOICE_BUYER_INCOMPLETE");
        if (string.IsNullOrWhiteSpace(settings.Iban)) throw new InvalidOperationException("EINVOICE_PAYMENT_INCOMPLETE");
    }

    /// <summary>
    /// LINQ to XML keeps child content in argument order, so the order of these arguments is the
    /// element order in the written document. Null children, such as a blank BIC, are dropped
    /// rather than written as empty elements.
    /// </summary>
    public static XDocument CreateUbl(Invoice invoice, AppSettingItem settings, Customer customer)
    {
        var issueDate = ParseDate(invoice.CreatedAt, DateTime.Today);
        // An unparsable or empty due date falls back to the issue date plus the default term; for
        // example, an issue date of the 1st with 14 days gives the 15th.
        var dueDate = ParseDate(invoice.DueDate, issueDate.AddDays(settings.DefaultPaymentTermDays));
        var totals = Totals(invoice);
        // The type code depends only on IsCancellation. BuyerReference carries the customer
        // number, and the delivery date is always the issue date.
        var root = new XElement(Ubl + "Invoice", new XAttribute(XNamespace.Xmlns + "cac", Cac), new XAttribute(XNamespace.Xmlns + "cbc", Cbc),
            E(Cbc, "CustomizationID", "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0"),
            E(Cbc, "ProfileID", "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0"), E(Cbc, "ID", invoice.InvoiceNumber),
            E(Cbc, "IssueDate", issueDate.ToString("yyyy-MM-dd")), E(Cbc, "DueDate", dueDate.ToString("yyyy-MM-dd")),
            E(Cbc, "InvoiceTypeCode", invoice.IsCancellation ? "384" : "380"), E(Cbc, "DocumentCurrencyCode", CurrencyService.CurrentCode),
            E(Cbc, "BuyerReference", customer.CustomerNumber), Party("AccountingSupplierParty", settings.CompanyName, settings.Street, settings.ZipCode, settings.City, NormalizeCountry(settings.CountryCode), settings.CompanyName, settings.Phone, settings.Email, settings.VatId, settings.TaxNumber),
            Party("AccountingCustomerParty", customer.CompanyName, customer.Street, customer.ZipCode, customer.City, NormalizeCountry(customer.Country), customer.CompanyName, customer.Phone, customer.Email, customer.VatId, customer.TaxNumber),
            new XElement(Cac + "Delivery", E(Cbc, "ActualDeliveryDate", issueDate.ToString("yyyy-MM-dd"))),
            new XElement(Cac + "PaymentMeans", E(Cbc, "PaymentMeansCode", "58"), E(Cbc, "PaymentID", invoice.InvoiceNumber),
            new XElement(Cac + "PayeeFinancialAccount", E(Cbc, "ID", CleanIban(settings.Iban)), E(Cbc, "Name", settings.BankName),
                string.IsNullOrWhiteSpace(settings.Bic) ? null : new XElement(Cac + "FinancialInstitutionBranch", E(Cbc, "ID", settings.Bic.Replace(" ", ""))))),
            TaxTotal(totals), new XElement(Cac + "LegalMonetaryTotal", Money("LineExtensionAmount", totals.NetAmount), Money("TaxExclusiveAmount", totals.NetAmount), Money("TaxInclusiveAmount", totals.GrossAmount), Money("PayableAmount", totals.GrossAmount)),
            invoice.Items.Select(item => UblLine(item)));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
    }

    /// <summary>
    /// Builds the same invoice as CreateUbl in the CII layout: line items come first inside the
    /// trade transaction, followed by agreement, delivery and settlement. Dates use the compact
    /// format, and invoice notes become the payment-terms description when not blank.
    /// </summary>
    public static XDocument CreateCii(Invoice invoice, AppSettingItem settings, Customer customer)
    {
        var issueDate = ParseDate(invoice.CreatedAt, DateTime.Today);
        var dueDate = ParseDate(invoice.DueDate, issueDate.AddDays(settings.DefaultPaymentTermDays));
        var totals = Totals(invoice);
        // Unlike in UBL, only TaxTotalAmount carries a currencyID attribute here; the other
        // summation amounts are bare formatted numbers.
        var root = new XElement(Rsm + "CrossIndustryInvoice", new XAttribute(XNamespace.Xmlns + "ram", Ram), new XAttribute(XNamespace.Xmlns + "udt", Udt),
            new XElement(Rsm + "ExchangedDocumentContext", new XElement(Ram + "GuidelineSpecifiedDocumentContextParameter", E(Ram, "ID", "urn:cen.eu:en16931:2017"))),
            new XElement(Rsm + "ExchangedDocument", E(Ram, "ID", invoice.InvoiceNumber), E(Ram, "TypeCode", invoice.IsCancellation ? "384" : "380"),
                new XElement(Ram + "IssueDateTime", new XElement(Udt + "DateTimeString", new XAttribute("format", "102"), issueDate.ToString("yyyyMMdd")))),
            new XElement(Rsm + "SupplyChainTradeTransaction", invoice.Items.Select(CiiLine),
                new XElement(Ram + "ApplicableHeaderTradeAgreement", E(Ram, "BuyerReference", customer.CustomerNumber),
                    CiiParty("SellerTradeParty", settings.CompanyName, settings.Street, settings.ZipCode, settings.City, NormalizeCountry(settings.CountryCode), settings.CompanyName, settings.Phone, settings.Email, settings.VatId, settings.TaxNumber),
                    CiiParty("BuyerTradeParty", customer.CompanyName, customer.Street, customer.ZipCode, customer.City, NormalizeCountry(customer.Country), customer.CompanyName, customer.Phone, customer.Email, customer.VatId, customer.TaxNumber)),
                new XElement(Ram + "ApplicableHeaderTradeDelivery", new XElement(Ram + "ActualDeliverySupplyChainEvent", new XElement(Ram + "OccurrenceDateTime", new XElement(Udt + "DateTimeString", new XAttribute("format", "102"), issueDate.ToString("yyyyMMdd"))))),
                new XElement(Ram + "ApplicableHeaderTradeSettlement", E(Ram, "InvoiceCurrencyCode", CurrencyService.CurrentCode),
                    new XElement(Ram + "SpecifiedTradeSettlementPaymentMeans", E(Ram, "TypeCode", "58"), new XElement(Ram + "PayeePartyCreditorFinancialAccount", E(Ram, "IBANID", CleanIban(settings.Iban))),
                        string.IsNullOrWhiteSpace(settings.Bic) ? null : new XElement(Ram + "PayeeSpecifiedCreditorFinancialInstitution", E(Ram, "BICID", settings.Bic.Replace(" ", "")))),
                    totals.Taxes.Select(CiiTax),
                    new XElement(Ram + "SpecifiedTradePaymentTerms", string.IsNullOrWhiteSpace(invoice.Notes) ? null : E(Ram, "Description", invoice.Notes),
                        new XElement(Ram + "DueDateDateTime", new XElement(Udt + "DateTimeString", new XAttribute("format", "102"), dueDate.ToString("yyyyMMdd")))),
                    new XElement(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation", E(Ram, "LineTotalAmount", Amount(totals.NetAmount)), E(Ram, "TaxBasisTotalAmount", Amount(totals.NetAmount)),
                        new XElement(Ram + "TaxTotalAmount", new XAttribute("currencyID", CurrencyService.CurrentCode), Amount(totals.VatAmount)), E(Ram, "GrandTotalAmount", Amount(totals.GrossAmount)), E(Ram, "DuePayableAmount", Amount(totals.GrossAmount))))));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
    }

    /// <summary>
    /// Writes the CII XML to disk first, because the attachment below is read from that file path.
    /// It then renders the regular invoice PDF and saves a new PDF that embeds the XML.
    /// </summary>
    private static EInvoiceExportResult ExportZugferd(Invoice invoice, AppSettingItem settings, Customer customer, string folder)
    {
        var xmlPath = Path.Combine(folder, invoice.InvoiceNumber + "-factur-x.xml");
        CreateCii(invoice, settings, customer).Save(xmlPath);
        var pdfPath = PdfService.ExportInvoice(invoice, null);
        var outputPath = Path.Combine(folder, invoice.InvoiceNumber + "-ZUGFeRD.pdf");
        // XMP metadata for the Factur-X schema and its PDF/A extension description.
        // DocumentFileName here must match the AttachmentName below, or readers looking for the
        // embedded invoice by that name will not find it.
        var metadata = """

<rdf:Description xmlns:fx="urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#" rdf:about="">
  <fx:ConformanceLevel>EN 16931</fx:ConformanceLevel>
  <fx:DocumentType>INVOICE</fx:DocumentType>
  <fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>
  <fx:Version>1.0</fx:Version>
</rdf:Description>
<rdf:Description xmlns:pdfaExtension="http://www.aiim.org/pdfa/ns/extension/"
 xmlns:pdfaProperty="http://www.aiim.org/pdfa/ns/property#"
 xmlns:pdfaSchema="http://www.aiim.org/pdfa/ns/schema#" rdf:about="">
  <pdfaExtension:schemas>
    <rdf:Bag>
      <rdf:li rdf:parseType="Resource">
        <pdfaSchema:schema>ZUGFeRD PDFA Extension Schema</pdfaSchema:schema>
        <pdfaSchema:namespaceURI>urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#</pdfaSchema:namespaceURI>
        <pdfaSchema:prefix>fx</pdfaSchema:prefix>
        <pdfaSchema:property>
          <rdf:Seq>
            <rdf:li rdf:parseType="Resource"><pdfaProperty:name>DocumentFileName</pdfaProperty:name><pdfaProperty:valueType>Text</pdfaProperty:valueType><pdfaProperty:category>external</pdfaProperty:category><pdfaProperty:description>name of the embedded XML invoice file</pdfaProperty:description></rdf:li>
            <rdf:li rdf:parseType="Resource"><pdfaProperty:name>DocumentType</pdfaProperty:name><pdfaProperty:valueType>Text</pdfaProperty:valueType><pdfaProperty:category>external</pdfaProperty:category><pdfaProperty:description>INVOICE</pdfaProperty:description></rdf:li>
            <rdf:li rdf:parseType="Resource"><pdfaProperty:name>Version</pdfaProperty:name><pdfaProperty:valueType>Text</pdfaProperty:valueType><pdfaProperty:category>external</pdfaProperty:category><pdfaProperty:description>The actual version of the ZUGFeRD XML schema</pdfaProperty:description></rdf:li>
            <rdf:li rdf:parseType="Resource"><pdfaProperty:name>ConformanceLevel</pdfaProperty:name><pdfaProperty:valueType>Text</pdfaProperty:valueType><pdfaProperty:category>external</pdfaProperty:category><pdfaProperty:description>The selected ZUGFeRD profile completeness</pdfaProperty:description></rdf:li>
          </rdf:Seq>
        </pdfaSchema:property>
      </rdf:li>
    </rdf:Bag>
  </pdfaExtension:schemas>
</rdf:Description>
""";
        // The XML file on disk is named "<number>-factur-x.xml" but is embedded under the fixed
        // name "factur-x.xml". The rendered PDF at pdfPath is only read, and the combined result
        // is written to outputPath.
        DocumentOperation.LoadFile(pdfPath, null).AddAttachment(new DocumentOperation.DocumentAttachment
        {
            Key = "factur-x",
            FilePath = xmlPath,
            AttachmentName = "factur-x.xml",
            MimeType = "text/xml",
            Description = "ZUGFeRD 2.5 / Factur-X invoice data",
            Relationship = DocumentOperation.DocumentAttachmentRelationship.Alternative,
            CreationDate = DateTime.UtcNow,
            ModificationDate = DateTime.UtcNow,
            Replace = true
        }).ExtendMetadata(metadata).Save(outputPath);
        // Returns both paths, so the caller gets the standalone XML as well as the PDF that embeds
        // it.
        return new EInvoiceExportResult("ZUGFeRD 2.5 / EN 16931", xmlPath, outputPath);
    }

    /// <summary>
    /// The email doubles as the electronic endpoint and is always written. The company name is
    /// passed again as the contact name by both callers. A VAT ID and a tax number each add their
    /// own PartyTaxScheme, so a party with both gets two.
    /// </summary>
    private static XElement Party(string element, string name, string street, string zip, string city, string country, string contactName, string phone, string email, string vatId, string taxNumber) => new(Cac + element, new XElement(Cac + "Party", new XElement(Cbc + "EndpointID", new XAttribute("schemeID", "EM"), email), new XElement(Cac + "PostalAddress", E(Cbc, "StreetName", street), E(Cbc, "CityName", city), E(Cbc, "PostalZone", zip), new XElement(Cac + "Country", E(Cbc, "IdentificationCode", country))), string.IsNullOrWhiteSpace(vatId) ? null : new XElement(Cac + "PartyTaxScheme", E(Cbc, "CompanyID", vatId), new XElement(Cac + "TaxScheme", E(Cbc, "ID", "VAT"))), string.IsNullOrWhiteSpace(taxNumber) ? null : new XElement(Cac + "PartyTaxScheme", E(Cbc, "CompanyID", taxNumber), new XElement(Cac + "TaxScheme", E(Cbc, "ID", "FC"))), new XElement(Cac + "PartyLegalEntity", E(Cbc, "RegistrationName", name)), new XElement(Cac + "Contact", E(Cbc, "Name", contactName), string.IsNullOrWhiteSpace(phone) ? null : E(Cbc, "Telephone", phone), E(Cbc, "ElectronicMail", email))));

    /// <summary>
    /// Every line uses the same unit code and tax category; only the rate varies. The price is
    /// given per base quantity of 1, so LineExtensionAmount should equal quantity times UnitPrice.
    /// </summary>
    private static XElement UblLine(InvoiceItem item) => new(Cac + "InvoiceLine", E(Cbc, "ID", item.Position.ToString(CultureInfo.InvariantCulture)),
        new XElement(Cbc + "InvoicedQuantity", new XAttribute("unitCode", "C62"), Number(item.Quantity)), Money("LineExtensionAmount", item.NetTotal),
        new XElement(Cac + "Item", E(Cbc, "Name", item.Description), new XElement(Cac + "ClassifiedTaxCategory", E(Cbc, "ID", "S"), E(Cbc, "Percent", Number(item.VatRate)), new XElement(Cac + "TaxScheme", E(Cbc, "ID", "VAT")))),
        new XElement(Cac + "Price", Money("PriceAmount", item.UnitPrice), new XElement(Cbc + "BaseQuantity", new XAttribute("unitCode", "C62"), "1")));

    /// <summary>
    /// The document-level tax amount is followed by one subtotal per entry in totals.Taxes, each
    /// with its basis, tax and rate.
    /// </summary>
    private static XElement TaxTotal(FinanceTotals totals) => new(Cac + "TaxTotal", Money("TaxAmount", totals.VatAmount), totals.Taxes.Select(tax => new XElement(Cac + "TaxSubtotal", Money("TaxableAmount", tax.NetAmount), Money("TaxAmount", tax.VatAmount), new XElement(Cac + "TaxCategory", E(Cbc, "ID", "S"), E(Cbc, "Percent", Number(tax.VatRate)), new XElement(Cac + "TaxScheme", E(Cbc, "ID", "VAT"))))));
    /// <summary>
    /// Unlike UblLine, the line ID here comes from Position.ToString() without an explicit culture.
    /// </summary>
    private static XElement CiiLine(InvoiceItem item) => new(Ram + "IncludedSupplyChainTradeLineItem", new XElement(Ram + "AssociatedDocumentLineDocument", E(Ram, "LineID", item.Position.ToString())), new XElement(Ram + "SpecifiedTradeProduct", E(Ram, "Name", item.Description)), new XElement(Ram + "SpecifiedLineTradeAgreement", new XElement(Ram + "NetPriceProductTradePrice", E(Ram, "ChargeAmount", Amount(item.UnitPrice)))), new XElement(Ram + "SpecifiedLineTradeDelivery", new XElement(Ram + "BilledQuantity", new XAttribute("unitCode", "C62"), Number(item.Quantity))), new XElement(Ram + "SpecifiedLineTradeSettlement", new XElement(Ram + "ApplicableTradeTax", E(Ram, "TypeCode", "VAT"), E(Ram, "CategoryCode", "S"), E(Ram, "RateApplicablePercent", Number(item.VatRate))), new XElement(Ram + "SpecifiedTradeSettlementLineMonetarySummation", E(Ram, "LineTotalAmount", Amount(item.NetTotal)))));
    private static XElement CiiTax(TaxBreakdown tax) => new(Ram + "ApplicableTradeTax", E(Ram, "CalculatedAmount", Amount(tax.VatAmount)), E(Ram, "TypeCode", "VAT"), E(Ram, "BasisAmount", Amount(tax.NetAmount)), E(Ram, "CategoryCode", "S"), E(Ram, "RateApplicablePercent", Number(tax.VatRate)));
    /// <summary>
    /// Country and identifiers follow the same rules as Party. The tax-registration scheme IDs
    /// differ from UBL: "VA" for the VAT ID and "FC" for the tax number.
    /// </summary>
    private static XElement CiiParty(string element, string name, string street, string zip, string city, string country, string contactName, string phone, string email, string vatId, string taxNumber) => new(Ram + element, E(Ram, "Name", name), new XElement(Ram + "DefinedTradeContact", E(Ram, "PersonName", contactName), string.IsNullOrWhiteSpace(phone) ? null : new XElement(Ram + "TelephoneUniversalCommunication", E(Ram, "CompleteNumber", phone)), new XElement(Ram + "EmailURIUniversalCommunication", new XElement(Ram + "URIID", new XAttribute("schemeID", "EM"), email))), new XElement(Ram + "PostalTradeAddress", E(Ram, "PostcodeCode", zip), E(Ram, "LineOne", street), E(Ram, "CityName", city), E(Ram, "CountryID", country)), string.IsNullOrWhiteSpace(vatId) ? null : new XElement(Ram + "SpecifiedTaxRegistration", new XElement(Ram + "ID", new XAttribute("schemeID", "VA"), vatId)), string.IsNullOrWhiteSpace(taxNumber) ? null : new XElement(Ram + "SpecifiedTaxRegistration", new XElement(Ram + "ID", new XAttribute("schemeID", "FC"), taxNumber)));
    /// <summary>
    /// Recomputes the totals from the items and compares them with the invoice's rounded stored net
    /// and gross totals. For example, items summing to 100.00 net against a stored 100.004 pass
    /// only if RoundMoney brings 100.004 to 100.00.
    /// </summary>
    private static FinanceTotals Totals(Invoice invoice)
    {
        var totals = MoneyMath.Calculate(invoice.Items.Select(item => (item.Quantity, item.UnitPrice, item.VatRate)), 0);
        if (totals.NetAmount != MoneyMath.RoundMoney(invoice.NetAmount) || totals.GrossAmount != MoneyMath.RoundMoney(invoice.GrossAmount)) throw new InvalidOperationException("EINVOICE_TOTALS_MISMATCH");
        return totals;
    }
    /// <summary>
    /// Matches the invoice's customer name against each customer's company name, trimmed and
    /// case-insensitive, and takes the first match; duplicates after the first are ignored.
    /// </summary>
    private static Customer FindCustomer(string name) => CustomerRepository.GetCustomers("").FirstOrDefault(item => string.Equals(item.CompanyName.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("EINVOICE_CUSTOMER_NOT_FOUND");
    /// <summary>
    /// A null value becomes empty text, so the element is always written, even when the source
    /// field is null.
    /// </summary>
    private static XElement E(XNamespace ns, string name, object? value) => new(ns + name, value ?? "");
    private static XElement Money(string name, decimal value) => new(Cbc + name, new XAttribute("currencyID", CurrencyService.CurrentCode), Amount(value));
    /// <summary>
    /// Always two decimals with a dot; for example, 12.5 becomes "12.50" after RoundMoney.
    /// </summary>
    private static string Amount(decimal value) => MoneyMath.RoundMoney(value).ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Up to four decimals, trailing zeros dropped; for example, 19.00 becomes "19" and 1.5 becomes
    /// "1.5".
    /// </summary>
    private static string Number(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);
    private static bool Missing(params string[] values) => values.Any(string.IsNullOrWhiteSpace);
    /// <summary>
    /// Removes spaces and upper-cases the value; for example, "de12 3456" becomes "DE123456".
    /// </summary>
    private static string CleanIban(string value) => value.Replace(" ", "").ToUpperInvariant();
    /// <summary>
    /// Uses the current culture; null, empty or unparsable text returns the fallback.
    /// </summary>
    private static DateTime ParseDate(string value, DateTime fallback) => DateTime.TryParse(value, out var parsed) ? parsed : fallback;
    /// <summary>
    /// Listed names for Germany map to DE. Any other two-letter value is kept and upper-cased, so "
    /// fr " becomes "FR". Every other value, including full names such as "France", also becomes
    /// DE.
    /// </summary>
    private static string NormalizeCountry(string value) => value.Trim().ToUpperInvariant() is "DEUTSCHLAND" or "GERMANY" or "ALLEMAGNE" or "GERMANIA" or "ALMANYA" ? "DE" : value.Trim().Length == 2 ? value.Trim().ToUpperInvariant() : "DE";
}
