using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TelneVia.Services;

namespace TelneVia.Services;

public class RouteAnalyzer
{
    /// <summary>The endpoints the NetworkPanel latency map pings (shared so every caller & the UI agree; the last entry is a public DNS resolver).</summary>
    public static readonly (string Region, string Host, string Category)[] GameServers = new[]
    {
        ("India — Mumbai",      "ec2.ap-south-1.amazonaws.com",     "Region"),
        ("Singapore",           "ec2.ap-southeast-1.amazonaws.com", "Region"),
        ("Japan — Tokyo",       "ec2.ap-northeast-1.amazonaws.com", "Region"),
        ("South Korea — Seoul", "ec2.ap-northeast-2.amazonaws.com", "Region"),
        ("Bahrain — Middle East","ec2.me-south-1.amazonaws.com",    "Region"),
        ("Germany — Frankfurt", "ec2.eu-central-1.amazonaws.com",   "Region"),
        ("US East — Virginia",  "ec2.us-east-1.amazonaws.com",      "Region"),
        ("Cloudflare",          "1.1.1.1",                          "CDN"),
        ("Google",              "8.8.8.8",                          "CDN"),
    };

    /// <summary>The public resolvers the DNS benchmark times.</summary>
    public static readonly DnsTestResult[] DnsServers = new[]
    {
        new DnsTestResult { Name = "Cloudflare",    PrimaryIp = "1.1.1.1",        SecondaryIp = "1.0.0.1" },
        new DnsTestResult { Name = "Google",        PrimaryIp = "8.8.8.8",        SecondaryIp = "8.8.4.4" },
        new DnsTestResult { Name = "Quad9",         PrimaryIp = "9.9.9.9",        SecondaryIp = "149.112.112.112" },
        new DnsTestResult { Name = "OpenDNS",       PrimaryIp = "208.67.222.222", SecondaryIp = "208.67.220.220" },
        new DnsTestResult { Name = "Comodo Secure", PrimaryIp = "8.26.56.26",     SecondaryIp = "8.20.247.20" },
        new DnsTestResult { Name = "AdGuard",       PrimaryIp = "94.140.14.14",   SecondaryIp = "94.140.15.15" },
        new DnsTestResult { Name = "CleanBrowsing", PrimaryIp = "185.228.168.9",  SecondaryIp = "185.228.169.9" },
    };

    public event Action<string>? OnLog;
    private void Log(string msg) => OnLog?.Invoke(msg);

    /// <summary>How many probes each endpoint gets. 8 gives the median enough data to absorb a
    /// retransmit, and we keep every raw RTT (the old 4-probe mean folded one lost probe into the
    /// headline as a 5-second hang, and discarded the rest). Public so the UI sizes its patience
    /// from the same number instead of hard-coding a second copy that can drift.</summary>
    public const int RegionProbeCount = 8;

    /// <summary>The smallest added delay (ms) at a backbone/transit hop that counts as a bottleneck a relay could route around.</summary>
    internal const double FixableJumpMs = 25;

    /// <summary>At most 3 endpoints probe at once. The Cloudflare/Google bursts are the ones ISP
    /// gateways rate-limit, and rate-limited probes come back as false timeouts.</summary>
    private const int RegionProbeGate = 3;

