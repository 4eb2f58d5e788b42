/*
 * Drives the finances screen headlessly against the static DataService store and checks the month
 * book it builds from stored sales and workshop purchases. Each test first writes data through
 * StoreProject or the workshop lists. Open then shows the view, takes the MainViewModel from its
 * DataContext and moves it to the test month. Assertions read the view model's paged entries,
 * totals, analysis and messages, or the rendered TextBlocks. Buttons are pressed through Click,
 * which finds them by their localized resource text, and the export test calls LedgerDataExporter
 * directly with this month's entries.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace MakersApp.Tests;

/// <summary>
/// Finances screen: month book from sales and workshop expenses, months, paging, search, receipts,
/// analysis and export, on data stored through DataService. Each test uses its own month far in
/// the future, so data of other tests does not show up in it.
/// </summary>
public class FinancesTests
{
    /// <summary>
    /// Hands the project to DataService.SaveProject once per sale, together with that sale; with no
    /// sales the loop never runs and the project is never stored.
    /// </summary>
    private static ProjectData StoreProject(string name, params SaleEntry[] sales)
    {
        var project = new ProjectData { ProjectName = name };
        foreach (var sale in sales) DataService.SaveProject(sale, project);
        return project;
    }

    private static SaleEntry Sale(DateTime date, decimal price, int qty = 1, string platform = "Markt", string customer = "") =>
        new() { Date = date, SoldPrice = price, QuantitySold = qty, Platform = platform, CustomerAddress = customer };

    /// <summary>
    /// The view is shown in a real window so its bindings attach, and the month is set only after
    /// that. RunJobs then runs the queued dispatcher work, so the book and totals for that month
    /// are in place before the caller asserts.
    /// </summary>
    private static (Window Window, ViewFinances View, MainViewModel VM) Open(DateTime month)
    {
        var view = new ViewFinances();
        var window = new Window { Content = view, Width = 1300, Height = 900 };
        window.Show();
        var vm = (MainViewModel)view.DataContext!;
        vm.TargetDate = month;
        Dispatcher.UIThread.RunJobs();
        return (window, view, vm);
    }

    /// <summary>
    /// Takes the first Button in logical order whose Content equals the application resource for
    /// the key, so it throws if no button shows that text. Raising ClickEvent directly runs the
    /// click handlers without pointer input.
    /// </summary>
    private static void Click(Control root, string contentKey) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, Application.Current!.Resources[contentKey]))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void MonthBook_ListsSalesAndExpenses_WithNetProfitAndTotals()
    {
        // All data here is dated in March 2031, so the four entries sort by day: tool on the 3rd,
        // Brett sale on the 5th, machine on the 8th and Kerze sale on the 10th.
        var month = new DateTime(2031, 3, 1);
        // The profile's PlatformName matches the Brett sale's platform, so its fees apply to that
        // sale. It is written with SaveWorkshop below, together with the tool and the machine.
        DataService.CurrentWorkshop.FeeProfiles.Add(new FeeProfile
        {
            PlatformName = "Shop2031",
            Fees =
            {
                new FeeItem { Name = "Provision", Percent = 10, Fixed = 0.5m, AddVat = false },
                new FeeItem { Name = "Werbung", Percent = 50, AddVat = false, IsDefaultSelected = false }
            }
        });
        var sale = Sale(month.AddDays(4), 100, platform: "Shop2031");
        // Shipping revenue raises the sale's gross to 110, while shipping and packaging costs come
        // off its net.
        sale.ShippingRevenue = 10; sale.ShippingCost = 5; sale.PackagingCost = 2;
        StoreProject("Brett 2031", sale);
        StoreProject("Kerze 2031", Sale(month.AddDays(9), 20, qty: 2));
        DataService.CurrentWorkshop.Tools.Add(new Investment { Name = "Schrauber 2031", Cost = 30, Date = month.AddDays(2), TaxCategory = TaxCategory.Expense_Tools });
        // The machine is given no tax category, yet the book is expected to date it by BuyDate and
        // file its acquisition cost under Expense_Machines.
        DataService.CurrentWorkshop.MachinePool.Add(new Machine { Name = "Laser 2031", AcquisitionCost = 200, BuyDate = month.AddDays(7) });
        DataService.SaveWorkshop();

        var (window, view, vm) = Open(month);

        // Each description is cut at the first " –", so only the name before the dash is compared,
        // in date order.
        Assert.Equal(new[] { "Schrauber 2031", "Brett 2031", "Laser 2031", "Kerze 2031" }, vm.PagedFinances.Select(e => e.Description.Split(" –")[0]));
        // 110 revenue - (11 + 0.50 default fee) - 5 shipping - 2 packaging; the unselected fee does not count
        var brett = Assert.IsType<GroupedSaleTransactionEntry>(vm.PagedFinances[1]);
        Assert.Equal(91.5m, brett.NetProfit);
        Assert.Equal(11.5m, brett.TotalFees);
        Assert.Equal(TaxCategory.Expense_Tools, vm.PagedFinances[0].Category);
        Assert.Equal(TaxCategory.Expense_Machines, vm.PagedFinances[2].Category);
        // Worked totals: income 131.5 is Brett's 91.5 net plus 40 for two Kerze units at 20.
        // Expense 230 is the 30 tool plus the 200 machine. Profit is 131.5 - 230 = -98.5, and this
        // loss selects the colour value asserted next.
        Assert.Equal(131.5m, vm.MonthlyIncome);
        Assert.Equal(230m, vm.MonthlyExpense);
        Assert.Equal(-98.5m, vm.MonthlyProfit);
        Assert.Equal("#FF7675", vm.ProfitColor);
        // Checks the rendered text as well: the loss appears in the current culture's currency
        // format, and an expense appears with a leading minus before its amount.
        var texts = view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains((-98.5m).ToString("C"), texts);
        Assert.Contains("-" + 30m.ToString("C"), texts);
        window.Close();
    }

    [AvaloniaFact]
    public void Months_ShowOwnEntries_AndEmptyMonthShowsZeros()
    {
        // One sale at the last minute of May and one at the first instant of June test the month
        // boundary: each must appear only in its own month.
        StoreProject("Grenze 2031", Sale(new DateTime(2031, 5, 31, 23, 59, 0), 10), Sale(new DateTime(2031, 6, 1), 7));
        var (window, view, vm) = Open(new DateTime(2031, 5, 1));
        Assert.Equal(10m, Assert.Single(vm.PagedFinances).Amount);

        // Next moves TargetDate one month on. No RunJobs follows, so the rebuilt book and totals
        // are expected straight after the click.
        Click(view, "Str_Finances_Month_Next");
        Assert.Equal(new DateTime(2031, 6, 1), vm.TargetDate);
        Assert.Equal(7m, Assert.Single(vm.PagedFinances).Amount);
        Assert.Equal(7m, vm.MonthlyProfit);

        // July 2031 holds no data, so the book is empty and both totals are zero. Zero profit is
        // expected to take the other colour value, not the one used for a loss.
        Click(view, "Str_Finances_Month_Next");
        Assert.Empty(vm.PagedFinances);
        Assert.Equal(0m, vm.MonthlyIncome);
        Assert.Equal(0m, vm.MonthlyExpense);
        Assert.Equal("#00B894", vm.ProfitColor);
        window.Close();
    }

    [AvaloniaFact]
    public void Paging_CountsPages_AndKeepsPageNumberInRange()
    {
        var month = new DateTime(2032, 1, 1);
        // 45 sales one hour apart with amounts 1 to 45, so date order equals amount order and the
        // first amount on each page shows where that page starts.
        StoreProject("Seiten 2032", Enumerable.Range(0, 45).Select(i => Sale(month.AddHours(i), i + 1)).ToArray());
        var (window, view, vm) = Open(month);
        // The expected counts imply 20 entries per page: 45 = 20 + 20 + 5 gives three pages, and
        // page three holds 5 entries starting at amount 41.
        Assert.Equal(3, vm.TotalFinancePages);
        Assert.Equal(MainViewModel.FinancePageSize, vm.PagedFinances.Count);

        // The typed page number is applied through the Go button. Out-of-range numbers are
        // expected to be clamped: 9 becomes the last page, 3, and 0 becomes page 1.
        vm.CurrentFinancePage = 3;
        Click(view, "Str_Btn_Go");
        Assert.Equal(5, vm.PagedFinances.Count);
        Assert.Equal(41m, vm.PagedFinances[0].Amount);

        vm.CurrentFinancePage = 9;
        Click(view, "Str_Btn_Go");
        Assert.Equal(3, vm.CurrentFinancePage);
        vm.CurrentFinancePage = 0;
        Click(view, "Str_Btn_Go");
        Assert.Equal(1, vm.CurrentFinancePage);
        Assert.Equal(1m, vm.PagedFinances[0].Amount);
        window.Close();
    }

    [AvaloniaFact]
    public void Search_NarrowsByTarget_AndEmptyBoxShowsAll()
    {
        var month = new DateTime(2032, 4, 1);
        // Three sales and one general investment give four April entries, with customers and
        // platforms set so each search target below matches a different subset.
        StoreProject("Vase 2032", Sale(month.AddDays(1), 10, customer: "Anna Schmidt"), Sale(month.AddDays(2), 11, platform: "Etsy", customer: "Bert Braun"));
        StoreProject("Lampe 2032", Sale(month.AddDays(3), 12, customer: "Carla Weiß"));
        DataService.CurrentWorkshop.GeneralInvestments.Add(new Investment { Name = "Miete 2032", Cost = 5, Date = month.AddDays(4) });
        var (window, view, vm) = Open(month);
        var target = view.FindControl<ComboBox>("CmbTargetType")!;
        var keyword = view.FindControl<TextBox>("TxtKeyword")!;

        // An empty keyword box counts as no search: all four entries stay and
        // IsFinanceSearchActive remains false.
        Click(view, "Str_Btn_Search");
        Assert.Equal(4, vm.PagedFinances.Count);
        Assert.False(vm.IsFinanceSearchActive);

        // Keywords split on | and match regardless of case: lampe finds the 12 sale and miete the
        // 5 investment, listed in date order.
        keyword.Text = "lampe | miete";
        Click(view, "Str_Btn_Search");
        Assert.Equal(new[] { 12m, 5m }, vm.PagedFinances.Select(e => e.Amount));
        Assert.True(vm.IsFinanceSearchActive);

        // Target index 1 searches customers, and commas separate keywords too, so anna and carla
        // pick the 10 and 12 sales.
        target.SelectedIndex = 1;
        keyword.Text = "anna, carla";
        Click(view, "Str_Btn_Search");
        Assert.Equal(new[] { 10m, 12m }, vm.PagedFinances.Select(e => e.Amount));

        // Target index 2 matches the platform, and blank parts between commas are dropped, leaving
        // one keyword. The same target also matches the tax category name, which the investment
        // without an explicit category is expected to carry as Expense_Operating.
        target.SelectedIndex = 2;
        keyword.Text = " etsy ,, ";
        Click(view, "Str_Btn_Search");
        Assert.Equal(11m, Assert.Single(vm.PagedFinances).Amount);
        keyword.Text = TaxCategory.Expense_Operating.ToString();
        Click(view, "Str_Btn_Search");
        Assert.Equal(5m, Assert.Single(vm.PagedFinances).Amount);

        keyword.Text = "";
        Click(view, "Str_Btn_Search");
        Assert.Equal(4, vm.PagedFinances.Count);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Receipt_OpensWithSystemOpener_AndRowClickOpensTheSource()
    {
        var month = new DateTime(2032, 7, 1);
        // A temporary directory holds three files: the receipt, the marker file the fake opener
        // writes, and a shell script named xdg-open that writes its first argument into the
        // marker.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var receipt = Path.Combine(dir, "beleg.png");
        File.WriteAllText(receipt, "Beleg");
        var marker = Path.Combine(dir, "opened.txt");
        var opener = Path.Combine(dir, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" > \"{marker}\"\n");
        // Sets the executable bit so the script can run. File.SetUnixFileMode is not supported on
        // Windows, so this test needs a Unix host.
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        DataService.CurrentWorkshop.Tools.Add(new Investment { Name = "Säge 2032", Cost = 15, Date = month.AddDays(1), ReceiptPath = receipt });
        DataService.CurrentWorkshop.Tools.Add(new Investment { Name = "Hobel 2032", Cost = 9, Date = month.AddDays(2) });

        var oldPath = Environment.GetEnvironmentVariable("PATH");
        // With the directory first on PATH, the app's launch of xdg-open finds the script. The
        // finally block restores PATH for the rest of the test process.
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + oldPath);
        try
        {
            // The finances view is reached through the real nav button of MainWindow, after the
            // splash wait. This puts it in MainContentArea, where a later navigation away from it
            // can be observed.
            DataService.CurrentSettings.HasSentFirstRunBeacon = true;
            var main = new MainWindow();
            main.Show();
            await Task.Delay(2600); // splash
            main.FindControl<Button>("btnNavFinances")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var content = main.FindControl<ContentControl>("MainContentArea")!;
            var view = Assert.IsType<ViewFinances>(content.Content);
            ((MainViewModel)view.DataContext!).TargetDate = month;
            Dispatcher.UIThread.RunJobs();
            // Receipt buttons are recognised by a TransactionEntry in their Tag. In date order the
            // Säge entry, which has a ReceiptPath, comes first and shows its button; the Hobel
            // entry has none and hides it.
            var receiptButtons = view.GetVisualDescendants().OfType<Button>().Where(b => b.Tag is TransactionEntry).ToList();
            Assert.Equal(new[] { true, false }, receiptButtons.Select(b => b.IsVisible));

            receiptButtons[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The opener runs as a separate process, so the marker is polled up to 50 times at 100
            // ms, about five seconds. Opening a receipt must leave the finances view in place.
            for (int i = 0; i < 50 && !File.Exists(marker); i++) await Task.Delay(100);
            Assert.Equal(receipt, File.ReadAllText(marker).Trim());
            Assert.Same(view, content.Content);

            // the row itself opens the entry's source, for an expense the workshop
            receiptButtons[1].FindAncestorOfType<Button>()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.IsType<ViewWorkshop>(content.Content);
            main.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
        }
    }

    [AvaloniaFact]
    public async Task Analysis_ShowsSummaryByCategory_AndBestAndWorstProducts()
    {
        var month = new DateTime(2032, 9, 1);
        // Expected net per product: Top 50 + 30 = 80, Mittel 20, Flop 5 - 9 shipping = -4. The
        // sales line of the summary is their sum, 96, and the tool purchase gives 12.
        StoreProject("Top 2032", Sale(month.AddDays(1), 50), Sale(month.AddDays(2), 30));
        StoreProject("Mittel 2032", Sale(month.AddDays(3), 20));
        var loss = Sale(month.AddDays(4), 5);
        loss.ShippingCost = 9;
        StoreProject("Flop 2032", loss);
        DataService.CurrentWorkshop.Tools.Add(new Investment { Name = "Zange 2032", Cost = 12, Date = month.AddDays(5), TaxCategory = TaxCategory.Expense_Tools });
        var (window, view, vm) = Open(month);

        view.FindControl<Button>("BtnAnalyzeProfit")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Polls IsAnalysisVisible up to 20 times at 50 ms, about one second, before asserting.
        for (int i = 0; i < 20 && !vm.IsAnalysisVisible; i++) await Task.Delay(50);

        Assert.True(vm.IsAnalysisVisible);
        // Entries 0 and 4 are the first sale and the Zange purchase in date order. Their
        // CategoryString values build the expected summary lines, so localized category names are
        // not hard-coded.
        Assert.Contains($"{vm.PagedFinances[0].CategoryString}: {96m:C}", vm.AnalysisSummary);
        Assert.Contains($"{vm.PagedFinances[4].CategoryString}: {12m:C}", vm.AnalysisSummary);
        // Products with a positive net are expected in TopProducts, highest first, and the one
        // loss-making product alone in FlopProducts.
        Assert.Equal(new[] { "Top 2032", "Mittel 2032" }, vm.TopProducts.Select(p => p.Name));
        Assert.Equal(80m, vm.TopProducts[0].NetProfit);
        Assert.Equal(-4m, Assert.Single(vm.FlopProducts).NetProfit);

        // Moving to another month is expected to hide the analysis, so no figures from the old
        // month stay on screen.
        Click(view, "Str_Finances_Month_Next");
        Assert.False(vm.IsAnalysisVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void Export_WritesEntriesAndTotals_AndEmptyMonthSaysNothingToExport()
    {
        var month = new DateTime(2033, 2, 1);
        // 60 sales of 10, dated hourly from 1 February, end on the 3rd and stay in the month. The
        // file purchase on the 6th sorts last, giving 61 rows.
        StoreProject("Export 2033", Enumerable.Range(0, 60).Select(i => Sale(month.AddHours(i), 10)).ToArray());
        DataService.CurrentWorkshop.Tools.Add(new Investment { Name = "Feile 2033", Cost = 4, Date = month.AddDays(5) });
        var (window, view, vm) = Open(month);
        // Rebuilds this month's entries in date order from the unpaged Finances list, as the
        // exporter expects them.
        var items = vm.Finances.Where(e => e.Date.Year == 2033 && e.Date.Month == 2).OrderBy(e => e.Date).ToList();

        string html = LedgerDataExporter.GenerateLedgerExcelHtml(items, vm.CurrentDepositTotal, vm.MonthlyIncome, vm.MonthlyExpense, vm.MonthlyProfit,
            vm.Str_HTML_Fin_Title, vm.Str_HTML_Fin_Subtitle, vm.Str_HTML_Col_No, vm.Str_HTML_Col_Date, vm.Str_HTML_Col_Class, vm.Str_HTML_Col_Desc,
            vm.Str_HTML_Col_Amount, vm.Str_HTML_Item_Fin_Dep, vm.Str_HTML_Summ_Income, vm.Str_HTML_Summ_Expense, vm.Str_HTML_Summ_Balance,
            vm.Str_Fin_Income, vm.Str_Fin_Expense, vm.Str_HTML_Footer, vm.Str_HTML_Sign_Treas, vm.Str_HTML_Sign_Pres, vm.Str_Export_TotalSum);
        Assert.Contains("Feile 2033", html);
        // Row number 61 shows that every entry is exported, not only the 20 on the book's current
        // page.
        Assert.Contains($"<td>61</td>", html);
        // Profit is 600 income - 4 expense = 596. The expected texts are HTML-encoded because
        // characters produced by currency formatting may be escaped in the output.
        Assert.Contains(System.Net.WebUtility.HtmlEncode(596m.ToString("C")), html);
        Assert.Contains(System.Net.WebUtility.HtmlEncode($"{vm.Str_Fin_Income} · "), html);

        var pdf = Path.Combine(Directory.CreateTempSubdirectory().FullName, "buch.pdf");
        // Writes the same ledger as a PDF to a temporary file; PdfSharp opens it in Import mode
        // only to count its pages.
        LedgerDataExporter.GenerateLedgerPdf(pdf, items, vm.CurrentDepositTotal, vm.MonthlyIncome, vm.MonthlyExpense, vm.MonthlyProfit,
            vm.Str_HTML_Fin_Title, vm.Str_HTML_Fin_Subtitle, vm.Str_HTML_Col_No, vm.Str_HTML_Col_Date, vm.Str_HTML_Col_Class, vm.Str_HTML_Col_Desc,
            vm.Str_HTML_Col_Amount, vm.Str_HTML_Item_Fin_Dep, vm.Str_HTML_Summ_Income, vm.Str_HTML_Summ_Expense, vm.Str_HTML_Summ_Balance,
            vm.Str_Fin_Income, vm.Str_Fin_Expense, vm.Str_HTML_Footer, vm.Str_HTML_Sign_Treas, vm.Str_HTML_Sign_Pres, vm.Str_Export_TotalSum);
        // 61 rows and the totals do not fit one page
        Assert.Equal(2, PdfSharp.Pdf.IO.PdfReader.Open(pdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import).PageCount);

        // March 2033 holds no entries, so the text export is expected to report the no-book
        // message in StatusMessage.
        vm.TargetDate = new DateTime(2033, 3, 1);
        Click(view, "Str_Ex_BookTxt");
        Assert.Equal(vm.Str_Msg_AccLedger_NoBook, vm.StatusMessage);
        window.Close();
    }
}
