/*
 * Builds a machine card in code as a button whose click opens the machine for editing, with a
 * faint machine icon, purchase date, name and cost, plus a corner delete button. Text bindings
 * give only property paths, so they read from whatever data context the tile picks up where it is
 * placed. Colours and label strings come from `BindResource`, which follows resource changes
 * rather than copying a value once. The hover tooltip is built by a separate helper that lays out
 * detail rows in a grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace MakersApp;

public partial class ViewWorkshop : UserControl
{
    /// <summary>
    /// Each call builds a new control tree, so one tile can be made per machine item.
    /// </summary>
    private Button CreateMachineTile()
    {
        var tile = new Button();
        tile.Classes.Add("GoldenTile");
        tile.Click += BtnEditMachine_Click;
        // A fresh tooltip is built for each tile, because an Avalonia control can have only one
        // parent.
        ToolTip.SetTip(tile, BuildMachineToolTip());

        var content = new Grid();

        // The icon is drawn as a watermark at low opacity, and its negative top and right margins
        // push it partly past the tile's corner.
        var icon = new PathIcon
        {
            Data = this.FindResource("Icon_Machines") as Geometry,
            Width = 110,
            Height = 110,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -20, -20, 0),
            Foreground = Brushes.White,
            Opacity = 0.15
        };
        content.Children.Add(icon);

        var info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(15)
        };

        var buyDate = new TextBlock
        {
            FontSize = 11,
            Foreground = Brushes.White,
            Opacity = 0.8,
            Margin = new Thickness(0, 0, 0, 2)
        };
        // The format string fixes day, month, year order, whatever the current culture is.
        buyDate.Bind(TextBlock.TextProperty, new Binding("BuyDate") { StringFormat = "{0:dd.MM.yyyy}" });
        info.Children.Add(buyDate);

        // Long names wrap to at most two lines and are then cut with an ellipsis.
        var name = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            LineHeight = 20
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        info.Children.Add(name);

        var cost = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 5, 0, 0)
        };
        // "C" formats with the current culture's currency symbol and decimals.
        cost.Bind(TextBlock.TextProperty, new Binding("AcquisitionCost") { StringFormat = "{0:C}" });
        BindResource(cost, TextBlock.ForegroundProperty, "BrushTextHighlight");
        info.Children.Add(cost);

        content.Children.Add(info);

        // The delete button shares the grid cell with the icon and text, and its ZIndex of 5 draws
        // it above them.
        var deleteButton = new Button
        {
            Content = "🗑\uFE0F",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 10, 0),
            ZIndex = 5
        };
        deleteButton.Classes.Add("IconDelete");
        deleteButton.Click += BtnActionDeleteMachine_Click;
        BindResource(deleteButton, ToolTip.TipProperty, "Str_Global_Delete");
        content.Children.Add(deleteButton);

        tile.Content = content;
        return tile;
    }

    /// <summary>
    /// Static and stateless: every value comes from bindings or resource lookups.
    /// </summary>
    private static Border BuildMachineToolTip()
    {
        var border = new Border
        {
            Padding = new Thickness(5),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
        };

        var panel = new StackPanel { Spacing = 10 };

        var title = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 18
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(title, TextBlock.ForegroundProperty, "BrushTextHighlight");
        panel.Children.Add(title);

        var separator = new Rectangle
        {
            Height = 1,
            Opacity = 0.5
        };
        BindResource(separator, Shape.FillProperty, "BrushBorder");
        panel.Children.Add(separator);

        // Labels get a fixed 90-pixel column and values take the rest; the three auto rows match
        // row indexes 0 to 2 used below.
        var details = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("90,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Margin = new Thickness(0, 5, 0, 0)
        };
        // A PowerWatts of 1500 shows as "1500 W".
        AddDetailRow(details, 0, "Str_Workshop_Col_Power", new Binding("PowerWatts") { StringFormat = "{0} W" });
        AddDetailRow(details, 1, "Str_Workshop_Col_Elec", new Binding("ElectricityPrice") { StringFormat = "{0:C} / kWh" });
        AddDetailRow(details, 2, "Str_Workshop_Col_BuyDate", new Binding("BuyDate") { StringFormat = "{0:dd.MM.yyyy}" });
        panel.Children.Add(details);

        border.Child = panel;
        return border;
    }

    /// <summary>
    /// Adds two text blocks per call, a resource-driven label in column 0 and a bound value in
    /// column 1. The row index must exist in the grid's row definitions.
    /// </summary>
    private static void AddDetailRow(Grid grid, int row, string labelKey, Binding value)
    {
        var label = new TextBlock { Margin = new Thickness(0, 0, 0, 5) };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        BindResource(label, TextBlock.TextProperty, labelKey);
        BindResource(label, TextBlock.ForegroundProperty, "BrushTextDim");
        grid.Children.Add(label);

        var text = new TextBlock { FontWeight = FontWeight.SemiBold };
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, value);
        BindResource(text, TextBlock.ForegroundProperty, "BrushTextWindow");
        grid.Children.Add(text);
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // The resource observable gives the current value and pushes later changes, so theme or
        // language switches reach existing tiles without rebuilding them.
        target.Bind(property, target.GetResourceObservable(key));
    }
}
