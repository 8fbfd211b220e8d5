using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Measures reachability and latency to a server with every probe pinned to the interface that
/// the best IPv4 route selects. ICMP echoes are tried first; if they get no answer the probe
/// falls back to timed TCP connects on the server's fallback port.
/// </summary>
public static class ShadowProbe
{
    // Sockets are pinned to one interface via setsockopt(IPPROTO_IP, IP_UNICAST_IF=31, ifIndex).
    private const int IP_UNICAST_IF = 31;
    private const SocketOptionName UnicastIf = (SocketOptionName)IP_UNICAST_IF;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    /// <summary>Index of the interface GetBestInterface(1.1.1.1) returns, or -1 when it can't be resolved.</summary>
    internal static long PhysicalIfIndex()
    {
        try
        {
            // The bytes 1,1,1,1 give the same uint in either byte order, so the address needs no
            // conversion before the native call.
            uint anyV4 = BitConverter.ToUInt32(new byte[] { 1, 1, 1, 1 }, 0);
            // A zero index is treated as unresolved alongside a non-zero return code.
            if (GetBestInterface(anyV4, out uint idx) == 0 && idx != 0) return idx;
        }
        catch { }
        return -1;
    }

    private static bool _availCached = true;
    /// <summary>
    /// Starting 10 s in the past forces the first read of Available to query the interface instead
    /// of returning the default true.
    /// </summary>
    private static long _availCheckedAt = -10_000;

    /// <summary>True when an outgoing interface can be resolved for pinned probing (cached for 10 s).</summary>
    public static bool Available
    {
        get
        {
            long now = Environment.TickCount64;
            // Unsynchronised cache: concurrent readers may both re-query, which only repeats the
            // native call.
            if (now - _availCheckedAt < 10_000) return _availCached;
            _availCached = PhysicalIfIndex() > 0;
            _availCheckedAt = now;
            return _availCached;
        }
    }

    /// <summary>
    /// Direct path measurement on the pinned interface:
    /// unless TCP is forced, an ICMP burst is sent first; its result is returned when it got an answer
    /// or when ICMP was forced. Otherwise up to 8 TCP connects to the server's fallback port are timed.
    /// An unparsable or non-IPv4 address, or an unresolved interface, yields Unreachable.
    /// </summary>
    public static async Task<LatencyStats> MeasureDirectAsync(DetectedServer server,
        ProbeMethod method, int count = 16, int timeoutMs = 1000)
    {
        if (!IPAddress.TryParse(server.Ip, out var addr) || addr.AddressFamily != AddressFamily.InterNetwork)
            return Unreachable();
        // Pinned probing needs a resolved interface; without one report Unreachable.
        long ifIndex = PhysicalIfIndex();
        if (ifIndex <= 0) return Unreachable();

        if (method != ProbeMethod.TcpConnect)
        {
            var icmp = await Task.Run(() => IcmpBurst(addr, (uint)ifIndex, count, timeoutMs));
            // A forced ICMP probe returns its result even when nothing answered, rather than
            // silently switching to TCP.
            if (icmp.Reachable || method == ProbeMethod.Icmp) return icmp;   // forced Icmp = honest result
        }

        int tcpPortToUse = server.TcpFallbackPort;
        // At most 8 connects are made, because each one opens a full TCP handshake to the server.
        return await TcpBurst(addr, tcpPortToUse, (uint)ifIndex, Math.Min(count, 8), timeoutMs);


    }

    /// <summary>
    /// Method is Icmp here even when TCP was requested; Sent is 0 because no probe went out.
    /// </summary>
    private static LatencyStats Unreachable() => new()
    {
        Reachable = false, Sent = 0, Received = 0, LossPercent = 100, Method = ProbeMethod.Icmp
    };

