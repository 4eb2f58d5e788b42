/*
 * Value converters for XAML bindings. They turn a fraction into percent text and back, invert
 * bools, join a value with its unit, and report a non-empty parent id as a bool. They also turn a
 * tag list into comma-separated text and back, and map a project status to an icon geometry from
 * the application resources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace MakersApp.Converters
{
    /// <summary>Anteil (0.25) ↔ Prozent-Text ("25").</summary>
    public class PercentageConverter : IValueConverter
    {
        /// <summary>
        /// Scales by 100 and drops trailing zeros: 0.25 gives "25", and 0.12345 gives "12,35" under
        /// de-DE; null or non-IConvertible values give an empty string.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is IConvertible c ? (System.Convert.ToDecimal(c, culture) * 100m).ToString("0.##", culture) : "";

        /// <summary>
        /// Typed "25" becomes 0.25 converted to the target type; unparsable text returns DoNothing,
        /// so the bound source keeps its previous value.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => decimal.TryParse(value?.ToString(), NumberStyles.Number, culture, out var p) ? System.Convert.ChangeType(p / 100m, targetType, culture) : Avalonia.Data.BindingOperations.DoNothing;
    }

    /// <summary>Kehrt einen bool um.</summary>
    public class NegativeBooleanConverter : IValueConverter
    {
        /// <summary>
        /// Non-bool values pass through unchanged in both directions.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b ? !b : value;
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b ? !b : value;
    }

    /// <summary>Wert als Zeile "Wert Einheit" (Parameter = Einheit), z. B. 12.5 → "12,5 mm".</summary>
    public class ValueLineConverter : IValueConverter
    {
        /// <summary>
        /// Trim removes the dangling space when one part is empty, e.g. with no parameter only the
        /// formatted value remains.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => string.Format(culture, "{0} {1}", value, parameter).Trim();

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>Sichtbar (true), wenn ein Arbeitsschritt an einem anderen hängt (ParentId gesetzt).</summary>
    public class ParentIdToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Returns a bool that is true only for a non-empty string; any non-string value counts as
        /// having no parent.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => !string.IsNullOrEmpty(value as string);
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>Liste von Tags ↔ "a, b, c".</summary>
    public class ToCsvConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is IEnumerable<string> list ? string.Join(", ", list) : value?.ToString();

        /// <summary>
        /// Splits on commas, trimming and dropping empty parts: "a, ,b" gives ["a", "b"], and empty
        /// text gives an empty list.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => (value?.ToString() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>Projektstatus → Symbol: abgeschlossene Projekte zeigen das Schloss, alle anderen das Stift-Symbol.</summary>
    public class StatusIconConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Matches the status text exactly, so any other status and null get the edit icon; a
            // missing or non-Geometry resource yields null.
            var key = value?.ToString() is "Fertig" or "Verkauft" or "Archiviert" ? "Icon_LockClosed" : "Icon_Edit";
            return Application.Current?.TryFindResource(key, out var g) == true ? g as Geometry : null;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
