using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using MakersApp.Core;
using MakersApp.ViewModels;

namespace MakersApp
{
    public partial class DialogMaterial : UserControl
    {
    private void ShowFinalInput(PresetItem item)
    {
        // Both flags stay raised while fields are filled so the TextChanged, input and deviation
        // handlers ignore these programmatic writes instead of treating them as user input.
        _isLoading = true;
        // The previous auto-assign state is restored afterwards rather than cleared, so a caller
        // that was already auto-assigning stays in that mode and the panel refresh at the end is
        // skipped.
        bool prevAssigning = _isAutoAssigning;
        _isAutoAssigning = true; // Force hide slider/panel visualisers until novelty is evaluated

        FormViewModel.SoftReset();
        FormViewModel.FinalPreset = item;

        var lblTitle = this.FindControl<TextBlock>("lblTitle");
        var toggleEdit = this.FindControl<Avalonia.Controls.Primitives.ToggleButton>("btnToggleEdit");

        FormViewModel.IsWizardVisible = false;
        FormViewModel.IsInputVisible = true;
        FormViewModel.DialogTitle = item.Name ?? "";
        if (toggleEdit != null) toggleEdit.IsChecked = false;

        // --- ROUTING FIX: Ziel-Kategorie aus dem Preset nutzen ---
        FormViewModel.SelectedCategory = item.TargetCategory;
        // Fluid templates split by unit: a mass unit (g, kg, oz, lbs) selects index 4, anything
        // else index 3; categories outside the four keep whatever index was already set.
        FormViewModel.CategoryIndex = item.TargetCategory switch
        {
            MaterialCategory.Plate => 0, MaterialCategory.Profile => 1, MaterialCategory.Part => 2,
            MaterialCategory.Fluid => IsMassUnit(item.DefaultUnit) ? 4 : 3, _ => FormViewModel.CategoryIndex
        };

        var txtName = this.FindControl<TextBox>("txtName");
        var txtUnit = this.FindControl<TextBox>("txtUnit");
        var txtDim1 = this.FindControl<TextBox>("txtStockDim1");
        var txtDim2 = this.FindControl<TextBox>("txtStockDim2");
        var txtUse1 = this.FindControl<TextBox>("txtUsageDim1");
        var txtUse2 = this.FindControl<TextBox>("txtUsageDim2");
        var sUse1 = this.FindControl<Slider>("sliUsageDim1");
        var sUse2 = this.FindControl<Slider>("sliUsageDim2");

        var lblCurr = this.FindControl<TextBlock>("lblCurrencySymbol");
        if (lblCurr != null) lblCurr.Text = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencySymbol;

        if (txtName != null)
        {
            // Detach before attach keeps exactly one subscription even though this method runs
            // each time a template is chosen.
            txtName.TextChanged -= TxtName_TextChanged;
            txtName.TextChanged += TxtName_TextChanged;
            
            txtName.LostFocus -= TxtName_LostFocus;
            txtName.LostFocus += TxtName_LostFocus; 
        }

        FormViewModel.IsSaveAndWorkStepVisible = FormViewModel.IsProjectMode && FormViewModel.EditingProjectMaterial == null;

        var chkCut = this.FindControl<CheckBox>("chkCutFull");
        var chkYield = this.FindControl<CheckBox>("chkYield");
        var panelYieldInput = this.FindControl<StackPanel>("panelYieldInput");
        var txtYield = this.FindControl<TextBox>("txtYield");

        if (chkCut != null) { chkCut.IsVisible = false; chkCut.IsChecked = false; }
        if (chkYield != null) chkYield.IsChecked = false;
        if (panelYieldInput != null) panelYieldInput.IsVisible = false;
        if (txtYield != null) txtYield.Text = "1";

        if (!FormViewModel.IsProjectMode) FormViewModel.IsInventoryLinked = true;
        else FormViewModel.IsStockItem = (item.ID == "STOCKITEM");

        string unit = item.DefaultUnit ?? "Stk";
        // A length unit on a sheet or bar template describes its size, not how it is counted, so
        // the count unit is replaced by the localized sheet or bar label.
        if (item.TargetCategory == MaterialCategory.Plate && (unit == "mm" || unit == "cm" || unit == "m" || unit == "in" || unit == "ft")) unit = GetResString("Str_Unit_Plates", "Platte(n)");
        if (item.TargetCategory == MaterialCategory.Profile && (unit == "mm" || unit == "cm" || unit == "m" || unit == "in" || unit == "ft")) unit = GetResString("Str_Unit_Profiles", "Stange(n)");

        // --- SICHERHEITSNETZ FÜRS NAMENSFELD ---
        // Passiert dies nicht, zerstört das physische Ausschneiden aus dem Neu-Anlegen Formular den geworfenen PredefinedName!
        if (!string.IsNullOrEmpty(_prefillName)) {
            // A pending prefill name takes priority over the template's default name and is
            // consumed once, so a later template choice falls back to the defaults.
            if (txtName != null) txtName.Text = _prefillName;
            if (txtUnit != null) txtUnit.Text = _prefillUnit ?? unit;
            
            _prefillName = null;
            _prefillUnit = null;
        } else {
            // An existing name is kept, so text the user already typed survives switching
            // templates.
            if (txtName != null && string.IsNullOrEmpty(txtName.Text)) txtName.Text = item.DefaultName ?? "";
            if (txtUnit != null) txtUnit.Text = unit;
        }

        // Defaults are applied only when creating; editing an existing project or global material
        // keeps its stored values.
        if (FormViewModel.EditingProjectMaterial == null && FormViewModel.EditingGlobalMaterial == null)
        {
            var stockDef = MaterialFormViewModel.GetStockDefault(FormViewModel.CategoryIndex);
            var usageDef = MaterialFormViewModel.GetUsageDefault(FormViewModel.CategoryIndex);

            // Stock sizes are filled only when empty, so values carried over the soft reset are
            // not overwritten.
            if (string.IsNullOrEmpty(FormViewModel.StockDim1)) FormViewModel.StockDim1 = stockDef.Dim1;
            if (string.IsNullOrEmpty(FormViewModel.StockDim2)) FormViewModel.StockDim2 = stockDef.Dim2;

            if (item.ID == "STOCKITEM")
            {
                // Inventory entries are matched by exact name; with no match, price and usage
                // sizes stay as they were.
                var globalMat = DataService.CurrentWorkshop?.MaterialInventory.FirstOrDefault(m => m.Name == item.Name);
                 
                // --- FIX: Hole den echten gespeicherten Preis (Package) aus der Registry! ---
                if (globalMat != null)
                {
                    FormViewModel.InputPrice = globalMat.PackagePrice.ToString("0.00");
                    
                    // Sheet content is stored as "width*height", e.g. "3500*2500" gives usage 3500
                    // by 2500; the slider maximums are raised to those sizes first so the slider
                    // values are not clamped.
                    if (globalMat.Category == MaterialCategory.Plate && globalMat.ContentInput.Contains("*"))
                    {
                        var parts = globalMat.ContentInput.Split('*');
                        // 3500 and 2500 are used only when the split yields fewer parts; a string
                        // containing "*" always yields at least two.
                        double w = parts.Length > 0 ? UnitSystem.ParseMath(parts[0]) : 3500;
                        double h = parts.Length > 1 ? UnitSystem.ParseMath(parts[1]) : 2500;
                        FormViewModel.UsageDim1 = w.ToString("0");
                        FormViewModel.UsageDim2 = h.ToString("0");
                        
                        // --- FIX: Slider-Limits beim Preset-Match aktualisieren! ---
                        FormViewModel.Dim1Maximum = Math.Max(w, 1);
                        FormViewModel.UsageDim1SliderValue = w;
                        FormViewModel.Dim2Maximum = Math.Max(h, 1);
                        FormViewModel.UsageDim2SliderValue = h;
                    }
                    else
                    {
                        double val = UnitSystem.ParseMath(globalMat.ContentInput);
                        FormViewModel.UsageDim1 = val.ToString("0");
                        
                        // --- FIX: Slider-Limits beim Preset-Match aktualisieren! ---
                        FormViewModel.Dim1Maximum = Math.Max(val, 1);
                        FormViewModel.UsageDim1SliderValue = val;
                    }
                }
            }
            else
            {
                FormViewModel.UsageDim1 = usageDef.Dim1; FormViewModel.UsageDim2 = usageDef.Dim2;
                
                // Null sizes parse as "0"; slider values are set first and RefreshSliderBounds
                // then derives limits from them.
                double sd1 = UnitSystem.ParseMath(FormViewModel.StockDim1 ?? "0");
                double sd2 = UnitSystem.ParseMath(FormViewModel.StockDim2 ?? "0");
                double u1 = UnitSystem.ParseMath(usageDef.Dim1 ?? "0");
                double u2 = UnitSystem.ParseMath(usageDef.Dim2 ?? "0");

                FormViewModel.UsageDim1SliderValue = u1; FormViewModel.StockDim1SliderValue = sd1;
                FormViewModel.UsageDim2SliderValue = u2; FormViewModel.StockDim2SliderValue = sd2;
                FormViewModel.RefreshSliderBounds();
            }
        }
        
        // Flags are restored before SourceMode_Changed and UpdateDimensionPanels run, so those
        // calls see the real state and can show the sliders again.
        _isAutoAssigning = prevAssigning;
        _isLoading = false;
        
        // WICHTIG: Der Aufruf erzwingt das nachträgliche Einblenden der dynamisch sichtbaren Slider!
        SourceMode_Changed(null, null);
        
        // Wenn wir nicht gerade im allerersten Assignment aus dem Bedeutungskatalog sind, updaten wir die Panels sofort
        if (!_isAutoAssigning) UpdateDimensionPanels(item.TargetCategory);
    }

