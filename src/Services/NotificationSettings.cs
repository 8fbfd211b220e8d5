using System.IO;
using System.Text.Json;

namespace TelneVia.Services;

/// <summary>
/// Persistent notification preferences: a master toggle plus self-update, app-update,
/// driver-update, license and junk-scan categories. Each defaults ON so a missing or
/// corrupt file preserves the default notification behaviour.
/// </summary>
public static class NotificationSettings
{
    private static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BRUTAL", "notification_settings.json");

    // Defaults are TRUE so a missing/corrupt file preserves today's notification behaviour.
    public static bool Enabled { get; set; } = true;
    public static bool SelfUpdate { get; set; } = true;
    /// <summary>
    /// App-update notification toggle.
    /// </summary>
    public static bool AppUpdates { get; set; } = true;
    /// <summary>
    /// Driver-update notification toggle.
    /// </summary>
    public static bool DriverUpdates { get; set; } = true;
    /// <summary>
    /// License notification toggle.
    /// </summary>
    public static bool License { get; set; } = true;
    /// <summary>
    /// Junk-scan notification toggle.
    /// </summary>
    public static bool Junk { get; set; } = true;

    public static void Load()
    {
        try
        {
            if (!File.Exists(SettingsFile)) return;
            // Keys that are absent keep their current values; a non-boolean value throws partway
            // through, leaving earlier keys applied and later ones unchanged.
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFile), SecurityHelper.SafeJsonDocOptions);
            var root = doc.RootElement;
            // All settings load from one object; a non-object root makes TryGetProperty throw, and
            // everything stays at its defaults.
            if (root.TryGetProperty("enabled", out var e)) Enabled = e.GetBoolean();
            if (root.TryGetProperty("self_update", out var s)) SelfUpdate = s.GetBoolean();
            if (root.TryGetProperty("app_updates", out var a)) AppUpdates = a.GetBoolean();
            if (root.TryGetProperty("driver_updates", out var d)) DriverUpdates = d.GetBoolean();
            if (root.TryGetProperty("license", out var l)) License = l.GetBoolean();
            if (root.TryGetProperty("junk", out var j)) Junk = j.GetBoolean();
        }
        catch { }
    }

    /// <summary>
    /// Writes to a .tmp file and renames it over the settings, so a crash never leaves half a file
    /// behind; failures are silently ignored.
    /// </summary>
    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            var json = JsonSerializer.Serialize(new
            {
                enabled = Enabled,
                self_update = SelfUpdate,
                app_updates = AppUpdates,
                driver_updates = DriverUpdates,
                license = License,
                junk = Junk
            });
            var target = SettingsFile + ".tmp";
            File.WriteAllText(target, json);
            File.Move(target, SettingsFile, true);
        }
        catch { }
    }
}
