using System;
using System.Collections.Generic;
using System.Linq;

namespace TelneVia.Services;

/// <summary>
/// The lever test's arithmetic: a block's frame metrics from its frame intervals, and the
/// verdicts from the pairs. Each lever's pairs are log(on/off) ratios (<see cref="PairResult"/>);
/// at every planned look a paired t test asks whether they differ from 0 and a two one-sided
/// test whether they stay inside the design's band. Each look spends its share of the level, so
/// the whole sequence keeps it, and Holm's step-down keeps the family-wise level across the real
/// levers and both metrics. The sham arm is tested alone at the family level: if it moves, the
/// PC's measurement is not trustworthy and every real verdict is reported inconclusive.
/// </summary>
internal static class LeverTestStatistics
{
    /// <summary>Fewest frame intervals a block needs: below 100, the slowest 1% is a single frame.</summary>
    internal const int MinIntervals = 100;

    /// <summary>Fewest pairs in each order before on-first and off-first pairs are compared.</summary>
    internal const int MinPairsPerOrder = 5;

    private static readonly FrameMetric[] Metrics = { FrameMetric.MeanFrameTime, FrameMetric.SlowestOnePercent };

    /// <summary>
    /// The block's metrics: its interval count, mean frame time and the mean of its slowest 1% of
    /// intervals. Null when there are too few intervals to read a slowest 1%.
    /// </summary>
    internal static BlockMetrics? Measure(List<double> intervals)
    {
        if (intervals.Count < MinIntervals) return null;
        var sorted = intervals.ToArray();
        Array.Sort(sorted);
        return new BlockMetrics(sorted.Length, sorted.Average(), FrameStatsService.MeanOfWorstTail(sorted, 0.01));
    }

    /// <summary>
    /// Adds to <paramref name="sink"/> the intervals between the present times newer than
    /// <paramref name="watermark"/>, at most <paramref name="max"/> of the newest, and returns the
    /// new watermark (the newest present time). A first new time with no harvested time before it
    /// in the list opens no interval, since frames may have been missed in between. When the
    /// newest time is older than the watermark, the sensor's clock restarted: nothing is added,
    /// <paramref name="reset"/> is set and the watermark starts again from the newest time.
    /// </summary>
    internal static double Harvest(IReadOnlyList<double> presentTimesMs, double watermark, List<double> sink,
        out bool reset, int max)
    {
        reset = false;
        if (presentTimesMs.Count == 0) return watermark;
        double newest = presentTimesMs[^1];
        if (newest < watermark) { reset = true; return newest; }

        int first = presentTimesMs.Count;
        while (first > 0 && presentTimesMs[first - 1] > watermark) first--;
        // Interval i runs from time i-1 to time i, so it needs a time before it in the list.
        int from = Math.Max(Math.Max(first, 1), presentTimesMs.Count - max);
        for (int i = from; i < presentTimesMs.Count; i++)
        {
            double interval = presentTimesMs[i] - presentTimesMs[i - 1];
            if (interval > 0) sink.Add(interval);
        }
        return newest;
    }

    /// <summary>The p quantile of Student's t with <paramref name="df"/> degrees of freedom
    /// (0.95 and 9 give 1.833). NaN outside 0 &lt; p &lt; 1 or below one degree of freedom.</summary>
    internal static double StudentTQuantile(double p, int df)
    {
        if (!(p > 0 && p < 1) || df < 1) return double.NaN;
        if (p == 0.5) return 0;
        if (p < 0.5) return -StudentTQuantile(1 - p, df);
        // Bisection on the upper tail, which is monotone in t.
        double tail = 1 - p, lo = 0, hi = 1;
        while (UpperTail(hi, df) > tail) hi *= 2;
        for (int i = 0; i < 200 && hi - lo > 1e-12 * hi; i++)
        {
            double mid = (lo + hi) / 2;
            if (UpperTail(mid, df) > tail) lo = mid; else hi = mid;
        }
        return (lo + hi) / 2;
    }

