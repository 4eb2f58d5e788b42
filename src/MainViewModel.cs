/*
 * Builds the finances screen's state in two stages. The constructor first collects every sale of
 * every loaded project and every workshop expense into one flat list. Refresh then narrows that
 * list to the month of TargetDate, computes the month's totals and the running balance, applies
 * the category filter and search terms, and cuts the result into pages. Search fields are plain
 * properties that take effect only when FinanceSearch or GoToFinancePage runs Refresh. The
 * analysis reads the list left by the last Refresh. LoadFinances is called only from the
 * constructor, so the list reflects the data as it was when the view model was created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinancePeriodAnalysis;
using MakersApp.ViewModels;

namespace MakersApp;

/// <summary>
/// View model of the finances screen: the month book built from the sales of all projects
/// (income, net after fees, shipping and packaging) and the workshop's expenses (tools, fixed
/// costs, machines), with search, paging, receipts, analysis and the texts
/// for the export.
/// </summary>
public partial class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Page count is a ceiling division by this size, e.g. 41 matching entries give (41 + 19) / 20
    /// = 3 pages.
    /// </summary>
    public const int FinancePageSize = 20;

    /// <summary>All entries of all months.</summary>
    public List<TransactionEntry> Finances { get; } = new();

    // Suchzustand, vom Code-Behind gesetzt (ALL / CUSTOMER / ACCOUNT)
    public string CurrentFinanceTargetType { get; set; } = "ALL";
    public string FinanceSearchKeyword { get; set; } = "";
    /// <summary>
    /// An entry matches if any one term matches; an empty list disables text search but not the
    /// category filter.
    /// </summary>
    public List<string> FinanceSearchTerms { get; } = new();
    /// <summary>
    /// Compared against the enum name of TaxCategory via ToString, or "ALL" to skip the check.
    /// </summary>
    public string FilterCategory { get; set; } = "ALL";
    /// <summary>
    /// Not raised automatically when terms change; FinanceSearch raises it after refreshing.
    /// </summary>
    public bool IsFinanceSearchActive => FinanceSearchTerms.Count > 0;

    /// <summary>
    /// Starts on the first day of the current month; PrevMonth and NextMonth step with AddMonths,
    /// so the day stays 1.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentMonth))]
    private DateTime _targetDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    public string CurrentMonth => TargetDate.ToString("MMMM yyyy");
    public string CurMonthStr => CurrentMonth;

    [ObservableProperty] private decimal _monthlyIncome;
    [ObservableProperty] private decimal _monthlyExpense;
    [ObservableProperty] private decimal _monthlyProfit;
    [ObservableProperty] private string _profitColor = "#00B894";

    /// <summary>Balance of all entries up to the end of the shown month.</summary>
    public decimal CurrentDepositTotal { get; private set; }

    [ObservableProperty] private List<TransactionEntry> _pagedFinances = new();
    [ObservableProperty] private int _currentFinancePage = 1;
    [ObservableProperty] private int _totalFinancePages = 1;
    [ObservableProperty] private string _statusMessage = "";

    // Ergebnis der Periodenanalyse
    [ObservableProperty] private bool _isAnalysisVisible;
    [ObservableProperty] private string _analysisSummary = "";
    [ObservableProperty] private List<TopFlopEntry> _topProducts = new();
    [ObservableProperty] private List<TopFlopEntry> _flopProducts = new();

    /// <summary>
    /// The month's entries after filter and search across all pages, kept for the analysis.
    /// </summary>
    private List<TransactionEntry> _filtered = new();

    public MainViewModel()
    {
        // LoadFinances must run before Refresh, since Refresh only reads Finances.
        LoadFinances();
        Refresh();
    }

    /// <summary>
    /// Builds the entries: each sale of each project as income with its net profit, each tool,
    /// fixed cost and machine of the workshop as expense.
    /// </summary>
    private void LoadFinances()
    {
        foreach (var project in DataService.Projects)
        {
            foreach (var sale in project.Sales)
            {
                // Shipping revenue is part of revenue, e.g. 12.50 × 3 + 4.90 = 42.40.
                decimal revenue = sale.SoldPrice * sale.QuantitySold + sale.ShippingRevenue;
                // The fee profile is matched on exact platform name; with no match, fees are 0.
                var profile = DataService.CurrentWorkshop?.FeeProfiles.FirstOrDefault(p => p.PlatformName == sale.Platform);
                // Only fees marked as selected by default count, each computed on the full revenue
                // including shipping.
                decimal fees = profile?.Fees.Where(f => f.IsDefaultSelected).Sum(f => DialogSaleViewModel.CalculateFee(f, revenue)) ?? 0m;
                // E.g. 42.40 revenue − 3.20 fees − 4.90 shipping − 1.00 packaging = 33.30 net.
                decimal net = revenue - fees - sale.ShippingCost - sale.PackagingCost;
                // Amount is the net figure, so monthly income totals are already after fees and
                // costs. Type is not set here; IsIncome treats every Type other than "Ausgabe" as
                // income.
                Finances.Add(new GroupedSaleTransactionEntry
                {
                    Date = sale.Date,
                    Category = TaxCategory.Income_Sales,
                    Description = $"{project.ProjectName} – {sale.VariantName} ({sale.QuantitySold}×, {sale.Platform})",
                    Amount = net,
                    NetProfit = net,
                    TotalFees = fees,
                    SaleData = sale,
                    ProjectData = project
                });
            }
        }

        var workshop = DataService.CurrentWorkshop;
        // Without a workshop there are no expense entries.
        if (workshop == null) return;
        foreach (var inv in workshop.Tools.Concat(workshop.GeneralInvestments))
            Finances.Add(Expense(inv.Date, inv.TaxCategory, inv.Name, inv.Cost, inv.ReceiptPath));
        // Machines with zero or negative acquisition cost are skipped; tools and general
        // investments are added whatever their cost.
        foreach (var machine in workshop.MachinePool.Where(m => m.AcquisitionCost > 0))
            Finances.Add(Expense(machine.BuyDate, TaxCategory.Expense_Machines, machine.Name, machine.AcquisitionCost, machine.ReceiptPath));
    }

    private static TransactionEntry Expense(DateTime date, TaxCategory category, string description, decimal amount, string receiptPath) =>
        new() { Type = "Ausgabe", Date = date, Category = category, Description = description, Amount = amount, ReceiptPath = receiptPath ?? "" };

    /// <summary>
    /// Exact, case-sensitive comparison.
    /// </summary>
    private static bool IsIncome(TransactionEntry entry) => entry.Type != "Ausgabe";

    /// <summary>
    /// Totals of the month (all its entries), then the list: the month's entries that match the
    /// search, cut into pages; the page number is kept within 1..TotalFinancePages.
    /// </summary>
    private void Refresh()
    {
        // Month totals use all of the month's entries, before category filter and search.
        var month = Finances.Where(e => e.Date.Year == TargetDate.Year && e.Date.Month == TargetDate.Month).OrderBy(e => e.Date).ToList();
        MonthlyIncome = month.Where(IsIncome).Sum(e => e.Amount);
        MonthlyExpense = month.Where(e => !IsIncome(e)).Sum(e => e.Amount);
        MonthlyProfit = MonthlyIncome - MonthlyExpense;
        ProfitColor = MonthlyProfit < 0 ? "#FF7675" : "#00B894";
        // TargetDate is the 1st, so AddMonths(1) is the 1st of the next month; e.g. for March,
        // every entry before 1 April counts, including all earlier months and any time of day on
        // 31 March.
        CurrentDepositTotal = Finances.Where(e => e.Date < TargetDate.AddMonths(1)).Sum(e => IsIncome(e) ? e.Amount : -e.Amount);

        _filtered = month.Where(MatchesSearch).ToList();
        // With no matches this still gives one page, e.g. (0 + 19) / 20 = 0, raised to 1.
        TotalFinancePages = Math.Max(1, (_filtered.Count + FinancePageSize - 1) / FinancePageSize);
        // Pulls the page back into range when a narrower search leaves fewer pages.
        CurrentFinancePage = Math.Clamp(CurrentFinancePage, 1, TotalFinancePages);
        // Page 3 skips 40 entries and shows entries 41 to 60.
        PagedFinances = _filtered.Skip((CurrentFinancePage - 1) * FinancePageSize).Take(FinancePageSize).ToList();
    }

    /// <summary>
    /// An entry matches when one of the terms is found (any case) in the target's fields: general =
    /// description, category, platform, variant, note and customer; customer = billing and shipping
    /// address of a sale; account = the category it is booked to, or a sale's platform.
    /// </summary>
    private bool MatchesSearch(TransactionEntry entry)
    {
        // The category filter applies even when no search terms are set.
        if (FilterCategory != "ALL" && entry.Category.ToString() != FilterCategory) return false;
        if (FinanceSearchTerms.Count == 0) return true;
        var sale = (entry as GroupedSaleTransactionEntry)?.SaleData;
        // Customer fields come only from sales, so expense entries never match a customer search.
        string[] fields = CurrentFinanceTargetType switch
        {
            "CUSTOMER" => new[] { sale?.CustomerAddress, sale?.ShippingAddress },
            "ACCOUNT" => new[] { entry.CategoryString, entry.Category.ToString(), sale?.Platform },
            _ => new[] { entry.Description, entry.CategoryString, sale?.Platform, sale?.VariantName, sale?.Note, sale?.CustomerAddress }
        };
        // A null field never matches; matching ignores case.
        return FinanceSearchTerms.Any(term => fields.Any(f => f?.Contains(term, StringComparison.OrdinalIgnoreCase) == true));
    }

    // Ein anderer Monat beginnt auf Seite 1, ohne die Analyse des vorigen Monats
    partial void OnTargetDateChanged(DateTime value) { CurrentFinancePage = 1; StatusMessage = ""; IsAnalysisVisible = false; Refresh(); }

    [RelayCommand]
    private void PrevMonth() => TargetDate = TargetDate.AddMonths(-1);

    [RelayCommand]
    private void NextMonth() => TargetDate = TargetDate.AddMonths(1);

    /// <summary>
    /// Starts at page 1 so results are not hidden on a page beyond the new page count.
    /// </summary>
    [RelayCommand]
    private void FinanceSearch() { CurrentFinancePage = 1; Refresh(); OnPropertyChanged(nameof(IsFinanceSearchActive)); }

    /// <summary>
    /// Uses CurrentFinancePage as set from outside; Refresh clamps it.
    /// </summary>
    [RelayCommand]
    private void GoToFinancePage() => Refresh();

    /// <summary>Opens the entry's receipt with the system's opener.</summary>
    [RelayCommand]
    private void OpenReceipt(TransactionEntry entry)
    {
        // A null entry is ignored the same way as one without a receipt.
        if (entry?.HasReceipt != true) return;
        try
        {
            // With shell execute the path opens in the application the system associates with it.
            Process.Start(new ProcessStartInfo(entry.ReceiptPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failure is reported in StatusMessage instead of propagating.
            StatusMessage = string.Format(GetRes("Fmt_Msg_Finances_ReceiptFail", "Beleg konnte nicht geöffnet werden: {0}"), ex.Message);
        }
    }

    [RelayCommand]
    private void CloseAnalysis() => IsAnalysisVisible = false;

    /// <summary>
    /// Hands the listed entries of the month (all pages, search applied) to the analysis service
    /// and shows its summary: totals, income and expense by category, best and worst products.
    /// </summary>
    public async Task AnalyzeCurrentFinancePeriodAsync()
    {
        // Uses all filtered entries of the month, not only the current page; expense entries have
        // no project name and get an empty string.
        var entries = _filtered.Select(e => new AnalysisEntry(IsIncome(e), e.CategoryString,
            (e as GroupedSaleTransactionEntry)?.ProjectData?.ProjectName ?? "", e.Amount));
        var result = await PeriodAnalysisClient.AnalyzeAsync(entries);

        var sb = new StringBuilder();
        // Currency format follows the current culture.
        sb.AppendLine($"{Str_HTML_Summ_Income}: {result.Income:C}   {Str_HTML_Summ_Expense}: {result.Expense:C}   {Str_HTML_Summ_Balance}: {result.Profit:C}");
        sb.AppendLine();
        sb.AppendLine(GetRes("Str_Finances_Analysis_IncomeByCat", "Einnahmen nach Kategorie:"));
        foreach (var pair in result.IncomeByCategory) sb.AppendLine($"   {pair.Key}: {pair.Value:C}");
        sb.AppendLine(GetRes("Str_Finances_Analysis_ExpenseByCat", "Ausgaben nach Kategorie:"));
        foreach (var pair in result.ExpenseByCategory) sb.AppendLine($"   {pair.Key}: {pair.Value:C}");
        // TrimEnd removes the trailing line break from the last category line.
        AnalysisSummary = $"{GetRes("Str_Finances_Analysis_Title", "Analyse")} {CurrentMonth}\n\n{sb.ToString().TrimEnd()}";

        TopProducts = result.BestProducts.Select(p => ToTopFlop(p, "🏆")).ToList();
        FlopProducts = result.WorstProducts.Select(p => ToTopFlop(p, "📉")).ToList();
        IsAnalysisVisible = true;
    }

    /// <summary>
    /// Negative product values are shown in the same red as a negative monthly profit.
    /// </summary>
    private static TopFlopEntry ToTopFlop(KeyValuePair<string, decimal> product, string icon) => new()
    {
        Name = product.Key,
        Icon = icon,
        NetProfit = product.Value,
        ValueColor = Brush.Parse(product.Value < 0 ? "#FF7675" : "#00B894")
    };

    /// <summary>
    /// Falls back when there is no application, the key is missing or the resource is not a string.
    /// </summary>
    private static string GetRes(string key, string fallback)
        => Avalonia.Application.Current?.Resources.TryGetValue(key, out var val) == true && val is string s ? s : fallback;

    // Texte für Meldungen und Export (aus den Ressourcen, deutsche Rückfallwerte)
    public string Str_Btn_AccLedger_AiReport => GetRes("Str_Btn_AccLedger_AiReport", "📊 Analyse");
    public string Str_Msg_AccLedger_NoBook => GetRes("Str_Msg_AccLedger_NoBook", "Keine Buchungen in diesem Monat – nichts zu exportieren.");
    public string Str_Txt_Fin_BookTitle => GetRes("Str_Txt_Fin_BookTitle", "Kassenbuch");
    public string Str_Export_Fin_IncomeSummary => GetRes("Str_Export_Fin_IncomeSummary", "Einnahmen gesamt");
    public string Str_Export_Fin_ExpenseSummary => GetRes("Str_Export_Fin_ExpenseSummary", "Ausgaben gesamt");
    public string Str_Export_Fin_BalanceSummary => GetRes("Str_Export_Fin_BalanceSummary", "Gewinn / Verlust");
    public string Str_Fin_Income => GetRes("Str_Fin_Income", "Einnahme");
    public string Str_Fin_Expense => GetRes("Str_Fin_Expense", "Ausgabe");
    public string Str_Ex_BookTxt => GetRes("Str_Ex_BookTxt", "📄 Exportieren");
    public string Str_Doc_Fin_Excel => GetRes("Str_Doc_Fin_Excel", "Excel-Tabelle (HTML)");
    public string Str_Doc_Fin_Text => GetRes("Str_Doc_Fin_Text", "Textdatei");
    public string Str_Doc_Fin_Pdf => GetRes("Str_Doc_Fin_Pdf", "PDF-Dokument");
    public string Str_HTML_Fin_Title => GetRes("Str_HTML_Fin_Title", "Kassenbuch");
    public string Str_HTML_Fin_Subtitle => GetRes("Str_HTML_Fin_Subtitle", "Einnahmen und Ausgaben") + " – " + CurrentMonth;
    public string Str_HTML_Col_No => GetRes("Str_HTML_Col_No", "Nr.");
    public string Str_HTML_Col_Date => GetRes("Str_HTML_Col_Date", "Datum");
    public string Str_HTML_Col_Class => GetRes("Str_HTML_Col_Class", "Art");
    public string Str_HTML_Col_Desc => GetRes("Str_HTML_Col_Desc", "Beschreibung");
    public string Str_HTML_Col_Amount => GetRes("Str_HTML_Col_Amount", "Betrag");
    public string Str_HTML_Item_Fin_Dep => GetRes("Str_HTML_Item_Fin_Dep", "Bestand zum Monatsende");
    public string Str_HTML_Summ_Income => GetRes("Str_HTML_Summ_Income", "Einnahmen");
    public string Str_HTML_Summ_Expense => GetRes("Str_HTML_Summ_Expense", "Ausgaben");
    public string Str_HTML_Summ_Balance => GetRes("Str_HTML_Summ_Balance", "Gewinn / Verlust");
    public string Str_HTML_Footer => GetRes("Str_HTML_Footer", "Erstellt mit MakersApp");
    public string Str_HTML_Sign_Treas => GetRes("Str_HTML_Sign_Treas", "Ort, Datum");
    public string Str_HTML_Sign_Pres => GetRes("Str_HTML_Sign_Pres", "Unterschrift");
    public string Str_Export_TotalSum => GetRes("Str_Export_TotalSum", "Summe");
    public string Fmt_Msg_AccLedger_ExportFail => GetRes("Fmt_Msg_AccLedger_ExportFail", "Export fehlgeschlagen: {0}");
}
