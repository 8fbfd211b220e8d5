using System;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// One sampler session's reading - the GPU reader, the CPU reader and the game judgment
/// wired together.
/// </summary>
/// <remarks>
/// <para>
/// The engine exists, rather than the sampler holding the two readers and the judgment
/// inline, because everything it does is decidable in isolation: with no game the reading
/// says so, with a game and no GPU reader the vendor decides between <i>unreadable</i> and
/// <i>not measured</i> - and none of it needs NVML, PDH, a game or a timer to find out.
/// </para>
/// <para>
/// Both readers are <b>opened lazily, once a game is detected</b> - the measuring
/// instruments are not taken out of the drawer while nothing is playing - and closed when
/// the session ends or the game does.
/// </para>
/// </remarks>
internal sealed class ClockLimitEngine : System.IDisposable
{
    private readonly Func<bool?> _gaming;
    private readonly Func<IGpuLimitReader?> _openGpu;
    private readonly Func<ICpuLimitReader?> _openCpu;
    private readonly Func<string?> _gpuVendor;
    private readonly Func<DateTime> _utcNow;
    private IGpuLimitReader? _gpu;
    private ICpuLimitReader? _cpu;
    private bool _open;
    private bool _disposed;
    private readonly object _gate = new();

    /// <summary>
    /// Every dependency is a delegate so game detection, reader opening, vendor lookup and the
    /// clock can each be replaced in isolation.
    /// </summary>
    public ClockLimitEngine(
        Func<bool?> gaming,
        Func<IGpuLimitReader?> openGpu,
        Func<ICpuLimitReader?> openCpu,
        Func<string?> gpuVendor,
        Func<DateTime> utcNow)
    {
        _gaming = gaming;
        _openGpu = openGpu;
        _openCpu = openCpu;
        _gpuVendor = gpuVendor;
        _utcNow = utcNow;
    }

    /// <summary>
    /// The composition root's engine: the guardian's game, the NVML reader, the PDH reader,
    /// the detected GPU vendor and the system clock.
    /// </summary>
    public static ClockLimitEngine CreateDefault() => new(
        gaming: () => GameShown(MainWindow.Guardian),
        openGpu: NvmlClockLimitReader.TryOpen,
        openCpu: () => new PdhClockLimitReader(),
        gpuVendor: () => MainWindow.SysInfo?.GpuVendor,
        utcNow: () => DateTime.UtcNow);

    /// <summary>
    /// Whether a game is shown: the guardian holds a target process. Null when there is no
    /// guardian to ask.
    /// </summary>
    internal static bool? GameShown(GuardianService? guardian)
        => guardian is { } held ? FrameRate.TargetPid(held) > 0 : null;

    /// <summary>
    /// Whether a reader is currently open - the session's overhead policy made checkable.
    /// </summary>
    public bool IsOpen
    {
        get { lock (_gate) return _open; }
    }

    /// <summary>
    /// One tick: the judgment first, then - only then - the reads, then the reading.
    /// </summary>
    public ClockLimitReading Tick()
    {
        // The judgment is asked outside the gate; a throwing judgment counts as unknown.
        bool? gaming;
        try
        {
            gaming = _gaming();
        }
        catch
        {
            gaming = null;
        }

        lock (_gate)
        {
            // A tick that gets the gate after Dispose must not reopen readers that Dispose has
            // just closed.
            if (_disposed)
                return ClockLimitReading.Idle;

            // Anything but a confirmed game closes the readers: an unknown judgment
            // publishes Idle, a confirmed absence the no-game reading.
            if (gaming != true)
            {
                Close();
                if (gaming is null)
                    return ClockLimitReading.Idle;
                try
                {
                    // A confirmed absence still carries the vendor's answer on whether the GPU
                    // half can be read, so an NVIDIA card is not reported as not measured.
                    return ClockLimitReading.NoDetectedGameAt(_utcNow(), ClockLimitJudge.ReadsGpu(Vendor()));
                }
                catch
                {
                    return ClockLimitReading.Idle;
                }
            }

            try
            {
                // Readers open once per game, on the first confirmed tick, and stay open across
                // ticks until the game ends or the engine is disposed.
                if (!_open)
                {
                    _gpu = Try(_openGpu);
                    // A reader that fails to open is held as null; _open is still set so the open
                    // is not retried every second during the same game.
                    _cpu = Try(_openCpu);
                    _open = true;
                }

                // Without an NVML reader the vendor decides the GPU half; each read falls back to
                // Unreadable so one failing half never loses the other.
                var gpu = _gpu is { } g ? Guarded(g.Read, GpuClockLimits.Unreadable) : ClockLimitJudge.GpuWithoutNvml(Vendor());
                var cpu = _cpu is { } c ? Guarded(c.Read, CpuClockLimits.Unreadable) : CpuClockLimits.Unreadable;
                return new ClockLimitReading(gpu, cpu, true, _utcNow());
            }
            catch
            {
                // The reads are guarded above; this defends the composition itself.
                return new ClockLimitReading(
                    _gpu != null ? GpuClockLimits.Unreadable : ClockLimitJudge.GpuWithoutNvml(Vendor()),
                    CpuClockLimits.Unreadable, true, null);
            }
        }
    }

    private static T Guarded<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch
        {
            return fallback;
        }
    }

    private string? Vendor()
    {
        try
        {
            return _gpuVendor();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A throwing opener is treated the same as one that returns null.
    /// </summary>
    private static T? Try<T>(Func<T?> open) where T : class
    {
        try
        {
            return open();
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Each dispose is guarded separately so a failing GPU reader still lets the CPU reader close.
    /// </summary>
    private void Close()
    {
        if (!_open)
            return;
        try
        {
            _gpu?.Dispose();
        }
        catch { }
        try
        {
            _cpu?.Dispose();
        }
        catch { }
        _gpu = null;
        _cpu = null;
        _open = false;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            Close();
        }
    }
}
