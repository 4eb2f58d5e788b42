/*
 * These headless Avalonia and plain xUnit tests drive the sale booking dialog through a ViewEditor
 * and then check the project data, the saved project XML, the lifetime sales count, the stock
 * refund and the printing path. They also build invoice and cost-report PDFs with PdfExportService
 * and search the text extracted from them. The helpers share global state in DataService and
 * AppState, and the tests change flags such as InvoicePromptAfterSave and ShowPrintDialog and then
 * set them back at the end. Each UI step is followed by Dispatcher.UIThread.RunJobs so that queued
 * bindings and handlers finish before the asserts run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MakersApp.ViewModels;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace MakersApp.Tests;

/// <summary>Sale dialog arithmetic, invoice and cost-report PDFs, printing.</summary>
public class SalesTests
{
    /// <summary>
    /// Registers the fee profile in the current workshop's global FeeProfiles list, so every caller
    /// must remove it again afterwards, as the fee test does at its end.
    /// </summary>
    private static FeeProfile Platform(string name, params FeeItem[] fees)
    {
        var profile = new FeeProfile { PlatformName = name };
        foreach (var fee in fees) profile.Fees.Add(fee);
        DataService.CurrentWorkshop.FeeProfiles.Add(profile);
        return profile;
    }

    /// <summary>Text of all pages: the PDF writes its text WinAnsi-encoded into the content streams.</summary>
    internal static string PdfText(string path)
    {
        // Import mode gives read access to the page content streams without changing the file.
        var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var text = new StringBuilder();
        foreach (var page in doc.Pages)
            for (int i = 0; i < page.Contents.Elements.Count; i++)
                text.Append(Encoding.Latin1.GetString(page.Contents.Elements.GetDictionary(i).Stream.UnfilteredValue));
        // WinAnsi stores € as byte 0x80, which Latin1 turns into U+0080, so that char is mapped
        // back to €. PDF string literals escape their parentheses, so "\(3\)" becomes "(3)" and
        // matches the invoice assertion.
        return text.ToString().Replace('\u0080', '€').Replace("\\(", "(").Replace("\\)", ")");
    }

    /// <summary>
    /// Builds a project with one variant and one material linked to the global name "Testholz", and
    /// adds it to DataService.Projects so that saving and the sale list can find it. When a
    /// MainWindow is passed in, the editor goes into its MainContentArea so that window-level
    /// controls such as the freemium counter can be checked.
    /// </summary>
    private static (Window Window, ViewEditor Editor, ProjectData Project) OpenEditor(MainWindow main = null)
    {
        var project = new ProjectData { ProjectName = "Testhaus" };
        project.Variants.Add(new ProjectVariant { Name = "Original" });
        project.Variants[0].Materials.Add(new MaterialPosition { Name = "Testholz", Quantity = 2, BasePriceFromInventory = 4m, LinkedGlobalMaterialName = "Testholz" });
        DataService.Projects.Add(project);
        var editor = new ViewEditor(project);
        // Uses 1400×900 so the editor's layout has room for the sale cards that the card-button
        // helper looks up.
        Window window = main ?? new Window { Content = editor, Width = 1400, Height = 900 };
        if (main != null) main.FindControl<ContentControl>("MainContentArea").Content = editor;
        window.Show();
        // Runs the queued dispatcher work so the editor is laid out and bound before the test
        // finds controls in it.
        Dispatcher.UIThread.RunJobs();
        return (window, editor, project);
    }

    private static void Click(Control button)
    {
        // Raising the routed Click event runs the button's handlers without pointer input, and
        // RunJobs then flushes whatever those handlers queued.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Opens the sale overlay, fills in quantity, total paid and customer address, and awaits
    /// BookCommand. It returns the dialog's SaleData, which is the same object that gets added to
    /// project.Sales.
    /// </summary>
    private static async Task<SaleEntry> BookAsync(ViewEditor editor, string quantity, string customerPays)
    {
        Click(editor.FindControl<Button>("btnBookSale"));
        var vm = editor.FindControl<DialogSale>("OverlaySale").ViewModel;
        vm.QuantityText = quantity;
        vm.TotalRevenueText = customerPays;
        vm.CustomerAddress = "Erika Muster";
        await vm.BookCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        return vm.SaleData;
    }

    /// <summary>Buttons of the sale's card: invoice, edit, delete.</summary>
    private static Button[] CardButtons(ViewEditor editor, int index)
    {
        var list = editor.FindControl<ItemsControl>("listSales");
        // ContainerFromIndex needs the list to have realised its containers, which the earlier
        // RunJobs calls make sure of; the buttons come back in visual-tree order.
        return list.ContainerFromIndex(index).GetVisualDescendants().OfType<Button>().ToArray();
    }

    [AvaloniaFact]
    public async Task Book_AddsSaleToProjectSavesItAndCountsIt()
    {
        // With the prompt on, booking is expected to open the invoice preview overlay, which is
        // asserted further down.
        DataService.CurrentSettings.InvoicePromptAfterSave = true;
        var (window, editor, project) = OpenEditor(new MainWindow());
        // Read before booking because the lifetime count carries over from earlier tests.
        int before = FreemiumGuard.GetLifetimeSalesCount();

        var sale = await BookAsync(editor, "2", "60");

        Assert.Same(sale, Assert.Single(project.Sales));
        Assert.Equal(2, sale.QuantitySold);
        // SoldPrice is per piece: 60 paid for 2 pieces gives 30.
        Assert.Equal(30m, sale.SoldPrice);
        Assert.Equal(project.Id, sale.DesignerGUID);
        // The saved file at DataFolder/Projects/<Id>.xml must already hold the customer address,
        // which shows that booking saves the project.
        Assert.Contains("Erika Muster", File.ReadAllText(Path.Combine(DataService.DataFolder, "Projects", project.Id + ".xml")));
        Assert.Equal(before + 1, FreemiumGuard.GetLifetimeSalesCount());
        Assert.True(editor.FindControl<DialogInvoicePreview>("OverlayInvoicePreview").IsVisible);
        // The counter reads "<count>/2", with the new lifetime count in front of the fixed 2.
        Assert.Equal($"{before + 1}/2", window.FindControl<TextBlock>("txtFreemiumSalesCount").Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Book_WithoutKeepingTheDesign_RenamesAndRebuildsVariantsFromTiles()
    {
        var (window, editor, project) = OpenEditor();
        Click(editor.FindControl<Button>("btnBookSale"));
        var dialog = editor.FindControl<DialogSale>("OverlaySale");
        // Unchecking the keep-in-designer option makes booking rename the project and rebuild its
        // variants.
        dialog.FindControl<CheckBox>("ChkKeepInDesigner").IsChecked = false;
        dialog.ViewModel.TotalRevenueText = "20";
        await dialog.ViewModel.BookCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        // The booked design keeps its old name, and the project carries on under the name with "
        // (2)" added.
        Assert.Equal("Testhaus (2)", project.ProjectName);
        var material = Assert.Single(project.Variants[0].Materials);
        // The rebuilt material keeps its name and quantity of 2, and its Yield is 1.
        Assert.Equal(("Testholz", 2m, 1m), (material.Name, material.Quantity, material.Yield));
        // The link to the global material is cleared; a null link and an empty one both count as
        // cleared.
        Assert.Equal("", material.LinkedGlobalMaterialName ?? "");

        var variant = project.Variants[0];
        variant.ExpandedWorkStepMaterials.Add(new MaterialPosition { Name = "Leim" });
        variant.ExpandedWorkStepMaterials.Add(new MaterialPosition { Name = "Öl" });
        // The cache must show the added work-step materials in the order they were added.
        Assert.Equal(new[] { "Leim", "Öl" }, variant.ExpandedWorkStepMaterialsCache.Select(m => m.Name));
        window.Close();
    }

    [AvaloniaFact]
    public async Task EditFromCard_ChangesThatSale()
    {
        DataService.CurrentSettings.InvoicePromptAfterSave = false;
        var (window, editor, project) = OpenEditor();
        var sale = await BookAsync(editor, "1", "20");
        Assert.Contains("Erika Muster", File.ReadAllText(Path.Combine(DataService.DataFolder, "Projects", project.Id + ".xml")));

        // The card's second button is its edit button.
        Click(CardButtons(editor, 0)[1]);
        var vm = editor.FindControl<DialogSale>("OverlaySale").ViewModel;
        Assert.Equal("Erika Muster", vm.CustomerAddress);
        // The comma is replaced so the assertion holds whichever decimal separator the current
        // culture uses.
        Assert.Equal("20.00", vm.TotalRevenueText.Replace(',', '.'));
        vm.QuantityText = "4";
        vm.TotalRevenueText = "80";
        await vm.BookCommand.ExecuteAsync(null);

        // Editing changes the existing SaleEntry in place and adds no second sale.
        Assert.Same(sale, Assert.Single(project.Sales));
        Assert.Equal(4, sale.QuantitySold);
        // 80 paid for 4 pieces gives 20 per piece.
        Assert.Equal(20m, sale.SoldPrice);
        window.Close();
        DataService.CurrentSettings.InvoicePromptAfterSave = true;
    }

    [AvaloniaFact]
    public async Task DeleteFromCard_RemovesSaleAndRefundsLinkedStock()
    {
        DataService.CurrentSettings.InvoicePromptAfterSave = false;
        // The stock item has the same name as the editor project's linked material, so booking and
        // deleting act on this stock.
        var wood = new GlobalMaterial { Name = "Testholz", InStock = 10m };
        DataService.CurrentWorkshop.MaterialInventory.Add(wood);
        var (window, editor, project) = OpenEditor();
        await BookAsync(editor, "3", "90");
        // The per-piece deduction is read from the material itself, so the test does not depend on
        // its yield arithmetic.
        decimal perPiece = project.Variants[0].Materials[0].GetGlobalStockDeduction(wood);

        // The card's third button is its delete button, which opens a confirm overlay and does not
        // delete straight away.
        Click(CardButtons(editor, 0)[2]);
        var confirm = editor.FindControl<DialogConfirm>("OverlayConfirm");
        Assert.True(confirm.IsVisible);
        var confirmButton = confirm.FindControl<Button>("BtnConfirm");
        // Runs the confirm command directly, and the short delay lets its asynchronous work finish
        // before the queue is flushed.
        confirmButton.Command.Execute(confirmButton.CommandParameter);
        await Task.Delay(50);
        Dispatcher.UIThread.RunJobs();

        Assert.Empty(project.Sales);
        // Expects InStock to end at 10 plus three pieces' worth of deduction.
        Assert.Equal(10m + 3 * perPiece, wood.InStock);
        // After the sale is removed, the saved project XML must hold no SaleEntry element.
        Assert.DoesNotContain("<SaleEntry>", File.ReadAllText(Path.Combine(DataService.DataFolder, "Projects", project.Id + ".xml")));
        // Takes the stock item out of the shared workshop inventory so it cannot affect other
        // tests.
        DataService.CurrentWorkshop.MaterialInventory.Remove(wood);
        window.Close();
        DataService.CurrentSettings.InvoicePromptAfterSave = true;
    }

    [AvaloniaFact]
    public async Task PrintFromPreview_SendsPdfToPrintHost_MissingFileShowsError()
    {
        DataService.CurrentSettings.InvoicePromptAfterSave = false;
        DataService.CurrentSettings.ShowPrintDialog = false;
        DataService.CurrentSettings.CompanyProfile.CompanyName = "Druckerei Test";
        var (window, editor, project) = OpenEditor();
        var sale = await BookAsync(editor, "1", "15");
        bool finished = false;
        // The renderer callback sets the flag once a FinishedNotification event arrives, and |=
        // keeps it true after that.
        AppState.Renderer.AddWithCallBack(e => finished |= e.EventIdent == "FinishedNotification");
        Directory.CreateDirectory(AppState.Renderer.SpoolFolder);
        // Lists the spool files from before printing, so that only the file this print adds is
        // checked.
        var spooledBefore = Directory.GetFiles(AppState.Renderer.SpoolFolder);

        Click(CardButtons(editor, 0)[0]);
        var preview = editor.FindControl<DialogInvoicePreview>("OverlayInvoicePreview");
        Assert.True(preview.IsVisible);
        // With ShowPrintDialog turned off, printing goes straight to the renderer's spool folder.
        Click(preview.FindControl<Button>("btnPrint"));

        Assert.True(finished);
        // Exactly one new spooled file must appear, and its text must include the company name set
        // above.
        var spooled = Assert.Single(Directory.GetFiles(AppState.Renderer.SpoolFolder).Except(spooledBefore));
        Assert.Contains("Druckerei Test", PdfText(spooled));
        // The temporary print folder is expected to be gone once the print has finished.
        Assert.False(Directory.Exists(AppState.ActiveTempPrintDir));
        // The one owned window is the print-started message, which is closed so the next count
        // starts from zero.
        Assert.Single(window.OwnedWindows).Close(); // "Druck gestartet"

        // Points the invoice at a file that does not exist, so the second print attempt must fail
        // and show the error box.
        sale.InvoicePath = Path.Combine(TestAppBuilder.ConfigHome, "fehlt.pdf");
        Click(preview.FindControl<Button>("btnPrint"));
        var box = Assert.Single(window.OwnedWindows);
        Assert.Equal(Avalonia.Application.Current!.Resources["Str_Editor_ErrPrintTitle"], box.Title);
        box.Close();
        window.Close();
        DataService.CurrentSettings.ShowPrintDialog = true;
        DataService.CurrentSettings.InvoicePromptAfterSave = true;
    }

    [Fact]
    public void Dialog_ProfitAndMargin_FollowInputsFeesAndCalcMode()
    {
        // The second fee is a fixed 1.00 that adds VAT and is not selected by default, so the
        // first totals leave it out.
        var platform = Platform("TestMarkt", new FeeItem { Name = "Provision", Percent = 10m, AddVat = false },
            new FeeItem { Name = "Zahlung", Fixed = 1m, AddVat = true, IsDefaultSelected = false });
        var project = new ProjectData();
        project.Variants.Add(new ProjectVariant { Name = "Eiche" });
        var vm = new DialogSaleViewModel();
        // 5 is passed as the cost per piece, which gives the 2 × 5 = 10 production cost in the
        // profit figures.
        vm.Setup(null, 5m, project, "Eiche");
        vm.SelectedPlatformName = "TestMarkt";
        vm.QuantityText = "2";
        vm.TotalRevenueText = "50";
        // The two decimal separators are mixed on purpose, which shows that the dialog reads both
        // "4,50" and "1.50" as amounts.
        vm.ShipInText = "4,50";
        vm.PackagingCostText = "1.50";

        // 50 − 10 % Provision − Versand 4,50 − Verpackung 1,50 − 2 × 5 Herstellkosten = 29
        Assert.Equal(29m, vm.FinalProfit);
        // 22.75 is the same as (50 − 4.50) ÷ 2.
        Assert.Equal(22.75m, vm.FinalSinglePrice);
        // 29 profit on 50 revenue is 58 %.
        Assert.Contains("58", vm.MarginText);
        // The fee's IsDefaultSelected = false leaves its toggle off.
        Assert.False(vm.FeeToggles[1].IsSelected);

        vm.FeeToggles[1].IsSelected = true;
        Assert.Equal(27.81m, vm.FinalProfit); // 1,00 fest + 19 % MwSt.

        // Stückpreis: 2 × 50 + 4,50 Versand = 104,50; 10 % = 10,45
        vm.CalcModeIndex = 1;
        // 104.50 − 10.45 − 1.19 − 4.50 − 1.50 − 10 = 76.86 in calc mode 1.
        Assert.Equal(104.50m - 10.45m - 1.19m - 4.50m - 1.50m - 10m, vm.FinalProfit);
        // In this mode the entered 50 is the single price itself.
        Assert.Equal(50m, vm.FinalSinglePrice);
        // Undoes the global registration done by Platform.
        DataService.CurrentWorkshop.FeeProfiles.Remove(platform);
    }

    [AvaloniaFact]
    public async Task Dialog_RefusesNonNumber()
    {
        var vm = new DialogSaleViewModel();
        vm.Setup(null, 0m, new ProjectData(), "Original");
        bool booked = false;
        // OnBook fires only for a booking that succeeds, so the flag shows whether the text was
        // accepted.
        vm.OnBook += (s, e) => booked = true;
        vm.TotalRevenueText = "zwölf";
        var book = vm.BookCommand.ExecuteAsync(null);
        // Checked before the await: while the rejected command is still running, the save button
        // shows the check-inputs text.
        Assert.Equal(Avalonia.Application.Current!.Resources["Str_Global_CheckInputs"], vm.SaveButtonText);
        await book;
        Assert.False(booked);
        // A rejected input leaves SaleData unset.
        Assert.Null(vm.SaleData);

        vm.TotalRevenueText = "12";
        // Once a valid number is entered, the same view model books, so the earlier failure left
        // no blocking state behind.
        await vm.BookCommand.ExecuteAsync(null);
        Assert.True(booked);
        Assert.Equal(12m, vm.SaleData.SoldPrice);
    }

    [Fact]
    public void InvoicePdf_HoldsSellerCustomerItemQuantityAndTotal()
    {
        var settings = new AppSettings();
        settings.CompanyProfile.CompanyName = "Holzwerk Berger";
        settings.CompanyProfile.CompanyAddress = "Ahornweg 3\n12345 Waldstadt";
        var project = new ProjectData { ProjectName = "Vogelhaus" };
        var sale = new SaleEntry { VariantName = "Eiche", QuantitySold = 3, SoldPrice = 12.50m, ShippingRevenue = 4.90m };
        string path = Path.Combine(TestAppBuilder.ConfigHome, "rechnung.pdf");

        // The true flag after the path together with the sale makes an invoice, while the cost
        // report below passes false and null.
        PdfExportService.GenerateProjectPdf(project, settings, path, true, sale, "Erika Muster\nLindenstr. 1", "", "Danke!", "", true);

        string text = PdfText(path);
        // Line total 3 × 12.50 = 37.50, and adding shipping of 4.90 gives 42.40. The amounts are
        // formatted with "C" so the test matches the current culture's currency format.
        foreach (var expected in new[] { "Holzwerk Berger", "Ahornweg 3", "Erika Muster", "Vogelhaus", "Eiche", "(3)",
                     12.50m.ToString("C"), 37.50m.ToString("C"), 42.40m.ToString("C"), "Danke!", sale.InvoiceNumber })
            Assert.Contains(expected, text);
    }

    [Fact]
    public void CostReportPdf_HoldsMaterialsStepsAndTotals()
    {
        var project = new ProjectData { ProjectName = "Regal" };
        var variant = new ProjectVariant { Name = "Kiefer" };
        variant.Materials.Add(new MaterialPosition { Name = "Leimholz", Quantity = 2, BasePriceFromInventory = 8m });
        variant.WorkSteps.Add(new WorkStep { Description = "Zuschnitt", Minutes = 20, CachedCost = 10m });
        project.Variants.Add(new ProjectVariant { Name = "Buche" });
        project.Variants.Add(variant);
        // The active variant picks which variant the report covers, so the first variant must not
        // appear in the text.
        project.LastActiveVariantId = variant.Id;
        string path = Path.Combine(TestAppBuilder.ConfigHome, "kosten.pdf");

        PdfExportService.GenerateProjectPdf(project, new AppSettings(), path, false, null, "", "", "", "", true);

        string text = PdfText(path);
        // The material total is read from the model, and the steps add their CachedCost of 10 to
        // give the grand total.
        decimal materials = variant.Materials[0].TotalRowCost;
        foreach (var expected in new[] { "Regal", "Kiefer", "Leimholz", "Zuschnitt", "20 Min.", materials.ToString("C"),
                     (materials + 10m).ToString("C") })
            Assert.Contains(expected, text);
        Assert.DoesNotContain("Buche", text);
    }
}
