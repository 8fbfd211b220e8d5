using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Owns the live tracker, turns ticks and log lines into one snapshot each, and writes receipts
/// off the polling thread - a slow disk must never skip a sample.
///
/// Everything that decides is on GameSessionTracker; this class only gathers and dispatches.
/// </summary>
internal static class GameSessionRecorder
{
    /// <summary>
    /// Both the first tick and each later one come this long after EnsureStarted.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    public static readonly string RunId = Guid.NewGuid().ToString("N");
    public static readonly GameSessionStore Store = new();

    private static GameSessionTracker? _tracker;
    private static GuardianService? _guardian;
    private static Timer? _timer;
    /// <summary>
    /// Skipping the tick keeps a slow snapshot from stacking a second poll on the same tracker.
    /// </summary>
    private static int _polling;            // 0/1, guards re-entry; a tick that finds 1 is dropped
    private static int _saving;             // 0/1, the single write task
    private static GameSessionRecord? _lastClosed;
    private static readonly object Gate = new();
    private static readonly BackgroundWriteTracker Writes = new();
    private static readonly object SaveQueueGate = new();
    private static readonly Queue<Action> SaveQueue = new();

    private const int SystemProcessInformation = 5;
    /// <summary>
    /// STATUS_INFO_LENGTH_MISMATCH, returned when the buffer was too small for the process list.
    /// </summary>
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);
    /// <summary>
    /// Remembers the last buffer size that worked, so later polls start large enough and usually
    /// need one call.
    /// </summary>
    private static int _querySize;

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [DllImport("ntdll.dll", EntryPoint = "NtQuerySystemInformation")]
    private static extern int NtQuerySystemInformation(int infoClass, nint buffer, int length, out int returnLength);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsProc cb, nint lParam);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLengthW(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hWnd, StringBuilder s, int max);

    /// <summary>Fires when Current changed (open, close, or a snapshot count change). UI grade.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Stops polling, freezes the open session, and saves it as CLOSED. Called on shutdown so a
    /// BRUTAL close leaves one definitive record rather than an open one.
    /// </summary>
    public static void Shutdown()
    {
        GameSessionRecord? closed;
        lock (Gate)
        {
            if (_tracker is null) return;
            try { _timer?.Dispose(); } catch { }
            _timer = null;
            if (_guardian is not null)
                try { _guardian.OnLog -= OnGuardianLog; } catch { }
            try { PresentEtwSource.FramesSettled -= OnFramesSettled; } catch { }
            // The closing record is taken and the tracker dropped in one lock, so a poll or log
            // line racing shutdown finds _tracker null and stops.
            closed = Writes.StampClosed(_tracker.CloseNow(DateTime.UtcNow));
            _tracker = null;
            Writes.Reset();
        }
        // Written synchronously, not queued: the process may be exiting and the queue worker might
        // never run.
        if (closed is not null && Keep(closed))
            Store.Upsert(closed);
    }

    public static GameSessionRecord? Current { get { lock (Gate) return Writes.Stamp(_tracker?.Current); } }

    /// <summary>
    /// A copy of the last kept session that closed, held until the next one closes.
    /// </summary>
    public static GameSessionRecord? LastClosed { get { lock (Gate) return _lastClosed?.Clone(); } }

    /// <summary>
    /// Starts once. Idempotent; does nothing under recovery nor when the guardian is null.
    /// </summary>
    public static void EnsureStarted(GuardianService? guardian)
    {
        // Checked before the lock so a recovery start takes no locks and subscribes nothing.
        if (RecoveryMode.Active || guardian is null) return;
        lock (Gate)
        {
            if (_tracker is not null) return;
            // Every profile in play right now, plus the built-ins.
            _guardian = guardian;
            _tracker = new GameSessionTracker(RunId, GameProfileManager.AllProfiles,
                PcGameProfile.BuiltInProfiles);
            guardian.OnLog += OnGuardianLog;
            PresentEtwSource.FramesSettled += OnFramesSettled;
            _timer = new Timer(_ => Poll(), null, PollInterval, PollInterval);
        }
        // Registered outside Gate, and only after the tracker is real: the handler re-enters
        // Gate through Shutdown. Multiple registrations from re-Starts are harmless - Shutdown's
        // first statement guards on _tracker.
        try { AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown(); } catch { }
    }

    // ── Keep / need-to-observe decisions. Pure, so the gates can be pinned without a live OS. ──

    /// <summary>
    /// Whether a closed or open record may reach the store. A session that never identified a
    /// game and that Guardian never acted for is ordinary desk work and would bury the ones
    /// that matter.
    /// </summary>
    internal static bool Keep(GameSessionRecord r) => r.Title != null || r.GuardianActedForAGame;

    /// <summary>
    /// Whether a poll needs a process snapshot at all: while Guardian reports running, or while
    /// a session is open so the tracker can see it end.
    /// </summary>
    internal static bool NeedsSnapshot(GuardianObservation g, GameSessionRecord? current)
        => g.Running || current != null;

    /// <summary>
    /// Whether the titles are worth reading. They are only used for identification, so an
    /// already-identified PcGame need not pay for the window pass.
    /// </summary>
    internal static bool NeedsTitles(GameSessionRecord? current)
        => current == null || current.Kind != SessionKind.PcGame;

    /// <summary>
    /// Take a snapshot, plus the emulator window titles when <paramref name="withTitles"/>. Never
    /// allowed to throw - a null snapshot is simply "this poll learned nothing about processes",
    /// which the tracker treats as unknown rather than as everything ending.
    /// </summary>
    private static SessionSnapshot? TakeSnapshot(bool withTitles)
    {
        try
        {
            var entries = EnumerateProcesses();
            List<string>? titles = (withTitles && LiveGameSignal.AnyEmulator(entries.Select(e => e.Name)))
                ? EmulatorWindowTitles(entries) : null;
            return SessionSnapshot.From(entries, titles);
        }
        catch
        {
            return null;
        }
    }

    internal static GuardianObservation Observe(GuardianService g) => new(
        g.IsRunning, g.IsGamingNow, g.LastEmulatorPid, g.LastGamePid,
        g.LastActiveEmulator, g.LastDetectedGame,
        PresentGameDetector.DetectedPid, PresentGameDetector.DetectedName);

    // ── Writer. Everything that touches disk goes through one serial save queue, and the queued
    //    saves never take Gate, so a slow write cannot hold Guardian up.

    /// <summary>
    /// Queues the save of a closed record and, when asked, of the open one, then raises Changed
    /// when something changed.
    /// </summary>
    private static void Publish(GameSessionRecord? closed, bool dirty, bool saveOpen)
    {
        if (closed is not null)
        {
            // Captured into a local so the closure writes this record even after the field is
            // reused.
            var copy = closed;
            QueueSave(() => { if (Keep(copy)) Store.Upsert(copy); });
        }
        if (saveOpen)
        {
            // Read through Current, which takes Gate and returns a stamped copy, so the queued
            // write never sees later tracker changes.
            var open = Current;
            if (open is not null && Keep(open))
                QueueSave(() => Store.Upsert(open));
        }
        if (closed is not null || dirty)
        {
            try { Changed?.Invoke(); } catch { }
        }
    }

    /// <summary>
    /// Single-worker serial queue with a running flag. Each call enqueues one closure and
    /// starts the drain if a worker is not already running. The drain dequeues one task per
    /// step and runs it OUTSIDE the queue lock, guarded so a task that throws ends that task
    /// without orphaning the rest (the `_saving` reset and the pump-if-non-empty re-check
    /// both run in the worker's `finally`).
    /// </summary>
    private static void QueueSave(Action save)
    {
        lock (SaveQueueGate)
        {
            SaveQueue.Enqueue(save);
        }
        PumpSaveQueue();
    }

    private static void PumpSaveQueue()
    {
        // Only the caller that flips _saving from 0 to 1 starts a worker; the rest leave their
        // item to the running one.
        if (Interlocked.CompareExchange(ref _saving, 1, 0) != 0) return;
        Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    Action? next;
                    lock (SaveQueueGate) next = SaveQueue.Count > 0 ? SaveQueue.Dequeue() : null;
                    if (next is null) return;
                    // A save that throws is swallowed so the items queued after it still run.
                    try { next(); } catch { }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _saving, 0);
                // An enqueue that raced the clear above must not be stranded: re-check and
                // re-pump if anything landed while the worker was unwinding.
                bool more;
                lock (SaveQueueGate) more = SaveQueue.Count > 0;
                // Without this re-check, an item enqueued after the loop saw an empty queue but
                // before _saving cleared would sit until the next save.
                if (more) PumpSaveQueue();
            }
        });
    }

    private static void OnGuardianLog(string line)
    {
        try
        {
            GameSessionRecord? closed;
            bool dirty;
            lock (Gate)
            {
                if (_tracker is null || _guardian is null) return;
                // The tracker and guardian are read in the same lock as the log line is applied,
                // so Shutdown cannot clear them in between.
                closed = Writes.StampClosed(_tracker.Line(line, DateTime.UtcNow, Observe(_guardian)));
                dirty = _tracker.TakeDirty();
                if (closed is not null && Keep(closed))
                    _lastClosed = closed;
            }
            // A completed cycle also saves the open session.
            bool cycleComplete = SessionLogClassifier.Classify(line).Kind == SessionFactKind.CycleComplete;
            Publish(closed, dirty, saveOpen: cycleComplete);
        }
        catch { }
    }

    private static void Poll()
    {
        // A tick that arrives while the previous one is still running is dropped.
        if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0) return;
        try
        {
            GuardianService g;
            GameSessionRecord? current;
            lock (Gate)
            {
                if (_tracker is null || _guardian is null) return;
                g = _guardian;
                current = _tracker.Current;
            }
            var obs = Observe(g);
            // Taken outside Gate: enumerating processes and windows can be slow and must not hold
            // up log lines or frame batches.
            SessionSnapshot? snap = NeedsSnapshot(obs, current) ? TakeSnapshot(NeedsTitles(current)) : null;

            var now = DateTime.UtcNow;
            GameSessionRecord? closed;
            GameSessionRecord? openNow;
            bool dirty;
            lock (Gate)
            {
                // Shutdown may have run while the snapshot was taken; only _tracker is re-checked
                // because Observe above already read the guardian.
                if (_tracker is null) return;
                closed = Writes.StampClosed(_tracker.Observe(obs, snap, now));
                // The poll owns the armed frame stream's gap state.
                var framePid = _tracker.FramePid;
                // A pid of zero or below means no stream is armed, so the gap is reported as null
                // rather than read.
                _tracker.NoteFrameGap(framePid <= 0 ? null : FrameGapNow(framePid, snap, obs.Running), now);
                dirty = _tracker.TakeDirty();
                if (closed is not null && Keep(closed))
                    _lastClosed = closed;
                openNow = _tracker.Current;
            }
            // Outside the lock: a background-write sweep must not stall Guardian.
            var stepped = Writes.Step(Gate, openNow, snap, now, s => BackgroundWriteSampler.Sweep(
                s.ByPid.Values.ToList(),
                () => BackgroundWriteRules.NeverOpen(obs).Concat(BackgroundWriteRules.NeverOpen(Observe(g))).ToArray(),
                now));
            // The open session is saved on a dirty poll only when it has ended or has not been
            // updated since it started, so it is written once as it opens and once as it ends.
            Publish(closed, dirty || stepped, saveOpen: dirty && Current is { } open
                && (open.EndUtc is not null || open.LastUpdatedUtc == open.StartUtc));
        }
        catch { } // a failed poll is one missing sample, not a broken guardian
        finally { Interlocked.Exchange(ref _polling, 0); }
    }

    internal static readonly TimeSpan FramesChangedEvery = TimeSpan.FromSeconds(5);
    private static long _framesChangedAtTicks;

    /// <summary>
    /// Hands each settled-frame batch to the tracker together with the clock limit standing at
    /// that moment, and raises Changed at most once every <see cref="FramesChangedEvery"/>.
    /// Nothing here throws toward the trace.
    /// </summary>
    private static void OnFramesSettled(SettledFrames batch)
    {
        try
        {
            var now = DateTime.UtcNow;
            // The latest clock-limit observation at-or-before the moment the frames settled.
            var held = ClockLimitSampler.LatestAsOf(now);
            bool any;
            lock (Gate)
            {
                if (_tracker is null) return;
                any = _tracker.AddFrames(batch, held, now);
            }
            // Batches the tracker ignored raise nothing and do not move the throttle clock.
            if (!any) return;
            // No saving here: every save happens on the poll thread, so there is one writer.
            var ticks = Stopwatch.GetTimestamp();
            var previous = Interlocked.Read(ref _framesChangedAtTicks);
            // Zero means Changed has not been raised yet, so the first accepted batch always
            // raises it.
            if (previous != 0
                && ticks - previous < (long)(FramesChangedEvery.TotalSeconds * Stopwatch.Frequency))
                return;
            // A racing thread can also pass the check, so Changed may fire twice in one window; it
            // is only a UI hint.
            Interlocked.Exchange(ref _framesChangedAtTicks, ticks);
            try { Changed?.Invoke(); } catch { }
        }
        catch { }
    }

    /// <summary>The frame gap for the armed pid right now; a failed read is NotEstablished.</summary>
    private static FrameGap? FrameGapNow(int pid, SessionSnapshot? snap, bool detectionRunning)
    {
        try
        {
            var (reading, demanded, arrivals) = PresentEtwSource.Peek(pid);
            bool nowPending = snap != null && snap.ByPid.TryGetValue(pid, out var entry)
                && PresentEtwSource.MapPresenter(entry.Name) == PresentEtwSource.PresenterMapping.NotMeasuredYet;
            return FrameGapRules.Classify(
                PresentEtwSource.MeasuredOnThisWindows(PresentEtwSource.OsBuild), nowPending,
                detectionRunning, demanded, pid, arrivals, reading);
        }
        catch { return FrameGap.NotEstablished; }
    }

    /// <summary>
    /// The armed session's frame stats for this pid, or null when there are none.
    /// </summary>
    public static SessionFrameStats? SessionFramesFor(int pid)
    {
        lock (Gate) return _tracker?.FramesFor(pid);
    }

    /// <summary>
    /// The open session's game key when its frames come from <paramref name="pid"/>, else null.
    /// </summary>
    public static string? GameKeyFor(int pid)
    {
        lock (Gate)
        {
            if (_tracker is null || pid <= 0 || _tracker.FramePid != pid) return null;
            var c = _tracker.Current;
            return c != null ? GameSessionText.GameKey(c) : null;
        }
    }

    /// <summary>
    /// The running processes, straight from the kernel's process list; falls back to the
    /// slower managed enumeration (without start times) when that fails.
    /// </summary>
    internal static List<SessionProcess> EnumerateProcesses()
    {
        try
        {
            return QuerySystemProcesses();
        }
        catch
        {
            // The fallback has no create times, so every process gets 0.
            return LiveGameSignal.EnumerateProcesses()
                .Select(e => new SessionProcess(e.Pid, e.Name, 0L))
                .ToList();
        }
    }

    internal static List<SessionProcess> QuerySystemProcesses()
    {
        // The offsets below are the 64-bit SYSTEM_PROCESS_INFORMATION layout.
        if (IntPtr.Size != 8) throw new PlatformNotSupportedException("x64 layout only");

        int size = Math.Max(_querySize, 256 * 1024);
        for (int attempt = 0; attempt < 6; attempt++)
        {
            nint buffer = Marshal.AllocHGlobal(size);
            try
            {
                int status = NtQuerySystemInformation(SystemProcessInformation, buffer, size, out int needed);
                if (status == StatusInfoLengthMismatch)
                {
                    // Doubling, or the reported need plus 64 KB when larger, covers processes
                    // started between this call and the next.
                    size = Math.Max(size * 2, needed + 64 * 1024);
                    continue;
                }
                if (status < 0)
                    throw new InvalidOperationException("NtQuerySystemInformation 0x" +
                        status.ToString("X8", System.Globalization.CultureInfo.InvariantCulture));
                _querySize = size;

                var result = new List<SessionProcess>();
                long offset = 0;
                // Each entry's first field is the byte offset to the next; zero marks the last
                // entry.
                while (offset < size)
                {
                    nint entry = IntPtr.Add(buffer, (int)offset);
                    int nextOffset = Marshal.ReadInt32(entry, 0);
                    long createTime = Marshal.ReadInt64(entry, 32);
                    // Read as unsigned so a length above 32767 bytes does not turn negative.
                    int nameBytes = (ushort)Marshal.ReadInt16(entry, 56);
                    nint namePtr = Marshal.ReadIntPtr(entry, 64);
                    // The pid is pointer-sized; values outside int range are skipped below rather
                    // than truncated.
                    long pid = Marshal.ReadIntPtr(entry, 80).ToInt64();

                    string name = nameBytes <= 0 || namePtr == IntPtr.Zero
                        ? ""
                        : Marshal.PtrToStringUni(namePtr, nameBytes / 2) ?? "";
                    // Names are compared without ".exe" so the kernel list matches the managed
                    // fallback's names.
                    if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        name = name.Substring(0, name.Length - 4);

                    if (pid > 0 && pid <= int.MaxValue)
                        result.Add(new SessionProcess((int)pid, name, createTime));

                    if (nextOffset <= 0) break;
                    offset += nextOffset;
                }
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        // Six tries with the buffer at least doubling each time; a list still outgrowing that is
        // treated as a failure and the caller falls back.
        throw new InvalidOperationException("process list kept growing");
    }

    /// <summary>
    /// Titles of the visible windows owned by emulator processes, at most 64. Null when no
    /// emulator runs, no emulator window was seen, or the enumeration failed.
    /// </summary>
    internal static List<string>? EmulatorWindowTitles(IEnumerable<SessionProcess> entries)
    {
        try
        {
            var emuPids = new HashSet<uint>(entries
                .Where(e => LiveGameSignal.AnyEmulator(new[] { e.Name }))
                .Select(e => (uint)e.Pid));
            if (emuPids.Count == 0) return null;

            var titles = new List<string>();
            int emulatorWindows = 0;
            bool stoppedAtCap = false;
            bool enumerated = EnumWindows((h, _) =>
            {
                try
                {
                    GetWindowThreadProcessId(h, out uint pid);
                    // Returning true keeps enumerating; only false stops EnumWindows.
                    if (!emuPids.Contains(pid) || !IsWindowVisible(h)) return true;
                    emulatorWindows++;
                    int length = GetWindowTextLengthW(h);
                    // Titles longer than 512 are skipped, not truncated, and the window still
                    // counts toward emulatorWindows.
                    if (length <= 0 || length > 512) return true;
                    var sb = new StringBuilder(length + 1);
                    if (GetWindowTextW(h, sb, sb.Capacity) > 0)
                        titles.Add(sb.ToString());
                }
                catch { }
                // Checked after the catch so the cap also applies when the title read threw.
                if (titles.Count >= 64)
                {
                    stoppedAtCap = true;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            // Stopping at the cap makes EnumWindows report failure; that is still a full answer.
            return TitlesOrUnknown(enumerated | stoppedAtCap, emulatorWindows, titles);
        }
        catch
        {
            return null;
        }
    }

    internal static List<string>? TitlesOrUnknown(bool enumerated, int emulatorWindows, List<string> titles)
    {
        // A failed enumeration or no visible emulator window gives null, meaning unknown, unlike
        // an empty list of titles.
        if (!enumerated || emulatorWindows <= 0) return null;
        return titles;
    }
}
