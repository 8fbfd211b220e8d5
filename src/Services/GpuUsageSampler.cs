using System.Diagnostics;

namespace TelneVia.Services;

/// <summary>
/// GPU load for every screen that shows it, sampled once a second from Windows' "GPU Engine"
/// counters while at least one holder wants it. Process-wide, so the overlay, the home page and
/// the sensor read share one set of counters rather than each walking the hundreds of engine
/// instances on its own.
/// </summary>
internal static class GpuUsageSampler
{
    private const string Category = "GPU Engine";
    private const string Counter = "Utilization Percentage";
    private const int SampleMs = 1000;
    // Engine instances come and go with processes; the list is walked again this often.
    private const int RescanMs = 5000;

    private static readonly object Gate = new();
    private static readonly object SampleGate = new();
    private static readonly Dictionary<string, PerformanceCounter> Counters = new(StringComparer.Ordinal);
    private static int _holders;
    private static Timer? _timer;
    private static int _sampling;
    private static long _scannedAt;
    private static volatile int _latest = -1;

    /// <summary>The 3D engine's load on the busiest adapter, 0-100; -1 while there is no reading.</summary>
    internal static int LatestPercent => _latest;

    internal static void Acquire()
    {
        lock (Gate)
        {
            if (++_holders > 1) return;
            _timer = new Timer(_ => Sample(), null, 0, SampleMs);
        }
    }

    internal static void Release()
    {
        lock (Gate)
        {
            if (_holders == 0 || --_holders > 0) return;
            try { _timer?.Dispose(); } catch { }
            _timer = null;
        }
        // Off the caller's thread: a sample in progress holds the counters until it is done.
        Task.Run(() =>
        {
            lock (SampleGate)
            {
                if (Volatile.Read(ref _holders) > 0) return;
                foreach (var c in Counters.Values) { try { c.Dispose(); } catch { } }
                Counters.Clear();
                _scannedAt = 0;
                _latest = -1;
            }
        });
    }

    private static void Sample()
    {
        // A slow counter read skips the next tick rather than stacking a second one.
        if (Interlocked.CompareExchange(ref _sampling, 1, 0) != 0) return;
        try
        {
            // Walking the engine instances can take a while, so the counters have their own lock
            // and Acquire/Release never wait on it.
            lock (SampleGate)
            {
                if (Volatile.Read(ref _holders) == 0) return;
                long now = Environment.TickCount64;
                if (_scannedAt == 0 || now - _scannedAt >= RescanMs)
                {
                    Rescan();
                    _scannedAt = now;
                }
                var byAdapter = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (var (name, c) in Counters)
                {
                    double v;
                    try { v = c.NextValue(); } catch { continue; }
                    var adapter = AdapterOf(name);
                    byAdapter[adapter] = byAdapter.GetValueOrDefault(adapter) + v;
                }
                // No engine instance at all is no reading, not an idle GPU.
                _latest = byAdapter.Count == 0 ? -1 : (int)Math.Round(Math.Clamp(byAdapter.Values.Max(), 0, 100));
            }
        }
        catch { _latest = -1; }
        finally { Interlocked.Exchange(ref _sampling, 0); }
    }

    /// <summary>Adds counters for new 3D engine instances and drops those that ended.</summary>
    private static void Rescan()
    {
        string[] names;
        try { names = new PerformanceCounterCategory(Category).GetInstanceNames(); }
        catch { return; }
        var live = new HashSet<string>(names.Where(n => n.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase)), StringComparer.Ordinal);
        foreach (var gone in Counters.Keys.Where(k => !live.Contains(k)).ToList())
        {
            try { Counters[gone].Dispose(); } catch { }
            Counters.Remove(gone);
        }
        foreach (var name in live)
        {
            if (Counters.ContainsKey(name)) continue;
            try
            {
                var c = new PerformanceCounter(Category, Counter, name, readOnly: true);
                // The first read of a rate counter is always 0; it only sets the baseline.
                c.NextValue();
                Counters[name] = c;
            }
            catch { }
        }
    }

    /// <summary>
    /// The adapter part of an engine instance name ("pid_1234_luid_0x0_0x1A2B_phys_0_eng_0_engtype_3D"
    /// gives "luid_0x0_0x1A2B"); the whole name when it has none.
    /// </summary>
    private static string AdapterOf(string instance)
    {
        int start = instance.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
        if (start < 0) return instance;
        int end = instance.IndexOf("_phys", start, StringComparison.OrdinalIgnoreCase);
        return end < 0 ? instance[start..] : instance[start..end];
    }
}