    private static async Task<LatencyStats> TcpBurst(IPAddress addr, int port, uint ifIndex, int count, int timeoutMs)
    {
        var rtts = new List<double>(count);
        int sent = 0, recv = 0;
        for (int i = 0; i < count; i++)
        {
            sent++;
            int ms = await TcpConnectForcedMs(addr, port, ifIndex, timeoutMs);
            if (ms >= 0) { recv++; rtts.Add(ms); }
            // Probes are spaced 25 ms apart, and there is no delay after the last one.
            if (i < count - 1) await Task.Delay(25);
        }
        var stats = Compute(rtts, sent, recv);
        stats.TcpFallback = true;
        stats.Method = ProbeMethod.TcpConnect;
        return stats;
    }

    private static async Task<int> TcpConnectForcedMs(IPAddress addr, int port, uint ifIndex, int timeoutMs)
    {
        Socket? sock = null;
        try
        {
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // IP_UNICAST_IF expects the interface index in network byte order, hence
            // HostToNetworkOrder.
            sock.SetSocketOption(SocketOptionLevel.IP, UnicastIf, IPAddress.HostToNetworkOrder((int)ifIndex));
            var sw = Stopwatch.StartNew();
            // The timeout cancels the connect; any failure, including timeout or refusal, yields
            // -1 and counts as lost.
            using var cts = new CancellationTokenSource(timeoutMs);
            await sock.ConnectAsync(new IPEndPoint(addr, port), cts.Token);
            sw.Stop();
            return (int)sw.ElapsedMilliseconds;
        }
        catch { return -1; }
        finally { try { sock?.Dispose(); } catch { } }
    }

    // ICMP echo burst over a raw socket pinned to the interface. `count` echo requests are sent
    // (ident = derived from the tick count, sequence = index, receive timeout = per-probe budget);
    // the first matching echo reply from the target inside the budget counts as an answer and its
    // round trip is recorded. Any socket failure ends the burst. RTT statistics come from
    // Compute so median/p95/jitter are computed the same way for every method.
    private static LatencyStats IcmpBurst(IPAddress addr, uint ifIndex, int count, int timeoutMs)
    {
        var rtts = new List<double>(count);
        int sent = 0, recv = 0;
        Socket? sock = null;
        try
        {
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
            sock.SetSocketOption(SocketOptionLevel.IP, UnicastIf, IPAddress.HostToNetworkOrder((int)ifIndex));
            // The receive timeout bounds each blocking read; the outer loop also stops once the
            // probe's elapsed time reaches timeoutMs.
            sock.ReceiveTimeout = timeoutMs;                       // per-datagram block, clipped to budget
            // Only the low 16 bits of the tick count fit the ICMP identifier field.
            ushort id = (ushort)(Environment.TickCount & 0xFFFF);
            var target = new IPEndPoint(addr, 0);                  // ping is host-addressed, not port-based
            var buf = new byte[1024];
            for (int i = 0; i < count; i++)
            {
                sent++;
                ushort seq = (ushort)i;
                var pkt = BuildIcmpEcho(id, seq);
                try
                {
                    var sw = Stopwatch.StartNew();
                    sock.SendTo(pkt, target);
                    // A raw socket receives every ICMP datagram; skip the ones that are not our reply.
                    do
                    {
                        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
                        int n;
                        try { n = sock.ReceiveFrom(buf, ref any); }
                        catch (SocketException) { break; }                  // receive timeout: no answer
                        if (IsOurEchoReply(buf, n, addr, id, seq))
                        {
                            sw.Stop();
                            recv++;
                            rtts.Add(sw.Elapsed.TotalMilliseconds);
                            break;                                      // first own reply only
                        }
                        // else: someone else's datagram - keep waiting within the budget
                    } while (sw.ElapsedMilliseconds < timeoutMs);
                }
                catch (SocketException) { break; }
                // Sleeping here blocks the thread, which is why the burst runs inside Task.Run.
                if (i < count - 1) Thread.Sleep(25);                    // light pacing - no flood
            }
        }
        catch { return Unreachable(); }
        finally { try { sock?.Dispose(); } catch { } }

        var stats = Compute(rtts, sent, recv);
        stats.Method = ProbeMethod.Icmp;
        return stats;
    }

