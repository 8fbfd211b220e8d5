using System;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// The plain sentence logged when the brain refused a relay over the direct path. It never claims
/// a win the relay did not have: it states both medians, and when the refusal named a cause
/// (loss, jitter, tail spikes) it says that cause alongside the median gap.
/// </summary>
internal static class RouteRefusal
{
    /// <summary>
    /// The whole sentence, or <c>null</c> when the verdict won, either measurement is missing or
    /// unreachable, or the rejection is not one this sentence explains. Every non-null sentence
    /// names the relay (falling back to "The best relay") and states both medians in whole
    /// milliseconds.
    /// </summary>
    internal static string? Line(string? city, LatencyStats? direct, LatencyStats? relayed, BrainVerdict v)
    {
        // Refusals only: a winning verdict, or a side that was never measured or could not be
        // reached, has no honest sentence to give.
        if (v.Wins || direct == null || relayed == null || !direct.Reachable || !relayed.Reachable)
            return null;
        // Only these three rejections have a wording below. Any other cause returns null, and the
        // caller then falls back to the bare no-gain sentence.
        if (v.Rejection is not (BrainRejection.MedianRegressionCap
            or BrainRejection.JitterRegressionCap
            or BrainRejection.UnderMargin))
            return null;
        var name = string.IsNullOrWhiteSpace(city) ? "The best relay" : city.Trim();
        var dW = Whole(direct.MedianMs);
        var rW = Whole(relayed.MedianMs);
        // Both medians are rounded first so the gap always agrees with the two numbers printed
        // beside it. Example: 41.6 vs 38.4 becomes 42 vs 38, a gap of 4.
        var gap = dW - rW;                                     // > 0: the relay was faster
        var medianLine = gap >= 1 ? $"{name} was {gap} ms faster ({rW} vs {dW} ms direct)"
            : gap <= -1 ? $"{name} was {-gap} ms slower ({rW} vs {dW} ms direct)"
            : $"{name} matched your direct path ({rW} vs {dW} ms direct)";
        // When the relay was slower, its extra penalty adds to the median loss, so "and" fits.
        // When it was faster or equal, the penalty contrasts with it, so "but" fits.
        var but = gap <= -1 ? "and" : "but";                   // keep "it was faster, BUT …"
        // Order matters: the named-penalty arms must run before the plain gap arms, or a loss or
        // jitter cause would read as "too close to call".
        return v.Rejection switch
        {
            // The gap is the regression, and it is already stated in medianLine.
            BrainRejection.MedianRegressionCap => medianLine + " — too much slower to take.",
            BrainRejection.JitterRegressionCap => $"{medianLine} {but} {WorseJitter(direct, relayed)} — not taken.",
            // The brain weighed a named term against the median gap — name that term.
            _ when v.DominantPenalty == PainTerm.Loss && v.Terms.ImprovementMs >= v.MarginMs
                => $"{medianLine} {but} {LostProbes(direct, relayed)} — not enough to switch.",
            _ when v.DominantPenalty == PainTerm.Jitter && v.Terms.ImprovementMs >= v.MarginMs
                => $"{medianLine} {but} {WorseJitter(direct, relayed)} — not enough to switch.",
            _ when v.DominantPenalty == PainTerm.Tail && v.Terms.ImprovementMs >= v.MarginMs
                => $"{medianLine} {but} {Spikier(direct, relayed)} — not enough to switch.",
            _ when gap <= -1 && v.DominantPenalty == PainTerm.Median && v.Terms.ImprovementMs >= v.MarginMs
                => medianLine + " — it " + BetterAt(v.Terms) + ", but not by enough to make up for the extra ping.",
            _ when gap >= 1 => medianLine + " — too close to call, so not worth a switch.",
            _ when gap <= -1 => medianLine + " — not taken.",
            // Equal medians: there is no reason to switch.
            _ => medianLine + " — no clear win, so not worth a switch."
        };
    }

