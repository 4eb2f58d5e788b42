/*
 * Drives the dialog that books a new sale or edits an existing one. Setup fills the variant and
 * platform lists, loads the fields from the edited sale or from defaults, and ends with
 * Recalculate. After that, a change to quantity, amount, shipping, packaging, mode, platform or a
 * fee checkbox recomputes cost, fees, profit and margin. BookAsync copies the last computed values
 * into a SaleEntry and raises OnBook, so handlers read SaleData. Fee toggles are rebuilt from the
 * workshop's fee profile whenever the platform changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MakersApp.ViewModels
{
    /// <summary>
    /// Verkauf verbuchen oder bearbeiten. "Kunde zahlt" ist der Gesamtbetrag inkl. Versand
    /// (Berechnungsmodus 0) oder der Preis pro Stück (Modus 1). Gebühren werden vom Gesamtbetrag
    /// berechnet, der Gewinn ist in ganzen Währungseinheiten wie SaleEntry.Profit.
    /// </summary>
    public partial class DialogSaleViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        // Umsatzsteuer auf Plattformgebühren (FeeItem.AddVat)
        public const decimal VatRate = 0.19m;

        [ObservableProperty] private string _icon = "💰";
        [ObservableProperty] private string _saveButtonText = "";

        public ObservableCollection<string> VariantNames { get; } = new();
        public ObservableCollection<string> PlatformNames { get; } = new();
        public ObservableCollection<SaleFeeToggle> FeeToggles { get; } = new();

        [ObservableProperty] private string? _selectedVariantName;
        [ObservableProperty] private string? _selectedPlatformName;
        [ObservableProperty] private int _calcModeIndex;

        [ObservableProperty] private string _quantityText = "1";
        [ObservableProperty] private string _totalRevenueText = "";
        [ObservableProperty] private string _shipInText = "";
        [ObservableProperty] private string _packagingCostText = "";

        [ObservableProperty] private string _totalCostText = "";
        [ObservableProperty] private string _profitText = "";
        [ObservableProperty] private string _marginText = "";

        [ObservableProperty] private DateTime? _saleDateInput = DateTime.Now;
        [ObservableProperty] private string? _note = "";
        [ObservableProperty] private string? _customerAddress = "";
        [ObservableProperty] private string? _shippingAddress = "";
        [ObservableProperty] private string? _invoiceNotes = "";

        public event EventHandler? OnBook;
        public event EventHandler? OnCancel;

        public SaleEntry? EditingSale { get; private set; }
        /// <summary>Der beim letzten Verbuchen gefüllte Verkauf (bei Bearbeitung derselbe Eintrag).</summary>
        public SaleEntry? SaleData { get; private set; }

        /// <summary>
        /// Production cost of one piece, passed in by Setup and multiplied by the quantity in
        /// Recalculate.
        /// </summary>
        private decimal _singleCost;
        /// <summary>
        /// True while the two-second input hint is on the button, so repeated clicks do not start a
        /// second timer.
        /// </summary>
        private bool _isSaveError;

        /// <summary>
        /// Recalculate writes these even when a field fails to parse, but BookAsync uses them only
        /// after a successful Recalculate.
        /// </summary>
        public int FinalQuantity { get; private set; } = 1;
        public decimal FinalSinglePrice { get; private set; }
        public decimal FinalProfit { get; private set; }
        public decimal ShipIn { get; private set; }
        // Ein Versandfeld: der Kunde zahlt den Versand, der Versand wird an den Versender bezahlt.
        public decimal ShipOut => ShipIn;
        public decimal PackagingCost { get; private set; }
        /// <summary>
        /// Falls back to the current time when the date picker is cleared.
        /// </summary>
        public DateTime SaleDate => SaleDateInput ?? DateTime.Now;

        /// <summary>
        /// Each text setter below triggers Recalculate with partly loaded fields, so the final
        /// Recalculate is the one that matters.
        /// </summary>
        public void Setup(SaleEntry? editSale, decimal singleCost, ProjectData? project, string activeVariantName)
        {
            EditingSale = editSale;
            SaleData = null;
            _singleCost = singleCost;

            VariantNames.Clear();
            foreach (var v in project?.Variants ?? Enumerable.Empty<ProjectVariant>()) VariantNames.Add(v.Name);
            string variant = editSale?.VariantName ?? activeVariantName;
            // Keeps the edited sale's variant selectable even when the project no longer has a
            // variant of that name.
            if (!string.IsNullOrEmpty(variant) && !VariantNames.Contains(variant)) VariantNames.Add(variant);

            PlatformNames.Clear();
            foreach (var p in DataService.CurrentWorkshop?.FeeProfiles ?? Enumerable.Empty<FeeProfile>()) PlatformNames.Add(p.PlatformName);
            // The same applies to a platform missing from the current fee profiles.
            if (editSale != null && !string.IsNullOrEmpty(editSale.Platform) && !PlatformNames.Contains(editSale.Platform)) PlatformNames.Add(editSale.Platform);

            SelectedVariantName = variant;
            // A new sale preselects the first platform, or null when no fee profiles exist.
            SelectedPlatformName = editSale?.Platform ?? PlatformNames.FirstOrDefault();
            // Called explicitly because assigning an unchanged platform name does not fire
            // OnSelectedPlatformNameChanged.
            BuildFeeToggles();

            CalcModeIndex = editSale?.CalcMode ?? 0;
            QuantityText = (editSale?.QuantitySold ?? 1).ToString();
            // Mode 1 shows the stored unit price. Mode 0 rebuilds the total: a price of 10,
            // quantity 2 and shipping 4.90 give "24.90", formatted in the current culture, which
            // TryParseMoney reads back.
            TotalRevenueText = editSale == null ? ""
                : (CalcModeIndex == 1 ? editSale.SoldPrice : editSale.SoldPrice * editSale.QuantitySold + editSale.ShippingRevenue).ToString("0.00");
            ShipInText = editSale == null ? "" : editSale.ShippingRevenue.ToString("0.00");
            PackagingCostText = editSale == null ? "" : editSale.PackagingCost.ToString("0.00");
            SaleDateInput = editSale?.Date ?? DateTime.Now;
            Note = editSale?.Note ?? "";
            CustomerAddress = editSale?.CustomerAddress ?? "";
            ShippingAddress = editSale?.ShippingAddress ?? "";
            InvoiceNotes = editSale?.InvoiceNotes ?? "";

            SaveButtonText = editSale == null ? GetRes("Str_Dialog_Sale_BtnBook", "💰 Verbuchen") : GetRes("Str_Global_SaveIcon", "💾 Speichern");
            Recalculate();
        }

        /// <summary>
        /// Rebuilding resets every checkbox to its fee's default selection.
        /// </summary>
        partial void OnSelectedPlatformNameChanged(string? value) => BuildFeeToggles();
        partial void OnCalcModeIndexChanged(int value) => Recalculate();
        partial void OnQuantityTextChanged(string value) => Recalculate();
        partial void OnTotalRevenueTextChanged(string value) => Recalculate();
        partial void OnShipInTextChanged(string value) => Recalculate();
        partial void OnPackagingCostTextChanged(string value) => Recalculate();

        private void BuildFeeToggles()
        {
            FeeToggles.Clear();
            var profile = DataService.CurrentWorkshop?.FeeProfiles.FirstOrDefault(p => p.PlatformName == SelectedPlatformName);
            foreach (var fee in profile?.Fees ?? Enumerable.Empty<FeeItem>())
            {
                var toggle = new SaleFeeToggle(fee);
                // Only IsSelected triggers a recalculation. Recalculate itself sets AmountText,
                // which would otherwise loop.
                toggle.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(SaleFeeToggle.IsSelected)) Recalculate(); };
                FeeToggles.Add(toggle);
            }
            Recalculate();
        }

        /// <summary>Gebühr eines Postens: (Basis × Prozent + Fix), mit AddVat zzgl. Umsatzsteuer.</summary>
        public static decimal CalculateFee(FeeItem fee, decimal baseAmount)
        {
            // Example: base 42.40 at 6.5 % plus 0.35 gives 3.106. With AddVat that becomes
            // 3.69614, rounded to 3.70. Math.Round rounds midpoints to even, e.g. 0.125 becomes
            // 0.12.
            decimal amount = baseAmount * fee.Percent / 100m + fee.Fixed;
            return Math.Round(fee.AddVat ? amount * (1 + VatRate) : amount, 2);
        }

        /// <summary>
        /// Liest die Eingaben und rechnet Gebühren, Gewinn und Marge neu. Gibt false zurück, wenn
        /// ein Feld keine Zahl ist.
        /// </summary>
        private bool Recalculate()
        {
            // Each failed parse clears valid but the computation continues. An unparsed quantity
            // leaves 0, which is clamped to 1 so the division by qty below never sees 0.
            bool valid = int.TryParse(QuantityText?.Trim(), out int qty) && qty >= 1;
            valid &= TryParseMoney(TotalRevenueText, out decimal revenueInput);
            valid &= TryParseMoney(ShipInText, out decimal shipping);
            valid &= TryParseMoney(PackagingCostText, out decimal packaging);
            if (qty < 1) qty = 1;

            // Modus 1: Stückpreis; sonst zahlt der Kunde den Gesamtbetrag inkl. Versand
            decimal total = CalcModeIndex == 1 ? revenueInput * qty + shipping : revenueInput;
            decimal productionCost = _singleCost * qty;
            TotalCostText = productionCost.ToString("C");

            decimal fees = 0m;
            foreach (var toggle in FeeToggles)
            {
                // Fees are based on the total including shipping. Every toggle shows its amount,
                // but only selected fees are summed.
                decimal fee = CalculateFee(toggle.Fee, total);
                toggle.AmountText = "-" + fee.ToString("C");
                if (toggle.IsSelected) fees += fee;
            }

            FinalQuantity = qty;
            ShipIn = shipping;
            PackagingCost = packaging;
            // Example: (34.90 − 4.90) / 3 = 10 per piece. Totals that do not divide evenly leave a
            // long decimal fraction.
            FinalSinglePrice = (total - shipping) / qty;
            // Example: 34.90 − 3.70 fees − 4.90 shipping − 1.00 packaging − 3 × 5 production cost
            // = 10.30. The margin is then 10.30 / 34.90 × 100 ≈ 29.5 %.
            FinalProfit = total - fees - ShipOut - packaging - productionCost;

            if (!valid)
            {
                ProfitText = "–";
                MarginText = GetRes("Str_Dialog_Sale_InvalidNumber", "Ungültige Zahl");
                return false;
            }
            ProfitText = FinalProfit.ToString("C");
            // A zero total shows a 0 % margin instead of dividing by zero.
            MarginText = total != 0
                ? string.Format(GetRes("Str_Dialog_Sale_MarginFmt", "Marge: {0:0.0} %"), FinalProfit / total * 100m)
                : string.Format(GetRes("Str_Dialog_Sale_MarginFmt", "Marge: {0:0.0} %"), 0m);
            return true;
        }

        /// <summary>Leer zählt als 0; "12,50", "12.50" und "1.234,50" werden gelesen, Text nicht.</summary>
        public static bool TryParseMoney(string? text, out decimal value)
        {
            value = 0m;
            string clean = (text ?? "").Replace(CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol, "").Replace("€", "").Trim();
            if (clean.Length == 0) return true;
            // When both separators appear, dots are taken as thousands separators: "1.234,50"
            // becomes "1234,50" and then 1234.50.
            if (clean.Contains(',') && clean.Contains('.')) clean = clean.Replace(".", "");
            clean = clean.Replace(',', '.');
            // Only a leading sign and one decimal point are allowed, so negative amounts parse but
            // spaces or letters do not.
            return decimal.TryParse(clean, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task BookAsync()
        {
            // Recalculating first makes the stored values match the current text even if no change
            // handler ran since.
            if (!Recalculate())
            {
                if (_isSaveError) return;
                // Eine Nicht-Zahl wird abgelehnt: der Knopf zeigt 2 s lang den Hinweis.
                _isSaveError = true;
                string oldText = SaveButtonText;
                SaveButtonText = GetRes("Str_Global_CheckInputs", "Angaben prüfen!");
                await System.Threading.Tasks.Task.Delay(2000);
                SaveButtonText = oldText;
                _isSaveError = false;
                return;
            }

            // Beim Bearbeiten wird der vorhandene Eintrag geändert, sonst ein neuer angelegt.
            var sale = EditingSale ?? new SaleEntry();
            // A null selection keeps the value already on the sale, or the SaleEntry default for a
            // new one.
            sale.VariantName = SelectedVariantName ?? sale.VariantName;
            sale.Platform = SelectedPlatformName ?? sale.Platform;
            sale.Date = SaleDate;
            sale.QuantitySold = FinalQuantity;
            sale.SoldPrice = FinalSinglePrice;
            sale.Profit = FinalProfit;
            sale.ShippingRevenue = ShipIn;
            sale.ShippingCost = ShipOut;
            sale.PackagingCost = PackagingCost;
            sale.Note = Note ?? "";
            sale.CustomerAddress = CustomerAddress ?? "";
            sale.ShippingAddress = ShippingAddress ?? "";
            sale.InvoiceNotes = InvoiceNotes ?? "";
            sale.CalcMode = CalcModeIndex;
            // SaleData is set before OnBook fires, so handlers can read the booked entry.
            SaleData = sale;

            OnBook?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        private void Cancel()
        {
            OnCancel?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the resource's text, or the fallback when no application is running or the
        /// lookup gives null.
        /// </summary>
        internal static string GetRes(string key, string fallback)
            => Avalonia.Application.Current?.Resources[key]?.ToString() ?? fallback;
    }

    /// <summary>Eine Plattformgebühr im Verkaufsdialog, an- oder abwählbar.</summary>
    public partial class SaleFeeToggle : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public FeeItem Fee { get; }

        [ObservableProperty] private bool _isSelected;
        [ObservableProperty] private string _amountText = "";

        public SaleFeeToggle(FeeItem fee)
        {
            Fee = fee;
            // Setting the backing field fires no change notification, and the recalculation
            // handler is attached only after construction.
            _isSelected = fee.IsDefaultSelected;
        }

        public string DisplayText
        {
            get
            {
                // Example: percent 6.5, fixed 0.35 and AddVat give "Name (6.5 % + 0.35 in currency
                // format + USt.)", with the resource text replacing "+ USt." where present.
                string text = $"{Fee.Name} ({Fee.Percent:0.##} %";
                if (Fee.Fixed != 0) text += $" + {Fee.Fixed:C}";
                return text + (Fee.AddVat ? $" {DialogSaleViewModel.GetRes("Str_Settings_Fees_ColVat", "+ USt.")})" : ")");
            }
        }
    }
}
