using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>How many hitches carried one kind of slowdown.</summary>
internal sealed class HitchEvidenceCount
{
    /// <summary>Never <see cref="HitchEvidenceKind.Unknown"/> — Unknown is not evidence of cause.</summary>
    public HitchEvidenceKind Kind { get; set; }
    public int Count { get; set; }
}

/// <summary>The session's frames and its hitches, recomputed here.</summary>
internal sealed record SessionFrameStats(
    long Frames,
    double MeasuredSeconds,
    double AvgFps,

    // Null before 100 / 1000 frames: one hitch out of 60 says nothing.
    double? OnePercentLowFps,
    double? PointOneLowFps,

    // Null below 100 frames, for the same reason.
    double? StutterPercent,

    int Hitches,
    int HitchesRead,
    IReadOnlyList<HitchEvidenceCount> Evidence,
    int HitchesPartlyRead = 0,

    // Taken, nothing readable. The remainder Hitches - HitchesRead - HitchesUnreadable had
    // no frame taken at all.
    int HitchesUnreadable = 0);

/// <summary>
/// The session's frame intervals kept in log-spaced bins, so the lows and the 2.5 x average
/// hitch cut can be read back without keeping every frame.
/// </summary>
internal sealed class SessionFrameAccumulator
{
    /// <summary>Bins grow by <see cref="Ratio"/> from <see cref="MinMs"/> up to
    /// <see cref="MaxMs"/>.</summary>
    internal const double MinMs = 0.25;
    internal const double MaxMs = 2500;
    internal const double Ratio = 1.01;
    /// <summary>
    /// One bin per 1% step: ln(2500 / 0.25) / ln(1.01) is about 925.6, giving 926 bins.
    /// </summary>
    internal static readonly int Bins = (int)Math.Ceiling(Math.Log(MaxMs / MinMs) / Math.Log(Ratio));
    private static readonly double LogRatio = Math.Log(Ratio);

    /// <summary>Each GPU limit bit and the hitch kind it is counted as. A frame carrying
    /// several reasons counts once under each of them.</summary>
    internal static readonly (HitchEvidenceKind Kind, GpuClockEventReasons Bit)[] GpuKinds =
    [
        (HitchEvidenceKind.GpuPowerCap,           GpuClockEventReasons.SwPowerCap),
        (HitchEvidenceKind.GpuHardwareSlowdown,   GpuClockEventReasons.HwSlowdown),
        (HitchEvidenceKind.GpuSyncBoost,          GpuClockEventReasons.SyncBoost),
        (HitchEvidenceKind.GpuThermalSlowdown,    GpuClockEventReasons.SwThermalSlowdown),
        (HitchEvidenceKind.GpuHardwareThermalSlowdown, GpuClockEventReasons.HwThermalSlowdown),
        (HitchEvidenceKind.GpuPowerBrake,         GpuClockEventReasons.HwPowerBrakeSlowdown),
        (HitchEvidenceKind.GpuDisplayClock,       GpuClockEventReasons.DisplayClockSetting),
        (HitchEvidenceKind.GpuBoardLimit,         GpuClockEventReasons.BoardLimit),
        (HitchEvidenceKind.GpuReliability,        GpuClockEventReasons.Reliability),
    ];

    // Unknown, the GPU kinds and CPU. Empty kinds are never allocated.
    private const int KindSlots = 11;

    private readonly long[] _count = new long[Bins];
    private readonly double[] _sum = new double[Bins];
    private readonly int[] _read = new int[Bins];
    private readonly int[] _partly = new int[Bins];
    private readonly int[] _unreadable = new int[Bins];
    /// <summary>
    /// A kind's bin array is only allocated on its first Bump.
    /// </summary>
    private readonly int[][] _byKind = new int[KindSlots][];

    public long Frames { get; private set; }
    public double TotalMs { get; private set; }

    /// <summary>
    /// Bin k spans MinMs x 1.01^k to MinMs x 1.01^(k+1). For example, 16.7 ms gives ln(66.8) /
    /// 0.00995, about 422.3, so it lands in bin 422. Values at or below MinMs go to bin 0, and
    /// MaxMs lands in the last bin.
    /// </summary>
    internal static int BinOf(double ms) =>
        ms <= MinMs ? 0 : Math.Min(Bins - 1, (int)(Math.Log(ms / MinMs) / LogRatio));

