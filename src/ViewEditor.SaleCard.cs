/*
 * Builds the card shown for one sale in code. Its texts are bound to properties of the inherited
 * DataContext, and its brushes and label strings are bound to dynamic resources. Each action
 * button routes its click to a handler that reads the sale from the sender's DataContext and opens
 * the sale dialog or the invoice preview, or hands the click on to the delete logic.
 * OpenSaleDialog recalculates totals before passing the cost, project and active variant name to
 * the dialog. ShowCustomMessage opens a modal message box owned by the enclosing window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace MakersApp
{
    public partial class ViewEditor : UserControl
    {
        // Card shown for each sale in the sales list
        private Control BuildSaleCard()
        {
            // Outer container of the card; the 15 px bottom margin separates consecutive cards in
            // the list.
            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 0, 0, 15),
                BorderThickness = new Thickness(1)
            };
            // A DynamicResourceExtension binding looks the brush up by key at runtime and updates
            // it when the resource changes, so cards follow a theme switch without being rebuilt.
            card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrushInput"));
            card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BrushBorder"));

            // The star column takes the remaining width for the details, while the Auto column is
            // only as wide as the action buttons.
            var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            card.Child = layout;

            // The four Auto rows hold, in order, the header, variant badge, amounts and note; the
            // right margin keeps the details clear of the buttons.
            var details = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                Margin = new Thickness(0, 0, 15, 0)
            };
            Grid.SetColumn(details, 0);
            layout.Children.Add(details);

            // Header: quantity, date, platform
            var header = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(header, 0);
            details.Children.Add(header);

            var quantityText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 16,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // The binding has no explicit source, so it resolves against the DataContext inherited
            // from the card; "x{0}" turns a quantity of 3 into "x3".
            quantityText.Bind(TextBlock.TextProperty, new Binding("QuantitySold") { StringFormat = "x{0}" });
            quantityText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextWindow"));
            header.Children.Add(quantityText);

            var dateText = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // The custom format puts the day and month as two digits, separated by dots, before
            // the four-digit year, whatever the current culture's date pattern is.
            dateText.Bind(TextBlock.TextProperty, new Binding("Date") { StringFormat = "{0:dd.MM.yyyy}" });
            dateText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextDim"));
            header.Children.Add(dateText);

            var platformText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            platformText.Bind(TextBlock.TextProperty, new Binding("Platform"));
            platformText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextHighlight"));
            header.Children.Add(platformText);

            // Variant badge
            var variantBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 2, 5, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 10),
                BorderThickness = new Thickness(1)
            };
            // Left alignment makes the badge shrink to the width of its text instead of stretching
            // across the whole row.
            Grid.SetRow(variantBadge, 1);
            variantBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrushCardSub"));
            variantBadge.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BrushBorder"));
            details.Children.Add(variantBadge);

            var variantText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            variantText.Bind(TextBlock.TextProperty, new Binding("VariantName"));
            variantText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextDim"));
            variantBadge.Child = variantText;

            // Amounts: revenue and profit
            var amounts = new StackPanel { Spacing = 2 };
            Grid.SetRow(amounts, 2);
            details.Children.Add(amounts);

            var revenueRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            amounts.Children.Add(revenueRow);

            var revenueLabel = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The label text is a string resource rather than a literal, so it follows a language
            // switch like the brushes follow the theme.
            revenueLabel.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Str_Editor_Revenue"));
            revenueLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextDim"));
            revenueRow.Children.Add(revenueLabel);

            var revenueValue = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            // "{0:C}" formats the value as currency for the current culture, for example 12.5 as
            // "12,50 €" under de-DE.
            revenueValue.Bind(TextBlock.TextProperty, new Binding("SoldPrice") { StringFormat = "{0:C}" });
            revenueValue.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextWindow"));
            revenueRow.Children.Add(revenueValue);

            var profitRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            amounts.Children.Add(profitRow);

            // Bottom alignment plus a 3 px bottom margin places the 12 pt label against the lower
            // part of the larger 18 pt profit value in the same row.
            var profitLabel = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 3)
            };
            profitLabel.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Str_Editor_Box_Profit"));
            profitLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextDim"));
            profitRow.Children.Add(profitLabel);

            var profitValue = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 18,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            profitValue.Bind(TextBlock.TextProperty, new Binding("Profit") { StringFormat = "{0:C}" });
            profitValue.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextHighlight"));
            profitRow.Children.Add(profitValue);

            // Note
            var noteText = new TextBlock
            {
                FontStyle = FontStyle.Italic,
                FontSize = 12,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            // Row 3 of the details grid; the 8 px top margin still applies when Note is empty.
            Grid.SetRow(noteText, 3);
            noteText.Bind(TextBlock.TextProperty, new Binding("Note"));
            noteText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushTextDim"));
            details.Children.Add(noteText);

            // Actions
            var actions = new StackPanel
            {
                Spacing = 5,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The action column is centered vertically, so the buttons sit beside the middle of
            // the details however tall they grow.
            Grid.SetColumn(actions, 1);
            layout.Children.Add(actions);

            var invoiceButton = new Button { Content = "📄" };
            invoiceButton.Classes.Add("IconEdit");
            // Tag holds the card's data item itself; the click handlers read the sale from
            // DataContext, which the button inherits from the card.
            invoiceButton.Bind(Control.TagProperty, new Binding("."));
            // The handler is registered for both direct and bubbling routes, so it is called for
            // the click raised on this button.
            invoiceButton.AddHandler(Button.ClickEvent, BtnGenerateInvoice_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            invoiceButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Str_Editor_Tooltip_Invoice"));
            actions.Children.Add(invoiceButton);

            var editButton = new Button();
            editButton.Classes.Add("IconEdit");
            editButton.Bind(Control.TagProperty, new Binding("."));
            editButton.AddHandler(Button.ClickEvent, BtnEditSale_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            editButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Str_Global_EditIcon"));
            // Unlike the dynamic bindings, the edit icon geometry is looked up once while the card
            // is built. A later resource change does not update it, and a missing key leaves the
            // icon without data because of the as-cast.
            editButton.Content = new PathIcon
            {
                Data = this.FindResource("Icon_Edit") as Geometry,
                Width = 16,
                Height = 16
            };
            actions.Children.Add(editButton);

            var deleteButton = new Button { Content = "🗑️" };
            deleteButton.Classes.Add("IconDelete");
            deleteButton.Bind(Control.TagProperty, new Binding("."));
            deleteButton.AddHandler(Button.ClickEvent, BtnDeleteSale_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            deleteButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Str_Global_Delete"));
            actions.Children.Add(deleteButton);

            return card;
        }

        // Öffnet den Verkaufsdialog: neu (editSale null) oder für einen vorhandenen Verkauf
        private void OpenSaleDialog(SaleEntry? editSale)
        {
            // The dialog is found by name in this view; when it is absent, the method returns
            // without recalculating or showing anything.
            var overlaySale = this.FindControl<DialogSale>("OverlaySale");
            if (overlaySale == null) return;
            // Totals are recalculated before Setup reads _lastCalculatedTotalCost, so swapping
            // these two calls would hand the dialog the value from an earlier calculation.
            CalculateTotals();
            overlaySale.Setup(editSale, _lastCalculatedTotalCost, _project, _activeVariant.Name);
            ShowOverlay(overlaySale);
        }

        private void BtnBookSale_Click(object? sender, RoutedEventArgs e) => OpenSaleDialog(null);

        private void BtnGenerateInvoice_Click(object? sender, RoutedEventArgs e)
        {
            var overlayInvoicePreview = this.FindControl<DialogInvoicePreview>("OverlayInvoicePreview");
            // Leaves silently when the sender carries no SaleEntry context or the preview overlay
            // cannot be found, so nothing is stored or shown.
            if ((sender as Control)?.DataContext is not SaleEntry sale || overlayInvoicePreview == null) return;
            // The sale is kept on the view so that it remains available after this handler
            // returns, while the preview is open.
            _currentInvoiceSale = sale;
            // The second argument is passed as false for previews opened from a sale card.
            overlayInvoicePreview.Setup(sale, false);
            ShowOverlay(overlayInvoicePreview);
        }

        private void BtnEditSale_Click(object? sender, RoutedEventArgs e)
        {
            // Clicks from controls whose DataContext is not a SaleEntry are ignored, so editing
            // never falls back to the new-sale path that null would select.
            if ((sender as Control)?.DataContext is SaleEntry sale) OpenSaleDialog(sale);
        }

        /// <summary>
        /// The sender and arguments are passed on unchanged, so the delete logic can read the sale
        /// from the sender in the same way.
        /// </summary>
        private void BtnDeleteSale_Click(object? sender, RoutedEventArgs e) => OnDeleteSaleClick(sender, e);

        // Meldung mit eigenen Knöpfen über dem Fenster; liefert den Namen des geklickten Knopfes
        private async System.Threading.Tasks.Task<string> ShowCustomMessage(string title, string message, MsBox.Avalonia.Enums.Icon icon, System.Collections.Generic.List<MsBox.Avalonia.Models.ButtonDefinition> buttons)
        {
            // When the control is not hosted in a Window, for example before it is attached, no
            // box is shown and an empty string is returned, which callers must treat as no choice.
            if (TopLevel.GetTopLevel(this) is not Window owner) return "";
            var box = MsBox.Avalonia.MessageBoxManager.GetMessageBoxCustom(new MsBox.Avalonia.Dto.MessageBoxCustomParams
            {
                ContentTitle = title,
                ContentMessage = message,
                ButtonDefinitions = buttons,
                Icon = icon,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            });
            // The box is modal to the owner window; awaiting suspends the caller until the user
            // closes it.
            return await box.ShowWindowDialogAsync(owner);
        }
    }
}
