using System;
using System.Linq;

namespace TelneVia.Services;

/// <summary>
/// The decision brain. Picks the best route, strictly: it scores pain,
/// refuses anything that cannot clear its floors, and keeps the user's
/// current route when it is good enough.
///
/// Pure logic over <see cref="LatencyStats"/>: no I/O, no state, no clock.
/// </summary>
public static class ConnectionBrain
{
    /// <summary>A switch must promise at least this much pain reduction up
    /// front.</summary>
    public const double EngageMarginMs = 8.0;

    /// <summary>Anti-flap band: a route already in use needs at least this
    /// much gain before it is worth moving.</summary>
    public const double HoldMarginMs = 2.0;

    /// <summary>Margin a candidate must beat before a confirmed live session
    /// is severed.</summary>
    public const double ConnectFirstRevertMarginMs = 10.0;

    /// <summary>Re-homing acceptance ceiling: a candidate may only be switched
    /// to when its pain is no worse than the user's manual selection.</summary>
    public const double ReHomeGainCeilingMs = 0.0;

    /// <summary>A switch may not regress the median by more than this.</summary>
    public const double MaxMedianRegressionMs = 15.0;

    /// <summary>Jitter may not regress past this, unless the median improves
    /// by more than <see cref="JitterForgivenAboveMedianGainMs"/>.</summary>
    public const double MaxJitterRegressionMs = 10.0;

    /// <summary>A median gain above this forgives a jitter regression.</summary>
    public const double JitterForgivenAboveMedianGainMs = 20.0;

    /// <summary>A candidate must drop at least this many probes to have any
    /// loss cost at all. One dropped probe is measurement noise; a second
    /// drop on the same host is signal.</summary>
    public const int MinLossDropsForEvidence = 2;

    /// <summary>Loss the gate will weigh for <paramref name="s"/>, and that
    /// <see cref="Pain"/> charges. Without sample counts the measured percent
    /// is taken as is.</summary>
    public static double EvidencedLossPercent(LatencyStats s)
        => s == null ? 0.0
            : s.Sent <= 0 ? Math.Max(0, s.LossPercent)
            : Math.Max(0, s.Sent - s.Received) >= MinLossDropsForEvidence
                ? Math.Max(0, s.LossPercent) : 0.0;

    /// <summary>
    /// Pain: expected extra latency a player FEELS, in milliseconds. Most of it
    /// is the median; tail, jitter, and loss add in weighted slices.
    /// </summary>
    public static double Pain(LatencyStats s, ConnectionWeights w)
    {
        // An unreachable or null sample costs infinite pain, so it can never win and TryGain
        // reports no comparison for it.
        if (s == null || !s.Reachable) return double.PositiveInfinity;
        // Only the spread above the median counts; a P95 below the median adds nothing rather than
        // a credit.
        double tail = Math.Max(0.0, s.P95Ms - s.MedianMs);
        double loss = EvidencedLossPercent(s);
        // Loss is charged as loss*(loss+knee), so it grows faster than linearly: with Loss weight
        // 1 and knee 2, 3% costs 15 ms and 6% costs 48 ms.
        return s.MedianMs
            + w.Tail * tail
            + w.Jitter * Math.Max(0.0, s.JitterMs)
            + w.Loss * loss * (loss + w.LossKnee);
    }

