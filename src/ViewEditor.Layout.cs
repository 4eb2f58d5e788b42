using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Animation;
using System;
using System.Linq;

namespace MakersApp;

public partial class ViewEditor : UserControl
{
    // Vom Code gebaute Steuerelemente, die der Editor als Felder benutzt
    private TextBox txtProjectName;
    private TextBlock lblActiveVariantName;
    private Grid MainContent;
    /// <summary>
    /// Holds the backdrop and all dialogs. CreateOverlayDialog hides it again once no dialog is
    /// visible.
    /// </summary>
    private Grid OverlayContainer;

    private ItemsControl _materialList;
    private WorkStepLinkEditor _workStepEditor;
    /// <summary>
    /// The tile templates are taken from the XAML controls at build time, so ApplyViewMode can
    /// switch back to tiles.
    /// </summary>
    private IDataTemplate _materialTileTemplate, _materialRowTemplate, _stepTileTemplate;
    private ITemplate<Panel> _materialTilePanel;
    /// <summary>
    /// These are the value cells of the cost card, each in the Auto column beside its label.
    /// </summary>
    private TextBlock _txtMaterialCost, _txtMachineCost, _txtLaborCost, _txtTotalCost, _txtProfit, _txtTotalMinutes;

    /// <summary>
    /// Baut die ganze Ansicht im Code, wie ViewWorkshop: alle Steuerelemente, die der Editor per
    /// Name sucht, kommen in einen NameScope, der am Ende abgeschlossen wird. Die Listen nutzen
    /// als Vorlagen die Material-Kachel (EditorMaterialTiles.axaml), die Material-Zeile (EditorPane.axaml),
    /// die Schritt-Kachel (WorkStepLinkEditor.axaml) und die Builder der Fragmente.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var root = new Grid();
        Content = root;

        MainContent = Register(new Grid { Margin = new Thickness(30, 20, 30, 20), RowDefinitions = new RowDefinitions("Auto,Auto,*") }, "MainContent", nameScope);
        root.Children.Add(MainContent);

