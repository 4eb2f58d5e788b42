/*
 * Builds, in code, a tile button for one data item: a grid layering a faint tools icon at top
 * right, a bottom-left stack of date, name and cost text, and a small delete button. The texts
 * bind by path to Date, Name and Cost on the DataContext the tile inherits. Tile clicks go to
 * BtnEditInvestment_Click and delete clicks go to BtnDeleteInvestment_Click.
 */
namespace MakersApp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
public partial class ViewWorkshop : UserControl
{
    private Button CreateToolTile()
    {
        var tile = new Button();
        tile.Classes.Add("GoldenTile");
        // Listening on the bubble route means a click on the nested delete button also reaches
        // this handler unless the delete handler marks it handled.
        tile.AddHandler(Button.ClickEvent, BtnEditInvestment_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var grid = new Grid();
        tile.Content = grid;

        var icon = new PathIcon();
        grid.Children.Add(icon);
        // The `as` cast leaves Data null, and the icon blank, if the resource is absent or is not
        // a Geometry.
        icon.Data = this.FindResource("Icon_Tools") as Geometry;
        icon.Width = 110;
        icon.Height = 110;
        icon.HorizontalAlignment = HorizontalAlignment.Right;
        icon.VerticalAlignment = VerticalAlignment.Top;
        // The negative margins push the 110-unit icon 20 units past the top and right edges.
        icon.Margin = new Thickness(0, -20, -20, 0);
        icon.Foreground = new ImmutableSolidColorBrush(Colors.White);
        icon.Opacity = 0.15;

        var details = new StackPanel();
        grid.Children.Add(details);
        details.VerticalAlignment = VerticalAlignment.Bottom;
        details.HorizontalAlignment = HorizontalAlignment.Left;
        details.Margin = new Thickness(15, 15, 15, 15);

        var dateText = new TextBlock();
        details.Children.Add(dateText);
        dateText.Bind(TextBlock.TextProperty, new Binding("Date") { StringFormat = "{0:dd.MM.yyyy}" });
        dateText.FontSize = 11;
        dateText.Foreground = new ImmutableSolidColorBrush(Colors.White);
        dateText.Opacity = 0.8;
        dateText.Margin = new Thickness(0, 0, 0, 2);

        var nameText = new TextBlock();
        details.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.FontSize = 16;
        nameText.FontWeight = FontWeight.Bold;
        nameText.Foreground = new ImmutableSolidColorBrush(Colors.White);
        nameText.TextWrapping = TextWrapping.Wrap;
        // With LineHeight 18, three lines cap the name at about 54 units; longer names end in an
        // ellipsis.
        nameText.MaxLines = 3;
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        nameText.LineHeight = 18;

        var costText = new TextBlock();
        details.Children.Add(costText);
        // The "C" format uses the current culture's currency symbol and decimals.
        costText.Bind(TextBlock.TextProperty, new Binding("Cost") { StringFormat = "{0:C}" });
        costText.FontSize = 14;
        // The resource observable keeps the brush in step if the resource changes later.
        costText.Bind(TextBlock.ForegroundProperty, costText.GetResourceObservable("BrushTextHighlight"));
        costText.FontWeight = FontWeight.Bold;
        costText.Margin = new Thickness(0, 5, 0, 0);

        var deleteButton = new Button();
        grid.Children.Add(deleteButton);
        deleteButton.Classes.Add("IconDelete");
        deleteButton.Content = "🗑\uFE0F";
        deleteButton.AddHandler(Button.ClickEvent, BtnDeleteInvestment_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        deleteButton.HorizontalAlignment = HorizontalAlignment.Right;
        deleteButton.VerticalAlignment = VerticalAlignment.Top;
        deleteButton.Margin = new Thickness(0, 10, 10, 0);
        // This keeps the delete button drawn above the icon and text that share its grid cell.
        deleteButton.ZIndex = 5;
        deleteButton.Bind(ToolTip.TipProperty, deleteButton.GetResourceObservable("Str_Global_Delete"));

        return tile;
    }
}
