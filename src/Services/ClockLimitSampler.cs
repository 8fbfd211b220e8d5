using System;
using System.Threading;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// The single owner of the GPU clock-limit reader and the PDH reader - one timer, one
/// handle to NVML for the whole session.
/// </summary>
/// <remarks>
/// <para>
/// The engine opens its readers only while a game is detected and closes them when the game
/// ends, so an app with no game to hand does not take the measuring instrument out of its
/// drawer.
/// </para>
/// <para>
/// Acquisition is reference counted rather than a window owning the sampler: several owners
/// must reach one instrument. The last releaser stops the timer, disposes the reader and
/// clears the reading, so nothing is rendered across two sessions.
/// </para>
/// </remarks>
public static class ClockLimitSampler
{
    /// <summary>One second between samples.</summary>
    public static readonly TimeSpan Period = TimeSpan.FromSeconds(1);

    private static readonly object _lock = new();

    private static System.IDisposable? _timer;
    private static ClockLimitEngine? _engine;
    private static int _refCount;
    private static int _generation;
    private static int _tickRunning;
    private static bool _running;

    // Published under _lock by a generation of the timer, read anywhere by the renderer.
    private static volatile ClockLimitReading _latest = ClockLimitReading.Idle;

    public static ClockLimitReading Latest => _latest;

    /// <summary>
    /// The reading, judged today - <see cref="ClockLimitReading.AsOf"/> applied.
    /// </summary>
    public static ClockLimitReading LatestAsOf(DateTime nowUtc) => _latest.AsOf(nowUtc);

    /// <summary>Starts sampling on the first acquirer; every further acquirer joins.</summary>
    public static void Acquire()
    {
        lock (_lock)
        {
            // Only the transition from zero to one starts a session; later acquirers share the
            // running timer and engine.
            if (++_refCount != 1)
                return;

            // A new generation makes any tick still finishing from an earlier session fail the
            // re-check in Publish.
            ++_generation;
            // Idle is published before the first tick so the renderer never shows the previous
            // session's reading.
            _latest = ClockLimitReading.Idle;
            _engine = EngineFactory();
            _running = true;
            _timer = StartTicks(Tick);
        }
    }

    /// <summary>
    /// Releases one acquisition; the last release stops the timer and frees the readers.
    /// An unbalanced release is a no-op.
    /// </summary>
    public static void Release()
    {
        ClockLimitEngine? engine;

        lock (_lock)
        {
            // Guards against an unbalanced release driving the count negative and breaking the
            // next zero-to-one transition.
            if (_refCount == 0)
                return;

            if (--_refCount != 0)
                return;

            // Bumping the generation before disposing the timer rejects a reading from a tick that
            // is already past the lock in Tick.
            ++_generation;
            _running = false;
            _timer?.Dispose();
            _timer = null;
            // The engine is taken out under the lock but disposed outside it, because its Dispose
            // waits on the engine's own gate, which a running tick may hold.
            engine = _engine;
            _engine = null;
            _latest = ClockLimitReading.Idle;
        }

        // The dispose runs in the background, off the caller's thread; a tick still in
        // progress is kept out by the engine's own lock.
        if (engine != null)
            InBackground(engine.Dispose);
    }

    /// <summary>
    /// Runs on a thread-pool thread per timer period; the engine is captured under the lock but
    /// ticked outside it, so a slow NVML or PDH read never blocks Acquire or Release.
    /// </summary>
    private static void Tick()
    {
        // One tick at a time.
        if (Interlocked.CompareExchange(ref _tickRunning, 1, 0) != 0)
            return;

        try
        {
            ClockLimitEngine? engine;
            int generation;

            lock (_lock)
            {
                engine = _engine;
                generation = _generation;
                if (engine is null || !_running)
                    return;
            }

            ClockLimitReading reading;
            try
            {
                // Engine faults become Idle so an exception never escapes onto the timer thread.
                reading = engine.Tick();
            }
            catch
            {
                reading = ClockLimitReading.Idle;
            }

            Publish(generation, reading);
        }
        finally
        {
            // Reset in finally so a faulting tick never leaves every later tick skipped.
            Interlocked.Exchange(ref _tickRunning, 0);
        }
    }

    private static void Publish(int generation, ClockLimitReading reading)
    {
        // Under the lock with the generation re-checked: a tick that finished after its
        // session was released must not write into the next session.
        lock (_lock)
        {
            if (_running && generation == _generation)
                _latest = reading;
        }
    }

    // ---- Test seams -------------------------------------------------------
    //
    // How the sampler meets a session - what a reader is opened from, when a tick runs,
    // where a dispose runs - is a seam, so Acquire/Release are driven by a test without a
    // GPU, a performance-counter session or a wall-clock timer.

    /// <summary>
    /// The composition root's engine.
    /// </summary>
    internal static Func<ClockLimitEngine> EngineFactory = ClockLimitEngine.CreateDefault;

    /// <summary>
    /// A zero due time fires the first tick at once rather than after a full period.
    /// </summary>
    internal static Func<Action, System.IDisposable> StartTicks = tick => new System.Threading.Timer(
        _ => tick(), null, TimeSpan.Zero, Period);

    internal static Action<Action> InBackground = work => Task.Run(work);
}
