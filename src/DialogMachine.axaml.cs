/*
 * Hosts the machine dialog. The view model does the editing, while this control keeps the workshop
 * given to Setup or SetupEdit, adds new machines to its pool on save, and builds the toggle chips
 * for activity icons and linked machines. The chips are rebuilt whenever the view model asks, and
 * each toggle writes straight into the view model's selection collections.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using MakersApp.ViewModels;

namespace MakersApp
{
    /// <summary>
    /// Overlay dialog for a new or edited machine (workshop and editor). A new machine is added to
    /// the machine pool of the workshop handed to Setup before OnSave is raised.
    /// </summary>
    public partial class DialogMachine : UserControl
    {
        public DialogMachineViewModel ViewModel { get; } = new DialogMachineViewModel();

        public event EventHandler<Machine>? OnSave;
        public event EventHandler<Machine>? OnUpdate;
        public event EventHandler? OnCancel;

        private WorkshopData? _workshop;

        public DialogMachine()
        {
            InitializeComponent();
            DataContext = ViewModel;

            ViewModel.OnSave += (s, machine) =>
            {
                // The pool gets the machine before listeners hear of it, and only once; without a
                // workshop nothing is added.
                if (_workshop != null && !_workshop.MachinePool.Contains(machine)) _workshop.MachinePool.Add(machine);
                OnSave?.Invoke(this, machine);
            };
            ViewModel.OnUpdate += (s, machine) => OnUpdate?.Invoke(this, machine);
            ViewModel.OnCancel += (s, e) => OnCancel?.Invoke(this, EventArgs.Empty);
            ViewModel.OnPanelsReloadRequired += (s, e) => ReloadPanels();
        }

        /// <summary>New machine; prefillName (may be empty) comes from the editor's machine selection.</summary>
        public void Setup(WorkshopData? workshop, string prefillName)
        {
            // The workshop is kept for adding the machine on save and for the linked-machine
            // chips.
            _workshop = workshop;
            ViewModel.SetupNewWithName(prefillName);
        }

        public void SetupEdit(WorkshopData? workshop, Machine machine)
        {
            _workshop = workshop;
            ViewModel.SetupEdit(machine);
        }

        // Symbole: Standard-Tätigkeiten und gelernte Tätigkeiten; Verknüpfungen: die anderen Maschinen der Werkstatt
        private void ReloadPanels()
        {
            var panelIcons = this.FindControl<WrapPanel>("panelIcons")!;
            panelIcons.Children.Clear();
            // Standard activities show their translated name as tooltip, falling back to the key;
            // learned activities follow with their own names.
            foreach (var (icon, nameKey) in WorkStepFormViewModel.StandardActivities)
                panelIcons.Children.Add(CreateChip(icon, GetResString(nameKey, nameKey), ViewModel.SelectedIcons));
            foreach (var activity in DataService.CurrentSettings.LearnedActivities)
                panelIcons.Children.Add(CreateChip(activity.Icon, activity.Name, ViewModel.SelectedIcons));

            var panelLinked = this.FindControl<WrapPanel>("panelLinked")!;
            panelLinked.Children.Clear();
            // The machine being edited is left out, so it cannot be linked to itself; machines are
            // selected by name, so equal names share one entry.
            foreach (var machine in _workshop?.MachinePool.Where(m => m != ViewModel.EditingMachine) ?? Enumerable.Empty<Machine>())
                panelLinked.Children.Add(CreateChip(machine.Name, machine.Name, ViewModel.SelectedLinkedMachines));
        }

        private static ToggleButton CreateChip(string value, string tip, ObservableCollection<string> selection)
        {
            // The chip takes its initial state from the selection but does not follow later
            // changes to it; ReloadPanels rebuilds the chips instead.
            var chip = new ToggleButton { Content = value, IsChecked = selection.Contains(value) };
            chip.Classes.Add("Chip");
            ToolTip.SetTip(chip, tip);
            chip.IsCheckedChanged += (s, e) =>
            {
                // Adding checks for the value first, so repeated toggles never duplicate it.
                if (chip.IsChecked == true && !selection.Contains(value)) selection.Add(value);
                else if (chip.IsChecked != true) selection.Remove(value);
            };
            return chip;
        }

        private void BtnNewActivity_Click(object? sender, RoutedEventArgs e) => ViewModel.OpenNewActivityOverlay();

        private async void BtnPickReceipt_Click(object? sender, RoutedEventArgs e)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false });
            // A cancel leaves the path as it is; a file without a local path stores its URI text.
            if (files.Count > 0) ViewModel.ReceiptPath = files[0].TryGetLocalPath() ?? files[0].Path.ToString();
        }

        private static string GetResString(string key, string fallback)
        {
            // Reads Application.Resources directly, where ApplyCulture copies the strings; a
            // missing key or a non-string value gives the fallback.
            if (Avalonia.Application.Current?.Resources.TryGetValue(key, out var val) == true && val is string s) return s;
            return fallback;
        }
    }
}
