/*
 * Builds one project's row for the projects list in code. The row is a full-width open button
 * whose content is a six-column grid: an icon, the project name with status and variant note,
 * material and work-step counters, the creation date, and an empty trailing column. A delete
 * button sits over the right edge of the row. Every shown value is bound against the row's data
 * context, so the same built row shows whichever project item it is given. Theme brushes and
 * tooltip texts go through BindResource and follow later resource changes.
 */
namespace MakersApp
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;

    public partial class ViewProjects : UserControl
    {
        /// <summary>
        /// The outer grid has a single cell, so the open button and the delete button overlap
        /// there. The delete button is added second and is drawn above the open button. The bottom
        /// margin of 10 separates consecutive rows.
        /// </summary>
        private Control BuildProjectRow()
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };

            var openButton = new Button();
            openButton.Classes.Add("ListRowBtn");
            openButton.Click += BtnOpenProject_Click;
            BindResource(openButton, ToolTip.TipProperty, "Str_Global_Open");
            row.Children.Add(openButton);

            // The columns are 40 px for the icon and 60 px at the end, and the star columns split
            // the rest 2.5:1:1:1.5. For example, with 700 px available, 600 px remain for six star
            // units of 100 each: 250 for the title, 100 for each counter and 150 for the date.
            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,2.5*,*,*,1.5*,60")
            };
            openButton.Content = content;

            var icon = new PathIcon
            {
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(5, 0, 0, 0)
            };
            // The geometry and the converter are looked up once, when the row is built, unlike the
            // resource-observable brushes. If a key is missing, the `as` cast leaves null.
            icon.Data = this.FindResource("Icon_Projects") as Geometry;
            // The icon colour is computed from ProjectName by the GradientConverter resource, so
            // it changes whenever the name changes.
            icon.Bind(TemplatedControl.ForegroundProperty, new Binding("ProjectName")
            {
                Converter = this.FindResource("GradientConverter") as IValueConverter
            });
            Grid.SetColumn(icon, 0);
            content.Children.Add(icon);

            var titleColumn = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 15, 0)
            };
            Grid.SetColumn(titleColumn, 1);
            content.Children.Add(titleColumn);

            var titleLine = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            titleColumn.Children.Add(titleLine);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 16,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("ProjectName"));
            BindResource(nameText, TextBlock.ForegroundProperty, "BrushTextWindow");
            titleLine.Children.Add(nameText);

            var statusBorder = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(statusBorder, Border.BackgroundProperty, "BrushCardSub");
            titleLine.Children.Add(statusBorder);

            var statusText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
            BindResource(statusText, TextBlock.ForegroundProperty, "BrushTextHighlight");
            statusBorder.Child = statusText;

            var variantsText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 2, 0, 0)
            };
            variantsText.Bind(TextBlock.TextProperty, new Binding("AdditionalVariantsText"));
            BindResource(variantsText, TextBlock.ForegroundProperty, "BrushTextHighlight");
            // When HasAdditionalVariants is false, the variant line is hidden and takes no space,
            // and the title block shrinks to the name line.
            variantsText.Bind(Visual.IsVisibleProperty, new Binding("HasAdditionalVariants"));
            titleColumn.Children.Add(variantsText);

            // Counter badges go into columns 2 and 3 and bind through nested count paths on the
            // project's collections.
            content.Children.Add(CreateCounterBadge(2, "📦", "Materials.Count"));
            content.Children.Add(CreateCounterBadge(3, "⚙\uFE0F", "WorkSteps.Count"));

            var dateColumn = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(dateColumn, 4);
            content.Children.Add(dateColumn);

            dateColumn.Children.Add(new TextBlock
            {
                Text = "📅",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.5
            });

            var dateText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The date is shown as a two-digit day, a two-digit month and a four-digit year,
            // separated by dots.
            dateText.Bind(TextBlock.TextProperty, new Binding("CreatedAt") { StringFormat = "{0:dd.MM.yyyy}" });
            BindResource(dateText, TextBlock.ForegroundProperty, "BrushTextDim");
            dateColumn.Children.Add(dateText);

            // The last column only holds an empty panel. The delete button lives in the outer
            // grid, not in this content grid.
            var spacer = new Panel();
            Grid.SetColumn(spacer, 5);
            content.Children.Add(spacer);

            // This button is a sibling of the open button, not its content. Its clicks reach
            // BtnDeleteProject_Click without also going through BtnOpenProject_Click.
            var deleteButton = new Button
            {
                Content = "🗑\uFE0F",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 15, 0),
                Opacity = 0.5
            };
            deleteButton.Classes.Add("IconDelete");
            deleteButton.Click += BtnDeleteProject_Click;
            BindResource(deleteButton, ToolTip.TipProperty, "Str_Global_Delete");
            row.Children.Add(deleteButton);

            return row;
        }

        /// <summary>
        /// Builds a bordered badge placed in the given grid column, showing a symbol and a count
        /// bound to countPath on the inherited data context. The background colour has alpha 0, so
        /// the badge is transparent and only its border brush shows.
        /// </summary>
        private static Border CreateCounterBadge(int column, string symbol, string countPath)
        {
            var badge = new Border
            {
                Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFFu)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 4, 10, 4),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(badge, Border.BorderBrushProperty, "BrushBorder");
            Grid.SetColumn(badge, column);

            var line = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            badge.Child = line;

            line.Children.Add(new TextBlock
            {
                Text = symbol,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });

            var countText = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.Bold
            };
            countText.Bind(TextBlock.TextProperty, new Binding(countPath));
            BindResource(countText, TextBlock.ForegroundProperty, "BrushTextWindow");
            line.Children.Add(countText);

            return badge;
        }

        /// <summary>
        /// The property is bound to GetResourceObservable rather than set to a fixed value. The
        /// target therefore picks up a new value whenever the resource under the key changes or
        /// resolves differently in the control's resource scope.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
