/*
 * Records one workshop purchase or asset with its name, cost, date, category, tax category and
 * receipt details; every property except TaxCategory raises PropertyChanged when set.
 */
using System;

namespace MakersApp;

public class Investment : ObservableObject
{
    private string _name = "Gegenstand";
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }

    private decimal _cost = 0m;
    public decimal Cost { get => _cost; set { _cost = value; OnPropertyChanged(); } }

    /// <summary>
    /// Set to the local date and time when the object is constructed.
    /// </summary>
    private DateTime _date = DateTime.Now;
    public DateTime Date { get => _date; set { _date = value; OnPropertyChanged(); } }

    private string _category = "Allgemein";
    public string Category { get => _category; set { _category = value; OnPropertyChanged(); } }

    // Steuerliche Zuordnung für die EÜR
    public TaxCategory TaxCategory { get; set; } = TaxCategory.Expense_Operating;

    private string _receiptNumber = "";
    public string ReceiptNumber { get => _receiptNumber; set { _receiptNumber = value; OnPropertyChanged(); } }
    
    private string _receiptPath = "";
    public string ReceiptPath { get => _receiptPath; set { _receiptPath = value; OnPropertyChanged(); } }
}
