using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TelneVia.Services;

/// <summary>
/// "Free up memory": trims the working sets of running programs and, when aggressive, clears the
/// standby list. Measured with GlobalMemoryStatusEx before and after. While memory is healthy the
/// clean is skipped: the standby list is Windows' file cache, and emptying it with plenty free only
/// makes the next loads slower.
/// </summary>
internal static class MemoryService
{
    /// <summary>
    /// What one clean did. Ran is false only when memory could not be read; a skip because memory
    /// is healthy still ran (it looked and decided).
    /// </summary>
    internal sealed record CleanResult(bool Ran, int FreedMb, bool SkippedBecauseHealthy, string Reason);

    /// <summary>Home shows memory as under pressure from 75 % in use; below that it is healthy.</summary>
    internal const uint PressurePercent = 75;

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint PROCESS_SET_QUOTA = 0x0100;
    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;

    [StructLayout(LayoutKind.Sequential)]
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

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX b);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", EntryPoint = "K32EmptyWorkingSet", SetLastError = true)]
    private static extern bool EmptyWorkingSet(IntPtr h);
    [DllImport("ntdll.dll")]
    private static extern int NtSetSystemInformation(int infoClass, ref int info, int length);

    internal static CleanResult CleanMemoryDetailed(bool aggressive)
    {
        if (Read() is not MEMORYSTATUSEX before)
            return new(false, 0, false, "Couldn't read how much memory is in use, so nothing was trimmed");
        if (HealthyReason(before.dwMemoryLoad, before.ullAvailPhys) is string healthy)
            return new(true, 0, true, healthy);

        int trimmed = TrimWorkingSets();
        bool purged = aggressive && PurgeStandbyList();

        string did = $"Memory was {before.dwMemoryLoad}% in use: trimmed {trimmed} program(s)"
                   + (purged ? " and cleared the standby list" : "")
                   + (aggressive && !purged ? " (Windows refused to clear the standby list)" : "");
        if (Read() is not MEMORYSTATUSEX after)
            return new(true, 0, false, did + "; couldn't read memory afterwards");
        int freed = (int)(Math.Max(0L, (long)after.ullAvailPhys - (long)before.ullAvailPhys) / (1024 * 1024));
        return new(true, freed, false, did + $"; {freed} MB more is free now");
    }

    /// <summary>
    /// The skip rule: the sentence that says memory is healthy, or null when a clean should run.
    /// </summary>
    internal static string? HealthyReason(uint loadPercent, ulong availBytes)
        => loadPercent < PressurePercent
            ? $"Memory is {loadPercent}% in use ({availBytes / 1073741824.0:0.0} GB free) — healthy, so the cache was left alone"
            : null;

    private static MEMORYSTATUSEX? Read()
    {
        try
        {
            // GlobalMemoryStatusEx needs dwLength set to the struct size, or the call fails.
            var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            return GlobalMemoryStatusEx(ref ms) ? ms : null;
        }
        catch { return null; }
    }

    /// <summary>Empties every working set Windows lets us open; returns how many it trimmed.</summary>
    private static int TrimWorkingSets()
    {
        int trimmed = 0;
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_SET_QUOTA, false, p.Id);
                if (h == IntPtr.Zero) continue; // protected or already gone
                try { if (EmptyWorkingSet(h)) trimmed++; }
                finally { CloseHandle(h); }
            }
            catch { }
            finally { p.Dispose(); }
        }
        return trimmed;
    }

    /// <summary>Clears the standby list; needs SeProfileSingleProcessPrivilege (administrator).</summary>
    private static bool PurgeStandbyList()
    {
        try
        {
            if (!NativeOptimizer.EnablePrivilege("SeProfileSingleProcessPrivilege")) return false;
            int command = MemoryPurgeStandbyList;
            return NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int)) == 0;
        }
        catch { return false; }
    }
}
