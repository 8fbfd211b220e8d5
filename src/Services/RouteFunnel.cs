using System.Text;
using TelneVia.Models;
using TelneVia.Services.Tabs;

namespace TelneVia.Services;

/// <summary>
/// What the ranking layer decides before any tunnel test starts: which relays are worth a tunnel attempt at
/// all, which one goes first, and the order to test when that first attempt comes to nothing. Everything
/// here is a pure function of values the caller already has — nothing in this file pings, connects, or reads
/// the clock.
/// </summary>
internal static class RouteFunnel
{
    /// <summary>
    /// Whether a leg was actually measured. A leg can read 0 ms, so zero counts as measured; negative and
    /// non-finite values don't. No caller may test with `if (leg is > 0)`.
    /// </summary>
    internal static bool IsMeasuredLeg(double ms) => ms >= 0 && double.IsFinite(ms);

    /// <summary>
    /// The most a relay could beat the direct path by, estimated from the leg it shares with it: a share of
    /// that leg, never less than <see cref="TunnelAllowanceMinMs"/>.
    /// </summary>
    internal const double TunnelAllowanceMinMs = 2;
    internal const double TunnelAllowanceFraction = 0.10;

    /// <summary>
    /// The most relays a game start tests before settling, on top of a predicted relay when there is one.
    /// </summary>
    internal const int MaxTunnelTests = 3;

    /// <summary>
    /// The most milliseconds one run may spend on relay tunnel tests before it stops starting new ones,
    /// whatever is left untested.
    /// </summary>
    internal const int TunnelTestBudgetMs = 60_000;

    /// <summary>
    /// Whether a relay can't beat the direct path even with the allowance: the best it could possibly do is
    /// still more than 15 ms slower than the direct median. An unmeasured leg, or a direct path that is
    /// unreachable or unmeasured, is never hopeless.
    /// </summary>
    internal static bool IsHopeless(double clientLegMs, LatencyStats direct)
    {
        // An unmeasured leg falls through as a candidate rather than a reject, so a silent relay
        // is never reported as "too far".
        if (!IsMeasuredLeg(clientLegMs)) return false;
        // The pattern match also handles a null direct, which then counts as unreachable.
        if (direct is not { Reachable: true }) return false;
        if (!IsMeasuredLeg(direct.MedianMs)) return false;
        // Worked example: a 100 ms leg gives a best case of 100 − max(2, 10) = 90 ms, so against a
        // 70 ms direct median it is hopeless (90 > 85), against 80 ms it is not (90 < 95).
        return FastestPossibleRelayedMs(clientLegMs) > direct.MedianMs + 15;
    }

    /// <summary>The best a relay can possibly do: the leg it shares with the direct route, less the share we
    /// allow it (see <see cref="TunnelAllowanceFraction"/>).</summary>
    internal static double FastestPossibleRelayedMs(double clientLegMs)
        => clientLegMs - Math.Max(TunnelAllowanceMinMs, TunnelAllowanceFraction * clientLegMs);

    /// <summary>
    /// <paramref name="ranked"/> with the floor's rejects split out: the candidates to test, in the rank
    /// order the caller put them in, and the rejects nearest to us first.
    ///
    /// With <paramref name="bypassesBrain"/> nothing is rejected and every relay stays a candidate.
    /// </summary>
    internal static FunnelResult Apply(IReadOnlyList<(RelayInfo Relay, double EndpointMs)> ranked, LatencyStats direct, bool bypassesBrain)
    {
        var candidates = new List<(RelayInfo, double)>();
        var skipped = new List<(RelayInfo, double)>();
        // A null ranked list yields two empty lists instead of throwing.
        foreach (var item in ranked ?? Array.Empty<(RelayInfo, double)>())
        {
            if (!bypassesBrain && IsHopeless(item.EndpointMs, direct)) skipped.Add(item);
            else candidates.Add(item);
        }
        // Candidates keep the caller's rank order untouched; only the rejects are re-sorted, by
        // leg ascending, so SkippedLine can name skipped[0] as the nearest.
        return new FunnelResult(candidates, skipped.OrderBy(x => x.Item2).ToList());
    }