    public async Task<List<ServerPingResult>> PingAllServersAsync(Action<ServerPingResult>? onResult = null, CancellationToken ct = default)
    {
        Log("Measuring regional latency (median RTT, jitter & loss)...");
        var results = new List<ServerPingResult>();

        // Decide how each host will be probed BEFORE the first measured probe, in parallel: a host
        // that drops ICMP mid-run would otherwise come back as a loss-100% "Timeout" (and a fake
        // empty bar in the map) while every other one is being measured the same way.
        var methods = new ProbeMethod[GameServers.Length];
        // The gate caps detection at RegionProbeGate concurrent probes. It is disposed only after
        // WhenAll finishes, so no task can still be waiting on it.
        using (var gate = new SemaphoreSlim(RegionProbeGate))
            await Task.WhenAll(GameServers.Select(async (g, j) =>
            {
                // A cancelled run skips detection and leaves Auto. The measuring loop below checks
                // the same token before any probe is sent.
                if (ct.IsCancellationRequested) { methods[j] = ProbeMethod.Auto; return; }
                await gate.WaitAsync();
                // Detection runs before any measured probe. That keeps every endpoint's method
                // fixed for the whole scan, so ICMP and TCP results are never mixed for one host.
                try { methods[j] = await DetectProbeMethodAsync(g.Host); }
                finally { gate.Release(); }
            }));
        int blocked = methods.Count(m => m == ProbeMethod.TcpConnect);
        if (blocked > 0)
            Log($"  {blocked}/{methods.Length} endpoints block ICMP — those are measured by TCP-connect (labelled \"tcp\"; a connect time is NOT an ICMP RTT).");

        for (int i = 0; i < GameServers.Length; i++)
        {
            if (ct.IsCancellationRequested) { Log("Latency scan cancelled."); break; }

            var (region, host, category) = GameServers[i];
            var result = new ServerPingResult { Region = region, Host = host, Category = category };

            try
            {
                var stats = await NetMeasure.ProbeAsync(host, count: RegionProbeCount, timeoutMs: 1500, intervalMs: 20, tcpFallbackPort: 443, method: methods[i]);
                if (stats.Reachable)
                {
                    // The median, not the mean, becomes LatencyMs, so one retransmit or slow probe
                    // does not move the headline number.
                    result.LatencyMs = (int)Math.Round(stats.MedianMs);
                    result.P95Ms = (int)Math.Round(stats.P95Ms);
                    result.JitterMs = Math.Round(stats.JitterMs, 1);
                    result.LossPercent = Math.Round(stats.LossPercent, 1);
                    result.TcpFallback = stats.TcpFallback;
                    result.Quality = stats.Quality;
                }
                else result.Quality = "Timeout";
            }
            catch { result.Quality = "Timeout"; }

            results.Add(result);
            onResult?.Invoke(result);
            // LatencyMs > 0 is the reachable marker here and elsewhere. A timed-out endpoint keeps
            // 0, and 0 is shown as "timeout".
            Log($"  {region,-22} {(result.LatencyMs > 0 ? $"{result.LatencyMs}ms" : "timeout"),-8} p95 {(result.P95Ms > 0 ? $"{result.P95Ms}ms" : "—"),-7} jit {result.JitterMs}ms loss {result.LossPercent}% [{result.Quality}]");
        }

        // Mark best (lowest median, ties broken by stability)
        var best = results.Where(r => r.LatencyMs > 0)
                          .OrderBy(r => r.LatencyMs).ThenBy(r => r.JitterMs).FirstOrDefault();
        // If nothing was reachable, no endpoint is marked best.
        if (best != null) best.IsBest = true;

        if (!ct.IsCancellationRequested)
            Log($"Latency scan complete: {results.Count(r => r.LatencyMs > 0)}/{results.Count} regions reachable");
        return results;
    }

    /// <summary>One up-front probe of a host to pick how it will be measured. A host that answers
    /// ICMP is measured by ICMP; a host that doesn't is measured by TCP-connect. Mixing those
    /// within one probe run would label a routing wall as slow-but-low-loss — that is how a
    /// blocked host used to come out as a 100%-loss "Timeout" next to measured ones.</summary>
    private static async Task<ProbeMethod> DetectProbeMethodAsync(string host)
    {
        try
        {
            var p = await NetMeasure.ProbeAsync(host, count: 4, timeoutMs: 700, intervalMs: 20,
                                                tcpFallbackPort: 0, method: ProbeMethod.Icmp);
            // Any reply to the 4 ICMP probes picks ICMP. Only a host that answered none of them is
            // measured by TCP-connect.
            return p.Reachable ? ProbeMethod.Icmp : ProbeMethod.TcpConnect;
        }
        catch { return ProbeMethod.Auto; }
    }

    /// <summary>Probe a single endpoint (e.g. the actual matched game server) with the robust median path.</summary>
    public Task<LatencyStats> ProbeEndpointAsync(string host)
        => NetMeasure.ProbeAsync(host, count: 25, timeoutMs: 1500, intervalMs: 40, tcpFallbackPort: 443);

    /// <summary>Capture a timestamped network snapshot (median RTT+jitter+loss to a reference, and DNS time) for before/after comparison.</summary>
    public async Task<NetworkSnapshot> CaptureSnapshotAsync(string referenceHost = "1.1.1.1")
    {
        var path = await NetMeasure.ProbeAsync(referenceHost, count: 20, timeoutMs: 1500, intervalMs: 35, tcpFallbackPort: 443);
        int dns = await NetMeasure.DnsQueryMedianMs(referenceHost, "google.com", tries: 4, timeoutMs: 1500);
        return new NetworkSnapshot
        {
            Timestamp = LocalStamp.Now("yyyy-MM-dd HH:mm:ss"),
            RefMedianMs = (int)Math.Round(path.MedianMs),
            RefP95Ms = (int)Math.Round(path.P95Ms),
            RefJitterMs = Math.Round(path.JitterMs, 1),
            RefLossPercent = Math.Round(path.LossPercent, 1),
            DnsMs = dns
        };
    }

