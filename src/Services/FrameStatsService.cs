using System;
using System.Threading;

namespace TelneVia.Services;

/// <summary>
/// Frame statistics for the current target process: target selection, the sensor claim and
/// shutdown. The sampling loop and snapshot math live in the other partials.
/// </summary>
public sealed partial class FrameStatsService : IDisposable
{
    private readonly GameFpsCounter _counter = new GameFpsCounter();
    private readonly object _sensorGate = new object();
    private readonly object _gate = new object();
    private readonly double[] _ring = new double[4000];

    private Thread _thread;
    private volatile bool _running;
    private volatile int _targetPid;
    private bool _disposed;
    private bool _sensorHeld;
    private int _ringHead;
    private int _ringCount;
    private long _lastPushTicks;
    private int _refreshCap;
    private long _refreshCapAtTicks;

    /// <summary>Points the sampler at a process; a pid of zero or less clears the target.</summary>
    public void SetTarget(int pid)
    {
        // The same pid returns early, so repeated calls keep the collected samples and the
        // existing claim.
        if (pid == _targetPid) return;
        _targetPid = pid;
        try
        {
            if (pid > 0) _counter.SetTargetProcess(pid);
            else _counter.ClearTarget();
        }
        catch { /* counter unavailable -- keep going */ }

        // Samples from the previous target must not feed the new target's averages and lows.
        lock (_gate) { _ringHead = 0; _ringCount = 0; }
        // Checking _disposed stops a call made after Dispose from taking a claim that nothing
        // would release.
        SyncSensorClaim(pid > 0 && !_disposed);
        if (pid > 0) EnsureThread();
    }

    /// <summary>Holds at most one claim on the present-edge source, taken or released to match <paramref name="want"/>.</summary>
    private void SyncSensorClaim(bool want)
    {
        lock (_sensorGate)
        {
            if (want == _sensorHeld) return;
            // The flag flips under the lock before the call, so each Acquire is paired with
            // exactly one Release.
            _sensorHeld = want;
            if (want) PresentEtwSource.Acquire();
            else PresentEtwSource.Release();
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _running = false;
        SyncSensorClaim(false);
        try { _thread?.Join(200); } catch { }
        try { _counter.Dispose(); } catch { }
    }
}
