/*
 * Describes a machine by power draw, electricity price, purchase and receipt data, and computes
 * the electricity cost of running it for a given number of minutes. Scalar properties notify
 * bindings when set. LinkedMachineNames notifies only when the whole list is replaced, not when
 * names are added or removed.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace MakersApp;

public class Machine : ObservableObject
{
    private string _name = "Neue Maschine";
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }

    private int _powerWatts = 500;
    public int PowerWatts { get => _powerWatts; set { _powerWatts = value; OnPropertyChanged(); } }

    private decimal _electricityPrice = 0.35m; // Default AverageKwh
    public decimal ElectricityPrice { get => _electricityPrice; set { _electricityPrice = value; OnPropertyChanged(); } }

    private decimal _acquisitionCost = 0m;
    public decimal AcquisitionCost { get => _acquisitionCost; set { _acquisitionCost = value; OnPropertyChanged(); } }

    private DateTime _buyDate = DateTime.Now;
    public DateTime BuyDate { get => _buyDate; set { _buyDate = value; OnPropertyChanged(); } }

    private string _receiptNumber = "";
    public string ReceiptNumber { get => _receiptNumber; set { _receiptNumber = value; OnPropertyChanged(); } }
    
    private string _receiptPath = "";
    public string ReceiptPath { get => _receiptPath; set { _receiptPath = value; OnPropertyChanged(); } }

    // Referenzen (optional verknüpfen) mit anderen Maschinen vom gleichen Typ
    private List<string> _linkedMachineNames = new();
    public List<string> LinkedMachineNames { get => _linkedMachineNames; set { _linkedMachineNames = value; OnPropertyChanged(); } }

    /// <summary>
    /// Converts watts to kilowatts and minutes to hours, multiplies by the price per kWh and rounds
    /// to four decimals with Math.Round's default banker's rounding; e.g. 500 W for 30 min at 0.35
    /// gives 0.5 × 0.5 × 0.35 = 0.0875.
    /// </summary>
    public decimal CalculateCost(int minutes)
    {
        // Zero or negative minutes cost nothing rather than a negative amount.
        if (minutes <= 0) return 0;
        decimal hours = minutes / 60m;
        return Math.Round(PowerWatts / 1000m * hours * ElectricityPrice, 4);
    }
    
    /// <summary>
    /// Auto-property: replacing the collection raises no PropertyChanged, though item changes raise
    /// CollectionChanged.
    /// </summary>
    public ObservableCollection<string> SupportedIcons { get; set; } = new();
    
    
}
