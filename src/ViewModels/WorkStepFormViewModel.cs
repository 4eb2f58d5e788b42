/*
 * Holds the state behind a form for creating or editing one WorkStep, and writes it back into a
 * WorkStep when the user saves. Setup must run first: it resets the form, loads the materials the
 * step can link to and copies in an existing step, or fills defaults for a new one. Machine
 * selection is handed to an outside picker through an event, and its result comes back through
 * UpdateSelectedMachines. On saving, descriptions that are neither standard nor already learned
 * are added to the shared settings, and saving them to disk runs on a background task. Whoever
 * hosts the form acts on the results through the save, cancel, delete and reload events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;

namespace MakersApp.ViewModels
{
    public partial class WorkStepFormViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        // ==========================================
        // GLOBALER AKTIVITÄTEN-KATALOG
        // ==========================================
        public static readonly IReadOnlyList<(string Icon, string NameKey)> StandardActivities = new List<(string, string)>
        {
            ("📐", "Str_Act_Plan"),
            ("🪚", "Str_Act_Saw"),
            ("⚙️", "Str_Act_Mill"),
            ("🌪️", "Str_Act_Vac"),
            ("💨", "Str_Act_Sand"),
            ("🔦", "Str_Act_Laser"),
            ("✒️", "Str_Act_Engrave"),
            ("🖨️", "Str_Act_3D"),
            ("🔌", "Str_Act_Solder"),
            ("🖌️", "Str_Act_Paint"),
            ("🔨", "Str_Act_Mount"),
            ("📦", "Str_Act_Pack"),
            ("🧵", "Str_Act_Sew"),
            ("✂️", "Str_Act_Cut"),
            ("💎", "Str_Act_Polish"),
            ("🧩", "Str_Act_Sort")
        };

        [ObservableProperty] private string _description = "";
        /// <summary>
        /// Minutes and YieldCount are held as text for direct input binding and are only turned
        /// into numbers in Save.
        /// </summary>
        [ObservableProperty] private string _minutes = "10";
        [ObservableProperty] private string _selectedIcon = "⚙️";

        public ObservableCollection<string> SelectedMachines { get; } = new();

        [ObservableProperty] private string _yieldCount = "1";
        [ObservableProperty] private bool _isYieldInputVisible;
        [ObservableProperty] private bool _isDeleteVisible;
        [ObservableProperty] private MaterialPosition? _selectedMaterial;
        public ObservableCollection<MaterialPosition> AvailableMaterials { get; } = new();
        
        [ObservableProperty] private bool _includeLabor = true;

        private bool _hasYield;
        /// <summary>
        /// Turning HasYield off puts YieldCount back to "1", so a hidden yield field can never keep
        /// a stale value. The side effects run only when the value really changes, because
        /// SetProperty returns false otherwise.
        /// </summary>
        public bool HasYield
        {
            get => _hasYield;
            set
            {
                if (SetProperty(ref _hasYield, value))
                {
                    IsYieldInputVisible = value;
                    if (!value) YieldCount = "1";
                }
            }
        }

        [ObservableProperty] private bool _isNewActivityOverlayVisible;
        [ObservableProperty] private string _newActivityIcon = "✨";
        [ObservableProperty] private string _newActivityName = "";

        /// <summary>
        /// While this is null the form creates a new step. Otherwise Save changes this same
        /// instance in place, rather than a copy.
        /// </summary>
        private WorkStep? _editingStep;
        public WorkStep? EditingStep => _editingStep;

        public event EventHandler<WorkStep>? OnSave;
        public event EventHandler? OnCancel;
        public event EventHandler<WorkStep>? OnDelete;
        public event EventHandler<(List<string> CurrentMachines, string StepIcon)>? OnRequestMachineSelection;
        public event EventHandler? OnActivitiesReloadRequired;

        /// <summary>
        /// Leaves _editingStep untouched, so Setup can assign it before calling this without losing
        /// it.
        /// </summary>
        public void SoftReset()
        {
            Description = "";
            Minutes = "10";
            SelectedIcon = "⚙️";
            HasYield = false;
            YieldCount = "1";
            IsDeleteVisible = false;
            SelectedMaterial = null;
            IncludeLabor = true;
            SelectedMachines.Clear();
            AvailableMaterials.Clear();
        }

        public void Setup(WorkStep? existing, IEnumerable<MaterialPosition> variantMaterials)
        {
            // AvailableMaterials is cleared by SoftReset, so it is filled only after the reset.
            _editingStep = existing;
            SoftReset();
            
            if (variantMaterials != null)
            {
                foreach(var m in variantMaterials) AvailableMaterials.Add(m);
            }

            if (existing != null)
            {
                Description = existing.Description ?? "";

                Minutes = existing.Minutes.ToString();
                
                // The MachineNames list wins. The single MachineName is read only when the list is
                // empty, and the "Keine Maschine" placeholder is treated as no machine.
                if (existing.MachineNames != null && existing.MachineNames.Count > 0)
                {
                    foreach (var m in existing.MachineNames) SelectedMachines.Add(m);
                }
                else if (!string.IsNullOrEmpty(existing.MachineName) && existing.MachineName != "Keine Maschine")
                {
                    SelectedMachines.Add(existing.MachineName);
                }

                // HasYield is set before YieldCount, because its setter may reset YieldCount to
                // "1".
                if (existing.Yield > 1) { HasYield = true; YieldCount = existing.Yield.ToString(); }
                // Matches by name only. If no material has that name, SelectedMaterial stays null
                // and Save will clear the link.
                if (variantMaterials != null && !string.IsNullOrEmpty(existing.LinkedMaterialName)) SelectedMaterial = variantMaterials.FirstOrDefault(m => m.Name == existing.LinkedMaterialName);
                IsDeleteVisible = true;
                SelectedIcon = existing.Icon ?? "⚙️";
                IncludeLabor = existing.IncludeLabor;
            }
            else
            {
                // Neue Aktivität: Standard = Planung/CAD
                Minutes = "10";
                // Shows the localized planning label, or the given fallback text when the resource
                // cannot be read.
                Description = GetRes("Str_Act_Plan", "Planung/CAD");
                IsDeleteVisible = false;
                SelectedIcon = "📐";
            }
        }

        /// <summary>
        /// Adds the linked machines of a machine only when that machine was not selected before.
        /// Example: with A already selected, the picker returns [A, B], and B links C, so the
        /// result is A, B and C. If the picker then returns [A, B] again after the user removed C,
        /// C stays removed. Links are followed only one level deep.
        /// </summary>
        public void UpdateSelectedMachines(List<string> selected)
        {
            var oldMachines = new HashSet<string>(SelectedMachines);
            var newResolvedMachines = new HashSet<string>();
            // Without a current workshop, no links are resolved and only the picked names are
            // kept.
            var workshop = DataService.CurrentWorkshop;

            foreach (var macName in selected)
            {
                newResolvedMachines.Add(macName);

                if (!oldMachines.Contains(macName))
                {
                    if (workshop != null)
                    {
                        var mac = workshop.MachinePool.FirstOrDefault(m => m.Name == macName);
                        if (mac?.LinkedMachineNames != null)
                        {
                            foreach (var linked in mac.LinkedMachineNames)
                            {
                                newResolvedMachines.Add(linked);
                            }
                        }
                    }
                }
            }

            SelectedMachines.Clear();
            foreach (var m in newResolvedMachines) SelectedMachines.Add(m);
        }

        [RelayCommand]
        private void Save() 
        {
            // If Minutes cannot be parsed, min stays 0 and the step is saved with 0 minutes.
            int.TryParse(Minutes, out int min);
            WorkStep stepToSave = _editingStep ?? new WorkStep();
            
            stepToSave.Description = string.IsNullOrEmpty(Description) ? "Arbeit" : Description;
            
            stepToSave.Minutes = min;
            stepToSave.Icon = SelectedIcon;
            stepToSave.MachineNames.Clear();
            foreach(var m in SelectedMachines) stepToSave.MachineNames.Add(m);
            // Clearing the single-machine field leaves MachineNames as the only place machines are
            // stored from now on.
            stepToSave.MachineName = null; 
            
            // A step with no machines gets a manual hourly rate of 30. A step with machines gets 0
            // here.
            stepToSave.ManualCostPerHour = SelectedMachines.Count == 0 ? 30.00m : 0;
            stepToSave.IncludeLabor = IncludeLabor; 

            int yield = 1;
            // The parsed value is rounded to the nearest integer, with ties going to the even
            // number, so 2.5 becomes 2 and 2.6 becomes 3. A result of 0 or less falls back to 1.
            if (HasYield) { yield = (int)Math.Round(UnitSystem.ParseMath(YieldCount)); if (yield <= 0) yield = 1; }
            stepToSave.Yield = yield;

            if (SelectedMaterial != null) 
            {
                stepToSave.LinkedMaterialName = SelectedMaterial.Name;
                stepToSave.LinkGroupColor = SelectedMaterial.LinkGroupColor;
            }
            else 
            {
                stepToSave.LinkedMaterialName = null;
                // "Transparent" is written as the group colour whenever no material is linked.
                stepToSave.LinkGroupColor = "Transparent";
            }

            // -----------------------------------------------
            // ✨ LERNEFFEKT-LOGIK
            // -----------------------------------------------
            var settings = DataService.CurrentSettings;
            if (settings != null && !string.IsNullOrWhiteSpace(stepToSave.Description))
            {
                // Standard names are compared in their localized form, so a description that
                // matches the current translation of a standard activity is never learned.
                bool isStandard = StandardActivities.Any(a => 
                    GetRes(a.NameKey, a.NameKey) == stepToSave.Description);

                bool isAlreadyLearned = settings.LearnedActivities.Any(a => a.Name == stepToSave.Description);

                // Nur als NEU speichern, wenn keine Standard-Aktivität UND noch nicht im Gedächtnis
                if (!isStandard && !isAlreadyLearned)
                {
                    settings.LearnedActivities.Add(new LearnedActivity
                    {
                        Name = stepToSave.Description,
                        Icon = stepToSave.Icon
                    });
                    
                    // The task is not awaited, so OnSave is raised without waiting for the
                    // settings write to finish.
                    System.Threading.Tasks.Task.Run(() => 
                    {
                        DataService.SaveSettings();
                    });
                }
            }

            // Raised on every save, whether or not an activity was learned.
            OnSave?.Invoke(this, stepToSave);
        }

        [RelayCommand]
        private void Cancel() => OnCancel?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Does nothing for a new step, because there is nothing to delete yet.
        /// </summary>
        [RelayCommand]
        private void Delete() { if (_editingStep != null) OnDelete?.Invoke(this, _editingStep); }

        [RelayCommand]
        private void SelectMachines()
        {
            // Passes a copy of the machine list, so the picker cannot change SelectedMachines
            // directly; its result comes back through UpdateSelectedMachines.
            OnRequestMachineSelection?.Invoke(this, (SelectedMachines.ToList(), SelectedIcon));
        }

        [RelayCommand]
        private void RemoveMachine(string machineName)
        {
            if (!string.IsNullOrEmpty(machineName)) SelectedMachines.Remove(machineName);
        }

        public void OpenNewActivityOverlay()
        {
            NewActivityIcon = "✨";
            NewActivityName = "";
            IsNewActivityOverlayVisible = true;
        }

        [RelayCommand]
        private void CancelNewActivity()
        {
            IsNewActivityOverlayVisible = false;
        }

        [RelayCommand]
        private void SaveNewActivity()
        {
            string newName = (NewActivityName ?? "").Trim();
            string newIcon = string.IsNullOrWhiteSpace(NewActivityIcon) ? "✨" : NewActivityIcon.Trim();
            // A blank name returns at once and leaves the overlay open, so the user can fix the
            // input.
            if (string.IsNullOrWhiteSpace(newName)) return;

            var settings = DataService.CurrentSettings;
            if (settings == null) { IsNewActivityOverlayVisible = false; return; }

            // Duplicate names, whether standard or learned, only close the overlay; in that case
            // the form's icon and description stay as they were.
            bool isNewActivity = !StandardActivities.Any(a => GetRes(a.NameKey, a.NameKey) == newName) &&
                                 !settings.LearnedActivities.Any(la => la.Name == newName);

            if (isNewActivity)
            {
                settings.LearnedActivities.Add(new LearnedActivity
                {
                    Name = newName,
                    Icon = newIcon
                });

                System.Threading.Tasks.Task.Run(() => 
                {
                    DataService.SaveSettings();
                });

                SelectedIcon = newIcon;
                Description = newName; // Freie Namen werden als normaler Text übergeben
                // Tells the host to rebuild its activity list so the new entry appears.
                OnActivitiesReloadRequired?.Invoke(this, EventArgs.Empty);
            }

            IsNewActivityOverlayVisible = false;
        }

        private static string GetRes(string key, string fallback)
        {
            // Falls back when there is no current application, or when the resource or its text is
            // null.
            return Application.Current?.Resources[key]?.ToString() ?? fallback;
        }
    }
}
