/*
 * Backs the add/edit machine dialog. SetupNew, SetupNewWithName or SetupEdit load the text fields
 * and the icon and linked-machine lists, and SaveAsync checks the text fields. SaveAsync then
 * either writes the values back into the machine being edited and raises OnUpdate, or builds a new
 * Machine and raises OnSave. Each setup clears the error flags and the one-time warning state,
 * then raises OnPanelsReloadRequired. A small overlay lets the user add a learned activity to the
 * shared settings and select its icon, and visible texts come from application resources with
 * German fallbacks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace MakersApp.ViewModels
{
    public partial class DialogMachineViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private string _powerText = "1000";
        [ObservableProperty] private string _priceText = "0,35";
        [ObservableProperty] private string _acquisitionCostText = "0,00";
        [ObservableProperty] private DateTime? _buyDate = DateTime.Now;
        [ObservableProperty] private string _receiptNumber = "";
        [ObservableProperty] private string _receiptPath = "";
        [ObservableProperty] private string _title = "";
        [ObservableProperty] private string _saveButtonText = "";

        [ObservableProperty] private bool _isNameError;
        [ObservableProperty] private bool _isPowerError;
        [ObservableProperty] private bool _isPriceError;
        [ObservableProperty] private bool _isAcquisitionCostError;
        [ObservableProperty] private bool _isSaveError;

        /// <summary>
        /// Null in new mode. SetupEdit sets it, and SaveAsync changes this same object in place, so
        /// the caller's machine is already modified when OnUpdate fires.
        /// </summary>
        public Machine? EditingMachine { get; private set; } = null;
        public ObservableCollection<string> SelectedIcons { get; } = new();
        public ObservableCollection<string> SelectedLinkedMachines { get; } = new();

        // MODALBOX STATES & PROPERTIES
        [ObservableProperty] private bool _isNewActivityOverlayVisible;
        [ObservableProperty] private string _newActivityIcon = "✨";
        [ObservableProperty] private string _newActivityName = "";

        /// <summary>
        /// Set by the first save attempt that has errors. While it is true, a save with errors goes
        /// on to store the values instead of warning again. Each setup and every save that gets
        /// past validation clear it.
        /// </summary>
        private bool _hasWarned = false;

        public event EventHandler<Machine>? OnSave;
        public event EventHandler<Machine>? OnUpdate;
        public event EventHandler? OnCancel;
        public event EventHandler? OnPanelsReloadRequired;

        public DialogMachineViewModel()
        {
            SaveButtonText = GetRes("Str_Global_Save", "Speichern");
        }

        public void SetupNew(string defaultIcon = "⚙️")
        {
            EditingMachine = null;
            _hasWarned = false;
            ClearErrors();
            // These match the field initializers, so a reused dialog starts like a freshly created
            // one.
            Name = ""; PowerText = "1000"; PriceText = "0,35"; AcquisitionCostText = "0,00"; BuyDate = DateTime.Now;
            ReceiptNumber = ""; ReceiptPath = "";
            Title = GetRes("Str_Dialog_Machine_Header", "Neue Maschine"); 
            SaveButtonText = GetRes("Str_Global_Save", "Speichern");
            SelectedIcons.Clear();
            // Passing null or an empty string leaves the new machine with no preselected icon.
            if (!string.IsNullOrEmpty(defaultIcon)) SelectedIcons.Add(defaultIcon);

            SelectedLinkedMachines.Clear();
            // Raised last so subscribers read the already refreshed collections.
            OnPanelsReloadRequired?.Invoke(this, EventArgs.Empty);
        }

        public void SetupNewWithName(string machineName)
        {
            SetupNew();
            // A blank name keeps the empty name that SetupNew just set.
            if (!string.IsNullOrWhiteSpace(machineName)) Name = machineName;
        }

        public void SetupEdit(Machine mac)
        {
            EditingMachine = mac;
            _hasWarned = false;
            ClearErrors();
            // Uses the current culture, and "G29" keeps every decimal place but drops trailing zeros: 0.3245 stays 0,3245.
            Name = mac.Name; PowerText = mac.PowerWatts.ToString(); PriceText = mac.ElectricityPrice.ToString("G29");
            // Always two decimal places in the current culture, e.g. 12.5 shows as 12,50 under a
            // comma-decimal culture.
            AcquisitionCostText = mac.AcquisitionCost.ToString("0.00"); BuyDate = mac.BuyDate;
            ReceiptNumber = mac.ReceiptNumber; ReceiptPath = mac.ReceiptPath;
            Title = GetRes("Str_Global_EditIcon", "✏️ Bearbeiten"); SaveButtonText = GetRes("Str_Global_Save", "Speichern");
            
            SelectedIcons.Clear();
            foreach (var s in mac.SupportedIcons) SelectedIcons.Add(s);

            SelectedLinkedMachines.Clear();
            foreach (var l in mac.LinkedMachineNames) SelectedLinkedMachines.Add(l);
            
            OnPanelsReloadRequired?.Invoke(this, EventArgs.Empty);
        }

        private void ClearErrors()
        {
            IsNameError = false; IsPowerError = false; IsPriceError = false; IsAcquisitionCostError = false; IsSaveError = false;
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            // Flags are rebuilt on every attempt, so a field the user has corrected loses its
            // error mark.
            ClearErrors();
            bool hasError = false;

            if (string.IsNullOrWhiteSpace(Name)) { IsNameError = true; hasError = true; }
            // ParseMath gives 0 for a non-number, so zero is refused along with negative values.
            if (string.IsNullOrWhiteSpace(PowerText) || UnitSystem.ParseMath(PowerText) <= 0) { IsPowerError = true; hasError = true; }
            if (string.IsNullOrWhiteSpace(PriceText) || UnitSystem.ParseMath(PriceText) <= 0) { IsPriceError = true; hasError = true; }
            // Acquisition cost may be zero; only a negative value fails.
            if (string.IsNullOrWhiteSpace(AcquisitionCostText) || UnitSystem.ParseMath(AcquisitionCostText) < 0) { IsAcquisitionCostError = true; hasError = true; }

            if (hasError)
            {
                // Only the first failed attempt shows the warning and returns. Once _hasWarned is
                // true, for example on a second click, even during the 2 s wait, execution falls
                // through and saves whatever was typed.
                if (!_hasWarned)
                {
                    _hasWarned = true;
                    // The caption from before the warning is kept here and put back after 2000 ms.
                    string oldText = SaveButtonText;
                    SaveButtonText = GetRes("Str_Global_CheckInputs", "Angaben prüfen!");
                    IsSaveError = true;
                    await Task.Delay(2000);
                    SaveButtonText = oldText;
                    IsSaveError = false;
                    return;
                }
            }

            _hasWarned = false;
            // A blank name gets here only after the warning has been shown once.
            string name = string.IsNullOrWhiteSpace(Name) ? "Unbenannte Maschine" : Name;
            // The cast drops the fraction, so 1500.9 becomes 1500 W.
            int power = (int)UnitSystem.ParseMath(PowerText ?? "0");
            decimal price = UnitSystem.ParseMath(PriceText ?? "0");
            decimal cost = UnitSystem.ParseMath(AcquisitionCostText ?? "0");
            DateTime date = BuyDate ?? DateTime.Now;

            if (EditingMachine != null)
            {
                EditingMachine.Name = name; 
                EditingMachine.PowerWatts = power; 
                EditingMachine.ElectricityPrice = price;
                EditingMachine.AcquisitionCost = cost; 
                EditingMachine.BuyDate = date;
                EditingMachine.ReceiptNumber = ReceiptNumber ?? ""; EditingMachine.ReceiptPath = ReceiptPath ?? "";
                // The lists are cleared and refilled, so the machine keeps its own collection
                // instances rather than the dialog's.
                EditingMachine.SupportedIcons.Clear(); 
                foreach(var s in SelectedIcons) EditingMachine.SupportedIcons.Add(s);

                EditingMachine.LinkedMachineNames.Clear();
                foreach(var l in SelectedLinkedMachines) EditingMachine.LinkedMachineNames.Add(l);
                
                OnUpdate?.Invoke(this, EditingMachine);
            }
            else
            {
                Machine newMac = new Machine { 
                    Name = name, 
                    PowerWatts = power, 
                    ElectricityPrice = price, 
                    AcquisitionCost = cost, 
                    BuyDate = date,
                    ReceiptNumber = ReceiptNumber ?? "",
                    ReceiptPath = ReceiptPath ?? ""
                };
                // The new machine gets copies of the selections, so later dialog changes don't
                // reach it.
                foreach(var s in SelectedIcons) newMac.SupportedIcons.Add(s);
                foreach(var l in SelectedLinkedMachines) newMac.LinkedMachineNames.Add(l);
                
                OnSave?.Invoke(this, newMac);
            }
        }

        [RelayCommand]
        private void Cancel() => OnCancel?.Invoke(this, EventArgs.Empty);

        public void OpenNewActivityOverlay()
        {
            // Every opening starts from the default icon and an empty name.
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

            // A blank name leaves the overlay open and changes nothing.
            if (string.IsNullOrWhiteSpace(newName)) return;

            var settings = DataService.CurrentSettings;
            // Without loaded settings there is nowhere to store the activity, so the overlay only
            // closes.
            if (settings == null)
            {
                IsNewActivityOverlayVisible = false;
                return;
            }

            // Uses exact, case-sensitive matching against each standard activity's resource text
            // (the key itself when the resource is missing) and every learned name. A duplicate
            // only closes the overlay.
            bool exists = WorkStepFormViewModel.StandardActivities.Any(a => GetRes(a.Item2, a.Item2) == newName) ||
                          settings.LearnedActivities.Any(la => la.Name == newName);

            if (!exists)
            {
                settings.LearnedActivities.Add(new LearnedActivity { Name = newName, Icon = newIcon });
                // Saving runs on the thread pool and is not awaited, so the overlay closes before
                // the write finishes.
                _ = Task.Run(() => DataService.SaveSettings());

                // Prevents the same icon from being selected twice.
                if (!SelectedIcons.Contains(newIcon))
                {
                    SelectedIcons.Add(newIcon);
                }
                OnPanelsReloadRequired?.Invoke(this, EventArgs.Empty);
            }
            IsNewActivityOverlayVisible = false;
        }

        private static string GetRes(string key, string fallback)
        {
            // Falls back when no Application is running or the resource value is null.
            return Avalonia.Application.Current?.Resources[key]?.ToString() ?? fallback;
        }
    }
}
