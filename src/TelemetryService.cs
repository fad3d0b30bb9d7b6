using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace RalsaVex.Bootstrapper;

/// <summary>
/// Reports the update flow's events (app_launched, update_started, update_completed,
/// update_cancelled, update_failed) to the telemetry endpoint beside the manifest.
/// </summary>
public sealed class TelemetryService
{
    private const string TelemetryUrl =
        "https://app.ralsavex.example/wpfiles/telemetry";

    public async Task TrackAsync(string eventName)
    {
        try
        {
            using var http = App.CreateHttpClient(timeout: TimeSpan.FromSeconds(5));
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 RalsaVexBootstrapper");

            using var resp = await http.PostAsJsonAsync(
                TelemetryUrl,
                new { @event = eventName, timestamp = DateTime.UtcNow });
        }
        catch
        {
            // App awaits this inside its catch blocks, where an exception would skip the cached
            // installer fallback and the error box, so telemetry failures are swallowed.
        }
    }
}
