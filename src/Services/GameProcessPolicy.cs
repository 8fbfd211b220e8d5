using System;
using System.Collections.Generic;
using System.Linq;
using TelneVia.Models;

namespace TelneVia.Services;

public static class GameProcessPolicy
{
    public const string Refusal = "skipped: protected title";
    public const string CouldNotCheck = "(could not check)";

    // The two rule entry points share one explanation for a shared executable name.
    internal const string SharedNameReason =
        "other games run under this program name, so BRUTAL decides each running copy by where it runs from";

    private static string? _acRunning;

    /// <summary>
    /// "unknown" ranks between "server" and "kernel", so an unrecognised class blocks writes but
    /// does not override a kernel judgement.
    /// </summary>
    internal static int Rank(string? cls) => Canonical(cls) switch
    {
        "none" => 0,
        "server" => 1,
        "kernel" => 3,
        _ => 2,
    };

    /// <summary>
    /// Null, blank or any unrecognised text becomes "unknown". Case and surrounding spaces are
    /// ignored, so " Kernel " counts as "kernel".
    /// </summary>
    internal static string Canonical(string? cls) => (cls ?? "").Trim().ToLowerInvariant() switch
    {
        "none" => "none",
        "server" => "server",
        "kernel" => "kernel",
        _ => "unknown",
    };

    // Strictest of the two — the one that covers either judgement.
    public static string Stricter(string first, string second)
        => Rank(second) > Rank(first) ? Canonical(second) : Canonical(first);

    // Strictest class across the seed, the catalog and a running anti-cheat service.
    public static string EffectiveClass(string? seedClass, string? catalogClass, bool antiCheatRunning)
    {
        string? judgement = null;
        foreach (string? candidate in new[] { seedClass, catalogClass, antiCheatRunning ? "kernel" : null })
        {
            if (candidate == null) continue;
            // The first candidate is only canonicalised. Later ones are folded in with Stricter,
            // so candidate order does not change the result.
            judgement = judgement == null ? Canonical(candidate) : Stricter(judgement, candidate);
        }
        // All three inputs null gives "unknown", and that blocks writes.
        return judgement ?? "unknown";
    }

    // Anti-cheat tokens that never count as evidence of a running anti-cheat service.
    internal static readonly string[] AlwaysOnTokens = { "pnkbstra", "punkbuster" };

    // A write goes through only when the title is known and its class says there is no anti-cheat.
    public static bool AllowsWrite(string? seedClass, string? catalogClass,
                                   bool antiCheatRunning, bool identityVerified)
        => identityVerified && EffectiveClass(seedClass, catalogClass, antiCheatRunning) == "none";

    internal static bool NativeWriteAllowed(int pid, int gamePid, int emulatorPid, bool namedLikeAGame,
                                            bool namedLikeAntiCheat, int framePid = 0)
    {
        // The process the frame monitor settled on is never touched.
        if (FoundByFrames(pid, framePid)) return false;
        // The emulator is checked before the game and name checks, so an emulator that shares the
        // game's pid or a game's name is still written. The frame monitor's process wins over
        // both.
        if (pid > 0 && pid == emulatorPid) return true;   // exempt before name checks
        // A pid of 0 or less never matches here, so an unset guardian pid falls through to the
        // name checks.
        if (pid > 0 && pid == gamePid) return false;      // protected pid overrides name-based allow
        if (namedLikeAntiCheat) return false;
        if (namedLikeAGame) return false;
        return true;
    }

    // The process name without a trailing ".exe".
    internal static string BareName(string? name)
    {
        string stem = (name ?? "").Trim();
        if (!stem.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return stem;
        // "game.EXE" becomes "game". Only a single trailing ".exe" is removed.
        return stem[..^4];
    }

    public static bool IsAntiCheatName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        foreach (string token in StartupManagerService.AntiCheatTokens)
            if (StartupManagerService.MatchesToken(name, token)) return true;
        return false;
    }

    // The known title for a process name. Bare or ".exe" both work, and the empty name matches nothing.
    internal static string? TitleIdForProcessName(string? processName,
        IEnumerable<PcGameProfile> seeds, IEnumerable<GameCatalogEntry>? catalog)
        => TitleIdsForProcessName(processName, seeds, catalog).FirstOrDefault();

