/*
 * Backs the settings screen by binding directly to the shared AppSettings and its company profile.
 * The constructor subscribes to both objects' PropertyChanged. Changes to culture, theme, unit
 * system or logo are applied at once, and the settings are saved after every change. Fee profiles
 * belong to the current workshop, and each add or delete saves the workshop. Dispose removes the
 * handlers and saves the workshop again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using MakersApp.Core;

namespace MakersApp.ViewModels
{
    /// <summary>
    /// DataContext of the settings screen. Checkboxes and text boxes bind straight to
    /// <see cref="Settings"/> and <see cref="Company"/>; every change is saved at once and applied
    /// where it is read (culture, theme, unit system, logo).
    /// </summary>
    public partial class SettingsViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
    {
        /// <summary>
        /// Read once when the view model is constructed.
        /// </summary>
        public AppSettings Settings { get; } = DataService.CurrentSettings;
        public CompanyProfile Company { get; }

        public List<CurrencyInfo> Currencies => CurrencyManager.AvailableCurrencies;
        public IEnumerable<LanguageInfo> Languages => LanguageManager.AvailableLanguages;

        // Plattform-Gebühren liegen in der Werkstatt, nicht in den Einstellungen
        public ObservableCollection<FeeProfile> FeeProfiles => DataService.CurrentWorkshop.FeeProfiles;

        /// <summary>
        /// The first fee profile, or null when the workshop has none.
        /// </summary>
        [ObservableProperty] private FeeProfile _selectedProfile;

        public SettingsViewModel()
        {
            // Company is assigned before the handlers are added. Dispose removes both handlers
            // again.
            Company = Settings.CompanyProfile;
            SelectedProfile = FeeProfiles.FirstOrDefault();
            Settings.PropertyChanged += OnSettingChanged;
            Company.PropertyChanged += OnCompanyChanged;
        }

        public CurrencyInfo SelectedCurrency
        {
            // Maps the stored symbol back to its entry. The setter ignores null, so clearing a
            // list selection does not erase the setting.
            get => CurrencyManager.GetBySymbol(Settings.Currency);
            set { if (value != null) Settings.Currency = value.Symbol; }
        }

        public LanguageInfo SelectedLanguage
        {
            // Falls back to "de" while no language is stored.
            get => LanguageManager.GetByCode(Settings.Language ?? "de");
            set { if (value != null) Settings.Language = value.Code; }
        }

        /// <summary>0 = metrisch, 1 = imperial (Reihenfolge von UnitEngine.UnitSystemType).</summary>
        public int UnitSystemIndex
        {
            get => (int)Settings.UnitSystem;
            // Negative values, such as -1 for a combo box with no selection, are ignored.
            set { if (value >= 0) Settings.UnitSystem = (UnitEngine.UnitSystemType)value; }
        }

        private void OnSettingChanged(object sender, PropertyChangedEventArgs e)
        {
            // Application and window are looked up on each change, and either may be null.
            var app = Application.Current as App;
            var mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;
            switch (e.PropertyName)
            {
                case nameof(AppSettings.Currency):
                case nameof(AppSettings.Language):
                    // MainWindow listens for "Currency" itself and redraws the logo
                    app?.ApplyCulture(Settings.Language ?? "de", Settings.Currency ?? "€");
                    break;
                case nameof(AppSettings.IsDarkMode):
                    app?.ApplyTheme(Settings.IsDarkMode);
                    // The title bar is changed only when a desktop main window exists.
                    if (mainWindow != null) App.ApplyDarkTitleBar(mainWindow, Settings.IsDarkMode);
                    break;
                case nameof(AppSettings.UnitSystem):
                    // Sets the global system that other code, such as the material dialog
                    // defaults, reads.
                    UnitEngine.CurrentSystem = Settings.UnitSystem;
                    break;
                case nameof(AppSettings.UseRainbowLogo):
                    mainWindow?.UpdateLogoTextPublic();
                    break;
            }
            // Runs for every property, including those without a case above.
            DataService.SaveSettings();
        }

        private void OnCompanyChanged(object sender, PropertyChangedEventArgs e) => DataService.SaveSettings();

        public void AddPlatform()
        {
            // The new platform is selected at once so its fees can be edited.
            var profile = new FeeProfile { PlatformName = GetResString("Str_Settings_Fees_NewPlatform", "Neue Plattform") };
            FeeProfiles.Add(profile);
            SelectedProfile = profile;
            DataService.SaveWorkshop();
        }

        public void DeletePlatform(FeeProfile profile)
        {
            FeeProfiles.Remove(profile);
            // If the removed profile was selected, the first remaining one is selected, or null
            // when none is left.
            if (SelectedProfile == profile) SelectedProfile = FeeProfiles.FirstOrDefault();
            DataService.SaveWorkshop();
        }

        public void AddFee()
        {
            // Without a selected profile, nothing is added or saved.
            if (SelectedProfile == null) return;
            SelectedProfile.Fees.Add(new FeeItem());
            DataService.SaveWorkshop();
        }

        public void DeleteFee(FeeItem fee)
        {
            // The workshop is saved even when no profile is selected.
            SelectedProfile?.Fees.Remove(fee);
            DataService.SaveWorkshop();
        }

        /// <summary>Beim Verlassen der Ansicht: Abmelden und die bearbeiteten Gebühren speichern.</summary>
        public void Dispose()
        {
            // Dispose must run when the view closes, or the shared settings objects keep calling
            // this instance.
            Settings.PropertyChanged -= OnSettingChanged;
            Company.PropertyChanged -= OnCompanyChanged;
            DataService.SaveWorkshop();
        }

        private static string GetResString(string key, string fallback)
        {
            // Only string resources are used; any other value type gives the fallback.
            if (Application.Current?.Resources.TryGetValue(key, out var v) == true && v is string s)
                return s;
            return fallback;
        }
    }
}
