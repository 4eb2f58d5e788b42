/*
 * Provides a fixed table of selectable currencies and a symbol lookup that never returns null,
 * because it falls back to the table's first entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace MakersApp;

public static class CurrencyManager
{
    /// <summary>
    /// Order matters here: the first entry, Euro, is the fallback in GetBySymbol, and of the
    /// entries sharing "kr" (SEK, DKK, NOK) the first, SEK, is always the one found.
    /// </summary>
    public static List<CurrencyInfo> AvailableCurrencies { get; } = new()
    {
        new CurrencyInfo("Euro", "€", "EUR"),
        new CurrencyInfo("US Dollar", "$", "USD"),
        new CurrencyInfo("Britische Pfund", "£", "GBP"),
        new CurrencyInfo("Schweizer Franken", "CHF", "CHF"),
        new CurrencyInfo("Japanische Yen", "¥", "JPY"),
        new CurrencyInfo("Polnische Złoty", "zł", "PLN"),
        new CurrencyInfo("Türkische Lira", "₺", "TRY"),
        new CurrencyInfo("Chinesische Yuan", "CN¥", "CNY"),
        new CurrencyInfo("Schwedische Krone", "kr", "SEK"),
        new CurrencyInfo("Dänische Krone", "kr", "DKK"),
        new CurrencyInfo("Norwegische Krone", "kr", "NOK"),
        new CurrencyInfo("Australische Dollar", "A$", "AUD"),
        new CurrencyInfo("Kanadische Dollar", "C$", "CAD")
    };

    public static CurrencyInfo GetBySymbol(string symbol)
    {
        // Exact, case-sensitive symbol match; "kr" yields the Swedish krona, while "EUR", "" or
        // null match nothing and yield Euro.
        return AvailableCurrencies.FirstOrDefault(c => c.Symbol == symbol) ?? AvailableCurrencies.First();
    }
}

/// <summary>Eine wählbare Währung; gespeichert wird nur das Symbol.</summary>
public class CurrencyInfo
{
    public string Name { get; }
    public string Symbol { get; }
    public string Code { get; }

    public CurrencyInfo(string name, string symbol, string code)
    {
        Name = name;
        Symbol = symbol;
        Code = code;
    }

    /// <summary>
    /// Symbol, two spaces, name and code in parentheses, e.g. "€  Euro (EUR)".
    /// </summary>
    public string DisplayText => $"{Symbol}  {Name} ({Code})";
}