    /// <summary>Detect the game server the emulator/game client is connected to right now,
    /// reverse-DNS it, and probe it; the cancel is checked between the stages
    /// (connection scan, reverse DNS, probe) so leaving the tab mid-detect drops it instead of
    /// logging a result nobody is waiting for. The probe itself finishes atomically — it is one
    /// batch, fast enough that stopping inside it buys nothing.</summary>
    public async Task<GameServerInfo> DetectAndProbeGameServerAsync(CancellationToken ct = default)
    {
        var pids = CollectGamePids();
        // With no candidate PIDs, the connection scan is skipped entirely.
        var server = pids.Count > 0 ? ConnectionInspector.GuessGameServer(pids) : null;
        if (server == null)
        {
            Log("No connected game server found — start a game/match, then re-run.");
            return new GameServerInfo { Detected = false };
        }
        // Cancellation is checked only after the connection scan, so a cancel during that scan
        // still returns "not detected" without a reverse lookup or probe.
        if (ct.IsCancellationRequested) return new GameServerInfo { Detected = false };

        Log($"Connected game server: {server.Ip}:{server.Port} — probing real RTT/jitter/loss...");
        var info = new GameServerInfo { Detected = true, Ip = server.Ip, Port = server.Port };

        // Not every server IP has a PTR record. On failure Host stays unset and the probe still
        // runs.
        try { var entry = await Dns.GetHostEntryAsync(server.Ip); info.Host = entry.HostName; }
        catch { /* no PTR record */ }
        // Cancelled after the reverse lookup, the partial info is returned with Detected true but
        // no Stats.
        if (ct.IsCancellationRequested) return info;

        info.Stats = await ProbeEndpointAsync(server.Ip);
        if (info.Stats != null)
            Log($"  {server.Ip}: median {info.Stats.MedianMs:F0}ms · p95 {info.Stats.P95Ms:F0}ms · jitter {info.Stats.JitterMs:F1}ms · loss {info.Stats.LossPercent:F1}%");
        return info;
    }

    // ─────────────────────────── Traceroute ───────────────────────────

