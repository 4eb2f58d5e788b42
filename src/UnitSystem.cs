/*
 * Maps unit names to conversion multipliers and turns typed quantities into numbers. ParseMath
 * hands input with a slash or inner space to UnitEngine.ParseFraction. Any other input is stripped
 * to digits, separators, operators and parentheses and evaluated with DataTable.Compute, giving 0
 * when empty or unparseable.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MakersApp.Core;

namespace MakersApp;

public static class UnitSystem
{
    /// <summary>
    /// Case-insensitive. Factors convert to grams, millimetres, square millimetres or millilitres,
    /// e.g. "in" gives 25.4; unlisted units such as g, mm, ml or Stk give 1. A null unit throws.
    /// </summary>
    public static decimal GetFactor(string unit) 
    {
        switch(unit.ToLowerInvariant()) {
            case "kg": return 1000.0m;
            case "cm": return 10.0m;
            case "m": return 1000.0m;
            case "cm²": return 100.0m;
            case "m²": return 1000000.0m;
            case "l": return 1000.0m;
            case "in": return 25.4m;         // Zoll
            case "ft": return 304.8m;        // Fuß
            case "in²": case "sq in": return 645.16m;       // Quadratzoll
            case "ft²": case "sq ft": return 92903.04m;     // Quadratfuß
            case "oz": return 28.3495m;      // Unzen
            case "lb": case "lbs": return 453.592m;       // Pfund
            case "fl oz": return 29.5735m;   // Flüssige Unzen
            case "gal": return 3785.41m;     // Gallone
            default: return 1.0m;
        }
    }
    
    public static decimal ParseMath(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return 0m;
        try
        {
            // 1. Check if it is a Bruch (e.g. "1/2" or "1 1/2")
            if (input.Contains("/") || input.Trim().Contains(" "))
            {
                // "10/4" and "2 + 3" also take this path, because of the slash and the inner
                // spaces.
                return UnitEngine.ParseFraction(input);
            }

            // 2. Else parse as Math Expression
            string clean = Regex.Replace(input.ToLower(), @"[^\d\,\.\*\+\-\/\(\)]", "");
            // Letters are dropped, so "12cm" becomes "12".
            if (string.IsNullOrWhiteSpace(clean)) return 0m;
            // Korrektur für verschiedene Kommatrenner
            if (clean.Contains(",") && clean.Contains(".")) clean = clean.Replace(".", "");
            // With both separators present, dots count as thousands separators: "1.234,5" becomes
            // "1234.5", and "2,5*3" evaluates to 7.5.
            clean = clean.Replace(",", ".");
            
            // Invariant culture makes "." the decimal point; any exception is swallowed and yields
            // 0.
            var result = new System.Data.DataTable { Locale = System.Globalization.CultureInfo.InvariantCulture }.Compute(clean, null);
            if (result != System.DBNull.Value && result != null)
                return System.Convert.ToDecimal(result, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { }
        
        return 0m;
    }
    
    /// <summary>
    /// GetFactor also maps names not offered here, such as "sq ft" and "fl oz".
    /// </summary>
    public static List<string> AllUnits { get; } = new() 
    {
        "Stk", "Platte(n)", "Stange(n)", "g", "kg", "mm", "cm", "m", 
        "mm²", "cm²", "m²", "ml", "l", "in", "ft", "oz", "lb", "lbs", "gal"
    };
}
