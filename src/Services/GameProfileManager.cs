using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Manages per-game performance profiles. Each profile stores:
/// - Game process name
/// - Recommended emulator settings (per hardware tier)
/// - QoS port rules
/// - Priority boost configuration
///
/// Profiles are loaded from the built-in defaults. The active profile's id
/// is saved to %LocalAppData%/BRUTAL/profiles/.
/// </summary>
public class GameProfileManager
{
    private readonly string _dataDir;
    private string? _activeProfileId;

    // The line the profile log shows when nobody asked for the write.
    internal const string NotUserInitiatedLine =
        "  Emulator settings files: changed only when you apply a profile yourself — none changed";

    // The line the profile log shows when the look for emulators could not be finished.
    internal const string IncompleteLookLine =
        "  Emulator config: couldn't finish looking for every emulator — " +
        "set the values below in any this apply missed";

    private const string ActiveFile = "active.txt";

    // One apply at a time. Apply does a lot — writing configs, touching the file
    // the next launch reads, registry — and two running together can read the
    // other's files half-written or undo them. Removal takes the same lock.
    private readonly object _applyLock = new();

    // Emulators this apply has covered, with or without writing; see Reason.
    private readonly HashSet<string> _explained =
        new(System.StringComparer.Ordinal);

    // Plain messages this apply has already shown, so each appears once per apply.
    private readonly HashSet<string> _reasonLines =
        new(System.StringComparer.Ordinal);

    internal GameProfileManager(string dataDir)
    {
        _dataDir = dataDir;
    }

    /// <summary>
    /// Event raised when the manager logs a message, for UI consumption.
    /// </summary>
    public event Action<string>? OnLog;

    /// <summary>
    /// Gets the current active profile ID.
    /// </summary>
    public string? ActiveProfileId => _activeProfileId;

    public GameProfileManager()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRUTAL", "profiles"))
    { }

    private void Log(string msg) => OnLog?.Invoke(msg);

    /// <summary>
    /// Gets the built-in profiles offered as tested: mobile games only. An
    /// active profile is found by its id (<see cref="GetProfileById"/>), never
    /// by searching this list alone.
    /// </summary>
    public static GameProfile[] AllProfiles => GameProfileData.MobileOffered;

    /// <summary>
    /// Mobile game profiles no longer offered as tested.
    /// </summary>
    public static GameProfile[] RetiredProfiles => GameProfileData.MobileRetired;

    /// <summary>
    /// IDs of offered profiles with window-title keywords, for the boost
    /// service's profile launcher match. Pure, for testing.
    /// </summary>
    internal static IReadOnlyDictionary<string, string[]> WindowKeywordsById()
        => AllProfiles.Where(p => p.WindowKeywords.Length > 0)
            .ToDictionary(p => p.Id, p => p.WindowKeywords);

    /// <summary>
    /// The profiles the picker lists: what is offered plus the retired ones
    /// that are either active or still have something on the machine.
    /// Pure, for testing.
    /// </summary>
    internal static List<GameProfile> Listed(string? activeId,
        Func<string, bool>? leftOver = null)
        => [.. AllProfiles,
            .. RetiredProfiles.Where(p =>
                (activeId != null && p.Id == activeId) || Safe(leftOver, p.Id))];

    private static bool Safe(Func<string, bool>? probe, string id)
    {
        // A leftover probe that throws counts as "something left". The retired profile is then
        // listed rather than hidden.
        try { return probe?.Invoke(id) ?? false; }
        catch { return true; }
    }

    /// <summary>
    /// Whether a retired profile's QoS policies are still on the machine.
    /// Fail-safe: unreadable → true, the option stays. Pure-ish, for testing.
    /// </summary>
    internal static bool HasQosPoliciesFor(string profileId)
        => HasQosPoliciesFor(profileId, QosPolicyKeyNames);

    internal static bool HasQosPoliciesFor(
        string profileId, Func<IEnumerable<string>> keyNames)
    {
        try
        {
            var names = keyNames();
            // A null list means the QoS key could not be read. That counts as leftovers present,
            // so a retired profile stays listed rather than vanishing while its policies may still
            // be on the machine.
            return names == null || names.Any(n =>
                IsProfileQosKey(n, profileId) // current: {id}_{exe}_{proto}_{port}_brutal
                || string.Equals(n, profileId + "_brutal",
                    StringComparison.OrdinalIgnoreCase)); // old: {id}_brutal
        }
        catch { return true; }
    }

