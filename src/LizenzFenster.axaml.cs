/*
 * Sends the typed key to LicenseService and closes the window on acceptance. A refusal or a
 * connection failure is shown in the status line, and the window stays open for another try.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MakersApp;

/// <summary>
/// Lizenz aktivieren: Schlüssel eingeben, der Lizenzserver entscheidet. Nur seine Zusage macht
/// die Pro-Version (LicenseService); jede Absage wird so angezeigt, wie der Server sie gibt.
/// </summary>
public partial class LizenzFenster : Window
{
    public LizenzFenster()
    {
        InitializeComponent();
    }

    public async Task ActivateAsync()
    {
        var key = txtLicenseKey.Text?.Trim();
        // An empty key sends no request.
        if (string.IsNullOrEmpty(key))
        {
            ShowStatus(GetResString("Str_License_EmptyKey", "Bitte einen Lizenzschlüssel eingeben."));
            return;
        }

        // Disabled while the request runs, so a second click cannot start a second activation.
        btnActivate.IsEnabled = false;
        try
        {
            var result = await LicenseService.ActivateAsync(key);
            if (result.Accepted)
            {
                // Closing is all that happens here; LicenseService has already switched on the Pro
                // version.
                Close();
                return;
            }
            ShowStatus($"{GetResString("Str_License_Refused", "Aktivierung abgelehnt:")} {result.Message}");
        }
        catch (Exception ex)
        {
            // Catches unreachable servers, timeouts and unreadable answers alike, and appends the
            // exception text.
            ShowStatus($"{GetResString("Str_License_Unreachable", "Lizenzserver nicht erreichbar.")} ({ex.Message})");
        }
        finally
        {
            // Re-enabled even after a failure, so the user can try again.
            btnActivate.IsEnabled = true;
        }
    }

    private void ShowStatus(string text)
    {
        txtStatus.Text = text;
        txtStatus.IsVisible = true;
    }

    /// <summary>
    /// Needs async void because it is an event handler; ActivateAsync catches its own errors.
    /// </summary>
    private async void BtnActivate_Click(object? sender, RoutedEventArgs e) => await ActivateAsync();

    private void BtnClose_Click(object? sender, RoutedEventArgs e) => Close();

    private static string GetResString(string key, string fallback)
    {
        if (Avalonia.Application.Current?.Resources.TryGetValue(key, out var v) == true && v is string s)
            return s;
        return fallback;
    }
}
