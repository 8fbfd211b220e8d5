using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading.Tasks;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;
using Icon = TelneVia.Controls.Icon;

namespace TelneVia.Views
{
    public partial class HomeView : System.Windows.Controls.UserControl, IFixedCanvasPage, IPageCleanup
    {
        public double MinCanvasHeight => 700;

        private PerformanceCounter? _cpuCounter;
        private PerformanceCounter? _ramCounter;
        // GPU util is owned by GpuUsageSampler — process-wide and shared between consumers.
        private bool _countersBuilt;
        private bool _counterBuildInFlight;
        // One claim per consumer. Released on hide/Cleanup.
        private bool _gpuSamplerHeld, _pingSourceHeld;
        private readonly FrameSensorClaim _frameSensor = new();
        private DispatcherTimer? _statsTimer;
        private GameFpsCounter? _gameFpsCounter;

        // Rolling history for the System Load graph.
        private const int HistorySize = 60; // ~1 sample per second => ~1 minute window
        private readonly List<double> _cpuHistory = new();
        private readonly List<double> _gpuHistory = new();

        // Polylines reused across sparkline frames — one allocation per graph, not one per tick.
        private Polyline? _loadLine;
        private Polyline? _gpuLine;

        // After this many empty ticks with a game present, "Measuring…" turns into "No reading yet".
        private const int PingGraceTicks = 20;
        private int _pingDryTicks;

        private int _totalRamMB;
        private int _procTickCounter; // top-process list refreshes on a slower cadence than sparklines
        private bool _topProcsInFlight;   // Process.GetProcesses walks every process handle

        // Top Processes card — four fixed slots, grouped by process name.
        private string? _topProcName;     // friendly leader name, null when count == 0
        private double _topProcMb;        // leader's MB — Readiness detail line
        private TextBlock[]? _procNames;
        private ProgressBar[]? _procBars;
        private TextBlock[]? _procMbs;

        private HashSet<int>? _livePids; // claim-check after the game exits — Guardian's PID is sticky

        private bool? _memWarn;

        // Null forces the first real paint.
        private bool? _gameLive;
        private bool? _ramButtonGaming;

        private bool _allChecked, _anyChecked;

        // Last 5 lines of the guardian log, read backwards off the UI thread.
        private int _ledgerTickCounter;
        private bool _ledgerInFlight;   // ReadLog runs on a background task; never stall UI
        private Grid[]? _ledRows;
        private TextBlock[]? _ledTimes, _ledTexts;

        private BoostMode _mode = BoostMode.Balanced;
        private bool _syncingMode, _boostEventsHeld;
        // Shown under the Tune button until the ledger has a run to describe.
        private const string TuneTagline = "Tier-aware · every step shown first";

        private bool _lastBoostInFlight;
        // Follow-up coalescing: a preference or ledger change during a read schedules one
        // re-read instead of being dropped.
        private bool _lastBoostPending;
        private bool _lastRunInProgress; // edge detector: re-read ledger when a tune run finishes
        private bool _disposed;

        // Dim placeholder until detection finishes (SystemInfo default is "Detecting...").
        // Failure stays distinct so gaming presets do not self-justify with blank hardware.
        internal const string DetectingCpuName = "Detecting...";
        internal const string DetectionFailedCpuName = "Detection failed";
        /// <summary>
        /// Detection tri-state — callers ask "which state", not a raw string.
        /// </summary>
        internal enum HardwareState
        {
            /// <summary>Detection has not finished yet.</summary>
            Detecting,
            /// <summary>Real data.</summary>
            Detected,
            /// <summary>Detection failed; hardware fields are not to be trusted.</summary>
            Failed,
        }

        private bool _cleaningMemory;

        private bool _needsExpanded;       // "+N more" is one-way per visit
        private FrameworkElement? _needsFirstHidden; // focus target once expanded
        private bool _needsRefitQueued;    // the post-expand last-row recovery runs once
        private const int LedgerRowCount = 5;  // one row per visible ledger line

        public HomeView()
        {
            InitializeComponent();
            ApplyPreference(BoostPreference.Current.Mode);
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnVisibleChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A reload after Cleanup clears the flag so the deferred callbacks act on this page
            // again.
            _disposed = false;
            if (!_boostEventsHeld)
            {
                BoostPreference.Current.Changed += OnBoostPreferenceChanged;
                BoostRunLedger.Changed += OnBoostLedgerChanged;
                _boostEventsHeld = true;
            }

            // Full re-sync on every reload.
            ApplyPreference(BoostPreference.Current.Mode);
            RefreshLastBoost();

            _totalRamMB = TotalRamMb(MainWindow.SysInfo);

            Refresh();

            // Removing first keeps repeated loads from adding the same handler twice.
            PendingFindings.Changed -= OnPendingFindingsChanged;
            PendingFindings.Changed += OnPendingFindingsChanged;

            InitCountersAsync();
            RefreshGuardianLedger();

            // A page loaded hidden takes no GPU claim or timer; OnVisibleChanged starts them when
            // it shows.
            if (IsVisible)
            {
                if (!_gpuSamplerHeld)
                {
                    GpuUsageSampler.Acquire();
                    _gpuSamplerHeld = true;
                }
                StartMonitoring();
                // The first tick runs at once so the cards fill without waiting a second for the
                // timer.
                OnStatsTick(this, EventArgs.Empty);
            }

            // Paint the region-derived estimate at once, then let the detection refine it.
            ApplyGeoPrice();
            _ = RefineGeoPriceAsync();
        }

        private void ApplyGeoPrice() => StartingPriceText.Text = $"Get Pro · {GeoPrice.ProYearly}";

        private async Task RefineGeoPriceAsync()
        {
            await GeoPrice.DetectAsync();
            // Detection may finish after the page unloaded; the label is updated only while it is
            // still live.
            if (IsLoaded && !_disposed) ApplyGeoPrice();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopMonitoring();
            ReleaseGpuSampler();
            ReleasePingSource();
            ReleaseFrameSensor();
            PendingFindings.Changed -= OnPendingFindingsChanged;
            // The "+N more" expansion lasts one visit only and is reset when the page unloads.
            _needsExpanded = false;
        }

        /// <summary>
        /// Unsubscribes, stops the stats timer and disposes the PerformanceCounters.
        /// </summary>
        public void Cleanup()
        {
            // Cleanup runs once; a second call does nothing.
            if (_disposed) return;
            _disposed = true;
            PendingFindings.Changed -= OnPendingFindingsChanged;
            if (_boostEventsHeld)
            {
                BoostPreference.Current.Changed -= OnBoostPreferenceChanged;
                BoostRunLedger.Changed -= OnBoostLedgerChanged;
                _boostEventsHeld = false;
            }
            StopMonitoring();
            ReleaseGpuSampler();
            ReleasePingSource();
            ReleaseFrameSensor();
            DisposeCounters();
        }

        // --- Process-wide GPU sampler ----------------------------------------------------

        private void ReleaseGpuSampler()
        {
            if (!_gpuSamplerHeld) return;
            _gpuSamplerHeld = false;
            GpuUsageSampler.Release();
        }

        // --- Ping source claim ------------------------------------------------------------

        internal static bool PingHasAGame(int watchedGamePid, bool routeEngaged) => watchedGamePid > 0 | routeEngaged;

        private void SyncPingClaim(bool pingLive)
        {
            // The ping source is claimed only while the page can show it, and released in every
            // other case.
            if (pingLive && IsVisible && IsLoaded && !_disposed) AcquirePingSource();
            else ReleasePingSource();
        }

        private void AcquirePingSource()
        {
            if (_pingSourceHeld) return;
            _pingSourceHeld = true;
            OverlayPingSource.Acquire();
        }

        private void ReleasePingSource()
        {
            if (!_pingSourceHeld) return;
            _pingSourceHeld = false;
            OverlayPingSource.Release();
        }

        private void SyncFrameSensorClaim(bool gameShown)
            => _frameSensor.Sync(WantsFrameSensor(gameShown, IsVisible, IsLoaded, _disposed));

        internal static bool WantsFrameSensor(bool gameShown, bool visible, bool loaded, bool disposed)
            => gameShown && visible && loaded && !disposed;

        private void ReleaseFrameSensor() => _frameSensor.Release();

