/*
 * Holds a fixed list of selectable languages and looks one up by its code.
 */
using System.Collections.Generic;
using System.Linq;

namespace MakersApp;

/// <summary>Eine wählbare Oberflächensprache.</summary>
public class LanguageInfo
{
    public string Code { get; }
    public string DisplayText { get; }

    public LanguageInfo(string code, string displayText)
    {
        Code = code;
        DisplayText = displayText;
    }
}

/// <summary>Die Sprachen, für die Texte in Resources/Strings liegen.</summary>
public static class LanguageManager
{
    /// <summary>
    /// The order here is the order in which the languages are offered.
    /// </summary>
    public static IReadOnlyList<LanguageInfo> AvailableLanguages { get; } = new[]
    {
        new LanguageInfo("de", "Deutsch"),
        new LanguageInfo("en", "English"),
    };

    /// <summary>
    /// The comparison is exact and case-sensitive, so "DE" finds nothing and the result is null.
    /// </summary>
    public static LanguageInfo GetByCode(string code) =>
        AvailableLanguages.FirstOrDefault(l => l.Code == code);
}