    /// <summary>
    /// One log sentence for the rejects <see cref="Apply"/> dropped — names the nearest one's city — or ""
    /// when there are none, so the caller can append it unconditionally.
    /// </summary>
    internal static string SkippedLine(IReadOnlyList<(RelayInfo Relay, double EndpointMs)> skipped, double directMs)
    {
        if (skipped == null || skipped.Count == 0) return "";
        // Relies on the caller passing the list already nearest first, as Apply's Skipped is.
        var nearest = skipped[0];
        return skipped.Count == 1
            ? $"Not testing {nearest.Relay.City}: it's {nearest.EndpointMs:F0} ms just to reach. A route through a relay can't be faster than the trip to it, so it couldn't win against your {directMs:F0} ms direct path."
            : $"Not testing {skipped.Count} relays: even the nearest of them, {nearest.Relay.City}, is {nearest.EndpointMs:F0} ms just " +
              $"to reach. A route through a relay can't be faster than the trip to it, so none of them could win " +
              $"against your {directMs:F0} ms direct path.";
    }

    /// <summary>
    /// The verdict a restore-time refusal logs. <paramref name="nearestCity"/> is printed only in the
    /// <paramref name="pinned"/> wording; <paramref name="nearestMs"/> is the leg to that relay.
    /// </summary>
    internal static string FloorVerdict(double directMs, string nearestCity, double nearestMs, bool pinned)
    {
        if (!pinned)
            return $"Every relay we could reach is farther from you than your server already is (direct {directMs:F0} ms; " +
                   $"the nearest relay is {nearestMs:F0} ms just to reach) — staying direct.";
        return $"Your pinned relay {nearestCity} is farther from you than your server already is (direct {directMs:F0} ms; " +
               $"{nearestCity} is {nearestMs:F0} ms just to reach) — staying direct.";
    }

    /// <summary>
    /// One log sentence for the relays that didn't answer a ping, so the reader knows they weren't tested
    /// rather than tested and lost; null when there are none.
    /// </summary>
    internal static string UnmeasuredLine(IReadOnlyList<(RelayInfo Relay, double EndpointMs)> unmeasured)
    {
        // Returns null here while SkippedLine returns "", so callers must null-check this one
        // before appending.
        if (unmeasured == null || unmeasured.Count == 0) return null;
        return unmeasured.Count == 1
            ? $"{unmeasured[0].Relay.City} didn't answer a ping from this PC, so it wasn't tested either."
            : $"{unmeasured.Count} other relays didn't answer a ping from this PC, so they weren't tested either.";
    }

    /// <summary>
    /// Whether <paramref name="evidence"/> for a relay's trip onward is anything other than a measurement or
    /// a fresh survey reading.
    /// </summary>
    internal static bool RestsOnEstimate(GpnService.PathEvidence evidence)
    {
        return evidence != GpnService.PathEvidence.Measured && evidence != GpnService.PathEvidence.SurveyFresh;
    }

    /// <summary>
    /// Whether another relay tunnel test may start: the first always may, later ones only while the per-run
    /// time budget isn't spent.
    /// </summary>
    internal static bool BudgetAllowsNextTest(int testsStarted, long elapsedMs)
        => testsStarted <= 0 || elapsedMs < TunnelTestBudgetMs;

