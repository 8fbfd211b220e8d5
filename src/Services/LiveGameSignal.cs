using System.Diagnostics;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// One place that answers the question every background action wants:
/// <b>is a player actually using the PC right now?</b>
///
/// The Guardian's own state is read first; an emulator reading from a process-table
/// snapshot (<see cref="SnapshotCache"/>) is used only when that snapshot is fresh.
/// </summary>
public static class LiveGameSignal
{
    /// <summary>
    /// ThreadStatic with no initializer, so each thread starts at zero.
    /// </summary>
    [ThreadStatic]
    private static int t_warmRequests;

    private static long _snapshotSequence;

    /// <summary>
    /// Packages the gathered facts into one <see cref="Reading"/>.
    /// </summary>
    public static Reading Evaluate(
        bool guardianSeesGame,
        DateTime lastGameSeenUtc,
        DateTime nowUtc,
        AppAutoUpdateGate.QUNS displayState,
        bool? emulatorRunning) =>
        new Reading
        {
            GuardianSeesGame = guardianSeesGame,
            SinceGameSeen    = lastGameSeenUtc == DateTime.MinValue ? null : nowUtc - lastGameSeenUtc,
            DisplayState     = displayState,
            EmulatorRunning  = emulatorRunning,
        };

    /// <summary>
    /// Reads the live guardian, process table, display state and wall clock.
    /// </summary>
    public static Reading Read() =>
        Read(ReadGuardian, EnumerateProcesses, AppAutoUpdateGate.QueryNotificationState, () => DateTime.UtcNow, Shared);

    /// <summary>
    /// Takes one snapshot of the process table at a single captured instant and judges
    /// the guardian and the emulator against it. Every dependency is injected.
    /// </summary>
    internal static Reading Read(
        Func<GuardianState?> guardian,
        Func<IEnumerable<ProcessEntry>> enumerate,
        Func<AppAutoUpdateGate.QUNS> display,
        Func<DateTime> utcNow,
        SnapshotCache remember)
    {
        DateTime now = utcNow();

        // The snapshot is stamped with this same instant, so judging it at now gives age zero: it
        // counts as fresh and is never dated after now.
        Snapshot? snap = TakeSnapshot(enumerate, now);
        remember?.Remember(snap);

        PlayerFacts facts = Facts(guardian, snap, now);

        // The guardian is invoked a second time, apart from the read Facts made. A throw here only
        // leaves lastSeen at MinValue, which Evaluate turns into a null SinceGameSeen.
        DateTime lastSeen = DateTime.MinValue;
        try
        {
            GuardianState? g = guardian();
            lastSeen = g?.LastGameSeenUtc ?? DateTime.MinValue;
        }
        catch { }

        return Evaluate(facts.Guardian, lastSeen, now, display(), facts.Emulator);
    }

    /// <summary>
    /// Reads the UI's guardian reference.
    /// </summary>
    internal static GuardianState? StateOf(GuardianService g) =>
        g is null
            ? null
            : new GuardianState(g.IsRunning, g.IsGamingNow, g.LastEmulatorPid, g.LastGamePid, g.LastGameSeenUtc);

    /// <summary>
    /// A null MainWindow.Guardian becomes a null state, which GuardianSeesGameNow reads as no game.
    /// </summary>
    private static GuardianState? ReadGuardian() => StateOf(MainWindow.Guardian);

    /// <summary>
    /// The guardian's word, and the emulator's from a snapshot that is fresh at
    /// <paramref name="nowUtc"/>; a stale or missing snapshot leaves the emulator unknown.
    /// </summary>
    public static PlayerFacts Facts(Func<GuardianState?> guardian, Snapshot? snap, DateTime nowUtc)
    {
        bool g = GuardianSeesGameNow(guardian, () => snap, nowUtc);

        // A stale or missing snapshot yields null, and Reading.IsLive treats null as live because
        // it only accepts a clear false.
        bool? emulator = IsFresh(snap, nowUtc) ? snap!.AnyEmulator : null;

        return new PlayerFacts(g, emulator);
    }

    /// <summary>
    /// Was this snapshot taken no later than <paramref name="nowUtc"/> and within
    /// <see cref="SnapshotCache.MaxAge"/> of it?
    /// </summary>
    public static bool IsFresh(Snapshot? snap, DateTime nowUtc)
    {
        if (snap is null)
        {
            return false;
        }

        TimeSpan age = nowUtc - snap.TakenUtc;
        // A negative age, meaning the snapshot is dated after now, is not fresh. With MaxAge at 5
        // s, a snapshot taken at 12:00:00 is fresh through 12:00:05 and stale from 12:00:05.001.
        return age >= TimeSpan.Zero && age <= SnapshotCache.MaxAge;
    }

