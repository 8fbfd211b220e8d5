using System.Diagnostics;
using System.Globalization;

namespace TelneVia.Services;

/// <summary>
/// Reaps ETW trace sessions left behind by an earlier Windows session. An unclean
/// exit (power loss, forced kill) skips the clean-stop paths, and the OS keeps the
/// trace session registered, so a later attach under the same name fails with
/// <c>ERROR_ALREADY_EXISTS</c> (0xB7).
///
/// BRUTAL only ever creates trace sessions named "&lt;prefix&gt;-&lt;digits&gt;" with one of
/// the <see cref="Prefixes"/>. A live session is stopped only when its suffix names a
/// Windows session other than ours and no BRUTAL process is running in that session.
/// Any failure to list processes means "unknown", and nothing is stopped.
/// </summary>
public static class TraceSessionOrphans
{
    /// <summary>The BRUTAL session-name prefixes.</summary>
    internal static IReadOnlyList<string> Prefixes { get; } = new[] { "BrutalGpnNetMon", "BrutalFrameSensor", "BrutalDriverLatency" };

    /// <summary>
    /// Captured once per process; if the session id cannot be read it falls back to 0, and only
    /// names whose suffix differs from this value can be reaped.
    /// </summary>
    private static readonly int _ownWindowsSession = CurrentSessionId();

    /// <summary>Fire-and-forget startup entry; runs on the thread pool because it walks
    /// every process, and app launch must not wait on that.</summary>
    public static void CleanupOtherSessionsAtStartup() => Task.Run(() =>
    {
        try
        {
            // The sweep is handed this process's own session number, so every session name ending
            // in that number is always kept.
            Sweep(EtwUdpFlowMonitor.ActiveSessionNames, EtwUdpFlowMonitor.EnumerateProcesses, PresentEtwSource.StopSessionByName, _ownWindowsSession);
        }
        catch { /* startup housekeeping never surfaces */ }
    });

    /// <summary>
    /// Stops every orphaned session found among <paramref name="activeSessions"/> and
    /// returns the names that were actually stopped. All dependencies are injected so
    /// the sweep can be driven by tests.
    /// </summary>
    internal static List<string> Sweep(Func<IReadOnlyCollection<string>> activeSessions, Func<IEnumerable<(int ProcessId, string ImageName, int SessionOrZero)>> enumerate, Func<string, bool> stopByName, int ownWindowsSession)
    {
        IReadOnlyCollection<string>? active;
        // A failing listing becomes null, which later yields an empty orphan list rather than an
        // exception.
        try { active = activeSessions(); }
        catch { active = null; }

        var stopped = new List<string>();
        // Processes are listed after the live sessions, so a BRUTAL process that starts in between
        // is still seen and its session spared.
        var sessionsRunningBrutal = SessionsRunningBrutal(enumerate, EtwUdpFlowMonitor.BrutalProcessNames());
        foreach (var name in OrphansOfOtherSessions(active, ownWindowsSession, sessionsRunningBrutal))
        {
            // One failing stop does not end the sweep; only names whose stop reported true are
            // returned.
            try { if (stopByName(name)) stopped.Add(name); } catch { /* best-effort */ }
        }
        return stopped;
    }

    /// <summary>Pure filter: which of the live sessions were created under a Windows session
    /// other than ours that no running BRUTAL process belongs to. Null
    /// <paramref name="sessionsRunningBrutal"/> = unknown = reap nothing (fail-safe).</summary>
    internal static List<string> OrphansOfOtherSessions(IEnumerable<string>? active, int ownWindowsSession, IReadOnlySet<int>? sessionsRunningBrutal)
    {
        var orphans = new List<string>();
        // Either input unknown means nothing is reaped, so a failed process listing can never stop
        // a live session.
        if (active is null || sessionsRunningBrutal is null) return orphans;
        foreach (var name in active)
        {
            var session = WindowsSessionOf(name);
            if (session is null) continue;                 // not BRUTAL's marker shape
            if (session == ownWindowsSession) continue;    // ours: keep
            if (sessionsRunningBrutal.Contains(session.Value)) continue; // someone still owns it
            // Duplicate names in the listing are collapsed so each session is stopped at most
            // once.
            if (!orphans.Contains(name)) orphans.Add(name);
        }
        return orphans;
    }

    /// <summary>The Windows-session number a BRUTAL session name carries,
    /// or null when the name is not BRUTAL's marker shape. Parse invariant:
    /// "&lt;prefix&gt;-&lt;digits&gt;" with the suffix byte-identical to its own parse
    /// (rejects "0042"/"+5"/"5 " noise) and at most 9 digits, so int.Parse can never
    /// throw on a foreign name.</summary>
    internal static int? WindowsSessionOf(string? name)
    {
        if (name is null) return null;
        foreach (var p in Prefixes)
        {
            if (!name.StartsWith(p + "-", StringComparison.Ordinal)) continue;
            var suffix = name[(p.Length + 1)..];
            // Nine digits is the most that always fits an int (999,999,999 is below
            // 2,147,483,647), so the parse below cannot overflow.
            if (suffix.Length is 0 or > 9) return null;
            for (var i = 0; i < suffix.Length; i++)
                if (suffix[i] is < '0' or > '9') return null;
            // NumberStyles.None with only ASCII digits checked above means no sign, space or
            // separator can reach the parse.
            var pid = int.Parse(suffix, NumberStyles.None, CultureInfo.InvariantCulture);
            // A round trip rejects leading zeros: "0042" parses to 42, prints as "42" and is
            // refused; a bare "0" is accepted.
            return suffix == pid.ToString(CultureInfo.InvariantCulture) ? pid : null;
        }
        return null;
    }

    /// <summary>The Windows sessions holding a running BRUTAL process.
    /// Null on any failure — the caller reads null as "unknown" and reaps nothing.</summary>
    internal static HashSet<int>? SessionsRunningBrutal(Func<IEnumerable<(int ProcessId, string ImageName, int SessionOrZero)>> enumerate, IReadOnlyCollection<string> brutalNames)
    {
        try
        {
            var processes = enumerate();
            // Null from the enumerator counts as unknown, not as "no BRUTAL processes", so nothing
            // is reaped.
            if (processes is null) return null;
            var sessions = new HashSet<int>();
            foreach (var (_, image, session) in processes)
                if (EtwUdpFlowMonitor.IsBrutal(image, brutalNames)) sessions.Add(session);
            return sessions;
        }
        catch { return null; }
    }

    private static int CurrentSessionId()
    {
        try { using var self = Process.GetCurrentProcess(); return self.SessionId; }
        catch { return 0; }
    }
}
