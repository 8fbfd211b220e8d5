/*
 * Tests RouteAnalyzer's DNS pick and health report on hand-built samples, where a latency of -1
 * marks a server or resolver that did not answer. Each report test marks the DNS pick before
 * building the report.
 */
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

/// <summary>The connection tests page's grade and DNS pick, from given samples (no network).</summary>
public class RouteAnalyzerTests
{
    /// <summary>
    /// LatencyMs and P95Ms both take ms, so each sample carries a single figure.
    /// </summary>
    private static ServerPingResult Ping(string region, int ms, double jitter = 0, double loss = 0) =>
        new() { Region = region, LatencyMs = ms, P95Ms = ms, JitterMs = jitter, LossPercent = loss };

    private static DnsTestResult Dns(string name, int ms) => new() { Name = name, LatencyMs = ms };

    [Fact]
    public void DnsBenchmarkRecommendsTheFastestAnsweringResolverAndTheEarlierOnATie()
    {
        var dns = new List<DnsTestResult> { Dns("Cloudflare", -1), Dns("Google", 20), Dns("Quad9", 14), Dns("OpenDNS", 14) };
        // Cloudflare's -1 is skipped. Quad9 and OpenDNS tie at 14 ms, and the earlier one in the
        // list, Quad9, wins.
        Assert.Equal("Quad9", RouteAnalyzer.MarkRecommended(dns)?.Name);
        // Only the winner carries the flag, and the tied resolver stays unmarked.
        Assert.Equal(new[] { "Quad9" }, dns.Where(d => d.IsRecommended).Select(d => d.Name));

        var none = new List<DnsTestResult> { Dns("Cloudflare", -1), Dns("Google", -1) };
        // With no resolver answering there is no pick and nothing is flagged.
        Assert.Null(RouteAnalyzer.MarkRecommended(none));
        Assert.DoesNotContain(none, d => d.IsRecommended);
    }

    [Fact]
    public void HealthGradeScoresTheBestEndpointCoverageAndRecommendedDns()
    {
        // Best: the lower median, then the lower jitter. 35 + 25 + 25 + coverage (int)(2/3 * 7) = 4 + DNS 8.
        var pings = new List<ServerPingResult> { Ping("Tokyo", 18, 4), Ping("Singapore", 18, 1.5), Ping("Frankfurt", -1) };
        var dns = new List<DnsTestResult> { Dns("Google", 30), Dns("Cloudflare", 12) };
        RouteAnalyzer.MarkRecommended(dns);
        var good = RouteAnalyzer.GenerateHealthReport(pings, dns);
        // Singapore beats Tokyo at the same 18 ms by its lower jitter, and Frankfurt's -1 leaves
        // two of three reachable.
        Assert.Equal((97, "A", "Singapore", 2, 3), (good.Score, good.Grade, good.BestRegion, good.ServersReachable, good.ServersTotal));
        Assert.Equal(("Cloudflare", 12), (good.DnsProvider, good.DnsLatencyMs));
        Assert.Equal(2, good.Tips.Count);   // some regions unreachable; already in good shape

        // 24 (45 ms) + 6 (jitter 12) + 4 (loss 3 %) + 7 (all answered) + 3 (DNS 50 ms) = 44.
        var dnsSlow = new List<DnsTestResult> { Dns("Google", 50) };
        RouteAnalyzer.MarkRecommended(dnsSlow);
        var weak = RouteAnalyzer.GenerateHealthReport(new List<ServerPingResult> { Ping("Mumbai", 45, 12, 3) }, dnsSlow);
        Assert.Equal((44, "D"), (weak.Score, weak.Grade));
        Assert.Equal(3, weak.Tips.Count);   // loss, jitter, slow DNS
    }

    [Fact]
    public void NothingAnsweredScoresZeroWithNoBestEndpoint()
    {
        var dns = new List<DnsTestResult> { Dns("Google", -1) };
        RouteAnalyzer.MarkRecommended(dns);
        var r = RouteAnalyzer.GenerateHealthReport(new List<ServerPingResult> { Ping("Tokyo", -1), Ping("Seoul", -1) }, dns);
        // With nothing answering, the score is 0 and the grade F, and both the best ping and the
        // DNS latency stay at -1.
        Assert.Equal((0, "F", -1, 0, -1), (r.Score, r.Grade, r.BestPingMs, r.ServersReachable, r.DnsLatencyMs));
        Assert.Contains(r.Tips, t => t.StartsWith("Some regions are unreachable"));
    }
}
