/*
 * Holds the workshop-wide collections of machines, material inventory, tools, general investments
 * and fee profiles, and defines the record of a single material purchase.
 */
using System;
using System.Collections.ObjectModel;

namespace MakersApp;

public class WorkshopData : ObservableObject
{
    /// <summary>
    /// All five collections are settable auto-properties, so replacing one raises no
    /// PropertyChanged; only item changes are announced through CollectionChanged.
    /// </summary>
    public ObservableCollection<Machine> MachinePool { get; set; } = new();
    public ObservableCollection<GlobalMaterial> MaterialInventory { get; set; } = new();
    public ObservableCollection<Investment> Tools { get; set; } = new();
    
    // Allgemeine Werkstattinvestitionen
    public ObservableCollection<Investment> GeneralInvestments { get; set; } = new();
    
    // Profile für Makler/Plattform Gebühren
    public ObservableCollection<FeeProfile> FeeProfiles { get; set; } = new();
}

public class MaterialPurchase : ObservableObject
{
    /// <summary>
    /// New GUID string per purchase.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    
    private DateTime _date = DateTime.Now;
    public DateTime Date { get => _date; set { _date = value; OnPropertyChanged(); } }

    private decimal _totalCost = 0m;
    public decimal TotalCost { get => _totalCost; set { _totalCost = value; OnPropertyChanged(); } }
    
    // Wie viel (z.B. 5) dieser Einheiten (z.B. m) wurden damit gekauft?
    private decimal _amountAdded = 1m;
    /// <summary>
    /// Defaults to 1, so a purchase counts as one unit until an amount is entered.
    /// </summary>
    public decimal AmountAdded { get => _amountAdded; set { _amountAdded = value; OnPropertyChanged(); } }

    private string _receiptNumber = "";
    public string ReceiptNumber { get => _receiptNumber; set { _receiptNumber = value; OnPropertyChanged(); } }
    
    private string _receiptPath = "";
    public string ReceiptPath { get => _receiptPath; set { _receiptPath = value; OnPropertyChanged(); } }
}
