using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

public partial class DriverUpdateView : System.Windows.Controls.UserControl,
    TelneVia.Controls.IFixedCanvasPage,
    TelneVia.Controls.INavigationTarget,
    TelneVia.Controls.ILeaveGuard
{
    public double MinCanvasHeight => 700;

    public static readonly DependencyProperty CheckCompleteProperty = DependencyProperty.Register(
        nameof(CheckComplete), typeof(bool), typeof(DriverUpdateView), new PropertyMetadata(true));

    /// <summary>False when the last scan could not check everything.</summary>
    public bool CheckComplete
    {
        get => (bool)GetValue(CheckCompleteProperty);
        set => SetValue(CheckCompleteProperty, value);
    }

    public static readonly BooleanToVisibilityConverter BoolVisConverter = new();
    public static readonly UpdateStatusToVisConverter UpdateVisConverter = new();

    private CancellationTokenSource? _cts;
    private DriverScanResult? _renderedScan;
    private bool _loadingCache;
    private bool _wuProbeRunning;
    private bool _wuCanRevert;
    private DriverInstallRequest? _pendingInstall;
    private bool _ownScan;
    private bool _installing;
    /// <summary>
    /// Static, so the guard is shared by every instance of this page and by anything else reading
    /// OperationActive. It is claimed by compare-and-swap from 0 to 1, so only one of two racing
    /// claims can succeed.
    /// </summary>
    private static int s_operation;   // 0 free, 1 an install is under way — app-wide

    /// <summary>
    /// Attention rank shared by every driver that needs nothing done.
    /// </summary>
    internal const int AttentionRankQuiet = 6;

    internal const string GamingScopeText = "Graphics, network and USB drivers";
    internal const string AllSafeScopeText = "All drivers Windows Update can install safely";

    /// <summary>What leaving the page now would stop, or null when nothing is running.</summary>
    public string? LeaveStops
    {
        get
        {
            var cts = _cts;
            // A token that is already cancelled means the work is winding down, so leaving would
            // stop nothing.
            if (cts is null || cts.IsCancellationRequested) return null;
            if (_installing) return "the driver install";
            // A scan started elsewhere is not ours to stop, so it does not count here.
            return _ownScan ? "the driver scan" : null;
        }
    }

    /// <summary>
    /// The app-wide driver operation guard: true while a driver install holds it.
    /// </summary>
    internal static bool OperationActive => System.Threading.Volatile.Read(ref s_operation) != 0;

    /// <summary>
    /// Returns false without changing anything when another install already holds the guard. The
    /// caller must then back out without calling EndOperation.
    /// </summary>
    private static bool TryBeginOperation() =>
        Interlocked.CompareExchange(ref s_operation, 1, 0) == 0;

    /// <summary>
    /// Unconditionally frees the guard. Call it only from the finally of the operation that claimed
    /// it, or a second install could start under the first.
    /// </summary>
    private static void EndOperation() => Interlocked.Exchange(ref s_operation, 0);

    // ---------------------------------------------------------------- shared log
    //
    // Lines logged while this page wasn't showing; drained on the next visit.

    private List<DriverInfo> _displayedDrivers = new();

    // ---------------------------------------------------------------- progress watch
    //
    // A timer asking whether a scan started elsewhere is still running.

    internal static void AppendSharedLog(string msg)
    {
        // Timestamped on entry, so the time a line shows is when it was logged, not when the page
        // drains it.
        s_sharedLog.Enqueue($"[{DateTime.Now:HH:mm:ss}] {msg}");
        // Bound it while nothing is subscribed, so an unattended run doesn't
        // hold a high-water mark of lines.
        while (s_sharedLog.Count > 400 && s_sharedLog.TryDequeue(out _)) { }
    }

    private static readonly ConcurrentQueue<string> s_sharedLog = new();

    private readonly System.Windows.Threading.DispatcherTimer _scanWatch = new()
    {
        Interval = TimeSpan.FromSeconds(1.5),
    };

    public DriverUpdateView()
    {
        InitializeComponent();
        // The popup lines come from the static array, so the card and anything quoting
        // HowInstallsWork show the same text.
        HowItWorksList.ItemsSource = HowInstallsWork;

        // Keep the opener from being clicked again while the card is up.
        HowItWorksPopup.Opened += (_, _) => BtnHowItWorks.IsHitTestVisible = false;
        HowItWorksPopup.Closed += (_, _) => BtnHowItWorks.IsHitTestVisible = true;

        _scanWatch.Tick += (_, _) => ScanWatchTick();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public void OnNavigatedTo(object? arg)
    {
        // Any other navigation argument, including null, leaves an earlier pending request
        // untouched.
        if (arg is not DriverInstallRequest req) return;
        _pendingInstall = req;
        // Acted on at once only when a list is already rendered and no cache load is in flight.
        // Otherwise OnLoaded or the scan watch picks the request up later. BeginInvoke lets the
        // navigation finish before any dialog appears.
        if (IsLoaded && _renderedScan is not null && !_loadingCache)
            Dispatcher.BeginInvoke(ProcessPendingInstall);
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Loaded can be raised for a page that has already gone again, so check before
        // subscribing.
        if (!IsLoaded) return;

        // Resubscribe every visit, drop on leave: exactly one handler, attached
        // only while this view is the destination.
        MainWindow.DriverSvc.OnLog -= OnDriverLog;
        MainWindow.DriverSvc.OnLog += OnDriverLog;

        while (s_sharedLog.TryDequeue(out var queued))
            AppendRawLog(queued);
        SyncProGate();
        SyncWuPolicyNotice();
        KickWuProbe();

        if (MainWindow.DriverSvc.LastScan is null)
        {
            // A second Loaded while the cache is still loading leaves the first visit to finish
            // the work.
            if (_loadingCache) return;
            _loadingCache = true;
            try
            {
                var svc = MainWindow.DriverSvc;
                // Cache loading runs off the UI thread. Afterwards the page may have unloaded, so
                // every UI touch below is guarded by IsLoaded.
                await System.Threading.Tasks.Task.Run(() => svc.LoadCachedScan());
                if (!IsLoaded) return;

            }
            finally { _loadingCache = false; }
        }

        var result = MainWindow.DriverSvc.LastScan;
        // Re-rendering the same scan object would rebuild the rows and lose the user's ticks, so
        // it is only rendered when it differs by reference.
        if (result != null && !ReferenceEquals(result, _renderedScan)) DisplayResults(result);
        else if (result == null) RefreshActionButtons();

        // Runs before ProcessPendingInstall, so a scan running elsewhere turns on the watch and
        // the pending install waits for it.
        WatchForeignScan();
        ProcessPendingInstall();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        MainWindow.DriverSvc.OnLog -= OnDriverLog;
        HowItWorksPopup.IsOpen = false;
        // A request not acted on during this visit is dropped.
        _pendingInstall = null;
        if (_scanWatch.IsEnabled) EndForeignScanWatch();
        // Cancelling here stops our own scan or install when the user leaves. LeaveStops is what
        // warns about that beforehand.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    // ---------------------------------------------------------------- driver scans

    /// <summary>
    /// Reflects a driver scan started somewhere else: the buttons stay off and
    /// an indeterminate bar shows until it finishes.
    /// </summary>
    private void WatchForeignScan()
    {
        // Skipped while our own scan is running, while an install holds the guard, or when the
        // watch is already ticking, so only one watch runs at a time.
        if (_ownScan || OperationActive || _scanWatch.IsEnabled) return;
        if (!MainWindow.DriverSvc.IsScanning) return;

        SetButtonsEnabled(false);
        ShowProgress("A driver check is running…", indeterminate: true);
        _scanWatch.Start();
    }

    private void ScanWatchTick()
    {
        // The timer keeps ticking after unload unless stopped, so it stops itself once the page is
        // gone.
        if (!IsLoaded) { EndForeignScanWatch(); return; }
        if (MainWindow.DriverSvc.IsScanning) return;

        EndForeignScanWatch();
        // A pending install that waited for the scan is handled now, against the list that just
        // settled.
        ProcessPendingInstall();
    }

    private void EndForeignScanWatch()
    {
        _scanWatch.Stop();
        HideProgress();
        BtnScan.IsEnabled = true;

        // Shows whatever the other scan produced, unless it is the list already on screen.
        var result = MainWindow.DriverSvc.LastScan;
        if (IsLoaded && result is not null && !ReferenceEquals(result, _renderedScan))
            DisplayResults(result);
        else
            RefreshActionButtons();

        EmptyState.Visibility = _displayedDrivers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void KickWuProbe()
    {
        // Only one probe runs at a time. A click during a probe does not queue a second one.
        if (_wuProbeRunning) return;
        _wuProbeRunning = true;
        var svc = MainWindow.DriverSvc;
        try
        {
            // The service reads the Windows setting off the UI thread. Only the bool comes back to
            // be stored here.
            var canRevert = await System.Threading.Tasks.Task.Run(() => { svc.RefreshWuSearchState(); return svc.CanRevertWuDriverSearching; });
            _wuCanRevert = canRevert;
        }
        catch
        {
            // The probe simply doesn't run; the notice keeps its default and
            // the scan will tell the truth itself. Never let startup die here.
        }
        finally { _wuProbeRunning = false; }
        // The page may have unloaded while the probe ran.
        if (IsLoaded) SyncWuPolicyNotice();
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Refused while any install holds the app-wide guard, because a scan would replace the
        // list under it.
        if (OperationActive) return;   // install in progress — do not start a scan under it
        // Marks the scan as ours, so WatchForeignScan does not also treat it as foreign and
        // LeaveStops can name it.
        _ownScan = true;
        SetButtonsEnabled(false);
        ShowProgress("Listing installed drivers…", indeterminate: false);
        EmptyState.Visibility = Visibility.Collapsed;
        AppendLog("Starting driver scan...");

        // The previous source is disposed before a new one replaces it. The new one cancels itself
        // after 120 seconds.
        _cts?.Dispose();
        _cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));

        try
        {
            // Subscribed only for this call and removed in finally, so a later scan started
            // elsewhere does not drive this bar.
            MainWindow.DriverSvc.OnScanProgress += OnScanProgress;
            var result = await MainWindow.DriverSvc.ScanForUpdatesAsync(_cts.Token);
            DisplayResults(result);
        }
        catch (OperationCanceledException)
        {
            AppendLog("Scan cancelled or timed out.");
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException carries a message meant for the user, so it is logged
            // without the "Scan error" prefix.
            AppendLog(ex.Message);
        }
        catch (Exception ex)
        {
            AppendLog($"Scan error: {ex.Message}");
        }
        finally
        {
            // Every exit path, including a timeout, puts the page back into a usable state.
            _ownScan = false;
            MainWindow.DriverSvc.OnScanProgress -= OnScanProgress;
            HideProgress();
            BtnScan.IsEnabled = true;
            EmptyState.Visibility = _displayedDrivers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            SyncWuPolicyNotice();
            RefreshActionButtons();
        }
    }

    /// <summary>
    /// The service reports stages, not elapsed work: 1/3 inventory, 2/3 the
    /// Windows Update call, 3/3 done.
    /// </summary>
    private void OnScanProgress(int current, int total)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // With stages 2 of 3 the bar shows 66.7%.
            ProgressBar.Value = (double)current / total * 100;
            ProgressText.Text = current switch
            {
                1 => "Listing installed drivers…",
                2 => "Asking Windows Update — about a minute…",
                3 => "Scan complete",
                _ => "Checking…"
            };
        });
    }

    /// <summary>
    /// What a driver needs you to do, most urgent first — for sorting, badges
    /// and the summary. Everything else shares one rank at the bottom.
    /// </summary>
    internal static int AttentionRank(DriverInfo d) => d.Status switch
    {
        DriverUpdateStatus.Failed                 => 0,
        DriverUpdateStatus.UpdateAvailable        => 1,
        DriverUpdateStatus.DriverMissing          => 2,
        DriverUpdateStatus.Outdated               => 3,
        DriverUpdateStatus.VendorDriverAvailable  => 4,
        DriverUpdateStatus.DeviceProblem          => 5,
        _                                         => AttentionRankQuiet,
    };

    private void DisplayResults(DriverScanResult result)
    {
        // OrderBy is a stable sort, so drivers that share a rank keep the order the scan gave
        // them.
        _displayedDrivers = result.InstalledDrivers.OrderBy(AttentionRank).ToList();
        LastScanText.Text = UpdatesView.Ago(result.ScanTime)
            + (result.IsHydratedFromCache ? " · saved result" : "");
        // CheckComplete is a dependency property, so bindings on it update when it changes.
        CheckComplete = !result.CheckIncomplete;
        DriverCountText.Text = $"{_displayedDrivers.Count} drivers";
        DriverList.ItemsSource = _displayedDrivers;
        EmptyState.Visibility = _displayedDrivers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _renderedScan = result;
        RenderSummary();
        RefreshActionButtons();
    }

    /// <summary>
    /// Chips from the one tally <see cref="UpdatesView"/> also uses, so the two
    /// pages can never be out of step.
    /// </summary>
    private void RenderSummary()
    {
        var result = _renderedScan;
        if (result is null) return;

        // driversOwnRow is passed as false, the same tally the Updates page reads, so counts agree
        // across both pages.
        var t = UpdatesView.Tally(_displayedDrivers, driversOwnRow: false);

        SetCountRow(MissingRow, MissingText, t.Missing);
        SetCountRow(VendorRow,  VendorText,  t.Vendor);
        VendorNoun.Text = t.Vendor == 1 ? " vendor driver" : " vendor drivers";
        SetCountRow(ProblemRow, ProblemText, t.Flagged);
        SetCountRow(FailedRow,  FailedText,  t.Failed);

        string badge;
        bool attention;
        // The checks are in priority order, and only the first match sets the badge. For example,
        // 2 offered updates plus 1 failed install shows "2 updates offered".
        if (t.Update > 0)
        {
            badge = t.Update == 1 ? "1 update offered" : $"{t.Update} updates offered";
            attention = true;
        }
        else if (t.Failed > 0)
        {
            badge = t.Failed == 1 ? "1 install failed" : $"{t.Failed} installs failed";
            attention = true;
        }
        else if (result.CheckIncomplete)
        {
            badge = "Couldn't fully check";
            attention = true;
        }
        else if (t.Missing > 0)
        {
            badge = t.Missing == 1 ? "1 device needs a driver" : $"{t.Missing} devices need a driver";
            attention = true;
        }
        else
        {
            // With nothing needing action, the text tells "vendor drivers exist but no catalog
            // updates" apart from "nothing at all".
            badge = t.Vendor > 0 ? "No updates offered" : "Nothing offered";
            attention = false;
        }

        UpdateBadgeText.Text = badge;
        UpdateBadge.Style = (Style)FindResource(attention ? "DsChipWarn" : "DsChip");
        // The tooltip explains why the check was incomplete, and it is cleared when the check was
        // complete.
        UpdateBadge.ToolTip = result.CheckIncomplete ? result.CheckIncompleteReason : null;
    }

    private static void SetCountRow(FrameworkElement row, System.Windows.Documents.Run text, int count)
    {
        row.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Formatted in the current culture to match the surrounding UI text.
        text.Text = count.ToString(System.Globalization.CultureInfo.CurrentCulture);
    }

    private void RefreshActionButtons()
    {
        // IsCountableUpdate decides the bulk actions. Vendor rows only enable the per-selection
        // buttons.
        bool anyUpdateAvailable = _displayedDrivers.Any(d => d.IsCountableUpdate);
        // Selecting a vendor driver is a deliberate act, so the Install button
        // enables for one. Select-all, Select-gaming and Install-all stay on
        // IsCountableUpdate.
        bool anySelectable = anyUpdateAvailable
            || _displayedDrivers.Any(d => d.Status == DriverUpdateStatus.VendorDriverAvailable);
        // Before any list is rendered, the service's last scan decides the button wording. With
        // neither present, the wording is the plain one.
        bool cached = _renderedScan?.IsHydratedFromCache ?? MainWindow.DriverSvc.LastScan?.IsHydratedFromCache ?? false;

        BtnInstall.IsEnabled = anySelectable;
        BtnInstallAll.IsEnabled = anyUpdateAvailable;
        BtnSelectAll.IsEnabled = anyUpdateAvailable;
        BtnDeselectAll.IsEnabled = anySelectable;
        BtnSelectGaming.IsEnabled = anyUpdateAvailable;
        // A cached list has to be confirmed with Windows Update before installing, and the button
        // wording says so.
        BtnInstall.Content = cached && anySelectable ? "Re-check & install selected" : "Install selected";
        BtnInstallAll.Content = cached && anySelectable ? "Re-check & install all" : "Install all updates";
        BtnInstall.ToolTip = cached
            ? "Confirms these drivers with Windows Update, then installs the ones you selected. A restore point is attempted first."
            : "Installs the drivers you selected. A restore point is attempted first.";
        BtnInstallAll.ToolTip = BtnInstall.ToolTip;
    }

    /// <summary>Driver installation is a Pro feature — nobody should discover
    /// the lock by clicking and getting an error.</summary>
    private void SyncProGate()
        => InstallProTag.Visibility = MainWindow.LicMgr?.License?.IsPro == true
            ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Shows the Windows Update driver-search notice, and its buttons, only
    /// when there is something to say.
    /// </summary>
    private void SyncWuPolicyNotice()
    {
        var svc = MainWindow.DriverSvc;
        var notice = WuSearchNotice(svc, _wuCanRevert);
        WuBlockedNotice.Visibility = notice is null ? Visibility.Collapsed : Visibility.Visible;
        if (notice is null) return;
        WuBlockedText.Text = notice;
        WuBlockedText.ToolTip = notice;
        // Offered only when the search is off and Group Policy does not enforce it, so a managed
        // setting is never overwritten from here.
        BtnEnableWuSearch.Visibility =
            !svc.WuDriverSearchBlockedByPolicy && svc.WuDriverSearchDisabled
                ? Visibility.Visible : Visibility.Collapsed;
        BtnRevertWuSearch.Visibility = _wuCanRevert ? Visibility.Visible : Visibility.Collapsed;
    }

    private void EnableWuSearch_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        EnableWuSearchWithConsent();
        // Re-probes afterwards so the notice and the revert button reflect what actually happened,
        // whatever the user answered.
        KickWuProbe();
    }

    private void RevertWuSearch_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        RevertWuSearchAndReport();
        KickWuProbe();
    }

    /// <summary>The words the Updates page shows, stated once.</summary>
    internal static string? WuSearchNotice(DriverService svc, bool canRevert)
    {
        // The checks are in priority order. A policy block outranks a locally disabled switch, and
        // the revert offer shows only when neither applies.
        if (svc.WuDriverSearchBlockedByPolicy)
            return "This PC is managed, and Group Policy tells Windows not to deliver drivers "
                 + "through Windows Update. Driver results here will be incomplete, and we won't "
                 + "override an administrator's setting. Your IT administrator can change it.";
        if (svc.WuDriverSearchDisabled)
            return "Windows Update driver search is turned off on this PC, so driver results "
                 + "will be incomplete. Older versions of this app could turn it off during a "
                 + "scan — that was our bug and this version has stopped doing it. If you "
                 + "didn't turn it off yourself, that's most likely what happened.";
        return canRevert
            ? "Windows Update driver searching is on because you turned it on here. You can put "
              + "your previous setting back at any time."
            : null;
    }

    /// <summary>
    /// The Updates page's button: show the consent, write nothing without a
    /// yes. Returns whether the switch was turned on.
    /// </summary>
    internal static bool EnableWuSearchWithConsent()
    {
        var answer = System.Windows.MessageBox.Show(
            "Let Windows Update supply drivers for this PC?\n\n"
            + "This sets “Device installation settings” to check Windows Update, the same "
            + "switch you'd find in System Properties. We save what it was first, so you can "
            + "undo it from the Updates page.\n\n"
            + "If your PC maker or IT set this deliberately, leave it alone.",
            "Windows Update driver search",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        // Anything but Yes, including closing the dialog, writes nothing.
        if (answer != System.Windows.MessageBoxResult.Yes) return false;

        var (ok, detail) = MainWindow.DriverSvc.EnableWuDriverSearching();
        System.Windows.MessageBox.Show(detail,
            ok ? "Windows Update" : "Couldn't change that",
            System.Windows.MessageBoxButton.OK,
            ok ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
        return ok;
    }

    internal static bool RevertWuSearchAndReport()
    {
        var (ok, detail) = MainWindow.DriverSvc.RevertWuDriverSearching();
        System.Windows.MessageBox.Show(detail,
            ok ? "Restored" : "Couldn't restore",
            System.Windows.MessageBoxButton.OK,
            ok ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
        return ok;
    }

    /// <summary>
    /// Turns automatic driver installation on or off. Returns the switch as it
    /// now stands, so the caller can put the box back where the user's choice
    /// actually is.
    ///
    /// Turning it ON enables the driver check too: the two cannot be separated.
    /// </summary>
    internal static bool TrySetAutoInstall(bool enable)
    {
        var svc = MainWindow.DriverSvc;

        // The licence is checked only when turning the switch on. Turning it off is always
        // allowed.
        if (enable && MainWindow.LicMgr?.License?.IsPro != true)
        {
            System.Windows.MessageBox.Show(
                "Automatic driver installation is a Pro feature. Activate your license first.",
                "Pro Required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            // Returns the unchanged state, so a checkbox bound to it snaps back.
            return svc.AutoUpdateEnabled;
        }

        // Consent is asked whenever either switch would change. Automatic install depends on the
        // check, so both are turned on together after a single yes.
        if (enable && (!svc.AutoUpdateEnabled || !svc.AutoCheckEnabled))
        {
            var answer = System.Windows.MessageBox.Show(
                DriverAutoInstallConsentText(svc.AutoUpdateScope),
                "Automatic driver updates",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            if (answer != System.Windows.MessageBoxResult.Yes)
                return svc.AutoUpdateEnabled;

            if (!svc.AutoCheckEnabled) svc.AutoCheckEnabled = true;
            svc.AutoUpdateEnabled = true;
            svc.SaveSettings();
            return true;
        }

        // Saves only on a real change. Turning off, or turning on when both switches are already
        // on, lands here without a dialog.
        if (svc.AutoUpdateEnabled != enable)
        {
            svc.AutoUpdateEnabled = enable;
            svc.SaveSettings();
        }
        return svc.AutoUpdateEnabled;
    }

    internal static string DriverAutoInstallConsentText(TelneVia.Services.DriverService.DriverAutoScope scope) =>
        "Install driver updates automatically?\n\n"
        + "We'll install them only while you're away from the PC, not on battery, and never "
        + "during or just after a game. A restore point is attempted first, every install is "
        + "checked by re-reading the version afterwards (one that didn't change is reported "
        + "as unconfirmed), and you'll get a notification whenever anything changes.\n\n"
        + (scope == TelneVia.Services.DriverService.DriverAutoScope.AllSafe
            ? "Covers: All drivers Windows Update can install safely.\n\n"
            : "Covers: Graphics, network and USB drivers. You can widen this on the Updates page.\n\n")
        + "Never installed automatically: firmware and BIOS updates, storage controllers, "
        + "NVIDIA graphics drivers, vendor drivers that would replace a Windows generic "
        + "driver, and anything Windows Update only offers as a manual download.\n\n"
        + "You can turn this off at any time.";

    /// <summary>
    /// Turns overnight driver checking on or off. Returns whether the licence
    /// allowed the change. Also clears installation when checking stops, so the
    /// two switches can never be left disagreeing.
    /// </summary>
    internal static bool SetAutoCheck(bool enable)
    {
        // Without Pro, nothing changes and false tells the caller to revert its control.
        if (MainWindow.LicMgr?.License?.IsPro != true) return false;
        var svc = MainWindow.DriverSvc;
        var wasOn = svc.AutoCheckEnabled;
        svc.AutoCheckEnabled = enable;
        // Auto-install is cleared when checking stops, and also when checking turns on from off.
        // Installation therefore always needs its own consent through TrySetAutoInstall.
        if (!enable || !wasOn) svc.AutoUpdateEnabled = false;
        svc.SaveSettings();
        return true;
    }

    internal static void SetAutoScope(TelneVia.Services.DriverService.DriverAutoScope scope)
    {
        var svc = MainWindow.DriverSvc;
        // Setting the same scope again is a no-op and saves nothing.
        if (svc.AutoUpdateScope == scope) return;
        svc.AutoUpdateScope = scope;
        svc.SaveSettings();
    }

    /// <summary>
    /// Opens a manufacturer's page in the default browser. Refuses anything
    /// that is not https, so a link button can never open an executable path.
    /// Returns whether it opened.
    /// </summary>
    internal static bool OpenManufacturerPage(string? url)
    {
        if (string.IsNullOrEmpty(url)
            || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            // In .NET 8, UseShellExecute defaults to false, and without it a URL cannot be handed
            // to the default browser.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Acts on an install request passed in by navigation: selects the named
    /// driver and installs it. The matching happens when results exist — at
    /// once, or after a running scan or cache load settles. The Pro gate applies
    /// as always, and an already-running operation is reported rather than raced.
    /// </summary>
    private async void ProcessPendingInstall()
    {
        var req = _pendingInstall;
        // The request stays pending while the page is unloaded. OnUnloaded clears it anyway.
        if (req is null || !IsLoaded) return;
        // A whole-list scan already in flight means _renderedScan can be rows
        // that are about to be replaced — acting on them could install a
        // driver on the strength of a list nobody sees. Wait for whichever
        // list settles and handle it then.
        if (_scanWatch.IsEnabled || _loadingCache) return;

        // Cleared before any dialog, so a single request is acted on at most once even if this
        // runs again.
        _pendingInstall = null;
        if (OperationActive)
        {
            System.Windows.MessageBox.Show(
                "A driver install is already running. Try again once it finishes.",
                "Driver install", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        // With a DeviceId, only DeviceId equality counts. Without one, only rows that also lack an
        // id are matched by name, so a named row can never take over a row that has an id.
        var target = _displayedDrivers.FirstOrDefault(d =>
            !string.IsNullOrEmpty(req.DeviceId)
                ? string.Equals(d.DeviceId, req.DeviceId, StringComparison.OrdinalIgnoreCase)
                : string.IsNullOrEmpty(d.DeviceId)
                  && string.Equals(d.DeviceName, req.DeviceName, StringComparison.OrdinalIgnoreCase));
        // A row still present but with nothing to install is treated as gone.
        if (target is null || (!target.IsCountableUpdate
            && target.Status != DriverUpdateStatus.VendorDriverAvailable))
        {
            System.Windows.MessageBox.Show(
                "That driver is no longer in the list. Check again to refresh it.",
                "Driver not found", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        // Selects the target and clears every other row, so the install acts on this one driver
        // alone.
        foreach (var d in _displayedDrivers) d.IsSelected = ReferenceEquals(d, target);
        DriverList.ScrollIntoView(target);
        await InstallSelectedAsync();
    }

    /// <summary>
    /// Confirms the current catalog entries for the selected drivers before an
    /// install. Leaves everything untouched when nothing was selected.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ReArmSelectionAsync()
    {
        var selected = _displayedDrivers
            .Where(d => d.IsSelected && (d.IsCountableUpdate || d.Status == DriverUpdateStatus.VendorDriverAvailable))
            .ToList();
        // Returns true with no selection, letting the caller's own "nothing selected" message
        // explain.
        if (selected.Count == 0) return true;

        // A fresh scan's entries are already confirmed — only a cached list
        // needs the round trip.
        if (MainWindow.DriverSvc.LastScan?.IsHydratedFromCache != true
            && selected.All(d => d.WuUpdateObject != null || d.IsBrowseOnly || d.IsNvidiaDirectUpdate))
            return true;

        SetButtonsEnabled(false);
        ShowProgress("Re-checking these drivers with Windows Update…", indeterminate: true);
        // The keys are captured before DisplayResults rebuilds the rows, because the new row
        // objects would otherwise lose their ticks.
        var wantedIds = selected.Select(d => d.DeviceId)
                                .Where(id => !string.IsNullOrEmpty(id))
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var wantedNames = selected.Where(d => string.IsNullOrEmpty(d.DeviceId))
                                  .Select(d => d.DeviceName)
                                  .Where(n => !string.IsNullOrEmpty(n))
                                  .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The re-check cancels itself after three minutes. A timeout is reported as "nothing
        // changed".
        var rearmCts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        try
        {
            DriverService.ReArmResult outcome;
            try
            {
                outcome = await MainWindow.DriverSvc.EnsureInstallableAsync(selected, ct: rearmCts.Token);
            }
            catch (OperationCanceledException)
            {
                System.Windows.MessageBox.Show(
                    "Windows Update didn't answer in time, so we couldn't confirm these drivers. Nothing has been changed on your PC.",
                    "Couldn't confirm these drivers", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return false;
            }
            finally
            {
                // Runs before any dialog below, so the bar is gone whatever the outcome.
                HideProgress();
                BtnScan.IsEnabled = true;
                RefreshActionButtons();
            }

            // Carry the new objects into the rows the user selected (matched by
            // DeviceId, or by name where there is none).
            var fresh = MainWindow.DriverSvc.LastScan;
            if (fresh is not null)
            {
                // The service may have replaced LastScan during the re-check. The new rows are
                // rendered and the earlier ticks restored by DeviceId or name.
                DisplayResults(fresh);
                foreach (var d in _displayedDrivers)
                    d.IsSelected = !string.IsNullOrEmpty(d.DeviceId)
                        ? wantedIds.Contains(d.DeviceId)
                        : wantedNames.Contains(d.DeviceName);
                // Setting IsSelected does not refresh the rows on its own, so the list is
                // refreshed here.
                DriverList.Items.Refresh();
            }

            // A no-update cycle re-arms nothing and the list is unchanged — say
            // so, or the caller walks straight into a "selected driver(s)" toast
            // about drivers the user didn't pick.
            if (!outcome.Ok)
            {
                System.Windows.MessageBox.Show(
                    outcome.FailureReason + "\n\nNothing has been changed on your PC.",
                    "Couldn't confirm these drivers", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return false;
            }
            // Neither installable now nor by another route, so there is nothing to run.
            if (outcome.Ready.Count == 0 && outcome.NeedsOtherRoute.Count == 0)
            {
                // Nothing Windows Update can install. If that's because they
                // come from the manufacturer, point there instead.
                if (selected.Any(d => d.IsNvidiaDirectUpdate || d.IsBrowseOnly
                                   || d.Status == DriverUpdateStatus.Outdated))
                {
                    System.Windows.MessageBox.Show(
                        "These have to come from the manufacturer — Windows Update can't install them. Use the Download button on the row to get them from the vendor's own site.",
                        "Manual download needed",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show(
                        outcome.NoLongerOffered.Count == 1
                            ? "Windows Update no longer offers an update for that device. It may already be up to date."
                            : $"Windows Update no longer offers updates for those {outcome.NoLongerOffered.Count} devices. " +
                              "They may already be up to date.",
                        "Nothing left to install",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
                return false;
            }
            // A partial loss is logged and the rest go ahead.
            if (outcome.NoLongerOffered.Count > 0)
                AppendLog($"{outcome.NoLongerOffered.Count} selected driver(s) are no longer offered by Windows Update — skipping those.");
            return true;
        }
        finally
        {
            rearmCts.Dispose();
        }
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        await InstallSelectedAsync();
    }

    private async System.Threading.Tasks.Task InstallSelectedAsync()
    {
        // Quick refusal without a dialog. The real exclusion is TryBeginOperation below.
        if (OperationActive) return;   // an install is already in progress
        if (MainWindow.LicMgr?.License?.IsPro != true)
        {
            System.Windows.MessageBox.Show("Driver installation is a Pro feature. Activate your license first.",
                "Pro Required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // Must refuse before claiming the guard, because WatchForeignScan declines to start while
        // the guard is held.
        if (RefuseWhileScanning()) return;
        // Claimed after every pre-flight refusal above, released by the finally
        // of the operation it guards.
        if (!TryBeginOperation()) return;
        try
        {

        // The re-check may replace _displayedDrivers, so the work lists are built from the rows as
        // they stand after it.
        if (!await ReArmSelectionAsync()) return;

        // Vendor drivers install through their update object exactly like a
        // catalog match — gate and work list keyed together.
        var wuDrivers = _displayedDrivers
            .Where(d => d.IsSelected
                && (d.Status == DriverUpdateStatus.UpdateAvailable
                    || d.Status == DriverUpdateStatus.VendorDriverAvailable)
                && d.WuUpdateObject != null && !d.IsNvidiaDirectUpdate)
            .ToList();

        var browseOnlyDrivers = _displayedDrivers
            .Where(d => d.IsSelected && d.Status == DriverUpdateStatus.Outdated
                && d.IsBrowseOnly
                && (d.HardwareIds.Length > 0 || !string.IsNullOrEmpty(d.WuDriverHardwareId)))
            .ToList();

        var total = wuDrivers.Count + browseOnlyDrivers.Count;
        // Outdated rows with neither a catalog route nor an update object can only be fetched by
        // hand.
        var manufacturerOnly = _displayedDrivers
            .Where(d => d.IsSelected && d.Status == DriverUpdateStatus.Outdated
                && !d.IsBrowseOnly && d.WuUpdateObject == null)
            .ToList();

        if (total == 0 && manufacturerOnly.Count > 0)
        {
            System.Windows.MessageBox.Show(
                $"{manufacturerOnly.Count} selected driver(s) have to come from the manufacturer.\n\n" +
                "Use the Download link on each row to visit the manufacturer's website.",
                "Manual Download Required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        if (total == 0)
        {
            System.Windows.MessageBox.Show(
                "Nothing is selected that we can install. Tick a driver marked “Update available”, or use " +
                "the Download link on a row that has to come from the manufacturer.",
                "Nothing selected", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        var chosen = wuDrivers.Concat(browseOnlyDrivers).ToList();
        int vendorCount = chosen.Count(d => d.Status == DriverUpdateStatus.VendorDriverAvailable);

        // A vendor-only install is a different promise from a catalog refresh:
        // it swaps a working Windows driver for the manufacturer's own, and the
        // two version numbers are not comparable. Say that before it happens.
        var confirmText = vendorCount == chosen.Count
            ? VendorOnlyConfirm(chosen)
            : $"Install {chosen.Count - vendorCount} driver update(s)" +
              (vendorCount > 0 ? $" and {vendorCount} vendor driver(s)?" : "?") +
              (browseOnlyDrivers.Count > 0
                  ? $"\n({browseOnlyDrivers.Count} will be downloaded from Microsoft Update Catalog)"
                  : "");

        var result = System.Windows.MessageBox.Show(
            confirmText +
            "\n\nWe'll try to create a system restore point first (Windows doesn't always allow one).\n" +
            "Your PC may need to restart after installation.",
            "Confirm Driver Install", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

        if (result != System.Windows.MessageBoxResult.Yes) return;

        // The guard stays held until the install finishes, because EndOperation is in the
        // enclosing finally.
        await RunInstallAsync(wuDrivers, browseOnlyDrivers, "Install complete");
        }
        finally { EndOperation(); }
    }

    /// <summary>
    /// The install paths must not run against a list that is about to be
    /// replaced underneath them. Explains the wait and hands off to the watch.
    /// </summary>
    private bool RefuseWhileScanning()
    {
        // Returns false when nothing is scanning. Otherwise the user is told, and the watch
        // re-enables the buttons once the scan ends.
        if (!MainWindow.DriverSvc.IsScanning) return false;
        System.Windows.MessageBox.Show(
            "A driver check is running. Wait for it to finish, then install.",
            "Driver check running", System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
        WatchForeignScan();
        return true;
    }

    /// <summary>What an install of vendor-only drivers is about to do.</summary>
    internal static string VendorOnlyConfirm(System.Collections.Generic.IReadOnlyList<DriverInfo> chosen)
    {
        if (chosen.Count == 1)
        {
            var d = chosen[0];
            // Falls back to "the vendor" when the offer names no provider.
            return $"Install {d.OfferedProviderName ?? "the vendor"}'s driver for {d.DeviceName}?" +
                   "\n\nIt replaces the Windows generic driver. Their versions aren't comparable, so we can't say it's newer.";
        }
        return $"Install the vendor's own driver for {chosen.Count} devices?" +
               "\n\nEach replaces a Windows generic driver. Their versions aren't comparable, so we can't say any of them is newer.";
    }

    private async System.Threading.Tasks.Task RunInstallAsync(
        List<DriverInfo> wuDrivers, List<DriverInfo> browseOnlyDrivers, string title)
    {
        SetButtonsEnabled(false);
        ShowProgress("Preparing…", indeterminate: false);

        _cts?.Dispose();
        // The whole install cancels itself after 20 minutes.
        _cts = new CancellationTokenSource(TimeSpan.FromMinutes(20));

        // Set before anything starts so LeaveStops names the install. It is cleared in finally on
        // every path.
        _installing = true;
        // Progress was created on the UI thread, so its callback runs there and can touch controls
        // directly.
        var progress = new Progress<(string status, int percentComplete)>(p =>
        {
            ProgressText.Text = p.status;
            ProgressBar.Value = p.percentComplete;
        });

        try
        {
            int totalSucceeded = 0, totalFailed = 0;
            bool rebootRequired = false;

            // Attempt one restore point before anything is written. System
            // Restore is often disabled on OEM machines — treat failure as
            // informational and continue, do not block installation.
            bool restoreOk = await System.Threading.Tasks.Task.Run(()
                => SystemRestoreHelper.TryCreateOncePerSession("BRUTAL — before driver install"));
            if (!restoreOk)
            {
                AppendLog("⚠ Could not create a system restore point (System Restore may be off). " +
                          "Continuing — driver installs are still individually reversible from Device Manager.");
            }

            if (wuDrivers.Count > 0)
            {
                var (succeeded, failed, rebootReq) = await MainWindow.DriverSvc.InstallUpdatesAsync(
                    wuDrivers, progress, _cts.Token, skipRestorePoint: false);
                totalSucceeded += succeeded;
                totalFailed    += failed;
                rebootRequired |= rebootReq;
            }

            if (browseOnlyDrivers.Count > 0)
            {
                AppendLog($"Installing {browseOnlyDrivers.Count} driver(s) from Microsoft Update Catalog...");
                Action<string> catalogLog = s => Dispatcher.BeginInvoke(() => AppendLog(s));
                // The handler is removed in finally, so a later catalog run does not log into a
                // page that has gone.
                MainWindow.CatalogSvc.OnLog += catalogLog;
                try
                {
                    var (bsucceeded, bfailed) = await MainWindow.CatalogSvc.InstallBrowseOnlyDriversAsync(browseOnlyDrivers, progress, _cts.Token);
                    totalSucceeded += bsucceeded;
                    totalFailed    += bfailed;
                    if (bsucceeded > 0) rebootRequired = true;           // a catalog install always asks for a restart
                }
                finally { MainWindow.CatalogSvc.OnLog -= catalogLog; }
            }

            // The service may have changed row state while installing, and the list is redrawn to
            // show it.
            DriverList.Items.Refresh();

            /*
             * "Succeeded" here means the installer said ok=true — which is not the
             * same as proving a driver landed on this device. A device whose
             * version is unchanged afterwards is reported, not counted as
             * a success.
             */
            var unverified   = MainWindow.DriverSvc.LastUnverifiedCount;
            // Read only when the catalog path ran this time, so a stale count from an earlier run
            // is not reported.
            var notInCatalog = browseOnlyDrivers.Count > 0 ? MainWindow.CatalogSvc.LastCouldNotSearchCount : 0;
            var summary = $"Installed: {totalSucceeded} succeeded, {totalFailed} failed.";
            if (notInCatalog > 0)
                summary += $"\n\n{notInCatalog} weren't in the Microsoft Update Catalog, so we couldn't " +
                           "fetch them. That isn't an install failure — use the Download link on those rows to get them from the manufacturer.";
            if (unverified > 0)
                summary += $"\n\n{unverified} more reported success, but the driver version Windows " +
                           "reports afterwards did not change — so we can't confirm those actually installed. They're still listed as available.";
            if (!restoreOk)
                summary += "\n\nNo restore point was created (System Restore may be off). Each driver can still be rolled back from Device Manager.";
            if (rebootRequired)
                summary += "\n\nA system restart is required to complete the installation.";

            System.Windows.MessageBox.Show(summary, title,
                System.Windows.MessageBoxButton.OK,
                rebootRequired
                    ? System.Windows.MessageBoxImage.Warning
                    : System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The error text is passed through SanitizeError before it is logged or shown.
            AppendLog($"Install error: {TelneVia.Services.SecurityHelper.SanitizeError(ex)}");
            System.Windows.MessageBox.Show(
                $"Installation failed: {TelneVia.Services.SecurityHelper.SanitizeError(ex)}",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            _installing = false;
            HideProgress();
            // Scan is always allowed again; the rest follow the list.
            BtnScan.IsEnabled = true;
            // The tally and buttons are recomputed from the rows as the install left them.
            RenderSummary();
            RefreshActionButtons();
        }
    }

    private async void InstallAll_Click(object sender, RoutedEventArgs e)
    {
        // Quick refusal only. The real exclusion is TryBeginOperation below.
        if (!IsLoaded || OperationActive) return;
        if (MainWindow.LicMgr?.License?.IsPro != true)
        {
            System.Windows.MessageBox.Show("Install All is a Pro feature. Activate your license first.",
                "Pro Required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        if (RefuseWhileScanning()) return;
        // See InstallSelectedAsync: claim after the pre-flight refusals and
        // release in the finally of the operation the flag guards.
        if (!TryBeginOperation()) return;
        try
        {

        // Ticks exactly the countable updates before the re-check, so the re-check confirms those
        // and nothing else.
        foreach (var d in _displayedDrivers)
            d.IsSelected = d.IsCountableUpdate;
        DriverList.Items.Refresh();

        if (!await ReArmSelectionAsync()) return;

        // Same split as Install: Windows Update needs a live update object; the
        // catalog path covers anything exposing hardware ids.
        var wuDrivers = _displayedDrivers
            .Where(d => d.Status == DriverUpdateStatus.UpdateAvailable
                && d.WuUpdateObject != null && !d.IsNvidiaDirectUpdate)
            .ToList();

        var browseOnlyDrivers = _displayedDrivers
            .Where(d => d.Status == DriverUpdateStatus.Outdated
                && d.IsBrowseOnly
                && (d.HardwareIds.Length > 0 || !string.IsNullOrEmpty(d.WuDriverHardwareId)))
            .ToList();

        var total = wuDrivers.Count + browseOnlyDrivers.Count;
        var manufacturerOnly = _displayedDrivers
            .Where(d => d.Status == DriverUpdateStatus.Outdated
                && !d.IsBrowseOnly && d.WuUpdateObject == null)
            .ToList();

        if (total == 0)
        {
            var message = "No installable driver updates found.";
            if (manufacturerOnly.Count > 0)
                message += $"\n\n{manufacturerOnly.Count} driver(s) have to come from the manufacturer. " +
                           "Use the Download link on those rows.";
            System.Windows.MessageBox.Show(message, "No Updates",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // The gaming count covers only the Windows Update list, not catalog rows.
        int gamingCount = wuDrivers.Count(d => d.IsGamingRelevant);
        var detail = browseOnlyDrivers.Count > 0 ? $"\n({browseOnlyDrivers.Count} will be downloaded from Microsoft Update Catalog)" : "";

        var result = System.Windows.MessageBox.Show(
            $"Install {total} available driver update(s) now?\n" +
            (gamingCount > 0 ? $"({gamingCount} are gaming-relevant: GPU, Network, USB)\n" : "") +
            detail +
            "\n\nWe'll try to create a system restore point first (Windows doesn't always allow one).\n" +
            "Your PC may need to restart after installation.\n\nProceed?",
            "Install Driver Updates", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

        if (result != System.Windows.MessageBoxResult.Yes) return;

        // Mark all WU drivers as selected for installation
        foreach (var d in wuDrivers)
            d.IsSelected = true;
        DriverList.Items.Refresh();

        await RunInstallAsync(wuDrivers, browseOnlyDrivers, "Install All complete");
        }
        finally { EndOperation(); }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Adds to the existing ticks rather than replacing them. Rows that are not countable
        // updates are left as they are.
        foreach (var d in _displayedDrivers)
            if (d.IsCountableUpdate) d.IsSelected = true;
    }

    private void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        foreach (var d in _displayedDrivers)
            d.IsSelected = false;
    }

    private void SelectGaming_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        int gamingCount = 0;
        // All ticks are cleared first, so the result is exactly the gaming rows.
        foreach (var d in _displayedDrivers)
            d.IsSelected = false;

        foreach (var d in _displayedDrivers)
        {
            // Outdated rows are included here even though Select all and Install all only take
            // countable updates.
            if ((d.Status == DriverUpdateStatus.UpdateAvailable || d.Status == DriverUpdateStatus.Outdated) && d.IsGamingRelevant)
            {
                d.IsSelected = true;
                gamingCount++;
            }
        }

        if (gamingCount == 0)
            System.Windows.MessageBox.Show(
                "No gaming-relevant driver updates found.",
                "Select Gaming Drivers", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    private void ManufacturerDownload_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        if (sender is System.Windows.Controls.Button btn && btn.Tag is string url && !string.IsNullOrEmpty(url))
        {
            // Checked here as well, so a rejected link is logged under its own message.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                AppendLog($"Blocked non-HTTPS URL: {url}");
                return;
            }
            AppendLog(OpenManufacturerPage(url)
                ? $"Opened manufacturer download page: {url}"
                : $"Could not open URL: {url}");
        }
    }

    private void HowItWorks_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        HowItWorksPopup.IsOpen = true;
    }

    // "How installs work" — the popup's lines, as data rather than XAML, so
    // the card and anything that quotes it can't drift apart.
    private static readonly string[] HowInstallsWork =
    {
        "We keep no driver database of our own. Windows Update says what your hardware has available.",
        "Installs go through Windows Update, or the Microsoft Update Catalog (installed with pnputil) when Windows Update only offers a manual download.",
        "A restore point is attempted first. System Restore is off on many PCs, so it isn't always possible.",
        "A Windows Update install is checked by re-reading the version afterwards; one whose version didn't change is reported as unconfirmed. A catalog install is reported on pnputil's result, which is not the same proof.",
        "A vendor driver for a device on a Windows generic one is listed, but never called newer: the two version numbers aren't on the same scale.",
        "GeForce cards are checked against NVIDIA's own service and only reported. Install those from NVIDIA's app or nvidia.com.",
        "Firmware, BIOS and storage-controller updates are never installed automatically, whatever your settings say.",
        "Scanning doesn't change your Windows Update settings. It does register the Microsoft Update catalogue for the search itself, which is how optional driver updates become visible.",
        "A restart may be needed after a graphics or network driver update."
    };

    private void Details_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Toggles the panel. When it opens, the log scrolls to the newest line.
        bool showing = DetailsPanel.Visibility != Visibility.Visible;
        DetailsPanel.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;
        BtnDetails.Content = showing ? "Hide details" : "Details";
        if (showing) LogScroller.ScrollToEnd();
    }

    // ---------------------------------------------------------------- progress

    private void ShowProgress(string text, bool indeterminate)
    {
        ProgressText.Text = text;
        ProgressBar.IsIndeterminate = indeterminate;
        // A determinate bar restarts at 0. An indeterminate one keeps its value, which is hidden
        // anyway.
        if (!indeterminate) ProgressBar.Value = 0;
        ProgressPanel.Visibility = Visibility.Visible;
    }

    private void HideProgress()
    {
        ProgressPanel.Visibility = Visibility.Collapsed;
        // Cleared so the next ShowProgress starts from a known state.
        ProgressBar.IsIndeterminate = false;
    }

    /// <summary>
    /// Turns everything off together. Turning back on is left to RefreshActionButtons, which
    /// enables only what the list allows.
    /// </summary>
    private void SetButtonsEnabled(bool enabled)
    {
        BtnScan.IsEnabled = enabled;
        BtnInstall.IsEnabled = enabled;
        BtnInstallAll.IsEnabled = enabled;
        BtnSelectAll.IsEnabled = enabled;
        BtnDeselectAll.IsEnabled = enabled;
        BtnSelectGaming.IsEnabled = enabled;
    }

    /// <summary>
    /// Log lines arrive on worker threads and can land after the page has
    /// unloaded; only a loaded page appends them.
    /// </summary>
    private void OnDriverLog(string msg)
    {
        // The IsLoaded check runs on the UI thread, when the line is actually appended, not when
        // it arrived.
        Dispatcher.BeginInvoke(() => { if (IsLoaded) AppendLog(msg); });
    }

    private void AppendLog(string msg)
        => AppendRawLog($"[{DateTime.Now:HH:mm:ss}] {msg}");

    private void AppendRawLog(string line)
    {
        LogText.Text += line + "\n";
        // Past 8000 characters only the last 6000 are kept. For example, 8100 characters trim to
        // characters 2100 through 8099, which can start mid-line.
        if (LogText.Text.Length > 8000)
            LogText.Text = LogText.Text[^6000..];
        LogScroller.ScrollToEnd();
    }
}
