using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TelneVia.Services;

/// <summary>
/// The anonymous release beacon behind the bad-release detector: a launch that got through startup
/// votes for the running version (at most once a day per version), and a failed update download
/// votes against the version it was fetching. Only the version and the outcome are sent: no key,
/// machine id or session id. Fire and forget: it never holds up or throws into the caller, and it
/// sends nothing once the user has opted out in Settings, or in recovery mode.
/// </summary>
internal static class ReleaseBeacon
{
    private const string TelemetryUrl = "https://api.vendor.example/telemetry/";

    private static readonly HttpClient _http =
        SecurityHelper.CreateApiHttpClient(10, requireSessionHeader: false, maxResponseBytes: 16 * 1024);

    // "<version> <UTC day>" of the last launch vote the server took.
    private static readonly string DayFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "beacon_day.txt");

    /// <summary>This launch of <paramref name="version"/> came up; sent once a day per version.</summary>
    internal static void LaunchOk(string version)
    {
        try
        {
            if (MainWindow.BeaconOptedOut || RecoveryMode.Suppressed(RecoveryWriter.ReleaseBeacon)) return;
            string stamp = version + " " + DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (File.Exists(DayFile) && File.ReadAllText(DayFile).Trim() == stamp) return;
            _ = Task.Run(() => SendAsync("launch-ok", version, stamp));
        }
        catch { }
    }

    /// <summary>The update to <paramref name="version"/> failed to download or verify.</summary>
    internal static void UpdateFail(string version)
    {
        try
        {
            // Without a target version there is no release to vote against.
            if (string.IsNullOrEmpty(version)) return;
            if (MainWindow.BeaconOptedOut || RecoveryMode.Suppressed(RecoveryWriter.ReleaseBeacon)) return;
            _ = Task.Run(() => SendAsync("update-fail", version, null));
        }
        catch { }
    }

    private static async Task SendAsync(string outcome, string version, string? dayStamp)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { version, outcome });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(TelemetryUrl + outcome, content).ConfigureAwait(false);
            // Only a launch vote the server took is stamped, so one that failed goes again next launch.
            if (resp.IsSuccessStatusCode && dayStamp != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DayFile)!);
                File.WriteAllText(DayFile, dayStamp);
            }
        }
        catch { }
    }
}
