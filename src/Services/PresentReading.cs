/*
 * Immutable records hold frame-timing results for a target PID: one reading with rates, frametimes
 * and low figures, and raw settled intervals alongside end times.
 */
namespace TelneVia.Services;

public sealed record PresentReading(
    int TargetPid, FrameSource Source, FrameReason Reason,
    double Fps, double FrametimeMs, double OnePercentLowFps, double PointOneLowFps,
    IReadOnlyList<double> RecentFrametimes, int PresenterPid)
{
    public long PublishedTicks { get; init; }
    internal IReadOnlyList<double> PresentTimesMs { get; init; } = Array.Empty<double>();
    /// <summary>
    /// Zeroes every metric and PresenterPid and leaves the frametime lists empty, so only the PID,
    /// source and reason carry information.
    /// </summary>
    internal static PresentReading Without(int pid, FrameSource source, FrameReason reason) =>
        new(pid, source, reason, 0, 0, 0, 0, Array.Empty<double>(), 0);
}

public sealed record SettledFrames(
    int TargetPid, FrameSource Source, double[] IntervalsMs, DateTime[] EndsUtc);
