/*
 * Drives a material dialog that either edits a project position or a workshop inventory material,
 * starting from a catalogue wizard and switching to an input form once a tile is opened or an
 * existing item is loaded. The OpenForProject and SetupGlobal entry points set the mode on the
 * view model, and Open resets the wizard. ShowFinalInput then fills the form, and
 * UpdateDimensionPanels adapts labels, grid columns and the visualizer to the category. Three
 * flags shared by all handlers (loading, auto-assigning, visualizer update) stop handlers fired by
 * programmatic changes from re-running layout or heuristics. Save routines validate through the
 * view model and raise mode-specific events or store own templates.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using MakersApp.Core;
using MakersApp.ViewModels;

namespace MakersApp
{
    public partial class DialogMaterial : UserControl
    {
        /// <summary>The dialog's view model, also its DataContext (the tile commands live on it).</summary>
        public MaterialFormViewModel FormViewModel { get; } = new MaterialFormViewModel();

        /// <summary>Project mode: a new position (not yet in the variant) or the edited one.</summary>
        public event EventHandler<MaterialPosition>? OnSaveProject;
        /// <summary>
        /// Raised instead of OnSaveProject when the dialog was opened with an existing position and
        /// the plain save button is used.
        /// </summary>
        public event EventHandler<MaterialPosition>? OnUpdateProject;
        /// <summary>
        /// Raised on the save-and-add-work-step path; Save checks for it before the edit/new
        /// distinction, so it fires for edited positions too.
        /// </summary>
        public event EventHandler<MaterialPosition>? OnSaveProjectAndAddWorkStep;
        /// <summary>Workshop mode: the new material (not yet in MaterialInventory) or the edited one.</summary>
        public event EventHandler<GlobalMaterial>? OnSaveGlobal;
        /// <summary>
        /// Raised directly by the cancel button; the dialog does not hide itself here.
        /// </summary>
        public event EventHandler? OnCancel;

        /// <summary>
        /// Set while the form is filled from code; SourceMode_Changed, the slider, input and
        /// checkbox handlers and TxtName_TextChanged return early while it is true.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Set while code changes values that raise change events (name heuristic, name
        /// normalisation, tile preset fill) so those events do not loop back into the visualizer or
        /// the heuristic.
        /// </summary>
        private bool _isAutoAssigning;
        /// <summary>
        /// Re-entrancy guard for UpdateVisualizer, reset in its finally block.
        /// </summary>
        private bool _isUpdatingVisualizer;
        /// <summary>
        /// Name and unit handed to the next ShowFinalInput call; that call consumes them once and
        /// sets both back to null.
        /// </summary>
        private string? _prefillName;
        private string? _prefillUnit;
        // Eigene Vorlage: Zielordner und (beim Bearbeiten) ihre ID
        private string _customTargetPath = "";
        /// <summary>
        /// ID of the own template being edited; passed to the preset save so it is stored under
        /// that ID, otherwise null.
        /// </summary>
        private string? _editingCustomId;
        /// <summary>
        /// Created once in the constructor and shared by every catalogue tile built from the item
        /// template.
        /// </summary>
        private readonly TileServices _tileServices;

        /// <summary>
        /// Builds the view, binds the view model and wires the view model's tile events. These
        /// decide which template folder and ID a later template save will use.
        /// </summary>
        public DialogMaterial()
        {
            InitializeComponent();
            DataContext = FormViewModel;
            _tileServices = new TileServices(this);

            // Each catalogue item gets a tile built in code, with the dialog's TileServices
            // supplying name scope, resources and type lookup.
            var list = this.FindControl<ItemsControl>("lstCatalogue");
            if (list != null) list.ItemTemplate = new FuncDataTemplate<PresetItem>((item, scope) => (Control)CatalogTileTemplate.BuildTile(_tileServices));

            // A catalogue tile starts a fresh entry: target folder and template ID are cleared
            // before the form opens, and own templates then overwrite the defaults with their
            // stored values.
            FormViewModel.TileOpened += (s, item) =>
            {
                _customTargetPath = "";
                _editingCustomId = null;
                ShowFinalInput(item);
                if (item.IsCustom) ApplyCustomValues(item);
            };
            // Editing an own template keeps its folder before the form opens and records its ID
            // afterwards, so the template save writes back to the same entry.
            FormViewModel.CustomEditRequested += (s, item) =>
            {
                _customTargetPath = item.Path;
                ShowFinalInput(item);
                ApplyCustomValues(item);
                _editingCustomId = item.ID;
            };
            // A category change from the view model re-lays out the form only once the input view
            // is visible and no load is running.
            FormViewModel.CategoryApplied += (s, cat) => { if (!_isLoading && FormViewModel.IsInputVisible) { UpdateDimensionPanels(cat); SourceMode_Changed(null, null); } };
        }

        /// <summary>Opens the dialog for a project: the catalogue for a new position, the form for an existing one.</summary>
        public void OpenForProject(MaterialPosition? existing, string? prefillName = null, string? prefillUnit = null)
        {
            // The mode flags must be set before Open and ShowFinalInput, because ShowFinalInput
            // reads them to choose button visibility, the stock-item flag and whether to fill
            // defaults.
            FormViewModel.IsProjectMode = true;
            FormViewModel.EditingGlobalMaterial = null;
            FormViewModel.EditingProjectMaterial = existing;
            Open(prefillName, prefillUnit);
            // With no existing position the dialog stays on the catalogue wizard that Open
            // started.
            if (existing == null) return;

            // A linked inventory name marks the position as a stock item; otherwise it is opened
            // as an own material. Because EditingProjectMaterial is already set, ShowFinalInput
            // skips its default-fill block.
            ShowFinalInput(new PresetItem
            {
                ID = string.IsNullOrEmpty(existing.LinkedGlobalMaterialName) ? "CUSTOM_BASE" : "STOCKITEM",
                Name = existing.Name, DefaultName = existing.Name, DefaultUnit = existing.Unit, TargetCategory = existing.Category
            });
            // Values are copied with handlers muted, then SourceMode_Changed and
            // UpdateDimensionPanels run once on the final state.
            _isLoading = true;
            var vm = FormViewModel;
            vm.Unit = existing.Unit;
            vm.StockDim1 = existing.StockDim1; vm.StockDim2 = existing.StockDim2;
            vm.UsageDim1 = existing.UsageDim1; vm.UsageDim2 = existing.UsageDim2;
            vm.InputPrice = existing.BasePriceFromInventory.ToString("0.00");
            vm.QuantityInput = existing.QuantityInput;
            // A yield of 1 or less counts as no yield; for example a Yield of 2.5 enables it and
            // shows "2.5".
            vm.IsYieldEnabled = existing.Yield > 1;
            vm.YieldInput = existing.Yield.ToString("0.##");
            vm.IsCutFull = existing.CutStrategy == 1;
            vm.SourceMode = existing.SourceMode;
            vm.HasDeviatingStock = existing.HasDeviatingStock;
            vm.IsStockItem = !string.IsNullOrEmpty(existing.LinkedGlobalMaterialName);
            // Fluids have two category indexes: mass units ("kg") select 4, any other unit ("l")
            // selects 3.
            if (existing.Category == MaterialCategory.Fluid) vm.CategoryIndex = IsMassUnit(existing.Unit) ? 4 : 3;
            vm.SyncDimensionsIfRequired();
            _isLoading = false;
            SourceMode_Changed(null, null);
            UpdateDimensionPanels(existing.Category);
        }

        /// <summary>Opens the dialog for the workshop inventory: new material or the edited one.</summary>
        public void SetupGlobal(GlobalMaterial? existing)
        {
            // Workshop mode: clears the project edit target so only the global material is written
            // on save.
            FormViewModel.IsProjectMode = false;
            FormViewModel.EditingProjectMaterial = null;
            FormViewModel.EditingGlobalMaterial = existing;
            Open(null, null);
            // A new workshop material stays on the wizard; only an existing one opens the form
            // directly.
            if (existing == null) return;

            // Inventory materials always open as an own material ("CUSTOM_BASE"), never as a stock
            // item.
            ShowFinalInput(new PresetItem { ID = "CUSTOM_BASE", Name = existing.Name, DefaultName = existing.Name, DefaultUnit = existing.Unit, TargetCategory = existing.Category });
            _isLoading = true;
            var vm = FormViewModel;
            vm.Unit = existing.Unit;
            // Content accepts several size separators; "2500x1250" gives 2500 and 1250, "5" gives
            // 5 and an empty second size, and null gives two empty sizes.
            var parts = (existing.ContentInput ?? "").Split('*', 'x', 'X', '×');
            vm.StockDim1 = parts[0].Trim();
            vm.StockDim2 = parts.Length > 1 ? parts[1].Trim() : "";
            vm.InputPrice = existing.PackagePrice.ToString("0.00");
            vm.StockCount = existing.InStock.ToString("0.##");
            if (existing.Category == MaterialCategory.Fluid) vm.CategoryIndex = IsMassUnit(existing.Unit) ? 4 : 3;
            vm.SyncDimensionsIfRequired();
            _isLoading = false;
            SourceMode_Changed(null, null);
            UpdateDimensionPanels(existing.Category);
        }

        /// <summary>
        /// Shared reset for both entry points: prefill values, template target and name box are
        /// cleared before the wizard starts and the control becomes visible.
        /// </summary>
        private void Open(string? prefillName, string? prefillUnit)
        {
            _prefillName = prefillName;
            _prefillUnit = prefillUnit;
            _customTargetPath = "";
            _editingCustomId = null;
            // Emptying the name box lets ShowFinalInput fill in the preset's default name, which
            // it only does when the box is empty.
            var txtName = this.FindControl<TextBox>("txtName");
            if (txtName != null) txtName.Text = "";
            FormViewModel.StartWizard();
            IsVisible = true;
        }

        /// <summary>Stored values of an own template: content, price and usage sizes.</summary>
        private void ApplyCustomValues(PresetItem item)
        {
            // Overwrites only fields the template actually stores, so missing values keep the
            // defaults ShowFinalInput set before.
            _isLoading = true;
            var vm = FormViewModel;
            // Unlike SetupGlobal, only '*' separates sizes here; "600*400" fills both stock sizes,
            // "600" only the first.
            var parts = (item.ContentInput ?? "").Split('*');
            if (!string.IsNullOrEmpty(parts[0])) vm.StockDim1 = parts[0];
            if (parts.Length > 1) vm.StockDim2 = parts[1];
            if (!string.IsNullOrEmpty(item.UsageDim1)) vm.UsageDim1 = item.UsageDim1;
            if (!string.IsNullOrEmpty(item.UsageDim2)) vm.UsageDim2 = item.UsageDim2;
            // A zero or negative package price leaves the current price in place.
            if (item.PackagePrice > 0) vm.InputPrice = item.PackagePrice.ToString("0.00");
            vm.SyncDimensionsIfRequired();
            _isLoading = false;
            UpdateDimensionPanels(item.TargetCategory);
        }

        /// <summary>
        /// Called by the view and from code with null arguments to re-apply visibility rules after
        /// any mode, category or load change.
        /// </summary>
        public void SourceMode_Changed(object? sender, RoutedEventArgs? e)
        {
            // Skipped during loading; callers re-run it after clearing _isLoading.
            if (_isLoading) return;
            var vm = FormViewModel;
            // Only plates and profiles can be cut, and the cut option appears only in project
            // mode.
            bool cut = vm.SelectedCategory == MaterialCategory.Plate || vm.SelectedCategory == MaterialCategory.Profile;
            var chkCut = this.FindControl<CheckBox>("chkCutFull");
            if (chkCut != null) chkCut.IsVisible = vm.IsProjectMode && cut;
            // Lagergröße: frei bei eigenem Material und in der Werkstatt, bei Lagermaterial nur "abweichend"
            var panel = this.FindControl<StackPanel>("panelOriginalDimensions");
            // The stock size panel is editable in workshop mode, for own materials in project
            // mode, and for stock items only when the deviating-stock box is ticked.
            if (panel != null) panel.IsEnabled = !vm.IsProjectMode || !vm.IsStockItem || vm.HasDeviatingStock;
            UpdateVisualizer();
        }

        /// <summary>
        /// Slider moves during loading or auto-assignment are ignored so programmatic slider
        /// updates do not redraw repeatedly.
        /// </summary>
        public void Slider_Changed(object? sender, RoutedEventArgs e) { if (!_isAutoAssigning && !_isLoading) UpdateVisualizer("slider"); }

        public void BtnSave_Click(object? sender, RoutedEventArgs e) => Save(false);
        public void BtnSaveAndWorkStep_Click(object? sender, RoutedEventArgs e) => Save(true);
        public void BtnCancel_Click(object? sender, RoutedEventArgs e) => OnCancel?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Sizes are synced before validation so the check sees the same values that will be
        /// written.
        /// </summary>
        private void Save(bool addWorkStep)
        {
            var vm = FormViewModel;
            vm.SyncDimensionsIfRequired();
            if (!vm.Validate()) return;
            // Workshop mode ends with OnSaveGlobal; the project events are never raised in that
            // mode.
            if (!vm.IsProjectMode)
            {
                OnSaveGlobal?.Invoke(this, vm.WriteGlobalMaterial());
                return;
            }
            // The edit state is read before WriteProjectMaterial, and the work-step request takes
            // priority over both update and new save.
            bool editing = vm.EditingProjectMaterial != null;
            var pos = vm.WriteProjectMaterial();
            if (addWorkStep) OnSaveProjectAndAddWorkStep?.Invoke(this, pos);
            else if (editing) OnUpdateProject?.Invoke(this, pos);
            else OnSaveProject?.Invoke(this, pos);
        }

        /// <summary>"Als eigene Vorlage speichern": the form goes to the own templates (the open own folder).</summary>
        public void BtnSaveTemplate_Click(object? sender, RoutedEventArgs e)
        {
            // Saves the current form as an own template under the folder and ID recorded by the
            // tile events or the add panel, then reports success and reloads the catalogue in the
            // same folder.
            var vm = FormViewModel;
            vm.SyncDimensionsIfRequired();
            if (!vm.Validate()) return;
            // An empty target path is passed as-is when the form was opened from a non-custom
            // tile.
            EnsurePathExistsAndSavePreset(_customTargetPath, vm.BuildTemplateMaterial(), false, _editingCustomId);
            vm.ValidationMessage = GetResString("Str_Dialog_Mat_TemplateSaved", "Als eigene Vorlage gespeichert.");
            vm.RefreshKeepingFolder();
        }

        /// <summary>Add panel: a new own entry opens the form with the typed name.</summary>
        public void BtnAddEntry_Click(object? sender, RoutedEventArgs e)
        {
            // Blank names are ignored. The formatted name goes through _prefillName so
            // ShowFinalInput writes it into the name box and then clears it.
            var vm = FormViewModel;
            if (string.IsNullOrWhiteSpace(vm.NewEntryName)) return;
            // The open folder is captured before the form opens, because the template save later
            // uses it as the target.
            string path = vm.CurrentCustomPath;
            _prefillName = MaterialFormViewModel.FormatMaterialName(vm.NewEntryName);
            vm.IsAddPanelVisible = false;
            // New own entries start as a part counted in "Stk".
            ShowFinalInput(new PresetItem { ID = "CUSTOM_BASE", Name = _prefillName, TargetCategory = MaterialCategory.Part, DefaultUnit = "Stk" });
            // Set after ShowFinalInput, so this path and a null template ID decide where and how
            // the later template save stores the entry.
            _customTargetPath = path;
            _editingCustomId = null;
        }

        /// <summary>Add panel: a new own folder in the open own folder.</summary>
        public void BtnAddFolder_Click(object? sender, RoutedEventArgs e)
        {
            // Creates a folder under the open own folder; blank names are ignored.
            var vm = FormViewModel;
            if (string.IsNullOrWhiteSpace(vm.NewEntryName)) return;
            string path = vm.CurrentCustomPath;
            // Path join example: open folder "Holz" and typed " Leisten " give "Holz/Leisten"; at
            // the top level it is just "Leisten". No material is passed for folders.
            EnsurePathExistsAndSavePreset((path.Length > 0 ? path + "/" : "") + vm.NewEntryName.Trim(), null, true);
            vm.IsAddPanelVisible = false;
            vm.RefreshKeepingFolder();
        }

        /// <summary>
        /// Falls back to the given text when there is no running application or the lookup yields
        /// null.
        /// </summary>
        private static string GetResString(string key, string fallback)
        {
            return Avalonia.Application.Current?.Resources[key]?.ToString() ?? fallback;
        }

        /// <summary>
        /// Services the tile template (BuildTile) asks for: the resource lookup through the
        /// application, the dialog's name scope (#btnEditMode) and type names ($parent[UserControl]).
        /// </summary>
        private sealed class TileServices : IServiceProvider, IAvaloniaXamlIlParentStackProvider, IXamlTypeResolver
        {
            /// <summary>
            /// Dialog whose name scope is handed out to tile templates.
            /// </summary>
            private readonly DialogMaterial _owner;
            public TileServices(DialogMaterial owner) { _owner = owner; }

            /// <summary>
            /// The application is the only parent offered, so resource lookups from tiles resolve
            /// against application resources; with no application the list is empty.
            /// </summary>
            public IEnumerable<object> Parents => Application.Current != null ? new object[] { Application.Current } : Array.Empty<object>();

            /// <summary>
            /// "UserControl" maps directly; other names are looked up in Avalonia.Controls of the
            /// controls assembly, and unknown names fall back to Control.
            /// </summary>
            public Type Resolve(string qualifiedTypeName) => qualifiedTypeName switch
            {
                "UserControl" => typeof(UserControl),
                _ => typeof(Control).Assembly.GetType("Avalonia.Controls." + qualifiedTypeName) ?? typeof(Control)
            };

            /// <summary>
            /// Answers name-scope requests with the dialog's scope and any interface this class
            /// implements with itself; other services are null.
            /// </summary>
            public object? GetService(Type serviceType)
            {
                if (serviceType == typeof(INameScope)) return NameScope.GetNameScope(_owner);
                if (serviceType.IsInstanceOfType(this)) return this;
                return null;
            }
        }

        private partial class CatalogTileTemplate
        {
            /// <summary>Items panel of a tile's tag list.</summary>
            public static object BuildTagPanel(IServiceProvider serviceProvider) => new WrapPanel { Orientation = Orientation.Horizontal };

            /// <summary>One tag chip.</summary>
            public static object BuildTag(IServiceProvider serviceProvider)
            {
                // Tag chips use small white text on a translucent dark rounded border, with right
                // and bottom margins to space chips inside the wrap panel.
                var text = new TextBlock { FontSize = 10, Foreground = Brushes.White };
                // The text is bound to the tag item through a reflection binding created with the
                // template's service provider.
                text.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("").ProvideValue(serviceProvider));
                return new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0x40, 0, 0, 0)),
                    CornerRadius = new Avalonia.CornerRadius(6), Padding = new Avalonia.Thickness(6, 1),
                    Margin = new Avalonia.Thickness(0, 0, 4, 2), Child = text
                };
            }
        }

    /// <summary>
    /// Switches from wizard to input form for a preset and fills name, unit, category and, for new
    /// items, stock and usage defaults. Both guard flags are raised during filling, and the
    /// previous auto-assign state is restored afterwards.
    /// </summary>
    private void ShowFinalInput(PresetItem item)
    {
        _isLoading = true;
        // Saved because this method can run from inside an auto-assignment, and the restored value
        // decides at the end whether panels are updated here.
        bool prevAssigning = _isAutoAssigning;
        _isAutoAssigning = true; // Force hide slider/panel visualisers until novelty is evaluated

        // The soft reset comes before the preset is stored, so the preset and values below are not
        // cleared by it.
        FormViewModel.SoftReset();
        FormViewModel.FinalPreset = item;

        var toggleEdit = this.FindControl<Avalonia.Controls.Primitives.ToggleButton>("btnEditMode");

        FormViewModel.IsWizardVisible = false;
        FormViewModel.IsInputVisible = true;
        FormViewModel.DialogTitle = item.Name ?? "";
        if (toggleEdit != null) toggleEdit.IsChecked = false;

        // Ziel-Kategorie aus dem Preset nutzen
        FormViewModel.SelectedCategory = item.TargetCategory;
        // Category index mapping: Plate 0, Profile 1, Part 2, Fluid 3 or 4 by mass unit; other
        // categories keep the current index.
        FormViewModel.CategoryIndex = item.TargetCategory switch
        {
            MaterialCategory.Plate => 0, MaterialCategory.Profile => 1, MaterialCategory.Part => 2,
            MaterialCategory.Fluid => IsMassUnit(item.DefaultUnit) ? 4 : 3, _ => FormViewModel.CategoryIndex
        };

        var txtName = this.FindControl<TextBox>("txtName");
        var txtUnit = this.FindControl<TextBox>("txtUnit");

        var lblCurr = this.FindControl<TextBlock>("lblCurrencySymbol");
        // The currency symbol follows the current thread's culture, for example "€" under a German
        // culture.
        if (lblCurr != null) lblCurr.Text = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencySymbol;

        if (txtName != null)
        {
            // Removing before adding keeps exactly one subscription per handler when the form is
            // opened repeatedly.
            txtName.TextChanged -= TxtName_TextChanged;
            txtName.TextChanged += TxtName_TextChanged;
            
            txtName.LostFocus -= TxtName_LostFocus;
            txtName.LostFocus += TxtName_LostFocus; 
        }

        // Save-and-add-work-step is offered only for new project positions.
        FormViewModel.IsSaveAndWorkStepVisible = FormViewModel.IsProjectMode && FormViewModel.EditingProjectMaterial == null;

        var chkCut = this.FindControl<CheckBox>("chkCutFull");
        var chkYield = this.FindControl<CheckBox>("chkYield");
        var panelYieldInput = this.FindControl<StackPanel>("panelYieldInput");
        var txtYield = this.FindControl<TextBox>("txtYield");

        // Cut and yield controls are reset to off with yield "1"; SourceMode_Changed later decides
        // cut visibility.
        if (chkCut != null) { chkCut.IsVisible = false; chkCut.IsChecked = false; }
        if (chkYield != null) chkYield.IsChecked = false;
        if (panelYieldInput != null) panelYieldInput.IsVisible = false;
        if (txtYield != null) txtYield.Text = "1";

        // Workshop materials are always linked to the inventory; in project mode only "STOCKITEM"
        // presets count as stock items.
        if (!FormViewModel.IsProjectMode) FormViewModel.IsInventoryLinked = true;
        else FormViewModel.IsStockItem = (item.ID == "STOCKITEM");

        // Plates and profiles are counted in pieces, so a length default unit such as "mm" or "ft"
        // becomes the sheet or bar label; a null unit becomes "Stk".
        string unit = item.DefaultUnit ?? "Stk";
        if (item.TargetCategory == MaterialCategory.Plate && (unit == "mm" || unit == "cm" || unit == "m" || unit == "in" || unit == "ft")) unit = GetResString("Str_Unit_Plates", "Platte(n)");
        if (item.TargetCategory == MaterialCategory.Profile && (unit == "mm" || unit == "cm" || unit == "m" || unit == "in" || unit == "ft")) unit = GetResString("Str_Unit_Profiles", "Stange(n)");

        // --- SICHERHEITSNETZ FÜRS NAMENSFELD ---
        // Passiert dies nicht, zerstört das physische Ausschneiden aus dem Neu-Anlegen Formular den geworfenen PredefinedName!
        if (!string.IsNullOrEmpty(_prefillName)) {
            if (txtName != null) txtName.Text = _prefillName;
            if (txtUnit != null) txtUnit.Text = _prefillUnit ?? unit;
            
            // Prefill values are used once; the next opening falls back to preset defaults.
            _prefillName = null;
            _prefillUnit = null;
        } else {
            // The default name only fills an empty box, so a name typed earlier survives reopening
            // a tile.
            if (txtName != null && string.IsNullOrEmpty(txtName.Text)) txtName.Text = item.DefaultName ?? "";
            if (txtUnit != null) txtUnit.Text = unit;
        }

        // Defaults are applied only for new items; edit paths copy their own values after this
        // method returns.
        if (FormViewModel.EditingProjectMaterial == null && FormViewModel.EditingGlobalMaterial == null)
        {
            var stockDef = MaterialFormViewModel.GetStockDefault(FormViewModel.CategoryIndex);
            var usageDef = MaterialFormViewModel.GetUsageDefault(FormViewModel.CategoryIndex);

            if (string.IsNullOrEmpty(FormViewModel.StockDim1)) FormViewModel.StockDim1 = stockDef.Dim1;
            if (string.IsNullOrEmpty(FormViewModel.StockDim2)) FormViewModel.StockDim2 = stockDef.Dim2;

            // Stock items take price, count and sizes from the workshop material with the same
            // name; if none matches, only the stock defaults above remain.
            if (item.ID == "STOCKITEM")
            {
                // Name match is exact and the first matching material wins.
                var globalMat = DataService.CurrentWorkshop?.MaterialInventory.FirstOrDefault(m => m.Name == item.Name);
                 
                // Hole den echten gespeicherten Preis (Package) aus der Registry!
                if (globalMat != null)
                {
                    FormViewModel.InputPrice = globalMat.PackagePrice.ToString("0.00");
                    FormViewModel.StockCount = globalMat.InStock.ToString("0.##");
                    
                    // Plate content "2440*1220" sets width 2440 and height 1220 as both usage and
                    // stock size, and the slider maxima become 2440 and 1220.
                    if (globalMat.Category == MaterialCategory.Plate && globalMat.ContentInput.Contains("*"))
                    {
                        var parts = globalMat.ContentInput.Split('*');
                        double w = parts.Length > 0 ? (double)UnitSystem.ParseMath(parts[0]) : 3500;
                        double h = parts.Length > 1 ? (double)UnitSystem.ParseMath(parts[1]) : 2500;
                        FormViewModel.UsageDim1 = w.ToString("0");
                        FormViewModel.UsageDim2 = h.ToString("0");
                        // Die Lagergröße ist die Packung des Werkstattmaterials
                        FormViewModel.StockDim1 = FormViewModel.UsageDim1; FormViewModel.StockDim2 = FormViewModel.UsageDim2;
                        
                        // Slider-Limits beim Preset-Match aktualisieren!
                        FormViewModel.Dim1Maximum = Math.Max(w, 1);
                        // Slider maxima are at least 1, so a content of 0 still gives a usable
                        // range.
                        FormViewModel.UsageDim1SliderValue = w;
                        FormViewModel.Dim2Maximum = Math.Max(h, 1);
                        FormViewModel.UsageDim2SliderValue = h;
                    }
                    else
                    {
                        // Non-plate content is one value; for example "6000" sets usage and stock
                        // to 6000 and the first slider maximum to 6000.
                        double val = (double)UnitSystem.ParseMath(globalMat.ContentInput);
                        FormViewModel.UsageDim1 = val.ToString("0");
                        FormViewModel.StockDim1 = FormViewModel.UsageDim1;
                        
                        // Slider-Limits beim Preset-Match aktualisieren!
                        FormViewModel.Dim1Maximum = Math.Max(val, 1);
                        FormViewModel.UsageDim1SliderValue = val;
                    }
                }
            }
            else
            {
                // Own materials start with the category's usage defaults, and sliders get the
                // parsed numeric values; null sizes parse as "0".
                FormViewModel.UsageDim1 = usageDef.Dim1; FormViewModel.UsageDim2 = usageDef.Dim2;
                
                double sd1 = (double)UnitSystem.ParseMath(FormViewModel.StockDim1 ?? "0");
                double sd2 = (double)UnitSystem.ParseMath(FormViewModel.StockDim2 ?? "0");
                double u1 = (double)UnitSystem.ParseMath(usageDef.Dim1 ?? "0");
                double u2 = (double)UnitSystem.ParseMath(usageDef.Dim2 ?? "0");

                FormViewModel.UsageDim1SliderValue = u1; FormViewModel.StockDim1SliderValue = sd1;
                FormViewModel.UsageDim2SliderValue = u2; FormViewModel.StockDim2SliderValue = sd2;
                // Bounds are refreshed after all four slider values are set, so they reflect the
                // new stock and usage sizes together.
                FormViewModel.RefreshSliderBounds();
            }
        }
        
        // Flags are released before SourceMode_Changed, which would otherwise return at once;
        // panels are updated only if the caller was not already auto-assigning.
        _isAutoAssigning = prevAssigning;
        _isLoading = false;
        
        // WICHTIG: Der Aufruf erzwingt das nachträgliche Einblenden der dynamisch sichtbaren Slider!
        SourceMode_Changed(null, null);
        
        // Wenn wir nicht gerade im allerersten Assignment aus dem Bedeutungskatalog sind, updaten wir die Panels sofort
        if (!_isAutoAssigning) UpdateDimensionPanels(item.TargetCategory);
    }

        /// <summary>
        /// Maps the category to a shape and rebuilds visibility, labels, grid columns and
        /// visualizer visibility from it, then redraws the visualizer. Uncovered categories fall
        /// back to Part.
        /// </summary>
        private void UpdateDimensionPanels(MaterialCategory cat)
        {
            var dimUnitInput = this.FindControl<TextBox>("txtUnit");
            var chkDeviatingStock = this.FindControl<CheckBox>("chkDeviatingStock");
            var panelOriginalDimensions = this.FindControl<StackPanel>("panelOriginalDimensions");

            string unit = dimUnitInput?.Text ?? "";
            // Part is the default shape, so any category other than Plate, Profile and Fluid is
            // laid out as counted parts.
            MaterialShape shape = MaterialShape.Part;
            if (cat == MaterialCategory.Plate) shape = MaterialShape.Plate;
            if (cat == MaterialCategory.Profile) shape = MaterialShape.Profile;
            if (cat == MaterialCategory.Fluid) shape = MaterialShape.Fluid;

            // The display matrix is used here only to decide whether the deviating-stock checkbox
            // can appear, which also requires project mode.
            var matrix = new MaterialDisplayMatrix(MaterialFamily.Other, shape);
            
            // All dimension rows are hidden first and then re-enabled per shape, so no row stays
            // visible from a previous category.
            FormViewModel.IsDim1Visible = false;
            FormViewModel.IsDim2Visible = false;
            FormViewModel.IsDimUnitVisible = false;
            FormViewModel.IsUsageCountVisible = (shape != MaterialShape.Fluid);

            // --- IMPERIAL / METRIC DYNAMICS ---
            string sysUnit = UnitEngine.CurrentSystem == UnitEngine.UnitSystemType.Imperial ? "in" : "mm";
            // Length and width labels carry the active unit system: "in" for imperial, "mm"
            // otherwise.
            string lenLabel = string.Format(GetResString("Str_Dialog_Mat_Len", "Länge ({0})"), sysUnit);
            string widLabel = string.Format(GetResString("Str_Dialog_Mat_Width", "Breite ({0})"), sysUnit);

            FormViewModel.DimUnitLabel = unit;
            if (chkDeviatingStock != null) 
                chkDeviatingStock.IsVisible = matrix.IsDeviationCheckboxVisible() && FormViewModel.IsProjectMode;

            var viewInput = this.FindControl<Grid>("viewInput");
            var inputCentralizer = this.FindControl<StackPanel>("panelInputCentralizer");
            var visualizer = this.FindControl<Control>("Visualizer");
            
            // The layout changes need at least three columns: form, gap and visualizer.
            if (viewInput != null && viewInput.ColumnDefinitions.Count >= 3)
            {
                // Parts and fluids use only the form column, centred and capped at 600 units wide,
                // with the visualizer hidden.
                if (shape == MaterialShape.Part || shape == MaterialShape.Fluid)
                {
                    // Bei Stück-Zählung und Flüssigkeiten (Kanister) bereinigen wir den Grid-Raum komplett 
                    viewInput.ColumnDefinitions[1].Width = new GridLength(0);
                    viewInput.ColumnDefinitions[2].Width = new GridLength(0);
                    viewInput.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                    
                    if (inputCentralizer != null) {
                        inputCentralizer.HorizontalAlignment = HorizontalAlignment.Center;
                        inputCentralizer.MaxWidth = 600;
                    }
                    if (visualizer != null) visualizer.IsVisible = false;
                }
                else
                {
                    // Plates and profiles get a 30-unit gap and split the rest 1.3 : 1 between
                    // form and visualizer.
                    viewInput.ColumnDefinitions[1].Width = new GridLength(30); 
                    viewInput.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                    // Links schmaler gemacht, damit die Eingabe-Textfelder Platz zum atmen haben
                    viewInput.ColumnDefinitions[0].Width = new GridLength(1.3, GridUnitType.Star); 
                    
                    if (inputCentralizer != null) {
                        inputCentralizer.HorizontalAlignment = HorizontalAlignment.Stretch;
                        inputCentralizer.MaxWidth = double.PositiveInfinity;
                    }
                    if (visualizer != null) visualizer.IsVisible = true;
                }
            }

            // --- 3 STRICT MATERIAL FAMILIES (Smart Labels) ---
            if (shape == MaterialShape.Profile) 
            {
                // Profiles show one length row and use the bar label for stock and usage counts.
                FormViewModel.IsDim1Visible = true; FormViewModel.UsageDim1Label = lenLabel; FormViewModel.StockDim1Label = lenLabel; 
                FormViewModel.IsDimUnitVisible = true; FormViewModel.DimUnitLabel = sysUnit;
                FormViewModel.StockUnitLabel = GetResString("Str_Unit_Profiles", "Stange(n)");
                FormViewModel.UsageUnitLabel = GetResString("Str_Unit_Profiles", "Stange(n)");
            }
            else if (shape == MaterialShape.Plate)
            {
                // Plates show length and width rows and use the sheet label for both counts.
                FormViewModel.IsDim1Visible = true; FormViewModel.IsDim2Visible = true; FormViewModel.UsageDim1Label = lenLabel; FormViewModel.StockDim1Label = lenLabel; FormViewModel.UsageDim2Label = widLabel; FormViewModel.StockDim2Label = widLabel; 
                FormViewModel.IsDimUnitVisible = true; FormViewModel.DimUnitLabel = sysUnit;
                FormViewModel.StockUnitLabel = GetResString("Str_Unit_Plates", "Platte(n)");
                FormViewModel.UsageUnitLabel = GetResString("Str_Unit_Plates", "Platte(n)");
            }
            else if (shape == MaterialShape.Fluid) 
            {
                // Fluids show one content row in the material's own unit.
                FormViewModel.IsDim1Visible = true; // Content
                FormViewModel.IsDimUnitVisible = true; FormViewModel.DimUnitLabel = unit;
                string packInfo = GetResString("Str_Unit_Fluid_Pack", "Gebinde");
                // Container label by unit, case-insensitive: "ml" or "l" give bottles, "g", "kg",
                // "oz" or "lbs" give rolls or bottles, anything else the generic pack label.
                if (unit.ToLower() == "ml" || unit.ToLower() == "l") packInfo = GetResString("Str_Unit_Fluid_Bottle", "Flasche(n)");
                else if (unit.ToLower() == "g" || unit.ToLower()=="kg" || unit.ToLower() == "oz" || unit.ToLower() == "lbs") packInfo = GetResString("Str_Unit_Fluid_Roll", "Rolle(n) / Flasche(n)");

                // "(n)" is removed so the content label reads in the singular, for example content
                // per bottle.
                FormViewModel.StockDim1Label = GetResString("Str_Dialog_Mat_Content", "Inhalt pro") + " " + packInfo.Replace("(n)", "");
                FormViewModel.UsageDim1Label = GetResString("Str_Dialog_Mat_UsageAmount", "Benötigte Menge fürs Projekt");
                FormViewModel.StockUnitLabel = packInfo;
            }
            else 
            { 
                // --- Part inkl. Wizard Catch-All Unknown ---
                string partLabel = string.IsNullOrWhiteSpace(unit) ? GetResString("Str_Global_Pieces","Stk") : unit;
                // Parts count in the typed unit, or the pieces label when the unit box is blank.
                FormViewModel.StockUnitLabel = partLabel;
                FormViewModel.UsageUnitLabel = partLabel;
            }
            UpdateVisualizer();
        }

        /// <summary>
        /// Applies the name heuristic while a new own material's name is typed.
        /// </summary>
        public void TxtName_TextChanged(object sender, TextChangedEventArgs e) 
        {
            // Skipped during loading or auto-assignment and for any edit, so renaming an existing
            // item never changes its category or sizes.
            if (_isAutoAssigning || _isLoading || FormViewModel.EditingGlobalMaterial != null || FormViewModel.EditingProjectMaterial != null) return;

            // Löse es von der View mit, falls der User aus dem Bedeutungskatalog Text tippt 
            // (z.B. von Stk zu "Dachlatte")
            if (FormViewModel.FinalPreset != null && FormViewModel.FinalPreset.ID != "CUSTOM_BASE") return;

            // Only a custom preset or no preset reaches the heuristic; catalogue presets keep
            // their category whatever name is typed.
            var textBox = sender as TextBox;
            if (textBox == null || string.IsNullOrWhiteSpace(textBox.Text)) return;

            // The flag mutes the change handlers that the heuristic's assignments would trigger.
            _isAutoAssigning = true;
            FormViewModel.ApplyNameHeuristic(textBox.Text);
            _isAutoAssigning = false;
        }

        /// <summary>
        /// Normalises the name when the box loses focus.
        /// </summary>
        public void TxtName_LostFocus(object sender, RoutedEventArgs e) 
        {
            var textBox = sender as TextBox;
            if (textBox != null && !string.IsNullOrWhiteSpace(textBox.Text))
            {
                // Text is replaced only when formatting changes it, and the flag keeps the
                // resulting TextChanged from running the heuristic.
                string expected = MaterialFormViewModel.FormatMaterialName(textBox.Text);
                if (textBox.Text != expected)
                {
                    _isAutoAssigning = true;
                    textBox.Text = expected;
                    _isAutoAssigning = false;
                }
            }
        }

        public void CutMode_Changed(object sender, RoutedEventArgs e) { UpdateVisualizer(); }
        /// <summary>
        /// The yield input panel follows the checkbox state; a null or unchecked box hides it.
        /// </summary>
        public void ToggleYield_Changed(object sender, RoutedEventArgs e)
        {
            var panelYieldInput = this.FindControl<StackPanel>("panelYieldInput");
            if (panelYieldInput != null) panelYieldInput.IsVisible = (sender as CheckBox)?.IsChecked == true;
            UpdateVisualizer();
        }
        public void Yield_KeyUp(object sender, Avalonia.Input.KeyEventArgs e) { UpdateVisualizer(); }
        /// <summary>
        /// Redraws on input changes unless the change came from code.
        /// </summary>
        public void Input_Changed(object sender, RoutedEventArgs e) 
        { 
            if (!_isAutoAssigning && !_isLoading) UpdateVisualizer();
        }

        /// <summary>
        /// Key presses sync dependent sizes before redrawing, so the visualizer sees synced values.
        /// </summary>
        public void Input_KeyUp(object sender, Avalonia.Input.KeyEventArgs e) 
        {
            if (!_isAutoAssigning && !_isLoading) 
            {
                // Sync runs before the redraw because the visualizer parameters are built from the
                // view model.
                FormViewModel.SyncDimensionsIfRequired();
                UpdateVisualizer(); 
            }
        }

        /// <summary>
        /// Toggles free editing of stock sizes for stock items; ignored while values are set from
        /// code.
        /// </summary>
        public void ChkDeviatingStock_Changed(object sender, RoutedEventArgs e)
        {
            // Guarded so that setting the checkbox from code does not reset the stock count.
            if (_isAutoAssigning || _isLoading) return;
            var chk = sender as CheckBox;
            var panel = this.FindControl<StackPanel>("panelOriginalDimensions");
            var txtCount = this.FindControl<TextBox>("txtStockCount");

            if (panel != null)
            {
                 // The panel's enabled state follows the checkbox, and nothing happens if the
                 // panel is not found.
                 bool checkedVal = chk?.IsChecked == true;
                 panel.IsEnabled = checkedVal;
                 
                 // Ticking sets the stock count box to 1; unticking syncs the sizes again.
                 if (checkedVal) 
                 { 
                     // Beim Anklicken erzwingen wir zwingend eine neue, untergeordnete Platte 
                     if (txtCount != null) txtCount.Text = "1"; 
                 } 
                 else 
                 { 
                     FormViewModel.SyncDimensionsIfRequired(); 
                 } 
                 
                 UpdateVisualizer(); 
            }
        }

        
        /// <summary>
        /// Rebuilds the visualizer from the view model's current parameters.
        /// </summary>
        private void UpdateVisualizer(string? activeSlider = null)
        {
            // Drops nested calls while an update runs; the finally block clears the flag even when
            // building or drawing throws.
            if (_isUpdatingVisualizer) return;
            _isUpdatingVisualizer = true;
            try {
                var visualizerParams = FormViewModel.BuildVisualizerParams();
                
                var visualizer = this.FindControl<MakersApp.Dialog.MaterialVisualizerControl>("Visualizer");
                if (visualizer != null) {
                     visualizer.Update(visualizerParams);
                }
            } finally {
                _isUpdatingVisualizer = false;
            }
        }

        // --- GALERIE SAVE ROUTINEN ---

        private void EnsurePathExistsAndSavePreset(string path, GlobalMaterial mat, bool isFolder = false, string? predefinedId = null)
        {
            // Collects root label, icon and the current usage sizes, then hands the save to the
            // preset engine.
            string rootName = GetResString("Str_Dialog_Mat_MyTemplates", "Eigene Vorlagen");
            // Folders always use the folder icon; a null material falls back to the Part icon.
            string icon = isFolder ? "FolderOutline" : GetIconForCategory(mat?.Category ?? MaterialCategory.Part);
            
            // Hole vorbereitete Dimensionen aus der UI-Eingabe
            var txtUsageDim1 = this.FindControl<TextBox>("txtUsageDim1");
            // Usage sizes are read from the text boxes, not the view model; a missing box gives an
            // empty size.
            var txtUsageDim2 = this.FindControl<TextBox>("txtUsageDim2");
            string dim1 = txtUsageDim1?.Text ?? "";
            string dim2 = txtUsageDim2?.Text ?? "";

            // Passes the target path, template ID and the usage sizes read from the text boxes.
            PresetEngineV2.EnsurePathExistsAndSaveCustomPreset(path, rootName, icon, mat, isFolder, predefinedId, dim1, dim2);
        }

        /// <summary>
        /// Plates, profiles and fluids get their own icons; Part and any other category use "Nut".
        /// </summary>
        private string GetIconForCategory(MaterialCategory cat)
        {
            return cat switch
            {
                MaterialCategory.Plate => "RulerSquare",
                MaterialCategory.Profile => "Ruler",
                MaterialCategory.Fluid => "Water",
                _ => "Nut"
            };
        }

        /// <summary>
        /// Exact, case-sensitive match, unlike the lowercase comparison in UpdateDimensionPanels,
        /// so "KG" is not a mass unit and selects fluid index 3.
        /// </summary>
        private static bool IsMassUnit(string unit)
        {
            return unit == "g" || unit == "kg" || unit == "oz" || unit == "lbs";
        }
    }
}