        // Background-thread PerformanceCounter creation; main thread never blocks.
        private void InitCountersAsync()
        {
            if (_countersBuilt || _counterBuildInFlight) return;
            _counterBuildInFlight = true;
            _ = Task.Run(() =>
            {
                PerformanceCounter? cpu = null, ram = null;
                GameFpsCounter? fps = null;
                // The first NextValue on a "% Processor Time" counter always returns 0; priming it
                // here makes the first tick's read a real delta instead of a false idle reading.
                try { var c = new PerformanceCounter("Processor", "% Processor Time", "_Total"); c.NextValue(); cpu = c; } catch { /* ignore */ }
                try { ram = new PerformanceCounter("Memory", "Available MBytes"); } catch { /* ignore */ }
                try { fps = new GameFpsCounter(); } catch { /* ignore */ }

                // Fields are only assigned on the UI thread, so the tick never sees a half-built
                // set; the in-flight flag is cleared first so a later load can retry.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _counterBuildInFlight = false;
                    // If the page unloaded or was cleaned up while the counters were being built,
                    // nothing is adopted and every counter created here is disposed.
                    if (_disposed || !IsLoaded)
                    {
                        // Page unloaded mid-build — don't leak the counters.
                        try { cpu?.Dispose(); } catch { }
                        try { ram?.Dispose(); } catch { }
                        try { fps?.Dispose(); } catch { }
                        return;
                    }
                    _cpuCounter = cpu;
                    _ramCounter = ram;
                    _gameFpsCounter = fps;
                    _countersBuilt = true;
                }));
            });
        }

        /// <summary>
        /// Disposes PerformanceCounters so a re-Load can re-create them. Called from Cleanup.
        /// </summary>
        private void DisposeCounters()
        {
            _cpuCounter?.Dispose(); _cpuCounter = null;
            _ramCounter?.Dispose(); _ramCounter = null;
            try { _gameFpsCounter?.Dispose(); } catch { }
            _gameFpsCounter = null;
            _countersBuilt = false;
        }

        private void StartMonitoring()
        {
            // Stopping first ensures only one timer ever ticks this page.
            StopMonitoring();
            _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _statsTimer.Tick += OnStatsTick;
            _statsTimer.Start();
        }

        private void StopMonitoring()
        {
            _statsTimer?.Stop();
            _statsTimer = null;
            // Dropping the snapshot means trims are refused until a fresh walk confirms the game
            // is gone.
            _livePids = null;
        }

        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_disposed || !IsLoaded) return;
            if (IsVisible)
            {
                if (!_gpuSamplerHeld)
                {
                    GpuUsageSampler.Acquire();
                    _gpuSamplerHeld = true;
                }
                // History is cleared on showing so the graph does not join old samples to new ones
                // across the hidden gap.
                ClearLiveHistory();
                StartMonitoring();
                OnStatsTick(this, EventArgs.Empty);
            }
            else
            {
                StopMonitoring();
                ReleaseGpuSampler();
                ReleasePingSource();
                ReleaseFrameSensor();
            }
        }

        /// <summary>
        /// Drops the graphs' history.
        /// </summary>
        private void ClearLiveHistory()
        {
            _cpuHistory.Clear();
            _gpuHistory.Clear();
            _pingDryTicks = 0;
            if (_loadLine is not null) _loadLine.Points = new PointCollection();
            if (_gpuLine is not null) _gpuLine.Points = new PointCollection();
        }

        private void OnStatsTick(object? sender, EventArgs e)
        {
            if (_disposed) return;

            // 1) System Load card (CPU + RAM readouts)
            int cpuPct = 0;
            bool cpuMeasured = false;
            try
            {
                if (_cpuCounter is not null)
                {
                    cpuPct = Math.Clamp((int)_cpuCounter.NextValue(), 0, 100);
                    cpuMeasured = true;
                }
            }
            catch { /* keep default 0 */ }
            if (cpuMeasured)
            {
                CpuPct.Text = cpuPct.ToString();
                CpuPct.Foreground = LoadBrush(cpuPct, "CpuBrush");
                CpuUnit.Text = " %";
                PushHistory(_cpuHistory, cpuPct);
            }
            else
            {
                // Measurement didn't start yet — a leftover "0" reads as a genuine idle reading.
                CpuPct.Text = "—";
                CpuPct.Foreground = (Brush)FindResource("TextMutedBrush");
                CpuUnit.Text = "";
            }

            // GPU 3D. Sampled on background threads; this tick only reads the latest value.
            int gpuRaw = GpuUsageSampler.LatestPercent;
            bool gpuMeasured = gpuRaw >= 0;
            // A negative sample means no reading; Max(0, …) keeps the displayed number valid when
            // the value is not used.
            int gpuPct = Math.Clamp(Math.Max(0, gpuRaw), 0, 100);
            if (gpuMeasured)
            {
                GpuPct.Text = gpuPct.ToString();
                GpuPct.Foreground = LoadBrush(gpuPct, "GpuBrush");
                GpuUnit.Text = " %";
                PushHistory(_gpuHistory, gpuPct);
            }
            else
            {
                GpuPct.Text = "—";
                GpuPct.Foreground = (Brush)FindResource("TextMutedBrush");
                GpuUnit.Text = "";
            }

            int ramPct = 0;
            int usedMB = 0;
            bool ramMeasured = false;
            try
            {
                if (_ramCounter is not null && _totalRamMB > 0)
                {
                    int availMB = (int)_ramCounter.NextValue();
                    // Available can briefly exceed the total from another source; Max(0, …) keeps
                    // used memory from going negative.
                    usedMB = Math.Max(0, _totalRamMB - availMB);
                    // Worked example: 16384 MB total, 4096 MB available gives 12288 used and 75 %,
                    // which also trips the memory-pressure state.
                    ramPct = Math.Clamp(usedMB * 100 / _totalRamMB, 0, 100);
                    ramMeasured = true;
                }
            }
            catch { /* keep default 0 */ }
            if (ramMeasured)
            {
                RamPct.Text = ramPct.ToString();
                RamPct.Foreground = LoadBrush(ramPct, "RamBrush");
                RamUnit.Text = " %";
                RamBar.Value = ramPct;
                RamUsedText.Text = $"{usedMB / 1024.0:0.0} / {_totalRamMB / 1024.0:0.0} GB";
            }
            else
            {
                // Either the counter never started or there's no total to divide by.
                // Reporting 0 % used here would be a false reading.
                RamPct.Text = "—";
                RamPct.Foreground = (Brush)FindResource("TextMutedBrush");
                RamUnit.Text = "";
                RamBar.Value = 0;
                RamUsedText.Text = _totalRamMB > 0 ? $"— / {_totalRamMB / 1024.0:0.0} GB" : "—";
            }
            SetMemoryPressure(ramMeasured && ramPct >= 75);

            // 2. Active game
            var guardian = MainWindow.Guardian;
            var activeGuardian = guardian?.IsRunning == true ? guardian : null;
            // An emulator PID takes precedence over the game PID when both are set; with Guardian
            // stopped the watched PID is 0.
            int watchedGamePid = activeGuardian is null ? 0
                : activeGuardian.LastEmulatorPid > 0 ? activeGuardian.LastEmulatorPid
                : activeGuardian.LastGamePid;
            // One identity drives the frame sensor and its card — the same target Guardian acts on.
            int frameTarget = FrameRate.TargetPid(activeGuardian);
            SyncFrameSensorClaim(frameTarget > 0);
            if (frameTarget > 0)
            {
                var frame = FrameRate.Read(frameTarget, _gameFpsCounter);
                var card = FrameRate.Tile(frame, GameSessionRecorder.SessionFramesFor(frameTarget));
                // The frame reading and the session frames both use frameTarget, so the card never
                // mixes two processes.
                FpsPct.Text = card.Value;
                FpsPct.Foreground = (Brush)FindResource(frame.Source == FrameSource.CouldNotMeasure ? "TextMutedBrush" : "FpsBrush");
                FpsUnit.Text = card.Unit;
                FpsPrefix.Text = card.Prefix;
                FpsLabel.Text = card.Label;
            }
            else
            {
                // With no target the FPS counter's target is cleared so it stops tracking a
                // process that is no longer shown.
                _gameFpsCounter?.ClearTarget();
                FpsPct.Text = "—";
                FpsPct.Foreground = (Brush)FindResource("TextMutedBrush");
                FpsUnit.Text = "FPS";
                FpsPrefix.Text = "FPS · ";
                FpsLabel.Text = "No game";
            }

            // Ping to the game's server, measured only while a game or the route is live.
            var gpnSvc = MainWindow.Gpn;
            bool routeEngaged = gpnSvc is not null && gpnSvc.EngagedNow;
            bool pingLive = PingHasAGame(watchedGamePid, routeEngaged);
            SyncPingClaim(pingLive);
            // While no game or route is live the ping source is released and its last value
            // ignored, so a stale reading cannot show.
            int pingMs = pingLive ? OverlayPingSource.LatestMs : -1;
            if (pingMs >= 0)
            {
                _pingDryTicks = 0;
                PingMs.Text = pingMs.ToString();
                PingMs.Foreground = PingBrush(pingMs);
                PingSub.Text = OverlayPingSource.ViaRelay ? "via Smart Route"
                    : OverlayPingSource.TcpFallback ? "TCP timed · ICMP blocked"
                    : OverlayPingSource.ServerConfirmed ? "to game server" : "to server · unconfirmed";
            }
            else
            {
                PingMs.Text = "—";
                PingMs.Foreground = (Brush)FindResource("TextMutedBrush");
                if (pingLive)
                {
                    // The dry-tick count stops at PingGraceTicks, so it cannot overflow however
                    // long a game runs without a reading.
                    if (_pingDryTicks < PingGraceTicks) _pingDryTicks++;
                    PingSub.Text = _pingDryTicks < PingGraceTicks ? "Measuring…" : "No reading yet";
                }
                else
                {
                    _pingDryTicks = 0;
                    PingSub.Text = frameTarget > 0 ? "Not measured for this game" : "No game";
                }
            }

            // The game card counts as live if any of the three sources is live, even when ping is
            // not.
            bool gameLive = watchedGamePid > 0 || frameTarget > 0 || routeEngaged;
            SetGameCard(gameLive, activeGuardian);

            DrawSparkline(SystemLoadGraph, ref _loadLine, _cpuHistory, "CpuBrush");
            DrawSparkline(GpuSparkGraph, ref _gpuLine, _gpuHistory, "GpuBrush");

            // Score/label/chips come from hardware + live readings, so they wait on
            // detection and on both CPU and RAM being measured.
            if (cpuMeasured && ramMeasured && HardwareStateOf(MainWindow.SysInfo) != HardwareState.Detecting)
                UpdateReadiness(cpuPct, gpuMeasured ? gpuPct : -1, ramPct, usedMB);
            // Nothing below the ring may keep reading "Plenty of headroom" once the ring stops
            // updating.
            else
                SetReadinessUnknown();

            // 3. Guardian status & rings
            UpdateGuardianStatus();
            UpdateKicker();
            UpdateAtGlance();
            UpdateTuneButton();
            UpdateFreeRamButton(guardian);

            // 4. Guardian Ledger — polled every 30 ticks
            if (_ledgerTickCounter++ % 30 == 0)
                RefreshGuardianLedger();
        }

        /// <summary>
        /// No live readings (or no detected hardware) is not a tuned PC: light ring,
        /// "Reading live vitals…", and dash chips until a tick can actually back the numbers.
        /// </summary>
        private void SetReadinessUnknown()
        {
            // Already unknown — skip the restyle/repaint below.
            if (_lastScore == -1 && ReadinessRing.IsUnknown && _chipKey == "unknown") return;

            _lastScore = -1;
            ReadinessRing.IsUnknown = true;
            ReadinessRing.Value = 0;
            ScoreValue.Text = "—";
            HeadlineText.Text = "Reading live vitals…";
            HeadlineSub.Text = "—";
            _chipKey = "unknown";
            SetChip(CpuChip, CpuChipDot, CpuChipText, "CpuBrush", "CPU —", false, false);
            SetChip(GpuChip, GpuChipDot, GpuChipText, "GpuBrush", "GPU —", false, false);
            SetChip(RamChip, RamChipDot, RamChipText, "RamBrush", "RAM —", false, false);
        }

        // CPU 40 / GPU 30 / RAM 30, + bonus by tier. Without GPU the score uses CPU 4/7 / RAM 3/7.
        internal static int ComputeScore(int cpuPct, int gpuPct, int ramPct, HardwareTier tier)
        {
            int cpu = Math.Max(0, 100 - cpuPct);
            int ram = Math.Max(0, 100 - ramPct);
            int weighted = gpuPct >= 0
                ? (int)(cpu * 0.4 + Math.Max(0, 100 - gpuPct) * 0.3 + ram * 0.3)
                : (int)(cpu * (4.0 / 7.0) + ram * (3.0 / 7.0));
            int tierBonus = tier switch { HardwareTier.ULTRA => 10, HardwareTier.HIGH => 5, _ => 0 };
            // The bonus can push the sum past 100, so the result is clamped.
            return Math.Clamp(weighted + tierBonus, 0, 100);
        }

        internal static HardwareState HardwareStateOf(SystemInfo sys)
            => string.Equals(sys.CpuName, DetectingCpuName, StringComparison.Ordinal) ? HardwareState.Detecting
                : string.Equals(sys.CpuName, DetectionFailedCpuName, StringComparison.Ordinal) ? HardwareState.Failed
                : HardwareState.Detected;

        internal static string ScoreLabel(int score) =>
            score >= 85 ? "Excellent" :
            score >= 70 ? "Good" :
            score >= 50 ? "Fair" :
            score >= 30 ? "Needs work" : "Critical";

        private int _lastScore = -1;
        private bool _scoreGpuKnown = true;
        private string _chipKey = "";
        private int _gState = -1;
        private long _gCycle = -1;

        private void UpdateReadiness(int cpuPct, int gpuPct, int ramPct, int usedMB)
        {
            var sys = MainWindow.SysInfo;
            // A failed or unfinished detection scores as LOW so a guessed tier gives no bonus.
            var tier = HardwareStateOf(sys) == HardwareState.Detected ? sys.Tier : HardwareTier.LOW;
            int score = ComputeScore(cpuPct, gpuPct, ramPct, tier);

            // Every 1 s tick: repaint only when the score or the sensor behind it changes —
            // GPU can arrive a couple of ticks after the first paint.
            bool gpuKnown = gpuPct >= 0;
            // An unknown ring is repainted even when the score matches the old one, so leaving the
            // unknown state always shows the number.
            if (score != _lastScore || ReadinessRing.IsUnknown)
            {
                _lastScore = score;
                ReadinessRing.IsUnknown = false;
                ReadinessRing.Value = score / 100.0;
                ScoreValue.Text = score.ToString();
            }
            if (gpuKnown != _scoreGpuKnown || ReadinessBox.ToolTip is null)
            {
                _scoreGpuKnown = gpuKnown;
                ReadinessBox.ToolTip = gpuKnown
                    ? "Live headroom: CPU 40% · GPU 30% · RAM 30%"
                    : "GPU not read yet — score uses CPU and RAM";
            }

            // Pressure: the highest component at or above 75 %.
            string? pressured = null; int worst = -1;
            // Ties keep the earlier component, so the order CPU, GPU, RAM decides which name wins
            // at equal load.
            if (cpuPct >= 75 && cpuPct > worst) { pressured = "CPU"; worst = cpuPct; }
            if (gpuKnown && gpuPct >= 75 && gpuPct > worst) { pressured = "GPU"; worst = gpuPct; }
            if (ramPct >= 75 && ramPct > worst) { pressured = "RAM"; worst = ramPct; }

            // No component pressured -> name the lowest-HEADROOM one (higher pct = less room).
            string lowest = "CPU"; int lowestPct = cpuPct;
            // An unknown GPU never counts as the least-headroom component.
            if (gpuKnown && gpuPct > lowestPct) { lowest = "GPU"; lowestPct = gpuPct; }
            if (ramPct > lowestPct) lowest = "RAM";

            string label = ScoreLabel(score);
            string head = pressured is not null
                ? $"{label}, but {Noun(pressured)} is under pressure"
                : score >= 70 ? $"{label} · plenty of headroom" : $"{label} · {Noun(lowest)} has the least headroom";
            if (HeadlineText.Text != head) HeadlineText.Text = head;

            // Name the driving component and, for memory, its top consumer.
            string sub;
            string component = pressured ?? lowest;
            if (component == "RAM")
            {
                string top = _topProcName is null ? "" : $" · {_topProcName} uses the most ({FormatMb(_topProcMb)})";
                sub = $"{usedMB / 1024.0:0.0} of {_totalRamMB / 1024.0:0.0} GB in use{top}";
            }
            else if (component == "GPU") sub = $"GPU at {gpuPct} %";
            else sub = sys.CpuLogical > 0 ? $"CPU at {cpuPct} % across {sys.CpuLogical} threads" : $"CPU at {cpuPct} %";
            if (HeadlineSub.Text != sub) HeadlineSub.Text = sub;

            int cpuHead = 100 - cpuPct, ramHead = 100 - ramPct;
            int gpuHead = gpuKnown ? 100 - gpuPct : -1;
            bool cpuWarn = cpuPct >= 75, gpuWarn = gpuKnown && gpuPct >= 75, ramWarn = ramPct >= 75;

            // The key carries value and copy; restyle only when it changes.
            string key = $"{cpuHead}|{gpuHead}|{ramHead}|{pressured}|{lowest}";
            if (key == _chipKey) return;
            _chipKey = key;
            SetChip(CpuChip, CpuChipDot, CpuChipText, "CpuBrush", $"CPU {cpuHead}", cpuWarn, pressured is null && lowest == "CPU");
            SetChip(GpuChip, GpuChipDot, GpuChipText, "GpuBrush", gpuKnown ? $"GPU {gpuHead}" : "GPU —", gpuWarn, pressured is null && lowest == "GPU");
            SetChip(RamChip, RamChipDot, RamChipText, "RamBrush", $"RAM {ramHead}", ramWarn, pressured is null && lowest == "RAM");
        }

        private static string Noun(string component) => component == "RAM" ? "memory" : component;

        // warn = >= 75, the pressure threshold.
        private void SetChip(System.Windows.Controls.ContentControl chip, Ellipse dot, TextBlock text,
                             string hueKey, string value, bool warn, bool lowest)
        {
            chip.Style = (Style)FindResource(warn ? "DsChipWarn" : "DsChip");
            dot.SetResourceReference(Shape.FillProperty, warn ? "AccentBrush" : hueKey);
            text.SetResourceReference(TextBlock.ForegroundProperty, warn ? "WarnTextBrush" : "TextBrightBrush");
            text.Text = warn ? $"{value} · under pressure" : lowest ? $"{value} · lowest" : value;
        }

        private void SetMemoryPressure(bool warn)
        {
            if (_memWarn == warn) return;
            _memWarn = warn;
            MemCard.Style = (Style)FindResource(warn ? "DsCardWarn" : "DsCard");
            MemHeadroomText.Visibility = warn ? Visibility.Visible : Visibility.Collapsed;
            FreeRamButton.Style = (Style)FindResource(warn ? "DsSoftButton" : "DsButtonLarge");
        }

        private Brush LoadBrush(int pct, string identityKey) =>
            pct >= 90 ? (Brush)FindResource("DangerBrush")
            : pct >= 75 ? (Brush)FindResource("WarnBrush")
            : (Brush)FindResource(identityKey);

        private Brush PingBrush(int ms) =>
            ms >= 200 ? (Brush)FindResource("DangerBrush")
            : ms >= 100 ? (Brush)FindResource("WarnBrush")
            : (Brush)FindResource("NetBrush");

        private void SetGameCard(bool live, GuardianService? guardian)
        {
            string text = live
                ? FrameRate.TargetName(guardian) ?? guardian?.LastDetectedGame ?? guardian?.LastActiveEmulator ?? "Smart Route on"
                : "Idle";
            if (GameStateText.Text != text)
            {
                GameStateText.Text = text;
                GameStateText.ToolTip = text;
            }
            if (_gameLive == live) return;
            _gameLive = live;
            GameCardSolid.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
            GameCardDash.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
            GameIdleText.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
            GameLivePanel.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        }

        // --- Sparkline drawing ------------------------
        private static void PushHistory(List<double> history, double value)
        {
            history.Add(value);
            // Only one item is added per call, so removing one at the front keeps at most
            // HistorySize samples.
            if (history.Count > HistorySize) history.RemoveAt(0);
        }

        private void DrawSparkline(Canvas canvas, ref Polyline? line, List<double> history, string brushKey)
        {
            double w = canvas.ActualWidth;
            double h = canvas.ActualHeight;
            // A line needs two points, and a canvas with no size yet cannot be scaled, so drawing
            // waits.
            if (w <= 0 || h <= 0 || history.Count < 2) return;

            if (line is null)
            {
                line = new Polyline
                {
                    StrokeThickness = 2,
                    StrokeLineJoin = PenLineJoin.Round
                };
                line.SetResourceReference(Shape.StrokeProperty, brushKey);
                canvas.Children.Add(line);
            }

            // Right-aligned so the newest sample always sits at the edge.
            var pts = new PointCollection(history.Count);
            int count = history.Count;
            // Spacing is fixed by HistorySize, not the sample count, so a partial history fills
            // from the right and does not stretch.
            double step = w / (HistorySize - 1);
            // Worked example: width 118, 10 samples gives step 2 and startX 100, putting the
            // newest sample at x = 118.
            double startX = w - (count - 1) * step;
            for (int i = 0; i < count; i++)
            {
                double x = startX + i * step;
                double y = h - (history[i] / 100.0) * h;
                // The y value is kept 1 px inside each edge so the 2 px stroke at 0 % or 100 % is
                // not clipped.
                pts.Add(new Point(x, Math.Max(1, Math.Min(h - 1, y))));
            }

            // Freezing the collection before assigning it lets WPF skip change tracking on it.
            pts.Freeze();
            line.Points = pts;
        }

        private static string GetGreeting()
        {
            int h = DateTime.Now.Hour;
            if (h < 6) return "Good night";
            if (h < 12) return "Good morning";
            if (h < 17) return "Good afternoon";
            return "Good evening";
        }

        private static string TierWord(HardwareTier t) => t switch
        {
            HardwareTier.LOW => "Low",
            HardwareTier.MID => "Mid",
            HardwareTier.HIGH => "High",
            _ => "Ultra"
        };

        private void UpdateKicker()
        {
            var g = MainWindow.Guardian;
            string guardianWord = g is not GuardianService { IsRunning: true } ? "Guardian off"
                : g.LastCycleTime is { } swept ? $"Guardian swept at {swept:HH:mm}" : "no sweep yet";
            // Capped at days so the hero stays one line.
            TimeSpan sysUp = TimeSpan.FromMilliseconds(Environment.TickCount64);
            // Uptime comes from the system tick count; past a day hours are shown without minutes.
            string uptime = sysUp.TotalDays >= 1 ? $"{(int)sysUp.TotalDays}d {sysUp.Hours}h"
                : sysUp.TotalHours >= 1 ? $"{sysUp.Hours}h {sysUp.Minutes}m"
                : $"{sysUp.Minutes}m";
            var sysForTier = MainWindow.SysInfo;
            var tierDetected = HardwareStateOf(sysForTier);
            string tierSegment = tierDetected == HardwareState.Detected ? $" · {TierWord(sysForTier.Tier)} tier" : "";

            string kicker = $"{GetGreeting()} · {guardianWord}{tierSegment} · up {uptime}";
            if (KickerText.Text != kicker) KickerText.Text = kicker;
        }

        private void UpdateGuardianStatus()
        {
            var g = MainWindow.Guardian;
            bool running = g?.IsRunning ?? false;
            bool isPro = MainWindow.LicMgr?.License?.IsPro ?? false;
            // Keyed by state + last run, so the 1 s tick writes only when something changed.
            int state = !running ? 0 : isPro ? 2 : 1;
            long cycle = g?.LastCycleTime?.Ticks ?? 0;
            if (state == _gState && cycle == _gCycle) return;
            _gState = state;
            _gCycle = cycle;

            GuardianStatus.Text = state == 0 ? "Off" : state == 1 ? "Monitoring" : "Active";
            GuardianStatus.SetResourceReference(TextBlock.ForegroundProperty, state == 0 ? "TextMutedBrush" : state == 2 ? "SuccessBrush" : "TextDimBrush");
            GuardianDot.SetResourceReference(Shape.FillProperty, state == 0 ? "TextMutedBrush" : state == 2 ? "SuccessBrush" : "TextDimBrush");
            GuardianSummary.Text = !running ? "Guardian is off"
                : g!.LastCycleTime is null ? "No sweep yet"
                : isPro ? $"Last sweep {g.LastCycleTime.Value:HH:mm}"
                : $"Last sweep {g.LastCycleTime.Value:HH:mm} · detection only, tuning is Pro";
        }

        private void UpdateTuneButton()
        {
            bool running = MainWindow.RegOpt?.RunInProgress ?? false;
            // 1s tick — string only on edge.
            string tune = running ? "Tuning…" : "Tune now";
            if (TuneText.Text != tune) TuneText.Text = tune;
            // The mode buttons are disabled during a run, and the property is written only when it
            // differs.
            if (ModeSegments.IsEnabled == running) ModeSegments.IsEnabled = !running;

            // Falling edge only: the last-boost line is re-read once when a run ends.
            if (_lastRunInProgress && !running)
            {
                // Run just finished: refresh Last Boost row.
                RefreshLastBoost();
            }
            _lastRunInProgress = running;
        }

        private void ApplyPreference(BoostMode mode)
        {
            _mode = mode;
            var target = mode switch
            {
                BoostMode.Aggressive => ModeAggressive,
                BoostMode.Extreme => ModeExtreme,
                _ => ModeBalanced,
            };
            // Already selected: Checked would not fire, and setting it again is skipped.
            if (target.IsChecked == true) return;
            // The flag stops Mode_Checked from writing the preference back while syncing from it.
            _syncingMode = true;
            try { target.IsChecked = true; }
            finally { _syncingMode = false; }
        }

        private void OnBoostPreferenceChanged(BoostMode mode)
        {
            // Preference changes may be raised from any thread; handling is moved to the UI
            // thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnBoostPreferenceChanged(mode)));
                return;
            }
            if (_disposed) return;
            ApplyPreference(mode);
        }

        private void OnBoostLedgerChanged()
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsLoaded && !_disposed) RefreshLastBoost();
                }));
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Ledger read on a thread-pool task so the UI thread never waits on it; the result is
        /// posted back and a change during the read schedules one follow-up read.
        /// </summary>
        private void RefreshLastBoost()
        {
            // A call made while a read is running only sets the pending flag; the running read's
            // completion issues exactly one follow-up, so bursts of changes cost at most two
            // reads.
            if (_lastBoostInFlight) { _lastBoostPending = true; return; }
            _lastBoostInFlight = true;
            _ = Task.Run(() =>
            {
                string? line = null, note = null;
                try
                {
                    var row = BoostRunLedger.Last();
                    if (row is not null)
                    {
                        var read = BoostRunLedger.ReadBackFor(row, BoostRunLedger.ListRecords(MainWindow.RegOpt));
                        bool extreme = MainWindow.NativeOpt?.ExtremeMode ?? false;
                        line = BoostRunLedger.Describe(row, read, extreme);
                        note = BoostRunLedger.OneWayNote(row);
                    }
                }
                catch { line = null; }

                try
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The in-flight flag is cleared before the pending check so the follow-up
                        // call is not swallowed by its own guard.
                        _lastBoostInFlight = false;
                        if (!_disposed)
                        {
                            // No ledger yet: show the tagline.
                            string full = line ?? TuneTagline;
                            if (LastBoostText.Text != full) LastBoostText.Text = full;
                            LastBoostText.ToolTip = line is null ? null
                                : note is null ? line : $"{line}\n{note}";
                        }
                        if (_lastBoostPending)
                        {
                            _lastBoostPending = false;
                            RefreshLastBoost();
                        }
                    }));
                }
                catch { _lastBoostInFlight = false; }
            });
        }

        /// <summary>
        /// Owns the button's whole contract: <see cref="GameLocksMemoryTrim"/> is re-evaluated right
        /// before every clean, so the label, the click-time refusal, and the result can't diverge.
        /// The same guard gates <see cref="FreeMemory_Click"/> so a stale enabled button can't trim under a game.
        /// </summary>
        private void UpdateFreeRamButton(GuardianService? guardian)
        {
            bool gaming = GameLocksMemoryTrim(guardian);
            if (_ramButtonGaming == gaming) return;
            _ramButtonGaming = gaming;
            FreeRamButton.IsEnabled = !gaming;
            FreeRamButton.ToolTip = !gaming ? null
                : PresentGameDetector.ProtectedPid > 0 ? "A game found by its frames is running"
                : "The game Guardian last saw may still be running";
        }

        private bool GameLocksMemoryTrim(GuardianService? g)
            => TrackedGameMayBeRunning(g?.LastEmulatorPid ?? 0, g?.LastGamePid ?? 0,
                   g?.IsRunning ?? false, _livePids)
               || PresentGameDetector.ProtectedPid > 0;

        /// <summary>
        /// A tracked PID counts as running while Guardian runs or when no process snapshot exists;
        /// otherwise only if the snapshot still contains it.
        /// </summary>
        internal static bool TrackedGameMayBeRunning(int emulatorPid, int gamePid, bool guardianRunning,
                                                     System.Collections.Generic.IReadOnlySet<int>? livePids)
        {
            // With no tracked PID there is nothing to protect, whatever the snapshot says.
            if (emulatorPid <= 0 && gamePid <= 0) return false;
            // With Guardian running, or with no process snapshot, a tracked PID is assumed to
            // still be running so a trim is refused.
            if (guardianRunning || livePids is null) return true;
            return (emulatorPid > 0 && livePids.Contains(emulatorPid))
                || (gamePid > 0 && livePids.Contains(gamePid));
        }

        private int _procCountCache = -1;
        private void UpdateAtGlance()
        {
            if (!IsLoaded) return;
            // Every 3rd tick is plenty for the count and the top list.
            if (_procTickCounter++ % 3 == 0)
                UpdateTopProcesses();

            string procs = _procCountCache >= 0 ? $"{_procCountCache} processes running" : "—";
            if (AtGlanceProcs.Text != procs) AtGlanceProcs.Text = procs;
            string totalText = _procCountCache >= 0 ? $"by app · {_procCountCache} processes" : "by app";
            if (TopProcTotal.Text != totalText) TopProcTotal.Text = totalText;
        }

        /// <summary>
        /// Top Processes — resident bytes grouped by process name. One snapshot feeds the count,
        /// the live-PID set and the four top slots.
        /// </summary>
        private void UpdateTopProcesses()
        {
            // A walk can take longer than three ticks; the flag keeps walks from stacking up.
            if (_topProcsInFlight) return; // one in flight at a time
            _topProcsInFlight = true;
            _procNames ??= new[] { Proc1Name, Proc2Name, Proc3Name, Proc4Name };
            _procBars ??= new[] { Proc1Bar, Proc2Bar, Proc3Bar, Proc4Bar };
            _procMbs ??= new[] { Proc1Mb, Proc2Mb, Proc3Mb, Proc4Mb };
            // Whole walk off the UI thread. UI copy lands via BeginInvoke.
            _ = Task.Run(() =>
            {
                int count = -1;
                List<(string Name, double Mb)>? ranked = null;
                HashSet<int>? alive = null;
                Process[] procs = Array.Empty<Process>();
                try
                {
                    procs = Process.GetProcesses();
                    count = procs.Length;
                    alive = new HashSet<int>(procs.Length);
                    // Ids are collected first so the live-PID set is complete even if reading a
                    // process's memory fails.
                    foreach (var p in procs) { try { alive.Add(p.Id); } catch { } }
                    var groups = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in procs)
                    {
                        try
                        {
                            string name = p.ProcessName;
                            double mb = p.WorkingSet64 / (1024.0 * 1024.0);
                            // Processes with the same name, compared case-insensitively, add up
                            // into one row, so many browser helpers show as one app.
                            groups[name] = groups.TryGetValue(name, out var prev) ? prev + mb : mb;
                        }
                        catch { /* process vanished or access denied */ }
                    }
                    ranked = groups.OrderByDescending(kv => kv.Value).Take(4)
                                  .Select(kv => (kv.Key, kv.Value)).ToList();
                }
                catch { alive = null; /* procs disposed in finally */ }
                finally
                {
                    // Every Process object is disposed here, on success or failure, since each one
                    // holds a handle.
                    foreach (var p in procs) { try { p.Dispose(); } catch { } }
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _topProcsInFlight = false;
                    if (!IsLoaded || _disposed) return;
                    // A failed walk stores null, which TrackedGameMayBeRunning treats as "may
                    // still be running".
                    _livePids = alive;
                    // A failed walk keeps the last good count rather than going back to a dash.
                    if (count >= 0) _procCountCache = count;
                    if (ranked is null) return;

                    // Bars scale against the leader, with a 1 MB floor so the division cannot be
                    // by zero.
                    double top = ranked.Count > 0 ? Math.Max(1, ranked[0].Mb) : 1;
                    for (int i = 0; i < 4; i++)
                    {
                        if (i < ranked.Count)
                        {
                            var (pname, mb) = ranked[i];
                            _procNames[i].Text = FriendlyProcessName(pname);
                            _procNames[i].ToolTip = pname;
                            _procMbs[i].Text = FormatMb(mb);
                            _procBars[i].Value = Math.Clamp(mb / top * 100, 0, 100);
                        }
                        else
                        {
                            _procNames[i].Text = "—";
                            _procMbs[i].Text = "";
                            _procBars[i].Value = 0;
                        }
                    }
                    _topProcName = ranked.Count > 0 ? FriendlyProcessName(ranked[0].Name) : null;
                    _topProcMb = ranked.Count > 0 ? ranked[0].Mb : 0;
                }));
            });
        }

        private static int TotalRamMb(SystemInfo sys)
        {
            if (sys.TotalRamMB > 0) return sys.TotalRamMB;
            try
            {
                long total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                // Fallback when hardware info has no total: the GC's view of available memory in
                // MB, or 0, which leaves RAM readouts as dashes.
                return total > 0 ? (int)(total / (1024 * 1024)) : 0;
            }
            catch { return 0; }
        }

        internal static string FormatMb(double mb) =>
            mb >= 1024 ? $"{mb / 1024.0:0.0} GB" : $"{mb:N0} MB";

        /// <summary>Hand-set nicknames for well-known processes — everything else falls back to the
        /// raw name with its first letter capitalised.</summary>
        private static readonly Dictionary<string, string> FriendlyNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ["chrome"] = "Chrome", ["msedge"] = "Edge", ["firefox"] = "Firefox", ["brave"] = "Brave",
            ["opera"] = "Opera", ["vivaldi"] = "Vivaldi", ["svchost"] = "Service host",
            ["Memory Compression"] = "Memory compression", ["explorer"] = "Explorer",
            ["dwm"] = "Desktop window manager", ["Discord"] = "Discord", ["steam"] = "Steam",
            ["steamwebhelper"] = "Steam web helper", ["msedgewebview2"] = "Edge WebView2",
            ["Code"] = "VS Code", ["devenv"] = "Visual Studio", ["Teams"] = "Teams",
            ["ms-teams"] = "Teams", ["Spotify"] = "Spotify", ["OneDrive"] = "OneDrive",
            ["MsMpEng"] = "Defender antivirus", ["TelneVia"] = "BRUTAL Optimizer",
        };

        internal static string FriendlyProcessName(string name) =>
            FriendlyNames.TryGetValue(name, out var f) ? f
            : name.Length > 0 && char.IsLower(name[0]) ? char.ToUpperInvariant(name[0]) + name[1..]
            : name;

        // Refreshes the hardware text, Pro labels and the status lines on the page.
        public void Refresh()
        {
            var sys = MainWindow.SysInfo;
            var license = MainWindow.LicMgr?.License;

            _totalRamMB = TotalRamMb(sys);

            RefreshNeedsCard();

            CpuText.Text = sys.CpuName;
            CpuText.ToolTip = sys.CpuName; // long names are trimmed in the card
            GpuText.Text = sys.GpuName;
            GpuText.ToolTip = sys.GpuName;
            CpuCoresText.Text = sys.CpuCores > 0 ? $"{sys.CpuCores} cores" : "";
            GpuVramText.Text = sys.GpuVramMB > 0 ? $"{sys.GpuVramMB / 1024.0:0.#} GB" : "";

            bool isPro = license?.IsPro == true;
            ExtremeProTag.Text = isPro ? "" : " PRO";
            ProLinkPanel.Visibility = isPro ? Visibility.Collapsed : Visibility.Visible;

            // Resetting the cached state forces the Guardian pill to repaint even if running state
            // and last sweep are the same.
            _gState = -1; // license change must reach the Guardian pill through the same key

            UpdateGuardianStatus();
            UpdateKicker();

            UpdateTuneButton();
        }

        // Checked fires for every programmatic selection too — _syncingMode filters those.
        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _syncingMode) return;
            _mode = sender == ModeAggressive ? BoostMode.Aggressive
                : sender == ModeExtreme ? BoostMode.Extreme
                : BoostMode.Balanced;
            // Preference owns persistence and broadcast; this page only reflects it.
            BoostPreference.Current.Set(_mode);
        }

        private void TuneNow_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // A run is already in progress — jump to Boost without a mode.
            if (MainWindow.RegOpt?.RunInProgress == true)
            {
                // During a run no mode is passed, so Boost does not start a second run with a new
                // mode.
                NavigateToPage("NavBoost");
                return;
            }
            NavigateToPage("NavBoost", _mode);
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            NavigateToPage("NavHistory");
        }

        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            try
            {
                new FeedbackWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch { /* non-fatal */ }
        }

        private void Benchmark_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            NavigateToPage("NavBenchmark");
        }

        private void GuardianLog_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Opens the Guardian page at its log.
            NavigateToPage("NavGuardian", "log");
        }

        private void OpenGameMode_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            NavigateToPage("NavGameMode");
        }

        private void ProLink_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            NavigateToPage("NavLicense");
        }

        private async void FreeMemory_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Re-evaluated here too: the 1 s tick can lag a game launch, and a stale enabled
            // button must not be able to trim under a running game.
            if (GameLocksMemoryTrim(MainWindow.Guardian)) return;

            if (!await CleanMemoryAsync(CleanRamLabel)) return;

            await Task.Delay(4000);
            // The result label stays for 4 s and is only reset if no new clean started in that
            // time.
            if (IsLoaded && !_cleaningMemory) CleanRamLabel.Text = "Free up memory";
        }

        /// <summary>
        /// Returns true when this call was free to proceed; false while another is in flight.
        /// Button label reads "Cleaning…" for the whole run.
        /// </summary>
        private async Task<bool> CleanMemoryAsync(TextBlock echo)
        {
            // A second click while a clean runs returns false so the caller does not schedule a
            // label reset over the running clean.
            if (_cleaningMemory) return false;
            _cleaningMemory = true;
            // Snapshot before the "Cleaning…" write, so a fault restores the label.
            string original = echo.Text;
            try
            {
                echo.Text = "Cleaning…";
                var r = await Task.Run(() => MemoryService.CleanMemoryDetailed(true));
                // If the page unloaded during the clean, the UI is left alone but true is still
                // returned since this call did run.
                if (!IsLoaded) return true;
                echo.Text = r.FreedMb > 0 ? $"Freed {r.FreedMb} MB"
                    : r.SkippedBecauseHealthy ? "Plenty free"
                    : !r.Ran ? "Couldn't read RAM"
                    : "No change";
                FreeRamButton.ToolTip = r.Reason;
            }
            catch
            {
                // Faulted before completing — restore the label.
                if (IsLoaded) echo.Text = original;
            }
            finally
            {
                _cleaningMemory = false;
            }
            return true;
        }

        /// <summary>Switches the tab (by the XAML name on the sidebar button) and optionally hands the
        /// destination page an argument.</summary>
        private void NavigateToPage(string navName, object? arg = null)
        {
            var main = MainWindow.Instance ?? Window.GetWindow(this) as MainWindow;
            if (main is null) return;
            main.NavigateTo(navName, arg);
        }

        // --- Needs Attention card --------------------------------------
        // Event-driven off PendingFindings.Changed instead of a polling beat.

        private void OnPendingFindingsChanged()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RefreshNeedsCard));
                return;
            }
            RefreshNeedsCard();
        }

        private void RefreshNeedsCard()
        {
            if (!IsLoaded || _disposed) return;

            var apps = PendingFindings.Apps;
            var drivers = PendingFindings.Drivers;
            var junk = PendingFindings.Junk;
            var network = NetworkFindingFor(AppEdition.IsStore);

            NeedsAppsText.Text = apps.Label;
            NeedsAppsRow.Visibility = apps.Actionable ? Visibility.Visible : Visibility.Collapsed;
            NeedsDriversText.Text = drivers.Label;
            NeedsDriversRow.Visibility = drivers.Actionable ? Visibility.Visible : Visibility.Collapsed;
            NeedsJunkText.Text = junk.Label;
            NeedsJunkRow.Visibility = junk.Actionable ? Visibility.Visible : Visibility.Collapsed;

            NeedsNetworkText.Text = network.Actionable && network.GainMs >= 0
                ? $"{network.GainMs:F0} ms better route" : network.Label;
            NeedsNetworkText.ToolTip = network.Label;
            NeedsNetworkRow.Visibility = network.Actionable ? Visibility.Visible : Visibility.Collapsed;

            bool anyActionable = apps.Actionable || drivers.Actionable
                || junk.Actionable || network.Actionable;
            var scan = MainWindow.DriverSvc.LastScan;
            string? driverIncomplete = DriverIncompleteReason(drivers, scan);
            // An incomplete driver scan counts as checked, so the card says checks couldn't finish
            // rather than "not scanned".
            _anyChecked = apps.LastCheckedUtc is not null || drivers.LastCheckedUtc is not null
                || junk.LastCheckedUtc is not null || driverIncomplete is not null;
            _allChecked = AllHygieneChecked(apps, drivers, junk, driverIncomplete);

            // "Nothing outstanding" needs every check to have actually run.
            NeedsNoneRow.Visibility = !anyActionable && _allChecked ? Visibility.Visible : Visibility.Collapsed;
            NeedsNoneSub.Text = NothingOutstandingSub(apps.VendorOnly);

            // "Not checked yet" — a truthful third state, never presented as all-clear.
            NeedsUnknownRow.Visibility = !anyActionable && !_allChecked ? Visibility.Visible : Visibility.Collapsed;
            if (!anyActionable && !_allChecked)
            {
                NeedsUnknownTitle.Text = driverIncomplete is not null ? "Some checks couldn't finish"
                    : _anyChecked ? "Some checks haven't run yet" : "Not scanned yet";
                NeedsUnknownSub.Text = _anyChecked
                    ? "Not everything has been checked"
                    : "Nothing checked on this PC yet";
            }

            // The number and the last-checked time come from the background scans.
            int outstanding = PendingFindings.HygieneActionableCount;
            DateTime? last = null;
            foreach (var f in new[] { apps, drivers, junk, network })
                if (f.LastCheckedUtc is { } t && (last is null || t > last)) last = t;
            string lastText = last is { } l ? "checked " + RelativeTime(l) : "never checked";
            // The count is shown only when network is not actionable.
            NeedsCheckedText.Text = outstanding > 0 && !network.Actionable
                ? $"{outstanding} to review · {lastText}"
                : lastText;
            FitNeedsRows();

            RefreshAlsoChecked(apps, drivers, junk, network, driverIncomplete, scan?.ScanTime.ToUniversalTime());
        }

        // The driver line must never claim "clean" when the scan only measured some sources.
        internal static string? DriverIncompleteReason(PendingFindings.Finding drivers,
                                                       DriverScanResult? scan) =>
            scan?.CheckIncomplete == true && drivers.Count == 0
                ? (string.IsNullOrWhiteSpace(scan.CheckIncompleteReason)
                    ? "Some sources could not be checked"
                    : scan.CheckIncompleteReason)
                : null;

        // Every check has a result.
        internal static bool AllHygieneChecked(PendingFindings.Finding apps,
            PendingFindings.Finding drivers, PendingFindings.Finding junk,
            string? driverIncompleteReason) =>
            apps.LastCheckedUtc is not null
            && junk.LastCheckedUtc is not null
            && MaintainView.HeadlineDrivers(drivers, driverIncompleteReason is not null).LastCheckedUtc is not null;

        internal static string NothingOutstandingSub(int vendorOnly) =>
            vendorOnly > 0
                ? vendorOnly == 1 ? "Nothing to install here · 1 app to update from the vendor"
                    : $"Nothing to install here · {vendorOnly} apps to update from the vendor"
            : "No updates, no junk worth clearing";

        // One line in the "Also checked" list.
        internal readonly record struct AlsoLine(string Text, bool Ticked, string? Tip,
                                                 DateTime? WhenUtc);

        internal static AlsoLine DescribeAppsAlsoChecked(PendingFindings.Finding apps)
        {
            if (apps.LastCheckedUtc is null || apps.VendorOnly <= 0)
                return DescribeAlsoChecked(apps, "No app updates found", "App updates not checked yet");
            // Not nudged, but not empty either — names the count instead of hiding them.
            return new AlsoLine($"No app updates to install · {apps.VendorOnly} from the vendor",
                Ticked: false,
                Tip: "winget found a newer version but won't install it over the copy on this PC. "
                    + "The Updates page names it and says what to do.",
                WhenUtc: apps.LastCheckedUtc);
        }

        internal static AlsoLine DescribeAlsoChecked(PendingFindings.Finding f, string clean,
                                                    string notChecked,
                                                    string? incomplete = null,
                                                    string? incompleteReason = null,
                                                    DateTime? incompleteAtUtc = null) =>
            incompleteReason is not null
                ? new AlsoLine(incomplete ?? notChecked, false, incompleteReason, incompleteAtUtc)
                : f.LastCheckedUtc is null
                    ? new AlsoLine(notChecked, false, null, null)
                    : new AlsoLine(clean, Ticked: true, null, f.LastCheckedUtc);

        /// <summary>
        /// Shows only the actionable rows that fit; the rest go behind "+N more".
        /// </summary>
        private void NeedsScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.HeightChanged) FitNeedsRows();
        }

        private void FitNeedsRows()
        {
            if (NeedsScroll is null) return;
            var rows = new[] { (NeedsAppsRow, PendingFindings.Apps), (NeedsDriversRow, PendingFindings.Drivers),
                               (NeedsJunkRow, PendingFindings.Junk), (NeedsNetworkRow, NetworkFindingFor(AppEdition.IsStore)) }
                .Where(r => r.Item2.Actionable).ToList();
            double h = NeedsScroll.ActualHeight;
            double rowH = rows.Select(r => r.Item1.ActualHeight).FirstOrDefault(h0 => h0 > 0);
            // Unmeasured rows are assumed 60 px tall, plus a 12 px gap.
            bool measured = rowH > 0;
            // Each row counts its height plus the 12 px bottom margin; the last row's margin is
            // subtracted again in the overflow test.
            double rowHeight = (measured ? rowH : 60) + 12;
            int visible = rows.Count;
            // One-way: once expanded, all rows stay visible.
            if (!_needsExpanded && h > 0 && rows.Count * rowHeight - 12 > h + 0.5)
                visible = Math.Max(1, (int)((h - 32 + 12 + 0.5) / rowHeight));
            for (int i = 0; i < rows.Count; i++)
                rows[i].Item1.Visibility = i < visible ? Visibility.Visible : Visibility.Collapsed;

            // Re-fit once the rows have been measured.
            if (!measured && rows.Count > 0 && !_needsRefitQueued)
            {
                _needsRefitQueued = true;
                Dispatcher.BeginInvoke(new Action(() => { _needsRefitQueued = false; FitNeedsRows(); }),
                                       System.Windows.Threading.DispatcherPriority.Loaded);
            }

            var hidden = rows.Skip(visible).ToList();
            NeedsMoreRow.Visibility = hidden.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _needsFirstHidden = hidden.Count > 0 ? hidden[0].Item1 : null;
            if (hidden.Count == 0) return;
            NeedsMoreText.Text = $"+{hidden.Count} more to review";
            NeedsMoreRow.ToolTip = string.Join(" · ", hidden.Select(r => r.Item2.Label));
        }

        // "+N more" expands in place (one-way) and brings the first hidden row into view.
        private void NeedsMore_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // The first hidden row is captured before re-fitting, because after expansion nothing
            // is hidden and the field becomes null.
            var first = _needsFirstHidden;
            _needsExpanded = true;
            FitNeedsRows();
            if (first is not null)
                Dispatcher.BeginInvoke(new Action(() => first.BringIntoView()),
                                       System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void RefreshAlsoChecked(PendingFindings.Finding apps,
                                        PendingFindings.Finding drivers,
                                        PendingFindings.Finding junk,
                                        PendingFindings.Finding network,
                                        string? driversIncomplete,
                                        DateTime? driversIncompleteAtUtc)
        {
            var slots = new[]
            {
                (AlsoRow1, AlsoTick1, AlsoDot1, AlsoText1, AlsoWhen1),
                (AlsoRow2, AlsoTick2, AlsoDot2, AlsoText2, AlsoWhen2),
                (AlsoRow3, AlsoTick3, AlsoDot3, AlsoText3, AlsoWhen3),
                (AlsoRow4, AlsoTick4, AlsoDot4, AlsoText4, AlsoWhen4),
            };
            var families = new[]
            {
                (apps, DescribeAppsAlsoChecked(apps)),
                (drivers, DescribeAlsoChecked(drivers, "No driver updates offered", "Drivers not checked yet",
                    incomplete: "Driver check incomplete", incompleteReason: driversIncomplete,
                    incompleteAtUtc: driversIncompleteAtUtc)),
                (junk, DescribeAlsoChecked(junk, "No junk worth clearing", "Junk not measured yet")),
                (network, DescribeAlsoChecked(network, "No better route found", "")),
            };

            int used = 0;
            foreach (var (f, line) in families)
            {
                // Actionable families already have a row above, so only non-actionable ones get an
                // "Also checked" line.
                if (f.Actionable) continue;
                // Network's line is skipped unchecked — it has nothing to report before a run.
                if (f.Kind == PendingFindings.FindingKind.Network && f.LastCheckedUtc is null) continue;
                if (used >= slots.Length) break;
                var (row, tick, dot, text, when) = slots[used++];
                text.Text = line.Text;
                when.Text = line.WhenUtc is { } w ? RelativeTime(w) : "";
                row.ToolTip = line.Tip;
                tick.Visibility = line.Ticked ? Visibility.Visible : Visibility.Collapsed;
                dot.Visibility = line.Ticked ? Visibility.Collapsed : Visibility.Visible;
                text.SetResourceReference(TextBlock.ForegroundProperty,
                    line.Ticked ? "TextBrush" : "TextMutedBrush");
                row.Visibility = Visibility.Visible;
            }
            while (used < slots.Length) slots[used++].Item1.Visibility = Visibility.Collapsed;
            // Slots fill from the first, so the panel is visible exactly when the first slot is
            // used.
            AlsoCheckedPanel.Visibility = AlsoRow1.Visibility;
        }

        private static string RelativeTime(DateTime utc)
        {
            var age = DateTime.UtcNow - utc;
            if (age.TotalMinutes < 1) return "just now";
            if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes}m ago";
            if (age.TotalHours < 24) return $"{(int)age.TotalHours}h ago";
            return $"{(int)age.TotalDays}d ago";
        }

        private void NeedsApps_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            NavigateToPage("NavUpdates");
        }

        private void NeedsDrivers_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            NavigateToPage("NavUpdates", "drivers");
        }

        private void NeedsJunk_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            NavigateToPage("NavJunk");
        }

        private void NeedsNetwork_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || AppEdition.IsStore) return;
            NavigateToPage("NavGpn");
        }

        // The Store build has no route measurement, so its network finding is treated as absent.
        internal static PendingFindings.Finding NetworkFindingFor(bool isStore) =>
            isStore ? new PendingFindings.Finding { Kind = PendingFindings.FindingKind.Network }
                    : PendingFindings.Network;

        /// <summary>
        /// Returns true when brackets in <paramref name="s"/> before <paramref name="end"/> are
        /// balanced, so a ' — ' found there is outside any parenthesis. Counter decrements clamp
        /// at zero so a lone stray ')' can't go negative.
        /// </summary>
        private static bool IsBracketBalanced(string s, int end)
        {
            int depth = 0;
            for (int i = 0; i < end; i++)
            {
                char c = s[i];
                // Depth only counts down while positive, so a stray ")" does not cancel a later
                // "(".
                if (c == '(' || c == '[') depth++;
                else if (c == ')' || c == ']') { if (depth > 0) depth--; }
            }
            return depth == 0;
        }

        /// <summary>
        /// Strip leading glyphs so the card always starts at the message body. Stops at the first
        /// letter, digit or opening bracket so this never removes body text.
        /// </summary>
        private static string StripLeadingGlyphs(string s)
        {
            int i = 0;
            while (i < s.Length && !char.IsLetterOrDigit(s[i]) && s[i] != '(' && s[i] != '[')
                i++;
            // A string of only glyphs is returned unchanged so the row never goes blank.
            return i >= s.Length ? s : s.Substring(i);
        }

        // ---------------------------------------------------------------
        // Guardian Ledger
        //
        // Last LedgerRowCount lines of the guardian log, scanned backwards.
        // Format is '[YYYY-MM-DD HH:mm:ss] action — note'.
        // ---------------------------------------------------------------
        private void RefreshGuardianLedger()
        {
            // Read on a background task; the 1 s tick must never block on it.
            if (_ledgerInFlight || _disposed) return;
            _ledgerInFlight = true;
            _ledRows ??= new[] { LedRow1, LedRow2, LedRow3, LedRow4, LedRow5 };
            _ledTimes ??= new[] { LedTime1, LedTime2, LedTime3, LedTime4, LedTime5 };
            _ledTexts ??= new[] { LedText1, LedText2, LedText3, LedText4, LedText5 };

            _ = Task.Run(() =>
            {
                var rows = new List<(string Time, string Text, string Note)>(LedgerRowCount);
                try
                {
                    var lines = MainWindow.Guardian.ReadLog().Split('\n');
                    // Backwards scan stops after LedgerRowCount rows regardless of log length.
                    for (int i = lines.Length - 1; i >= 0 && rows.Count < LedgerRowCount; i--)
                    {
                        var raw = lines[i].TrimEnd('\r');
                        // A line needs at least "[" plus a 19-character timestamp plus "]" and one
                        // more character; shorter lines and lines not starting with "[" are
                        // skipped.
                        if (raw.Length < 22 || raw[0] != '[') continue;
                        int close = raw.IndexOf(']');
                        // A "]" before index 20 means the bracketed part is too short to be a full
                        // timestamp, so the line is not treated as a log entry.
                        if (close < 20) continue;
                        string ts = raw.Substring(1, close - 1);
                        string body = raw.Substring(close + 1).Trim();
                        // '─' lines are separators between sweeps.
                        if (body.Length == 0 || body[0] == '─') continue;
                        string note = "";
                        int noteIdx = body.LastIndexOf(" — ", StringComparison.Ordinal);
                        // The note split is taken only when the last " — " sits outside every
                        // bracket, so a dash inside "(…)" or "[…]" stays part of the action text.
                        if (noteIdx > 0 && IsBracketBalanced(body, noteIdx))
                        {
                            note = body.Substring(noteIdx + 3).Trim();
                            body = body.Substring(0, noteIdx).Trim();
                        }
                        // From "YYYY-MM-DD HH:mm:ss" characters 11–15 are "HH:mm", e.g.
                        // "2024-01-02 13:45:07" shows "13:45"; shorter stamps are shown whole.
                        rows.Add((ts.Length >= 16 ? ts.Substring(11, 5) : ts, body, note));
                    }
                }
                catch { /* missing log etc. — empty-state stays up */ }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _ledgerInFlight = false;
                    if (_disposed || !IsLoaded) return;
                    LedgerEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    for (int i = 0; i < LedgerRowCount; i++)
                    {
                        if (i < rows.Count)
                        {
                            var (time, text, note) = rows[i];
                            // ⚠ prefix is the action-failure signal.
                            bool isFailure = text.StartsWith("⚠", StringComparison.Ordinal);
                            string finalText = StripLeadingGlyphs(text);
                            _ledTimes[i].Text = time;
                            _ledTexts[i].Text = note.Length > 0 ? finalText + " · " + note : finalText;
                            _ledTexts[i].ToolTip = note.Length > 0 ? text + " — " + note : text;
                            _ledTexts[i].SetResourceReference(TextBlock.ForegroundProperty,
                                isFailure ? "WarnTextBrush" : "TextDimBrush");
                            _ledRows[i].Visibility = Visibility.Visible;
                        }
                        else _ledRows[i].Visibility = Visibility.Collapsed;
                    }
                }));
            });
        }
    }
}