    /// <summary>
    /// The QoS policy key names, or null where they could not be read; the
    /// read's handle is closed either way.
    /// </summary>
    private static IEnumerable<string>? QosPolicyKeyNames()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\QoS");
            return key?.GetSubKeyNames() ?? [];
        }
        catch { return null; }
    }

    /// <summary>
    /// IDs of retired profiles that still have QoS policies on the machine,
    /// as of the last <see cref="RefreshRetiredLeftovers"/>.
    /// </summary>
    internal static IReadOnlySet<string> RetiredLeftovers => _retiredLeftovers;

    /// <summary>Recomputes the retired leftovers — after an apply or a removal,
    /// both of which rewrite the QoS subtree.</summary>
    internal static void RefreshRetiredLeftovers()
    {
        var names = QosPolicyKeyNames();
        var set = new HashSet<string>(StringComparer.Ordinal);
        // A null from QosPolicyKeyNames is handed on as it is. HasQosPoliciesFor treats null as
        // present, so an unreadable subtree lists every retired profile.
        foreach (var profile in RetiredProfiles)
            if (HasQosPoliciesFor(profile.Id, () => names!))
                set.Add(profile.Id);
        // The whole set is swapped in at once, so readers of RetiredLeftovers see either the old
        // set or the new one, never a half-built set.
        _retiredLeftovers = set;
    }

    /// <summary>
    /// Whether removing a profile also removes the emulator priority entries:
    /// only where no profile is active or the removed one is the active one.
    /// </summary>
    internal static bool RemovalOwnsEmulatorPriority(string? activeId, string profileId)
        => activeId == null || string.Equals(activeId, profileId, StringComparison.OrdinalIgnoreCase);

    // A retired profile is refused with a line saying why.
    internal static string? ApplyRefusal(GameProfile profile)
        => profile.Retired
            ? $"  {profile.Name} is no longer offered: {profile.RetiredReason} " +
              "Not applied. Remove deletes the priority and network entries an earlier apply added."
            : null;

    /// <summary>
    /// Applies a profile: configures the emulator and Windows settings.
    /// If <paramref name="customSettings"/> is provided, it overrides the
    /// tier-based settings — used by the auto-balance to apply per-game
    /// recommendations without cycling the gaming config up and down.
    /// </summary>
    public EmulatorApplyResult ApplyProfile(GameProfile profile, HardwareTier tier, string gpuVendor,
                                              EmulatorSettings? customSettings,
                                              bool userInitiated)
    {
        EmulatorApplyResult result;
        lock (_applyLock)
            result = ApplyProfileCore(profile, tier, gpuVendor, customSettings, userInitiated);
        // The writes above are what change the answer — after, not during, the apply.
        RefreshRetiredLeftovers();
        return result;
    }

    /// <summary>
    /// The renderer an apply recommends for a GPU vendor. Pure, for testing.
    /// </summary>
    public static string EffectiveRenderer(string gpuVendor, string chosen) => gpuVendor switch
    {
        "NVIDIA" => (chosen ?? "").Contains("DirectX", StringComparison.OrdinalIgnoreCase)
            ? "DirectX+" : "OpenGL+",
        "AMD" => "Vulkan",
        "Intel" => "OpenGL+",
        _ => "OpenGL+",
    };

    private EmulatorApplyResult ApplyProfileCore(GameProfile profile, HardwareTier tier, string gpuVendor,
                                              EmulatorSettings? customSettings,
                                              bool userInitiated)
    {
        // One key per profile, host, protocol and port, so applying again
        // rewrites the same policies. port.Replace('-', '_') and
        // port.Replace(':', '_') keep ranges and "A-B:P" forms valid in a key name.
        void WritePolicy(string exe, string proto, string port)
        {
            // Empty or blank ports in a profile are skipped rather than written as a policy with
            // no port.
            if (string.IsNullOrWhiteSpace(port)) return;
            // Just the endpoint after any colon — the boost service reads the same way.
            string remote = PcGameProfileManager.QosRemotePort(port);
            // A port of "27015-27030" becomes the key part "27015_27030". The same profile, host,
            // protocol and port always produce the same key name, so re-applying overwrites and
            // never duplicates.
            string portKey = port.Replace('-', '_').Replace(':', '_');
            // The profile id prefix and the "_brutal" suffix are what IsProfileQosKey matches on
            // removal. Changing this shape leaves old policies behind.
            string path = $@"SOFTWARE\Policies\Microsoft\Windows\QoS\{profile.Id}_{exe}_{proto}_{portKey}_brutal";
            using var key = Registry.LocalMachine.CreateSubKey(path, true);
            // CreateSubKey can return null. That host and port is then skipped silently.
            if (key is null) return;
            key.SetValue("Application Name", exe, RegistryValueKind.String);
            key.SetValue("DSCP Value", "46", RegistryValueKind.String); // EF = Expedited Forwarding (highest priority)
            key.SetValue("Throttle Rate", "-1", RegistryValueKind.String);
            key.SetValue("Protocol", proto, RegistryValueKind.String);
            key.SetValue("Local Port", "*", RegistryValueKind.String);
            key.SetValue("Local IP", "*", RegistryValueKind.String);
            key.SetValue("Local IP Prefix Length", "*", RegistryValueKind.String);
            key.SetValue("Remote Port", remote, RegistryValueKind.String);
            key.SetValue("Remote IP", "*", RegistryValueKind.String);
            key.SetValue("Remote IP Prefix Length", "*", RegistryValueKind.String);
            key.SetValue("Version", "1.0", RegistryValueKind.String);
        }

        // A retired profile is refused here; Remove still clears what an
        // earlier apply added.
        if (ApplyRefusal(profile) is { } withdrawn)
        {
            Log(withdrawn);
            // A refusal writes nothing: no priority, no QoS and no saved active id.
            return EmulatorApplyResult.NotLooked;
        }

        var settings = customSettings ?? profile.GetTierSettings(tier);
        string settingsSource = customSettings is not null ? "custom" : tier.ToString();
        Log($"▸ Applying profile: {profile.Name} ({settingsSource} settings)");

        // Step 1: Configure emulator priority (IFEO)
        foreach (var emuExe in EmulatorHostExes)
        {
            try
            {
                var ifeoPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + emuExe + @"\PerfOptions";
                using var key = Registry.LocalMachine.CreateSubKey(ifeoPath, true);
                // Both values are DWords as Windows reads them under PerfOptions. This block is
                // written for every host, installed or not.
                key?.SetValue("CpuPriorityClass", 6, RegistryValueKind.DWord); // ABOVE_NORMAL
                key?.SetValue("IoPriority", 3, RegistryValueKind.DWord);       // HIGH
            }
            catch { /* emulator not found or no write access */ }
        }

        Log($"  IFEO priority set for {EmulatorHostExes.Length} emulator host executables");

        var renderer = EffectiveRenderer(gpuVendor, settings.Renderer);
        Log($"  Recommended renderer for {gpuVendor}: {renderer}");

        // Step 2: Create QoS policies for this game's traffic
        if (profile.TcpPorts.Length > 0 || profile.UdpPorts.Length > 0)
        {
            try
            {
                // One set of priority policies per emulator host: each policy
                // names its process, so every host gets its own.
                foreach (var source in EmulatorHostExes)
                {
                    foreach (var tcpPort in profile.TcpPorts)
                        WritePolicy(source, "TCP", tcpPort);
                    foreach (var udpPort in profile.UdpPorts)
                        WritePolicy(source, "UDP", udpPort);
                }
            }
            catch { }

            Log($"  QoS policy created (TCP: {string.Join(",", profile.TcpPorts)} | UDP: {string.Join(",", profile.UdpPorts)})");
        }

        // Step 3: Emulator config changes (real file edits + explicit manual items)
        // Strictly user-initiated: triggers that are not a user action must not
        // reach this write path.
        var result = userInitiated ? ApplyEmulatorConfigs(profile, settings, renderer)
                                   : EmulatorApplyResult.NotLooked;
        if (!userInitiated)
            Log(NotUserInitiatedLine);

        // Persist before the success line: a failed write must not be narrated as "selected".
        _activeProfileId = profile.Id;
        var saved = SaveActiveProfile(profile.Id);
        // Anything other than Written is explained in the log, so a profile that will not survive
        // a restart is not reported as plainly saved.
        if (saved != ConfigFolder.Outcome.Written)
            Log(ActiveProfileNotSavedLine(saved));

        Log($"  Windows-side tuning applied (priority, QoS) for {profile.Name}.");
        if (result.Writes.Count > 0)
            Log(WrittenLine(result.Writes));
        if (result.Kept.Count > 0)
            Log(KeptLine(result.Kept));
        Log(ManualLine(settings, renderer, result));
        return result;
    }

    /// <summary>
    /// Whether every emulator this apply reached has the setting where or
    /// above it: written now, or already there. Pure, for testing.
    /// </summary>
    internal static bool SettledForEvery(string setting,
        IReadOnlyList<EmulatorWrite> writes, IReadOnlyList<EmulatorKept> kept,
        IReadOnlyCollection<string> detected, bool lookedEverywhere)
        => lookedEverywhere && detected.Count > 0 && detected.All(e =>
            writes.Any(w => w.Emulator == e && SettingOf(w.Key) == setting) ||
            kept.Any(k => k.Emulator == e && SettingOf(k.Key) == setting));

    /// <summary>
    /// The emulator write a resolved config entry describes: the setting and
    /// value after the last "|". Pure, for testing.
    /// </summary>
    internal static EmulatorWrite? WriteOf(string emulator, string resolvedEntry)
    {
        // Only the part after the last "|" is read. For an entry ending "|fps=120" the pair is
        // "fps=120", giving setting "fps" and value "120". A pair with no setting name before "="
        // gives null.
        var pair = resolvedEntry[(resolvedEntry.LastIndexOf('|') + 1)..];
        int split = pair.IndexOf('=');
        return split > 0 ? new EmulatorWrite(emulator, pair[..split], pair[(split + 1)..]) : null;
    }

    /// <summary>
    /// A per-instance key "bst.instance.Pie64.fps" gives "fps". A key with no dot is returned
    /// whole.
    /// </summary>
    private static string SettingOf(string key)
        => key[(key.LastIndexOf('.') + 1)..];

    /// <summary>
    /// A write in words a user can read: what the setting becomes, for the
    /// few the profiles write — the rest are shown as "setting value". Pure,
    /// for testing.
    /// </summary>
    internal static string Describe(EmulatorWrite w) => SettingOf(w.Key) switch
    {
        "fps" => "frame rate " + w.Value,
        "force_render" => "renderer " + w.Value,
        "render_mode" => "render mode " + w.Value,
        "enable_high_fps" => w.Value == "1" ? "high frame rate on" : "high frame rate " + w.Value,
        "enable_large_page" => w.Value == "1" ? "large pages on" : "large pages " + w.Value,
        "enable_tcp_optimization" => w.Value == "1" ? "TCP optimization on" : "TCP optimization " + w.Value,
        _ => SettingOf(w.Key) + " " + w.Value,
    };

    /// <summary>
    /// The profile log's line for files actually written. Pure, for testing.
    /// </summary>
    internal static string WrittenLine(IReadOnlyList<EmulatorWrite> writes)
        => "  Emulator settings written — " + PerEmulator(writes) + ".";

    /// <summary>
    /// The profile log's line for what is already where this profile wants it
    /// and was left as it is — same words as a write, told apart because
    /// nothing was written; each value names where it was read
    /// (<see cref="EmulatorKept.Where"/>) where there was more than one.
    /// Pure, for testing.
    /// </summary>
    internal static string KeptLine(IReadOnlyList<EmulatorKept> kept)
        => "  Already at or above this profile's, left as they were — " +
            PerEmulator([.. kept.Select(k => new EmulatorWrite(k.Emulator, k.Key, k.Current, k.Where))]) + ".";

    private static string PerEmulator(IReadOnlyList<EmulatorWrite> values) => string.Join("; ",
        values.GroupBy(w => w.Emulator).Select(g => {
            // Where several files of one emulator were involved, the location
            // is shown per value; where it is one, once.
            var wheres = g.Select(w => w.Where).Distinct().ToList();
            // One location for a whole emulator is named once after its name. Several locations
            // are named after each value. Identical descriptions are merged either way.
            return wheres.Count == 1
                ? $"{g.Key}{(wheres[0] != null ? " (" + wheres[0] + ")" : "")}: " +
                    string.Join(", ", g.Select(Describe).Distinct())
                : $"{g.Key}: " + string.Join(", ", g.Select(w =>
                    Describe(w) + (w.Where != null ? " (" + w.Where + ")" : "")).Distinct());
        }));

    /// <summary>
    /// What to set by hand — only what no writable file already covered.
    /// Pure, for testing.
    /// </summary>
    internal static string ManualLine(EmulatorSettings s, string renderer, EmulatorApplyResult result)
    {
        // Frame rate counts as set where every detected emulator either got it now or already had
        // it at or above the target. Renderer below counts only actual writes, because kept values
        // are never recorded for it.
        bool fpsSet = result.SetForEvery("fps");
        var pending = new List<string>
        {
            $"Resolution " + s.Resolution,
            $"{s.CpuCores} CPU cores",
            $"{s.RamMB}MB RAM",
        };
        if (!result.WroteForEvery("force_render")) pending.Add("Renderer " + renderer);
        if (!fpsSet) pending.Add($"Frame rate {s.TargetFps}");
        // The header changes when the frame rate still has to be set by hand, since the FPS will
        // not move otherwise.
        return (fpsSet ? "  Set these in your emulator ▸ Settings ▸ Engine: "
            : "  Set these in your emulator ▸ Settings ▸ Engine for the FPS to actually change: ")
            + string.Join(", ", pending) + ". Then set the in-game frame rate inside the game.";
    }

    /// <summary>
    /// Writes one emulator's config entries: <paramref name="write"/> makes the
    /// change and returns how many values it wrote (0 where nothing was
    /// changed). A throw counts as nothing written. Pure and static, for testing.
    /// </summary>
    internal static List<EmulatorWrite> WriteEntries(
        string emulator, IEnumerable<string> entries, int targetFps, string renderToken,
        Func<string, int> write)
        => WriteEntries(emulator, entries, targetFps, renderToken, e =>
            new Landed(write(e)), null);

    /// <summary>
    /// Variant with provenance: each write's landing place and each value
    /// already where the profile wants it, optionally collected into
    /// <paramref name="kept"/>.
    /// </summary>
    internal static List<EmulatorWrite> WriteEntries(
        string emulator, IEnumerable<string> entries, int targetFps, string renderToken,
        Func<string, Landed> write, List<EmulatorKept>? kept = null)
        => WriteEntriesAtOnce(emulator, entries, targetFps, renderToken, all =>
            [.. all.Select(e => { try { return write(e); } catch { return default; } })], kept);

    /// <summary>
    /// The seam for an emulator whose config is one file for every entry:
    /// all entries are handed over together. Anything thrown is no writes on
    /// record.
    /// </summary>
    internal static List<EmulatorWrite> WriteEntriesAtOnce(
        string emulator, IEnumerable<string> entries, int targetFps, string renderToken,
        Func<IReadOnlyList<string>, IReadOnlyList<Landed>> writeAll,
        List<EmulatorKept>? kept = null)
    {
        // The placeholders are filled before any writer sees an entry. For example, "fps={FPS}"
        // with a target of 120 becomes "fps=120".
        var all = entries
            .Select(e => e.Replace("{FPS}", targetFps.ToString(CultureInfo.InvariantCulture))
                          .Replace("{RENDER}", renderToken))
            .ToList();
        IReadOnlyList<Landed> results;
        // A writer that throws counts as no writes at all. Kept values it may have gathered before
        // throwing are still in the list.
        try { results = writeAll(all); } catch { return []; }

        var outcomes = new List<EmulatorWrite>();
        // Entries and results are paired by position. Extra items on either side are dropped
        // rather than misread.
        for (int i = 0; i < all.Count && i < results.Count; i++)
        {
            // A change is recorded once, where it landed.
            var meta = WriteOf(emulator, all[i]);
            if (meta is { } m)
            {
                // A write is recorded only where it changed something, with the place it landed.
                if (results[i].Count > 0) outcomes.Add(m with { Where = results[i].Where });
                // A kept value is recorded even where nothing was written for the same entry. The
                // caller decides whether it shows.
                if (results[i].Kept is { } held)
                    kept?.Add(new EmulatorKept(emulator, m.Key, held, results[i].KeptWhere));
            }
        }
        return outcomes;
    }

    /// <summary>
    /// What a config means by leaving a setting out: LDPlayer's fps is 60
    /// where absent. Null where nothing is known. Pure, for testing.
    /// </summary>
    internal static int? AbsentMeans(string emulator, string setting)
        => emulator == "LDPlayer" && setting == "fps" ? 60 : null;

    /// <summary>
    /// The judgment for a raise-only setting (range in <see cref="RaiseOnly"/>):
    /// a target outside the range is Unknown. Where nothing is on record and
    /// the target is the highest the setting takes, it is a raise.
    /// Pure, for testing.
    /// </summary>
    internal static (RaiseVerdict Verdict, int Current) JudgeRaise(
        string setting, string? current, int? absentMeans, string? target)
    {
        // A setting not in RaiseOnly, a target that is not a whole number, or a target outside the
        // range is judged Unknown, so nothing is ever raised toward a value that cannot be
        // compared. For fps the range is 1–1000: a target of 1200 is Unknown.
        if (!RaiseOnly.TryGetValue(setting, out var shape)
            || WholeNumber(target) is not { } later || later < shape.Lo || later > shape.Hi)
            return (RaiseVerdict.Unknown, 0);
        // A setting that is absent falls back to what the emulator means by leaving it out. For
        // LDPlayer fps that is 60, so a target of 120 is a Raise from 60 and a target of 60 is
        // AlreadyEnough.
        var now = current == null ? absentMeans : WholeNumber(current);
        // Only a current value inside the range is compared. With fps at 144 and a target of 120
        // the verdict is AlreadyEnough and 144 is returned as the value kept.
        if (now is { } n && n >= shape.Lo && n <= shape.Hi)
            return (n >= later ? RaiseVerdict.AlreadyEnough : RaiseVerdict.Raise, n);
        // With nothing on record and no known default, a raise is only safe when the target is the
        // highest value the setting takes. For example, enable_high_fps with target 1 and no line
        // is a Raise. A current value that is present but unreadable is always Unknown.
        return current == null && now == null && later == shape.Hi
            ? (RaiseVerdict.Raise, 0)
            : (RaiseVerdict.Unknown, 0);
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces inside and decimals, so "-1" or "60.5" is unreadable
    /// rather than judged. Quotes around the number are removed first, as in BlueStacks' "60".
    /// </summary>
    private static int? WholeNumber(string? text) =>
        int.TryParse(text?.Trim().Trim('"').Trim(), NumberStyles.None,
            CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>The kept-line's number for what several sources already hold —
    /// the lowest, named as such when they differ.</summary>
    internal static string KeptValue(IReadOnlyCollection<int> found)
        => found.Min().ToString(CultureInfo.InvariantCulture) +
            (found.Distinct().Count() > 1 ? " or more" : "");

    private static string SettingName(string setting) =>
        setting == "enable_high_fps" ? "high frame rate setting" : "frame rate";

    internal static string UnknownCurrentLine(
        string emulator, string setting, string where, bool absent) =>
        !absent
            ? $"  {emulator}: couldn't read the {SettingName(setting)} {where}, and BRUTAL only ever raises one — not written"
            : $"  {emulator}: no {SettingName(setting)} {where} to compare with, and BRUTAL only ever raises one — not written";

    /// <summary>
    /// Looks for installed emulators: the scan, plus the install folder lookup
    /// for the emulators whose configs are edited, and whether both finished.
    /// Pure — the scan and the folder lookup are passed in.
    /// </summary>
    internal static EmulatorLook LookForEmulators(
        Func<string, string?> installFolder,
        Func<(IReadOnlyList<EmulatorFound> Found, bool NoTrouble)> scan)
    {
        IReadOnlyList<EmulatorFound> found;
        bool clean;
        try
        {
            (found, clean) = scan();
        }
        catch
        {
            found = [];
            clean = false;
        }
        var result = new List<EmulatorFound>();
        foreach (var (scannerName, name) in KnownEmulators)
        {
            string? install = null;
            // Install folders are only looked up for emulators whose configs are edited. The
            // others rely on the scan alone.
            if (GameProfileData.ConfigEmulators.Contains(name))
                try
                {
                    install = installFolder(name);
                }
                catch
                {
                    // A failed folder lookup marks the look incomplete but does not drop the
                    // emulator if the scan saw it.
                    clean = false;
                }
            var seen = found.Where(s => s.Name == scannerName)
                            .ToList();
            // An emulator counts as found by either the folder lookup or the scan. The lookup's
            // folder wins, and the scan's folder, possibly null, fills in otherwise.
            if (install   != null || seen.Count > 0)
            {
                result.Add(new EmulatorFound(
                    name, install ?? seen[0].Folder));
            }
        }
        return new EmulatorLook(result, clean);
    }

    // The real look: the emulator scanner's detected entries, and whether the
    // scan finished without trouble.
    private static (IReadOnlyList<EmulatorFound> Found, bool NoTrouble) ScanEmulators()
    {
        var found = EmulatorScanner.Scan(out var noTrouble)
            .Where(e => e.IsDetected)
            .Select(e => new EmulatorFound(
                e.Name,
                string.IsNullOrEmpty(e.Path) ? null : e.Path))
            .ToList();
        return (found, noTrouble);
    }

    /// <summary>
    /// Gets the install folder of a supported emulator, or null where none is
    /// found: where the registry records it first, then where installers put
    /// it, one level down (the Program Files folders are not recursed).
    /// </summary>
    private static string? DetectEmulatorPath(string emulatorName)
    {
        var reported = DetectEmulatorFromRegistry(emulatorName);
        if (reported != null) return reported;
        if (!EmulatorSearchPaths.TryGetValue(emulatorName, out var spots)) return null;

        // The usual Program Files folders on C:, D: and E:, plus wherever
        // Windows says Program Files is.
        foreach (var root in new[] {
            @"C:\Program Files",              @"C:\Program Files (x86)",
            @"D:\Program Files",              @"D:\Program Files (x86)",
            @"E:\Program Files",              @"E:\Program Files (x86)",
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tencent")})
        {
            // A root missing on this machine is skipped. The same folder may come up twice through
            // the special folders, and the first hit wins.
            if (!Directory.Exists(root)) continue;
            // One folder level down, not a recursive scan.
            foreach (var group in spots)
            {
                foreach (var relative in group)
                {
                    var candidate = Path.Combine(root, relative);
                    if (Directory.Exists(candidate)) return candidate;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Gets the install folder from the emulator's registry entries under
    /// HKLM: the value names either the folder or a file in it.
    /// </summary>
    private static string? DetectEmulatorFromRegistry(string emulatorName)
    {
        if (!EmulatorRegistryKeys.TryGetValue(emulatorName, out var keys)) return null;

        foreach (var (project, valueName, isFile) in keys)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(project);
                // A value that is missing, not a string, or blank moves on to the next key.
                if (key?.GetValue(valueName) is not string value || string.IsNullOrWhiteSpace(value)) continue;

                // A trailing separator is removed first, so GetDirectoryName of a folder path does
                // not just return the same folder.
                value = value.TrimEnd('\\', '/');
                var folder = isFile ? Path.GetDirectoryName(value) : value;
                // Only a folder that exists now is returned. A stale registry entry falls through
                // to the next key or to the Program Files search.
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    return folder;

                // Some installers write the folder itself rather than the
                // exe path.
                if (Directory.Exists(value))
                    return value;
            }
            catch { /* registry access limits are safe to ignore */ }
        }
        return null;
    }

    private static string RenderToken(string renderer)
    {
        // DirectX is checked first, then Vulkan. Anything else, including an empty renderer,
        // becomes "opengl".
        if (renderer.Contains("DirectX", StringComparison.OrdinalIgnoreCase)) return "directx";
        if (renderer.Contains("Vulkan", StringComparison.OrdinalIgnoreCase)) return "vulkan";
        return "opengl";
    }

    /// <summary>
    /// Real config changes for the emulators found on this machine.
    /// </summary>
    private EmulatorApplyResult ApplyEmulatorConfigs(GameProfile profile, EmulatorSettings settings, string renderer)
        => ApplyEmulatorConfigs(profile, settings, renderer, LiveEmulators);

    /// <summary>
    /// The entry point with the environment passed in: the look for emulators,
    /// the GameLoop config lookup, BlueStacks' data folder and whether
    /// BlueStacks is running.
    /// </summary>
    internal EmulatorApplyResult ApplyEmulatorConfigs(GameProfile profile, EmulatorSettings settings,
        string renderer, EmulatorEnvironment env)
    {
        // The recovery switch stops every emulator file write before the look. The result then
        // matches an apply that was not user-initiated.
        if (RecoveryMode.Suppressed(RecoveryWriter.EmulatorConfigWrite))
            return EmulatorApplyResult.NotLooked;

        var token = RenderToken(renderer);
        int changes = 0;
        var writes = new List<EmulatorWrite>();
        var kept = new List<EmulatorKept>();
        // Both sets belong to one apply. Clearing them here lets the same line appear again on the
        // next apply. The lock in ApplyProfile keeps two applies from sharing them.
        _explained.Clear();
        _reasonLines.Clear();
        var look = env.Look();
        foreach (var (emuName, emuPath) in look.Found)
        {
            if (!profile.EmulatorConfigs.TryGetValue(emuName, out var entries) || entries.Length == 0)
            {
                // A GameLoop with no AowConfig.ini found gets no line of its own here.
                var looked = emuName == "GameLoop"
                    && env.GameLoopConfig(emuPath, "AowConfig.ini") == null;
                // Null, which happens only for that GameLoop case, leaves the emulator
                // unexplained, so SummaryLine still names it.
                if (NothingListedLine(emuName, looked) is { } line)
                    Reason(emuName, line);
                continue;
            }

            if (emuName == "BlueStacks")
                // One pass over the whole file: every entry is judged against
                // the same read before anything is written.
                writes.AddRange(WriteEntriesAtOnce(emuName, entries, settings.TargetFps, token, all =>
                {
                    var results = WriteBlueStacksConfig(
                        env.BlueStacksData(), env.BlueStacksRunning(), all);
                    changes += results.Sum(x => x.Count);
                    return results;
                }, kept));
            else
                writes.AddRange(WriteEntries(emuName, entries, settings.TargetFps, token, resolvedEntry =>
                {
                    Landed results = emuName switch
                    {
                        "GameLoop" => WriteGameLoopConfig(
                            env.GameLoopConfig(emuPath,
                                resolvedEntry.Split('|')[0]),
                            resolvedEntry),
                        "LDPlayer" => WriteLdPlayerConfig(emuPath, resolvedEntry),
                        _ => default
                    };
                    changes += results.Count;
                    return results;
                }, kept));
        }
        // An emulator whose values were all kept has been accounted for, so the summary does not
        // claim it stores settings internally.
        foreach (var k in kept)
            _explained.Add(k.Emulator);
        var found = look.Found.Select(f => f.Name).ToList();
        var summary = SummaryLine(
            changes, found, _explained, look.Complete);
        if (summary != null) Log(summary);
        // Under a look that could not finish, a summary naming what was found
        // would claim a full search — the incomplete line says so.
        if (!look.Complete && found.Count > 0)
            Log(IncompleteLookLine);
        return new EmulatorApplyResult(writes, kept, found, look.Complete);
    }

    /// <summary>
    /// The profile log's line for a found emulator the profile lists no config
    /// changes for; null for GameLoop where it keeps no config. Pure, for testing.
    /// </summary>
    internal static string? NothingListedLine(string emulator, bool gameLoopKeepsNoConfig)
    {
        // Emulators whose configs are edited get a profile-specific line. Others get the line
        // saying their files are never edited.
        if (GameProfileData.ConfigEmulators.Contains(emulator))
            return !(emulator == "GameLoop" && gameLoopKeepsNoConfig)
                ? $"  {emulator}: this profile changes none of its settings — set the values below in {emulator}"
                : null;
        return $"  {emulator}: found — BRUTAL doesn't edit its settings files; set the values below in {emulator}";
    }

    // Marks an emulator as covered by a line of its own and shows the line
    // once per apply.
    private void Reason(string emulator, string line)
    {
        _explained.Add(emulator);
        Once(line);
    }

    private void Once(string line)
    {
        // A line already shown in this apply is not logged again. Reason still marks its emulator
        // as covered each time.
        if (_reasonLines.Add(line))
            Log(line);
    }

    /// <summary>
    /// The emulators this apply has covered with a line of their own.
    /// </summary>
    internal IReadOnlyCollection<string> Explained => _explained;

    /// <summary>
    /// The profile log's line for an apply's emulator configs, when one is
    /// owed; null where every found emulator's own line already covered it.
    /// Pure, for testing.
    /// </summary>
    internal static string? SummaryLine(int applied,
        IReadOnlyCollection<string> detected, IReadOnlyCollection<string> explained,
        bool lookedEverywhere)
    {
        // Any value written takes priority, even where other emulators failed. Their own lines say
        // why.
        if (applied > 0)
            return $"  Emulator config: {applied} value(s) written to disk";
        if (detected.Count == 0)
            return lookedEverywhere
                ? "  Emulator config: no supported emulator detected"
                : "  Emulator config: couldn't finish looking for emulators — set the values below in yours";
        var unaccounted = detected.Where(e => !explained.Contains(e)).ToList();
        // Null where every found emulator already has a line of its own, so nothing is said twice.
        return unaccounted.Count == 0 ? null
            : "  Emulator config: " + string.Join("/", unaccounted) +
                " found, but this build stores engine settings internally — set FPS / resolution / renderer in the emulator's own Settings ▸ Engine (values below)";
    }

    /// <summary>
    /// Writes one GameLoop ini entry ("file|[section]|key=value") into the
    /// config found by <see cref="FindGameLoopConfig"/>. Raise-only settings
    /// are left as they are where already at or above the target.
    /// </summary>
    internal Landed WriteGameLoopConfig(string? configPath, string entry)
    {
        var parts = entry.Split('|');
        // Only the three-part "file|[section]|key=value" form is handled. Anything else writes
        // nothing and says nothing.
        if (parts.Length != 3) return default;
        var fileName = parts[0];
        var section = parts[1];
        var keyValue = parts[2];
        int eq = keyValue.IndexOf('=');
        // An entry with no setting name before "=" gives an empty setting. It is never raise-only,
        // so it goes straight to SetIniValue, which writes the line as given.
        var setting = eq > 0 ? keyValue[..eq] : "";
        int? keptAt = null;
        // No config found is not written — no ini is ever created.
        var outcome = configPath == null ? ConfigFolder.Outcome.NotFound
            : ConfigFolder.Rewrite(Path.GetDirectoryName(configPath)!,
                Path.GetFileName(configPath), text =>
            {
                var lines = SplitLines(text);
                // A value at or above the target is the user's and is left as it is.
                if (RaiseOnly.ContainsKey(setting))
                {
                    // Only the first matching line in the section is read, which is the line
                    // SetIniValue replaces.
                    var had = GetIniValue(lines, section, setting);
                    var (what, now) = JudgeRaise(setting, had, AbsentMeans("GameLoop", setting), keyValue[(eq + 1)..]);
                    if (what == RaiseVerdict.AlreadyEnough)
                    {
                        keptAt = now;
                        // Returning null makes Rewrite report Unchanged. keptAt then turns that
                        // into a kept value below.
                        return null; // keeps the folder's saved time
                    }
                    if (what == RaiseVerdict.Unknown)
                    {
                        Reason("GameLoop", UnknownCurrentLine(
                            "GameLoop", setting, "in " + fileName, had == null));
                        return null;
                    }
                }
                var updated = SetIniValue(lines, section, keyValue);
                return updated == null ? null : JoinLines(updated);
            });
        switch (outcome)
        {
            case ConfigFolder.Outcome.NotFound:
                // Once rather than Reason: the emulator is not marked as covered, so the summary
                // line can still name it.
                Once("  GameLoop: real " + fileName + " not found in user-data locations — no config updated");
                return default;
            case ConfigFolder.Outcome.Unchanged:
                // Unchanged without keptAt covers both an unknown current value (already explained
                // by Reason) and an entry with no "=".
                return keptAt is { } at ? new Landed(0, Kept: at.ToString(CultureInfo.InvariantCulture)) : default;
            case ConfigFolder.Outcome.Written:
                return new Landed(1);
            default:
                Reason("GameLoop", NothingWrittenLine(
                    "GameLoop", fileName, "its folder", outcome));
                return default;
        }
    }

    /// <summary>
    /// A setting's first value in a section ("name=value", the text after the
    /// "=") — null where the section or the setting is not there.
    /// </summary>
    internal static string? GetIniValue(IReadOnlyList<string> lines, string section, string key)
    {
        int start = -1;
        for (int i = 0; i < lines.Count; i++)
            if (lines[i].Trim().Equals(section, StringComparison.OrdinalIgnoreCase))
            { start = i; break; }
        // A section that is not there means the setting is not there, whatever later sections
        // hold.
        if (start < 0) return null;
        for (int i = start + 1; i < lines.Count; i++)
        {
            var line = lines[i].TrimStart();
            // The next section header ends the search, so a key in a later section is never read
            // as this one's.
            if (line.StartsWith('[')) break;
            if (line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                return line[(key.Length + 1)..];
        }
        return null;
    }

    /// <summary>
    /// The profile log's line for a config that was not written, from what
    /// the folder check and rewrite found. Pure, for testing.
    /// </summary>
    internal static string NothingWrittenLine(string emulator, string fileName,
        string folder, ConfigFolder.Outcome outcome)
    {
        if (outcome == ConfigFolder.Outcome.NotPlainFolder)
            return $"  {emulator}: {folder} isn't a plain folder (it is, or sits under, a link) — {fileName} not written";
        var tail = outcome switch
        {
            ConfigFolder.Outcome.NotFound => $"no {fileName} in {folder}",
            ConfigFolder.Outcome.NotPlainFile =>
                $"{fileName} isn't a plain file (a link, or a file with another name too)",
            ConfigFolder.Outcome.CouldNotWrite => "couldn't write " + fileName,
            ConfigFolder.Outcome.TooLarge =>
                $"{fileName} is larger than any settings file BRUTAL edits",
            ConfigFolder.Outcome.CouldNotKeepPermissions =>
                $"couldn't give the new {fileName} the old one's owner and permissions",
            _ => "couldn't read " + fileName,
        };
        return $"  {emulator}: {tail} — not written";
    }

    /// <summary>
    /// Finds a GameLoop config file among the user-data folders, then under
    /// the install folder: the first candidate that is not absent.
    /// </summary>
    private static string? FindGameLoopConfig(string? emuPath, string fileName)
    {
        var userHome      = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var localAppData   = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var candidates = new[]
        {
            Path.Combine(userHome, "AppData", "Roaming", "TxGameAssistant", "ui", fileName),
            Path.Combine(roamingAppData, "TxGameAssistant", "ui", fileName),
            Path.Combine(roamingAppData, "TxGameAssistant", fileName),
            Path.Combine(localAppData, "TxGameAssistant", "ui", fileName),
            Path.Combine(localAppData, "TxGameAssistant", fileName),
            Path.Combine(userHome, "AppData", "Local", "TxGameAssistant", "ui", fileName),
        };
        var install = emuPath == null ? Array.Empty<string>() : new[] {
            Path.Combine(emuPath, "ui", fileName),
            Path.Combine(emuPath, "gameloop", "config", fileName),
            Path.Combine(emuPath, "config", fileName),
            Path.Combine(emuPath, fileName),
        };
        // The first path whose probe reports anything other than NotFound is taken, even one that
        // is a link or unreadable. The write then reports why it did not happen, rather than
        // falling back to a later candidate.
        return FirstNotAbsent(candidates.Concat(install),
            p => ConfigFolder.Probe(Path.GetDirectoryName(p)!, Path.GetFileName(p)));
    }

    // Where BlueStacks records its data folder (UserDefinedDir) and its
    // instance folders (DataDir): the 64-bit view first, WOW6432Node after.
    private static readonly string[] BlueStacksDataKeys =
    [
        @"SOFTWARE\BlueStacks_nxt",
        @"SOFTWARE\WOW6432Node\BlueStacks_nxt",
    ];
    private const string BlueStacksDataValue = "UserDefinedDir";
    private const string BlueStacksInstancesValue = "DataDir";

    /// <summary>Where BlueStacks keeps its data — see <see cref="DataDirLookup"/>.</summary>
    internal readonly record struct BlueStacksData(
        DataDirLookup State, string? Dir = null, string? InstancesDir = null);

    internal enum DataDirLookup
    {
        CouldNotRead, NotOnRecord, Found,
    }

    /// <summary>
    /// Where BlueStacks 5 keeps its data folder, from its HKLM records: the
    /// first key that names one, else whether every key was readable.
    /// </summary>
    internal static BlueStacksData LocateBlueStacksData()
    {
        var found = new List<BlueStacksData>();
        foreach (var path in BlueStacksDataKeys)
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                found.Add(BlueStacksDataFrom(key?.GetValue(BlueStacksDataValue),
                    key?.GetValue(BlueStacksInstancesValue)));
            }
            catch { found.Add(new BlueStacksData(DataDirLookup.CouldNotRead)); }
        return CombineLookups(found);
    }

    internal static BlueStacksData BlueStacksDataFrom(object? userDefinedDir, object? dataDir = null)
    {
        var dir = AbsoluteFolder(userDefinedDir);
        // The instances folder is kept only alongside a found data folder. A missing or unusable
        // one leaves LiveInstances trusting the file's names.
        return dir == null ? new(DataDirLookup.NotOnRecord)
            : new(DataDirLookup.Found, dir, AbsoluteFolder(dataDir));
    }

    /// <summary>The first lookup that found the folder; else not on record
    /// where every key said so, and could-not-read otherwise.</summary>
    internal static BlueStacksData CombineLookups(IReadOnlyList<BlueStacksData> views)
    {
        foreach (var view in views)
            if (view.State == DataDirLookup.Found)
                return view;
        // An empty list is CouldNotRead, never NotOnRecord. Only a unanimous "not on record" from
        // at least one key says nothing is installed.
        return views.Count > 0 && views.All(v => v.State == DataDirLookup.NotOnRecord)
            ? new(DataDirLookup.NotOnRecord)
            : new(DataDirLookup.CouldNotRead);
    }

    private static string? AbsoluteFolder(object? value)
    {
        if (value is not string s || string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // Only a fully qualified path with no invalid characters is accepted. A relative or
        // drive-relative value is treated as not on record.
        return s.IndexOfAny(Path.GetInvalidPathChars()) < 0 &&
               Path.IsPathFullyQualified(s) ? s : null;
    }

    private static readonly string[] BlueStacksProcesses =
        ["HD-Player", "HD-MultiInstanceManager", "BstkSVC"];

    /// <summary>
    /// Whether BlueStacks is open right now — its instance files are not
    /// meant to be edited while it is. Null where the answer could not be
    /// read: the caller skips the write then, as for every failed source.
    /// </summary>
    internal static bool? BlueStacksRunning() => AnyRunning(BlueStacksProcesses, CountProcesses);

    /// <summary>True where any named process is in the count; null where a
    /// count failed. Pure, for testing.</summary>
    internal static bool? AnyRunning(IEnumerable<string> names, Func<string, int> count)
    {
        try
        {
            foreach (var name in names)
                if (count(name) > 0) return true;
            return false;
        }
        catch { return null; }
    }

    private static int CountProcesses(string name)
    {
        var processes = Process.GetProcessesByName(name);
        try
        {
            return processes.Length;
        }
        finally
        {
            // Every Process from GetProcessesByName holds a handle, so all are disposed even
            // though only the count is used.
            foreach (var process in processes)
                process.Dispose();
        }
    }

    /// <summary>The plain "name.config|key=value" entry, or null where the
    /// file part is not a plain name.</summary>
    private static (string File, string Key, string Value)? FlatEntry(string entry)
    {
        var parts = entry.Split('|');
        // The file part must be a plain name, so an entry can never point the write outside the
        // data folder.
        if (parts.Length != 2 || !ConfigFolder.IsPlainName(parts[0]))
            return null;
        int eq = parts[1].IndexOf('=');
        // "bst.feature=1" splits into key "bst.feature" and value "1". A missing "=" or an empty
        // key gives null.
        return eq > 0 ? (parts[0], parts[1][..eq], parts[1][(eq + 1)..]) : null;
    }

    /// <summary>
    /// BlueStacks' config: flat key=value lines in its data folder, written
    /// only while BlueStacks is closed. Per-instance keys
    /// ("bst.instance.&lt;Name&gt;.key", or "*" for every live instance) are
    /// written for the instances whose folders are there; raise-only
    /// settings (<see cref="RaiseOnly"/>) are raised only where below the
    /// target, and one unreadable instance holds the setting for all.
    /// Never throws.
    /// </summary>
    /// <param name="running">BlueStacksRunning's answer: true skips the write
    /// and names why; null (unknown) skips it and names that.</param>
    internal IReadOnlyList<Landed> WriteBlueStacksConfig(
        BlueStacksData data, bool? running, IReadOnlyList<string> entries)
    {
        var parsed = entries.Select(FlatEntry).ToArray();
        var results = new Landed[entries.Count];
        // plan and left are indexed like entries, so results[i] always describes entries[i]. This
        // matters because WriteEntriesAtOnce pairs them by position.
        var plan = new (string[] Keys, string Value, string? Where)?[entries.Count];
        var left = new (string Kept, string Where)?[entries.Count];
        // The file the first well-formed entry names is the only file this pass opens. Entries
        // naming another file are skipped in the loop below. Where no entry is well-formed, every
        // result stays default.
        if (parsed.FirstOrDefault(p => p.HasValue) is not { } first)
            return results;
        var fileName = first.File;

        switch (data.State)
        {
            case DataDirLookup.CouldNotRead:
                Reason("BlueStacks", "  BlueStacks: couldn't read where BlueStacks keeps its settings — not written");
                return results;
            case DataDirLookup.NotOnRecord:
                Reason("BlueStacks", $"  BlueStacks: this install records no BlueStacks 5 settings folder, so no {fileName} — not written");
                return results;
        }

        var outcome = ConfigFolder.Rewrite(data.Dir!, fileName, text =>
        {
            var source = SplitLines(text);
            // A JSON-looking file is left alone, because flat key=value lines appended to it would
            // break it.
            if (LooksLikeJson(source))
            {
                // The flat writer's shape does not fit a JSON file, and
                // mangling it is worse than leaving the old setting.
                Reason("BlueStacks", $"  BlueStacks: {fileName} isn't in a format BRUTAL writes — not written");
                return null;
            }

            // The instances the file names, narrowed to those whose folders
            // are still there.
            var inFile = InstancesIn(source);
            // The file's instance names narrowed to those with a folder in the instances folder. A
            // deleted instance whose lines remain is never written.
            var liveInstances = LiveInstances(inFile, data.InstancesDir);
            string? blocked = null;

            for (int i = 0; i < parsed.Length; i++)
            {
                if (parsed[i] is not { } parsedEntry
                    || !string.Equals(parsedEntry.File, fileName, StringComparison.OrdinalIgnoreCase))
                    continue;
                var (_, key, value) = parsedEntry;

                // Values are written in double quotes; an already-quoted
                // value is written back as it stands.
                var target = value.Length >= 2 && value[0] == '"' && value[^1] == '"'
                    ? value
                    : "\"" + value.Trim('"') + "\"";

                if (InstancePrefix(key) is not { } prefix)
                {
                    plan[i] = ([key], target, null); // a plain file key: written where it sits
                    continue;
                }
                var setting = key[prefix.Length..];
                // A directly named instance is written only for that
                // instance; "*" goes to every live instance.
                var namedOne = prefix["bst.instance.".Length..^1];
                // "*" means every live instance. A named instance is matched case-insensitively
                // and only among live instances, so a name whose folder is gone writes nothing.
                var existing = namedOne == "*" ? liveInstances
                    : [.. liveInstances.Where(n => n.Equals(namedOne, StringComparison.OrdinalIgnoreCase))];
                if (existing.Count == 0)
                {
                    Reason("BlueStacks", namedOne != "*"
                        ? $"  BlueStacks: no {prefix.TrimEnd('.')} instance in {fileName} — not written"
                        : inFile.Count > 0
                            ? "  BlueStacks: no instance in " + fileName + " still has its folder in BlueStacks' data folder — not written"
                            : "  BlueStacks: no instance in " + fileName + " — not written");
                    continue;
                }
                if (!RaiseOnly.ContainsKey(setting))
                {
                    plan[i] = ([.. existing.Select(n => "bst.instance." + n + "." + setting)],
                        target, Instances(existing));
                    continue;
                }
                var raise = new List<string>();
                var held = new List<(string Name, int Value)>();
                // Each instance is judged on its own line. For example, instance A at 60 and
                // instance B at 144, with a target of 120, raise A and keep B.
                foreach (var name in existing)
                {
                    // Read from the file as it was read for this pass, not from the edits planned
                    // so far.
                    var had = FlatValue(source, "bst.instance." + name + "." + setting);
                    var (judgment, found) = JudgeRaise(setting, had,
                        AbsentMeans("BlueStacks", setting), value);
                    if (judgment == RaiseVerdict.Raise) raise.Add(name);
                    else if (judgment == RaiseVerdict.AlreadyEnough) held.Add((name, found));
                    else { blocked ??= UnknownCurrentLine("BlueStacks", setting,
                        "of instance " + name + " in " + fileName, had == null); break; }
                }
                if (raise.Count > 0)
                    plan[i] = ([.. raise.Select(n => "bst.instance." + n + "." + setting)],
                        target, Instances(raise));
                // Kept instances are reported with the lowest value found. For example, 144 and
                // 240 give "144 or more".
                if (held.Count > 0)
                    left[i] = (KeptValue([.. held.Select(k => k.Value)]),
                        Instances([.. held.Select(k => k.Name)]));
            }
            // One instance whose current value could not be judged clears the plan and the kept
            // record of every raise-only per-instance entry. Without this, some instances of the
            // same entry would be raised and others left alone.
            if (blocked != null)
            {
                Reason("BlueStacks", blocked);
                // One unreadable instance holds the whole entry: the target
                // is never applied to part of the family.
                for (int i = 0; i < parsed.Length; i++)
                    if (parsed[i] is { } heldEntry
                        && InstancePrefix(heldEntry.Key) is { } prefix
                        && RaiseOnly.ContainsKey(heldEntry.Key[prefix.Length..]))
                        (plan[i], left[i]) = (null, null);
            }

            // Returning null leaves the file untouched, and Rewrite then reports Unchanged.
            if (plan.All(x => x == null))
                return null; // nothing changed, nothing written anywhere

            // Written only while BlueStacks is known to be closed.
            if (running != false)
            {
                Reason("BlueStacks", running == true
                    ? "  BlueStacks: BlueStacks is open — close it and apply again; " + fileName + " not written"
                    : "  BlueStacks: couldn't tell whether BlueStacks is open — " + fileName + " not written");
                // Both arrays are cleared so the results after Rewrite report neither writes nor
                // kept values for an apply that did not write.
                Array.Clear(plan);
                Array.Clear(left);
                return null;
            }

            IReadOnlyList<string> updated = source;
            foreach (var p in plan)
                if (p is { } p2) updated = SetFlatKeys(updated, p2.Keys, p2.Value);
            return JoinLines(updated);
        });
        if (outcome is ConfigFolder.Outcome.Unchanged or ConfigFolder.Outcome.Written)
        {
            for (int i = 0; i < plan.Length; i++)
            {
                // A write is counted only where Rewrite reports Written. Under Unchanged, only the
                // kept values are reported.
                var changed = outcome == ConfigFolder.Outcome.Written ? plan[i] : null;
                var held = left[i];
                if (changed is not null || held is not null)
                    results[i] = new Landed(changed?.Keys.Length ?? 0, changed?.Where, held?.Kept, held?.Where);
            }
        }
        else Reason("BlueStacks", NothingWrittenLine("BlueStacks", fileName,
            "its settings folder", outcome));
        return results;
    }

    private static string Instances(IReadOnlyList<string> names) =>
        (names.Count == 1 ? "instance " : "instances ") + string.Join(", ", names);

    /// <summary>
    /// The value of a flat config key, as written after the "=" — null where
    /// it is not there. Pure, for testing.
    /// </summary>
    internal static string? FlatValue(IReadOnlyList<string> lines, string key)
    {
        foreach (var line in lines)
        {
            var rest = line.TrimStart();
            if (rest.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                return rest[(key.Length + 1)..];
            // Also matches the quoted-key spelling "\"key\"=value". A quoted key with no "="
            // yields an empty value rather than null, so it counts as present but unreadable.
            if (rest.StartsWith("\"" + key + "\"", StringComparison.OrdinalIgnoreCase))
            {
                int eq = rest.IndexOf('=');
                return eq > 0 ? rest[(eq + 1)..] : "";
            }
        }
        return null;
    }

    /// <summary>
    /// The instance prefix a per-instance key starts with
    /// ("bst.instance.Pie64.fps" → "bst.instance.Pie64."), or null for keys
    /// that are not one. Pure, for testing.
    /// </summary>
    internal static string? InstancePrefix(string key)
    {
        if (!key.StartsWith("bst.instance.", StringComparison.OrdinalIgnoreCase)) return null;
        int dot = key.IndexOf('.', "bst.instance.".Length);
        // A key with nothing between "bst.instance." and the next dot, such as
        // "bst.instance..fps", has no instance name and gets null. A key with no dot after the
        // name, such as "bst.instance.Pie64", also gets null.
        return dot <= "bst.instance.".Length ? null : key[..(dot + 1)];
    }

    // "bst.instance.<Name>.<key>=" lines; the name stops at the first dot.
    private static readonly System.Text.RegularExpressions.Regex BstInstanceKey =
        new(@"^\s*bst\.instance\.([^.=\s""*]+)\.[^=]+=",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The instance names in a config's "bst.instance.&lt;Name&gt;.*" keys,
    /// in first-appearance order. Pure, for testing.
    /// </summary>
    internal static List<string> InstancesIn(IEnumerable<string> lines)
    {
        var names = new List<string>();
        foreach (var line in lines)
        {
            var match = BstInstanceKey.Match(line);
            // Names are compared case-insensitively, so "Pie64" and "pie64" count as one instance.
            // The first spelling seen is kept.
            if (match.Success && !names.Contains(match.Groups[1].Value, StringComparer.OrdinalIgnoreCase))
                names.Add(match.Groups[1].Value);
        }
        return names;
    }

    /// <summary>
    /// The names the settings file refers to, narrowed to those with a folder
    /// in the instances folder. Where that folder is not known or cannot be
    /// listed, the file's names stand.
    /// </summary>
    internal static List<string> LiveInstances(List<string> inFile, string? instancesDir)
    {
        // With no instances folder on record, or an unreadable one, the file's names stand
        // unfiltered.
        if (instancesDir == null) return inFile;
        HashSet<string> live;
        try
        {
            live = new HashSet<string>(Directory.GetDirectories(instancesDir)
                .Select(Path.GetFileName)
                .Select(n => n!), StringComparer.OrdinalIgnoreCase);
        }
        catch { return inFile; }
        // The file's order is kept, which is the order instances are listed in log lines.
        return [.. inFile.Where(live.Contains)];
    }

    /// <summary>Sets each key's value — where the key is there (the quote
    /// spelling is the caller's), otherwise at the end. Every other line is
    /// passed through as read. Pure, for testing.</summary>
    internal static List<string> SetFlatKeys(IReadOnlyList<string> lines,
        IEnumerable<string> keys, string value)
    {
        var result = new List<string>(lines);
        foreach (var key in keys)
        {
            // Both spellings of the key are found. Whichever one is there is replaced by the
            // unquoted form key=value.
            int i = result.FindIndex(l => { var r = l.TrimStart(); return
                r.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase) ||
                r.StartsWith("\"" + key + "\"", StringComparison.OrdinalIgnoreCase); });
            if (i >= 0) result[i] = key + "=" + value;
            else result.Add(key + "=" + value);
        }
        return result;
    }

    /// <summary>Whether a config reads as JSON: its first non-blank line opens
    /// an object or an array.</summary>
    private static bool LooksLikeJson(IEnumerable<string> lines)
    {
        var first = lines.Select(l => l.TrimStart()).FirstOrDefault(l => l.Length > 0);
        // Blank lines are skipped. An empty file does not look like JSON.
        return first is { } f && (f[0] == '{' || f[0] == '[');
    }

    /// <summary>Line bodies, independent of the file's line endings — the
    /// write re-joins with the system's own ending.</summary>
    internal static List<string> SplitLines(string text)
    {
        var lines = new List<string>();
        // StringReader.ReadLine accepts "\r\n", "\n" and "\r", so mixed endings split the same
        // way.
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
            lines.Add(line);
        return lines;
    }

    /// <summary>
    /// Every line, the last included, ends with Environment.NewLine. A file read without a final
    /// newline is written back with one.
    /// </summary>
    private static string JoinLines(IEnumerable<string> lines)
        => string.Concat(lines.Select(line => line + Environment.NewLine));

    /// <summary>
    /// LDPlayer's instance configs: each vms\config\leidianN.config whose JSON
    /// parses gets "basicSettings.fps" raised to the target — left as it is
    /// where already at or above it. Configs that fail to parse are left
    /// untouched.
    /// </summary>
    internal Landed WriteLdPlayerConfig(string? emuPath, string entry)
    {
        var parts = entry.Split('|');
        if (parts.Length != 2) return default;
        var pair = parts[1];
        int eq = pair.IndexOf('=');
        if (eq < 0) return default;
        var key = pair[..eq];
        var value = pair[(eq + 1)..];
        // Only fps maps to a JSON key. Any other setting in an LDPlayer entry writes nothing.
        var jsonKey = key == "fps" ? "basicSettings.fps" : null;
        if (jsonKey == null) return default;

        // The scan can report LDPlayer without a folder. There is then nowhere to look for
        // vms\config.
        if (emuPath == null)
        {
            Reason("LDPlayer", "  LDPlayer: found, but not where it is installed — not written");
            return default;
        }
        var configDir = Path.Combine(emuPath, "vms", "config");
        switch (ConfigFolder.CheckFolder(configDir))
        {
            case ConfigFolder.Outcome.NotFound:
                Reason("LDPlayer", "  LDPlayer: no vms\\config folder in its install folder — not written");
                return default;
            case ConfigFolder.Outcome.NotPlainFolder:
                Reason("LDPlayer", "  LDPlayer: its vms\\config folder isn't a plain folder (it is, or sits under, a link) — not written");
                return default;
            case ConfigFolder.Outcome.Read:
                break;
            default:
                Reason("LDPlayer",
                    "  LDPlayer: couldn't read its vms\\config folder — not written");
                return default;
        }

        string[] instanceFiles;
        try
        {
            instanceFiles = Directory.GetFiles(
                configDir, "leidian*.config")
                .Select(Path.GetFileName).Select(n => n!)
                .Where(n => LdInstanceConfig.IsMatch(n)).ToArray();
        }
        catch
        {
            Reason("LDPlayer", "  LDPlayer: couldn't read its vms\\config folder — not written");
            return default;
        }
        if (instanceFiles.Length == 0)
        {
            Reason("LDPlayer", "  LDPlayer: no instance config (leidianN.config) in vms\\config — not written");
            return default;
        }

        var outcomes = instanceFiles
            .Select(f => (File: f, Result: WriteLdPlayerJson(configDir, f, jsonKey, key, value)))
            .ToList();
        var written = outcomes
            .Where(o => o.Result.Outcome == ConfigWrite.Written)
            .Select(o => o.File).ToList();
        var held = outcomes
            .Where(o => o.Result.Outcome == ConfigWrite.AlreadyEnough)
            .ToList();
        // Every instance took the change or already had it: the files are
        // named only where both kinds were involved.
        if (written.Count + held.Count == instanceFiles.Length)
        {
            // File names are given only where both kinds occur, so the log can say which instance
            // got which.
            bool both = written.Count > 0 && held.Count > 0;
            return new Landed(written.Count,
                both ? string.Join(", ", written) : null,
                held.Count > 0 ? KeptValue(
                    [.. held.Select(o => o.Result.Current)]) : null,
                both ? string.Join(", ", held.Select(o => o.File)) : null);
        }
        // For example, 2 written, 1 kept and 4 configs give "written to 2 of 4 instances and
        // already at or above it in 1 — set it in the remaining 1".
        Reason("LDPlayer", written.Count > 0
            ? $"  LDPlayer: {Describe(new EmulatorWrite("LDPlayer", key, value))}" +
                $" written to {written.Count} of {instanceFiles.Length} instances" +
                (held.Count > 0 ? $" and already at or above it in {held.Count}"
                    + $" — set it in the remaining {instanceFiles.Length - written.Count - held.Count}"
                 : " — set it in the others")
            : LdNothingWrittenLine(outcomes.Select(o => (o.File, o.Result.Outcome)).ToList()));
        return default;
    }

    /// <summary>
    /// The profile log's line for LDPlayer when no instance config was
    /// written: the configs grouped by what happened to them. Pure, for testing.
    /// </summary>
    internal static string LdNothingWrittenLine(IReadOnlyList<(string File, ConfigWrite Outcome)> outcomes)
    {
        // More than three files are counted rather than named.
        static string Names(List<string> files) =>
            files.Count > 3 ? $"{files.Count} instance configs" : string.Join(", ", files);

        var parts = new List<string>();
        // Groups follow the enum's declared order, so the same mix of outcomes always reads the
        // same way.
        foreach (var group in outcomes.Where(o => o.Outcome != ConfigWrite.Written)
                     .GroupBy(o => o.Outcome).OrderBy(g => g.Key))
        {
            var files = group.Select(o => o.File).ToList();
            bool one = files.Count == 1;
            parts.Add(group.Key switch
            {
                ConfigWrite.NotFound => "couldn't find " + Names(files),
                ConfigWrite.NotRecognised => Names(files) + " " + (one ? "isn't" : "aren't") + " in a format BRUTAL writes",
                ConfigWrite.NotPlainFile => Names(files) + " " + (one ? "isn't a plain file" : "aren't plain files"),
                ConfigWrite.TooLarge => Names(files) + " " + (one ? "is" : "are") + " larger than any settings file BRUTAL edits",
                ConfigWrite.CouldNotKeepPermissions => "couldn't keep the owner and permissions of " + Names(files),
                ConfigWrite.CouldNotWrite => "couldn't write " + Names(files),
                ConfigWrite.AlreadyEnough => Names(files) + " already " + (one ? "has" : "have") + " it or more",
                ConfigWrite.CurrentUnknown => "couldn't read the frame rate in " + Names(files) + ", and BRUTAL only ever raises one",
                _ => "couldn't read " + Names(files),
            });
        }
        return "  LDPlayer: " + string.Join("; ", parts) + " — not written";
    }

    /// <summary>
    /// The ways one instance config can end up.
    /// </summary>
    internal enum ConfigWrite
    {
        CouldNotRead,
        NotFound,
        NotRecognised,
        NotPlainFile,
        TooLarge,
        /// <summary>
        /// The file would be changed and BRUTAL could not keep its owner
        /// and permissions on the file it writes (see ConfigFolder.Rewrite).
        /// </summary>
        CouldNotKeepPermissions,
        CouldNotWrite,
        Written,
        /// <summary>Already at or above where the profile wants it — no write.</summary>
        AlreadyEnough,
        /// <summary>
        /// A raise-only setting's current value could not be read where one
        /// is needed to judge it — never overwritten from a guess.
        /// </summary>
        CurrentUnknown,
    }

    /// <summary>
    /// Settings the writers only ever raise, with the range a value must lie
    /// in to be judged: fps 1–1000, enable_high_fps 0–1.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, (int Lo, int Hi)> RaiseOnly =
        new Dictionary<string, (int Lo, int Hi)> {
            ["fps"] = (1, 1000), ["enable_high_fps"] = (0, 1) };

    internal enum RaiseVerdict { Unknown, Raise, AlreadyEnough }

    private static (ConfigWrite Outcome, int Current) WriteLdPlayerJson(string configDir,
        string fileName, string jsonKey, string setting, string value)
    {
        int? keptAt = null;
        bool unknown = false;
        var outcome = ConfigFolder.Rewrite(configDir, fileName, text =>
        {
            JsonObject? root;
            // A file that is not valid JSON, or whose root is not an object, parses to null and is
            // left as it is.
            try { root = JsonNode.Parse(text) as JsonObject; }
            catch { root = null; }
            if (root == null)
                return null;
            if (RaiseOnly.ContainsKey(setting))
            {
                // A string node gives its content, so "60" and 60 both judge as 60. A present key
                // holding an object gives "", which is unreadable and so Unknown.
                var had = root.TryGetPropertyValue(jsonKey, out var node) ? JsonText(node) : null;
                var (what, now) = JudgeRaise(setting, had, AbsentMeans("LDPlayer", setting), value);
                if (what == RaiseVerdict.AlreadyEnough)
                {
                    keptAt = now;
                    return null; // keeps the folder's saved time
                }
                if (what == RaiseVerdict.Unknown)
                {
                    unknown = true;
                    return null;
                }
            }
            // Numeric where the profile's value is a number; text otherwise.
            if (int.TryParse(value, out int n))
                root[jsonKey] = n;
            else
            {
                root[jsonKey] = value;
            }
            // The whole document is re-serialised indented, so formatting elsewhere in the file
            // may change where a value is written.
            return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        });
        switch (outcome)
        {
            case ConfigFolder.Outcome.Written: return (ConfigWrite.Written, 0);
            case ConfigFolder.Outcome.NotFound: return (ConfigWrite.NotFound, 0);
            case ConfigFolder.Outcome.Unchanged:
                // Unchanged splits three ways: kept at or above, current value unknown, or a file
                // that did not parse.
                return keptAt is { } at ? (ConfigWrite.AlreadyEnough, at)
                : unknown ? (ConfigWrite.CurrentUnknown, 0)
                : (ConfigWrite.NotRecognised, 0);
            case ConfigFolder.Outcome.NotPlainFile: return (ConfigWrite.NotPlainFile, 0);
            case ConfigFolder.Outcome.TooLarge: return (ConfigWrite.TooLarge, 0);
            case ConfigFolder.Outcome.CouldNotKeepPermissions: return (ConfigWrite.CouldNotKeepPermissions, 0);
            case ConfigFolder.Outcome.CouldNotWrite: return (ConfigWrite.CouldNotWrite, 0);
            default: return (ConfigWrite.CouldNotRead, 0);
        }
    }

    /// <summary>The text a JSON node holds: a string keeps its content
    /// (unquoted), any other value serialises as it appears in the file.</summary>
    private static string JsonText(JsonNode? node) =>
        node is JsonValue value
            ? (value.TryGetValue(out string? s) ? s : value.ToJsonString())
            : "";

    /// <summary>
    /// Sets "key=value" in an ini section: replaces the key's line where the
    /// section has it, otherwise inserts it right after the section header;
    /// a missing section is appended with the key. Returns null only where
    /// the entry has no "=". Pure, for testing.
    /// </summary>
    internal static List<string>? SetIniValue(
        IReadOnlyList<string> source, string section, string keyValue)
    {
        int eq = keyValue.IndexOf('=');
        if (eq < 0) return null;
        var key = keyValue[..eq];
        var lines = new List<string>(source);

        int start = -1;
        for (int i = 0; i < lines.Count; i++)
            if (lines[i].Trim().Equals(section, StringComparison.OrdinalIgnoreCase))
            { start = i; break; }
        if (start < 0)
        {
            // A blank line first, so the new section never runs into the last line.
            if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1]))
                lines.Add("");
            lines.Add(section);
            lines.Add(keyValue);
            return lines;
        }

        for (int i = start + 1; i < lines.Count; i++)
        {
            var line = lines[i].TrimStart();
            if (line.StartsWith('[')) break;
            // The key must be followed directly by "=". For a key "fps", the line "fps=60" matches
            // but "fps_max=60" does not.
            if (line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = keyValue;
                return lines;
            }
        }
        // A key the section lacks goes directly under its header, ahead of the section's other
        // lines.
        lines.Insert(start + 1, keyValue);
        return lines;
    }

    /// <summary>
    /// Removes a profile's priority and QoS entries. The emulator priority
    /// goes only where the removed profile is the active one (or none is).
    /// </summary>
    public void RemoveProfile(GameProfile profile)
    {
        lock (_applyLock)
            RemoveProfileCore(profile);
        // The same refresh as after an apply, because removal deletes QoS keys.
        RefreshRetiredLeftovers();
    }

    private void RemoveProfileCore(GameProfile profile)
    {
        Log($"▸ Removing profile: {profile.Name}");
        // A profile that is not active must not take away the emulator priority, which the active
        // profile also uses.
        bool ownsPriority = RemovalOwnsEmulatorPriority(_activeProfileId, profile.Id);
        if (ownsPriority)
        {
            foreach (var emuExe in EmulatorHostExes)
            {
                try
                {
                    Registry.LocalMachine.DeleteSubKeyTree(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + emuExe + @"\PerfOptions", false);
                }
                catch { }
            }
        }
        else
            Log("  The emulator's priority stays: it belongs to the profile applied now.");

        try
        {
            using var qos = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\QoS", true);
            if (qos != null)
            {
                foreach (var name in qos.GetSubKeyNames())
                {
                    // Only keys with this profile's id prefix and the "_brutal" suffix are
                    // removed. Other profiles' policies and keys added by others stay.
                    if (!IsProfileQosKey(name, profile.Id)) continue;
                    // Each key is deleted on its own, so one failure does not stop the rest.
                    try { qos.DeleteSubKeyTree(name, false); }
                    catch { }
                }
            }
        }
        catch { }

        // The older single-key form.
        try
        {
            // The single-key form is deleted as well, so a profile applied in that form is cleared
            // too. A missing key is ignored through the false argument.
            Registry.LocalMachine.DeleteSubKeyTree(
                @"SOFTWARE\Policies\Microsoft\Windows\QoS\" + profile.Id + "_brutal", false);
        }
        catch { }

        // The saved id is cleared only with the priority, so removing a profile that is not active
        // leaves the active one restorable.
        if (ownsPriority)
        {
            _activeProfileId = null;
            ClearActiveProfile();
        }
        Log("  Profile removed.");
    }

    /// <summary>
    /// Saves the active profile's id to active.txt. The profiles folder is
    /// created only under a parent that is missing or a plain folder.
    /// </summary>
    internal ConfigFolder.Outcome SaveActiveProfile(string profileId)
    {
        try
        {
            // A folder that is a link or unreadable is not written through. Creation happens only
            // where the profiles folder is missing.
            if (ConfigFolder.CheckFolder(_dataDir) == ConfigFolder.Outcome.NotFound)
            {
                var parent = Path.GetDirectoryName(_dataDir);
                // The parent must be missing or a plain folder. Directory.CreateDirectory would
                // otherwise build the profiles folder through a link.
                if (parent == null || ConfigFolder.CheckFolder(parent)
                        is not (ConfigFolder.Outcome.NotFound or ConfigFolder.Outcome.Read))
                    return ConfigFolder.Outcome.NotPlainFolder;
                Directory.CreateDirectory(_dataDir);
            }
            return ConfigFolder.Write(_dataDir, ActiveFile, profileId);
        }
        catch
        {
            return ConfigFolder.Outcome.CouldNotWrite;
        }
    }

    internal static string ActiveProfileNotSavedLine(ConfigFolder.Outcome outcome)
    {
        var why = outcome switch
        {
            ConfigFolder.Outcome.NotPlainFolder => "its folder is, or sits under, a link",
            ConfigFolder.Outcome.NotPlainFile => "active.txt is a link, or a file with another name too",
            ConfigFolder.Outcome.NotFound => "its folder could not be created",
            ConfigFolder.Outcome.CouldNotKeepPermissions => "couldn't keep active.txt's owner and permissions",
            ConfigFolder.Outcome.TooLarge => "active.txt is larger than BRUTAL reads",
            ConfigFolder.Outcome.CouldNotRead => "couldn't read active.txt",
            _ => "couldn't write active.txt",
        };
        return "  Active profile not saved, so it won't be restored at the next start: " + why;
    }

    internal ConfigFolder.Outcome ClearActiveProfile()
        => ConfigFolder.Delete(_dataDir, ActiveFile);

    /// <summary>
    /// Reads the saved active profile's id, or null where none could be read.
    /// </summary>
    public string? LoadActiveProfile()
    {
        var (outcome, text) = ConfigFolder.ReadText(_dataDir, ActiveFile);
        // A missing, unreadable or odd active.txt leaves the current in-memory id as it was and
        // returns null.
        if (outcome != ConfigFolder.Outcome.Read || text == null)
            return null;
        // Trimmed so a trailing newline from a hand edit still matches a profile id.
        _activeProfileId = text.Trim();
        return _activeProfileId;
    }

    /// <summary>
    /// Finds a profile by id among the offered profiles, then the retired ones.
    /// </summary>
    public GameProfile? GetProfileById(string id)
        => AllProfiles.FirstOrDefault(p => p.Id == id)
            ?? RetiredProfiles.FirstOrDefault(p => p.Id == id);

    internal static bool IsProfileQosKey(string keyName, string profileId)
        => keyName.StartsWith(profileId + "_", StringComparison.OrdinalIgnoreCase)
            && keyName.EndsWith("_brutal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The recommended emulator settings for a profile and tier, as text.
    /// </summary>
    public static string GetEmulatorSettingsSummary(GameProfile profile, HardwareTier tier, string gpuVendor)
    {
        var s = profile.GetTierSettings(tier);
        var renderer = EffectiveRenderer(gpuVendor, s.Renderer);
        return $"Resolution: {s.Resolution}\n" +
               $"CPU Cores: {s.CpuCores}\n" +
               $"RAM: {s.RamMB} MB\n" +
               $"DPI: {s.Dpi}\n" +
               $"Target FPS: {s.TargetFps}\n" +
               $"Renderer: {renderer}\n" +
               "V-Sync: OFF\n" +
               "Anti-Aliasing: OFF (emulator level)";
    }

    // Recomputed after every apply and removal.
    private static volatile IReadOnlySet<string> _retiredLeftovers = new HashSet<string>();

    // Emulator host processes the priority and QoS entries are written for.
    internal static readonly string[] EmulatorHostExes = [
        "AndroidEmulatorEn.exe", "aow_exe.exe", "HD-Player.exe",
        "dnplayer.exe", "Nox.exe", "MEmu.exe", "MuMuPlayer.exe"];

    /// <summary>The result of a look for emulators: each one found, and
    /// whether the scan and every folder lookup finished.</summary>
    internal sealed record EmulatorLook(
        IReadOnlyList<EmulatorFound> Found, bool Complete);

    /// <summary>
    /// Folder is null where only the scan saw the emulator and reported no path.
    /// </summary>
    internal readonly record struct EmulatorFound(string Name, string? Folder);

    /// <summary>What <see cref="ApplyEmulatorConfigs(GameProfile, EmulatorSettings, string, EmulatorEnvironment)"/>
    /// reads from the machine, passed in so tests can supply their own.</summary>
    internal sealed record EmulatorEnvironment(
        Func<EmulatorLook> Look,
        Func<string?, string, string?> GameLoopConfig,
        Func<BlueStacksData> BlueStacksData,
        Func<bool?> BlueStacksRunning);

    /// <summary>
    /// The emulators looked for: the scanner's name and the name used here.
    /// </summary>
    internal static readonly (string ScannerName, string Name)[] KnownEmulators =
    [
        ("GameLoop", "GameLoop"),
        ("BlueStacks 5", "BlueStacks"),
        ("LDPlayer", "LDPlayer"),
        ("Nox Player", "Nox Player"),
        ("MEmu", "MEmu"),
        ("MuMu Player 12", "MuMu Player"),
    ];

    private static readonly EmulatorEnvironment LiveEmulators = new(
        () => LookForEmulators(DetectEmulatorPath, ScanEmulators),
        FindGameLoopConfig, LocateBlueStacksData, BlueStacksRunning);

    /// <summary>Where each supported emulator's install is recorded under
    /// HKLM — (key, value, whether the value names a file whose folder
    /// stands, or is a folder itself).</summary>
    private static readonly Dictionary<string, (string ProjectKey, string ValueName, bool IsFile)[]>
        EmulatorRegistryKeys = new() {
        ["GameLoop"] = new[] {
            @"SOFTWARE\WOW6432Node\Tencent\MobileGamePC\UI",
            @"SOFTWARE\WOW6432Node\Tencent\MobileGamePC\AppMarket",
            @"SOFTWARE\Tencent\MobileGamePC\UI",
            @"SOFTWARE\Tencent\MobileGamePC\AppMarket"}
                .Select(p => (p, "InstallPath", true)).ToArray(),
        ["BlueStacks"] = [
            (@"SOFTWARE\BlueStacks_nxt", "InstallDir", false),
            (@"SOFTWARE\WOW6432Node\BlueStacks_nxt", "InstallDir", false),
            (@"SOFTWARE\BlueStacks", "InstallDir", false),
            (@"SOFTWARE\WOW6432Node\BlueStacks", "InstallDir", false)],
        ["LDPlayer"] = [
            (@"SOFTWARE\leidian\LDPlayer9", "InstallDir", false),
            (@"SOFTWARE\WOW6432Node\leidian\LDPlayer9", "InstallDir", false),
            (@"SOFTWARE\leidian\LDPlayer", "InstallDir", false),
            (@"SOFTWARE\WOW6432Node\leidian\LDPlayer", "InstallDir", false)],
    };

    /// <summary>The folder names each emulator's installer uses, looked for
    /// one level under the Program Files folders.</summary>
    internal static readonly Dictionary<string, string[][]> EmulatorSearchPaths = new()
    {
        ["GameLoop"] = [["TxGameAssistant", "GameLoop", @"Tencent\GameLoop"]],
        ["BlueStacks"] = [["BlueStacks_nxt", "BlueStacks 5"]],
        ["LDPlayer"] = [["LDPlayer", "LDPlayer9", "LDPlayer4"]],
    };

    /// <summary>
    /// The file name must be "leidian", then digits, then ".config", in any letter case.
    /// </summary>
    private static readonly Regex LdInstanceConfig =
        new(@"^leidian\d+\.config$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The first candidate path the probe does not report as absent, or null.
    /// </summary>
    internal static string? FirstNotAbsent(IEnumerable<string> candidates,
        Func<string, ConfigFolder.Outcome> probe)
    {
        foreach (var candidate in candidates)
        {
            // Only NotFound moves on. Every other outcome stops the search at that candidate.
            if (probe(candidate) != ConfigFolder.Outcome.NotFound)
                return candidate;
        }
        return null;
    }

    /// <summary>A value written into an emulator's config, and where.</summary>
    public readonly record struct EmulatorWrite(string Emulator, string Key, string Value, string? Where = null);

    /// <summary>A value already where the profile wants it, left as it was.</summary>
    public readonly record struct EmulatorKept(string Emulator, string Key, string Current, string? Where = null);

    /// <summary>What one entry's write did: values written and where, and
    /// what was already there and where.</summary>
    internal readonly record struct Landed(int Count, string? Where = null, string? Kept = null, string? KeptWhere = null);

    /// <summary>The outcome of an apply's emulator config step.</summary>
    public sealed record EmulatorApplyResult(
        IReadOnlyList<EmulatorWrite> Writes,
        IReadOnlyList<EmulatorKept> Kept,
        IReadOnlyList<string> Detected,
        bool LookedEverywhere)
    {
        public bool WroteAny => Writes.Count > 0;

        /// <summary>
        /// No kept values are passed, so a setting already at or above the target does not count
        /// here as written.
        /// </summary>
        public bool WroteForEvery(string setting)
            => SettledForEvery(setting, Writes, Array.Empty<EmulatorKept>(), Detected, LookedEverywhere);

        public bool SetForEvery(string setting)
            => SettledForEvery(setting, Writes, Kept, Detected, LookedEverywhere);

        /// <summary>No look was made and nothing was written.</summary>
        public static EmulatorApplyResult NotLooked { get; } = new(
            Array.Empty<EmulatorWrite>(), Array.Empty<EmulatorKept>(), Array.Empty<string>(), false);
    }
}
