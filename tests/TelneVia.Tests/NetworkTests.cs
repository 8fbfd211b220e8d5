/*
 * Runs the network measurement code against a loopback listener and fixed inputs. ProbeAsync is
 * checked for a port that accepts connections and for the same port once it is closed. Percentile
 * is checked for its interpolation and its empty case, and LatencyStats.Quality for the word each
 * set of median, jitter and loss yields.
 */
using System.Net;
using System.Net.Sockets;
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class NetMeasureTests
{
    [Fact]
    public async Task TcpProbeOfALiveAndADeadPortFillsTheFigures()
    {
        // Port 0 lets the system pick a free port; the chosen one is read back from LocalEndpoint
        // so both probes aim at the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        try
        {
            var up = await NetMeasure.ProbeAsync("127.0.0.1", count: 4, timeoutMs: 1000, intervalMs: 0,
                tcpFallbackPort: port, method: ProbeMethod.TcpConnect);
            Assert.True(up.Reachable);
            // Four connects, all accepted: four sent, four received, zero percent lost.
            Assert.Equal((4, 4, 0.0), (up.Sent, up.Received, up.LossPercent));
            Assert.Empty(up.LostAt);
            Assert.True(up.MinMs <= up.MedianMs && up.MedianMs <= up.P95Ms && up.P95Ms <= up.MaxMs);
            Assert.Equal("TCP", up.MethodLabel);
        }
        finally { listener.Stop(); }

        // Nothing listens there now: every connect is refused and counted as lost, by sequence.
        var down = await NetMeasure.ProbeAsync("127.0.0.1", count: 3, timeoutMs: 1000, intervalMs: 0,
            tcpFallbackPort: port, method: ProbeMethod.TcpConnect);
        Assert.False(down.Reachable);
        Assert.Equal(100, down.LossPercent);
        Assert.Equal(new[] { 1, 2, 3 }, down.LostAt);
        Assert.Equal("Timeout", down.Quality);
    }

    [Fact]
    public void PercentileInterpolatesBetweenRanks()
    {
        var sorted = new List<double> { 10, 11, 14, 20, 30 };
        // The rank is p × (n − 1). At 0.5 that is 0.5 × 4 = 2, exactly index 2, the value 14. At
        // 0.95 it is 3.8, between indexes 3 and 4.
        Assert.Equal(14, NetMeasure.Percentile(sorted, 0.50));
        Assert.Equal(28, NetMeasure.Percentile(sorted, 0.95), 6);   // 20 + 0.8 * (30 - 20)
        // An empty list yields 0 rather than throwing.
        Assert.Equal(0, NetMeasure.Percentile(new List<double>(), 0.5));
    }

    [Theory]
    [InlineData(12, 2, 0, "Excellent")]
    [InlineData(45, 3, 0.5, "Good")]
    [InlineData(30, 4, 4, "Fair")]
    [InlineData(180, 2, 0, "Poor")]
    public void QualityIsTheWorstOfMedianJitterAndLoss(double median, double jitter, double loss, string word)
    {
        var s = new LatencyStats { Reachable = true, MedianMs = median, JitterMs = jitter, LossPercent = loss };
        Assert.Equal(word, s.Quality);
    }
}
