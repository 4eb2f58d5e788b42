/*
 * Models a project for XML persistence and binding. A ProjectData owns its variants, and each
 * variant owns its materials and work steps. The project-level Materials, WorkSteps, tile, price
 * and labor members read through to the first variant. Members marked XmlIgnore are derived or
 * editor-only and are not written by XmlSerializer, while the Legacy members keep the old
 * top-level element names. CaptureTiles copies a variant's current materials and steps into
 * simplified tiles, which stay unchanged by later edits until it runs again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Serialization;

namespace MakersApp;

public class ProjectVariant : ObservableObject
{
    /// <summary>
    /// New GUID string per instance; ProjectData.LastActiveVariantId refers to a variant by this
    /// value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    [XmlIgnore] public string VariantId => Id;
    
    private string _name = "Original";
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
    
    private string _desiredPrice = "0";
    public string DesiredPrice { get => _desiredPrice; set { _desiredPrice = value; OnPropertyChanged(); } }
    
    private bool _includeLaborCosts = true;
    public bool IncludeLaborCosts { get => _includeLaborCosts; set { _includeLaborCosts = value; OnPropertyChanged(); } }
    
    public ObservableCollection<MaterialPosition> Materials { get; set; } = new();
    public ObservableCollection<WorkStep> WorkSteps { get; set; } = new();

    // Vom Editor berechneter Verkaufspreis in ganzen Euro
    private int _finalCalculatedPrice;
    /// <summary>
    /// Not serialized, so it starts at 0 after loading.
    /// </summary>
    [XmlIgnore] public int FinalCalculatedPrice { get => _finalCalculatedPrice; set { _finalCalculatedPrice = value; OnPropertyChanged(); } }

    // Kacheln des Designers: vereinfachte Abbilder der Materialien und Arbeitsschritte
    [XmlIgnore] public ObservableCollection<MaterialTile> MaterialTiles { get; } = new();
    /// <summary>
    /// Get-only and not serialized; only CaptureTiles fills these.
    /// </summary>
    [XmlIgnore] public ObservableCollection<WorkStepTile> WorkStepTiles { get; } = new();

    // Von den Arbeitsschritten verbrauchte Materialien; die Handler-Tabelle liest der Editor per Reflection
    [XmlIgnore] public ObservableCollection<MaterialPosition> ExpandedWorkStepMaterialsCache { get; set; } = new();
    /// <summary>
    /// Get-only and never replaced, unlike the settable cache above; RefreshMaterialComponentsCache
    /// raises PropertyChanged for it.
    /// </summary>
    [XmlIgnore] public ObservableCollection<MaterialPosition> ExpandedWorkStepMaterials { get; } = new();
    /// <summary>
    /// Keyed by handler, so each handler maps to exactly one source collection; as a private field
    /// it is not serialized.
    /// </summary>
    private readonly Dictionary<NotifyCollectionChangedEventHandler, INotifyCollectionChanged> workStepMaterialHandlers = new();

    /// <summary>Hält den Stand des Designers als Kacheln fest (Name, Menge, Einheit; Schritte mit Maschine und Materialien).</summary>
    public void CaptureTiles(IEnumerable<Machine> machinePool)
    {
        // Both tile lists are cleared first, so repeated calls replace the tiles instead of
        // appending to them.
        MaterialTiles.Clear();
        // Values are copied, so later edits to Materials do not reach these tiles until
        // CaptureTiles runs again.
        foreach (var m in Materials) MaterialTiles.Add(new MaterialTile { Name = m.Name, Quantity = m.Quantity, Unit = m.Unit });
        WorkStepTiles.Clear();
        foreach (var ws in WorkSteps)
        {
            // Uses the step's first MachineNames entry, else MachineName, and takes the first pool
            // machine with exactly that name; the result is null when the pool is null or nothing
            // matches. MachineNames itself must not be null.
            var tile = new WorkStepTile { Description = ws.Description, Minutes = ws.Minutes, Machine = machinePool?.FirstOrDefault(x => x.Name == (ws.MachineNames.FirstOrDefault() ?? ws.MachineName)) };
            // Used materials keep only the global material name and put the step's amount in
            // QuantityInput, leaving Quantity and Unit at their defaults.
            foreach (var used in ws.UsedMaterials) tile.UsedMaterials.Add(new MaterialTile { Name = used.GlobalMaterialName, QuantityInput = used.Quantity });
            WorkStepTiles.Add(tile);
        }
    }

    /// <summary>
    /// These three raise PropertyChanged without changing the member, so bindings re-read it after
    /// its contents or dependencies changed.
    /// </summary>
    public void RefreshMaterialComponentsCache() => OnPropertyChanged(nameof(ExpandedWorkStepMaterials));
    public void RefreshCost() => OnPropertyChanged(nameof(Materials));
    public void NotifyTotalsChanged() => OnPropertyChanged(nameof(FinalCalculatedPrice));
}

/// <summary>Kachel einer Materialposition: Name, Menge, Einheit (QuantityInput: verbrauchte Menge im Arbeitsschritt).</summary>
public class MaterialTile
{
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = "";
    public decimal QuantityInput { get; set; }
}

/// <summary>Kachel eines Arbeitsschritts mit Maschine und verbrauchten Materialien.</summary>
public class WorkStepTile
{
    public string Description { get; set; } = "";
    public int Minutes { get; set; }
    public Machine Machine { get; set; }
    public ObservableCollection<MaterialTile> UsedMaterials { get; } = new();
}

public class ProjectData : ObservableObject
{
    /// <summary>
    /// New GUID string per instance; a loaded file replaces it through the setter.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    // Zuletzt geöffnet oder gespeichert (Sortierung "LastUsed")
    private DateTime _lastUsedAt = DateTime.MinValue;
    /// <summary>
    /// MinValue marks a project that was never opened or saved, and it sorts before every real
    /// timestamp.
    /// </summary>
    public DateTime LastUsedAt { get => _lastUsedAt; set { _lastUsedAt = value; OnPropertyChanged(); } }

    private string _projectName = "Unbenannt";
    public string ProjectName { get => _projectName; set { _projectName = value; OnPropertyChanged(); } }

    private DateTime _createdAt = DateTime.Now;
    public DateTime CreatedAt { get => _createdAt; set { _createdAt = value; OnPropertyChanged(); } }
    
    private bool _useCustomHourlyWage = false;
    public bool UseCustomHourlyWage { get => _useCustomHourlyWage; set { _useCustomHourlyWage = value; OnPropertyChanged(); } }

    private decimal _customHourlyWage = 30m;
    /// <summary>
    /// Default 30; stored independently of UseCustomHourlyWage.
    /// </summary>
    public decimal CustomHourlyWage { get => _customHourlyWage; set { _customHourlyWage = value; OnPropertyChanged(); } }
    
    private string _notes = "";
    public string Notes { get => _notes; set { _notes = value; OnPropertyChanged(); } }

    // Auftrag / Kunde aus den Projekteinstellungen
    public string OrderNumber { get; set; } = "";
    public string DetailedAddress { get; set; } = "";

    // Prototyp: Material wird direkt aus dem Werkstattbestand genommen
    public bool IsPrototype { get; set; }

    // Zuletzt im Editor aktive Variante (ProjectVariant.Id)
    public string LastActiveVariantId { get; set; } = "";

    private string _status = "Idee";
    public string Status 
    { 
        get => _status; 
        set 
        {
            // Exact string comparison; null or any other value is stored unchanged, and
            // PropertyChanged fires in both branches.
            if (value == "Avalonia.Controls.ComboBoxItem")
            {
                _status = "Idee"; // A ComboBoxItem bound into the string falls back to the default status
            }
            else
            {
                _status = value; 
            }
            OnPropertyChanged(); 
        }
    }
    
    // Verkäufe des Projekts
    public ObservableCollection<SaleEntry> Sales { get; set; } = new();

    private ObservableCollection<ProjectVariant> _variants = new();
    /// <summary>
    /// Replacing the collection notifies only Variants; the members derived from it below raise
    /// nothing of their own.
    /// </summary>
    public ObservableCollection<ProjectVariant> Variants 
    { 
        get => _variants; 
        set { _variants = value; OnPropertyChanged(); } 
    }

    /// <summary>
    /// With no variant, each call returns a new empty collection, so items added to it are lost.
    /// </summary>
    [XmlIgnore] public ObservableCollection<MaterialPosition> Materials => Variants.FirstOrDefault()?.Materials ?? new ObservableCollection<MaterialPosition>();
    [XmlIgnore] public ObservableCollection<WorkStep> WorkSteps => Variants.FirstOrDefault()?.WorkSteps ?? new ObservableCollection<WorkStep>();
    [XmlIgnore] public ObservableCollection<MaterialTile> MaterialTiles => Variants.FirstOrDefault()?.MaterialTiles ?? new ObservableCollection<MaterialTile>();
    [XmlIgnore] public ObservableCollection<WorkStepTile> WorkStepTiles => Variants.FirstOrDefault()?.WorkStepTiles ?? new ObservableCollection<WorkStepTile>();

    /// <summary>
    /// Counts the variants beyond the first: 3 variants give 2, while 0 or 1 give 0.
    /// </summary>
    [XmlIgnore]
    public int AdditionalVariantsCount => Variants.Count > 1 ? Variants.Count - 1 : 0;
    [XmlIgnore]
    public bool HasAdditionalVariants => AdditionalVariantsCount > 0;
    /// <summary>
    /// Appends "n" unless the count is 1: 1 gives "+ 1 weitere Variante", 2 gives "+ 2 weitere
    /// Varianten".
    /// </summary>
    [XmlIgnore]
    public string AdditionalVariantsText => $"+ {AdditionalVariantsCount} weitere Variante{(AdditionalVariantsCount != 1 ? "n" : "")}";

    // --- BRIDGE TO UI (So you don't break the other XAML Binding references) ---
    [XmlIgnore] public string DesiredPrice => Variants.FirstOrDefault()?.DesiredPrice ?? "0";
    /// <summary>
    /// Without a variant this reads false, although a new variant and the legacy field both default
    /// to true.
    /// </summary>
    [XmlIgnore] public bool IncludeLaborCosts => Variants.FirstOrDefault()?.IncludeLaborCosts ?? false;

    // --- BACKWARDS COMPATIBILITY FOR OLD XML FILES ---
    [XmlElement("DesiredPrice")] public string LegacyDesiredPrice { get; set; } = "0";
    /// <summary>
    /// These take the element names that the XmlIgnore bridge members use for other data, so no
    /// name clash arises. As public read-write members, they are also written on every save.
    /// </summary>
    [XmlElement("IncludeLaborCosts")] public bool LegacyIncludeLaborCosts { get; set; } = true;
    [XmlArray("Materials")] public ObservableCollection<MaterialPosition> LegacyMaterials { get; set; } = new();
    [XmlArray("WorkSteps")] public ObservableCollection<WorkStep> LegacyWorkSteps { get; set; } = new();
}