    /// <summary>
    /// A lever has its answer when every metric has one (improved, worse or no measurable
    /// change) and its pairs show no order effect.
    /// </summary>
    internal static bool IsDecided(LeverResult r)
        => r.Metrics.Count > 0 && r.Order != OrderState.OrderEffect
           && r.Metrics.All(m => m.Verdict is LeverVerdict.Improved or LeverVerdict.Worse or LeverVerdict.NoMeasurableChange);

    /// <summary>Every lever's verdicts under <paramref name="design"/>, with the sham check.</summary>
    internal static FamilyResult Evaluate(IReadOnlyList<LeverInput> levers, LeverTestDesign design)
    {
        var analyses = levers.Select(l => Metrics.Select(m => Analyse(m, l.Pairs, design)).ToArray()).ToArray();

        // Holm over the real levers' metrics: the i-th smallest of m p values is tested at α/(m−i),
        // stopping at the first that fails.
        var rejected = new HashSet<(int Lever, int Metric)>();
        var family = Enumerable.Range(0, levers.Count).Where(i => !levers[i].IsSham)
            .SelectMany(i => Enumerable.Range(0, Metrics.Length).Select(j => (Lever: i, Metric: j)))
            .OrderBy(h => analyses[h.Lever][h.Metric].SequentialPDifference).ToList();
        for (int i = 0; i < family.Count; i++)
        {
            var h = family[i];
            if (analyses[h.Lever][h.Metric].SequentialPDifference > design.FamilyAlpha / (family.Count - i)) break;
            rejected.Add(h);
        }

        bool shamMoved = false;
        var partial = new List<(LeverInput Input, LeverVerdict Verdict, OrderState Order, List<MetricResult> Metrics)>();
        for (int i = 0; i < levers.Count; i++)
        {
            var results = new List<MetricResult>();
            for (int j = 0; j < Metrics.Length; j++)
            {
                var a = analyses[i][j];
                // The sham stands alone: its own level, uncorrected, so it is quick to flag a drift.
                bool reject = levers[i].IsSham ? a.SequentialPDifference <= design.FamilyAlpha : rejected.Contains((i, j));
                if (levers[i].IsSham && reject) shamMoved = true;
                results.Add(new MetricResult(a, MetricVerdict(a, reject, design), reject,
                    Order(Metrics[j], levers[i].Pairs, design)));
            }
            partial.Add((levers[i], LeverVerdictOf(results), OrderOf(results), results));
        }

        var final = partial.Select(p =>
        {
            // A moved sham or a carryover between blocks makes a real lever's answer untrustworthy.
            bool distrust = !p.Input.IsSham && (shamMoved || p.Order == OrderState.OrderEffect);
            var reported = distrust && p.Verdict != LeverVerdict.NotMeasured ? LeverVerdict.Inconclusive : p.Verdict;
            return new LeverResult(p.Input.Key, p.Input.IsSham, p.Verdict, reported, p.Metrics) { Order = p.Order };
        }).ToList();
        return new FamilyResult(final, shamMoved);
    }

    /// <summary>
    /// One metric over the looks reached. Rejecting at look k when p ≤ spend[k]·α is the same as
    /// p / spend[k] ≤ α, so the sequential p is the smallest such ratio; the spends sum to at most
    /// one, so the chance of any false call stays within α. The estimate uses every pair so far.
    /// </summary>
    private static MetricAnalysis Analyse(FrameMetric metric, IReadOnlyList<PairResult> pairs, LeverTestDesign d)
    {
        var looks = new List<LookResult>();
        double pDiff = 1, pEq = 1;
        int direction = 0;
        for (int k = 0; k < d.Looks.Count && pairs.Count >= d.Looks[k]; k++)
        {
            var (mean, se) = MeanAndError(pairs.Take(d.Looks[k]).Select(p => p.Get(metric)).ToList());
            var (pd, pe) = Tests(mean, se, d.Looks[k] - 1, d.LogBand);
            looks.Add(new LookResult(d.Looks[k], d.Spend[k], mean, se, pd, pe));
            if (pd / d.Spend[k] < pDiff) { pDiff = pd / d.Spend[k]; direction = Math.Sign(mean); }
            pEq = Math.Min(pEq, pe / d.Spend[k]);
        }
        var (estimate, error) = MeanAndError(pairs.Select(p => p.Get(metric)).ToList());
        if (looks.Count > 0 && direction == 0) direction = Math.Sign(looks[^1].MeanLog);
        return new MetricAnalysis(metric, pairs.Count, Math.Min(1, pDiff), Math.Min(1, pEq), direction,
            estimate, error, looks);
    }