    /// <summary>
    /// ICMP traceroute to <paramref name="host"/>. Each TTL disables fragmentation,
    /// reads RTT and final address from SendPingAsync's reply.
    /// </summary>
    public async Task<TraceResult> TracerouteAsync(string host, int maxHops = 30, int probesPerHop = 3,
                                                   Action<TraceHop>? onHop = null, CancellationToken ct = default)
    {
        var result = new TraceResult();
        var target = await NetMeasure.ResolveAsync(host);
        if (target == null) { Log("Traceroute: cannot resolve " + host); return result; }

        Log($"Tracing route to {host} ({target})...");
        // 32 bytes is the length of the Windows ping.exe echo request. A bigger probe can travel
        // as several IPv4 fragments, which some gateways rate-limit or drop.
        // One shared instance: new Ping()-per-probe leaks.
        var buffer = new byte[32];
        using var ping = new Ping();

        int silentRun = 0;
        for (int ttl = 1; ttl <= maxHops; ttl++)
        {
            if (ct.IsCancellationRequested) { Log("Traceroute cancelled."); break; }

            var hop = new TraceHop { Hop = ttl };
            var opts = new PingOptions(ttl, dontFragment: true);

            var rtts = new List<double>();
            IPAddress? hopAddr = null;
            int got = 0;
            for (int p = 0; p < probesPerHop; p++)
            {
                if (ct.IsCancellationRequested) break;
                try
                {
                    // Either a normal reply from the target, or TtlExpired from an intermediate
                    // hop (address taken from the reply itself).
                    var clock = Stopwatch.StartNew();
                    var reply = await ping.SendPingAsync(target, TimeSpan.FromMilliseconds(1500), buffer, opts, ct);
                    clock.Stop();
                    if (reply.Status == IPStatus.TtlExpired || reply.Status == IPStatus.Success)
                    {
                        hopAddr ??= reply.Address;
                        // For a TtlExpired reply the stopwatch's wall time is recorded, while a
                        // Success reply uses the reply's own RoundtripTime. The stopwatch spans
                        // the whole SendPingAsync await, so it also includes local scheduling
                        // time.
                        rtts.Add(reply.Status == IPStatus.TtlExpired ? clock.Elapsed.TotalMilliseconds : reply.RoundtripTime);
                        got++;
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { /* Silent hop — next probe */ }
            }

            // A cancel in the middle of a hop leaves that hop partly probed. The loop breaks
            // before the hop is added, so no row shows a loss inflated by probes that were never
            // sent.
            if (ct.IsCancellationRequested) { Log("Traceroute cancelled."); break; }
            // Loss is rounded to a whole percent of this hop's probes. For example, 1 of 3 replies
            // lost gives 33, and 2 lost gives 67.
            hop.LossPercent = Math.Round(100.0 * (probesPerHop - got) / probesPerHop, 0);

            // A reply carrying IPAddress.Any has no usable hop address, so it is treated like a
            // silent hop: the row has no Ip or RTT.
            if (hopAddr != null && !hopAddr.Equals(IPAddress.Any))
            {
                hop.Ip = hopAddr.ToString();
                // A hop's "RTT" is the time to its ICMP reply. ICMP is rate-limited and deprioritised
                // by routers, so a single hop easily reports a slow reply while every packet through
                // it arrived at a normal time. Go with the middle of the sorted replies
                // (n=3 is the median, n=1 is that one reply).
                if (rtts.Count > 0) hop.RttMs = HopRttFromReplies(rtts);

                // Reverse DNS capped at 700 ms: a PTR lookup that hangs is abandoned, not awaited.
                // Keep the same Task instance and check its status before reading its Result.
                try
                {
                    var ptr = Dns.GetHostEntryAsync(hopAddr);
                    // WhenAny only races the lookup against 700 ms and never cancels it. A lookup
                    // that loses the race keeps running in the background and its result is
                    // ignored. Result is read only after RanToCompletion, so a faulted lookup
                    // never throws here.
                    if (await Task.WhenAny(ptr, Task.Delay(700)) == ptr
                        && ptr.Status == TaskStatus.RanToCompletion) hop.Host = ptr.Result.HostName;
                }
                catch { }
            }

            result.Hops.Add(hop);
            onHop?.Invoke(hop);
            Log($"  {ttl,2}  {hop.Ip,-16} {(hop.RttMs >= 0 ? $"{hop.RttMs:F0}ms" : "*"),-7} loss {hop.LossPercent}%  {hop.Host}");

            // The trace stops at the first hop whose address equals the resolved target. This hop
            // is still added and reported before the break.
            if (hopAddr != null && hopAddr.Equals(target)) { result.ReachedTarget = true; break; }

            // Four dark hops in a row means the rest of the path is ICMP-filtered — stop and say so.
            silentRun = got == 0 ? silentRun + 1 : 0;
            if (silentRun >= 4)
            {
                Log("  Stopping: 4 consecutive hops blocked ICMP — the path is filtered past here.");
                break;
            }
        }

        ClassifyAndFindBottleneck(result);
        if (result.Bottleneck != null)
            Log($"Bottleneck: hop {result.Bottleneck.Hop} ({result.BottleneckSegment}) adds ~{result.BottleneckAddedMs:F0} ms");
        return result;
    }

    /// <summary>The lower median of a hop's reply times; -1 when no reply came back.</summary>
    internal static double HopRttFromReplies(IReadOnlyList<double> rtts)
    {
        if (rtts.Count == 0) return -1;
        var sorted = rtts.OrderBy(x => x).ToList();
        // Index (n-1)/2 gives the lower of the two middle values when n is even. For example, [10,
        // 12, 30, 40] gives 12, and [8, 9, 50] gives 9. One slow ICMP reply therefore never
        // becomes the hop's RTT unless it is the only reply.
        return sorted[(sorted.Count - 1) / 2];
    }

    /// <summary>For each hop, the lowest RTT seen at that hop or any later one. A hop slower than a
    /// later hop only delayed its own ICMP reply, so it can't be where the delay is added.</summary>
    internal static double[] PersistentFloors(IReadOnlyList<TraceHop> hops)
    {
        var floors = new double[hops.Count];
        double floor = double.MaxValue;
        // This scans backwards so each slot holds the minimum of itself and every later measured
        // hop. For example, RTTs [5, 40, 12, -1, 15] give floors [5, 12, 12, 15, 15]. An
        // unmeasured hop (-1) inherits the floor of the hops after it. Trailing unmeasured hops
        // keep double.MaxValue.
        for (int i = hops.Count - 1; i >= 0; i--)
        {
            // A -1 RTT (no reply) is skipped, so a silent hop never lowers the floor.
            if (hops[i].RttMs >= 0) floor = Math.Min(floor, hops[i].RttMs);
            floors[i] = floor;
        }
        return floors;
    }

    internal static void ClassifyAndFindBottleneck(TraceResult r)
    {
        var hops  = r.Hops;
        // Floors are computed once over all hops, from the first to the last, before the jumps are
        // scored.
        var flr   = PersistentFloors(hops);   // a hop ABOVE the final floor is one that always blackholes ICMP (can't be the bottleneck)
        double prev = 0, worstJump = 0;
        TraceHop? worstHop = null; bool measuredSeen = false;

        for (int i = 0; i < hops.Count; i++)
        {
            var h = hops[i];
            bool isLocal = IsPrivate(h.Ip);
            // Segments are assigned by position: the first three hops are Local/ISP and hops 4–8
            // are ISP backbone. The rest are transit unless the address is private, which always
            // wins. EvaluateGpn matches on the words "backbone" and "transit", so renaming these
            // labels changes which bottlenecks it can offer a relay for.
            h.Segment = isLocal ? "Local" :
                        i <= 2   ? "Local/ISP" :
                        i <= 7   ? "ISP backbone" : "Internet transit";

            // The last hop is relabelled only when the trace actually reached the target. A trace
            // that stopped early keeps the positional label on its last hop.
            if (r.ReachedTarget && i == hops.Count - 1) h.Segment = "Destination";

            if (h.RttMs >= 0)
            {
                // The first measured hop has no earlier baseline. Its floor is never scored as a
                // jump, so the local gateway cannot become the bottleneck just by being first.
                if (measuredSeen)
                {
                    // The jump is measured floor to floor, not raw RTT to raw RTT. With floors [5,
                    // 12, 12, 15] the measured jumps are 7, 0 and 3. A hop whose own ICMP reply
                    // was slow but whose later hops were fast adds nothing.
                    double jump = flr[i] - prev;
                    if (jump > worstJump) { worstJump = jump; worstHop = h; }
                }
                // Track the floor at this hop (non-decreasing) so the next measured hop
                // measures its jump against a real, monotonic baseline.
                prev = flr[i]; measuredSeen = true;
            }
        }

        if (worstHop != null)
        {
            worstHop.IsBottleneck = true;
            r.Bottleneck = worstHop;
            r.BottleneckSegment = worstHop.Segment;
            r.BottleneckAddedMs = Math.Round(worstJump, 0);
        }
    }

    private static bool IsPrivate(string ip)
    {
        if (!System.Net.IPAddress.TryParse(ip, out var a)) return false;
        var b = a.GetAddressBytes();
        // Only IPv4 ranges are checked. An IPv6 hop is never Local and gets a positional segment.
        if (b.Length != 4) return false;
        // The ranges are 10/8, 127/8, 172.16–172.31, 192.168/16 and 169.254/16 link-local.
        return b[0] == 10 || b[0] == 127 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }

    // ─────────────────────────── PIDs ───────────────────────────

    private static HashSet<int> CollectGamePids()
    {
        var pids = new HashSet<int>();
        try
        {
            // Guardian may not be ready when this runs. Any failure there falls through to the
            // process-name scan.
            var g = MainWindow.Guardian;
            if (g.LastEmulatorPid > 0) pids.Add(g.LastEmulatorPid);
            if (g.LastGamePid > 0) pids.Add(g.LastGamePid);
        }
        catch { }
        // Each name is looked up on its own, so one failing lookup does not stop the rest.
        foreach (var name in new[] { "AndroidEmulatorEn", "AndroidEmulator", "HD-Player", "dnplayer", "Nox", "MEmu", "MuMuPlayer" })
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(name))
                    try { pids.Add(p.Id); } finally { p.Dispose(); }
            }
            catch { }
        }
        return pids;
    }

    // ─────────────────────────── DNS benchmark ───────────────────────────

    public async Task<List<DnsTestResult>> BenchmarkDnsAsync(Action<DnsTestResult>? onResult = null, CancellationToken ct = default)
    {
        Log("Benchmarking DNS resolvers (real A-record query time)...");
        var results = new List<DnsTestResult>();

        foreach (var template in DnsServers)
        {
            if (ct.IsCancellationRequested) { Log("DNS benchmark cancelled."); break; }

            var dns = new DnsTestResult { Name = template.Name, PrimaryIp = template.PrimaryIp, SecondaryIp = template.SecondaryIp };
            try
            {
                // Median of 4 raw A queries.
                dns.LatencyMs = await NetMeasure.DnsQueryMedianMs(dns.PrimaryIp, "google.com", tries: 4, timeoutMs: 1500);
            }
            catch { dns.LatencyMs = -1; }

            results.Add(dns);
            onResult?.Invoke(dns);
            Log($"  {dns.Name,-16} ({dns.PrimaryIp}): {(dns.LatencyMs >= 0 ? $"{dns.LatencyMs} ms" : "Timeout")}");
        }

        var fastest = MarkRecommended(results);
        if (fastest != null) Log($"  Recommended: {fastest.Name} ({fastest.PrimaryIp}) — {fastest.LatencyMs} ms");
        return results;
    }

    /// <summary>Marks the fastest resolver that answered as recommended; null when none answered.</summary>
    internal static DnsTestResult? MarkRecommended(List<DnsTestResult> results)
    {
        // Ties keep the DnsServers order, since OrderBy is stable, so the earlier resolver in the
        // list wins.
        var fastest = results.Where(d => d.LatencyMs >= 0).OrderBy(d => d.LatencyMs).FirstOrDefault();
        if (fastest != null) fastest.IsRecommended = true;
        return fastest;
    }

    // VPN recommendations are no longer produced; this always returns an empty list.
    public static List<VpnRecommendation> GetVpnRecommendations(List<ServerPingResult> pingResults)
        => new List<VpnRecommendation>();

    /// <summary>True when the trace reached its target, every hop was timed, and the lowest floor on
    /// the path is under the fixable-jump bar — so the delay was added along the path.</summary>
    internal static bool TraceSawDelayAdded(TraceResult? t)
    {
        // This requires that every hop was timed. One silent hop would make the floors bridge
        // across a gap, and the build-up could not be shown.
        if (t != null && t.ReachedTarget && t.Hops.Count > 0 && t.Hops.All(h => h.RttMs >= 0))
            return PersistentFloors(t.Hops)[0] < FixableJumpMs;
        return false;
    }

    /// <summary>
    /// The GPN (Smart Route) offer needs BOTH a backbone/transit delay bump the relay can route
    /// around AND a line with real loss/jitter or high ping — a steady-line bottleneck gets a
    /// measure-first relabel.
    /// </summary>
    public static GpnVerdict EvaluateGpn(TraceResult? trace, NetworkHealthReport health)
    {
        // Both conditions are required: the bottleneck must sit in a backbone or transit segment
        // and add at least FixableJumpMs (25 ms). A Local or Destination bottleneck never
        // qualifies, however large it is.
        bool backboneBottleneck = trace?.Bottleneck != null
            && (trace.BottleneckSegment.Contains("backbone") || trace.BottleneckSegment.Contains("transit"))
            && trace.BottleneckAddedMs >= FixableJumpMs;
        // The thresholds are loss above 1.5%, jitter above 12 ms, and best median above 120 ms.
        // They read the best endpoint in the health report, not the traced host.
        bool unstableLine = health.BestLossPercent > 1.5 || health.BestJitterMs > 12;
        // RTT floor for the high-ping branches.
        bool highPing = health.BestPingMs > 120;

        // The order matters. Each branch assumes the earlier ones failed. For example, the
        // unstable-line branch runs only when no backbone bottleneck was found, and the high-ping
        // branches only when the line is also steady.
        if (backboneBottleneck && (unstableLine || highPing))
        {
            return new GpnVerdict
            {
                Recommend = true,
                Headline = "This is the kind of path Smart Route can test — it's built in.",
                Detail = $"Your route adds ~{trace!.BottleneckAddedMs:F0} ms at the {trace.BottleneckSegment} " +
                         $"(hop {trace.Bottleneck!.Hop}), with {health.BestLossPercent:F1}% loss / " +
                         $"{health.BestJitterMs:F0} ms jitter. A relay can sometimes route around a bad ISP/transit path. " +
                         "Smart Route measures your direct path against relay paths to the live game server and engages one " +
                         "ONLY if it measurably wins — if nothing beats your route it says so and stays direct. " +
                         "Measuring is free on this machine right now; only engaging a relay needs Ultra.",
                Evidence = $"+{trace.BottleneckAddedMs:F0} ms at {trace.BottleneckSegment}",
                OfferSmartRoute = true,
                ActionLabel = "Measure it in Smart Route (free)"
            };
        }

        if (backboneBottleneck)
        {
            return new GpnVerdict
            {
                Recommend = false,
                Headline = "There's a slow hop, but your line is steady.",
                Detail = $"Your route adds ~{trace!.BottleneckAddedMs:F0} ms at the {trace.BottleneckSegment} " +
                         $"(hop {trace.Bottleneck!.Hop}), with low loss and jitter. Smart Route can measure a relay path against it and stays direct unless one measurably wins.",
                Evidence = $"+{trace.BottleneckAddedMs:F0} ms at {trace.BottleneckSegment}",
                OfferSmartRoute = true,
                ActionLabel = "Measure it in Smart Route (free)"
            };
        }

        if (unstableLine)
        {
            return new GpnVerdict
            {
                Recommend = false,
                Headline = "Your connection is unsteady, but not at a hop a relay can skip.",
                Detail = $"{health.BestLossPercent:F1}% loss / {health.BestJitterMs:F0} ms jitter with no backbone or transit bottleneck: " +
                         "the cause is usually on your side of the ISP (Wi-Fi, the router, or the access line), which a relay cannot route around.",
                Evidence = ""
            };
        }

        // This branch needs a complete trace showing the delay built up from a low first floor.
        // Otherwise the next branch explains why the trace could not place the delay.
        if (highPing && TraceSawDelayAdded(trace))
        {
            return new GpnVerdict
            {
                Recommend = false,
                Headline = "Your ping is high but steady, with no single hop to blame.",
                Detail = $"Your nearest test endpoint answered in {health.BestPingMs:F0} ms with " +
                         $"{health.BestLossPercent:F1}% loss / {health.BestJitterMs:F0} ms jitter, " +
                         $"and the trace found no backbone or transit hop adding a large delay. " +
                         "A steady line with high ping usually means distance to the servers. " +
                         "A relay adds a hop; it cannot shorten the distance.",
                Evidence = ""
            };
        }

        if (highPing)
        {
            return new GpnVerdict
            {
                Recommend = false,
                Headline = "Your ping is high but steady.",
                Detail = $"Your nearest test endpoint answered in {health.BestPingMs:F0} ms with " +
                         $"{health.BestLossPercent:F1}% loss / {health.BestJitterMs:F0} ms jitter. " +
                         (trace == null ? "No route trace ran, so it could not show where that delay is added."
                          : !trace.ReachedTarget ? "The route trace stopped before reaching its target, so it could not show where that delay is added."
                          : "The route trace did not see that delay build up hop by hop, so it could not show where it is added."),
                Evidence = ""
            };
        }

        return new GpnVerdict
        {
            Recommend = false,
            Headline = "Your route is already good — a GPN would only add latency.",
            Detail = "No fixable backbone/transit bottleneck was found and your jitter/loss are low. A GPN adds an extra hop and almost always INCREASES ping here.",
            Evidence = ""
        };
    }

    // ─────────────────────────── Network health ───────────────────────────

    public static NetworkHealthReport GenerateHealthReport(List<ServerPingResult> pings, List<DnsTestResult> dns)
    {
        var report = new NetworkHealthReport();
        // Reachability uses the same LatencyMs > 0 marker as the scan, so TCP-fallback endpoints
        // count as reachable.
        var reachable = pings.Where(p => p.LatencyMs > 0).ToList();

        report.ServersReachable = reachable.Count;
        report.ServersTotal = pings.Count;

        var best = reachable.OrderBy(p => p.LatencyMs).ThenBy(p => p.JitterMs).FirstOrDefault();
        if (best != null)
        {
            report.BestPingMs = best.LatencyMs;
            report.BestP95Ms = best.P95Ms;
            report.BestJitterMs = best.JitterMs;
            report.BestLossPercent = best.LossPercent;
            report.BestRegion = best.Region;
        }

        var primary = dns.FirstOrDefault(d => d.IsRecommended);
        if (primary != null) { report.DnsLatencyMs = primary.LatencyMs; report.DnsProvider = primary.Name; }

        // The maximum score is 35 for ping, 25 for jitter, 25 for loss, 7 for coverage and 8 for
        // DNS, which totals 100. Grade A needs 85.
        int score = 0;
        if (report.BestPingMs > 0)
        {
            if      (report.BestPingMs <= 20)  score += 35;
            else if (report.BestPingMs <= 40)  score += 30;
            else if (report.BestPingMs <= 60)  score += 24;
            else if (report.BestPingMs <= 100) score += 16;
            else if (report.BestPingMs <= 150) score += 9;
            else score += 4;
        }
        if (best != null)
        {
            double j = report.BestJitterMs;
            if      (j <= 2)  score += 25;
            else if (j <= 5)  score += 20;
            else if (j <= 10) score += 13;
            else if (j <= 20) score += 6;
            else score += 2;
        }
        // Loss above 5% adds nothing. Every other band adds something, so loss is the only
        // category that can score zero when a best endpoint exists.
        if (best != null)
        {
            double l = report.BestLossPercent;
            if      (l <= 0.2) score += 25;
            else if (l <= 1)   score += 18;
            else if (l <= 2)   score += 10;
            else if (l <= 5)   score += 4;
        }
        double coverage = pings.Count > 0 ? (double)reachable.Count / pings.Count : 0;
        // Coverage is truncated, not rounded. For example, 7 of 9 reachable gives 5.44, so 5
        // points are added, and all 9 give 7.
        score += (int)(coverage * 7);
        // DNS points are added only for a non-negative time, so a resolver recorded as -1 (failed)
        // adds none.
        if (report.DnsLatencyMs >= 0)
        {
            if      (report.DnsLatencyMs <= 15) score += 8;
            else if (report.DnsLatencyMs <= 30) score += 6;
            else if (report.DnsLatencyMs <= 60) score += 3;
            else score += 1;
        }

        report.Score = score;
        report.Grade = score >= 85 ? "A" : score >= 70 ? "B" : score >= 50 ? "C" : score >= 30 ? "D" : "F";
        report.Summary = report.Grade switch
        {
            "A" => "Excellent network for gaming. Low latency and stable connection.",
            "B" => "Good network. Suitable for most games with occasional minor lag.",
            "C" => "Average network. You may experience lag in fast-paced games.",
            "D" => "Below average. High latency may cause noticeable lag in games.",
            _   => "Poor connection. Gaming will likely have significant lag issues."
        };

        if (report.BestLossPercent > 2) report.Tips.Add($"Packet loss is high ({report.BestLossPercent:F1}%). Use a wired connection and run the bufferbloat test — loss usually means an overloaded link or bad Wi-Fi.");
        if (report.BestJitterMs > 10)   report.Tips.Add($"Jitter is high ({report.BestJitterMs:F0} ms). Inconsistent latency causes rubber-banding; check Wi-Fi interference or run the bufferbloat / latency-under-load test.");
        if (report.BestPingMs > 100)    report.Tips.Add("Median latency is high — mostly distance/physics. Run the route trace to see if a specific hop (ISP/transit) is adding it.");
        if (report.DnsLatencyMs > 40)   report.Tips.Add("Your DNS resolver is slow. Apply a faster one below — note this speeds up loading/matchmaking, it does NOT lower in-game ping.");
        // The tip fires when fewer than 70% of endpoints answered. For example, with 9 endpoints
        // that means 6 or fewer reachable.
        if (reachable.Count < pings.Count * 0.7) report.Tips.Add("Some regions are unreachable — your ISP/firewall may be blocking ICMP (results then fall back to TCP-connect timing).");
        // This note is added only alongside an A or B grade, with loss at or below 1% and jitter
        // at or below 5 ms.
        if ((report.Grade is "A" or "B") && report.BestLossPercent <= 1 && report.BestJitterMs <= 5)
            report.Tips.Add("Your connection is already in good shape — most latency at this point is physical distance, which no software can remove.");

        return report;
    }

    // ─────────────────────────── Full analysis ───────────────────────────

    public async Task<(List<ServerPingResult> pings, List<DnsTestResult> dns, List<VpnRecommendation> vpn, NetworkHealthReport health)> FullAnalysisAsync(
        Action<ServerPingResult>? onPing = null, Action<DnsTestResult>? onDns = null)
    {
        // The ping scan and DNS benchmark run one after the other, so resolver timings are not
        // skewed by probe traffic. No token is passed, so this full analysis cannot be cancelled.
        var pings = await PingAllServersAsync(onPing);
        var dns = await BenchmarkDnsAsync(onDns);
        // The VPN list is always empty, but the call keeps the tuple shape that callers read.
        var vpn = GetVpnRecommendations(pings);
        var health = GenerateHealthReport(pings, dns);
        return (pings, dns, vpn, health);
    }
}
