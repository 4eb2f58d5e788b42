/*
 * Builds the same month ledger in two formats from the same inputs: an HTML string and a PDF file
 * written to path. The shared helpers give both formats the same numbers. An entry counts as
 * income unless its Type is "Ausgabe", and expenses are shown negative. Summary fixes the order of
 * the closing rows. All labels come in as parameters, so no text is looked up here.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace MakersApp;

/// <summary>
/// Writes a month's book: as an HTML table that spreadsheet programs open as .xls, or as a PDF
/// (PDFsharp). Both hold every entry with number, date, kind, description and amount, then the
/// totals, the balance at the month's end, a footer and two signature lines.
/// </summary>
public static class LedgerDataExporter
{
    /// <summary>
    /// Any Type other than "Ausgabe", including null, counts as income.
    /// </summary>
    private static bool IsIncome(TransactionEntry entry) => entry.Type != "Ausgabe";
    /// <summary>
    /// Example: an "Ausgabe" of 12.50 is shown as −12.50 and an income of 30 as 30.00, each in the
    /// current culture's currency format.
    /// </summary>
    private static decimal Signed(TransactionEntry entry) => IsIncome(entry) ? entry.Amount : -entry.Amount;
    private static string Kind(TransactionEntry entry, string income, string expense) => $"{(IsIncome(entry) ? income : expense)} · {entry.CategoryString}";

    public static string GenerateLedgerExcelHtml(List<TransactionEntry> items, decimal deposit, decimal income, decimal expense, decimal profit,
        string title, string subtitle, string colNo, string colDate, string colClass, string colDesc, string colAmount, string itemDep,
        string summIncome, string summExpense, string summBalance, string finIncome, string finExpense, string footer,
        string signLeft, string signRight, string totalSum)
    {
        // HTML-encodes each text so that entry data cannot break the table markup; null becomes
        // empty.
        static string H(string text) => WebUtility.HtmlEncode(text ?? "");
        var sb = new StringBuilder();
        sb.AppendLine("<html><head><meta charset=\"utf-8\"></head><body>");
        sb.AppendLine($"<h2>{H(title)}</h2><p>{H(subtitle)}</p>");
        sb.AppendLine("<table border=\"1\" cellspacing=\"0\" cellpadding=\"4\">");
        sb.AppendLine($"<tr><th>{H(colNo)}</th><th>{H(colDate)}</th><th>{H(colClass)}</th><th>{H(colDesc)}</th><th>{H(colAmount)}</th></tr>");
        for (int i = 0; i < items.Count; i++)
        {
            var entry = items[i];
            sb.AppendLine($"<tr><td>{i + 1}</td><td>{H(entry.DateString)}</td><td>{H(Kind(entry, finIncome, finExpense))}</td><td>{H(entry.Description)}</td><td align=\"right\">{H(Signed(entry).ToString("C"))}</td></tr>");
        }
        // Spans the first four columns so that the total lines up under the amount column.
        sb.AppendLine($"<tr><td colspan=\"4\"><b>{H(totalSum)}</b></td><td align=\"right\"><b>{H(profit.ToString("C"))}</b></td></tr>");
        sb.AppendLine("</table><br/>");
        sb.AppendLine("<table border=\"1\" cellspacing=\"0\" cellpadding=\"4\">");
        foreach (var (label, value) in Summary(deposit, income, expense, profit, itemDep, summIncome, summExpense, summBalance))
            sb.AppendLine($"<tr><td>{H(label)}</td><td align=\"right\">{H(value.ToString("C"))}</td></tr>");
        sb.AppendLine("</table>");
        sb.AppendLine($"<p>{H(footer)}</p>");
        // The underscores stand in for the signature lines of the PDF.
        sb.AppendLine($"<table><tr><td width=\"300\">_________________________<br/>{H(signLeft)}</td><td width=\"300\">_________________________<br/>{H(signRight)}</td></tr></table>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    public static void GenerateLedgerPdf(string path, List<TransactionEntry> items, decimal deposit, decimal income, decimal expense, decimal profit,
        string title, string subtitle, string colNo, string colDate, string colClass, string colDesc, string colAmount, string itemDep,
        string summIncome, string summExpense, string summBalance, string finIncome, string finExpense, string footer,
        string signLeft, string signRight, string totalSum)
    {
        // Sets the font resolver only when none is registered yet, so a resolver set elsewhere is
        // kept.
        if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new PdfExportService.SystemFontResolver();
        var document = new PdfDocument();
        document.Info.Title = $"{title} {subtitle}";
        var font = new XFont(PdfExportService.SystemFontResolver.Family, 9);
        var bold = new XFont(PdfExportService.SystemFontResolver.Family, 9, XFontStyleEx.Bold);
        var titleFont = new XFont(PdfExportService.SystemFontResolver.Family, 16, XFontStyleEx.Bold);
        // Spalten: Nr., Datum, Art, Beschreibung, Betrag (rechtsbündig bis zum rechten Rand)
        double[] x = { 40, 70, 135, 290, 555 };
        // Rows are 15 points apart, and a row that would start below y 800 goes to a new page.
        const double lineHeight = 15, bottom = 800;

        PdfPage page = null;
        XGraphics gfx = null;
        double y = 0;
        // Disposes the previous page's graphics before opening the next, and restarts at y 50.
        void NewPage()
        {
            gfx?.Dispose();
            page = document.AddPage();
            gfx = XGraphics.FromPdfPage(page);
            y = 50;
        }
        void Row(XFont f, string no, string date, string kind, string desc, string amount)
        {
            // The check comes before drawing, so a row is never split; each new page starts again
            // at y 50.
            if (y > bottom) NewPage();
            gfx.DrawString(no, f, XBrushes.Black, x[0], y);
            gfx.DrawString(date, f, XBrushes.Black, x[1], y);
            // The kind column gets 290 − 135 − 5 = 150 points, and the description 555 − 290 − 80
            // = 185, leaving room for the amount.
            gfx.DrawString(Fit(gfx, kind, f, x[3] - x[2] - 5), f, XBrushes.Black, x[2], y);
            gfx.DrawString(Fit(gfx, desc, f, x[4] - x[3] - 80), f, XBrushes.Black, x[3], y);
            // Drawn right-aligned in a box from the description column's left edge to 555. The box
            // starts 10 above y so that the amount sits near the line of the other columns, which
            // are drawn at y.
            gfx.DrawString(amount, f, XBrushes.Black, new XRect(x[3], y - 10, x[4] - x[3], 12), XStringFormats.TopRight);
            y += lineHeight;
        }

        // The first page starts at 50; the title goes there, the subtitle at 70 and the header row
        // at 95.
        NewPage();
        gfx.DrawString(title ?? "", titleFont, XBrushes.Black, x[0], y);
        y += 20;
        gfx.DrawString(subtitle ?? "", font, XBrushes.Gray, x[0], y);
        y += 25;
        Row(bold, colNo, colDate, colClass, colDesc, colAmount);
        for (int i = 0; i < items.Count; i++)
            Row(font, (i + 1).ToString(), items[i].DateString, Kind(items[i], finIncome, finExpense), items[i].Description, Signed(items[i]).ToString("C"));
        Row(bold, "", "", "", totalSum, profit.ToString("C"));
        y += lineHeight;
        foreach (var (label, value) in Summary(deposit, income, expense, profit, itemDep, summIncome, summExpense, summBalance))
            Row(label == summBalance ? bold : font, "", "", "", label, value.ToString("C"));
        y += lineHeight;
        // Starts a new page if fewer than 60 points are left, so that the footer and the signature
        // lines, which need 50 points below it, end up together.
        if (y > bottom - 60) NewPage();
        gfx.DrawString(footer ?? "", font, XBrushes.Gray, x[0], y);
        y += 50;
        gfx.DrawLine(XPens.Black, x[0], y, x[0] + 200, y);
        gfx.DrawLine(XPens.Black, x[3], y, x[3] + 200, y);
        gfx.DrawString(signLeft ?? "", font, XBrushes.Black, x[0], y + 12);
        gfx.DrawString(signRight ?? "", font, XBrushes.Black, x[3], y + 12);
        // Drawing must end before Save; the graphics of earlier pages were already disposed in
        // NewPage.
        gfx.Dispose();
        document.Save(path);
    }

    /// <summary>
    /// Fixes the order of the closing rows for both formats: income, expenses, balance, then the
    /// deposit.
    /// </summary>
    private static IEnumerable<(string Label, decimal Value)> Summary(decimal deposit, decimal income, decimal expense, decimal profit,
        string itemDep, string summIncome, string summExpense, string summBalance)
    {
        yield return (summIncome, income);
        yield return (summExpense, expense);
        yield return (summBalance, profit);
        yield return (itemDep, deposit);
    }

    /// <summary>Cuts a text with "…" so that it fits the column width.</summary>
    private static string Fit(XGraphics gfx, string text, XFont font, double width)
    {
        text ??= "";
        // Text that already fits is returned unchanged without an ellipsis.
        if (gfx.MeasureString(text, font).Width <= width) return text;
        while (text.Length > 0 && gfx.MeasureString(text + "…", font).Width > width) text = text[..^1];
        // If even one character with "…" is too wide, the loop runs down to an empty string and
        // only "…" is returned.
        return text + "…";
    }
}
