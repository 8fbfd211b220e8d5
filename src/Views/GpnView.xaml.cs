using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

public partial class GpnView : UserControl, IFixedCanvasPage, IPageCleanup
{
    private DispatcherTimer? _timer;
    private bool _measuring;
    private bool _engaging;
    private bool _installingWg;
    private bool _wgInstallFailed;
    private bool _wgFailureOnHero;
    private string? _measuredIp;
    private string? _resultServerIp;
    private DetectedServer? _resultServer;
    private string? _staleCandidateIp;
    private int _staleTicks;
    private DetectedServer? _lastServer;
    private string? _lastServerCtx;
    private bool _showingResult;
    // Bumped on every visit (every OnLoaded). Async continuations captured the
    // gen at start and drop their write if it no longer matches, so an old run cannot
    // write a hero that is no longer on screen when GPN is re-opened mid-measurement.
    private int _visitGen;
    private bool _showingRevert;
    private bool _showingQueued;
    private object? _queuedSessionRef;
    private bool _queuedWasEngaged;
    // GPN's own safety calls, as color-keyed chip treatments.
    private string? _safetyChipStyle;
    private readonly Dictionary<string, string> _notices = new(StringComparer.Ordinal);
    private string? _autoListGame;
    private readonly Dictionary<string, (double Ms, DateTime At)> _idlePings = new(StringComparer.OrdinalIgnoreCase);
    private string _verdictFull = "";
    private string _heroHint = "";
    private bool _lastRunPinned;
    private bool _detectBusy;
    // -1 = unknown.
    private int _idleRelayCount = -1;
    private bool _idleProbeBusy;
    private bool _fleetProbedThisVisit;
    // Set once this visit's entitlement fetch has returned.
    private bool _fleetFetchDone;
    private Action<string>? _logHandler;
    private Action<GpnHealth>? _healthHandler;
    private Action? _receiptHandler;
    private DispatcherTimer? _exportStatusTimer;
    private int _tickCount;
    private string? _otherVpn;
    private string? _watchServerIp;
    private double _watchDirectMs;
    // Animated packet glyphs: which brush the currently-drawn glyphs carry.
    private string? _packetBrush;
    // The page's own intent to run the packet animation — kept when the
    // animations themselves are stopped or cleared.
    private bool _packetsWanted;
    // This view's share of the service's detection claim. Taken on visible,
    // released on hidden/unload.
    private bool _viewClaimHeld;
    private Task? _claimTask;
    // Packet path geometry: relay midpoint and server end.
    private const double PacketViaX = 100, PacketViaY = 42, PacketEndX = 200;
    private static readonly string[] NoticeOrder = { "udp", "vpn", "region", "home_isp", "remote", "proxy", "probedsc", "game", "gamepath", "override" };
    private const double FleetMinPitch = 22;
    private const double RegionWatchServerMs = 140;
    private const double RegionWatchLocalMs = 60;
    private const double RegionWatchGapMs = 80;
    private bool _forceVisible;
    private bool? _copyModelCf;

    private const string FleetNoteIdle = "ms · you → relay, from this PC";
    private const string RelayNoteTipMeasureFirst =
        "Pings measured live from your PC. Run Smart Route and up to 3 relays' full paths (you → relay → server) " +
        "are tunnel-tested (one more when Slipstream predicts a winner), chosen from the whole fleet — one from " +
        "another region when the estimates are uncertain. A relay stays only if it wins. Click a relay to pin it for this game.";
    private const string RelayNoteTipConnectFirst =
        "Pings measured live from your PC. On verified games we connect to the nearest relay first and prove it " +
        "during the match; otherwise up to 3 relays' full paths (you → relay → server) are tunnel-tested first. " +
        "Click a relay to pin it for this game.";
    internal const string EngageHintMeasureFirst =
        "Up to 3 relays are tunnel-tested (4 when Slipstream predicts a winner), chosen from the whole fleet — " +
        "one from another region when the estimates are uncertain. If none beats direct, nothing changes.";
    internal const string FirstUseInstallPrompt =
        "Smart Route uses WireGuard for Windows, which isn't installed on this PC.\n\n" +
        "Installing it downloads the official installer from download.wireguard.com, checks that it is signed by " +
        "WireGuard LLC, and installs it silently. It adds WireGuard's own network adapter — there is no kernel " +
        "driver of our own. You can remove WireGuard any time from Windows Settings → Apps.\n\n" +
        "Install WireGuard and continue?";