        private void UpdateDimensionPanels(MaterialCategory cat)
        {
            var dimUnitInput = this.FindControl<TextBox>("txtUnit");
            var chkDeviatingStock = this.FindControl<CheckBox>("chkDeviatingStock");
            var panelOriginalDimensions = this.FindControl<StackPanel>("panelOriginalDimensions");

            string unit = dimUnitInput?.Text ?? "";
            MaterialShape shape = MaterialShape.Part;
            if (cat == MaterialCategory.Plate) shape = MaterialShape.Plate;
            if (cat == MaterialCategory.Profile) shape = MaterialShape.Profile;
            if (cat == MaterialCategory.Fluid) shape = MaterialShape.Fluid;

            // The family is always Other here, so only the shape decides which controls the matrix
            // exposes.
            var matrix = new MaterialDisplayMatrix(MaterialFamily.Other, shape);
            
            // All dimension fields start hidden and only the shape branch below turns the relevant
            // ones back on.
            FormViewModel.IsDim1Visible = false;
            FormViewModel.IsDim2Visible = false;
            FormViewModel.IsDimUnitVisible = false;
            FormViewModel.IsUsageCountVisible = (shape != MaterialShape.Fluid);

            // --- IMPERIAL / METRIC DYNAMICS ---
            string sysUnit = UnitEngine.CurrentSystem == UnitEngine.UnitSystemType.Imperial ? "in" : "mm";
            string lenLabel = string.Format(GetResString("Str_Dialog_Mat_Len", "Länge ({0})"), sysUnit);
            string widLabel = string.Format(GetResString("Str_Dialog_Mat_Width", "Breite ({0})"), sysUnit);

            FormViewModel.DimUnitLabel = unit;
            if (chkDeviatingStock != null) 
                chkDeviatingStock.IsVisible = matrix.IsDeviationCheckboxVisible() && FormViewModel.IsProjectMode;

            var viewInput = this.FindControl<Grid>("viewInput");
            var inputCentralizer = this.FindControl<StackPanel>("panelInputCentralizer");
            var visualizer = this.FindControl<Control>("Visualizer");
            
            // Column layout is changed only when the grid has at least three columns, since
            // indexes 0 to 2 are written.
            if (viewInput != null && viewInput.ColumnDefinitions.Count >= 3)
            {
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
                    // Sheets and bars keep a 30-pixel gap and give the inputs 1.3 shares against 1
                    // share for the drawing.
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
                FormViewModel.IsDim1Visible = true; FormViewModel.UsageDim1Label = lenLabel; FormViewModel.StockDim1Label = lenLabel; 
                FormViewModel.IsDimUnitVisible = true; FormViewModel.DimUnitLabel = sysUnit;
                FormViewModel.StockUnitLabel = GetResString("Str_Unit_Profiles", "Stange(n)");
                FormViewModel.UsageUnitLabel = GetResString("Str_Unit_Profiles", "Stange(n)");
            }
            else if (shape == MaterialShape.Plate)
            {
                FormViewModel.IsDim1Visible = true; FormViewModel.IsDim2Visible = true; FormViewModel.UsageDim1Label = lenLabel; FormViewModel.StockDim1Label = lenLabel; FormViewModel.UsageDim2Label = widLabel; FormViewModel.StockDim2Label = widLabel; 
                FormViewModel.IsDimUnitVisible = true; FormViewModel.DimUnitLabel = sysUnit;
                FormViewModel.StockUnitLabel = GetResString("Str_Unit_Plates", "Platte(n)");
                FormViewModel.UsageUnitLabel = GetResString("Str_Unit_Plates", "Platte(n)");
            }
            else if (shape == MaterialShape.Fluid) 
            {
                FormViewModel.IsDim1Visible = true; // Content
                FormViewModel.IsDimUnitVisible = true; FormViewModel.DimUnitLabel = unit;
                string packInfo = GetResString("Str_Unit_Fluid_Pack", "Gebinde");
                // The unit check ignores case; ml and l count as bottles, mass units as rolls or
                // bottles, anything else as a generic pack.
                if (unit.ToLower() == "ml" || unit.ToLower() == "l") packInfo = GetResString("Str_Unit_Fluid_Bottle", "Flasche(n)");
                else if (unit.ToLower() == "g" || unit.ToLower()=="kg" || unit.ToLower() == "oz" || unit.ToLower() == "lbs") packInfo = GetResString("Str_Unit_Fluid_Roll", "Rolle(n) / Flasche(n)");

                // "(n)" is removed so the plural marker does not appear in the per-unit content
                // label.
                FormViewModel.StockDim1Label = GetResString("Str_Dialog_Mat_Content", "Inhalt pro") + " " + packInfo.Replace("(n)", "");
                FormViewModel.UsageDim1Label = GetResString("Str_Dialog_Mat_UsageAmount", "Benötigte Menge fürs Projekt");
                FormViewModel.StockUnitLabel = packInfo;
            }
            else 
            { 
                // --- Part inkl. Wizard Catch-All Unknown ---
                string partLabel = string.IsNullOrWhiteSpace(unit) ? GetResString("Str_Global_Pieces","Stk") : unit;
                FormViewModel.StockUnitLabel = partLabel;
                FormViewModel.UsageUnitLabel = partLabel;
            }
            UpdateVisualizer();
        }

