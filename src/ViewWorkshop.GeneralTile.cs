/*
 * Builds a golden investment tile showing a date, name and cost over a faded subscription icon.
 * The grid has no rows or columns, so all children share one cell and later ones draw over earlier
 * ones. Clicking the tile goes to the edit handler, and the corner delete button goes to the
 * delete handler. The text bindings resolve against the data context the tile inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace MakersApp;

public partial class ViewWorkshop : UserControl
{
    private Control CreateGeneralTile()
    {
        var tile = new Button();
        tile.Classes.Add("GoldenTile");
        tile.Click += BtnEditInvestment_Click;

        var grid = new Grid();
        tile.Content = grid;

        // The icon geometry is looked up in this control first, then in the application. If
        // neither holds a Geometry, the icon draws nothing. Negative margins push it past the
        // top-right corner.
        var backgroundIcon = new PathIcon
        {
            Data = (this.FindResource("Icon_Subscription") ?? Application.Current?.FindResource("Icon_Subscription")) as Geometry,
            Width = 110,
            Height = 110,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -20, -20, 0),
            Foreground = Brushes.White,
            Opacity = 0.15
        };
        grid.Children.Add(backgroundIcon);

        var infoPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(15)
        };
        grid.Children.Add(infoPanel);

        var dateText = new TextBlock
        {
            FontSize = 11,
            Foreground = Brushes.White,
            Opacity = 0.8,
            Margin = new Thickness(0, 0, 0, 2)
        };
        dateText.Bind(TextBlock.TextProperty, new Binding("Date") { StringFormat = "{0:dd.MM.yyyy}" });
        infoPanel.Children.Add(dateText);

        // Long names wrap to at most three lines, then end in an ellipsis.
        var nameText = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis,
            LineHeight = 18
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        infoPanel.Children.Add(nameText);

        var costText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 5, 0, 0)
        };
        // The C format uses the current culture's currency symbol and decimals.
        costText.Bind(TextBlock.TextProperty, new Binding("Cost") { StringFormat = "{0:C}" });
        // An observable resource binding keeps the brush in step if the resource changes later.
        costText.Bind(TextBlock.ForegroundProperty, costText.GetResourceObservable("BrushTextHighlight"));
        infoPanel.Children.Add(costText);

        // ZIndex lifts this button above the icon and text panel in the shared cell.
        var deleteButton = new Button
        {
            Content = "🗑\uFE0F",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 10, 0),
            ZIndex = 5
        };
        deleteButton.Classes.Add("IconDelete");
        deleteButton.Click += BtnDeleteInvestment_Click;
        deleteButton.Bind(ToolTip.TipProperty, deleteButton.GetResourceObservable("Str_Global_Delete"));
        grid.Children.Add(deleteButton);

        return tile;
    }
}
