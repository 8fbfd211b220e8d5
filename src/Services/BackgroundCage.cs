// The background cage. While a game runs, the apps and services on the list
// below are lowered. That covers launcher web helpers, the helpers of call apps,
// cloud syncs, updaters, search, Windows extras and RGB app interfaces. Each one
// gets below-normal CPU priority, very low I/O priority and very low memory
// priority. They are not suspended and they are not killed. Each goes back to
// the value it had when the cage gives it up.
//
// What the cage holds is written to a journal before anything is changed. A cage
// that did not get to restore its work hands it back on the next start. A process
// is only given back while it is the same process (same pid, same creation time)
// and still holds the value the cage set. A value somebody else changed in the
// meantime is left alone.
//
// Every set goes through a handle opened with
// PROCESS_SET_INFORMATION|PROCESS_QUERY_INFORMATION and no inheritance. A
// protected process refuses the open and is counted, never forced.
namespace TelneVia.Services;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Every entry point that touches the held set takes _gate, and each one first replays the journal
/// left by an earlier run. The held set mirrors the journal: each lowering saves the journal before
/// the write, and each pass that changes the set saves it again afterwards.
/// </summary>
internal sealed class BackgroundCage
{
    /// <summary>
    /// Only the names matter to this code; values are translated to and from Win32 priority classes
    /// by FromWin32 and ToWin32 in LiveProcesses.
    /// </summary>
    internal enum Priority { Idle = 0, BelowNormal = 1, Normal = 2, AboveNormal = 3, High = 4, Realtime = 5 }

    // The values the cage sets: below-normal priority class, very low I/O
    // priority and very low memory priority.
    internal const Priority TargetPriority = Priority.BelowNormal;
    internal const int TargetIo = 0;
    internal const int TargetMemory = 1;

    /// <summary>
    /// Name is matched whole, trimmed and case-insensitively, against the process name without its
    /// extension. Why becomes the reason Classify reports for that process.
    /// </summary>
    internal sealed record Offender(string Name, string Why, bool Calls = false, bool Cpu = true);

    // What is lowered, and why. Calls marks an app whose main process and call
    // media keep their speed; only its other helpers are lowered. Cpu = false
    // leaves the CPU priority where it is and lowers only I/O and memory.
    internal static readonly IReadOnlyList<Offender> Offenders = new Offender[]
    {
        new("Discord", "call-capable app (non-call helpers only)", Calls: true, Cpu: false),
        new("DiscordCanary", "call-capable app (non-call helpers only)", Calls: true, Cpu: false),
        new("DiscordPTB", "call-capable app (non-call helpers only)", Calls: true, Cpu: false),
        new("Slack", "call-capable app (non-call helpers only)", Calls: true, Cpu: false),
        new("steamwebhelper", "launcher web helper with voice chat (non-call helpers only)", Calls: true, Cpu: false),
        new("EpicWebHelper", "launcher web helper"), new("GalaxyClient Helper", "launcher web helper"),
        new("UplayWebCore", "launcher web helper"), new("Spotify", "music app", Cpu: false),
        new("OneDrive", "cloud sync"), new("Dropbox", "cloud sync"), new("GoogleDriveFS", "cloud sync"),
        new("MicrosoftEdgeUpdate", "updater"), new("GoogleUpdate", "updater"),
        new("SearchIndexer", "indexer"), new("SearchApp", "search"), new("SearchHost", "search"),
        new("Widgets", "Windows extra"), new("WidgetService", "Windows extra"), new("Cortana", "Windows extra"),
        new("GameBarPresenceWriter", "Windows extra"),
        new("TextInputHost", "input host", Cpu: false),
        new("lghub", "RGB app interface", Cpu: false), new("SteelSeriesGG", "RGB app interface", Cpu: false),
        new("RazerAppEngine", "RGB app interface", Cpu: false), new("NZXT CAM", "RGB app interface", Cpu: false),
        new("SignalRgb", "RGB app interface", Cpu: false),
    };

