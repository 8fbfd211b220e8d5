/*
 * Holds the unattended app-update settings as static properties and persists them as JSON,
 * alongside a classified winget exit-code value and a plain refusal record. Load fills the
 * properties from the file, clamping the numbers and keeping the current value of any key that is
 * absent. Save writes all of the properties back through a temporary file. Both swallow every
 * exception, so callers get no signal when either fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TelneVia.Services;

/// <summary>
/// Classified winget exit code.
/// </summary>
public readonly record struct WingetExit(
    int Code,
    WingetExitKind Kind,
    string Name,
    string Plain,
    bool Transient = false)
{
    /// <summary>
    /// Codes from 0 to 65535 print in decimal; any other code prints as eight hex digits of its
    /// unsigned bits, so -1 gives "0xFFFFFFFF" and 1 gives "1".
    /// </summary>
    public string CodeText =>
        Code is >= 0 and < 0x10000 ? Code.ToString(CultureInfo.InvariantCulture)
                                   : "0x" + ((uint)Code).ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>
    /// True only when the kind is Failed, the code is not -1 and the exit is not marked transient.
    /// </summary>
    public bool IsStrike => Kind == WingetExitKind.Failed && Code != -1 && !Transient;
}

public sealed class RefusalEntry
{
    public string WingetId { get; set; } = "";
    public int Code { get; set; }
    public string InstalledVersion { get; set; } = "";
    public string AvailableVersion { get; set; } = "";
    public bool Permanent { get; set; }
    public int Count { get; set; }
    public string FirstSeenUtc { get; set; } = "";
    public string LastSeenUtc { get; set; } = "";
}

/// <summary>
/// Persistent settings for the unattended application-update pass.
/// Stored under the protected data root at <c>Apps\app_update_settings.json</c>.
/// </summary>
public static class AppUpdateSettings
{
    /// <summary>
    /// Defaults to false, so unattended updates stay off until a loaded file turns them on.
    /// </summary>
    public static bool AutoUpdateEnabled { get; set; }

    /// <summary>Only run on AC power. Never on battery.</summary>
    public static bool RequireAcPower { get; set; } = true;

    /// <summary>Minimum user-idle time before running.</summary>
    public static int RequireIdleMinutes { get; set; } = 10;

    /// <summary>Max packages updated per run.</summary>
    public static int MaxPerRun { get; set; } = 3;

    /// <summary>Minimum hours between unattended update runs.</summary>
    public static int MinIntervalHours { get; set; } = 24;

    /// <summary>Package IDs that are never updated unattended.</summary>
    public static List<string> DenyIds { get; set; } = new();

    /// <summary>If non-empty, unattended updates are limited to these IDs.</summary>
    public static List<string> AllowOnlyIds { get; set; } = new();

    /// <summary>Last time an unattended update run completed, or null if never.</summary>
    public static DateTime? LastRunUtc { get; set; }

    /// <summary>Human-readable summary of the last run ("3 updated, 1 skipped").</summary>
    public static string LastRunSummary { get; set; } = "";

    /// <summary>
    /// Recomputed on every access from ProtectedDataRoot rather than cached.
    /// </summary>
    private static string SettingsFile =>
        Path.Combine(WindowsSecurity.ProtectedDataRoot, "Apps", "app_update_settings.json");

    /// <summary>
    /// Each key is optional. A wrong JSON type, such as a string where a bool is expected, throws
    /// into the empty catch, which skips every later key while earlier assignments stay applied.
    /// </summary>
    public static void Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
            {
                string json = File.ReadAllText(SettingsFile);
                // Rejects input over 1,048,576 characters before it is parsed.
                SecurityHelper.ValidateJsonSize(json, 1048576);
                using var doc = JsonDocument.Parse(json, SecurityHelper.SafeJsonDocOptions);
                var r = doc.RootElement;
                if (r.TryGetProperty("auto_update_enabled", out var ae)) AutoUpdateEnabled = ae.GetBoolean();
                if (r.TryGetProperty("require_ac_power", out var ac)) RequireAcPower = ac.GetBoolean();
                // Out-of-range values are clamped rather than rejected, so 2 idle minutes becomes
                // 5 and a max_per_run of 50 becomes 20.
                if (r.TryGetProperty("require_idle_minutes", out var idle)) RequireIdleMinutes = Math.Clamp(idle.GetInt32(), 5, 240);
                if (r.TryGetProperty("max_per_run", out var mp)) MaxPerRun = Math.Clamp(mp.GetInt32(), 1, 20);
                if (r.TryGetProperty("min_interval_hours", out var mi)) MinIntervalHours = Math.Clamp(mi.GetInt32(), 1, 720);
                if (r.TryGetProperty("deny_ids", out var di) && di.ValueKind == JsonValueKind.Array)
                    DenyIds = di.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
                if (r.TryGetProperty("allow_only_ids", out var ai) && ai.ValueKind == JsonValueKind.Array)
                    AllowOnlyIds = ai.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
                // RoundtripKind keeps the UTC kind of the "o" string that Save writes. An
                // unparsable value leaves LastRunUtc unchanged.
                if (r.TryGetProperty("last_run_utc", out var lr) && lr.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(lr.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t))
                    LastRunUtc = t;
                if (r.TryGetProperty("last_run_summary", out var ls)) LastRunSummary = ls.GetString() ?? "";
            }
        }
        catch { }
    }

    /// <summary>
    /// Values are written as they stand in memory, without the clamping Load applies.
    /// </summary>
    public static void Save()
    {
        try
        {
            string path = SettingsFile;
            // The Apps directory must exist before the temporary file can be created there.
            WindowsSecurity.EnsureAdminOnlyDirectory(Path.GetDirectoryName(path)!);
            var data = new
            {
                auto_update_enabled = AutoUpdateEnabled,
                require_ac_power = RequireAcPower,
                require_idle_minutes = RequireIdleMinutes,
                max_per_run = MaxPerRun,
                min_interval_hours = MinIntervalHours,
                deny_ids = DenyIds,
                allow_only_ids = AllowOnlyIds,
                last_run_utc = LastRunUtc?.ToString("o"),
                last_run_summary = LastRunSummary
            };
            var json = JsonSerializer.Serialize(data);
            // Writing to a side file and then moving it over the target means a failed write
            // leaves the previous settings file intact.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
        }
        catch { }
    }
}