        public void TxtName_TextChanged(object sender, TextChangedEventArgs e) 
        {
            // The name heuristic runs only for new entries typed by the user, never while loading,
            // during automatic assignment, or while editing an existing material.
            if (_isAutoAssigning || _isLoading || FormViewModel.EditingGlobalMaterial != null || FormViewModel.EditingProjectMaterial != null) return;

            // Löse es von der View mit, falls der User aus dem Bedeutungskatalog Text tippt 
            // (z.B. von Stk zu "Dachlatte")
            if (FormViewModel.FinalPreset != null && FormViewModel.FinalPreset.ID != "CUSTOM_BASE") return;

            var textBox = sender as TextBox;
            if (textBox == null || string.IsNullOrWhiteSpace(textBox.Text)) return;

            // The flag makes the form changes made by the heuristic skip the change handlers.
            _isAutoAssigning = true;
            FormViewModel.ApplyNameHeuristic(textBox.Text);
            _isAutoAssigning = false;
        }

        public void TxtName_LostFocus(object sender, RoutedEventArgs e) 
        {
            var textBox = sender as TextBox;
            if (textBox != null && !string.IsNullOrWhiteSpace(textBox.Text))
            {
                string expected = MaterialFormViewModel.FormatMaterialName(textBox.Text);
                if (textBox.Text != expected)
                {
                    // Reformatting the name on focus loss would otherwise re-enter
                    // TxtName_TextChanged and run the heuristic again.
                    _isAutoAssigning = true;
                    textBox.Text = expected;
                    _isAutoAssigning = false;
                }
            }
        }

