/*
 * Models for a finance ledger. TransactionEntry holds one booking and turns its Type, Amount, Date
 * and Category into display strings. GroupedSaleTransactionEntry keeps that shape but takes its
 * sign, colour and icon from NetProfit rather than Type. TopFlopEntry pairs a name and icon with a
 * signed profit string. TaxCategory sorts bookings into income and expense groups, whose labels
 * come from Avalonia application resources when an application exists.
 */
using System;
using System.IO;

namespace MakersApp;

public class TransactionEntry
{
    public DateTime Date { get; set; }
    public string DateString => Date.ToString("dd.MM.yyyy");

    /// <summary>
    /// Only the exact value "Ausgabe" counts as an expense in AmountString, Icon and TypeColor, so
    /// the default and any other string count as income.
    /// </summary>
    public string Type { get; set; } = "Einnahme";
    public string TypeString => Type;

    public TaxCategory Category { get; set; }

    public string CategoryString => GetCategoryName(Category);

    public string Description { get; set; } = "";

    public decimal Amount { get; set; }
    /// <summary>
    /// Type supplies the sign and Amount is formatted with the current culture's currency pattern,
    /// so Type "Ausgabe" with Amount 12.5 gives "-" followed by the formatted 12.5.
    /// </summary>
    public virtual string AmountString => (Type == "Ausgabe" ? "-" : "+") + Amount.ToString("C");

    public string ReceiptPath { get; set; } = "";
    /// <summary>
    /// The file system is checked on every read, so the result changes if the file is moved or
    /// deleted.
    /// </summary>
    public bool HasReceipt => !string.IsNullOrWhiteSpace(ReceiptPath) && File.Exists(ReceiptPath);

    public virtual string Icon => Type == "Ausgabe" ? "💸" : "💰";
    public virtual string TypeColor => Type == "Ausgabe" ? "#FF7675" : "#00B894";
    /// <summary>
    /// Each category looks up its own resource key and falls back to a fixed German label when the
    /// key is missing or its value is not a string. Without a current Application it returns the
    /// enum member name.
    /// </summary>
    private string GetCategoryName(TaxCategory cat)
    {
        if (Avalonia.Application.Current != null)
        {
            return cat switch
            {
                TaxCategory.Income_Sales => Avalonia.Application.Current.Resources.TryGetValue("Str_Finances_CatSales", out var val) && val is string v ? v : "Umsatzerlöse (Waren)",
                TaxCategory.Income_Shipping => Avalonia.Application.Current.Resources.TryGetValue("Str_Finances_CatShippingInc", out var val) && val is string v ? v : "Umsatzerlöse (Porto)",
                TaxCategory.Expense_Material => Avalonia.Application.Current.Resources.TryGetValue("Str_Finances_CatMaterial", out var val) && val is string v ? v : "Wareneingang / Rohstoffe",
                TaxCategory.Expense_Fees => Avalonia.Application.Current.Resources.TryGetValue("Str_Finances_CatFees", out var val) && val is string v ? v : "Fremdleistungen / Gebühren",
                TaxCategory.Expense_Shipping => Avalonia.Application.Current.Resources.TryGetValue("Str_Finances_CatShippingExp", out var val) && val is string v ? v : "Portokosten",
                TaxCategory.Expense_Packaging => Avalonia.Application.Current.Resources.TryGetValue("Str_Finances_CatPackaging", out var val) && val is string v ? v : "Verpackungsmaterial",
                TaxCategory.Expense_Tools => Avalonia.Application.Current.Resources.TryGetValue("Str_Finances_CatTools", out var val) && val is string v ? v : "Werkzeuge (GWG)",
                TaxCategory.Expense_Machines => Avalonia.Application.Current.Resources.TryGetValue("Str_Finances_CatMachines", out var val) && val is string v ? v : "Maschinen & Anlagen",
                TaxCategory.Expense_Operating => Avalonia.Application.Current.Resources.TryGetValue("Str_Finances_CatOperating", out var val) && val is string v ? v : "Laufende Betriebsausgaben",
                _ => Avalonia.Application.Current.Resources.TryGetValue("Str_Finances_CatMisc", out var val) && val is string v ? v : "Sonstiges"
            };
        }
        return cat.ToString();
    }
}

public class GroupedSaleTransactionEntry : TransactionEntry
{
    public SaleEntry? SaleData { get; set; }
    public ProjectData? ProjectData { get; set; }
    public decimal NetProfit { get; set; }
    public decimal TotalFees { get; set; }

    /// <summary>
    /// A negative value gets no prefix because currency formatting already adds the minus sign.
    /// Zero shows "+".
    /// </summary>
    public override string AmountString => (NetProfit < 0 ? "" : "+") + NetProfit.ToString("C");
    public override string TypeColor => NetProfit < 0 ? "#FF7675" : "#00B894";
    public override string Icon => "🛍️";
}

public class TopFlopEntry
{
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public decimal NetProfit { get; set; }
    public Avalonia.Media.IBrush? ValueColor { get; set; }
    public string ValueString => (NetProfit < 0 ? "" : "+") + NetProfit.ToString("C");
}

/// <summary>
/// Steuerliche Zuordnung einer Buchung für die EÜR (Einnahmen-Überschuss-Rechnung).
/// </summary>
public enum TaxCategory
{
    /// <summary>
    /// Members take implicit values 0 to 8 in declaration order. The "Sonstiges" label in
    /// GetCategoryName is reached only by values outside these members.
    /// </summary>
    Income_Sales,
    Income_Shipping,
    Expense_Material,
    Expense_Fees,
    Expense_Shipping,
    Expense_Packaging,
    Expense_Tools,
    Expense_Machines,
    Expense_Operating
}
