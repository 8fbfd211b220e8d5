namespace TelneVia.Services;

/// <summary>
/// One latency measurement of a host: what NetMeasure and ShadowProbe fill from a burst of probes.
/// The figures are computed by the probe code; this only holds them, plus the two labels read
/// off them for display.
/// </summary>
public sealed class LatencyStats
{
    /// <summary>At least one probe was answered.</summary>
    public bool Reachable { get; set; }
    /// <summary>Probes sent; 0 when the host name did not resolve.</summary>
    public int Sent { get; set; }
    public int Received { get; set; }
    public double LossPercent { get; set; }
    public double MedianMs { get; set; }
    public double P95Ms { get; set; }
    /// <summary>Mean absolute difference between consecutive round trips, in send order.</summary>
    public double JitterMs { get; set; }
    public double MinMs { get; set; }
    public double MaxMs { get; set; }
    /// <summary>1-based sequence numbers of the probes that went unanswered.</summary>
    public int[] LostAt { get; set; } = Array.Empty<int>();
    /// <summary>The figures are TCP connect times because ICMP got no answer.</summary>
    public bool TcpFallback { get; set; }
    public ProbeMethod Method { get; set; }

    /// <summary>"TCP" when the round trips are connect times, else "ICMP" — the label receipts and
    /// the method chip show. An unmeasured Auto reads as ICMP, the receipts' default.</summary>
    public string MethodLabel => Method is ProbeMethod.Auto or ProbeMethod.Icmp ? "ICMP" : "TCP";

    /// <summary>
    /// One word for the log line of a region probe. Unreachable is "Timeout", as the region scan
    /// writes it; otherwise the worst of median, jitter and loss decides, on the bands the health
    /// score uses (median 20 / 60 / 150 ms, jitter 5 / 10 / 20 ms, loss 1 / 2 / 5 %).
    /// </summary>
    public string Quality =>
        !Reachable ? "Timeout"
        : MedianMs > 150 || JitterMs > 20 || LossPercent > 5 ? "Poor"
        : MedianMs > 60 || JitterMs > 10 || LossPercent > 2 ? "Fair"
        : MedianMs > 20 || JitterMs > 5 || LossPercent > 1 ? "Good"
        : "Excellent";
}
