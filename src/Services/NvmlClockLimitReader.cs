/*
 * Reads clock-limit information for the first NVIDIA GPU through the driver's nvml.dll. TryOpen
 * initialises the library, takes the device handle at index 0 and its name, and wraps the handle
 * in NativeApi. Read then runs Collect over that api and hands the raw answers to
 * ClockLimitJudge.ComposeGpu. Collect asks for the current and supported reason masks, five field
 * counters in one batch, four temperature thresholds, the enforced power limit and the graphics
 * maximum clock. Dispose shuts the library down once, and after that Read returns
 * GpuClockLimits.Unreadable without calling into it.
 */
using System;
using System.Runtime.InteropServices;
using TelneVia.Models;

namespace TelneVia.Services;

// NVIDIA's card's own answer, through the driver's own library.
internal sealed class NvmlClockLimitReader : IGpuLimitReader, IDisposable
{
    /// <summary>
    /// Field IDs sent in the single nvmlDeviceGetFieldValues batch. F in Collect finds each answer
    /// by matching FieldId, so array order doesn't matter.
    /// </summary>
    internal const uint FieldSwPowerCap = 74;
    internal const uint FieldSyncBoost = 76;
    internal const uint FieldSwThermalSlowdown = 269;
    internal const uint FieldHwThermalSlowdown = 270;
    internal const uint FieldHwPowerBrake = 271;

    /// <summary>
    /// Values passed as the threshold-type and clock-type arguments. Collect asks for each of the
    /// four thresholds in a separate call.
    /// </summary>
    internal const int ThresholdShutdown = 0;
    internal const int ThresholdSlowdown = 1;
    internal const int ThresholdGpuMax = 3;
    internal const int ThresholdAcousticCurrent = 5;
    internal const int ClockGraphics = 0;

    /// <summary>
    /// Device-bound calls, always a NativeApi here, because the only constructor is private and is
    /// reached through TryOpen.
    /// </summary>
    private readonly INvmlLimitApi _api;
    /// <summary>
    /// Null when nvmlDeviceGetName failed; ComposeGpu receives it as is.
    /// </summary>
    private readonly string? _name;
    /// <summary>
    /// Set once by Dispose. Read checks it so that no call reaches the library after shutdown.
    /// </summary>
    private bool _disposed;

