/*
 * Builds in code the visual tree for one list row of the workshop view and returns it. The row is
 * a grid holding two sibling buttons in the same cell: a wide edit button whose content is a
 * five-column grid (icon, name, date, cost), and a delete button laid over its right edge. Texts
 * bind to Name, Date and Cost on the row's inherited data context. Click handlers and resources
 * come from the owning ViewWorkshop, so that view is resolved from the service provider before any
 * control is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace MakersApp
{
    public partial class ViewWorkshop : UserControl
    {
        private partial class GeneralRowTemplate
        {
            /// <summary>
            /// Builds one investment row: an edit button holding icon, name, date and cost, and a delete button.
            /// </summary>
            public static object Build(IServiceProvider serviceProvider)
            {
                // Everything below uses root for handlers and resources, so it is resolved first.
                var context = CreateContext(serviceProvider);
                var root = context.RootObject;

                var rowGrid = new Grid();
                // The bottom margin of 10 spaces consecutive rows apart.
                rowGrid.Margin = new Thickness(0d, 0d, 0d, 10d);

                var editButton = new Button();
                // Neither button gets a row or column, so both fill the one cell. The delete
                // button, added later, draws on top. Because they are siblings, a delete click
                // does not bubble into the edit button.
                rowGrid.Children.Add(editButton);
                editButton.Classes.Add("ListRowBtn");
                // With handledEventsToo set to false, this handler is skipped once an earlier
                // handler marks the click handled.
                editButton.AddHandler(Button.ClickEvent, root.BtnEditInvestment_Click, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, false);

                var contentGrid = new Grid();
                editButton.Content = contentGrid;
                // The 45 px icon column and the 60 px right column are fixed; the 60 px keeps the
                // cost badge clear of the overlaid delete button. The rest splits 3 : 1.5 : 1.5.
                // For example, at 400 px total, 295 px remain, so name gets 147.5 and date and
                // cost get 73.75 each.
                contentGrid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(45d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(3d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.5, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.5, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(60d, GridUnitType.Pixel))
                };

                var iconPanel = new Panel();
                contentGrid.Children.Add(iconPanel);
                Grid.SetColumn(iconPanel, 0);
                // A 32 px panel aligned left in the 45 px column leaves 13 px before the name.
                iconPanel.Width = 32d;
                iconPanel.Height = 32d;
                iconPanel.HorizontalAlignment = HorizontalAlignment.Left;

                var iconFrame = new Border();
                iconPanel.Children.Add(iconFrame);
                iconFrame.Classes.Add("IconFrame");
                // NaN means auto size, so with Stretch the frame fills the whole 32×32 panel.
                iconFrame.Width = double.NaN;
                iconFrame.Height = double.NaN;
                iconFrame.HorizontalAlignment = HorizontalAlignment.Stretch;

                // Panel children overlap in the order added: frame, tinted background at 0.2
                // opacity, outline, then the icon on top.
                var iconBackground = new Border();
                iconPanel.Children.Add(iconBackground);
                iconBackground.Background = new ImmutableSolidColorBrush(0xFF34ACE0u);
                iconBackground.Opacity = 0.2;
                iconBackground.CornerRadius = new CornerRadius(8d, 8d, 8d, 8d);

                var iconBorder = new Border();
                iconPanel.Children.Add(iconBorder);
                iconBorder.BorderBrush = new ImmutableSolidColorBrush(0xFF34ACE0u);
                iconBorder.BorderThickness = new Thickness(1.5, 1.5, 1.5, 1.5);
                iconBorder.CornerRadius = new CornerRadius(8d, 8d, 8d, 8d);

                var icon = new PathIcon();
                iconPanel.Children.Add(icon);
                // The as cast gives null when the resource is missing or not a Geometry, which
                // leaves the icon blank instead of throwing.
                icon.Data = root.FindResource("Icon_Subscription") as Geometry;
                icon.Width = 14d;
                icon.Height = 14d;
                icon.VerticalAlignment = VerticalAlignment.Center;
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                icon.Opacity = 0.9;

                var nameText = new TextBlock();
                contentGrid.Children.Add(nameText);
                Grid.SetColumn(nameText, 1);
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.Classes.Add("ListTitle");
                nameText.VerticalAlignment = VerticalAlignment.Center;
                nameText.Margin = new Thickness(0d, 0d, 15d, 0d);

                var dateText = new TextBlock();
                contentGrid.Children.Add(dateText);
                Grid.SetColumn(dateText, 2);
                // The format pattern gives two-digit day, two-digit month and four-digit year,
                // separated by dots.
                dateText.Bind(TextBlock.TextProperty, new Binding("Date") { StringFormat = "{0:dd.MM.yyyy}" });
                // A dynamic resource follows later changes to that brush, unlike a one-time
                // lookup.
                dateText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextDim"));
                dateText.FontSize = 14d;
                dateText.FontWeight = FontWeight.SemiBold;
                dateText.VerticalAlignment = VerticalAlignment.Center;

                var costBadge = new Border();
                contentGrid.Children.Add(costBadge);
                Grid.SetColumn(costBadge, 3);
                costBadge.Classes.Add("HighlightBadge");
                costBadge.HorizontalAlignment = HorizontalAlignment.Left;

                var costText = new TextBlock();
                costBadge.Child = costText;
                // The C format uses the current culture's currency symbol and decimal places.
                costText.Bind(TextBlock.TextProperty, new Binding("Cost") { StringFormat = "{0:C}" });
                costText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextHighlight"));
                costText.FontWeight = FontWeight.Bold;
                costText.FontSize = 13d;

                var deleteButton = new Button();
                rowGrid.Children.Add(deleteButton);
                deleteButton.Classes.Add("IconDelete");
                deleteButton.Content = "🗑\uFE0F";
                deleteButton.AddHandler(Button.ClickEvent, root.BtnDeleteInvestment_Click, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, false);
                deleteButton.HorizontalAlignment = HorizontalAlignment.Right;
                deleteButton.VerticalAlignment = VerticalAlignment.Center;
                deleteButton.Margin = new Thickness(0d, 0d, 10d, 0d);
                // The tooltip text comes from a string resource, so it follows whatever strings
                // are loaded.
                deleteButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Str_Global_Delete"));

                return rowGrid;
            }

            // Wie beim XAML-Compiler: das Wurzelobjekt (die ViewWorkshop) kommt aus dem Service-Provider
            private sealed record Context(ViewWorkshop RootObject);

            /// <summary>
            /// GetService returns null when no ViewWorkshop is registered; the ! only silences the
            /// nullable warning, so root would then be null.
            /// </summary>
            private static Context CreateContext(IServiceProvider serviceProvider)
                => new((ViewWorkshop)serviceProvider.GetService(typeof(ViewWorkshop))!);
        }
    }
}
