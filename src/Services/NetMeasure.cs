using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TelneVia.Services;

/// <summary>Ping/jitter/loss measurement — measure before B.R.U.T.A.L, again after.</summary>
public static class NetMeasure
{
    /// <summary>
    /// Probes one host and summarises latency, jitter and loss. Auto uses ICMP and falls back to
    /// TCP only when no echo reply came back; Icmp never falls back; TcpConnect skips ICMP
    /// entirely.
    /// </summary>
    public static async Task<LatencyStats> ProbeAsync(string host, int count = 12,
        int timeoutMs = 1500, int intervalMs = 25, int tcpFallbackPort = 443,
        ProbeMethod method = ProbeMethod.Auto)
    {
        var addr = await ResolveAsync(host);
        // An unresolvable host reports full loss with nothing sent, so Sent of zero marks a
        // name-resolution failure rather than a dead path.
        if (addr is null)
            return new LatencyStats { Reachable = false, Sent = 0, Received = 0, LossPercent = 100 };

        var rtts = new List<double>(count);
        var lost = new List<int>();
        int sent = 0, recv = 0;

        // Auto tries ICMP first. TcpConnect skips it.
        if (method != ProbeMethod.TcpConnect)
        {
        var buffer = new byte[32];
        var popts = new PingOptions(64, dontFragment: true);
        using (var ping = new Ping())
        {
            // Each probe gets its own sequence number (1-based, from sent) so LostAt records which
            // probes failed, not just how many.
            for (int i = 0; i < count; i++)
            {
                sent++;
                bool ok = false;
                try
                {
                    var reply = await ping.SendPingAsync(addr, timeoutMs, buffer, popts);
                    // Only a genuine echo reply counts — Success is required. A router's
                    // time-exceeded / unreachable "answer" has a RoundtripTime too, but it is
                    // not latency to the host.
                    if (reply.Status == IPStatus.Success)
                    {
                        ok = true; recv++; rtts.Add(reply.RoundtripTime);
                    }
                }
                catch { }
                // An exception from SendPingAsync counts the same as a non-Success reply: the
                // probe is lost.
                if (!ok) lost.Add(sent);
                // No delay after the last probe, so a full run costs roughly count round trips
                // plus (count - 1) intervals.
                if (i < count - 1) await Task.Delay(intervalMs);
            }
        }
            // Icmp mode returns its result even with zero replies; Auto returns here only when at
            // least one echo came back.
            if (method == ProbeMethod.Icmp || recv > 0)
            { var st = Compute(rtts, sent, recv); st.Method = ProbeMethod.Icmp; st.LostAt = lost.ToArray(); return st; }
        } // ICMP measured nothing — fall through to TCP as a different kind of proof

        if (tcpFallbackPort > 0)
        {
            var tcp = new List<double>(); var tcpLost = new List<int>(); int s = 0, tr = 0;
            // TCP handshakes are capped at 8 attempts, since each opens a real connection to the
            // port.
            for (int i = 0; i < Math.Min(count, 8); i++)
            {
                s++;
                var ms = await TcpConnectMs(addr, tcpFallbackPort, timeoutMs);
                if (ms >= 0) { tr++; tcp.Add(ms); } else tcpLost.Add(s);
                // This compares against count rather than the capped loop bound, so with count
                // above 8 it still waits after the eighth attempt.
                if (i < count - 1) await Task.Delay(intervalMs);
            }
            // In Auto mode, a TCP run with no successes is discarded and the ICMP result (all
            // lost) is returned instead.
            if (tr > 0 || method == ProbeMethod.TcpConnect)
            {
                var st = Compute(tcp, s, tr); st.TcpFallback = true; st.Method = ProbeMethod.TcpConnect; st.LostAt = tcpLost.ToArray();
                return st;
            }
        }
        { var st = Compute(rtts, sent, recv); st.Method = ProbeMethod.Icmp; st.LostAt = lost.ToArray(); return st; }
    }

    /// <summary>
    /// Loss is computed from sent and received counts; min, max and percentiles use sorted RTTs,
    /// while jitter uses arrival order.
    /// </summary>
    private static LatencyStats Compute(List<double> rtts, int sent, int recv)
    {
        var st = new LatencyStats
        {
            Sent = sent, Received = recv,
            LossPercent = sent > 0 ? 100.0 * (sent - recv) / sent : 100,
            Reachable = recv > 0
        };
        // With no replies, every latency field keeps its default and only loss and reachability
        // are meaningful.
        if (recv == 0) return st;
        var sorted = rtts.OrderBy(x => x).ToList();
        st.MinMs = sorted.First(); st.MaxMs = sorted.Last();
        st.MedianMs = Percentile(sorted, 0.50);
        st.P95Ms = Percentile(sorted, 0.95);
        double jsum = 0; int jn = 0;
        // Jitter is the mean absolute difference between consecutive RTTs in send order: 10, 14,
        // 11 gives (4 + 3) / 2 = 3.5 ms.
        for (int i = 1; i < rtts.Count; i++) { jsum += Math.Abs(rtts[i] - rtts[i - 1]); jn++; }
        st.JitterMs = jn > 0 ? jsum / jn : 0;
        return st;
    }