    private static byte[] BuildIcmpEcho(ushort id, ushort seq)
    {
        // The checksum bytes must be zero while the sum is computed, then the result is written
        // into them.
        var p = new byte[8 + 32];                 // 8-byte header + 32 bytes of payload
        p[0] = 8;                                 // type: echo request
        p[1] = 0;                                 // code
        p[2] = p[3] = 0;                          // checksum - computed over the whole packet
        p[4] = (byte)(id >> 8); p[5] = (byte)id;  // identifier
        p[6] = (byte)(seq >> 8); p[7] = (byte)seq; // sequence - unique within the burst
        for (int i = 8; i < p.Length; i++) p[i] = (byte)i;   // recognisable payload
        ushort sum = IcmpChecksum(p, p.Length);
        p[2] = (byte)(sum >> 8); p[3] = (byte)sum;
        return p;
    }

    private static bool IsOurEchoReply(byte[] buf, int n, IPAddress src, ushort id, ushort seq)
    {
        // At least an IPv4 header (20) + ICMP header (8).
        if (n < 28) return false;
        // The low nibble of the first byte is the IPv4 header length in 32-bit words, for example
        // 5 gives 20 bytes, so the ICMP header starts after any IP options.
        int hlen = (buf[0] & 0x0F) * 4;
        if (hlen < 20 || n < hlen + 8) return false;
        // The reply must come from the exact address we pinged.
        byte[] src4 = src.GetAddressBytes();
        // Bytes 12 to 15 of the IPv4 header hold the source address.
        if (src4.Length == 4
            && (buf[12] != src4[0] || buf[13] != src4[1] || buf[14] != src4[2] || buf[15] != src4[3]))
            return false;
        if (buf[hlen] != 0) return false;                           // type 0 = echo reply
        ushort rid = (ushort)((buf[hlen + 0x04] << 8) | buf[hlen + 0x05]);
        ushort rseq = (ushort)((buf[hlen + 0x06] << 8) | buf[hlen + 0x07]);
        // Matching both identifier and sequence ignores replies to earlier probes that arrive
        // late.
        return rid == id && rseq == seq;
    }

    // Internet checksum (ones' complement sum of 16-bit big-endian words).
    private static ushort IcmpChecksum(byte[] data, int len)
    {
        uint sum = 0;
        for (int i = 0; i + 1 < len; i += 2)
            sum += ((uint)data[i] << 8) | data[i + 1];
        // An odd trailing byte is padded as the high half of a final word.
        if ((len & 1) != 0) sum += ((uint)data[len - 1] << 8);
        while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }

    private static LatencyStats Compute(List<double> rtts, int sent, int recv)
    {
        var s = new LatencyStats
        {
            Sent = sent,
            Received = recv,
            LossPercent = sent > 0 ? 100.0 * (sent - recv) / sent : 100.0,
            Reachable = recv > 0
        };
        if (recv == 0) return s;
        double jitterSum = 0; int jitterN = 0;
        // Jitter is the mean absolute difference between consecutive answered RTTs in arrival
        // order, so it is 0 with a single answer.
        for (int i = 1; i < rtts.Count; i++)
        {
            jitterSum += Math.Abs(rtts[i] - rtts[i - 1]);
            jitterN++;
        }
        s.JitterMs = jitterN > 0 ? jitterSum / jitterN : 0;
        // A copy is sorted so jitter, computed above, keeps the original order.
        var sorted = new List<double>(rtts);
        sorted.Sort();                           // ascending in place
        s.MinMs = sorted[0];
        s.MaxMs = sorted[^1];
        s.MedianMs = NetMeasure.Percentile(sorted, 0.5);
        s.P95Ms = NetMeasure.Percentile(sorted, 0.95);
        return s;
    }
}