    /// <summary>
    /// The guardian's word on a game. No guardian means no game; a failure to read
    /// it is treated as a game, the safe answer. The snapshot is only consulted when
    /// a stopped guardian still remembers a PID.
    /// </summary>
    public static bool GuardianSeesGameNow(Func<GuardianState?> guardian, Func<Snapshot?> snapshot, DateTime nowUtc)
    {
        try
        {
            GuardianState? state = guardian();
            if (state is not { } g)
            {
                return false;
            }

            // The snapshot delegate is invoked only for a stopped guardian that still holds a
            // positive PID. In every other case it is never called.
            bool needsSnapshot = !g.Running && (g.EmulatorPid > 0 || g.GamePid > 0);

            return GuardianSeesGame(g, needsSnapshot ? snapshot() : null, nowUtc);
        }
        catch
        {
            // A guardian that throws is read as a game, so background work holds off.
            return true;
        }
    }

    /// <summary>
    /// Judges the guardian's evidence. A running guardian is taken at its word; a
    /// stopped one that remembers a PID is checked against the snapshot.
    /// </summary>
    public static bool GuardianSeesGame(GuardianState g, Snapshot? snap, DateTime nowUtc)
    {
        if (g.Running)
        {
            return g.GamingNow;
        }

        if (g.EmulatorPid <= 0 && g.GamePid <= 0)
        {
            return false;
        }

        // No snapshot, or one dated after the instant being judged: it cannot overturn the guardian.
        if (snap is null || snap.TakenUtc > nowUtc)
        {
            // With a remembered PID and no usable snapshot, the stopped guardian's claim stands.
            return true;
        }

        // A remembered PID that is still a known emulator or game.
        if (IsDetectedProcess(snap, g.EmulatorPid, EmulatorNameSet) || IsDetectedProcess(snap, g.GamePid, PcGameNameSet))
        {
            return true;
        }

        // A game last seen after the snapshot was taken still counts.
        return snap.TakenUtc <= g.LastGameSeenUtc;
    }

    /// <summary>
    /// <paramref name="pid"/> is in the snapshot under a name from <paramref name="names"/>.
    /// </summary>
    private static bool IsDetectedProcess(Snapshot snap, int pid, HashSet<string> names) =>
        pid > 0 && snap.Names.TryGetValue(pid, out string? name) && name != null && names.Contains(name);

    /// <summary>
    /// A game or an emulator is up right now. Off the UI thread a stale cache is
    /// refreshed by walking the process table; on it, a background refresh is started.
    /// </summary>
    public static bool GameOrEmulatorRunning() =>
        GameOrEmulatorRunning(ReadGuardian, Shared, mayBlock: !OnUiThread());

    /// <summary>The guardian's word, otherwise the cached emulator reading.</summary>
    internal static bool GameOrEmulatorRunning(Func<GuardianState?> guardian, SnapshotCache cache, bool mayBlock)
    {
        // Freshness is judged on the cache's own clock, the same one Get uses.
        PlayerFacts f = Facts(guardian, cache.Get(mayBlock), cache.UtcNow);

        // Here an unknown emulator (null) counts as not running, unlike Reading.IsLive.
        return f.Guardian || f.Emulator == true;
    }

    /// <summary>
    /// Asks for a fresh snapshot off the calling thread.
    /// </summary>
    public static void WarmSnapshot()
    {
        // Counted per thread even when Warm skips because a walk is already outstanding.
        t_warmRequests++;
        Shared.Warm();
    }

    internal static int WarmRequestsOnThisThread => t_warmRequests;

