/*
 * Provides three one-way converters for IsHidden-style flags, each with a shared Instance for use
 * in markup. Only a boxed true counts as true, so false and null give the same result.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Material.Icons;

namespace MakersApp;

/// <summary>Ausgeblendete Katalog-Einträge (true) werden halbtransparent gezeigt.</summary>
public class BoolToOpacityConverter : IValueConverter
{
    public static readonly BoolToOpacityConverter Instance = new();

    /// <summary>
    /// Hidden entries are dimmed to 35 % and not removed, so they can still be shown again.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is true ? 0.35 : 1.0;

    /// <summary>
    /// Throws, because these converters work only in one-way bindings.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>true → 0 (unsichtbar), sonst 1; für das Bearbeiten-Overlay über der Hinzufügen-Kachel.</summary>
public class BoolToInverseOpacityConverter : IValueConverter
{
    public static readonly BoolToInverseOpacityConverter Instance = new();

    /// <summary>
    /// The reverse of the converter above: true hides the overlay completely, while it stays in the
    /// layout.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is true ? 0.0 : 1.0;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>IsHidden → Augen-Symbol (ausgeblendet: durchgestrichen).</summary>
public class BoolToEyeIconConverter : IValueConverter
{
    public static readonly BoolToEyeIconConverter Instance = new();

    /// <summary>
    /// Any value other than true, including null, shows the open eye.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is true ? MaterialIconKind.EyeOff : MaterialIconKind.Eye;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
