using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TelneVia.Controls;
using TelneVia.Services;
using TelneVia.Models;

namespace TelneVia.Views;

/// <summary>
/// Game Mode: playing, right now.
///
/// Everything here already existed somewhere else behind it. The FPS overlay, the
/// Guardian's game detection, the hardware profiles, the emulator profiles and
/// Game Library. This page is the one place they answer to together. This page sets
/// the same flags, nothing here holds its own copy.
///
/// Live FPS reads through the same <see cref="FrameRate"/> reader the overlay's FPS line
/// reads, so this card cannot show a figure the overlay it is here to set up would not.
/// </summary>
public partial class GameModeView : UserControl, IFixedCanvasPage, IPageCleanup
{
    // This page is rendered at a fixed canvas height and is never scaled or resized.
    public double MinCanvasHeight => 1456;
    // Fixed card row heights, used by the XAML layout.
    public const double LowerRowHeight = 300;
    public const double ReadCardsRowHeight = 224;
    // The graphics driver read runs more rows than the others.
    public const double VrrCardRowHeight = 184;
    // One row of the discovery and profile lists. The fits below divide by this.
    private const double RowHeight = 47;

    // No more than five fit in the profile column.
    private const int MaxProfileRows = 5;

    // A value is missing until something has actually read one.
    private const string Dash = "—";
    private bool _guardianHooked;
    private int _refreshQueued;

    private readonly DispatcherTimer _tick;
    private bool _live;
    private bool _disposed;

    // The two shared sources this page holds a claim on while it is live.
    private bool _gpuSamplerHeld;
    private bool _pingSourceHeld;

    // Live FPS. Built off the UI thread because the frame source takes a while to come up.
    private FrameStatsService? _frames;
    private bool _framesBuilding;

    // Live CPU and RAM, the two PerformanceCounters the in-game overlay samples. Built once,
    // off the UI thread, so a slow machine cannot stall this page.
    private System.Diagnostics.PerformanceCounter? _cpuCounter;
    private System.Diagnostics.PerformanceCounter? _ramCounter;
    private bool _countersBuilding;
    private bool _countersBuilt;

    // Discovery, off the UI thread. Null means "does not know yet" and renders
    // differently from an empty list, which would read as "no emulators here".
    private bool _scanning;
    private List<EmulatorInfo>? _emulators;
    private bool _emuScanFailed;
    // A scan that ran but could not read every place it looks is not the same as one that
    // found nothing, so it is reported as incomplete.
    private bool _emuScanPartial;
    private List<PcGameProfile>? _pcGames;
    private bool _pcScanFailed;
    private DateTime? _lastScanUtc;

    // The "+N more" rows each list keeps, kept so the fit can set their text.
    private Button? _pcMoreRow;
    private Border? _emuMoreRow;

    private readonly List<Button> _pcRowButtons = new();
    private readonly List<FrameworkElement> _emuRowEls = new();
    private readonly List<Button> _profileRowButtons = new();
    private HashSet<string> _customProfileIds = new(StringComparer.OrdinalIgnoreCase);

    // One key per profile list, so a repaint that found nothing different has
    // nothing to do.
    private string? _renderedProfilesKey;

    // Set once the recorder has been listened to, so a re-entry never registers
    // the handler twice. Unhooked on Unloaded.
    private bool _sessionHooked;

    // The session card's latest session comes from the recorder when it has one, and from
    // disk when it does not. The disk read runs off the UI thread, so what it last found
    // is kept here for the next render.
    private int _sessionRenderQueued;
    private GameSessionRecord? _storedLatest;

    // What the file read said about itself, beside what it found.
    private GameSessionStore.LoadState _storedState = GameSessionStore.LoadState.Absent;

    // The virtualization check, read off the UI thread. Re-entries reuse it for a while.
    private bool _virtReading;
    private DateTime _virtReadAtUtc = DateTime.MinValue;

    // One read pass covers three cards (windowed games, clock, Game Bar), same shape as
    // _virtReading/_virtReadAtUtc: one background read in flight, results stamped once.
    private bool _cardsReading;
    private DateTime _cardsReadAtUtc = DateTime.MinValue;
    private bool _vrrReading;
    private DateTime _vrrReadAtUtc = DateTime.MinValue;

    // How long a read is reused for before a re-entry looks again.
    private static readonly TimeSpan VirtRereadAfter = TimeSpan.FromMinutes(1);

    // The overlay settings this page edits.
    private OverlaySettings _overlay = new OverlaySettings();
    private bool _syncing;
    private readonly DispatcherTimer _saveDebounce;

    // The brush keys last assigned per element and property, so a repaint that lands on
    // the same key leaves the element alone.
    private readonly Dictionary<(DependencyObject Target, DependencyProperty Property), string> _brushKeys = new();

    // Hero column widths.
    internal const double HeroTextMin = 310;
    internal const double HeroStatsMax = 388;
    internal const double HeroStatsMin = 356;
    internal const double HeroButtonMax = 300;
    internal const double HeroButtonMin = 200;

    public GameModeView()
    {
        InitializeComponent();

        if (AppEdition.IsStore)
        {
            StatPing.ToolTip = "T = TCP timed";
        }

        MobileCountRun.Text = GameProfileManager.AllProfiles.Length.ToString();
        PcCountRun.Text = PcGameProfile.BuiltInProfiles.Length.ToString();
        // The total matches the eight stat toggles in the WrapPanel.
        StatsTotalRun.Text = " of " + 8;

        // A one-second tick drives the hero, live stats, preview and scan age together.
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => Tick();

        // A slider can fire dozens of times in a second, and rewriting JSON for each of
        // those is what the debounce is there to avoid.
        _saveDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _saveDebounce.Tick += (_, _) => { _saveDebounce.Stop(); _overlay.Save(); };

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnIsVisibleChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_disposed) return;

        if (!_guardianHooked)
        {
            MainWindow.Guardian.OnLog += OnGuardianLog;
            _guardianHooked = true;
        }

        // Start (or adopt) the background session recorder. Idempotent.
        GameSessionRecorder.EnsureStarted(MainWindow.Guardian);

        if (!_sessionHooked)
        {
            GameSessionRecorder.Changed += OnSessionChanged;
            _sessionHooked = true;
        }

