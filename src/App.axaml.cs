/*
 * Starts the application: reads the stored data, applies the saved language, currency, theme and
 * unit system, and only then opens the main window on desktop lifetimes. ApplyCulture and
 * ApplyTheme load resource dictionaries and copy their entries key by key into
 * Application.Resources. Calling either again at run time overwrites the same keys, which switches
 * texts or brushes in place.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace MakersApp;

public partial class App : Application
{
    // Jeder Programmteil hat seine eigenen Textdateien: Resources/Strings/<Bereich>.<Sprache>.axaml
    private static readonly string[] StringAreas = { "Shell", "Projects", "Editor", "Materials", "Workshop", "Finances", "Settings", "Sales" };

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Must run first: every setting applied below comes from CurrentSettings, which holds only
        // defaults until Load has read settings.xml.
        DataService.Load();
        var settings = DataService.CurrentSettings;
        ApplyCulture(settings.Language ?? "de", settings.Currency ?? "€");
        ApplyTheme(settings.IsDarkMode);
        // Set before the main window exists, so PresetEngineV2.BuildCatalogue already picks
        // imperial or metric variant labels from it.
        Core.UnitEngine.CurrentSystem = settings.UnitSystem;

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Puts the chosen language's strings directly into Application.Resources (the code reads them
    /// with Resources[key]) and sets the UI culture with the chosen currency symbol.
    /// </summary>
    public void ApplyCulture(string languageCode, string currencySymbol)
    {
        // Any code other than "en" falls back to German, e.g. "fr" loads the .de dictionaries.
        var code = languageCode == "en" ? "en" : "de";
        foreach (var area in StringAreas)
        {
            var dict = (ResourceDictionary)AvaloniaXamlLoader.Load(new Uri($"avares://MakersApp/Resources/Strings/{area}.{code}.axaml"));
            foreach (var entry in dict) Resources[entry.Key] = entry.Value;
        }

        // Cloned because GetCultureInfo returns a read-only culture whose NumberFormat cannot be
        // changed; e.g. ("en", "$") yields en-US with "$", which every "C" format then shows, such
        // as in the invoice preview.
        var culture = (CultureInfo)CultureInfo.GetCultureInfo(code == "en" ? "en-US" : "de-DE").Clone();
        culture.NumberFormat.CurrencySymbol = currencySymbol ?? "€";
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>Light or dark: the theme variant and the app's own brushes follow it.</summary>
    public void ApplyTheme(bool isDark)
    {
        RequestedThemeVariant = isDark ? ThemeVariant.Dark : ThemeVariant.Light;
        var brushes = (ResourceDictionary)AvaloniaXamlLoader.Load(new Uri($"avares://MakersApp/Resources/Brushes.{(isDark ? "Dark" : "Light")}.axaml"));
        foreach (var entry in brushes) Resources[entry.Key] = entry.Value;
    }

    public static void ApplyDarkTitleBar(Window window, bool isDark)
    {
        if (window == null) return;
        window.RequestedThemeVariant = isDark ? ThemeVariant.Dark : ThemeVariant.Light;
    }
}
