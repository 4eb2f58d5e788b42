using System;
using System.Globalization;
using System.Xml.Serialization;

namespace MakersApp;

/// <summary>
/// Shape category of a material. The dialog maps it to the UI index Plate 0, Profile 1, Part 2,
/// Fluid 3 (volume) / 4 (mass); Template is a catalogue folder or own template.
/// </summary>
public enum MaterialCategory
{
    Plate,
    Profile,
    Part,
    Fluid,
    Template
}

public enum MaterialShape { Part, Plate, Profile, Fluid }

public enum MaterialFamily { Other }

/// <summary>
/// Decides which optional controls a material of a family and shape shows.
/// </summary>
public class MaterialDisplayMatrix
{
    private readonly MaterialShape _shape;

    public MaterialDisplayMatrix(MaterialFamily family, MaterialShape shape)
    {
        _shape = shape;
    }

    // Abweichende Lagergröße gibt es nur bei Zuschnitt-Material (Platten, Stangen)
    public bool IsDeviationCheckboxVisible() => _shape == MaterialShape.Plate || _shape == MaterialShape.Profile;
}

/// <summary>
/// Material in the workshop inventory. ContentInput is the content per package as typed
/// ("3500*2500" for sheets, in the base unit mm², mm, ml, g or pieces); UsableContent is the same
/// value as a number. InStock counts packages in Unit.
/// </summary>
public class GlobalMaterial : ObservableObject
{
    private string _name = "";
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }

    private MaterialCategory _category = MaterialCategory.Part;
    public MaterialCategory Category { get => _category; set { _category = value; OnPropertyChanged(); OnPropertyChanged(nameof(CategoryDisplay)); } }

    private string _contentInput = "1";
    public string ContentInput
    {
        get => _contentInput;
        set { _contentInput = value; OnPropertyChanged(); OnPropertyChanged(nameof(UsableContent)); OnPropertyChanged(nameof(ReadablePriceInfo)); }
    }

    /// <summary>Content per package as a number; writing it replaces the typed content.</summary>
    [XmlIgnore]
    public decimal UsableContent
    {
        get => UnitSystem.ParseMath(ContentInput);
        set => ContentInput = value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    private string _unit = "Stk";
    public string Unit { get => _unit; set { _unit = value; OnPropertyChanged(); OnPropertyChanged(nameof(ReadableStock)); } }

    private decimal _packagePrice;
    public decimal PackagePrice { get => _packagePrice; set { _packagePrice = value; OnPropertyChanged(); OnPropertyChanged(nameof(ReadablePriceInfo)); } }

    private decimal _inStock;
    public decimal InStock { get => _inStock; set { _inStock = value; OnPropertyChanged(); OnPropertyChanged(nameof(ReadableStock)); } }

    [XmlIgnore]
    public string CategoryDisplay => Category switch
    {
        MaterialCategory.Plate => Res("Str_Mat_Cat_Plate", "Platte"),
        MaterialCategory.Profile => Res("Str_Mat_Cat_Profile", "Profil"),
        MaterialCategory.Fluid => Res("Str_Mat_Cat_Fluid", "Flüssigkeit"),
        _ => Res("Str_Mat_Cat_Part", "Bauteil")
    };

    [XmlIgnore] public string ReadableStock => $"{InStock:0.##} {Unit}";

    /// <summary>Package price per content, e.g. "12,50 € / 8750000 mm²".</summary>
    [XmlIgnore] public string ReadablePriceInfo => $"{PackagePrice:C} / {ContentInput} {BaseUnit(Category)}";

    internal static string BaseUnit(MaterialCategory cat) => cat switch
    {
        MaterialCategory.Plate => Core.UnitEngine.CurrentSystem == Core.UnitEngine.UnitSystemType.Imperial ? "in²" : "mm²",
        MaterialCategory.Profile => Core.UnitEngine.CurrentSystem == Core.UnitEngine.UnitSystemType.Imperial ? "in" : "mm",
        MaterialCategory.Fluid => "",
        _ => Res("Str_Global_Pieces", "Stk")
    };

    internal static string Res(string key, string fallback) => Avalonia.Application.Current?.Resources[key]?.ToString() ?? fallback;
}

/// <summary>
/// One material row of a project variant. Usage per piece is UsageDim1 × UsageDim2 (sheets),
/// UsageDim1 (bars, fluids) or one piece (parts); ContentInput is the package content in the same
/// base unit and BasePriceFromInventory the package price. Yield pieces come from the used amount.
/// </summary>
public class MaterialPosition : ObservableObject
{
    private string _name = "";
    public string Name { get => _name; set { _name = value; Changed(); } }

    private string _projectDesignation = "";
    public string ProjectDesignation { get => _projectDesignation; set { _projectDesignation = value; Changed(); } }

    private string _quantityInput = "1";
    public string QuantityInput { get => _quantityInput; set { _quantityInput = value; OnPropertyChanged(); } }

    private decimal _quantity = 1m;
    public decimal Quantity { get => _quantity; set { _quantity = value; Changed(); } }

    private string _unit = "Stk";
    public string Unit { get => _unit; set { _unit = value; Changed(); } }

