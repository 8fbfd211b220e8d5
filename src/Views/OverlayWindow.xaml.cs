using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TelneVia.Services;

namespace TelneVia.Views
{
    public partial class OverlayWindow : Window
    {
        // Click-through constants
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        // Position enum
        public enum OverlayPosition { TopLeft, TopRight, BottomLeft, BottomRight }
        public OverlayPosition Position { get; set; }

        // Counters
        private PerformanceCounter? _cpuCounter;
        private PerformanceCounter? _ramCounter;
        private bool _gpuSamplerHeld;
        private bool _pingSourceHeld;
        // Game frame counter passed to FrameRate.Read.
        private GameFpsCounter? _gameFpsCounter;
        // Frame stats (FrametimeMs + 1% low) from the shared frame ledger.
        private FrameStatsService? _frameStats;
        // Sensor service — kept alive between ticks to reuse the LHM computer
        // handle. Init runs on a background task to avoid blocking UI.
        private SensorService? _sensors;
        private bool _sensorReadInFlight; // gate to skip ticks if previous read is still pending
        // Set by DisposeCounters; late background init and ticks check it so
        // nothing touches disposed state.
        private bool _disposed;

        // Timer
        private readonly DispatcherTimer _updateTimer;

        // Total RAM
        private readonly int _totalRamMB;

        // Display toggle preferences. Resolved ONCE from overlay_settings.json
        // (fields show_ping / show_frametime / show_low1; absent or unreadable
        // → shown). The preference setters below push updates live so you
        // don't restart to see the change.
        private static volatile bool _showPingPref = true;
        private static volatile bool _showFrametimePref = true;
        private static volatile bool _showLow1Pref = true;

        /// <summary>
        /// Update the ping HUD visibility preference. Called from the Settings UI
        /// when the user toggles a stat — applies on the next overlay render cycle.
        /// </summary>
        public static bool ShowPingPreference
        {
            get => _showPingPref;
            // Marking the preference resolved after storing it means a later
            // LoadStatPreferencesOnce leaves this value alone instead of replacing it with the
            // persisted one.
            set { _showPingPref = value; System.Threading.Interlocked.Exchange(ref _pingPrefResolved, 1); }
        }

        public static bool ShowFrametimePreference
        {
            get => _showFrametimePref;
            set { _showFrametimePref = value; System.Threading.Interlocked.Exchange(ref _frametimePrefResolved, 1); }
        }

        public static bool ShowLow1Preference
        {
            get => _showLow1Pref;
            set { _showLow1Pref = value; System.Threading.Interlocked.Exchange(ref _low1PrefResolved, 1); }
        }

        // Resolved flags: a preference assigned through its setter marks itself
        // resolved and cannot be overwritten by the lazy file read.
        private static int _pingPrefResolved;
        private static int _frametimePrefResolved;
        private static int _low1PrefResolved;

        /// <summary>
        /// Reads the persisted overlay settings the first time they are needed and
        /// caches them in the statics above.
        /// </summary>
        private static void LoadStatPreferencesOnce()
        {
            // Each CompareExchange claims a preference only if no setter has marked it resolved,
            // so a toggle made before the background read finishes is never overwritten by the
            // file value. A claimed flag stays set even when the file is missing or unreadable, so
            // later calls do not retry the read.
            bool resolvePing = System.Threading.Interlocked.CompareExchange(ref _pingPrefResolved, 1, 0) == 0;
            bool resolveFrametime = System.Threading.Interlocked.CompareExchange(ref _frametimePrefResolved, 1, 0) == 0;
            bool resolveLow1 = System.Threading.Interlocked.CompareExchange(ref _low1PrefResolved, 1, 0) == 0;
            if (!resolvePing && !resolveFrametime && !resolveLow1) return;                  // all already set
            try
            {
                string path = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "BRUTAL", "overlay_settings.json");
                if (!File.Exists(path)) return;                        // no file yet → defaults shown
                using var doc = JsonDocument.Parse(File.ReadAllText(path), TelneVia.Services.SecurityHelper.SafeJsonDocOptions);
                var root = doc.RootElement;
                // Any value other than JSON false keeps the stat shown, so true, null, a number or
                // a string all mean "shown"; only an explicit false hides it.
                if (resolvePing && root.TryGetProperty("show_ping", out var p))
                    _showPingPref = p.ValueKind != JsonValueKind.False;
                if (resolveFrametime && root.TryGetProperty("show_frametime", out var ft))
                    _showFrametimePref = ft.ValueKind != JsonValueKind.False;
                if (resolveLow1 && root.TryGetProperty("show_low1", out var l1))
                    _showLow1Pref = l1.ValueKind != JsonValueKind.False;
            }
            catch { /* unreadable → defaults (shown) */ }
        }