    // Every known title that answers to a process name. One name can denote more than one.
    internal static List<string> TitleIdsForProcessName(string? processName,
        IEnumerable<PcGameProfile> seeds, IEnumerable<GameCatalogEntry>? catalog)
    {
        var ids = new List<string>();
        string name = BareName(processName);
        // A null, blank or bare ".exe" name reduces to empty and matches nothing.
        if (name.Length == 0) return ids;
        foreach (PcGameProfile seed in seeds)
            if (seed.ProcessNames.Any(n => string.Equals(BareName(n), name, StringComparison.OrdinalIgnoreCase))
                && !ids.Contains(seed.Id, StringComparer.OrdinalIgnoreCase))
                ids.Add(seed.Id);
        // The catalog is consulted only when no seed answers to the name, so seeds take
        // precedence. Duplicate ids are dropped case-insensitively.
        if (ids.Count == 0 && catalog != null)
            foreach (GameCatalogEntry entry in catalog)
                if (entry.ProcessNames.Any(n => string.Equals(BareName(n), name, StringComparison.OrdinalIgnoreCase))
                    && !ids.Contains(entry.Id, StringComparer.OrdinalIgnoreCase))
                    ids.Add(entry.Id);
        return ids;
    }

    // A seed's class. Null for an unknown title.
    internal static string? SeedClass(string? titleId, IEnumerable<PcGameProfile> seeds)
    {
        if (string.IsNullOrWhiteSpace(titleId)) return null;
        PcGameProfile? seed = seeds.FirstOrDefault(s =>
            string.Equals(s.Id, titleId, StringComparison.OrdinalIgnoreCase));
        if (seed == null) return null;
        var (klass, _) = GameCatalog.SeedClass(seed);
        return klass;
    }

    // The reason string for a running anti-cheat service is built in one place.
    internal static string RuntimeReason(string running) => running == CouldNotCheck
        ? "could not check whether an anti-cheat service is running on this PC"
        : $"an anti-cheat service is running on this PC ({running})";

    // The strictest of everything BRUTAL knows about a title.
    internal static string TitleClass(string titleId, AntiCheatType? declared,
                                      IEnumerable<PcGameProfile> seeds, Func<string, string?> catalogClass)
    {
        string? seedClass = SeedClass(titleId, seeds);
        if (declared is { } claim)
        {
            string declaredClass = GameCatalog.MapAc(claim).Item1;
            // A declared "none" adds nothing for an unknown title, so the result stays null and
            // the catalog alone decides. A declared stricter class counts even without a seed.
            seedClass = seedClass == null
                ? (declaredClass == "none" ? null : declaredClass)
                : Stricter(seedClass, declaredClass);
        }
        string? catalog;
        try { catalog = catalogClass(titleId); }
        catch { catalog = "unknown"; }
        // A running anti-cheat service is reported separately by MayWriteTitle rather than
        // folded into the class.
        return EffectiveClass(seedClass, catalog, antiCheatRunning: false);
    }

