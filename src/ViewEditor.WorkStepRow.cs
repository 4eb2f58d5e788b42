/*
 * Builds in code the row used for each work step. The row is a drop-target grid holding a
 * full-width edit button, whose six-column content grid is bound to the step's properties. Drag
 * and delete buttons sit over the row's right edge. Every binding and click handler relies on the
 * row's DataContext being the WorkStep. The class also supplies a horizontal wrap panel used to
 * lay out the items.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace MakersApp
{
    public partial class ViewEditor : UserControl
    {
        // Row of a single work step in the editor list
        private Grid BuildWorkStepRow()
        {
            var root = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // The whole row accepts drops, and the drop handlers are registered through AddHandler
            // on the root grid.
            DragDrop.SetAllowDrop(root, true);
            root.AddHandler(DragDrop.DropEvent, Item_Drop);
            root.AddHandler(DragDrop.DragOverEvent, Item_DragOver);
            root.AddHandler(DragDrop.DragLeaveEvent, Item_DragLeave);

            // The edit button covers the whole row, and its click handler reads the inherited
            // DataContext to find the step.
            var editButton = new Button();
            editButton.Classes.Add("ListRowBtn");
            editButton.Click += BtnEditWorkStep_Click;
            root.Children.Add(editButton);

            var rowGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("45,2.5*,2.5*,1.5*,1.5*,100")
            };
            editButton.Content = rowGrid;

            // Icon with group colour
            var iconPanel = new Panel
            {
                Width = 32,
                Height = 32,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetColumn(iconPanel, 0);
            rowGrid.Children.Add(iconPanel);

            // A tinted background at 0.2 opacity and a full-colour frame together show the step's
            // LinkGroupColor.
            var iconBackground = new Border
            {
                Opacity = 0.2,
                CornerRadius = new CornerRadius(8)
            };
            iconBackground.Bind(Border.BackgroundProperty, new Binding("LinkGroupColor"));
            iconPanel.Children.Add(iconBackground);

            var iconFrame = new Border
            {
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8)
            };
            iconFrame.Bind(Border.BorderBrushProperty, new Binding("LinkGroupColor"));
            iconPanel.Children.Add(iconFrame);

            var iconText = new TextBlock
            {
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.9
            };
            // The gear fallback shows when the Icon binding fails.
            iconText.Bind(TextBlock.TextProperty, new Binding("Icon") { FallbackValue = "⚙\uFE0F" });
            iconPanel.Children.Add(iconText);

            // Description
            var descriptionPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 15, 0)
            };
            Grid.SetColumn(descriptionPanel, 1);
            rowGrid.Children.Add(descriptionPanel);

            var descriptionText = new TextBlock();
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            descriptionText.Classes.Add("ListTitle");
            descriptionPanel.Children.Add(descriptionText);

            // Machines
            var machinesText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(machinesText, 2);
            machinesText.Bind(TextBlock.TextProperty, new Binding("MachineNamesDisplay"));
            // The foreground follows the resource, so a theme change recolours the text.
            machinesText.Bind(TextBlock.ForegroundProperty, machinesText.GetResourceObservable("BrushTextDim"));
            rowGrid.Children.Add(machinesText);

            // Time
            var minutesText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 15, 0)
            };
            Grid.SetColumn(minutesText, 3);
            // Shows TotalCalculatedMinutes, which CalculateTotals sets to the step's minutes plus
            // its children's.
            minutesText.Bind(TextBlock.TextProperty, new Binding("TotalCalculatedMinutes") { StringFormat = "{0} Min." });
            minutesText.Classes.Add("ListTitle");
            rowGrid.Children.Add(minutesText);

            // Cost
            var costText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(costText, 4);
            // CachedCost is the rounded per-piece step cost, shown in currency format.
            costText.Bind(TextBlock.TextProperty, new Binding("CachedCost") { StringFormat = "{0:C}" });
            costText.Bind(TextBlock.ForegroundProperty, costText.GetResourceObservable("BrushTextHighlight"));
            rowGrid.Children.Add(costText);

            // Actions
            var actionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Spacing = 5
            };
            // The actions go into the root, not the edit button, so clicking them does not open
            // the editor.
            root.Children.Add(actionPanel);

            var dragButton = new Button();
            dragButton.Classes.Add("IconDrag");
            // Dragging starts from the handle's pointer press and move events.
            dragButton.PointerPressed += Item_PointerPressed;
            dragButton.PointerMoved += Item_PointerMoved;
            actionPanel.Children.Add(dragButton);

            var deleteButton = new Button();
            deleteButton.Classes.Add("IconDelete");
            deleteButton.Click += BtnActionDeleteWorkStep_Click;
            actionPanel.Children.Add(deleteButton);

            return root;
        }

        private static Panel BuildWorkStepItemsPanel()
        {
            // Items wrap horizontally instead of forming a single column.
            return new WrapPanel { Orientation = Orientation.Horizontal };
        }
    }
}
