/*
 * Holds the overlay's look and stat toggles, loads them from a JSON file under local app data, and
 * writes them back by merging into whatever the file already holds. Each property setter records
 * its JSON key in a dirty set. Load and ReadFrom clear that set after reading, so only later
 * changes count as edits, and Merge overwrites just those keys plus any keys the file lacks.
 * ApplyToOverlay pushes the values onto the running overlay window. OverlayAutoShow keeps two
 * auto-show flags consistent and saves them to a separate app settings file, and HudPalette loads
 * the dark theme dictionary once for brush lookups.
 */
using System.IO;
using System.Text.Json;
using System;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using TelneVia.Views;

namespace TelneVia.Services;

public sealed class OverlaySettings
{
    /// <summary>
    /// Settings file location. Save creates the folder if it is missing, and Load treats a missing
    /// file as defaults.
    /// </summary>
    public static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BRUTAL", "overlay_settings.json");

    /// <summary>
    /// Matches the eight Show flags below, which StatsShown adds up.
    /// </summary>
    public const int StatCount = 8;

    /// <summary>
    /// JSON keys set since the last load or successful save. The comparison is ordinal, so keys
    /// must match the literal names exactly.
    /// </summary>
    private readonly HashSet<string> _dirty = new(StringComparer.Ordinal);

    /// <summary>
    /// Marks the key dirty even when the value equals the current one, so any assignment to a
    /// property makes Merge overwrite that key in the file.
    /// </summary>
    private void Set<T>(ref T field, T value, string key)
    {
        field = value;
        _dirty.Add(key);
    }

    /// <summary>
    /// Default text colour, which FontColorHex writes as #B5F542.
    /// </summary>
    private System.Windows.Media.Color _fontColor = System.Windows.Media.Color.FromRgb(0xB5, 0xF5, 0x42);
    public System.Windows.Media.Color FontColor { get => _fontColor; set => Set(ref _fontColor, value, "font_color"); }
    private double _fontSize = 9;
    public double FontSize { get => _fontSize; set => Set(ref _fontSize, value, "font_size"); }
    /// <summary>
    /// Kept as a percentage; ApplyToOverlay divides by 100, so the default 80 reaches the overlay
    /// as 0.8.
    /// </summary>
    private double _bgOpacity = 80;
    public double BgOpacity { get => _bgOpacity; set => Set(ref _bgOpacity, value, "bg_opacity"); }
    /// <summary>
    /// Starts at the enum's default value, because the field has no initializer.
    /// </summary>
    private OverlayWindow.OverlayPosition _position;
    public OverlayWindow.OverlayPosition Position { get => _position; set => Set(ref _position, value, "position"); }

    private bool _showFps = true;
    public bool ShowFps { get => _showFps; set => Set(ref _showFps, value, "show_fps"); }
    private bool _showFrametime = true;
    public bool ShowFrametime { get => _showFrametime; set => Set(ref _showFrametime, value, "show_frametime"); }
    private bool _showLow1 = true;
    public bool ShowLow1 { get => _showLow1; set => Set(ref _showLow1, value, "show_low1"); }
    private bool _showCpu = true;
    public bool ShowCpu { get => _showCpu; set => Set(ref _showCpu, value, "show_cpu"); }
    private bool _showGpu = true;
    public bool ShowGpu { get => _showGpu; set => Set(ref _showGpu, value, "show_gpu"); }
    private bool _showRam = true;
    public bool ShowRam { get => _showRam; set => Set(ref _showRam, value, "show_ram"); }
    private bool _showPing = true;
    public bool ShowPing { get => _showPing; set => Set(ref _showPing, value, "show_ping"); }
    private bool _showTemps = true;
    public bool ShowTemps { get => _showTemps; set => Set(ref _showTemps, value, "show_temps"); }

    /// <summary>
    /// Only R, G and B go into the string, so a partly transparent colour comes back opaque once
    /// ColorConverter parses the six-digit hex.
    /// </summary>
    public string FontColorHex => $"#{FontColor.R:X2}{FontColor.G:X2}{FontColor.B:X2}";

