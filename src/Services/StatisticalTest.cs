namespace TelneVia.Services;

internal readonly record struct PairResult(double LogMeanFrameTime, double LogSlowestOnePercent, bool OnFirst)
{
    internal double Get(FrameMetric m) => m == FrameMetric.MeanFrameTime ? LogMeanFrameTime : LogSlowestOnePercent;

    /// <summary>
    /// Each value is log(on/off), so 0 means no change and a negative value means the on block was
    /// faster; a zero off metric gives an infinite or NaN result.
    /// </summary>
    internal static PairResult Of(BlockMetrics on, BlockMetrics off, bool onFirst)
        => new(Math.Log(on.MeanFrameTimeMs / off.MeanFrameTimeMs),
               Math.Log(on.SlowestOnePercentMs / off.SlowestOnePercentMs), onFirst);
}

/// <summary>
/// Result of checking whether the order of the on and off blocks within a pair affects the outcome.
/// </summary>
internal readonly record struct OrderCheck(
    OrderState State,
    double OnFirstLog,
    double OffFirstLog,
    double P,
    int OnFirstPairs,
    int OffFirstPairs,
    double PeriodLog = double.NaN);

/// <summary>
/// A pre-committed plan for how many pairs the test runs and when it may stop.
/// </summary>
internal sealed record LeverTestDesign
{
    internal const int HardCapPairs = 60;

    public double FamilyAlpha { get; init; } = 0.05;
    public double EquivalenceAlpha { get; init; } = 0.05;

    public double EquivalencePercent { get; init; } = 3;

    /// <summary>
    /// The final look defaults to the hard cap, so the default plan stops at 60 pairs.
    /// </summary>
    public IReadOnlyList<int> Looks { get; init; } = [15, 30, 45, HardCapPairs];

    /// <summary>The share of the level each look spends; together they must not exceed it.</summary>
    public IReadOnlyList<double> Spend { get; init; } = [0.05, 0.1, 0.2, 0.65];

    public bool OrderCheck { get; init; } = true;

    /// <summary>
    /// With the default 3 percent band this is log(1.03), about 0.0296 in log-ratio units.
    /// </summary>
    internal double LogBand => Math.Log(1 + EquivalencePercent / 100d);

    /// <summary>
    /// The last look is the most pairs the test can run, since looks must increase.
    /// </summary>
    internal int CapPairs => Looks.Count == 0 ? 0 : Looks[^1];

    /// <summary>Null when the design is playable, otherwise what would not be.</summary>
    internal string? Problem()
    {
        if (Looks.Count == 0 || Looks.Count != Spend.Count) return "looks and spend must pair up";

        for (var i = 0; i < Looks.Count; i++)
        {
            if (Looks[i] < 3) return "a look needs at least three pairs";
            if (i > 0 && Looks[i] <= Looks[i - 1]) return "looks must increase";
            // The negated test also rejects NaN, which a plain "<= 0" check would let through.
            if (!(Spend[i] > 0)) return "every look must spend some of the level";
        }

        if (CapPairs > HardCapPairs) return $"the cap is {HardCapPairs} pairs";
        // The small tolerance lets shares such as 0.05 + 0.1 + 0.2 + 0.65 pass despite
        // floating-point rounding.
        if (Spend.Sum() > 1 + 1e-9) return "the spend may not exceed the level";

        if (FamilyAlpha is not (> 0 and < 0.5) || EquivalenceAlpha is not (> 0 and < 0.5))
            return "levels must be in (0, 0.5)";

        if (EquivalencePercent is not (> 0 and < 50)) return "the band must be a few percent";

        return null;
    }

    internal static LeverTestDesign Default { get; } = new();
}

internal readonly record struct LookResult(int Pairs, double Weight, double MeanLog,
    double StandardError, double PDifference, double PEquivalence);

internal sealed record MetricAnalysis(
    FrameMetric Metric,
    int Pairs,
    double SequentialPDifference,
    double SequentialPEquivalence,
    int Direction,
    double EstimateLog,
    double StandardError,
    IReadOnlyList<LookResult> Looks);