    /// <summary>Lower frame time is better, so a rejected difference with a negative log ratio
    /// is an improvement.</summary>
    private static LeverVerdict MetricVerdict(MetricAnalysis a, bool rejected, LeverTestDesign d)
    {
        if (a.Pairs == 0) return LeverVerdict.NotMeasured;
        if (rejected && a.Direction != 0) return a.Direction < 0 ? LeverVerdict.Improved : LeverVerdict.Worse;
        if (a.SequentialPEquivalence <= d.EquivalenceAlpha) return LeverVerdict.NoMeasurableChange;
        return LeverVerdict.Inconclusive;
    }

    /// <summary>Worse on either metric is worse, better on one and no worse on the other is
    /// improved; both ways at once is inconclusive.</summary>
    private static LeverVerdict LeverVerdictOf(List<MetricResult> metrics)
    {
        var v = metrics.Select(m => m.Verdict).ToList();
        if (v.All(x => x == LeverVerdict.NotMeasured)) return LeverVerdict.NotMeasured;
        bool better = v.Contains(LeverVerdict.Improved), worse = v.Contains(LeverVerdict.Worse);
        if (better && worse) return LeverVerdict.Inconclusive;
        if (worse) return LeverVerdict.Worse;
        if (better) return LeverVerdict.Improved;
        return v.All(x => x == LeverVerdict.NoMeasurableChange) ? LeverVerdict.NoMeasurableChange : LeverVerdict.Inconclusive;
    }

    private static OrderState OrderOf(List<MetricResult> metrics)
    {
        var states = metrics.Select(m => m.Order.State).ToList();
        foreach (var s in new[] { OrderState.OrderEffect, OrderState.TooFewPerOrder, OrderState.Consistent })
            if (states.Contains(s)) return s;
        return OrderState.NotChecked;
    }

    /// <summary>
    /// On-first against off-first pairs (Welch's t test). A carryover across the switch makes
    /// the two orders disagree; half their difference is the period effect.
    /// </summary>
    private static OrderCheck Order(FrameMetric metric, IReadOnlyList<PairResult> pairs, LeverTestDesign d)
    {
        var onFirst = pairs.Where(p => p.OnFirst).Select(p => p.Get(metric)).ToList();
        var offFirst = pairs.Where(p => !p.OnFirst).Select(p => p.Get(metric)).ToList();
        var (m1, e1) = MeanAndError(onFirst);
        var (m2, e2) = MeanAndError(offFirst);
        if (!d.OrderCheck) return new OrderCheck(OrderState.NotChecked, m1, m2, double.NaN, onFirst.Count, offFirst.Count);
        if (onFirst.Count < MinPairsPerOrder || offFirst.Count < MinPairsPerOrder)
            return new OrderCheck(OrderState.TooFewPerOrder, m1, m2, double.NaN, onFirst.Count, offFirst.Count);

        double v1 = e1 * e1, v2 = e2 * e2, se = Math.Sqrt(v1 + v2);
        double df = (v1 + v2) * (v1 + v2) / (v1 * v1 / (onFirst.Count - 1) + v2 * v2 / (offFirst.Count - 1));
        double p = se > 0 ? TwoSided((m1 - m2) / se, df) : m1 == m2 ? 1 : 0;
        return new OrderCheck(p <= d.FamilyAlpha ? OrderState.OrderEffect : OrderState.Consistent,
            m1, m2, p, onFirst.Count, offFirst.Count, (m1 - m2) / 2);
    }

