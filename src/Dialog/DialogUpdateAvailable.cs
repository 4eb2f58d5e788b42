/*
 * Shows an available update's version and changelog in an Avalonia window, then closes with true
 * for Install or false for Later, so whoever awaits the dialog gets the user's choice.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace MakersApp.Dialog;

public partial class DialogUpdateAvailable : Window
{
    public DialogUpdateAvailable()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>Befüllt Version und Changelog mit den mitgegebenen Werten.</summary>
    public void SetContent(string newVersion, string changelogText)
    {
        // Controls are found by name when this runs, so it needs the XAML loaded by the
        // constructor first; a missing control is just skipped.
        var txtVersion = this.FindControl<TextBlock>("txtVersion");
        var txtChangelog = this.FindControl<TextBlock>("txtChangelog");

        string prefix = GetResString("Str_Update_VersionPrefix", "Version");
        if (txtVersion != null) txtVersion.Text = $"{prefix} {newVersion}";
        if (txtChangelog != null) txtChangelog.Text = string.IsNullOrWhiteSpace(changelogText)
            ? GetResString("Str_Update_NoChangelog", "(Keine Detailinformationen verfügbar.)")
            : changelogText;
    }

    private static string GetResString(string key, string fallback)
    {
        // Falls back when there is no current application, the key is absent, or the resource
        // isn't a string.
        if (Avalonia.Application.Current?.Resources.TryGetValue(key, out var v) == true && v is string s)
            return s;
        return fallback;
    }

    private void BtnLater_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void BtnInstall_Click(object? sender, RoutedEventArgs e)
    {
        Close(true);
    }
}