    private decimal _basePriceFromInventory;
    public decimal BasePriceFromInventory { get => _basePriceFromInventory; set { _basePriceFromInventory = value; Changed(); } }

    private decimal _yield = 1m;
    public decimal Yield { get => _yield; set { _yield = value; Changed(); } }

    private string _linkedGlobalMaterialName = "";
    public string LinkedGlobalMaterialName { get => _linkedGlobalMaterialName; set { _linkedGlobalMaterialName = value; Changed(); } }

    private MaterialCategory _category = MaterialCategory.Part;
    public MaterialCategory Category { get => _category; set { _category = value; Changed(); } }

    private decimal _contentInput = 1m;
    public decimal ContentInput { get => _contentInput; set { _contentInput = value; Changed(); } }

    public decimal OriginalContentInput { get; set; }
    public decimal OriginalPackagePrice { get; set; }
    public decimal OriginalStockCount { get; set; }

    // 0 = Werkstattlager / Standard; 1 = Neukauf
    public int SourceMode { get; set; }
    public int PriceModeIndex { get; set; }

    // 0 = anteilig (Fläche/Länge), 1 = ganze Platten/Stangen
    private int _cutStrategy;
    public int CutStrategy { get => _cutStrategy; set { _cutStrategy = value; Changed(); } }

    public bool HasDeviatingStock { get; set; }

    private string _linkGroupColor = "Transparent";
    public string LinkGroupColor { get => _linkGroupColor; set { _linkGroupColor = value; OnPropertyChanged(); } }

    // Eingaben des Dialogs (für erneutes Bearbeiten)
    private string _usageDim1 = "";
    public string UsageDim1 { get => _usageDim1; set { _usageDim1 = value; Changed(); } }
    private string _usageDim2 = "";
    public string UsageDim2 { get => _usageDim2; set { _usageDim2 = value; Changed(); } }
    public string StockDim1 { get; set; } = "";
    public string StockDim2 { get; set; } = "";

    /// <summary>Stored deduction from workshop stock (packages) at save time.</summary>
    public decimal StockDeduction { get; set; }

    // Verschnitt-Faktor (1 = kein Verschnitt)
    public decimal DeductionFactor { get; set; } = 1m;

    public bool IsDeductedAsPrototype { get; set; }

    /// <summary>Used amount in the base unit for all Quantity pieces.</summary>
    [XmlIgnore]
    public decimal TotalUsage
    {
        get
        {
            decimal d1 = UnitSystem.ParseMath(UsageDim1), d2 = UnitSystem.ParseMath(UsageDim2);
            decimal perPiece = Category switch
            {
                MaterialCategory.Plate => d1 * d2,
                MaterialCategory.Profile or MaterialCategory.Fluid => d1,
                _ => 1m
            };
            return perPiece * Quantity;
        }
    }

    /// <summary>Packages used with the given content per package; whole packages for CutStrategy 1.</summary>
    public decimal PackagesUsed(decimal contentPerPackage)
    {
        if (contentPerPackage <= 0) return 0m;
        decimal packs = TotalUsage * DeductionFactor / contentPerPackage;
        return CutStrategy == 1 ? Math.Ceiling(packs) : packs;
    }

    /// <summary>Deduction in gm.Unit computed from the workshop's current content.</summary>
    public decimal GetGlobalStockDeduction(GlobalMaterial gm) => PackagesUsed(gm?.UsableContent ?? ContentInput);

    [XmlIgnore]
    public decimal TotalRowCost
    {
        get
        {
            decimal y = Yield > 0 ? Yield : 1m;
            return Math.Round(PackagesUsed(ContentInput) * BasePriceFromInventory / y, 2);
        }
    }

    [XmlIgnore] public string PrimaryDisplay => string.IsNullOrEmpty(ProjectDesignation) ? Name : ProjectDesignation;
    [XmlIgnore] public string SecondaryDisplay => string.IsNullOrEmpty(ProjectDesignation) ? "" : Name;

    [XmlIgnore]
    public string ReadableUsage
    {
        get
        {
            string len = GlobalMaterial.BaseUnit(MaterialCategory.Profile);
            return Category switch
            {
                MaterialCategory.Plate => $"{Quantity:0.##} × {UsageDim1}×{UsageDim2} {len}",
                MaterialCategory.Profile => $"{Quantity:0.##} × {UsageDim1} {len}",
                MaterialCategory.Fluid => $"{UsageDim1} {Unit}",
                _ => $"{Quantity:0.##} {Unit}"
            };
        }
    }

    [XmlIgnore] public string YieldDisplay => Yield > 1 ? $"→ {Yield:0.##} {GlobalMaterial.Res("Str_Global_Pieces", "Stk")}" : "";

    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string name = null)
    {
        OnPropertyChanged(name);
        OnPropertyChanged(nameof(TotalRowCost));
        OnPropertyChanged(nameof(PrimaryDisplay));
        OnPropertyChanged(nameof(SecondaryDisplay));
        OnPropertyChanged(nameof(ReadableUsage));
        OnPropertyChanged(nameof(YieldDisplay));
    }
}
