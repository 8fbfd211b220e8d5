using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>
/// The Updates page: app updates (winget) and driver updates (Windows Update) together, each with
/// a link to its full page. Installs go through the paths those pages use, so the one-run guard
/// and the consent for apps, and the re-check, restore point and Pro gate for drivers, hold here too.
/// </summary>
public partial class UpdatesView : UserControl, INavigationTarget
{
    private bool _appBusy;
    private bool _driverBusy;
    // The outcome of this page's last action, shown under its list until the next one.
    private string _appNote = "";
    private string _driverNote = "";

    public UpdatesView()
    {
        InitializeComponent();
        ScopeGaming.Content = DriverUpdateView.GamingScopeText;
        ScopeAllSafe.Content = DriverUpdateView.AllSafeScopeText;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>INavigationTarget. A "drivers" argument (Home's driver row) brings the driver card into view.</summary>
    public void OnNavigatedTo(object? arg)
    {
        if (arg is "drivers")
            Dispatcher.BeginInvoke(() => DriversCard.BringIntoView(), DispatcherPriority.Loaded);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // One subscription per visit: a run started on the Apps page redraws this page too.
        AppUpdateView.RunChanged -= OnRunChanged;
        AppUpdateView.RunChanged += OnRunChanged;
        // The last saved scans show before any new check, as on the Apps and Drivers pages.
        var apps = MainWindow.AppUpdateSvc;
        var drivers = MainWindow.DriverSvc;
        if (apps.Apps.Count == 0 || drivers.LastScan is null)
        {
            try
            {
                await Task.Run(() =>
                {
                    if (apps.Apps.Count == 0) apps.LoadCachedScan();
                    if (drivers.LastScan is null) drivers.LoadCachedScan();
                });
            }
            catch { }
            if (!IsLoaded) return;
        }
        RenderApps();
        RenderDrivers();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => AppUpdateView.RunChanged -= OnRunChanged;

    /// <summary>RunChanged may come from any thread.</summary>
    private void OnRunChanged() => Dispatcher.BeginInvoke(() => { if (IsLoaded) RenderApps(); });

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (IsLoaded && sender is FrameworkElement { Tag: string nav })
            MainWindow.Instance?.NavigateTo(nav);
    }

    // ----- apps

    private void RenderApps()
    {
        var svc = MainWindow.AppUpdateSvc;
        var outstanding = svc.Apps.Where(AppUpdateService.IsOutstanding).ToList();
        int vendor = svc.Apps.Count(AppUpdateService.IsVendorOnly);
        // The same words the Apps page uses for the scan status.
        AppBadgeText.Text =
            svc.ScanStatus == AppScanStatus.CheckFailed       ? "Couldn't check" :
            svc.ScanStatus == AppScanStatus.WingetUnavailable ? "Check unavailable" :
            svc.ScanStatus == AppScanStatus.NotRun            ? "Not checked yet" :
            outstanding.Count > 0 ? (outstanding.Count == 1 ? "1 to update" : $"{outstanding.Count} to update") :
            vendor > 0 ? $"{vendor} to update from the vendor" : "No updates found";
        bool warn = svc.ScanStatus is AppScanStatus.CheckFailed or AppScanStatus.WingetUnavailable
                    || (svc.ScanStatus == AppScanStatus.Completed && (outstanding.Count > 0 || vendor > 0));
        AppBadge.Style = (Style)FindResource(warn ? "DsChipWarn" : "DsChip");
        AppAgeText.Text = svc.LastScanTime is { } scanned ? "Checked " + Ago(scanned) : "Never checked";
        WingetHint.Visibility = AppUpdateService.WingetStatus == WingetState.Missing ? Visibility.Visible : Visibility.Collapsed;
        AppList.ItemsSource = outstanding;

        // A run owned by the Apps page counts as busy here too, and is shown as that run.
        bool running = _appBusy || AppUpdateView.ManualRunActive;
        ShowNote(AppNoteText, AppUpdateView.ManualRunActive ? AppUpdateView.RunProgress ?? "Updating apps…"
                              : _appBusy ? "Checking apps…" : _appNote);
        BtnScanApps.IsEnabled = !running;
        BtnUpdateApps.IsEnabled = !running && svc.Apps.Any(a => a.CanUpdate);
    }

    private async void ScanApps_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _appBusy || AppUpdateView.ManualRunActive) return;
        _appBusy = true;
        _appNote = "";
        RenderApps();
        try { await MainWindow.AppUpdateSvc.ScanAsync(); }
        catch (InvalidOperationException) { _appNote = "A check is already running."; }
        catch (Exception ex) { _appNote = "Check error: " + SecurityHelper.SanitizeError(ex); }
        finally { _appBusy = false; }
        if (IsLoaded) RenderApps();
    }

