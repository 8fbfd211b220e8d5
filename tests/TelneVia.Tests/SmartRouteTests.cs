using TelneVia.Models;
using TelneVia.Services;
using Xunit;
using static TelneVia.Services.GpnService;

namespace TelneVia.Tests;

public class RelayRankingTests
{
    const string Server = "198.51.100.7";

    static RelayInfo Relay(string id, string region, params (string Key, double Ms)[] routes)
    {
        var r = new RelayInfo { Id = id, City = id, Region = region };
        foreach (var (key, ms) in routes) r.Routes[key] = (ms, 0);
        return r;
    }

    static LatencyStats Direct(double medianMs) => new() { Reachable = true, Sent = 8, Received = 8, MedianMs = medianMs };

    [Fact]
    public void MeasuredOnwardLegEarnsItsHeadStartAndSilentRelaysSortLast()
    {
        var measured = Relay("measured", "eu-west", (Server, 30));          // 20 + 30 = 50, measured
        var estimated = Relay("estimated", "eu-west", ("elsewhere", 25));   // 10 + 25 = 35, its own median
        var silent = Relay("silent", "eu-west", (Server, 1));
        var ranked = OrderCandidates(new[] { (silent, -1.0), (estimated, 10.0), (measured, 20.0) }, Server);

        Assert.Equal(new[] { "measured", "estimated", "silent" }, ranked.Select(r => r.Relay.Id));
        Assert.Equal((50.0, PathEvidence.Measured), (ranked[0].EstimateMs, ranked[0].Evidence));
        Assert.Equal(PathEvidence.Unknown, ranked[1].Evidence);
        Assert.False(RouteFunnel.RestsOnEstimate(ranked[0].Evidence));
        Assert.True(RouteFunnel.RestsOnEstimate(ranked[1].Evidence));

        // No legs of its own: ranked on the fleet's typical leg (median of 25 and 30), not on ping alone.
        var key = RankKey(Relay("bare", "eu-west"), 12, Server, FleetPriorSecondLeg(new[] { measured, estimated }));
        Assert.Equal((39.5, PathEvidence.ModelPrior), (key.EstimateMs, key.Evidence));
    }

    [Fact]
    public void EdgeLegAgeDecidesItsEvidence()
    {
        Assert.Equal(PathEvidence.RelayRecent, RouteEdges.EvidenceFor(TimeSpan.FromMinutes(10)));
        Assert.Equal(PathEvidence.RelayAged, RouteEdges.EvidenceFor(TimeSpan.FromHours(2)));
        Assert.Null(RouteEdges.EvidenceFor(TimeSpan.FromHours(7)));
        Assert.Null(RouteEdges.EvidenceFor(TimeSpan.FromMinutes(-5)));
    }

    [Fact]
    public void FunnelSkipsRelaysThatCannotBeatTheDirectPath()
    {
        var far = Relay("far", "eu-west");
        var near = Relay("near", "eu-west");
        var quiet = Relay("quiet", "eu-west");
        var ranked = new List<(RelayInfo, double)> { (far, 100), (near, 40), (quiet, -1) };

        // 100 ms to reach leaves at best 90 ms relayed, more than 15 ms over a 70 ms direct path.
        var f = RouteFunnel.Apply(ranked, Direct(70), bypassesBrain: false);
        Assert.Equal(new[] { near, quiet }, f.Candidates.Select(c => c.Relay));
        Assert.Equal(new[] { far }, f.Skipped.Select(c => c.Relay));
        Assert.False(f.NothingReachableLeft);

        Assert.Empty(RouteFunnel.Apply(ranked, Direct(80), false).Skipped);
        Assert.Empty(RouteFunnel.Apply(ranked, new LatencyStats { Reachable = false }, false).Skipped);
        Assert.Empty(RouteFunnel.Apply(ranked, Direct(10), bypassesBrain: true).Skipped);
        Assert.True(RouteFunnel.Apply(new List<(RelayInfo, double)> { (far, 100), (quiet, -1) }, Direct(20), false).NothingReachableLeft);
    }

    [Fact]
    public void AnEstimatedFrontRunnerSendsTheNextTestToAnotherRegion()
    {
        RankedRelay Row(string id, string region, double ms, PathEvidence ev) => new(Relay(id, region), ms, ms + 20, ev);
        var estimateFirst = new[]
        {
            Row("a", "eu-west", 10, PathEvidence.ModelPrior), Row("b", "eu-west", 12, PathEvidence.Measured),
            Row("c", "us-east", 15, PathEvidence.Measured), Row("d", "us-east", -1, PathEvidence.None),
        };
        var plan = RouteFunnel.PlanTests(estimateFirst, predictedRelayId: null, pinned: false);
        Assert.Equal(new[] { (0, TestSlot.FrontRunner), (2, TestSlot.OtherRegion), (1, TestSlot.NextByRank) },
            plan.Select(p => (p.Index, p.Slot)));

        var measuredFirst = estimateFirst.Select((r, i) => i == 0 ? r with { Evidence = PathEvidence.Measured } : r).ToArray();
        Assert.Equal(new[] { 0, 1, 2 }, RouteFunnel.PlanTests(measuredFirst, null, false).Select(p => p.Index));
        // A prediction goes first without using up a slot; a pin tests only the top relay.
        Assert.Equal(new[] { (2, TestSlot.Predicted), (0, TestSlot.FrontRunner), (1, TestSlot.NextByRank), (3, TestSlot.NextByRank) },
            RouteFunnel.PlanTests(measuredFirst, "c", false).Select(p => (p.Index, p.Slot)));
        Assert.Equal(new[] { new PlannedTest(0, TestSlot.FrontRunner) }, RouteFunnel.PlanTests(estimateFirst, "c", pinned: true));
    }
}

