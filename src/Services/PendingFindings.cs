/*
 * Keeps the latest result of four background checks (app updates, driver updates, junk size and
 * route gain) as shared state behind one lock. Each report overwrites its finding, derives whether
 * it is worth acting on and a display label, then raises Changed after releasing the lock. Changed
 * fires only when the reported count, bytes, gain or check time differ from the stored ones.
 * Readers get copies, so callers cannot alter the stored findings.
 */
using System;

namespace TelneVia.Services;

public static class PendingFindings
{
    /// <summary>
    /// Guards all four findings; every read and write of their fields takes it.
    /// </summary>
    private static readonly object _gate = new();
    private static readonly Finding _apps = new Finding { Kind = FindingKind.AppUpdates };
    private static readonly Finding _drivers = new Finding { Kind = FindingKind.DriverUpdates };
    private static readonly Finding _junk = new Finding { Kind = FindingKind.Junk };
    private static readonly Finding _network = new Finding { Kind = FindingKind.Network };

    public sealed class Finding
    {
        public FindingKind Kind;
        public int Count;
        public int VendorOnly;
        public long Bytes;
        /// <summary>
        /// Stays at -1 until a route gain is reported.
        /// </summary>
        public double GainMs = -1;
        public DateTime? LastCheckedUtc;
        public bool Actionable;
        public string Label = "";
    }

    public enum FindingKind
    {
        AppUpdates,
        DriverUpdates,
        Junk,
        Network
    }

    /// <summary>
    /// Raised on the reporting thread without _gate held; exceptions thrown by handlers are
    /// swallowed in RaiseChanged.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Each property returns a fresh clone taken under the lock, so its fields belong to one
    /// consistent state.
    /// </summary>
    public static Finding Apps    { get { lock (_gate) return Clone(_apps);    } }
    public static Finding Drivers { get { lock (_gate) return Clone(_drivers); } }
    public static Finding Junk    { get { lock (_gate) return Clone(_junk);    } }
    public static Finding Network { get { lock (_gate) return Clone(_network); } }

    public static int ActionableCount
    {
        get { lock (_gate) return (_apps.Actionable ? 1 : 0) + (_drivers.Actionable ? 1 : 0) + (_junk.Actionable ? 1 : 0) + (_network.Actionable ? 1 : 0); }
    }

    /// <summary>
    /// Same as ActionableCount but leaves out the network finding.
    /// </summary>
    public static int HygieneActionableCount
    {
        get { lock (_gate) return (_apps.Actionable ? 1 : 0) + (_drivers.Actionable ? 1 : 0) + (_junk.Actionable ? 1 : 0); }
    }

    public static void ReportAppUpdates(int count, DateTime? checkedUtc, int vendorOnly)
    {
        bool changed;
        lock (_gate)
        {
            // Actionable and Label follow from count, so comparing count, vendor-only count and
            // check time is enough to detect a change.
            changed = _apps.Count != count || _apps.LastCheckedUtc != checkedUtc || _apps.VendorOnly != vendorOnly;
            _apps.Count = count;
            _apps.VendorOnly = vendorOnly;
            _apps.LastCheckedUtc = checkedUtc;
            _apps.Actionable = count > 0;
            _apps.Label = count == 1 ? "1 app update" : $"{count} app updates";
        }
        if (changed) RaiseChanged();
    }

    public static void ReportDriverUpdates(int count, DateTime? checkedUtc)
    {
        bool changed;
        lock (_gate)
        {
            changed = _drivers.Count != count || _drivers.LastCheckedUtc != checkedUtc;
            _drivers.Count = count;
            _drivers.LastCheckedUtc = checkedUtc;
            _drivers.Actionable = count > 0;
            _drivers.Label = count == 1 ? "1 driver update" : $"{count} driver updates";
        }
        if (changed) RaiseChanged();
    }

    /// <summary>
    /// 1 GiB; 900 MB of junk, for example, is labelled but not actionable.
    /// </summary>
    private const long JunkNoiseFloorBytes = 1024L * 1024 * 1024;

    public static void ReportJunk(long bytes, DateTime? checkedUtc)
    {
        bool changed;
        lock (_gate)
        {
            changed = _junk.Bytes != bytes || _junk.LastCheckedUtc != checkedUtc;
            _junk.Bytes = bytes;
            _junk.LastCheckedUtc = checkedUtc;
            _junk.Actionable = bytes >= JunkNoiseFloorBytes;
            _junk.Label = FormatSize(bytes) + " to reclaim";
        }
        if (changed) RaiseChanged();
    }

    private const double RouteGainFloorMs = 8;

    public static void ReportRoute(double gainMs, DateTime? checkedUtc)
    {
        // Store editions never record route findings, so the network finding keeps its defaults
        // there.
        if (AppEdition.IsStore) return;
        // NaN and infinite gains are dropped before the lock, so they never reach the stored
        // finding or its label.
        if (double.IsNaN(gainMs) || double.IsInfinity(gainMs)) return;
        bool changed;
        lock (_gate)
        {
            changed = _network.GainMs != gainMs || _network.LastCheckedUtc != checkedUtc;
            _network.GainMs = gainMs;
            _network.LastCheckedUtc = checkedUtc;
            // Gains of 8 ms or more are actionable: 12.6 is labelled "13 ms better route
            // measured", while 7.9 gives "No better route found".
            _network.Actionable = gainMs >= RouteGainFloorMs;
            _network.Label = _network.Actionable ? $"{gainMs:F0} ms better route measured" : "No better route found";
        }
        if (changed) RaiseChanged();
    }

    private static void RaiseChanged()
    {
        try { Changed?.Invoke(); } catch { }
    }

    private static Finding Clone(Finding f) => new Finding
    {
        Kind = f.Kind,
        Count = f.Count,
        VendorOnly = f.VendorOnly,
        Bytes = f.Bytes,
        GainMs = f.GainMs,
        LastCheckedUtc = f.LastCheckedUtc,
        Actionable = f.Actionable,
        Label = f.Label
    };

    /// <summary>
    /// Uses 1024-based units picked by size: 5,242,880 bytes gives "5 MB", 1,610,612,736 gives "1.5
    /// GB" and 512 gives "512 B".
    /// </summary>
    private static string FormatSize(long b) =>
        b >= (long)1024 * 1024 * 1024 ? $"{b / (1024.0 * 1024 * 1024):F1} GB" :
        b >= 1024 * 1024 ? $"{b / (1024.0 * 1024):F0} MB" :
        b >= 1024 ? $"{b / 1024.0:F0} KB" : $"{b} B";
}
