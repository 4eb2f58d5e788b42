/*
 * Exercises the workshop screen on its own inside a plain window: its four tabs, the tiles and
 * table layouts, the add, edit and delete dialogs, and the workshop.xml file on disk. Data is
 * seeded straight into the shared DataService.CurrentWorkshop before the view opens, and each item
 * gets a random name suffix so leftovers from other tests cannot collide. After each UI action the
 * helpers flush the dispatcher so that newly created item containers exist before they are
 * searched. Several tests then read workshop.xml to prove that each change was saved at once. The
 * last three tests drive the dialog view models directly to check input validation.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MakersApp.ViewModels;
using Xunit;

namespace MakersApp.Tests;

/// <summary>Workshop screen (stock materials, machines, tools, fixed costs), its dialogs and storage.</summary>
public class WorkshopTests
{
    /// <summary>
    /// DataService.DataFolder sits under the temporary config home set up for the test run, so this
    /// file belongs to the tests.
    /// </summary>
    private static string WorkshopFile => Path.Combine(DataService.DataFolder, "workshop.xml");
    /// <summary>
    /// Adds a space and the first six hex digits of a new Guid, so repeated runs and shared state
    /// never produce duplicate names.
    /// </summary>
    private static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..6];

    private static (Window window, ViewWorkshop view) Show()
    {
        var view = new ViewWorkshop();
        var window = new Window { Width = 1280, Height = 800, Content = view };
        window.Show();
        // Runs pending dispatcher work so layout and bindings are applied before any control is
        // searched.
        Dispatcher.UIThread.RunJobs();
        return (window, view);
    }

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Reads the bound ItemsSource instead of the generated containers, so it sees the list's
    /// current contents even when they are not rendered.
    /// </summary>
    private static object[] Items(ViewWorkshop view, string list) =>
        ((IEnumerable)view.FindControl<ItemsControl>(list)!.ItemsSource!).Cast<object>().ToArray();

    // The round add button sits in the same toolbar as the page's tiles/list switch
    private static Button AddButton(ViewWorkshop view, string toggleName) =>
        view.FindControl<Button>(toggleName)!.FindLogicalAncestorOfType<StackPanel>()!.Children.OfType<Button>().First();

    /// <summary>
    /// Both the tile and table templates can hold a control for the same item. Filtering on class,
    /// DataContext and effective visibility picks the one in the layout currently shown.
    /// </summary>
    private static T Find<T>(ViewWorkshop view, object item, string cssClass) where T : Control
    {
        Dispatcher.UIThread.RunJobs();
        return view.GetVisualDescendants().OfType<T>().First(c => c.Classes.Contains(cssClass) && c.DataContext == item && c.IsEffectivelyVisible);
    }

    /// <summary>
    /// Tab indices as used here are 1 for machines, 2 for tools and 3 for fixed costs.
    /// </summary>
    private static void ShowTab(ViewWorkshop view, int index)
    {
        view.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = index;
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Saves and reloads before the view opens, so the screen shows instances read back from
    /// workshop.xml.
    /// </summary>
    [AvaloniaFact]
    public void Open_ShowsStoredItemsInTheirTabs_AsTilesOrTable()
    {
        var machine = new Machine { Name = Unique("Fräse"), PowerWatts = 750, ElectricityPrice = 0.3245m, AcquisitionCost = 1200m };
        var tool = new Investment { Name = Unique("Hobel"), Cost = 49.9m, TaxCategory = TaxCategory.Expense_Tools };
        var fixedCost = new Investment { Name = Unique("Miete"), Cost = 450m };
        var material = new GlobalMaterial { Name = Unique("Sperrholz"), Category = MaterialCategory.Plate, ContentInput = "2500*1250", Unit = "Stk", PackagePrice = 30m, InStock = 4m };
        DataService.CurrentWorkshop.MachinePool.Add(machine);
        DataService.CurrentWorkshop.Tools.Add(tool);
        DataService.CurrentWorkshop.GeneralInvestments.Add(fixedCost);
        DataService.CurrentWorkshop.MaterialInventory.Add(material);
        DataService.SaveWorkshop();
        DataService.Load(); // wie nach einem Neustart

        var (window, view) = Show();
        // After reloading, the items are new instances, so they are matched by name. The
        // four-decimal electricity price must survive the round trip.
        var storedMachine = Items(view, "listMachinesTable").OfType<Machine>().Single(m => m.Name == machine.Name);
        Assert.Equal(0.3245m, storedMachine.ElectricityPrice);
        Assert.Contains(Items(view, "listTools").OfType<Investment>(), i => i.Name == tool.Name && i.TaxCategory == TaxCategory.Expense_Tools);
        Assert.Contains(Items(view, "listGeneral").OfType<Investment>(), i => i.Name == fixedCost.Name);
        Assert.Contains(Items(view, "listMaterialsGrid").OfType<GlobalMaterial>(), m => m.Name == material.Name);

        // Maschinen starten als Tabelle; die Zeile zeigt Datum und Kosten wie der Builder sie formatiert
        ShowTab(view, 1);
        var row = Find<Button>(view, storedMachine, "ListRowBtn");
        var texts = row.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        // "C" and the date pattern format in the current culture, just as the row's own formatting
        // does.
        Assert.Contains(1200m.ToString("C"), texts);
        Assert.Contains(storedMachine.BuyDate.ToString("dd.MM.yyyy"), texts);

        // The toggle switches the machine tab from the table to the tiles scroller, and the tiles
        // list must hold the same instance.
        Click(view.FindControl<Button>("btnToggleTilesMachine")!);
        Assert.True(view.FindControl<ScrollViewer>("scrollGridMachine")!.IsVisible);
        Assert.False(view.FindControl<Grid>("gridListMachine")!.IsVisible);
        Assert.Contains(Items(view, "listMachines").OfType<Machine>(), m => m == storedMachine);
        window.Close();
    }

    [AvaloniaFact]
    public void StockMaterials_Filter_AddAndEditThroughMaterialDialog_DeleteAfterConfirm()
    {
        var plate = new GlobalMaterial { Name = Unique("MDF"), Category = MaterialCategory.Plate, ContentInput = "1000*500", Unit = "Stk" };
        var fluid = new GlobalMaterial { Name = Unique("Leim"), Category = MaterialCategory.Fluid, ContentInput = "500", Unit = "ml" };
        DataService.CurrentWorkshop.MaterialInventory.Add(plate);
        DataService.CurrentWorkshop.MaterialInventory.Add(fluid);
        var (window, view) = Show();

        // The filter pills are found by their Tag, which holds a resource key rather than a
        // caption.
        var fluidsPill = view.GetVisualDescendants().OfType<RadioButton>().First(r => (string)r.Tag! == "Str_Workshop_Filter_Fluids");
        fluidsPill.IsChecked = true;
        var shown = Items(view, "listMaterialsTable").OfType<GlobalMaterial>().ToList();
        Assert.Contains(fluid, shown);
        Assert.All(shown, m => Assert.Equal(MaterialCategory.Fluid, m.Category));
        view.GetVisualDescendants().OfType<RadioButton>().First(r => (string)r.Tag! == "Str_Workshop_Filter_All").IsChecked = true;
        Assert.Contains(plate, Items(view, "listMaterialsGrid"));

        // Neu über den Materialdialog im Werkstatt-Modus
        var dialog = view.FindControl<DialogMaterial>("OverlayMaterial")!;
        Click(AddButton(view, "btnToggleTiles"));
        Assert.True(dialog.IsVisible);
        string name = Unique("Schrauben");
        dialog.FormViewModel.Name = name;
        dialog.FormViewModel.StockDim1 = "1";
        // The price is typed with a decimal comma.
        dialog.FormViewModel.InputPrice = "4,50";
        dialog.FormViewModel.StockCount = "120";
        // The save handler is called directly, with null sender and arguments.
        dialog.BtnSave_Click(null, null);
        var added = DataService.CurrentWorkshop.MaterialInventory.Single(m => m.Name == name);
        Assert.Equal(120m, added.InStock);
        Assert.False(dialog.IsVisible);
        // The name is already in the file, so saving the dialog writes the workshop straight away.
        Assert.Contains(name, File.ReadAllText(WorkshopFile));

        // Bearbeiten: dieselbe Instanz wird geändert, nichts wird doppelt angelegt
        int count = DataService.CurrentWorkshop.MaterialInventory.Count;
        // Clicking a tile opens the dialog on the existing instance, so saving edits that object
        // and the count stays the same.
        Click(Find<Button>(view, added, "GoldenTile"));
        Assert.Same(added, dialog.FormViewModel.EditingGlobalMaterial);
        dialog.FormViewModel.StockCount = "100";
        dialog.BtnSave_Click(null, null);
        Assert.Equal(100m, added.InStock);
        Assert.Equal(count, DataService.CurrentWorkshop.MaterialInventory.Count);

        // Löschen nach Rückfrage
        Click(Find<Button>(view, plate, "IconDelete"));
        var confirm = view.FindControl<DialogConfirm>("OverlayConfirm")!;
        Assert.True(confirm.IsVisible);
        // The confirmation message names the material being deleted.
        Assert.Contains(plate.Name, confirm.ViewModel.Message);
        confirm.ViewModel.ConfirmCommand.Execute(null);
        Assert.DoesNotContain(plate, DataService.CurrentWorkshop.MaterialInventory);
        Assert.DoesNotContain(plate, Items(view, "listMaterialsGrid"));
        // After confirming, the item is gone from the collection, from the view and from the saved
        // file.
        Assert.DoesNotContain(plate.Name, File.ReadAllText(WorkshopFile));
        window.Close();
    }

    [AvaloniaFact]
    public void Machines_AddWithIconsAndLinks_Edit_DeleteAfterConfirm()
    {
        var other = new Machine { Name = Unique("Kappsäge") };
        DataService.CurrentWorkshop.MachinePool.Add(other);
        var (window, view) = Show();
        ShowTab(view, 1);

        var dialog = view.FindControl<DialogMachine>("OverlayMachine")!;
        Click(AddButton(view, "btnToggleTilesMachine"));
        Assert.True(dialog.IsVisible);
        var vm = dialog.ViewModel;
        string name = Unique("Laser");
        vm.Name = name;
        vm.PowerText = "40";
        // A four-decimal price with a comma must be stored exactly as 0.3245.
        vm.PriceText = "0,3245";
        vm.AcquisitionCostText = "350";
        vm.ReceiptNumber = "R-17";
        // Tätigkeiten und verknüpfte Maschinen sind Schalter im Dialog
        var linkChip = dialog.FindControl<WrapPanel>("panelLinked")!.Children.OfType<Avalonia.Controls.Primitives.ToggleButton>().First(t => (string)t.Content! == other.Name);
        linkChip.IsChecked = true;
        vm.SaveCommand.Execute(null);

        var machine = DataService.CurrentWorkshop.MachinePool.Single(m => m.Name == name);
        Assert.Equal(40, machine.PowerWatts);
        Assert.Equal(0.3245m, machine.ElectricityPrice);
        Assert.Equal(350m, machine.AcquisitionCost);
        Assert.Equal("R-17", machine.ReceiptNumber);
        // The gear icon is expected among the supported icons even though the test selects none.
        Assert.Contains("⚙️", machine.SupportedIcons);
        Assert.Equal(new[] { other.Name }, machine.LinkedMachineNames);
        Assert.False(dialog.IsVisible);
        Assert.Contains(name, File.ReadAllText(WorkshopFile));

        // Bearbeiten über die Tabellenzeile
        Click(Find<Button>(view, machine, "ListRowBtn"));
        Assert.Same(machine, vm.EditingMachine);
        vm.PowerText = "45";
        vm.SaveCommand.Execute(null);
        Assert.Equal(45, machine.PowerWatts);
        // Editing only the power must leave the four-decimal price as it was.
        Assert.Equal(0.3245m, machine.ElectricityPrice);

        Click(Find<Button>(view, machine, "IconDelete"));
        // The delete icon sits inside the clickable row, but it must open only the confirmation
        // and not the edit dialog.
        Assert.False(dialog.IsVisible);
        view.FindControl<DialogConfirm>("OverlayConfirm")!.ViewModel.ConfirmCommand.Execute(null);
        Assert.DoesNotContain(machine, DataService.CurrentWorkshop.MachinePool);
        Assert.DoesNotContain(name, File.ReadAllText(WorkshopFile));
        window.Close();
    }

    [AvaloniaFact]
    public void ToolsAndFixedCosts_AddEditDelete_WithTheirTaxCategory()
    {
        var (window, view) = Show();
        var dialog = view.FindControl<DialogInvestment>("OverlayInvestment")!;

        // Adding from the tools tab must file the item under Tools with Expense_Tools. The
        // fixed-costs tab files it under GeneralInvestments with Expense_Operating.
        ShowTab(view, 2);
        Click(AddButton(view, "btnToggleTilesTool"));
        string toolName = Unique("Oberfräse");
        dialog.ViewModel.Name = toolName;
        dialog.ViewModel.CostText = "89,90";
        dialog.ViewModel.SaveCommand.Execute(null);
        var tool = DataService.CurrentWorkshop.Tools.Single(t => t.Name == toolName);
        Assert.Equal(89.90m, tool.Cost);
        Assert.Equal(TaxCategory.Expense_Tools, tool.TaxCategory);
        Assert.Contains(tool, Items(view, "listTools"));

        ShowTab(view, 3);
        Click(AddButton(view, "btnToggleTilesGen"));
        string rentName = Unique("Werkstattmiete");
        dialog.ViewModel.Name = rentName;
        dialog.ViewModel.CostText = "450";
        dialog.ViewModel.SaveCommand.Execute(null);
        var rent = DataService.CurrentWorkshop.GeneralInvestments.Single(t => t.Name == rentName);
        Assert.Equal(TaxCategory.Expense_Operating, rent.TaxCategory);
        Assert.DoesNotContain(rent, DataService.CurrentWorkshop.Tools);

        // Bearbeiten über die Zeile der Fixkosten
        Click(Find<Button>(view, rent, "ListRowBtn"));
        // Replacing '.' with ',' lets the check pass whichever decimal separator the culture
        // formats with.
        Assert.Equal("450,00", dialog.ViewModel.CostText.Replace('.', ','));
        dialog.ViewModel.CostText = "480";
        dialog.ViewModel.SaveCommand.Execute(null);
        Assert.Equal(480m, rent.Cost);
        Assert.Contains("480", File.ReadAllText(WorkshopFile));

        // Der Löschknopf in der Kachel öffnet nicht zusätzlich den Bearbeiten-Dialog
        Click(view.FindControl<Button>("btnToggleTilesGen")!);
        Click(Find<Button>(view, rent, "IconDelete"));
        Assert.False(dialog.IsVisible);
        view.FindControl<DialogConfirm>("OverlayConfirm")!.ViewModel.ConfirmCommand.Execute(null);
        Assert.DoesNotContain(rent, DataService.CurrentWorkshop.GeneralInvestments);
        // Deleting the fixed cost leaves the tool in its own list.
        Assert.Contains(tool, DataService.CurrentWorkshop.Tools);
        window.Close();
    }

    [AvaloniaFact]
    public void MachineInput_RefusesNonNumbersAndNegatives_AndKeepsThePricePrecision()
    {
        var vm = new DialogMachineViewModel();
        // If saved stays null, OnSave was never raised, meaning validation blocked the save.
        Machine saved = null;
        vm.OnSave += (s, m) => saved = m;
        vm.SetupNew();
        vm.Name = "Bohrer";
        vm.PowerText = "abc";
        vm.PriceText = "-0,2";
        vm.AcquisitionCostText = "-5";
        vm.SaveCommand.Execute(null);
        Assert.True(vm.IsPowerError);
        Assert.True(vm.IsPriceError);
        Assert.True(vm.IsAcquisitionCostError);
        Assert.True(vm.IsSaveError);
        Assert.Null(saved);

        // Unverändert gespeichert bleibt ein Strompreis mit vier Stellen erhalten
        var machine = new Machine { Name = "Drucker", ElectricityPrice = 0.3245m };
        var edit = new DialogMachineViewModel();
        edit.SetupEdit(machine);
        edit.SaveCommand.Execute(null);
        Assert.Equal(0.3245m, machine.ElectricityPrice);
    }

    [AvaloniaFact]
    public void InvestmentInput_RefusesTextAndZero_AcceptsArithmetic()
    {
        var vm = new DialogInvestmentViewModel();
        (Investment Item, bool IsTool) saved = default;
        vm.OnSave += (s, r) => saved = r;
        // The flag given to SetupNew comes back as IsTool in the saved tuple.
        vm.SetupNew(true);
        vm.Name = "Schleifpapier";
        vm.CostText = "abc";
        vm.SaveCommand.Execute(null);
        Assert.True(vm.IsCostError);
        Assert.Null(saved.Item);

        var second = new DialogInvestmentViewModel();
        second.OnSave += (s, r) => saved = r;
        second.SetupNew(false);
        second.Name = "Software";
        // A cost of zero is refused in the same way as text.
        second.CostText = "0";
        second.SaveCommand.Execute(null);
        Assert.True(second.IsCostError);

        var third = new DialogInvestmentViewModel();
        third.OnSave += (s, r) => saved = r;
        third.SetupNew(true);
        third.Name = "Schleifpapier";
        // The cost field evaluates arithmetic with decimal commas, so 2 × 4.95 gives 9.90.
        third.CostText = "2*4,95";
        third.SaveCommand.Execute(null);
        Assert.Equal(9.90m, saved.Item.Cost);
        Assert.True(saved.IsTool);
    }

    [AvaloniaFact]
    public void ClosingTheOverlayDuringARequest_CountsAsNo()
    {
        var first = new Investment { Name = Unique("Zwinge") };
        var second = new Investment { Name = Unique("Feile") };
        DataService.CurrentWorkshop.Tools.Add(first);
        DataService.CurrentWorkshop.Tools.Add(second);
        var (window, view) = Show();
        ShowTab(view, 2);

        Click(Find<Button>(view, first, "IconDelete"));
        // A click on the window background at (5, 5), outside the dialog, closes the overlay while
        // the delete request is open.
        window.MouseDown(new Avalonia.Point(5, 5), MouseButton.Left); // auf den Hintergrund
        window.MouseUp(new Avalonia.Point(5, 5), MouseButton.Left);
        Assert.False(view.FindControl<Grid>("OverlayContainer")!.IsVisible);

        // Confirming the second delete removes only that tool. The first tool stays, so the
        // dismissed request was treated as a no and not carried over.
        Click(Find<Button>(view, second, "IconDelete"));
        view.FindControl<DialogConfirm>("OverlayConfirm")!.ViewModel.ConfirmCommand.Execute(null);
        Assert.DoesNotContain(second, DataService.CurrentWorkshop.Tools);
        Assert.Contains(first, DataService.CurrentWorkshop.Tools);
        window.Close();
    }
}
