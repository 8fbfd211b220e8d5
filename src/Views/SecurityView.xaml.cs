/*
 * Drives the Defender security page. On each load it reads the protection status, threat history,
 * quarantine list and hardening options from MainWindow.Defender in parallel, builds their rows in
 * code, and then starts a scan if Defender holds a pending scan request. Every scan, whether from
 * a button or a pending request, goes through RunScan. RunScan allows one scan at a time, streams
 * progress lines into the log, and reloads the posture, threats and quarantine afterwards. The
 * _busy flag is shared by scans and hardening toggles, and the _suppress flags let code set a
 * checkbox without its Changed handler acting on it. After each await the code checks IsLoaded so
 * an unloaded view is left alone.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views
{
    public partial class SecurityView : UserControl
    {
        /// <summary>
        /// True from the start of RunScan until its finally block. While set, new scans return at
        /// once and hardening toggles snap back to their applied state.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Re-entry guard for OnLoaded, used only through Interlocked: 0 means idle and 1 means a
        /// load is running.
        /// </summary>
        private int _loadActive;
        /// <summary>
        /// Token source for the current scan only. RunScan replaces it at the start of each scan,
        /// and Cancel_Click or OnUnloaded cancel it.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// While true, AutoMaintain_Changed ignores the event, so code can set ChkAutoMaintain
        /// without writing the value back to Defender.
        /// </summary>
        private bool _suppressAutoMaintain;
        /// <summary>
        /// Option list from the last BuildHardeningRowsAsync. It is replaced as a whole each time
        /// the view loads.
        /// </summary>
        private List<DefenderHardeningOption> _hardening = new();
        private bool _suppressHardening;

        public SecurityView()
        {
            InitializeComponent();
            // Loaded and Unloaded fire each time the control enters or leaves the visual tree, so
            // all data is reloaded every time the view is shown.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // If a previous load is still awaiting, for example after a quick unload and reload,
            // this call exits instead of rebuilding the panels twice at once.
            if (Interlocked.CompareExchange(ref _loadActive, 1, 0) != 0) return;
            try
            {
                // Sets the initial toggle state with the handler muted, so showing the current
                // value is not treated as a user change.
                _suppressAutoMaintain = true;
                ChkAutoMaintain.IsChecked = MainWindow.Defender?.AutoMaintenanceEnabled == true;
                _suppressAutoMaintain = false;
                // The four loaders run concurrently and each fills its own panel. All
                // continuations return to the UI thread.
                await Task.WhenAll(RefreshPostureAsync(), LoadThreatsAsync(), LoadQuarantineAsync(), BuildHardeningRowsAsync());
                // The view may have been unloaded during the loads. In that case any pending
                // request stays with Defender for the next load.
                if (!IsLoaded) return;
                var req = MainWindow.Defender?.PendingScanRequest;
                if (req != null)
                {
                    // Clears the request before scanning so it is not started again on the next
                    // load.
                    MainWindow.Defender?.ClearPendingScan();
                    // A Custom request with a path becomes a folder scan. Any other request,
                    // including Custom without a path, runs a quick scan. The lambdas read _cts
                    // only when RunScan invokes them, which is after it has created a new source.
                    if (req.Value.Item1 == DefenderScanType.Custom && !string.IsNullOrEmpty(req.Value.Item2))
                        await RunScan(() => MainWindow.Defender!.RunCustomScanAsync(req.Value.Item2!, NewProgress(), _cts!.Token),
                            "Folder scan", refreshThreats: true);
                    else
                        await RunScan(() => MainWindow.Defender!.RunQuickScanAsync(NewProgress(), _cts!.Token), "Quick scan", refreshThreats: true);
                }
            }
            finally { Interlocked.Exchange(ref _loadActive, 0); }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Stops a running scan when the view leaves the tree. Any exception from Cancel is
            // ignored.
            try { _cts?.Cancel(); } catch { }
        }

        /// <summary>
        /// Progress&lt;string&gt; captures the current synchronization context. Because it is
        /// created inside the scan lambda on the UI thread, AppendLog runs on the UI thread even
        /// when the service reports from elsewhere.
        /// </summary>
        private IProgress<string> NewProgress() => new Progress<string>(AppendLog);

        // ── posture (the verdict) ───────────────────────────────────────────────
        private async Task RefreshPostureAsync()
        {
            var svc = MainWindow.Defender;
            if (svc == null) return;
            // Placeholder shown while GetStatusAsync is awaited.
            VerdictHeadline.Text = "Checking…";
            VerdictDetail.Text = "";
            var s = await svc.GetStatusAsync();
            if (!IsLoaded) return;

            VerdictHeadline.Text = s.VerdictHeadline;
            VerdictDetail.Text = s.VerdictDetail;
            // Only AttentionNeeded gets TextBrightBrush; every other verdict is drawn in
            // AccentBrush.
            VerdictHeadline.Foreground = FindResource(s.Verdict == DefenderVerdict.AttentionNeeded ? "TextBrightBrush" : "AccentBrush") as Brush;
            // The button that opens Windows Security is shown only when the verdict is Unknown or
            // AttentionNeeded.
            BtnOpenWinSec.Visibility = (s.Verdict == DefenderVerdict.Unknown || s.Verdict == DefenderVerdict.AttentionNeeded)
                ? Visibility.Visible : Visibility.Collapsed;
            TamperBanner.Visibility = s.IsTamperProtected ? Visibility.Visible : Visibility.Collapsed;
            BuildFacts(s);
        }

        private void BuildFacts(DefenderStatus s)
        {
            PostureFacts.Children.Clear();
            var tileBg = FindResource("TileBrush") as Brush;

            // When the status read failed, the panel shows a single Status tile and nothing else.
            if (!s.ReadSucceeded) { Fact("Status", "Unavailable on this PC"); return; }

            Fact("Real-time protection", s.RealTimeProtectionEnabled ? "On" : "Off");
            // Does a case-insensitive substring test, so a mode of "Passive Mode" is shown as
            // "Passive Mode (passive)".
            bool passive = s.AmRunningMode.IndexOf("passive", StringComparison.OrdinalIgnoreCase) >= 0;
            Fact("Mode", string.IsNullOrEmpty(s.AmRunningMode) ? "—" : s.AmRunningMode + (passive ? " (passive)" : ""));
            // A negative age means unknown. For example, -1 shows "—", 0 shows "Updated today" and
            // 3 shows "Updated 3d ago".
            Fact("Definitions", s.SignatureAgeDays < 0 ? "—" : s.SignatureAgeDays == 0 ? "Updated today" : $"Updated {s.SignatureAgeDays}d ago");
            Fact("Definition version", string.IsNullOrEmpty(s.SignatureVersion) ? "—" : s.SignatureVersion);
            // Negative scan ages are shown as "Never" rather than "—".
            Fact("Last quick scan", s.QuickScanAgeDays < 0 ? "Never" : $"{s.QuickScanAgeDays}d ago");
            Fact("Last full scan", s.FullScanAgeDays < 0 ? "Never" : $"{s.FullScanAgeDays}d ago");
            Fact("Tamper protection", s.IsTamperProtected ? "On" : "Off");
            Fact("Behaviour monitoring", s.BehaviorMonitorEnabled ? "On" : "Off");
            // The tile appears only when a third-party antivirus name is reported.
            if (s.ThirdPartyAvName != null) Fact("Other antivirus", s.ThirdPartyAvName);

            // Local helper that appends one label/value tile to PostureFacts, using the tile brush
            // captured above.
            void Fact(string label, string val)
            {
                var b = new Border
                {
                    Background = tileBg, CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 8, 8),
                };
                var col = new StackPanel();
                col.Children.Add(new TextBlock { Text = label, FontSize = 10, Foreground = FindResource("TextDimBrush") as Brush });
                col.Children.Add(new TextBlock { Text = val, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = FindResource("TextBrightBrush") as Brush, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
                b.Child = col;
                PostureFacts.Children.Add(b);
            }
        }

        // ── threat history ──────────────────────────────────────────────────────
        private async Task LoadThreatsAsync()
        {
            var svc = MainWindow.Defender;
            if (svc == null) return;
            var items = await svc.GetThreatHistoryAsync();
            if (!IsLoaded) return;

            ThreatsPanel.Children.Clear();
            // The empty-state text is toggled here, but the rows are always rebuilt from scratch.
            ThreatsEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            Brush redBg = (Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#22EF4444")!;
            Brush cyanBg = (Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#1822D3EE")!;

            foreach (var t in items)
            {
                // In a DockPanel the last child fills the remaining space. The pill and timestamp
                // are added first so the name, added last, takes the middle and trims with an
                // ellipsis.
                var row = new DockPanel { Margin = new Thickness(0, 5, 0, 5) };

                // status pill
                var pill = new Border
                {
                    CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center, Background = t.IsActive ? redBg : cyanBg,
                };
                // Severity is preferred when present. Otherwise the label falls back to "Active"
                // or "Cleaned" from IsActive.
                pill.Child = new TextBlock
                {
                    Text = string.IsNullOrEmpty(t.Severity) ? (t.IsActive ? "Active" : "Cleaned") : t.Severity,
                    FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Foreground = FindResource(t.IsActive ? "TextBrightBrush" : "CyanBrush") as Brush,
                };
                DockPanel.SetDock(pill, Dock.Left);
                row.Children.Add(pill);

                // detected time (right)
                if (!string.IsNullOrEmpty(t.DetectedDisplay))
                {
                    var when = new TextBlock
                    {
                        Text = t.DetectedDisplay, FontSize = 10,
                        Foreground = FindResource("TextDimBrush") as Brush,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8, 0, 0, 0),
                    };
                    DockPanel.SetDock(when, Dock.Right);
                    row.Children.Add(when);
                }

                // threat name
                var msg = new TextBlock
                {
                    Text = t.ThreatName, FontSize = 12,
                    Foreground = FindResource("TextBrush") as Brush, VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // Must stay the last child for the fill behaviour described above.
                row.Children.Add(msg);
                ThreatsPanel.Children.Add(row);
            }
        }

        // ── scans ──────────────────────────────────────────────────────────────
        private async void QuickScan_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            await RunScan(() => MainWindow.Defender!.RunQuickScanAsync(NewProgress(), _cts!.Token), "Quick scan", refreshThreats: true);
        }

        private async void FullScan_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            await RunScan(() => MainWindow.Defender!.RunFullScanAsync(NewProgress(), _cts!.Token), "Full scan", refreshThreats: true);
        }

        private async void ScanFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // The dialog is disposed when the method returns.
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Choose a folder to scan with Microsoft Defender",
            };
            // A cancelled dialog or an empty path starts no scan.
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath)) return;
            var path = dlg.SelectedPath;
            // The path is copied to a local so the lambda keeps it after the dialog is disposed.
            await RunScan(() => MainWindow.Defender!.RunCustomScanAsync(path, NewProgress(), _cts!.Token), "Folder scan", refreshThreats: true);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling only signals the token. RunScan still runs its finally block and
            // refreshes the panels.
            try { _cts?.Cancel(); } catch { }
        }

        private void RefreshThreats_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Fire-and-forget reload of the threat list only; quarantine is left as it is.
            _ = LoadThreatsAsync();
        }

        private void OpenWinSec_Click(object sender, RoutedEventArgs e)
        {
            // Opens the "windowsdefender:" URI through the shell. Any failure to launch is
            // ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("windowsdefender:") { UseShellExecute = true }); }
            catch { }
        }

        // ── quarantine (read-only — restore via Windows Security) ──
        private async Task LoadQuarantineAsync()
        {
            var svc = MainWindow.Defender;
            if (svc == null) return;
            var items = await svc.GetQuarantineAsync();
            if (!IsLoaded) return;
            QuarantinePanel.Children.Clear();
            // Unlike threats, an empty quarantine shows no header and no empty message.
            if (items.Count == 0) return;

            QuarantinePanel.Children.Add(new TextBlock
            {
                Text = "In quarantine", FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = FindResource("TextBrightBrush") as Brush, Margin = new Thickness(0, 4, 0, 4),
            });
            foreach (var it in items)
            {
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                // Falls back to the item's Name when no threat name is recorded.
                var name = new TextBlock
                {
                    Text = string.IsNullOrEmpty(it.ThreatName) ? it.Name : it.ThreatName, FontSize = 12,
                    Foreground = FindResource("TextBrush") as Brush, VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // The hint is docked right and added before the name so the name fills and trims
                // the rest of the row.
                var hint = new TextBlock { Text = "restore in Windows Security", FontSize = 10.5, Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                DockPanel.SetDock(hint, Dock.Right);
                row.Children.Add(hint);
                row.Children.Add(name);
                QuarantinePanel.Children.Add(row);
            }
        }

        // ── hardening (enum + set) ──
        private async Task BuildHardeningRowsAsync()
        {
            var svc = MainWindow.Defender;
            if (svc == null) return;
            // Runs the service call on a thread pool thread. Task.Run unwraps the inner task, and
            // the continuation returns to the UI thread.
            _hardening = await Task.Run(() => svc.BuildHardeningOptionsAsync(includeAppliedState: true));
            if (!IsLoaded) return;
            // Rows are rebuilt only when the view is still loaded; otherwise _hardening is updated
            // but the panel is left as it was.
            HardeningPanel.Children.Clear();
            foreach (var opt in _hardening)
                HardeningPanel.Children.Add(BuildHardeningRow(opt));
        }

        private UIElement BuildHardeningRow(DefenderHardeningOption opt)
        {
            var grid = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };

            // toggle
            var toggle = new CheckBox
            {
                Style = (Style)FindResource("ToggleSwitch"), IsChecked = opt.Applied, Tag = opt,
                VerticalAlignment = VerticalAlignment.Top,
            };
            // Both events share one handler, which reads the new state from IsChecked. Tag carries
            // the option so the handler can find it.
            toggle.Checked += Hardening_Changed;
            toggle.Unchecked += Hardening_Changed;
            DockPanel.SetDock(toggle, Dock.Left);
            grid.Children.Add(toggle);

            // name + description
            var col = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
            var title = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            title.Children.Add(new TextBlock { Text = opt.Name, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = FindResource("TextBrightBrush") as Brush, VerticalAlignment = VerticalAlignment.Center });
            // Caution options get a badge here and a confirmation dialog in Hardening_Changed when
            // they are turned on.
            if (opt.Caution)
            {
                var badge = new Border
                {
                    Background = (Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#22E6A33A")!,
                    CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                };
                badge.Child = new TextBlock { Text = "AUDIT MODE", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = FindResource("WarnBrush") as Brush };
                title.Children.Add(badge);
            }
            col.Children.Add(title);
            col.Children.Add(new TextBlock
            {
                Text = opt.Description, FontSize = 11, Foreground = FindResource("TextDimBrush") as Brush,
                TextWrapping = TextWrapping.Wrap, MaxWidth = 560,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 0),
            });
            grid.Children.Add(col);

            return grid;
        }

        /// <summary>
        /// Each toggle applies or removes a single option through SetHardeningAsync. The checkbox
        /// then shows opt.Applied as it stands after the call, not the value the user clicked.
        /// </summary>
        private async void Hardening_Changed(object sender, RoutedEventArgs e)
        {
            // Toggles made while a scan runs are reverted and not applied. _suppressHardening stops
            // the handler from re-entering when the code itself resets IsChecked.
            if (!IsLoaded || _suppressHardening) return;
            if (sender is not CheckBox cb || cb.Tag is not DefenderHardeningOption opt) return;
            if (_busy)
            {
                _suppressHardening = true;
                cb.IsChecked = opt.Applied;
                _suppressHardening = false;
                return;
            }
            // The checkbox has already changed when this handler runs, so IsChecked is the
            // requested state.
            bool apply = cb.IsChecked == true;

            // Turning a caution option off needs no confirmation; only turning one on asks first.
            if (apply && opt.Caution &&
                MessageBox.Show(opt.Name + "\n\n" + opt.Description + "\n\nApply it now? It's reversible.",
                    "Strengthen Defender", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                // user backed out — restore the checkbox without firing the handler
                _suppressHardening = true;
                cb.IsChecked = opt.Applied;
                _suppressHardening = false;
                return;
            }

            // Disabling the checkbox blocks a second click on the same option while its call is
            // pending.
            cb.IsEnabled = false;
            // This token source is separate from _cts and expires after 40 seconds, so the scan
            // Cancel button does not affect it.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            try
            {
                // Any result other than HardeningResult.Done counts as a failure.
                bool ok = await MainWindow.Defender!.SetHardeningAsync(opt, apply, cts.Token) == HardeningResult.Done;
                if (!IsLoaded) return;            // view unmounted while awaiting
                cb.IsEnabled = true;
                // reflect the real state without re-firing
                _suppressHardening = true;
                cb.IsChecked = opt.Applied;
                _suppressHardening = false;
                // Only a failed apply is reported. A failed removal simply shows the unchanged
                // state.
                if (!ok && apply) ScanStatus.Text = opt.Name + ": Windows didn't apply that (Tamper Protection?).";
            }
            finally { cts.Dispose(); }
        }

        private void AutoMaintain_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // IsChecked is read before the suppress check, but the value is used only after it.
            bool on = ChkAutoMaintain.IsChecked == true;
            if (_suppressAutoMaintain) return;
            // Turning the option on needs IsPro to be exactly true, so a missing license manager
            // or license counts as not Pro. Turning it off is never blocked.
            if (on && MainWindow.LicMgr?.License?.IsPro != true)
            {
                _suppressAutoMaintain = true;
                ChkAutoMaintain.IsChecked = false;
                _suppressAutoMaintain = false;
                MessageBox.Show("Auto-maintain is a Pro feature.\n\nGuardian runs a Defender quick scan when your PC is idle, and never while you're gaming. Upgrade in the License page to enable it.",
                    "Pro feature", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Writes the setting straight to the Defender service; there is no confirmation or
            // revert here.
            if (MainWindow.Defender != null) MainWindow.Defender.AutoMaintenanceEnabled = on;
        }

        // ── shared scan runner ──
        private async Task RunScan(Func<Task<bool>> action, string label, bool refreshThreats = true)
        {
            // A second request while a scan runs is dropped, not queued.
            if (_busy) return;
            _busy = true;
            // Each scan gets a fresh source, so cancelling the last scan does not affect this one.
            _cts = new CancellationTokenSource();
            SetBusy(true);
            ScanLog.Clear();
            ScanStatus.Text = label + " running…";
            // The action's bool result is not used. An exception is shown as an "Error:" line in
            // the log instead of being raised.
            try { await action(); }
            catch (Exception ex) { AppendLog("Error: " + ex.Message); }
            finally
            {
                // Busy is cleared before the refreshes, so buttons come back even if a refresh is
                // slow. Posture is reloaded whether the scan succeeded, failed or was cancelled.
                SetBusy(false);
                _busy = false;
                // Posture is reloaded first, then threats and quarantine one after another.
                await RefreshPostureAsync();          // defs/scan age/threats
                if (refreshThreats)
                {
                    await LoadThreatsAsync();
                    await LoadQuarantineAsync();
                }
            }
        }

        private void SetBusy(bool busy)
        {
            ScanProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // The log is only ever shown here, so after a scan it stays visible with its last
            // output.
            if (busy) ScanLog.Visibility = Visibility.Visible;
            BtnCancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            BtnQuickScan.IsEnabled = !busy;
            BtnScanFolder.IsEnabled = !busy;
            BtnFullScan.IsEnabled = !busy;
        }

        private void AppendLog(string line)
        {
            // Progress callbacks can arrive after the view is unloaded; they are dropped then.
            if (!IsLoaded) return;
            ScanStatus.Text = line;
            // Each line also becomes the status text, so the status always shows the latest
            // progress message.
            ScanLog.AppendText(line + Environment.NewLine);
            ScanLog.ScrollToEnd();
        }
    }
}