    // ===== the library's own ABI, reached by name =====
    [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")]
    private static extern int NvmlInit();

    /// <summary>
    /// Paired with NvmlInit: TryOpen calls it when no handle is found, and Dispose calls it
    /// otherwise.
    /// </summary>
    [DllImport("nvml.dll", EntryPoint = "nvmlShutdown")]
    private static extern int NvmlShutdown();

    /// <summary>
    /// Each import returns a status as int; the code treats 0 as success and any other value as no
    /// answer.
    /// </summary>
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
    private static extern int NvmlGetHandle(uint index, out IntPtr device);

    /// <summary>
    /// Writes the name into the caller's buffer, bounded by the length passed.
    /// </summary>
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetName")]
    private static extern int NvmlGetName(IntPtr device, byte[] name, uint length);

    /// <summary>
    /// The event-reason and throttle-reason pairs each return a reason bitmask. Collect uses a
    /// throttle-reason entry only as a fallback.
    /// </summary>
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetCurrentClocksEventReasons")]
    private static extern int NvmlGetEventReasons(IntPtr device, out ulong reasons);

    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetCurrentClocksThrottleReasons")]
    private static extern int NvmlGetThrottleReasons(IntPtr device, out ulong reasons);

    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetSupportedClocksEventReasons")]
    private static extern int NvmlGetSupportedEventReasons(IntPtr device, out ulong reasons);

    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetSupportedClocksThrottleReasons")]
    private static extern int NvmlGetSupportedThrottleReasons(IntPtr device, out ulong reasons);

    /// <summary>
    /// Results are written back into the array, hence [In, Out]. NativeApi passes the array length
    /// as the count.
    /// </summary>
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetFieldValues")]
    private static extern int NvmlGetFieldValues(IntPtr device, int count,
        [In, Out] NvmlFieldValue[] values);

    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetTemperatureThreshold")]
    private static extern int NvmlGetTempThreshold(IntPtr device, int thresholdType,
        out uint tempC);

    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetEnforcedPowerLimit")]
    private static extern int NvmlGetEnforcedPowerLimit(IntPtr device, out uint milliwatts);

    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMaxClockInfo")]
    private static extern int NvmlGetMaxClock(IntPtr device, int clockType, out uint mhz);

    /// <summary>
    /// Binds the device handle so INvmlLimitApi callers pass none. Collect takes the interface, so
    /// it runs the same over this or any other implementation.
    /// </summary>
    private sealed class NativeApi : INvmlLimitApi
    {
        private readonly IntPtr _d;
        public NativeApi(IntPtr device) => _d = device;

        public int CurrentEventReasons(out ulong reasons) => NvmlGetEventReasons(_d, out reasons);
        public int CurrentThrottleReasons(out ulong reasons) => NvmlGetThrottleReasons(_d, out reasons);
        public int SupportedEventReasons(out ulong reasons) => NvmlGetSupportedEventReasons(_d, out reasons);

        public int SupportedThrottleReasons(out ulong reasons) =>
            NvmlGetSupportedThrottleReasons(_d, out reasons);

        public int FieldValues(NvmlFieldValue[] values) =>
            NvmlGetFieldValues(_d, values.Length, values);

        public int TemperatureThreshold(int thresholdType, out uint tempC) =>
            NvmlGetTempThreshold(_d, thresholdType, out tempC);

        public int EnforcedPowerLimit(out uint milliwatts) => NvmlGetEnforcedPowerLimit(_d, out milliwatts);

        public int MaxClock(int clockType, out uint mhz) => NvmlGetMaxClock(_d, clockType, out mhz);
    }

    private NvmlClockLimitReader(IntPtr device, string? name)
    {
        _api = new NativeApi(device);
        _name = name;
    }

    // Null is a verdict here as well: no driver, no library, or no device in position 0.
    public static NvmlClockLimitReader? TryOpen()
    {
        try
        {
            // A non-zero status from init returns null without calling shutdown.
            if (NvmlInit() != 0) return null;
            if (NvmlGetHandle(0, out IntPtr device) != 0)
            {
                NvmlShutdown();
                return null;
            }
            string? name = null;
            // The buffer starts zero-filled, so the trailing NULs left after the name are trimmed.
            // A failed name read keeps name null but still returns a reader.
            byte[] buf = new byte[96];
            if (NvmlGetName(device, buf, (uint)buf.Length) == 0)
                name = System.Text.Encoding.ASCII.GetString(buf).TrimEnd('\0', ' ');
            return new NvmlClockLimitReader(device, name);
        }
        catch
        {
            // No driver in place - the genuinely expected case.
            return null;
        }
    }

    public GpuClockLimits Read()
    {
        if (_disposed) return GpuClockLimits.Unreadable;
        string? name = _name;
        // Collect makes every call afresh on each Read. Only the name is cached from TryOpen.
        return ClockLimitJudge.ComposeGpu(name, Collect(_api));
    }

    // The five flag fields go through one call. Where the driver lacks the event-reason
    // entry points, the older throttle-reason ones are asked instead.
    internal static NvmlLimitAnswers Collect(INvmlLimitApi api)
    {
        // Return code 13 from the event-reason call switches to the throttle-reason call. Any
        // other code is kept in the answer as it is.
        var whose = NvmlAnswer<ulong>.Of(() => (api.CurrentEventReasons(out ulong r), r));
        if (whose.Ret == 13)
            whose = NvmlAnswer<ulong>.Of(() => (api.CurrentThrottleReasons(out ulong r), r));

        // The supported mask follows the same fallback rule, independently of what happened to the
        // current mask.
        var banned = NvmlAnswer<ulong>.Of(() => (api.SupportedEventReasons(out ulong r), r));
        if (banned.Ret == 13) banned = NvmlAnswer<ulong>.Of(() => (api.SupportedThrottleReasons(out ulong r), r));

        NvmlFieldValue[] fields =
        [
            new() { FieldId = FieldSwPowerCap },
            new() { FieldId = FieldSyncBoost },
            new() { FieldId = FieldSwThermalSlowdown },
            new() { FieldId = FieldHwThermalSlowdown },
            new() { FieldId = FieldHwPowerBrake },
        ];
        // A non-zero status or an exception marks the whole batch unread, so all five counters
        // become null together.
        bool fieldsRead;
        try { fieldsRead = api.FieldValues(fields) == 0; }
        catch { fieldsRead = false; }
        // Looks an answer up by ID. For example, F(FieldHwPowerBrake) scans to the fifth element
        // and converts it through ClockLimitJudge.FieldCounter.
        ulong? F(uint id)
        {
            if (!fieldsRead) return null;
            foreach (var f in fields)
                if (f.FieldId == id) return ClockLimitJudge.FieldCounter(f);
            return null;
        }

        // The temperature, power and clock calls each go through NvmlAnswer.Of and carry their own
        // status, so one failing call doesn't replace the others' answers.
        return new NvmlLimitAnswers(
            whose, banned,
            F(FieldSwPowerCap), F(FieldSyncBoost), F(FieldSwThermalSlowdown),
            F(FieldHwThermalSlowdown), F(FieldHwPowerBrake),
            NvmlAnswer<uint>.Of(() => (api.TemperatureThreshold(ThresholdSlowdown, out uint v), v)),
            NvmlAnswer<uint>.Of(() => (api.TemperatureThreshold(ThresholdShutdown, out uint v), v)),
            NvmlAnswer<uint>.Of(() => (api.TemperatureThreshold(ThresholdGpuMax, out uint v), v)),
            NvmlAnswer<uint>.Of(() => (api.TemperatureThreshold(ThresholdAcousticCurrent, out uint v), v)),
            NvmlAnswer<uint>.Of(() => (api.EnforcedPowerLimit(out uint v), v)),
            NvmlAnswer<uint>.Of(() => (api.MaxClock(ClockGraphics, out uint v), v)));
    }

    public void Dispose()
    {
        // A second Dispose returns here, so NvmlShutdown runs at most once per reader.
        if (_disposed) return;
        _disposed = true;
        try { NvmlShutdown(); } catch { /* no driver, nothing attached */ }
    }
}
