using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace TelneVia.Services;

/// <summary>
/// The per-game frame sensor: one real-time trace session of the graphics runtimes' Present
/// events (DXGI, D3D9) and the graphics kernel's blits and flips, shared by every reader through
/// <see cref="Acquire"/> / <see cref="Release"/>. The session runs exactly while someone holds a
/// claim.
///
/// Every process's presents are counted (the display counter reads those counts); the present
/// times themselves are kept for one followed process only, the one last asked for through
/// <see cref="ReadingFor"/>, and judged once a second into a <see cref="PresentReading"/>.
/// </summary>
internal static class PresentEtwSource
{
    private const string SessionNamePrefix = "BrutalFrameSensor";

    // Per Windows session, like the other trace names, so two signed-in users never stop or adopt
    // each other's sensor.
    private static readonly int _windowsSessionId = CurrentSessionId();
    internal static string SessionName => SessionNamePrefix + "-" + _windowsSessionId;

    private static readonly TraceNameOwnership Names = new TraceNameOwnership();

    private static readonly Guid DxgiProvider = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    private static readonly Guid D3D9Provider = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");
    private static readonly Guid DxgKrnlProvider = new("802EC45A-1E99-4B83-9920-87C98277BA9D");
    private const int DxgiPresentStart = 42, DxgiPresentMultiplaneStart = 55, D3D9PresentStart = 1;
    private const int KernelBlit = 166, KernelFlip = 168, KernelBlitCancel = 501;

    /// <summary>How often the followed process's presents are judged and published.</summary>
    private const int TickMs = 1000;
    /// <summary>The rate and frame time describe this much of the newest frames.</summary>
    private const double RateWindowMs = 1000;
    /// <summary>The lows describe this much of the newest frames.</summary>
    private const double LowsWindowMs = 10_000;
    /// <summary>A followed process gets this long to present before its silence counts.</summary>
    private const double SettleMs = 2500;

    /// <summary>
    /// How a process's frames reach the screen, as far as this sensor has been checked against it.
    /// </summary>
    internal enum PresenterMapping { OwnPresents, NotMeasuredYet }

    // Android emulator hosts draw the guest's frames through their own renderer; this sensor has
    // not been checked against any of them, so their frames are left to the display counter.
    private static readonly HashSet<string> UnmeasuredHosts = new(LiveGameSignal.EmulatorProcessNames, StringComparer.OrdinalIgnoreCase);

    /// <summary>Each measured tick's new frames, for the session recorder.</summary>
    internal static event Action<SettledFrames>? FramesSettled;

    /// <summary>Why the session could not start or stopped; null while it runs.</summary>
    internal static string? LastError { get; private set; }

    internal static int OsBuild { get; } = Environment.OSVersion.Version.Build;

    private static readonly object Gate = new();
    private static readonly object Life = new();
    private static int _claims;
    private static TraceEventSession? _session;
    private static Thread? _thread;
    private static Timer? _timer;
    private static volatile bool _running;
    private static bool _ownsName;

    // The followed process, all under Gate.
    private static int _follow;
    private static PresenterMapping _followMapping;
    private static long _followSinceTicks;
    private static readonly PresentWindows Followed = new();
    private static PresentReading? _reading;
    private static double _settledMs;
    private static DateTime _originUtc;

    // Presents per process since the session started, for the display counter.
    private static readonly ConcurrentDictionary<int, Counts> Raw = new();
    private sealed class Counts { public long Runtime, Kernel, LastTicks; }

    private static readonly byte[] _payload = new byte[8];

    /// <summary>Takes a claim; the first starts the session, off the caller's thread.</summary>
    internal static void Acquire()
    {
        lock (Gate) _claims++;
        Task.Run(Sync);
    }

    /// <summary>Gives up a claim; the last stops the session.</summary>
    internal static void Release()
    {
        lock (Gate) { if (_claims > 0) _claims--; }
        Task.Run(Sync);
    }