    /// <summary>The mean and its standard error; the error is NaN below two values.</summary>
    private static (double Mean, double Error) MeanAndError(List<double> xs)
    {
        if (xs.Count == 0) return (double.NaN, double.NaN);
        double mean = xs.Average();
        if (xs.Count < 2) return (mean, double.NaN);
        double ss = xs.Sum(x => (x - mean) * (x - mean));
        return (mean, Math.Sqrt(ss / (xs.Count - 1) / xs.Count));
    }

    /// <summary>The paired t test's two-sided p, and the larger p of the two one-sided tests
    /// against ±band. Nothing is decided without an error to judge by.</summary>
    private static (double PDifference, double PEquivalence) Tests(double mean, double se, int df, double band)
    {
        if (double.IsNaN(se) || double.IsNaN(mean) || df < 1) return (1, 1);
        if (se == 0) return (mean == 0 ? 1 : 0, Math.Abs(mean) < band ? 0 : 1);
        return (TwoSided(mean / se, df),
                Math.Max(UpperTail((mean + band) / se, df), UpperTail((band - mean) / se, df)));
    }

    private static double TwoSided(double t, double df) => RegularizedBeta(df / (df + t * t), df / 2, 0.5);

    /// <summary>P(T ≥ t) for Student's t with df degrees of freedom.</summary>
    private static double UpperTail(double t, double df)
    {
        double half = 0.5 * TwoSided(t, df);
        return t >= 0 ? half : 1 - half;
    }

    /// <summary>The regularized incomplete beta function I_x(a, b), by its continued fraction.</summary>
    private static double RegularizedBeta(double x, double a, double b)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        double front = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b) + a * Math.Log(x) + b * Math.Log(1 - x));
        // The fraction converges fast below the mean (a+1)/(a+b+2); above it, the symmetry
        // I_x(a, b) = 1 − I_{1−x}(b, a) is used.
        return x < (a + 1) / (a + b + 2)
            ? front * BetaFraction(x, a, b) / a
            : 1 - front * BetaFraction(1 - x, b, a) / b;
    }

    /// <summary>Lentz's evaluation of the incomplete beta continued fraction.</summary>
    private static double BetaFraction(double x, double a, double b)
    {
        const double Tiny = 1e-300;
        double c = 1, d = 1 - (a + b) * x / (a + 1);
        if (Math.Abs(d) < Tiny) d = Tiny;
        d = 1 / d;
        double h = d;
        for (int m = 1; m <= 300; m++)
        {
            int m2 = 2 * m;
            double num = m * (b - m) * x / ((a + m2 - 1) * (a + m2));
            d = 1 + num * d; if (Math.Abs(d) < Tiny) d = Tiny;
            c = 1 + num / c; if (Math.Abs(c) < Tiny) c = Tiny;
            d = 1 / d; h *= d * c;
            num = -(a + m) * (a + b + m) * x / ((a + m2) * (a + m2 + 1));
            d = 1 + num * d; if (Math.Abs(d) < Tiny) d = Tiny;
            c = 1 + num / c; if (Math.Abs(c) < Tiny) c = Tiny;
            d = 1 / d;
            double step = d * c;
            h *= step;
            if (Math.Abs(step - 1) < 1e-15) break;
        }
        return h;
    }

    /// <summary>ln Γ(x) for x &gt; 0 (Lanczos, g = 7, nine terms).</summary>
    private static double LogGamma(double x)
    {
        double[] g =
        {
            0.99999999999980993, 676.5203681218851, -1259.1392167224028, 771.32342877765313,
            -176.61502916214059, 12.507343278686905, -0.13857109526572012,
            9.9843695780195716e-6, 1.5056327351493116e-7,
        };
        if (x < 0.5) return Math.Log(Math.PI / Math.Abs(Math.Sin(Math.PI * x))) - LogGamma(1 - x);
        x -= 1;
        double sum = g[0];
        for (int i = 1; i < g.Length; i++) sum += g[i] / (x + i);
        double t = x + 7.5;
        return 0.5 * Math.Log(2 * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(sum);
    }
}
