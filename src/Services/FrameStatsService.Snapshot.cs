namespace TelneVia.Services;

public sealed partial class FrameStatsService
{
    /// <summary>
    /// One snapshot of the displayed frame statistics, value for value what the wire ships.
    /// </summary>
    /// <remarks>
    /// An immutable <see langword="record"/>: every producer (<see cref="Empty"/>,
    /// <see cref="MeasuredSnapshot"/>, <see cref="ComputeDisplaySnapshot"/>) constructs a complete
    /// snapshot, and <see langword="with"/>-expressions derive variants such as the one
    /// <see cref="Route"/> returns.
    /// </remarks>
    /// <param name="Fps">Displayed frame rate.</param>
    /// <param name="FrametimeMs">Average frame time in milliseconds.</param>
    /// <param name="OnePercentLowFps">The 1% low rate, refresh-capped on the display path.</param>
    /// <param name="PointOneLowFps">The 0.1% low rate, refresh-capped on the display path.</param>
    /// <param name="RecentFrametimes">Recent frame times, newest last.</param>
    /// <param name="PlaneFactorK">How many captured intervals one displayed interval spans; <c>1</c> when none.</param>
    /// <param name="RefreshCapHz">The panel's active refresh; <c>0</c> when unknown.</param>
    /// <param name="AtRefreshCap">Whether the displayed rate sits at the cap the panel sets.</param>
    /// <param name="Source">Whose measurement this rate is.</param>
    /// <param name="Reason">Why the source is what it is.</param>
    public record Snapshot(
        double Fps,
        double FrametimeMs,
        double OnePercentLowFps,
        double PointOneLowFps,
        System.Collections.Generic.IReadOnlyList<double> RecentFrametimes,
        double PlaneFactorK,
        int RefreshCapHz,
        bool AtRefreshCap,
        FrameSource Source = FrameSource.CouldNotMeasure,
        FrameReason Reason = FrameReason.NotEstablished)
    {
        /// <summary>Zero rates carrying a reason, optionally a cap. The "no data" answer.</summary>
        internal static Snapshot Empty(FrameReason reason, int refreshCapHz = 0) =>
            new(0, 0, 0, 0, System.Array.Empty<double>(), 1.0, refreshCapHz, false,
                FrameSource.CouldNotMeasure, reason);
    }
}
