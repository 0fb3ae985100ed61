/*
 * Each Export method maps its model onto a Sheet (design code, heading, number, customer name,
 * facts, texts, totals and optional item rows) and hands it to Write. Write loads the settings,
 * looks up the customer by company name, and has a Layout draw the sheet into a new PdfDocument
 * before saving it and returning the path. Layout keeps a running y position and a bottom limit
 * for the current page. Each drawing step goes through Cell or Row, which call NewPage when the
 * next line would pass bottom, so a page can break anywhere in the flow. The GiroCode is drawn
 * only when GiroCodeService builds a matrix for the sheet's GiroAmount.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Writes the PDF documents (invoices, sales orders, workflow documents, measurements) with
/// PDFsharp. All four share one layout, styled by the design the settings hold for the document
/// type; labels come from the language dictionaries.
/// </summary>
public static class PdfService
{
    /// <summary>
    /// Points per millimetre: a PDF point is 1/72 inch and an inch is 25.4 mm, so 20 * Mm is about
    /// 56.69 points.
    /// </summary>
    private const double Mm = 72 / 25.4;

    // PDFsharp's Core build has no fonts of its own; under Windows it may use the installed ones.
    static PdfService() => GlobalFontSettings.UseWindowsFontsUnderWindows = true;

    /// <summary>
    /// Prepayment and partial invoices take their own design and title, every other invoice type
    /// the invoice ones. A given outputPath replaces the file in the invoices folder.
    /// </summary>
    public static string ExportInvoice(Invoice invoice, string? outputPath = null)
    {
        // The switch picks both the design code and the language key of the heading; any
        // InvoiceType other than Prepayment or Partial takes the plain invoice design and title.
        var (code, titleKey) = invoice.InvoiceType switch
        {
            InvoiceTypeCodes.Prepayment => (PdfDocumentTypeCodes.Prepayment, "WorkflowTypePrepayment"),
            InvoiceTypeCodes.Partial => (PdfDocumentTypeCodes.PartialInvoice, "WorkflowTypePartialInvoice"),
            _ => (PdfDocumentTypeCodes.Invoice, "PdfInvoiceTitle")
        };
        // The totals are recalculated here from the items with a discount of 0, while the GiroCode
        // amount is the invoice's stored GrossAmount.
        var sheet = new Sheet(code, LanguageManager.GetString(titleKey), invoice.InvoiceNumber, invoice.CustomerName)
        {
            Subject = invoice.Title,
            Facts = [(LanguageManager.GetString("PdfDate"), Date(invoice.CreatedAt)), (LanguageManager.GetString("PdfDueDate"), Date(invoice.DueDate))],
            Introduction = invoice.IntroductionText,
            Closing = Paragraphs(invoice.Notes, invoice.ClosingText),
            Totals = MoneyMath.Calculate(invoice.Items.Select(item => (item.Quantity, item.UnitPrice, item.VatRate)), 0),
            GiroAmount = invoice.GrossAmount
        };
        // With HideItemsTable the sheet keeps no rows, so Draw skips the table; the totals
        // computed from the items are still drawn.
        if (!invoice.HideItemsTable) sheet.Priced(invoice.Items.Select(item => (item.Position, item.Description, item.Quantity, item.Unit, item.UnitPrice, item.VatRate)));
        // The default file name is the invoice number plus ".pdf"; Write creates the folder when
        // it is missing.
        return Write(sheet, outputPath ?? Path.Combine(ProjectFolderService.InvoicesFolder, invoice.InvoiceNumber + ".pdf"));
    }

    /// <summary>
    /// The order's discount is shown between its subtotal and net amount. An order without items
    /// is priced by its header, like the invoice drafted from it.
    /// </summary>
    public static string ExportSalesOrder(SalesOrder order)
    {
        // Only quantity, price and rate are needed for the totals; a List is used so that a
        // fallback line can be added below.
        var lines = order.Items.Select(item => (item.Quantity, item.UnitPrice, item.VatRate)).ToList();
        // The fallback line carries the amount before discount, and the discount is passed to
        // Calculate separately; for example, net 900 with discount 100 gives one line of 1 × 1000.
        if (lines.Count == 0) lines.Add((1m, order.NetAmount + order.DiscountAmount, order.VatRate));
        // No GiroAmount is set, so it stays 0 and a sales order never gets a GiroCode.
        var sheet = new Sheet(PdfDocumentTypeCodes.SalesOrder, LanguageManager.GetString("SalesOrdersPdfTitle"), order.OrderNumber, order.CustomerName)
        {
            Subject = order.Title,
            Facts = [(LanguageManager.GetString("PdfDate"), Date(order.OrderDate))],
            Introduction = order.IntroductionText,
            Closing = order.ClosingText,
            Totals = MoneyMath.Calculate(lines, order.DiscountAmount)
        };
        // The table is built from order.Items, not from lines, so the fallback line never shows as
        // a row; an order without items shows only its totals.
        if (!order.HideItemsTable) sheet.Priced(order.Items.Select(item => (item.Position, item.Description, item.Quantity, item.Unit, item.UnitPrice, item.VatRate)));
        return Write(sheet, Path.Combine(ProjectFolderService.SalesOrdersFolder, order.OrderNumber + ".pdf"));
    }

    /// <summary>
    /// For design fees and payment requests that have no invoice yet. A document without lines
    /// shows one line of its net amount; the settings' default text for its type closes it. A
    /// given outputPath replaces the file in the invoices folder.
    /// </summary>
    public static string ExportWorkflowDocument(WorkflowDocument document, SalesOrder? order, string? outputPath = null)
    {
        // DesignFee and any other type without its own mapping take the invoice design.
        var code = document.DocumentType switch
        {
            WorkflowDocumentTypeCodes.PrepaymentRequest => PdfDocumentTypeCodes.Prepayment,
            WorkflowDocumentTypeCodes.PartialInvoice => PdfDocumentTypeCodes.PartialInvoice,
            _ => PdfDocumentTypeCodes.Invoice
        };
        // These settings supply the default closing texts; Write loads the settings again for the
        // layout itself.
        var settings = SettingsService.Load();
        // Because the fallback gives at least one item, the table here always has a row; it uses
        // the document's Title as its description and NetAmount at quantity 1.
        List<InvoiceItem> items = document.Items.Count > 0 ? document.Items
            : [new InvoiceItem { Position = 1, Description = document.Title, Quantity = 1, UnitPrice = document.NetAmount, VatRate = document.VatRate }];
        // The heading is the document's TypeDisplay rather than a language key. A missing order
        // and an empty SalesOrderNumber leave the reference fact blank, and Draw drops it. A
        // design fee closes with its included corrections line and then the default design order
        // text, separated by a blank line. The GiroCode uses OpenAmount, so a document with
        // nothing open gets none.
        var sheet = new Sheet(code, document.TypeDisplay, document.DocumentNumber, document.CustomerName)
        {
            Subject = document.Title,
            Facts = [(LanguageManager.GetString("PdfDate"), Date(document.CreatedAt)), (LanguageManager.GetString("PdfOrderReference"), order?.DisplayName ?? document.SalesOrderNumber)],
            Introduction = document.Description,
            Closing = document.DocumentType switch
            {
                WorkflowDocumentTypeCodes.DesignFee => Paragraphs(LanguageManager.Format("PdfIncludedCorrections", document.IncludedCorrections), settings.DefaultDesignOrderText),
                WorkflowDocumentTypeCodes.PrepaymentRequest => settings.DefaultPrepaymentText,
                WorkflowDocumentTypeCodes.PartialInvoice => settings.DefaultPartialInvoiceText,
                _ => ""
            },
            Totals = MoneyMath.Calculate(items.Select(item => (item.Quantity, item.UnitPrice, item.VatRate)), 0),
            GiroAmount = document.OpenAmount
        };
        // Unlike invoices and sales orders, there is no HideItemsTable check here.
        sheet.Priced(items.Select(item => (item.Position, item.Description, item.Quantity, item.Unit, item.UnitPrice, item.VatRate)));
        return Write(sheet, outputPath ?? Path.Combine(ProjectFolderService.InvoicesFolder, document.DocumentNumber + ".pdf"));
    }

    /// <summary>
    /// Written into the Aufmass folder of the measurement's project.
    /// </summary>
    public static string ExportMeasurement(MeasurementItem measurement)
    {
        // A measurement has no Totals and no GiroAmount, so only the table and the closing follow
        // the facts. It fills Columns, Widths and Rows itself instead of calling Priced. The eight
        // width shares add up to 1.00. RightFrom 3 right-aligns every column from the quantity
        // onward.
        var sheet = new Sheet(PdfDocumentTypeCodes.Measurement, LanguageManager.GetString("PdfMeasurementTitle"), measurement.MeasurementNumber, measurement.CustomerName)
        {
            Subject = measurement.ProjectDisplay,
            Facts = [(LanguageManager.GetString("PdfDate"), Date(measurement.MeasurementDate)), (LanguageManager.GetString("PdfInstaller"), measurement.InstallerName), (LanguageManager.GetString("PdfStatus"), measurement.Status)],
            Closing = Paragraphs(Labelled(LanguageManager.GetString("PdfMeasurementChecklist") + ":", measurement.Checklist), Labelled(LanguageManager.GetString("PdfNotes") + ":", measurement.Notes)),
            Columns = ["PdfMeasurementArea", "PdfMeasurementPosition", "PdfMeasurementMaterial", "PdfQuantity", "PdfMeasurementWidth", "PdfMeasurementHeight", "PdfMeasurementAreaSqm", "PdfMeasurementLinearMeters"],
            Widths = [0.15, 0.15, 0.16, 0.08, 0.11, 0.11, 0.12, 0.12],
            RightFrom = 3,
            Rows = [[measurement.AreaName, measurement.PositionName, measurement.MaterialName, Number(measurement.Quantity), Number(measurement.WidthMm), Number(measurement.HeightMm), Number(measurement.AreaSqm), Number(measurement.LinearMeters)]]
        };
        // CreateProjectFolder is given the project's display name, and its returned path is the
        // parent of the Aufmass folder; Write creates Aufmass when it is missing.
        var folder = Path.Combine(ProjectFolderService.CreateProjectFolder(measurement.ProjectDisplay), "Aufmass");
        return Write(sheet, Path.Combine(folder, measurement.MeasurementNumber + ".pdf"));
    }

    /// <summary>
    /// The customer is matched by trimmed company name, ignoring case, and the first match wins.
    /// With no match, customer is null, and Draw prints only the sheet's customer name as the
    /// recipient, with no address and no customer number.
    /// </summary>
    private static string Write(Sheet sheet, string path)
    {
        var settings = SettingsService.Load();
        var customer = CustomerRepository.GetCustomers("").FirstOrDefault(item => string.Equals(item.CompanyName.Trim(), sheet.Customer.Trim(), StringComparison.OrdinalIgnoreCase));
        // The using disposes the document after it has been saved.
        using var document = new PdfDocument();
        // The PDF's title metadata is the heading and number, for example "Invoice RE-1001".
        document.Info.Title = sheet.Heading + " " + sheet.Number;
        new Layout(document, settings, settings.GetPdfDocumentDesign(sheet.DesignCode)).Draw(sheet, customer);
        // The path's directory is created first so that Save does not fail on a new folder;
        // CreateDirectory does nothing when the folder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        document.Save(path);
        return path;
    }

    /// <summary>
    /// Dates are stored as text and parsed with the invariant culture, then shown as short dates in
    /// the UI culture. Text that does not parse is shown unchanged; an empty value stays empty, and
    /// Draw then drops its fact.
    /// </summary>
    private static string Date(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.ToString("d", LanguageManager.CurrentCulture) : value;

    /// <summary>
    /// Up to two decimals with trailing zeros dropped, in the UI culture: 2.50 becomes "2.5" (or
    /// "2,5" in German) and 3.00 becomes "3".
    /// </summary>
    private static string Number(decimal value) => value.ToString("0.##", LanguageManager.CurrentCulture);

    /// <summary>
    /// Blank parts are skipped, so no stray blank lines appear; Wrap later turns each "\n\n" into
    /// one empty line.
    /// </summary>
    private static string Paragraphs(params string[] texts) => string.Join("\n\n", texts.Where(text => !string.IsNullOrWhiteSpace(text)));

    /// <summary>
    /// A blank value yields "", so its label disappears too and the callers' Paragraphs or Joined
    /// skip it.
    /// </summary>
    private static string Labelled(string label, string value) => string.IsNullOrWhiteSpace(value) ? "" : label + " " + value;

    /// <summary>
    /// What one document shows. Columns hold language keys; columns from RightFrom on are
    /// right-aligned. A GiroAmount of 0 leaves the GiroCode out (GiroCodeService refuses it).
    /// </summary>
    private sealed class Sheet(string designCode, string heading, string number, string customer)
    {
        public string DesignCode { get; } = designCode;
        public string Heading { get; } = heading;
        public string Number { get; } = number;
        public string Customer { get; } = customer;
        public string Subject { get; init; } = "";
        public List<(string Label, string Value)> Facts { get; init; } = [];
        public string Introduction { get; init; } = "";
        public string Closing { get; init; } = "";
        /// <summary>
        /// Columns, Widths, RightFrom and Rows have set accessors, not init, because Priced fills
        /// them after the object initializer. Row indexes Widths by cell position, so each row
        /// needs no more cells than there are widths.
        /// </summary>
        public string[] Columns { get; set; } = [];
        public double[] Widths { get; set; } = [];
        public int RightFrom { get; set; }
        public List<string[]> Rows { get; set; } = [];
        /// <summary>
        /// Null leaves out the whole totals block.
        /// </summary>
        public FinanceTotals? Totals { get; init; }
        public decimal GiroAmount { get; init; }

        public void Priced(IEnumerable<(int Position, string Description, decimal Quantity, string Unit, decimal UnitPrice, decimal VatRate)> lines)
        {
            Columns = ["PdfPosition", "PdfDescription", "PdfQuantity", "PdfUnitPrice", "PdfVatRate", "PdfLineTotal"];
            Widths = [0.07, 0.41, 0.12, 0.15, 0.09, 0.16];
            RightFrom = 2;
            // The quantity and unit are joined and trimmed, so a blank unit leaves just the
            // number. The line total is rounded by RoundMoney before formatting; for example, 2.5
            // × 19.99 = 49.975 goes through RoundMoney first. A VAT rate of 19 shows as "19 %".
            Rows = lines.Select(line => new[]
            {
                line.Position.ToString(CultureInfo.InvariantCulture), line.Description, (PdfService.Number(line.Quantity) + " " + line.Unit).Trim(),
                CurrencyService.Format(line.UnitPrice), PdfService.Number(line.VatRate) + " %", CurrencyService.Format(MoneyMath.RoundMoney(line.Quantity * line.UnitPrice))
            }).ToList();
        }
    }

    /// <summary>
    /// The shared page layout on A4. Pages with the letterhead image keep its content margins and
    /// get no header or footer of their own (the letterhead brings both); other pages get the
    /// footer, and the first of them the logo and company header.
    /// </summary>
    private sealed class Layout
    {
        /// <summary>
        /// A4 in points. Margins of 20 mm on each side leave a content width of about 595.28 −
        /// 113.39 = 481.89 points.
        /// </summary>
        private const double PageWidth = 595.28, PageHeight = 841.89, Left = 20 * Mm, Right = PageWidth - 20 * Mm, Width = Right - Left;
        private readonly PdfDocument document;
        private readonly AppSettingItem settings;
        private readonly PdfDocumentDesignSetting design;
        private readonly XFont font, bold, small, heading;
        private readonly XSolidBrush accent;
        /// <summary>
        /// Set by NewPage before any drawing and replaced on every new page.
        /// </summary>
        private XGraphics graphics = null!;
        /// <summary>
        /// y is the top of the next line to draw; bottom is the lowest y that content may reach on
        /// the current page, set by the letterhead margins or by Footer.
        /// </summary>
        private double y, bottom;

        public Layout(PdfDocument document, AppSettingItem settings, PdfDocumentDesignSetting design)
        {
            (this.document, this.settings, this.design) = (document, settings, design);
            font = new XFont(design.FontFamily, 9.5);
            bold = new XFont(design.FontFamily, 9.5, XFontStyleEx.Bold);
            small = new XFont(design.FontFamily, 7.5);
            heading = new XFont(design.FontFamily, 16, XFontStyleEx.Bold);
            // The accent box on the settings screen is editable; a value that is no hex colour
            // takes the default accent instead of failing every PDF of the type.
            var rgb = int.TryParse(design.AccentColor.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0xC40018;
            // The channels are shifted out before masking, since >> binds tighter than &. The
            // default 0xC40018 gives R 196, G 0 and B 24.
            accent = new XSolidBrush(XColor.FromArgb(rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255));
        }

        public void Draw(Sheet sheet, Customer? customer)
        {
            // The first page must exist before anything is drawn, because graphics, y and bottom
            // are only set in NewPage.
            NewPage();
            // Recipient on the left, number, date and the other facts on the right.
            var top = y;
            // A matched customer gives an address block; otherwise only the name from the sheet is
            // printed.
            string[] recipient = customer is null ? [sheet.Customer] : [customer.CompanyName, customer.ContactPerson, customer.Street, (customer.ZipCode + " " + customer.City).Trim()];
            foreach (var line in recipient.Where(line => !string.IsNullOrWhiteSpace(line))) Cell(line, font, XBrushes.Black, Left, Width / 2, XStringFormats.TopLeft, advance: true);
            var afterRecipient = y;
            y = top;
            // The document number always leads the facts, followed by the sheet's own facts.
            var facts = new List<(string Label, string Value)> { (LanguageManager.GetString("PdfNumber"), sheet.Number) };
            facts.AddRange(sheet.Facts);
            // The customer number is added only for a matched customer who has one.
            if (!string.IsNullOrWhiteSpace(customer?.CustomerNumber)) facts.Add((LanguageManager.GetString("PdfCustomerNumber"), customer.CustomerNumber));
            foreach (var (label, value) in facts.Where(fact => !string.IsNullOrWhiteSpace(fact.Value)))
            {
                // The label is drawn without advancing, so the right-aligned value in the last 40
                // mm lands on the same line.
                Cell(label, font, XBrushes.Black, Right - 75 * Mm, 35 * Mm, XStringFormats.TopLeft, advance: false);
                Cell(value, font, XBrushes.Black, Right - 40 * Mm, 40 * Mm, XStringFormats.TopRight, advance: true);
            }
            // The layout continues 10 mm below whichever column ended lower.
            y = Math.Max(y, afterRecipient) + 10 * Mm;

            Text(sheet.Heading + " " + sheet.Number, heading, accent);
            Text(sheet.Subject, bold, XBrushes.Black);
            Text(sheet.Introduction, font, XBrushes.Black);
            if (sheet.Rows.Count > 0)
            {
                // The column keys are translated here for the caption row.
                Row(sheet.Columns.Select(LanguageManager.GetString).ToArray(), sheet, bold, header: true);
                foreach (var row in sheet.Rows) Row(row, sheet, font, header: false);
            }
            if (sheet.Totals is { } totals) Totals(totals);
            // The document number is passed with the amount; when TryCreateMatrix returns false,
            // no code is drawn and its error output is ignored.
            if (GiroCodeService.TryCreateMatrix(settings, sheet.GiroAmount, sheet.Number, out var modules, out _)) GiroCode(modules);
            y += 4 * Mm;
            Text(sheet.Closing, font, XBrushes.Black);
            // Only the last page's graphics is disposed here; NewPage disposes those of the
            // earlier pages.
            graphics.Dispose();
        }

        private void NewPage()
        {
            // On the first call graphics is still null, so the ?. skips the dispose.
            graphics?.Dispose();
            graphics = XGraphics.FromPdfPage(document.AddPage());
            // AddPage has already run, so a count of 1 means this is the first page.
            var first = document.PageCount == 1;
            // A letterhead is used on every page unless LetterheadFirstPageOnly is set, and only
            // when its file exists. With a letterhead, the design's top and bottom margins replace
            // the footer and the header, and the method returns early.
            if (File.Exists(design.LetterheadImagePath) && (first || !design.LetterheadFirstPageOnly))
            {
                using var letterhead = XImage.FromFile(design.LetterheadImagePath);
                graphics.DrawImage(letterhead, 0, 0, PageWidth, PageHeight);
                (y, bottom) = (design.LetterheadContentTopMarginMm * Mm, PageHeight - design.LetterheadContentBottomMarginMm * Mm);
                return;
            }
            // Pages without a letterhead start 15 mm from the top. Footer sets bottom and must run
            // after graphics is assigned, because Wrap measures with it.
            y = 15 * Mm;
            Footer();
            if (!first) return;
            if (design.ShowLogo && File.Exists(settings.LogoPath))
            {
                using var logo = XImage.FromFile(settings.LogoPath);
                var (width, height) = (settings.LogoWidthMm * Mm, settings.LogoHeightMm * Mm);
                // "Center" centres on the full page width, "Right" ends at the right margin, and
                // any other value starts at the left margin.
                var x = settings.LogoAlignment switch { "Center" => (PageWidth - width) / 2, "Right" => Right - width, _ => Left };
                graphics.DrawImage(logo, x, y, width, height);
                // The header text starts 3 mm below the logo.
                y += height + 3 * Mm;
            }
            Text(settings.CompanyName, bold, accent, design.HeaderTextAlignment);
            Text(Joined(settings.Street, (settings.ZipCode + " " + settings.City).Trim()) + "\n" + Joined(settings.Phone, settings.Email, settings.Website), small, XBrushes.DimGray, design.HeaderTextAlignment);
            y += 6 * Mm;
        }

        /// <summary>
        /// The footer text of the design, then the company, tax and bank data, above the bottom
        /// margin; the content ends 4 mm above it.
        /// </summary>
        private void Footer()
        {
            // Up to three footer lines (the design text, the contact data and the tax and bank
            // data), with blank ones dropped.
            var text = string.Join("\n", new[]
            {
                design.FooterText,
                Joined(settings.CompanyName, settings.Street, (settings.ZipCode + " " + settings.City).Trim(), settings.Phone, settings.Email, settings.Website),
                Joined(Labelled(LanguageManager.GetString("PdfVatId"), settings.VatId), Labelled(LanguageManager.GetString("PdfTaxNumber"), settings.TaxNumber), settings.BankName, Labelled("IBAN", settings.Iban), Labelled("BIC", settings.Bic))
            }.Where(line => !string.IsNullOrWhiteSpace(line)));
            var lines = Wrap(text, small, Width);
            var lineHeight = small.GetHeight();
            // The footer's last line ends 12 mm above the page edge; with 3 lines of height h, the
            // block starts 12 mm + 3h from the bottom, and the accent rule sits 2 mm above it.
            var top = PageHeight - 12 * Mm - lines.Count * lineHeight;
            graphics.DrawLine(new XPen(accent.Color, 0.5), Left, top - 2 * Mm, Right, top - 2 * Mm);
            for (var index = 0; index < lines.Count; index++)
                graphics.DrawString(lines[index], small, XBrushes.DimGray, new XRect(Left, top + index * lineHeight, Width, lineHeight), Alignment(design.FooterTextAlignment));
            // Content stops 4 mm above the footer block.
            bottom = top - 4 * Mm;
        }

        private void Row(string[] cells, Sheet sheet, XFont cellFont, bool header)
        {
            var widths = sheet.Widths.Select(share => share * Width).ToArray();
            // Each cell is wrapped to its column width minus 4 points, leaving 2 points of padding
            // on each side.
            var lines = cells.Select((cell, index) => Wrap(cell, cellFont, widths[index] - 4)).ToArray();
            var lineHeight = cellFont.GetHeight();
            // The row is as tall as its cell with the most lines, plus 4 points; for example, a
            // description of 3 lines at an 11-point line height gives 37 points.
            var height = lines.Max(cell => cell.Count) * lineHeight + 4;
            // A row that does not fit moves to a new page. There, a data row first redraws the
            // caption row, and header: true on that call stops it from recursing again.
            if (y + height > bottom)
            {
                NewPage();
                // The column captions are repeated at the top of the new page.
                if (!header) Row(sheet.Columns.Select(LanguageManager.GetString).ToArray(), sheet, bold, header: true);
            }
            // The caption row gets a filled accent background with white text; data rows get a
            // light grey rule below them.
            if (header) graphics.DrawRectangle(accent, Left, y, Width, height);
            else graphics.DrawLine(XPens.LightGray, Left, y + height, Right, y + height);
            var x = Left;
            for (var column = 0; column < cells.Length; column++)
            {
                for (var line = 0; line < lines[column].Count; line++)
                    graphics.DrawString(lines[column][line], cellFont, header ? XBrushes.White : XBrushes.Black,
                        new XRect(x + 2, y + 2 + line * lineHeight, widths[column] - 4, lineHeight), column >= sheet.RightFrom ? XStringFormats.TopRight : XStringFormats.TopLeft);
                x += widths[column];
            }
            y += height;
        }

        /// <summary>
        /// Subtotal and discount only when there is a discount; then the net amount, the VAT of
        /// every rate and the gross amount.
        /// </summary>
        private void Totals(FinanceTotals totals)
        {
            // The totals start 3 mm below the table or the introduction.
            y += 3 * Mm;
            if (totals.DiscountAmount != 0)
            {
                Amount(LanguageManager.GetString("PdfSubtotal"), totals.SubtotalAmount, font);
                // The discount is shown as a negative amount.
                Amount(LanguageManager.GetString("PdfDiscount"), -totals.DiscountAmount, font);
            }
            Amount(LanguageManager.GetString("PdfNetAmount"), totals.NetAmount, font);
            // One line per entry in Taxes, each labelled with its rate and its net base.
            foreach (var tax in totals.Taxes) Amount(LanguageManager.Format("PdfVatLine", PdfService.Number(tax.VatRate), CurrencyService.Format(tax.NetAmount)), tax.VatAmount, font);
            Amount(LanguageManager.GetString("PdfGrossAmount"), totals.GrossAmount, bold);
        }

        private void Amount(string label, decimal amount, XFont amountFont)
        {
            // The label sits in a 70 mm box starting 100 mm left of the margin and does not
            // advance, so the amount right-aligned in the last 30 mm shares its line.
            Cell(label, amountFont, XBrushes.Black, Right - 100 * Mm, 70 * Mm, XStringFormats.TopLeft, advance: false);
            Cell(CurrencyService.Format(amount), amountFont, XBrushes.Black, Right - 30 * Mm, 30 * Mm, XStringFormats.TopRight, advance: true);
        }

        /// <summary>
        /// The QR matrix as filled squares, 30 mm wide including the 4-module quiet zone, at the
        /// right edge below its caption.
        /// </summary>
        private void GiroCode(bool[,] modules)
        {
            var size = modules.GetLength(0);
            // Four quiet-zone modules on each side add 8 to the width; a 25 × 25 matrix gives 33
            // modules across 30 mm (about 85.04 points), so each module is about 2.58 points.
            var module = 30 * Mm / (size + 8);
            // The gap and the code are checked together, so the code is moved to a new page as a
            // whole rather than split.
            if (y + 4 * Mm + 30 * Mm > bottom) NewPage();
            y += 4 * Mm;
            Cell(LanguageManager.GetString("PdfGiroCode"), small, XBrushes.DimGray, Left, Width, XStringFormats.TopRight, advance: true);
            for (var row = 0; row < size; row++)
                for (var column = 0; column < size; column++)
                    if (modules[row, column]) graphics.DrawRectangle(XBrushes.Black, Right - 30 * Mm + (column + 4) * module, y + (row + 4) * module, module, module);
            y += 30 * Mm;
        }

        /// <summary>
        /// Wrapped text over the full width, breaking pages where needed, with half a line after it.
        /// </summary>
        private void Text(string text, XFont textFont, XBrush brush, string alignment = "Left")
        {
            // Blank text draws nothing and adds no half-line gap either.
            if (string.IsNullOrWhiteSpace(text)) return;
            // Each wrapped line goes through Cell, so a long text can break across pages between
            // its lines.
            foreach (var line in Wrap(text, textFont, Width)) Cell(line, textFont, brush, Left, Width, Alignment(alignment), advance: true);
            y += textFont.GetHeight() / 2;
        }

        private void Cell(string text, XFont cellFont, XBrush brush, double x, double width, XStringFormat format, bool advance)
        {
            var lineHeight = cellFont.GetHeight();
            // The page break is checked before drawing; a cell that does not advance leaves y
            // unchanged for the next cell on the same line.
            if (y + lineHeight > bottom) NewPage();
            graphics.DrawString(text, cellFont, brush, new XRect(x, y, width, lineHeight), format);
            if (advance) y += lineHeight;
        }

        /// <summary>
        /// Breaks at spaces so that each line fits the width; a single longer word keeps its own
        /// line.
        /// </summary>
        private List<string> Wrap(string text, XFont textFont, double width)
        {
            var lines = new List<string>();
            // Removing "\r" lets CRLF text split like LF text; each "\n" starts a new line, and an
            // empty paragraph gives an empty line.
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                var line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    // The first word of a line is never measured, so a word wider than the column
                    // stays on its own line rather than being cut.
                    if (line.Length > 0 && graphics.MeasureString(candidate, textFont).Width > width)
                    {
                        lines.Add(line);
                        candidate = word;
                    }
                    line = candidate;
                }
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Any alignment value other than "Center" or "Right", including an empty one, falls back
        /// to left.
        /// </summary>
        private static XStringFormat Alignment(string alignment) => alignment switch
        {
            "Center" => XStringFormats.TopCenter,
            "Right" => XStringFormats.TopRight,
            _ => XStringFormats.TopLeft
        };

        /// <summary>
        /// Blank parts are skipped, so no doubled separators appear; if all parts are blank the
        /// result is "".
        /// </summary>
        private static string Joined(params string[] parts) => string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }
}