    /// <summary>False for a frame that would corrupt every figure (non-finite, or outside the
    /// range the bins can place).</summary>
    public bool Add(double intervalMs, FrameEvidence evidence)
    {
        // Zero, negative and non-finite intervals are rejected. An interval of exactly MaxMs is
        // accepted.
        if (!double.IsFinite(intervalMs) || intervalMs <= 0 || intervalMs > MaxMs) return false;

        var bin = BinOf(intervalMs);
        _count[bin]++;
        _sum[bin] += intervalMs;
        Frames++;
        TotalMs += intervalMs;

        // Unreadable requires !Read, so a frame adds to at most one of _unreadable and _read.
        if (evidence.Unreadable) _unreadable[bin]++;

        if (evidence.Read)
        {
            _read[bin]++;
            if (evidence.PartlyRead) _partly[bin]++;

            if (evidence.GpuRead)
            {
                foreach (var (kind, bit) in GpuKinds)
                    if ((evidence.GpuLimits & bit) != 0) Bump(kind, bin);
            }
            if (evidence.CpuRead && evidence.CpuLimited)
                Bump(HitchEvidenceKind.CpuClockLimited, bin);
        }
        return true;
    }

    private void Bump(HitchEvidenceKind kind, int bin) =>
        (_byKind[(int)kind] ??= new int[Bins])[bin]++;

    public SessionFrameStats Compute()
    {
        // The TotalMs guard keeps the average and its reciprocals from dividing by zero.
        if (Frames == 0 || TotalMs <= 0)
            return new(0, 0, 0, null, null, null, 0, 0, Array.Empty<HitchEvidenceCount>());

        var avg = TotalMs / Frames;
        var onePercentLows = Frames >= SessionFrameRules.TailMinFrames ? 1000.0 / MeanOfSlowest(0.01) : (double?)null;
        var pointOne = Frames >= SessionFrameRules.PointOneLowMinFrames ? 1000.0 / MeanOfSlowest(0.001) : (double?)null;

        double? stutter = null;
        int hitches = 0, read = 0, partly = 0, unreadable = 0;
        var evidence = new List<HitchEvidenceCount>();
        if (Frames >= SessionFrameRules.TailMinFrames)
        {
            // A bin counts as hitches when its mean frame is strictly above 2.5 x the average.
            var cut = 2.5 * avg;
            double hitchMs = 0;
            long n = 0;
            long nRead = 0, nPartly = 0, nUnreadable = 0;
            var byKind = new long[KindSlots];

            for (var bin = 0; bin < Bins; bin++)
            {
                var c = _count[bin];
                // A whole bin is judged by its mean, so frames near the cut count together. The
                // error is bounded by the 1% bin width.
                if (c == 0 || _sum[bin] / c <= cut) continue;
                hitchMs += _sum[bin];
                n += c;
                nRead += _read[bin];
                nPartly += _partly[bin];
                nUnreadable += _unreadable[bin];
                for (var k = 0; k < KindSlots; k++)
                    if (_byKind[k] is { } arr) byKind[k] += arr[bin];
            }

            stutter = 100.0 * hitchMs / TotalMs;
            // These clamps keep read <= hitches, partly <= read and unreadable <= hitches - read,
            // so the remainder with no frame taken is never negative.
            hitches = (int)Math.Min(n, int.MaxValue);
            read = (int)Math.Min(nRead, hitches);
            partly = (int)Math.Min(nPartly, read);
            unreadable = (int)Math.Min(nUnreadable, hitches - read);

            for (var k = 1; k < KindSlots; k++) // Unknown is not evidence of cause
                if (byKind[k] > 0)
                    evidence.Add(new() { Kind = (HitchEvidenceKind)k, Count = (int)Math.Min(byKind[k], read) });
        }

        // The average rate comes from the mean interval: a 16 ms mean gives 62.5 fps.
        return new(Frames, TotalMs / 1000.0, 1000.0 / avg, onePercentLows, pointOne, stutter,
            hitches, read, evidence, partly, unreadable);
    }

    internal double MeanOfSlowest(double fraction)
    {
        // Always at least one frame, never more than Frames. For example, 150 frames at 1% gives
        // ceil(1.5) = 2 slowest frames.
        var want = Math.Min(Frames, Math.Max(1, (long)Math.Ceiling(fraction * Frames)));
        var remaining = want;
        double sum = 0;
        for (var bin = Bins - 1; bin >= 0 && remaining > 0; bin--)
        {
            var c = _count[bin];
            if (c == 0) continue;
            if (c <= remaining) { sum += _sum[bin]; remaining -= c; }
            else { sum += _sum[bin] / c * remaining; remaining = 0; }
        }
        return sum / want;
    }
}
