/*
 * Carries data between RouteFunnel's steps: Apply returns its split as a FunnelResult, and
 * PlanTests turns RankedRelay lists into PlannedTest entries that index back into that same list.
 */
using TelneVia.Models;

namespace TelneVia.Services;

internal readonly record struct RankedRelay(
    RelayInfo Relay, double EndpointMs, double EstimateMs, GpnService.PathEvidence Evidence,
    TimeSpan? OnwardAge = null, RouteStat OnwardStat = RouteStat.Mean,
    double? OnwardLossPct = null, bool LossDemoted = false, bool SurveyNoReply = false);

/// <summary>
/// The outcome of <see cref="RouteFunnel.Apply"/>: the candidates to test, in rank order, and the floor's
/// rejects, nearest first.
/// </summary>
internal sealed class FunnelResult
{
    internal FunnelResult(
        List<(RelayInfo Relay, double EndpointMs)> candidates,
        List<(RelayInfo Relay, double EndpointMs)> skipped)
    {
        Candidates = candidates;
        Skipped = skipped;
    }

    internal List<(RelayInfo Relay, double EndpointMs)> Candidates { get; }

    internal List<(RelayInfo Relay, double EndpointMs)> Skipped { get; }

    /// <summary>
    /// True only when the floor rejected something and no remaining candidate has a measured leg;
    /// with no rejects it stays false, even if there are no candidates.
    /// </summary>
    internal bool NothingReachableLeft => Skipped.Count > 0 && !Candidates.Any(c => RouteFunnel.IsMeasuredLeg(c.EndpointMs));
}

/// <summary>
/// Index is a position in the ranked list given to PlanTests.
/// </summary>
internal readonly record struct PlannedTest(int Index, TestSlot Slot);