    /// <summary>Brings the session in line with the claims; every start and stop runs here, one at a time.</summary>
    private static void Sync()
    {
        lock (Life)
        {
            bool want;
            lock (Gate) want = _claims > 0;
            try
            {
                if (want && !_running) { if (_session != null) Stop(); Start(); }
                else if (!want && _session != null) Stop();
            }
            catch { }
        }
    }

    private static void Start()
    {
        try
        {
            if (!Names.TryStart(
                    stopOrphan: () => StopOrphanedSession(SessionName),
                    start: () =>
                    {
                        _session = new TraceEventSession(SessionName) { StopOnDispose = true };
                        // Event-id filters keep the graphics kernel's far busier stream down to its
                        // blits and flips.
                        _session.EnableProvider(DxgiProvider, TraceEventLevel.Informational, ulong.MaxValue,
                            new TraceEventProviderOptions { EventIDsToEnable = new List<int> { DxgiPresentStart, DxgiPresentMultiplaneStart } });
                        _session.EnableProvider(D3D9Provider, TraceEventLevel.Informational, ulong.MaxValue,
                            new TraceEventProviderOptions { EventIDsToEnable = new List<int> { D3D9PresentStart } });
                        _session.EnableProvider(DxgKrnlProvider, TraceEventLevel.Informational, 0x1,
                            new TraceEventProviderOptions { EventIDsToEnable = new List<int> { KernelBlit, KernelFlip, KernelBlitCancel } });
                    }))
            {
                LastError = "BRUTAL is closing";
                return;
            }
            _ownsName = true;
            var source = _session!.Source;
            source.AllEvents += OnEvent;
            lock (Gate) { Followed.Reset(); _reading = null; _settledMs = 0; _originUtc = default; _followSinceTicks = Stopwatch.GetTimestamp(); }
            Raw.Clear();
            LastError = null;
            // Set before the thread starts, so a Process call that fails at once leaves it false.
            _running = true;
            _thread = new Thread(() =>
            {
                try { source.Process(); }
                catch (Exception ex) { LastError = ex.Message; }
                finally
                {
                    // A session that ends without Stop (stopped from outside) reads as off until
                    // the next claim starts it again.
                    if (_session != null) LastError ??= "The frame trace stopped";
                    _running = false;
                }
            })
            { IsBackground = true, Name = "BrutalFrameSensor" };
            _thread.Start();
            _timer = new Timer(_ => Tick(), null, TickMs, TickMs);
            // A close requested while starting is honoured here.
            if (Names.Closing) Stop();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            _running = false;
            var session = _session;
            _session = null;
            if (session != null && (_ownsName || Names.Owners == 0)) StopSessionByName(SessionName);
            try { session?.Dispose(); } catch { }
            ReleaseName();
        }
    }

    private static void Stop()
    {
        _running = false;
        try { _timer?.Dispose(); } catch { }
        _timer = null;
        var s = _session;
        _session = null;
        if (s != null) { StopSessionByName(SessionName); try { s.Dispose(); } catch { } }
        ReleaseName();
        // The wait is bounded; Process returns once the session is stopped.
        try { _thread?.Join(1500); } catch { }
        _thread = null;
        lock (Gate) { _reading = null; Followed.Reset(); }
    }

    private static void ReleaseName()
    {
        if (!_ownsName) return;
        _ownsName = false;
        Names.Released();
    }

    /// <summary>Orderly stop on exit: no claim may restart the session afterwards.</summary>
    internal static Task ShutdownAsync() => Task.Run(() =>
    {
        Names.RequestClose();
        lock (Life)
        {
            lock (Gate) _claims = 0;
            Stop();
        }
    });

    /// <summary>
    /// Emergency stop for the termination paths the orderly one cannot reach: the session is
    /// OS-owned and would outlive the process.
    /// </summary>
    internal static void EmergencyStop()
    {
        try { Names.RequestClose(); StopSessionByName(SessionName); } catch { }
    }

