/*
 * Collects one network check into a single report: the best server's ping, jitter and loss, DNS
 * speed, reachable server counts, a grade, a score, a summary and tips. The defaults -1 and "?"
 * show values that were never set.
 */
using System.Collections.Generic;

namespace TelneVia.Services;

public class NetworkHealthReport
{
    public int BestPingMs { get; set; } = -1;
    public int BestP95Ms { get; set; } = -1;
    public double BestJitterMs { get; set; }
    public double BestLossPercent { get; set; }
    public string BestRegion { get; set; } = "";
    public int DnsLatencyMs { get; set; } = -1;
    public string DnsProvider { get; set; } = "";
    public int ServersReachable { get; set; }
    public int ServersTotal { get; set; }
    public string Grade { get; set; } = "?";
    public int Score { get; set; } = -1;
    public string Summary { get; set; } = "";
    public List<string> Tips { get; set; } = new();
}
