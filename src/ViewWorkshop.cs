/*
 * Drives the workshop screen: four tabs list stock materials, machines, tools and general
 * investments, each as tiles or as a table, with dialog overlays for adding and editing. Every
 * list is bound to a collection of DataService.CurrentWorkshop. The dialogs' save and update
 * events write the workshop through DataService.SaveWorkshop, rebind all lists in LoadData and
 * hide the overlays. Overlays open through ShowOverlay and all close together in CloseAllOverlays,
 * also when the dim background is clicked. Machine table rows are built in code. Material and tool
 * rows are taken from small markup hosts whose click handlers forward to this view's internal
 * methods.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.LogicalTree;
using System.ComponentModel.Design;
using System.Linq;

namespace MakersApp;

public partial class ViewWorkshop : UserControl
{
    // Gewählte Filter-Pille im Lager (ihr Tag ist der Text-Schlüssel)
    private string _materialFilter = "Str_Workshop_Filter_All";
    /// <summary>
    /// Created on first use by CreateMaterialRow or CreateToolRow and reused afterwards, so each
    /// host's markup is loaded at most once per view.
    /// </summary>
    private WorkshopMaterialRows? _materialRows;
    private WorkshopInvestmentRows? _investmentRows;

    public ViewWorkshop()
    {
        // Erst initialisieren und dann die XAML-Datei laden und die Felder aus ihr binden
        InitializeComponent();

        // The dialogs are looked up by name only after InitializeComponent. The ! assumes the
        // markup declares them; if one is missing, wiring its events throws a
        // NullReferenceException.
        var overlayMachine = this.FindControl<DialogMachine>("OverlayMachine")!;
        // Machine save and update both only persist, rebind and close; the machine passed with the
        // event is not used here.
        overlayMachine.OnSave += (s, m) => SaveAndReload();
        overlayMachine.OnUpdate += (s, m) => SaveAndReload();
        overlayMachine.OnCancel += (s, e) => CloseAllOverlays();

        var overlayInvestment = this.FindControl<DialogInvestment>("OverlayInvestment")!;
        // A new investment goes into Tools when args.IsTool is true, otherwise into
        // GeneralInvestments, and is then saved.
        overlayInvestment.OnSave += (s, args) =>
        {
            (args.IsTool ? DataService.CurrentWorkshop.Tools : DataService.CurrentWorkshop.GeneralInvestments).Add(args.Item);
            SaveAndReload();
        };
        // An update adds nothing to any list; it only saves, rebinds and closes.
        overlayInvestment.OnUpdate += (s, args) => SaveAndReload();
        overlayInvestment.OnCancel += (s, e) => CloseAllOverlays();

        var overlayMaterial = this.FindControl<DialogMaterial>("OverlayMaterial")!;
        overlayMaterial.OnSaveGlobal += (s, mat) =>
        {
            // The Contains check keeps a material that is already in the inventory from being
            // added a second time.
            if (!DataService.CurrentWorkshop.MaterialInventory.Contains(mat)) DataService.CurrentWorkshop.MaterialInventory.Add(mat);
            SaveAndReload();
        };
        overlayMaterial.OnCancel += (s, e) => CloseAllOverlays();

        // Initial binding of all lists, done after every dialog handler is wired.
        LoadData();
    }

    /// <summary>Fills the tiles and tables of all four tabs from DataService.CurrentWorkshop.</summary>
    private void LoadData()
    {
        var workshop = DataService.CurrentWorkshop;
        // Materials are bound through the current filter pill instead of directly.
        ApplyCurrentFilter();
        // Each tab has a tile view and a table view bound to the same collection, so both show the
        // same items.
        this.FindControl<ItemsControl>("listMachines")!.ItemsSource = workshop.MachinePool;
        this.FindControl<ItemsControl>("listMachinesTable")!.ItemsSource = workshop.MachinePool;
        this.FindControl<ItemsControl>("listToolsGrid")!.ItemsSource = workshop.Tools;
        this.FindControl<ItemsControl>("listTools")!.ItemsSource = workshop.Tools;
        this.FindControl<ItemsControl>("listGeneralGrid")!.ItemsSource = workshop.GeneralInvestments;
        this.FindControl<ItemsControl>("listGeneral")!.ItemsSource = workshop.GeneralInvestments;
    }

    /// <summary>Shows the stock materials of the chosen filter pill in tiles and table.</summary>
    private void ApplyCurrentFilter()
    {
        // Maps the pill's text key to a category. Any other key, including
        // Str_Workshop_Filter_All, gives null, and null means no filtering.
        MaterialCategory? category = _materialFilter switch
        {
            "Str_Workshop_Filter_Plates" => MaterialCategory.Plate,
            "Str_Workshop_Filter_Profiles" => MaterialCategory.Profile,
            "Str_Workshop_Filter_Parts" => MaterialCategory.Part,
            "Str_Workshop_Filter_Fluids" => MaterialCategory.Fluid,
            _ => null
        };
        // Example: with the Plates pill only items whose Category is Plate remain. ToList takes a
        // snapshot, so later changes to MaterialInventory appear only after the next call from
        // LoadData or Filter_Checked.
        var list = DataService.CurrentWorkshop.MaterialInventory.Where(m => category == null || m.Category == category).ToList();
        this.FindControl<ItemsControl>("listMaterialsGrid")!.ItemsSource = list;
        this.FindControl<ItemsControl>("listMaterialsTable")!.ItemsSource = list;
    }

    /// <summary>Called by the main window when the screen is left.</summary>
    public void SaveData() => DataService.SaveWorkshop();

    private void SaveAndReload()
    {
        DataService.SaveWorkshop();
        LoadData();
        CloseAllOverlays();
    }

    private void Filter_Checked(object? sender, RoutedEventArgs e)
    {
        // Reacts only to a button that is now checked and carries a string Tag; that Tag becomes
        // the stored filter key.
        if (sender is RadioButton { IsChecked: true, Tag: string filter })
        {
            _materialFilter = filter;
            ApplyCurrentFilter();
        }
    }

    // Umschalter Kacheln/Liste: der Name des Knopfes trägt das Suffix der Seite ("", "Machine", "Tool", "Gen")
    private void ViewToggle_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { Name: string name }) return;
        // Example: "btnToggleListTool" gives showTable true and suffix "Tool", so scrollGridTool
        // is hidden and gridListTool shown. "btnToggleTiles" gives suffix "", so scrollGrid is
        // shown. Any name not starting with btnToggleList is treated as a tiles button.
        bool showTable = name.StartsWith("btnToggleList");
        string suffix = name.Substring(showTable ? "btnToggleList".Length : "btnToggleTiles".Length);
        this.FindControl<ScrollViewer>("scrollGrid" + suffix)!.IsVisible = !showTable;
        this.FindControl<Grid>("gridList" + suffix)!.IsVisible = showTable;
    }

    /// <summary>
    /// Shows the backdrop container and the one dialog passed in. Other dialogs are not touched,
    /// which is why CloseAllOverlays hides all of them together.
    /// </summary>
    private void ShowOverlay(Control dialog)
    {
        this.FindControl<Grid>("OverlayContainer")!.IsVisible = true;
        dialog.IsVisible = true;
    }

    /// <summary>
    /// Hides the container and all four dialogs, then returns MainContent to full opacity and
    /// enabled, whatever state it was in.
    /// </summary>
    private void CloseAllOverlays()
    {
        this.FindControl<Grid>("OverlayContainer")!.IsVisible = false;
        this.FindControl<DialogMaterial>("OverlayMaterial")!.IsVisible = false;
        this.FindControl<DialogMachine>("OverlayMachine")!.IsVisible = false;
        this.FindControl<DialogInvestment>("OverlayInvestment")!.IsVisible = false;
        this.FindControl<DialogConfirm>("OverlayConfirm")!.IsVisible = false;
        var mainContent = this.FindControl<Grid>("MainContent")!;
        mainContent.Opacity = 1;
        mainContent.IsEnabled = true;
    }

    private void OverlayBackground_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Eine offene Rückfrage gilt als "Nein", sonst bliebe der wartende Löschvorgang hängen
        var confirm = this.FindControl<DialogConfirm>("OverlayConfirm")!;
        if (confirm.IsVisible) confirm.ViewModel.CancelCommand.Execute(null);
        CloseAllOverlays();
    }

    // Klicks im Dialog erreichen den Hintergrund nicht
    private void Content_PointerPressed(object? sender, PointerPressedEventArgs e) => e.Handled = true;

    /// <summary>
    /// Looks the key up in the application resources. It returns the fallback when there is no
    /// current application, the key is missing or the value is not a string. The == true turns a
    /// null from the null-conditional into false.
    /// </summary>
    private string GetResString(string key, string fallback)
    {
        if (Application.Current?.Resources.TryGetValue(key, out var val) == true && val is string s) return s;
        return fallback;
    }

    private void BtnAddMaterial_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = this.FindControl<DialogMaterial>("OverlayMaterial")!;
        // Passing null sets the dialog up for a new material.
        dialog.SetupGlobal(null);
        ShowOverlay(dialog);
    }

    internal void BtnEditMaterial_Click(object? sender, RoutedEventArgs e)
    {
        // The button's DataContext is the tile or row item; anything other than a GlobalMaterial
        // is ignored.
        if ((sender as Control)?.DataContext is not GlobalMaterial mat) return;
        var dialog = this.FindControl<DialogMaterial>("OverlayMaterial")!;
        dialog.SetupGlobal(mat);
        ShowOverlay(dialog);
    }

    // Der Löschknopf liegt in der Kachel: der Klick darf nicht auch den Bearbeiten-Dialog öffnen
    internal void BtnActionDeleteMaterial_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        DeleteMaterial_Click(sender, e);
    }

    private void BtnAddMachine_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = this.FindControl<DialogMachine>("OverlayMachine")!;
        dialog.Setup(DataService.CurrentWorkshop, "");
        ShowOverlay(dialog);
    }

    private void BtnAddTool_Click(object? sender, RoutedEventArgs e) => OpenInvestmentDialog(null, true);

    private void BtnAddGeneral_Click(object? sender, RoutedEventArgs e) => OpenInvestmentDialog(null, false);

    internal void BtnEditInvestment_Click(object? sender, RoutedEventArgs e)
    {
        // Tool or general is decided by membership: an investment not found in Tools is edited as
        // a general investment.
        if ((sender as Control)?.DataContext is Investment inv)
            OpenInvestmentDialog(inv, DataService.CurrentWorkshop.Tools.Contains(inv));
    }

    internal void BtnDeleteInvestment_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        DeleteInvestment_Click(sender, e);
    }

    private void OpenInvestmentDialog(Investment? item, bool isTool)
    {
        var dialog = this.FindControl<DialogInvestment>("OverlayInvestment")!;
        // A null item opens an empty entry of the given kind; otherwise the existing item is
        // edited.
        if (item == null) dialog.ViewModel.SetupNew(isTool);
        else dialog.ViewModel.SetupEdit(item, isTool);
        ShowOverlay(dialog);
    }

    // Tabellenzeilen: das Markup von WorkshopMaterialRows.axaml (Lager), WorkshopInvestmentRows.axaml (Werkzeuge), GeneralRowTemplate (Fixkosten)
    private Control CreateMaterialRow() => (_materialRows ??= new WorkshopMaterialRows(this)).RowTemplate.Build(null)!;

    /// <summary>
    /// Uses the same lazy host as the material rows. Build(null) gives a fresh row control on every
    /// call.
    /// </summary>
    private Control CreateToolRow() => (_investmentRows ??= new WorkshopInvestmentRows(this)).RowTemplate.Build(null)!;

    private Control CreateGeneralRow()
    {
        // A new service container for each row exposes this view under the type ViewWorkshop to
        // the template's Build call.
        var services = new ServiceContainer();
        services.AddService(typeof(ViewWorkshop), this);
        return (Control)GeneralRowTemplate.Build(services);
    }

    // Vorlage für eine Maschinenzeile: Bearbeiten-Button mit Symbol, Name, Kaufdatum und Anschaffungskosten, daneben Löschen-Button
    private FuncDataTemplate<object> MachineRowTemplate => new((_, _) =>
    {
        // The property returns a new template on each read. root holds two children in the same
        // cell: the full-width edit button first and the delete button after it, so the delete
        // button lies on top at the right.
        var root = new Grid { Margin = new Thickness(0, 0, 0, 10) };

        var editButton = new Button();
        editButton.Classes.Add("ListRowBtn");
        editButton.Click += BtnEditMachine_Click;
        root.Children.Add(editButton);

        // Columns: a 45-pixel icon, the name at 3*, date and cost at 1.5* each, and an empty
        // 60-pixel column where the delete button sits.
        var rowGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("45,3*,1.5*,1.5*,60") };
        editButton.Content = rowGrid;

        // Symbol der Maschine
        var iconPanel = new Panel
        {
            Width = 32,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetColumn(iconPanel, 0);
        rowGrid.Children.Add(iconPanel);

        // The icon is built in layers inside the 32x32 panel: a styled frame, a tinted fill at 0.2
        // opacity, a 1.5 outline in the same color, and the 14x14 glyph centered on top. NaN width
        // and height leave the frame's size to layout.
        var iconFrame = new Border
        {
            Width = double.NaN,
            Height = double.NaN,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        iconFrame.Classes.Add("IconFrame");
        iconPanel.Children.Add(iconFrame);

        iconPanel.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromUInt32(0xFF20BF6B)),
            Opacity = 0.2,
            CornerRadius = new CornerRadius(8)
        });

        iconPanel.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFF20BF6B)),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8)
        });

        // FindResource searches from this view upward. If the resource is missing or is not a
        // Geometry, Data stays null.
        var icon = new PathIcon
        {
            Data = this.FindResource("Icon_Machines") as Geometry,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.9
        };
        iconPanel.Children.Add(icon);

        // Name
        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 15, 0)
        };
        Grid.SetColumn(nameText, 1);
        // The bindings resolve against the row's DataContext, which is the machine item.
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Classes.Add("ListTitle");
        rowGrid.Children.Add(nameText);

        // Kaufdatum
        var buyDateText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(buyDateText, 2);
        // Day and month with leading zeros and a four-digit year, separated by dots.
        buyDateText.Bind(TextBlock.TextProperty, new Binding("BuyDate") { StringFormat = "{0:dd.MM.yyyy}" });
        // DynamicResourceExtension lets the brush follow changes to the theme resource.
        buyDateText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextDim"));
        rowGrid.Children.Add(buyDateText);

        // Anschaffungskosten
        var costBadge = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetColumn(costBadge, 3);
        costBadge.Classes.Add("HighlightBadge");
        rowGrid.Children.Add(costBadge);

        var costText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 13
        };
        // {0:C} formats the amount with the current culture's currency symbol and decimals.
        costText.Bind(TextBlock.TextProperty, new Binding("AcquisitionCost") { StringFormat = "{0:C}" });
        costText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextHighlight"));
        costBadge.Child = costText;

        // Löschen
        var deleteButton = new Button
        {
            Content = "🗑\uFE0F",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        deleteButton.Classes.Add("IconDelete");
        // Its handler marks the click handled and then deletes the row's machine.
        deleteButton.Click += BtnActionDeleteMachine_Click;
        root.Children.Add(deleteButton);

        return root;
    });

    // Elemente nebeneinander, linksbündig umbrechend
    private FuncTemplate<Panel?> WrapItemsPanelTemplate => new(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Left
    });

    private void BtnAssignGroup_Click(object? sender, RoutedEventArgs e)
    {
    }

    private void BtnEditMachine_Click(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks whose DataContext is not a Machine.
        if ((sender as Control)?.DataContext is not Machine machine) return;
        var dialog = this.FindControl<DialogMachine>("OverlayMachine")!;
        dialog.SetupEdit(DataService.CurrentWorkshop, machine);
        ShowOverlay(dialog);
    }

    private void BtnActionDeleteMachine_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        DeleteMachine_Click(sender, e);
    }
}

/// <summary>
/// Row templates of the workshop tables from markup: the view builds its layout in code and takes
/// only the template; the template's handlers are handed on to the view.
/// </summary>
public class WorkshopRowTemplateHost : UserControl
{
    /// <summary>
    /// The view that receives every forwarded handler call.
    /// </summary>
    protected readonly ViewWorkshop _owner;

    protected WorkshopRowTemplateHost(ViewWorkshop owner) => _owner = owner;

    /// <summary>
    /// Takes the ItemTemplate of the first ItemsControl in the host's logical tree. First throws
    /// InvalidOperationException if the markup contains none.
    /// </summary>
    public IDataTemplate RowTemplate => this.GetLogicalDescendants().OfType<ItemsControl>().First().ItemTemplate!;
}

/// <summary>WorkshopMaterialRows.axaml: the row template of the stock materials table (and the ListRowBtn style).</summary>
public partial class WorkshopMaterialRows : WorkshopRowTemplateHost
{
    /// <summary>
    /// InitializeComponent loads the markup that holds the template; the handlers named there bind
    /// to the private methods below.
    /// </summary>
    public WorkshopMaterialRows(ViewWorkshop owner) : base(owner) { InitializeComponent(); }

    /// <summary>
    /// Forwards to the view, which owns the dialogs and the data.
    /// </summary>
    private void BtnEditMaterial_Click(object? sender, RoutedEventArgs e) => _owner.BtnEditMaterial_Click(sender, e);
    private void BtnActionDeleteMaterial_Click(object? sender, RoutedEventArgs e) => _owner.BtnActionDeleteMaterial_Click(sender, e);
}

/// <summary>WorkshopInvestmentRows.axaml: the row template of the tools table.</summary>
public partial class WorkshopInvestmentRows : WorkshopRowTemplateHost
{
    public WorkshopInvestmentRows(ViewWorkshop owner) : base(owner) { InitializeComponent(); }

    /// <summary>
    /// Forwards to the view as well, so tool rows reach the same edit and delete paths as the
    /// tiles.
    /// </summary>
    private void BtnEditInvestment_Click(object? sender, RoutedEventArgs e) => _owner.BtnEditInvestment_Click(sender, e);
    private void BtnDeleteInvestment_Click(object? sender, RoutedEventArgs e) => _owner.BtnDeleteInvestment_Click(sender, e);
}
