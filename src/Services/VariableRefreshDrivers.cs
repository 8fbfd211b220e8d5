/*
 * Builds a list of desktop displays from the Windows display APIs and wraps the NVIDIA and AMD
 * driver libraries used to query variable-refresh support. ReadWindowsDisplays enumerates attached
 * GDI devices and merges in per-source details from Targets, which walks the active display-config
 * paths. NvapiDisplays and AdlDisplays are thin call wrappers: each returns the native status code
 * and fills out-parameters, leaving interpretation to callers. AdlDisplays keeps one context
 * handle, so Open must run before its other methods and Close afterwards. The fixed offsets and
 * sizes below let raw native buffers be read with BitConverter instead of marshalled structs.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;

namespace TelneVia.Services;

internal static class VariableRefreshDrivers
{
    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint devNum, ref DisplayDeviceW displayDevice, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPaths, out uint numModes);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(
        uint flags,
        ref uint numPaths,
        [Out] byte[] paths,
        ref uint numModes,
        [Out] byte[] modes,
        IntPtr topology);

    /// <summary>
    /// The same native export is bound twice with different packet types, so each request kind
    /// marshals its own layout; the header's Type field selects which request the driver fills.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "DisplayConfigGetDeviceInfo")]
    private static extern int GetSourceName(ref DisplayConfigSourceDeviceName packet);

    [DllImport("user32.dll", EntryPoint = "DisplayConfigGetDeviceInfo")]
    private static extern int GetTargetName(ref DisplayConfigTargetDeviceName packet);

    private const uint DisplayDeviceAttachedToDesktop = 0x00000001;
    private const uint DisplayDevicePrimaryDevice = 0x00000004;
    internal const uint QdcOnlyActivePaths = 0x00000002;
    internal const int DeviceInfoGetSourceName = 1;
    internal const int DeviceInfoGetTargetName = 2;
    /// <summary>
    /// Byte layout of one display-config path record. For path i=2, at=144: the source adapter id
    /// is read at 144..151, the source id at 152, the target adapter at 164 and the target id at
    /// 172.
    /// </summary>
    internal const int PathInfoSize = 72;
    internal const int ModeInfoSize = 64;
    internal const int PathSourceAdapter = 0;
    internal const int PathSourceId = 8;
    internal const int PathTargetAdapter = 20;
    internal const int PathTargetId = 28;
    private const int ErrorInsufficientBuffer = 122;
    /// <summary>
    /// Byte layout of one ADL adapter record and one ADL display record, read by ParseAdapters and
    /// ParseDisplays.
    /// </summary>
    internal const int AdapterInfoSize = 1572;
    internal const int AdapterIndexOffset = 4;
    internal const int AdapterDisplayNameOffset = 536;
    internal const int AdapterPresentOffset = 792;
    internal const int DisplayInfoSize = 552;
    internal const int DisplayLogicalIndexOffset = 0;
    internal const int DisplayLogicalAdapterOffset = 8;
    internal const int DisplayInfoValueOffset = 548;

    /// <summary>
    /// Per-GDI-source tally: how many active paths feed it, the output technology of the first
    /// target that answered, and the trimmed monitor names, with an empty string for any blank
    /// name.
    /// </summary>
    private sealed class SourceTargets { public int Count; public int? Technology; public readonly List<string> Names = new(); }

    /// <summary>
    /// Returns null when anything throws, so callers can tell a failed query apart from a machine
    /// with no attached displays.
    /// </summary>
    internal static IReadOnlyList<VariableRefreshCheck.WindowsDisplay>? ReadWindowsDisplays()
    {
        try
        {
            var targets = Targets();
            var displays = new List<VariableRefreshCheck.WindowsDisplay>();
            DisplayDeviceW device = default;
            device.Cb = (uint)Marshal.SizeOf<DisplayDeviceW>();
            // At most 64 device indices are probed. The struct is reset and Cb set again on every
            // step because the API requires Cb to equal the struct size on each call.
            for (uint i = 0; i < 64 && EnumDisplayDevices(null, i, ref device, 0); i++, device = default, device.Cb = (uint)Marshal.SizeOf<DisplayDeviceW>())
            {
                // Devices not attached to the desktop, or with no name, are skipped.
                if ((device.StateFlags & DisplayDeviceAttachedToDesktop) == 0 || string.IsNullOrEmpty(device.DeviceName)) continue;
                targets.TryGetValue(device.DeviceName, out var reported);
                // Blank names added by Targets are dropped here, and duplicates are removed. Two
                // mirrored monitors named A and B on one source give "A + B" and a count of 2. A
                // source Targets never saw gets a null name, a null connection and a count of 1.
                var combinedNames = reported?.Names.Where(n => n.Length > 0).Distinct().ToList();
                displays.Add(new VariableRefreshCheck.WindowsDisplay(
                    device.DeviceName,
                    combinedNames is { Count: > 0 } ? string.Join(" + ", combinedNames) : null,
                    (device.StateFlags & DisplayDevicePrimaryDevice) != 0,
                    VariableRefreshCheck.VendorFromDeviceId(device.DeviceId),
                    device.DeviceString ?? "",
                    reported?.Technology is { } tech ? VariableRefreshCheck.ConnectionText(tech) : null,
                    Math.Max(1, reported?.Count ?? 1)));
            }
            return displays;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keys are GDI source names compared case-insensitively, so the lookup by EnumDisplayDevices
    /// names matches regardless of case. Any failure yields whatever was collected so far, possibly
    /// empty.
    /// </summary>
    private static Dictionary<string, SourceTargets> Targets()
    {
        var result = new Dictionary<string, SourceTargets>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var paths = Array.Empty<byte>();
            var modes = Array.Empty<byte>();
            uint pathCount = 0, modeCount = 0;
            int status = ErrorInsufficientBuffer;
            // Sizes are fetched again and the query retried, up to three attempts, only while the
            // query reports an insufficient buffer.
            for (int attempt = 0; attempt < 3 && status == ErrorInsufficientBuffer; attempt++)
            {
                if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out pathCount, out modeCount) != 0)
                    return result;
                // A zero path count, or counts above 256 paths or 512 modes, end the scan with an
                // empty result. This bounds the buffers at 18432 and 32768 bytes.
                if (pathCount == 0 || pathCount > 256 || modeCount > 512)
                    return result;
                paths = new byte[(int)pathCount * PathInfoSize];
                modes = new byte[(int)modeCount * ModeInfoSize];
                status = QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero);
            }
            // Any non-zero status, including a buffer shortage still present after the third
            // attempt, gives an empty result.
            if (status != 0) return result;

            // pathCount now holds the number of records the query actually wrote.
            for (int i = 0; i < pathCount; i++)
            {
                int at = i * PathInfoSize;
                var source = new DisplayConfigSourceDeviceName
                {
                    Header = Header(DeviceInfoGetSourceName, Marshal.SizeOf<DisplayConfigSourceDeviceName>(), paths, at + PathSourceAdapter, at + PathSourceId)
                };
                // A path whose source name cannot be resolved is ignored entirely and contributes
                // no count.
                if (GetSourceName(ref source) != 0 || string.IsNullOrEmpty(source.ViewGdiDeviceName)) continue;
                var target = new DisplayConfigTargetDeviceName
                {
                    Header = Header(DeviceInfoGetTargetName, Marshal.SizeOf<DisplayConfigTargetDeviceName>(), paths, at + PathTargetAdapter, at + PathTargetId)
                };
                if (!result.TryGetValue(source.ViewGdiDeviceName, out var entry)) result[source.ViewGdiDeviceName] = entry = new SourceTargets();
                // The path is counted even when the target-name request below fails, so Count can
                // exceed the number of names.
                entry.Count++;
                if (GetTargetName(ref target) == 0)
                {
                    entry.Names.Add(string.IsNullOrWhiteSpace(target.MonitorFriendlyDeviceName)
                        ? "" : target.MonitorFriendlyDeviceName.Trim());
                    // Only the first successful target sets Technology; later targets on the same
                    // source leave it unchanged.
                    entry.Technology ??= target.OutputTechnology;
                }
            }
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// Reads the adapter id as a low unsigned half and a high signed half from eight consecutive
    /// bytes, plus the id, out of one path record.
    /// </summary>
    private static DisplayConfigHeader Header(int type, int size, byte[] paths, int adapterAt, int idAt) => new()
    {
        Type = type,
        Size = size,
        AdapterIdLow = BitConverter.ToUInt32(paths, adapterAt),
        AdapterIdHigh = BitConverter.ToInt32(paths, adapterAt + 4),
        Id = BitConverter.ToUInt32(paths, idAt)
    };

    [StructLayout(LayoutKind.Sequential)]
    internal struct DisplayConfigHeader
    {
        public int Type;
        public int Size;
        public uint AdapterIdLow;
        public int AdapterIdHigh;
        public uint Id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DisplayConfigSourceDeviceName
    {
        public DisplayConfigHeader Header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string ViewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DisplayConfigTargetDeviceName
    {
        public DisplayConfigHeader Header;
        public uint Flags;
        public int OutputTechnology;
        public ushort EdidManufactureId, EdidProductCodeId;
        public uint ConnectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string MonitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string MonitorDevicePath;
    }

    /// <summary>
    /// Cb must be set to the marshalled size before each EnumDisplayDevices call. StateFlags is
    /// tested against the attached and primary bits above.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DisplayDeviceW
    {
        public uint Cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>
    /// Filled by ADL2_Display_FreeSync_Cap. Only Caps, the two refresh bounds and LabelIndex are
    /// passed on to callers.
    /// </summary>
    internal struct AdlFreeSyncCap
    {
        public int Caps;
        public int MinRefreshRateInMicroHz;
        public int MaxRefreshRateInMicroHz;
        public byte LabelIndex;
        public byte Reserved0;
        public byte Reserved1;
        public byte Reserved2;
        public int ReservedInt0;
        public int ReservedInt1;
        public int ReservedInt2;
        public int ReservedInt3;
    }

    internal struct NvVrrInfoV1 { public uint Version, Flags, ReservedEx0, ReservedEx1, ReservedEx2, ReservedEx3; }
    /// <summary>
    /// Version tag combining struct size and version number: six uints make 24 bytes, so the value
    /// is 0x18 | 0x10000 = 0x10018. NvMonitorCapsVer1 follows the same pattern, 0x44 | 0x10000.
    /// </summary>
    internal static readonly uint NvVrrInfoVer1 = (uint)(Marshal.SizeOf<NvVrrInfoV1>() | (1 << 16));
    internal const int NvMonitorCapsSize = 0x44;
    internal const int NvMonitorCapsValidOffset = 16;
    internal const int NvMonitorCapsDataOffset = 17;
    internal const uint NvMonitorCapsVer1 = 0x10044;
    internal const uint NvMonitorCapsTypeGeneric = 0x1002;

    /// <summary>
    /// Builds a 68-byte zeroed request with the version in bytes 0..3, the size as a ushort in
    /// bytes 4..5 and the type in bytes 8..11.
    /// </summary>
    internal static byte[] MonitorCapsRequest()
    {
        var buf = new byte[NvMonitorCapsSize];
        BitConverter.GetBytes(NvMonitorCapsVer1).CopyTo(buf, 0);
        BitConverter.GetBytes((ushort)NvMonitorCapsSize).CopyTo(buf, 4);
        BitConverter.GetBytes(NvMonitorCapsTypeGeneric).CopyTo(buf, 8);
        return buf;
    }

    /// <summary>
    /// A buffer shorter than 68 bytes gives (false, 0). Otherwise bit 0 of byte 16 is the valid
    /// flag and byte 17 is returned whole as caps.
    /// </summary>
    internal static (bool valid, byte caps) DecodeMonitorCaps(byte[] buf)
    {
        if (buf.Length < NvMonitorCapsSize) return (false, 0);
        return ((buf[NvMonitorCapsValidOffset] & 1) != 0, buf[NvMonitorCapsDataOffset]);
    }

    internal sealed class NvapiDisplays : INvapiDisplays
    {
        [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr nvapi_QueryInterface(uint id);

        internal const uint IdInitialize = 0x0150E828;
        internal const uint IdUnload = 0xD22BDD7E;
        internal const uint IdGetMonitorCapabilities = 0x3B05C7E1;
        internal const uint IdGetDisplayIdByDisplayName = 0xAE457190;
        internal const uint IdGetVrrInfo = 0xDF8FDA57;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int DisplayIdByNameFn([MarshalAs(UnmanagedType.LPStr)] string displayName, out uint displayId);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetVrrInfoFn(uint displayId, ref NvVrrInfoV1 info);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetMonitorCapsFn(uint displayId, [In, Out] byte[] caps);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NoArgsFn();

        /// <summary>
        /// The function pointer is looked up on every call and not cached. A zero pointer yields
        /// null, and callers then return -3 instead of invoking anything.
        /// </summary>
        private static T? Fn<T>(uint id) where T : Delegate
        {
            IntPtr p = nvapi_QueryInterface(id);
            return p == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(p);
        }

        public int Initialize() => Fn<NoArgsFn>(IdInitialize)?.Invoke() ?? -3;
        public void Unload() => Fn<NoArgsFn>(IdUnload)?.Invoke();

        public int DisplayIdByName(string gdiName, out uint displayId)
        {
            displayId = 0;
            var f = Fn<DisplayIdByNameFn>(IdGetDisplayIdByDisplayName);
            // displayId stays 0 when the lookup gives no pointer.
            return f?.Invoke(gdiName, out displayId) ?? -3;
        }

        public int VrrInfo(uint displayId, out uint flags)
        {
            flags = 0;
            var f = Fn<GetVrrInfoFn>(IdGetVrrInfo);
            if (f is null) return -3;
            // The version field must be set before the call; flags are copied out only on status
            // 0.
            var info = new NvVrrInfoV1 { Version = NvVrrInfoVer1 };
            int st = f(displayId, ref info);
            if (st == 0) flags = info.Flags;
            return st;
        }

        public int MonitorCaps(uint displayId, out bool valid, out byte caps)
        {
            valid = false; caps = 0;
            var f = Fn<GetMonitorCapsFn>(IdGetMonitorCapabilities);
            if (f is null) return -3;
            var buf = MonitorCapsRequest();
            int st = f(displayId, buf);
            // The buffer is decoded only on status 0; otherwise valid and caps stay false and 0.
            if (st == 0) (valid, caps) = DecodeMonitorCaps(buf);
            return st;
        }
    }

    internal sealed class AdlDisplays : IAdlDisplays
    {
        /// <summary>
        /// Context handle filled by Open and passed to every ADL2 call. Close sets it back to zero.
        /// </summary>
        nint _ctx;

        [DllImport("atiadlxx.dll")]
        private static extern int ADL2_Adapter_NumberOfAdapters_Get(nint context, out int num);
        [DllImport("atiadlxx.dll")]
        private static extern int ADL2_Adapter_AdapterInfo_Get(nint context, nint info, int inputSize);
        [DllImport("atiadlxx.dll")]
        private static extern int ADL2_Display_DisplayInfo_Get(nint context, int adapterIndex, out int numDisplays, out nint info, int forceDetect);
        [DllImport("atiadlxx.dll")]
        private static extern int ADL2_Display_FreeSync_Cap(nint context, int adapterIndex, int displayIndex, ref AdlFreeSyncCap caps);
        [DllImport("atiadlxx.dll")]
        private static extern int ADL2_Display_FreeSyncState_Get(nint context, int adapterIndex, int displayIndex, out int current, out int deflt, out int minRefreshMicroHz, out int maxRefreshMicroHz);

        public int Open() => VendorGpuSensors.OpenAdlContext(out _ctx);
        public void Close() { VendorGpuSensors.CloseAdlContext(_ctx); _ctx = IntPtr.Zero; }

        public int Adapters(out IReadOnlyList<AdlAdapter> adapters)
        {
            adapters = Array.Empty<AdlAdapter>();
            int st = ADL2_Adapter_NumberOfAdapters_Get(_ctx, out int num);
            // Negative statuses are failures and are returned as-is. Zero or positive statuses
            // continue, and the last one is returned to the caller.
            if (st < 0) return st;
            // Adapter counts outside 1..256 are rejected with -1 before any allocation.
            if (num <= 0 || num > 256) return -1;
            int size = num * AdapterInfoSize;
            nint mem = Marshal.AllocHGlobal(size);
            try
            {
                // AllocHGlobal memory is not initialised, so the block is zeroed by copying an
                // empty managed array into it before the driver fills it.
                Marshal.Copy(new byte[size], 0, mem, size);
                st = ADL2_Adapter_AdapterInfo_Get(_ctx, mem, size);
                if (st < 0) return st;
                var raw = new byte[size];
                Marshal.Copy(mem, raw, 0, size);
                adapters = ParseAdapters(raw, num);
                return st;
            }
            finally { Marshal.FreeHGlobal(mem); }
        }

        public int Displays(int adapterIndex, out IReadOnlyList<AdlDisplay> displays)
        {
            displays = Array.Empty<AdlDisplay>();
            nint mem = IntPtr.Zero;
            try
            {
                // The driver allocates the display array and returns it through mem. The finally
                // block hands that pointer to FreeAdlMemory on every path, early returns included.
                int st = ADL2_Display_DisplayInfo_Get(_ctx, adapterIndex, out int num, out mem, 0);
                if (st < 0) return st;
                if (mem == IntPtr.Zero || num <= 0) return st;
                // Display counts above ModeInfoSize (64) are rejected with -1 before copying; a
                // zero count or null pointer returns the status with an empty list.
                if (num > ModeInfoSize) return -1;
                var raw = new byte[num * DisplayInfoSize];
                Marshal.Copy(mem, raw, 0, raw.Length);
                displays = ParseDisplays(raw, num);
                return st;
            }
            finally { VendorGpuSensors.FreeAdlMemory(mem); }
        }

        public int FreeSyncCap(int adapterIndex, int displayIndex, out VariableRefreshCheck.AdlCaps cap)
        {
            AdlFreeSyncCap c = default;
            int st = ADL2_Display_FreeSync_Cap(_ctx, adapterIndex, displayIndex, ref c);
            // cap is built even when the call fails, so callers must check the returned status
            // before trusting it.
            cap = new VariableRefreshCheck.AdlCaps(c.Caps, c.MinRefreshRateInMicroHz, c.MaxRefreshRateInMicroHz, c.LabelIndex);
            return st;
        }

        public int FreeSyncState(int adapterIndex, int displayIndex, out int current, out int minMicroHz, out int maxMicroHz)
        {
            // The default FreeSync state reported by the driver is discarded.
            int st = ADL2_Display_FreeSyncState_Get(_ctx, adapterIndex, displayIndex, out current, out _, out minMicroHz, out maxMicroHz);
            return st;
        }
    }

    internal static IReadOnlyList<AdlAdapter> ParseAdapters(byte[] raw, int count)
    {
        var list = new List<AdlAdapter>(count);
        // Parsing stops early if raw holds fewer full records than count. Adapter 1 starts at
        // 1572, so its index is read at 1576, its name at 2108 and its present flag at 2364.
        for (int i = 0; i < count && (i + 1) * AdapterInfoSize <= raw.Length; i++)
        {
            int o = i * AdapterInfoSize;
            list.Add(new AdlAdapter(
                BitConverter.ToInt32(raw, o + AdapterIndexOffset),
                AnsiZ(raw, o + AdapterDisplayNameOffset, 256),
                BitConverter.ToInt32(raw, o + AdapterPresentOffset) != 0));
        }
        return list;
    }

    internal static IReadOnlyList<AdlDisplay> ParseDisplays(byte[] raw, int count)
    {
        var list = new List<AdlDisplay>(count);
        // Same truncation rule as ParseAdapters. Display 1 starts at 552, giving the logical index
        // at 552, the adapter at 560 and the info value at 1100.
        for (int i = 0; i < count && (i + 1) * DisplayInfoSize <= raw.Length; i++)
        {
            int o = i * DisplayInfoSize;
            list.Add(new AdlDisplay(
                BitConverter.ToInt32(raw, o + DisplayLogicalIndexOffset),
                BitConverter.ToInt32(raw, o + DisplayLogicalAdapterOffset),
                BitConverter.ToInt32(raw, o + DisplayInfoValueOffset)));
        }
        return list;
    }

    /// <summary>
    /// Stops at max bytes, at the end of raw or at the first zero byte, whichever comes first.
    /// Bytes above 0x7F decode as '?' under ASCII.
    /// </summary>
    private static string AnsiZ(byte[] raw, int at, int max)
    {
        int n = 0;
        while (n < max && at + n < raw.Length && raw[at + n] != 0) n++;
        return System.Text.Encoding.ASCII.GetString(raw, at, n);
    }
}

/// <summary>
/// One adapter entry parsed from an ADL adapter record.
/// </summary>
internal sealed record AdlAdapter(int Index, string GdiName, bool Present);

/// <summary>
/// One display entry parsed from an ADL display record, keyed by logical index and logical adapter
/// index.
/// </summary>
internal sealed record AdlDisplay(int LogicalIndex, int LogicalAdapterIndex, int InfoValue);
