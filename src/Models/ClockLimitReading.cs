/*
 * Holds one GPU/CPU clock-limit sample and turns it into a view and display words for each side.
 * AsOf ages a reading against MaxAge. A fresh sampling reading passes through unchanged. An old
 * one keeps only its Measured sides, marks the rest Unreadable and sets IsStale. An old no-game
 * reading falls back to Idle. ViewOf then maps the sampling flag and a side's status to a
 * ClockLimitView, which WordsFor turns into text.
 */
namespace TelneVia.Models;

/// <summary>A GPU/CPU clock-limit sample, with its freshness and view state.</summary>
public sealed record ClockLimitReading(GpuClockLimits Gpu, CpuClockLimits Cpu, bool Sampling, DateTime? TakenUtc)
{
    public bool IsStale { get; init; }

    public bool NoGameDetected { get; init; }

    /// <summary>
    /// Applies to the GPU side only, because CpuView always passes false for the side-not-read
    /// flag.
    /// </summary>
    public bool GpuNotRead { get; init; }

    public static ClockLimitReading NoDetectedGameAt(DateTime takenUtc, bool gpuIsRead = true) =>
        new(GpuClockLimits.NotMeasured, CpuClockLimits.NotMeasured, false, takenUtc)
        {
            NoGameDetected = true,
            GpuNotRead = !gpuIsRead,
        };

    public ClockLimitView GpuView => ViewOf(Gpu.Status, GpuNotRead);

    public ClockLimitView CpuView => ViewOf(Cpu.Status, false);

    private ClockLimitView ViewOf(LimitStatus status, bool sideNotRead)
    {
        // Non-sampling readings ignore Status. For example, NoDetectedGameAt(t, gpuIsRead: false)
        // gives a GpuView of NotMeasured but a CpuView of NoDetectedGame.
        if (!Sampling)
        {
            return NoGameDetected && !sideNotRead ? ClockLimitView.NoDetectedGame : ClockLimitView.NotMeasured;
        }

        return status switch
        {
            LimitStatus.Unreadable => ClockLimitView.CouldNotRead,
            LimitStatus.Measured => ClockLimitView.Measured,
            _ => ClockLimitView.NotMeasured,
        };
    }

    /// <summary>Short text for a view; null when the view is a measured value.</summary>
    public static string? WordsFor(ClockLimitView view) => view switch
    {
        ClockLimitView.NoDetectedGame => "no detected game",
        ClockLimitView.CouldNotRead => "couldn't read",
        ClockLimitView.Measured => null,
        _ => "not measured",
    };

    public static ClockLimitReading Failed(DateTime? takenUtc) =>
        new(GpuClockLimits.Unreadable, CpuClockLimits.Unreadable, true, takenUtc);

    /// <summary>This reading as seen at <paramref name="nowUtc"/>; older than <see cref="MaxAge"/> counts as stale.</summary>
    public ClockLimitReading AsOf(DateTime nowUtc)
    {
        // A null timestamp or a future one (negative age) is never fresh. Taken 2 s before nowUtc
        // is fresh, while 3.5 s before is not.
        bool fresh = TakenUtc is DateTime taken
            && nowUtc - taken >= TimeSpan.Zero
            && nowUtc - taken <= MaxAge;

        if (!Sampling)
        {
            // Every other non-sampling reading, Idle included, comes back unchanged whatever its
            // age.
            return NoGameDetected && !fresh ? Idle : this;
        }

        if (fresh)
        {
            return this;
        }

        // A stale reading keeps its original TakenUtc, so calling AsOf again later gives the same
        // stale result.
        return new ClockLimitReading(
            Gpu.Status == LimitStatus.Measured ? Gpu : GpuClockLimits.Unreadable,
            Cpu.Status == LimitStatus.Measured ? Cpu : CpuClockLimits.Unreadable,
            true,
            TakenUtc)
        {
            IsStale = true,
        };
    }

    public static ClockLimitReading Idle { get; } =
        new(GpuClockLimits.NotMeasured, CpuClockLimits.NotMeasured, false, null);

    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(3);
}
