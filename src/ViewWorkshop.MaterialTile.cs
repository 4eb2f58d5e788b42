/*
 * Builds the clickable tile for one material entirely in code, along with its hover tooltip and
 * delete button. Every displayed value (Name, CategoryDisplay, ContentInput, ReadableStock,
 * ReadablePriceInfo) is a binding path, so each value resolves against whatever DataContext the
 * tile receives. Colors and label texts go through dynamic resource bindings, so changes to those
 * resources reach tiles that already exist. Two static helpers build matching label and value
 * cells for the tooltip's detail grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace MakersApp
{
    public partial class ViewWorkshop : UserControl
    {
        private Button CreateMaterialTile()
        {
            var tile = new Button();
            tile.Classes.Add("GoldenTile");
            tile.Click += BtnEditMaterial_Click;

            var tooltipBorder = new Border
            {
                Padding = new Thickness(5),
                Background = Brushes.Transparent
            };
            // The tooltip tree is built once per tile, not on each hover.
            ToolTip.SetTip(tile, tooltipBorder);

            var details = new StackPanel { Spacing = 10 };
            tooltipBorder.Child = details;

            var title = new TextBlock
            {
                FontWeight = Avalonia.Media.FontWeight.Bold,
                FontSize = 18
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            BindResource(title, TextBlock.ForegroundProperty, "BrushTextHighlight");
            details.Children.Add(title);

            var separator = new Avalonia.Controls.Shapes.Rectangle
            {
                Height = 1,
                Opacity = 0.5
            };
            BindResource(separator, Avalonia.Controls.Shapes.Shape.FillProperty, "BrushBorder");
            details.Children.Add(separator);

            // The first column is a fixed 90 units wide for labels, and values take the rest. Row
            // i holds label i and value i, one Auto row per detail line.
            var infoGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("90,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                Margin = new Thickness(0, 5, 0, 0)
            };
            details.Children.Add(infoGrid);

            // Rows 0 to 2 get a 5 unit bottom margin to space the lines. The row 3 label uses zero
            // because nothing follows it.
            infoGrid.Children.Add(CreateDetailLabel(0, "Str_Dialog_Mat_Cat", new Thickness(0, 0, 0, 5)));
            infoGrid.Children.Add(CreateDetailValue(0, "CategoryDisplay"));
            infoGrid.Children.Add(CreateDetailLabel(1, "Str_Dialog_Mat_ContentPlate", new Thickness(0, 0, 0, 5)));
            infoGrid.Children.Add(CreateDetailValue(1, "ContentInput"));
            infoGrid.Children.Add(CreateDetailLabel(2, "Str_Editor_Col_Stock", new Thickness(0, 0, 0, 5)));
            infoGrid.Children.Add(CreateDetailValue(2, "ReadableStock"));
            infoGrid.Children.Add(CreateDetailLabel(3, "Str_Workshop_Value", new Thickness(0)));

            // The row 3 value is built inline rather than through CreateDetailValue because it
            // differs. It is italic with the highlight brush instead of semibold with the window
            // brush.
            var priceInfo = new TextBlock { FontStyle = Avalonia.Media.FontStyle.Italic };
            Grid.SetRow(priceInfo, 3);
            Grid.SetColumn(priceInfo, 1);
            priceInfo.Bind(TextBlock.TextProperty, new Binding("ReadablePriceInfo"));
            BindResource(priceInfo, TextBlock.ForegroundProperty, "BrushTextHighlight");
            infoGrid.Children.Add(priceInfo);

            // A Grid with no definitions puts all its children in one cell, so the icon, caption
            // and delete button overlap. Children added later draw above earlier ones.
            var content = new Grid();
            tile.Content = content;

            // FindResource runs once here, unlike the dynamic bindings. If the key is missing or
            // is not a Geometry, the cast gives null and the icon draws nothing. The negative
            // margin pushes the icon 20 units past the top and right edges.
            var backgroundIcon = new PathIcon
            {
                Data = this.FindResource("Icon_Material") as Geometry,
                Width = 110,
                Height = 110,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -20, -20, 0),
                Foreground = Brushes.White,
                Opacity = 0.15
            };
            content.Children.Add(backgroundIcon);

            var caption = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(15)
            };
            content.Children.Add(caption);

            // Long names wrap to at most three lines, with an ellipsis on the last. The fixed
            // LineHeight keeps those lines evenly spaced.
            var nameText = new TextBlock
            {
                FontSize = 16,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 3,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = 18
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            caption.Children.Add(nameText);

            var stockText = new TextBlock
            {
                FontSize = 13,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Margin = new Thickness(0, 5, 0, 0)
            };
            stockText.Bind(TextBlock.TextProperty, new Binding("ReadableStock"));
            BindResource(stockText, TextBlock.ForegroundProperty, "BrushTextHighlight");
            caption.Children.Add(stockText);

            // A ZIndex of 5 keeps this button above the icon and caption that share its cell.
            var deleteButton = new Button
            {
                Content = "🗑\uFE0F",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 10, 10, 0),
                ZIndex = 5
            };
            deleteButton.Classes.Add("IconDelete");
            deleteButton.Click += BtnActionDeleteMaterial_Click;
            BindResource(deleteButton, ToolTip.TipProperty, "Str_Global_Delete");
            content.Children.Add(deleteButton);

            return tile;
        }

        /// <summary>
        /// Places a dimmed label in column 0 of the given row. Its text comes from a resource key
        /// rather than the data context.
        /// </summary>
        private static TextBlock CreateDetailLabel(int row, string textKey, Thickness margin)
        {
            var label = new TextBlock { Margin = margin };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            BindResource(label, TextBlock.TextProperty, textKey);
            BindResource(label, TextBlock.ForegroundProperty, "BrushTextDim");
            return label;
        }

        /// <summary>
        /// Places a value in column 1 of the given row, bound to the given path on the inherited
        /// DataContext.
        /// </summary>
        private static TextBlock CreateDetailValue(int row, string path)
        {
            var value = new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold };
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding(path));
            BindResource(value, TextBlock.ForegroundProperty, "BrushTextWindow");
            return value;
        }

        /// <summary>
        /// Lets any property track a resource key. The DynamicResourceExtension looks the key up
        /// from the target's place in the tree and updates the property when the resource changes.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
        {
            target.Bind(property, new DynamicResourceExtension(resourceKey));
        }
    }
}
