using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace TelneVia.Services;

/// <summary>
/// The sampling loop, snapshot routing and display-snapshot math, split from the lifecycle partial so
/// each file stays reviewable.
/// </summary>
public sealed partial class FrameStatsService
{
    private void EnsureThread()
    {
        if (_running || _disposed) return;
        _running = true;
        _thread = new Thread(SampleLoop) { IsBackground = true, Name = "BRUTAL-FrameStats", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    private void SampleLoop()
    {
        var sw = Stopwatch.StartNew();
        uint lastRaw = 0;
        double lastMs = sw.Elapsed.TotalMilliseconds;
        bool synced = false;
        int curPid = -1;
        long nextDefCheck = 0;
        bool deferToDisplayCapture = true;
        while (_running && !_disposed)
        {
            int pid = _targetPid;
            // No target → idle cheaply and drop the cursor, so the next target starts from a fresh baseline.
            if (pid <= 0) { Thread.Sleep(50); synced = false; lastRaw = 0; curPid = pid; continue; }

            long nowTicks = Stopwatch.GetTimestamp();
            // Whether the edge source leaves this target to display capture. Re-checked ~20/s.
            if (nowTicks >= nextDefCheck)
            {
                bool now = PresentEtwSource.DefersToDisplay(pid);
                // Frame times from one mode must not mix with the other; once deferring resumes,
                // the ring refills only from fresh capture.
                if (now != deferToDisplayCapture) { lock (_gate) { _ringHead = 0; _ringCount = 0; } } // discard old samples on BOTH transitions
                deferToDisplayCapture = now;
                // Frequency / 20 ticks is 50 ms.
                nextDefCheck = nowTicks + Stopwatch.Frequency / 20;
            }
            // When not deferred, the counter is not polled at all. Dropping the cursor makes a
            // later resume set a new baseline instead of turning the whole gap into one delta.
            if (!deferToDisplayCapture) { Thread.Sleep(50); synced = false; lastRaw = 0; continue; }

            if (pid != curPid) { synced = false; lastRaw = 0; curPid = pid; }
            uint raw = 0;
            try { raw = _counter.GetRawPresentCount(); } catch { /* transient -- keep sampling */ }

            double nowMs = sw.Elapsed.TotalMilliseconds;
            if (raw > 0)
            {
                // The first nonzero count after any reset only sets the baseline, because a frame
                // time needs two readings. A count below the baseline pushes nothing and keeps the
                // old baseline.
                if (!synced) { lastRaw = raw; lastMs = nowMs; synced = true; }
                else if (raw > lastRaw)
                {
                    uint dFrames = raw - lastRaw;
                    double dMs = nowMs - lastMs;
                    lastRaw = raw; lastMs = nowMs;
                    if (dFrames > 0 && dMs > 0 && dMs < 1000) // ignore huge gaps (scene change) and zero-advance refreshes
                    {
                        // Frames that landed between two polls share the elapsed time evenly: 3
                        // frames over 50 ms give 16.67 ms each.
                        double frametimeMs = dMs / dFrames;
                        if (frametimeMs >= 0.4) // ignore sub-0.4 ms edges, which inflate fps
                            Push(frametimeMs);
                    }
                }
                // raw == lastRaw: no new frame since last poll -> nothing to push (no phantom frames)
            }
            Thread.Sleep(1); // 1 ms resolution timer, no spin cost
        }
    }

    private void Push(double frametimeMs)
    {
        lock (_gate)
        {
            _ring[_ringHead] = frametimeMs;
            // After 4000 samples the head overwrites the oldest, and _ringCount stays at 4000.
            _ringHead = (_ringHead + 1) % _ring.Length;
            if (_ringCount < _ring.Length) _ringCount++;
            // ReadDisplay treats the ring as stale when this is more than 2 s old.
            _lastPushTicks = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// Latest snapshot. Routes via FrameRate.Decide fed this tick's PresentEtwSource reading; when that
    /// reading is neither measured nor a dash, the display-capture ring buffer supplies the snapshot.
    /// The panel's refresh cap is re-queried at most every 10 s.
    /// </summary>
    public Snapshot GetSnapshot()
    {
        int pid = _targetPid;
        long nowTicks = Stopwatch.GetTimestamp();
        // A cap of zero or less is queried again on every call instead of waiting 10 s.
        if (_refreshCap <= 0 || nowTicks - _refreshCapAtTicks > 10 * Stopwatch.Frequency)
        {
            _refreshCap = GameFpsCounter.QueryMaxActiveRefreshRate();
            _refreshCapAtTicks = nowTicks;
        }
        if (pid <= 0) return Snapshot.Empty(FrameReason.NoGame, refreshCapHz: 0);

        return Route(PresentEtwSource.ReadingFor(pid), _refreshCap, ReadDisplay);
    }

    /// <summary>
    /// Live display-capture snapshot from the frame-present ring buffer. Samples older than 2 s count
    /// as no reading. The displayed rate is the inverse of the *average* frametime; the 0.1%/1% lows
    /// come from the interval distribution.
    /// </summary>
    private Snapshot ReadDisplay()
    {
        double[] data;
        lock (_gate)
        {
            if (_ringCount == 0 || Stopwatch.GetTimestamp() - _lastPushTicks > 2 * Stopwatch.Frequency)
                return Snapshot.Empty(FrameReason.NoDisplayReading);
            data = new double[_ringCount];
            for (int i = 0; i < _ringCount; i++)
                data[i] = _ring[(_ringHead - _ringCount + i + _ring.Length) % _ring.Length];
        }
        // The sort and averages run outside the lock so Push is not held up.
        return ComputeDisplaySnapshot(data, _refreshCap);
    }

    /// <summary>
    /// The route the poll takes, given this tick's reading and a way to read the display: the duty
    /// router, the edge→snapshot adapter, and the display path with the reading's Reason merged into a
    /// display-only snapshot. Internal so the wiring is testable against a stubbed reading.
    /// </summary>
    internal static Snapshot Route(PresentReading r, int refreshCapHz, Func<Snapshot> readDisplay)
    {
        switch (FrameRate.Decide(r))
        {
            case FrameRate.Route.Dash:
                return Snapshot.Empty(FrameRate.DashReason(r), refreshCapHz);
            case FrameRate.Route.Measured:
                return MeasuredSnapshot(r, refreshCapHz);
        }

        var display = readDisplay();
        // Only a display-only snapshot takes the reading's Reason; an empty one keeps
        // NoDisplayReading.
        return display.Source != FrameSource.DisplayOnly ? display : display with { Reason = r.Reason };
    }

    /// <summary>
    /// Adapts an edge-measured reading into the wire snapshot. The rate fields are taken over as they
    /// are; the plane factor is 1 and the snapshot is never marked as sitting at the refresh cap.
    /// </summary>
    internal static Snapshot MeasuredSnapshot(PresentReading r, int refreshCapHz) =>
        new(r.Fps, r.FrametimeMs, r.OnePercentLowFps, r.PointOneLowFps, r.RecentFrametimes,
            PlaneFactorK: 1.0, RefreshCapHz: refreshCapHz, AtRefreshCap: false,
            Source: FrameSource.Measured, Reason: FrameReason.Measured);

    /// <summary>Pure display-snapshot math (unit-testable): mean-rate displayed fps, refresh-capped 0.1%/1% lows.</summary>
    internal static Snapshot ComputeDisplaySnapshot(double[] data, int refreshCapHz)
    {
        if (data.Length == 0) return Snapshot.Empty(FrameReason.NoDisplayReading, refreshCapHz);
        double cap = refreshCapHz;

        const int LastN = 120;
        int nAvg = Math.Min(LastN, data.Length);
        // The rate uses only the newest 120 frame times so it follows recent changes, while the
        // lows use the whole ring.
        double meanFt = data.Skip(data.Length - nAvg).Average();
        double avg = meanFt > 0 ? 1000.0 / meanFt : 0;

        // Captured rate above the panel refresh: k is how many captured intervals one displayed
        // interval spans.
        double k = cap > 0 && avg > cap ? avg / cap : 1.0;
        // Example: 288 fps captured on a 144 Hz panel gives k = 2, so a 3.47 ms mean becomes a
        // 6.94 ms displayed frame time.
        double displayedFt = meanFt * k;

        // Reported at the DISPLAY rate: every interval is scaled by k.
        var sorted = (double[])data.Clone();
        Array.Sort(sorted);
        double p99Ft = MeanOfWorstTail(sorted, 0.01) * k;
        double p999Ft = MeanOfWorstTail(sorted, 0.001) * k;
        // Capped at the panel refresh: a low above the panel cap is never real.
        double p99 = p99Ft > 0 ? (cap > 0 ? Math.Min(1000.0 / p99Ft, cap) : 1000.0 / p99Ft) : 0;
        double p999 = p999Ft > 0 ? (cap > 0 ? Math.Min(1000.0 / p999Ft, cap) : 1000.0 / p999Ft) : 0;

        int nShow = Math.Min(200, data.Length);
        double[] recent = data.Skip(data.Length - nShow).Select(t => t * k).ToArray();
        // Reaching the cap exactly counts as capped, matching the Math.Min applied to the
        // displayed rate.
        bool fpsCapped = cap > 0 && avg >= cap;
        return new Snapshot(Math.Round(cap > 0 ? Math.Min(avg, cap) : avg), Math.Round(displayedFt, 2),
            Math.Round(p99), Math.Round(p999), recent, k, RefreshCapHz: refreshCapHz, AtRefreshCap: fpsCapped,
            Source: FrameSource.DisplayOnly, Reason: FrameReason.NotEstablished);
    }

    /// <summary>Mean of the slowest <paramref name="fraction"/> (e.g. 0.01 = 1% low) of an ascending-sorted array.</summary>
    internal static double MeanOfWorstTail(double[] sortedAsc, double fraction)
    {
        if (sortedAsc.Length == 0) return 0;
        // At least one sample always counts: 4000 samples give 40 for 1% and 4 for 0.1%, and 50
        // samples still give 1 for 0.1%.
        int count = Math.Max(1, (int)Math.Ceiling(fraction * sortedAsc.Length));
        count = Math.Min(count, sortedAsc.Length);
        double sum = 0;
        for (int i = sortedAsc.Length - count; i < sortedAsc.Length; i++) sum += sortedAsc[i];
        return sum / count;
    }
}
