using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// The Privacy Center's settings: Windows telemetry, tracking and ad switches, each written as the
/// registry or policy value Windows documents for it. Applying records the value that was there
/// before, so restoring puts back the user's own choice rather than a guess.
/// </summary>
public sealed class PrivacyService
{
    private const string Telemetry = "Telemetry & search";
    private const string Tracking = "Tracking & ads";
    private const string CdmPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";

    private static readonly string DataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "privacy");
    private static string OriginalsPath => Path.Combine(DataDir, "privacy_originals.json");
    private static string BoostFlagPath => Path.Combine(DataDir, "harden_during_boost.txt");

    // The originals file is read, changed and written whole, so two writers at once would lose a value.
    private static readonly object OriginalsGate = new();

    public event Action<string>? OnLog;

    /// <summary>A throwing log listener must not break the change that is logging.</summary>
    private void Log(string m) { try { OnLog?.Invoke(m); } catch { } }

    /// <summary>The list the last <see cref="BuildSettings"/> read; empty until then.</summary>
    public List<PrivacySetting> Settings { get; private set; } = new();

    /// <summary>
    /// Whether Boost and the one-click tune-up also apply the recommended settings. On unless the
    /// user switched it off ("0" on file).
    /// </summary>
    public static bool HardenDuringBoost
    {
        get
        {
            try { return !File.Exists(BoostFlagPath) || File.ReadAllText(BoostFlagPath).Trim() != "0"; }
            catch { return true; }
        }
        set
        {
            try
            {
                // The data folder may not exist yet on first use.
                Directory.CreateDirectory(DataDir);
                File.WriteAllText(BoostFlagPath, value ? "1" : "0");
            }
            catch { }
        }
    }

    /// <summary>The catalogue with each setting's current state read from the registry.</summary>
    public List<PrivacySetting> BuildSettings()
    {
        var list = Catalog();
        foreach (var s in list) s.Applied = ReadApplied(s);
        Settings = list;
        return list;
    }

    /// <summary>How many of the recommended (non-caution) settings are on, out of how many.</summary>
    public (int on, int total) CountRecommended()
    {
        var recommended = BuildSettings().Where(s => !s.Caution).ToList();
        return (recommended.Count(s => s.Applied), recommended.Count);
    }

    /// <summary>True when every value of the setting holds its hardened value.</summary>
    public bool ReadApplied(PrivacySetting s)
    {
        if (s.ReadAppliedOverride != null)
        {
            try { return s.ReadAppliedOverride(); } catch { return false; }
        }
        if (s.Tweaks.Count == 0) return false;
        foreach (var t in s.Tweaks)
        {
            try
            {
                using var key = Hive(t).OpenSubKey(t.Path);
                if (!SameValue(key?.GetValue(t.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), t.PrivacyValue))
                    return false;
            }
            catch { return false; }
        }
        return true;
    }

    /// <summary>
    /// Writes the hardened values (apply) or puts back what was there before (revert: the value
    /// recorded when it was applied, else the Windows default). True when every write went through;
    /// <see cref="PrivacySetting.Applied"/> follows the outcome.
    /// </summary>
    public bool SetApplied(PrivacySetting s, bool apply)
    {
        bool ok = true;
        if (s.SetAppliedOverride != null)
        {
            try { ok = s.SetAppliedOverride(apply); } catch { ok = false; }
        }
        else
        {
            lock (OriginalsGate)
            {
                var originals = LoadOriginals();
                foreach (var t in s.Tweaks)
                {
                    try
                    {
                        if (apply) Harden(t, originals);
                        else Restore(t, originals);
                    }
                    catch (Exception ex)
                    {
                        ok = false;
                        Log($"  {s.Name}: {KeyOf(t)} refused ({SecurityHelper.SanitizeError(ex)})");
                    }
                }
                SaveOriginals(originals);
            }
        }
        // A partial failure may have left the setting either way, so its state is read back.
        s.Applied = ok ? apply : ReadApplied(s);
        Log(ok ? $"{(apply ? "Hardened" : "Restored")}: {s.Name}"
               : $"{s.Name}: couldn't fully {(apply ? "apply" : "restore")} — Group Policy or a locked key refused part of it");
        return ok;
    }

    private static RegistryKey Hive(RegTweak t) => t.Hklm ? Registry.LocalMachine : Registry.CurrentUser;

    private static string KeyOf(RegTweak t) => (t.Hklm ? "HKLM\\" : "HKCU\\") + t.Path + "\\" + t.Name;

    private static void Harden(RegTweak t, Dictionary<string, StoredValue?> originals)
    {
        using var key = Hive(t).CreateSubKey(t.Path, writable: true);
        var current = key.GetValue(t.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // Only the first change records the "before": a second apply would record our own value.
        if (!SameValue(current, t.PrivacyValue) && !originals.ContainsKey(KeyOf(t)))
            originals[KeyOf(t)] = current == null ? null : StoredValue.From(key.GetValueKind(t.Name), current);
        key.SetValue(t.Name, t.PrivacyValue, t.Kind);
    }

    private static void Restore(RegTweak t, Dictionary<string, StoredValue?> originals)
    {
        var k = KeyOf(t);
        RegistryValueKind kind = t.Kind;
        object? value = t.DefaultValue;
        if (originals.TryGetValue(k, out var stored))
        {
            kind = stored?.Kind ?? t.Kind;
            value = stored?.ToValue();
        }
        if (value == null)
        {
            using var key = Hive(t).OpenSubKey(t.Path, writable: true);
            key?.DeleteValue(t.Name, throwOnMissingValue: false);
        }
        else
        {
            using var key = Hive(t).CreateSubKey(t.Path, writable: true);
            key.SetValue(t.Name, value, kind);
        }
        originals.Remove(k);
    }

    private static bool SameValue(object? current, object? wanted) => (current, wanted) switch
    {
        (null, null) => true,
        (null, _) or (_, null) => false,
        (byte[] a, byte[] b) => a.AsSpan().SequenceEqual(b),
        (string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase),
        (string[] a, string[] b) => a.SequenceEqual(b, StringComparer.OrdinalIgnoreCase),
        _ => Equals(current, wanted),
    };

    /// <summary>A registry value as it is kept on file: its kind and its data as text.</summary>
    private sealed record StoredValue(RegistryValueKind Kind, string Data)
    {
        public static StoredValue From(RegistryValueKind kind, object value) => new(kind, value switch
        {
            byte[] b => Convert.ToBase64String(b),
            string[] m => string.Join("\0", m),
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "",
        });

        public object ToValue() => Kind switch
        {
            RegistryValueKind.DWord => int.Parse(Data, System.Globalization.CultureInfo.InvariantCulture),
            RegistryValueKind.QWord => long.Parse(Data, System.Globalization.CultureInfo.InvariantCulture),
            RegistryValueKind.Binary => Convert.FromBase64String(Data),
            RegistryValueKind.MultiString => Data.Split('\0'),
            _ => Data,
        };
    }

    private static Dictionary<string, StoredValue?> LoadOriginals()
    {
        try
        {
            if (File.Exists(OriginalsPath))
            {
                var json = File.ReadAllText(OriginalsPath);
                SecurityHelper.ValidateJsonSize(json);
                return JsonSerializer.Deserialize<Dictionary<string, StoredValue?>>(json, SecurityHelper.SafeJsonOptions)
                       ?? new();
            }
        }
        catch { }
        return new();
    }

    private static void SaveOriginals(Dictionary<string, StoredValue?> originals)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            // Written aside and moved over, so a crash mid-write never loses the recorded originals.
            var tmp = OriginalsPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(originals));
            File.Move(tmp, OriginalsPath, true);
        }
        catch { }
    }

    // ── Catalogue ──
    // Ids match the Privacy Center's row maps. Policy values are absent by default (DefaultValue
    // null: restoring deletes them); per-user switches default to Windows' own "on".

    private static RegTweak Lm(string path, string name, int value) =>
        new() { Hklm = true, Path = path, Name = name, PrivacyValue = value };

    private static RegTweak Cu(string path, string name, int value, int? windowsDefault = null) =>
        new() { Path = path, Name = name, PrivacyValue = value, DefaultValue = windowsDefault };

    private static PrivacySetting Setting(string id, string name, string category, string description,
                                          params RegTweak[] tweaks) =>
        new() { Id = id, Name = name, Category = category, Description = description, Tweaks = tweaks.ToList() };

    internal static List<PrivacySetting> Catalog() => new()
    {
        Setting("telemetry", "Limit diagnostic data", Telemetry,
            "Sends Windows only the required diagnostic data (the lowest level this edition allows).",
            Lm(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0)),
        Setting("activity", "Stop activity history", Telemetry,
            "Windows stops collecting and uploading the apps, files and pages you used.",
            Lm(@"SOFTWARE\Policies\Microsoft\Windows\System", "EnableActivityFeed", 0),
            Lm(@"SOFTWARE\Policies\Microsoft\Windows\System", "PublishUserActivities", 0),
            Lm(@"SOFTWARE\Policies\Microsoft\Windows\System", "UploadUserActivities", 0)),
        Setting("feedback", "Stop feedback requests", Telemetry,
            "Windows no longer asks how it is doing.",
            Cu(@"SOFTWARE\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod", 0),
            Lm(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "DoNotShowFeedbackNotifications", 1)),
        Setting("typing", "Stop typing & inking collection", Telemetry,
            "Your typing and handwriting are no longer collected to personalise suggestions.",
            Cu(@"SOFTWARE\Microsoft\InputPersonalization", "RestrictImplicitTextCollection", 1, 0),
            Cu(@"SOFTWARE\Microsoft\InputPersonalization", "RestrictImplicitInkCollection", 1, 0),
            Cu(@"SOFTWARE\Microsoft\Input\TIPC", "Enabled", 0, 1)),
        Setting("wer", "Don't auto-send error reports", Telemetry,
            "Windows asks before sending a crash report; reports are still recorded on this PC.",
            Lm(@"SOFTWARE\Policies\Microsoft\Windows\Windows Error Reporting\Consent", "DefaultConsent", 1)),
        Setting("ceip", "Leave Customer Experience Program", Telemetry,
            "Turns off the Customer Experience Improvement Program.",
            Lm(@"SOFTWARE\Policies\Microsoft\SQMClient\Windows", "CEIPEnable", 0)),
        Setting("edgetelemetry", "Stop Edge usage metrics", Telemetry,
            "Edge stops sending usage and diagnostic data (Edge then notes it is managed by policy).",
            Lm(@"SOFTWARE\Policies\Microsoft\Edge", "DiagnosticData", 0),
            Lm(@"SOFTWARE\Policies\Microsoft\Edge", "MetricsReportingEnabled", 0)),
        Setting("search", "Keep Start search local", Telemetry,
            "Start search stops sending what you type to Bing and shows no web results.",
            Cu(@"SOFTWARE\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1),
            Cu(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", 0)),

        Setting("advertising", "Turn off advertising ID", Tracking,
            "Apps can no longer use your advertising ID to personalise ads.",
            Cu(@"SOFTWARE\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0, 1),
            Lm(@"SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo", "DisabledByGroupPolicy", 1)),
        Setting("tailored", "Stop tailored experiences", Tracking,
            "Microsoft stops using your diagnostic data for personalised tips, ads and recommendations.",
            Cu(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0, 1),
            Cu(@"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "DisableTailoredExperiencesWithDiagnosticData", 1)),
        Setting("apptrack", "Stop app launch tracking", Tracking,
            "Windows stops tracking which apps you start to rank Start and search.",
            Cu(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "Start_TrackProgs", 0)),
        Setting("suggestions", "Hide suggestions, tips & ads", Tracking,
            "No suggested apps in Start, no tips and tricks, no suggested content in Settings.",
            Cu(CdmPath, "SystemPaneSuggestionsEnabled", 0, 1),
            Cu(CdmPath, "SubscribedContent-338388Enabled", 0, 1),
            Cu(CdmPath, "SubscribedContent-338389Enabled", 0, 1),
            Cu(CdmPath, "SubscribedContent-353694Enabled", 0, 1),
            Cu(CdmPath, "SoftLandingEnabled", 0, 1)),
        Setting("consumerfeatures", "Block promoted app installs", Tracking,
            "Windows stops installing promoted apps and games by itself.",
            Lm(@"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "DisableWindowsConsumerFeatures", 1),
            Cu(CdmPath, "SilentInstalledAppsEnabled", 0, 1)),
        Setting("lockscreenads", "Hide lock screen ads", Tracking,
            "No fun facts, tips or ads on the lock screen.",
            Cu(CdmPath, "RotatingLockScreenOverlayEnabled", 0, 1),
            Cu(CdmPath, "SubscribedContent-338387Enabled", 0, 1)),

        new()
        {
            Id = "location", Name = "Deny location access", Category = "Caution", Caution = true,
            Description = "No app can read this PC's location. Maps, weather and Find my device stop working.",
            Tweaks =
            {
                new RegTweak
                {
                    Hklm = true, Kind = RegistryValueKind.String, Name = "Value",
                    Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location",
                    PrivacyValue = "Deny", DefaultValue = "Allow",
                },
            },
        },
        new()
        {
            Id = "recall", Name = "Block Windows Recall", Category = "Caution", Caution = true,
            Description = "Windows saves no Recall snapshots of your screen (Copilot+ PCs only).",
            Tweaks =
            {
                Cu(@"SOFTWARE\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis", 1),
                Lm(@"SOFTWARE\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis", 1),
            },
        },
    };
}
