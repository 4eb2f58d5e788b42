/*
 * Wraps WorkStepFormViewModel in a control. It re-raises the view model's events with the dialog
 * as sender, so handlers never see the view model. Setup fills the view model and then builds the
 * activity buttons. The standard activities come first, followed by the learned activities from
 * the settings and a final button for adding a new activity. Machine selection runs in two steps:
 * OnRequestMachineSelection asks the host to open a picker, and the host returns the result
 * through ApplySelectedMachines. TempSelectedMachines mirrors the view model's machine collection
 * on every change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using MakersApp.ViewModels;

namespace MakersApp;

/// <summary>
/// Formular eines Arbeitsschritts (WorkStepFormViewModel). Die Ereignisse des View-Models werden
/// mit dem Dialog als Absender weitergegeben; die Tätigkeiten (Standard und gelernte) sind
/// Schnellwahl-Knöpfe.
/// </summary>
public partial class DialogWorkStep : UserControl
{
    public WorkStepFormViewModel ViewModel { get; } = new WorkStepFormViewModel();

    public event EventHandler<WorkStep>? OnSave;
    public event EventHandler<WorkStep>? OnDelete;
    public event EventHandler? OnCancel;
    public event EventHandler<(List<string> CurrentMachines, string StepIcon)>? OnRequestMachineSelection;

    /// <summary>Die gewählten Maschinen als Liste; folgt der Auswahl im Formular.</summary>
    public List<string> TempSelectedMachines { get; } = new();

    public DialogWorkStep()
    {
        InitializeComponent();
        DataContext = ViewModel;
        // Each forward replaces the view model as sender with this dialog.
        ViewModel.OnSave += (s, ws) => OnSave?.Invoke(this, ws);
        ViewModel.OnDelete += (s, ws) => OnDelete?.Invoke(this, ws);
        ViewModel.OnCancel += (s, e) => OnCancel?.Invoke(this, EventArgs.Empty);
        ViewModel.OnRequestMachineSelection += (s, data) => OnRequestMachineSelection?.Invoke(this, data);
        // Rebuilds the buttons when the view model reports changed activities, e.g. after a new
        // one has been learned.
        ViewModel.OnActivitiesReloadRequired += (s, e) => BuildActivityButtons();
        ViewModel.SelectedMachines.CollectionChanged += (s, e) =>
        {
            // Clears and refills the whole list on any collection change, so it stays equal to
            // SelectedMachines, including order.
            TempSelectedMachines.Clear();
            TempSelectedMachines.AddRange(ViewModel.SelectedMachines);
        };
    }

    public void Setup(WorkStep? existing, IEnumerable<MaterialPosition> variantMaterials)
    {
        // The view model must be set up before the buttons are built.
        ViewModel.Setup(existing, variantMaterials);
        BuildActivityButtons();
    }

    /// <summary>
    /// ToList hands the view model its own copy, so later changes to the caller's list do not reach
    /// it.
    /// </summary>
    public void ApplySelectedMachines(List<string> names) => ViewModel.UpdateSelectedMachines(names.ToList());

    public WorkStep? GetCurrentWorkStep() => ViewModel.EditingStep;

    public string GetCurrentMaterialName() => ViewModel.SelectedMaterial?.Name ?? "";

    private void BuildActivityButtons()
    {
        panelActivities.Children.Clear();
        // Standard names are looked up by resource key, with the key itself as fallback. Learned
        // activities follow with their stored names, or none when there are no settings.
        var activities = WorkStepFormViewModel.StandardActivities.Select(a => (a.Icon, Name: GetRes(a.NameKey, a.NameKey)))
            .Concat((DataService.CurrentSettings?.LearnedActivities ?? new()).Select(a => (a.Icon, a.Name)));
        foreach (var (icon, name) in activities)
        {
            var button = new Button { Content = $"{icon} {name}", Margin = new Avalonia.Thickness(0, 0, 6, 6) };
            button.Classes.Add("Pill");
            // The handler captures this iteration's icon and name. Clicking copies both into the
            // form as icon and description.
            button.Click += (s, e) => { ViewModel.SelectedIcon = icon; ViewModel.Description = name; };
            panelActivities.Children.Add(button);
        }
        // Added last, so the new-activity button always sits after all activity buttons.
        var addButton = new Button { Content = "✨ " + GetRes("Str_Dialog_WorkStep_NewActivity", "Neue Tätigkeit"), Margin = new Avalonia.Thickness(0, 0, 6, 6) };
        addButton.Classes.Add("Pill");
        addButton.Click += (s, e) => ViewModel.OpenNewActivityOverlay();
        panelActivities.Children.Add(addButton);
    }

    private static string GetRes(string key, string fallback)
        => Avalonia.Application.Current?.Resources.TryGetValue(key, out var v) == true && v is string s ? s : fallback;
}