    /// <summary>
    /// Pick the better of <paramref name="incumbent"/> and
    /// <paramref name="candidate"/>. The incumbent is only DISPLACED when the
    /// candidate wins by at least the caller's margin and regresses neither
    /// median nor jitter past their caps.
    /// </summary>
    public static BrainVerdict Decide(LatencyStats incumbent,
        LatencyStats candidate, ConnectionWeights w, double marginMs)
    {
        // No comparison when either side is unreachable or the gain is not finite.
        if (!TryGain(incumbent, candidate, w, out double gain))
            return BrainVerdict.NoComparison(marginMs);

        // The gain, the term breakdown and the caller's margin are kept on a refusal too, so the
        // UI can show why a switch was refused.
        BrainVerdict Refused(BrainRejection why)
            => new BrainVerdict(false, "", gain, why,
                DominantPenalty(Terms(incumbent, candidate, w)),
                Terms(incumbent, candidate, w), marginMs);

        // The median cap is checked before the margin, so a big pain gain bought with a worse
        // median is still refused. Example: incumbent 40 ms, candidate 56 ms is refused.
        if (candidate.MedianMs > incumbent.MedianMs + MaxMedianRegressionMs)
            return Refused(BrainRejection.MedianRegressionCap);

        // A jitter rise over 10 ms is forgiven only when the median drops by more than 20 ms.
        // Example: median 60 to 39 forgives it, but 60 to 40 does not.
        if (Math.Max(0.0, candidate.JitterMs) > Math.Max(0.0, incumbent.JitterMs) + MaxJitterRegressionMs
            && candidate.MedianMs > incumbent.MedianMs - JitterForgivenAboveMedianGainMs)
            return Refused(BrainRejection.JitterRegressionCap);

        // Meeting the margin exactly counts as a switch; callers pass the margin that fits, such
        // as EngageMarginMs or HoldMarginMs.
        if (gain < marginMs)
            return Refused(BrainRejection.UnderMargin);

        return new BrainVerdict(true, DominantReason(Terms(incumbent, candidate, w)),
            gain, BrainRejection.None,
            DominantPenalty(Terms(incumbent, candidate, w)),
            Terms(incumbent, candidate, w), marginMs);
    }

    /// <summary>Pain gain of <paramref name="candidate"/> over
    /// <paramref name="incumbent"/> (pain(incumbent) - pain(candidate)), or
    /// false when either side is unreachable or the gain is not finite.</summary>
    public static bool TryGain(LatencyStats incumbent, LatencyStats candidate,
        ConnectionWeights w, out double gainMs)
    {
        // The out value is zero on every false return, so callers may read it even after a
        // refusal.
        gainMs = 0;
        if (incumbent == null || candidate == null
            || !incumbent.Reachable || !candidate.Reachable) return false;
        // Two infinite pains give NaN, which the finiteness check below turns into no comparison.
        double gain = Pain(incumbent, w) - Pain(candidate, w);
        if (!double.IsFinite(gain)) return false;
        gainMs = gain;
        return true;
    }

    /// <summary>Each term's weighted pain relief: incumbent term minus
    /// candidate term. Negative means the candidate pays that term with
    /// higher penalty.</summary>
    internal static PainTerms Terms(LatencyStats a, LatencyStats b, ConnectionWeights w)
    {
        double median = a.MedianMs - b.MedianMs;
        double lossA = EvidencedLossPercent(a);
        double lossB = EvidencedLossPercent(b);
        // Uses the same knee curve as Pain, so the four terms add up to exactly the gain TryGain
        // computes.
        double loss = w.Loss * (lossA * (lossA + w.LossKnee) - lossB * (lossB + w.LossKnee));
        double jitter = w.Jitter * (Math.Max(0.0, a.JitterMs) - Math.Max(0.0, b.JitterMs));
        double tail = w.Tail * (Math.Max(0.0, a.P95Ms - a.MedianMs)
                              - Math.Max(0.0, b.P95Ms - b.MedianMs));
        return new PainTerms(median, loss, jitter, tail);
    }

    /// <summary>The term that bought the win.</summary>
    private static string DominantReason(PainTerms t)
    {
        // Ties go to median, then loss, jitter and tail, because the equality checks run in that
        // order.
        double top = Math.Max(Math.Max(t.MedianMs, t.LossMs),
                              Math.Max(t.JitterMs, t.TailMs));
        if (top == t.MedianMs) return "median";
        if (top == t.LossMs) return "loss";
        if (top == t.JitterMs) return "jitter";
        return "tail";
    }

    /// <summary>The term that cost the most (most negative). Ties favor
    /// median, then loss, jitter, tail (the same fixed order as
    /// <see cref="DominantReason"/>).</summary>
    private static PainTerm DominantPenalty(PainTerms t)
    {
        double low = Math.Min(Math.Min(t.MedianMs, t.LossMs),
                              Math.Min(t.JitterMs, t.TailMs));
        // The negated test also returns None when a term is NaN, because every comparison with NaN
        // is false.
        if (!(low < 0)) return PainTerm.None;
        if (low == t.MedianMs) return PainTerm.Median;
        if (low == t.LossMs) return PainTerm.Loss;
        if (low == t.JitterMs) return PainTerm.Jitter;
        return PainTerm.Tail;
    }
}