    /// <summary>How many of the eight stat boxes are shown.</summary>
    public int StatsShown =>
        (ShowFps ? 1 : 0) + (ShowFrametime ? 1 : 0) + (ShowLow1 ? 1 : 0) + (ShowCpu ? 1 : 0) +
        (ShowGpu ? 1 : 0) + (ShowRam ? 1 : 0) + (ShowPing ? 1 : 0) + (ShowTemps ? 1 : 0);

    /// <summary>Missing or corrupt settings just mean the defaults already held.</summary>
    public static OverlaySettings Load()
    {
        // Field initializers set the defaults without going through the setters, so a fresh
        // instance has nothing dirty.
        var s = new OverlaySettings();
        try
        {
            if (!File.Exists(FilePath)) return s;
            using var doc = JsonDocument.Parse(File.ReadAllText(FilePath), SecurityHelper.SafeJsonDocOptions);
            s.ReadFrom(doc.RootElement);
        }
        // A corrupt settings file must not block startup - the defaults hold.
        catch { /* ignored */ }
        // ReadFrom may throw partway, after some setters have run and before its own clear;
        // clearing here keeps loaded values from ever counting as session edits.
        s._dirty.Clear();
        return s;
    }

    internal void ReadFrom(JsonElement root)
    {
        // A root that is an array, string or other non-object leaves every default in place.
        if (root.ValueKind != JsonValueKind.Object) return;
        // Each scalar key is applied only when it is present with the expected JSON kind;
        // otherwise the field keeps its current value.
        if (root.TryGetProperty("font_color", out var fc) && fc.ValueKind == JsonValueKind.String)
            try { FontColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fc.GetString()); }
            catch { /* bad hex - keep the default */ }
        if (root.TryGetProperty("font_size", out var fs) && fs.ValueKind == JsonValueKind.Number)
            FontSize = fs.GetDouble();
        if (root.TryGetProperty("bg_opacity", out var bg) && bg.ValueKind == JsonValueKind.Number)
            BgOpacity = bg.GetDouble();
        if (root.TryGetProperty("position", out var pos) && pos.ValueKind == JsonValueKind.String)
            Position = ParsePosition(pos.GetString());
        // Unlike the keys above, every flag is always assigned, so a missing or non-boolean flag
        // resets to true rather than keeping its prior value.
        ShowFps = ReadBool(root, "show_fps");
        ShowCpu = ReadBool(root, "show_cpu");
        ShowGpu = ReadBool(root, "show_gpu");
        ShowRam = ReadBool(root, "show_ram");
        ShowFrametime = ReadBool(root, "show_frametime");
        ShowLow1 = ReadBool(root, "show_low1");
        ShowPing = ReadBool(root, "show_ping");
        ShowTemps = ReadBool(root, "show_temps");
        // The setters above marked their keys dirty; clearing makes the state just read the
        // baseline.
        _dirty.Clear();
    }

    /// <summary>
    /// Matches the names Position.ToString() writes in Merge. Null, "TopLeft" and any other string
    /// map to TopLeft.
    /// </summary>
    internal static OverlayWindow.OverlayPosition ParsePosition(string? name) => name switch
    {
        "TopRight" => OverlayWindow.OverlayPosition.TopRight,
        "BottomLeft" => OverlayWindow.OverlayPosition.BottomLeft,
        "BottomRight" => OverlayWindow.OverlayPosition.BottomRight,
        _ => OverlayWindow.OverlayPosition.TopLeft,
    };

    /// <summary>
    /// Only JSON true or false count. A string "false" or a 0 yields dflt, which is true for every
    /// caller here.
    /// </summary>
    private static bool ReadBool(JsonElement root, string name, bool dflt = true) =>
        root.TryGetProperty(name, out var v) && (v.ValueKind is JsonValueKind.True or JsonValueKind.False)
            ? v.GetBoolean()
            : dflt;

    /// <summary>Failures are ignored; the overlay keeps its session values.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Reads the current file so Merge can keep the keys it doesn't own.
            var existing = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
            File.WriteAllText(FilePath, Merge(existing));
            // Cleared only after the write succeeds; if the write throws, the dirty keys stay and
            // the next Save writes them again.
            _dirty.Clear();
        }
        catch { /* ignored */ }
    }

    /// <summary>Write the keys this session changed (dirty) and the keys the file does
    /// not hold yet. Keys the file already holds and that were not changed are left
    /// alone, as are any other keys in the file.</summary>
    internal string Merge(string? existingJson)
    {
        JsonObject obj;
        try
        {
            // Empty, whitespace-only or non-object JSON (such as an array) starts from an empty
            // object, and a parse failure does the same below, so the old content is dropped.
            obj = !string.IsNullOrWhiteSpace(existingJson)
                ? JsonNode.Parse(existingJson, null, SecurityHelper.SafeJsonDocOptions) as JsonObject ?? new JsonObject()
                : new JsonObject();
        }
        catch { obj = new JsonObject(); }
        void WriteKey(string key, JsonNode value)
        {
            // Example: the file holds {"font_size":12,"theme":"x"} and only BgOpacity was changed.
            // bg_opacity is overwritten, font_size stays 12, theme is kept, and every other
            // settings key missing from the file is added with its current value.
            if (_dirty.Contains(key) || !obj.ContainsKey(key)) obj[key] = value;
        }
        WriteKey("font_color", (JsonNode)FontColorHex);
        WriteKey("font_size", (JsonNode)FontSize);
        WriteKey("bg_opacity", (JsonNode)BgOpacity);
        // Writes the enum name, which ParsePosition reads back.
        WriteKey("position", (JsonNode)Position.ToString());
        WriteKey("show_fps", (JsonNode)ShowFps);
        WriteKey("show_cpu", (JsonNode)ShowCpu);
        WriteKey("show_gpu", (JsonNode)ShowGpu);
        WriteKey("show_ram", (JsonNode)ShowRam);
        WriteKey("show_frametime", (JsonNode)ShowFrametime);
        WriteKey("show_low1", (JsonNode)ShowLow1);
        WriteKey("show_ping", (JsonNode)ShowPing);
        WriteKey("show_temps", (JsonNode)ShowTemps);
        return obj.ToJsonString();
    }

    /// <summary>No-op without a running overlay. Statics carry ping/frametime/low1.</summary>
    public void ApplyToOverlay()
    {
        // Static overlay reference on the main window; null means no overlay is open.
        var overlay = MainWindow.Overlay;
        if (overlay == null) return;
        // These three flags go to static properties of OverlayWindow rather than to the instance.
        OverlayWindow.ShowPingPreference = ShowPing;
        OverlayWindow.ShowFrametimePreference = ShowFrametime;
        OverlayWindow.ShowLow1Preference = ShowLow1;
        overlay.ApplyAppearance(FontColor, FontSize, BgOpacity / 100d);
        // Ping, frametime and low1 aren't passed here because they were set on the statics above.
        overlay.SetStatVisibility(ShowFps, ShowCpu, ShowGpu, ShowRam, ShowTemps);
        overlay.Position = Position;
    }
}

