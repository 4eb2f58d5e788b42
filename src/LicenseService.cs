using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace MakersApp;

/// <summary>
/// Lizenz-Client: fragt den Lizenzserver (Adresse aus den Einstellungen, ServiceBaseUrl).
/// Nur wenn der Server einen Schlüssel annimmt, wird DataService.IsProVersion gesetzt.
/// </summary>
public static class LicenseService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public record ActivationResult(bool Accepted, string Message);

    /// <summary>Throws when the server cannot be reached; the caller shows that to the user.</summary>
    public static async Task<ActivationResult> ActivateAsync(string key)
    {
        var url = new Uri(new Uri(DataService.CurrentSettings.ServiceBaseUrl), "license/activate");
        using var response = await Http.PostAsJsonAsync(url, new { key, version = DataService.CurrentVersion });
        var answer = await response.Content.ReadFromJsonAsync<ActivationResult>()
                     ?? new ActivationResult(false, response.ReasonPhrase);
        if (response.IsSuccessStatusCode && answer.Accepted) DataService.IsProVersion = true;
        return answer;
    }
}
