/*
 * Deletes sales and variants behind a shared confirmation overlay, briefly highlights a sale row,
 * and exports cost reports and invoices as PDF. The delete handlers dim and disable MainContent,
 * show DialogConfirm, and await the user's answer. On confirmation they change _project, persist
 * it through SaveData, and return to the normal view through CloseAllOverlays. Deleting a sale
 * also puts material back into the workshop inventory, scaled by the quantity sold. Both export
 * handlers ask for a target path, call PdfExportService.GenerateProjectPdf, and confirm success in
 * the same overlay; exceptions thrown on the way are reported as a notification.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Animation;

namespace MakersApp
{
    public partial class ViewEditor : UserControl
    {
        /// <summary>
        /// The sale is taken from the clicked button's DataContext, so the button must sit inside a
        /// SaleEntry item template; any other sender makes the method return without doing
        /// anything.
        /// </summary>
        private async void OnDeleteSaleClick(object? sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var sale = btn?.DataContext as SaleEntry;
            if (sale == null) return;

            var overlayConfirm = this.FindControl<DialogConfirm>("OverlayConfirm");
            var overlayContainer = this.FindControl<Grid>("OverlayContainer");
            var mainContent = this.FindControl<Grid>("MainContent");

            // If any of the three named controls cannot be found, nothing is shown and nothing is
            // deleted.
            if (overlayConfirm != null && overlayContainer != null && mainContent != null)
            {
                // The overlay is made visible and the main content is dimmed to 0.4 opacity and
                // disabled before the await, so the list cannot be used while the question is
                // open.
                overlayConfirm.IsVisible = true; 
                overlayContainer.IsVisible = true;
                mainContent.Opacity = 0.4;
                mainContent.IsEnabled = false;

                // dynamische Texte nachladen
                string title = Avalonia.Application.Current?.Resources["Str_Editor_DelSaleTitle"]?.ToString() ?? "Verkauf löschen";
                // Each text falls back to a German literal when there is no current application or
                // the resource lookup yields null.
                string desc = Avalonia.Application.Current?.Resources["Str_Editor_DelSaleDesc"]?.ToString() ?? "Löschen?";
                string lblDel = Avalonia.Application.Current?.Resources["Str_Global_Delete"]?.ToString() ?? "Löschen";
                string lblCan = Avalonia.Application.Current?.Resources["Str_Global_Cancel"]?.ToString() ?? "Abbrechen";

                // With isYesNo set, the result is true for the delete button and false for cancel.
                bool result = await overlayConfirm.ShowAsync(
                    title,
                    desc,
                    lblDel,
                    lblCan,
                    "🗑️",
                    isYesNo: true);

                // On confirmation, material is refunded from the variant whose id equals
                // _project.LastActiveVariantId, or from _activeVariant when none matches, before
                // the sale is removed.
                if (result)
                {
                    // Material-Erstattung
                    var activeVariant = _project.Variants.FirstOrDefault(v => v.VariantId == _project.LastActiveVariantId) ?? _activeVariant;
                    
                    // Fokus: Wir modifizieren hier den globalen Materialbestand (Einkauf).
                    // Die Stück-Erstattung wird hier durch den Yield geteilt.
                    foreach (var rMat in activeVariant.Materials)
                    {
                        // Only materials linked by name to a global inventory entry are refunded;
                        // unlinked materials, names missing from the workshop, and a null workshop
                        // are all skipped.
                        if (!string.IsNullOrEmpty(rMat.LinkedGlobalMaterialName))
                        {
                            var linkedGlob = DataService.CurrentWorkshop?.MaterialInventory.FirstOrDefault(m => m.Name == rMat.LinkedGlobalMaterialName);
                            if (linkedGlob != null)
                            {
                                // A yield of zero or less counts as 1, which keeps the division
                                // defined. Example: a deduction of 2.0 with yield 4 gives 0.5 per
                                // piece, and 3 sold pieces add 1.5 to InStock.
                                decimal yieldVal = (rMat.Yield > 0) ? rMat.Yield : 1.0m;
                                decimal grossQtyPerPiece = rMat.GetGlobalStockDeduction(linkedGlob) / yieldVal;
                                linkedGlob.InStock += grossQtyPerPiece * sale.QuantitySold;
                            }
                        }
                    }

                    // The sale is removed only after the loop, which has already read
                    // sale.QuantitySold.
                    _project.Sales.Remove(sale);
                    // The inventory is saved through the workshop, and the project through
                    // SaveData below.
                    DataService.SaveWorkshop(); // Persistiert den zurück erstatteten Material-Bestand
                    
                    // Totals are recalculated after the removal, so they no longer include the
                    // deleted sale.
                    CalculateTotals();
                    SaveData();
                    (TopLevel.GetTopLevel(this) as MainWindow)?.UpdateFreemiumIndicator();
                    CloseAllOverlays();

                    ShowNotification(GetResString("Str_Editor_Notif_SaleDeleted", "Verkauf gelöscht. Material erstattet."), "🗑️");
                }
                else
                {
                    // Cancelling still has to undo the dimming and the overlay set up above.
                    CloseAllOverlays();
                }
            }
        }

        /// <summary>
        /// Same confirmation flow as the sale deletion, but the variant comes from the button's
        /// DataContext and nothing is refunded.
        /// </summary>
        private async void OnDeleteVariantClick(object? sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var variant = btn?.DataContext as ProjectVariant;
            if (variant == null) return;

            // At least one variant must remain; this guard runs before the dialog is shown.
            if (_project.Variants.Count <= 1)
            {
                ShowNotification(GetResString("Str_Editor_Notif_LastVariant", "Die letzte Variante kann nicht gelöscht werden."), "⚠️");
                return;
            }

            var overlayConfirm = this.FindControl<DialogConfirm>("OverlayConfirm");
            var overlayContainer = this.FindControl<Grid>("OverlayContainer");
            var mainContent = this.FindControl<Grid>("MainContent");

            if (overlayConfirm != null && overlayContainer != null && mainContent != null)
            {
                overlayConfirm.IsVisible = true; 
                overlayContainer.IsVisible = true;
                mainContent.Opacity = 0.4;
                mainContent.IsEnabled = false;

                // Unlike the sale dialog, these texts are fixed German literals rather than
                // resource lookups.
                bool result = await overlayConfirm.ShowAsync(
                    "Variante löschen",
                    $"Möchtest du die Variante '{variant.Name}' endgültig löschen?",
                    "Löschen",
                    "Abbrechen",
                    "🗑️",
                    isYesNo: true);

                if (result)
                {
                    _project.Variants.Remove(variant);
                    SaveData();
                    ShowNotification(GetResString("Str_Editor_Notif_VariantDeleted", "Variante gelöscht."), "🗑️");

                    // Because the count was at least two before the removal, First() always finds
                    // a remaining variant here.
                    if (_activeVariant == variant)
                    {
                        // Wechsle zur ersten verbliebenen Variante
                        SwitchToVariant(_project.Variants.First());
                    }
                    else
                    {
                        RefreshLists();
                        // Queued at Background priority, so it runs after higher-priority
                        // dispatcher work such as the layout caused by RefreshLists.
                        Dispatcher.UIThread.Post(() => UpdateVariantHighlighting(), DispatcherPriority.Background);
                    }
                }
                // Runs for both answers, restoring the main content either way.
                CloseAllOverlays();
            }
        }

        /// <summary>
        /// Briefly tints the row of the given sale. It waits 150 ms before looking up the row, so a
        /// sale that was just added has a chance to get its container. It also relies on listSales
        /// showing items in the same order as _project.Sales.
        /// </summary>
        private async Task HighlightSaleAsync(SaleEntry sale)
        {
            var listSales = this.FindControl<ItemsControl>("listSales");
            if (listSales == null || _project?.Sales == null) return;

            await Task.Delay(150);
            
            int index = _project.Sales.IndexOf(sale);
            if (index >= 0)
            {
                var container = listSales.ContainerFromIndex(index);
                // The container may be a ContentPresenter wrapping a Border or a Border itself; in
                // any other case no highlight happens.
                Border? targetBorder = (container as ContentPresenter)?.Child as Border ?? container as Border;
                
                if (targetBorder != null)
                {
                    var originalBg = targetBorder.Background;
                    
                    targetBorder.Transitions ??= new Avalonia.Animation.Transitions();
                    // The brush transition is added only once per border, so repeated highlights
                    // do not stack transitions.
                    if (!targetBorder.Transitions.OfType<BrushTransition>().Any(t => t.Property == Border.BackgroundProperty))
                    {
                        targetBorder.Transitions.Add(new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(400) });
                    }
                    
                    // Default is gold at zero opacity, which is invisible; it only becomes visible
                    // when the BrushPrimary resource is a solid brush, whose color is then used at
                    // 0.35 opacity.
                    var highlightBrush = new SolidColorBrush(Avalonia.Media.Colors.Gold, 0);
                    
                    if (Avalonia.Application.Current?.Resources.TryGetValue("BrushPrimary", out var res) == true && res is ISolidColorBrush appBrush)
                    {
                        highlightBrush = new SolidColorBrush(appBrush.Color, 0.35);
                    }
                    
                    targetBorder.Background = highlightBrush;
                    
                    await Task.Delay(1200); // Highlight bleibt 1,2 Sekunden sichtbar
                    // After 1.2 seconds the saved background is restored, and the 400 ms
                    // transition animates both changes.
                    targetBorder.Background = originalBg;
                }
            }
        }

        /// <summary>
        /// Exports the cost report PDF for the whole project, with no sale and empty customer
        /// fields.
        /// </summary>
        private async void OnSaveCostProtocolClick(object? sender, RoutedEventArgs e)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            var saveTitle = Avalonia.Application.Current?.Resources["Str_Editor_SaveCostReport"]?.ToString() ?? "Nachweis speichern unter";

            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = saveTitle,
                SuggestedFileName = $"Herstellkosten_{_project.ProjectName}_{DateTime.Now:yyyyMMdd}.pdf",
                DefaultExtension = "pdf",
                FileTypeChoices = new[] { new FilePickerFileType("PDF Dokument") { Patterns = new[] { "*.pdf" } } }
            });

            // A cancelled picker returns null, and nothing is exported.
            if (file != null)
            {
                try
                {
                    string filePath = file.Path.LocalPath;
                    // Recalculated right before the export so the PDF reflects the current values.
                    CalculateTotals(); // Sicherstellen, dass Preise frisch kalkuliert sind

                    PdfExportService.GenerateProjectPdf(
                        project: _project,
                        settings: DataService.CurrentSettings,
                        targetPath: filePath,
                        isInvoice: false,
                        sale: null,
                        customer: "",
                        shipTo: "",
                        notes: "",
                        logoPath: "",
                        showShipping: true
                    );

                    // Overlay anzeigen
                    var overlayConfirm = this.FindControl<DialogConfirm>("OverlayConfirm");
                    var overlayContainer = this.FindControl<Grid>("OverlayContainer");

                    if (overlayConfirm != null && overlayContainer != null)
                    {
                        // Only the OK button is used here, since isYesNo is false and the cancel
                        // label is empty.
                        overlayContainer.IsVisible = true;
                        overlayConfirm.IsVisible = true;
                        
                        var exportSuccess = Avalonia.Application.Current?.Resources["Str_Global_ExportSuccess"]?.ToString() ?? "Export erfolgreich";
                        // The resource string must contain {0} for the path. Any other format
                        // placeholder would make string.Format throw, which the catch below
                        // reports.
                        var reportSuccessMsg = Avalonia.Application.Current?.Resources["Str_Editor_CostReportSuccess"]?.ToString() ?? "Der Nachweis wurde erfolgreich gespeichert unter:\n{0}";

                        await overlayConfirm.ShowAsync(
                            exportSuccess,
                            string.Format(reportSuccessMsg, filePath),
                            "OK",
                            "",
                            "✅",
                            false);
                        
                        CloseAllOverlays();
                    }
                }
                catch (Exception ex)
                {
                    // Fehler beim Speichern melden
                    CloseAllOverlays();
                    // Any failure from picking the path, generating the PDF or formatting a
                    // message ends up here, after the overlays have been closed.
                    ShowNotification(string.Format(GetResString("Fmt_Msg_AccLedger_ExportFail", "Export fehlgeschlagen: {0}"), ex.Message), "⚠️");
                }
            }
        }

        /// <summary>
        /// Saves the invoice for _currentInvoiceSale, which must already be set; the address,
        /// notes, logo and shipping choice are taken from the preview dialog.
        /// </summary>
        private async Task OnSaveAsPdfClick(DialogInvoicePreview previewDialog)
        {
            if (_currentInvoiceSale == null) return;

            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            var saveInvoice = Avalonia.Application.Current?.Resources["Str_Editor_SaveInvoice"]?.ToString() ?? "Rechnung speichern unter";

            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = saveInvoice,
                SuggestedFileName = $"Rechnung_{_project.ProjectName}_{_currentInvoiceSale.Date:yyyyMMdd}.pdf",
                DefaultExtension = "pdf",
                FileTypeChoices = new[] { new FilePickerFileType("PDF Dokument") { Patterns = new[] { "*.pdf" } } }
            });

            // A null file means the picker was cancelled, and the preview stays open.
            if (file != null)
            {
                try
                {
                    string filePath = file.Path.LocalPath;
                    PdfExportService.GenerateProjectPdf(
                        project: _project,
                        settings: DataService.CurrentSettings,
                        targetPath: filePath,
                        isInvoice: true,
                        sale: _currentInvoiceSale,
                        customer: previewDialog.CustomerAddress,
                        shipTo: previewDialog.ShippingAddress,
                        notes: previewDialog.Notes,
                        logoPath: previewDialog.LogoPath,
                        showShipping: previewDialog.ShowShipping
                    );
                    // The saved path is stored on the sale and persisted through SaveData only
                    // after the PDF was generated without an exception.
                    _currentInvoiceSale.InvoicePath = filePath;
                    SaveData();

                    // Dialog schließen
                    var overlayConfirm = this.FindControl<DialogConfirm>("OverlayConfirm");
                    // If the confirmation overlay cannot be found, the preview dialog stays
                    // visible.
                    if (overlayConfirm != null)
                    {
                        // The preview is hidden first, so the success message takes its place in
                        // the overlay.
                        previewDialog.IsVisible = false;
                        overlayConfirm.IsVisible = true;
                        
                        var exportSuccess = Avalonia.Application.Current?.Resources["Str_Global_ExportSuccess"]?.ToString() ?? "Export erfolgreich";
                        var invoiceSuccessMsg = Avalonia.Application.Current?.Resources["Str_Editor_InvoiceSuccess"]?.ToString() ?? "Die Rechnung wurde erfolgreich gespeichert unter:\n{0}";

                        await overlayConfirm.ShowAsync(
                            exportSuccess,
                            string.Format(invoiceSuccessMsg, filePath),
                            "OK",
                            "",
                            "✅",
                            false);
                        
                        // Nach Bestätigung alles schließen
                        CloseAllOverlays();
                    }
                }
                catch (Exception ex)
                {
                    // Fehler melden
                    ShowNotification(string.Format(GetResString("Fmt_Msg_AccLedger_ExportFail", "Export fehlgeschlagen: {0}"), ex.Message), "⚠️");
                }
            }
        }
    }
}
