/*
 * Builds the workshop view's whole visual tree in code. A root grid holds a titled tab control
 * with four pages, and on top of it a hidden overlay that hosts four dialogs. The inventory page
 * and the three asset pages are put together from the same helpers: a top bar with an add button
 * and a tiles/list switch, then a tiles view and a table view that share the same grid row. Every
 * element that must be found later is named and registered through Register into one NameScope.
 * That scope is attached to the control and completed only after all pages and dialogs exist.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
namespace MakersApp;
public partial class ViewWorkshop : UserControl
{
    /// <summary>
    /// Creates one NameScope and passes it to every helper, so each named element across the pages
    /// and dialogs ends up in the same scope; it is attached and completed only after the last
    /// Register call. The overlay is added to the root grid after mainContent, so it draws above
    /// the tabs when shown. Its 0xCC000000 backdrop is ARGB black with partial alpha, while the tab
    /// control's 0x00FFFFFF has zero alpha and is fully transparent. The four dialogs share one
    /// centered Panel and overlap, each hidden until made visible.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Styles.Add(CreateListCardStyle());
        Styles.Add(CreateListCardHoverStyle());

        var root = new Grid();
        Content = root;

        var mainContent = Register(new Grid
        {
            Margin = new Thickness(30),
            RowDefinitions = new RowDefinitions("Auto,*")
        }, "MainContent", nameScope);
        root.Children.Add(mainContent);

        var header = new TextBlock
        {
            FontSize = 32,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 25)
        };
        Grid.SetRow(header, 0);
        header.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Str_Workshop_Header"));
        header.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextWindow"));
        mainContent.Children.Add(header);

        var tabs = new TabControl { Background = new ImmutableSolidColorBrush(0x00FFFFFF) };
        Grid.SetRow(tabs, 1);
        mainContent.Children.Add(tabs);

        tabs.Items.Add(CreateTab("Icon_Material", "Str_Workshop_Tab_Inventory", CreateInventoryPage(nameScope)));
        tabs.Items.Add(CreateTab("Icon_Machines", "Str_Workshop_Tab_MachinesIcon", CreateAssetPage(
            "Str_Workshop_Desc_Machines", BtnAddMachine_Click, "Str_Dialog_Machine_Title", "Machine",
            "listMachines", "listMachinesTable",
            new FuncTemplate<Panel>(BuildWrapItemsPanel),
            new FuncDataTemplate<Machine>((_, _) => CreateMachineTile()),
            MachineRowTemplate,
            nameScope)));
        tabs.Items.Add(CreateTab("Icon_Tools", "Str_Workshop_Tab_ToolsIcon", CreateAssetPage(
            "Str_Workshop_Desc_Tools", BtnAddTool_Click, "Str_Workshop_Btn_AddTool", "Tool",
            "listToolsGrid", "listTools",
            new FuncTemplate<Panel>(BuildWrapItemsPanel),
            new FuncDataTemplate<Investment>((_, _) => CreateToolTile()),
            new FuncDataTemplate<Investment>((_, _) => CreateToolRow()),
            nameScope)));
        tabs.Items.Add(CreateTab("Icon_Subscription", "Str_Workshop_Tab_GeneralIcon", CreateAssetPage(
            "Str_Workshop_Desc_Fixed", BtnAddGeneral_Click, "Str_Workshop_Btn_AddGen", "Gen",
            "listGeneralGrid", "listGeneral",
            new FuncTemplate<Panel>(BuildWrapItemsPanel),
            new FuncDataTemplate<Investment>((_, _) => CreateGeneralTile()),
            new FuncDataTemplate<Investment>((_, _) => CreateGeneralRow()),
            nameScope)));

        var overlay = Register(new Grid { IsVisible = false }, "OverlayContainer", nameScope);
        root.Children.Add(overlay);

        var backdrop = new Border { Background = new ImmutableSolidColorBrush(0xCC000000) };
        backdrop.PointerPressed += OverlayBackground_PointerPressed;
        overlay.Children.Add(backdrop);

        var dialogHost = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        overlay.Children.Add(dialogHost);
        dialogHost.Children.Add(CreateOverlayDialog(new DialogMaterial(), "OverlayMaterial", nameScope));
        dialogHost.Children.Add(CreateOverlayDialog(new DialogMachine(), "OverlayMachine", nameScope));
        dialogHost.Children.Add(CreateOverlayDialog(new DialogInvestment(), "OverlayInvestment", nameScope));
        dialogHost.Children.Add(CreateOverlayDialog(new DialogConfirm(), "OverlayConfirm", nameScope));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Styles every Border with the ListCard class. Brushes come from DynamicResourceExtension, so
    /// theme resource changes apply without rebuilding. The 200 ms BrushTransition makes the border
    /// colour fade when the hover style below switches it.
    /// </summary>
    private static Style CreateListCardStyle()
    {
        var style = new Style(x => x.OfType<Border>().Class("ListCard"));
        style.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrushCard")));
        style.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrushBorder")));
        style.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(12)));
        style.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(15, 12)));
        style.Setters.Add(new Setter(Border.MarginProperty, new Thickness(0, 0, 0, 10)));
        style.Setters.Add(new Setter(Border.TransitionsProperty, new Transitions
        {
            new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(200) }
        }));
        return style;
    }

    /// <summary>
    /// Adds the :pointerover case. InitializeComponent adds this style after the base card style,
    /// so its BorderBrush setter takes over while the pointer is on a card.
    /// </summary>
    private static Style CreateListCardHoverStyle()
    {
        var style = new Style(x => x.OfType<Border>().Class("ListCard").Class(":pointerover"));
        style.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrushPrimary")));
        return style;
    }

    /// <summary>
    /// Sets Name and registers the element under that name, then returns the same instance, so it
    /// can wrap an object initializer inline. The names must be distinct within the shared scope,
    /// which is why the asset pages append a suffix.
    /// </summary>
    private static T Register<T>(T element, string name, NameScope nameScope) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// The icon geometry is read once from application resources when the tab is built, not bound
    /// dynamically. If Application.Current is null or the key does not resolve to a Geometry, Data
    /// stays null and the icon is blank. The label text, by contrast, follows resource changes.
    /// </summary>
    private static TabItem CreateTab(string iconKey, string textKey, Control content)
    {
        var icon = new PathIcon
        {
            Data = Application.Current?.FindResource(iconKey) as Geometry,
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Bind(TextBlock.TextProperty, new DynamicResourceExtension(textKey));

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(icon);
        header.Children.Add(text);

        return new TabItem
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Header = header,
            Content = content
        };
    }

    /// <summary>
    /// Inventory page: a row of filter pills plus toolbar on top, and below it a tiles view, shown
    /// first, and a material table, hidden, sharing row 1. The toolbar switch toggles between them.
    /// </summary>
    private Grid CreateInventoryPage(NameScope nameScope)
    {
        var page = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

        var topBar = CreateTopBar();
        var filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(filters, 0);
        filters.Children.Add(CreateFilterPill("Str_Workshop_Filter_All", true));
        filters.Children.Add(CreateFilterPill("Str_Workshop_Filter_Plates", false));
        filters.Children.Add(CreateFilterPill("Str_Workshop_Filter_Profiles", false));
        filters.Children.Add(CreateFilterPill("Str_Workshop_Filter_Parts", false));
        filters.Children.Add(CreateFilterPill("Str_Workshop_Filter_Fluids", false));
        topBar.Children.Add(filters);
        topBar.Children.Add(CreateToolbar(BtnAddMaterial_Click, "Str_Dialog_PMat_Title", "btnToggleTiles", "btnToggleList", nameScope));
        page.Children.Add(topBar);

        page.Children.Add(CreateTilesView("scrollGrid", "listMaterialsGrid", true,
            new FuncTemplate<Panel>(BuildWrapItemsPanel),
            new FuncDataTemplate<GlobalMaterial>((_, _) => CreateMaterialTile()),
            nameScope));

        // The Auto column is sized by this cell's fixed width of 100. Column 0 (40 px) has no
        // header. The stars split what remains: Name gets 2.5 of 8.5 parts, about 29 %, and each
        // other column about 18 %.
        var actionCell = CreateHeaderCell(6, "Str_Global_Action");
        actionCell.Width = 100;
        actionCell.TextAlignment = TextAlignment.Center;
        var tableHeader = CreateTableHeader("40,2.5*,1.5*,1.5*,1.5*,1.5*,Auto",
            CreateHeaderCell(1, "Str_Workshop_Col_Name"),
            CreateHeaderCell(2, "Str_Dialog_Mat_Cat"),
            CreateHeaderCell(3, "Str_Workshop_Col_Dims"),
            CreateHeaderCell(4, "Str_Editor_Col_Stock"),
            CreateHeaderCell(5, "Str_Dialog_Mat_Price"),
            actionCell);
        // The right scroll padding of 20 matches the header's right margin of 20, so the row
        // columns line up under the header cells.
        page.Children.Add(CreateTableView("gridList", "listMaterialsTable", false, new Thickness(0, 0, 20, 0), tableHeader,
            new FuncDataTemplate<GlobalMaterial>((_, _) => CreateMaterialRow()),
            nameScope));

        return page;
    }

    /// <summary>
    /// Builds one machines/tools/general page from parameters. The suffix is appended to the
    /// toggle-button, scroll and grid names so the three pages do not collide in the shared scope,
    /// while the list names are passed whole. Unlike inventory, the table starts visible and the
    /// tiles start hidden.
    /// </summary>
    private Grid CreateAssetPage(string descriptionKey, EventHandler<RoutedEventArgs> addHandler, string addTipKey, string suffix,
        string tilesListName, string tableListName, ITemplate<Panel> tilesPanel, IDataTemplate tileTemplate, IDataTemplate rowTemplate,
        NameScope nameScope)
    {
        var page = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

        var topBar = CreateTopBar();
        var description = new TextBlock { FontSize = 18, VerticalAlignment = VerticalAlignment.Center };
        description.Bind(TextBlock.TextProperty, new DynamicResourceExtension(descriptionKey));
        description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextDim"));
        topBar.Children.Add(description);
        topBar.Children.Add(CreateToolbar(addHandler, addTipKey, "btnToggleTiles" + suffix, "btnToggleList" + suffix, nameScope));
        page.Children.Add(topBar);

        page.Children.Add(CreateTilesView("scrollGrid" + suffix, tilesListName, false, tilesPanel, tileTemplate, nameScope));

        var actionCell = CreateHeaderCell(4, "Str_Global_Action");
        actionCell.TextAlignment = TextAlignment.Center;
        // Column 0 is a fixed 45 and the action column a fixed 60. Of the remaining width, Name
        // takes 3 of 6 star parts, half, and the date and cost columns a quarter each.
        var tableHeader = CreateTableHeader("45,3*,1.5*,1.5*,60",
            CreateHeaderCell(1, "Str_Workshop_Col_Name"),
            CreateHeaderCell(2, "Str_Workshop_Col_BuyDate"),
            CreateHeaderCell(3, "Str_Workshop_Col_CostCaps"),
            actionCell);
        page.Children.Add(CreateTableView("gridList" + suffix, tableListName, true, new Thickness(0, 0, 20, 15), tableHeader, rowTemplate, nameScope));

        return page;
    }

    /// <summary>
    /// The star middle column absorbs spare width, pushing whatever is put in column 2 to the right
    /// edge. Children without a column go to column 0.
    /// </summary>
    private static Grid CreateTopBar()
    {
        var topBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 15, 0, 20)
        };
        Grid.SetRow(topBar, 0);
        return topBar;
    }

    private RadioButton CreateFilterPill(string textKey, bool isChecked)
    {
        var pill = new RadioButton { GroupName = "MatFilter", Tag = textKey };
        pill.Classes.Add("FilterPill");
        pill.Bind(ContentControl.ContentProperty, new DynamicResourceExtension(textKey));
        if (isChecked)
        {
            pill.IsChecked = true;
        }
        // The handler is attached after IsChecked is set, so checking the default pill during
        // construction does not run Filter_Checked. The event fires on both check and uncheck.
        pill.AddHandler(ToggleButton.IsCheckedChangedEvent, Filter_Checked);
        return pill;
    }

    private StackPanel CreateToolbar(EventHandler<RoutedEventArgs> addHandler, string addTipKey, string tilesButtonName, string listButtonName, NameScope nameScope)
    {
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 15,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(toolbar, 2);

        var addButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5)
        };
        addButton.Classes.Add("BtnAddCircle");
        addButton.Click += addHandler;
        addButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension(addTipKey));
        toolbar.Children.Add(addButton);

        // A height of 42 with a corner radius of 21 (half) gives the switch fully rounded ends.
        var switchBorder = new Border
        {
            CornerRadius = new CornerRadius(21),
            BorderThickness = new Thickness(1),
            Height = 42,
            Width = 140
        };
        switchBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrushInput"));
        switchBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BrushBorder"));

        var switchGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        // Each half rounds only its outer corners, so the two buttons together fill the pill
        // without corners showing at the middle seam.
        switchGrid.Children.Add(CreateViewSwitch(tilesButtonName, 0, "ViewSwitchTile", new CornerRadius(21, 0, 0, 21), nameScope));
        switchGrid.Children.Add(CreateViewSwitch(listButtonName, 1, "ViewSwitchList", new CornerRadius(0, 21, 21, 0), nameScope));
        switchBorder.Child = switchGrid;
        toolbar.Children.Add(switchBorder);

        return toolbar;
    }

    private Button CreateViewSwitch(string name, int column, string styleClass, CornerRadius cornerRadius, NameScope nameScope)
    {
        var button = Register(new Button { CornerRadius = cornerRadius }, name, nameScope);
        Grid.SetColumn(button, column);
        // Both switch buttons on every page use the same ViewToggle_Click handler.
        button.Click += ViewToggle_Click;
        button.Classes.Add(styleClass);
        return button;
    }

    /// <summary>
    /// Disabling horizontal scrolling gives the items panel a finite width, so a wrapping panel
    /// wraps tiles onto new rows instead of growing sideways.
    /// </summary>
    private static ScrollViewer CreateTilesView(string scrollName, string listName, bool isVisible, ITemplate<Panel> itemsPanel, IDataTemplate itemTemplate, NameScope nameScope)
    {
        var scroll = Register(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 20, 15),
            IsVisible = isVisible
        }, scrollName, nameScope);
        Grid.SetRow(scroll, 1);

        var list = Register(new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsPanel = itemsPanel,
            ItemTemplate = itemTemplate
        }, listName, nameScope);
        scroll.Content = list;

        return scroll;
    }

    /// <summary>
    /// The header sits in row 0 outside the ScrollViewer, so it stays fixed while the rows in row 1
    /// scroll.
    /// </summary>
    private static Grid CreateTableView(string gridName, string listName, bool isVisible, Thickness scrollPadding, Border header, IDataTemplate rowTemplate, NameScope nameScope)
    {
        var table = Register(new Grid
        {
            IsVisible = isVisible,
            RowDefinitions = new RowDefinitions("Auto,*")
        }, gridName, nameScope);
        Grid.SetRow(table, 1);
        table.Children.Add(header);

        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = scrollPadding
        };
        Grid.SetRow(scroll, 1);

        var list = Register(new ItemsControl { ItemTemplate = rowTemplate }, listName, nameScope);
        scroll.Content = list;
        table.Children.Add(scroll);

        return table;
    }

    /// <summary>
    /// The column positions come from each cell's Grid.Column, set in CreateHeaderCell, not from
    /// the order of the cells array.
    /// </summary>
    private static Border CreateTableHeader(string columns, params TextBlock[] cells)
    {
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
        headerGrid.Children.AddRange(cells);

        var header = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(15, 10),
            Margin = new Thickness(0, 0, 20, 10),
            BorderThickness = new Thickness(1),
            Child = headerGrid
        };
        Grid.SetRow(header, 0);
        header.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrushInput"));
        header.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BrushBorder"));
        return header;
    }

    private static TextBlock CreateHeaderCell(int column, string textKey)
    {
        var cell = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new DynamicResourceExtension(textKey));
        cell.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextDim"));
        return cell;
    }

    /// <summary>
    /// Registered so it can be located and shown by name, and hidden by default. Presses on the
    /// dialog go to Content_PointerPressed, while presses outside the centered dialogHost land on
    /// the backdrop's OverlayBackground_PointerPressed.
    /// </summary>
    private Control CreateOverlayDialog(Control dialog, string name, NameScope nameScope)
    {
        Register(dialog, name, nameScope);
        dialog.IsVisible = false;
        dialog.PointerPressed += Content_PointerPressed;
        return dialog;
    }
}
