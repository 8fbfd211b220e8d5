using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TelneVia.Services;

/// <summary>
/// The display counter: how many frames one target process puts on screen per second, counted
/// from every present the frame sensor sees it make (runtime presents, or the kernel's blits and
/// flips for a renderer without them). It says nothing about the frames' pacing, only their rate,
/// and flags when that rate sits at the display's refresh cap, where it is the ceiling rather than
/// the game's own. The counts run only while a reader holds its own claim on the sensor
/// (<see cref="FrameSensorClaim"/>).
/// </summary>
public sealed class GameFpsCounter : IDisposable
{
    private const int EnumCurrentSettings = -1;

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DevMode devMode);

    private readonly object _gate = new();
    private volatile int _pid;
    private long _lastCount = -1;
    private long _lastTicks;
    private int _capHz;
    private long _capAtTicks;

    public bool HasTarget => _pid > 0;

    /// <summary>Whether the last <see cref="GetFps"/> sat at the display's refresh cap.</summary>
    public bool LastReadingAtRefreshCap { get; private set; }

    /// <summary>The refresh cap the last reading was judged against; 0 when unknown.</summary>
    public int LastRefreshCapHz { get; private set; }

    /// <summary>Counts <paramref name="pid"/> from now on; a pid of zero or less clears the target.</summary>
    public void SetTargetProcess(int pid)
    {
        if (pid <= 0) { ClearTarget(); return; }
        lock (_gate)
        {
            if (pid == _pid) return;
            _pid = pid;
            _lastCount = -1;
        }
    }

    public void ClearTarget()
    {
        lock (_gate)
        {
            _pid = 0;
            _lastCount = -1;
            LastReadingAtRefreshCap = false;
        }
    }

    /// <summary>Presents counted for the target so far; it only grows while the target stays.</summary>
    public uint GetRawPresentCount() => unchecked((uint)PresentEtwSource.PresentCount(_pid));

    /// <summary>
    /// Frames per second since the previous call; -1 while there is no reading yet (no target, or
    /// the first call after one was set).
    /// </summary>
    public int GetFps()
    {
        int pid = _pid;
        if (pid <= 0) return -1;
        long count = PresentEtwSource.PresentCount(pid);
        long now = Stopwatch.GetTimestamp();
        if (_capHz <= 0 || now - _capAtTicks > 10 * Stopwatch.Frequency)
        {
            _capHz = QueryMaxActiveRefreshRate();
            _capAtTicks = now;
        }
        lock (_gate)
        {
            // The first call only sets the baseline; a count that went backwards (a restarted
            // session) sets it again.
            if (_lastCount < 0 || count < _lastCount || now <= _lastTicks)
            {
                _lastCount = count;
                _lastTicks = now;
                return -1;
            }
            var (fps, atCap) = Rate(count - _lastCount, (now - _lastTicks) * 1000.0 / Stopwatch.Frequency, _capHz);
            _lastCount = count;
            _lastTicks = now;
            LastReadingAtRefreshCap = atCap;
            LastRefreshCapHz = _capHz;
            return fps;
        }
    }

    /// <summary>
    /// The rate of <paramref name="presents"/> over <paramref name="elapsedMs"/>, and whether it sits
    /// at the <paramref name="capHz"/> refresh cap (within 3%).
    /// </summary>
    internal static (int fps, bool atCap) Rate(long presents, double elapsedMs, int capHz)
    {
        if (elapsedMs <= 0 || presents < 0) return (-1, false);
        int fps = (int)Math.Round(presents * 1000.0 / elapsedMs);
        return (fps, capHz > 0 && fps > 0 && Math.Abs(fps - capHz) <= capHz * 0.03);
    }

    /// <summary>
    /// The highest current refresh rate among the displays attached to the desktop; 0 when none
    /// could be read.
    /// </summary>
    public static int QueryMaxActiveRefreshRate()
    {
        int max = 0;
        try
        {
            foreach (var display in VariableRefreshDrivers.ReadWindowsDisplays() ?? [])
            {
                var mode = new DevMode { Size = (ushort)Marshal.SizeOf<DevMode>() };
                // 0 and 1 stand for the hardware's default rate, not a number.
                if (EnumDisplaySettings(display.GdiName, EnumCurrentSettings, ref mode) && mode.DisplayFrequency > 1)
                    max = Math.Max(max, (int)mode.DisplayFrequency);
            }
        }
        catch { }
        return max;
    }

    public void Dispose() => ClearTarget();

    /// <summary>DEVMODEW, display half of its union.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int PositionX, PositionY;
        public uint DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public uint IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }
}
