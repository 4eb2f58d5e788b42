using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using MakersApp.Data;
using MakersApp.ViewModels;

namespace MakersApp;

public partial class ViewWorkshop : UserControl
{
    public ViewWorkshop()
    {
        // Erst initialisieren und dann die XAML-Datei laden und die Felder aus ihr binden
        InitializeComponent();
    }

    // Vorlage für eine Maschinenzeile: Bearbeiten-Button mit Symbol, Name, Kaufdatum und Anschaffungskosten, daneben Löschen-Button
    private FuncDataTemplate<object> MachineRowTemplate => new((_, _) =>
    {
        // The bottom margin of 10 spaces consecutive rows; both the edit button and the delete
        // button sit in this one cell, with the delete button added later so it lies on top and
        // receives its own clicks.
        var root = new Grid { Margin = new Thickness(0, 0, 0, 10) };

        var editButton = new Button();
        editButton.Classes.Add("ListRowBtn");
        editButton.Click += BtnEditMachine_Click;
        root.Children.Add(editButton);

        // Five columns: 45 px for the icon, then name, date and cost share the rest 3 : 1.5 : 1.5,
        // and the last 60 px stay free for the delete button that overlays this area.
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

        var iconFrame = new Border
        {
            Width = double.NaN,
            Height = double.NaN,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        iconFrame.Classes.Add("IconFrame");
        iconPanel.Children.Add(iconFrame);

        // 0xFF20BF6B is ARGB with full alpha; the fill gets its transparency from Opacity 0.2,
        // while the outline below uses the same colour at full strength.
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

        // The "as" cast yields null when the resource is missing or not a Geometry, leaving the
        // icon empty instead of throwing.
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
        // The date format is fixed to day.month.year regardless of culture.
        buyDateText.Bind(TextBlock.TextProperty, new Binding("BuyDate") { StringFormat = "{0:dd.MM.yyyy}" });
        // A dynamic resource makes the colour follow theme changes at runtime.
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
        // "C" formats with the current culture's currency symbol and decimals, so the display
        // changes with the machine's locale.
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
    }

    private void BtnActionDeleteMachine_Click(object? sender, RoutedEventArgs e)
    {
    }
}
