/*
 * Handles saving, per-piece cost calculation and the material and work-step dialogs for the
 * project's active variant. Buttons open a dialog through ShowOverlay, which dims and locks the
 * editor. Delete buttons change the variant's lists directly. Both paths end in
 * HandleUpdateSuccess, which closes the overlays, rebinds the lists, recalculates, saves and
 * notifies, in that order, so the saved data already holds fresh step costs and the final price.
 * The methods share _project, _activeVariant and _lastSavedName, and _lastSavedName also drives
 * the rename highlight.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Linq;

namespace MakersApp;

public partial class ViewEditor : UserControl
{
    /// <summary>
    /// Speichert das Projekt; ein geänderter Name im Namensfeld wird dabei übernommen und die
    /// Umbenennungs-Markierung entfernt. Die aktive Variante wird als zuletzt benutzt gemerkt.
    /// </summary>
    public void SaveData()
    {
        if (_project == null) return;
        string newName = txtProjectName?.Text?.Trim() ?? "";
        // A blank or whitespace-only field keeps the old name: "  " trims to "", so renamed stays
        // false.
        bool renamed = newName.Length > 0 && newName != _project.ProjectName;
        if (renamed) _project.ProjectName = newName;
        if (_activeVariant != null) _project.LastActiveVariantId = _activeVariant.Id;

        DataService.SaveProject(null, _project);
        // The saved name is stored before the highlight is removed, so later edits are compared
        // against what was actually saved.
        _lastSavedName = _project.ProjectName;
        // The highlight is cleared even when a blank field was ignored and the old name kept.
        txtProjectName?.Classes.Remove("Rename_Highlight");
        // Only a real rename raises the projects-changed event; plain saves do not.
        if (renamed) DataService.TriggerProjectsChanged();
    }

    private void TxtProjectName_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Ein noch nicht gespeicherter Name wird hervorgehoben
        if (txtProjectName.Text != _lastSavedName) { if (!txtProjectName.Classes.Contains("Rename_Highlight")) txtProjectName.Classes.Add("Rename_Highlight"); }
        else txtProjectName.Classes.Remove("Rename_Highlight");
    }

    private void TxtDesiredPrice_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Skips recalculation when the text already equals the stored price.
        if (sender is not TextBox box || _activeVariant == null || _activeVariant.DesiredPrice == box.Text) return;
        // A null text is stored as "0".
        _activeVariant.DesiredPrice = box.Text ?? "0";
        CalculateTotals();
    }

    private void CbIncludeLabor_Changed(object? sender, RoutedEventArgs e)
    {
        // An indeterminate (null) checkbox counts as unchecked, the same as false.
        if (sender is not CheckBox chk || _activeVariant == null || _activeVariant.IncludeLaborCosts == (chk.IsChecked == true)) return;
        _activeVariant.IncludeLaborCosts = chk.IsChecked == true;
        CalculateTotals();
    }

    /// <summary>Bindet die Listen an die aktive Variante.</summary>
    private void RefreshLists()
    {
        // Callers must have set _project and _activeVariant; the method returns early only while
        // _materialList is unset.
        if (_materialList == null) return;
        _materialList.ItemsSource = _activeVariant.Materials;
        _workStepEditor.StepList.ItemsSource = _activeVariant.WorkSteps;
        // Die Leiste (Pause / zurück in den Normalablauf) gilt dem letzten Schritt
        _workStepEditor.DataContext = _activeVariant.WorkSteps.LastOrDefault();
        // Sales belong to the project, not the variant, so this list is the same for every
        // variant.
        this.FindControl<ItemsControl>("listSales")!.ItemsSource = _project.Sales;
    }

    /// <summary>
    /// Kalkuliert die aktive Variante pro Stück: Material = Summe der Zeilenkosten; je Schritt
    /// Strom der Maschinen (Machine.CalculateCost) plus Arbeitszeit zum Stundensatz des Schritts
    /// (bzw. zum eigenen Stundenlohn des Projekts), nur wenn Schritt und Variante Arbeit einrechnen;
    /// beides geteilt durch die Ausbeute des Schritts.
    /// </summary>
    private void CalculateTotals()
    {
        if (_activeVariant == null) return;
        // With no workshop or pool, no machine is found and machine cost stays 0.
        var pool = DataService.CurrentWorkshop?.MachinePool;
        decimal materialCost = _activeVariant.Materials.Sum(m => m.TotalRowCost);
        decimal machineCost = 0m, laborCost = 0m;
        int totalMinutes = 0;

        foreach (var ws in _activeVariant.WorkSteps)
        {
            // A step's displayed minutes include its children, e.g. a 30-minute step with a
            // 10-minute pause shows 40. The children are still costed and counted in their own
            // iteration.
            ws.TotalCalculatedMinutes = ws.Minutes + _activeVariant.WorkSteps.Where(c => c.ParentId == ws.Id).Sum(c => c.Minutes);
            // A yield of 0 or less is treated as 1, which avoids dividing by zero.
            decimal yield = ws.Yield > 0 ? ws.Yield : 1m;
            // A non-empty MachineNames list wins; otherwise the single MachineName is used, unless
            // it is empty or the "Keine Maschine" placeholder.
            var names = ws.MachineNames.Count > 0 ? ws.MachineNames.ToList()
                : string.IsNullOrEmpty(ws.MachineName) || ws.MachineName == "Keine Maschine" ? new() : new() { ws.MachineName };
            // Names missing from the pool are skipped. Machine cost uses only the step's own
            // Minutes, so child pauses add no machine cost to the parent.
            decimal machine = names.Select(n => pool?.FirstOrDefault(m => m.Name == n)).Where(m => m != null).Sum(m => m!.CalculateCost(ws.Minutes)) / yield;

            // The project's custom wage replaces the step rate only if the step has a positive
            // rate. Example: step rate 30 with a custom wage of 25 enabled gives 25. A step with
            // rate 0 stays at 0.
            decimal rate = ws.ManualCostPerHour > 0 && _project.UseCustomHourlyWage ? _project.CustomHourlyWage : ws.ManualCostPerHour;
            // Example: 45 min at 30 per hour with yield 3 gives 45/60 × 30 / 3 = 7.50 per piece.
            decimal labor = ws.IncludeLabor && _activeVariant.IncludeLaborCosts ? ws.Minutes / 60m * rate / yield : 0m;

            // The per-step value is rounded for the row display, while the running sums keep the
            // unrounded amounts.
            ws.CachedCost = Math.Round(machine + labor, 2);
            machineCost += machine;
            laborCost += labor;
            totalMinutes += ws.Minutes;
        }

        decimal total = Math.Round(materialCost + machineCost + laborCost, 2);
        _lastCalculatedTotalCost = total;
        decimal desired = UnitSystem.ParseMath(_activeVariant.DesiredPrice ?? "0");
        // A positive desired price wins over the computed total. Either way the result is rounded
        // to a whole number with decimal's default to-even rounding, so 12.5 becomes 12 and 13.5
        // becomes 14.
        _activeVariant.FinalCalculatedPrice = (int)Math.Round(desired > 0 ? desired : total);

        // Everything above runs even when the summary text blocks are absent; only the display is
        // skipped.
        if (_txtTotalCost == null) return;
        // "C" formats the amount in the current culture's currency.
        _txtMaterialCost.Text = materialCost.ToString("C");
        _txtMachineCost.Text = Math.Round(machineCost, 2).ToString("C");
        _txtLaborCost.Text = Math.Round(laborCost, 2).ToString("C");
        _txtTotalMinutes.Text = $"{totalMinutes} Min.";
        _txtTotalCost.Text = total.ToString("C");
        // Profit shows only when a desired price is set, and it can be negative.
        _txtProfit.Text = desired > 0 ? (desired - total).ToString("C") : "–";
    }

    /// <summary>
    /// Nach "Speichern" eines Dialogs: ein neuer Eintrag kommt in die aktive Variante, die
    /// Overlays schließen, alles wird neu berechnet und gespeichert.
    /// </summary>
    private void HandleSaveSuccess(string message, object? item = null)
    {
        // The Contains checks add only new items; an edited item already in the list is not added
        // twice.
        if (item is MaterialPosition pos && !_activeVariant.Materials.Contains(pos)) _activeVariant.Materials.Add(pos);
        if (item is WorkStep ws && !_activeVariant.WorkSteps.Contains(ws)) _activeVariant.WorkSteps.Add(ws);
        HandleUpdateSuccess(message);
    }

    private void HandleUpdateSuccess(string message)
    {
        // Recalculation runs before SaveData, so the saved steps carry updated CachedCost and
        // TotalCalculatedMinutes.
        CloseAllOverlays();
        RefreshLists();
        CalculateTotals();
        SaveData();
        ShowNotification(message);
    }

    private void RemoveWorkStep(WorkStep ws)
    {
        _activeVariant.WorkSteps.Remove(ws);
        // Children of the removed step are kept and become top-level steps instead of being
        // deleted.
        foreach (var child in _activeVariant.WorkSteps.Where(c => c.ParentId == ws.Id)) child.ParentId = null;
    }

    private void CloseAllOverlays()
    {
        // Hides every dialog inside every panel of the container, so whichever dialog is open gets
        // closed.
        foreach (var dialog in OverlayContainer.Children.OfType<Panel>().SelectMany(host => host.Children)) dialog.IsVisible = false;
        OverlayContainer.IsVisible = false;
        MainContent.Opacity = 1;
        MainContent.IsEnabled = true;
    }

    /// <summary>Zeigt einen Overlay-Dialog über dem abgedunkelten Editor.</summary>
    private void ShowOverlay(Control overlay)
    {
        // The editor is dimmed to 0.4 and disabled so it cannot be used while the dialog is open;
        // CloseAllOverlays reverses all of this.
        OverlayContainer.IsVisible = true;
        MainContent.Opacity = 0.4;
        MainContent.IsEnabled = false;
        overlay.IsVisible = true;
    }

    private void BtnProjectSettings_Click(object? sender, RoutedEventArgs e)
    {
        var overlay = this.FindControl<DialogProjectSettings>("OverlayProjectSettings")!;
        overlay.Setup(_project);
        ShowOverlay(overlay);
    }

    private void BtnAddProjMat_Click(object? sender, RoutedEventArgs e)
    {
        var overlay = this.FindControl<DialogMaterial>("OverlayMaterial")!;
        // The field is cleared so a new material carries no snapshot from an earlier edit.
        _editingPrototypeMaterial = null;
        overlay.OpenForProject(null);
        ShowOverlay(overlay);
    }

    internal void BtnEditProjMat_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not MaterialPosition pos) return;
        var overlay = this.FindControl<DialogMaterial>("OverlayMaterial")!;
        // Kopie des Standes vor dem Bearbeiten, damit ein Prototyp die alte Menge zurückbekommt
        _editingPrototypeMaterial = new MaterialPosition
        {
            Name = pos.Name, Quantity = pos.Quantity, Unit = pos.Unit, Yield = pos.Yield, LinkedGlobalMaterialName = pos.LinkedGlobalMaterialName,
            Category = pos.Category, ContentInput = pos.ContentInput, CutStrategy = pos.CutStrategy, DeductionFactor = pos.DeductionFactor,
            UsageDim1 = pos.UsageDim1, UsageDim2 = pos.UsageDim2, IsDeductedAsPrototype = pos.IsDeductedAsPrototype
        };
        overlay.OpenForProject(pos);
        ShowOverlay(overlay);
    }

    internal void BtnActionDeleteProjMat_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not MaterialPosition pos) return;
        // For a prototype project, the position goes through RefundPrototypeMaterial before it
        // leaves the list.
        if (_project.IsPrototype) RefundPrototypeMaterial(pos);
        _activeVariant.Materials.Remove(pos);
        HandleUpdateSuccess(string.Format(GetResString("Str_Editor_Notif_MaterialDeleted", "Material gelöscht: {0}"), pos.Name));
    }

    /// <summary>
    /// Null opens the dialog for a new step.
    /// </summary>
    internal void BtnAddWorkStep_Click(object? sender, RoutedEventArgs e) => OpenWorkStepDialog(null);

    internal void BtnEditWorkStep_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is WorkStep ws) OpenWorkStepDialog(ws);
    }

    private void OpenWorkStepDialog(WorkStep? ws)
    {
        var overlay = this.FindControl<DialogWorkStep>("OverlayWorkStep")!;
        // The dialog gets the active variant's material list.
        overlay.Setup(ws, _activeVariant.Materials);
        ShowOverlay(overlay);
    }

    internal void BtnActionDeleteWorkStep_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not WorkStep ws) return;
        RemoveWorkStep(ws);
        HandleUpdateSuccess(GetResString("Str_Editor_Notif_WorkStepDeleted", "Arbeitsschritt gelöscht"));
    }

    /// <summary>
    /// Hängt an den letzten Schritt eine Pause an (Warte-/Trockenzeit): sie zählt zur Zeit des
    /// Schritts, kostet aber weder Arbeit noch Maschine.
    /// </summary>
    internal void BtnAddPause_Click(object? sender, RoutedEventArgs e)
    {
        // The parent is the last top-level step. If there is none, the pause becomes a top-level
        // step itself.
        var parent = _activeVariant.WorkSteps.LastOrDefault(s => string.IsNullOrEmpty(s.ParentId));
        var pause = new WorkStep
        {
            Description = GetResString("Str_EditsView_Pause", "Pause"),
            Icon = "⏸️",
            Minutes = 10,
            IncludeLabor = false,
            ParentId = parent?.Id
        };
        // Being new, the pause is appended to the variant by HandleSaveSuccess.
        HandleSaveSuccess(string.Format(GetResString("Str_Editor_Notif_WorkStepAdded", "Arbeitsschritt hinzugefügt: {0}"), pause.Description), pause);
    }

    /// <summary>Löst den letzten Schritt von seinem Eltern-Schritt: er wird ein normaler Schritt mit Arbeitszeit.</summary>
    internal void BtnMoveToNorm_Click(object? sender, RoutedEventArgs e)
    {
        // Acts on the editor bar's DataContext, which RefreshLists sets to the last step, and only
        // if that step has a parent.
        if (_workStepEditor.DataContext is not WorkStep ws || string.IsNullOrEmpty(ws.ParentId)) return;
        ws.ParentId = null;
        ws.IncludeLabor = true;
        // A step with no machine and no rate gets 30 per hour, so it now carries a labor cost.
        if (ws.MachineNames.Count == 0 && ws.ManualCostPerHour == 0) ws.ManualCostPerHour = 30.00m;
        HandleUpdateSuccess(string.Format(GetResString("Str_Editor_Notif_WorkStepUpdated", "Arbeitsschritt aktualisiert: {0}"), ws.Description));
    }
}
