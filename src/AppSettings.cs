/*
 * Holds the user's settings, which DataService reads from and writes to settings.xml with
 * XmlSerializer; each setter raises PropertyChanged on every assignment, even when the value is
 * unchanged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MakersApp.Core;

namespace MakersApp;

/// <summary>
/// Programmweite Einstellungen (settings.xml). Jede Änderung meldet PropertyChanged, damit
/// z. B. das Logo der Währung sofort folgt.
/// </summary>
public class AppSettings : ObservableObject
{
    /// <summary>
    /// App.ApplyCulture treats any value other than "en" as German.
    /// </summary>
    private string _language = "de";
    public string Language { get => _language; set { _language = value; OnPropertyChanged(); } }

    /// <summary>
    /// App.ApplyCulture puts this into the culture's NumberFormat, so "C"-formatted amounts show
    /// it.
    /// </summary>
    private string _currency = "€";
    public string Currency { get => _currency; set { _currency = value; OnPropertyChanged(); } }

    private bool _isDarkMode;
    public bool IsDarkMode { get => _isDarkMode; set { _isDarkMode = value; OnPropertyChanged(); } }

    private bool _useRainbowLogo;
    public bool UseRainbowLogo { get => _useRainbowLogo; set { _useRainbowLogo = value; OnPropertyChanged(); } }

    private bool _hasSentFirstRunBeacon;
    public bool HasSentFirstRunBeacon { get => _hasSentFirstRunBeacon; set { _hasSentFirstRunBeacon = value; OnPropertyChanged(); } }

    private bool _editorUseListView;
    public bool EditorUseListView { get => _editorUseListView; set { _editorUseListView = value; OnPropertyChanged(); } }

    private bool _editorUseDetailedCurrency;
    public bool EditorUseDetailedCurrency { get => _editorUseDetailedCurrency; set { _editorUseDetailedCurrency = value; OnPropertyChanged(); } }

    private bool _invoicePromptAfterSave = true;
    public bool InvoicePromptAfterSave { get => _invoicePromptAfterSave; set { _invoicePromptAfterSave = value; OnPropertyChanged(); } }

    private bool _showPrintDialog = true;
    public bool ShowPrintDialog { get => _showPrintDialog; set { _showPrintDialog = value; OnPropertyChanged(); } }

    /// <summary>
    /// Copied into UnitEngine.CurrentSystem once at start; BuildCatalogue reads that copy, not this
    /// property.
    /// </summary>
    private UnitEngine.UnitSystemType _unitSystem = UnitEngine.UnitSystemType.Metric;
    public UnitEngine.UnitSystemType UnitSystem { get => _unitSystem; set { _unitSystem = value; OnPropertyChanged(); } }

    /// <summary>Adresse des Dienstes für Lizenz, Updates und Start-Telemetrie (Standard: dieser Rechner).</summary>
    private string _serviceBaseUrl = "http://127.0.0.1:5189/";
    public string ServiceBaseUrl { get => _serviceBaseUrl; set { _serviceBaseUrl = value; OnPropertyChanged(); } }

    /// <summary>
    /// The invoice preview takes the seller name, address and logo path from here.
    /// </summary>
    public CompanyProfile CompanyProfile { get; set; } = new();

    /// <summary>
    /// The machine dialog lists these as icon chips after the standard activities.
    /// </summary>
    public ObservableCollection<LearnedActivity> LearnedActivities { get; set; } = new();

    // Materialkatalog: Favoriten, ausgeblendete Einträge und eigene Vorlagen (PresetEngineV2)
    public List<string> FavoritePresetIds { get; set; } = new();
    /// <summary>
    /// Both lists hold catalogue node IDs, e.g. "CAT:Wood" or a variant ID such as "Pine_Board@18";
    /// PresetEngineV2 toggles entries here, and BuildCatalogue sets IsFavorite and IsHidden from
    /// them.
    /// </summary>
    public List<string> HiddenPresetIds { get; set; } = new();
    /// <summary>
    /// A flat list in which each template or folder carries its folder path; BuildCatalogue
    /// rebuilds the tree from it on each call and uses these same objects as tree nodes.
    /// </summary>
    public List<PresetItem> CustomPresets { get; set; } = new();
}