    /// <summary>
    /// Which relays to tunnel-test and in which order, as indexes into <paramref name="ranked"/>.
    /// </summary>
    internal static List<PlannedTest> PlanTests(IReadOnlyList<RankedRelay> ranked, string predictedRelayId, bool pinned)
    {
        var plan = new List<PlannedTest>();
        if (ranked == null || ranked.Count == 0) return plan;

        // A pinned session tests only the top-ranked relay.
        if (pinned)
        {
            // Index 0 is the pinned relay only if the caller ranks it first; no prediction or
            // region detour is added.
            plan.Add(new PlannedTest(0, TestSlot.FrontRunner));
            return plan;
        }

        int cap;

        // A predicted relay that isn't already first and has a measured leg goes to the front of the line.
        if (!string.IsNullOrEmpty(predictedRelayId))
        {
            int pred = -1;
            for (int i = 0; i < ranked.Count; i++)
            {
                if (ranked[i].Relay?.Id == predictedRelayId)
                {
                    pred = i;
                    break;
                }
            }
            // pred == 0 is left out because the top-ranked relay is already the front runner; an
            // unmeasured leg is left out so a relay that never answered a ping is not pulled
            // forward.
            if (pred > 0 && IsMeasuredLeg(ranked[pred].EndpointMs)) plan.Add(new PlannedTest(pred, TestSlot.Predicted));
        }
        // The predicted slot, when added, does not eat into MaxTunnelTests: with a prediction the
        // cap is 4, without it 3, and never more than ranked.Count.
        cap = Math.Min(MaxTunnelTests + plan.Count, ranked.Count);

        // Linear scan over the plan; the plan holds at most MaxTunnelTests + 1 entries, so this
        // stays cheap.
        bool Untested(int i) => !plan.Any(p => p.Index == i);
        int FirstUntested(Func<int, bool> ok)
        {
            for (int i = 0; i < ranked.Count; i++)
                if (Untested(i) && ok(i)) return i;
            return -1;
        }

        // Never -1 here: ranked is non-empty and the plan holds at most the predicted index, which
        // is greater than 0, so index 0 is always still untested when there is no prediction, and
        // some index is untested otherwise.
        var frontRunner = FirstUntested(_ => true);
        plan.Add(new PlannedTest(frontRunner, TestSlot.FrontRunner));
        // When the front runner's onward path rests on an estimate, the next test goes to a measured relay
        // in a region not yet covered, if there is one.
        var restsOnEstimate = RestsOnEstimate(ranked[frontRunner].Evidence);

        while (plan.Count < cap)
        {
            int next = -1;
            var why = TestSlot.NextByRank;
            if (restsOnEstimate)
            {
                // The other-region detour is tried only once, for the slot straight after the
                // front runner; every later slot falls back to plain rank order.
                restsOnEstimate = false;
                // Regions already covered include the predicted relay's, if one was planned, so
                // the detour never doubles up on a region already in the plan.
                var covered = new HashSet<string>(plan.Select(p => RelayRegion.Group(ranked[p.Index].Relay)), StringComparer.Ordinal);
                next = FirstUntested(i => IsMeasuredLeg(ranked[i].EndpointMs) && !covered.Contains(RelayRegion.Group(ranked[i].Relay)));
                if (next >= 0) why = TestSlot.OtherRegion;
            }
            // When no measured relay sits in an uncovered region, this slot is still filled by
            // rank and is labelled NextByRank, not OtherRegion.
            if (next < 0) next = FirstUntested(_ => true);
            // Only reached when every relay is already planned; cap is at most ranked.Count, so
            // this is a guard rather than the usual exit.
            if (next < 0) break;
            plan.Add(new PlannedTest(next, why));
        }

        return plan;
    }

    /// <summary>
    /// "Route ranking: …" for the log — the ranked candidates best first, capped at <paramref name="maxListed"/>,
    /// followed by the floor rejects; "nothing left to test" when there are no candidates.
    /// </summary>
    internal static string RankingLine(IReadOnlyList<RankedRelay> candidates, IReadOnlyList<RankedRelay> skipped, int maxListed = 6)
    {
        candidates ??= Array.Empty<RankedRelay>();
        skipped ??= Array.Empty<RankedRelay>();
        var sb = new StringBuilder("Route ranking (ms to relay + onward): ");
        if (candidates.Count == 0)
        {
            sb.Append("nothing left to test");
        }
        else
        {
            // Math.Max keeps at least one entry even when maxListed is 0 or negative; the "more"
            // count below still uses the raw maxListed.
            sb.Append(string.Join(", ", candidates.Take(Math.Max(1, maxListed)).Select(RankingEntry)));
            if (candidates.Count > maxListed) sb.Append($", and {candidates.Count - maxListed} more");
        }
        sb.Append('.');
        // Rejects are listed in full, with no cap like the candidates get.
        if (skipped.Count > 0) sb.Append(" Skipped by the floor: ").Append(string.Join(", ", skipped.Select(x => $"{x.Relay.City} {x.EndpointMs:F0}"))).Append('.');
        return sb.ToString();
    }

    /// <summary>One candidate for <see cref="RankingLine"/>: "<city> <relay→server>ms + <onward>ms (<evidence>)".
    /// An unmeasured path ping is printed as "no reply", not as 0 ms — see <see cref="IsMeasuredLeg"/> for why
    /// those two cannot share an encoding.</summary>
    private static string RankingEntry(RankedRelay r)
    {
        // Checked before the body so a negative or non-finite leg never prints as a number.
        if (!IsMeasuredLeg(r.EndpointMs)) return r.Relay.City + " no reply";
        var body = RankingEntryBody(r);
        return r.SurveyNoReply ? body + " — got no echo back when it was asked to measure this server, so it's ranked last" : body;
    }

