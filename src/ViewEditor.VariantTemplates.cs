/*
 * Builds in code the visual trees that show a variant either as a large tile or as a list row,
 * plus the stack panel that holds them. Each button in both templates binds its Tag to the whole
 * data item. The shared handlers BtnVariantTab_Click, BtnEditVariantName_Click and
 * OnDeleteVariantClick can then find the clicked variant from the sender. Name text binds to the
 * item's Name, and icon geometries are looked up from this control's resources when a template is
 * built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;


namespace MakersApp
{
    public partial class ViewEditor : UserControl
    {
        /// <summary>
        /// Builds the tile form. The root Panel stacks its children in one cell, so the edit and
        /// delete panel is overlaid on the tile's top-left corner as a sibling of the tile button
        /// rather than being part of its content.
        /// </summary>
        private Control BuildVariantTileTemplate()
        {
            var root = new Panel();

            var tileButton = new Button
            {
                Width = 250,
                MinHeight = 110
            };
            tileButton.Classes.Add("ProjectTile");
            tileButton.Click += BtnVariantTab_Click;
            // Binding "." binds Tag to the DataContext itself, the variant object, instead of one
            // of its properties.
            tileButton.Bind(Control.TagProperty, new Binding("."));
            root.Children.Add(tileButton);

            var tileGrid = new Grid();
            tileButton.Content = tileGrid;

            // A faint watermark. The negative top and right margins push it 10 px past the tile's
            // top-right corner, and opacity 0.08 keeps it behind the text visually. If the lookup
            // yields no Geometry, Data stays null and nothing is drawn.
            var backgroundIcon = new PathIcon
            {
                Data = this.FindResource("Icon_Variant") as Geometry,
                Width = 80,
                Height = 80,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                Margin = new Thickness(0, -10, -10, 0),
                Foreground = Avalonia.Media.Brushes.White,
                Opacity = 0.08
            };
            tileGrid.Children.Add(backgroundIcon);

            var titlePanel = new StackPanel
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Margin = new Thickness(25, 20, 20, 20)
            };
            tileGrid.Children.Add(titlePanel);

            // Long names wrap onto at most two lines, and anything beyond that is cut with an
            // ellipsis.
            var nameText = new TextBlock
            {
                FontSize = 18,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = Avalonia.Media.Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            titlePanel.Children.Add(nameText);

            var actionPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                Margin = new Thickness(20, 15, 0, 0),
                Spacing = 5
            };
            // Added to root, not tileGrid, so it sits beside the tile button in the overlay rather
            // than inside its content.
            root.Children.Add(actionPanel);

            var editButton = new Button
            {
                Width = 36,
                Height = 36,
                Opacity = 0.6
            };
            editButton.Classes.Add("IconEdit");
            editButton.Click += BtnEditVariantName_Click;
            editButton.Bind(Control.TagProperty, new Binding("."));
            // A resource observable rather than a one-off lookup, so the tooltip follows later
            // changes to that resource.
            editButton.Bind(ToolTip.TipProperty, editButton.GetResourceObservable("Str_Editor_Tooltip_RenameVariant"));
            editButton.Content = new PathIcon
            {
                Data = this.FindResource("Icon_Edit") as Geometry,
                Width = 16,
                Height = 16
            };
            actionPanel.Children.Add(editButton);

            var deleteButton = new Button
            {
                Content = "🗑\uFE0F",
                Width = 36,
                Height = 36,
                Opacity = 0.6
            };
            deleteButton.Classes.Add("IconDelete");
            deleteButton.Click += OnDeleteVariantClick;
            deleteButton.Bind(Control.TagProperty, new Binding("."));
            deleteButton.Bind(ToolTip.TipProperty, deleteButton.GetResourceObservable("Str_Editor_Tooltip_DeleteVariant"));
            actionPanel.Children.Add(deleteButton);

            return root;
        }

        /// <summary>
        /// Builds the list-row form. As with the tile, the root Grid has no column definitions, so
        /// the row button and the right-aligned action panel overlap in one cell. The bottom margin
        /// of 10 separates consecutive rows.
        /// </summary>
        private Control BuildVariantRowTemplate()
        {
            var root = new Grid
            {
                Margin = new Thickness(0, 0, 0, 10)
            };

            var rowButton = new Button();
            rowButton.Classes.Add("ListRowBtn");
            rowButton.Click += BtnVariantTab_Click;
            rowButton.Bind(Control.TagProperty, new Binding("."));
            root.Children.Add(rowButton);

            var rowGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("45,*,120")
            };
            rowButton.Content = rowGrid;

            var variantIcon = new PathIcon
            {
                Data = this.FindResource("Icon_Variant") as Geometry,
                Width = 18,
                Height = 18,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            Grid.SetColumn(variantIcon, 0);
            rowGrid.Children.Add(variantIcon);

            var nameText = new TextBlock
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 1);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Classes.Add("ListTitle");
            rowGrid.Children.Add(nameText);

            var actionPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Spacing = 5
            };
            root.Children.Add(actionPanel);

            var editButton = new Button();
            editButton.Classes.Add("IconEdit");
            editButton.Click += BtnEditVariantName_Click;
            editButton.Bind(Control.TagProperty, new Binding("."));
            editButton.Content = new PathIcon
            {
                Data = this.FindResource("Icon_Edit") as Geometry,
                Width = 16,
                Height = 16
            };
            actionPanel.Children.Add(editButton);

            var deleteButton = new Button
            {
                Content = "🗑\uFE0F"
            };
            deleteButton.Classes.Add("IconDelete");
            deleteButton.Click += OnDeleteVariantClick;
            deleteButton.Bind(Control.TagProperty, new Binding("."));
            actionPanel.Children.Add(deleteButton);

            return root;
        }

        /// <summary>
        /// Returns only an empty container; variant tiles or rows are added elsewhere.
        /// </summary>
        private Control BuildVariantListPanel()
        {
            var panel = new StackPanel();
            // Spacing is set at Template priority rather than as a local value, so code that later
            // assigns Spacing directly replaces the 10 px default.
            panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
            return panel;
        }
    }
}