    /// <summary>The verdict for the refused-switch path: with an explained cause it is
    /// "Staying direct. " followed by <see cref="Line"/>; otherwise the bare no-gain sentence.</summary>
    internal static string NoGainVerdict(string? city, LatencyStats direct, LatencyStats relayed, BrainVerdict v)
    {
        // A null line means the refusal cause has no explanation, so the sentence states only the
        // two medians.
        var line = Line(city, direct, relayed, v);
        return line == null
            ? $"No gain — staying direct ({direct.MedianMs:F0} ms vs best relay {relayed.MedianMs:F0} ms)."
            : "Staying direct. " + line;
    }

    // Whole milliseconds round AwayFromZero.

    private static int Whole(double ms) => (int)Math.Round(ms, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Clamped so a report with more replies than probes never shows a negative drop count.
    /// </summary>
    private static int Drops(LatencyStats s) => Math.Max(0, s.Sent - s.Received);

    private static string LostProbes(LatencyStats direct, LatencyStats relayed)
    {
        // With no probe count to go on, the rounded loss percentage is shown instead.
        var r = relayed.Sent > 0 ? $"lost {Drops(relayed)} of {relayed.Sent} probes" : $"lost {Whole(relayed.LossPercent)}% of its probes";
        // The direct path's drops are mentioned only when it lost something too.
        var d = direct.Sent > 0 ? Drops(direct) : 0;
        return d <= 0 ? r : $"{r} (your direct path lost {d})";
    }

    private static string WorseJitter(LatencyStats direct, LatencyStats relayed)
    {
        // Negative jitter is clamped to 0 so it cannot make the relay look steadier than it was.
        var (d, r, dl) = Worse(Math.Max(0, direct.JitterMs), Math.Max(0, relayed.JitterMs));
        return dl != null ? $"its jitter was {dl} ms worse ({d} → {r} ms)" : "its jitter was slightly worse";
    }

    private static string Spikier(LatencyStats direct, LatencyStats relayed)
    {
        // Spikiness is how far the p95 sits above the median. Example: p95 70 with median 40 gives
        // 30.
        var (d, r, dl) = Worse(Math.Max(0, direct.P95Ms - direct.MedianMs),
                               Math.Max(0, relayed.P95Ms - relayed.MedianMs));
        return dl != null ? $"its ping spiked more (p95 {r} ms above its median, against {d} ms direct)" : "its ping spiked slightly more";
    }

    private static string BetterAt(PainTerms t)
    {
        // Ties go to loss first, then jitter, because of the order of the checks below.
        var max = Math.Max(t.LossMs, Math.Max(t.JitterMs, t.TailMs));
        if (max == t.LossMs) return "lost fewer probes";
        if (max == t.JitterMs) return "was steadier";
        return "spiked less";
    }

    /// <summary>Whole-ms reads when the whole-ms gap matches the real gap; otherwise one-decimal
    /// reads with the one-decimal gap, or <c>null</c> for the gap when it rounds below 0.1.</summary>
    private static (string D, string R, string? Gap) Worse(double incumbent, double candidate)
    {
        var d = Whole(incumbent);                    // direct ("incumbent")
        var r = Whole(candidate);                    // this relay ("candidate")
        // Whole numbers are used only when their difference matches the rounded true gap. Example:
        // 4.4 → 5.6 rounds to 4 → 6, but the true gap is 1.2, which rounds to 1, so one-decimal
        // form is used.
        if (r - d >= 1 && r - d == Whole(candidate - incumbent))
            return (d.ToString(), r.ToString(), (r - d).ToString());
        var d1 = Math.Round(incumbent, 1, MidpointRounding.AwayFromZero);
        var r1 = Math.Round(candidate, 1, MidpointRounding.AwayFromZero);
        // The gap is rounded again so floating-point noise, such as 0.30000000000000004, formats
        // the same as its two operands.
        var gap1 = Math.Round(r1 - d1, 1, MidpointRounding.AwayFromZero);
        return gap1 < 0.1 ? (d1.ToString("F1"), r1.ToString("F1"), null)
            : (d1.ToString("F1"), r1.ToString("F1"), gap1.ToString("F1"));
    }
}