    private static bool OnUiThread()
    {
        try
        {
            // Without a WPF Application, or if the check throws, this is not the UI thread, so the
            // caller may block.
            return System.Windows.Application.Current?.Dispatcher.CheckAccess() ?? false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Process names of known Android emulators.
    /// </summary>
    public static readonly IReadOnlyList<string> EmulatorProcessNames =
    [
        "AndroidEmulatorEn", "AndroidEmulatorEx", "AndroidEmulator", "aow_exe", "HD-Player",
        "BlueStacks", "BlueStacksAppplayer", "dnplayer", "LDPlayer", "Nox", "NoxPlayer",
        "MEmu", "MuMuPlayer", "MuMuPlayerGlobal", "NemuPlayer",
    ];

    /// <summary>
    /// Matching ignores case, so "bluestacks" hits "BlueStacks".
    /// </summary>
    private static readonly HashSet<string> EmulatorNameSet = new(EmulatorProcessNames, StringComparer.OrdinalIgnoreCase);

    internal static readonly HashSet<string> PcGameNameSet = new(
        PcGameProfile.BuiltInProfiles.SelectMany(p => p.ProcessNames),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Snapshots taken by the shared cache carry no injected time and are stamped with
    /// DateTime.UtcNow at capture.
    /// </summary>
    internal static readonly SnapshotCache Shared = new(
        () => TakeSnapshot(EnumerateProcesses),
        work => Task.Run(work),
        () => DateTime.UtcNow);

    /// <summary>True when <paramref name="processNames"/> contains an emulator host.</summary>
    public static bool AnyEmulator(IEnumerable<string> processNames) =>
        processNames.Any(n => n != null && EmulatorNameSet.Contains(n));

    /// <summary>Walks the process table once and packages the result with a capture time.</summary>
    public static Snapshot? TakeSnapshot(Func<IEnumerable<ProcessEntry>> enumerate, DateTime? takenUtc = null)
    {
        try
        {
            // The enumeration is materialized once because it feeds both the name map and the
            // emulator verdict. The sequence is drawn after the walk, so it orders snapshots by
            // when their walk finished, not when it started.
            List<ProcessEntry> procs = enumerate().ToList();

            // Ordinal order of snapshots, used by the cache to keep only the newest.
            long sequence = Interlocked.Increment(ref _snapshotSequence);

            var names = new Dictionary<int, string>(procs.Count);
            foreach (ProcessEntry p in procs)
            {
                // The indexer lets a duplicate PID keep the last name rather than throw.
                names[p.Pid] = p.Name;
            }

            return new Snapshot
            {
                AnyEmulator = AnyEmulator(procs.Select(e => e.Name)),
                Names       = names,
                Pids        = names.Keys.ToHashSet(),
                TakenUtc    = takenUtc ?? DateTime.UtcNow,
                Sequence    = sequence,
            };
        }
        catch
        {
            // Any failure, including enumerate throwing, yields null, which Remember ignores.
            return null;
        }
    }

    /// <summary>Single scan over the process list; <c>null</c> when it could not be read.</summary>
    internal static bool? ReadEmulatorRunning(Func<IEnumerable<ProcessEntry>>? enumerate = null)
    {
        Func<IEnumerable<ProcessEntry>> walk = enumerate ?? EnumerateProcesses;

        // This snapshot is not remembered by any cache.
        return TakeSnapshot(walk)?.AnyEmulator;
    }

    internal static IEnumerable<ProcessEntry> EnumerateProcesses()
    {
        Process[] procs = Process.GetProcesses();
        var snapshot    = new List<ProcessEntry>(procs.Length);
        try
        {
            foreach (Process p in procs)
            {
                // A process can exit between listing and reading its name; such an entry is
                // skipped.
                try { snapshot.Add(new ProcessEntry(p.Id, p.ProcessName)); }
                catch { }
            }
        }
        finally
        {
            // Every Process object is disposed, including those whose name could not be read.
            foreach (Process p in procs)
            {
                try { p.Dispose(); } catch { }
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Everything one judgment of "is a player active" consulted.
    /// </summary>
    public sealed class Reading
    {
        public bool GuardianSeesGame { get; init; }
        public TimeSpan? SinceGameSeen { get; init; }
        public AppAutoUpdateGate.QUNS DisplayState { get; init; }
        public bool? EmulatorRunning { get; init; }

        public bool DisplayBusy => !new AppAutoUpdateGate.GateReading { DisplayState = DisplayState }.DisplayOk;

        /// <summary>A game is seen, the display is busy, or the emulator reading is not a clear no.</summary>
        public bool IsLive => GuardianSeesGame || DisplayBusy || EmulatorRunning != false;

        /// <summary>
        /// A negative SinceGameSeen (a sighting dated in the future) is below any positive
        /// cooldown, so it counts as recent. With a 10 min cooldown, 3 min counts and 12 min does
        /// not.
        /// </summary>
        public bool IsLiveOrRecent(TimeSpan cooldown) =>
            IsLive || (SinceGameSeen is { } since && since < cooldown);

        public bool BlocksSelfUpdate => IsLiveOrRecent(AppAutoUpdateGate.PostGameCooldown);

        /// <summary>
        /// Checks run in priority order and the first match names the cause. The guardian outranks
        /// the emulator, which outranks the display.
        /// </summary>
        public string Reason
        {
            get
            {
                if (GuardianSeesGame)
                {
                    return "a game or emulator is running";
                }

                if (EmulatorRunning == true)
                {
                    return "an emulator is open";
                }

                if (EmulatorRunning is null)
                {
                    return "could not read the process list";
                }

                // The default display state is reported as unreadable, before DisplayBusy is
                // consulted.
                if (DisplayState == default)
                {
                    return "could not read the display state";
                }

                if (DisplayBusy)
                {
                    return $"something is running full-screen ({DisplayState})";
                }

                if (SinceGameSeen is { } since)
                {
                    return since < TimeSpan.Zero
                        ? "the last game sighting is dated in the future"
                        : $"a game closed {(int)since.TotalMinutes} min ago";
                }

                return "no game running";
            }
        }
    }

    /// <summary>
    /// Holds the newest process-table snapshot and refreshes it on demand.
    /// </summary>
    public sealed class SnapshotCache(Func<Snapshot?> take, Action<Action> background, Func<DateTime> utcNow)
    {
        private readonly Func<Snapshot?> _take = take;
        private readonly Action<Action> _background = background;
        private readonly Func<DateTime> _utcNow = utcNow;
        private readonly object _gate = new();
        private Snapshot? _snap;
        private int _refreshing;
        private int _kept;

        /// <summary>
        /// This cache's own clock, the one its freshness judgments are made against.
        /// </summary>
        public DateTime UtcNow => _utcNow();

        internal int Kept => Volatile.Read(in _kept);

        // Replaced only by a snapshot that is not older by sequence; a null one is never kept.
        public void Remember(Snapshot? snap)
        {
            if (snap is null)
            {
                return;
            }

            lock (_gate)
            {
                // The comparison is strict, so a snapshot with an equal sequence still replaces
                // the held one.
                if (_snap != null && snap.Sequence < _snap.Sequence)
                {
                    return;
                }

                _snap = snap;
            }

            // Counts accepted snapshots only. It is incremented outside the lock, so readers see
            // it through Volatile.Read.
            Interlocked.Increment(ref _kept);
        }

        public Snapshot? Get(bool mayBlock)
        {
            Snapshot? snap;

            lock (_gate)
            {
                snap = _snap;
            }

            if (LiveGameSignal.IsFresh(snap, _utcNow()))
            {
                return snap;
            }

            if (mayBlock)
            {
                Snapshot? walked = _take();
                Remember(walked);
                // If the walk fails, the held snapshot comes back even when stale, and Facts then
                // reports the emulator as unknown.
                return walked ?? snap;
            }

            // Not allowed to block: start a background refresh and hand back what is held.
            Warm();
            // Whatever is held may be stale or null, so this caller sees the emulator as unknown
            // until the background walk lands.
            return snap;
        }

        /// <summary>
        /// Starts one background walk — at most one outstanding at a time.
        /// </summary>
        public void Warm()
        {
            // Only the caller that flips 0 to 1 schedules a walk. The others return at once.
            if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0)
            {
                return;
            }

            try
            {
                _background(() =>
                {
                    try
                    {
                        Remember(_take());
                    }
                    catch { }
                    finally
                    {
                        // Released in finally, so a walk that throws still lets the next Warm
                        // start another.
                        Interlocked.Exchange(ref _refreshing, 0);
                    }
                });
            }
            catch
            {
                // Nothing was started — release now so later calls can still warm.
                Interlocked.Exchange(ref _refreshing, 0);
            }
        }

        /// <summary>
        /// How old a snapshot may be and still count as fresh.
        /// </summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// One process-table entry.
    /// </summary>
    public readonly record struct ProcessEntry(int Pid, string Name);

    /// <summary>
    /// One walk of the process table: the emulator verdict, the per-PID names, the
    /// capture time and its ordinal sequence.
    /// </summary>
    public sealed class Snapshot
    {
        public bool AnyEmulator { get; init; }
        public IReadOnlyDictionary<int, string> Names { get; init; } = new Dictionary<int, string>();
        public IReadOnlySet<int> Pids { get; init; } = new HashSet<int>();
        public DateTime TakenUtc { get; init; }
        public long Sequence { get; init; }
    }

    /// <summary>
    /// The guardian's state at one moment.
    /// </summary>
    public readonly record struct GuardianState(
        bool Running,
        bool GamingNow,
        int EmulatorPid,
        int GamePid,
        DateTime LastGameSeenUtc = default);

    /// <summary>
    /// The guardian's word and the emulator reading, kept as two separate axes.
    /// </summary>
    public readonly record struct PlayerFacts(bool Guardian, bool? Emulator);
}
