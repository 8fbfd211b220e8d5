using System.Collections.Generic;

namespace TelneVia.Services;

/// <summary>One lever's pair results.</summary>
internal sealed record LeverInput(string Key, bool IsSham, IReadOnlyList<PairResult> Pairs);

/// <summary>Per-metric: analysis + verdict + Holm annotation for this lever.</summary>
internal sealed record MetricResult(MetricAnalysis Analysis, LeverVerdict Verdict, bool HolmRejected, OrderCheck Order);

/// <summary>Per-lever: verdict + metric results.</summary>
internal sealed record LeverResult(string Key, bool IsSham,
    LeverVerdict Verdict, LeverVerdict Reported, IReadOnlyList<MetricResult> Metrics)
{
    /// <summary>
    /// Not a constructor parameter, so it keeps its default unless set by an initializer or a
    /// with-expression. Record equality still compares it, so otherwise identical results can
    /// differ here.
    /// </summary>
    public OrderState Order { get; init; }
}

/// <summary>Per-family: lever results + sham position check.</summary>
internal sealed record FamilyResult(IReadOnlyList<LeverResult> Levers, bool ShamMoved);
