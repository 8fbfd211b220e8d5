using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views
{
    public partial class AppUpdateView : System.Windows.Controls.UserControl, IFixedCanvasPage
    {
        public double MinCanvasHeight => 700;

        // Exposed for x:Static in the XAML.
        public static readonly IValueConverter BoolVisConverter = new BoolToVisibilityConverter();

        /// <summary>
        /// Defaults to true so the "Checks may be incomplete" pill stays hidden until the first
        /// render sets the real status.
        /// </summary>
        public static readonly DependencyProperty ChecksValidProperty =
            DependencyProperty.Register(nameof(ChecksValid), typeof(bool), typeof(AppUpdateView),
                new PropertyMetadata(true));

        public bool ChecksValid
        {
            get => (bool)GetValue(ChecksValidProperty);
            set => SetValue(ChecksValidProperty, value);
        }

        /// <summary>
        /// Handlers are attached in the constructor, but service subscriptions are made only on
        /// Loaded and removed on Unloaded.
        /// </summary>
        public AppUpdateView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private bool _busy;
        private bool _wingetProbeKicked;
        private bool _loadingCache;

        /// <summary>The counts of one manual update run.</summary>
        internal readonly record struct UpdateRun(int Updated, int Failed, int Vendor = 0, int Later = 0,
            int Current = 0, int Skipped = 0);

        /// <summary>
        /// Summarises a manual run in the order people read it: what got updated, what was already current,
        /// what failed, what needs the vendor, what to try again later, then what was skipped.
        /// </summary>
        internal static string RunNote(UpdateRun r)
        {
            // The "just now" wording is used only when nothing else is listed. For example, 3
            // updated with all else 0 gives "3 updated just now", while 2 updated and 1 failed
            // gives "2 updated · 1 failed".
            var clean = r.Failed == 0 && r.Vendor == 0 && r.Later == 0 && r.Current == 0 && r.Skipped == 0;
            var parts = new List<string> { clean ? $"{r.Updated} updated just now" : $"{r.Updated} updated" };
            if (r.Current > 0) parts.Add($"{r.Current} already updated");
            if (r.Failed > 0) parts.Add($"{r.Failed} failed");
            if (r.Vendor > 0) parts.Add($"{r.Vendor} to update from the vendor");
            if (r.Later > 0) parts.Add($"{r.Later} to try again later");
            if (r.Skipped > 0) parts.Add($"{r.Skipped} skipped");
            return string.Join(" · ", parts);
        }

        internal static string ConfirmText(IReadOnlyList<AppInfo> apps, bool bulk)
        {
            var lines = new List<string>();
            // A bulk run always produces a question, so it is never started silently.
            if (bulk) lines.Add($"Update {apps.Count} app(s) now via winget?\n\nApps that are currently running may need to be closed.");
            foreach (var a in apps.Where(a => a.IsSelfUpdating))
                lines.Add($"{a.Name} normally updates itself, usually the next time it restarts. Updating it now through winget may ask you to close it first.");
            var sw = apps.Where(AppUpdateService.IsSigningMiddleware).Select(a => a.Name).ToList();
            if (sw.Count > 0)
                lines.Add(string.Join(", ", sw) + " " + (sw.Count == 1 ? "is" : "are")
                    + " smart-card or code-signing software. Close it first, and don't update it while you are signing something.");
            // With bulk false and no app needing a warning, there is nothing to ask. Null tells
            // the caller to proceed without a dialog.
            if (lines.Count == 0) return null;
            // The closing question is added only for row updates. The bulk text already ends as a
            // question.
            if (!bulk) lines.Add(apps.Count == 1 ? "Update it now?" : "Update them now?");
            return string.Join("\n\n", lines);
        }

        /// <summary>Set while an explicit install is working; claimed with Interlocked so only one runs at a time.</summary>
        private static int _manualRunActive;
        /// <summary>
        /// The flag is read with Volatile because the Interlocked writes may happen on another
        /// thread's continuation.
        /// </summary>
        internal static bool ManualRunActive => Volatile.Read(ref _manualRunActive) != 0;

        /// <summary>What the update pass is doing right now, e.g. "Updating Dropbox…". The panel restates this
        /// when its page comes back rather than resetting to "Starting…".</summary>
        internal static string RunProgress { get; private set; }

        /// <summary>The pass made progress, finished, or another one started. Pages showing progress rebuild
        /// their panel from it.</summary>
        internal static event Action RunChanged;

        /// <summary>
        /// Runs an explicit update and claims the single-flight flag, so two pages can never be installing into
        /// the same app at the same moment.
        /// </summary>
        internal static async Task<UpdateRun?> UpdateAppsAsync(IReadOnlyList<AppInfo> apps, Action<string> progress,
            bool confirm = true, bool rowClick = false)
        {
            if (apps.Count == 0) return null;
            // The flag is claimed atomically from 0 to 1, so only one caller gets past this point.
            // A caller that loses gets null, the same as an empty list, and the running pass
            // carries on untouched.
            if (Interlocked.CompareExchange(ref _manualRunActive, 1, 0) != 0)
            {
                MessageBox.Show("An update is already running. It will finish first.",
                    "App Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            var svc = MainWindow.AppUpdateSvc;
            try
            {
                // The confirm flag does two jobs here. It picks the dialog title, and it is passed
                // on as "bulk", which decides whether a plain confirmation is always asked or only
                // when there is a warning.
                return await RunUpdatesAsync(svc, apps, confirm, rowClick,
                    q => MessageBox.Show(q, confirm ? "Update Apps" : "Update app",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes,
                    (app, click) => svc.UpdateAppAsync(app, click),
                    msg => { RunProgress = msg; progress?.Invoke(msg); RaiseRunChanged(); });
            }
            finally
            {
                // RunProgress is cleared before the flag is released and RunChanged is raised.
                // Pages that rebuild on that event then see no run and no stale "Updating …" text
                // together.
                RunProgress = null;
                Interlocked.Exchange(ref _manualRunActive, 0);
                RaiseRunChanged(); // back to the scan that was showing when this ran
            }
        }

        /// <summary>
        /// Updates the given apps one at a time and records the outcome. <paramref name="updateOne"/> is injected
        /// so this can be exercised without a process.
        /// </summary>
        internal static async Task<UpdateRun?> RunUpdatesAsync(AppUpdateService svc, IReadOnlyList<AppInfo> apps,
            bool bulk, bool rowClick, Func<string, bool> ask,
            Func<AppInfo, bool, Task<AutoUpdateResult>> updateOne, Action<string> onApp = null)
        {
            if (apps.Count == 0) return null;

            var question = ConfirmText(apps, bulk);
            if (question != null && !ask(question)) return null;

            // Captured before the first app so the recorded run covers the whole pass.
            var started = DateTime.UtcNow;
            var results = new List<AutoUpdateResult>();
            int ok = 0, bad = 0, vendor = 0, later = 0, current = 0, skipped = 0;
            try
            {
                // Apps are updated strictly one after another; each await finishes before the next
                // app starts.
                foreach (var app in apps)
                {
                    onApp?.Invoke($"Updating {app.Name}…");
                    var r = await updateOne(app, rowClick);
                    // A null result means the update was not attempted. It counts as skipped and
                    // is kept out of the results that get recorded.
                    if (r == null) { skipped++; continue; }
                    results.Add(r);
                    switch (r.Outcome)
                    {
                        case AutoUpdateOutcome.ReportedByWinget: ok++; break;
                        case AutoUpdateOutcome.AlreadyUpdated: current++; break;
                        case AutoUpdateOutcome.Deferred: later++; break;
                        // Every outcome other than reported, already current or deferred lands
                        // here. It is split only by the app's state after the attempt.
                        default:
                            // Apps that need a manual update from the vendor are counted apart from failures.
                            if (app.State == AppUpdateState.NeedsManualUpdate) vendor++; else bad++;
                            break;
                    }
                }
                return new UpdateRun(ok, bad, vendor, later, current, skipped);
            }
            finally
            {
                // Recorded and recomputed even when the run was interrupted.
                try { svc.RecordManualRun(started, results); } catch { }
                // This runs even when RecordManualRun throws, because that call's exception is
                // swallowed just above.
                svc.RecomputeUpdatesAvailable();
            }
        }

        /// <summary>Fired for every change, so pages showing progress can rebuild rather than poll.</summary>
        private static void RaiseRunChanged() { try { RunChanged?.Invoke(); } catch { } }

        /// <summary>
        /// Asks for consent before automatic updates are turned on; turning them off needs none.
        /// </summary>
        internal static bool TrySetAutoUpdate(bool want)
        {
            // Consent is asked only when switching from off to on. If it is cancelled, the stored
            // setting is returned unchanged, so callers can reset a toggle to it.
            if (want && !AppUpdateSettings.AutoUpdateEnabled
                && System.Windows.MessageBox.Show(
                        AppAutoUpdateConsentText(),
                        "Turn on automatic updates",
                        System.Windows.MessageBoxButton.OKCancel,
                        System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK)
                return AppUpdateSettings.AutoUpdateEnabled;

            // The settings are saved only on a real change. Repeating the current value writes
            // nothing.
            if (want != AppUpdateSettings.AutoUpdateEnabled)
            {
                AppUpdateSettings.AutoUpdateEnabled = want;
                AppUpdateSettings.Save();
            }
            return AppUpdateSettings.AutoUpdateEnabled;
        }

        // The consent text shown before automatic updates are switched on.
        internal static string AppAutoUpdateConsentText() =>
            "Let BRUTAL Optimizer update your apps in the background?\n\n" +

            "It will only run when the PC is idle: no game or emulator running (and none in the " +
            $"last {(int)AppAutoUpdateGate.PostGameCooldown.TotalMinutes} minutes), nothing running full-screen " +
            "or in Do-Not-Disturb, no keyboard or mouse activity for a few minutes, and on a laptop only while plugged in.\n\n" +

            $"At most {AppUpdateSettings.MaxPerRun} apps per run, at most once every " +
            $"{AppUpdateSettings.MinIntervalHours} hours.\n\n" +

            "It will never touch drivers, antivirus, VPN clients, anti-cheat, smart-card or code-signing software, " +
            "shared Windows components, Store apps, apps that update themselves, or BRUTAL Optimizer itself. " +
            "It will never restart your PC, and you'll get a notification telling you what changed.\n\n" +

            "Two honest limits: the conditions are checked before EACH app, not during an install that has " +
            "already started — so if you come back to the PC mid-install, that one finishes. " +
            "And we ask each installer to run silently, but an installer that ignores that can still put a window on screen.";

        internal static void OpenAppInstallerInStore()
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = "ms-windows-store://pdp/?productid=9NBLGGH4NNS1", UseShellExecute = true }); }
            catch { }
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can arrive after the control has already left the tree again.
            if (!IsLoaded) return;
            // Loaded can fire again each time the page returns. Removing the handler first keeps
            // exactly one subscription, so log lines and rebuilds are not doubled.
            MainWindow.AppUpdateSvc.OnLog -= OnAppLog;
            MainWindow.AppUpdateSvc.OnLog += OnAppLog;
            RunChanged -= OnRunChanged;
            RunChanged += OnRunChanged;
            RefreshWingetHint();
            // Checking for available apps waits for the explicit Scan button.
            KickWingetProbe();
            // Warm up from the last scan's stored copy if this run of the app hasn't listed anything yet —
            // otherwise revisiting the page looked like a fresh scan had found nothing.
            if (MainWindow.AppUpdateSvc.Apps.Count == 0 && !_loadingCache)
            {
                _loadingCache = true;
                try
                {
                    // Loading the cached scan runs off the UI thread. A failure leaves the list
                    // empty rather than breaking the page.
                    await Task.Run(() => MainWindow.AppUpdateSvc.LoadCachedScan());
                }
                catch { }
                finally { _loadingCache = false; }
                // The page may have been left while the cache loaded.
                if (!IsLoaded) return;
            }
            RenderResults();
            SetBusy(_busy);
        }

        /// <summary>
        /// Resolves the winget status once on arrival, so the Get-winget hint is right before any scan.
        /// Looking is cheap and has no side effect.
        /// </summary>
        private void KickWingetProbe()
        {
            // The probe runs at most once per view instance, and only while the status is still
            // unknown. A status found by a scan elsewhere makes it unnecessary.
            if (_wingetProbeKicked || AppUpdateService.WingetStatus != WingetState.Unknown) return;
            _wingetProbeKicked = true;
            _ = Task.Run(() =>
            {
                try { AppUpdateService.ResolveWingetPath(); } catch { }
                // The hint is refreshed on the UI thread after the lookup, whether or not the
                // lookup threw.
                Dispatcher.BeginInvoke(() => { if (IsLoaded) RefreshWingetHint(); });
            });
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            MainWindow.AppUpdateSvc.OnLog -= OnAppLog;
            RunChanged -= OnRunChanged;
            // Stops the indeterminate animation while the page is off screen. SetBusy turns it
            // back on from the run state on return.
            ProgressBar.IsIndeterminate = false;
        }

        /// <summary>
        /// RunChanged may be raised from any thread, so the rebuild is queued to the dispatcher.
        /// </summary>
        private void OnRunChanged() => Dispatcher.BeginInvoke(() =>
        {
            if (!IsLoaded) return;
            // Rebuild the panel from the current run state, so a run that finished while the page was elsewhere
            // is not shown as running.
            RenderResults();
            SetBusy(_busy);
        });

        // ----- Manual actions (busy-gated, no auto-actions)

        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            // A scan is refused while any manual update run is active, including one started from
            // another page.
            if (!IsLoaded || _busy || ManualRunActive) return;
            SetBusy(true, "Listing installed apps…");
            try
            {
                await MainWindow.AppUpdateSvc.ScanAsync();
            }
            catch (InvalidOperationException)
            {
                AppendLog("A check is already running.");
            }
            catch (Exception ex)
            {
                AppendLog("Scan error: " + SecurityHelper.SanitizeError(ex));
            }
            finally
            {
                // The results are rebuilt even after a failed or refused scan, so the badge
                // reflects whatever status the service was left in.
                RenderResults();
                SetBusy(false);
            }
        }

        private async void UpdateSelected_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            // Only apps that are both ticked and still updatable are sent, so a row that stopped
            // being updatable after it was ticked is dropped.
            var selected = MainWindow.AppUpdateSvc.Apps.Where(a => a.IsSelected && a.CanUpdate).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Select at least one updatable app first.", "App Updates",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            SetBusy(true, "Updating apps…");
            try
            {
                await UpdateAppsAsync(selected, msg => ProgressText.Text = msg);
            }
            finally
            {
                RefreshCounts();
                SetBusy(false);
            }
        }

        private async void UpdateApp_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            // The row's Tag must carry the AppInfo bound in the template; anything else is
            // ignored.
            if ((sender as FrameworkElement)?.Tag is not AppInfo app) return;
            var live = UpdatesView.ResolveLive(MainWindow.AppUpdateSvc.Apps, app);
            // A row's button is drawn when it is pressed, and a scan can change what the row means in between —
            // so the action is checked here rather than trusted from how the button was labelled.
            if (live == null || !UpdatesView.ActionFits(AvailableAction.Update, live))
            {
                RenderResults();
                return;
            }
            SetBusy(true, $"Updating {live.Name}…");
            try
            {
                // The row path passes confirm false, so a dialog appears only if this app carries
                // a warning.
                await UpdateAppsAsync(new[] { live }, null, confirm: false, rowClick: true);
            }
            finally
            {
                RefreshCounts();
                SetBusy(false);
            }
        }

        private void TryAgain_Click(object sender, RoutedEventArgs e)
        {
            // No confirmation: the next Update pass tries it once.
            if (!IsLoaded || _busy || ManualRunActive) return;
            if ((sender as FrameworkElement)?.Tag is not AppInfo app) return;
            var live = UpdatesView.ResolveLive(MainWindow.AppUpdateSvc.Apps, app);
            if (live == null || !UpdatesView.ActionFits(AvailableAction.TryAgain, live)) { RenderResults(); return; }
            // Only the refusal is cleared here. Nothing is installed until the next Update.
            MainWindow.AppUpdateSvc.ClearRefusal(live);
            AppendLog($"{live.Name}: offered again — Update tries it once more.");
            RefreshCounts();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            foreach (var app in MainWindow.AppUpdateSvc.Apps.Where(x => x.CanUpdate))
                app.IsSelected = true;
        }

        private void DeselectAll_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            foreach (var app in MainWindow.AppUpdateSvc.Apps)
                app.IsSelected = false;
        }

        private void GetWinget_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            OpenAppInstallerInStore();
        }

        // ----- UI state

        private void Details_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            var show = DetailsPanel.Visibility != Visibility.Visible;
            DetailsPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            BtnDetails.Content = show ? "Hide details" : "Details";
            if (show) LogScroller.ScrollToEnd();
        }

        private void RenderResults()
        {
            var svc = MainWindow.AppUpdateSvc;
            // ChecksValid drives the “Checks may be incomplete” pill in the XAML trigger.
            ChecksValid = svc.ScanStatus == AppScanStatus.Completed;
            // The list binds straight to the service's collection, so selection changes made by
            // Select all show without a rebuild.
            AppList.ItemsSource = svc.Apps;
            EmptyState.Visibility = svc.Apps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // With no stored scan time the label reads "never", the same as the XAML default.
            LastScanText.Text = svc.LastScanTime.HasValue ? UpdatesView.Ago(svc.LastScanTime.Value) : "never";
            AppCountText.Text = svc.Apps.Count > 0 ? $"{svc.Apps.Count} apps" : "";
            RefreshCounts();
            RefreshWingetHint();
        }

        private void RefreshCounts()
        {
            var svc = MainWindow.AppUpdateSvc;
            // IsOutstanding decides what counts as pending; vendor-only apps are counted apart for
            // the badge text.
            var pending = svc.Apps.Count(AppUpdateService.IsOutstanding);
            var vendor = svc.Apps.Count(a => a.State == AppUpdateState.NeedsManualUpdate);

            // The scan status, in the same words the Updates page uses for it.
            UpdateBadgeText.Text =
                svc.ScanStatus == AppScanStatus.CheckFailed       ? "Couldn't check" :
                svc.ScanStatus == AppScanStatus.WingetUnavailable ? "Check unavailable" :
                svc.ScanStatus == AppScanStatus.NotRun            ? "Not checked yet" :
                pending > 0 ? (pending == 1 ? "1 to update" : $"{pending} to update") :
                vendor  > 0 ? $"{vendor} to update from the vendor" : "No updates found";
            // A scan that has not been run yet shows the plain chip. Only failures, or a completed
            // scan with something to do, get the warning style.
            var warn = svc.ScanStatus is AppScanStatus.CheckFailed or AppScanStatus.WingetUnavailable
                       || (svc.ScanStatus == AppScanStatus.Completed && (pending > 0 || vendor > 0));
            UpdateBadge.Style = (Style)FindResource(warn ? "DsChipWarn" : "DsChip");

            var any = svc.Apps.Any(a => a.CanUpdate);
            // Bulk buttons also lock during a run owned by another page, not just this page's own
            // busy state.
            var idle = !_busy && !ManualRunActive;
            BtnUpdate.IsEnabled = idle && any;
            BtnSelectAll.IsEnabled = idle && any;
            BtnDeselectAll.IsEnabled = idle && any;
        }

        private void RefreshWingetHint()
        {
            // Uses the resolved winget status rather than the raw path:
            // status is only set once we've actually tried to find winget.
            WingetHint.Visibility = AppUpdateService.WingetStatus == WingetState.Missing
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetBusy(bool busy, string text = null)
        {
            _busy = busy;
            // A run that something else owns reads as busy too, and is labelled as that run, so a second run
            // cannot begin behind it.
            var showRun = !busy && ManualRunActive;
            // The page shows progress for its own work or for a run owned by another page. In the
            // second case the text is that run's last progress message.
            var running = busy || showRun;
            ProgressPanel.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            ProgressBar.IsIndeterminate = running;
            if (text != null) ProgressText.Text = text;
            else if (showRun) ProgressText.Text = RunProgress ?? "Updating apps…";
            // Scan stays disabled during any run, matching the guard in Scan_Click.
            BtnScan.IsEnabled = !busy && !ManualRunActive;
            RefreshCounts();
        }

        private void OnAppLog(string msg)
        {
            // Log lines are queued to the dispatcher before they touch the text block.
            Dispatcher.BeginInvoke(() => AppendLog(msg));
        }

        private void AppendLog(string msg)
        {
            // Lines that arrive after the page has unloaded are dropped.
            if (!IsLoaded) return;
            LogText.Text += (LogText.Text.Length > 0 ? "\n" : "") + msg;
            // Past 8000 characters only the last 6000 are kept. The trim then runs about once
            // every 2000 characters rather than on every line, and the oldest lines go first.
            if (LogText.Text.Length > 8000)
                LogText.Text = LogText.Text[^6000..];
            LogScroller.ScrollToEnd();
        }

        private sealed class BoolToVisibilityConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => throw new NotSupportedException();
        }
    }
}
