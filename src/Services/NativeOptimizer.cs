using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TelneVia.Services;

/// <summary>
/// The native tuning the registry modules can't do: a 0.5 ms timer-resolution request held for the
/// Extreme session, and a running Android emulator raised to High priority (never Realtime) with
/// High I/O priority and its EcoQoS throttling off. Everything the session changes is remembered
/// and put back when it ends or the app exits. The lever test borrows the same timer request to
/// measure it on and off.
/// </summary>
public sealed class NativeOptimizer : IDisposable
{
    // 0.5 ms in the 100 ns units NtSetTimerResolution takes.
    private const uint HalfMillisecond = 5000;
    // Returned when releasing a request this process does not hold: it is not held either way.
    private const int STATUS_TIMER_RESOLUTION_NOT_SET = unchecked((int)0xC0000245);

    private const uint PROCESS_SET_INFORMATION = 0x0200;
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;
    private const uint STILL_ACTIVE = 259;
    private const uint HIGH_PRIORITY_CLASS = 0x00000080;
    private const uint REALTIME_PRIORITY_CLASS = 0x00000100;
    private const int ProcessIoPriority = 33;   // NtSet/QueryInformationProcess class
    private const int IoPriorityHigh = 3;
    private const int ProcessPowerThrottling = 4;
    private const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
    private const uint PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION = 0x4;

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_POWER_THROTTLING_STATE
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    // One LUID_AND_ATTRIBUTES; the LUID is two DWORDs, so it sits at offset 4.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public int PrivilegeCount;
        public long Luid;
        public int Attributes;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtSetTimerResolution(uint desired, [MarshalAs(UnmanagedType.U1)] bool set, out uint current);
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr h, int infoClass, ref int info, int size, out int returned);
    [DllImport("ntdll.dll")]
    private static extern int NtSetInformationProcess(IntPtr h, int infoClass, ref int info, int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr h, out uint code);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetPriorityClass(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetPriorityClass(IntPtr h, uint priorityClass);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(IntPtr h, int infoClass, ref PROCESS_POWER_THROTTLING_STATE info, int size);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state,
                                                     int length, IntPtr previous, IntPtr returnLength);

    /// <summary>
    /// One emulator the session raised: its handle is kept open for the session, so the pid can't
    /// be reused by another process before the originals are put back. A null original means that
    /// knob was not changed.
    /// </summary>
    private sealed class Boosted
    {
        public IntPtr Handle;
        public int Pid;
        public uint? Priority;
        public int? Io;
        public bool Unthrottled;
    }

    private readonly object _lock = new();
    private readonly List<Boosted> _boosted = new();
    private bool _extreme;
    private bool _sessionTimer;   // the Extreme session holds the 0.5 ms request
    private bool _leverTest;      // a lever test owns the timer request
    private bool _leverTimer;     // the lever test's request is held right now

    /// <summary>On from the Extreme run's native step until the session ends.</summary>
    public bool ExtremeMode
    {
        get { lock (_lock) return _extreme; }
        set { lock (_lock) _extreme = value; }
    }

    /// <summary>True while the Extreme session holds the 0.5 ms timer request.</summary>
    public bool TimerActive { get { lock (_lock) return _sessionTimer; } }

    /// <summary>
    /// Holds the 0.5 ms timer for the session and raises each emulator handed in. With
    /// <paramref name="requireEmulator"/>, a process the game rules protect
    /// (<see cref="GameProcessPolicy.MayWriteNative(int, string)"/>) is left alone. Returns the
    /// one-line summary of what Windows accepted.
    /// </summary>
    public string ApplyExtremeNow(List<Process> emulators, bool requireEmulator)
    {
        lock (_lock)
        {
            var parts = new List<string>();
            // A running lever test owns the request; taking it would make its off arm not off.
            if (_leverTest) parts.Add("timer left to the running lever test");
            else if (_sessionTimer || (_sessionTimer = RequestTimer(true))) parts.Add("timer=0.5ms");
            else parts.Add("timer refused by Windows");

            int seen = 0, raised = 0, io = 0, unthrottled = 0, refused = 0, protectedTitle = 0;
            foreach (var p in emulators)
            {
                int pid;
                string name;
                try { pid = p.Id; name = p.ProcessName + ".exe"; }
                catch { continue; } // exited since it was handed in
                if (requireEmulator && !GameProcessPolicy.MayWriteNative(pid, name))
                {
                    protectedTitle++;
                    continue;
                }
                seen++;
                if (!Boost(pid, ref raised, ref io, ref unthrottled)) refused++;
            }

            if (seen > 0)
            {
                parts.Add($"high_priority={raised}");
                parts.Add($"io_high={io}");
                parts.Add($"unthrottled={unthrottled}");
            }
            else parts.Add("no emulator running");
            if (refused > 0) parts.Add($"refused by Windows for {refused}");
            if (protectedTitle > 0) parts.Add($"{protectedTitle} " + GameProcessPolicy.Refusal);
            return "Native optimizations applied: " + string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Applies the three emulator knobs; false when Windows refused any of them. The originals are
    /// read once per process, so a second Extreme run in one session still puts back the first.
    /// </summary>
    private bool Boost(int pid, ref int raised, ref int io, ref int unthrottled)
    {
        var b = _boosted.Find(x => x.Pid == pid);
        if (b == null)
        {
            IntPtr h = OpenProcess(PROCESS_SET_INFORMATION | PROCESS_QUERY_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return false;
            b = new Boosted { Handle = h, Pid = pid };
            _boosted.Add(b);
        }
        bool ok = true;

        uint current = GetPriorityClass(b.Handle);
        // Already High or Realtime: nothing to raise, and nothing to put back.
        if (current == HIGH_PRIORITY_CLASS || current == REALTIME_PRIORITY_CLASS) raised++;
        else if (current != 0 && SetPriorityClass(b.Handle, HIGH_PRIORITY_CLASS))
        {
            b.Priority ??= current;
            raised++;
        }
        else ok = false;

        int before = 0;
        bool readIo = NtQueryInformationProcess(b.Handle, ProcessIoPriority, ref before, 4, out _) == 0;
        int high = IoPriorityHigh;
        // High I/O priority needs SeIncreaseBasePriorityPrivilege enabled on our own token.
        EnablePrivilege("SeIncreaseBasePriorityPrivilege");
        if (readIo && NtSetInformationProcess(b.Handle, ProcessIoPriority, ref high, 4) == 0)
        {
            if (before != IoPriorityHigh) b.Io ??= before;
            io++;
        }
        else ok = false;

        // Control on, state off: Windows may not put this process into EcoQoS.
        if (SetThrottling(b.Handle, PROCESS_POWER_THROTTLING_EXECUTION_SPEED, 0))
        {
            b.Unthrottled = true;
            unthrottled++;
        }
        else ok = false;
        return ok;
    }

    /// <summary>
    /// Puts back every emulator setting the session changed, releases the session's timer request
    /// and turns Extreme Mode off. Safe to call when no session runs.
    /// </summary>
    public void EndExtremeSession()
    {
        lock (_lock)
        {
            foreach (var b in _boosted)
            {
                try
                {
                    // A process that has exited has nothing left to restore.
                    if (GetExitCodeProcess(b.Handle, out uint code) && code == STILL_ACTIVE)
                    {
                        // Only High is put back: a class someone set since then is theirs.
                        if (b.Priority is uint pc && GetPriorityClass(b.Handle) == HIGH_PRIORITY_CLASS)
                            SetPriorityClass(b.Handle, pc);
                        if (b.Io is int original)
                            NtSetInformationProcess(b.Handle, ProcessIoPriority, ref original, 4);
                        // Control off hands the throttling decision back to Windows.
                        if (b.Unthrottled) SetThrottling(b.Handle, 0, 0);
                    }
                }
                catch { }
                finally { CloseHandle(b.Handle); }
            }
            _boosted.Clear();
            if (_sessionTimer) _sessionTimer = RequestTimer(false);
            _extreme = false;
        }
    }

    /// <summary>
    /// Takes the timer request for a lever test. Null when taken; otherwise the sentence for the
    /// person.
    /// </summary>
    public string? BeginTimerLeverTest()
    {
        lock (_lock)
        {
            if (_leverTest) return "another lever test already owns the timer request";
            if (_sessionTimer)
                return "Extreme Mode holds the 0.5 ms timer for this session, so the off arm would not be off";
            _leverTest = true;
            return null;
        }
    }

    /// <summary>Requests or releases the timer for the test; returns whether it is held now.</summary>
    public bool SetTimerForLeverTest(bool on)
    {
        lock (_lock)
        {
            if (!_leverTest) return false;
            _leverTimer = RequestTimer(on);
            return _leverTimer;
        }
    }

    /// <summary>Releases whatever the lever test holds and gives the request back.</summary>
    public void EndTimerLeverTest()
    {
        lock (_lock)
        {
            if (!_leverTest) return;
            if (_leverTimer) _leverTimer = RequestTimer(false);
            _leverTest = false;
        }
    }

    public void Dispose()
    {
        try { EndExtremeSession(); } catch { }
        try { EndTimerLeverTest(); } catch { }
        lock (_lock)
        {
            // A release that failed earlier is tried once more before the process goes.
            if (_sessionTimer || _leverTimer) _sessionTimer = _leverTimer = RequestTimer(false);
        }
    }

    /// <summary>
    /// Sets or clears this process's 0.5 ms request; returns whether it is held afterwards.
    /// </summary>
    private static bool RequestTimer(bool on)
    {
        try
        {
            // Since Windows 11 the request of a process with no visible window may be ignored,
            // and BRUTAL sits in the tray while a game runs, so it opts out of that first.
            if (on) SetThrottling(GetCurrentProcess(), PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION, 0);
            int status = NtSetTimerResolution(HalfMillisecond, on, out _);
            return on ? status == 0 : status != 0 && status != STATUS_TIMER_RESOLUTION_NOT_SET;
        }
        catch
        {
            // ntdll unreachable: a request never made is not held; a release that failed is.
            return !on;
        }
    }

    private static bool SetThrottling(IntPtr h, uint control, uint state)
    {
        var st = new PROCESS_POWER_THROTTLING_STATE { Version = 1, ControlMask = control, StateMask = state };
        return SetProcessInformation(h, ProcessPowerThrottling, ref st, Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>());
    }

    /// <summary>
    /// Enables one privilege on this process's token. An administrator holds the privileges the
    /// native calls need, but Windows hands them over disabled.
    /// </summary>
    internal static bool EnablePrivilege(string name)
    {
        const uint TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_QUERY = 0x8;
        const int SE_PRIVILEGE_ENABLED = 2;
        IntPtr token = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token)) return false;
            if (!LookupPrivilegeValue(null, name, out long luid)) return false;
            var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            // Success still needs ERROR_SUCCESS: a privilege the token lacks gives ERROR_NOT_ALL_ASSIGNED.
            return AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)
                   && Marshal.GetLastWin32Error() == 0;
        }
        catch { return false; }
        finally { if (token != IntPtr.Zero) CloseHandle(token); }
    }
}
