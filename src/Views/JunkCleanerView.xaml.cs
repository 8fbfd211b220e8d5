using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Automation;
using System.Windows.Shapes;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views
{
    public partial class JunkCleanerView : UserControl, IFixedCanvasPage, ILeaveGuard
    {
        public double MinCanvasHeight => 700;

        public string? LeaveStops
        {
            get
            {
                // The field is copied once so the null and cancelled checks and the return all see
                // the same source. Null means nothing is running and navigation is not held up.
                var t = _cts;
                if (t == null || t.IsCancellationRequested) return null;
                return "the disk cleaner";
            }
        }

        // 32 MiB floor for the positive framing
        private const long NoiseFloorBytes = 32L << 20;
        // Categories whose property changes we've subscribed to (for recompute)
        private readonly List<JunkCategory> _subscribed = new();
        private bool _busy;
        private CancellationTokenSource? _cts;

        // Clean Windows (DISM) state
        internal enum DismState { NotAnalyzed, Analyzing, Recommended, NotNeeded, AnalyzeFailed, Running, Done, Incomplete, Failed }
        private DismState _dism = DismState.NotAnalyzed;
        private bool _dismRecommended;
        private int? _dismPackages;
        private DateTime? _dismAt;
        private string _dismDetail = ""; // short human line for the tile subtitle

        // Last-clean ledger (loaded off the UI thread, rendered on it)
        private List<JunkCleanerService.LedgerEntry> _ledger = new();

        // Hero outcome note ("Scan didn't finish…", "Another clean is running…")
        private string? _heroNote;
        // What is running while the view is busy
        private string? _busyText;

        public JunkCleanerView()
        {
            InitializeComponent();
            // The log link ignores hit-testing while its popup is open
            LogPopup.Opened += (_, _) => LogLink.IsHitTestVisible = false;
            LogPopup.Closed += (_, _) => LogLink.IsHitTestVisible = true;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be raised when the control is no longer in the tree, so only a control
            // that is actually loaded goes on.
            if (!IsLoaded) return;

            // Removing before adding keeps exactly one handler if Loaded fires again without an
            // Unloaded in between.
            MainWindow.JunkSvc.OnLog -= OnSvcLog;
            MainWindow.JunkSvc.OnLog += OnSvcLog;

            // Results live on the service across navigation: rebuild the two column lists and
            // the last-clean bar from its categories and last-clean figures.
            RenderResults();
            RefreshDailyChip();
            RenderDism();
            RefreshCleansAsync();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            MainWindow.JunkSvc.OnLog -= OnSvcLog;
            UnsubscribeItems();
            InfoPopup.IsOpen = false;
            LogPopup.IsOpen = false;
            // Leaving the view cancels a scan or clean in progress. Any exception from Cancel is
            // swallowed so unloading never throws.
            try { _cts?.Cancel(); } catch {}
        }

        // ==================== Primary action ====================
        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            // With no scanned categories the primary button scans, and otherwise it cleans. This
            // matches the label set in UpdateSelectedSize.
            if (MainWindow.JunkSvc.Categories.Count == 0) Scan_Click(sender, e);
            else Clean_Click(sender, e);
        }

        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;   // belt-and-braces: the button is disabled mid-run too

            _heroNote = null;   // a scan supersedes the last scan's outcome line
            // This source is also the one LeaveStops and OnUnloaded see, so leaving the page can
            // cancel the scan.
            var cts = _cts = new CancellationTokenSource();
            SetBusy(true, "Scanning for junk…");

            try
            {
                await MainWindow.JunkSvc.ScanAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Leave quietly
            }
            catch (InvalidOperationException ex) when (IsCleanerBusy(ex))
            {
                // The service refused because another clean is already running
                _heroNote = "Another clean is running — try again shortly";
                AppendLog("Scan refused: another clean is running.");
            }
            catch (Exception ex)
            {
                _heroNote = "Scan didn't finish — see Details";
                AppendLog("Scan error: " + SecurityHelper.SanitizeError(ex));
            }
            finally
            {
                RenderResults();
                SetBusy(false);
                // Only clear the shared source if it is still this run's. Another run may have put
                // its own source there in the meantime, and nulling that one would hide it from
                // LeaveStops and OnUnloaded.
                if (ReferenceEquals(_cts, cts)) _cts = null;
                // The local source is disposed whatever happened, while the field may already
                // point at a newer run's source.
                cts.Dispose();
            }
        }

        private async void Clean_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;

            // Categories already cleaned in this pass are excluded, even if still ticked, so they
            // are not counted or cleaned twice.
            var selected = MainWindow.JunkSvc.Categories.Where(c => c.IsSelected && !c.Cleaned).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Select at least one category to clean.", "Disk cleaner", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            long total = selected.Sum(c => c.SizeBytes);
            bool hasCaution = selected.Any(c => c.Risk == JunkRisk.Caution);
            bool hasRb = selected.Any(c => c.IsRecycleBin);
            var decision = MessageBox.Show(
                $"Clean {selected.Count} categor{(selected.Count == 1 ? "y" : "ies")} and free ~{FormatSize(total)}?\n\n" +
                "Temporary files and caches are removed permanently (most rebuild as needed)." +
                (hasRb ? "\n\nIncludes the Recycle Bin — emptied for good. Recover files can still list what's in it now." : "") +
                (hasCaution ? "\n\nNote: you've included a 'Caution' category (e.g. Windows Update cache / Prefetch) — these rebuild but may briefly slow the first run of some apps." : ""),
                "Clean junk", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (decision != MessageBoxResult.Yes) return;

            _heroNote = null;
            var cts = _cts = new CancellationTokenSource();
            SetBusy(true, "Cleaning…");

            try
            {
                await MainWindow.JunkSvc.CleanAsync(selected, cts.Token, "manual");
            }
            catch (OperationCanceledException)
            {
                // Quiet leave
            }
            catch (InvalidOperationException ex) when (IsCleanerBusy(ex))
            {
                // The service refused because another clean is already running
                _heroNote = "Another clean is running — try again shortly";
                AppendLog("Clean refused: another clean is running.");
            }
            catch (Exception ex)
            {
                _heroNote = "Clean didn't finish — see Details";
                AppendLog("Clean error: " + SecurityHelper.SanitizeError(ex));
            }
            finally
            {
                // The results are rendered again even after a failure or cancel, so partly cleaned
                // categories show their new state.
                RenderResults();
                SetBusy(false);
                // Show the freshly written ledger row immediately
                if (IsLoaded) RefreshCleansAsync();
                // Only clear the shared source if it is still this run's. Another run may have
                // replaced it, and its source must stay reachable for cancellation.
                if (ReferenceEquals(_cts, cts)) _cts = null;
                cts.Dispose();
            }
        }

        // ==================== Clean Windows (DISM) ====================
        private async void DismAnalyze_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            var cts = _cts = new CancellationTokenSource();
            _dism = DismState.Analyzing;
            RenderDism();
            SetBusy(true, "Analyzing the Windows component store…");
            try
            {
                var (ok, summary) = await MainWindow.JunkSvc.AnalyzeComponentStoreAsync(cts.Token);
                var packages = ParseReclaimablePackages(summary);
                // The cancelled check is read from the token after the await. A cancelled analyze
                // that still returned normally therefore records nothing.
                _dism = JudgeAnalysis(cts.IsCancellationRequested, ok, packages);
                _dismRecommended = _dism == DismState.Recommended;
                // A missing count stays null here. RenderDism then leaves out the package count
                // rather than showing "0 reclaimable packages".
                _dismPackages = packages; // null unless the count was actually parsed
                if (_dism == DismState.AnalyzeFailed)
                    AppendLog("DISM printed no reclaimable-package count, so the check is treated as failed, not as \"no cleanup needed\".");
                // A cancelled analyze records no check
                if (_dism == DismState.NotAnalyzed)
                {
                    _dismAt = null;
                    _dismDetail = "";
                }
                else
                {
                    _dismAt = DateTime.Now;
                    _dismDetail = _dism == DismState.AnalyzeFailed
                        ? "DISM didn't report the component store"
                        : summary;
                }
            }
            catch (OperationCanceledException)
            {
                _dism = DismState.NotAnalyzed; _dismRecommended = false;
            }
            catch (Exception ex)
            {
                _dism = DismState.AnalyzeFailed; _dismRecommended = false;
                _dismDetail = SecurityHelper.SanitizeError(ex);
            }
            finally
            {
                SetBusy(false);
                RenderDism();
                // Only clear the shared source if it is still this run's, for the same reason as
                // in the scan and clean handlers.
                if (ReferenceEquals(_cts, cts)) _cts = null;
                cts.Dispose();
            }
        }

        /// <summary>The analyze verdict: a cancelled analyze records nothing; a recommendation
        /// wins even without a parsed count; "no cleanup needed" requires a parsed count.
        /// Anything else is AnalyzeFailed.</summary>
        internal static DismState JudgeAnalysis(bool cancelled, bool recommended, int? reclaimablePackages)
        {
            if (cancelled) return DismState.NotAnalyzed;
            if (recommended) return DismState.Recommended;
            if (reclaimablePackages is int) return DismState.NotNeeded;
            return DismState.AnalyzeFailed;
        }

        private async void DismClean_Click(object sender, RoutedEventArgs e)
        {
            // Clean now is only accepted after an analyze returned Recommended. This is checked
            // here as well as by the button's enabled state.
            if (!IsLoaded || _busy || !_dismRecommended) return;
            var decision = MessageBox.Show(
                "Run deep Windows cleanup now?\n\n" +
                "Uses the built-in DISM engine to remove superseded Windows Update components from the component store (WinSxS). It can take several minutes and CANNOT be undone — recent updates stay uninstallable, older superseded ones are removed. A system restore point is attempted first (System Restore is off on many PCs). It can't be stopped once started. Don't run this while gaming.",
                "Deep Windows cleanup", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (decision != MessageBoxResult.OK) return;

            _dism = DismState.Running;
            _dismDetail = "Starting…";
            RenderDism();
            SetBusy(true, "Deep Windows cleanup — several minutes…");
            try
            {
                // No token is passed, so this run cannot be cancelled. The confirmation text tells
                // the user the same. It also never sets _cts, so LeaveStops and OnUnloaded do not
                // see it.
                var ok = await MainWindow.JunkSvc.RunComponentCleanupAsync(line =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        AppendLog(line);
                        // Only live output while Running replaces the subtitle. A line that
                        // arrives after the final state has been set must not overwrite the result
                        // text.
                        if (_dism == DismState.Running)
                        {
                            // reuse the tile's subtitle for the live status line
                            _dismDetail = line.Trim();
                            if (IsLoaded) RenderDism();
                        }
                    })), default(CancellationToken));
                // Once a run has finished, Clean now stays disabled until a new analyze recommends
                // it again.
                _dismRecommended = false;
                _dism = ok ? DismState.Done : DismState.Incomplete;
                _dismAt = DateTime.Now;
            }
            catch (Exception ex)
            {
                _dism = DismState.Failed;
                _dismDetail = SecurityHelper.SanitizeError(ex);
            }
            finally
            {
                SetBusy(false);
                RenderDism();
            }
        }

        /// <summary>
        /// A refusal from the service is recognised only by its message text. If that wording
        /// changes, the refusal falls through to the generic error path.
        /// </summary>
        private static bool IsCleanerBusy(InvalidOperationException ex) =>
            ex.Message.Contains("already in progress", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// "Reclaimable Packages : 164" from DISM's analyze summary, or null when the count cannot
        /// be found. Callers must never read null as zero.
        /// </summary>
        internal static int? ParseReclaimablePackages(string? summary)
        {
            if (string.IsNullOrEmpty(summary)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(
                summary, @"Reclaimable Packages\s*:\s*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // "Reclaimable Packages : 164" gives 164, and a match in any letter case counts. A
            // summary with no such line gives null. So does a digit run too large for int, because
            // TryParse fails.
            return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : null;
        }

        // ==================== Daily/finds chips ====================
        private void DailyChip_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            MainWindow.Instance?.NavigateTo("NavMaintain");
        }

        private void BinChip_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            MainWindow.Instance?.NavigateTo("NavRestore");
        }

        // ==================== Footer links ====================
        private void History_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            MainWindow.Instance?.NavigateTo("NavHistory");
        }

        private void DriveHealth_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            MainWindow.Instance?.NavigateTo("NavStorage");
        }

        private void Log_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            LogPopup.IsOpen = !LogPopup.IsOpen;
            if (LogPopup.IsOpen) LogScroller.ScrollToEnd();
        }

        // ==================== Item size popup ====================
        private void Size_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            if (sender is not Button b || b.Tag is not JunkCategory c) return;
            // Close first so reopening over a different chip actually repositions (classic WPF trap)
            InfoPopup.IsOpen = false;
            InfoPopup.DataContext = c;
            InfoPopup.PlacementTarget = b;
            // Right-align the popup under its chip (minus the popup width so it doesn't overflow)
            InfoPopup.HorizontalOffset = b.ActualWidth - 380;
            InfoPopup.IsOpen = true;
        }

        // ==================== Render ====================
        /// <summary>
        /// Build the two column lists, show/hide the empty states, then refresh the hero,
        /// primary button and chips.
        /// </summary>
        private void RenderResults()
        {
            var svc = MainWindow.JunkSvc;

            // Old handlers are removed before new ones are attached. Rendering again would
            // otherwise stack a second handler on every category.
            UnsubscribeItems();

            var cats = svc.Categories;
            SafeList.ItemsSource = cats.Where(c => c.Risk == JunkRisk.Safe).ToList();
            CautionList.ItemsSource = cats.Where(c => c.Risk == JunkRisk.Caution).ToList();

            foreach (var c in cats)
            {
                c.PropertyChanged += OnItemPropChanged;
                _subscribed.Add(c);
            }

            // Empty states follow the scanned list, not the selection
            bool scanned = cats.Count > 0;
            SafeEmpty.Visibility = scanned ? Visibility.Collapsed : Visibility.Visible;
            CautionEmpty.Visibility = scanned ? Visibility.Collapsed : Visibility.Visible;

            UpdateSelectedSize();

            // Snap the lists to whole rows once their containers have laid out
            Dispatcher.BeginInvoke(new Action(SnapLists), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>Every body height change re-snaps the lists to whole rows.</summary>
        private void ListBody_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!IsLoaded) return;
            SnapLists();
        }

        private void SnapLists()
        {
            SnapToWholeRows(SafeScroll, SafeList, SafeBody.RowDefinitions[1].ActualHeight);
            SnapToWholeRows(CautionScroll, CautionList,
                CautionBody.RowDefinitions[1].ActualHeight);
        }

        /// <summary>Caps the viewport at the last row boundary that fits the available height,
        /// whatever the per-row heights are (single-line vs wrapped).</summary>
        private static void SnapToWholeRows(ScrollViewer sv, ItemsControl list, double avail)
        {
            // A body that has not been measured (0) leaves the previous cap in place.
            if (avail <= 0) return;
            double consumed = 0;
            for (int i = 0; i < list.Items.Count; i++)
            {
                // A missing container or one not measured yet means layout has not happened, so
                // the cap is lifted instead of guessing. The Loaded-priority post and SizeChanged
                // will run this again.
                if (list.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement ct
                    || ct.ActualHeight <= 0)
                { sv.MaxHeight = double.PositiveInfinity; return; }   // containers not built yet
                // The 0.5 tolerance absorbs sub-pixel rounding. Example: avail 100 with rows 40,
                // 40, 40 gives consumed 80, so MaxHeight is 80 and shows two whole rows.
                if (consumed + ct.ActualHeight > avail + 0.5)
                { sv.MaxHeight = consumed > 0 ? consumed : avail; return; }
                consumed += ct.ActualHeight;
            }
            sv.MaxHeight = double.PositiveInfinity;   // everything fits
        }

        private void OnItemPropChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes that affect the sums or the selection trigger a recompute. The work is
            // posted to the dispatcher so it runs on the UI thread whatever thread raised the
            // change.
            if (e.PropertyName is nameof(JunkCategory.IsSelected) or nameof(JunkCategory.SizeBytes) or nameof(JunkCategory.Cleaned))
                Dispatcher.BeginInvoke(new Action(UpdateSelectedSize));
        }

        // ==================== Selection / size math ====================
        /// <summary>
        /// Recompute the category sums, then the ring, the hero headline, the chips, and the
        /// primary button from the live selection.
        /// </summary>
        private void UpdateSelectedSize()
        {
            var svc = MainWindow.JunkSvc;
            var cats = svc.Categories;
            bool scanned = cats.Count > 0;

            var selected = cats.Where(c => c.IsSelected && !c.Cleaned).ToList();

            long selBytes = selected.Sum(c => c.SizeBytes);
            long reclaimable = svc.TotalReclaimableBytes; // all reclaimable found (footprint denominator)

            // Per-column category sums; unselected rows still count
            SafeTotal.Text = scanned ? FormatSize(cats.Where(c => c.Risk == JunkRisk.Safe).Sum(c => c.SizeBytes)) : "—";
            CautionTotal.Text = scanned ? FormatSize(cats.Where(c => c.Risk == JunkRisk.Caution).Sum(c => c.SizeBytes)) : "—";
            long resClean = svc.LastCleanUtc.HasValue ? svc.LastVerifiedFreedBytes : 0L;
            // The positive "freed" frame requires a verified total above the noise floor
            bool showCleaned = resClean >= NoiseFloorBytes && selected.Count == 0
                               && cats.Any(c => c.Cleaned);

            Ring.SetResourceReference(TelneVia.Controls.HeroRing.ArcBrushProperty,
                showCleaned ? "SuccessBrush" : "AccentBrush");

            if (!scanned)
            {
                Ring.IsUnknown = true;
                RingValue.Text = "—";
                RingCaption.Text = "not scanned";
            }
            else if (showCleaned)
            {
                Ring.IsUnknown = false;
                long denom = resClean + reclaimable;
                // Example: 200 MB freed and 300 MB still reclaimable gives an arc of 200 / 500 =
                // 0.4.
                Ring.Value = denom > 0 ? (double)resClean / denom : 0; // arc = freed share of the pass
                // Passing the freed size as both arguments picks the unit from the freed amount
                // itself.
                var (n, u) = RingPair(resClean, resClean);
                RingValue.Text = n;
                RingCaption.Text = $"{u} freed";
            }
            else
            {
                Ring.IsUnknown = false;
                // Example: 512 MB selected of 2 GB reclaimable gives a quarter arc. With nothing
                // reclaimable the arc is empty, which also avoids dividing by zero.
                Ring.Value = reclaimable > 0 ? (double)selBytes / reclaimable : 0;
                var (n, unit) = RingPair(selBytes, reclaimable);
                RingValue.Text = n;
                RingCaption.Text = "of " + FormatRingTotal(reclaimable, unit);
            }

            HeroKicker.Text = svc.LastScanTime.HasValue ? "Measured " + Stamp(svc.LastScanTime.Value) : "";
            HeroKicker.Visibility = HeroKicker.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            long rbBytes = selected.FirstOrDefault(c => c.IsRecycleBin)?.SizeBytes ?? 0;

            string heroText;
            // Priority order: the running operation's text, then the last outcome note, then the
            // scan and selection state.
            if (_busy && _busyText != null) heroText = _busyText;
            else if (_heroNote != null) heroText = _heroNote;
            else if (!scanned) heroText = "Not scanned yet";
            else if (selected.Count == 0)
                heroText = cats.Any(c => c.Cleaned) ? "Nothing left selected" : "Nothing selected";
            else if (rbBytes > 0 && rbBytes * 2 >= selBytes) heroText = "Selection is mostly your Recycle Bin";
            else heroText = selected.Count == 1 ? "1 category selected" : $"{selected.Count} categories selected";
            HeroTitle.Text = heroText;

            // The recovery handoff shows whenever the Recycle Bin is in the selection
            BinChip.Visibility = rbBytes > 0 ? Visibility.Visible : Visibility.Collapsed;

            CautionChip.Visibility = selected.Any(c => c.Risk == JunkRisk.Caution)
                                     ? Visibility.Visible : Visibility.Collapsed;

            // Button reads "Scan" until the first scan has produced a list
            if (!scanned)
            {
                PrimaryText.Text = "Scan";
                PrimaryIcon.Data = System.Windows.Media.Geometry.Parse("M 21 12 a 9 9 0 1 1 -2.6 -6.4 L 21 8 M 21 3 v 5 h -5");
                BtnPrimary.IsEnabled = !_busy;
                BtnRescan.Visibility = Visibility.Collapsed;
            }
            else
            {
                PrimaryText.Text = selBytes > 0 ? "Clean " + FormatSize(selBytes) : "Clean";
                PrimaryIcon.Data = System.Windows.Media.Geometry.Parse("M 4 7 h 16 M 10 11 v 6 M 14 11 v 6 M 6 7 l 1 13 h 10 l 1 -13 M 9 7 V 4 h 6 v 3");
                // Clean stays disabled for a selection that adds up to zero bytes, not just for an
                // empty one.
                BtnPrimary.IsEnabled = !_busy && selected.Count > 0 && selBytes > 0;
                BtnRescan.Visibility = Visibility.Visible;
                BtnRescan.IsEnabled = !_busy;
            }
        }

        private void UnsubscribeItems()
        {
            foreach (var c in _subscribed) c.PropertyChanged -= OnItemPropChanged;
            _subscribed.Clear();
        }

        // ==================== Busy toggling ====================
        private void SetBusy(bool busy, string? text = null)
        {
            _busy = busy;
            // The busy text is dropped when the view goes idle so it can't outlive the operation.
            _busyText = busy ? text : null;
            BtnDismAnalyze.IsEnabled = !busy;
            BtnDismClean.IsEnabled = !busy && _dismRecommended;
            // Re-evaluate the CTA enablement with the new busy state
            UpdateSelectedSize();
        }

        // ==================== Chips ====================
        /// <summary>Daily-clean chip dot tints truthfully: green when the daily guard is on.</summary>
        private void RefreshDailyChip()
        {
            bool on = false;
            // Guardian may not be started yet. The chip then shows "off".
            try { on = MainWindow.Guardian.AutoCleanEnabled; } catch { /* Guardian not started */ }
            DailyDot.SetResourceReference(Shape.FillProperty, on ? "SuccessBrush" : "TextMutedBrush");
            DailyText.Text = on ? "Daily clean · on" : "Daily clean · off";
            AutomationProperties.SetName(DailyChip, "Daily clean is " + (on ? "on" : "off") + ". Change it in Maintain");
        }

        private void RenderDism()
        {
            string title, sub;
            switch (_dism)
            {
                case DismState.Analyzing:
                    title = "Analyzing…"; sub = "This can take a minute"; break;
                // A parsed count is shown before the check time. Without a count, only the time is
                // shown.
                case DismState.Recommended:
                    title = "Cleanup recommended";
                    sub = (_dismPackages is int p ? $"{p} reclaimable package{(p == 1 ? "" : "s")} · " : "") + TimeOf(_dismAt);
                    break;
                case DismState.NotNeeded:
                    title = "No cleanup needed";
                    sub = "Checked " + TimeOf(_dismAt);
                    break;
                case DismState.AnalyzeFailed:
                    title = "Analyze failed"; sub = _dismDetail; break;
                case DismState.Running:
                    title = "Cleaning up…"; sub = _dismDetail; break;
                case DismState.Done:
                    title = "Cleanup finished"; sub = "A restart may be needed"; break;
                case DismState.Incomplete:
                    title = "Cleanup didn't finish"; sub = "DISM's exit code is in Details"; break;
                case DismState.Failed:
                    title = "Cleanup failed"; sub = _dismDetail; break;
                default:
                    title = "Not analyzed yet"; sub = "Checks the component store"; break;
            }
            DismTitle.Text = title;
            DismSub.Text = sub;
            // The subtitle may be cut off; the full detail shows on hover
            DismSub.ToolTip = string.IsNullOrEmpty(_dismDetail) ? null : _dismDetail;

            // icon tile turns amber when there's something actionable
            DismTile.Style = (Style)FindResource(_dism == DismState.Recommended ? "DsIconTileWarn" : "DsIconTile");

            // This matches SetBusy, so a render during a run cannot enable Clean now.
            BtnDismClean.IsEnabled = !_busy && _dismRecommended;
        }

        // ==================== Last clean / earlier bars ====================
        /// <summary>
        /// Reads the cleaner's own run history off the UI thread, then renders it.
        /// </summary>
        private async Task RefreshCleansAsync()
        {
            List<JunkCleanerService.LedgerEntry> entries;
            try
            {
                entries = await Task.Run(() => MainWindow.JunkSvc.ReadLedger()); // pure disk read
            }
            catch
            {
                // An unreadable ledger is shown as "no cleans" instead of failing the view.
                entries = new List<JunkCleanerService.LedgerEntry>();
            }
            // The view may have been unloaded while the ledger was read, so nothing is rendered
            // into a detached control.
            if (!IsLoaded) return;
            _ledger = entries;
            RenderCleans();
        }

        /// <summary>Earlier runs shown below the last one, newest first.</summary>
        private const int MaxEarlierRows = 4;
        private void RenderCleans()
        {
            var svc = MainWindow.JunkSvc;

            // Rebuilt from scratch every time
            EarlierList.Children.Clear();
            LastBar.Children.Clear();
            LastBar.ColumnDefinitions.Clear();

            if (_ledger.Count == 0)
            {
                LastLabel.Text = "LAST";
                // No cleans ever: show the empty form
                LastNumber.Text = "—";
                LastNumber.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "TextMutedBrush");
                LastUnit.Text = " No cleans yet";
                LastBar.Visibility = Visibility.Collapsed;
                LastRemoved.Visibility = Visibility.Collapsed;
                PairedRows.Visibility = Visibility.Collapsed;
                EarlierLabel.Visibility = Visibility.Collapsed; // no dead label
                return;
            }

            // The ledger is treated as oldest-first, so the last entry is the most recent run.
            var last = _ledger[^1];
            var (trigger, cancelled) = TriggerOf(last.Trigger);
            var lastUtc = ParseUtc(last.TimestampUtc);
            // Context label first; the headline number below carries the emphasis
            LastLabel.Text = ("LAST · " + (lastUtc is { } x ? StampLong(x) : "—")
                                               + (trigger == "Manual" ? "" : " · " + trigger)
                                               + (cancelled ? " · STOPPED" : "")).ToUpperInvariant();

            // The in-memory run figures apply only when they belong to this same ledger entry
            var svcUtc = svc.LastCleanUtc;
            // The service's live split (pending and blocked) belongs to this ledger row only if
            // the timestamps agree to within a second. Both are converted to UTC first, so a local
            // and a UTC value for the same instant still match.
            bool sameRun = svcUtc.HasValue && lastUtc.HasValue
                           && Math.Abs((svcUtc.Value.ToUniversalTime() - lastUtc.Value.ToUniversalTime()).TotalSeconds) < 1;
            // Headline: the verified drive gain when above the floor, else what was removed
            if (last.VerifiedBytes >= NoiseFloorBytes)
            {
                var (valE, unitE) = SplitSize(last.VerifiedBytes);
                LastNumber.Text = valE;
                LastNumber.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "SuccessBrush");
                LastUnit.Text = " " + unitE + " freed";
            }
            else if (last.CleanedBytes > 0)
            {
                var (valR, unitR) = SplitSize(last.CleanedBytes);
                LastNumber.Text = valR;
                LastNumber.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "TextBrightBrush");
                LastUnit.Text = " " + unitR + " removed";
            }
            else
            {
                LastNumber.Text = "0";
                LastNumber.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "TextMutedBrush");
                LastUnit.Text = " B removed";
            }

            if (sameRun)
            {
                long verified = svc.LastVerifiedFreedBytes;
                long pending = svc.LastPendingReclaimBytes;
                long blocked = svc.LastBlockedBytes;
                BuildSplitBar(verified, pending, blocked);
                string byWhom = svc.LastBlockedBy.Length > 0 ? string.Join(" / ", svc.LastBlockedBy) : "";
                PendingLabel.Text = byWhom.Length > 0 ? "Frees when " + byWhom + " closes"
                                                      : "Frees when an app closes";
                PendingValue.Text = FormatSize(pending);
                PendingValue.SetResourceReference(TextBlock.ForegroundProperty,
                    pending > 0 ? "TextBrush" : "TextMutedBrush");
                BlockedValue.Text = FormatSize(blocked);
                BlockedValue.SetResourceReference(TextBlock.ForegroundProperty,
                    blocked > 0 ? "TextBrush" : "TextMutedBrush");
                PairedRows.Visibility = Visibility.Visible;
                // Small note with the removed size, only when there is a real gap above the floor
                bool showGap = last.VerifiedBytes >= NoiseFloorBytes && HasRemovedGap(last, pendingBytes: pending);
                LastRemoved.Text = showGap ? FormatSize(last.CleanedBytes) + " removed" : "";
                LastRemoved.Visibility = showGap ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                PairedRows.Visibility = Visibility.Collapsed;
                if (last.VerifiedBytes >= NoiseFloorBytes)
                {
                    BuildVerifiedBar(last.VerifiedBytes, last.CleanedBytes);
                }
                else
                {
                    // Not a silent filled 0% bar — gone entirely
                    LastBar.Visibility = Visibility.Collapsed;
                }
                // Below the floor there is no verified figure to compare the removed size with
                bool showGap = last.VerifiedBytes >= NoiseFloorBytes && HasRemovedGap(last);
                LastRemoved.Text = showGap ? FormatSize(last.CleanedBytes) + " removed" : "";
                LastRemoved.Visibility = showGap ? Visibility.Visible : Visibility.Collapsed;
            }

            // Earlier: up to MaxEarlierRows newest-first rows, each with its own proportion bar
            var earlier = _ledger.Reverse<JunkCleanerService.LedgerEntry>().Skip(1).Take(MaxEarlierRows).ToList();
            EarlierLabel.Visibility = earlier.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Bars are scaled to the largest visible earlier run, not to the LAST run. With a max
            // of 0 no fill is drawn.
            long max = earlier.Count > 0 ? earlier.Max(DisplayBytes) : 0; // bar = share of the largest visible earlier run
            for (int i = 0; i < earlier.Count; i++)
                EarlierList.Children.Add(BuildEarlierRow(earlier[i], max, gapAbove: i > 0));
            // One whole-row pass once the card's real bounds land
            Dispatcher.BeginInvoke(
                new Action(FitEarlier), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void EarlierHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!IsLoaded) return;
            FitEarlier();
        }

        private void FitEarlier() => CardListHost.FitWholeRows(EarlierHost, EarlierList);

        /// <summary>Below the floor the bar and number show what the run removed; above it, the
        /// verified drive gain.</summary>
        private static long DisplayBytes(JunkCleanerService.LedgerEntry e)
            => e.VerifiedBytes < NoiseFloorBytes ? e.CleanedBytes : e.VerifiedBytes;

        /// <summary>True when the removed size exceeds the verified gain plus what is still pending
        /// by at least the noise floor.</summary>
        private static bool HasRemovedGap(JunkCleanerService.LedgerEntry e, long pendingBytes = 0)
            => e.CleanedBytes - Math.Max(0L, e.VerifiedBytes) - Math.Max(0L, pendingBytes) >= NoiseFloorBytes;

        /// <summary>One earlier run: size, date and trigger on top, a proportion bar below,
        /// the full figures in the tooltip.</summary>
        private FrameworkElement BuildEarlierRow(JunkCleanerService.LedgerEntry en, long max, bool gapAbove)
        {
            var (trigger, cancelled) = TriggerOf(en.Trigger);
            bool verified = en.VerifiedBytes >= NoiseFloorBytes;
            long shown = DisplayBytes(en);

            var head = new DockPanel();
            var amount = new TextBlock { Style = (Style)FindResource(verified ? "DsMono" : "DsMonoSmall") };
            if (verified && HasRemovedGap(en))
            {
                var removed = new System.Windows.Documents.Run(FormatSize(en.CleanedBytes) + " removed · ") { FontSize = 12 };
                removed.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "TextMutedBrush");
                amount.Inlines.Add(removed);
                amount.Inlines.Add(new System.Windows.Documents.Run(FormatSize(shown)));
            }
            else
            {
                amount.Text = verified ? FormatSize(shown) : FormatSize(shown) + " removed";
                if (!verified) amount.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            }
            DockPanel.SetDock(amount, Dock.Right);
            head.Children.Add(amount);

            var date = new TextBlock { Style = (Style)FindResource("DsMonoSmall") };
            date.Text = ParseUtc(en.TimestampUtc) is { } ts
                ? ts.ToLocalTime().ToString("MMM d", CultureInfo.CurrentCulture)
                : "—";
            date.Margin = new Thickness(0, 0, 8, 0);
            head.Children.Add(date);

            head.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("DsMuted"),
                Text = trigger + (cancelled ? " · stopped" : "")
            });

            var track = new Border { Height = 6, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 6, 0, 0) };
            track.SetResourceReference(Border.BackgroundProperty, "SurfaceRaisedBrush");
            if (shown > 0 && max > 0)
            {
                var fill = new Grid();
                // The 2% floor keeps a tiny run visible next to a large one.
                double share = Math.Clamp((double)shown / max, 0.02, 1);
                fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(share, GridUnitType.Star) });
                // The 1e-6 keeps the remainder column positive when the share is exactly 1.
                fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0 - share + 1e-6, GridUnitType.Star) });
                var bar = new Border { CornerRadius = new CornerRadius(3) };
                bar.SetResourceReference(Border.BackgroundProperty, verified ? "SuccessBrush" : "TextMutedBrush");
                fill.Children.Add(bar);
                track.Child = fill;
            }

            var row = new StackPanel { Margin = new Thickness(0, gapAbove ? 10 : 0, 0, 0) };
            row.Children.Add(head);
            row.Children.Add(track);

            string tip = $"{trigger}{(cancelled ? " (stopped)" : "")} · removed {FormatSize(Math.Max(0L, en.CleanedBytes))} · drive gained {FormatSize(Math.Max(0L, en.VerifiedBytes))}";
            if (en.Categories.Length > 0)
                tip += Environment.NewLine + string.Join(", ", en.Categories);
            row.ToolTip = tip;
            return row;
        }

        private void BuildVerifiedBar(long verified, long cleaned)
        {
            // Share of the verified gain against the removed size, floored so the bar stays visible
            double vf = Math.Clamp((double)verified / Math.Max(verified, Math.Max(1, cleaned)), 0.02, 1);
            LastBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(vf, GridUnitType.Star) });
            LastBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0 - vf + 1e-6, GridUnitType.Star) });
            // Muted track with the verified part drawn on top of it
            var track = new Border { CornerRadius = new CornerRadius(4) };
            track.SetResourceReference(Border.BackgroundProperty, "SurfaceRaisedBrush");
            // The track spans both columns and the green bar stays in column 0, so the green part
            // covers the verified share of the track.
            Grid.SetColumnSpan(track, 2);
            LastBar.Children.Add(track);
            var vbar = new Border { CornerRadius = new CornerRadius(4) };
            vbar.SetResourceReference(Border.BackgroundProperty, "SuccessBrush");
            LastBar.Children.Add(vbar);
            LastBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Paired bar for the last clean: verified (green) + pending (hatched) + blocked (muted)
        /// in one track. Every present segment gets at least a 2% share so it stays visible;
        /// the exact split lives in the numbers beside the bar.
        /// </summary>
        private void BuildSplitBar(long verified, long pending, long blocked)
        {
            var parts = new List<(long Value, string? Brush, bool Hatch)>();
            if (verified > 0) parts.Add((verified, "SuccessBrush", false));
            if (pending > 0) parts.Add((pending, null, true));
            if (blocked > 0) parts.Add((blocked, "TextMutedBrush", false));
            // With nothing to show, the bar is hidden instead of drawn empty.
            if (parts.Count == 0) { LastBar.Visibility = Visibility.Collapsed; return; }
            // Shares are taken of the sum of the parts that are present. Example: 900 MB verified
            // and 100 MB pending gives 0.9 and 0.1. Because of the 2% floor, the shares can add up
            // to slightly more than 1.
            long parked = parts.Sum(p => p.Value);
            for (int i = 0; i < parts.Count; i++)
            {
                // The 2-pixel divider column goes before every segment except the first. That is
                // why each segment is placed in the last column added, not in column i.
                if (i > 0) LastBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2) }); // hairline divider
                LastBar.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(Math.Max(0.02, (double)parts[i].Value / parked), GridUnitType.Star)
                });
                var seg = new Border
                {
                    // only the outer ends are rounded
                    CornerRadius = new CornerRadius(i == 0 ? 4 : 0, i == parts.Count - 1 ? 4 : 0, i == parts.Count - 1 ? 4 : 0, i == 0 ? 4 : 0)
                };
                if (parts[i].Hatch) seg.Background = (Brush)FindResource("PendingHatch");
                else seg.SetResourceReference(Border.BackgroundProperty, parts[i].Brush!);
                Grid.SetColumn(seg, LastBar.ColumnDefinitions.Count - 1);
                LastBar.Children.Add(seg);
            }
            LastBar.Visibility = Visibility.Visible;
        }

        /// <summary>Split a persisted trigger into display label + cancelled flag.</summary>
        private static (string Label, bool Cancelled) TriggerOf(string raw)
        {
            bool cancelled = raw.EndsWith(":cancelled", StringComparison.OrdinalIgnoreCase);
            // The label is cut at the first colon. Example: "auto:cancelled" gives ("Daily",
            // true). Unknown triggers are title-cased as they stand.
            string t = cancelled ? raw[..raw.IndexOf(':')] : raw;
            string label = t.ToLowerInvariant() switch
            {
                "manual" => "Manual",
                "auto" => "Daily",       // the maintenance scheduler's auto pass
                "boost" => "Boost",
                "health" => "Tune-up",
                _ => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(t),
            };
            return (label, cancelled);
        }

        // ==================== Log ====================
        private void OnSvcLog(string msg) =>
            Dispatcher.BeginInvoke(new Action(() => AppendLog(msg)));

        private void AppendLog(string msg)
        {
            // Messages that arrive while the view is unloaded are dropped, not queued.
            if (!IsLoaded) return;

            // First message replaces the placeholder text
            if (!_logStarted)
            {
                LogText.Text = "";
                _logStarted = true;
            }

            LogText.Text += (LogText.Text.Length > 0 ? "\n" : "") + msg;

            // Keep the log tail bounded (~8 KB)
            if (LogText.Text.Length > 8000)
                LogText.Text = LogText.Text[^6000..];

            if (LogPopup.IsOpen) LogScroller.ScrollToEnd();
        }

        private bool _logStarted;

        // ==================== Shared conversion ====================
        private static string FormatSize(long b)
        {
            const long KB = 1024, MB = 1024 * 1024, GB = 1024L * 1024 * 1024;
            // Binary units with the precision set by scale. 5,368,709,120 bytes gives "5.00 GB",
            // and 1023 gives "1023 B".
            return b switch
            {
                >= GB => $"{b / (double)GB:F2} GB",
                >= MB => $"{b / (double)MB:F0} MB",
                >= KB => $"{b / (double)KB:F0} KB",
                _ => $"{b} B",
            };
        }

        /// <summary>Number + unit pair, so the unit can be painted dimmer.</summary>
        private static (string val, string unit) SplitSize(long b)
        {
            var s = FormatSize(b);
            int i = s.LastIndexOf(' ');
            // The split is on the last space, so "5.00 GB" gives ("5.00", "GB"). FormatSize always
            // puts a space before the unit.
            return (s[..i], s[(i + 1)..]);
        }

        /// <summary>Ring face: the selected number in the unit chosen by the total's scale.</summary>
        private static (string val, string unit) RingPair(long selected, long total)
        {
            // Same unit for both numbers, chosen by the total
            if (total >= 1L << 30) return ($"{selected / (double)(1L << 30):F2}", "GB");
            if (total >= 1L << 20) return ($"{selected / (double)(1L << 20):F0}", "MB");
            return ($"{selected / 1024.0:F0}", "KB");
        }

        /// <summary>The denominator beside the ring numerator, already in the numerator's unit.</summary>
        private static string FormatRingTotal(long total, string unit) => unit switch
        {
            "GB" => $"{total / (double)(1L << 30):F2} GB",
            "MB" => $"{total / (double)(1L << 20):F0} MB",
            _ => $"{total / 1024.0:F0} KB",
        };

        /// <summary>A clock time that KNOWS which clock: "10:35" (today) or "Jul 12 10:35".</summary>
        private static string Stamp(DateTime local)
            => local.Date == DateTime.Today ? local.ToString("HH:mm")
                                            : local.ToString("MMM d HH:mm", CultureInfo.CurrentCulture);

        /// <summary>Date and time of a clean in local time, locale-dependent month abbreviation.</summary>
        private static string StampLong(DateTime utcOrLocal)
            => utcOrLocal.ToLocalTime().ToString("MMM d HH:mm", CultureInfo.CurrentCulture);

        private static string TimeOf(DateTime? t) => t == null ? "" : Stamp(t.Value);

        private static DateTime? ParseUtc(string ts) =>
            DateTime.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt) ? dt : (DateTime?)null;

        // ==================== Converters ====================
        // A null/empty secondary line collapses entirely.
        public static readonly IValueConverter NonEmptyVisConverter =
            new ValueConverterShim(value => !string.IsNullOrWhiteSpace(value as string) ? Visibility.Visible : Visibility.Collapsed);
        public static readonly IValueConverter NotNullVisConverter =
            new ValueConverterShim(value => value != null ? Visibility.Visible : Visibility.Collapsed);

        public static readonly IValueConverter DisplayNameConverter =
            new ValueConverterShim(value => value is JunkCategory c
                ? c.Id switch
                {
                    "usertemp" => "Temp files (user)",
                    "wintemp" => "Temp files (system)",
                    "inetcache" => "Legacy web cache",
                    "deliveryopt" => "Delivery Optimization",
                    "devcaches" => "Developer caches",
                    _ => c.Name,
                }
                : "");

        public static readonly IMultiValueConverter SecondaryLineConverter =
            new MultiValueConverterShim(values =>
            {
                // A non-empty first value wins; otherwise the per-category line
                if (values.Length > 0 && values[0] is string exec && exec.Length > 0) return exec;
                if (values.Length < 2 || values[1] is not JunkCategory c) return "";
                return c.Id switch
                {
                    "browsercache" => "Logins, history, cookies kept",
                    "shadercache" => "Games stutter once · skipped in-game",
                    "winupdate" => "Re-downloaded if needed",
                    "winlogs" => "Troubleshooting only",
                    "prefetch" => "Slower first launch",
                    "launchercaches" => "Games and downloads kept",
                    "devcaches" => "Next build is slower once",
                    _ => "",
                };
            });

        /// <summary>
        /// Negative sizes display as 0 B, and a value that is not a long shows a dash.
        /// </summary>
        public static readonly IValueConverter MeasuredSizeConverter =
            new ValueConverterShim(value => value is long b ? FormatSize(Math.Max(0L, b)) : "—");

        /// <summary>One-way value converter backed by a delegate.</summary>
        private sealed class ValueConverterShim(Func<object?, object> convert) : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => convert(value);

            /// <summary>
            /// These converters only support one-way bindings. A two-way binding would throw here.
            /// </summary>
            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => throw new System.NotSupportedException();
        }

        /// <summary>One-way multi-value converter backed by a delegate.</summary>
        private sealed class MultiValueConverterShim(Func<object[], object> convert) : System.Windows.Data.IMultiValueConverter
        {
            public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => convert(values);

            public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
                => throw new System.NotSupportedException();
        }
    }
}
