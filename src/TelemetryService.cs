using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace MakersApp;

/// <summary>
/// Start-Telemetrie: ein Beacon pro Programmstart an ServiceBaseUrl. Läuft im Hintergrund,
/// hält den Start nicht auf; Fehler bleiben still.
/// </summary>
public static class TelemetryService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static Task SendLaunchBeacon(bool isFirstRun)
    {
        var baseUrl = DataService.CurrentSettings.ServiceBaseUrl;
        var beacon = new { version = DataService.CurrentVersion, firstRun = isFirstRun };
        return Task.Run(async () =>
        {
            try
            {
                using var response = await Http.PostAsJsonAsync(new Uri(new Uri(baseUrl), "telemetry/launch"), beacon);
            }
            catch (Exception)
            {
                // still: Telemetrie darf nie stören
            }
        });
    }
}