public static class OverlayAutoShow
{
    /// <summary>
    /// A separate file from OverlaySettings.FilePath; this class writes only its two auto-overlay
    /// keys into it.
    /// </summary>
    public static readonly string AppSettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BRUTAL", "app_settings.json");

    /// <summary>
    /// Both values come from SettingsView, not from reading AppSettingsFile here.
    /// </summary>
    public static (bool onGameDetect, bool atLaunch) Read()
    {
        return (
            TelneVia.Views.SettingsView.IsAutoOverlayEnabledForGameDetect(),
            TelneVia.Views.SettingsView.IsAutoOverlayEnabled());
    }

    /// <summary>
    /// Reads the other flag, applies the coupling rule, saves both flags and returns the pair that
    /// was saved, so callers can update both toggles.
    /// </summary>
    public static (bool onGameDetect, bool atLaunch) SetOnGameDetect(bool on)
    {
        // Example: on=false with atLaunch true gives (false, false).
        var (og, al) = AfterGameDetectChange(on, Read().atLaunch);
        Save(og, al);
        return (og, al);
    }

    public static (bool onGameDetect, bool atLaunch) SetAtLaunch(bool on)
    {
        // Example: on=true with onGameDetect false gives (true, true).
        var (og, al) = AfterAtLaunchChange(on, Read().onGameDetect);
        Save(og, al);
        return (og, al);
    }

