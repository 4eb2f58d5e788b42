/*
 * Turns any value's text into a diagonal two-colour gradient whose hue comes from a hash of the
 * characters. The same text gives the same colours in every run.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace MakersApp;

/// <summary>
/// Name → farbiger Verlauf. Gleicher Name, gleiche Farbe (auch über Programmstarts hinweg),
/// daher ein eigener Hash statt string.GetHashCode.
/// </summary>
public class GradientConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        uint hash = 17;
        // Example: "" keeps 17, so the hue is 17; "A" gives 17 × 31 + 65 = 592, and 592 % 360 =
        // 232.
        foreach (char c in value?.ToString() ?? "") hash = hash * 31 + c;
        double hue = hash % 360;

        // The end colour is 40 degrees further round the colour wheel, e.g. hue 340 ends at 20,
        // and is slightly more saturated and darker.
        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(HsvColor.ToRgb(hue, 0.65, 0.9), 0),
                new GradientStop(HsvColor.ToRgb((hue + 40) % 360, 0.75, 0.8), 1)
            }
        };
    }

    /// <summary>
    /// Only one-way bindings are possible, since a colour cannot be turned back into a name.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
