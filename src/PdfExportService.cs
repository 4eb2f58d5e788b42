/*
 * Builds a PDF that is either an invoice for one sale or a manufacturing-cost report for a project
 * variant, then saves it to the target path and creates the folder if needed. GenerateProjectPdf
 * chooses the report. WriteInvoice or WriteCostReport then lays out the content through
 * PageWriter. PageWriter keeps a vertical cursor and starts a new A4 page when the next line would
 * cross the bottom margin. Fonts come from SystemFontResolver, registered process-wide when no
 * resolver is set yet, which hands PDFsharp the bytes of a system TrueType file. Labels come from
 * the Avalonia application resources, with German fallbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace MakersApp;

/// <summary>
/// Schreibt die PDFs des Editors mit PDFsharp: die Rechnung zu einem Verkauf (isInvoice) oder den
/// Herstellkosten-Nachweis der aktiven Variante (Materialien, Arbeitsschritte, Summen).
/// </summary>
public static class PdfExportService
{
    /// <summary>
    /// Margin in points on every side. It is also where the cursor starts on each new page and the
    /// top edge of the invoice logo.
    /// </summary>
    private const double Margin = 50;

    public static void GenerateProjectPdf(ProjectData project, AppSettings settings, string targetPath, bool isInvoice,
        SaleEntry sale, string customer, string shipTo, string notes, string logoPath, bool showShipping)
    {
        // The font resolver is a process-wide PDFsharp setting. It is assigned only while none is
        // set, so later exports reuse the first resolver.
        if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new SystemFontResolver();

        var doc = new PdfDocument();
        var writer = new PageWriter(doc);
        var company = settings?.CompanyProfile ?? new CompanyProfile();

        // An invoice needs a sale. With isInvoice set but sale null, the cost report is written
        // instead.
        if (isInvoice && sale != null) WriteInvoice(writer, project, company, sale, customer, shipTo, notes, logoPath, showShipping);
        else WriteCostReport(writer, project, company);

        // GetFullPath makes a bare file name such as "out.pdf" resolve to the working directory,
        // so GetDirectoryName has a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
        doc.Save(targetPath);
    }

    /// <summary>
    /// Lays out, top to bottom, the sender, heading, bill-to and ship-to addresses, the item table
    /// with total, then the notes and bank or tax lines. It also assigns the invoice number on the
    /// passed sale object.
    /// </summary>
    private static void WriteInvoice(PageWriter w, ProjectData project, CompanyProfile company, SaleEntry sale,
        string customer, string shipTo, string notes, string logoPath, bool showShipping)
    {
        if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
        {
            try
            {
                using var logo = XImage.FromFile(logoPath);
                // The logo is scaled to 60 pt high while keeping its aspect ratio. A 200×100 px
                // image becomes 120 pt wide. A zero pixel height falls back to a 60 pt square.
                double h = 60, width = logo.PixelHeight > 0 ? h * logo.PixelWidth / logo.PixelHeight : h;
                // The logo is drawn at the top right without moving the writer's cursor, so the
                // sender lines start at the same height on the left.
                w.Gfx.DrawImage(logo, w.Page.Width.Point - Margin - width, Margin, width, h);
            }
            catch (Exception) { } // Ein unlesbares Logo verhindert die Rechnung nicht
        }

        // Absender aus dem Firmenprofil
        w.Line(company.CompanyName, 14, bold: true);
        // Lines splits the multi-line address into one Line call per row.
        w.Lines(company.CompanyAddress, 9);
        // Only non-blank email and website entries are joined. If both are blank, the string is
        // empty and Line draws nothing.
        w.Line(string.Join("  ·  ", new[] { company.CompanyEmail, company.CompanyWebsite }.Where(s => !string.IsNullOrWhiteSpace(s))), 9);
        w.Gap(25);

        // The generated number is written back onto the sale, so a later export of the same object
        // reuses it. It is "RE-", the sale date as yyyyMMdd, and the first four Id characters (or
        // fewer) upper-cased.
        if (string.IsNullOrEmpty(sale.InvoiceNumber))
            sale.InvoiceNumber = $"RE-{sale.Date:yyyyMMdd}-{sale.Id.Substring(0, Math.Min(4, sale.Id.Length)).ToUpperInvariant()}";

        w.Line(Res("Str_Pdf_Invoice", "Rechnung"), 20, bold: true);
        w.Line($"{Res("Str_Pdf_InvoiceNo", "Rechnungsnummer")}: {sale.InvoiceNumber}", 10);
        w.Line($"{Res("Str_Pdf_Date", "Datum")}: {sale.Date:dd.MM.yyyy}", 10);
        w.Gap(12);

        w.Line(Res("Str_Pdf_BillTo", "Rechnungsadresse"), 10, bold: true);
        w.Lines(customer, 10);
        if (!string.IsNullOrWhiteSpace(shipTo))
        {
            w.Gap(6);
            w.Line(Res("Str_Pdf_ShipTo", "Lieferadresse"), 10, bold: true);
            w.Lines(shipTo, 10);
        }
        w.Gap(18);

        // Offsets from the left margin. On A4 (about 595 pt wide) the content is 495 pt wide, so
        // the last column runs from 440 to 495.
        double[] cols = { 0, 30, 300, 360, 440 };
        w.Row(cols, 10, true, Res("Str_Pdf_Pos", "Pos."), Res("Str_Pdf_Item", "Beschreibung"), Res("Str_Pdf_Qty", "Menge"),
            Res("Str_Pdf_UnitPrice", "Einzelpreis"), Res("Str_Pdf_LineTotal", "Gesamt"));
        w.Rule();
        // Example: a price of 12.50 and quantity 3 give 37.50. With 4.90 shipping shown, the total
        // becomes 42.40.
        decimal itemsTotal = sale.SoldPrice * sale.QuantitySold;
        w.Row(cols, 10, false, "1", $"{project?.ProjectName} – {sale.VariantName}", sale.QuantitySold.ToString(),
            sale.SoldPrice.ToString("C"), itemsTotal.ToString("C"));
        decimal total = itemsTotal;
        // The shipping row is drawn only when requested and non-zero, and only then is it added to
        // the total.
        if (showShipping && sale.ShippingRevenue != 0)
        {
            w.Row(cols, 10, false, "2", Res("Str_Pdf_Shipping", "Versand"), "1", sale.ShippingRevenue.ToString("C"), sale.ShippingRevenue.ToString("C"));
            total += sale.ShippingRevenue;
        }
        w.Rule();
        // The empty cells place the label in the description column and the amount in the last
        // column.
        w.Row(cols, 12, true, "", Res("Str_Pdf_Total", "Gesamtbetrag"), "", "", total.ToString("C"));
        w.Gap(12);

        if (company.IsSmallBusiness) w.Line(Res("Str_Pdf_SmallBusiness", "Gemäß § 19 UStG wird keine Umsatzsteuer berechnet."), 9);
        if (!string.IsNullOrWhiteSpace(notes))
        {
            w.Gap(6);
            w.Lines(notes, 10);
        }
        w.Gap(18);
        if (!string.IsNullOrWhiteSpace(company.CompanyIban)) w.Line($"IBAN: {company.CompanyIban}", 9);
        if (!string.IsNullOrWhiteSpace(company.CompanyTaxId)) w.Line($"{Res("Str_Pdf_TaxId", "Steuernummer")}: {company.CompanyTaxId}", 9);
    }

    private static void WriteCostReport(PageWriter w, ProjectData project, CompanyProfile company)
    {
        // Takes the variant whose Id matches LastActiveVariantId, else the first variant, else an
        // empty ProjectVariant.
        var variant = project?.Variants.FirstOrDefault(v => v.Id == project.LastActiveVariantId) ?? project?.Variants.FirstOrDefault() ?? new ProjectVariant();

        w.Line(company.CompanyName, 10);
        w.Line(Res("Str_Pdf_CostReport", "Herstellkosten-Nachweis"), 20, bold: true);
        w.Line($"{project?.ProjectName} – {variant.Name}", 12, bold: true);
        // This is the export date, not the date of any sale.
        w.Line($"{Res("Str_Pdf_Date", "Datum")}: {DateTime.Now:dd.MM.yyyy}", 10);
        w.Gap(15);

        double[] cols = { 0, 280, 400 };
        w.Line(Res("Str_Pdf_Materials", "Materialien"), 12, bold: true);
        w.Row(cols, 10, true, Res("Str_Pdf_Item", "Beschreibung"), Res("Str_Pdf_Qty", "Menge"), Res("Str_Pdf_Cost", "Kosten"));
        w.Rule();
        decimal materialSum = 0m;
        foreach (var m in variant.Materials)
        {
            // Row costs are taken as each material reports them; they are summed here, not
            // recomputed.
            w.Row(cols, 10, false, m.PrimaryDisplay, m.ReadableUsage, m.TotalRowCost.ToString("C"));
            materialSum += m.TotalRowCost;
        }
        w.Gap(12);

        w.Line(Res("Str_Pdf_WorkSteps", "Arbeitsschritte"), 12, bold: true);
        w.Row(cols, 10, true, Res("Str_Pdf_Item", "Beschreibung"), Res("Str_Pdf_Minutes", "Minuten"), Res("Str_Pdf_Cost", "Kosten"));
        w.Rule();
        decimal stepSum = 0m;
        foreach (var ws in variant.WorkSteps)
        {
            // Step costs are taken from CachedCost, so the report shows whatever value was last
            // stored on the step.
            w.Row(cols, 10, false, ws.Description, $"{ws.Minutes} Min.", ws.CachedCost.ToString("C"));
            stepSum += ws.CachedCost;
        }
        w.Gap(12);

        w.Rule();
        w.Row(cols, 10, false, Res("Str_Pdf_MaterialSum", "Materialkosten"), "", materialSum.ToString("C"));
        w.Row(cols, 10, false, Res("Str_Pdf_StepSum", "Arbeits- und Maschinenkosten"), "", stepSum.ToString("C"));
        // The grand total is the material sum plus the step sum, the same figures as the two rows
        // above.
        w.Row(cols, 12, true, Res("Str_Pdf_CostTotal", "Herstellkosten gesamt"), "", (materialSum + stepSum).ToString("C"));
    }

    /// <summary>
    /// Returns the application resource only when an application is running, the key exists and the
    /// value is a string; otherwise it returns the fallback.
    /// </summary>
    private static string Res(string key, string fallback)
        => Avalonia.Application.Current?.Resources.TryGetValue(key, out var obj) == true && obj is string s ? s : fallback;

    /// <summary>Schreibt Zeilen von oben nach unten und beginnt bei Bedarf eine neue Seite.</summary>
    private class PageWriter
    {
        private readonly PdfDocument _doc;
        /// <summary>
        /// Cursor position in points from the top edge of the current page.
        /// </summary>
        private double _y;
        public PdfPage Page { get; private set; }
        public XGraphics Gfx { get; private set; }

        public PageWriter(PdfDocument doc) { _doc = doc; NewPage(); }

        private void NewPage()
        {
            // Releases the previous page's graphics before the new page gets its own XGraphics.
            Gfx?.Dispose();
            Page = _doc.AddPage();
            Page.Size = PdfSharp.PageSize.A4;
            Gfx = XGraphics.FromPdfPage(Page);
            _y = Margin;
        }

        /// <summary>
        /// Starts a new page when a block of the given height would end below the bottom margin.
        /// </summary>
        private void Ensure(double height) { if (_y + height > Page.Height.Point - Margin) NewPage(); }

        /// <summary>
        /// Gap does not check space. If it pushes the cursor past the margin, the next Line or Row
        /// starts a new page.
        /// </summary>
        public void Gap(double height) => _y += height;

        // WinAnsi: der Text steht lesbar im PDF (Umlaute und € inbegriffen)
        private static XFont Font(double size, bool bold)
            => new XFont(SystemFontResolver.Family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.WinAnsi));

        public void Line(string text, double size, bool bold = false)
        {
            // Blank text takes no height. Empty profile fields and blank lines inside Lines
            // therefore leave no gap.
            if (string.IsNullOrWhiteSpace(text)) return;
            var font = Font(size, bold);
            // Line height is 1.5 × font size; at size 10 each line advances the cursor 15 pt.
            Ensure(size * 1.5);
            Gfx.DrawString(text, font, XBrushes.Black, new XRect(Margin, _y, Page.Width.Point - 2 * Margin, size * 1.5), XStringFormats.TopLeft);
            _y += size * 1.5;
        }

        public void Lines(string text, double size)
        {
            // Removing "\r" lets Windows and Unix line breaks split the same way.
            foreach (var line in (text ?? "").Replace("\r", "").Split('\n')) Line(line, size);
        }

        public void Row(double[] cols, double size, bool bold, params string[] cells)
        {
            var font = Font(size, bold);
            Ensure(size * 1.6);
            double width = Page.Width.Point - 2 * Margin;
            // Cells beyond the number of column offsets are not drawn.
            for (int i = 0; i < cells.Length && i < cols.Length; i++)
            {
                // Each cell ends 5 pt before the next column. The last cell runs to the content
                // width, e.g. 495 − 440 − 5 = 50 pt in the invoice table.
                double right = i + 1 < cols.Length ? cols[i + 1] : width;
                Gfx.DrawString(cells[i] ?? "", font, XBrushes.Black, new XRect(Margin + cols[i], _y, right - cols[i] - 5, size * 1.6), XStringFormats.TopLeft);
            }
            _y += size * 1.6;
        }

        public void Rule()
        {
            // A gray line spanning the content width at the cursor, followed by a 4 pt step down.
            Gfx.DrawLine(XPens.Gray, Margin, _y, Page.Width.Point - Margin, _y);
            _y += 4;
        }
    }

    /// <summary>
    /// PDFsharp bettet Schriften ein und braucht dafür die Schriftdatei: genommen wird eine
    /// Sans-Schrift des Systems (DejaVu, Liberation oder Arial).
    /// </summary>
    internal class SystemFontResolver : IFontResolver
    {
        /// <summary>
        /// Family name passed to XFont. ResolveTypeface ignores it, so any name maps to the same
        /// two faces.
        /// </summary>
        public const string Family = "MakersSans";

        /// <summary>
        /// Entries that are empty or do not exist are filtered out in GetFont.
        /// </summary>
        private static readonly string[] Folders =
        {
            "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
            "/Library/Fonts", "/System/Library/Fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts)
        };

        private static readonly Dictionary<string, string[]> Candidates = new()
        {
            ["regular"] = new[] { "DejaVuSans.ttf", "LiberationSans-Regular.ttf", "arial.ttf", "Arial.ttf" },
            ["bold"] = new[] { "DejaVuSans-Bold.ttf", "LiberationSans-Bold.ttf", "arialbd.ttf", "Arial Bold.ttf" }
        };

        /// <summary>
        /// Italic and the family name are ignored. The face name is only "bold" or "regular", which
        /// are also the keys of Candidates.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            => new FontResolverInfo(isBold ? "bold" : "regular");

        public byte[] GetFont(string faceName)
        {
            // Every call walks all listed folders recursively for .ttf files; the list is not
            // cached.
            var files = Folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f))
                .SelectMany(f => Directory.EnumerateFiles(f, "*.ttf", SearchOption.AllDirectories)).ToList();
            // Tries the requested face's files first, then the regular ones, so a missing bold
            // file falls back to a regular font. File names are compared without regard to case.
            foreach (var name in Candidates[faceName].Concat(Candidates["regular"]))
            {
                var file = files.FirstOrDefault(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
                if (file != null) return File.ReadAllBytes(file);
            }
            // If no candidate name matches, the first .ttf found is used. The call throws only
            // when no TrueType file exists in any folder.
            var any = files.FirstOrDefault() ?? throw new InvalidOperationException("Keine TrueType-Schrift gefunden.");
            return File.ReadAllBytes(any);
        }
    }
}