        // Claim on the single-reader frame sensor, synced on each tick.
        private readonly FrameSensorClaim _frameSensor = new();

        // Display toggles. False for temps blanks both temp labels.
        private bool _showTemps = true;
        private bool _showPing = true;
        private bool _showFrametime = true;
        private bool _showLow1 = true;

        public OverlayWindow()
        {
            InitializeComponent();

            // Store edition tooltip override.
            if (AppEdition.IsStore)
                PingGroup.ToolTip = "Latency to the server your running game is talking to — a dash until a game is detected and a server identified. T = timed by TCP connect because ICMP is blocked.";

            _totalRamMB = MainWindow.SysInfo.TotalRamMB;

            // Create performance counters off the UI thread — PDH enumeration of
            // 500+ system counters can block the main thread for 1-2s on a fresh process.
            _ = Task.Run(() =>
            {
                PerformanceCounter? cpu = null, ram = null;
                GameFpsCounter? fps = null;
                FrameStatsService? frames = null;
                SensorService? sensors = null;
                try
                {
                    var c = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                    // The first NextValue on a rate counter returns 0, so priming it here makes
                    // the first tick show a real CPU figure.
                    c.NextValue();
                    cpu = c;
                }
                catch { /* intentional: one failing counter must not skip the rest */ }
                try { ram = new PerformanceCounter("Memory", "Available MBytes"); } catch { }
                try { fps = new GameFpsCounter(); } catch { }
                try { frames = new FrameStatsService(); } catch { }
                // Sensor init runs here too, off the UI thread.
                try { sensors = new SensorService(); sensors.Init(); }
                catch { try { sensors?.Dispose(); } catch { } sensors = null; }
                // Stat preferences resolved here too, keeping the file read off the UI thread.
                LoadStatPreferencesOnce();
                // Results are handed back to the UI thread in one step. If the window closed while
                // the counters were being built, everything created here is disposed instead of
                // assigned, so nothing outlives the overlay.
                Dispatcher.BeginInvoke(() =>
                {
                    if (_disposed)
                    {
                        try { cpu?.Dispose(); } catch { }
                        try { ram?.Dispose(); } catch { }
                        try { fps?.Dispose(); } catch { }
                        try { frames?.Dispose(); } catch { }
                        try { sensors?.Dispose(); } catch { }
                        return;
                    }
                    _cpuCounter = cpu;
                    _ramCounter = ram;
                    _gameFpsCounter = fps;
                    _frameStats = frames;
                    _sensors = sensors;
                    // The preferences were resolved just above on the worker thread; they are
                    // copied into the instance fields here so the first ticks honour the persisted
                    // choices.
                    _showPing = ShowPingPreference;
                    ApplyPingVisibility();
                    // Apply the frame stat preferences now rather than waiting
                    // for the next stat toggle.
                    ApplyFrameStatVisibility();
                });
            });

            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1000)
            };
            _updateTimer.Tick += (_, _) => UpdateStats();

            Loaded += OnLoaded;
            // Dispose the counters on window close.
            Closing += (_, _) => DisposeCounters();
            // Only anchors other than top-left depend on the window's own size, so they must be
            // recomputed when SizeToContent changes width or height.
            SizeChanged += (_, _) => { if (Position != OverlayPosition.TopLeft) ApplyPosition(); };
        }

        /// <summary>Stops the timer, releases the shared samplers and disposes the
        /// counters and services. Runs once, when the overlay closes.</summary>
        private void DisposeCounters()
        {
            // Closing can be raised more than once; the flag makes the release of samplers and
            // counters happen exactly once.
            if (_disposed) return;
            _disposed = true;

            // Stop the timer FIRST so no tick can fire and touch the counters
            // we are about to dispose.
            _updateTimer.Stop();
            // The shared samplers are reference-style holds, so each is released only if this
            // overlay took it, keeping Acquire and Release paired.
            ReleaseGpuSampler();
            ReleasePingSource();
            ReleaseFrameSensor();

            try { _cpuCounter?.Dispose(); } catch { }
            _cpuCounter = null;

            try { _ramCounter?.Dispose(); } catch { }
            _ramCounter = null;

            try { _gameFpsCounter?.Dispose(); } catch { }
            _gameFpsCounter = null;

            try { _frameStats?.Dispose(); } catch { }
            _frameStats = null;

            try { _sensors?.Dispose(); } catch { }
            _sensors = null;
        }

        /// <summary>
        /// The overlay's hold on the shared GPU usage sampler.
        /// Idempotent; released by Hide / Closed.
        /// </summary>
        private void AcquireGpuSampler()
        {
            // Acquire is refused after disposal so a late Show cannot take a hold that
            // DisposeCounters will never release.
            if (_gpuSamplerHeld || _disposed) return;
            _gpuSamplerHeld = true;
            GpuUsageSampler.Acquire();
        }

        private void ReleaseGpuSampler()
        {
            if (!_gpuSamplerHeld) return;
            _gpuSamplerHeld = false;
            GpuUsageSampler.Release();
        }

        /// <summary>
        /// The overlay's hold on the ping source — only while the HUD is shown
        /// and the ping stat is on. Edge-triggered — Acquire is not re-issued
        /// while the hold is already taken.
        /// </summary>
        private void SyncPingSource()
        {
            // The hold exists only while ping is shown, the timer runs and the window is alive;
            // any other state routes to ReleasePingSource, which is a no-op when nothing is held.
            if (_showPing && _updateTimer.IsEnabled && !_disposed)
            {
                if (_pingSourceHeld) return;
                _pingSourceHeld = true;
                OverlayPingSource.Acquire();
            }
            else
                ReleasePingSource();
        }

        private void ReleasePingSource()
        {
            if (!_pingSourceHeld) return;
            _pingSourceHeld = false;
            OverlayPingSource.Release();
        }

        /// <summary>
        /// Whether the tick needs the single-reader frame sensor: a target exists,
        /// FPS is shown, the timer runs and the overlay is not disposed.
        /// </summary>
        internal static bool WantsFrameSensor(int targetPid, bool fpsShown, bool timerRunning, bool disposed)
            => targetPid > 0 && fpsShown && timerRunning && !disposed;

        private void ReleaseFrameSensor() => _frameSensor.Release();

        /// <summary>
        /// Drops frame-stat targeting whenever this timer is stopped, the overlay is
        /// disposed, or both frame stats are hidden, so FrameStatsService does not
        /// keep a frame session alive with no consumer.
        /// </summary>
        private void SyncFrameStats()
        {
            if (_frameStats == null) return;
            // Targeting is dropped to pid 0 when no tick will consume it or neither frame stat is
            // visible; when still wanted, UpdateFrameStats sets the real target on the next tick.
            if (_disposed || !_updateTimer.IsEnabled || (!_showFrametime && !_showLow1))
            {
                _frameStats.SetTarget(0);
                // Don't leave the last real number standing after targeting ends.
                FrametimeText.Text = "—";
                Low1Text.Text = "—";
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            MakeClickThrough();
            ApplyPosition();
            AcquireGpuSampler();
            // The timer is started before SyncPingSource and SyncFrameStats, because both read
            // IsEnabled to decide whether to hold their sources.
            _updateTimer.Start();
            SyncPingSource();
            SyncFrameStats();
        }

        private void MakeClickThrough()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            // WS_EX_TRANSPARENT passes mouse input to the window beneath, and WS_EX_TOOLWINDOW
            // keeps the overlay out of Alt+Tab. Existing extended styles are ORed in so WPF's
            // layered-window bit stays set.
            SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW);
        }

        public void ApplyPosition()
        {
            var screen = SystemParameters.WorkArea;
            // Before first layout ActualWidth and ActualHeight are 0, so fallback sizes place the
            // window roughly; SizeChanged repositions once the real size is known.
            double w = ActualWidth > 0 ? ActualWidth : 400;
            double h = ActualHeight > 0 ? ActualHeight : 32;

            switch (Position)
            {
                case OverlayPosition.TopLeft:
                    Left = 12;
                    Top = 12;
                    break;
                case OverlayPosition.TopRight:
                    // With a 1920-wide work area and a 400-wide window, Left is 1920 - 400 - 12 =
                    // 1508, leaving a 12-pixel margin like the top-left case.
                    Left = screen.Right - w - 12;
                    Top = 12;
                    break;
                case OverlayPosition.BottomLeft:
                    Left = 12;
                    Top = screen.Bottom - h - 12;
                    break;
                case OverlayPosition.BottomRight:
                    Left = screen.Right - w - 12;
                    Top = screen.Bottom - h - 12;
                    break;
            }
        }

        private void UpdateStats()
        {
            if (_disposed) return;

            UpdateFps();

            // Frametime + 1% low read the shared frame ledger only when their
            // visibility preference is on.
            if (_showFrametime || _showLow1) UpdateFrameStats();

            try
            {
                if (_cpuCounter != null)
                {
                    // Processor time can slightly exceed 100 or include a fraction; the cast
                    // truncates, so 57.9 shows as 57%.
                    int cpu = (int)_cpuCounter.NextValue();
                    CpuText.Text = $"{cpu}%";
                }
            }
            catch { /* intentional: a missed HUD tick freezes nothing operational */ }

            // GPU busy from the shared GPU usage sampler — no process handle needed.
            int gpu = GpuUsageSampler.LatestPercent;
            // A negative value means the sampler has no reading yet and shows as a dash.
            GpuText.Text = gpu >= 0 ? $"{gpu}%" : "—";

            try
            {
                if (_ramCounter != null)
                {
                    int availRam = (int)_ramCounter.NextValue();
                    // Clamped at 0 so a stale total or a counter reading above it never shows a
                    // negative figure.
                    int usedRam = Math.Max(0, _totalRamMB - availRam);
                    RamText.Text = $"{usedRam}M";
                }
            }
            catch { /* intentional: a missed HUD tick freezes nothing operational */ }

            // Ping, independent of the CPU/GPU/RAM reads above.
            if (_showPing)
            {
                int ms = OverlayPingSource.LatestMs;
                PingText.Text = ms >= 0 ? $"{ms}ms" : "—";
                // R = via relay, T = timed via TCP connect (where ICMP is
                // blocked). No letter = a real ICMP ping.
                PingViaText.Text = ms < 0 ? ""
                    : OverlayPingSource.ViaRelay ? "R"
                    : OverlayPingSource.TcpFallback ? "T" : "";
            }

            if (_showTemps)
                UpdateSensorTemps();

            var guardian = MainWindow.Guardian;
            var emulator = guardian.LastActiveEmulator;
            var game = guardian.LastDetectedGame;
            if (emulator != null && game != null)
                EmuText.Text = emulator + " — " + game;
            else if (emulator != null)
                EmuText.Text = emulator;
            else if (game != null)
                EmuText.Text = game;
            else
            {
                // The frame ledger may already know the target though the
                // poller hasn't seen it yet.
                EmuText.Text = FrameRate.TargetFoundByFrames(guardian) ? (FrameRate.TargetName(guardian) ?? "Game") : "No game";
            }
        }

        /// <summary>
        /// Pull temps from the SensorService. SensorService caches the LHM computer
        /// handle internally after Init, so the only per-tick work is a Hardware.Update()
        /// + sensor enumeration walk.
        /// </summary>
        private void UpdateSensorTemps()
        {
            if (_sensors == null || _disposed) return;
            // At most one sensor read runs at a time; a tick arriving while one is pending skips
            // temps instead of queueing more background work.
            if (_sensorReadInFlight) return;
            _sensorReadInFlight = true;
            // The service is captured locally so the background read keeps using the instance it
            // started with even if the field is cleared by disposal.
            var svc = _sensors;
            _ = Task.Run(() =>
            {
                // Captured into a nullable so a Read() fault (missed HUD tick) still
                // routes through the completion BeginInvoke below and clears the
                // in-flight gate.
                TelneVia.Models.SensorReading? r = null;
                try { r = svc.Read(); } catch { /* intentional: a missed HUD tick freezes nothing operational */ }
                try
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        // try/finally so the gate always resets — otherwise every
                        // future tick would silently skip all temps.
                        try
                        {
                            if (_disposed || r == null) return;
                            GpuTempText.Text = TempLabel(_showTemps, r.GpuTempC);
                            // Only a measured CPU temperature is shown; any other status is passed
                            // as null and renders as a dash.
                            CpuTempText.Text = TempLabel(_showTemps, r.CpuTempStatus == TelneVia.Models.CpuTempStatus.Measured ? r.CpuTempC : null);
                        }
                        finally
                        {
                            _sensorReadInFlight = false;
                        }
                    });
                }
                catch
                {
                    // Dispatcher itself failed (window closed mid-read) — still
                    // clear the gate so we aren't stuck.
                    _sensorReadInFlight = false;
                }
            });
        }

        /// <summary>Overlay temp text. Hidden shows nothing; no reading shows a dash.</summary>
        internal static string TempLabel(bool show, double? tempC)
        {
            if (!show) return "";
            // The value is truncated, not rounded, so 64.9 shows as 64°.
            return tempC is { } t ? $"{(int)t}°" : "—°";
        }

        public void SetStatVisibility(bool fps, bool cpu, bool gpu, bool ram, bool temps)
        {
            try
            {
                FpsGroup.Visibility = fps ? Visibility.Visible : Visibility.Collapsed;
                CpuGroup.Visibility = cpu ? Visibility.Visible : Visibility.Collapsed;
                GpuGroup.Visibility = gpu ? Visibility.Visible : Visibility.Collapsed;
                RamGroup.Visibility = ram ? Visibility.Visible : Visibility.Collapsed;
                _showTemps = temps;
                if (!temps)
                {
                    CpuTempText.Text = "";
                    GpuTempText.Text = "";
                }
                // Ping preference comes from a static (ShowPingPreference) rather
                // than a parameter of this method.
                // Applied via a dedicated method because ping also needs
                // to receive real data updates in UpdateStats.
                _showPing = ShowPingPreference;
                ApplyPingVisibility();
                ApplyFrameStatVisibility();
            }
            catch { /* intentional: a missed HUD tick freezes nothing operational */ }
        }

        /// <summary>Show and resume the update timer and the shared samplers.</summary>
        public void Show() { base.Show(); ApplyPosition(); AcquireGpuSampler(); _updateTimer.Start(); SyncPingSource(); SyncFrameStats(); }

        /// <summary>Hide only — counters stay alive for fast re-show.
        /// DisposeCounters() runs when the overlay closes.</summary>
        public new void Hide() { _updateTimer.Stop(); ReleaseGpuSampler(); ReleasePingSource(); ReleaseFrameSensor(); SyncFrameStats(); base.Hide(); }

        private void ApplyPingVisibility()
        {
            PingGroup.Visibility = _showPing ? Visibility.Visible : Visibility.Collapsed;
            if (!_showPing)
            {
                // Clear the displayed value when hidden so a future re-show
                // doesn't flash a stale number before the next UpdateStats tick.
                PingText.Text = "—";
                PingViaText.Text = "";
            }
            UpdateSeparators();
            // Called last so the ping hold follows the visibility just applied.
            SyncPingSource();
        }

        /// <summary>
        /// Immediately show/hide the frametime and 1% low labels from their preference.
        /// </summary>
        private void ApplyFrameStatVisibility()
        {
            _showFrametime = ShowFrametimePreference;
            _showLow1 = ShowLow1Preference;
            FrametimeGroup.Visibility = _showFrametime ? Visibility.Visible : Visibility.Collapsed;
            Low1Group.Visibility = _showLow1 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSeparators();
            SyncFrameStats();
        }

        /// <summary>
        /// Sep1 divides the frame stats from CPU/GPU/RAM/Ping when both show;
        /// Sep2 fronts the game name whenever any stat shows.
        /// Runs on stat toggles only.
        /// </summary>
        private void UpdateSeparators()
        {
            bool anyFps = FpsGroup.Visibility == Visibility.Visible
                       || FrametimeGroup.Visibility == Visibility.Visible
                       || Low1Group.Visibility == Visibility.Visible;
            bool anyTail = CpuGroup.Visibility == Visibility.Visible
                        || GpuGroup.Visibility == Visibility.Visible
                        || RamGroup.Visibility == Visibility.Visible
                        || PingGroup.Visibility == Visibility.Visible;
            // For example, with FPS shown and CPU hidden but RAM shown, both separators show; with
            // every stat hidden, both collapse and only the game name remains.
            Sep1.Visibility = (anyFps && anyTail) ? Visibility.Visible : Visibility.Collapsed;
            Sep2.Visibility = (anyFps || anyTail) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateFps()
        {
            int pid = FrameRate.TargetPid(MainWindow.Guardian);

            // Hold the frame sensor only while a reader is wanted.
            bool fpsShown = FpsGroup.Visibility == Visibility.Visible;
            // The claim is synced on every tick, before the early return below, so hiding FPS or
            // losing the target releases the single-reader sensor promptly.
            _frameSensor.Sync(WantsFrameSensor(pid, fpsShown, _updateTimer.IsEnabled, _disposed));

            // FPS hidden in Settings → no reading is taken while a target exists.
            if (pid > 0 && !fpsShown) return;

            if (pid > 0)
            {
                // The shared ledger — the same chosen reading other readouts use.
                var rate = FrameRate.Read(pid, _gameFpsCounter);
                FpsText.Text = FrameRate.Value(rate);
                UpdateFpsLabel(FrameRate.HudLabel(rate));
            }
            else
            {
                // With no target, any target left on the game counter is cleared so it does not
                // keep reading a process that is no longer chosen.
                if (_gameFpsCounter?.HasTarget == true) _gameFpsCounter.ClearTarget();
                FpsText.Text = "—";
                UpdateFpsLabel("FPS");
            }
        }

        private void UpdateFrameStats()
        {
            // Frametime and 1% low come from the shared frame ledger. They show
            // when frames are measured, or display-only frames while not at the
            // refresh cap; otherwise, or with no target yet, they read as an em-dash.
            if (_frameStats == null) return;
            int pid = FrameRate.TargetPid(MainWindow.Guardian);
            _frameStats.SetTarget(pid);
            if (pid <= 0)
            {
                FrametimeText.Text = "—";
                Low1Text.Text = "—";
                return;
            }
            var snap = _frameStats.GetSnapshot();
            // Display-only frames at the refresh cap are not shown, because there they reflect the
            // display rate rather than the game; only frames below the cap count as real.
            bool showReal = snap.Source == FrameSource.Measured ||
                            (snap.Source == FrameSource.DisplayOnly && !snap.AtRefreshCap);
            FrametimeText.Text = showReal && snap.FrametimeMs > 0 ? $"{snap.FrametimeMs:F1}ms" : "—";
            Low1Text.Text = showReal && snap.OnePercentLowFps > 0 ? snap.OnePercentLowFps.ToString("F0") : "—";
        }

        private void UpdateFpsLabel(string label)
        {
            // Update the "FPS" TextBlock next to fps_text
            if (FpsText.Parent is StackPanel sp && sp.Children.Count > 1 && sp.Children[1] is TextBlock lbl)
            {
                // Compared first to skip reassigning identical text on every tick.
                if (lbl.Text != " " + label)
                    lbl.Text = " " + label;
            }
        }

        public void ApplyFontSize(double size)
        {
            // FPS stays four points larger and the game name one point smaller, matching the
            // default 16, 12 and 11 sizes in the markup.
            FpsText.FontSize = size + 4;
            CpuLabel.FontSize = size;
            CpuText.FontSize = size;
            GpuLabel.FontSize = size;
            GpuText.FontSize = size;
            GpuTempText.FontSize = size;
            CpuTempText.FontSize = size;
            RamLabel.FontSize = size;
            RamText.FontSize = size;
            FrametimeLabel.FontSize = size;
            FrametimeText.FontSize = size;
            Low1Label.FontSize = size;
            Low1Text.FontSize = size;
            PingLabel.FontSize = size;
            PingText.FontSize = size;
            PingViaText.FontSize = size;
            EmuText.FontSize = size - 1;
        }

        public void ApplyFontColor(System.Windows.Media.Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            // The alpha values give fixed shades of the chosen colour: 0x60 dims the game name,
            // 0x80 half-fades the FPS label and 0x30 tints the border.
            var dimBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x60, color.R, color.G, color.B));
            dimBrush.Freeze();

            var accentBrush = new SolidColorBrush(color);
            accentBrush.Freeze();
            // "FPS" label next to the fps number gets a half-transparent shade.
            var iconBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x80, color.R, color.G, color.B));
            iconBrush.Freeze();
            FpsText.Foreground = accentBrush;

            CpuText.Foreground = brush;
            GpuText.Foreground = brush;
            RamText.Foreground = brush;
            FrametimeText.Foreground = brush;
            Low1Text.Foreground = brush;
            PingText.Foreground = brush;
            EmuText.Foreground = dimBrush;

            // Update the FPS label (sibling of fps_text)
            if (FpsText.Parent is StackPanel sp && sp.Children.Count > 1 && sp.Children[1] is TextBlock lbl)
                lbl.Foreground = iconBrush;

            OverlayBorder.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x30, color.R, color.G, color.B));
        }

        public void ApplyBackgroundOpacity(double opacity)
        {
            // Opacity is expected in 0 to 1; for example 0.69 gives alpha 175. Values outside that
            // range wrap when cast to byte.
            byte alpha = (byte)(opacity * 255);
            var bgColor = System.Windows.Media.Color.FromArgb(alpha, 0x0A, 0x0C, 0x0F);
            OverlayBorder.Background = new SolidColorBrush(bgColor);
        }
    }
}
