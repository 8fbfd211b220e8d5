using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Collects one live-panel snapshot per Read. Every figure falls back to -1, 0 or null on failure,
/// so one broken source never blocks the rest.
/// </summary>
public class SensorService : IDisposable
{
    /// <summary>
    /// R-015 — how long a cached CPU-temp reading is reused before re-reading.
    /// The WMI/provider call (MSAcpi_ThermalZoneTemperature, slow on a cold
    /// start) runs at most every ~10s instead of on every sample. The cache
    /// key is time-based, not sample-count, so the cadence stays ~10s
    /// regardless of the tick rate.
    /// </summary>
    private static readonly TimeSpan ThermalTtl = TimeSpan.FromSeconds(10);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX b);

    // NVML (nvml.dll, called directly)
    [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")]
    private static extern int NvmlInit();
    [DllImport("nvml.dll", EntryPoint = "nvmlShutdown")]
    private static extern int NvmlShutdown();
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
    private static extern int NvmlGetHandle(uint index, out nint device);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetName")]
    private static extern int NvmlGetName(nint device, byte[] name, uint length);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetTemperature")]
    private static extern int NvmlGetTemp(nint device, int sensorType, out uint temp);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetUtilizationRates")]
    private static extern int NvmlGetUtil(nint device, out NvmlUtilization util);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetClockInfo")]
    private static extern int NvmlGetClock(nint device, int clockType, out uint clock);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMemoryInfo")]
    private static extern int NvmlGetMem(nint device, out NvmlMemory mem);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetPowerUsage")]
    private static extern int NvmlGetPower(nint device, out uint milliwatts);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetFanSpeed")]
    private static extern int NvmlGetFan(nint device, out uint speed);

    [StructLayout(LayoutKind.Sequential)]
    private struct NvmlUtilization { public uint gpu; public uint memory; }

    [StructLayout(LayoutKind.Sequential)]
    private struct NvmlMemory { public ulong total; public ulong free; public ulong used; }

    // True if NVIDIA monitoring is actually available on this machine
    public bool NvmlAvailable => _nvmlReady;

    // Global CPU performance limiters (R-075).
    public ClockLimitReading ClockLimits => ClockLimitSampler.LatestAsOf(_utcNow());

    private PerformanceCounter? _cpuUsage, _cpuPerf, _diskActivity;
    private int _cpuBaseMhz;
    private int _cpuCores;
    private double _ramTotalGb;
    private readonly List<(PerformanceCounter rx, PerformanceCounter tx)> _netCounters = new();
    private List<string> _netNames = new();
    private IntPtr _nvmlDevice = IntPtr.Zero;
    private string _nvmlName = "";
    private bool _nvmlReady;

    // --- CPU temp cadence + auto-unavailable (R-015) ---------------------
    // MSAcpi_ThermalZoneTemperature is slow, so the last reading is cached
    // and re-read at most every ThermalTtl. If the read yields nothing three
    // cycles in a row before ever succeeding, it is not tried again for the
    // rest of this sensor service's lifetime.
    private readonly CpuThermalTracker _thermalTracker = new();
    private readonly Func<List<ThermalZoneSample>?> _readZones;
    private readonly Func<DateTime> _utcNow;
    private DateTime _thermalStamp = DateTime.MinValue;
    private double? _thermalCached;
    private CpuTempStatus _thermalStatus = CpuTempStatus.NotRead;
    private int _thermalFailures;
    private bool _thermalEverSucceeded;
    private bool _thermalUnavailable;

    private readonly object _gate = new();
    private bool _disposed;

    public SensorService()
    {
        _readZones = ReadThermalZones;
        _utcNow = () => DateTime.UtcNow;
    }

    /// <summary>Test seam — substitutes the zone source and clock so the
    /// real WMI sensor class stays untouched. The parameterless constructor
    /// above binds ReadThermalZones / DateTime.UtcNow.</summary>
    internal SensorService(Func<List<ThermalZoneSample>?> readZones, Func<DateTime> utcNow)
    {
        _readZones = readZones;
        _utcNow = utcNow;
    }

    public void Init()
    {
        _cpuCores = Environment.ProcessorCount;

        try
        {
            // "% Processor Utility" = performance relative to base (can exceed 100%, same as Task Manager),
            // unlike "% Processor Time" which is capped at 100. This is what Afterburner/Razer/Widgets also use
            _cpuUsage = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total");
            // The first NextValue on a rate counter returns 0. Priming it here means the first
            // Read shows a real value.
            _cpuUsage.NextValue();
        }
        catch
        {
            try
            {
                // Fallback when the Processor Information category is missing; this counter is
                // capped at 100.
                _cpuUsage = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                _cpuUsage.NextValue();
            }
            catch { }
        }

        // Current speed % (includes turbo) -> real clock = BaseMhz * Perf/100
        try
        {
            _cpuPerf = new PerformanceCounter("Processor Information", "% Processor Performance", "_Total");
            _cpuPerf.NextValue();
        }
        catch { }

        try
        {
            _diskActivity = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total");
            _diskActivity.NextValue();
        }
        catch { }

        _cpuBaseMhz = ReadBaseClockMhz();

        _ramTotalGb = ReadTotalRamGb();

        // CPU temp implausibility / sensor-absent states must not carry
        // across a service relaunch.
        ResetThermalCache();

        InitNetCounters();

        InitNvml();
    }

    public SensorReading Read()
    {
        var r = new SensorReading { CpuCores = _cpuCores,
            CpuUsage = -1, GpuUsage = -1, DiskActivity = -1, NetDownKbps = -1, NetUpKbps = -1 };

        // Checked before the cached temperature read, so a disposed service skips the slow WMI
        // call.
        if (_disposed) return r; // Dispose can race an in-flight timer tick; counters are gone.

        // Runs outside the lock so the slow thermal read cannot hold up Dispose or a network
        // counter swap.
        var (temp, tempStatus) = ReadCpuTempCached();

lock (_gate)
{

        // Checked again under the lock because Dispose may have finished while the temperature was
        // read.
        if (_disposed) return r; // Dispose can race an in-flight timer tick; counters are gone.

        // Clamped to 0..100 even though Processor Utility can exceed 100.
        try { if (_cpuUsage != null) r.CpuUsage = Math.Clamp(_cpuUsage.NextValue(), 0, 100); } catch { r.CpuUsage = -1; }

        // Cheap sample: only feeds the stuck detector's "clock is
        // running" precondition, not a user-visible value.
        _thermalTracker.Stuck.NoteLoad(r.CpuUsage, _utcNow());

        try
        {
            var p = _cpuPerf?.NextValue(); // % Processor Performance (reads fine even at idle)
            // With no performance counter, 100% is assumed, so the clock shows the base frequency.
            // Example: 3600 MHz base at 125% gives 4500 MHz.
            double pct = p ?? 100;
            r.CpuClockMhz = _cpuBaseMhz > 0 ? (int)Math.Round(_cpuBaseMhz * pct / 100.0) : 0;
            // T-031: the honest number when the clock can't say ("0 MHz"
            // reads as broken, not as "unknown"). Same counter, no new read.
            r.CpuPerformancePercent = ClockLimitJudge.PerformancePercent(p);
        }
        catch { }

        // A Measured status with no value (such as a cached miss) is reported as NotRead, so the
        // panel never shows Measured without a number.
        r.CpuTempStatus = temp.HasValue
            ? CpuTempStatus.Measured
            : (tempStatus == CpuTempStatus.Measured ? CpuTempStatus.NotRead : tempStatus);
        r.CpuTempC = r.CpuTempStatus == CpuTempStatus.Measured ? temp : null;

        var mem = ReadMemory();
        r.RamUsedGb = mem.used; r.RamTotalGb = mem.total; r.RamPercent = mem.pct;

        try { if (_diskActivity != null) r.DiskActivity = Math.Clamp(_diskActivity.NextValue(), 0, 100); } catch { r.DiskActivity = -1; }

        try
        {
            double rx = 0, tx = 0; int n = 0;
            foreach (var (c, t) in _netCounters)
            {
                try { rx += c.NextValue(); tx += t.NextValue(); n++; } catch { }
            }
            // Bytes per second divided by 1024 gives KiB/s. Example: 2,097,152 B/s gives 2048. If
            // no interface could be read, the value stays at -1, not 0.
            if (n > 0) { r.NetDownKbps = rx / 1024.0; r.NetUpKbps = tx / 1024.0; }
        }
        catch { }

        ReadGpu(r);

        // Same read-time contract as every other field: Read() is the
        // single reader, the sampler's Confidence gate decides what to
        // do with a stale/low-confidence reading.
        r.ClockLimits = ClockLimits;

        return r;
}
    }

    // ---------------------------------------------------------------------

    // CPU base frequency in MHz (fixed value from the registry)
    private static int ReadBaseClockMhz()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // Only a positive int is accepted. Anything else yields 0, which turns the clock
            // display off.
            if (k?.GetValue("~MHz") is int mhz && mhz > 0) return mhz;
        }
        catch { }
        return 0;
    }

    /// <summary>Cached front end to the thermal zone read (R-015).
    /// Reuses the last zone read until <see cref="ThermalTtl"/> has passed
    /// — WMI is slow, must not run on every tick. Returns `status`
    /// alongside the temp so the caller can tell measured 0 C
    /// (real, `temp != null`) apart from never-read / unavailable /
    /// implausible (`temp == null`).</summary>
    internal (double? temp, CpuTempStatus status) ReadCpuTempCached()
    {
        if (_thermalUnavailable)
            return (null, _thermalStatus);

        var now = _utcNow();
        // Time-based cache. Within 10 s of the last attempt, the result is reused even when that
        // attempt failed.
        if (_thermalStamp != DateTime.MinValue && (now - _thermalStamp) < ThermalTtl)
            return (_thermalCached, _thermalStatus);

        // The stamp is set before the read, so a failing read is also retried only once every
        // ThermalTtl.
        _thermalStamp = now;

        var (temp, status) = CpuThermalJudge.Judge(_readZones(), _thermalTracker);

        if (temp.HasValue)
        {
            _thermalFailures = 0;
            _thermalEverSucceeded = true;
        }
        else if (!_thermalEverSucceeded && status is CpuTempStatus.NotRead or CpuTempStatus.NoSensor)
        {
            _thermalFailures++;
            if (_thermalFailures >= 3) _thermalUnavailable = true;
        }

        _thermalCached = temp;
        _thermalStatus = status;
        return (temp, status);
    }

    private void ResetThermalCache()
    {
        _thermalStamp = DateTime.MinValue;
        _thermalCached = null;
        _thermalStatus = CpuTempStatus.NotRead;
        _thermalFailures = 0;
        _thermalEverSucceeded = false;
        _thermalUnavailable = false;
        _thermalTracker.Reset();
    }

    /// <summary>Raw WMI ACPI thermal zone read. The SLOW call — only ever
    /// runs via <see cref="ReadCpuTempCached"/>, never per-tick. Null
    /// if WMI is unavailable entirely. Raw deci-Kelvin values are passed
    /// on unconverted.</summary>
    internal static List<ThermalZoneSample>? ReadThermalZones()
    {
        try
        {
            using var s = new System.Management.ManagementObjectSearcher("root\\WMI",
                "SELECT InstanceName, CurrentTemperature, PassiveTripPoint, CriticalTripPoint FROM MSAcpi_ThermalZoneTemperature");
            using var r = s.Get();
            var list = new List<ThermalZoneSample>();
            foreach (System.Management.ManagementObject o in r)
            {
                using (o)
                {
                    // Missing or non-uint WMI properties become null, not 0, so the judge can tell
                    // absent apart from zero.
                    list.Add(new ThermalZoneSample(
                        Instance: o["InstanceName"] as string ?? "",
                        CurrentTenthsK: o["CurrentTemperature"] as uint?,
                        PassiveTripTenthsK: o["PassiveTripPoint"] as uint?,
                        CriticalTripTenthsK: o["CriticalTripPoint"] as uint?));
                }
            }
            return list;
        }
        catch
        {
            return null;
        }
    }

    private (double used, double total, double pct) ReadMemory()
    {
        try
        {
            // GlobalMemoryStatusEx needs dwLength set to the struct size, or the call fails.
            var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref ms))
            {
                // Bytes divided by 2^30 give GiB. Example: 17,179,869,184 bytes gives 16.0.
                double total = ms.ullTotalPhys / 1073741824.0, free = ms.ullAvailPhys / 1073741824.0;
                double used = total - free;
                return (used, total, ms.dwMemoryLoad);
            }
        }
        catch { }
        // On failure, the total from Init is kept so the panel still shows capacity.
        return (0, _ramTotalGb, 0);
    }

    private static double ReadTotalRamGb()
    {
        try
        {
            var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref ms))
                return ms.ullTotalPhys / 1073741824.0;
        }
        catch { }
        return 0;
    }

    // Counters per Network Interface (without Loopback/isatap/Teredo), summed.
    // Virtual adapters (VPN/Hyper-V/sharing) do count - they carry real traffic too.
    private void InitNetCounters()
    {
        _netNames = ListNetInstances();
        _netCounters.AddRange(BuildNetCounters(_netNames));
    }

    // Windows can bring up new Network Interface counters WHILE the program
    // is running - the list taken at Init is then missing them. If the set
    // of names changed, build the new counters first and swap them under the
    // lock, so that Read() never sees a disposed counter. The old ones are
    // disposed only after the swap.
    public void RefreshNetCountersIfChanged()
    {
        if (_disposed) return;
        var names = ListNetInstances();
        // The performance counter service can be mid-restart - the listing
        // comes back empty for a single tick. Keep the current counters then.
        if (names.Count == 0) return;
        if (SameNetSet(names, _netNames)) return;

        var fresh = BuildNetCounters(names);
        List<(PerformanceCounter rx, PerformanceCounter tx)> old;
lock (_gate)
{
        // Dispose won the race. The new counters are released here, since nothing else will own
        // them.
        if (_disposed) { DisposeNetCounters(fresh); return; }
        // Copied before Clear so the old counters can be disposed after the lock is released.
        old = new List<(PerformanceCounter rx, PerformanceCounter tx)>(_netCounters);
        _netCounters.Clear();
        _netCounters.AddRange(fresh);
        _netNames = names;
}
        DisposeNetCounters(old);
    }

    // Counter categories are occasionally left torn right after an update
    // (InstanceName throws "Category does not exist") - treat it as an empty list.
    private static List<string> ListNetInstances()
    {
        var names = new List<string>();
        try
        {
            var cat = new PerformanceCounterCategory("Network Interface");
            foreach (var inst in cat.GetInstanceNames())
            {
                // Filtering is case-insensitive by substring, so any name containing these words
                // is left out.
                var l = inst.ToLowerInvariant();
                if (l.Contains("loopback") || l.Contains("isatap") || l.Contains("teredo")) continue;
                names.Add(inst);
            }
        }
        catch { }
        return names;
    }

    // Build, prewarm and hold both byte counters for one interface.
    // NextValue() on a byte rate is meaningless once: rate = delta/Δt needs two samples.
    // Left to Read(), the first sample is 0 and Down/Up in the panel stay blank until the next tick.
    private static List<(PerformanceCounter rx, PerformanceCounter tx)> BuildNetCounters(List<string> names)
    {
        var list = new List<(PerformanceCounter rx, PerformanceCounter tx)>();
        foreach (var name in names)
        {
            try
            {
                var rx = new PerformanceCounter("Network Interface", "Bytes Received/sec", name);
                var tx = new PerformanceCounter("Network Interface", "Bytes Sent/sec", name);
                rx.NextValue(); tx.NextValue(); // prewarm base
                list.Add((rx, tx));
            }
            catch { }
        }
        return list;
    }

    // Same interface names, regardless of order and case.
    private static bool SameNetSet(List<string> a, List<string> b) =>
        a.Count == b.Count && new HashSet<string>(a, StringComparer.OrdinalIgnoreCase).SetEquals(b);

    // A failing Dispose on one counter must not stop the others from being released.
    private static void DisposeNetCounters(List<(PerformanceCounter rx, PerformanceCounter tx)> list)
    {
        foreach (var (rx, tx) in list)
        {
            try { rx.Dispose(); } catch { }
            try { tx.Dispose(); } catch { }
        }
    }

    private void InitNvml()
    {
        try
        {
            if (NvmlInit() != 0) return; // NVIDIA card absent - not an error
            // NVML was initialised, so it is shut down again when no device 0 exists. Only the
            // first GPU is ever monitored.
            if (NvmlGetHandle(0, out _nvmlDevice) != 0) { NvmlShutdown(); return; }
            var nameBuf = new byte[96];
            if (NvmlGetName(_nvmlDevice, nameBuf, (uint)nameBuf.Length) == 0)
                _nvmlName = System.Text.Encoding.ASCII.GetString(nameBuf).TrimEnd('\0', ' ');
            _nvmlReady = true;
        }
        catch { _nvmlReady = false; }
    }

    private void ReadGpu(SensorReading r)
    {
        if (_nvmlReady)
        {
            r.GpuNvml = true;
            r.GpuName = _nvmlName;
            try
            {
                // Each NVML figure is read on its own, so one unsupported query leaves only its
                // field at its default.
                if (NvmlGetUtil(_nvmlDevice, out var u) == 0) r.GpuUsage = u.gpu;
            }
            catch { }
            try
            {
                if (NvmlGetTemp(_nvmlDevice, 0, out var t) == 0) r.GpuTempC = t;
            }
            catch { }
            try
            {
                if (NvmlGetClock(_nvmlDevice, 0, out var c) == 0) r.GpuCoreClockMhz = (int)c;
            }
            catch { }
            try
            {
                if (NvmlGetClock(_nvmlDevice, 2, out var m) == 0) r.GpuMemClockMhz = (int)m;
            }
            catch { }
            try
            {
                if (NvmlGetMem(_nvmlDevice, out var m) == 0)
                {
                    r.GpuVramUsedGb = m.used / 1073741824.0;
                    r.GpuVramTotalGb = m.total / 1073741824.0;
                }
            }
            catch { }
            try
            {
                // NVML reports milliwatts. Example: 215,400 mW gives 215.4 W.
                if (NvmlGetPower(_nvmlDevice, out var mw) == 0) r.GpuPowerW = Math.Round(mw / 1000.0, 1);
            }
            catch { }
            try
            {
                if (NvmlGetFan(_nvmlDevice, out var f) == 0) r.GpuFanPercent = (int)f;
            }
            catch { }
            return;
        }

        // Non-NVIDIA path: usage comes from the shared sampler, and the rest from vendor sensors
        // chosen by the vendor name.
        r.GpuName = MainWindow.SysInfo?.GpuName ?? "GPU";
        r.GpuUsage = GpuUsageSampler.LatestPercent;
        var vendor = MainWindow.SysInfo?.GpuVendor ?? "";
        try
        {
            bool ok = false;
            VendorGpuSensors.GpuSensors v = default;
            if (vendor.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0
                || vendor.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0)
                ok = VendorGpuSensors.TryReadAmd(out v);
            else if (vendor.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0)
                ok = VendorGpuSensors.TryReadIntel(out v);
            if (ok)
            {
                if (v.TempC.HasValue) r.GpuTempC = v.TempC;
                if (v.FanPercent.HasValue) r.GpuFanPercent = v.FanPercent;
                if (v.CoreClockMhz.HasValue) r.GpuCoreClockMhz = v.CoreClockMhz.Value;
            }
        }
        catch { }
    }

    public void Dispose()
    {
lock (_gate)
{
        // Dispose is idempotent. The lock makes sure an in-flight Read or network swap finishes
        // before counters are released.
        if (_disposed) return;
        _disposed = true;

        try { _cpuUsage?.Dispose(); } catch { }
        try { _cpuPerf?.Dispose(); } catch { }
        try { _diskActivity?.Dispose(); } catch { }
        DisposeNetCounters(_netCounters);
        _netCounters.Clear();
        _netNames = new List<string>();
        // Clears thermal state so a later Init starts with no leftover unavailable or failure
        // count.
        ResetThermalCache();

        if (_nvmlReady) { try { NvmlShutdown(); } catch { } _nvmlReady = false; }
}
    }
}