    private static string RankingEntryBody(RankedRelay r)
    {
        // EstimateMs is the whole route, relay leg plus onward, so onward is recovered by
        // subtraction: EstimateMs 60 with EndpointMs 20 prints "20 + 40".
        var onward = r.EstimateMs - r.EndpointMs;
        if (r.Evidence == GpnService.PathEvidence.SurveyFresh)
            return $"{r.Relay.City} {r.EndpointMs:F0} + {onward:F0} ({RouteSurvey.Label(r.OnwardAge, r.OnwardLossPct, r.LossDemoted, 8)})";
        if (RouteEdges.IsEdges(r.Evidence))
            return $"{r.Relay.City} {r.EndpointMs:F0} + {onward:F0} ({EdgesLabel(r)})";
        return r.Evidence switch
        {
            GpnService.PathEvidence.Measured => $"{r.Relay.City} {r.EndpointMs:F0} + {onward:F0} (measured)",
            GpnService.PathEvidence.None => $"{r.Relay.City} {r.EndpointMs:F0} + ? (onward not known)",
            _ => $"{r.Relay.City} {r.EndpointMs:F0} + ~{onward:F0} (estimate)",
        };
    }

    private static string EdgesLabel(RankedRelay r)
        => RouteEdges.Describe(r.OnwardAge, r.OnwardStat, r.OnwardLossPct);

    /// <summary>
    /// The ranking summary line for the front runner, saying where its onward number came from.
    /// </summary>
    internal static string FrontRunnerLine(RankedRelay b)
    {
        var body = FrontRunnerLineBody(b);
        return b.SurveyNoReply
            ? body.TrimEnd('.') + " (no relay got an echo back when asked to measure this server, so they are ranked on older readings)."
            : body;
    }

    /// <summary>
    /// The front runner's legs, worded by the kind of evidence behind its onward number.
    /// </summary>
    private static string FrontRunnerLineBody(RankedRelay b)
    {
        var onward = b.EstimateMs - b.EndpointMs;
        if (b.Evidence == GpnService.PathEvidence.Measured)
            return $"Route ranking: {b.Relay.City} — {b.EndpointMs:F0} ms to the relay + {onward:F0} ms on to the server.";
        if (b.Evidence == GpnService.PathEvidence.SurveyFresh)
            return $"Route ranking: {b.Relay.City} — {b.EndpointMs:F0} ms to the relay + {onward:F0} ms onward ({RouteSurvey.Label(b.OnwardAge, b.OnwardLossPct, b.LossDemoted, 8)}).";
        if (RouteEdges.IsEdges(b.Evidence))
            return $"Route ranking: {b.Relay.City} — {b.EndpointMs:F0} ms to the relay + {onward:F0} ms onward ({EdgesLabel(b)}).";
        if (b.Evidence == GpnService.PathEvidence.None)
            return $"Route ranking: {b.Relay.City} — {b.EndpointMs:F0} ms to the relay (its onward path to this server isn't measured yet).";
        return $"Route ranking: {b.Relay.City} — {b.EndpointMs:F0} ms to the relay; its onward path to this server isn't measured, so it's ranked on a ~{onward:F0} ms estimate from its other routes.";
    }

    /// <summary>
    /// The test plan as one log line, saying why a relay from another region is in it; null when fewer than
    /// two tests are planned.
    /// </summary>
    internal static string PlanLine(IReadOnlyList<RankedRelay> ranked, IReadOnlyList<PlannedTest> plan)
    {
        if (ranked == null || plan == null || plan.Count < 2) return null;
        // The nullable cast lets FirstOrDefault return null rather than a default struct with a
        // null Relay when no front runner is in the plan.
        var frontRunner = plan.Where(p => p.Slot == TestSlot.FrontRunner).Select(p => (RankedRelay?)ranked[p.Index]).FirstOrDefault();
        var front = frontRunner?.Relay.City ?? "";
        // Only relays placed in the OtherRegion slot carry this reason; other titles print the
        // city alone.
        var why = frontRunner is { } fr && RouteEdges.IsEdges(fr.Evidence)
            ? front + "'s onward path to this server is only the relay's own quick reading"
            : front + "'s onward path to this server isn't measured";
        var titles = plan.Select(p =>
            p.Slot == TestSlot.OtherRegion
                ? ranked[p.Index].Relay.City + " (another region, because " + why + ")"
                : ranked[p.Index].Relay.City);
        return $"Testing up to {plan.Count} relays, stopping at the first that beats your direct path: {string.Join(", then ", titles)}.";
    }

    /// <summary>
    /// One line for relays the per-run testing budget stopped the session from reaching.
    /// </summary>
    internal static string BudgetStopLine(int notTested)
        => notTested == 1
            ? $"Not testing 1 more relay: this run has already spent its {TunnelTestBudgetMs / 1000} seconds on tunnel tests."
            : $"Not testing {notTested} more relays: this run has already spent its {TunnelTestBudgetMs / 1000} seconds on tunnel tests.";
}