    private async void UpdateApps_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _appBusy) return;
        var apps = MainWindow.AppUpdateSvc.Apps.Where(a => a.CanUpdate).ToList();
        if (apps.Count > 0) await UpdateAsync(apps, row: false);
    }

    private async void UpdateApp_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _appBusy || (sender as FrameworkElement)?.Tag is not AppInfo app) return;
        // The row was drawn from an earlier list; a scan since then may have changed what it means.
        var live = ResolveLive(MainWindow.AppUpdateSvc.Apps, app);
        if (live == null || !ActionFits(AvailableAction.Update, live)) { RenderApps(); return; }
        await UpdateAsync(new[] { live }, row: true);
    }

    /// <summary>Through the Apps page's own run, so two pages never install into one app at once.</summary>
    private async Task UpdateAsync(IReadOnlyList<AppInfo> apps, bool row)
    {
        _appBusy = true;
        try
        {
            var run = await AppUpdateView.UpdateAppsAsync(apps, null, confirm: !row, rowClick: row);
            _appNote = run is { } r ? AppUpdateView.RunNote(r) : "";
        }
        finally { _appBusy = false; }
        if (IsLoaded) RenderApps();
    }

    private void GetWinget_Click(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) AppUpdateView.OpenAppInstallerInStore();
    }

    // ----- drivers

    private void RenderDrivers()
    {
        var svc = MainWindow.DriverSvc;
        var scan = svc.LastScan;
        ChkDriverAuto.IsChecked = svc.AutoUpdateEnabled;
        ScopeAllSafe.IsChecked = svc.AutoUpdateScope == DriverService.DriverAutoScope.AllSafe;
        ScopeGaming.IsChecked = svc.AutoUpdateScope != DriverService.DriverAutoScope.AllSafe;
        bool scanning = _driverBusy || svc.IsScanning;
        BtnScanDrivers.IsEnabled = !scanning && !DriverUpdateView.OperationActive;
        InstallProTag.Visibility = MainWindow.LicMgr?.License?.IsPro == true ? Visibility.Collapsed : Visibility.Visible;
        ShowNote(DriverNoteText, scanning ? "Checking drivers · about a minute…" : _driverNote);
        if (scan is null)
        {
            DriverBadgeText.Text = "Not checked yet";
            DriverBadge.Style = (Style)FindResource("DsChip");
            DriverBadge.ToolTip = null;
            DriverAgeText.Text = "Never checked";
            DriverCountsText.Text = "";
            DriverList.ItemsSource = null;
            return;
        }

        // The tally and the badge order the Drivers page uses, so the two pages agree.
        var t = Tally(scan.InstalledDrivers, driversOwnRow: false);
        DriverBadgeText.Text =
            t.Update > 0 ? (t.Update == 1 ? "1 update offered" : $"{t.Update} updates offered") :
            t.Failed > 0 ? (t.Failed == 1 ? "1 install failed" : $"{t.Failed} installs failed") :
            scan.CheckIncomplete ? "Couldn't fully check" :
            t.Missing > 0 ? (t.Missing == 1 ? "1 device needs a driver" : $"{t.Missing} devices need a driver") :
            t.Vendor > 0 ? "No updates offered" : "Nothing offered";
        bool warn = t.Update > 0 || t.Failed > 0 || scan.CheckIncomplete || t.Missing > 0;
        DriverBadge.Style = (Style)FindResource(warn ? "DsChipWarn" : "DsChip");
        DriverBadge.ToolTip = scan.CheckIncomplete ? scan.CheckIncompleteReason : null;
        DriverAgeText.Text = "Checked " + Ago(scan.ScanTime) + (scan.IsHydratedFromCache ? " · saved result" : "");

        var counts = new List<string>();
        if (t.Missing > 0) counts.Add($"{t.Missing} missing a driver");
        if (t.Vendor > 0) counts.Add(t.Vendor == 1 ? "1 vendor driver" : $"{t.Vendor} vendor drivers");
        if (t.Failed > 0) counts.Add($"{t.Failed} failed");
        if (t.Flagged > 0) counts.Add($"{t.Flagged} with a device problem");
        DriverCountsText.Text = string.Join(" · ", counts);
        // The drivers the Drivers page can install, most urgent first.
        DriverList.ItemsSource = scan.InstalledDrivers.Where(d => d.IsCountableUpdate)
                                                      .OrderBy(DriverUpdateView.AttentionRank).ToList();
    }

    private async void ScanDrivers_Click(object sender, RoutedEventArgs e)
    {
        var svc = MainWindow.DriverSvc;
        // Refused while a driver install holds the app-wide guard: a scan would replace its list.
        if (!IsLoaded || _driverBusy || svc.IsScanning || DriverUpdateView.OperationActive) return;
        _driverBusy = true;
        _driverNote = "";
        RenderDrivers();
        // Two minutes, as the Drivers page allows a scan.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        try { await svc.ScanForUpdatesAsync(cts.Token); }
        catch (OperationCanceledException) { _driverNote = "The driver check was cancelled or timed out."; }
        // Carries a message meant for the user.
        catch (InvalidOperationException ex) { _driverNote = ex.Message; }
        catch (Exception ex) { _driverNote = "Driver check error: " + SecurityHelper.SanitizeError(ex); }
        finally { _driverBusy = false; }
        if (IsLoaded) RenderDrivers();
    }

    /// <summary>
    /// The Drivers page installs it: it re-checks the offer, asks first, makes the restore point
    /// and holds the Pro gate.
    /// </summary>
    private void InstallDriver_Click(object sender, RoutedEventArgs e)
    {
        if (IsLoaded && (sender as FrameworkElement)?.Tag is DriverInfo d)
            MainWindow.Instance?.NavigateTo("NavDrivers", new DriverInstallRequest(d.DeviceId, d.DeviceName));
    }

    /// <summary>The Drivers page's writer asks for Pro and consent; the switch shows what it left in effect.</summary>
    private void DriverAuto_Click(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) ChkDriverAuto.IsChecked = DriverUpdateView.TrySetAutoInstall(ChkDriverAuto.IsChecked == true);
    }

    private void DriverScope_Click(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) DriverUpdateView.SetAutoScope(sender == ScopeAllSafe
            ? DriverService.DriverAutoScope.AllSafe : DriverService.DriverAutoScope.GamingOnly);
    }

    private static void ShowNote(TextBlock note, string text)
    {
        note.Text = text;
        note.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    // ----- shared with the Apps and Drivers pages

    /// <summary>
    /// Whether <paramref name="app"/> offers <paramref name="action"/> now. A row's button is
    /// checked against this when pressed, not trusted from how it was drawn.
    /// </summary>
    internal static bool ActionFits(AvailableAction action, AppInfo app) => action switch
    {
        // A row's own button also updates an app that updates itself; a bulk run skips those.
        AvailableAction.Update => app.CanUpdateManually,
        AvailableAction.Retry => app.State == AppUpdateState.Failed && app.CanUpdateManually,
        AvailableAction.UpdateSelf => app.IsSelfUpdating && app.CanUpdateManually,
        // Try again clears winget's refusal, which holds the app for the vendor.
        AvailableAction.TryAgain => app.State == AppUpdateState.NeedsManualUpdate && !string.IsNullOrEmpty(app.WingetId),
        _ => false,
    };

    /// <summary>How long ago a local time was, in the Maintain page's words ("5m ago").</summary>
    internal static string Ago(DateTime at) => MaintainView.RelativeUtc(at.ToUniversalTime());

    /// <summary>
    /// The entry of the current list that a row drawn from an earlier list stands for: the same
    /// object, else the same winget id (or id); null once a new scan no longer lists it.
    /// </summary>
    internal static AppInfo? ResolveLive(IEnumerable<AppInfo> apps, AppInfo app)
    {
        string key = KeyOf(app);
        return apps.FirstOrDefault(a => ReferenceEquals(a, app))
            ?? (key.Length == 0 ? null
                : apps.FirstOrDefault(a => string.Equals(KeyOf(a), key, StringComparison.OrdinalIgnoreCase)));
    }

    private static string KeyOf(AppInfo a) => string.IsNullOrEmpty(a.WingetId) ? a.Id ?? "" : a.WingetId;

    /// <summary>The driver counts both the Drivers page and this page show.</summary>
    internal static DriverTally Tally(IEnumerable<DriverInfo> drivers, bool driversOwnRow)
        => DriverTally.Of(drivers, driversOwnRow);
}