public class RelayTroubleTests
{
    static readonly DateTime Now = DateTime.UtcNow;

    [Fact]
    public void OnlyAShortSessionThroughAnEngagedTunnelIsSuspect()
    {
        Assert.True(RelayTrouble.IsSuspectSession(true, TimeSpan.FromSeconds(40)));
        Assert.False(RelayTrouble.IsSuspectSession(true, TimeSpan.FromMinutes(5)));
        Assert.False(RelayTrouble.IsSuspectSession(false, TimeSpan.FromSeconds(40)));
        Assert.False(RelayTrouble.IsSuspectSession(true, TimeSpan.FromSeconds(-3)));
    }

    [Fact]
    public void AStruckRelayMovesBehindTheOthersForThatGameUntilTheStrikeExpires()
    {
        var trouble = new RelayTrouble();
        var ranked = new List<(string Id, double Ms)> { ("fra", 20), ("ams", 25), ("lon", 30) };
        Assert.Same(ranked, trouble.Reorder(ranked, "game", x => x.Id, Now));

        trouble.Strike("game", "fra", Now.AddHours(-1));
        Assert.Equal(new[] { "fra" }, trouble.AvoidedRelays("game", Now));
        Assert.Equal(new[] { "ams", "lon", "fra" }, trouble.Reorder(ranked, "game", x => x.Id, Now).Select(x => x.Id));
        Assert.Same(ranked, trouble.Reorder(ranked, "other game", x => x.Id, Now));

        // Already last: nothing moves, so the same list comes back.
        var fraLast = new List<(string Id, double Ms)> { ("ams", 25), ("fra", 20) };
        Assert.Same(fraLast, trouble.Reorder(fraLast, "game", x => x.Id, Now));
        Assert.Empty(trouble.AvoidedRelays("game", Now + RelayTrouble.AvoidFor));
    }

    [Fact]
    public void StrikesSurviveSaveAndLoadAndABadFileLoadsEmpty()
    {
        var dir = Path.Combine(Path.GetTempPath(), "tv-trouble-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "gpn", "relay_trouble.json");
        try
        {
            var trouble = new RelayTrouble();
            trouble.Strike("game", "fra", Now);
            trouble.Save(path);
            Assert.Equal(new[] { "fra" }, RelayTrouble.Load(path).AvoidedRelays("game", Now));

            File.WriteAllText(path, "{ not json");
            Assert.Empty(RelayTrouble.Load(path).AvoidedRelays("game", Now));
            Assert.Empty(RelayTrouble.Load(Path.Combine(dir, "missing.json")).AvoidedRelays("game", Now));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }
}

public class EngageEntitlementTests
{
    [Theory]
    //          store  enabled hasGpn(Ultra) freeForPro isPro  engage
    [InlineData(false, true,   true,         false,     false, true)]    // Ultra
    [InlineData(false, true,   false,        true,      true,  true)]    // Pro while free-for-Pro runs
    [InlineData(false, true,   false,        false,     true,  false)]   // Pro without the flag
    [InlineData(false, true,   false,        true,      false, false)]   // free licence
    [InlineData(true,  true,   true,         true,      true,  false)]   // Store edition refuses everything
    [InlineData(false, false,  true,         true,      true,  false)]   // paused server-side
    public void EngageNeedsUltraOrProWithTheFlagAndNeverOnStore(bool store, bool enabled, bool ultra, bool freeForPro, bool pro, bool engage)
    {
        Assert.Equal(engage, EngageEntitled(store, enabled, ultra, freeForPro, pro));
        // Edge legs ride on Ultra alone: the free-for-Pro flag never opens them.
        Assert.Equal(!store && enabled && ultra, RouteEdges.Entitled(store, enabled, ultra));
    }
}

public class ServerEvidenceTests
{
    [Fact]
    public void AQuicFlowOutranksAHeavierGenericFlow()
    {
        var flows = new[]
        {
            new EtwUdpFlowMonitor.MatchFlow("203.0.113.5", 7000, 900_000, MatchGrade: true, Sustained: true),
            new EtwUdpFlowMonitor.MatchFlow("203.0.113.9", ServerEvidence.QuicPort, 50_000, MatchGrade: true, Sustained: true),
        };
        var rec = ServerEvidence.NextMatchRecord(null, flows, null, new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc));
        Assert.Equal("203.0.113.9", rec?.Ip);
    }
}
