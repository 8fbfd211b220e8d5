namespace TelneVia.Services;

/// <summary>
/// The named rules behind background-write measurement. No I/O, no clock: callers pass
/// the already-sampled snapshot and the instant, so every rule is testable on its own.
/// </summary>
internal static class BackgroundWriteRules
{
    /// <summary>The Delivery Optimization service name.</summary>
    public const string DeliveryOptimizationService = "DoSvc";

    /// <summary>The image name of a shared service host.</summary>
    public const string ServiceHost = "svchost";

    /// <summary>Counts below this are too small to be worth an op line.</summary>
    public const long ReportThresholdBytes = 100L * 1024 * 1024;

    /// <summary>A first look later than this after the session start counts the source's earliest writes as already unread.</summary>
    public static readonly TimeSpan LateFirstLook = TimeSpan.FromSeconds(10);

    /// <summary>A re-resolve is due when the cached host is this old.</summary>
    public static readonly TimeSpan HostRecheck = TimeSpan.FromSeconds(30);

    /// <summary>The default memory threshold (KB) above which hosted services are split.</summary>
    public const long DefaultSplitThresholdKb = 3670016;

    /// <summary>The sources in report order.</summary>
    public static readonly IReadOnlyList<BackgroundWriter> Sources = new[]
    {
        BackgroundWriter.Steam, BackgroundWriter.Epic, BackgroundWriter.DeliveryOptimization
    };

    /// <summary>The process names of the standalone sources (DO is resolved through the services table).</summary>
    public static readonly IReadOnlyDictionary<BackgroundWriter, string[]> ProcessNames =
        new Dictionary<BackgroundWriter, string[]>
        {
            [BackgroundWriter.Steam] = new[] { "steam", "steamservice" },
            [BackgroundWriter.Epic] = new[] { "EpicGamesLauncher" },
        };

    /// <summary>Is a count worth its own op line.</summary>
    public static bool IsReported(long bytes) => bytes >= ReportThresholdBytes;

