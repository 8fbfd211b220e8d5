using System.Runtime.InteropServices;

namespace TelneVia.Services;

/// <summary>
/// Vendor GPU sensor readout via native driver libraries.
/// <para>
/// <list type="bullet">
///   <item><b>AMD</b>: ADL2 through atiadlxx.dll, called directly. Temp + fan% + core
///         clock straight from the driver.</item>
///   <item><b>Intel</b>: no reader; the Intel query always reports nothing.</item>
/// </list>
/// </para>
/// </summary>
public static class VendorGpuSensors
{
    // ADL return codes / constants
    private const int ADL_OK = 0;
    private const int ADL_OD6_FANSPEED_TYPE_PERCENT = 1;

    [DllImport("atiadlxx.dll")]
    private static extern int ADL2_Main_Control_Create(ADL_Main_Memory_Alloc cb, int enumConnected, out nint context);
    [DllImport("atiadlxx.dll")]
    private static extern int ADL2_Main_Control_Destroy(nint context);
    [DllImport("atiadlxx.dll")]
    private static extern int ADL2_Adapter_NumberOfAdapters_Get(nint context, out int num);
    [DllImport("atiadlxx.dll")]
    private static extern int ADL2_Overdrive6_Temperature_Get(nint context, int adapter, out int tempMilliC);
    [DllImport("atiadlxx.dll")]
    private static extern int ADL2_Overdrive6_FanSpeed_Get(nint context, int adapter, ref ADLOD6FanSpeedInfo info);
    [DllImport("atiadlxx.dll")]
    private static extern int ADL2_Overdrive6_CurrentStatus_Get(nint context, int adapter, ref ADLOD6CurrentStatus status);

    // Matches ADL_OD6_CURRENTSTATUS exactly (9 ints).
    private struct ADLOD6CurrentStatus
    {
        /// <summary>
        /// Field order and count must stay exactly as they are, because the native side fills this
        /// memory by position.
        /// </summary>
        public int iEngineClock, iMemoryClock, iActivityPercent, iCurrentPerformanceLevel;
        public int iCurrentBusSpeed, iCurrentBusLanes, iMaximumBusLanes, iExtValue, iExtMask;
    }
    // Matches ADLOD6FanSpeedInfo exactly (5 ints).
    private struct ADLOD6FanSpeedInfo
    {
        public int iSpeedType, iFanSpeedPercent, iFanSpeedRPM, iExtValue, iExtMask;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ADL_Main_Memory_Alloc(int size);

    /// <summary>
    /// Held in a static field so the delegate is not collected while native code may still call it.
    /// </summary>
    private static readonly ADL_Main_Memory_Alloc _adlAllocDelegate = AdlAlloc;
    // CoTaskMemAlloc so host-side Marshal.FreeCoTaskMem is correct ownership.
    private static nint AdlAlloc(int size) => Marshal.AllocCoTaskMem(size);

    /// <summary>Open a transient ADL2 context. Caller MUST close it.
    /// -1 = the call succeeded but returned no context, otherwise the raw
    /// ADL status.</summary>
    internal static int OpenAdlContext(out nint context)
    {
        int r = ADL2_Main_Control_Create(_adlAllocDelegate, 1 /*connected adapters only*/, out context);
        // A context returned alongside a failure status is closed so it does not leak.
        if (r < 0 || context == nint.Zero)
        {
            CloseAdlContext(context);
            context = nint.Zero;
            return r < 0 ? r : -1;
        }
        return r;
    }

    internal static void CloseAdlContext(nint context)
    {
        if (context != nint.Zero) { try { ADL2_Main_Control_Destroy(context); } catch { } }
    }

    /// <summary>Free an ADL-owned buffer. No-op if null.</summary>
    internal static void FreeAdlMemory(nint p) { if (p != nint.Zero) Marshal.FreeCoTaskMem(p); }

    public struct GpuSensors
    {
        public double? TempC;
        public int? FanPercent;
        public int? CoreClockMhz;
        public bool Any => TempC.HasValue || FanPercent.HasValue || CoreClockMhz.HasValue;
    }

    /// <summary>Read AMD GPU sensors via ADL2. Adapters with an unsupported
    /// query are skipped; the first one yielding a valid temp wins.</summary>
    public static bool TryReadAmd(out GpuSensors s)
    {
        s = default;
        nint ctx = nint.Zero;
        try
        {
            // A nonzero but non-negative status also counts as failure here, so only ADL_OK with a
            // real context proceeds.
            if (OpenAdlContext(out ctx) != ADL_OK || ctx == nint.Zero) return false;
            if (ADL2_Adapter_NumberOfAdapters_Get(ctx, out int n) != ADL_OK || n <= 0) return false;
            // Only the first eight adapters are tried, even when the driver reports more.
            for (int i = 0; i < n && i < 8; i++)
            {
                try
                {
                    if (ADL2_Overdrive6_Temperature_Get(ctx, i, out int tempMC) != ADL_OK || tempMC <= 0)
                        continue;
                    // The driver reports millidegrees, so 45500 becomes 45.5 °C, rounded to one
                    // decimal.
                    s.TempC = Math.Round(tempMC / 1000.0, 1);
                    var fi = new ADLOD6FanSpeedInfo();
                    // Fan percent is taken only when the percent bit is set in iSpeedType; an
                    // RPM-only reading leaves FanPercent null.
                    if (ADL2_Overdrive6_FanSpeed_Get(ctx, i, ref fi) == ADL_OK &&
                        (fi.iSpeedType & ADL_OD6_FANSPEED_TYPE_PERCENT) != 0)
                        s.FanPercent = fi.iFanSpeedPercent;
                    var cs = new ADLOD6CurrentStatus();
                    if (ADL2_Overdrive6_CurrentStatus_Get(ctx, i, ref cs) == ADL_OK && cs.iEngineClock > 0)
                        s.CoreClockMhz = cs.iEngineClock / 100; // driver reports 10 kHz units
                    // The first adapter with a positive temperature ends the loop, whether or not
                    // fan and clock were read; s.Any is then always true here because TempC is
                    // set.
                    return s.Any;
                }
                catch { /* next adapter */ }
            }
            return false;
        }
        catch { return false; }
        finally { CloseAdlContext(ctx); }
    }

    /// <summary>Intel: always false; there is no Intel reader.</summary>
    public static bool TryReadIntel(out GpuSensors s)
    {
        s = default;
        return false;
    }
}