    /// <summary>Sweeps a session a crashed earlier instance left on this name; off the UI thread.</summary>
    internal static void CleanupOrphanAtStartup()
    {
        _ = Task.Run(() =>
        {
            try { Names.StopOrphanIfIdle(() => StopOrphanedSession(SessionName)); }
            catch { }
        });
    }

    private static void StopOrphanedSession(string name)
    {
        try { if (TraceEventSession.GetActiveSessionNames().Contains(name)) StopSessionByName(name); }
        catch { }
    }

    /// <summary>
    /// Stops a trace session by its exact name. True when no session by that name is left
    /// running, including when there was none.
    /// </summary>
    internal static bool StopSessionByName(string name)
    {
        try
        {
            using var s = TraceEventSession.GetActiveSession(name);
            if (s == null) return true;
            s.StopOnDispose = false;
            return s.Stop(noThrow: true);
        }
        catch { return false; }
    }

    /// <summary>Whether this sensor has been checked against the given Windows build: Windows 10 on.</summary>
    internal static bool MeasuredOnThisWindows(int build) => build >= 10240;

    /// <summary>How the process of this image name (with or without .exe) presents its frames.</summary>
    internal static PresenterMapping MapPresenter(string? name)
        => UnmeasuredHosts.Contains(GameProcessPolicy.BareName(name)) ? PresenterMapping.NotMeasuredYet : PresenterMapping.OwnPresents;

    /// <summary>
    /// The reading for <paramref name="pid"/>, following it from now on if it was not followed.
    /// </summary>
    internal static PresentReading ReadingFor(int pid)
    {
        if (pid <= 0) return PresentReading.Without(pid, FrameSource.CouldNotMeasure, FrameReason.NoGame);
        Follow(pid);
        return Peek(pid).reading;
    }

    /// <summary>
    /// The reading for <paramref name="pid"/> without following it; whether anyone holds a claim on
    /// the sensor; and the pid the sensor is following (0 for none).
    /// </summary>
    internal static (PresentReading reading, bool demanded, int following) Peek(int pid)
    {
        PresentReading? r;
        bool demanded;
        int following;
        PresenterMapping mapping;
        long since;
        lock (Gate)
        {
            r = _reading;
            demanded = _claims > 0;
            following = _follow;
            mapping = _followMapping;
            since = _followSinceTicks;
        }
        if (pid != following) mapping = MapPresenter(ProcessName(pid));
        return (Current(pid, r, demanded, following, mapping, since), demanded, following);
    }

    private static PresentReading Current(int pid, PresentReading? r, bool demanded, int following,
        PresenterMapping mapping, long sinceTicks)
    {
        if (pid <= 0) return PresentReading.Without(pid, FrameSource.CouldNotMeasure, FrameReason.NoGame);
        if (!MeasuredOnThisWindows(OsBuild))
            return PresentReading.Without(pid, FrameSource.DisplayOnly, FrameReason.NotMeasuredOnThisWindows);
        if (mapping == PresenterMapping.NotMeasuredYet)
            return PresentReading.Without(pid, FrameSource.DisplayOnly, FrameReason.NotMeasuredForThisEmulator);
        // A session still starting is measuring; one that failed, or that nobody claims, is off.
        if (!demanded || (!_running && LastError != null))
            return PresentReading.Without(pid, FrameSource.DisplayOnly, FrameReason.SensorUnavailable);
        if (pid != following || r == null || r.TargetPid != pid)
            return PresentReading.Without(pid, FrameSource.CouldNotMeasure, FrameReason.Measuring);
        // A reading three ticks old belongs to a stalled or stopped session, not to this second.
        if (Stopwatch.GetTimestamp() - Math.Max(r.PublishedTicks, sinceTicks) > 3 * TickMs * Stopwatch.Frequency / 1000)
            return PresentReading.Without(pid, FrameSource.CouldNotMeasure, FrameReason.Measuring);
        return r;
    }

