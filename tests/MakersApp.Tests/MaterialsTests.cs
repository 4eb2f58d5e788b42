/*
 * Exercises the material dialog in two modes. In project mode, saving raises OnSaveProject for a
 * new position and OnUpdateProject for an edited one; in workshop mode, OnSaveGlobal hands out an
 * inventory item. Most tests show the dialog in a window, open it with OpenForProject or
 * SetupGlobal, and walk the preset catalogue through the FormViewModel's commands. They then press
 * buttons or call the dialog's handlers directly and read the form, the preview text or the object
 * handed out. Own templates and favourites persist through DataService settings, and the last
 * tests check the unit parser, the name heuristic and the shipped catalogue file on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using MakersApp.Core;
using MakersApp.ViewModels;
using Xunit;

namespace MakersApp.Tests;

/// <summary>The material dialog as the editor and the workshop open it, its catalogue, heuristics, units and preview.</summary>
public class MaterialsTests
{
    /// <summary>
    /// Showing the dialog in a window creates its named controls and bindings before any form value
    /// is read.
    /// </summary>
    private static (Window, DialogMaterial) Host()
    {
        var dialog = new DialogMaterial();
        var window = new Window { Content = dialog, Width = 1300, Height = 900 };
        window.Show();
        return (window, dialog);
    }

    /// <summary>
    /// Finds a node by ID anywhere in the catalogue tree, including inside folders not yet opened;
    /// First throws when the ID is absent.
    /// </summary>
    private static PresetItem Find(MaterialFormViewModel vm, string id) =>
        PresetEngineV2.Flatten(vm.CatalogueItems).First(i => i.ID == id);

    private static void Click(DialogMaterial d, string name) =>
        d.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The info line sits inside the nested preview control, so it is found through that control's
    /// own name scope.
    /// </summary>
    private static string PreviewText(DialogMaterial d) =>
        d.FindControl<Dialog.MaterialVisualizerControl>("Visualizer")!.FindControl<TextBlock>("lblSimulatorInfo")!.Text;

    /// <summary>
    /// Fills stock size, piece size and quantity as text, the same strings the form fields would
    /// hold.
    /// </summary>
    private static void SetPlate(MaterialFormViewModel vm, string s1, string s2, string u1, string u2, string qty)
    {
        vm.StockDim1 = s1; vm.StockDim2 = s2; vm.UsageDim1 = u1; vm.UsageDim2 = u2; vm.QuantityInput = qty;
    }

    [AvaloniaFact]
    public void Project_AddPresetThenEditAndUpdate()
    {
        var (window, d) = Host();
        var vm = d.FormViewModel;
        // Recording both events lets the test tell a new position from an edited one.
        MaterialPosition saved = null, updated = null;
        d.OnSaveProject += (s, p) => saved = p;
        d.OnUpdateProject += (s, p) => updated = p;

        // Null opens the dialog for a new position. The category tile is opened before the preset,
        // as a user would; picking the 9 mm variant fills the name and category.
        d.OpenForProject(null);
        vm.OpenTileCommand.Execute(Find(vm, "CAT:Holz & Plattenwerkstoffe"));
        vm.OpenTileCommand.Execute(Find(vm, "Birke_Multiplex@9"));
        Assert.True(vm.IsInputVisible);
        Assert.Equal("Birke Multiplex 9 mm", d.FindControl<TextBox>("txtName")!.Text);
        Assert.Equal(MaterialCategory.Plate, vm.SelectedCategory);
        SetPlate(vm, "1000", "500", "300", "200", "10");
        // Price is entered with a decimal comma.
        vm.InputPrice = "12,50";
        Click(d, "btnSave");

        Assert.NotNull(saved);
        Assert.Equal(15.00m, saved.TotalRowCost); // 10 × 0,06 m² von 0,5 m² × 12,50
        Assert.Null(updated);

        // Reopening with the saved position loads its sizes back into the form. Saving then
        // updates that same object instead of raising OnSaveProject, and doubling the quantity to
        // 20 doubles the cost to 30.00.
        d.OpenForProject(saved);
        Assert.Equal("300", vm.UsageDim1);
        Assert.Equal("1000", vm.StockDim1);
        vm.QuantityInput = "20";
        Click(d, "btnSave");
        Assert.Same(saved, updated);
        Assert.Equal(30.00m, saved.TotalRowCost);
        window.Close();
    }

    [AvaloniaFact]
    public void TypedName_HeuristicPicksCategoryAndUnit()
    {
        var (window, d) = Host();
        var vm = d.FormViewModel;
        d.OpenForProject(null);
        // CUSTOM_BASE opens a free entry, so category and unit come only from what the heuristic
        // makes of the typed name.
        vm.OpenTileCommand.Execute(Find(vm, "CUSTOM_BASE"));
        var txtName = d.FindControl<TextBox>("txtName")!;

        // RunJobs runs any dispatcher work the text change queued before category and unit are
        // read.
        txtName.Text = "Sperrholzplatte";
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(0, vm.CategoryIndex);
        Assert.Equal("Platte(n)", d.FindControl<TextBox>("txtUnit")!.Text);

        txtName.Text = "Epoxidharz";
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(MaterialCategory.Fluid, vm.SelectedCategory);
        Assert.Equal("ml", vm.Unit);
        window.Close();
    }

    [AvaloniaFact]
    public void StockItem_PrefillsFromInventoryAndLinks()
    {
        // Added to the shared workshop and removed at the end of the test, so other tests'
        // catalogues do not list it. ContentInput holds the sheet size as length*width.
        var gm = new GlobalMaterial { Name = "Lager-MDF", Category = MaterialCategory.Plate, ContentInput = "1000*500", PackagePrice = 20m, InStock = 4, Unit = "Platte(n)" };
        DataService.CurrentWorkshop.MaterialInventory.Add(gm);
        var (window, d) = Host();
        var vm = d.FormViewModel;
        MaterialPosition saved = null;
        d.OnSaveProject += (s, p) => saved = p;

        d.OpenForProject(null);
        // Every inventory item carries the ID STOCKITEM, so the name picks this one. Opening it
        // fills the price and splits the content into the two stock sizes.
        vm.OpenTileCommand.Execute(PresetEngineV2.Flatten(vm.CatalogueItems).First(i => i.ID == "STOCKITEM" && i.Name == "Lager-MDF"));
        // The price text follows the current culture's decimal separator, so the comma is
        // normalised before comparing.
        Assert.Equal("20.00", vm.InputPrice.Replace(',', '.'));
        Assert.Equal("1000", vm.StockDim1);
        Assert.Equal("500", vm.StockDim2);
        vm.UsageDim1 = "500"; vm.UsageDim2 = "250";
        Click(d, "btnSave");

        Assert.Equal("Lager-MDF", saved.LinkedGlobalMaterialName);
        Assert.Equal(20m, saved.OriginalPackagePrice);
        // Worked deduction: a 500 × 250 piece is 125,000 of a 1000 × 500 = 500,000 sheet, so this
        // save uses 0.25 of a stocked sheet.
        Assert.Equal(0.25m, saved.GetGlobalStockDeduction(gm));
        DataService.CurrentWorkshop.MaterialInventory.Remove(gm);
        window.Close();
    }

    [AvaloniaFact]
    public void Visualizer_CountsPiecesPerSheetRotationAndOversize()
    {
        var (window, d) = Host();
        var vm = d.FormViewModel;
        d.OpenForProject(null);
        vm.OpenTileCommand.Execute(Find(vm, "Birke_Multiplex@9"));

        SetPlate(vm, "1000", "500", "300", "200", "10");
        // The dialog's key handler is called with nulls to refresh the preview without keyboard
        // input.
        d.Input_KeyUp(null, null);
        // 1000 / 300 = 3 across and 500 / 200 = 2 down give 6 pieces per sheet, so 10 pieces need
        // 2 sheets.
        Assert.Equal("Zeigt 10 Teile auf 2 Original-Größen verteilt.", PreviewText(d));

        // fits only rotated: one piece per sheet, not three shrunk ones on one sheet
        SetPlate(vm, "500", "1000", "600", "300", "3");
        d.Input_KeyUp(null, null);
        // Unrotated, the 600 wide piece is wider than the 500 sheet. Turned to 300 × 600 it fits
        // once (500 / 300 = 1, 1000 / 600 = 1), so 3 pieces take 3 sheets.
        Assert.Equal("Zeigt 3 Teile auf 3 Original-Größen verteilt.", PreviewText(d));

        // larger than the sheet either way: one (clamped) piece per sheet
        SetPlate(vm, "1000", "500", "1200", "600", "10");
        d.Input_KeyUp(null, null);
        Assert.Equal("Zeigt 10 Teile auf 10 Original-Größen verteilt.", PreviewText(d));

        // stock count caps the pieces shown at what the sheets hold
        SetPlate(vm, "1000", "500", "300", "200", "10");
        vm.StockCount = "1";
        d.Input_KeyUp(null, null);
        // With one sheet in stock, the preview stops at that sheet's 6 pieces although 10 were
        // asked for.
        Assert.Equal("Zeigt 6 Teile auf 1 Original-Größen verteilt.", PreviewText(d));
        window.Close();
    }

    [AvaloniaFact]
    public void Catalogue_FavouriteHiddenAndOwnTemplatesSurviveReload()
    {
        var (window, d) = Host();
        var vm = d.FormViewModel;
        d.OpenForProject(null);
        // Favourite and hidden flags are set by ID here and checked only after the reload below.
        vm.ToggleFavoriteCommand.Execute(Find(vm, "MDF_Roh@19"));
        vm.ToggleVisibilityCommand.Execute(Find(vm, "CAT:Metalle"));

        // own folder, own entry in it, saved as template
        vm.OpenTileCommand.Execute(Find(vm, "CUSTOM_ROOT"));
        vm.NewEntryName = "Reste";
        // Both handlers take the new name from NewEntryName and are called directly with nulls.
        d.BtnAddFolder_Click(null, null);
        // The opened own folder is expected to offer an add button tile.
        vm.OpenTileCommand.Execute(vm.CatalogueItems.First(i => i.ShortName == "Reste"));
        Assert.Contains(vm.CatalogueItems, i => i.IsAddButton);
        vm.NewEntryName = "Eichenbrett";
        d.BtnAddEntry_Click(null, null);
        vm.InputPrice = "8";
        Click(d, "btnSaveTemplate");

        // Settings are written, read back through Load and the dialog reopened, so the checks that
        // follow see stored data.
        DataService.SaveSettings();
        DataService.Load();
        d.OpenForProject(null);
        Assert.True(Find(vm, "MDF_Roh@19").IsFavorite);
        Assert.Contains(vm.CatalogueItems, i => i.ID == "MDF_Roh@19"); // Favoriten stehen oben
        Assert.DoesNotContain(vm.CatalogueItems, i => i.ID == "CAT:Metalle");
        var own = PresetEngineV2.Flatten(vm.CatalogueItems).First(i => i.Name == "Eichenbrett");
        Assert.Equal("Reste", own.Parent.ShortName);
        Assert.Equal(8m, own.PackagePrice);

        // edit the own entry, then delete its folder
        vm.EditCustomCommand.Execute(own);
        // After EditCustomCommand, saving the template again must change the stored preset; the
        // Single check rules out a second copy with the same name.
        vm.InputPrice = "9";
        Click(d, "btnSaveTemplate");
        Assert.Single(DataService.CurrentSettings.CustomPresets, c => c.Name == "Eichenbrett" && c.PackagePrice == 9m);
        // Deleting the folder also removes the own entry inside it.
        vm.DeleteCustomCommand.Execute(PresetEngineV2.Flatten(vm.CatalogueItems).First(i => i.ShortName == "Reste"));
        Assert.DoesNotContain(DataService.CurrentSettings.CustomPresets, c => c.Name == "Eichenbrett" || c.Name == "Reste");
        window.Close();
    }

    [AvaloniaFact]
    public void Workshop_AddThenEditStockMaterial()
    {
        var (window, d) = Host();
        var vm = d.FormViewModel;
        GlobalMaterial handed = null;
        d.OnSaveGlobal += (s, m) => handed = m;

        // Null opens workshop mode for a new inventory item, where the stock category is not
        // offered.
        d.SetupGlobal(null);
        Assert.DoesNotContain(vm.CatalogueItems, i => i.ID == "CAT:STOCK");
        vm.OpenTileCommand.Execute(Find(vm, "Birke_Multiplex@18"));
        vm.InputPrice = "45,90";
        vm.StockCount = "3";
        Click(d, "btnSave");
        Assert.Equal("Birke Multiplex 18 mm", handed.Name);
        Assert.Equal(MaterialCategory.Plate, handed.Category);
        Assert.Equal("2500*1250", handed.ContentInput);
        // UsableContent is the product of the two sheet sizes: 2500 × 1250 = 3,125,000.
        Assert.Equal(3125000m, handed.UsableContent);
        Assert.Equal(45.90m, handed.PackagePrice);
        Assert.Equal(3m, handed.InStock);

        var first = handed;
        // Passing the existing item edits it: its sizes reload into the form, and saving hands
        // back the same instance with the new stock count.
        d.SetupGlobal(first);
        Assert.Equal("1250", vm.StockDim2);
        vm.StockCount = "5";
        Click(d, "btnSave");
        Assert.Same(first, handed);
        Assert.Equal(5m, first.InStock);
        window.Close();
    }

    [AvaloniaFact]
    public void Imperial_LabelsAndParsingInInches()
    {
        // CurrentSystem is static and shared by all tests, so the finally block sets it back to
        // metric even when an assertion fails.
        UnitEngine.CurrentSystem = UnitEngine.UnitSystemType.Imperial;
        try
        {
            var (window, d) = Host();
            var vm = d.FormViewModel;
            d.OpenForProject(null);
            vm.OpenTileCommand.Execute(Find(vm, "Birke_Multiplex@9"));
            Assert.Equal("Länge (in)", vm.StockDim1Label);
            // In imperial units the same preset shows a stock length of 96, and the heuristic's
            // default unit for a plate becomes inches.
            Assert.Equal("96", vm.StockDim1);
            Assert.Equal(3.5m, UnitSystem.ParseMath("3 1/2"));
            Assert.Equal("in", MaterialHeuristic.Analyze("Sperrholzplatte").DefaultUnit);
            window.Close();
        }
        finally { UnitEngine.CurrentSystem = UnitEngine.UnitSystemType.Metric; }
    }

    [AvaloniaFact]
    public void Save_RefusedForEmptyNameOrUnparsableSize()
    {
        var (window, d) = Host();
        var vm = d.FormViewModel;
        int events = 0;
        d.OnSaveProject += (s, p) => events++;
        d.OpenForProject(null);
        vm.OpenTileCommand.Execute(Find(vm, "Birke_Multiplex@9"));

        // Both saves are expected to be refused without raising OnSaveProject, each with its own
        // validation message prefix.
        d.FindControl<TextBox>("txtName")!.Text = "";
        Click(d, "btnSave");
        Assert.Equal(0, events);
        Assert.StartsWith("Pflichtfeld!", vm.ValidationMessage);

        d.FindControl<TextBox>("txtName")!.Text = "Platte";
        vm.StockDim1 = "abc";
        Click(d, "btnSave");
        Assert.Equal(0, events);
        Assert.StartsWith("Ungültige Größe:", vm.ValidationMessage);
        window.Close();
    }

    [Fact]
    public void ParseMath_ExpressionsFractionsAndSeparators()
    {
        Assert.Equal(6m, UnitSystem.ParseMath("2*3"));
        // A dot followed by three digits counts as a thousands separator and the comma as the
        // decimal separator. 3 1/2 adds the fraction to the whole number and trailing unit text is
        // dropped. Unparsable input and division by zero give 0 rather than an exception.
        Assert.Equal(1234.5m, UnitSystem.ParseMath("1.234,5"));
        Assert.Equal(3.5m, UnitSystem.ParseMath("3 1/2"));
        Assert.Equal(2.5m, UnitSystem.ParseMath("2,5 mm"));
        Assert.Equal(0m, UnitSystem.ParseMath("abc"));
        Assert.Equal(0m, UnitSystem.ParseMath("1/0"));
    }

    [Fact]
    public void Heuristic_KeywordRulesAndShippedMappings()
    {
        // Initialize runs before any Analyze call; a name that matches nothing gives null rather
        // than a default result.
        MaterialHeuristic.Initialize();
        Assert.Equal(MaterialCategory.Plate, MaterialHeuristic.Analyze("Spanplatte 19mm").Category);
        Assert.Equal(MaterialCategory.Part, MaterialHeuristic.Analyze("Europlatine").Category);
        Assert.Equal(MaterialCategory.Plate, MaterialHeuristic.Analyze("Polycarbonat 4mm").Category);
        Assert.Equal(MaterialCategory.Profile, MaterialHeuristic.Analyze("Alurohr 20x2").Category);
        var pla = MaterialHeuristic.Analyze("PLA schwarz");
        Assert.Equal((MaterialCategory.Fluid, "g"), (pla.Category, pla.DefaultUnit));
        Assert.Equal(MaterialCategory.Profile, MaterialHeuristic.Analyze("Aluprofil 30x30").Category); // heuristics.json
        Assert.Null(MaterialHeuristic.Analyze("Xyz"));
    }

    [AvaloniaFact]
    public void Catalogue_ShippedFileBuildsLevelsVariantsAndValidIcons()
    {
        // The shipped catalogue asset is read directly, and using disposes the stream at the end
        // of the test.
        using var file = Avalonia.Platform.AssetLoader.Open(new Uri(PresetEngineV2.CatalogueUri));
        var masters = PresetEngineV2.LoadMasters(file);
        var roots = PresetEngineV2.BuildCatalogue("Eigene Vorlagen");
        var all = PresetEngineV2.Flatten(roots).ToList();
        var categories = new Dictionary<string, MaterialCategory>
        {
            ["Area"] = MaterialCategory.Plate, ["Length"] = MaterialCategory.Profile, ["Piece"] = MaterialCategory.Part, ["Part"] = MaterialCategory.Part,
            ["Volume"] = MaterialCategory.Fluid, ["Weight"] = MaterialCategory.Fluid
        };
        Assert.NotEmpty(masters);
        foreach (var master in masters)
        {
            // levels: the folders above each master are its categoryId; one preset per variant below it
            var node = Assert.Single(all, i => i.ID == master.Id);
            var levels = new List<string>();
            for (var folder = node.Parent; folder != null; folder = folder.Parent) levels.Insert(0, folder.ShortName);
            Assert.Equal(master.CategoryId.Split('.'), levels);
            Assert.Equal(master.Variants.Count, node.Children.Count);
            // A CalcMethod missing from the map throws KeyNotFoundException, so the map has to
            // cover every method the shipped file uses.
            Assert.All(node.Children, v => Assert.Equal(categories[master.CalcMethod], v.TargetCategory));
            Assert.All(node.Children, v => Assert.StartsWith(node.Name, v.DefaultName));
        }
        Assert.Equal("Eigene Vorlagen", roots.Last().Name);
        // Every node's Icon, folders included, must be a MaterialIconKind name; the icon text is
        // the failure message. IconFallback is given null as its second argument, so only the name
        // decides the icon.
        Assert.All(all, i => Assert.True(System.Enum.TryParse<Material.Icons.MaterialIconKind>(i.Icon, out _), i.Icon));
        Assert.Equal("ScrewMachineFlatTop", IconFallback.GetIcon("Senkkopfschraube", null));
        Assert.Equal("ExpansionCard", IconFallback.GetIcon("Europlatine", null));
    }
}
