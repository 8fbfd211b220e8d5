/*
 * Shows a system health score in a WPF panel, built from the results of the shared services
 * exposed as static members of MainWindow. Scan runs the junk scan, startup enumeration and
 * privacy settings build, then ComputeAndShow turns their results into a score and card texts. Fix
 * cleans automation-safe junk, optionally applies the privacy settings not marked Caution, rescans
 * junk and recomputes. Driver and app update cards only read results cached by other services. The
 * _busy flag, set through SetBusy, keeps Scan and Fix from overlapping, and log events from two
 * services are marshalled onto the UI thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views
{
    public partial class HealthDashboardView : UserControl
    {
        /// <summary>
        /// Set only through SetBusy; both async void handlers check it first, so a second click
        /// during an await is ignored instead of starting a parallel run.
        /// </summary>
        private bool _busy;

        public HealthDashboardView()
        {
            InitializeComponent();
            // Subscriptions to the service log events are made on Loaded and dropped on Unloaded,
            // so an unloaded view is not kept referenced by the services.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Removing before adding keeps the handler attached once even when Loaded fires again
            // after the view is reattached, which avoids duplicated log lines.
            MainWindow.JunkSvc.OnLog -= OnLog; MainWindow.JunkSvc.OnLog += OnLog;
            MainWindow.PrivacySvc.OnLog -= OnLog; MainWindow.PrivacySvc.OnLog += OnLog;
            // Refresh the cards from cached scan results; this never triggers a scan.
            RefreshCachedCards();
        }
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            MainWindow.JunkSvc.OnLog -= OnLog;
            MainWindow.PrivacySvc.OnLog -= OnLog;
        }

        // ------------------------------------------------------------------
        // Scan — the ONLY entry point that runs the expensive checks.
        // ------------------------------------------------------------------
        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            SetBusy(true, "Scanning system health...");
            try
            {
                AppendLog("Running health scan...");
                // The junk scan is awaited directly, while the synchronous startup and privacy
                // enumeration is pushed to the thread pool to keep the UI responsive.
                await MainWindow.JunkSvc.ScanAsync(default(CancellationToken));
                await Task.Run(() =>
                {
                    MainWindow.StartupSvc.Enumerate();
                    MainWindow.PrivacySvc.BuildSettings();
                });
                // After the awaits the code resumes on the UI thread, which ComputeAndShow needs
                // because it writes to controls.
                ComputeAndShow();
                BtnFix.IsEnabled = true;
                AppendLog("Health scan complete.");
            }
            catch (Exception ex)
            {
                AppendLog("Scan error: " + SecurityHelper.SanitizeError(ex));
            }
            finally { SetBusy(false); }
        }

        // ------------------------------------------------------------------
        // One-Click Tune-Up — junk + hardening only. Never registry/services/drivers.
        // ------------------------------------------------------------------
        private async void Fix_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            // Any answer other than Yes returns before SetBusy, so nothing changes and the buttons
            // stay as they were.
            if (MessageBox.Show(
                    "One-Click Tune-Up will:\n\n" +
                    " • Clean safe junk (temp files, caches — not the Recycle Bin)\n" +
                    " • Apply recommended privacy hardening (reversible)\n\n" +
                    "Continue?",
                    "One-Click Tune-Up", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                return;

            SetBusy(true, "Tuning up...");
            try
            {
                // 1) clean safe junk only
                var safe = MainWindow.JunkSvc.Categories
                    .Where(c => JunkCleanerService.IsAutomationSafe(c) && !c.Cleaned && c.SizeBytes > 0)
                    .ToList();
                // The filter keeps only automation-safe categories that are not already cleaned
                // and still hold bytes; an empty list skips the cleaning step entirely.
                if (safe.Count > 0)
                {
                    AppendLog("Cleaning safe junk...");
                    await MainWindow.JunkSvc.CleanAsync(safe, default(CancellationToken), "health");
                }

                int privacyFailed = 0;
                if (PrivacyService.HardenDuringBoost)
                {
                    AppendLog("Applying recommended privacy hardening...");
                    var (ok, fail) = await Task.Run(() =>
                    {
                        int o = 0, f = 0;
                        // ToList snapshots the pending settings so SetApplied runs against a fixed
                        // list; a false return or an exception counts as one failure and the loop
                        // carries on with the rest.
                        foreach (var s in MainWindow.PrivacySvc.Settings.Where(x => !x.Caution && !x.Applied).ToList())
                        {
                            try { if (MainWindow.PrivacySvc.SetApplied(s, true)) o++; else f++; }
                            catch { f++; }
                        }
                        return (o, f);
                    });
                    privacyFailed = fail;
                    AppendLog(privacyFailed == 0
                        ? $"  {ok} privacy setting(s) hardened."
                        : $"  {ok} hardened, {privacyFailed} refused (usually Group Policy or a managed PC).");
                }
                else
                {
                    AppendLog("Skipping privacy hardening — switched off in Privacy Center.");
                }

                // Only the junk scan is rerun so the reclaimable size reflects the cleaning;
                // startup and privacy data keep whatever state the services now hold.
                await MainWindow.JunkSvc.ScanAsync(default(CancellationToken));
                ComputeAndShow();
                AppendLog(privacyFailed == 0
                    ? "Tune-up complete."
                    : "Tune-up finished — some privacy settings could not be changed on this PC.");
            }
            catch (Exception ex)
            {
                AppendLog("Tune-up error: " + SecurityHelper.SanitizeError(ex));
            }
            finally { SetBusy(false); }
        }

        // ------------------------------------------------------------------
        // Cached-summary refresh — NEVER triggers an expensive scan.
        // ------------------------------------------------------------------
        private void RefreshCachedCards()
        {
            // Driver card: cached scan result, or the Guardian's pending driver update count.
            var drv = MainWindow.DriverSvc.LastScan;
            int drvUpd = drv?.UpdatesAvailable ?? MainWindow.Guardian.PendingDriverUpdates;
            // Precedence is no scan, then an incomplete check, then pending updates, then missing
            // drivers, and only then "All up to date".
            StatDrivers.Text = drv == null
                ? "No scan yet — open to check"
                : drv.CheckIncomplete
                    ? "Couldn't fully check"
                    : drvUpd > 0
                        ? $"{drvUpd} update(s) available"
                        : drv.MissingDrivers > 0
                            ? $"{drv.MissingDrivers} device(s) need a driver"
                            : "All up to date";

            // App updates card
            var app = MainWindow.AppUpdateSvc;
            int appUpd = app.UpdatesAvailable;
            // Any status not listed, including one before the first scan, falls through to the "No
            // scan yet" text.
            StatApps.Text = app.ScanStatus switch
            {
                AppScanStatus.Completed => appUpd > 0 ? $"{appUpd} app update(s) available" : "All up to date",
                AppScanStatus.CheckFailed => "Couldn't check — winget didn't answer",
                AppScanStatus.WingetUnavailable => "Check unavailable — install 'App Installer'",
                _ => "No scan yet — open to check",
            };

            // The headline card text is constant.
            StatOptimize.Text = "Run a tier-aware tune-up of CPU, GPU, memory, network and latency.";
        }

        // ------------------------------------------------------------------
        // Compute + show health score (only refreshed by Scan / Tune-up).
        // ------------------------------------------------------------------
        private void ComputeAndShow()
        {
            long junk = MainWindow.JunkSvc.Categories.Sum(c => c.SizeBytes);
            var st = MainWindow.StartupSvc.Items;
            // Enabled items that cannot be toggled are counted separately as protected and never
            // lower the score.
            int sOn = st.Count(i => i.Enabled && i.CanToggle);
            int sTotal = st.Count(i => i.CanToggle);
            int sCore = st.Count(i => i.Enabled && !i.CanToggle);
            int privTotal = MainWindow.PrivacySvc.Settings.Count;
            int privDone = MainWindow.PrivacySvc.Settings.Count(s => s.Applied);
            var drv = MainWindow.DriverSvc.LastScan;
            int drvUpd = drv?.UpdatesAvailable ?? MainWindow.Guardian.PendingDriverUpdates;
            bool drvOk = drv != null && !drv.CheckIncomplete;
            int appUpd = MainWindow.AppUpdateSvc.UpdatesAvailable;
            bool appOk = MainWindow.AppUpdateSvc.ScanStatus == AppScanStatus.Completed;

            // Worked example: 3 GB of junk costs 8, 20 enabled startup items cost 6, and 6 of 10
            // privacy settings unhardened cost round(8.4) = 8. With no driver scan the cap drops
            // to 92, and 2 app updates cost 5. That gives min(73, 92) = 73, which shows as "Good".
            int score = 100;
            double juGb = junk / (double)(1024L * 1024 * 1024);
            if (juGb > 5.0) score -= 15;
            else if (juGb > 2.0) score -= 8;
            else if (juGb > 0.5) score -= 3;

            if (sOn > 25) score -= 12;
            else if (sOn > 18) score -= 6;
            else if (sOn > 12) score -= 3;

            int unhardened = privTotal - privDone;
            // Math.Max(1, …) avoids dividing by zero when there are no settings, which gives a
            // zero penalty. Math.Round uses banker's rounding, so a share of exactly 0.5 point
            // rounds to 0.
            score -= (int)Math.Round(unhardened / (double)Math.Max(1, privTotal) * 14.0);

            int cap = 100;
            // An unknown or incomplete check lowers the ceiling instead of the score, and it
            // suppresses the update penalty; with both checks unknown, a perfect machine still
            // shows at most 87.
            if (!drvOk) cap -= 8; else if (drvUpd > 0) score -= 8;
            if (!appOk) cap -= 5; else if (appUpd > 0) score -= 5;
            score = Math.Min(score, cap);

            score = Math.Clamp(score, 0, 100);
            ScoreText.Text = score.ToString();
            ScoreText.Foreground = BrushFor(score >= 70 ? "AccentBrush" : score >= 50 ? "OrangeBrush" : "RedBrush");
            ScoreStatus.Text = score >= 85 ? "Excellent" : score >= 70 ? "Good"
                              : score >= 50 ? "Fair — a few things to tidy" : "Needs attention";
            ScoreHint.Text = "Open any category below to act, or use One-Click Tune-Up for the safe essentials.";

            StatJunk.Text = junk > 0 ? "~" + FormatSize(junk) + " reclaimable" : "Clean — nothing to reclaim";
            // When the startup enumeration reports a partial result, a "+" is appended to both
            // counts.
            string pPlus = MainWindow.StartupSvc.PartialResult ? "+" : "";
            StatStartup.Text = $"{sOn}{pPlus} of {sTotal}{pPlus} you can turn off are enabled"
                               + (sCore > 0 ? $" · {sCore} more are protected" : "");
            StatPrivacy.Text = $"{privDone} of {privTotal} privacy settings hardened";

            // Calling this last also refreshes the driver and app cards, so every card reflects
            // the same moment.
            RefreshCachedCards();
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag string is the target handed to MainWindow.NavigateTo;
            // elements without a string Tag do nothing.
            string? tag = (sender as FrameworkElement)?.Tag as string;
            if (tag == null) return;
            (Window.GetWindow(this) as MainWindow)?.NavigateTo(tag);
        }

        private void SetBusy(bool busy, string? text = null)
        {
            _busy = busy;
            ProgressPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            if (text != null) ProgressText.Text = text;
            BtnScan.IsEnabled = !busy;
            // Fix stays disabled until a junk scan has filled Categories.
            BtnFix.IsEnabled = !busy && MainWindow.JunkSvc.Categories.Count > 0;
        }

        /// <summary>
        /// BeginInvoke queues the append onto the UI thread without blocking the service thread
        /// that raised the event.
        /// </summary>
        private void OnLog(string msg) => Dispatcher.BeginInvoke(() => AppendLog(msg));
        private void AppendLog(string msg)
        {
            if (!IsLoaded) return;
            LogText.Text += (LogText.Text.Length > 0 ? "\n" : "") + msg;
            // Once the log passes 6000 characters, only the last 4500 are kept; the cut can fall
            // mid-line.
            if (LogText.Text.Length > 6000) LogText.Text = LogText.Text[^4500..];
            LogScroller.ScrollToEnd();
        }

        /// <summary>
        /// Falls back to gray when there is no application, the key is missing, or the resource is
        /// not a Brush.
        /// </summary>
        private static Brush BrushFor(string key) => Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
        /// <summary>
        /// Uses binary units: 3,221,225,472 bytes gives "3.00 GB" and 5,242,880 gives "5 MB", while
        /// values under 1024 print as raw bytes.
        /// </summary>
        private static string FormatSize(long b)
            => b >= 1024L * 1024 * 1024 ? $"{b / 1073741824.0:F2} GB"
             : b >= 1024L * 1024 ? $"{b / 1048576.0:F0} MB"
             : b >= 1024 ? $"{b / 1024.0:F0} KB"
             : $"{b} B";
    }
}
