/*
 * Holds the state of the material dialog, which has two parts: a catalogue browser over a tree of
 * preset items, and a form whose inputs are kept as text. StartWizard resets the inputs, rebuilds
 * the catalogue roots and shows the top level. OpenTile either opens a folder or raises TileOpened
 * for a leaf tile. Typed names, category indexes and size defaults feed each other through
 * ApplyNameHeuristic and OnCategoryIndexChanged. Size text and slider values mirror each other
 * under one reentrancy flag. Validate is checked before WriteProjectMaterial or
 * WriteGlobalMaterial parses the text with UnitSystem.ParseMath into a MaterialPosition or
 * GlobalMaterial.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MakersApp.Core;
using MakersApp.Dialog;

namespace MakersApp.ViewModels
{
    /// <summary>
    /// State of the material dialog: the catalogue (wizard) and the input form. Project mode edits a
    /// MaterialPosition, workshop mode a GlobalMaterial. The view fills names/units itself and
    /// listens to TileOpened / CategoryApplied / CustomEditRequested.
    /// </summary>
    public partial class MaterialFormViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        // --- Modus ---
        [ObservableProperty] private bool _isProjectMode;
        /// <summary>
        /// When set, WriteProjectMaterial fills this position instead of a new one.
        /// </summary>
        [ObservableProperty] private MaterialPosition? _editingProjectMaterial;
        /// <summary>
        /// When set, WriteGlobalMaterial overwrites this inventory item. BuildTemplateMaterial
        /// clears it for the length of one write.
        /// </summary>
        [ObservableProperty] private GlobalMaterial? _editingGlobalMaterial;
        [ObservableProperty] private bool _isSaveAndWorkStepVisible;
        [ObservableProperty] private bool _isInventoryLinked;
        /// <summary>
        /// Together with FinalPreset.ID "STOCKITEM", this decides which inventory material
        /// WriteProjectMaterial links to by name.
        /// </summary>
        [ObservableProperty] private bool _isStockItem;
        /// <summary>
        /// The preset chosen for the form. SoftReset clears it, and its Icon feeds
        /// BuildVisualizerParams.
        /// </summary>
        [ObservableProperty] private PresetItem? _finalPreset;

        // --- Ansichten ---
        [ObservableProperty] private bool _isWizardVisible = true;
        [ObservableProperty] private bool _isInputVisible;
        [ObservableProperty] private string _dialogTitle = "";
        [ObservableProperty] private bool _isEditMode;
        [ObservableProperty] private string _validationMessage = "";
        [ObservableProperty] private bool _isAddPanelVisible;
        [ObservableProperty] private string _newEntryName = "";

        // --- Kategorie ---
        [ObservableProperty] private MaterialCategory _selectedCategory = MaterialCategory.Part;
        /// <summary>
        /// The index order is 0 plate, 1 profile, 3 and 4 fluid, with anything else as part. The
        /// initial 2 therefore matches the Part default above. It is set on the field, so
        /// OnCategoryIndexChanged does not run at construction.
        /// </summary>
        [ObservableProperty] private int _categoryIndex = 2;

        // --- Eingaben (als Text) ---
        [ObservableProperty] private string _name = "";
        /// <summary>
        /// A plain default. It is not cleared by SoftReset, so it survives between template
        /// choices.
        /// </summary>
        [ObservableProperty] private string _unit = "Stk";
        [ObservableProperty] private string? _stockDim1;
        [ObservableProperty] private string? _stockDim2;
        [ObservableProperty] private string? _usageDim1;
        [ObservableProperty] private string? _usageDim2;
        /// <summary>
        /// Price, quantity, stock count and yield stay text until Validate or the Write methods
        /// parse them with UnitSystem.ParseMath.
        /// </summary>
        [ObservableProperty] private string _inputPrice = "";
        [ObservableProperty] private string _quantityInput = "1";
        [ObservableProperty] private string _stockCount = "";
        [ObservableProperty] private string _yieldInput = "1";
        [ObservableProperty] private bool _isYieldEnabled;
        [ObservableProperty] private bool _isCutFull;
        [ObservableProperty] private bool _hasDeviatingStock;
        /// <summary>
        /// Not interpreted here; it is copied unchanged into MaterialPosition.SourceMode.
        /// </summary>
        [ObservableProperty] private int _sourceMode;

        // --- Schieberegler ---
        [ObservableProperty] private double _dim1Maximum = 1000;
        [ObservableProperty] private double _dim2Maximum = 1000;
        [ObservableProperty] private double _usageDim1SliderValue;
        [ObservableProperty] private double _usageDim2SliderValue;
        [ObservableProperty] private double _stockDim1SliderValue;
        [ObservableProperty] private double _stockDim2SliderValue;

        // --- Beschriftungen / Sichtbarkeit ---
        [ObservableProperty] private bool _isDim1Visible;
        [ObservableProperty] private bool _isDim2Visible;
        [ObservableProperty] private bool _isDimUnitVisible;
        [ObservableProperty] private bool _isUsageCountVisible = true;
        [ObservableProperty] private string _dimUnitLabel = "";
        [ObservableProperty] private string _usageDim1Label = "";
        [ObservableProperty] private string _usageDim2Label = "";
        [ObservableProperty] private string _stockDim1Label = "";
        [ObservableProperty] private string _stockDim2Label = "";
        [ObservableProperty] private string _stockUnitLabel = "";
        [ObservableProperty] private string _usageUnitLabel = "";

        // --- Katalog ---
        public ObservableCollection<PresetItem> CatalogueItems { get; } = new();
        [ObservableProperty] private PresetItem? _currentFolder;
        [ObservableProperty] private string _breadcrumb = "";
        /// <summary>
        /// The top level of the catalogue. ReloadCatalogue replaces it, and ShowFolder(null)
        /// displays it.
        /// </summary>
        private List<PresetItem> _roots = new();
        /// <summary>
        /// While true, the text and slider change handlers skip their mirror write, which breaks
        /// the text→slider→text loop.
        /// </summary>
        private bool _syncingSlider;

        public event EventHandler<PresetItem>? TileOpened;
        public event EventHandler<MaterialCategory>? CategoryApplied;
        public event EventHandler<PresetItem>? CustomEditRequested;

        public sealed class DimDefault
        {
            public string Dim1 { get; init; } = "";
            public string Dim2 { get; init; } = "";
        }

        // Namens-Heuristik einmal laden, bevor der erste Name analysiert wird
        static MaterialFormViewModel() => MaterialHeuristic.Initialize();

        /// <summary>
        /// Read on every call, so the size defaults follow whichever unit system is current at that
        /// moment.
        /// </summary>
        private static bool Imperial => UnitEngine.CurrentSystem == UnitEngine.UnitSystemType.Imperial;

        /// <summary>Stock size defaults per CategoryIndex (sheet, bar, -, content).</summary>
        public static DimDefault GetStockDefault(int categoryIndex) => categoryIndex switch
        {
            0 => Imperial ? new DimDefault { Dim1 = "96", Dim2 = "48" } : new DimDefault { Dim1 = "2500", Dim2 = "1250" },
            1 => Imperial ? new DimDefault { Dim1 = "96" } : new DimDefault { Dim1 = "6000" },
            3 => Imperial ? new DimDefault { Dim1 = "34" } : new DimDefault { Dim1 = "1000" },
            4 => Imperial ? new DimDefault { Dim1 = "35" } : new DimDefault { Dim1 = "1000" },
            _ => new DimDefault { Dim1 = "1" }
        };

        /// <summary>Usage size defaults per CategoryIndex.</summary>
        public static DimDefault GetUsageDefault(int categoryIndex) => categoryIndex switch
        {
            0 => Imperial ? new DimDefault { Dim1 = "12", Dim2 = "8" } : new DimDefault { Dim1 = "300", Dim2 = "200" },
            1 => Imperial ? new DimDefault { Dim1 = "20" } : new DimDefault { Dim1 = "500" },
            3 or 4 => Imperial ? new DimDefault { Dim1 = "2" } : new DimDefault { Dim1 = "50" },
            _ => new DimDefault { Dim1 = "1" }
        };

        /// <summary>Trims, collapses spaces and capitalises the first letter: " mdf  platte" → "Mdf platte".</summary>
        public static string FormatMaterialName(string name)
        {
            // Null, empty or whitespace-only input returns "". Otherwise at least one non-space
            // character exists, so clean is never empty and clean[0] is safe.
            if (string.IsNullOrWhiteSpace(name)) return "";
            // Only the space character is split on. Tabs or line breaks inside the name stay as
            // they are.
            var clean = string.Join(" ", name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            return char.ToUpper(clean[0], CultureInfo.CurrentCulture) + clean.Substring(1);
        }

        /// <summary>Clears the input values between two template choices; the mode stays.</summary>
        public void SoftReset()
        {
            // Name, Unit, the category and the visibility flags are left alone. Only values tied
            // to a template choice are cleared.
            FinalPreset = null;
            ValidationMessage = "";
            StockDim1 = StockDim2 = UsageDim1 = UsageDim2 = null;
            InputPrice = "";
            QuantityInput = "1";
            StockCount = "";
            YieldInput = "1";
            IsYieldEnabled = false;
            IsCutFull = false;
            HasDeviatingStock = false;
            SourceMode = 0;
            IsStockItem = false;
        }

        /// <summary>Opens the catalogue at its top level (mode and editing item set beforehand).</summary>
        public void StartWizard()
        {
            // IsProjectMode and the editing item must already be set, because ReloadCatalogue
            // checks IsProjectMode when deciding on the inventory folder.
            SoftReset();
            IsWizardVisible = true;
            IsInputVisible = false;
            IsEditMode = false;
            IsAddPanelVisible = false;
            IsSaveAndWorkStepVisible = false;
            DialogTitle = "";
            Name = "";
            // This must run before ShowFolder, which reads _roots.
            ReloadCatalogue();
            ShowFolder(null);
        }

        public void ReloadCatalogue()
        {
            // The argument is the display name of the own-templates folder, taken from resources
            // with a German fallback.
            _roots = PresetEngineV2.BuildCatalogue(GetResString("Str_Dialog_Mat_MyTemplates", "Eigene Vorlagen"));
            // Freies Material und Werkstattlager stehen vorn
            var inventory = new PresetItem { ID = "CAT:STOCK", Name = GetResString("Str_Dialog_Mat_Inventory", "Werkstattlager"), Icon = "Warehouse", IsFolder = true };
            inventory.ShortName = inventory.Name;
            // With no current workshop an empty collection is used, so the inventory folder stays
            // empty and is not added below.
            foreach (var gm in DataService.CurrentWorkshop?.MaterialInventory ?? new ObservableCollection<GlobalMaterial>())
                inventory.Children.Add(new PresetItem
                {
                    ID = "STOCKITEM", Name = gm.Name, ShortName = gm.Name, DefaultName = gm.Name, DefaultUnit = gm.Unit, TargetCategory = gm.Category,
                    Icon = IconFallback.GetIcon(gm.Name, null), ParentCategoryName = inventory.Name, InputType = "STOCK", Parent = inventory
                });
            // The inventory is inserted at 0 first and the free entry at 0 afterwards. The final
            // order is free entry, inventory (project mode with stock only), then the built
            // catalogue.
            if (IsProjectMode && inventory.Children.Count > 0) _roots.Insert(0, inventory);
            _roots.Insert(0, new PresetItem
            {
                ID = "CUSTOM_BASE", Name = GetResString("Str_Dialog_Mat_FreeEntry", "Freies Material"), Icon = "PencilPlusOutline",
                TargetCategory = MaterialCategory.Part, DefaultUnit = "Stk", InputType = "FREE"
            });
            // _roots[0] is always the free-entry item just inserted. Its ShortName is copied from
            // Name so the tile has a short label.
            _roots[0].ShortName = _roots[0].Name;
            // ToList materialises the favourites before their ParentCategoryName is changed. Every
            // favourite anywhere in the tree gets the star prefix, e.g. "Holz" becomes "★ Holz".
            foreach (var fav in PresetEngineV2.Flatten(_roots).Where(i => i.IsFavorite).ToList())
                fav.ParentCategoryName = "★ " + (fav.ParentCategoryName ?? "");
        }

        private void ShowFolder(PresetItem? folder)
        {
            CurrentFolder = folder;
            CatalogueItems.Clear();
            // A null folder means the top level.
            var level = folder?.Children ?? _roots;
            IEnumerable<PresetItem> items = level;
            // Favoriten der ganzen Galerie stehen oben auf der ersten Ebene
            if (folder == null) items = PresetEngineV2.Flatten(_roots).Where(i => i.IsFavorite && !level.Contains(i)).Concat(level);
            // Hidden items show only in edit mode, so they can be unhidden there.
            foreach (var item in items.Where(i => IsEditMode || !i.IsHidden)) CatalogueItems.Add(item);
            // The extra "ADD" tile is offered only in own-template folders and their root.
            if (folder != null && (folder.IsCustom || folder.ID == "CUSTOM_ROOT"))
                CatalogueItems.Add(new PresetItem { ID = "ADD", IsAddButton = true, Name = GetResString("Str_Dialog_Mat_NewCatMat", "Neu anlegen") });
            var names = new List<string>();
            // Walks the Parent links upward and prepends each name. For folder B inside A this
            // gives "A › B"; the top level gives "".
            for (var f = folder; f != null; f = f.Parent) names.Insert(0, f.ShortName);
            Breadcrumb = string.Join(" › ", names);
        }

        /// <summary>
        /// Switching edit mode redraws the open folder so hidden tiles appear or vanish. This
        /// happens only while the catalogue is shown.
        /// </summary>
        partial void OnIsEditModeChanged(bool value) { if (IsWizardVisible) ShowFolder(CurrentFolder); }

        /// <summary>Own-templates path of the open folder, "/"-separated below the root.</summary>
        public string CurrentCustomPath
        {
            // Walks up to, but not including, CUSTOM_ROOT. Folder "Oak" inside "Wood" under the
            // root gives "Wood/Oak", CUSTOM_ROOT itself gives "", and any folder outside the own
            // templates also gives "".
            get
            {
                var names = new List<string>();
                for (var f = CurrentFolder; f != null && f.ID != "CUSTOM_ROOT"; f = f.Parent) names.Insert(0, f.ShortName);
                return CurrentFolder != null && (CurrentFolder.IsCustom || CurrentFolder.ID == "CUSTOM_ROOT") ? string.Join("/", names) : "";
            }
        }

        /// <summary>
        /// The command for a tile click.
        /// </summary>
        [RelayCommand]
        private void OpenTile(PresetItem item)
        {
            if (item == null) return;
            // An item with children is browsed as a folder even when IsFolder is false. Only
            // leaves raise TileOpened.
            if (item.IsFolder || item.Children.Count > 0) { ShowFolder(item); return; }
            TileOpened?.Invoke(this, item);
        }

        [RelayCommand]
        private void NavigateBack()
        {
            // From the form, this returns to the catalogue at the same folder and clears title and
            // message. From the catalogue, it goes one level up; at the top, Parent is null and
            // the top level is shown again.
            if (IsInputVisible) { IsInputVisible = false; IsWizardVisible = true; IsSaveAndWorkStepVisible = false; DialogTitle = ""; ValidationMessage = ""; ShowFolder(CurrentFolder); return; }
            ShowFolder(CurrentFolder?.Parent);
        }

        [RelayCommand]
        private void ToggleFavorite(PresetItem item)
        {
            if (item == null) return;
            // The redraw lets the top-level favourites block reflect the change.
            PresetEngineV2.ToggleFavorite(item);
            ShowFolder(CurrentFolder);
        }

        [RelayCommand]
        private void ToggleVisibility(PresetItem item)
        {
            if (item == null) return;
            PresetEngineV2.ToggleHidden(item);
        }

        [RelayCommand]
        private void AddTile()
        {
            // Only shows the add panel with an empty name; no item is created here.
            NewEntryName = "";
            IsAddPanelVisible = true;
        }

        [RelayCommand]
        private void EditCustom(PresetItem item)
        {
            // Only own templates can be edited. The view handles the event.
            if (item == null || !item.IsCustom) return;
            CustomEditRequested?.Invoke(this, item);
        }

        [RelayCommand]
        private void DeleteCustom(PresetItem item)
        {
            if (item == null || !item.IsCustom) return;
            // After the delete, the catalogue is rebuilt and the same folder reopened.
            PresetEngineV2.DeleteCustomPreset(item);
            RefreshKeepingFolder();
        }

        /// <summary>Rebuilds the catalogue and reopens the folder with the same ID.</summary>
        public void RefreshKeepingFolder()
        {
            // The folder is remembered by ID, not by object, and looked up again in the rebuilt
            // tree. If no item has that ID any more, FirstOrDefault gives null and the top level
            // is shown.
            string id = CurrentFolder?.ID;
            ReloadCatalogue();
            ShowFolder(id == null ? null : PresetEngineV2.Flatten(_roots).FirstOrDefault(i => i.ID == id));
        }

        partial void OnCategoryIndexChanged(int value)
        {
            // Both 3 and 4 mean fluid, and 2 or any other value means part. CategoryApplied is
            // raised on every index change so the view can adjust its fields.
            var cat = value switch { 0 => MaterialCategory.Plate, 1 => MaterialCategory.Profile, 3 or 4 => MaterialCategory.Fluid, _ => MaterialCategory.Part };
            SelectedCategory = cat;
            CategoryApplied?.Invoke(this, cat);
        }

        /// <summary>Heuristic category and unit for a typed name (MaterialHeuristic).</summary>
        public void ApplyNameHeuristic(string name)
        {
            // The result gives a category and a default unit. Without a result, nothing on the
            // form changes.
            var res = MaterialHeuristic.Analyze(name);
            if (res == null) return;
            string unit = res.DefaultUnit;
            // For plates and profiles, a length unit is replaced by a counted unit (plates, bars),
            // since the size already carries the length.
            bool lengthUnit = unit is "mm" or "cm" or "m" or "in" or "ft";
            if (res.Category == MaterialCategory.Plate && lengthUnit) unit = GetResString("Str_Unit_Plates", "Platte(n)");
            if (res.Category == MaterialCategory.Profile && lengthUnit) unit = GetResString("Str_Unit_Profiles", "Stange(n)");
            Unit = unit;
            // Fluids split by unit: a weight unit such as "kg" gives 4, any other unit such as
            // "ml" gives 3. These two indexes pick different default sizes.
            int index = res.Category switch
            {
                MaterialCategory.Plate => 0, MaterialCategory.Profile => 1,
                MaterialCategory.Fluid => unit is "g" or "kg" or "oz" or "lbs" ? 4 : 3, _ => 2
            };
            // Setting an unchanged index would not run OnCategoryIndexChanged, so the event is
            // raised directly. This way the view is notified in both cases.
            if (index == CategoryIndex) CategoryApplied?.Invoke(this, res.Category);
            else CategoryIndex = index;
            // Neue Kategorie: Standardgrößen dieser Kategorie
            StockDim1 = GetStockDefault(index).Dim1; StockDim2 = GetStockDefault(index).Dim2;
            UsageDim1 = GetUsageDefault(index).Dim1; UsageDim2 = GetUsageDefault(index).Dim2;
            // Moves the new text sizes into the sliders and limits.
            SyncDimensionsIfRequired();
        }

        // Text → Schieberegler
        // (das Maximum wächst mit, damit der Regler den getippten Wert nicht kappt)
        partial void OnUsageDim1Changed(string? value) => Sync(() => { var v = (double)UnitSystem.ParseMath(value ?? ""); Dim1Maximum = Math.Max(Dim1Maximum, v); UsageDim1SliderValue = v; });
        partial void OnUsageDim2Changed(string? value) => Sync(() => { var v = (double)UnitSystem.ParseMath(value ?? ""); Dim2Maximum = Math.Max(Dim2Maximum, v); UsageDim2SliderValue = v; });

        // Schieberegler → Text
        partial void OnUsageDim1SliderValueChanged(double value) => Sync(() => UsageDim1 = value.ToString("0", CultureInfo.InvariantCulture));
        partial void OnUsageDim2SliderValueChanged(double value) => Sync(() => UsageDim2 = value.ToString("0", CultureInfo.InvariantCulture));

        /// <summary>
        /// Any Sync call made while write runs returns at once. This breaks the loop between the
        /// text and slider change handlers.
        /// </summary>
        private void Sync(Action write)
        {
            if (_syncingSlider) return;
            _syncingSlider = true;
            write();
            _syncingSlider = false;
        }

        /// <summary>Takes the typed sizes into the slider values and limits.</summary>
        public void SyncDimensionsIfRequired()
        {
            // Stock slider values are set outside the guard.
            StockDim1SliderValue = (double)UnitSystem.ParseMath(StockDim1 ?? "");
            StockDim2SliderValue = (double)UnitSystem.ParseMath(StockDim2 ?? "");
            // The flag is set by hand so the usage slider handlers do not rewrite the usage text
            // as whole numbers.
            _syncingSlider = true;
            UsageDim1SliderValue = (double)UnitSystem.ParseMath(UsageDim1 ?? "");
            UsageDim2SliderValue = (double)UnitSystem.ParseMath(UsageDim2 ?? "");
            _syncingSlider = false;
            // The bounds are set after all four values, because they are derived from them.
            RefreshSliderBounds();
        }

        /// <summary>Slider limits: the stock size, or the usage if that is larger.</summary>
        public void RefreshSliderBounds()
        {
            // Each maximum is the larger of stock and usage, but at least 1. Stock 2500 with usage
            // 300 gives 2500; both 0 give 1, so the slider never has an empty range.
            Dim1Maximum = Math.Max(1, Math.Max(StockDim1SliderValue, UsageDim1SliderValue));
            Dim2Maximum = Math.Max(1, Math.Max(StockDim2SliderValue, UsageDim2SliderValue));
        }

        public VisualizerParams BuildVisualizerParams()
        {
            // Only plates and profiles are cut from a source piece.
            bool cut = SelectedCategory == MaterialCategory.Plate || SelectedCategory == MaterialCategory.Profile;
            var p = new VisualizerParams
            {
                IsProjectMode = IsProjectMode,
                Category = SelectedCategory,
                SourceW = (double)UnitSystem.ParseMath(StockDim1 ?? ""),
                SourceH = (double)UnitSystem.ParseMath(StockDim2 ?? ""),
                SourceQty = (int)UnitSystem.ParseMath(StockCount),
                UsageQty = (int)Math.Max(1, UnitSystem.ParseMath(QuantityInput)),
                UsageW = (double)UnitSystem.ParseMath(UsageDim1 ?? ""),
                UsageH = (double)UnitSystem.ParseMath(UsageDim2 ?? ""),
                Unit = SelectedCategory == MaterialCategory.Fluid ? Unit : Imperial ? "in" : "mm",
                YieldVal = IsYieldEnabled ? (int)UnitSystem.ParseMath(YieldInput) : 1,
                IconName = FinalPreset?.Icon ?? "ArchiveOutline"
            };
            // Workshop mode has no usage, so usage mirrors the stock and a stock count of 0 still
            // shows one piece.
            if (!IsProjectMode) { p.UsageW = p.SourceW; p.UsageH = p.SourceH; p.UsageQty = Math.Max(1, p.SourceQty); }
            // A profile needs only a length, while a plate needs both sides. Plate 2500×0 gives
            // false.
            p.HasSourceStock = cut && p.SourceW > 0 && (SelectedCategory == MaterialCategory.Profile || p.SourceH > 0);
            return p;
        }

        /// <summary>Content per package in the base unit (area, length, amount or pieces).</summary>
        private decimal ContentFromStock() => SelectedCategory switch
        {
            MaterialCategory.Plate => UnitSystem.ParseMath(StockDim1 ?? "") * UnitSystem.ParseMath(StockDim2 ?? ""),
            MaterialCategory.Profile or MaterialCategory.Fluid => UnitSystem.ParseMath(StockDim1 ?? ""),
            _ => Math.Max(1, UnitSystem.ParseMath(StockDim1 ?? "1"))
        };

        /// <summary>Checks name and visible sizes; a size that does not parse counts as 0 and is refused.</summary>
        public bool Validate()
        {
            // The message is cleared first so it shows only this run. The else-if chain reports
            // only the first failing check, in order: name, stock sizes, then usage sizes and
            // quantity in project mode only.
            ValidationMessage = "";
            if (string.IsNullOrWhiteSpace(Name)) ValidationMessage = GetResString("Str_Global_FieldRequired", "Pflichtfeld!") + " " + GetResString("Str_Dialog_Mat_Name", "Name");
            else if (IsDim1Visible && UnitSystem.ParseMath(StockDim1 ?? "") <= 0) ValidationMessage = GetResString("Str_Dialog_Mat_InvalidSize", "Ungültige Größe:") + " " + StockDim1Label;
            else if (IsDim2Visible && UnitSystem.ParseMath(StockDim2 ?? "") <= 0) ValidationMessage = GetResString("Str_Dialog_Mat_InvalidSize", "Ungültige Größe:") + " " + StockDim2Label;
            else if (IsProjectMode && IsDim1Visible && UnitSystem.ParseMath(UsageDim1 ?? "") <= 0) ValidationMessage = GetResString("Str_Dialog_Mat_InvalidSize", "Ungültige Größe:") + " " + UsageDim1Label;
            else if (IsProjectMode && IsDim2Visible && UnitSystem.ParseMath(UsageDim2 ?? "") <= 0) ValidationMessage = GetResString("Str_Dialog_Mat_InvalidSize", "Ungültige Größe:") + " " + UsageDim2Label;
            else if (IsProjectMode && UnitSystem.ParseMath(QuantityInput) <= 0) ValidationMessage = GetResString("Str_Dialog_Mat_InvalidSize", "Ungültige Größe:") + " " + GetResString("Str_Dialog_Mat_Quantity", "Menge");
            // Valid exactly when no check set a message.
            return ValidationMessage.Length == 0;
        }

        /// <summary>Writes the form into a project position (the edited one or a new one).</summary>
        public MaterialPosition WriteProjectMaterial()
        {
            // An edited position is changed in place; otherwise a new one is made.
            var pos = EditingProjectMaterial ?? new MaterialPosition();
            // A stock tile picked in this session links by its own name; otherwise the previously
            // linked name is used. With neither, gm is null and the position stays unlinked.
            var gm = IsStockItem || !string.IsNullOrEmpty(pos.LinkedGlobalMaterialName)
                ? DataService.CurrentWorkshop?.MaterialInventory.FirstOrDefault(m => m.Name == (IsStockItem && FinalPreset?.ID == "STOCKITEM" ? FinalPreset.Name : pos.LinkedGlobalMaterialName))
                : null;
            pos.Name = Name.Trim();
            pos.Unit = Unit;
            pos.Category = SelectedCategory;
            pos.UsageDim1 = UsageDim1 ?? ""; pos.UsageDim2 = UsageDim2 ?? "";
            pos.StockDim1 = StockDim1 ?? ""; pos.StockDim2 = StockDim2 ?? "";
            pos.QuantityInput = QuantityInput;
            // Both the quantity text and its parsed value are stored.
            pos.Quantity = UnitSystem.ParseMath(QuantityInput);
            // With yield enabled the value is at least 1, so "0" becomes 1. Disabled gives 1.
            pos.Yield = IsYieldEnabled ? Math.Max(1, UnitSystem.ParseMath(YieldInput)) : 1m;
            // 1 for the full-cut option, 0 otherwise.
            pos.CutStrategy = IsCutFull ? 1 : 0;
            pos.SourceMode = SourceMode;
            pos.HasDeviatingStock = HasDeviatingStock;
            // Content per package from the stock size. A plate 2500×1250 gives 3125000; a profile
            // or fluid gives Dim1; other categories give at least 1.
            pos.ContentInput = ContentFromStock();
            pos.BasePriceFromInventory = UnitSystem.ParseMath(InputPrice);
            if (gm != null)
            {
                // Verknüpfung mit dem Werkstattmaterial und dessen Werte beim Verknüpfen
                if (pos.LinkedGlobalMaterialName != gm.Name)
                {
                    // The workshop values are recorded only when the link changes, so saving again
                    // against the same material keeps the first snapshot.
                    pos.OriginalContentInput = gm.UsableContent;
                    pos.OriginalPackagePrice = gm.PackagePrice;
                    pos.OriginalStockCount = gm.InStock;
                }
                pos.LinkedGlobalMaterialName = gm.Name;
                // Without deviating stock, the deduction comes from the linked material. With it,
                // the deduction is computed from the form's own content.
                if (!HasDeviatingStock) pos.StockDeduction = pos.GetGlobalStockDeduction(gm);
                else pos.StockDeduction = pos.PackagesUsed(pos.ContentInput);
            }
            return pos;
        }

        /// <summary>Writes the form into a workshop material (the edited one or a new one).</summary>
        public GlobalMaterial WriteGlobalMaterial()
        {
            // An edited material is changed in place; otherwise a new one is made.
            var gm = EditingGlobalMaterial ?? new GlobalMaterial();
            gm.Name = Name.Trim();
            gm.Category = SelectedCategory;
            gm.Unit = Unit;
            // ContentInput keeps the expression as text. A plate gives e.g. "2500*1250"; other
            // categories give Dim1, or "1" when it is null.
            gm.ContentInput = SelectedCategory == MaterialCategory.Plate ? $"{StockDim1}*{StockDim2}" : (StockDim1 ?? "1");
            gm.PackagePrice = UnitSystem.ParseMath(InputPrice);
            gm.InStock = UnitSystem.ParseMath(StockCount);
            return gm;
        }

        /// <summary>The form as a GlobalMaterial for an own template, without touching the inventory.</summary>
        public GlobalMaterial BuildTemplateMaterial()
        {
            // Clearing the editing item for the length of one write makes WriteGlobalMaterial
            // build a new object, leaving the edited inventory item as it was. Each assignment
            // raises a property change.
            var saved = EditingGlobalMaterial;
            EditingGlobalMaterial = null;
            var gm = WriteGlobalMaterial();
            EditingGlobalMaterial = saved;
            return gm;
        }

        private static string GetResString(string key, string fallback)
        {
            // Falls back when there is no current application or the resource is null.
            return Avalonia.Application.Current?.Resources[key]?.ToString() ?? fallback;
        }
    }
}