        public void CutMode_Changed(object sender, RoutedEventArgs e) { UpdateVisualizer(); }
        public void ToggleYield_Changed(object sender, RoutedEventArgs e) { UpdateVisualizer(); }
        public void Yield_KeyUp(object sender, Avalonia.Input.KeyEventArgs e) { UpdateVisualizer(); }
        public void Input_Changed(object sender, RoutedEventArgs e) 
        { 
            if (!_isAutoAssigning && !_isLoading) UpdateVisualizer();
        }

        public void Input_KeyUp(object sender, Avalonia.Input.KeyEventArgs e) 
        {
            if (!_isAutoAssigning && !_isLoading) 
            {
                FormViewModel.SyncDimensionsIfRequired();
                UpdateVisualizer(); 
            }
        }

        public void ChkDeviatingStock_Changed(object sender, RoutedEventArgs e)
        {
            if (_isAutoAssigning || _isLoading) return;
            var chk = sender as CheckBox;
            var panel = this.FindControl<StackPanel>("panelOriginalDimensions");
            var txtCount = this.FindControl<TextBox>("txtStockCount");

            if (panel != null)
            {
                 bool checkedVal = chk?.IsChecked == true;
                 panel.IsEnabled = checkedVal;
                 
                 // Checking the box resets the stock count to 1; unchecking it syncs the sizes
                 // again through the view model.
                 if (checkedVal) 
                 { 
                     // --- FIX: Beim Anklicken erzwingen wir zwingend eine neue, untergeordnete Platte 
                     if (txtCount != null) txtCount.Text = "1"; 
                 } 
                 else 
                 { 
                     FormViewModel.SyncDimensionsIfRequired(); 
                 } 
                 
                 UpdateVisualizer(); 
            }
        }

        
        private void UpdateVisualizer(string? activeSlider = null)
        {
            // This guard stops re-entry when updating the visualizer triggers another change
            // event; finally clears it even if an exception is thrown.
            if (_isUpdatingVisualizer) return;
            _isUpdatingVisualizer = true;
            try {
                var bp = FormViewModel.BuildVisualizerParams();
                
                var visualizer = this.FindControl<MakersApp.Dialog.MaterialVisualizerControl>("Visualizer");
                if (visualizer != null) {
                     visualizer.Update(bp);
                }
            } finally {
                _isUpdatingVisualizer = false;
            }
        }

