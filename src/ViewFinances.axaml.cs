/*
 * Code-behind for a monthly finance ledger view. Its buttons forward to commands on a
 * MainViewModel that the constructor sets as DataContext, and most of them then restyle the
 * analysis buttons to match the current search state. Clicking an entry swaps the main window's
 * content area to an editor or a workshop view. Export builds a plain-text report for the target
 * month, or passes the entries and totals to LedgerDataExporter when the chosen path ends in .xls
 * or .pdf. FindMainWindow supplies the window used both for navigation and for the save picker.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text; 
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace MakersApp
{
    public partial class ViewFinances : UserControl
    {
        public ViewFinances()
        {
            InitializeComponent();
            // The view creates its own view model instead of inheriting one, so VM is non-null
            // unless DataContext is replaced later; every handler still checks.
            this.DataContext = new MainViewModel();
        }

        /// <summary>
        /// Yields null whenever DataContext holds something other than a MainViewModel, which turns
        /// the handlers into no-ops.
        /// </summary>
        private MainViewModel? VM => DataContext as MainViewModel;

        /// <summary>
        /// The analysis buttons are restyled after the command runs, so they follow whatever
        /// IsFinanceSearchActive value the command leaves.
        /// </summary>
        private void BtnPrevMonth_Click(object? sender, RoutedEventArgs e) { if (VM != null) { VM.PrevMonthCommand.Execute(null); UpdateAnalyzeButtonState(); } }
        private void BtnNextMonth_Click(object? sender, RoutedEventArgs e) { if (VM != null) { VM.NextMonthCommand.Execute(null); UpdateAnalyzeButtonState(); } }
        
        private void BtnSearch_Click(object? sender, RoutedEventArgs e) 
        { 
            if (VM != null) 
            { 
                // Index -1 (nothing selected) or any index above 2 falls back to "ALL".
                VM.CurrentFinanceTargetType = CmbTargetType.SelectedIndex switch
                {
                    0 => "ALL",
                    1 => "CUSTOMER",
                    2 => "ACCOUNT",
                    _ => "ALL"
                };
                VM.FinanceSearchKeyword = TxtKeyword.Text ?? ""; 
                // Cleared first so terms from the previous search do not pile up.
                VM.FinanceSearchTerms.Clear();
                // Splits on '|' and ','; for example "wood, paint||glue" gives "wood", "paint" and
                // "glue", because the empty piece between the two bars is dropped after trimming.
                // Empty text gives no terms.
                foreach (var part in VM.FinanceSearchKeyword.Split(new[] { '|', ',' }))
                {
                    var trimmed = part.Trim();
                    if (!string.IsNullOrEmpty(trimmed)) VM.FinanceSearchTerms.Add(trimmed);
                }
                // Every search target resets the category filter to "ALL".
                if (VM.CurrentFinanceTargetType == "CUSTOMER") VM.FilterCategory = "ALL";
                else if (VM.CurrentFinanceTargetType == "ACCOUNT") VM.FilterCategory = "ALL";
                // The main window has no category picker, so a general search covers all categories.
                else VM.FilterCategory = "ALL";
                // The search command runs only after the target, keyword, terms and category are
                // all set.
                VM.FinanceSearchCommand.Execute(null); UpdateAnalyzeButtonState();
            } 
        }

        private void BtnGoFinancePage_Click(object? sender, RoutedEventArgs e) 
        { 
            if (VM != null) 
            { 
                VM.GoToFinancePageCommand.Execute(null); 
                // Returns to the top of the entry list after a page jump.
                FinanceListScroller.ScrollToHome();
            } 
        }

        private void BtnOpenReceipt_Click(object? sender, RoutedEventArgs e) 
        { 
            // Only buttons whose Tag is bound to an entry open a receipt; the click stops here so
            // the row button around it does not open the entry as well.
            if (sender is Button { Tag: TransactionEntry entry } && VM != null) VM.OpenReceiptCommand.Execute(entry); 
            // Handled is set even when the sender has no entry Tag or VM is null.
            e.Handled = true;
        }

        /// <summary>
        /// Opens the source of the clicked entry: a sale's project in the editor, an expense in the
        /// workshop.
        /// </summary>
        private void BtnTransaction_Click(object? sender, RoutedEventArgs e)
        {
            // The entry comes from the button's DataContext, unlike the receipt button, which uses
            // Tag. If FindMainWindow returns a window that is not a MainWindow, nothing happens.
            if (sender is not Button { DataContext: TransactionEntry entry } || FindMainWindow() is not MainWindow main) return;
            // Only a grouped sale with non-null ProjectData opens the editor; every other entry,
            // including a grouped sale without a project, opens the workshop.
            if (entry is GroupedSaleTransactionEntry { ProjectData: { } project })
            {
                // The shared current project is set before the editor is built around the same
                // project.
                DataService.CurrentProject = project;
                main.MainContentArea.Content = new ViewEditor(project);
            }
            else main.MainContentArea.Content = new ViewWorkshop();
        }
        
        private async void BtnAnalyzePeriod_Click(object? sender, RoutedEventArgs e) 
        { 
            if (VM != null) await VM.AnalyzeCurrentFinancePeriodAsync(); 
        }

        /// <summary>
        /// Both branches set the same Content; only the colours differ: solid blue with white text
        /// while a search is active, pale blue with blue text otherwise. With VM null, no button is
        /// touched.
        /// </summary>
        public void UpdateAnalyzeButtonState() 
        { 
            // Restyles the analysis button of each dashboard card.
            foreach (var analyzeBtn in new[] { BtnAnalyzeIncome, BtnAnalyzeExpense, BtnAnalyzeProfit }) 
            {
                if (VM != null) 
                {
                    if (VM.IsFinanceSearchActive) 
                    { 
                        analyzeBtn.Content = VM.Str_Btn_AccLedger_AiReport; 
                        analyzeBtn.Background = new SolidColorBrush(Avalonia.Media.Color.FromRgb(52, 152, 219)); 
                        analyzeBtn.Foreground = Brushes.White; 
                    }
                    else 
                    { 
                        analyzeBtn.Content = VM.Str_Btn_AccLedger_AiReport; 
                        analyzeBtn.Background = new SolidColorBrush(Avalonia.Media.Color.FromRgb(239, 246, 255)); 
                        analyzeBtn.Foreground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(37, 99, 235)); 
                    }
                }
            } 
        }

        private async void BtnExportPeriod_Click(object? sender, RoutedEventArgs e) 
        { 
            if (VM == null) return; 
            // Matches on both month and year of TargetDate, so the same month of another year is
            // excluded; entries are sorted oldest first.
            var items = VM.Finances.Where(x => x.Date.Month == VM.TargetDate.Month && x.Date.Year == VM.TargetDate.Year).OrderBy(x => x.Date).ToList(); 
            // An empty month only sets a status message, and no file picker is shown.
            if (items.Count == 0) VM.StatusMessage = VM.Str_Msg_AccLedger_NoBook;
            else 
            { 
                // The text report is built before the picker but is written only when the chosen
                // path ends in neither .xls nor .pdf; :C formats amounts as currency in the
                // current culture.
                var sb = new StringBuilder(); 
                sb.AppendLine($"=== [{VM.Str_Txt_Fin_BookTitle}] {VM.CurMonthStr} ==="); 
                sb.AppendLine($"📅 {VM.Str_Export_Fin_IncomeSummary} : {VM.MonthlyIncome:C}"); 
                sb.AppendLine($"📅 {VM.Str_Export_Fin_ExpenseSummary} : {VM.MonthlyExpense:C}"); 
                sb.AppendLine($"📅 {VM.Str_Export_Fin_BalanceSummary} : {VM.MonthlyProfit:C}");
                sb.AppendLine("-----------------------------------------------------------------------"); 
                foreach (var entry in items) 
                {
                    // Only an exact "Einnahme" is labelled income; any other Type is labelled
                    // expense.
                    string category = entry.Type == "Einnahme" ? VM.Str_Fin_Income : VM.Str_Fin_Expense;
                    // While search terms exist, each line also carries the entry's category
                    // string.
                    if (VM.FinanceSearchTerms.Any()) sb.AppendLine($"[{entry.DateString}] [{category}] [{entry.CategoryString}] {entry.Description} : {entry.Amount:C}");
                    else sb.AppendLine($"[{entry.DateString}] [{category}] {entry.Description} : {entry.Amount:C}");
                }
                sb.AppendLine("=======================================================================");
                
                var mainWindow = FindMainWindow();
                // The ?? fallback covers a top level that is not a Window.
                var picked = await (mainWindow ?? TopLevel.GetTopLevel(this))!.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                { 
                    Title = VM.Str_Ex_BookTxt, 
                    SuggestedFileName = $"{VM.CurMonthStr}_{VM.Str_Txt_Fin_BookTitle}.txt", 
                    FileTypeChoices = new List<FilePickerFileType> 
                    { 
                        new FilePickerFileType(VM.Str_Doc_Fin_Excel) { Patterns = new List<string> { "*.xls" } }, 
                        new FilePickerFileType(VM.Str_Doc_Fin_Text) { Patterns = new List<string> { "*.txt" } }, 
                        new FilePickerFileType(VM.Str_Doc_Fin_Pdf) { Patterns = new List<string> { "*.pdf" } } 
                    }
                });
                // A cancelled picker, or an item without a local path, gives null, and nothing is
                // written.
                var file = picked?.TryGetLocalPath();
                if (file != null) 
                {
                    // Any exception from writing is shown as a status message built from the
                    // format string.
                    try 
                    { 
                        // The format follows the path's ending, not the file type picked, and the
                        // check is case-sensitive, so ".XLS" gets the text report. The .xls branch
                        // writes the exporter's HTML string, while the PDF exporter writes the
                        // file itself; neither uses the text report.
                        if (file.EndsWith(".xls")) File.WriteAllText(file, LedgerDataExporter.GenerateLedgerExcelHtml(items, VM.CurrentDepositTotal, VM.MonthlyIncome, VM.MonthlyExpense, VM.MonthlyProfit, VM.Str_HTML_Fin_Title, VM.Str_HTML_Fin_Subtitle, VM.Str_HTML_Col_No, VM.Str_HTML_Col_Date, VM.Str_HTML_Col_Class, VM.Str_HTML_Col_Desc, VM.Str_HTML_Col_Amount, VM.Str_HTML_Item_Fin_Dep, VM.Str_HTML_Summ_Income, VM.Str_HTML_Summ_Expense, VM.Str_HTML_Summ_Balance, VM.Str_Fin_Income, VM.Str_Fin_Expense, VM.Str_HTML_Footer, VM.Str_HTML_Sign_Treas, VM.Str_HTML_Sign_Pres, VM.Str_Export_TotalSum));
                        else if (file.EndsWith(".pdf")) LedgerDataExporter.GenerateLedgerPdf(file, items, VM.CurrentDepositTotal, VM.MonthlyIncome, VM.MonthlyExpense, VM.MonthlyProfit, VM.Str_HTML_Fin_Title, VM.Str_HTML_Fin_Subtitle, VM.Str_HTML_Col_No, VM.Str_HTML_Col_Date, VM.Str_HTML_Col_Class, VM.Str_HTML_Col_Desc, VM.Str_HTML_Col_Amount, VM.Str_HTML_Item_Fin_Dep, VM.Str_HTML_Summ_Income, VM.Str_HTML_Summ_Expense, VM.Str_HTML_Summ_Balance, VM.Str_Fin_Income, VM.Str_Fin_Expense, VM.Str_HTML_Footer, VM.Str_HTML_Sign_Treas, VM.Str_HTML_Sign_Pres, VM.Str_Export_TotalSum);
                        else File.WriteAllText(file, sb.ToString());
                    } 
                    catch (Exception ex) { VM.StatusMessage = string.Format(VM.Fmt_Msg_AccLedger_ExportFail, ex.Message); }
                }
            }
        }

        /// <summary>
        /// Climbs the owner chain to the first MainWindow; if none
        /// is found it returns this control's top-level window, or null when the control is not in
        /// a window.
        /// </summary>
        private Window? FindMainWindow() {
            // Starts from this control's own top level and then follows Owner links upward.
            var window = TopLevel.GetTopLevel(this) as Window;
            while (window != null) {
                if (window is MainWindow) return window;
                window = window.Owner as Window;
            }
            // Reached when no owner in the chain is a MainWindow, including when there is no
            // window at all.
            return TopLevel.GetTopLevel(this) as Window;
        }
    }
}
