/*
 * Plain data carriers with no methods of their own, holding network measurements: per-server ping
 * results, traceroute hops with their bottleneck, a detected game server with latency stats, DNS
 * test results, a VPN estimate, a verdict with display text and a reference snapshot. Several
 * latency fields default to -1 rather than 0, so a value never filled in can be told apart from a
 * measured 0 ms.
 */
using System.Collections.Generic;

namespace TelneVia.Services;

public class ServerPingResult
{
    public string Region { get; set; } = "";
    public string Host { get; set; } = "";
    public string Category { get; set; } = "";
    public int LatencyMs { get; set; } = -1;
    public int P95Ms { get; set; } = -1;
    public double JitterMs { get; set; }
    public double LossPercent { get; set; }
    public string Quality { get; set; } = "";
    public bool TcpFallback { get; set; }
    public bool IsBest { get; set; }
}

public class TraceHop
{
    public int Hop;
    public string Ip = "*";
    public string Host = "";
    public double RttMs = -1;
    public double LossPercent;
    public string Segment = "";
    public bool IsBottleneck;
}

public class TraceResult
{
    public bool ReachedTarget;
    public List<TraceHop> Hops = new();
    /// <summary>
    /// Null until a bottleneck hop is assigned; it is a separate field from IsBottleneck on the
    /// hops in Hops, and nothing here keeps the two in step.
    /// </summary>
    public TraceHop? Bottleneck;
    public string BottleneckSegment = "";
    public double BottleneckAddedMs;
}

public class GameServerInfo
{
    public bool Detected;
    public string Ip = "";
    public string Host = "";
    public int Port;
    /// <summary>
    /// Nullable, so read it only after a null check, whatever Detected holds.
    /// </summary>
    public LatencyStats? Stats;
}

public class DnsTestResult
{
    public string Name { get; set; } = "";
    public string PrimaryIp { get; set; } = "";
    public string SecondaryIp { get; set; } = "";
    public int LatencyMs { get; set; } = -1;
    public bool IsRecommended { get; set; }
}

public class VpnRecommendation
{
    public int EstimatedPingMs { get; set; }
    public string ExitLocation { get; set; } = "";
    public string Reason { get; set; } = "";
}

public class GpnVerdict
{
    public bool Recommend;
    public bool OfferSmartRoute;
    public string Headline = "";
    public string Detail = "";
    public string Evidence = "";
    public string ActionLabel = "";
}

public class NetworkSnapshot
{
    public int RefMedianMs;
    public int RefP95Ms;
    public double RefJitterMs;
    public double RefLossPercent;
    public int DnsMs;
    public string Timestamp = "";
}