    /// <summary>
    /// Linear interpolation between the closest ranks; the list must already be sorted ascending.
    /// For five values and p = 0.95, idx is 3.8, so the result is v[3] + 0.8 * (v[4] - v[3]).
    /// </summary>
    public static double Percentile(List<double> sortedAsc, double p)
    {
        int n = sortedAsc.Count;
        if (n == 0) return 0;
        if (n == 1) return sortedAsc[0];
        double idx = p * (n - 1);
        int lo = (int)Math.Floor(idx), hi = Math.Min(lo + 1, n - 1);
        double frac = idx - lo;
        return sortedAsc[lo] + frac * (sortedAsc[hi] - sortedAsc[lo]);
    }

    public static async Task<IPAddress?> ResolveAsync(string host)
    {
        // A literal address skips DNS, so probing by IP works even when name resolution is broken.
        if (IPAddress.TryParse(host, out var ip)) return ip;
        try
        {
            var addrs = await Dns.GetHostAddressesAsync(host);
            // IPv4 is preferred when the name has both families; otherwise the first address of
            // any family is used.
            return addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                   ?? addrs.FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>Best-effort TCP connect latency (ms) to measure RTT when ICMP is blocked.</summary>
    public static async Task<int> TcpConnectMs(IPAddress addr, int port, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        using var cts = new CancellationTokenSource();
        try
        {
            using var client = new TcpClient(addr.AddressFamily);
            var connect = client.ConnectAsync(addr, port, cts.Token).AsTask();
            var completed = await Task.WhenAny(connect, Task.Delay(timeoutMs, cts.Token));
            // Awaiting the completed connect task rethrows a refusal or failure, which the catch
            // turns into -1.
            if (completed == connect) { await connect; sw.Stop(); return (int)sw.ElapsedMilliseconds; }
            // Timed out — cancel and observe the loser so a late failure can't surface as an
            // UnobservedTaskException.
            cts.Cancel();
            // Reading Exception marks the abandoned task's fault as observed.
            connect.ContinueWith(t => { _ = t.Exception; }, TaskScheduler.Default);
            return -1;
        }
        catch { return -1; }
        finally { cts.Cancel(); }
    }

    /// <summary>DNS query latency — how fast does this resolver answer? Sends a real
    /// query for <paramref name="domain"/>. Reply IDs must match the question, so a stray
    /// packet is not counted as an answer. Returns the median of <paramref name="tries"/>
    /// round trips, or -1 when none answer.</summary>
    public static async Task<int> DnsQueryMedianMs(string resolverIp,
        string domain = "google.com", int tries = 4, int timeoutMs = 1500)
    {
        var times = new List<int>();
        for (int i = 0; i < tries; i++)
        {
            var ms = await DnsQueryOnceMs(resolverIp, domain, timeoutMs);
            if (ms >= 0) times.Add(ms);
            await Task.Delay(20);
        }
        // Failed tries are dropped, so the median covers only answered queries; with 4 tries and 3
        // answers sorted 12, 15, 40, it returns 15.
        if (times.Count == 0) return -1;
        times.Sort();
        // With an even count this picks the upper of the two middle values.
        return times[times.Count / 2];
    }

    private static async Task<int> DnsQueryOnceMs(string resolverIp, string domain, int timeoutMs)
    {
        try
        {
            if (!IPAddress.TryParse(resolverIp, out var addr)) return -1;
            var q = BuildDnsQuery(domain, out ushort id);
            using var udp = new UdpClient(addr.AddressFamily);
            using var cts = new CancellationTokenSource(timeoutMs);
            var sw = Stopwatch.StartNew();
            await udp.SendAsync(q, q.Length, new IPEndPoint(addr, 53));
            while (true)
            {
                UdpReceiveResult r;
                try { r = await udp.ReceiveAsync(cts.Token); }
                catch (OperationCanceledException) { return -1; }
                // A reply must come from the queried resolver and carry the query's 16-bit ID.
                if (r.RemoteEndPoint.Address.Equals(addr) && r.Buffer.Length >= 2 &&
                    (ushort)((r.Buffer[0] << 8) | r.Buffer[1]) == id)
                {
                    sw.Stop();
                    return (int)sw.ElapsedMilliseconds;
                }
                // a stray packet (late answer to an older query or another sender):
                // keep listening until the timeout rather than trusting it.
            }
        }
        catch { return -1; }
    }

    private static byte[] BuildDnsQuery(string domain, out ushort id)
    {
        // The ID is derived from TickCount, so it is predictable and not unique across quick
        // successive queries.
        id = (ushort)(Environment.TickCount & 0x7FFF | 0x4000);
        var p = new List<byte>(32)
        {
            (byte)(id >> 8), (byte)(id & 0xFF),
            0x01, 0x00,             // QR=0, RD=1
            0x00, 0x01,             // QDCOUNT = 1
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00 // AN/NS/AR = 0
        };
        foreach (var label in domain.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var b = System.Text.Encoding.ASCII.GetBytes(label);
            // Labels longer than 63 bytes cannot be length-prefixed in one byte, so they are
            // skipped rather than truncated.
            if (b.Length == 0 || b.Length > 63) continue;
            p.Add((byte)b.Length);
            p.AddRange(b);
        }
        p.Add(0x00);        // end of qname
        p.Add(0x00); p.Add(0x01); // QTYPE = A
        p.Add(0x00); p.Add(0x01); // QCLASS = IN
        return p.ToArray();
    }
}