    /// <summary>Whether the sensor leaves this process to the display counter.</summary>
    internal static bool DefersToDisplay(int pid) => Peek(pid).reading.Source == FrameSource.DisplayOnly;

    /// <summary>
    /// Presents counted for <paramref name="pid"/> since the session started: the runtime's own
    /// once it has shown any, else the kernel's blits and flips. 0 when none.
    /// </summary>
    internal static long PresentCount(int pid)
    {
        if (pid <= 0 || !Raw.TryGetValue(pid, out var c)) return 0;
        long runtime = Interlocked.Read(ref c.Runtime);
        return runtime > 0 ? runtime : Interlocked.Read(ref c.Kernel);
    }

    private static void Follow(int pid)
    {
        lock (Gate) { if (_follow == pid) return; }
        var mapping = MapPresenter(ProcessName(pid));
        lock (Gate)
        {
            _follow = pid;
            _followMapping = mapping;
            _followSinceTicks = Stopwatch.GetTimestamp();
            Followed.Reset();
            _reading = null;
            _settledMs = 0;
        }
    }

    private static void OnEvent(TraceEvent data)
    {
        try
        {
            int id = (int)data.ID;
            var provider = data.ProviderGuid;
            bool runtime = (provider == DxgiProvider && id is DxgiPresentStart or DxgiPresentMultiplaneStart)
                || (provider == D3D9Provider && id == D3D9PresentStart);
            bool kernel = provider == DxgKrnlProvider && id is KernelBlit or KernelFlip or KernelBlitCancel;
            int pid = data.ProcessID;
            if ((!runtime && !kernel) || pid <= 0) return;

            var c = Raw.GetOrAdd(pid, _ => new Counts());
            if (runtime) Interlocked.Increment(ref c.Runtime);
            else if (id != KernelBlitCancel) Interlocked.Increment(ref c.Kernel);
            c.LastTicks = Environment.TickCount64;

            if (pid != Volatile.Read(ref _follow)) return;
            // The first payload field is the swap chain (runtime) or the window (kernel blit): the
            // key presents are accounted under.
            long key = FirstPointer(data);
            double t = data.TimeStampRelativeMSec;
            lock (Gate)
            {
                if (pid != _follow) return;
                if (_originUtc == default) _originUtc = data.TimeStamp.ToUniversalTime() - TimeSpan.FromMilliseconds(t);
                if (runtime) Followed.Present(key, t, Stopwatch.GetTimestamp());
                else if (id == KernelBlit) Followed.Blit(key);
                else if (id == KernelFlip) Followed.Progress();
                else Followed.Cancel(key);
            }
        }
        catch { }
    }

    private static long FirstPointer(TraceEvent data)
    {
        int size = data.PointerSize == 4 ? 4 : 8;
        if (data.EventDataLength < size) return 0;
        data.EventData(_payload, 0, 0, size);
        return size == 4 ? BitConverter.ToInt32(_payload, 0) : BitConverter.ToInt64(_payload, 0);
    }

    /// <summary>Judges and publishes the followed process's second, and settles its new frames.</summary>
    private static void Tick()
    {
        try
        {
            int pid;
            PresentReading reading;
            SettledFrames? settled = null;
            lock (Gate)
            {
                pid = _follow;
                if (pid <= 0 || !_running) return;
                var take = Followed.TakeTick();
                double followedMs = (Stopwatch.GetTimestamp() - _followSinceTicks) * 1000.0 / Stopwatch.Frequency;
                reading = Judge(pid, take, followedMs) with { PublishedTicks = Stopwatch.GetTimestamp() };
                _reading = reading;
                // An emulator host's frames are the display counter's; the record keeps none of them.
                if (reading.Source == FrameSource.Measured && _followMapping == PresenterMapping.OwnPresents)
                {
                    settled = Settle(pid, take.Times, _settledMs, _originUtc);
                    _settledMs = take.Times[^1];
                }
            }
            // Raised outside the lock: the recorder takes its own.
            if (settled is { IntervalsMs.Length: > 0 }) FramesSettled?.Invoke(settled);
            PruneCounts();
        }
        catch { }
    }