    internal static bool MayWriteTitle(string titleId, AntiCheatType? declared,
                                       IEnumerable<PcGameProfile> seeds, Func<string, string?> catalogClass,
                                       Func<string> runningAntiCheat, out string reason)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(titleId)) { reason = "title not identified"; return false; }
        string klass = TitleClass(titleId, declared, seeds, catalogClass);
        if (klass != "none") { reason = $"anti-cheat: {klass}"; return false; }
        string running;
        try { running = runningAntiCheat(); }
        catch { running = CouldNotCheck; }
        // A non-null result, including CouldNotCheck from either a throwing delegate or the
        // service reader, refuses the write, so only a confirmed empty read allows it.
        if (running != null) { reason = RuntimeReason(running); return false; }
        // At this point the class is "none" and nothing is running, so this returns true. It goes
        // through AllowsWrite to keep one rule for what may be written.
        return AllowsWrite(klass, null, antiCheatRunning: false, identityVerified: true);
    }

    // A seed that runs as several unrelated games, so its process name alone cannot say
    // which one is open.
    internal static bool IsSharedGameName(string? exeName, IEnumerable<PcGameProfile> seeds)
    {
        string name = BareName(exeName);
        return name.Length > 0 && seeds.Any(p => p.RequireInstallPath &&
            p.ProcessNames.Any(n => string.Equals(BareName(n), name, StringComparison.OrdinalIgnoreCase)));
    }

    // Why BRUTAL will not put a user's rule on a name, settled without looking at any
    // process. Order matches the rule itself.
    public enum RuleStanding { Unrecognised, NoAntiCheat, ProtectedGame, AntiCheatProcess, SharedName }

    internal static RuleStanding StandingOf(string? exeName, IEnumerable<PcGameProfile> seeds,
                                            IEnumerable<GameCatalogEntry> catalog,
                                            Func<string, string?> catalogClass)
    {
        string name = BareName(exeName);
        // The anti-cheat check comes before the shared-name check, which comes before the title
        // lookup, matching the order MayApplyUserRule refuses in.
        if (IsAntiCheatName(name)) return RuleStanding.AntiCheatProcess;
        if (IsSharedGameName(name, seeds)) return RuleStanding.SharedName;
        List<string> titles = TitleIdsForProcessName(name, seeds, catalog);
        if (titles.Count == 0) return RuleStanding.Unrecognised;
        // One protected title among several sharing a name makes the whole name protected.
        return titles.All(t => TitleClass(t, null, seeds, catalogClass) == "none")
            ? RuleStanding.NoAntiCheat : RuleStanding.ProtectedGame;
    }

    // Whether applying a user rule to a process name would put a setting on a game BRUTAL is
    // supposed to leave alone. A name no known title answers to has nothing to recognise.
    internal static bool MayApplyUserRule(string? exeName, IEnumerable<PcGameProfile> seeds,
                                          IEnumerable<GameCatalogEntry> catalog,
                                          Func<string, string?> catalogClass,
                                          Func<string> runningAntiCheat, out string reason)
    {
        reason = "";
        string name = BareName(exeName);
        // The PC's own anti-cheat must never be raised or lowered by a user rule.
        if (IsAntiCheatName(name)) { reason = "anti-cheat process"; return false; }
        if (IsSharedGameName(name, seeds)) { reason = SharedNameReason; return false; }
        List<string> titles = TitleIdsForProcessName(name, seeds, catalog);
        // A name that no known title answers to, and that is neither anti-cheat nor shared, has
        // nothing to protect, so the rule is allowed.
        if (titles.Count == 0) return true;
        // Every title behind the name must allow the write. The first refusal's reason is the one
        // reported.
        foreach (string titleId in titles)
            if (!MayWriteTitle(titleId, null, seeds, catalogClass, runningAntiCheat, out reason))
                return false;
        return true;
    }

    internal static bool MayApplyUserRuleTo(string? exeName, int pid,
                                            IReadOnlyList<PcGameProfile> seeds,
                                            IEnumerable<GameCatalogEntry> catalog,
                                            Func<string, string?> catalogClass,
                                            Func<string> runningAntiCheat,
                                            Func<int, string?> imagePath,
                                            Func<string, string?> installPathOf,
                                            out string reason)
    {
        // A shared name is decided by where the copy runs from.
        string name = BareName(exeName);
        if (!IsSharedGameName(name, seeds))
            return MayApplyUserRule(name, seeds, catalog, catalogClass, runningAntiCheat, out reason);
        PcGameProfile? owner = PcGameMatcher.Owner(seeds, name, pid, imagePath, installPathOf);
        // Once the owner is known, that single title's declared anti-cheat decides, not every
        // title sharing the name.
        if (owner != null) return MayWriteTitle(owner.Id, owner.AntiCheat, seeds, catalogClass,
                                               runningAntiCheat, out reason);
        // Every shared-name seed must have a known install directory. Without one, this copy
        // cannot be told apart from that seed's game, so the rule is refused.
        foreach (var seed in seeds)
            if (seed.RequireInstallPath
                && seed.ProcessNames.Any(n => string.Equals(BareName(n), name, StringComparison.OrdinalIgnoreCase)))
            {
                string? installDir;
                try { installDir = installPathOf(seed.Id); } catch { installDir = null; }
                if (string.IsNullOrWhiteSpace(installDir))
                { reason = $"{seed.Name} also runs as {name}.exe and the last scan didn't find where it is installed, so BRUTAL can't tell this copy from it"; return false; }
            }
        // No owner matched, yet every install directory is known and the path can be read, so this
        // copy belongs to none of the shared-name seeds and the rule may apply.
        string? running;
        try { running = imagePath(pid); } catch { running = null; }
        if (string.IsNullOrWhiteSpace(running))
        { reason = "couldn't read where this copy runs from"; return false; }
        reason = "";
        return true;
    }

    // Whether a native setting may be written for a process: never for the guarded game,
    // a known title's name or an anti-cheat name, always for the emulator.
    internal static bool MayWriteNative(int pid, string? processName, int gamePid, int emulatorPid,
                                        IEnumerable<PcGameProfile> seeds, IEnumerable<GameCatalogEntry>? catalog,
                                        int framePid = 0)
        => NativeWriteAllowed(pid, gamePid, emulatorPid,
            TitleIdForProcessName(BareName(processName), seeds, catalog) != null,
            IsAntiCheatName(BareName(processName)), framePid);

    // The frame monitor has settled that this process is the one on screen.
    internal static bool FoundByFrames(int pid, int framePid) => pid > 0 && pid == framePid;

    // Whether a service name is evidence of a running anti-cheat service.
    internal static bool IsRuntimeEvidence(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        foreach (string token in StartupManagerService.AntiCheatTokens)
            if (!AlwaysOnTokens.Contains(token)
                && StartupManagerService.MatchesToken(name, token)) return true;
        return false;
    }

    // The first anti-cheat service that is running, by its own service name or its display
    // name. A service that is installed but stopped does not count.
    internal static string? ReadRunningAntiCheatService(
        Func<IEnumerable<(string Name, string DisplayName, bool Running)>> services)
    {
        try
        {
            foreach (var service in services())
            {
                if (!service.Running) continue;
                if (IsRuntimeEvidence(service.Name) || IsRuntimeEvidence(service.DisplayName))
                    return string.IsNullOrWhiteSpace(service.Name) ? service.DisplayName : service.Name;
            }
            return null;
        }
        catch { return CouldNotCheck; }
    }

    // The state every judgement in this class reads, captured once so that all of them
    // look at the same snapshot.
    internal sealed record LiveInputs(IReadOnlyList<PcGameProfile> Seeds,
                                      IEnumerable<GameCatalogEntry>? Catalog,
                                      Func<string, string?> CatalogClass,
                                      Func<string> RunningAntiCheat,
                                      int GamePid, int EmulatorPid,
                                      int FramePid = 0);

    /// <summary>
    /// The returned delegates are called later. Only the pids, seeds and catalog sequence are
    /// captured at this moment.
    /// </summary>
    internal static LiveInputs ReadLiveInputs() => new(
        PcGameProfile.BuiltInProfiles, CatalogEntries(), CatalogClass, RunningAntiCheatService,
        GuardianGamePid(), GuardianEmulatorPid(), FramesProtectedPid());

    internal static string TitleClass(string titleId, AntiCheatType? declared, LiveInputs i)
        => TitleClass(titleId, declared, i.Seeds, i.CatalogClass);

    internal static bool MayWriteTitle(string titleId, AntiCheatType? declared, LiveInputs i,
                                       out string reason)
        => MayWriteTitle(titleId, declared, i.Seeds, i.CatalogClass, i.RunningAntiCheat, out reason);

    internal static RuleStanding StandingOf(string? exeName, LiveInputs i)
        => StandingOf(exeName, i.Seeds, i.Catalog, i.CatalogClass);

    internal static bool MayApplyUserRule(string? exeName, LiveInputs i, out string reason)
        => MayApplyUserRule(exeName, i.Seeds, i.Catalog, i.CatalogClass, i.RunningAntiCheat, out reason);

    internal static bool MayWriteNative(int pid, string? processName, LiveInputs i)
        => MayWriteNative(pid, processName, i.GamePid, i.EmulatorPid, i.Seeds, i.Catalog, i.FramePid);

    // --- live readers: evaluated now, never from a cached value ---

    public static string TitleClass(string titleId, AntiCheatType? declared = null)
        => TitleClass(titleId, declared, ReadLiveInputs());

    public static bool MayWriteTitle(string titleId, out string reason,
                                     AntiCheatType? declared = null)
        => MayWriteTitle(titleId, declared, ReadLiveInputs(), out reason);

    /// <summary>Why BRUTAL will not put a rule on this name, settled with no process running.</summary>
    public static RuleStanding StandingOf(string? exeName) => StandingOf(exeName, ReadLiveInputs());

    public static bool MayApplyUserRule(string? exeName, out string reason)
        => MayApplyUserRule(exeName, ReadLiveInputs(), out reason);

    public static bool MayApplyUserRuleTo(string? exeName, int pid, Func<int, string?> imagePath,
                                          out string reason)
    {
        var inputs = ReadLiveInputs();
        return MayApplyUserRuleTo(exeName, pid, inputs.Seeds, inputs.Catalog, inputs.CatalogClass,
            inputs.RunningAntiCheat, imagePath, PcInstallIndex.InstallPathOf, out reason);
    }

    public static bool IsSharedGameName(string? exeName) => IsSharedGameName(exeName, PcGameProfile.BuiltInProfiles);

    public static bool MayWriteNative(int pid, string? processName) => MayWriteNative(pid, processName, ReadLiveInputs());

    private static int GuardianGamePid()
    {
        // A missing or throwing guardian yields 0, which never matches a real pid.
        try { return MainWindow.Guardian?.LastGamePid ?? 0; } catch { return 0; }
    }

    private static int GuardianEmulatorPid()
    {
        try { return MainWindow.Guardian?.LastEmulatorPid ?? 0; } catch { return 0; }
    }

    private static int FramesProtectedPid()
    {
        try { return PresentGameDetector.ProtectedPid; } catch { return 0; }
    }

    /// <summary>
    /// A missing catalog yields null, which EffectiveClass skips, leaving the seed to decide.
    /// </summary>
    private static string? CatalogClass(string titleId) => MainWindow.GameCat?.ById(titleId)?.AcClass;

    private static IEnumerable<GameCatalogEntry>? CatalogEntries()
    {
        try { return MainWindow.GameCat?.All; } catch { return null; }
    }

    // Cached briefly: the service list is read on every process sweep and rarely changes.
    private static readonly object _acLock = new();
    private static DateTime _acReadUtc = DateTime.MinValue;
    private static readonly TimeSpan AcReadAge = TimeSpan.FromSeconds(60);

    public static string? RunningAntiCheatService()
    {
        lock (_acLock)
        {
            // Fresh while it records either a service or a failure to read them. A failing PC
            // must not be asked again on every process in every sweep.
            if (DateTime.UtcNow - _acReadUtc < AcReadAge) return _acRunning;
            // A read that fails stores CouldNotCheck, not null, so for the next 60 seconds every
            // caller refuses writes instead of treating the PC as clear.
            _acRunning = ReadRunningAntiCheatService(WindowsServices);
            _acReadUtc = DateTime.UtcNow;
            return _acRunning;
        }
    }

    // A service whose status cannot be read is treated as running.
    internal static bool StatusRunning(Func<System.ServiceProcess.ServiceControllerStatus> status)
    {
        try { return status() == System.ServiceProcess.ServiceControllerStatus.Running; }
        catch { return true; }
    }

    private static IEnumerable<(string Name, string DisplayName, bool Running)> WindowsServices()
    {
        var controllers = System.ServiceProcess.ServiceController.GetServices();
        try
        {
            var services = new List<(string Name, string DisplayName, bool Running)>(controllers.Length);
            foreach (var service in controllers)
            {
                string name = "", display = "";
                try { name = service.ServiceName; display = service.DisplayName; } catch { }
                // Status is read outside the name try, so a service whose name throws still
                // records its running state, with empty strings for the names.
                bool running = StatusRunning(() => service.Status);
                services.Add((name, display, running));
            }
            return services;
        }
        finally { foreach (var service in controllers) { try { service.Dispose(); } catch { } } }
    }
}