        // Kopf: Projektname, aktive Variante, Aktionen
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 10) };
        MainContent.Children.Add(header);
        var titlePanel = new StackPanel();
        header.Children.Add(titlePanel);
        txtProjectName = Register(new TextBox { Text = _project.ProjectName, MinWidth = 300, HorizontalAlignment = HorizontalAlignment.Left }, "txtProjectName", nameScope);
        txtProjectName.Classes.Add("ProjectNameEditor");
        txtProjectName.TextChanged += TxtProjectName_TextChanged;
        txtProjectName.LostFocus += (s, e) => SaveData();
        titlePanel.Children.Add(txtProjectName);
        lblActiveVariantName = Register(new TextBlock { FontSize = 14, Margin = new Thickness(12, 0, 0, 0) }, "lblActiveVariantName", nameScope);
        lblActiveVariantName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextDim"));
        titlePanel.Children.Add(lblActiveVariantName);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);
        actions.Children.Add(CreateActionButton("⚙️", "Str_Editor_Btn_Settings", BtnProjectSettings_Click, nameScope, "btnProjectSettings"));
        actions.Children.Add(CreateActionButton("➕", "Str_Editor_Btn_AddVariant", BtnAddVariant_Click, nameScope, "btnAddVariant"));
        actions.Children.Add(CreateActionButton("📑", "Str_Editor_Btn_CostReport", OnSaveCostProtocolClick, nameScope, "btnCostReport"));
        actions.Children.Add(CreateActionButton("💰", "Str_Editor_Btn_BookSale", BtnBookSale_Click, nameScope, "btnBookSale"));

        // Varianten (nur bei mehr als einer sichtbar)
        var sectionVariants = Register(new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 10) }, "sectionVariants", nameScope);
        Grid.SetRow(sectionVariants, 1);
        sectionVariants.Children.Add(CreateSectionTitle("Str_Editor_Variants"));
        sectionVariants.Children.Add(Register(new ItemsControl
        {
            ItemsSource = _project.Variants,
            ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<ProjectVariant>((_, _) => BuildVariantTileTemplate())
        }, "listVariantsTiles", nameScope));
        sectionVariants.Children.Add(Register(new ItemsControl
        {
            ItemsSource = _project.Variants,
            ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildVariantListPanel()),
            ItemTemplate = new FuncDataTemplate<ProjectVariant>((_, _) => BuildVariantRowTemplate())
        }, "listVariantsTable", nameScope));
        MainContent.Children.Add(sectionVariants);

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,340") };
        Grid.SetRow(body, 2);
        MainContent.Children.Add(body);

        // Links: Materialien und Arbeitsschritte
        var lists = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 20, 0) };
        body.Children.Add(new ScrollViewer { Content = lists, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });

        var materialHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        materialHeader.Children.Add(CreateSectionTitle("Str_Editor_Materials"));
        materialHeader.Children.Add(CreateActionButton("➕", "Str_Editor_Btn_AddMaterial", BtnAddProjMat_Click, nameScope, "btnAddMaterial"));
        lists.Children.Add(materialHeader);

        var materialTiles = new EditorMaterialTiles();
        _materialList = (ItemsControl)materialTiles.Content!;
        _materialTileTemplate = _materialList.ItemTemplate;
        _materialTilePanel = _materialList.ItemsPanel;
        _materialRowTemplate = new EditorPane().FindControl<ItemsControl>("listMaterialRows")!.ItemTemplate;
        lists.Children.Add(materialTiles);

        lists.Children.Add(CreateSectionTitle("Str_Editor_WorkSteps"));
        _workStepEditor = new WorkStepLinkEditor();
        _stepTileTemplate = _workStepEditor.StepList.ItemTemplate;
        lists.Children.Add(_workStepEditor);

        // Rechts: Preis, Kosten, Verkäufe
        var side = new StackPanel { Spacing = 10 };
        body.Children.Add(new ScrollViewer { Content = side, [Grid.ColumnProperty] = 1, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        var priceCard = CreateCard(side);
        priceCard.Children.Add(CreateLabel("Str_Editor_DesiredPrice"));
        var txtDesiredPrice = Register(new TextBox(), "txtDesiredPrice", nameScope);
        txtDesiredPrice.Classes.Add("Input");
        txtDesiredPrice.TextChanged += TxtDesiredPrice_TextChanged;
        priceCard.Children.Add(txtDesiredPrice);
        var cbIncludeLabor = Register(new CheckBox(), "cbIncludeLabor", nameScope);
        cbIncludeLabor.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("Str_Editor_IncludeLabor"));
        cbIncludeLabor.IsCheckedChanged += CbIncludeLabor_Changed;
        priceCard.Children.Add(cbIncludeLabor);

        var costCard = CreateCard(side);
        _txtMaterialCost = CreateTotalLine(costCard, "Str_Editor_MaterialCost");
        _txtMachineCost = CreateTotalLine(costCard, "Str_Editor_MachineCost");
        _txtLaborCost = CreateTotalLine(costCard, "Str_Editor_LaborCost");
        _txtTotalMinutes = CreateTotalLine(costCard, "Str_Editor_TotalTime");
        _txtTotalCost = CreateTotalLine(costCard, "Str_Editor_TotalCost");
        _txtTotalCost.FontSize = 18;
        _txtProfit = CreateTotalLine(costCard, "Str_Editor_ProfitAtPrice");

        side.Children.Add(CreateSectionTitle("Str_Editor_Sales"));
        side.Children.Add(Register(new ItemsControl { ItemsSource = _project.Sales, ItemTemplate = new FuncDataTemplate<SaleEntry>((_, _) => BuildSaleCard()) }, "listSales", nameScope));

        // Overlays
        OverlayContainer = Register(new Grid { IsVisible = false }, "OverlayContainer", nameScope);
        root.Children.Add(OverlayContainer);
        var backdrop = new Border { Background = new ImmutableSolidColorBrush(0xCC000000) };
        OverlayContainer.Children.Add(backdrop);
        var dialogHost = new Panel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        OverlayContainer.Children.Add(dialogHost);
        dialogHost.Children.Add(CreateOverlayDialog(new DialogProjectVariant(), "OverlayProjectVariant", nameScope));
        dialogHost.Children.Add(CreateOverlayDialog(new DialogProjectSettings(), "OverlayProjectSettings", nameScope));
        dialogHost.Children.Add(CreateOverlayDialog(new DialogMaterial(), "OverlayMaterial", nameScope));
        dialogHost.Children.Add(CreateOverlayDialog(new DialogWorkStep(), "OverlayWorkStep", nameScope));
        dialogHost.Children.Add(CreateOverlayDialog(new DialogMachineSelection(), "OverlayMachineSelection", nameScope));
        dialogHost.Children.Add(CreateOverlayDialog(new DialogMachine(), "OverlayMachine", nameScope));
        dialogHost.Children.Add(CreateOverlayDialog(new DialogSale(), "OverlaySale", nameScope));
        dialogHost.Children.Add(CreateOverlayDialog(new DialogInvoicePreview(), "OverlayInvoicePreview", nameScope));
        dialogHost.Children.Add(CreateOverlayDialog(new DialogConfirm(), "OverlayConfirm", nameScope));

        // Toast oben rechts; er gleitet über Margin und Opacity herein und wieder hinaus
        var toast = Register(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -80, 24, 0),
            Opacity = 0,
            Padding = new Thickness(16, 10),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Transitions = new Transitions
            {
                new ThicknessTransition { Property = MarginProperty, Duration = TimeSpan.FromMilliseconds(300) },
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(300) }
            }
        }, "NotificationToast", nameScope);
        toast.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrushCard"));
        toast.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BrushBorder"));
        toast.PointerPressed += NotificationToast_PointerPressed;
        var toastContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        toastContent.Children.Add(Register(new TextBlock { FontSize = 18, VerticalAlignment = VerticalAlignment.Center }, "txtNotificationIcon", nameScope));
        var toastText = Register(new TextBlock { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 400, TextWrapping = TextWrapping.Wrap }, "txtNotificationMessage", nameScope);
        toastText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextWindow"));
        toastContent.Children.Add(toastText);
        toast.Child = toastContent;
        root.Children.Add(toast);

        // Ziehgriffe: Button markiert das Drücken als behandelt, daher hier auch behandelte Ereignisse
        AddHandler(PointerPressedEvent, DragHandle_PointerPressed, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Setting Name alone is not enough. FindControl looks names up in the NameScope, so every
    /// named control goes through here.
    /// </summary>
    private static T Register<T>(T element, string name, NameScope nameScope) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Der abgedunkelte Hintergrund folgt den Dialogen: schließt der letzte sichtbare Dialog, wird
    /// auch er ausgeblendet und der Editor wieder bedienbar, gleich welcher Weg den Dialog schloss.
    /// </summary>
    private Control CreateOverlayDialog(Control dialog, string name, NameScope nameScope)
    {
        Register(dialog, name, nameScope);
        // Dialogs start hidden, so the backdrop shows only together with one of them.
        dialog.IsVisible = false;
        dialog.PropertyChanged += (s, e) =>
        {
            // Reacts only when IsVisible turns false and the dialog sits in a Panel.
            if (e.Property != IsVisibleProperty || dialog.IsVisible || dialog.Parent is not Panel host) return;
            // Erst nach dem laufenden Handler prüfen: ein Wechsel blendet einen Dialog aus und den nächsten ein
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // While another dialog is still visible, the backdrop stays and the editor stays
                // dimmed and disabled.
                if (host.Children.Any(c => c.IsVisible)) return;
                OverlayContainer.IsVisible = false;
                MainContent.Opacity = 1;
                MainContent.IsEnabled = true;
            });
        };
        return dialog;
    }

    private static Button CreateActionButton(string icon, string textKey, EventHandler<Avalonia.Interactivity.RoutedEventArgs> handler, NameScope nameScope, string name)
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Bind(TextBlock.TextProperty, new DynamicResourceExtension(textKey));
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new TextBlock { Text = icon, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(text);
        var button = Register(new Button { Content = content, VerticalAlignment = VerticalAlignment.Center }, name, nameScope);
        button.Classes.Add("Pill");
        button.Click += handler;
        return button;
    }

    private static TextBlock CreateSectionTitle(string textKey)
    {
        var title = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
        title.Bind(TextBlock.TextProperty, new DynamicResourceExtension(textKey));
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextWindow"));
        return title;
    }

    private static TextBlock CreateLabel(string textKey)
    {
        var label = new TextBlock();
        label.Classes.Add("Label");
        label.Bind(TextBlock.TextProperty, new DynamicResourceExtension(textKey));
        return label;
    }

    private static StackPanel CreateCard(Panel parent)
    {
        var content = new StackPanel { Spacing = 8 };
        var card = new Border { Padding = new Thickness(15), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = content };
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrushCard"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BrushBorder"));
        parent.Children.Add(card);
        return content;
    }

    /// <summary>
    /// Returns the value cell, which the caller fills later; the label sits beside it.
    /// </summary>
    private static TextBlock CreateTotalLine(Panel card, string textKey)
    {
        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        line.Children.Add(CreateLabel(textKey));
        var value = new TextBlock { FontWeight = FontWeight.Bold, [Grid.ColumnProperty] = 1 };
        value.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextWindow"));
        line.Children.Add(value);
        card.Children.Add(line);
        return value;
    }

    /// <summary>
    /// Kacheln oder Liste für Materialien, Arbeitsschritte und Varianten, wie die Einstellung
    /// EditorUseListView es vorgibt.
    /// </summary>
    private void ApplyViewMode(bool useListView)
    {
        // List mode builds fresh StackPanels, and tile mode restores the panel and template
        // captured at build time.
        _materialList.ItemsPanel = useListView ? new FuncTemplate<Panel>(() => new StackPanel()) : _materialTilePanel;
        _materialList.ItemTemplate = useListView ? _materialRowTemplate : _materialTileTemplate;
        // Step tiles get a new panel from BuildWorkStepItemsPanel instead of a captured one.
        _workStepEditor.StepList.ItemsPanel = useListView ? new FuncTemplate<Panel>(() => new StackPanel()) : new FuncTemplate<Panel>(BuildWorkStepItemsPanel);
        _workStepEditor.StepList.ItemTemplate = useListView ? new FuncDataTemplate<WorkStep>((_, _) => BuildWorkStepRow()) : _stepTileTemplate;
        ((Control)_workStepEditor.StepList.Parent!).HorizontalAlignment = useListView ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
        // Variants exist twice over the same collection, as tiles and as a table; only their
        // visibility switches.
        this.FindControl<ItemsControl>("listVariantsTiles")!.IsVisible = !useListView;
        this.FindControl<ItemsControl>("listVariantsTable")!.IsVisible = useListView;
    }
}