        ApplyHeroColumns();
        ApplyPreviewPalette();
        LoadOverlaySettings();
        ChkAutoOverlay.IsChecked = OverlayAutoShow.Read().onGameDetect;
        _customProfileIds = LoadCustomProfileIds();
        // The key is cleared so a re-entry always repaints the list, even when its inputs are
        // unchanged.
        _renderedProfilesKey = null;
        RenderProfiles();
        // The retired-profile check reads the registry, so it does not run on the UI thread.
        System.Threading.Tasks.Task.Run(GameProfileManager.RefreshRetiredLeftovers)
            .ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
            {
                // A re-entry or a teardown while the read was out has nothing
                // left to repaint.
                if (IsLoaded && !_disposed) RenderProfiles();
            })));
        RenderOnPc();
        RenderSubtitle();
        RefreshHero();
        RefreshOverlayState();
        InitCountersAsync();   // keep this fast - never blocks the UI thread
        RenderSession();
        LoadStoredSessionAsync();
        StartVirtualizationRead();
        StartReadCards();
        StartVrrRead();

        // The discovery scans read the registry and walk every drive, so they run
        // once per page, off the UI thread, and re-entries reuse the result.
        if (_emulators == null && _pcGames == null && !_scanning)
            StartScan();

        if (IsVisible) StartLive();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_guardianHooked)
        {
            MainWindow.Guardian.OnLog -= OnGuardianLog;
            _guardianHooked = false;
        }

        UnhookSession();
        StopLive();

        // A pending slider write has to land.
        FlushOverlaySave();
    }

    /// <summary>
    /// Called for the page being left. Detaches the page's subscriptions, stops the live
    /// sampling, lands a pending write and releases the counters. Idempotent.
    /// </summary>
    public void Cleanup()
    {
        if (_disposed) return;
        try
        {
            if (_guardianHooked)
            {
                MainWindow.Guardian.OnLog -= OnGuardianLog;
                _guardianHooked = false;
            }
            UnhookSession();
            StopLive();
            FlushOverlaySave();
        }
        catch { }

        // _disposed is set only after StopLive and the save flush have run. After this point,
        // every async continuation drops its result.
        _disposed = true;
        try { _cpuCounter?.Dispose(); } catch { }
        try { _ramCounter?.Dispose(); } catch { }
        _cpuCounter = null;
        _ramCounter = null;
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsLoaded || _disposed) return;

        if (IsVisible) StartLive();
        else StopLive();
    }

    private void StartLive()
    {
        if (_live || _disposed) return;
        _live = true;
        SyncGpuClaim();
        _tick.Start();
        // This first Tick paints at once instead of waiting a full second for the timer's first
        // tick.
        Tick();
    }

    private void StopLive()
    {
        if (!_live) return;
        // _live is cleared before SyncGpuClaim, so the claim check sees the page as not live and
        // releases the sampler.
        _live = false;
        _tick.Stop();

        SyncGpuClaim();
        ReleasePingSource();
        DisposeFrames();

        // Left showing, the last frame rate would describe a game that is no longer
        // being measured.
        ShowIdleStats();
    }

    /// <summary>
    /// Holds the GPU sampler only while this page is live and the GPU stat is shown.
    /// </summary>
    private void SyncGpuClaim()
    {
        // The sampler is held only while all three conditions are true: the page is live, it is
        // not torn down and GPU is a shown stat. The _gpuSamplerHeld flag keeps Acquire and
        // Release paired, one each.
        bool want = _live && !_disposed && _overlay.ShowGpu;

        if (want && !_gpuSamplerHeld)
        {
            _gpuSamplerHeld = true;
            GpuUsageSampler.Acquire();
        }
        else if (!want && _gpuSamplerHeld)
        {
            _gpuSamplerHeld = false;
            GpuUsageSampler.Release();
        }
    }

    // Guardian logs often, so the page is only asked to repaint when one is not
    // already waiting its turn.
    private void OnGuardianLog(string _)
    {
        // Only the caller that flips the flag from 0 to 1 queues a repaint. Every other log that
        // arrives while that repaint is still waiting is dropped, because the repaint reads the
        // latest state anyway.
        if (Interlocked.CompareExchange(ref _refreshQueued, 1, 0) != 0) return;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before painting rather than after. A log that arrives while this
            // repaint runs then queues another one instead of being lost.
            Interlocked.Exchange(ref _refreshQueued, 0);
            if (!IsLoaded || _disposed) return;

            RefreshHero();
            RenderProfiles();
            RenderSubtitle();
        }));
    }

    private void Tick()
    {
        if (!IsLoaded || _disposed) return;

        try
        {
            RefreshHero();
            RefreshOverlayState();
            UpdateLiveStats();
            UpdatePreviewSystemStats();
            UpdateScanMeta();
        }
        catch
        {
            // A repaint may never end the session.
        }
    }

    // ---------------------------------------------------------------- hero ---

    // The "no value" strings the guardian still reports, so they read as nothing
    // rather than as a name.
    internal static bool HasValue(string s) =>
        !string.IsNullOrWhiteSpace(s) && !s.Equals("None", StringComparison.OrdinalIgnoreCase)
                                       && !s.Equals("None detected", StringComparison.OrdinalIgnoreCase);

    // The one process identity for "a thing is open". An emulator beats a native PC game.
    private static int GamePid(GuardianService g) =>
        g.LastEmulatorPid > 0 ? g.LastEmulatorPid
        : g.LastGamePid   > 0 ? g.LastGamePid
        : PresentGameDetector.DetectedPid;

    // "Watching" here matches what the hero's "Playing" state is actually asserting.
    private static bool Watching(GuardianService g) =>
        g.IsGamingNow || FrameRate.TargetFoundByFrames(g);

    /// <summary>
    /// True when Guardian is running, a game is being watched and there is a process to measure.
    /// </summary>
    internal static bool DetectionIsLive(bool guardianRunning, bool gamingNow, int pid) =>
        guardianRunning && gamingNow && pid > 0;

    private void RefreshHero()
    {
        var g = MainWindow.Guardian;
        bool running = g.IsRunning;
        bool pro = MainWindow.LicMgr?.License?.IsPro == true;

        // Both strings are run through HasValue below, because the guardian reports "None" style
        // strings when nothing is found.
        string emu = g.LastActiveEmulator;
        string game = g.LastDetectedGame;

        bool gaming = running && (GamePid(g) > 0 || HasValue(emu) || HasValue(game));

        // A game found only by its frames: it is playing and this page says so, but no
        // profile exists for it and nothing is tuned.
        if (gaming && FrameRate.TargetFoundByFrames(g))
        {
            SetStatus("FpsBrush", "Playing");
            SetText(GameTitle, FrameRate.TargetName(g) ?? "Game detected");
            SetGuardianLine("TextMutedBrush", "found by its frames", "",
                " · Guardian leaves it alone",
                "BRUTAL has no profile for this game. It shows the game's frames and records the session, and changes nothing about it.");
            SetBrush(HeroIcon, Icon.ForegroundProperty, "FpsBrush");
            return;
        }

        if (gaming)
        {
            SetStatus("FpsBrush", "Playing");

            // The thing itself, not the emulator it is running inside.
            string title = HasValue(game)
                ? game.Replace(" (PC)", "")
                : (HasValue(emu) ? emu : "Game detected");
            SetText(GameTitle, title);

            string what = HasValue(emu)
                ? (HasValue(game) ? "running in " + emu : emu + " · emulator")
                : "native PC game";

            string action = pro ? " · tuning on" : " · detection only";
            SetGuardianLine(pro ? "SuccessBrush" : "TextMutedBrush", what, "", action,
                            pro ? null : "Tuning while you play is Pro");
            SetBrush(HeroIcon, Icon.ForegroundProperty, "FpsBrush");
            return;
        }

        SetText(GameTitle, "No game running");
        SetBrush(HeroIcon, Icon.ForegroundProperty, "TextMutedBrush");

        if (running)
        {
            SetStatus("TextMutedBrush", "Watching");
            DateTime? at = g.LastCycleTime;
            if (at is null)
                SetGuardianLine("SuccessBrush", "Guardian starting…", "", "", null);
            else
                SetGuardianLine("SuccessBrush", "Guardian checked ", $"{at.Value:HH:mm}", " · every 3 min", null);
        }
        else
        {
            SetStatus("WarnTextBrush", "Not watching");
            SetGuardianLine("WarnTextBrush", "Guardian is off", "", " · no game detection", null);
        }
    }

    // The stats and button columns keep their full widths while there is room, and share
    // any shortfall in proportion.
    internal static (double StatsW, double ButtonW) HeroColumns(double room)
    {
        // Example: room 900 against a full need of 310 + 388 + 300 = 998 gives an overflow of 98.
        // Stats gives up 98 * 32 / 132 ≈ 23.8 and ends near 364.2. The button column gives up 98 *
        // 100 / 132 ≈ 74.2 and ends near 225.8.
        double statsW = GameModeView.HeroStatsMax, buttonW = GameModeView.HeroButtonMax;
        double overflow = GameModeView.HeroTextMin + GameModeView.HeroStatsMax + GameModeView.HeroButtonMax - room;
        if (overflow > 0)
        {
            const double statsShare = 32, buttonShare = 100;
            // The most either column can give up is 32 + 100 = 132. That floors them at 356 and
            // 200, which are HeroStatsMin and HeroButtonMin. Past that, the text column takes the
            // squeeze.
            double give = Math.Min(overflow, statsShare + buttonShare);
            statsW  -= give * statsShare  / (statsShare + buttonShare);
            buttonW -= give * buttonShare / (statsShare + buttonShare);
        }
        return (statsW, buttonW);
    }

    private void HeroGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!IsLoaded || !e.WidthChanged) return;
        ApplyHeroColumns();
    }

    private void ApplyHeroColumns()
    {
        if (HeroGrid.ActualWidth <= 0) return;

        var (statsW, buttonW) = HeroColumns(HeroGrid.ActualWidth);

        if (Math.Abs(HeroStatsCol.Width.Value - statsW)  > 0.5) HeroStatsCol.Width  = new GridLength(statsW);
        if (Math.Abs(HeroButtonCol.Width.Value - buttonW) > 0.5) HeroButtonCol.Width = new GridLength(buttonW);
    }

    private void SetStatus(string dotKey, string text)
    {
        SetBrush(StatusDot, Ellipse.FillProperty, dotKey);
        SetText(StatusText, text);
    }

    private void SetGuardianLine(string dotKey, string link, string time, string rest, string? tip)
    {
        SetBrush(GuardianDot, Ellipse.FillProperty, dotKey);
        if (GuardianLinkRun.Text != link) GuardianLinkRun.Text = link;
        if (GuardianTimeRun.Text != time) GuardianTimeRun.Text = time;
        if (GuardianRestRun.Text != rest) GuardianRestRun.Text = rest;
        GuardianLink.ToolTip = tip;
    }

    private static void SetText(TextBlock tb, string text)
    {
        if (tb.Text != text)
            tb.Text = text;
    }

    private void SetBrush(DependencyObject target, DependencyProperty property, string key)
    {
        // The map is keyed per element and property, and it skips setting a resource reference
        // that is already in place. Every tick repaints through here.
        if (_brushKeys.TryGetValue((target, property), out var last) && last == key) return;
        _brushKeys[(target, property)] = key;

        if (target is FrameworkElement fe)
            fe.SetResourceReference(property, key);
        else if (target is FrameworkContentElement fce)
            fce.SetResourceReference(property, key);
    }

    // ---------------------------------------------------------- live stats ---

    private void UpdateLiveStats()
    {
        var g = MainWindow.Guardian;
        int pid = GamePid(g);

        // Not live, or nothing to measure, releases the ping source and the frame source. Neither
        // keeps running for an idle card.
        if (!_live || !DetectionIsLive(g.IsRunning, Watching(g), pid))
        {
            ReleasePingSource();
            DisposeFrames();
            ShowIdleStats();
            return;
        }

        AcquirePingSource();
        EnsureFrames();

        StatsIdleEdge.Visibility = Visibility.Collapsed;
        StatsLiveEdge.Visibility = Visibility.Visible;

        string fps = Dash;
        string low = Dash;
        string ft = Dash;
        string label = "MEASURING";
        string? labelTip = null;

        if (_frames != null)
        {
            // The target is set on every tick, so a switch to a different game process follows
            // without rebuilding the source.
            _frames.SetTarget(FrameRate.TargetPid(g));
            var snap = _frames.GetSnapshot();
            var reading = FrameRate.FromSnapshot(snap);
            fps = FrameRate.Value(reading);
            label = FrameRate.HudLabel(reading);
            labelTip = FrameRate.MonitorLabel(reading, PresentEtwSource.LastError).Tip;
            (low, ft) = FrameRate.DetailText(reading, snap, Dash);
        }

        SetStat(FpsValue, fps);
        SetText(FpsLabel, label);
        FpsLabel.ToolTip = labelTip;
        SetStat(LowValue, low);
        SetFrameTime(ft);

        int ms = OverlayPingSource.LatestMs;
        // A negative value means there is no ping reading yet.
        if (ms >= 0)
        {
            // Suffix " R" means the ping goes via a relay, and " T" means it is TCP timed. The
            // relay check wins when both are set.
            string suffix = OverlayPingSource.ViaRelay ? " R" : OverlayPingSource.TcpFallback ? " T" : "";
            PingNumberRun.Text = ms.ToString();
            PingMethodRun.Text = "ms" + suffix;
            SetBrush(PingValue, TextBlock.ForegroundProperty, "TextBrightBrush");

            string to = OverlayPingSource.ServerConfirmed ? "to game server" : "to server · unconfirmed";
            string how = OverlayPingSource.ViaRelay ? " · via Smart Route"
                       : OverlayPingSource.TcpFallback ? " · TCP timed, ICMP blocked" : "";
            PingCell.ToolTip = to + how;
            SetPreview(PvPingVal, ms + "ms" + suffix);
        }
        else
        {
            PingNumberRun.Text = Dash;
            PingMethodRun.Text = "";
            SetBrush(PingValue, TextBlock.ForegroundProperty, "TextMutedBrush");
            PingCell.ToolTip = null;
            SetPreview(PvPingVal, Dash);
        }

        PvFpsLabel.Text = label + " ";
        SetPreview(PvFpsVal, fps);
        // Frame time gets its unit only when there is a number to attach it to.
        SetPreview(PvFtVal, ft == Dash ? Dash : ft + "ms");
        SetPreview(PvLowVal, low);
    }

    private void ShowIdleStats()
    {
        StatsIdleEdge.Visibility = Visibility.Visible;
        StatsLiveEdge.Visibility = Visibility.Collapsed;

        SetStat(FpsValue, Dash);
        SetText(FpsLabel, "FPS");
        FpsLabel.ToolTip = null;
        SetStat(LowValue, Dash);
        SetFrameTime(Dash);

        PingNumberRun.Text = Dash;
        PingMethodRun.Text = "";
        SetBrush(PingValue, TextBlock.ForegroundProperty, "TextMutedBrush");
        PingCell.ToolTip = null;

        PvFpsLabel.Text = "FPS ";
        SetPreview(PvFpsVal, Dash);
        SetPreview(PvFtVal, Dash);
        SetPreview(PvLowVal, Dash);
        SetPreview(PvPingVal, Dash);
    }

    // The brush key is kept in Tag so an unchanged value does not re-set the reference.
    private static void SetStat(TextBlock tb, string value)
    {
        if (tb.Text != value) tb.Text = value;

        // The Tag holds the brush key last set, so the resource reference is re-set only when the
        // key actually changes. Tag must not be used for anything else on these TextBlocks.
        string key = value == Dash ? "TextMutedBrush" : "TextBrightBrush";
        if (!Equals(tb.Tag, key))
        {
            tb.Tag = key;
            tb.SetResourceReference(TextBlock.ForegroundProperty, key);
        }
    }

    private void SetFrameTime(string ft)
    {
        if (FtNumberRun.Text != ft) FtNumberRun.Text = ft;
        FtUnitRun.Text = ft == Dash ? "" : "ms";

        string key = ft == Dash ? "TextMutedBrush" : "TextBrightBrush";
        if (!Equals(FrameTimeValue.Tag, key))
        {
            FrameTimeValue.Tag = key;
            FrameTimeValue.SetResourceReference(TextBlock.ForegroundProperty, key);
        }
    }

    private void SetPreview(Run run, string value)
    {
        if (run.Text != value) run.Text = value;
        PaintHud(run, TextElement.ForegroundProperty, value == Dash ? "TextMutedBrush" : "TextBrightBrush");
    }

    private void PaintHud(DependencyObject target, DependencyProperty property, string key)
    {
        if (_brushKeys.TryGetValue((target, property), out var last) && last == key) return;
        _brushKeys[(target, property)] = key;
        // HudPalette paints in the overlay's palette, not the page theme, so the preview strip
        // matches the in-game overlay.
        HudPalette.Paint(target, property, key);
    }

    // The preview strip is drawn in the overlay's own palette.
    private void ApplyPreviewPalette()
    {
        PaintHud(PreviewStage, Border.BackgroundProperty, "SidebarBgBrush");
        PaintHud(PreviewStage, Border.BorderBrushProperty, "BorderBrush");
        PaintHud(PreviewStrip, Border.BackgroundProperty, "SidebarBgBrush");
        PaintHud(PreviewStrip, Border.BorderBrushProperty, "BorderBrush");

        foreach (var tb in new[] { PvFps, PvFt, PvLow, PvCpu, PvGpu, PvRam, PvPing })
            PaintHud(tb, TextBlock.ForegroundProperty, "TextDimBrush");

        PaintHud(PvCpuTemp, TextElement.ForegroundProperty, "TextMutedBrush");
        PaintHud(PvGpuTemp, TextElement.ForegroundProperty, "TextMutedBrush");

        foreach (var run in new[] { PvFpsVal, PvFtVal, PvLowVal, PvCpuVal, PvGpuVal, PvRamVal, PvPingVal })
            PaintHud(run, TextElement.ForegroundProperty, run.Text == Dash ? "TextMutedBrush" : "TextBrightBrush");
    }

    private void AcquirePingSource()
    {
        // The held flag keeps one Acquire per Release. UpdateLiveStats calls this on every tick
        // while a game is measured.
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

    // The frame source is built off the UI thread, and kept only if there is still a
    // game to measure when it arrives.
    private void EnsureFrames()
    {
        if (_frames != null || _framesBuilding || _disposed) return;
        // This flag stops a second build from starting while the first is still in flight. Each
        // second's Tick calls EnsureFrames again.
        _framesBuilding = true;

        Task.Run(() =>
        {
            FrameStatsService? built = null;
            try { built = new FrameStatsService(); }
            catch { }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                _framesBuilding = false;
                if (built == null) return;

                var g = MainWindow.Guardian;
                // By the time the frame source arrives, the page may have stopped, been torn down
                // or lost its game. The build is then thrown away, and disposed off the UI thread
                // like the build itself.
                if (_disposed || !_live || !DetectionIsLive(g.IsRunning, Watching(g), GamePid(g)))
                {
                    Task.Run(() => { try { built.Dispose(); } catch { } });
                    return;
                }

                _frames = built;
            }));
        });
    }

    private void DisposeFrames()
    {
        // The field is cleared before the slow dispose is handed to a worker. The next
        // EnsureFrames then builds fresh rather than reusing a source that is going away.
        var frames = _frames;
        _frames = null;
        if (frames != null)
            Task.Run(() => { try { frames.Dispose(); } catch { } });
    }

    // ------------------------------------------------------- overlay preview ---
    // These counters are slow to build, so they are built off the UI thread and
    // UpdatePreviewSystemStats never waits on them.
    private void InitCountersAsync()
    {
        if (_countersBuilt || _countersBuilding || _disposed) return;
        _countersBuilding = true;

        Task.Run(() =>
        {
            PerformanceCounter? cpu = null, ram = null;
            try
            {
                // The first NextValue primes the counter.
                var p = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // The first value this counter returns is 0 and carries no meaning. Priming it
                // here makes the first preview read real.
                p.NextValue();
                cpu = p;
            }
            catch { }

            try { ram = new PerformanceCounter("Memory", "Available MBytes"); }
            catch { }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                _countersBuilding = false;
                // If the page was torn down while the counters were built, nothing is left to own
                // them, so they are disposed here.
                if (_disposed)
                {
                    try { cpu?.Dispose(); } catch { }
                    try { ram?.Dispose(); } catch { }
                    return;
                }

                _cpuCounter = cpu;
                _ramCounter = ram;
                _countersBuilt = true;
            }));
        });
    }

    /// <summary>
    /// CPU/RAM read the same two PerformanceCounters the in-game overlay samples
    /// (<see cref="InitCountersAsync"/>); GPU comes from <see cref="GpuUsageSampler.LatestPercent"/>.
    /// </summary>
    private void UpdatePreviewSystemStats()
    {
        string cpuVal = Dash;
        string ramVal = Dash;
        try
        {
            if (_overlay.ShowCpu && _cpuCounter != null)
                cpuVal = $"{(int)_cpuCounter.NextValue()}%";
        }
        catch { }

        try
        {
            int total = MainWindow.SysInfo.TotalRamMB;
            if (_overlay.ShowRam && _ramCounter != null && total > 0)
                ramVal = $"{Math.Max(0, total - (int)_ramCounter.NextValue())}M";
        }
        catch { }

        int gpu = GpuUsageSampler.LatestPercent;
        string gpuVal = gpu >= 0 ? $"{gpu}%" : Dash;

        SetPreview(PvCpuVal, cpuVal);
        SetPreview(PvGpuVal, gpuVal);
        SetPreview(PvRamVal, ramVal);
    }

    private void Overlay_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        var overlay = MainWindow.Overlay;
        overlay.Toggle();

        // Settings are pushed only when the toggle left the overlay showing.
        if (overlay.IsVisible) _overlay.ApplyToOverlay();
        RefreshOverlayState();
    }

    private void RefreshOverlayState()
    {
        var overlay = MainWindow.Overlay;
        bool showing = overlay.IsVisible;

        SetText(BtnOverlayText, showing ? "Hide overlay" : "Show overlay");
        SetText(OverlayStateText, showing ? "Showing" : "Hidden");
        SetBrush(OverlayStateDot, Ellipse.FillProperty, showing ? "SuccessBrush" : "TextMutedBrush");

        bool hotkey = overlay.HotkeyRegistered;
        HotkeyHint.Visibility = hotkey ? Visibility.Visible : Visibility.Collapsed;
        HotkeyMissing.Visibility = hotkey ? Visibility.Collapsed : Visibility.Visible;
    }

    // ------------------------------------------------------- overlay style ---

    /// <summary>
    /// Reads the shared <see cref="OverlaySettings"/> file into the controls once, so this
    /// page opens to the overlay as it really is rather than to defaults the user never set.
    /// </summary>
    private void LoadOverlaySettings()
    {
        _overlay = OverlaySettings.Load();
        // _syncing mutes the control handlers while values are loaded. Without it, each assignment
        // would write the settings back.
        _syncing = true;

        try
        {
            switch (_overlay.Position)
            {
                case OverlayWindow.OverlayPosition.TopRight: PosTopRight.IsChecked = true; break;
                case OverlayWindow.OverlayPosition.BottomLeft: PosBottomLeft.IsChecked = true; break;
                case OverlayWindow.OverlayPosition.BottomRight: PosBottomRight.IsChecked = true; break;
                default: PosTopLeft.IsChecked = true; break;
            }

            // The slider is clamped to its own 0 to 100 range, so a stored value outside that
            // range cannot push the slider past its ends.
            OpacitySlider.Value = Math.Clamp(
                _overlay.BgOpacity,
                OpacitySlider.Minimum,
                OpacitySlider.Maximum);
            OpacityText.Text = $"{(int)_overlay.BgOpacity}%";

            StatFps.IsChecked = _overlay.ShowFps;
            StatFrametime.IsChecked = _overlay.ShowFrametime;
            StatLow1.IsChecked = _overlay.ShowLow1;
            StatCpu.IsChecked = _overlay.ShowCpu;
            StatGpu.IsChecked = _overlay.ShowGpu;
            StatRam.IsChecked = _overlay.ShowRam;
            StatPing.IsChecked = _overlay.ShowPing;
            StatTemps.IsChecked = _overlay.ShowTemps;
        }
        finally
        {
            _syncing = false;
        }

        ApplyPreviewLayout();
        SyncGpuClaim();

        // The loaded style is pushed to an overlay that is already showing, so it matches the file
        // at once.
        if (MainWindow.Overlay.IsVisible) _overlay.ApplyToOverlay();
    }

    /// <summary>
    /// Shows the picked stats in the preview strip and places it in the picked corner.
    /// </summary>
    private void ApplyPreviewLayout()
    {
        var s = _overlay;

        PvFps.Visibility = s.ShowFps ? Visibility.Visible : Visibility.Collapsed;
        PvFt.Visibility = s.ShowFrametime ? Visibility.Visible : Visibility.Collapsed;
        PvLow.Visibility = s.ShowLow1 ? Visibility.Visible : Visibility.Collapsed;
        PvCpu.Visibility = s.ShowCpu ? Visibility.Visible : Visibility.Collapsed;
        PvGpu.Visibility = s.ShowGpu ? Visibility.Visible : Visibility.Collapsed;
        PvRam.Visibility = s.ShowRam ? Visibility.Visible : Visibility.Collapsed;
        PvPing.Visibility = s.ShowPing ? Visibility.Visible : Visibility.Collapsed;
        // Temperatures show a placeholder reading only, as " —°".
        PvCpuTemp.Text = s.ShowTemps ? " —°" : "";
        PvGpuTemp.Text = s.ShowTemps ? " —°" : "";

        // Temps are left out here because they only extend the CPU and GPU entries. With nothing
        // else shown, the strip is hidden.
        bool anyShown = s.ShowFps || s.ShowFrametime || s.ShowLow1 || s.ShowCpu || s.ShowGpu || s.ShowRam || s.ShowPing;
        PreviewFit.Visibility = anyShown ? Visibility.Visible : Visibility.Collapsed;

        // Every shown stat is followed by a gap except the last one.
        TextBlock? last = null;
        foreach (var tb in new[] { PvFps, PvFt, PvLow, PvCpu, PvGpu, PvRam, PvPing })
        {
            // Every margin is reset first. The trailing gap has to move when the last visible stat
            // changes.
            tb.Margin = new Thickness(0, 0, 10, 0);
            if (tb.Visibility == Visibility.Visible) last = tb;
        }
        if (last != null) last.Margin = new Thickness(0);

        bool right = s.Position is OverlayWindow.OverlayPosition.TopRight or OverlayWindow.OverlayPosition.BottomRight;
        bool bottom = s.Position is OverlayWindow.OverlayPosition.BottomLeft or OverlayWindow.OverlayPosition.BottomRight;
        PreviewFit.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        PreviewFit.VerticalAlignment = bottom ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        StatsShownRun.Text = s.StatsShown.ToString();
    }

    private void Position_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _syncing) return;

        // Every radio button is read instead of the sender. Checked fires for the newly checked
        // button, and TopLeft is the fallback.
        _overlay.Position =
            PosTopRight.IsChecked == true ? OverlayWindow.OverlayPosition.TopRight :
            PosBottomLeft.IsChecked == true ? OverlayWindow.OverlayPosition.BottomLeft :
            PosBottomRight.IsChecked == true ? OverlayWindow.OverlayPosition.BottomRight :
            OverlayWindow.OverlayPosition.TopLeft;

        MainWindow.Overlay.Position = _overlay.Position;
        ApplyPreviewLayout();
        _overlay.Save();
    }

    // Writes through a short debounce, so a drag repaints the overlay at once but only
    // rewrites the settings file once it stops.
    private void Opacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsLoaded || _syncing) return;

        _overlay.BgOpacity = OpacitySlider.Value;
        OpacityText.Text = $"{(int)_overlay.BgOpacity}%";

        MainWindow.Overlay.ApplyAppearance(
            _overlay.FontColor,
            _overlay.FontSize,
            _overlay.BgOpacity / 100.0);

        // Stop then Start restarts the 400 ms window, so the file is written once, 400 ms after
        // the last move.
        _saveDebounce.Stop();
        _saveDebounce.Start();
    }

    private void Stat_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _syncing) return;

        // All eight toggles are read on every click, so the settings always mirror the full set
        // rather than just the one clicked.
        _overlay.ShowFps = StatFps.IsChecked == true;
        _overlay.ShowFrametime = StatFrametime.IsChecked == true;
        _overlay.ShowLow1 = StatLow1.IsChecked == true;
        _overlay.ShowCpu = StatCpu.IsChecked == true;
        _overlay.ShowGpu = StatGpu.IsChecked == true;
        _overlay.ShowRam = StatRam.IsChecked == true;
        _overlay.ShowPing = StatPing.IsChecked == true;
        _overlay.ShowTemps = StatTemps.IsChecked == true;
        _overlay.ApplyToOverlay();
        ApplyPreviewLayout();
        SyncGpuClaim();

        // Write-through, the same as the other style controls above.
        _overlay.Save();
    }

    /// <summary>
    /// Lands a write the debounce is still holding, so navigating away the instant after
    /// moving a control does not silently drop it.
    /// </summary>
    private void FlushOverlaySave()
    {
        // The timer is only enabled while a save is pending. With nothing waiting, there is
        // nothing to flush.
        if (!_saveDebounce.IsEnabled) return;
        _saveDebounce.Stop();
        _overlay.Save();
    }

    private void OverlayStyle_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // The save is flushed first, so the style page loads the value that was just set.
        FlushOverlaySave();
        MainWindow.Instance?.NavigateTo("NavOverlay");
    }

    private void AutoOverlay_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        var (after, _) = OverlayAutoShow.SetOnGameDetect(ChkAutoOverlay.IsChecked == true);
        // The checkbox shows what SetOnGameDetect reports as actually stored, which can differ
        // from the value asked for.
        ChkAutoOverlay.IsChecked = after;
    }

    // ------------------------------------------------------------- discovery ---

    private void Rescan_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _scanning) return;
        StartScan();
    }

    private async void StartScan()
    {
        if (_scanning || _disposed) return;
        _scanning = true;
        BtnRescan.IsEnabled = false;
        BtnRescanText.Text = "Scanning…";
        UpdateScanMeta();
        if (_emulators == null && _pcGames == null) RenderOnPc();

        List<EmulatorInfo>? emus = null;
        List<PcGameProfile>? pcs = null;
        bool emuFailed = false;
        bool pcFailed = false;
        bool emuComplete = true;

        try
        {
            var scanner = MainWindow.PcScanner;
            await Task.Run(() =>
            {
                try { emus = EmulatorScanner.Scan(out emuComplete); }
                catch { emuFailed = true; }

                try { pcs = scanner.ScanInstalledGames(); }
                catch { pcFailed = true; }
            });
        }
        catch
        {
            // Only reached if Task.Run itself throws. A list that did arrive still counts as a
            // success.
            emuFailed = emus == null;
            pcFailed = pcs == null;
        }

        // An incomplete scan that found nothing could not really check.
        if (emus != null && EmulatorScanCouldNotCheck(emuComplete, emus))
        {
            emus = null;
            emuFailed = true;
        }

        _scanning = false;

        // A failed scan leaves the previous list in place. Only the failure flag changes, so a
        // rescan error does not wipe rows that were already found.
        if (emus != null)
        {
            _emulators = emus;
            _emuScanFailed = false;
            _emuScanPartial = !emuComplete;
        }
        else
        {
            _emuScanFailed = emuFailed;
        }

        if (pcs != null)
        {
            _pcGames = pcs;
            _pcScanFailed = false;
        }
        else
        {
            _pcScanFailed = pcFailed;
        }

        // The time is stamped even when a scan failed. UpdateScanMeta reports the failure first,
        // so the stamp only decides which message shows once that clears.
        _lastScanUtc = DateTime.UtcNow;
        // The await can outlive the page. After teardown, nothing on it is touched.
        if (_disposed) return;

        BtnRescan.IsEnabled = true;
        BtnRescanText.Text = "Rescan";
        if (!IsLoaded) return;

        RenderOnPc();
        RenderSubtitle();
        UpdateScanMeta();
    }

    private void UpdateScanMeta()
    {
        // Order of precedence: an active scan, then a failure, then an incomplete scan, then the
        // age of the last scan.
        if (_scanning) { SetMeta("scanning…", "TextDimBrush"); return; }
        if (_pcScanFailed || _emuScanFailed) { SetMeta("scan failed", "WarnTextBrush"); return; }
        if (_emuScanPartial) { SetMeta("scan incomplete", "WarnTextBrush"); return; }
        if (_lastScanUtc is null) { SetMeta("not scanned yet", "TextDimBrush"); return; }

        var age = DateTime.UtcNow - _lastScanUtc.Value;
        string text = age.TotalMinutes < 1 ? "scanned just now"
                    : age.TotalMinutes < 60 ? $"scanned {(int)age.TotalMinutes} min ago"
                    : $"scanned at {_lastScanUtc.Value.ToLocalTime():HH:mm}";
        SetMeta(text, "TextDimBrush");
    }

    private void SetMeta(string text, string brushKey)
    {
        SetText(ScanMeta, text);
        if (!Equals(ScanMeta.Tag, brushKey))
        {
            ScanMeta.Tag = brushKey;
            ScanMeta.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        }
    }

    private void RenderOnPc()
    {
        EmuRows.Children.Clear();
        _emuRowEls.Clear();
        _emuMoreRow = null;

        if (_emulators == null)
        {
            EmuRows.Children.Add(_emuScanFailed
                ? NoteRow("Couldn't check for emulators", true)
                : NoteRow(_scanning ? "Scanning…" : "Not scanned yet"));
        }
        else
        {
            var found = _emulators.Where(e => e.IsDetected).ToList();

            if (found.Count == 0)
            {
                var none = NoteRow("No supported emulator found");
                none.ToolTip = "Checks " + string.Join(", ", EmulatorScanner.SupportedNames);
                EmuRows.Children.Add(none);
            }

            foreach (var emu in found)
            {
                var row = EmulatorRow(emu);
                _emuRowEls.Add(row);
                EmuRows.Children.Add(row);
            }

            if (found.Count > 0)
            {
                // This is the "+N more" line. It starts hidden with an empty text and is set by
                // FitOnPc. Its tooltip lists every emulator found.
                _emuMoreRow = NoteRow("");
                if (_emuMoreRow.Child is TextBlock t)
                    t.SetResourceReference(StyleProperty, "DsSmall");
                _emuMoreRow.Visibility = Visibility.Collapsed;
                _emuMoreRow.ToolTip = string.Join(", ", found.Select(e => e.Name));
                EmuRows.Children.Add(_emuMoreRow);
            }
        }

        PcRows.Children.Clear();
        _pcRowButtons.Clear();
        _pcMoreRow = null;

        if (_pcGames == null)
        {
            PcRows.Children.Add(_pcScanFailed
                ? NoteRow("Couldn't read game launchers", true)
                : NoteRow(_scanning ? "Scanning…" : "Not scanned yet"));
        }
        else
        {
            var mgr = MainWindow.PcGameMgr;
            foreach (var game in _pcGames)
                game.IsOptimized = mgr.IsOptimized(game.Id);

            // Applied games first, then by name.
            var installed = _pcGames.Where(g => g.IsInstalled)
                                    .OrderByDescending(g => g.IsOptimized)
                                    .ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                                    .ToList();

            if (installed.Count == 0)
            {
                var none = NoteRow("No supported PC games found");
                none.ToolTip = $"Checks Steam, Epic, GOG, Riot and installed programs for {PcGameProfile.BuiltInProfiles.Length} titles";
                PcRows.Children.Add(none);
            }

            foreach (var game in installed)
            {
                var row = PcGameRow(game);
                _pcRowButtons.Add(row);
                PcRows.Children.Add(row);
            }

            if (installed.Count > 0)
            {
                _pcMoreRow = MoreRow();
                PcRows.Children.Add(_pcMoreRow);
            }
        }

        // The fit runs at Loaded priority so it measures the rows just added. Run directly, it
        // would see the heights of the previous layout pass.
        Dispatcher.BeginInvoke(new Action(FitOnPc), DispatcherPriority.Loaded);
    }

    private void OnPcHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (IsLoaded) FitOnPc();
    }

    internal static bool EmulatorScanCouldNotCheck(bool complete, IEnumerable<EmulatorInfo> scanned) =>
        !complete && !scanned.Any(e => e.IsDetected);

    // Both lists get what they need when it fits; otherwise the PC list keeps up to two
    // slots and each list keeps at least one.
    internal static (int EmuSlots, int PcSlots) SplitSlots(int slots, int emuNeed, int pcNeed)
    {
        // When everything fits, each list gets exactly what it asked for. Nothing is spread over
        // spare slots.
        if (emuNeed + pcNeed <= slots) return (emuNeed, pcNeed);

        // Overflow example: with 4 slots, 5 emulators and 3 PC games, the PC list is promised
        // min(3, 2) = 2, so emulators get min(5, max(1, 4 - 2)) = 2 and PC games get max(1, 4 - 2)
        // = 2. With 2 slots and 3 of each, both get 1. FitOnPc never passes fewer than 2 slots, so
        // each list always keeps at least one.
        int emu = Math.Min(emuNeed, Math.Max(1, slots - Math.Min(pcNeed, 2)));
        return (emu, Math.Max(1, slots - emu));
    }

    private static double Outer(FrameworkElement fe) =>
        fe.ActualHeight + fe.Margin.Top + fe.Margin.Bottom;

    /// The PC column's rows, fitted to the column's height: each list shows the rows that
    /// fit, and one line counts what it is not showing.
    private void FitOnPc()
    {
        double available = OnPcHost.ActualHeight;
        if (available <= 0) return;

        // Both headers come out of the same height.
        int total = (int)Math.Floor((available - Outer(EmuHeader) - Outer(PcHeader) + 0.5) / RowHeight);
        // At least two slots, so SplitSlots can always give each list one.
        total = Math.Max(2, total);

        int emuCount = _emuRowEls.Count;
        int pcCount  = _pcRowButtons.Count;

        // A list with nothing in it still keeps one row for its note.
        int emuNeed = Math.Max(1, emuCount);
        int pcNeed  = Math.Max(1, pcCount);

        (int emuSlots, int pcSlots) = SplitSlots(total, emuNeed, pcNeed);

        // Emulators. One slot keeps the band, and the rest is a line that counts what it is
        // not showing.
        if (emuCount > 0)
        {
            // When a list overflows, its last slot goes to the "+N more" line, so only slots - 1
            // real rows show. With one slot that leaves zero rows, and the line then counts the
            // whole list instead.
            int show = emuCount <= emuSlots ? emuCount : emuSlots - 1;
            for (int i = 0; i < emuCount; i++)
                _emuRowEls[i].Visibility = i < show ? Visibility.Visible : Visibility.Collapsed;

            if (_emuMoreRow != null)
            {
                int more = emuCount - show;
                _emuMoreRow.Visibility = more > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (_emuMoreRow.Child is TextBlock t)
                    t.Text = show == 0
                        ? Plural(emuCount, "emulator") + " found"
                        : $"+{more} more";
            }
        }

        if (pcCount > 0 && _pcMoreRow is not null)
        {
            // Same rule as the emulators. The last slot is kept for the "+N more in Library"
            // button whenever the list does not fit whole.
            int show = pcCount <= pcSlots ? pcCount : pcSlots - 1;
            for (int i = 0; i < pcCount; i++)
                _pcRowButtons[i].Visibility = i < show ? Visibility.Visible : Visibility.Collapsed;

            int more = pcCount - show;
            _pcMoreRow.Visibility = more > 0 ? Visibility.Visible : Visibility.Collapsed;
            // MoreRow stores its label in Tag. That lets the fit rewrite the text without walking
            // the button's content.
            if (_pcMoreRow.Tag is TextBlock t)
                t.Text = $"+{more} more in Library";
        }
    }

    private Border NoteRow(string text, bool warn = false)
    {
        var t = new TextBlock { Text = text };
        t.SetResourceReference(StyleProperty, "DsBodyDim");
        if (warn) t.SetResourceReference(TextBlock.ForegroundProperty, "WarnTextBrush");

        var border = new Border
        {
            Height = RowHeight,
            Child  = t,
            Background = Brushes.Transparent
        };
        border.SetResourceReference(StyleProperty, "DsRow");
        return border;
    }

    // The drive the emulator lives on, so two copies are distinguishable at a glance
    // without reading their paths. Nothing when the root cannot be taken out of it.
    private Border EmulatorRow(EmulatorInfo emu)
    {
        var body = new DockPanel { LastChildFill = true };

        string drive = "";
        try
        {
            // The root is trimmed and upper-cased, so "c:\" becomes "C:". A path that cannot be
            // parsed leaves the drive blank.
            drive = (System.IO.Path.GetPathRoot(emu.Path) ?? "").TrimEnd('\\').ToUpperInvariant();
        }
        catch { }

        var d = new TextBlock
        {
            Text = string.IsNullOrEmpty(drive) ? "" : drive + " drive",
            Margin = new Thickness(12, 0, 0, 0)
        };
        d.SetResourceReference(StyleProperty, "DsSmall");
        DockPanel.SetDock(d, Dock.Right);

        var name = new TextBlock { Text = emu.Name };
        name.SetResourceReference(StyleProperty, "DsBody");

        body.Children.Add(d);
        body.Children.Add(name);

        var row = new Border
        {
            Height = RowHeight,
            Child = body,
            ToolTip = emu.Path,
            Background = Brushes.Transparent
        };
        row.SetResourceReference(StyleProperty, "DsRow");
        return row;
    }

    // Launcher's own name, not its enum member name.
    internal static string LauncherName(GameLauncher l) => l switch
    {
        GameLauncher.BattleNet => "Battle.net",
        GameLauncher.EA => "EA app",
        GameLauncher.Ubisoft => "Ubisoft Connect",
        _ => l.ToString(),
    };

    // One installed PC game: its name, its launcher, and "Applied" when a profile is on it.
    private Button PcGameRow(PcGameProfile g)
    {
        var body = new DockPanel { LastChildFill = true };

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 0, 0, 0)
        };

        if (g.IsOptimized) status.Children.Add(StatusBit("Applied"));

        status.Children.Add(Chevron());

        DockPanel.SetDock(status, Dock.Right);
        body.Children.Add(status);

        var title = new TextBlock();
        title.SetResourceReference(StyleProperty, "DsBody");
        title.Inlines.Add(new System.Windows.Documents.Run(g.Name));
        var via = new System.Windows.Documents.Run("  " + LauncherName(g.Launcher)) { FontSize = 12 };
        via.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "TextMutedBrush");
        title.Inlines.Add(via);
        body.Children.Add(title);

        // Opens this game in the Game Library.
        var row = new Button
        {
            Content = body,
            Tag     = g.Id,
            ToolTip = g.InstallPath
        };
        row.SetResourceReference(StyleProperty, "GmRowButton");
        AutomationProperties.SetName(row, g.IsOptimized
            ? $"{g.Name}, profile applied, open in Library"
            : $"{g.Name}, open in Library");
        row.Click += (_, _) =>
        {
            if (!IsLoaded) return;
            MainWindow.Instance?.NavigateTo("NavGameLibrary", g.Id);
        };

        return row;
    }

    // Opens the full game list. Hidden until the fit knows whether there are rows it
    // could not show.
    private Button MoreRow()
    {
        var body = new DockPanel { LastChildFill = true };

        var chev = Chevron();
        DockPanel.SetDock(chev, Dock.Right);
        var label = new TextBlock();
        label.SetResourceReference(StyleProperty, "DsSmall");
        body.Children.Add(chev);
        body.Children.Add(label);

        var row = new Button { Content = body, Tag = label, Visibility = Visibility.Collapsed };
        row.SetResourceReference(StyleProperty, "GmRowButton");
        AutomationProperties.SetName(row, "Open the game library");
        row.Click += (_, _) =>
        {
            if (!IsLoaded) return;
            MainWindow.Instance?.NavigateTo("NavGameLibrary");
        };

        return row;
    }

    private static FrameworkElement StatusBit(string text)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var dot = new Ellipse();
        dot.SetResourceReference(StyleProperty, "DsDot");

        var label = new TextBlock { Text = text };
        label.SetResourceReference(StyleProperty, "DsSmall");

        panel.Children.Add(dot);
        panel.Children.Add(label);
        return panel;
    }

    // A plain vector chevron, so a row reads as something to open.
    private static FrameworkElement Chevron()
    {
        var icon = new Icon
        {
            Size = 16,
            Data = Geometry.Parse("M 9 6 l 6 6 -6 6"),
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.SetResourceReference(Icon.ForegroundProperty, "TextMutedBrush");
        return icon;
    }

    internal static string TierWord(HardwareTier t) => t switch
    {
        HardwareTier.LOW   => "Low",
        HardwareTier.HIGH  => "High",
        HardwareTier.ULTRA => "Ultra",
        _                  => "Mid"
    };

    // ------------------------------------------------------------ profiles ---

    // The custom profile values file, so the "Custom" mark agrees with what the profile
    // manager uses. A read that fails simply marks nothing.
    internal static readonly string CustomProfilesFile =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "BRUTAL", "profiles", "custom_settings.json");

    internal static HashSet<string> LoadCustomProfileIds()
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(CustomProfilesFile)) return ids;
            using var doc = JsonDocument.Parse(File.ReadAllText(CustomProfilesFile), SecurityHelper.SafeJsonDocOptions);
            // Only an object root carries profile ids as its property names. Any other shape marks
            // nothing.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return ids;
            foreach (var p in doc.RootElement.EnumerateObject()) ids.Add(p.Name);
        }
        catch { }
        return ids;
    }

    private void RenderProfiles()
    {
        var g = MainWindow.Guardian;
        bool pro = MainWindow.LicMgr?.License?.IsPro == true;

        if (!g.IsRunning)
        {
            SetBrush(AutoApplyDot, Ellipse.FillProperty, "WarnTextBrush");
            SetBrush(AutoApplyText, TextBlock.ForegroundProperty, "WarnTextBrush");
            SetText(AutoApplyText, "Guardian off");
            AutoApplyChip.ToolTip = pro
                ? "Emulator profiles apply when Guardian detects the game"
                : "Emulator profiles apply when Guardian detects the game · applying is Pro";
        }
        else if (!pro)
        {
            SetBrush(AutoApplyDot, Ellipse.FillProperty, "TextMutedBrush");
            SetBrush(AutoApplyText, TextBlock.ForegroundProperty, "TextDimBrush");
            SetText(AutoApplyText, "Detection only");
            AutoApplyChip.ToolTip = "Applying profiles is Pro";
        }
        else
        {
            SetBrush(AutoApplyDot, Ellipse.FillProperty, "SuccessBrush");
            SetBrush(AutoApplyText, TextBlock.ForegroundProperty, "SuccessBrush");
            SetText(AutoApplyText, "Auto-apply on");
            AutoApplyChip.ToolTip = "Emulator profiles, when Guardian detects the game";
        }

        string? activeId = MainWindow.ProfileMgr?.ActiveProfileId;
        var customIds = _customProfileIds;

        // Profiles whose registry values outlived the build that wrote them.
        var retired = GameProfileManager.RetiredLeftovers;

        // Nothing to repaint when the inputs are unchanged.
        string key = $"{activeId}|{MainWindow.SysInfo.Tier}|{activeId != null && customIds.Contains(activeId)}|"
                     + string.Join(",", retired);
        // The key holds every input the list depends on. The row-count check forces the first
        // paint even when the key matches, which happens when it is null on both sides.
        if (key == _renderedProfilesKey && _profileRowButtons.Count > 0) return;
        _renderedProfilesKey = key;

        // The profile Guardian will auto-apply stays at the head of the list.
        var listed = GameProfileManager.Listed(activeId, retired.Contains)
                          .OrderByDescending(p => p.Id == activeId)
                          .ToList();

        ProfileRows.Children.Clear();
        _profileRowButtons.Clear();

        foreach (var profile in listed)
        {
            bool applied = profile.Id == activeId;
            string? status = ProfileRowStatus(profile, applied, customIds.Contains(profile.Id), TierWord(MainWindow.SysInfo.Tier));
            var row = ProfileRow(profile, applied, status);
            _profileRowButtons.Add(row);
            ProfileRows.Children.Add(row);
        }

        Dispatcher.BeginInvoke(new Action(FitProfiles), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // Retired and Custom read differently where they differ. Retired is "a leftover to
    // remove", Custom is "your own values, not ours".
    internal static string? ProfileRowStatus(GameProfile p, bool applied, bool custom, string tierWord)
    {
        // Retired is checked first, so a retired profile never shows a tier or Custom mark, even
        // when it is the applied one.
        if (p.Retired)
            return applied ? "Applied · Retired, remove it" : "Retired · remove it";

        if (!applied) return null;
        // A profile counts as Custom when its id is a top-level key in the custom settings file.
        return custom ? "Applied · Custom" : "Applied · " + tierWord + " tier";
    }

    private Button ProfileRow(GameProfile p, bool applied, string? status)
    {
        var body = new DockPanel { LastChildFill = true };

        var trailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 0, 0, 0)
        };

        if (status is not null)
            trailing.Children.Add(StatusBit(status));

        trailing.Children.Add(Chevron());

        DockPanel.SetDock(trailing, Dock.Right);
        body.Children.Add(trailing);

        var name = new TextBlock { Text = p.Name };
        name.SetResourceReference(StyleProperty, "DsBody");
        if (applied)
            name.FontWeight = FontWeights.Medium;
        else
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        body.Children.Add(name);

        var row = new Button { Content = body };
        row.SetResourceReference(StyleProperty, "GmRowButton");
        AutomationProperties.SetName(row, applied ? $"{p.Name} profile, applied, open in Library" : $"{p.Name} profile, open in Library");

        // A retired profile goes to Profiles, the page that says it is a leftover.
        // A live one goes to the Library, the page that edits one game's own values.
        row.Click += (_, _) =>
        {
            if (!IsLoaded) return;
            // A retired profile goes to Profiles, where it can be removed. Any other profile goes
            // to the Library, keyed by its id.
            if (p.Retired) MainWindow.Instance?.NavigateTo("NavProfiles", p.Id);
            else           MainWindow.Instance?.NavigateTo("NavGameLibrary", p.Id);
        };

        return row;
    }

    private void ProfilesHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (IsLoaded) FitProfiles();
    }

    /// <summary>
    /// Shows as many whole profile rows as fit below the headers, at most
    /// <see cref="MaxProfileRows"/>.
    /// </summary>
    private void FitProfiles()
    {
        // No rows means nothing to fit. This also covers a fit queued before RenderProfiles built
        // any rows.
        if (_profileRowButtons.Count == 0) return;

        double available = ProfilesHost.ActualHeight;
        if (available <= 0) return;

        double header = SetsBlock.ActualHeight + MobileHeader.ActualHeight
                      + MobileHeader.Margin.Top + MobileHeader.Margin.Bottom;

        // Only a full row counts, not one that would be cut off.
        int rows = Math.Min(
                        Math.Min(Math.Max(0, (int)Math.Floor((available - header + 0.5) / RowHeight)), MaxProfileRows),
                        _profileRowButtons.Count);

        for (int i = 0; i < _profileRowButtons.Count; i++)
            _profileRowButtons[i].Visibility = i < rows ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ChooseProfile_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        MainWindow.Instance?.NavigateTo("NavProfiles");
    }

    // ------------------------------------------------------- scan subtitle ---

    private static string Plural(int n, string one) => n == 1 ? "1 " + one : $"{n} {one}s";

    /// <summary>
    /// Builds the page's subtitle: the counts in the mono font, the captions in the
    /// subtitle's own, separated by a middle dot.
    /// </summary>
    private void RenderSubtitle()
    {
        var parts = new List<(int? N, string Text)>();

        if (_emulators != null)
        {
            int n = _emulators.Count(e => e.IsDetected);
            parts.Add((n, n == 1 ? " emulator" : " emulators"));
        }
        else if (_emuScanFailed) parts.Add((null, "couldn't check emulators"));

        if (_pcGames != null)
        {
            int n = _pcGames.Count(g => g.IsInstalled);
            parts.Add((n, n == 1 ? " PC game" : " PC games"));
        }
        else if (_pcScanFailed) parts.Add((null, "couldn't read game launchers"));

        // With neither list known yet, counts would mislead. Before any scan or while scanning it
        // reads "Scanning", and after a finished scan it reads "Couldn't".
        if (parts.Count == 0 || (_emulators == null && _pcGames == null))
        {
            Header.SubtitleContent = null;
            Header.Subtitle = _scanning || _lastScanUtc == null
                ? "Scanning this PC…"
                : "Couldn't scan this PC";
            return;
        }

        // The count is the active emulator profile (0 or 1) plus each PC game with a profile
        // applied.
        int applied = (!string.IsNullOrWhiteSpace(MainWindow.ProfileMgr?.ActiveProfileId) ? 1 : 0)
                    + (MainWindow.PcGameMgr?.OptimizedGameIds.Count ?? 0);
        parts.Add((applied, applied == 1 ? " profile applied" : " profiles applied"));

        // The tooltip and the plain subtitle take the flattened string.
        string plain = string.Join(" · ", parts.Select(p => p.N is int n ? n + p.Text : p.Text));

        Header.Subtitle = plain;

        var rich = new TextBlock
        {
            ToolTip = plain,
            Margin = new Thickness(0),
            LineHeight = 18,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };
        rich.SetResourceReference(StyleProperty, "DsPageSubtitle");

        for (int i = 0; i < parts.Count; i++)
        {
            if (i > 0) rich.Inlines.Add(new Run(" · "));

            var (n, text) = parts[i];
            if (n is int num)
            {
                var r = new Run(num.ToString());
                r.SetResourceReference(TextElement.FontFamilyProperty, "MonoFont");
                r.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
                rich.Inlines.Add(r);
            }
            rich.Inlines.Add(new Run(text));
        }

        Header.SubtitleContent = rich;
    }

    private void GuardianLink_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        MainWindow.Instance?.NavigateTo("NavGuardian");
    }

    // ----------------------------------------------------------- session ---

    private void UnhookSession()
    {
        if (!_sessionHooked) return;
        GameSessionRecorder.Changed -= OnSessionChanged;
        _sessionHooked = false;
    }

    private void OnSessionChanged()
    {
        // Several changes can arrive at once, and one render covers them all.
        if (Interlocked.Exchange(ref _sessionRenderQueued, 1) != 0) return;

        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before painting, so a change that arrives during this render
                // still gets its own render.
                Interlocked.Exchange(ref _sessionRenderQueued, 0);
                if (IsLoaded && !_disposed) RenderSession();
            }));
        }
        catch
        {
            // If the dispatcher refuses the work (for example during shutdown), the flag is reset
            // here. Left set, it would block every later session render.
            Interlocked.Exchange(ref _sessionRenderQueued, 0);
        }
    }

    /// <summary>
    /// Reads the latest stored session off the UI thread, so the card can show one the
    /// recorder itself does not hold.
    /// </summary>
    private void LoadStoredSessionAsync()
    {
        Task.Run(() =>
        {
            try
            {
                var (recs, stored) = GameSessionRecorder.Store.Read();
                // The first stored record is taken as the latest one. A throw becomes Unreadable
                // inside the task, so the continuation always gets a value.
                return (recs.FirstOrDefault(), stored);
            }
            catch { return ((GameSessionRecord?)null, GameSessionStore.LoadState.Unreadable); }
        }).ContinueWith(t =>
        {
            if (_disposed) return;
            // The result carries its own state, read in the same pass as its records.
            (GameSessionRecord? latest, GameSessionStore.LoadState state) = t.Result;
            _storedLatest = latest;
            _storedState = state;
            if (IsLoaded) RenderSession();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void RenderSession()
    {
        var r = GameSessionText.Card(
            GameSessionRecorder.Current,
            GameSessionRecorder.LastClosed,
            _storedLatest,
            _storedState,
            GameSessionRecorder.Keep);

        SessionDot.SetResourceReference(Ellipse.FillProperty, r.Live ? "SuccessBrush" : "TextMutedBrush");
        SessionStatus.Text   = r.Status;
        SessionHeading.Text  = r.Heading;

        // With no session to show, every row is cleared or hidden, so no details from an earlier
        // session are left on screen.
        if (r.Shown is not { } shown)
        {
            SessionHeading.ToolTip = r.Heading;
            SessionRows.Children.Clear();
            SessionFramesRow.Visibility = Visibility.Collapsed;
            SessionFramesDetailRow.Visibility = Visibility.Collapsed;
            return;
        }

        var now = DateTime.UtcNow;

        SessionHeading.ToolTip = GameSessionText.Detail(shown, now, GameSessionRecorder.RunId);
        FillSessionRows(SessionRows, shown, now, GameSessionRecorder.RunId);
        FillFrameRows(shown, now, GameSessionRecorder.RunId);
    }

    /// <summary>
    /// The frame count and its detail line, in their own rows below the session rows.
    /// </summary>
    private void FillFrameRows(GameSessionRecord shown, DateTime nowUtc, string runId)
    {
        string frames = GameSessionText.FramesValue(shown);
        var detail = GameSessionText.FramesDetailRow(shown, nowUtc, runId);
        string tip = GameSessionText.FramesTip(shown, nowUtc, runId);

        SessionFramesValue.Text = frames;
        SessionFramesDetailLabel.Text = detail.Label;
        SessionFramesDetailValue.Text = detail.Value;
        SessionFramesRow.ToolTip = tip;
        SessionFramesDetailRow.ToolTip = tip;

        AutomationProperties.SetName(SessionFramesRow, $"Frames: {frames}");
        AutomationProperties.SetName(SessionFramesDetailRow, $"{detail.Label}: {detail.Value}");

        SessionFramesRow.Visibility = Visibility.Visible;
        SessionFramesDetailRow.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Fills a panel with one wrapped label/value row per session row, shared with the
    /// session history page.
    /// </summary>
    internal static void FillSessionRows(Panel rows, GameSessionRecord shown)
        => FillSessionRows(rows, shown, DateTime.UtcNow, GameSessionRecorder.RunId);
    internal static void FillSessionRows(Panel rows, GameSessionRecord shown, DateTime nowUtc, string runId)
    {
        rows.Children.Clear();
        foreach (var row in GameSessionText.Rows(shown, nowUtc, runId))
        {
            // Docked rows have their own cells.
            if (GameSessionText.IsDocked(row))
                continue;

            rows.Children.Add(LabelValueRow(row.Label, row.Value,
                row.Label == "Background writes" ? BackgroundWriteText.Tip(shown) : null,
                112, true));
        }
    }

    private void SessionHistory_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        MainWindow.Instance?.NavigateTo("NavHistory");
    }

    // ---------------------------------------------- virtualization read ---

    /// <summary>
    /// Kicked from <see cref="OnLoaded"/>, re-read at most once per <see cref="VirtRereadAfter"/>.
    /// </summary>
    private void StartVirtualizationRead()
    {
        // The emulator table is a constant and paints once.
        RenderEmulatorTable();

        if (_virtReading) return;
        // A read is reused for VirtRereadAfter. A read still in flight is never doubled.
        if (DateTime.UtcNow - _virtReadAtUtc < VirtRereadAfter) return;

        _virtReading = true;
        Task.Run(VirtualizationCheck.Read).ContinueWith(t =>
        {
            _virtReading = false;
            if (_disposed) return;
            if (t.IsFaulted || t.Result is null)
            {
                VirtSummary.Text = "We couldn't read this PC's virtualization state.";
                return;
            }
            // The time is stamped only on success, so a failed read is tried again on the next
            // entry instead of waiting a minute.
            _virtReadAtUtc = DateTime.UtcNow;
            RenderVirtualization(t.Result);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void RenderVirtualization(VirtualizationCheck.Reading? r)
    {
        VirtSummary.Text      = VirtualizationCheck.Summary(r);
        VirtSummary.ToolTip   = VirtSummary.Text;

        VirtRows.Children.Clear();
        foreach (var row in VirtualizationCheck.Rows(r))
        {
            VirtRows.Children.Add(LabelValueRow(row.Label, row.Value, row.Tip, 128));
        }
    }

    /// <summary>
    /// The windowed games, clock source and Game Bar cards, read in one background pass.
    /// </summary>
    private void StartReadCards()
    {
        if (_cardsReading) return;
        if (DateTime.UtcNow - _cardsReadAtUtc < VirtRereadAfter) return;

        _cardsReading = true;

        // The three reads share one task, so if any one throws, all three cards report failure
        // together.
        Task.Run(() => (
            WindowedGamesCheck.Read(),
            ClockSourceCheck.Read(),
            GameBarCheck.Read()))
        .ContinueWith(t =>
        {
            _cardsReading = false;
            if (_disposed) return;
            if (t.IsFaulted)
            {
                // On failure the stamp is left alone, so the next entry tries again.
                WindowedSummary.Text = ClockSummary.Text = GameBarSummary.Text = "We couldn't read this PC's settings.";
                return;
            }
            _cardsReadAtUtc = DateTime.UtcNow;
            var (windowed, clock, gameBar) = t.Result;
            RenderReadCard(WindowedSummary, WindowedRows, WindowedGamesCheck.Summary(windowed), WindowedGamesCheck.Rows(windowed));
            RenderReadCard(ClockSummary, ClockRows, ClockSourceCheck.Summary(clock), ClockSourceCheck.Rows(clock));
            RenderReadCard(GameBarSummary, GameBarRows, GameBarCheck.Summary(gameBar), GameBarCheck.Rows(gameBar));
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// "Graphics driver" card. Same label/value shape as the three cards above, plus
    /// a fixed relation line that is the same on every machine.
    /// </summary>
    private void StartVrrRead()
    {
        const string relation = "Microsoft: Windows' Variable refresh setting (Windowed games card) adds to this driver setting and doesn't replace it.";
        VrrRelation.Text = relation;
        VrrRelation.ToolTip = relation;

        // The relation line is set before the reuse check, so it shows even when the read is
        // skipped.
        if (_vrrReading || DateTime.UtcNow - _vrrReadAtUtc < VirtRereadAfter) return;

        _vrrReading = true;
        Task.Run(VariableRefreshCheck.Read).ContinueWith(t =>
        {
            _vrrReading = false;
            if (_disposed) return;
            if (t.IsFaulted || t.Result is null)
            {
                VrrSummary.Text = "We couldn't read the graphics driver.";
                return;
            }
            _vrrReadAtUtc = DateTime.UtcNow;
            RenderReadCard(VrrSummary, VrrRows, VariableRefreshCheck.Summary(t.Result), VariableRefreshCheck.Rows(t.Result), 168);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>One read card body: its summary line and its label/value rows.</summary>
    private static void RenderReadCard(TextBlock summary, Panel rows, string text,
        IReadOnlyList<VirtualizationCheck.Row> lines, double labelWidth = 124)
    {
        summary.Text = text;
        summary.ToolTip = text;
        rows.Children.Clear();
        foreach (var line in lines)
            rows.Children.Add(LabelValueRow(line.Label, line.Value, line.Tip, labelWidth));
    }

    /// <summary>
    /// What each emulator's maker says about running with Windows' hypervisor on: the
    /// emulator's name, links to its dated sources, and its stance below.
    /// </summary>
    private void RenderEmulatorTable()
    {
        // It is a constant and it paints once.
        if (EmuCompatRows.Children.Count > 0) return;

        EmuTableChecked.Text = "What each maker says about running with Windows' hypervisor on. " +
                               $"Their published pages, checked {EmulatorCompatibility.CheckedOn:d MMM yyyy}.";

        foreach (var row in EmulatorCompatibility.Rows)
        {
            var line = new Grid
            {
                Margin = new Thickness(0, 0, 0, 6),
                // Background makes the whole row the hit area for its tooltip.
                Background = Brushes.Transparent,
                ToolTip = $"{row.Emulator}: {row.Says}\nSource: {row.SourceTitle} ({row.SourceDated})" +
                    (row.AlsoUrl is null ? "" : $"\nAlso: {row.AlsoTitle} ({row.AlsoDated})")
            };
            line.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
            line.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = new TextBlock
            {
                Text = row.Emulator,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrightBrush");

            // Each source is a link showing its date.
            var source = new Button
            {
                Content = new TextBlock { Text = row.SourceDated, FontSize = 12 },
                Tag = row.SourceUrl,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = row.SourceTitle + "\n" + row.SourceUrl
            };
            source.SetResourceReference(StyleProperty, "DsQuietLink");
            AutomationProperties.SetName(source, $"{row.Emulator} source, {row.SourceDated}: {row.SourceTitle}");
            source.Click += EmulatorSource_Click;

            FrameworkElement sources = source;
            if (row.AlsoUrl is not null)
            {
                var also = new Button
                {
                    Content = new TextBlock { Text = row.AlsoDated ?? "", FontSize = 12 },
                    Tag = row.AlsoUrl,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                    ToolTip = row.AlsoTitle + "\n" + row.AlsoUrl
                };
                also.SetResourceReference(StyleProperty, "DsQuietLink");
                AutomationProperties.SetName(also, $"{row.Emulator} other source, {row.AlsoDated}: {row.AlsoTitle}");
                also.Click += EmulatorSource_Click;

                sources = new StackPanel { Orientation = Orientation.Horizontal, Children = { source, also } };
            }

            Grid.SetColumn(sources, 1);

            var stance = new TextBlock
            {
                Text = EmulatorCompatibility.StanceText(row.Stance),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Top,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            stance.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            Grid.SetRow(stance, 1);
            Grid.SetColumnSpan(stance, 2);

            line.Children.Add(name);
            line.Children.Add(sources);
            line.Children.Add(stance);
            EmuCompatRows.Children.Add(line);
        }
    }

    // Opens a source URL from EmulatorCompatibility's fixed table, and only one it allows.
    private void EmulatorSource_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Only a URL the compatibility table allows is opened. Any other Tag is ignored.
        if (sender is not Button { Tag: string url } || !EmulatorCompatibility.MayOpen(url)) return;
        // The returned process handle is disposed at once, since nothing follows the opened page.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch { }
    }

    /// <summary>
    /// One label/value row. <paramref name="labelWidth"/> fixes the label column so rows in
    /// one card share a left edge for their values; <paramref name="wrap"/> lets the value
    /// take two lines.
    /// </summary>
    internal static FrameworkElement LabelValueRow(string label, string value, string? tip, double labelWidth, bool wrap = false)
    {
        var grid = new Grid
        {
            Background = Brushes.Transparent,
            Margin = wrap ? new Thickness(0, 1, 0, 3) : default
        };
        grid.SetResourceReference(StyleProperty, "DsKeyValue");
        // A wrapping row takes MinHeight so it can grow to a second line. A plain row is fixed at
        // 20.
        if (wrap) grid.MinHeight = 20; else grid.Height = 20;
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = labelWidth > 0 ? new GridLength(labelWidth) : GridLength.Auto
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var l = new TextBlock
        {
            Text = label,
            VerticalAlignment = wrap ? VerticalAlignment.Top : VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, wrap ? 1 : 0, 10, 0)
        };
        l.SetResourceReference(StyleProperty, "DsSmall");

        var v = new TextBlock
        {
            Text = value,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 13
        };
        if (wrap)
        {
            // At most two lines.
            v.TextWrapping = TextWrapping.Wrap;
            // At FontSize 13, a MaxHeight of 36 fits two lines and cuts off a third.
            v.MaxHeight = 36;
            v.VerticalAlignment = VerticalAlignment.Top;
        }
        v.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        Grid.SetColumn(v, 1);

        grid.Children.Add(l);
        grid.Children.Add(v);
        grid.ToolTip = tip is null ? $"{label}: {value}" : $"{label}: {value}\n{tip}";
        return grid;
    }

    private void Sensitivity_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;

        try
        {
            // The calculator opens as a modal owned by this page's window, and this call blocks
            // until it closes.
            new SensitivityWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Couldn't open the calculator: " + SecurityHelper.SanitizeError(ex),
                            "BRUTAL Optimizer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
