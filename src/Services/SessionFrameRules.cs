using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>The verdicts over a PresentMon capture summary — kept in one pure place so the honesty gates
/// they rest on are provable, not inferred from where they were typed.</summary>
internal static class SessionFrameRules
{
    /// <summary>A percentile frame counts as a stutter past this factor over the median frame (2.5× = a ~24
    /// fps-equivalent hitch on a 60 fps game) — one factor for every frame-time metric.</summary>
    public const double StutterFactor = 2.5;

    /// <summary>A tail percentile over fewer sorted frames is the sample's max echoed as fact (100 frames gives the
    /// 99th percentile one step below the max) — a 1% tail needs at least a hundred frames to be meaningful.</summary>
    public const int TailMinFrames = 100;

    /// <summary>The 0.1%-low needs a thousand sorted frames to mean anything — at a 100-frame floor it was
    /// the per-capture worst frame.</summary>
    public const int PointOneLowMinFrames = 1000;

    /// <summary>Above this share of frames past <see cref="StutterFactor"/>× the median frame, more than
    /// noise stutters — a happy game leaves a fraction of a percent there, so a couple of percent is the
    /// nearest thing live FPS has to a congestion tell.</summary>
    public const double NoticeableStutterPercent = 2.0;

    /// <summary>Below this much measured runtime the capture is a game-launch blip, so no stutter verdict is given.</summary>
    public const double MinSecondsForTileVerdict = 60.0;

    /// <summary>The tab tile's quality verdict for latency-first games — one rule, so the tile and the stop
    /// summary can never argue. Under a MINUTE of measured runtime, or with too few frames, a high stutter
    /// share is a launch/loading/splash blip, never the cause of loss.</summary>
    public static bool NoticeableStutter(SessionFrameStats? s) =>
        s is not null && s.MeasuredSeconds >= MinSecondsForTileVerdict && s.Frames >= TailMinFrames &&
        s.StutterPercent is { } percent && percent >= NoticeableStutterPercent;
}
