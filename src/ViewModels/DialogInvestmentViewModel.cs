/*
 * Backs a dialog for recording or editing an investment expense, either as a tool or as a general
 * fixed cost. The host calls SetupNew or SetupEdit first. Both reset the fields, the error flags
 * and the warning state, and set the header texts. The save command checks the input, fills an
 * Investment, and raises OnSave for a new item or OnUpdate for an edited one. Cancel only raises
 * OnCancel.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MakersApp.ViewModels
{
    public partial class DialogInvestmentViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        [ObservableProperty] private string _name = "";
        /// <summary>
        /// Kept as raw text and parsed with UnitSystem.ParseMath only when saving.
        /// </summary>
        [ObservableProperty] private string _costText = "";
        [ObservableProperty] private DateTime? _date = DateTime.Now;
        [ObservableProperty] private string _receiptNumber = "";
        [ObservableProperty] private string _receiptPath = "";

        [ObservableProperty] private string _title = "";
        [ObservableProperty] private string _subtitle = "";
        [ObservableProperty] private string _icon = "🔧";
        [ObservableProperty] private string _saveButtonText = "";

        [ObservableProperty] private bool _isNameError;
        [ObservableProperty] private bool _isCostError;
        [ObservableProperty] private bool _isSaveError;

        public event EventHandler<(Investment Item, bool IsTool)>? OnSave;
        public event EventHandler<(Investment Item, bool IsTool)>? OnUpdate;
        public event EventHandler? OnCancel;

        /// <summary>
        /// Null means a new entry; otherwise it is the object passed to SetupEdit, which saving
        /// changes in place before passing it to OnUpdate.
        /// </summary>
        private Investment? _editingItem;
        private bool _isToolMode = true;
        /// <summary>
        /// Set by the first save attempt that fails; while it is true, the next attempt skips the
        /// warning and saves even with errors.
        /// </summary>
        private bool _hasWarned = false;

        public DialogInvestmentViewModel()
        {
            SaveButtonText = GetRes("Str_Global_SaveIcon", "💾 Speichern");
        }

        public void SetupNew(bool isTool)
        {
            _editingItem = null;
            _isToolMode = isTool;
            _hasWarned = false;
            
            Name = "";
            CostText = "";
            Date = DateTime.Now;
            ReceiptNumber = ""; ReceiptPath = "";
            ClearErrors();

            ApplyHeaderTexts();
        }

        public void SetupEdit(Investment item, bool isTool)
        {
            _editingItem = item;
            _isToolMode = isTool;
            _hasWarned = false;

            Name = item.Name;
            // Two decimals in the current culture, so a cost of 12.5 shows as "12.50" (or
            // "12,50").
            CostText = item.Cost.ToString("0.00");
            Date = item.Date;
            ReceiptNumber = item.ReceiptNumber; ReceiptPath = item.ReceiptPath;
            ClearErrors();

            ApplyHeaderTexts();
        }

        private void ApplyHeaderTexts()
        {
            Title = _editingItem == null ? GetRes("Str_Dialog_Inv_HeaderNew", "Ausgabe erfassen") : GetRes("Str_Dialog_Inv_HeaderEdit", "Ausgabe bearbeiten");
            SaveButtonText = GetRes("Str_Global_SaveIcon", "💾 Speichern");

            if (_isToolMode)
            {
                Subtitle = GetRes("Str_Dialog_Inv_SubTool", "Werkzeug oder Verbrauchsmaterial");
                Icon = "🔧";
            }
            else
            {
                Subtitle = GetRes("Str_Dialog_Inv_SubGen", "Miete, Software oder Fixkosten");
                Icon = "🏢";
            }
        }

        private void ClearErrors()
        {
            IsNameError = false;
            IsCostError = false;
            IsSaveError = false;
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task SaveAsync()
        {
            IsNameError = false;
            IsCostError = false;

            bool hasError = false;

            if (string.IsNullOrWhiteSpace(Name))
            {
                IsNameError = true;
                hasError = true;
            }

            // Empty text or a parsed value of zero or less, such as "0" or "-5", marks the cost as
            // invalid.
            if (string.IsNullOrWhiteSpace(CostText) || UnitSystem.ParseMath(CostText) <= 0)
            {
                IsCostError = true;
                hasError = true;
            }

            // On the first failed attempt, the button shows the check-inputs text for two seconds,
            // then the captured text is restored, and nothing is saved.
            if (hasError && !_hasWarned)
            {
                _hasWarned = true;
                string oldText = SaveButtonText;
                SaveButtonText = GetRes("Str_Global_CheckInputs", "Angaben prüfen!");
                IsSaveError = true;
                await System.Threading.Tasks.Task.Delay(2000);
                SaveButtonText = oldText;
                IsSaveError = false;
                return;
            }

            // Resets the warning so that a later failed attempt warns again.
            _hasWarned = false;

            var item = _editingItem ?? new Investment();

            // Only null or empty names get the default; a name of only spaces, which passes on a
            // second attempt, is kept as it is.
            item.Name = string.IsNullOrEmpty(Name) ? "Unbenannt" : Name;
            item.Cost = UnitSystem.ParseMath(CostText ?? "0");
            item.Date = Date ?? DateTime.Now;
            item.ReceiptNumber = ReceiptNumber ?? "";
            item.ReceiptPath = ReceiptPath ?? "";
            
            string catTool = GetRes("Str_Cat_Tool", "Werkzeug");
            string catFixed = GetRes("Str_Cat_Fixed", "Fixkosten");
            
            // Category holds the localized display text, while TaxCategory holds the enum value
            // that matches the same mode.
            item.Category = _isToolMode ? catTool : catFixed;
            item.TaxCategory = _isToolMode ? TaxCategory.Expense_Tools : TaxCategory.Expense_Operating;

            // Which event is raised depends only on whether SetupEdit supplied an item.
            if (_editingItem != null)
            {
                OnUpdate?.Invoke(this, (item, _isToolMode));
            }
            else
            {
                OnSave?.Invoke(this, (item, _isToolMode));
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            OnCancel?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Falls back to the German default when there is no current application or the resource
        /// lookup yields null.
        /// </summary>
        private static string GetRes(string key, string fallback)
            => Avalonia.Application.Current?.Resources[key]?.ToString() ?? fallback;
    }
}