    /// <summary>The processes of a standalone source, from an already-taken snapshot.</summary>
    public static IEnumerable<SessionProcess> Matching(BackgroundWriter source,
        IEnumerable<SessionProcess> snapshot)
    {
        // Sources with no process names, such as DO, never match here; DO is resolved through the
        // services table instead.
        if (!ProcessNames.TryGetValue(source, out var names)) return Enumerable.Empty<SessionProcess>();
        return snapshot.Where(p => names.Any(n =>
            string.Equals(n, p.Name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// DoSvc's host from the services table: not running, its own process, or Windows's
    /// shared host. The caller supplies the pid; no service API is called here.
    /// </summary>
    public static (SourcePresence Presence, int Pid) DeliveryOptimizationHost(
        IEnumerable<(string Name, int Pid)> activeServices)
    {
        var services = activeServices.ToList();
        var dosvc = services.FirstOrDefault(s => string.Equals(s.Name, DeliveryOptimizationService,
            StringComparison.OrdinalIgnoreCase));
        // A default tuple has a null name, so a missing DoSvc entry and one with no live pid both
        // read as not running.
        if (dosvc.Name == null || dosvc.Pid <= 0) return (SourcePresence.NotRunning, 0);
        // Any other service name on the same pid means DoSvc shares its svchost, and that host's
        // write count can't be pinned on DO alone.
        bool shared = services.Any(s => s.Pid == dosvc.Pid
            && !string.Equals(s.Name, dosvc.Name, StringComparison.OrdinalIgnoreCase));
        return (shared ? SourcePresence.SharedHost : SourcePresence.Running, dosvc.Pid);
    }

    /// <summary>
    /// Resolve the DO source from the services table and the process snapshot: the
    /// services table names the pid, the snapshot supplies the pid's create time.
    /// Caching the host is the caller's rule (<see cref="HostCacheValid"/>).
    /// </summary>
    public static (SourcePresence Presence, int Pid, long CreateTime, HostCache? Cache) ResolveHost(
        IEnumerable<(string Name, int Pid)>? services, IReadOnlyCollection<SessionProcess> snapshot,
        DateTime nowUtc)
    {
        if (services == null) return (SourcePresence.CouldNotLook, 0, 0, null);
        var (presence, pid) = DeliveryOptimizationHost(services);
        // The host list goes into the cache even when DO isn't running, so a newly started svchost
        // later breaks the cached answer.
        var hosts = ServiceHosts(snapshot);
        // A host with a zero create time can't be told apart from a reused pid, so an answer built
        // on one is never cached.
        bool complete = hosts.All(h => h.CreateTime != 0);
        if (presence != SourcePresence.Running)
            return (presence, pid, 0, complete ? new HostCache(presence, pid, 0, nowUtc, hosts) : null);
        // A default entry has pid 0; the pid compare catches a services-table pid that is missing
        // from the snapshot.
        var host = snapshot.FirstOrDefault(x => x.Pid == pid);
        // Without a create time or an svchost image, the pid can't be tied to one host instance,
        // so the look counts as failed.
        if (host.Pid != pid || host.CreateTime == 0 || !IsServiceHost(host))
            return (SourcePresence.CouldNotLook, pid, 0, null);
        return (SourcePresence.Running, pid, host.CreateTime,
            complete ? new HostCache(presence, pid, host.CreateTime, nowUtc, hosts) : null);
    }

    /// <summary>
    /// Whether a cached host answer still holds without calling anyone. Valid only when
    /// the clock did not move backwards, the host has been checked within
    /// <see cref="HostRecheck"/>, a not-running answer comes from a split machine,
    /// every service host in the snapshot is one the cache already knew, and a running
    /// host is still the same svchost instance.
    /// </summary>
    public static bool HostCacheValid(HostCache? cache, IReadOnlyCollection<SessionProcess> snapshot,
        DateTime nowUtc, bool servicesSplit)
    {
        // A backwards clock or an answer HostRecheck old or older forces a fresh look; at exactly
        // 30 s the cache is already stale.
        if (cache is not { } hc || nowUtc < hc.AtUtc || nowUtc - hc.AtUtc >= HostRecheck)
            return false;
        // On an unsplit machine DoSvc starts inside a shared host, so a cached not-running answer
        // there is never reused.
        if (hc.Presence == SourcePresence.NotRunning && !servicesSplit) return false;
        var known = new HashSet<(int Pid, long CreateTime)>(hc.Hosts);
        foreach (var host in ServiceHosts(snapshot))
            if (host.CreateTime == 0 || !known.Contains(host))
                return false;
        if (hc.Presence != SourcePresence.Running)
            return true;
        // Matching pid and create time proves it is the same svchost instance and not a reused
        // pid.
        return hc.CreateTime != 0 && snapshot.Any(p =>
            p.Pid == hc.Pid && p.CreateTime == hc.CreateTime && IsServiceHost(p));
    }

    /// <summary>
    /// Whether services are split into their own hosts: memory above the threshold (>)
    /// with DoSvc's SvcHostSplitDisable at 0 on a WinNT product.
    /// Null inputs, other Windows products, and any other disable value are the unsplit reading.
    /// </summary>
    public static bool ServicesSplit(ulong? totalPhysicalBytes, long? thresholdKb,
        int? doSvcSplitDisable, string? productType)
    {
        // The memory check is strictly greater after dividing by 1024, so the memory must exceed
        // the threshold; e.g. 4 GiB is 4194304 KB, above the default 3670016. A negative threshold
        // counts as unsplit.
        return totalPhysicalBytes is { } bytes && thresholdKb is { } kb && kb >= 0
            && doSvcSplitDisable == 0
            && string.Equals(productType, "WinNT", StringComparison.OrdinalIgnoreCase)
            && bytes / 1024UL > (ulong)kb;
    }

    private static bool IsServiceHost(SessionProcess p) =>
        string.Equals(p.Name, ServiceHost, StringComparison.OrdinalIgnoreCase);

    private static List<(int Pid, long CreateTime)> ServiceHosts(
        IEnumerable<SessionProcess> snapshot) =>
        snapshot.Where(IsServiceHost).Select(p => (p.Pid, p.CreateTime)).ToList();

    /// <summary>
    /// Whether the background-write sweep should run for this tick. Every call site
    /// that samples goes through this one predicate: the record is still open, or it
    /// ends at exactly this instant.
    /// </summary>
    public static bool ShouldSweep(GameSessionRecord? open, DateTime nowUtc)
    {
        // A record stamped to close at this very instant still gets its final sweep; any other end
        // time stops sampling.
        return open is not null && (open.EndUtc is not { } e || e == nowUtc);
    }

    /// <summary>A sweep for each source with no process look at all.</summary>
    public static IReadOnlyList<SourceSweep> NoLook() =>
        Sources.Select(s => new SourceSweep(s, SourcePresence.CouldNotLook, Array.Empty<ProcessRead>()))
            .ToList();

    /// <summary>
    /// The selected game's pids: positives only, deduped.
    /// </summary>
    public static IReadOnlyCollection<int> NeverOpen(GuardianObservation g) =>
        new[] { g.GamePid, g.EmulatorPid, g.FramePid }.Where(p => p > 0).Distinct().ToArray();

    /// <summary>
    /// Whether a session row is a Steam title: a PC game identified by process name
    /// whose matching profile says Steam.
    /// </summary>
    public static bool IsSteamTitle(GameSessionRecord r,
        IEnumerable<TelneVia.Models.PcGameProfile> profiles)
    {
        // Only PC games identified by process name have a title that can be matched against
        // profile names.
        if (r.Kind != SessionKind.PcGame || r.Identity != IdentitySource.PcProcessName)
            return false;
        if (r.Title is not { Length: > 0 } name) return false;
        // Name matching is ordinal and case-sensitive, and the first matching profile wins.
        return Enumerable.FirstOrDefault(profiles, p => string.Equals(p.Name, name, StringComparison.Ordinal))
            ?.Launcher == TelneVia.Models.GameLauncher.Steam;
    }
}