    // Never lowered, by exact name.
    internal static readonly HashSet<string> DeniedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "audiodg", "dwm", "csrss", "smss", "wininit", "winlogon", "lsass", "services",
        "System", "Registry", "Memory Compression", "fontdrvhost", "ctfmon", "explorer",
        "sihost",
        // Android emulators and virtual machines a game can run in.
        "AndroidEmulatorEn", "AndroidEmulatorEx", "AndroidEmulator", "aow_exe", "AndroidProcess",
        "AppMarket", "TxGameAssistant", "GameLoop", "HD-Player", "HD-Agent", "BstkSVC", "BlueStacks",
        "BlueStacksHelper", "BlueStacksAppplayer", "dnplayer", "dnplayerext", "dnplayerext2",
        "LDPlayer", "LdVBoxHeadless", "LdVBoxSVC", "Ld9BoxHeadless", "Ld9BoxSVC", "Nox", "NoxPlayer",
        "NoxVMHandle", "NoxVMSVC", "NoxService", "MEmu", "MEmuHeadless", "MEmuSVC", "MEmuService",
        "MuMuPlayer", "MuMuPlayerGlobal", "MuMuVMMHeadless", "MuMuVMMSVC", "NemuPlayer",
        "NemuHeadless", "NemuSVC", "WsaClient", "WsaService", "vmmem", "vmmemWSL",
        "VBoxHeadless", "VBoxSVC",
        // Tunnels, messengers and the phone link.
        "wireguard", "amr-wg", "Telegram", "WhatsApp", "PhoneExperienceHost", "YourPhone",
    };

    // Never lowered when the name contains one of these.
    internal static readonly string[] DeniedFragments =
    {
        // Security tools.
        "msmpeng", "nissrv", "mssense", "securityhealth", "defender", "avast", "avgsvc", "avgui",
        "avira", "avp", "kaspersky", "mbam", "malwarebytes", "norton", "mcafee", "ekrn", "egui",
        "eset", "bdagent", "vsserv", "bdservicehost", "bitdefender", "sophos", "webroot",
        "wrsa", "zonealarm", "glasswire", "trendmicro", "ntrtscan", "f-secure", "fsecure",
        "comodo", "crowdstrike", "csfalcon", "sentinel", "cylance",
        // VPNs and tunnels carry the game's traffic.
        "vpn", "wireguard", "amr-wg", "openvpn", "tunnel", "tailscale", "zerotier", "warp",
        "mullvad", "windscribe", "hotspotshield", "surfshark", "cyberghost", "forticlient",
        "globalprotect", "pangp", "anyconnect", "privateinternetaccess", "pia-", "torguard",
        "ipvanish",
        "brutal",
    };

    // Chromium child types of a call-capable app that carry no call and may be lowered.
    internal static readonly string[] CallSafeTypes = { "gpu-process", "crashpad-handler" };
    // Utility sub-types of a call-capable app that carry no call and may be lowered.
    internal static readonly string[] CallSafeUtilities =
    {
        "storage.mojom.StorageService",
        "data_decoder.mojom.DataDecoderService",
    };

    /// <summary>
    /// One instance is returned by every pass that stands down; its init-only properties keep it
    /// unchanged across callers.
    /// </summary>
    private static readonly Result StoodDownResult = new() { StoodDown = true };

    // Why a name must not be touched, or null when it may be.
    internal static string? DenyReason(string name) => DenyReason(name, GameBarGate.Current);

    /// <summary>
    /// The checks run in a fixed order and the first hit gives the reason. For example, "NordVPN"
    /// is not an exact denied name, but it contains "vpn", so it comes back as "a protected kind of
    /// app".
    /// </summary>
    internal static string? DenyReason(string name, GameBarGate.Cpu cpu)
    {
        // A null name becomes empty, so a process with no name is refused as "no name" rather than
        // throwing.
        string trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0) return "no name";
        if (DeniedNames.Contains(trimmed)) return "on the protected list";
        if (StartupManagerService.ContainsAntiCheatToken(trimmed)) return "an anti-cheat component";
        foreach (string fragment in DeniedFragments)
        {
            if (trimmed.Contains(fragment, StringComparison.OrdinalIgnoreCase)) return "a protected kind of app";
        }
        // A Game Bar process is refused only when both calls agree; otherwise it falls through and
        // may be lowered like any listed name.
        if (GameBarGate.IsGameBarProcess(trimmed) && GameBarGate.LeavesGameBarAlone(cpu))
            return GameBarGate.Reason(cpu);
        return null;
    }

    // The command line after CommandLineToArgvW's own reading rules — backslashes
    // are literal except before a quote, doubled backslashes before a quote are
    // runs, and a quoted region keeps its spaces — because Chromium generates its
    // command line with exactly that encoding and a whitespace split would mistake
    // a path with a space in it for two switches.
    internal static string[] SplitArgs(string commandLine)
    {
        // Null, empty or blank input gives no arguments, which Classify treats as an unreadable
        // command line.
        if (string.IsNullOrWhiteSpace(commandLine)) return Array.Empty<string>();
        try
        {
            // CommandLineToArgvW allocates one block holding the pointer array and the strings,
            // and returns argc as the count of entries.
            IntPtr argv = CommandLineToArgvW(commandLine, out int argc);
            if (argv == IntPtr.Zero) return Array.Empty<string>();
            try
            {
                var args = new string[argc];
                // Each slot is a pointer-sized entry, so slot i sits at offset i times
                // IntPtr.Size; a null string becomes empty so callers never see null elements.
                for (int i = 0; i < argc; i++)
                    args[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size)) ?? "";
                return args;
            }
            finally
            {
                // The block from CommandLineToArgvW is freed with LocalFree, and only after every
                // string has been copied into managed memory.
                LocalFree(argv);
            }
        }
        catch
        {
            // Any failure, including a marshalling error, gives an empty array, which leaves a
            // call-capable process protected.
            return Array.Empty<string>();
        }
    }

    // The value of a Chromium switch, found the way Chromium reads it: the last
    // occurrence wins, and nothing after "--" or "--single-argument" is a switch.
    internal static string? ChromiumSwitch(IReadOnlyList<string> argv, string name)
    {
        // Null means the switch never appeared; an empty string means it appeared without
        // "=value".
        string? value = null;
        for (int i = 1; i < argv.Count; i++)             // [0] is the executable
        {
            var a = argv[i];
            // Chromium stops reading switches at these markers, so a "--type" that comes after
            // them is an argument and not a switch.
            if (a == "--" || a.Equals("--single-argument", StringComparison.OrdinalIgnoreCase)) break;
            // "--" and "-" and "/" are all switch prefixes. A lone "-" or "--" has nothing after
            // its prefix and is skipped by the next check.
            int prefix = a.StartsWith("--", StringComparison.Ordinal) ? 2
                : (a.StartsWith('-') || a.StartsWith('/')) ? 1 : 0;
            if (prefix == 0 || prefix >= a.Length) continue;
            var rest = a.Substring(prefix);
            int eq = rest.IndexOf('=');
            // Only the part before the first '=' is the name. For example, with argv ["app",
            // "--type=renderer", "--type=utility"], name "type" ends as "utility", and a bare
            // "--type" would give "".
            if (string.Equals(eq < 0 ? rest : rest.Substring(0, eq), name, StringComparison.OrdinalIgnoreCase))
                value = eq < 0 ? "" : rest.Substring(eq + 1);
        }
        return value;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW(string commandLine, out int argc);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr h);

    // What one process is to the cage: not on the list, lowered, or protected.
    internal enum Verdict { NotListed, Cage, Protected }

    // A denied name is protected first. A listed call-capable app is lowered only
    // for the Chromium children that carry no call; its main process, and any
    // process whose command line cannot be read, keep their speed.
    internal static (Verdict, string?, Offender?) Classify(string name, string? commandLine)
    {
        // The offender is looked up before the deny check so that a protected process still
        // reports which list entry it matched.
        var offender = OffenderNamed(name);

        // A denied name wins over the list, even for a listed name.
        string? deny = DenyReason(name);
        if (deny != null) return (Verdict.Protected, deny, offender);

        if (offender == null) return (Verdict.NotListed, null, null);
        // Apps without Calls are lowered whole, with no command line needed.
        if (!offender.Calls) return (Verdict.Cage, offender.Why, offender);

        // A null command line, meaning WMI gave none for this pid or failed, becomes an empty
        // argv, and the process is protected on the next line.
        string[] argv = commandLine == null ? Array.Empty<string>() : SplitArgs(commandLine);
        if (argv.Length == 0) return (Verdict.Protected, "call-capable app — could not tell which process this is", offender);

        var type = ChromiumSwitch(argv, "type");

        // A Chromium browser process carries no --type switch, so no type marks the app's main
        // process.
        if (string.IsNullOrEmpty(type))
            return (Verdict.Protected, "call-capable app main process — calls can run here", offender);
        // For example, "--type=gpu-process" is lowered, while "--type=renderer" falls through to
        // the protected return at the end.
        if (CallSafeTypes.Contains(type, StringComparer.OrdinalIgnoreCase))
            return (Verdict.Cage, offender.Why, offender);
        // A utility process is lowered only when its sub-type names one of the listed services. A
        // utility with no sub-type, or any other sub-type, such as an audio service, stays
        // protected.
        if (string.Equals(type, "utility", StringComparison.OrdinalIgnoreCase)
            && ChromiumSwitch(argv, "utility-sub-type") is {} sub
            && CallSafeUtilities.Contains(sub, StringComparer.OrdinalIgnoreCase))
            return (Verdict.Cage, offender.Why, offender);
        return (Verdict.Protected, $"call-capable app {type} process — calls can run here", offender);
    }

    /// <summary>
    /// The name is trimmed on each comparison, matching the trimming in DenyReason.
    /// </summary>
    private static Offender? OffenderNamed(string name) =>
        Offenders.FirstOrDefault(o => string.Equals(o.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Used by the journal replay to check that a name read back from the journal is still one the
    /// cage would lower today.
    /// </summary>
    internal static bool OnTheList(string name) => OffenderNamed(name) != null && DenyReason(name) == null;

    // Which knobs to lower, holding the values they have now. A knob that is
    // already at or below the target is left out.
    internal static Knobs PlanLowering(Knobs now, bool cpu) => new(
        cpu && now.Priority is Priority.Normal or Priority.AboveNormal ? now.Priority : null,
        now.Io is 1 or 2 ? now.Io : null,
        now.Memory is >= 2 and <= 5 ? now.Memory : null);

    // Which knobs to give back: only those that still hold the value the cage set.
    internal static Knobs PlanRestore(Knobs priors, Knobs now) => new(
        priors.Priority.HasValue && now.Priority == TargetPriority ? priors.Priority : null,
        priors.Io.HasValue && now.Io == TargetIo ? priors.Io : null,
        priors.Memory.HasValue && now.Memory == TargetMemory ? priors.Memory : null);

    /// <summary>
    /// True when at least one knob is set. A plan with no knobs means nothing to lower, give back
    /// or keep holding.
    /// </summary>
    internal static bool Any(Knobs k) => k.Priority.HasValue || k.Io.HasValue || k.Memory.HasValue;

    /// <summary>
    /// After a write, the knobs still at the target are the ones the cage still owns. The same test
    /// as PlanRestore finds them and carries the original values along.
    /// </summary>
    private static Knobs StillOurs(Knobs priors, Knobs now) => PlanRestore(priors, now);

    /// <summary>
    /// A null knob is either unknown, when it could not be read, or not part of the plan, depending
    /// on where the value comes from.
    /// </summary>
    internal readonly record struct Knobs(Priority? Priority, int? Io, int? Memory);

    /// <summary>
    /// Pid and Created together name one process. Priors holds only the knobs the cage changed,
    /// with their values from before the change.
    /// </summary>
    internal sealed record Entry(int Pid, long Created, string Name, Knobs Priors);

    internal sealed record Result
    {
        /// <summary>
        /// Counts for one Hold pass. Lowered, Holding, AlreadyLow, ForYourRule, Protected,
        /// ChangedHands, WindowsRefused and NoJournal are set only by Hold; the restore counts are
        /// also set by release and replay.
        /// </summary>
        public int Lowered { get; init; }
        public int Holding { get; init; }
        public int AlreadyLow { get; init; }
        public int ForYourRule { get; init; }
        public int Protected { get; init; }
        public int ChangedHands { get; init; }
        public int WindowsRefused { get; init; }
        public int NoJournal { get; init; }
        public int Restored { get; init; }
        public int LeftChanged { get; init; }
        public int Gone { get; init; }
        public int Unreachable { get; init; }
        /// <summary>
        /// CouldNotLook means the process list could not be read. CouldNotRead marks a journal that
        /// could not be read, so lowering waits until it can be.
        /// </summary>
        public bool CouldNotLook { get; init; }
        public bool CouldNotRead { get; init; }
        /// <summary>
        /// SetAside comes from the journal load state of the same name and is reported once through
        /// TakeReplay.
        /// </summary>
        public bool SetAside { get; init; }
        public bool CouldNotReadCommandLines { get; init; }
        public bool StoodDown { get; init; }

        // One line per protected process met on the list, with its reason.
        public IReadOnlyList<string> ProtectedWhy { get; init; } = Array.Empty<string>();

        // The first reason Windows gave for refusing a set.
        public string? WindowsWhy { get; init; }
    }

    /// <summary>
    /// Guards _held and every replay field. All public passes run under it, so passes never
    /// interleave.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by pid and creation time, so a pid reused by a new process is a different key. Hold
    /// drops stale keys for a reused pid.
    /// </summary>
    private readonly Dictionary<(int Pid, long Created), Entry> _held = new();
    private readonly IProcesses _procs;
    private readonly CageJournal _journal;
    /// <summary>
    /// Asked per pid and name before lowering. A false answer, or an exception, makes the process
    /// count as protected.
    /// </summary>
    private readonly Func<int, string, bool> _mayWrite;
    /// <summary>
    /// Gives the current time as a UTC FILETIME, compared with a process creation time to reject a
    /// process that started after the list was read.
    /// </summary>
    private readonly Func<long> _nowFileTime;
    /// <summary>
    /// While this returns true, Hold and Release do nothing and return StoodDownResult. HandOver
    /// ignores it.
    /// </summary>
    private readonly Func<bool> _standDown;
    /// <summary>
    /// Stays false until the journal has been loaded and dealt with. Until then Hold lowers
    /// nothing, so the previous run's entries are handled before any new save.
    /// </summary>
    private bool _replayDone;
    /// <summary>
    /// Makes sure a journal or list problem is handed to TakeReplay only once, however many passes
    /// retry it.
    /// </summary>
    private bool _replayProblemReported;

    // What the journal replay found, handed out once by TakeReplay.
    private Result? _replay;

    // What a pass reports while the journal could not be replayed yet.
    private Result _replayWait = new() { CouldNotRead = true };

    /// <summary>
    /// The two optional delegates default to the real UTC clock and to never standing down.
    /// </summary>
    internal BackgroundCage(IProcesses procs, CageJournal journal, Func<int, string, bool> mayWrite,
        Func<long>? nowFileTime = null, Func<bool>? standDown = null)
    {
        _procs = procs;
        _journal = journal;
        _mayWrite = mayWrite;
        _nowFileTime = nowFileTime ?? (() => DateTime.UtcNow.ToFileTimeUtc());
        _standDown = standDown ?? (() => false);
    }

    /// <summary>
    /// The stand-down delegate reads LeverTestGate.CageUnderTest on each call, so the live cage
    /// pauses whenever that value is true.
    /// </summary>
    internal static BackgroundCage CreateLive() =>
        new(new LiveProcesses(), CageJournal.Live(), GameProcessPolicy.MayWriteNative, null, () => LeverTestGate.CageUnderTest);

    /// <summary>
    /// No stand-down delegate is passed, so this cage never stands down.
    /// </summary>
    internal static BackgroundCage CreateForLeverTest() =>
        new(new LiveProcesses(), CageJournal.Live(), GameProcessPolicy.MayWriteNative, null, null);

    /// <summary>
    /// An exception from the delegate counts as standing down, so a failing check stops the cage
    /// rather than letting it lower.
    /// </summary>
    private bool StandingDown()
    {
        try { return _standDown(); }
        catch { return true; }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate it while passes keep changing
    /// the set.
    /// </summary>
    internal IReadOnlyList<Entry> Held
    {
        get { lock (_gate) return _held.Values.ToList(); }
    }

    /// <summary>
    /// The result of the most recent pass, or null before any pass and after TakeBack.
    /// </summary>
    internal Result? Last { get; private set; }

    /// <summary>
    /// Returns the replay result at most once: the first call after a replay gets it, and later
    /// calls get null until another replay sets it.
    /// </summary>
    internal Result? TakeReplay()
    {
        lock (_gate)
        {
            var replay = _replay;
            _replay = null;
            return replay;
        }
    }

    // One pass: forget what has exited, give back what the user now has a rule
    // for, and lower every listed process that is not held yet.
    internal Result Hold(IReadOnlyCollection<int> protectedPids, Func<string, bool> hasUserRule, Func<Offender, bool>? only = null)
    {
        lock (_gate)
        {
            // Standing down is checked before replay, so a cage that stands down from the start
            // leaves the journal untouched.
            if (StandingDown()) return Last = StoodDownResult;

            ReplayIfDue(hasUserRule);
            // While the journal is unreadable, or the list could not be read during replay, each
            // pass returns the stored wait result and changes nothing.
            if (!_replayDone) return Last = _replayWait;

            long now = _nowFileTime();
            var list = SafeList();
            if (list == null) return Last = new Result { CouldNotLook = true };

            // Liveness is judged by pid alone here. A reused pid survives this step and is caught
            // later by its creation time.
            var alive = new HashSet<int>(list.Select(p => p.Pid));
            int gone = 0, restored = 0, leftChanged = 0, unreachable = 0;
            bool changed = false;

            foreach (var key in _held.Keys.Where(k => !alive.Contains(k.Pid)).ToList())
            {
                _held.Remove(key);
                gone++;
                changed = true;
            }

            // A held process the user now has a rule for is given back. Any process for which
            // SafeRule answers true is treated this way, including one whose rule check threw.
            foreach (var entry in _held.Values.Where(e => SafeRule(hasUserRule, e.Name)).ToList())
            {
                switch (RestoreOne(entry, out var left))
                {
                    case RestoreOutcome.Restored:
                        restored++;
                        _held.Remove((entry.Pid, entry.Created));
                        break;
                    case RestoreOutcome.LeftChanged:
                        leftChanged++;
                        _held.Remove((entry.Pid, entry.Created));
                        break;
                    case RestoreOutcome.Gone:
                        gone++;
                        _held.Remove((entry.Pid, entry.Created));
                        break;
                    default:
                        unreachable++;
                        // A partly given-back entry keeps only the knobs the cage still owns. If
                        // nothing came back from RestoreOne, the entry stays as it was.
                        if (left != null) _held[(entry.Pid, entry.Created)] = left;
                        break;
                }
                changed = true;
            }

            // Command lines are fetched only for call-capable offenders in scope, and only when
            // one is running, because the WMI query is slow. WMI names include ".exe", so it is
            // appended here.
            var callNames = list
                .Where(p => Offenders.Any(o => o.Calls && InScope(only, o) && string.Equals(o.Name, p.Name, StringComparison.OrdinalIgnoreCase)))
                .Select(p => p.Name + ".exe")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A null result means the query failed. Those processes then get no command line, stay
            // protected, and the result reports CouldNotReadCommandLines.
            IReadOnlyDictionary<int, string>? commandLines = callNames.Count != 0
                ? SafeCommandLines(callNames)
                : new Dictionary<int, string>();

            int lowered = 0, holding = 0, alreadyLow = 0, forYourRule = 0, protectedCount = 0;
            int changedHands = 0, refused = 0, noJournal = 0;
            var why = new List<string>();
            string? windowsWhy = null;

            foreach (var (pid, name) in list)
            {
                string? commandLine = commandLines != null && commandLines.TryGetValue(pid, out var line) ? line : null;
                var (verdict, reason, offender) = Classify(name, commandLine);
                if (verdict == Verdict.NotListed) continue;
                // The only filter drops listed processes outside its scope before they are counted
                // in any way.
                if (offender != null && !InScope(only, offender)) continue;

                if (verdict == Verdict.Protected)
                {
                    // A denied process that is not on the list is skipped without a count or
                    // reason, so only listed names appear in ProtectedWhy.
                    if (offender != null)
                    {
                        protectedCount++;
                        why.Add(name + ": " + reason);
                    }
                    continue;
                }

                // The caller's protected pids and this process itself are never lowered, whatever
                // their names.
                if (protectedPids.Contains(pid) || pid == Environment.ProcessId || !SafeMayWrite(pid, name))
                {
                    protectedCount++;
                    why.Add(name + ": the game, the emulator or BRUTAL");
                    continue;
                }

                if (SafeRule(hasUserRule, name))
                {
                    forYourRule++;
                    continue;
                }

                // The handle is disposed at the end of each iteration, including on every
                // continue.
                using var handle = SafeOpen(pid, out var refusal);
                // A null handle with no refusal means the process exited between listing and
                // opening, so it is skipped without a count.
                if (handle == null)
                {
                    if (refusal != null)
                    {
                        refused++;
                        windowsWhy ??= refusal;
                    }
                    continue;
                }

                long created = handle.Created;
                // Without a creation time the process cannot be keyed or later given back, so it
                // is counted as refused.
                if (created <= 0)
                {
                    refused++;
                    windowsWhy ??= "creation time unreadable";
                    continue;
                }
                // A different image name, or a creation time later than the start of this pass,
                // means the pid now belongs to another process than the one listed.
                if (!string.Equals(handle.Name, name, StringComparison.OrdinalIgnoreCase) || created > now)
                {
                    changedHands++;
                    continue;
                }

                // Older entries under the same pid belong to a process that has exited. They are
                // dropped and counted as gone, since no restore can reach them.
                foreach (var stale in _held.Keys.Where(k => k.Pid == pid && k.Created != created).ToList())
                {
                    _held.Remove(stale);
                    gone++;
                    changed = true;
                }

                if (_held.ContainsKey((pid, created)))
                {
                    holding++;
                    continue;
                }

                // offender is not null here: Classify returns Cage only together with an offender.
                var priors = PlanLowering(handle.Read(), offender!.Cpu);
                if (!Any(priors))
                {
                    alreadyLow++;
                    continue;
                }

                // The journal holds the original values before anything is changed.
                var entry = new Entry(pid, created, name, priors);
                // The entry is added first so that Save writes it along with the rest. If the save
                // fails it is taken out again and nothing is written to the process.
                _held[(pid, created)] = entry;
                if (!_journal.Save(_held.Values))
                {
                    _held.Remove((pid, created));
                    noJournal++;
                    continue;
                }

                // Only the planned knobs are written. For example, priors (null, 2, 5) writes I/O
                // 0 and memory 1 and leaves the priority class alone.
                string? writeError = handle.Write(new Knobs(
                    priors.Priority.HasValue ? TargetPriority : null,
                    priors.Io.HasValue ? TargetIo : null,
                    priors.Memory.HasValue ? TargetMemory : null));
                // The written values are read back, because a write can partly fail. For example,
                // priors (Normal, 2, 5) with a refused memory write reads (BelowNormal, 0, 5) and
                // keeps (Normal, 2, null).
                var ours = StillOurs(priors, handle.Read());
                if (!Any(ours))
                {
                    // Nothing took, so the entry saved before the write is removed and the journal
                    // is saved again without it.
                    _held.Remove((pid, created));
                    _journal.Save(_held.Values);
                    refused++;
                    windowsWhy ??= writeError ?? "the values did not change";
                    continue;
                }

                // The journal now holds only the knobs that actually changed, so a later restore
                // never writes a knob the cage did not set.
                _held[(pid, created)] = entry with { Priors = ours };
                _journal.Save(_held.Values);
                lowered++;
            }

            // An empty held set clears the journal, and any set changed by exits or restores is
            // saved.
            if (changed || _held.Count == 0) SaveOrClear();

            return Last = new Result
            {
                Lowered = lowered, Holding = holding, AlreadyLow = alreadyLow, ForYourRule = forYourRule,
                Protected = protectedCount, ChangedHands = changedHands, WindowsRefused = refused,
                NoJournal = noJournal, CouldNotReadCommandLines = commandLines == null,
                Restored = restored, LeftChanged = leftChanged, Gone = gone, Unreachable = unreachable,
                ProtectedWhy = why, WindowsWhy = windowsWhy,
            };
        }
    }

    /// <summary>
    /// A filter that throws leaves that offender out of scope for this pass.
    /// </summary>
    private static bool InScope(Func<Offender, bool>? only, Offender o)
    {
        if (only == null) return true;
        try { return only(o); }
        catch { return false; }
    }

    /// <summary>
    /// Gives everything back unless the cage is standing down. Without a rule check, replay
    /// restores every journal entry for a process that still matches.
    /// </summary>
    internal Result Release(Func<string, bool>? hasUserRule = null) => ReleasePass(hasUserRule, false);

    // Forgets everything held, without giving anything back.
    internal void TakeBack()
    {
        // The journal is not cleared here, so the next pass replays whatever it still holds and
        // gives those processes back.
        lock (_gate)
        {
            _held.Clear();
            _replayDone = false;
            _replayProblemReported = false;
            _replay = null;
            _replayWait = new Result { CouldNotRead = true };
            Last = null;
        }
    }

    // Gives everything back, even while the cage is standing down.
    internal Result HandOver(Func<string, bool>? hasUserRule = null) => ReleasePass(hasUserRule, true);

    private Result ReleasePass(Func<string, bool>? hasUserRule, bool handOver)
    {
        lock (_gate)
        {
            // HandOver skips this check, so held processes are given back even while standing
            // down.
            if (!handOver && StandingDown()) return Last = StoodDownResult;

            // Replay runs even when the held set is empty, so a release also gives back what an
            // earlier run left in the journal.
            ReplayIfDue(hasUserRule);
            // With nothing held, the returned result has all counts at zero and the journal is not
            // saved or cleared again.
            if (_held.Count == 0) return Last = new Result();

            int restored = 0, leftChanged = 0, gone = 0, unreachable = 0;
            foreach (var entry in _held.Values.ToList())
            {
                switch (RestoreOne(entry, out var left))
                {
                    case RestoreOutcome.Restored:
                        restored++;
                        _held.Remove((entry.Pid, entry.Created));
                        break;
                    case RestoreOutcome.LeftChanged:
                        leftChanged++;
                        _held.Remove((entry.Pid, entry.Created));
                        break;
                    case RestoreOutcome.Gone:
                        gone++;
                        _held.Remove((entry.Pid, entry.Created));
                        break;
                    default:
                        unreachable++;
                        if (left != null) _held[(entry.Pid, entry.Created)] = left;
                        break;
                }
            }

            // After a release only the entries that could not be reached remain, so the journal
            // either empties or keeps just those.
            SaveOrClear();
            return Last = new Result { Restored = restored, LeftChanged = leftChanged, Gone = gone, Unreachable = unreachable };
        }
    }

    // Gives back what a previous run left in the journal, once.
    private void ReplayIfDue(Func<string, bool>? hasUserRule)
    {
        // Once the replay has finished, later calls return at once, until TakeBack resets it.
        if (_replayDone) return;

        var (state, entries) = _journal.Load();
        switch (state)
        {
            // No journal means there is nothing to give back, and lowering may start.
            case CageJournal.ReadState.Absent:
                _replayDone = true;
                return;
            case CageJournal.ReadState.SetAside:
                _replayDone = true;
                _replay = new Result { SetAside = true };
                return;
            // An unreadable journal leaves _replayDone false, so every later pass loads it again
            // and keeps lowering blocked meanwhile.
            case CageJournal.ReadState.Unreadable:
                _replayWait = new Result { CouldNotRead = true };
                if (!_replayProblemReported)
                {
                    _replayProblemReported = true;
                    _replay = _replayWait;
                }
                return;
        }

        var list = SafeList();
        // Without a process list nothing can be checked, so the replay is retried on the next pass
        // with the same one-time report.
        if (list == null)
        {
            _replayWait = new Result { CouldNotLook = true };
            if (!_replayProblemReported)
            {
                _replayProblemReported = true;
                _replay = _replayWait;
            }
            return;
        }

        // Grouping by pid keeps the first name if the list repeats a pid, where ToDictionary on
        // its own would throw.
        var running = list.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First().Name);
        int restored = 0, leftChanged = 0, gone = 0, unreachable = 0, forYourRule = 0;
        foreach (var entry in entries)
        {
            // A journal entry whose name the user now has a rule for is neither given back nor
            // kept, so it leaves the journal at the save below.
            if (hasUserRule != null && SafeRule(hasUserRule, entry.Name))
            {
                forYourRule++;
                continue;
            }
            // The pid must still run under the journaled name, and that name must still be
            // lowerable today. Anything else counts as gone and is dropped. RestoreOne then checks
            // the creation time.
            if (!running.TryGetValue(entry.Pid, out var name)
                || !string.Equals(name, entry.Name, StringComparison.OrdinalIgnoreCase)
                || !OnTheList(name))
            {
                gone++;
                continue;
            }
            switch (RestoreOne(entry, out var left))
            {
                case RestoreOutcome.Restored:
                    restored++;
                    break;
                case RestoreOutcome.LeftChanged:
                    leftChanged++;
                    break;
                case RestoreOutcome.Gone:
                    gone++;
                    break;
                default:
                    unreachable++;
                    // Only entries that could not be fully given back go into the held set. Passes
                    // go on retrying them, and the journal keeps them.
                    if (left != null) _held[(left.Pid, left.Created)] = left;
                    break;
            }
        }

        // Marked done before saving, so the save below writes just the leftover entries and clears
        // the journal when none remain.
        _replayDone = true;
        SaveOrClear();
        _replay = new Result { Restored = restored, LeftChanged = leftChanged, Gone = gone, Unreachable = unreachable, ForYourRule = forYourRule };
    }

    /// <summary>
    /// The journal always ends up matching the held set: cleared when it is empty, rewritten
    /// otherwise.
    /// </summary>
    private void SaveOrClear()
    {
        if (_held.Count == 0)
        {
            _journal.Clear();
            return;
        }
        _journal.Save(_held.Values);
    }

    /// <summary>
    /// Unreachable is the zero value and is also the result of any exception, so an unexpected
    /// failure keeps the entry rather than dropping it.
    /// </summary>
    private enum RestoreOutcome { Unreachable = 0, Restored = 1, LeftChanged = 2, Gone = 3 }

    // Gives one entry back. What is still held afterwards comes back in left;
    // null when nothing is.
    private RestoreOutcome RestoreOne(Entry e, out Entry? left)
    {
        // Until a restore proves otherwise, the whole entry is still held.
        left = e;
        try
        {
            using var handle = SafeOpen(e.Pid, out var refusal);
            // OpenProcess gives no refusal only when the process no longer exists, so that is
            // gone. Any real refusal keeps the entry to retry.
            if (handle == null) return refusal == null ? RestoreOutcome.Gone : RestoreOutcome.Unreachable;

            long created = handle.Created;
            if (created <= 0) return RestoreOutcome.Unreachable;
            // Another creation time means the pid was reused, and the new process was never
            // lowered by the cage.
            if (created != e.Created) return RestoreOutcome.Gone;

            var plan = PlanRestore(e.Priors, handle.Read());
            // Every knob the cage set has since been changed by someone else, so none is written
            // and the entry is dropped.
            if (!Any(plan)) return RestoreOutcome.LeftChanged;

            handle.Write(plan);
            // The knobs still at the target after the write are the ones that did not come back.
            // For example, priors (Normal, 2, 5) with a refused I/O write leaves (null, 2, null)
            // held.
            var ours = StillOurs(e.Priors, handle.Read());
            if (!Any(ours))
            {
                // Nothing is left at the target, so the entry is fully given back.
                left = null;
                return RestoreOutcome.Restored;
            }
            left = e with { Priors = ours };
            return RestoreOutcome.Unreachable;
        }
        catch
        {
            return RestoreOutcome.Unreachable;
        }
    }

    /// <summary>
    /// A failed listing becomes null, which callers report as CouldNotLook.
    /// </summary>
    private IReadOnlyList<(int Pid, string Name)>? SafeList()
    {
        try { return _procs.List(); }
        catch { return null; }
    }

    /// <summary>
    /// An exception while opening counts as a refusal with its message, so it is counted as
    /// refused, or kept to retry when restoring, and not treated as gone.
    /// </summary>
    private IHandle? SafeOpen(int pid, out string? refusal)
    {
        try
        {
            return _procs.Open(pid, out refusal);
        }
        catch (Exception ex)
        {
            refusal = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Null here means the command lines are unknown, which keeps every call-capable process
    /// protected for the pass.
    /// </summary>
    private IReadOnlyDictionary<int, string>? SafeCommandLines(IReadOnlyCollection<string> names)
    {
        try { return _procs.CommandLines(names); }
        catch { return null; }
    }

    private bool SafeMayWrite(int pid, string name)
    {
        try { return _mayWrite(pid, name); }
        catch { return false; }
    }

    /// <summary>
    /// A failing rule check counts as a user rule, so the process is not lowered and a held one is
    /// given back.
    /// </summary>
    private static bool SafeRule(Func<string, bool> hasUserRule, string name)
    {
        try { return hasUserRule(name); }
        catch { return true; }
    }

    internal interface IHandle : IDisposable
    {
        /// <summary>
        /// The creation time as a FILETIME, or 0 when it cannot be read. Callers treat any value of
        /// zero or less as unusable.
        /// </summary>
        long Created { get; }
        string? Name { get; }
        Knobs Read();
        /// <summary>
        /// Returns null when every requested knob was set, otherwise text naming the knobs that
        /// failed. Callers still read the values back.
        /// </summary>
        string? Write(Knobs values);
    }

    // The process-store backend behind every call this file makes: the live
    // Win32 surface, or a scripted set for the unit tests.
    internal interface IProcesses
    {
        IReadOnlyList<(int Pid, string Name)> List();
        /// <summary>
        /// Maps pid to raw command line for processes with the given image names, including ".exe".
        /// Null means the lookup failed.
        /// </summary>
        IReadOnlyDictionary<int, string>? CommandLines(IReadOnlyCollection<string> names);
        /// <summary>
        /// Null with a null refusal means the process is gone. Null with a refusal means Windows
        /// denied the open.
        /// </summary>
        IHandle? Open(int pid, out string? refusal);
    }

    // ---------------------------------------------------------------------------
    // The live adapter. Everything Windows API stays in here. It sets the
    // priority class, the I/O priority and the memory priority, and reads back
    // what engaged.
    // ---------------------------------------------------------------------------
    internal sealed class LiveProcesses : IProcesses
    {
        private const uint PROCESS_SET_INFORMATION = 0x0200;
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const int ERROR_INVALID_PARAMETER = 87;
        /// <summary>
        /// Process information class numbers passed to the ntdll and kernel32 calls below.
        /// </summary>
        private const int ProcessIoPriorityClass = 33;
        private const int ProcessMemoryPriorityClass = 0;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetPriorityClass(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetPriorityClass(IntPtr h, uint priorityClass);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessInformation(IntPtr h, int infoClass, ref uint info, int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessInformation(IntPtr h, int infoClass, ref uint info, int size);
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr h, int infoClass, ref int info, int size, out int returned);
        [DllImport("ntdll.dll")]
        private static extern int NtSetInformationProcess(IntPtr h, int infoClass, ref int info, int size);

        /// <summary>
        /// Any class value not listed, including the 0 that GetPriorityClass returns on failure,
        /// maps to null, which PlanLowering treats as not lowerable.
        /// </summary>
        internal static Priority? FromWin32(uint c) => c switch
        {
            0x00000040 => Priority.Idle,
            0x00004000 => Priority.BelowNormal,
            0x00000020 => Priority.Normal,
            0x00008000 => Priority.AboveNormal,
            0x00000080 => Priority.High,
            0x00000100 => Priority.Realtime,
            _ => null
        };

        /// <summary>
        /// Normal, and any other value, maps to the normal priority class.
        /// </summary>
        internal static uint ToWin32(Priority p) => p switch
        {
            Priority.Idle => 0x00000040,
            Priority.BelowNormal => 0x00004000,
            Priority.AboveNormal => 0x00008000,
            Priority.High => 0x00000080,
            Priority.Realtime => 0x00000100,
            _ => 0x00000020
        };

        public IReadOnlyList<(int Pid, string Name)> List()
        {
            var processes = Process.GetProcesses();
            var list = new List<(int Pid, string Name)>(processes.Length);
            foreach (var p in processes)
            {
                try
                {
                    // ProcessName throws for a process that exited after GetProcesses, so that
                    // process is left out of the list.
                    list.Add((p.Id, p.ProcessName));
                }
                catch
                {
                }
                finally
                {
                    // Each Process object is disposed even when reading its name failed.
                    try { p.Dispose(); } catch { }
                }
            }
            return list;
        }

        // Only names made of letters, digits, spaces, '-', '.' and '_' reach the
        // WMI query.
        public IReadOnlyDictionary<int, string>? CommandLines(IReadOnlyCollection<string> names)
        {
            // The names are pasted into the WQL text inside single quotes, so a name with any
            // other character, a quote included, is dropped rather than queried.
            var safe = names
                .Where(n => n.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_'))
                .ToList();
            // When no name passes the filter, an empty map is returned and not null, so this
            // counts as a successful lookup.
            if (safe.Count == 0) return new Dictionary<int, string>();
            try
            {
                var result = new Dictionary<int, string>();
                string where = string.Join(" OR ", safe.Select(n => "Name = '" + n + "'"));
                using var searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE " + where);
                // The query is capped at ten seconds. A timeout throws, and the catch turns it
                // into null.
                searcher.Options.Timeout = TimeSpan.FromSeconds(10);
                using var found = searcher.Get();
                foreach (ManagementObject mo in found)
                {
                    using (mo)
                    {
                        string? commandLine = mo["CommandLine"]?.ToString();
                        // A process whose command line WMI does not return, for example when
                        // access is denied, is left out of the map, so Classify keeps it
                        // protected.
                        if (commandLine != null) result[Convert.ToInt32(mo["ProcessId"])] = commandLine;
                    }
                }
                return result;
            }
            catch
            {
                return null;
            }
        }

        public IHandle? Open(int pid, out string? refusal)
        {
            refusal = null;
            // One handle serves for reading and for writing, and child processes do not inherit
            // it.
            IntPtr h = OpenProcess(PROCESS_SET_INFORMATION | PROCESS_QUERY_INFORMATION, false, pid);
            if (h != IntPtr.Zero) return new Handle(h);
            refusal = RefusalFor(Marshal.GetLastWin32Error());
            return null;
        }

        // ERROR_INVALID_PARAMETER means the process is gone, which is no refusal.
        internal static string? RefusalFor(int win32Error) =>
            win32Error != ERROR_INVALID_PARAMETER ? $"OpenProcess refused (Win32 error {win32Error})" : null;

        /// <summary>
        /// Owns one process handle, and Dispose closes it.
        /// </summary>
        private sealed class Handle : IHandle
        {
            private IntPtr _h;

            internal Handle(IntPtr h) => _h = h;

            /// <summary>
            /// GetProcessTimes gives the creation time as a FILETIME, and any failure gives 0.
            /// </summary>
            public long Created => GetProcessTimes(_h, out long creation, out _, out _, out _) ? creation : 0L;

            public string? Name
            {
                get
                {
                    try
                    {
                        // The buffer size goes in as the capacity and comes back as the number of
                        // characters written, which bounds the string that is read.
                        var sb = new StringBuilder(1024);
                        int size = sb.Capacity;
                        // The full image path is cut to its file name without the extension, the
                        // same form as Process.ProcessName, so Hold can compare them.
                        return QueryFullProcessImageName(_h, 0, sb, ref size)
                            ? Path.GetFileNameWithoutExtension(sb.ToString(0, size))
                            : null;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            /// <summary>
            /// Each knob is read on its own, so one failed query leaves only that knob null.
            /// </summary>
            public Knobs Read()
            {
                Priority? priority = null;
                int? io = null;
                int? memory = null;
                try
                {
                    uint c = GetPriorityClass(_h);
                    if (c != 0) priority = FromWin32(c);
                }
                catch { }
                try
                {
                    int value = 0;
                    // NtQueryInformationProcess returns NTSTATUS 0 on success, and only then is
                    // the value used.
                    if (NtQueryInformationProcess(_h, ProcessIoPriorityClass, ref value, 4, out _) == 0) io = value;
                }
                catch { }
                try
                {
                    uint value = 0;
                    // A failed read leaves memory null, which never matches the target and so
                    // never counts as still held.
                    if (GetProcessInformation(_h, ProcessMemoryPriorityClass, ref value, 4)) memory = (int)value;
                }
                catch { }
                return new Knobs(priority, io, memory);
            }

            public string? Write(Knobs v)
            {
                var errors = new List<string>();
                try
                {
                    // The knobs are set in order: priority class, then I/O, then memory. An
                    // exception stops the rest, and its message is added to the errors.
                    if (v.Priority is Priority p && !SetPriorityClass(_h, ToWin32(p)))
                        errors.Add($"priority (Win32 error {Marshal.GetLastWin32Error()})");
                    if (v.Io is int io)
                    {
                        int value = io;
                        int status = NtSetInformationProcess(_h, ProcessIoPriorityClass, ref value, 4);
                        // A non-zero NTSTATUS is reported in hex together with the knob it was
                        // for.
                        if (status != 0) errors.Add($"I/O priority (NTSTATUS 0x{status:X8})");
                    }
                    if (v.Memory is int memory)
                    {
                        uint value = (uint)memory;
                        if (!SetProcessInformation(_h, ProcessMemoryPriorityClass, ref value, 4))
                            errors.Add($"memory priority (Win32 error {Marshal.GetLastWin32Error()})");
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
                // For example, a refused memory write gives "memory priority (Win32 error 5)
                // refused".
                return errors.Count != 0 ? string.Join(", ", errors) + " refused" : null;
            }

            public void Dispose()
            {
                // The handle is zeroed after closing, so a second Dispose does nothing.
                if (_h != IntPtr.Zero)
                {
                    CloseHandle(_h);
                    _h = IntPtr.Zero;
                }
            }
        }
    }
}
