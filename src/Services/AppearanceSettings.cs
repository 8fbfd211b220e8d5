using System;
using System.IO;
using System.Text.Json;

namespace TelneVia.Services;

/// <summary>
/// Persists the theme and the accent colour.
/// </summary>
public static class AppearanceSettings
{
    private static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BRUTAL", "appearance_settings.json");

    public static bool DarkTheme { get; set; } = true;

    /// <summary>The accent colour applied across the palette.</summary>
    public static AccentPalette Accent { get; set; } = AccentPalette.Gold;

    /// <summary>Bumped when a new key is added. A file below version 2 predates
    /// the accent key, so that key is only read from version 2 on.</summary>
    private const int SchemaVersion = 2;

    public static void Load()
    {
        try
        {
            if (!File.Exists(SettingsFile)) return;
            // A malformed file or a wrong value type throws, and the empty catch keeps whatever
            // values were already in memory.
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFile), SecurityHelper.SafeJsonDocOptions);
            var root = doc.RootElement;
            if (root.TryGetProperty("dark", out var d)) DarkTheme = d.GetBoolean();

            // Only a version-2 file is trusted to carry the accent key.
            // A version-1 file predates it and gets the default.
            if (!(root.TryGetProperty("v", out var v) && v.TryGetInt32(out int version) && version >= 2))
                return;

            // An unknown accent name leaves Accent unchanged. Matching is case-insensitive.
            if (root.TryGetProperty("accent", out var a) && Enum.TryParse<AccentPalette>(a.GetString(), ignoreCase: true, out var p))
                Accent = p;
        }
        catch { }
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            // Save always writes the current SchemaVersion, so the file it produces is accepted in
            // full by Load.
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(
                new { v = SchemaVersion, dark = DarkTheme, accent = Accent.ToString() }));
        }
        catch { }
    }
}