        // --- GALERIE SAVE ROUTINEN ---

        private void EnsurePathExistsAndSavePreset(string path, GlobalMaterial mat, bool isFolder = false, string? predefinedId = null)
        {
            string rootName = GetResString("Str_Dialog_Mat_MyTemplates", "Eigene Vorlagen");
            // Folders always get the folder icon; a missing material is treated as a piece
            // category.
            string icon = isFolder ? "FolderOutline" : GetIconForCategory(mat?.Category ?? MaterialCategory.Part);
            
            // Hole vorbereitete Dimensionen aus der UI-Eingabe
            var txtUsageDim1 = this.FindControl<TextBox>("txtUsageDim1");
            var txtUsageDim2 = this.FindControl<TextBox>("txtUsageDim2");
            // Usage sizes are read as the raw text from the boxes, and an absent box gives an
            // empty string.
            string dim1 = txtUsageDim1?.Text ?? "";
            string dim2 = txtUsageDim2?.Text ?? "";

            PresetEngineV2.EnsurePathExistsAndSaveCustomPreset(path, rootName, icon, mat, isFolder, predefinedId, dim1, dim2);
        }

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

        private static bool IsMassUnit(string unit)
        {
            // The match is case-sensitive, unlike the lowercase comparison used for the fluid
            // labels.
            return unit == "g" || unit == "kg" || unit == "oz" || unit == "lbs";
        }
    }
}
