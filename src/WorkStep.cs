/*
 * Data classes for a work step and the stock material it uses, each raising a property change on
 * every set, even when the value is the same. MachineNamesDisplay is derived, not stored, and
 * XmlIgnore keeps it out of XML serialization. The constructor makes changes to the machine list
 * refresh that display text.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace MakersApp;

/// <summary>
/// Ein Arbeitsschritt einer Variante: Tätigkeit, Minuten pro Durchlauf, Maschinen, Ausbeute
/// (Stück pro Durchlauf) und Stundensatz. CachedCost und TotalCalculatedMinutes setzt der Editor
/// bei jeder Kalkulation. Ein Schritt mit ParentId hängt an einem anderen Schritt (z. B. eine Pause).
/// </summary>
public class WorkStep : ObservableObject
{
    public WorkStep()
    {
        // Refreshes MachineNamesDisplay whenever names are added or removed. MachineNames is
        // get-only, so this collection is the only one the handler needs to watch.
        MachineNames.CollectionChanged += (s, e) => OnPropertyChanged(nameof(MachineNamesDisplay));
    }

    /// <summary>
    /// Each new instance gets a fresh GUID. Another step's ParentId refers to this value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    private string _description = "";
    public string Description { get => _description; set { _description = value; OnPropertyChanged(); } }

    private int _minutes;
    public int Minutes { get => _minutes; set { _minutes = value; OnPropertyChanged(); } }

    private int _totalCalculatedMinutes;
    public int TotalCalculatedMinutes { get => _totalCalculatedMinutes; set { _totalCalculatedMinutes = value; OnPropertyChanged(); } }

    private string _icon = "⚙️";
    public string Icon { get => _icon; set { _icon = value; OnPropertyChanged(); } }

    public ObservableCollection<string> MachineNames { get; } = new();

    // Altes Einzelfeld; "Keine Maschine" bedeutet: keine
    private string _machineName;
    /// <summary>
    /// Also notifies MachineNamesDisplay, because the display falls back to this field.
    /// </summary>
    public string MachineName { get => _machineName; set { _machineName = value; OnPropertyChanged(); OnPropertyChanged(nameof(MachineNamesDisplay)); } }

    [XmlIgnore]
    public string MachineNamesDisplay => MachineNames.Count > 0 ? string.Join(", ", MachineNames) : (MachineName ?? "");

    private int _yield = 1;
    /// <summary>
    /// Starts at 1.
    /// </summary>
    public int Yield { get => _yield; set { _yield = value; OnPropertyChanged(); } }

    private decimal _manualCostPerHour;
    public decimal ManualCostPerHour { get => _manualCostPerHour; set { _manualCostPerHour = value; OnPropertyChanged(); } }

    private bool _includeLabor = true;
    public bool IncludeLabor { get => _includeLabor; set { _includeLabor = value; OnPropertyChanged(); } }

    private decimal _cachedCost;
    public decimal CachedCost { get => _cachedCost; set { _cachedCost = value; OnPropertyChanged(); } }

    private string _linkedMaterialName;
    public string LinkedMaterialName { get => _linkedMaterialName; set { _linkedMaterialName = value; OnPropertyChanged(); } }

    private string _linkGroupColor = "Transparent";
    public string LinkGroupColor { get => _linkGroupColor; set { _linkGroupColor = value; OnPropertyChanged(); } }

    private string _parentId;
    public string ParentId { get => _parentId; set { _parentId = value; OnPropertyChanged(); } }

    public ObservableCollection<WorkStepMaterial> UsedMaterials { get; set; } = new();
}

/// <summary>Material, das ein Arbeitsschritt verbraucht (Lagermaterial per Name).</summary>
public class WorkStepMaterial : ObservableObject
{
    private string _globalMaterialName = "";
    /// <summary>
    /// Refers to the inventory material by name; Quantity is the amount this step uses.
    /// </summary>
    public string GlobalMaterialName { get => _globalMaterialName; set { _globalMaterialName = value; OnPropertyChanged(); } }

    private decimal _quantity;
    public decimal Quantity { get => _quantity; set { _quantity = value; OnPropertyChanged(); } }
}
