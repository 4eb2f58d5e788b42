/*
 * Builds a list of checkboxes, one per machine in the current workshop's pool, and reports the
 * result through events: the checked machine names on confirm, a plain cancel, or a request to
 * create a machine under the typed name. Setup must run before each showing, because it clears and
 * rebuilds the list and the input fields. The dialog changes no data itself; the handlers of its
 * events do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MakersApp;

/// <summary>
/// Auswahl der Maschinen eines Arbeitsschritts aus dem Maschinenpark der Werkstatt; eine fehlende
/// Maschine kann von hier aus neu angelegt werden.
/// </summary>
public partial class DialogMachineSelection : UserControl
{
    public event EventHandler<List<string>>? OnSelectionConfirmed;
    public event EventHandler? OnCancel;
    public event EventHandler<string>? OnCreateNewMachineRequest;

    public DialogMachineSelection()
    {
        InitializeComponent();
    }

    /// <summary>
    /// minutes: noch nicht zugeordnete Minuten (0 = kein Hinweis); context: Symbol des Schritts
    /// oder Name des Materials; selected: die schon gewählten Maschinen.
    /// </summary>
    public void Setup(int minutes, string context, List<string> selected)
    {
        txtContext.Text = context ?? "";
        txtMinutesHint.IsVisible = minutes > 0;
        // The hint text is formatted even when it is hidden, so with minutes 0 it still holds the
        // text for 0 but is not shown.
        txtMinutesHint.Text = string.Format(GetRes("Str_Dialog_MachineSel_MinutesHint", "Noch {0} Min. ohne Maschine"), minutes);
        txtNewMachineName.Text = "";

        panelMachines.Children.Clear();
        // Without a workshop, the loop runs over an empty list and the placeholder below is shown.
        foreach (var machine in DataService.CurrentWorkshop?.MachinePool ?? new())
        {
            panelMachines.Children.Add(new CheckBox
            {
                Content = $"{machine.Name}  ({machine.PowerWatts} W)",
                Tag = machine.Name,
                IsChecked = selected?.Contains(machine.Name) == true
            });
        }
        // The placeholder is a TextBlock, so BtnConfirm_Click skips it and confirms an empty list.
        if (panelMachines.Children.Count == 0)
            panelMachines.Children.Add(new TextBlock { Text = GetRes("Str_Dialog_MachineSel_Empty", "Noch keine Maschinen in der Werkstatt."), Classes = { "Label" } });
    }

    private void BtnConfirm_Click(object? sender, RoutedEventArgs e)
    {
        // Each CheckBox carries the machine name in Tag, set in Setup; the label text also holds
        // the wattage and is not used.
        var names = panelMachines.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();
        OnSelectionConfirmed?.Invoke(this, names);
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e) => OnCancel?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The name is trimmed and may be empty; no check is made here, so the receiver decides what to
    /// do with it.
    /// </summary>
    private void BtnNewMachine_Click(object? sender, RoutedEventArgs e) => OnCreateNewMachineRequest?.Invoke(this, txtNewMachineName.Text?.Trim() ?? "");

    /// <summary>
    /// Uses the fallback when there is no running application, the key is missing, or the resource
    /// is not a string.
    /// </summary>
    private static string GetRes(string key, string fallback)
        => Avalonia.Application.Current?.Resources.TryGetValue(key, out var v) == true && v is string s ? s : fallback;
}
