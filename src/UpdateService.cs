using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using MakersApp.Dialog;

namespace MakersApp;

/// <summary>
/// Update-Prüfung beim Start: fragt den Update-Server (ServiceBaseUrl) nach der neuesten Version
/// und zeigt DialogUpdateAvailable nur, wenn sie neuer als DataService.CurrentVersion ist.
/// </summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public record UpdateInfo(string Version, string Changelog, string DownloadUrl);

    /// <summary>The server's answer when its version is newer than the running one, else null.</summary>
    public static async Task<UpdateInfo> GetNewerVersionAsync()
    {
        var url = new Uri(new Uri(DataService.CurrentSettings.ServiceBaseUrl), "update/latest");
        var info = await Http.GetFromJsonAsync<UpdateInfo>(url);
        return info != null && Version.TryParse(info.Version, out var latest)
               && latest > Version.Parse(DataService.CurrentVersion) ? info : null;
    }

    public static async Task CheckForUpdates(Window owner)
    {
        try
        {
            var info = await GetNewerVersionAsync();
            if (info == null || owner == null) return;

            var dialog = new DialogUpdateAvailable();
            dialog.SetContent(info.Version, info.Changelog);
            // true = "Jetzt installieren": die Download-Adresse des Servers öffnen
            if (await dialog.ShowDialog<bool>(owner) && Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var download))
                await owner.Launcher.LaunchUriAsync(download);
        }
        catch (Exception ex)
        {
            // Ohne Server (offline) läuft der Start einfach weiter
            Console.Error.WriteLine($"Update-Prüfung fehlgeschlagen: {ex.Message}");
        }
    }
}