    /// <summary>Turning the game-detect trigger off also turns atLaunch off.</summary>
    internal static (bool onGameDetect, bool atLaunch) AfterGameDetectChange(bool on, bool currentAtLaunch) =>
        on ? (true, currentAtLaunch) : (false, false);

    /// <summary>Turning atLaunch on pins the game-detect trigger on, too.</summary>
    internal static (bool onGameDetect, bool atLaunch) AfterAtLaunchChange(bool on, bool currentOnGameDetect) =>
        on ? (true, true) : (currentOnGameDetect, false);

    /// <summary>Like <see cref="OverlaySettings.Save"/>, preserves every other key
    /// already present in the file; only the two keys this class owns are written.</summary>
    private static void Save(bool onGameDetect, bool atLaunch)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppSettingsFile)!);
            var existing = File.Exists(AppSettingsFile) ? File.ReadAllText(AppSettingsFile) : null;
            // Failures are swallowed, but the Set methods still return the computed pair.
            File.WriteAllText(AppSettingsFile, PrefsJson(existing, onGameDetect, atLaunch));
        }
        catch { /* ignored */ }
    }

    /// <summary>
    /// Uses the same parsing fallback as OverlaySettings.Merge, but both keys are always
    /// overwritten here, with no dirty check.
    /// </summary>
    internal static string PrefsJson(string? existingJson, bool onGameDetect, bool atLaunch)
    {
        JsonObject obj;
        try
        {
            obj = !string.IsNullOrWhiteSpace(existingJson)
                ? JsonNode.Parse(existingJson, null, SecurityHelper.SafeJsonDocOptions) as JsonObject ?? new JsonObject()
                : new JsonObject();
        }
        catch { obj = new JsonObject(); }
        // auto_overlay holds the game-detect flag, and overlay_at_launch holds the launch flag.
        obj["auto_overlay"] = (JsonNode)onGameDetect;
        obj["overlay_at_launch"] = (JsonNode)atLaunch;
        return obj.ToJsonString();
    }
}

// Theme brushes for the HUD chrome, resolved once from the dark theme dictionary
// and then set as static values.
public static class HudPalette
{
    private const string ResourceUri = "pack://application:,,,/TelneVia;component/Themes/DarkTheme.xaml";

    /// <summary>
    /// Keys callers pass to Get or Paint; they name brushes in the dark theme dictionary.
    /// </summary>
    public const string StageKey = "SidebarBgBrush";
    public const string EdgeKey = "BorderBrush";

    private static ResourceDictionary? _dark;
    /// <summary>
    /// Set before the load attempt, so a failed load is never retried and later Get calls return
    /// null.
    /// </summary>
    private static bool _tried;

    /// <summary>The dark theme's brush for a key, or null if it can't be resolved.</summary>
    public static Brush? Get(string key)
    {
        if (!_tried)
        {
            _tried = true;
            try { _dark = new ResourceDictionary { Source = new Uri(ResourceUri, UriKind.Absolute) }; }
            catch { _dark = null; }
        }
        // A missing key, or a value that isn't a Brush, gives null.
        try { return _dark?[key] as Brush; } catch { return null; }
    }

    /// <summary>Sets the resolved brush when the key resolves, else a resource
    /// reference to the key.</summary>
    public static void Paint(System.Windows.DependencyObject target,
        System.Windows.DependencyProperty property, string key)
    {
        var brush = Get(key);
        // Sets the resolved brush as a fixed value, which won't follow later resource changes.
        if (brush != null) { target.SetValue(property, brush); return; }
        // The fallback resolves the key through the element's own resource lookup at run time.
        if (target is FrameworkElement fe) { fe.SetResourceReference(property, key); return; }
        // Other DependencyObject types get nothing set.
        if (target is FrameworkContentElement fce) { fce.SetResourceReference(property, key); return; }
    }
}
