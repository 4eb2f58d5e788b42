/*
 * Keeps the state for editing one project and its active variant, wires the overlay dialogs, and
 * handles variant switching, cloning, renaming and deleting, toast notifications and prototype
 * stock bookings. Both constructors end the same way: InitializeComponent, DataContext set to the
 * project, the view mode, SetupOverlays and then SwitchToVariant, which fills the named controls.
 * Most overlays follow one pattern: opening one dims MainContent to 0.4 opacity and disables it,
 * and each save or cancel handler restores full opacity and enables it again. Handlers share
 * _activeVariant as the target of saves, _variantToRename to tell a rename from a clone,
 * _currentInvoiceSale between booking and printing, and _notificationToken so only the newest
 * toast hides itself. Workshop material changes are written to DataService's workshop and, when
 * the user chooses the factory update, pushed into every loaded project, and each project is then
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia;
using Avalonia.Threading;

namespace MakersApp
{
    public partial class ViewEditor : UserControl
    {
        /// <summary>
        /// The project being edited. It is also the DataContext, and every handler writes into it
        /// before calling SaveData or DataService.SaveProject.
        /// </summary>
        private ProjectData _project;
        /// <summary>
        /// The variant whose lists, price box and labour checkbox are shown. Save handlers check
        /// whether a material or step is new by testing membership in this variant, and cloning
        /// copies from it.
        /// </summary>
        private ProjectVariant _activeVariant;
        /// <summary>
        /// Set to the variant being renamed when the dialog opens in rename mode, and set to null
        /// before the dialog opens for a clone. It is not cleared after a rename or a cancel.
        /// </summary>
        private ProjectVariant? _variantToRename;
        /// <summary>
        /// The project name as of the last save. The constructors set it, and the booking handler
        /// resets it after bumping the name and again after saving.
        /// </summary>
        private string _lastSavedName;
        private decimal _lastCalculatedTotalCost = 0m;
        /// <summary>
        /// The sale from the most recent booking. The invoice preview setup and the print handler
        /// read its Id after the booking handler has returned.
        /// </summary>
        private SaleEntry? _currentInvoiceSale;

        /// <summary>
        /// Position refunded to workshop stock before the updated position is deducted in prototype
        /// projects; the update handler sets it back to null.
        /// </summary>
        private MaterialPosition? _editingPrototypeMaterial = null;

        private Point _dragStartPoint;
        private bool _isDragging;
        /// <summary>
        /// Only ever changed by Interlocked.Increment, once for each toast shown and once for each
        /// click that dismisses a toast.
        /// </summary>
        private int _notificationToken;

        /// <summary>
        /// True for the whole run of either constructor, including the SwitchToVariant call that
        /// fills the price box and the labour checkbox.
        /// </summary>
        private bool _isInitializing = true;

        /// <summary>
        /// Parameterless constructor that builds a project which is not loaded or saved through
        /// DataService. Its name comes from the designer preview resource, or the fallback text
        /// when no application or resource is present.
        /// </summary>
        public ViewEditor()
        {
            // The flag marks construction, so handlers can tell setup apart from user changes.
            _isInitializing = true;
            // The resource value is turned into text with ToString, so a non-string resource still
            // gives a name.
            _project = new ProjectData { ProjectName = Application.Current?.Resources["Str_Editor_DesignerPreview"]?.ToString() ?? "Designer Vorschau" };
            // The designer preview gets one "Original" variant so that an active variant always
            // exists.
            if (_project.Variants.Count == 0) _project.Variants.Add(new ProjectVariant { Name = "Original" });
            // The variant list is never empty here because of the line above, so the fallback to a
            // new variant is not reached in this constructor.
            _activeVariant = _project.Variants.FirstOrDefault() ?? new ProjectVariant();
            _lastSavedName = _project.ProjectName;
            // InitializeComponent must run before anything that looks controls up by name, because
            // ApplyViewMode, SetupOverlays and SwitchToVariant all do.
            InitializeComponent();
            DataContext = _project;
            // When settings are not loaded, false is passed for the list view flag.
            ApplyViewMode(DataService.CurrentSettings?.EditorUseListView ?? false);
            SetupOverlays();
            SwitchToVariant(_activeVariant);
            // The flag is cleared only after SwitchToVariant, so the control values written while
            // switching still count as set-up.
            _isInitializing = false;
        }

        /// <summary>
        /// Edits the given project object in place. The legacy migration below changes that object
        /// directly, and the changed state persists only when a later save writes it.
        /// </summary>
        public ViewEditor(ProjectData project)
        {
            _isInitializing = true;
            _project = project;

            // Older projects keep materials and steps outside variants. These are moved into an
            // "Original" variant and the legacy lists are cleared, so the migration happens only
            // once.
            if (_project.Variants.Count == 0)
            {
                // The legacy price and labour flag move onto the new variant, so the first variant
                // shows the values the project had before variants existed.
                var originalVariant = new ProjectVariant
                {
                    Name = "Original",
                    DesiredPrice = _project.LegacyDesiredPrice,
                    IncludeLaborCosts = _project.LegacyIncludeLaborCosts
                };

                // Each legacy list is copied item by item and then cleared, so each item ends up
                // only in the variant.
                if (_project.LegacyMaterials.Count > 0)
                {
                    foreach (var m in _project.LegacyMaterials) originalVariant.Materials.Add(m);
                    _project.LegacyMaterials.Clear();
                }
                if (_project.LegacyWorkSteps.Count > 0)
                {
                    foreach (var w in _project.LegacyWorkSteps) originalVariant.WorkSteps.Add(w);
                    _project.LegacyWorkSteps.Clear();
                }
                _project.Variants.Add(originalVariant);
            }

            // The first variant becomes active whether or not the project was migrated; the id
            // stored in LastActiveVariantId is not read here.
            _activeVariant = _project.Variants.FirstOrDefault() ?? new ProjectVariant();
            _lastSavedName = project.ProjectName;

            // Same order as the other constructor: controls are created first, then bound, then
            // the overlays are wired, and last the first variant is displayed.
            InitializeComponent();
            DataContext = _project;
            ApplyViewMode(DataService.CurrentSettings?.EditorUseListView ?? false);
            SetupOverlays();
            SwitchToVariant(_activeVariant);
            _isInitializing = false;
        }

        /// <summary>
        /// Reads the variant from the button's DataContext, which the item templates inherit from
        /// the bound item. Senders that are not buttons, or whose DataContext is not a
        /// ProjectVariant, are ignored.
        /// </summary>
        public void BtnVariantTab_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is ProjectVariant variant)
            {
                SwitchToVariant(variant);
            }
        }

        /// <summary>
        /// Makes the given variant active and redraws everything that depends on it. The project
        /// records the variant's id, the price text and labour flag are copied into their controls,
        /// the lists and totals are rebuilt, and highlighting runs later on the dispatcher.
        /// </summary>
        private void SwitchToVariant(ProjectVariant variant)
        {
            _activeVariant = variant;
            // The variant's Id is stored on the project as the last active one; the save methods
            // write the project, so a later save keeps this value.
            if (_project != null) _project.LastActiveVariantId = variant.Id;

            // The price box takes the variant's DesiredPrice as text. When a control is not found,
            // FindControl returns null and that step is skipped.
            var priceBox = this.FindControl<TextBox>("txtDesiredPrice");
            if (priceBox != null) priceBox.Text = _activeVariant.DesiredPrice;

            var laborChk = this.FindControl<CheckBox>("cbIncludeLabor");
            if (laborChk != null) laborChk.IsChecked = _activeVariant.IncludeLaborCosts;

            RefreshLists();
            CalculateTotals();
            // Highlighting is posted at background priority because it walks generated buttons,
            // which may not exist yet right after the lists refresh.
            Dispatcher.UIThread.Post(UpdateVariantHighlighting, DispatcherPriority.Background);
        }

        /// <summary>
        /// Labels the active variant and marks its tile or row with the ActiveVariant class.
        /// Buttons are matched to the active variant by reference through DataContext, so a clone
        /// with the same name is not highlighted.
        /// </summary>
        private void UpdateVariantHighlighting()
        {
            var lblName = this.FindControl<TextBlock>("lblActiveVariantName");
            if (lblName != null && _activeVariant != null) lblName.Text = _activeVariant.Name;

            // With a single variant the whole variant section is hidden, so its tiles and rows are
            // not shown.
            var sectionVariants = this.FindControl<StackPanel>("sectionVariants");
            // The variant section is shown only when there is more than one variant.
            if (sectionVariants != null) sectionVariants.IsVisible = _project.Variants.Count > 1;

            // Both the tile list and the table list are walked, because either may be present
            // depending on the view mode.
            var tiles = this.FindControl<ItemsControl>("listVariantsTiles");
            if (tiles != null)
            {
                // Only buttons carrying the ProjectTile class are touched; the edit and delete
                // buttons inside the template have other classes and are skipped.
                foreach (var btn in tiles.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("ProjectTile")))
                {
                    if (btn.DataContext == _activeVariant) btn.Classes.Add("ActiveVariant");
                    else btn.Classes.Remove("ActiveVariant");
                }
            }

            var table = this.FindControl<ItemsControl>("listVariantsTable");
            if (table != null)
            {
                // In the table layout the row buttons carry the ListRowBtn class, the same class
                // the template gives them.
                foreach (var btn in table.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("ListRowBtn")))
                {
                    if (btn.DataContext == _activeVariant) btn.Classes.Add("ActiveVariant");
                    else btn.Classes.Remove("ActiveVariant");
                }
            }
        }

        /// <summary>
        /// Opens the shared variant dialog in clone mode for the active variant, or the licence
        /// window when the pro version is not active. It is async void, so the licence dialog is
        /// awaited inside the handler and the caller does not wait.
        /// </summary>
        public async void BtnAddVariant_Click(object? sender, RoutedEventArgs e)
        {
            // Without the pro version, variants cannot be added. The licence window is shown
            // instead, if a parent window exists.
            if (!DataService.IsProVersion)
            {
                // Without a parent Window the licence dialog cannot be shown modally, and the
                // handler returns without doing anything.
                if (TopLevel.GetTopLevel(this) is Window parentWin)
                {
                    var win = new LizenzFenster();
                    await win.ShowDialog(parentWin);
                }
                return;
            }

            // All three controls must be found, or the dialog is not opened and nothing else
            // happens.
            var overlay = this.FindControl<DialogProjectVariant>("OverlayProjectVariant");
            var overlayContainer = this.FindControl<Grid>("OverlayContainer");
            var mainContent = this.FindControl<Grid>("MainContent");

            if (overlay != null && overlayContainer != null && mainContent != null)
            {
                // A null rename target puts the shared dialog into clone mode. The create handler
                // then copies the active variant.
                _variantToRename = null;
                // The suggested name for a clone is the active variant's name with " (Kopie)"
                // appended.
                overlay.Setup(_activeVariant.Name + " (Kopie)");
                // Shows the dialog and dims and disables the main content; the OnCreateVariant and
                // OnCancel handlers in SetupOverlays undo these four settings.
                overlay.IsVisible = true;
                overlayContainer.IsVisible = true;
                mainContent.Opacity = 0.4;
                mainContent.IsEnabled = false;
            }
        }

        /// <summary>
        /// Opens the shared variant dialog in rename mode for the variant bound to the clicked
        /// button. That variant does not have to be the active one.
        /// </summary>
        public void BtnEditVariantName_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is ProjectVariant variant)
            {
                var overlay = this.FindControl<DialogProjectVariant>("OverlayProjectVariant");
                var overlayContainer = this.FindControl<Grid>("OverlayContainer");
                var mainContent = this.FindControl<Grid>("MainContent");

                if (overlay != null && overlayContainer != null && mainContent != null)
                {
                    _variantToRename = variant;
                    // The dialog starts with the current name filled in. Rename mode is what sends
                    // OnCreateVariant down the rename branch.
                    overlay.Setup(variant.Name, isRenameMode: true);
                    overlay.IsVisible = true;
                    overlayContainer.IsVisible = true;
                    mainContent.Opacity = 0.4;
                    mainContent.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Deletes the bound variant after a Yes in a modal confirmation box, saves, and switches
        /// to the first remaining variant.
        /// </summary>
        public async void BtnDeleteVariant_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is ProjectVariant variant)
            {
                // Without a parent Window no confirmation can be shown, so nothing is deleted.
                if (TopLevel.GetTopLevel(this) is not Window parentWindow) return;

                // Title and body come from resources, with the given texts as fallbacks, and the
                // box offers Yes and No with a warning icon.
                var box = MsBox.Avalonia.MessageBoxManager.GetMessageBoxStandard(
                    GetResString("Str_MsgBox_DeleteVariantTitle", "Löschen?"),
                    GetResString("Str_MsgBox_DeleteVariantBody", "Möchtest du diese Variante wirklich löschen?"),
                    MsBox.Avalonia.Enums.ButtonEnum.YesNo,
                    MsBox.Avalonia.Enums.Icon.Warning);
                // Only Yes deletes. No, or closing the box, leaves the project unchanged.
                if (await box.ShowWindowDialogAsync(parentWindow) == MsBox.Avalonia.Enums.ButtonResult.Yes)
                {
                    // Removal is by reference, so only this variant object is removed, even if
                    // another variant has the same name.
                    _project.Variants.Remove(variant);
                    // A project always keeps at least one variant. Deleting the last one adds a
                    // restored original.
                    if (_project.Variants.Count == 0) _project.Variants.Add(new ProjectVariant { Name = GetResString("Str_Editor_RestoredOriginal", "Original (Wiederhergestellt)") });

                    // The deletion is saved before switching, and the first variant becomes active
                    // even if the deleted one was not active.
                    SaveData();
                    // The non-null assertion holds because the line above guarantees at least one
                    // variant.
                    SwitchToVariant(_project.Variants.FirstOrDefault()!);
                }
            }
        }

        /// <summary>
        /// Adds a copy of the active variant under the given name, saves, and then switches to the
        /// copy. The source is always _activeVariant, not the variant the dialog was opened from.
        /// </summary>
        private void PerformVariantClone(string newName)
        {
            // Copies the variant field by field with new position and step objects, so editing the
            // clone does not change the source variant.
            var newVariant = new ProjectVariant { Name = newName, DesiredPrice = _activeVariant.DesiredPrice, IncludeLaborCosts = _activeVariant.IncludeLaborCosts };
            foreach (var m in _activeVariant.Materials)
            {
                // Each material becomes a new MaterialPosition with the listed members copied.
                // Members that are not listed, such as IsDeductedAsPrototype, keep the defaults of
                // a new position.
                newVariant.Materials.Add(new MaterialPosition
                {
                    Name = m.Name, ProjectDesignation = m.ProjectDesignation, QuantityInput = m.QuantityInput, Quantity = m.Quantity, Unit = m.Unit,
                    BasePriceFromInventory = m.BasePriceFromInventory, Yield = m.Yield, LinkedGlobalMaterialName = m.LinkedGlobalMaterialName, Category = m.Category,
                    ContentInput = m.ContentInput, OriginalContentInput = m.OriginalContentInput, OriginalPackagePrice = m.OriginalPackagePrice,
                    SourceMode = m.SourceMode, OriginalStockCount = m.OriginalStockCount, PriceModeIndex = m.PriceModeIndex, HasDeviatingStock = m.HasDeviatingStock, CutStrategy = m.CutStrategy, LinkGroupColor = m.LinkGroupColor
                });
            }
            foreach (var w in _activeVariant.WorkSteps)
            {
                // Each work step is rebuilt with the listed members copied. Members that are not
                // listed, UsedMaterials among them, start as they do on a new WorkStep.
                var newWs = new WorkStep { Description = w.Description, Icon = w.Icon, MachineName = w.MachineName, Minutes = w.Minutes, TotalCalculatedMinutes = w.TotalCalculatedMinutes, Yield = w.Yield, ManualCostPerHour = w.ManualCostPerHour, CachedCost = w.CachedCost, IncludeLabor = w.IncludeLabor, LinkedMaterialName = w.LinkedMaterialName, LinkGroupColor = w.LinkGroupColor };
                // Machine names are copied one by one so that the clone gets its own list rather
                // than sharing the source list.
                foreach (var mName in w.MachineNames) newWs.MachineNames.Add(mName);
                newVariant.WorkSteps.Add(newWs);
            }
            // The copy is added and saved first, so it is already stored when the posted switch
            // runs.
            _project.Variants.Add(newVariant);
            SaveData();
            // Switching is posted at background priority so that it runs after the UI has
            // processed the added variant.
            Dispatcher.UIThread.Post(() => SwitchToVariant(newVariant), DispatcherPriority.Background);
        }

        /// <summary>
        /// Subscribes the handlers of every overlay dialog found by name. It is called once per
        /// constructor after InitializeComponent; a dialog that is not found gets no handlers, and
        /// some blocks need two or three dialogs to be present.
        /// </summary>
        private void SetupOverlays()
        {
            // These locals are captured by the lambdas below, so each handler refers to the dialog
            // instance found at this point.
            var OverlayMaterial = this.FindControl<DialogMaterial>("OverlayMaterial");
            var OverlayWorkStep = this.FindControl<DialogWorkStep>("OverlayWorkStep");
            var OverlayMachineSelection = this.FindControl<DialogMachineSelection>("OverlayMachineSelection");
            var OverlayMachine = this.FindControl<DialogMachine>("OverlayMachine");
            var OverlaySale = this.FindControl<DialogSale>("OverlaySale");
            var OverlayInvoicePreview = this.FindControl<DialogInvoicePreview>("OverlayInvoicePreview");

            var overlayProjectVariant = this.FindControl<DialogProjectVariant>("OverlayProjectVariant");
            if (overlayProjectVariant != null)
            {
                // Handles the variant dialog's confirm for both modes. In rename mode with a
                // target, a changed name is applied, checked for a price change and saved;
                // otherwise the entered name becomes a clone of the active variant.
                overlayProjectVariant.OnCreateVariant += async (s, name) =>
                {
                    if (overlayProjectVariant.IsRenameMode && _variantToRename != null)
                    {
                        // A name equal to the current one neither saves nor switches, and the
                        // dialog is simply closed.
                        if (_variantToRename.Name != name)
                        {
                            // The displayed price can change with the variant name, so it is
                            // captured before renaming and compared afterwards. The warning only
                            // appears when the price actually moved.
                            int oldPrice = _variantToRename.FinalCalculatedPrice;
                            // FinalCalculatedPrice is read again after the rename, and both values
                            // are compared as integers.
                            _variantToRename.Name = name;

                            if (_variantToRename.FinalCalculatedPrice != oldPrice)
                            {
                                if (TopLevel.GetTopLevel(this) is Window parentWindow)
                                {
                                    var msgTitle = GetResString("Str_Editor_ClonePriceWarningTitle", "Aufgepasst");
                                    // The body adds the old and new prices, each followed by a
                                    // euro sign, below the localized warning text.
                                    var msgBody = $"{GetResString("Str_Editor_ClonePriceWarningBody", "Der Name der Variante ist nahe am Limit. Aufgrund des Parameters auf dem Master-Sheet hat sich der Verkaufspreis geändert!")}\n\n{GetResString("Str_Editor_OldPrice", "Alter Preis")}: {oldPrice} €\n{GetResString("Str_Editor_NewPrice", "Neuer Preis")}: {_variantToRename.FinalCalculatedPrice} €";
                                    var msg = MsBox.Avalonia.MessageBoxManager.GetMessageBoxStandard(
                                        msgTitle,
                                        msgBody,
                                        MsBox.Avalonia.Enums.ButtonEnum.Ok,
                                        MsBox.Avalonia.Enums.Icon.Warning);
                                    // The warning is awaited, so the save and switch below run
                                    // only after the user closes it.
                                    await msg.ShowWindowDialogAsync(parentWindow);
                                }
                            }

                            // Saving and switching to the renamed variant redraws its name in the
                            // lists and in the active label.
                            SaveData();
                            SwitchToVariant(_variantToRename);
                        }
                    }
                    else
                    {
                        PerformVariantClone(name);
                    }

                    // Both branches end by hiding the dialog and its container and restoring the
                    // main content, whether or not anything changed.
                    if (OverlayContainer != null) OverlayContainer.IsVisible = false;
                    overlayProjectVariant.IsVisible = false;
                    if (MainContent != null)
                    {
                        MainContent.Opacity = 1; MainContent.IsEnabled = true;
                    }
                };

                // Cancel only closes and restores the view; _variantToRename keeps its value until
                // the next time the dialog is opened.
                overlayProjectVariant.OnCancel += (s, e) =>
                {
                    if (OverlayContainer != null) OverlayContainer.IsVisible = false;
                    overlayProjectVariant.IsVisible = false;
                    if (MainContent != null)
                    {
                        MainContent.Opacity = 1; MainContent.IsEnabled = true;
                    }
                };
            }

            // The project settings dialog reports a view model on save. Its fields are copied onto
            // the project, and then the project is saved and the totals recomputed.
            var overlayProjectSettings = this.FindControl<DialogProjectSettings>("OverlayProjectSettings");
            if (overlayProjectSettings != null)
            {
                overlayProjectSettings.OnSave += (s, vm) =>
                {
                    // Each field of the dialog's view model is assigned to the project member on
                    // the same line.
                    _project.OrderNumber = vm.CustomerName;
                    _project.DetailedAddress = vm.CustomerAddress;
                    _project.Notes = vm.Notes;
                    _project.IsPrototype = vm.IsPrototype;
                    _project.UseCustomHourlyWage = vm.UseCustomHourlyWage;
                    // The wage is entered as text and is converted by UnitSystem.ParseMath before
                    // being stored on the project.
                    _project.CustomHourlyWage = UnitSystem.ParseMath(vm.CustomHourlyWage);
                    SaveData();
                    // Totals are recalculated after saving so the shown figures use the new hourly
                    // wage settings.
                    CalculateTotals();
                    if (MainContent != null)
                    {
                        MainContent.Opacity = 1; MainContent.IsEnabled = true;
                    }
                    // Unlike the variant dialog, this dialog's handlers do not change
                    // OverlayContainer's visibility.
                    overlayProjectSettings.IsVisible = false;
                };

                overlayProjectSettings.OnCancel += (s, e) =>
                {
                    if (MainContent != null)
                    {
                        MainContent.Opacity = 1; MainContent.IsEnabled = true;
                    }
                    overlayProjectSettings.IsVisible = false;
                };
            }

            if (OverlayMaterial != null)
            {
                // Saves a material position into the project. For a position linked to a workshop
                // material, the handler first compares it with the workshop entry and may offer to
                // update the workshop and every project that uses it. Then the handler reports
                // success and, in prototype projects, deducts stock.
                OverlayMaterial.OnSaveProject += async (s, pos) =>
                {
                    bool isEditingInFactory = false;

                    // Only positions with a linked workshop material go through the comparison;
                    // unlinked ones go straight to the save below.
                    if (!string.IsNullOrEmpty(pos.LinkedGlobalMaterialName))
                    {
                        // The workshop entry is found by exact name, taking the first match; when
                        // none matches, the comparison is skipped.
                        var gm = DataService.CurrentWorkshop.MaterialInventory.FirstOrDefault(g => g.Name == pos.LinkedGlobalMaterialName);
                        if (gm != null)
                        {
                            // The deduction is computed from the workshop entry's current values,
                            // so it can differ from the deduction stored on the position.
                            decimal factRawStockDeduction = pos.GetGlobalStockDeduction(gm);

                            // Differences below 0.0001 count as equal, so decimal rounding in the
                            // factor alone does not trigger the prompt.
                            if (Math.Abs(factRawStockDeduction - pos.StockDeduction) > 0.0001m)
                            {
                                if (TopLevel.GetTopLevel(this) is Window parentWindow)
                                {
                                    // The custom box returns the name of the button that was
                                    // clicked, or null, as its result.
                                    var msgBox = MsBox.Avalonia.MessageBoxManager.GetMessageBoxCustom(new MsBox.Avalonia.Dto.MessageBoxCustomParams
                                    {
                                        ContentTitle = GetResString("Str_Editor_FactorChangedTitle", "Verschnitt-Faktor geändert"),
                                        ContentMessage = $"{GetResString("Str_Editor_FactorChangedBody1", "Ihr Faktor")} {pos.DeductionFactor:F2} {GetResString("Str_Editor_FactorChangedBody2", "passt nicht zum aktuellen Einkaufswert (nutzbar:")} {gm.UsableContent} {gm.Unit}).\n\n{GetResString("Str_Editor_FactorChangedBody3", "Nach dem Speichern wird das Material Fabrik-Lagerbestand")} {factRawStockDeduction:F3} {gm.Unit} {GetResString("Str_Editor_FactorChangedBody4", "pro Projekt abgezogen.")}",
                                        ButtonDefinitions = new[] {
                                            new MsBox.Avalonia.Models.ButtonDefinition { Name = GetResString("Str_Editor_BtnUpdateFactory", "Fabrik aktualisieren"), IsDefault = true },
                                            new MsBox.Avalonia.Models.ButtonDefinition { Name = GetResString("Str_Editor_BtnProjectOnly", "Nur im Projekt"), IsCancel = true }
                                        },
                                        Icon = MsBox.Avalonia.Enums.Icon.Warning,
                                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                                    });

                                    var result = await msgBox.ShowWindowDialogAsync(parentWindow);
                                    // The result is compared with the same localized label, so the
                                    // button text and the check always come from the same
                                    // resource.
                                    if (result == GetResString("Str_Editor_BtnUpdateFactory", "Fabrik aktualisieren"))
                                    {
                                        isEditingInFactory = true;
                                        // When no original content is stored (zero or less), the
                                        // current content is written to the workshop instead.
                                        gm.UsableContent = pos.OriginalContentInput > 0 ? pos.OriginalContentInput : pos.ContentInput;
                                        // The workshop takes the position's original package price
                                        // and original stock count, not its current ones.
                                        gm.PackagePrice = pos.OriginalPackagePrice;
                                        gm.InStock = pos.OriginalStockCount;

                                        // The workshop is saved before the projects, so each
                                        // project is saved after the workshop values it copies.
                                        DataService.SaveWorkshop();

                                        // Every loaded project's linked materials take the new
                                        // workshop values, and each project is saved. This keeps
                                        // all designs consistent with the shared material.
                                        foreach (var proj in DataService.Projects)
                                        {
                                            foreach (var v in proj.Variants)
                                            {
                                                foreach (var m in v.Materials)
                                                {
                                                    // Links are matched by name. Every position in every
                                                    // variant that has the same linked name takes the
                                                    // workshop's new values.
                                                    if (m.LinkedGlobalMaterialName == gm.Name)
                                                    {
                                                        m.OriginalContentInput = gm.UsableContent;
                                                        m.ContentInput = gm.UsableContent;
                                                        m.OriginalPackagePrice = gm.PackagePrice;
                                                        m.BasePriceFromInventory = gm.PackagePrice;
                                                        m.OriginalStockCount = gm.InStock;
                                                    }
                                                }
                                            }
                                            // Every loaded project is saved, including projects
                                            // with no matching position.
                                            DataService.SaveProject(null, proj);
                                        }
                                        ShowNotification(string.Format(GetResString("Str_Editor_Notif_GlobalMaterialUpdated", "Globales Material '{0}' aktualisiert!"), gm.Name));
                                    }
                                }
                            }
                            else if (pos.ContentInput != pos.OriginalContentInput || pos.BasePriceFromInventory != pos.OriginalPackagePrice)
                            {
                                // This branch runs when the deduction matches but the content or
                                // price was edited away from the original values.
                                if (TopLevel.GetTopLevel(this) is Window parentWindow)
                                {
                                    // Same two buttons as the factor prompt above, but with a
                                    // question icon and a question text.
                                    var msgBox = MsBox.Avalonia.MessageBoxManager.GetMessageBoxCustom(new MsBox.Avalonia.Dto.MessageBoxCustomParams
                                    {
                                        ContentTitle = GetResString("Str_Editor_MaterialDeviatesTitle", "Material weicht vom Fabrik-Wert ab"),
                                        ContentMessage = $"{GetResString("Str_Editor_MaterialDeviatesBody1", "Möchten Sie den globalen Wert")} '{gm.Name}' {GetResString("Str_Editor_MaterialDeviatesBody2", "in der Fabrik dauerhaft anpassen oder nur für dieses Projekt ändern?")}",
                                        ButtonDefinitions = new[] {
                                            new MsBox.Avalonia.Models.ButtonDefinition { Name = GetResString("Str_Editor_BtnUpdateFactory", "Fabrik aktualisieren"), IsDefault = true },
                                            new MsBox.Avalonia.Models.ButtonDefinition { Name = GetResString("Str_Editor_BtnProjectOnly", "Nur im Projekt"), IsCancel = true }
                                        },
                                        Icon = MsBox.Avalonia.Enums.Icon.Question,
                                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                                    });

                                    // A different button, or closing the box, counts as keeping
                                    // the change in this project only.
                                    var result = await msgBox.ShowWindowDialogAsync(parentWindow);
                                    if (result == GetResString("Str_Editor_BtnUpdateFactory", "Fabrik aktualisieren"))
                                    {
                                        isEditingInFactory = true;
                                        // The workshop takes the edited content and price as its
                                        // new values.
                                        gm.UsableContent = pos.ContentInput;
                                        gm.PackagePrice = pos.BasePriceFromInventory;
                                        // Stock changes by the difference between the original and
                                        // the new content. With a stock of 10, an original content
                                        // of 5 and a new content of 3, stock becomes 12.
                                        gm.InStock = pos.OriginalStockCount + (pos.OriginalContentInput - pos.ContentInput);

                                        DataService.SaveWorkshop();

                                        // The edited values are copied into all linked positions
                                        // in every loaded project, and each project is saved.
                                        foreach (var proj in DataService.Projects)
                                        {
                                            foreach (var v in proj.Variants)
                                            {
                                                foreach (var m in v.Materials)
                                                {
                                                    if (m.LinkedGlobalMaterialName == gm.Name)
                                                    {
                                                        // Original and current fields are set to the same
                                                        // value, so these positions no longer count as
                                                        // deviating in this comparison.
                                                        m.OriginalContentInput = pos.ContentInput;
                                                        m.ContentInput = pos.ContentInput;
                                                        m.OriginalPackagePrice = pos.BasePriceFromInventory;
                                                        m.BasePriceFromInventory = pos.BasePriceFromInventory;
                                                        // This takes the stock value just written to the
                                                        // workshop, so every linked position matches it.
                                                        m.OriginalStockCount = gm.InStock;
                                                    }
                                                }
                                            }
                                            DataService.SaveProject(null, proj);
                                        }
                                        ShowNotification(string.Format(GetResString("Str_Editor_Notif_GlobalMaterialUpdated", "Globales Material '{0}' aktualisiert!"), gm.Name));
                                    }
                                    else
                                    {
                                        // Keeping the change only in this project resets the
                                        // source, price and cut modes to index 0 on this position.
                                        pos.SourceMode = 0;
                                        pos.PriceModeIndex = 0;
                                        pos.CutStrategy = 0;
                                    }
                                }
                            }
                        }
                    }

                    // Whether the position is new is decided by membership in the active variant
                    // at this point, after any factory dialog.
                    bool isNew = !_activeVariant.Materials.Contains(pos);
                    // Linked positions get a localized suffix after the name; unlinked ones get an
                    // empty suffix.
                    var linkedText = !string.IsNullOrEmpty(pos.LinkedGlobalMaterialName) ? $" ({GetResString("Str_Editor_FromFactory", "aus Fabrik")})" : "";
                    // The template is chosen by isNew, and its {0} and {1} take the name and the
                    // suffix.
                    var tmpl = GetResString(isNew ? "Str_Editor_Notif_MaterialAdded" : "Str_Editor_Notif_MaterialUpdated", isNew ? "Material hinzugefügt: {0}{1}" : "Material aktualisiert: {0}{1}");
                    // HandleSaveSuccess receives the position together with the message.
                    HandleSaveSuccess(string.Format(tmpl, pos.Name, linkedText), pos);

                    // In prototype projects, saving a material also takes it out of workshop
                    // stock.
                    if (_project.IsPrototype) DeductPrototypeMaterial(pos);
                };

                // Handles an update of an existing position. It runs no workshop comparison,
                // always uses the updated message, and in prototype projects refunds the earlier
                // copy before deducting the new values.
                OverlayMaterial.OnUpdateProject += (s, pos) =>
                {
                    var tmpl = GetResString("Str_Editor_Notif_MaterialUpdated", "Material aktualisiert: {0}{1}");
                    // The suffix argument is passed empty, so no linked-material text is shown.
                    HandleUpdateSuccess(string.Format(tmpl, pos.Name, ""));

                    if (_project.IsPrototype)
                    {
                        // The refund uses the copy taken when editing started, before the edited
                        // position is deducted. This order keeps stock from being charged for both
                        // the old and the new amount.
                        if (_editingPrototypeMaterial != null)
                        {
                            RefundPrototypeMaterial(_editingPrototypeMaterial);
                        }
                        DeductPrototypeMaterial(pos);
                        // Clearing the copy means a later update without a fresh edit start does
                        // not refund again.
                        _editingPrototypeMaterial = null;
                    }
                };

                // Saves the position like OnSaveProject, but without the workshop comparison, and
                // then opens the work step dialog by passing null.
                OverlayMaterial.OnSaveProjectAndAddWorkStep += (s, pos) =>
                {
                    bool isNew = !_activeVariant.Materials.Contains(pos);
                    var tmpl = GetResString(isNew ? "Str_Editor_Notif_MaterialAdded" : "Str_Editor_Notif_MaterialUpdated", isNew ? "Material hinzugefügt: {0}" : "Material aktualisiert: {0}");
                    HandleSaveSuccess(string.Format(tmpl, pos.Name), pos);
                    // The work step dialog is opened after the save, so the new material is
                    // already part of the active variant.
                    OpenWorkStepDialog(null);

                    if (_project.IsPrototype) DeductPrototypeMaterial(pos);
                };

                // Closes the material dialog and restores the main content, without checking
                // MainContent for null.
                OverlayMaterial.OnCancel += (s, e) => { MainContent.Opacity = 1; MainContent.IsEnabled = true; OverlayMaterial.IsVisible = false; };
            }

            if (OverlayWorkStep != null)
            {
                // A step is new when the active variant does not yet contain it, and the message
                // is chosen from that test.
                OverlayWorkStep.OnSave += (s, ws) =>
                {
                    bool isNew = !_activeVariant.WorkSteps.Contains(ws);
                    var tmpl = GetResString(isNew ? "Str_Editor_Notif_WorkStepAdded" : "Str_Editor_Notif_WorkStepUpdated", isNew ? "Arbeitsschritt hinzugefügt: {0}" : "Arbeitsschritt aktualisiert: {0}");
                    HandleSaveSuccess(string.Format(tmpl, ws.Description), ws);
                };
                OverlayWorkStep.OnCancel += (s, e) => { MainContent.Opacity = 1; MainContent.IsEnabled = true; OverlayWorkStep.IsVisible = false; };
                // The step is removed first, and the deleted message is shown afterwards.
                OverlayWorkStep.OnDelete += (s, ws) => { RemoveWorkStep(ws); HandleUpdateSuccess(GetResString("Str_Editor_Notif_WorkStepDeleted", "Arbeitsschritt gelöscht")); };
                // Swaps the work step dialog for the machine selection, passing 0 minutes, the
                // step's icon and its current machines.
                OverlayWorkStep.OnRequestMachineSelection += (s, data) =>
                {
                    if (OverlayMachineSelection != null)
                    {
                        OverlayWorkStep.IsVisible = false;
                        OverlayMachineSelection.Setup(0, data.StepIcon, data.CurrentMachines);
                        OverlayMachineSelection.IsVisible = true;
                    }
                };
            }

            if (OverlayMachineSelection != null && OverlayWorkStep != null)
            {
                // The accepted names are applied to the open step, and the work step dialog is
                // shown again.
                OverlayMachineSelection.OnSelectionConfirmed += (s, acceptedNames) =>
                {
                    OverlayMachineSelection.IsVisible = false;
                    OverlayWorkStep.ApplySelectedMachines(acceptedNames);
                    OverlayWorkStep.IsVisible = true;
                };
                // Cancelling the selection returns to the work step dialog without applying
                // anything.
                OverlayMachineSelection.OnCancel += (s, e) => { OverlayMachineSelection.IsVisible = false; OverlayWorkStep.IsVisible = true; };
                // Replaces the selection with the machine dialog, which is set up with the
                // workshop and the name the user typed.
                OverlayMachineSelection.OnCreateNewMachineRequest += (s, prefillName) =>
                {
                    if (OverlayMachine != null)
                    {
                        OverlayMachineSelection.IsVisible = false;
                        OverlayMachine.Setup(DataService.CurrentWorkshop, prefillName);
                        OverlayMachine.IsVisible = true;
                    }
                };
            }

            if (OverlayMachine != null && OverlayMachineSelection != null && OverlayWorkStep != null)
            {
                // Handles a newly saved machine. If a step is being edited, the machine joins its
                // selection and the user returns to the machine selection; otherwise the user
                // returns to the work step dialog.
                OverlayMachine.OnSave += (s, machine) =>
                {
                    // GetCurrentWorkStep can return null, which picks the branch used further
                    // down.
                    var ws = OverlayWorkStep.GetCurrentWorkStep();
                    if (ws != null)
                    {
                        // The newly created machine is added to the step's temporary selection
                        // before the selection is reapplied.
                        OverlayWorkStep.TempSelectedMachines.Add(machine.Name);
                        OverlayWorkStep.ApplySelectedMachines(OverlayWorkStep.TempSelectedMachines);
                    }

                    // The workshop is saved whichever branch is taken.
                    DataService.SaveWorkshop();
                    OverlayMachine.IsVisible = false;

                    if (ws != null)
                    {
                        // The machine selection gets the minutes not yet covered, clamped at zero.
                        // With 30 minutes and 45 already calculated, it gets 0.
                        OverlayMachineSelection.Setup(Math.Max(0, ws.Minutes - ws.TotalCalculatedMinutes), OverlayWorkStep.GetCurrentMaterialName(), OverlayWorkStep.TempSelectedMachines);
                        OverlayMachineSelection.IsVisible = true;
                    }
                    else
                    {
                        OverlayWorkStep.ApplySelectedMachines(OverlayWorkStep.TempSelectedMachines);
                        OverlayWorkStep.IsVisible = true;
                    }
                };
                // Cancelling goes back to the machine selection when a step is open, with 0
                // minutes, and otherwise to the work step dialog.
                OverlayMachine.OnCancel += (s, e) =>
                {
                    OverlayMachine.IsVisible = false;
                    if (OverlayWorkStep.GetCurrentWorkStep() != null)
                    {
                        OverlayMachineSelection.Setup(0, OverlayWorkStep.GetCurrentMaterialName(), OverlayWorkStep.TempSelectedMachines);
                        OverlayMachineSelection.IsVisible = true;
                    }
                    else OverlayWorkStep.IsVisible = true;
                };
            }

            if (OverlaySale != null)
            {
                // Books the sale. When the design is not kept, the project name gets a new counter
                // and every variant is rebuilt from its tiles. The handler then saves the project
                // with the sale, shows the revenue, and either opens the invoice preview or closes
                // the overlays.
                OverlaySale.OnBook += async (s, e) =>
                {
                    // The sale data is captured first because the invoice preview and the print
                    // handler use it after this handler ends.
                    _currentInvoiceSale = OverlaySale.SaleData;
                    // Only a checked box counts as keeping the design; unchecked and indeterminate
                    // both rebuild it.
                    bool keepDesigner = OverlaySale.ChkKeepInDesigner.IsChecked == true;

                    if (!keepDesigner)
                    {
                        if (_project != null)
                        {
                            // Bumps a trailing "(n)" counter so the next design gets a new name.
                            // "Lamp (3)" becomes "Lamp (4)", "Lamp" becomes "Lamp (2)", and "Lamp
                            // (x)" becomes "Lamp (x) (2)" because "x" does not parse as a number.
                            string baseName = _project.ProjectName?.Trim() ?? "";
                            // Both searches find the last bracket, so only the last "(...)" pair
                            // is read as the counter.
                            int openBracket = baseName.LastIndexOf('(');
                            int closeBracket = baseName.LastIndexOf(')');

                            // The counter is read only when a closing bracket follows the last
                            // opening one; other names take the " (2)" suffix.
                            if (openBracket >= 0 && closeBracket > openBracket)
                            {
                                string countStr = baseName.Substring(openBracket + 1, closeBracket - openBracket - 1);
                                if (int.TryParse(countStr, out int countValue))
                                {
                                    // Text after the closing bracket is dropped: "Lamp (3) v2"
                                    // becomes "Lamp (4)".
                                    _project.ProjectName = $"{baseName.Substring(0, openBracket).Trim()} ({countValue + 1})";
                                }
                                else
                                {
                                    _project.ProjectName = $"{baseName} (2)";
                                }
                            }
                            else
                            {
                                _project.ProjectName = $"{baseName} (2)";
                            }

                            // The new name counts as saved, so it is not flagged as a pending
                            // rename.
                            _lastSavedName = _project.ProjectName;
                            // The name box and the variant label are updated directly, and the
                            // projects-changed notification is raised after them.
                            if (txtProjectName != null) txtProjectName.Text = _project.ProjectName;
                            if (lblActiveVariantName != null) lblActiveVariantName.Text = _activeVariant.Name;
                            MakersApp.DataService.TriggerProjectsChanged();
                        }

                        // When the design is not kept, every variant is rebuilt from its tiles.
                        // Each material is reduced to name, quantity and unit with a yield of 1,
                        // and each work step to description, minutes, machine and used materials.
                        // All other fields, such as price, links and cut strategy, are not carried
                        // over.
                        foreach (var v in _project?.Variants ?? System.Linq.Enumerable.Empty<ProjectVariant>())
                        {
                            // CaptureTiles gets the workshop's machine pool, or null when no
                            // workshop is loaded. It runs before the lists are cleared, so the
                            // tiles are taken from the current data.
                            v.CaptureTiles(DataService.CurrentWorkshop?.MachinePool);
                            // Clearing after the capture means the variant holds only what is
                            // rebuilt from its tiles below.
                            v.Materials.Clear();
                            v.WorkSteps.Clear();

                            foreach (var mTile in v.MaterialTiles)
                            {
                                v.Materials.Add(new MaterialPosition
                                {
                                    Name = mTile.Name,
                                    Quantity = mTile.Quantity,
                                    Unit = mTile.Unit,
                                    Yield = 1
                                });
                            }

                            foreach (var wTile in v.WorkStepTiles)
                            {
                                var newStep = new WorkStep
                                {
                                    Description = wTile.Description,
                                    Minutes = wTile.Minutes,
                                    MachineName = wTile.Machine != null ? wTile.Machine.Name : ""
                                };

                                if (wTile.UsedMaterials != null)
                                {
                                    foreach (var mMini in wTile.UsedMaterials)
                                    {
                                        // Tile materials with an empty name or a quantity of zero
                                        // or less are dropped from the rebuilt work step.
                                        if (!string.IsNullOrEmpty(mMini.Name) && mMini.QuantityInput > 0)
                                        {
                                            newStep.UsedMaterials.Add(new WorkStepMaterial
                                            {
                                                GlobalMaterialName = mMini.Name,
                                                Quantity = mMini.QuantityInput
                                            });
                                        }
                                    }
                                }

                                v.WorkSteps.Add(newStep);
                            }
                        }

                        // The project-level tile lists are emptied after all variants have been
                        // rebuilt.
                        _project?.MaterialTiles.Clear();
                        _project?.WorkStepTiles.Clear();

                        // Second pass: each variant's expanded-material cache is rebuilt and wired
                        // to a single change handler.
                        foreach (var v in _project?.Variants ?? System.Linq.Enumerable.Empty<ProjectVariant>())
                        {
                            v.ExpandedWorkStepMaterialsCache.Clear();
                            // A variant whose source is not observable only has its cache cleared,
                            // and no handler is attached.
                            if (v.ExpandedWorkStepMaterials is System.Collections.Specialized.INotifyCollectionChanged oldCol)
                            {
                                System.Collections.Specialized.NotifyCollectionChangedEventHandler handler = (sender, args) =>
                                {
                                    v.ExpandedWorkStepMaterialsCache.Clear();
                                    // The cache is refilled from the whole source.
                                    foreach (var item in v.ExpandedWorkStepMaterials) v.ExpandedWorkStepMaterialsCache.Add(item);
                                    // After each change the cache is refilled, then the component
                                    // cache, the cost and the totals are refreshed, in that order.
                                    v.RefreshMaterialComponentsCache();
                                    v.RefreshCost();
                                    v.NotifyTotalsChanged();
                                };

                                // The per-variant handler table is a non-public field reached by
                                // reflection, looked up by name and ignoring case. If that field
                                // is renamed or removed, GetField returns null and the
                                // null-forgiving dereference on the next line throws inside the
                                // booking handler.
                                var tempHandlersField = typeof(ProjectVariant).GetField("WorkStepMaterialHandlers", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.IgnoreCase);
                                // The table maps each handler to the collection it is attached to,
                                // which is what lets the loop below detach them.
                                var handlers = (System.Collections.Generic.Dictionary<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.INotifyCollectionChanged>)tempHandlersField!.GetValue(v)!;
                                // The old handlers are detached from the source and dropped
                                // from this table, so only the handler built above stays.
                                foreach (var old in handlers) old.Value.CollectionChanged -= old.Key;
                                handlers.Clear();

                                // A fresh collection replaces the cache, and the handler built
                                // above watches the source. Because the handler closes over `v`,
                                // each variant only refreshes itself.
                                v.ExpandedWorkStepMaterialsCache = new System.Collections.ObjectModel.ObservableCollection<MaterialPosition>();
                                // The new handler is attached and recorded in the table, so a
                                // later run of this code can detach it the same way.
                                oldCol.CollectionChanged += handler;
                                handlers[handler] = oldCol;
                                // The component cache is refreshed once now, because the handler
                                // runs only on later changes.
                                v.RefreshMaterialComponentsCache();
                            }
                        }
                    }

                    // The sale dialog is hidden here; the container stays visible until the
                    // preview decides what comes next.
                    OverlaySale.IsVisible = false;

                    // Missing sale data counts as zero profit.
                    var profit = OverlaySale.SaleData?.ProfitValue ?? 0;
                    // Profit is held in cents. With detailed currency it is shown as is; otherwise
                    // 1234 becomes "12.34 €".
                    var priceText = DataService.CurrentSettings?.EditorUseDetailedCurrency == true
                        ? $"{profit} ct {GetResString("Str_Editor_Notif_Revenue", "Erlös")}"
                        : $"{System.Math.Round(profit / 100m, 2):F2} € {GetResString("Str_Editor_Notif_Revenue", "Erlös")}";

                    ShowNotification(GetResString("Str_Editor_Notif_SaleBooked", "Umsatz erfolgreich verbucht!") + $" (+{priceText})");

                    // Missing settings count as prompting for an invoice; only an explicit false
                    // skips it.
                    bool promptInvoice = DataService.CurrentSettings?.InvoicePromptAfterSave != false;

                    if (_currentInvoiceSale != null)
                    {
                        // The selected calculation mode index of the sale dialog is stored on the
                        // sale.
                        _currentInvoiceSale.CalcMode = OverlaySale.ComboCalcMode.SelectedIndex;
                        // Without a project id, the sale is tagged with "unknown".
                        _currentInvoiceSale.DesignerGUID = _project?.Id ?? "unknown";
                    }

                    // The sale is saved whether or not an invoice is asked for, under the name
                    // shown in the name box, which at this point already holds the bumped name.
                    DataService.SaveProject(OverlaySale.SaleData, _project, overrideName: txtProjectName?.Text);
                    if (_project != null) _lastSavedName = _project.ProjectName;

                    if (!keepDesigner && txtProjectName != null)
                    {
                        // After a rebuild the name box loses its rename highlight, since the
                        // bumped name has just been saved.
                        txtProjectName.Classes.Remove("Rename_Highlight");
                    }
                    CalculateTotals();
                    // HighlightSaleAsync is started without being awaited, so the steps below do
                    // not wait for it.
                    if (_currentInvoiceSale != null) _ = HighlightSaleAsync(_currentInvoiceSale);
                    (TopLevel.GetTopLevel(this) as MainWindow)?.UpdateFreemiumIndicator();

                    // With the prompt on and a preview control present, the preview opens over the
                    // still-dimmed content; in every other case the view is restored.
                    if (promptInvoice)
                    {
                        if (OverlayInvoicePreview != null)
                        {
                            // The null-forgiving use relies on the sale data read when the booking
                            // started.
                            OverlayInvoicePreview.Setup(_currentInvoiceSale!, false);
                            OverlayInvoicePreview.IsVisible = true;
                        }
                        else
                        {
                            if (MainContent != null)
                            {
                                MainContent.Opacity = 1; MainContent.IsEnabled = true;
                            }
                            if (OverlayContainer != null) OverlayContainer.IsVisible = false;
                        }
                    }
                    else
                    {
                        if (MainContent != null)
                        {
                            MainContent.Opacity = 1; MainContent.IsEnabled = true;
                        }
                        if (OverlayContainer != null) OverlayContainer.IsVisible = false;
                    }
                };
                // Closes the sale dialog and its container and restores the main content, without
                // null checks.
                OverlaySale.OnCancel += (s, e) => { MainContent.Opacity = 1; MainContent.IsEnabled = true; OverlaySale.IsVisible = false; OverlayContainer.IsVisible = false; };
            }

            if (OverlayInvoicePreview != null)
            {
                OverlayInvoicePreview.OnCancel += (s, e) => { MainContent.Opacity = 1; MainContent.IsEnabled = true; OverlayInvoicePreview.IsVisible = false; OverlayContainer.IsVisible = false; };
                // The PDF save request is passed to OnSaveAsPdfClick with the preview.
                OverlayInvoicePreview.OnSaveAsPdf += async (s, e) => await OnSaveAsPdfClick(OverlayInvoicePreview);

                // Prints the invoice for the project and sale. An existing PDF is handed to the
                // renderer; with no path, the invoice is rendered into a temporary print run. The
                // preview stays open after a print attempt and closes only when the required ids
                // are missing.
                OverlayInvoicePreview.OnSavePdfRequested += async (s, targetPdfPath) =>
                {
                    // Printing needs a renderer handle, a project id and a sale id. Otherwise the
                    // preview simply closes.
                    if (OverlayInvoicePreview?.RendererHandle != null && !string.IsNullOrEmpty(_project?.Id) && !string.IsNullOrEmpty(_currentInvoiceSale?.Id))
                    {
                        // The ids are copied into locals after the null checks so that later
                        // awaits and the callback use fixed values.
                        string safeDesignerId = _project.Id;
                        string safeSaleId = _currentInvoiceSale.Id;

                        // Both texts are read before any awaited dialog.
                        string resPrinting = GetResString("Str_MsgBox_Printing", "Drucken");
                        string resPrintDial = GetResString("Str_MsgBox_PrintDial", "Druckdialog öffnen...");

                        // The result defaults to Ok, so with the print dialog turned off, printing
                        // goes ahead directly.
                        MsBox.Avalonia.Enums.ButtonResult result = MsBox.Avalonia.Enums.ButtonResult.Ok;

                        // Missing settings count as showing the print dialog.
                        if (DataService.CurrentSettings?.ShowPrintDialog != false)
                        {
                            // Without a parent Window no question is asked, and the result stays
                            // Ok.
                            if (TopLevel.GetTopLevel(this) is Window parentWindow)
                            {
                                var msgBox = MsBox.Avalonia.MessageBoxManager.GetMessageBoxStandard(resPrinting, resPrintDial, MsBox.Avalonia.Enums.ButtonEnum.OkCancel, MsBox.Avalonia.Enums.Icon.Setting);
                                result = await msgBox.ShowWindowDialogAsync(parentWindow);
                            }
                        }

                        // Cancel, or closing the box, skips printing, and the return below still
                        // leaves the preview open.
                        if (result == MsBox.Avalonia.Enums.ButtonResult.Ok)
                        {
                            // An empty path means no PDF exists yet. The invoice is rendered into
                            // a temporary print run instead.
                            if (!string.IsNullOrEmpty(targetPdfPath))
                            {
                                try
                                {
                                    // A path to a file that no longer exists gives an error box
                                    // instead of a print.
                                    if (System.IO.File.Exists(targetPdfPath))
                                    {
                                        // The renderer is activated before it is given the file to
                                        // print.
                                        OverlayInvoicePreview?.RendererHandle.Activate();
                                        OverlayInvoicePreview?.RendererHandle.PrintWithOwnHost(targetPdfPath);
                                    }
                                    else
                                    {
                                        await ShowCustomMessage(
                                            GetResString("Str_Editor_ErrPrintTitle", "Fehler beim Drucken"),
                                            GetResString("Str_Editor_ErrPrintBody", "Die PDF-Datei konnte nicht gefunden werden."),
                                            MsBox.Avalonia.Enums.Icon.Error,
                                            new List<MsBox.Avalonia.Models.ButtonDefinition>
                                            {
                                                new MsBox.Avalonia.Models.ButtonDefinition { Name = GetResString("Str_Btn_Ok", "OK"), IsDefault = true, IsCancel = true }
                                            }
                                        );
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any exception while printing from a file is shown with its
                                    // message under the localized error text.
                                    await ShowCustomMessage(
                                        GetResString("Str_Editor_ErrPrintTitle", "Fehler beim Drucken"),
                                        $"{GetResString("Str_Editor_ErrPrintBody", "Die PDF-Datei konnte aufgrund einer Filesystem-Sperre nicht an den nativen Drucker übergeben werden:")}\n\n{ex.Message}",
                                        MsBox.Avalonia.Enums.Icon.Error,
                                        new List<MsBox.Avalonia.Models.ButtonDefinition>
                                        {
                                            new MsBox.Avalonia.Models.ButtonDefinition { Name = GetResString("Str_Btn_Ok", "OK"), IsDefault = true, IsCancel = true }
                                        }
                                    );
                                }
                            }
                            else
                            {
                                try
                                {
                                    // The callback is registered before the render starts, so the
                                    // renderer's finished notification is not missed.
                                    OverlayInvoicePreview.RendererHandle.AddWithCallBack((eventArgs) =>
                                    {
                                        // Events other than the finished notification are ignored.
                                        if (eventArgs.EventIdent == "FinishedNotification")
                                        {
                                            // Only directories whose path contains the temporary
                                            // print marker are deleted once the renderer reports
                                            // that it has finished. Deletion errors are swallowed.
                                            if (System.IO.Directory.Exists(OverlayInvoicePreview?.ActiveTempPrintDir) && (OverlayInvoicePreview?.ActiveTempPrintDir?.Contains("app_print_live_") ?? false))
                                            {
                                                try { System.IO.Directory.Delete(OverlayInvoicePreview.ActiveTempPrintDir, recursive: true); } catch { }
                                            }
                                        }
                                    });
                                    OverlayInvoicePreview.RendererHandle.Activate();
                                    // Each live print gets a unique id. This id is passed to the
                                    // renderer and shown in the message.
                                    string liveUid = Guid.NewGuid().ToString("N");
                                    // The ids copied above and the new unique id are passed on,
                                    // and the temporary print flag is set.
                                    AppState.RenderInvoicePreviewAsString(safeDesignerId, safeSaleId, false, isTempPrint: true, liveUid: liveUid);

                                    string msgStartCalled;
                                    // The resource is used as a format string with {0} for the id;
                                    // if it is found but is not a string, the format string is
                                    // empty.
                                    if (Application.Current?.Resources.TryGetValue("Str_Editor_PrintStartCalled", out var msgStartObj) ?? false)
                                    {
                                        msgStartCalled = string.Format(msgStartObj as string ?? "", liveUid);
                                    }
                                    else
                                    {
                                        msgStartCalled = $"Prime: print start Live Uid:...: {liveUid}";
                                    }

                                    // The message box offers one button, which is neither the
                                    // default nor the cancel button.
                                    await ShowCustomMessage(
                                        GetResString("Str_MsgBox_PrintDial", "Shonmal"),
                                        msgStartCalled,
                                        MsBox.Avalonia.Enums.Icon.Setting,
                                        new List<MsBox.Avalonia.Models.ButtonDefinition>
                                        {
                                            new MsBox.Avalonia.Models.ButtonDefinition { Name = GetResString("Str_Btn_Cancel", "Abbrechen"), IsDefault = false, IsCancel = false }
                                        }
                                    );
                                }
                                catch (Exception ex)
                                {
                                    await ShowCustomMessage(
                                        GetResString("Str_Editor_ErrPrintTitle", "Fehler beim Drucken"),
                                        $"{GetResString("Str_Editor_ErrPrintBody", "Die PDF-Datei konnte aufgrund einer Filesystem-Sperre nicht an den nativen Drucker übergeben werden:")}\n\n{ex.Message}",
                                        MsBox.Avalonia.Enums.Icon.Error,
                                        new List<MsBox.Avalonia.Models.ButtonDefinition>
                                        {
                                            new MsBox.Avalonia.Models.ButtonDefinition { Name = GetResString("Str_Btn_Ok", "OK"), IsDefault = true, IsCancel = true }
                                        }
                                    );
                                }
                            }
                        }

                        // Returning here keeps the preview open after any print attempt or a
                        // cancelled print dialog.
                        return;
                    }

                    // Reached only when the renderer handle, the project id or the sale id is
                    // missing, in which case the preview closes and the view is restored.
                    if (MainContent != null)
                    {
                        MainContent.Opacity = 1; MainContent.IsEnabled = true;
                    }
                    OverlayInvoicePreview.IsVisible = false;
                    if (OverlayContainer != null) OverlayContainer.IsVisible = false;
                };
            }
        }

        /// <summary>
        /// Looks up a string resource in the application resources, returning the fallback when
        /// there is no application or no matching string.
        /// </summary>
        private string GetResString(string key, string fallback)
        {
            // Resources that are missing or not strings fall back to the given text.
            return Application.Current?.Resources.TryGetValue(key, out var obj) == true && obj is string s ? s : fallback;
        }

        /// <summary>
        /// Shows a toast with the message and icon for three seconds. It is async void, so callers
        /// continue at once, and it returns silently when any of the three named controls is
        /// missing.
        /// </summary>
        private async void ShowNotification(string message, string icon = "✅")
        {
            var toast = this.FindControl<Border>("NotificationToast");
            var textMsg = this.FindControl<TextBlock>("txtNotificationMessage");
            var textIcon = this.FindControl<TextBlock>("txtNotificationIcon");

            if (toast == null || textMsg == null || textIcon == null) return;

            textMsg.Text = message;
            textIcon.Text = icon;

            // A top margin of 24 places the toast in view; the hide paths move it to -80 and set
            // opacity to 0.
            toast.Margin = new Thickness(0, 24, 24, 0);
            toast.Opacity = 1;

            // Each toast takes a new token. After the 3 s wait, only the newest toast still owns
            // the token and hides itself. An older toast returns early so it does not hide a newer
            // message.
            int myToken = System.Threading.Interlocked.Increment(ref _notificationToken);

            await Task.Delay(3000);

            // Compares with the current field value, so a newer toast or a click during the wait
            // leaves the toast as it is.
            if (myToken != _notificationToken) return;

            toast.Margin = new Thickness(0, -80, 24, 0);
            toast.Opacity = 0;
        }

        /// <summary>
        /// Hides the toast at once when it is clicked.
        /// </summary>
        private void NotificationToast_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var toast = this.FindControl<Border>("NotificationToast");
            if (toast == null) return;

            // Bumping the token here makes any pending timed hide see a mismatch and leave the
            // toast alone.
            System.Threading.Interlocked.Increment(ref _notificationToken);

            toast.Margin = new Thickness(0, -80, 24, 0);
            toast.Opacity = 0;
        }

        private async Task FlashSaleRowAsync(SaleEntry sale)
        {
            // The sale row flashes for half a second.
            sale.IsFlashing = true;
            await Task.Delay(500);
            sale.IsFlashing = false;
        }

        /// <summary>
        /// Takes the workshop stock for one prototype position. Unlinked positions, a missing
        /// workshop and an unknown material name all return without changing anything.
        /// </summary>
        private void DeductPrototypeMaterial(MaterialPosition pos, int multiplier = 1)
        {
            if (string.IsNullOrEmpty(pos.LinkedGlobalMaterialName)) return;

            // When no workshop is loaded, the null-conditional gives a null entry and nothing is
            // deducted.
            var gm = DataService.CurrentWorkshop?.MaterialInventory.FirstOrDefault(g => g.Name == pos.LinkedGlobalMaterialName);
            if (gm != null)
            {
                // A yield of zero or less is treated as 1, which avoids dividing by zero.
                decimal safeYield = pos.Yield > 0 ? pos.Yield : 1m;
                // The workshop deduction is spread over the yield. A deduction of 2.0 with a yield
                // of 4 takes 0.5 from stock.
                decimal initialStockDeduction = pos.GetGlobalStockDeduction(gm) / safeYield;

                // `multiplier` scales the per-piece amount. With the default of 1, one piece is
                // deducted.
                gm.InStock -= (initialStockDeduction * multiplier);
                // The flag records the deduction so that a later refund returns material only
                // once.
                pos.IsDeductedAsPrototype = true;
                // The workshop is saved right after each deduction, and the toast uses the
                // test-tube icon.
                DataService.SaveWorkshop();

                ShowNotification(string.Format(GetResString("Str_Editor_Notif_PrototypeDeducted", "Material für Prototyp abgebucht: {0}"), gm.Name), "🧪");
            }
        }

        /// <summary>
        /// Returns stock that DeductPrototypeMaterial took for a position and clears the position's
        /// deducted flag.
        /// </summary>
        private void RefundPrototypeMaterial(MaterialPosition pos)
        {
            // Only positions that were actually deducted are refunded. This prevents stock from
            // being added back twice.
            if (!pos.IsDeductedAsPrototype) return;
            if (string.IsNullOrEmpty(pos.LinkedGlobalMaterialName)) return;

            var gm = DataService.CurrentWorkshop?.MaterialInventory.FirstOrDefault(g => g.Name == pos.LinkedGlobalMaterialName);
            if (gm != null)
            {
                decimal safeYield = pos.Yield > 0 ? pos.Yield : 1m;
                // The refund is recomputed from the position's current values with the same
                // formula as the deduction, not read from a stored amount.
                decimal initialStockDeduction = pos.GetGlobalStockDeduction(gm) / safeYield;

                // One piece's amount is added back, with no multiplier applied.
                gm.InStock += initialStockDeduction;
                pos.IsDeductedAsPrototype = false;
                DataService.SaveWorkshop();

                // The workshop is saved and a toast with the refresh icon names the material.
                ShowNotification(string.Format(GetResString("Str_Editor_Notif_MaterialRefunded", "Material erstattet: {0}"), gm.Name), "🔄");
            }
        }
    }
}