    private string? _lastEngagedWord;
    private const double LedgerRowHeight = 47;
    private int _ledgerTotal;
    private const double RowInset = 8;
    private GpnSession? _fleetSession;
    private string _relayNoteTip = RelayNoteTipMeasureFirst;
    private string _engageHint = EngageHintMeasureFirst;
    private RouteState _pathState = (RouteState)(-1);
    private string _pathCaption = "";

    public double MinCanvasHeight => 700;

    public GpnView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;  // state stays in GpnService; just stop the refresh timer
        IsVisibleChanged += OnViewVisibleChanged;
        RelayScroll.SizeChanged += (_, _) => LayoutFleetRows();
        ReceiptHost.SizeChanged += (_, _) => FitReceiptRows();
        // Each flyout stamps its close time so the click that dismissed it
        // doesn't reopen it right away (see ToggleFlyout).
        foreach (var popup in new[] { NoticePopup, ActivityPopup, AutoPopup, ReceiptPopup })
        {
            // Copies the loop variable so each Closed handler stamps its own popup.
            var p = popup;
            p.Closed += (_, _) => _flyoutClosedAt[p] = DateTime.UtcNow;
        }
    }

    public void Cleanup()
    {
        // Runs while IsLoaded may already be false, so the Unloaded-driven
        // teardown is not guaranteed to have run.
        try
        {
            // Each step is guarded so that one failure can't skip the rest of the teardown.
            _timer?.Stop();
            _timer = null;
            _exportStatusTimer?.Stop();
            ClearPacketAnimations();
            // Releases this view's claim through ReleaseDetection, which calls the service stop.
            ReleaseDetection(MainWindow.Gpn);
        }
        catch { }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Bumping the gen first invalidates every async continuation still running from an earlier
        // visit.
        _visitGen++;
        _timer?.Stop();
        _timer = null;
        _measuredIp = null;
        _idleRelayCount = -1;
        _showingResult = false;
        _showingRevert = false;
        _showingQueued = false;
        _fleetProbedThisVisit = false;

        var gpn = MainWindow.Gpn;
        // Only a visible page claims detection; a page loaded while hidden claims later in
        // OnViewVisibleChanged.
        if (IsVisible) ClaimDetection(gpn);   // a hidden page must not stall idle points
        // Reset before LoadFleetAsync starts, so the discovery gate reads false until this visit's
        // fetch returns.
        _fleetFetchDone = false;              // this visit's GET hasn't returned yet
        if (gpn != null) LoadFleetAsync(gpn, _visitGen);
        gpn?.Games.RefreshAsync();   // pick up domain/CIDR tuning without waiting for the next refresh

        _wgInstallFailed = false;
        SyncWgRows(gpn);
        PendingRow.Visibility = Visibility.Collapsed;
        AutoSwitchToggle.IsChecked = gpn?.AutoSwitch == true;
        ShareIntelToggle.IsChecked = gpn?.ShareRouteIntel != false;
        _autoListGame = MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator;
        PopulateAutoGames();
        ClearNotices();
        _otherVpn = null;
        _watchServerIp = null;
        _watchDirectMs = 0;
        WarnIfOtherVpn();
        SyncUltraGate(gpn);

        if (gpn != null)
        {
            // Drilldown picks up activity entries as GPN logs them; receipt changes
            // refresh the ledger.
            if (_logHandler != null) gpn.OnLog -= _logHandler;
            if (_healthHandler != null) gpn.OnHealth -= _healthHandler;
            if (_receiptHandler != null) gpn.OnReceipt -= _receiptHandler;
            // Service events can arrive off the UI thread, so each handler marshals onto the
            // Dispatcher.
            _logHandler = m => Dispatcher.BeginInvoke(new Action(() => AddActivity(m, null)));
            gpn.OnLog += _logHandler;
            _healthHandler = h => Dispatcher.BeginInvoke(new Action(() => OnHealthUpdate(h)));
            gpn.OnHealth += _healthHandler;
            _receiptHandler = () => Dispatcher.BeginInvoke(new Action(RenderReceipts));
            gpn.OnReceipt += _receiptHandler;
        }
        RenderReceipts();
        RefreshAfterServiceInit(gpn);   // re-applies settings once init completes

        SetIdleHero();
        _tickCount = 0;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += Tick;
        // Runs one tick right away, so the page fills in without waiting the first 2 seconds.
        if (IsVisible) { _timer.Start(); Tick(this, System.EventArgs.Empty); }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _timer?.Stop();
        _timer = null;
        _exportStatusTimer?.Stop();
        StopPackets();
        // Event subscriptions live on the service singleton — drop them with the page.
        var gpn = MainWindow.Gpn;
        if (gpn != null)
        {
            if (_logHandler != null) gpn.OnLog -= _logHandler;
            if (_healthHandler != null) gpn.OnHealth -= _healthHandler;
            if (_receiptHandler != null) gpn.OnReceipt -= _receiptHandler;
        }
        _logHandler = null;
        _healthHandler = null;
        _receiptHandler = null;
        // Flyouts live outside the page tree — close them with the page.
        CloseFlyouts();
        ReleaseDetection(gpn);
    }

    // The click that dismissed a flyout also lands on its trigger: a toggle
    // within 250ms of this popup's own close is treated as that same click.
    private readonly Dictionary<Popup, DateTime> _flyoutClosedAt = new();

    private void ToggleFlyout(Popup popup, FrameworkElement trigger, double width)
    {
        if (popup.IsOpen) { popup.IsOpen = false; return; }
        // A close inside the last 250 ms means this click is the one that dismissed the popup, so
        // it must not reopen it.
        if (_flyoutClosedAt.TryGetValue(popup, out var at)
            && DateTime.UtcNow - at < TimeSpan.FromMilliseconds(250)) return;
        // Keeps the popup right-aligned to its trigger. The offset is 0 when the trigger is at
        // least as wide as the popup, and negative otherwise. Example: trigger 120 with width 520
        // gives an offset of -400.
        popup.HorizontalOffset = Math.Min(0, trigger.ActualWidth - width);
        popup.IsOpen = true;
    }

    private void CloseFlyouts()
    {
        NoticePopup.IsOpen = false;
        ActivityPopup.IsOpen = false;
        AutoPopup.IsOpen = false;
        ReceiptPopup.IsOpen = false;
    }

    // ---- Detection claim (this view's share of GpnService's aggregate) ----

    // Idempotent per view instance: a visible page holds exactly one live claim,
    // so re-entries can't double-claim.
    private Task? ClaimDetection(GpnService? gpn)
    {
        if (gpn == null) return null;
        // A second claim while one is held returns the same task and never calls the service
        // again, so each start is paired with one stop.
        if (_viewClaimHeld) return _claimTask;
        _viewClaimHeld = true;
        _claimTask = gpn.StartDetectionFromViewAsync();
        WarnIfUdpMonitorDown(gpn, _claimTask);
        return _claimTask;
    }

    // No-op unless this view holds a claim.
    private void ReleaseDetection(GpnService? gpn)
    {
        // Clears the flag before calling stop, so the unload and hide paths can both run without
        // stopping twice.
        if (!_viewClaimHeld) return;
        _viewClaimHeld = false;
        _claimTask = null;
        gpn?.StopDetectionFromViewAsync();
    }

    // The page stays mounted (tabs) while its window exists: hidden = no view
    // claim + packet loops suspended.
    private void OnViewVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var gpn = MainWindow.Gpn;
        if ((bool)e.NewValue)
        {
            // Before Loaded, OnLoaded makes the claim, which avoids claiming from a page that
            // isn't set up yet.
            if (!IsLoaded) return;   // load owns the first claim
            ClaimDetection(gpn);
            // Hiding only cleared the animations — restart them if they're wanted.
            if (_packetsWanted && _packetBrush != null) StartPackets(_packetBrush);
            // The timer is null after unload or cleanup, so visibility alone doesn't restart a
            // torn-down page.
            if (_timer != null) { _timer.Start(); Tick(this, System.EventArgs.Empty); }
        }
        else
        {
            _timer?.Stop();
            ClearPacketAnimations();
            CloseFlyouts();
            ReleaseDetection(gpn);
        }
    }

    // OnLoaded may run before the service finished init: once it has, re-apply
    // the persisted toggles and re-render what depends on settings.
    private async void RefreshAfterServiceInit(GpnService? gpn)
    {
        // Returns at once when init already finished. OnLoaded has then read the final settings.
        if (gpn == null || gpn.InitTask.IsCompleted) return;
        // A faulted init leaves the values that OnLoaded already applied.
        try { await gpn.InitTask; } catch { return; }
        // The await can outlast the page, so controls aren't touched after unload.
        if (!IsLoaded) return;
        AutoSwitchToggle.IsChecked = gpn.AutoSwitch;
        ShareIntelToggle.IsChecked = gpn.ShareRouteIntel;
        PopulateAutoGames();
        RenderReceipts();   // settings are in memory now
    }

    // ---- Fleet ----

    private async void LoadFleetAsync(GpnService gpn, int gen)
    {
        try { await gpn.RefreshEntitlementAsync(); } catch { }
        // A fetch from an earlier visit that returns late is dropped here. Without the gen check,
        // it would mark this visit's fleet as fetched before its own GET returned.
        if (!IsLoaded || gen != _visitGen) return;
        _fleetFetchDone = true;   // the discovery-gate condition flips only now
        UpdateFleetHead(gpn.KnownRelays);
        // With an empty list after the fetch, the idle relay view is drawn so it shows the empty
        // state; a result screen is never replaced.
        if (!_showingResult && gpn.KnownRelays.Count == 0) PopulateRelaysIdle(gpn.KnownRelays);
    }

    // Relays with a fresh heartbeat; whether heartbeats are served at all is
    // read from the list itself.
    private static int LiveRelayCount(IReadOnlyList<RelayInfo> relays)
    {
        // A null or empty list counts as 0 live relays.
        if (relays == null || relays.Count == 0) return 0;
        // If no relay has a heartbeat at all, HeartbeatFresh gets false for heartbeatsServed.
        // Freshness is then judged with the feed treated as absent rather than as every relay
        // being stale.
        bool heartbeatsServed = relays.Any(r => r != null && r.HasHeartbeat);
        return relays.Count(r => r != null && GpnService.HeartbeatFresh(r, heartbeatsServed));
    }

    // Warns when live UDP detection didn't come up once the claim has settled.
    private async void WarnIfUdpMonitorDown(GpnService gpn, Task? claim)
    {
        if (gpn == null || claim == null) return;
        int gen = _visitGen;
        try
        {
            await claim;
            // Stops an old visit's claim from posting a UDP notice onto a page that has since been
            // reopened.
            if (!IsLoaded || gen != _visitGen) return;
            if (gpn.UdpMonitorLive) return;
            string msg = "Live UDP server detection couldn't start (" +
                         (gpn.DetectionError ?? "no kernel session") +
                         "). Falling back to the TCP connection — still works for most games.";
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsLoaded || gen != _visitGen) return;
                // The check runs again inside the dispatched callback because detection can come
                // up between the await and the UI turn.
                if (gpn.UdpMonitorLive) return;              // recovered while we waited
                SetNotice("udp", msg);
            }));
        }
        catch { /* detection task faulted */ }
    }

    // ---- Notices — GPN's one ⚠ box ----

    // Other VPN routing this PC's traffic — read once per visit.
    private async void WarnIfOtherVpn()
    {
        try
        {
            string vpn = await Task.Run(() => VpnDetector.DetectOtherVpn());
            // The VPN probe runs on a worker thread and can finish after unload.
            if (!IsLoaded) return;
            string msg = string.IsNullOrEmpty(vpn)
                ? ""   // cleared
                : vpn + " is routing this PC's traffic. Ping readings include that VPN's detour, " +
                  "and its kill switch can block relay tests — disconnect it for honest numbers " +
                  "(and likely a lower ping).";
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsLoaded) return;
                // An empty string marks "checked, none found", which is different from null ("not
                // checked yet"). SyncRegionWatch relies on that difference.
                _otherVpn = vpn ?? "";
                SetNotice("vpn", msg);
                // A VPN result can enable or suppress the region notice, so it is re-evaluated
                // here.
                SyncRegionWatch(ServerForCurrentGame());
            }));
        }
        catch { /* detection is best-effort */ }
    }

    private void SetNotice(string key, string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Removing a key that isn't present skips the repaint. Setting the same text again
            // also skips it (below), so repeated ticks cost nothing.
            if (!_notices.Remove(key)) return;   // not shown — no repaint
        }
        else
        {
            if (_notices.TryGetValue(key, out var cur) && cur == text) return;
            _notices[key] = text;
        }
        PaintNotices();
    }

    private void ClearNotices()
    {
        _notices.Clear();
        PaintNotices();
    }

    private void PaintNotices()
    {
        WarnLines.Children.Clear();
        NoticeFullList.Children.Clear();   // full text re-wraps if the popup is open
        // Notices always render in NoticeOrder. A key missing from that array is stored but never
        // shown.
        foreach (var key in NoticeOrder)
        {
            if (!_notices.TryGetValue(key, out var text)) continue;
            var line = new TextBlock { Text = text, ToolTip = text };
            line.SetResourceReference(StyleProperty, "DsWarnText");
            WarnLines.Children.Add(line);

            var full = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                Margin = new Thickness(0, NoticeFullList.Children.Count == 0 ? 0 : 10, 0, 0),
            };
            full.SetResourceReference(StyleProperty, "DsSecondary");
            NoticeFullList.Children.Add(full);
        }
        WarnPanel.Visibility = _notices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Closes the popup once its last notice is gone, so an empty flyout isn't left open.
        if (_notices.Count == 0) NoticePopup.IsOpen = false;   // nothing left to read
    }

    private void NoticeDetails_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Constant width→offset — no layout round before the popup positions.
        ToggleFlyout(NoticePopup, WarnDetailsBtn, 520);
    }

    // ---- Region watch — the two-ping discriminator ----
    // Host far from the user but a nearby relay answers locally: the delay is in the
    // path TO the user's match server, reproducible with no game running. Two samples
    // only (detection, then returning to GPN) — never a background poll.
    private void NoteDirectForRegionWatch(DetectedServer server, LatencyStats s)
    {
        // Only UDP-flow detections count, and only a reachable ping; any other source clears the
        // stored sample and the notice, so a stale sample can't outlive a source change.
        if (server.Source != ServerDetectSource.UdpFlow || !s.Reachable)
        { _watchServerIp = null; _watchDirectMs = 0; SetNotice("region", null); return; }
        _watchServerIp = server.Ip;
        _watchDirectMs = s.MedianMs;
        SyncRegionWatch(server);
    }

    private void SyncRegionWatch(DetectedServer? server)
    {
        // The notice needs a direct median of 140 ms or more, the same server still current, and a
        // completed VPN check that found none. _otherVpn is null until WarnIfOtherVpn lands, so
        // the notice stays hidden until then.
        if (_watchServerIp == null || _watchDirectMs < RegionWatchServerMs || server == null
            || !string.Equals(server.Ip, _watchServerIp, StringComparison.Ordinal) || _otherVpn != "")
        { SetNotice("region", null); return; }
        var gpn = MainWindow.Gpn;
        if (gpn == null) { SetNotice("region", null); return; }
        // Never claim a delay on an arbitrary host we happened to observe — only
        // on one inside the game's CIDR catalog.
        if (!ServerIsCatalogConfirmed(gpn, server.Ip)) { SetNotice("region", null); return; }
        var (nearName, nearMs) = NearestIdleRelay(gpn);
        // Region warning needs three things: the nearest relay answers within 60 ms, it has a live
        // reading (-1 = none), and direct is at least 80 ms slower than that relay. Example:
        // direct 180 ms, relay 25 ms gives a 155 ms gap, so the notice shows; a relay at 70 ms
        // fails the 60 ms cap, so it stays hidden.
        if (nearMs < 0 || nearMs > RegionWatchLocalMs || _watchDirectMs - nearMs < RegionWatchGapMs)
        { SetNotice("region", null); return; }
        SetNotice("region",
            $"Region watch — the game server we detected is a long way off: {server.Ip} measures " +
            $"{_watchDirectMs:F0} ms from this PC, while the nearest relay ({nearName}) answers in {nearMs:F0} ms on " +
            $"the same connection — so the delay is in the path to that server, not in your local " +
            $"network. Usually that means matchmaking placed you on a distant region. Smart Route " +
            $"can only shorten the path to the server you're already on: it can't move you to " +
            $"another region, and we don't help evade one.");
    }

    // True when ip sits inside the current game's shipped CIDR catalog.
    private static bool ServerIsCatalogConfirmed(GpnService gpn, string? ip)
    {
        if (string.IsNullOrEmpty(ip)) return false;
        try
        {
            var guard = MainWindow.Guardian;
            string game = guard?.LastDetectedGame ?? "";
            // Falls back to the emulator name when no game was detected.
            if (string.IsNullOrWhiteSpace(game)) game = guard?.LastActiveEmulator ?? "";
            var cidrs = gpn.Games.ConnectFirstCidrs(game);
            return cidrs.Count > 0 && GpnService.IsServerInCidrs(ip, cidrs);
        }
        catch { return false; }
    }
}
