using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// The latest ping to the server the running game talks to, for the HUD surfaces, kept while at
/// least one of them holds it. With Smart Route engaged the route's own health check already
/// measures the relayed path, and that number is shown; otherwise the server the route would use
/// (<see cref="GpnService.DetectServer"/>) is measured here with the same prober, a short burst
/// every few seconds.
/// </summary>
internal static class OverlayPingSource
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(3);
    private const int Probes = 4;

    private static readonly object Gate = new();
    private static int _holders;
    private static Timer? _timer;
    private static int _busy;

    private static volatile int _latestMs = -1;
    private static volatile bool _viaRelay, _tcpFallback, _serverConfirmed;

    /// <summary>Round-trip milliseconds; -1 while there is no reading.</summary>
    internal static int LatestMs => _latestMs;
    /// <summary>The number is the relayed path's, not the direct one.</summary>
    internal static bool ViaRelay => _viaRelay;
    /// <summary>Timed by TCP connect because ICMP went unanswered.</summary>
    internal static bool TcpFallback => _tcpFallback;
    /// <summary>The server is a match-grade or catalog-confirmed game server, not a guess.</summary>
    internal static bool ServerConfirmed => _serverConfirmed;

    internal static void Acquire()
    {
        lock (Gate)
        {
            if (++_holders > 1) return;
            _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, Every);
        }
    }

    internal static void Release()
    {
        lock (Gate)
        {
            if (_holders == 0 || --_holders > 0) return;
            try { _timer?.Dispose(); } catch { }
            _timer = null;
            Set(-1, false, false, false);
        }
    }

    private static async void Tick()
    {
        // A probe still waiting on its replies is not stacked on.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        try
        {
            var gpn = MainWindow.Gpn;
            if (gpn == null) { Publish(-1, false, false, false); return; }
            if (gpn.EngagedNow)
            {
                var h = gpn.Health;
                Publish(h.RelayedNowMs > 0 ? (int)Math.Round(h.RelayedNowMs) : -1, true, false, Confirmed(gpn.EngagedServer));
                return;
            }
            var server = gpn.DetectServer();
            if (server == null) { Publish(-1, false, false, false); return; }
            var stats = await NetMeasure.ProbeAsync(server.Ip, Probes, 1000, 25, server.TcpFallbackPort);
            Publish(stats.Reachable ? (int)Math.Round(stats.MedianMs) : -1, false, stats.TcpFallback, Confirmed(server));
        }
        catch { Publish(-1, false, false, false); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    private static bool Confirmed(DetectedServer? s) => s is { MatchGrade: true } or { CatalogConfirmed: true };

    // A release while the probe ran wins: nobody is left to show it.
    private static void Publish(int ms, bool relay, bool tcp, bool confirmed)
    {
        lock (Gate) { if (_holders > 0) Set(ms, relay, tcp, confirmed); }
    }

    private static void Set(int ms, bool relay, bool tcp, bool confirmed)
    {
        _viaRelay = relay;
        _tcpFallback = tcp;
        _serverConfirmed = confirmed;
        _latestMs = ms;
    }
}