    /// <summary>
    /// One tick's reading from the followed process's presents: a measurement when the busiest
    /// window presented at least twice since the last tick; the display counter's turn when only the
    /// kernel saw it present (a renderer without DXGI or D3D9 present events); a wait while it is
    /// new; otherwise no frames.
    /// </summary>
    internal static PresentReading Judge(int pid, PresentWindows.Take take, double followedMs)
    {
        if (take.Presents >= 2 && take.Times.Length >= 2)
        {
            var t = take.Times;
            double newest = t[^1];
            var intervals = new List<double>(t.Length - 1);
            double rateSum = 0;
            int rateCount = 0;
            for (int i = 1; i < t.Length; i++)
            {
                if (t[i] < newest - LowsWindowMs) continue;
                double d = t[i] - t[i - 1];
                intervals.Add(d);
                if (t[i] >= newest - RateWindowMs) { rateSum += d; rateCount++; }
            }
            if (rateCount > 0 && rateSum > 0)
            {
                var sorted = intervals.ToArray();
                Array.Sort(sorted);
                double low1 = MeanOfSlowest(sorted, 0.01);
                double low01 = MeanOfSlowest(sorted, 0.001);
                double frametime = rateSum / rateCount;
                return new PresentReading(pid, FrameSource.Measured, FrameReason.Measured,
                    1000.0 / frametime, frametime,
                    low1 > 0 ? 1000.0 / low1 : 0, low01 > 0 ? 1000.0 / low01 : 0,
                    intervals.Skip(Math.Max(0, intervals.Count - 200)).ToArray(), pid)
                { PresentTimesMs = t };
            }
        }
        if (take.Progress > 0) return PresentReading.Without(pid, FrameSource.DisplayOnly, FrameReason.PresenterSilent);
        if (followedMs < SettleMs) return PresentReading.Without(pid, FrameSource.CouldNotMeasure, FrameReason.Measuring);
        return PresentReading.Without(pid, FrameSource.CouldNotMeasure, FrameReason.NoFrames);
    }

    /// <summary>Mean of the slowest <paramref name="fraction"/> of ascending intervals, at least one.</summary>
    private static double MeanOfSlowest(double[] sortedAsc, double fraction)
    {
        int count = Math.Min(sortedAsc.Length, Math.Max(1, (int)Math.Ceiling(fraction * sortedAsc.Length)));
        double sum = 0;
        for (int i = sortedAsc.Length - count; i < sortedAsc.Length; i++) sum += sortedAsc[i];
        return count > 0 ? sum / count : 0;
    }

    /// <summary>The intervals that ended after <paramref name="afterMs"/>, with their end times.</summary>
    internal static SettledFrames Settle(int pid, double[] times, double afterMs, DateTime originUtc)
    {
        var intervals = new List<double>();
        var ends = new List<DateTime>();
        for (int i = 1; i < times.Length; i++)
        {
            if (times[i] <= afterMs) continue;
            intervals.Add(times[i] - times[i - 1]);
            ends.Add(originUtc + TimeSpan.FromMilliseconds(times[i]));
        }
        return new SettledFrames(pid, FrameSource.Measured, intervals.ToArray(), ends.ToArray());
    }

    // Processes silent for a minute drop out of the counts, so exited pids do not pile up.
    private static void PruneCounts()
    {
        long cutoff = Environment.TickCount64 - 60_000;
        foreach (var kv in Raw)
            if (kv.Value.LastTicks < cutoff) Raw.TryRemove(kv.Key, out _);
    }

    private static string? ProcessName(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch { return null; }
    }

    private static int CurrentSessionId()
    {
        try { using var p = Process.GetCurrentProcess(); return p.SessionId; }
        catch { return 0; }
    }
}
