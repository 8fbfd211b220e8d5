/*
 * Lets the user pick a fixed drive or a folder, runs the shared disk analyzer service on it, and
 * draws the service's last result as a size total, a meta line, a treemap of top-level folders, a
 * list of the largest files and a list of duplicate sets whose copies can be sent to the Recycle
 * Bin. The result and its root and scan time live on MainWindow.DiskAnalyzer, so they survive this
 * view being unloaded and are repainted when it loads again. The view keeps only UI state: the
 * chosen target, which lists and sets are expanded, and which paths it has recycled since the last
 * scan. On Loaded it subscribes to the service log, builds the drive segments once, repaints,
 * starts the "ago" timer and opens a pending duplicate review, in that order. Render repaints
 * everything and runs after load and after each scan; removals and toggles repaint only the parts
 * they affect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using TelneVia.Controls;
using TelneVia.Services;
using DiskAnalyzerService = TelneVia.Services.DiskAnalyzerService;
using UserControl = System.Windows.Controls.UserControl;

namespace TelneVia.Views
{
    public partial class DiskAnalyzerView : UserControl, IFixedCanvasPage, INavigationTarget, ILeaveGuard
    {
        // Geometry path data (24×24 grid).
        private const string SearchIcon = "M4 11 A7 7 0 1 0 18 11 A7 7 0 1 0 4 11 Z M 20 20 l -4 -4";
        private const string CopyIcon = "M10 8 H19 A2 2 0 0 1 21 10 V19 A2 2 0 0 1 19 21 H10 A2 2 0 0 1 8 19 V10 A2 2 0 0 1 10 8 Z M 16 8 V 5 a 2 2 0 0 0 -2 -2 H 5 a 2 2 0 0 0 -2 2 v 9 a 2 2 0 0 0 2 2 h 3";
        private const string TrashIcon = "M 4 7 h 16 M 9 7 V 4 h 6 v 3 M 6 7 l 1 13 a 1 1 0 0 0 1 1 h 8 a 1 1 0 0 0 1 -1 l 1 -13 M 10 11 v 6 M 14 11 v 6";
        private const string DiscIcon = "M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 Z M9.5 12 A2.5 2.5 0 1 0 14.5 12 A2.5 2.5 0 1 0 9.5 12 Z";
        private const string VideoIcon = "M4 6 H14 A2 2 0 0 1 16 8 V16 A2 2 0 0 1 14 18 H4 A2 2 0 0 1 2 16 V8 A2 2 0 0 1 4 6 Z M 16 10 l 6 -3 v 10 l -6 -3 z";
        private const string FileIcon = "M 14 3 H 7 a 2 2 0 0 0 -2 2 v 14 a 2 2 0 0 0 2 2 h 10 a 2 2 0 0 0 2 -2 V 8 z M 14 3 v 5 h 5 M 10 11 h 2 M 10 14 h 2 M 10 17 h 2";
        private const string ChevronDown = "M 6 9 l 6 6 6 -6";
        public double MinCanvasHeight => 700;
        private const string IdleFolders = "Scan to see where the space went";
        private const string IdleFiles = "Scan to list the largest files";
        private const string IdleDups = "Scan to find duplicate files";
        /// <summary>
        /// Number of duplicate sets listed while the set list is collapsed; the "Show all" toggle
        /// appears only when there are more sets than this.
        /// </summary>
        private const int CollapsedSets = 4;

        private const string ChevronUp = "M 6 15 l 6 -6 6 6";

        /// <summary>Folder chosen through the picker; null while a drive is the target.</summary>
        private string _pickedPath;
        /// <summary>
        /// Root string of the chosen drive as DriveInfo.Name returns it (for example "C:\"); Target
        /// falls back to it whenever no folder is picked.
        /// </summary>
        private string _selectedDrive;
        /// <summary>
        /// Set on the first FillDrives call so later Loaded events do not insert a second row of
        /// drive segments.
        /// </summary>
        private bool _drivesFilled;

        /// <summary>True while a scan is running.</summary>
        private bool _busy;

        /// <summary>
        /// Indexes into LastResult.Duplicates whose copies are listed; cleared after each completed
        /// scan because the indexes refer to the previous result.
        /// </summary>
        private readonly HashSet<int> _expandedSets = new();
        /// <summary>
        /// Paths this view has recycled since the last completed scan, matched case-insensitively;
        /// they drive the dimmed rows, the "Removed" lines and the recoverable total in the
        /// headline.
        /// </summary>
        private readonly HashSet<string> _removed = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Switches the file list between 6 rows and up to MaxRestLines rows.
        /// </summary>
        private bool _filesExpanded;
        /// <summary>
        /// Switches the duplicate list between CollapsedSets sets and every set.
        /// </summary>
        private bool _setsExpanded;
        // One-shot from OnNavigatedTo("duplicates"); consumed by ApplyPendingReview on
        // Loaded or immediately if already loaded.
        private bool _pendingReview;
        /// <summary>
        /// Header button of set 0 from the latest RenderDups, reset to null on each render;
        /// ReviewDuplicates focuses it.
        /// </summary>
        private Button _firstSetButton;

        private DispatcherTimer _agoTimer;
        /// <summary>
        /// Token source of the running scan; LeaveStops reports a scan while it is non-null and not
        /// yet cancelled.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// The "…" overflow segment; it exists only when there are more than four fixed drives.
        /// </summary>
        private RadioButton _moreSeg;

        public DiskAnalyzerView()
        {
            InitializeComponent();
            // The service log subscription is made in OnLoaded rather than here so OnUnloaded can
            // drop it and a later load can take it up again.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnVisibleChanged;
        }

        // "12 min ago" must tick while the view stays open; the timer only runs while visible.
        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Both checks are needed: IsVisibleChanged can arrive while the view is not loaded,
            // and RefreshMetaLine writes to live TextBlocks.
            if (IsVisible && IsLoaded)
            {
                RefreshMetaLine();
                StartAgoTimer();
            }
            else
                StopAgoTimer();
        }

        private void StartAgoTimer()
        {
            // Idempotent: OnLoaded and OnVisibleChanged can both start it.
            if (_agoTimer != null) return;
            // One minute suits the resolution of Ago, whose finest step after "just now" is whole
            // minutes.
            _agoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            // The tick checks IsLoaded itself, as RefreshMetaLine requires of every caller.
            _agoTimer.Tick += (_, _) => { if (IsLoaded) RefreshMetaLine(); };
            _agoTimer.Start();
        }

        private void StopAgoTimer()
        {
            _agoTimer?.Stop();
            // Nulling the field lets the next StartAgoTimer create a fresh timer instead of
            // returning early.
            _agoTimer = null;
        }

        /// <summary>Cheap meta-line refresh, fired from the ago-timer and whenever the page is
        /// re-shown. Callers guard IsLoaded: this mutates a live TextBlock.</summary>
        private void RefreshMetaLine()
        {
            var da = MainWindow.DiskAnalyzer;
            // While a scan runs the meta line shows service log text, and with no result there is
            // nothing to describe, so both cases leave it alone.
            if (_busy || da.LastResult is not { } r) return;
            BuildMetaLine(r, da.LastRoot ?? "", da.LastScanUtc);
        }

        /// <summary>Names the running scan for the leave guard; null when no scan is in flight.</summary>
        public string LeaveStops => (_cts is { IsCancellationRequested: false })
            ? "the disk scan"
            : null;

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Dropping the handler stops the service from posting log text into a view that is no
            // longer loaded.
            MainWindow.DiskAnalyzer.OnLog -= OnSvcLog;
            StopAgoTimer();
            // Cancelling asks the running AnalyzeAsync to stop; the empty catch keeps unloading
            // from failing on any exception Cancel throws.
            try { _cts?.Cancel(); } catch { }
        }

        private void OnSvcLog(string msg)
        {
            // The text is posted to the dispatcher so the TextBlock is only touched on the UI
            // thread, whichever thread raises OnLog.
            _ = Dispatcher.BeginInvoke(() =>
            {
                // Log text replaces the meta line only during a scan; Inlines are cleared first
                // because BuildMetaLine fills the line with Runs.
                if (IsLoaded && _busy) { MetaText.Inlines.Clear(); MetaText.Text = msg; }
            });
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
                return;
            // Re-loading after an Unloaded must not stack a second subscription.
            MainWindow.DiskAnalyzer.OnLog -= OnSvcLog;
            MainWindow.DiskAnalyzer.OnLog += OnSvcLog;
            if (!_drivesFilled)
                FillDrives();
            // Render paints whatever result the service already holds, so a scan from an earlier
            // visit shows again on return.
            Render();
            if (IsVisible)
                StartAgoTimer();
            // Runs after Render so the duplicate panel exists before the review expands and
            // focuses it.
            ApplyPendingReview();
        }

        /// <summary>INavigationTarget. A "duplicates" argument asks the page to open the
        /// duplicate review once it is loaded.</summary>
        public void OnNavigatedTo(object arg)
        {
            // Any other argument clears a request left over from an earlier navigation.
            _pendingReview = arg is string s && s.Equals("duplicates", StringComparison.OrdinalIgnoreCase);
            // Already loaded: OnLoaded won't fire again for this navigation.
            if (IsLoaded)
                ApplyPendingReview();
        }

        /// <summary>Consumes the pending review request; it only opens the review when the
        /// last result holds duplicates.</summary>
        private void ApplyPendingReview()
        {
            if (!_pendingReview) return;
            _pendingReview = false;
            // A null result counts as zero duplicates, so the request is dropped without opening
            // anything.
            if ((MainWindow.DiskAnalyzer.LastResult?.Duplicates.Count ?? 0) > 0)
                ReviewDuplicates();
        }

        private void FillDrives()
        {
            _drivesFilled = true;
            var fixedDrives = new List<string>();
            // At most four segments: with four or fewer drives each gets its own, with more the
            // first three get one each and the rest share a "…" segment; for six drives C to H,
            // that is C, D, E plus a menu holding F, G and H.
            const int maxDirect = 4;
            try
            {
                // Only fixed drives that report ready are listed; an exception while enumerating
                // ends the loop and keeps the drives collected so far.
                foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
                    fixedDrives.Add(d.Name);
            }
            catch { }

            var directCount = fixedDrives.Count > maxDirect ? maxDirect - 1 : fixedDrives.Count;
            for (var i = 0; i < directCount; i++)
                Segments.Children.Insert(i, DriveRadio(fixedDrives[i]));

            // The last scanned root is used below to re-check the segment the user scanned last
            // time.
            var last = MainWindow.DiskAnalyzer.LastRoot;
            if (fixedDrives.Count > maxDirect)
            {
                var more = new RadioButton
                {
                    Style = (Style)Resources["DriveSegment"],
                    GroupName = "DaTarget",
                    Content = "…"
                };
                _moreSeg = more;
                AutomationProperties.SetName(more, "More drives");
                var menu = new ContextMenu();
                // Shared by the closures of this menu: each item click sets it, each open of the
                // menu resets it, and the Closed handler reads it.
                var chose = false;
                foreach (var drv in fixedDrives.Skip(maxDirect - 1))
                {
                    // A local per item so each click handler selects its own drive.
                    var drive = drv;
                    var mi = new MenuItem { Header = DriveLabel(drive), Tag = drive };
                    mi.SetResourceReference(FontFamilyProperty, "MonoFont");
                    mi.Click += (_, _) =>
                    {
                        if (!IsLoaded) return;
                        chose = true;
                        // The overflow segment is relabelled and tagged before it is checked, so
                        // its Tag already names the drive when SelectDrive runs.
                        SetOverflowDrive(drive);
                        more.IsChecked = true;
                        SelectDrive(drive);
                    };
                    menu.Items.Add(mi);
                }
                more.Click += (_, _) =>
                {
                    if (!IsLoaded) return;
                    chose = false;
                    foreach (MenuItem item in menu.Items)
                    {
                        // An item is marked current only when a drive, not a folder, is the target
                        // and it is that drive.
                        var current = item.Tag is string t && _pickedPath == null &&
                            string.Equals(t, _selectedDrive, StringComparison.OrdinalIgnoreCase);
                        item.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
                        // Screen readers hear which drive is the current target.
                        AutomationProperties.SetItemStatus(item, current ? "current" : "");
                    }
                    menu.PlacementTarget = more;
                    menu.IsOpen = true;
                };
                // Closing the menu without a pick restores the previous target's check.
                menu.Closed += (_, _) => Dispatcher.BeginInvoke(() =>
                {
                    if (!chose && IsLoaded) RestoreTargetCheck();
                }, DispatcherPriority.Input);
                Segments.Children.Insert(directCount, more);
                // If the last scanned root is one of the overflow drives, the "…" segment takes
                // it, so the lookup below finds that segment through its Tag.
                var overflow = fixedDrives.Skip(maxDirect - 1).FirstOrDefault(d => last != null && string.Equals(d, last, StringComparison.OrdinalIgnoreCase));
                if (overflow != null)
                    SetOverflowDrive(overflow);
            }

            // Segments with a string Tag are drive segments; the last scanned root is preferred,
            // then the first such segment, so a previous folder scan or a missing root selects the
            // first drive.
            var lastSeg = Segments.Children.OfType<RadioButton>().FirstOrDefault(r => r.Tag is string d && last != null && string.Equals(d, last, StringComparison.OrdinalIgnoreCase));
            lastSeg ??= Segments.Children.OfType<RadioButton>().FirstOrDefault(r => r.Tag is string);
            if (lastSeg != null)
            {
                // The field is set directly because the Checked handler only calls SelectDrive
                // once the view is loaded.
                _selectedDrive = (string)lastSeg.Tag;
                lastSeg.IsChecked = true;
            }
        }

        private void SetOverflowDrive(string drive)
        {
            // Without overflow drives there is no "…" segment to relabel.
            if (_moreSeg == null) return;
            // Shows the chosen drive on the segment, for example "F: …", and stores it in Tag so
            // lookups by drive treat it like a direct segment.
            _moreSeg.Content = DriveLabel(drive) + " …";
            _moreSeg.Tag = drive;
            AutomationProperties.SetName(_moreSeg, "Drive " + DriveLabel(drive) + ", more drives");
        }

        /// <summary>Re-checks the segment of the current target: the picked folder, else the
        /// selected drive, else nothing.</summary>
        private void RestoreTargetCheck()
        {
            if (_pickedPath != null) { FolderSeg.IsChecked = true; return; }
            var match = Segments.Children.OfType<RadioButton>().FirstOrDefault(r =>
                r.Tag is string d && string.Equals(d, _selectedDrive, StringComparison.OrdinalIgnoreCase));
            if (match != null) { match.IsChecked = true; return; }
            // No segment carries the selected drive, for example when no fixed drive was found, so
            // every check is cleared.
            foreach (var r in Segments.Children.OfType<RadioButton>())
                r.IsChecked = false;
        }

        private RadioButton DriveRadio(string drive)
        {
            // The shared GroupName makes the direct segments and the "…" segment one exclusive
            // choice.
            var seg = new RadioButton
            {
                Style = (Style)Resources["DriveSegment"],
                GroupName = "DaTarget",
                Content = DriveLabel(drive),
                Tag = drive
            };
            AutomationProperties.SetName(seg, "Drive " + DriveLabel(drive));
            // Checks made by FillDrives before the view loads do not run SelectDrive; FillDrives
            // sets _selectedDrive itself.
            seg.Checked += (_, _) => { if (IsLoaded) SelectDrive(drive); };
            return seg;
        }

        /// <summary>
        /// Drops the trailing backslash, so "C:\" shows as "C:".
        /// </summary>
        private static string DriveLabel(string drive) => drive.TrimEnd('\\');

        private void SelectDrive(string drive)
        {
            _selectedDrive = drive;
            // Choosing a drive drops any picked folder, so Target becomes the drive and the folder
            // segment returns to its placeholder text.
            _pickedPath = null;
            FolderSegText.Text = "Folder…";
            FolderSeg.ToolTip = null;
            UpdateActionLabels();
        }

        private void Pick_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select a folder to analyze"
            };
            // A folder that no longer exists by the time the dialog returns is handled like a
            // cancel.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && Directory.Exists(dlg.SelectedPath))
            {
                _pickedPath = dlg.SelectedPath;
                FolderSegText.Text = TruncatePath(_pickedPath);
                FolderSeg.ToolTip = _pickedPath;
                FolderSeg.IsChecked = true;
            }
            else if (_pickedPath == null)
            {
                // A cancelled pick puts the check back on the selected drive.
                var match = Segments.Children.OfType<RadioButton>().FirstOrDefault(r =>
                    r.Tag is string d && string.Equals(d, _selectedDrive, StringComparison.OrdinalIgnoreCase));
                if (match != null) match.IsChecked = true;
                else FolderSeg.IsChecked = false;
            }
            UpdateActionLabels();
        }

        private static string TruncatePath(string p)
            => p.Length <= 30 ? p : "…" + p[^29..];

        /// <summary>
        /// A picked folder wins over the drive; null when neither exists.
        /// </summary>
        private string Target => _pickedPath ?? _selectedDrive;

        private string TargetLabel
        {
            get
            {
                // A folder target is labelled "folder" and not by its path, so button texts stay
                // short.
                if (_pickedPath != null) return "folder";
                return _selectedDrive == null ? "" : DriveLabel(_selectedDrive);
            }
        }

        private void Rescan_Click(object sender, RoutedEventArgs e) => Analyze();

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            // Makes the primary button's action match the label UpdateActionLabels chose: no
            // result scans, duplicates open the review, more than 6 top files toggles the list,
            // otherwise a scan; the two methods must change together.
            if (!IsLoaded || _busy) return;
            var r = MainWindow.DiskAnalyzer.LastResult;

            if (r is null)
            {
                Analyze();
                return;
            }

            if (r.Duplicates.Count > 0)
                ReviewDuplicates();
            else if (r.TopFiles.Count > 6)
            {
                _filesExpanded = !_filesExpanded;
                RenderFiles();
                UpdateActionLabels();
            }
            else
                Analyze();
        }

        private async void Analyze()
        {
            // async void and started from clicks, so _busy is the only guard against a second scan
            // starting while one is in flight.
            if (!IsLoaded || _busy) return;
            var root = Target;
            // Directory.Exists also holds for a drive root such as "D:\", so drives and folders
            // pass the same check.
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                MessageBox.Show("Pick a drive or folder first.", "Disk Analyzer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // _busy is set before SetBusyChrome because the renders it calls read _busy to disable
            // the remove buttons.
            _busy = true;
            SetBusyChrome(root);
            // The local copy lets finally dispose this scan's source and compare it with _cts.
            var cts = _cts = new CancellationTokenSource();
            try
            {
                await MainWindow.DiskAnalyzer.AnalyzeAsync(root, cts.Token);
                // Per-result state is cleared only after a completed scan; a cancelled or failed
                // scan keeps the removals and expansions it had.
                _removed.Clear();
                _expandedSets.Clear();
                _filesExpanded = false;
                _setsExpanded = false;
                // Returning here still runs finally, which skips the repaint when the view is
                // gone.
                if (!IsLoaded) return;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (IsLoaded)
                    MessageBox.Show($"Scan failed: {ex.Message}", "Disk Analyzer", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _busy = false;
                ScanHint.Visibility = Visibility.Collapsed;
                SetBusyBar(false);
                foreach (var r in Segments.Children.OfType<RadioButton>())
                    r.IsEnabled = true;
                // _cts is cleared only if it still refers to this scan's source, so LeaveStops
                // stops reporting a scan.
                if (_cts == cts) _cts = null;
                cts.Dispose();
                if (IsLoaded)
                    Render();
            }
        }

        /// <summary>
        /// Switches the page into scanning state: busy bar and hint shown, every action and drive
        /// segment disabled, and the meta line showing the root until log text replaces it.
        /// </summary>
        private void SetBusyChrome(string root)
        {
            ScanHint.Visibility = Visibility.Visible;
            SetBusyBar(true);
            BtnRescan.Visibility = Visibility.Visible;
            BtnRescan.IsEnabled = false;
            RescanText.Text = "Scanning…";
            BtnPrimary.IsEnabled = false;
            foreach (var r in Segments.Children.OfType<RadioButton>())
                r.IsEnabled = false;
            MetaText.Inlines.Clear();
            MetaText.Text = "Scanning " + root + " …";
            // With an earlier result on screen, the headline and primary text keep describing it
            // during the new scan.
            if (MainWindow.DiskAnalyzer.LastResult is null)
            {
                PrimaryText.Text = "Scanning…";
                HeadlineText.Text = "Scanning…";
            }
            // The lists are rebuilt so their remove buttons come up disabled while _busy is set.
            RenderFiles();
            RenderDups();
        }

        private void SetBusyBar(bool on)
        {
            BusyBar.IsIndeterminate = on;
            BusyBar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Full repaint from the service's last result; removals and toggles call the partial
        /// renders instead.
        /// </summary>
        private void Render()
        {
            var r = MainWindow.DiskAnalyzer.LastResult;
            if (r is null)
            {
                CountedValue.Text = "—";
                CountedUnit.Visibility = Visibility.Collapsed;
                if (!_busy)
                {
                    MetaText.Inlines.Clear();
                    MetaText.Text = "Pick a drive or a folder";
                }
                HeadlineText.Text = "Not scanned yet";
                // Neither chip applies before a first scan.
                CappedChip.Visibility = SkippedChip.Visibility = Visibility.Collapsed;
            }
            else
            {
                SplitSize(r.TotalBytes, out var num, out var unit);
                CountedValue.Text = num;
                CountedUnit.Text = unit + " counted";
                CountedUnit.Visibility = Visibility.Visible;
                if (!_busy)
                    BuildMetaLine(r, MainWindow.DiskAnalyzer.LastRoot ?? "", MainWindow.DiskAnalyzer.LastScanUtc);
                RenderHeadline(r);
                CappedChip.Visibility = r.Capped ? Visibility.Visible : Visibility.Collapsed;
                // With a result exactly one of the two chips shows: capped when the file count hit
                // the service's limit, skipped otherwise.
                SkippedChip.Visibility = r.Capped ? Visibility.Collapsed : Visibility.Visible;
            }
            RenderTreemap();
            RenderFiles();
            RenderDups();
            UpdateActionLabels();
        }

        /// <summary>The constructed "D:\ · 12,448 files · scanned 12 min ago" line, built from
        /// Runs so the path and count render in the monospace font.</summary>
        private void BuildMetaLine(DiskAnalyzerService.AnalysisResult r, string root, DateTime? whenUtc)
        {
            MetaText.Inlines.Clear();
            MetaText.Inlines.Add(Mono(root));
            MetaText.Inlines.Add(new Run(r.Capped ? " · first " : " · "));
            MetaText.Inlines.Add(Mono(r.FilesScanned.ToString("N0")));
            MetaText.Inlines.Add(new Run(" files"));
            if (whenUtc is { } when)
                MetaText.Inlines.Add(new Run(" · scanned " + Ago(when)));
        }

        private static Run Mono(string text)
        {
            var r = new Run(text);
            r.SetResourceReference(TextElement.FontFamilyProperty, "MonoFont");
            r.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
            return r;
        }

        private static string Ago(DateTime utc)
        {
            var span = DateTime.UtcNow - utc;
            if (span.TotalSeconds < 60) return "just now";
            // The casts truncate, so 119 minutes reads "1 h ago" and 59 minutes "59 min ago".
            if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
            if (span.TotalHours < 24) return $"{(int)span.TotalHours} h ago";
            // From 24 hours on, the local date is shown as day and short month.
            return "on " + utc.ToLocalTime().ToString("d MMM");
        }

        private void RenderHeadline(DiskAnalyzerService.AnalysisResult r)
        {
            // Each set adds one copy's size for every intact copy beyond the first; three 2 GB
            // copies with one already recycled leave two, so the set adds 2 GB.
            long recoverable = 0;
            foreach (var g in r.Duplicates)
            {
                var remaining = g.Paths.Count(p => !_removed.Contains(p));
                // A set left with one intact copy, or none, adds nothing.
                if (remaining > 1)
                    recoverable += g.SizeBytes * (remaining - 1);
            }

            // Only say what the scan actually established.
            if (r.Duplicates.Count == 0)
                HeadlineText.Text = NoDuplicatesText(r);
            else if (recoverable == 0)
                HeadlineText.Text = "No extra copies left";
            else
                HeadlineText.Text = DiskAnalyzerService.FormatSize(recoverable) + " found in extra copies";
        }

        /// <summary>Three ways to mean "no duplicates", and they are not the same claim -
        /// (1) a complete scan answers for every file in it, (2) a capped scan only for the
        /// files counted, (3) a capped duplicate check only for the largest candidates
        /// checked.</summary>
        internal static string NoDuplicatesText(DiskAnalyzerService.AnalysisResult r)
        {
            // The capped duplicate check is tested first because its claim is the narrowest of the
            // three.
            if (r.DuplicatesCapped)
                return $"No duplicates in the largest {r.DuplicateCandidatesChecked:N0} checked";
            if (r.Capped)
                return "No duplicates in the files counted";
            return "No duplicate files found";
        }

        private void UpdateActionLabels()
        {
            var da = MainWindow.DiskAnalyzer;
            var r = da.LastResult;
            // True when the current target is the root the last result came from, so the button
            // can say "Rescan" rather than "Scan D:".
            var same = r != null && Target != null && string.Equals(Target, da.LastRoot, StringComparison.OrdinalIgnoreCase);

            // While busy the buttons keep the disabled scanning state SetBusyChrome gave them.
            if (!_busy)
            {
                BtnRescan.Visibility = r != null ? Visibility.Visible : Visibility.Collapsed;
                BtnRescan.IsEnabled = true;
                RescanText.Text = same || Target == null ? "Rescan" : "Scan " + TargetLabel;
                BtnPrimary.IsEnabled = true;
            }

            if (_busy) return;

            if (r is null)
            {
                PrimaryText.Text = Target == null ? "Scan" : "Scan " + TargetLabel;
                PrimaryIcon.Data = Geo(SearchIcon);
            }
            else if (r.Duplicates.Count > 0)
            {
                PrimaryText.Text = "Review duplicates";
                PrimaryIcon.Data = Geo(CopyIcon);
            }
            else if (r.TopFiles.Count > 6)
            {
                // The count shown when collapsed is the expanded size: 25 top files reads "Show
                // top 25 files", 100 reads "Show top 40 files".
                PrimaryText.Text = _filesExpanded ? "Show top 6 files" : $"Show top {Math.Min(MaxRestLines, r.TopFiles.Count)} files";
                PrimaryIcon.Data = Geo(FileIcon);
            }
            else
            {
                PrimaryText.Text = same ? "Rescan" : "Scan " + TargetLabel;
                PrimaryIcon.Data = Geo(SearchIcon);
            }
        }

        /// <summary>
        /// Every size change of the host rebuilds all tiles from scratch.
        /// </summary>
        private void Treemap_SizeChanged(object sender, SizeChangedEventArgs e) => RenderTreemap();

        /// <summary>Draw label + size tiles across the host. A render measures
        /// its host itself, so host and tiles describe one layout.</summary>
        private void RenderTreemap()
        {
            TreemapCanvas.Children.Clear();
            var da = MainWindow.DiskAnalyzer;
            var r = da.LastResult;

            if (r is null)
            {
                FoldersMeta.Inlines.Clear();
                TreemapEmpty.Text = IdleFolders;
                TreemapEmpty.Visibility = Visibility.Visible;
                return;
            }

            FoldersMeta.Inlines.Clear();
            FoldersMeta.Inlines.Add(Mono(DriveOrFolderLabel(da.LastRoot ?? "")));
            FoldersMeta.Inlines.Add(new Run(r.Capped ? " top level · partial" : " top level"));

            // Folders with no counted bytes get no tile.
            var folders = r.Folders.Where(f => f.SizeBytes > 0).ToList();
            if (folders.Count == 0)
            {
                TreemapEmpty.Text = "No files counted";
                TreemapEmpty.Visibility = Visibility.Visible;
                return;
            }

            TreemapEmpty.Visibility = Visibility.Collapsed;

            double w = TreemapHost.ActualWidth, h = TreemapHost.ActualHeight;
            // Before layout the host has no size; the SizeChanged handler draws the tiles once it
            // has one.
            if (w <= 1 || h <= 1)
                return;

            // Captions, sizes and the host name all read the same slice list, so the
            // arrangement and its labels cannot disagree.
            var slice = new List<(string Label, long Size)>();
            string tip = null;
            // Up to four folders each get a tile; with more, the first three in the service's
            // order keep theirs and the rest merge into one tile, so seven folders give three
            // tiles and a "4 more" tile with their summed size.
            if (folders.Count <= 4)
                slice.AddRange(folders.Select(f => (FolderLabel(f.Name), f.SizeBytes)));
            else
            {
                slice.AddRange(folders.Take(3).Select(f => (FolderLabel(f.Name), f.SizeBytes)));
                var rest = folders.Skip(3).ToList();
                slice.Add(($"{rest.Count} more", rest.Sum(f => f.SizeBytes)));
                var restLines = rest.Take(MaxRestLines)
                    .Select(f => FolderLabel(f.Name) + "  " + DiskAnalyzerService.FormatSize(f.SizeBytes)).ToList();
                // The merged tile's tooltip lists at most MaxRestLines folders and ends with one
                // "+N smaller" line carrying the size of those left out.
                if (rest.Count > MaxRestLines)
                    restLines.Add($"+{rest.Count - MaxRestLines} smaller · {DiskAnalyzerService.FormatSize(rest.Skip(MaxRestLines).Sum(f => f.SizeBytes))}");
                tip = string.Join("\n", restLines);
            }

            // The accessible name lists at most the first 12 folders, with or without a merged
            // tile.
            AutomationProperties.SetName(TreemapHost,
                da.LastRoot + " by top-level folder" + (r.Capped ? ", partial count" : "") + ": "
                + string.Join(", ", folders.Take(12).Select(f => FolderLabel(f.Name) + " " + DiskAnalyzerService.FormatSize(f.SizeBytes))));

            // The layout area is enlarged by one margin and each tile is shrunk by one margin
            // below, so neighbours sit 3 apart while the outer tiles still reach the host's edges;
            // a single tile on a 300-wide host is laid out at 303 and drawn at 300.
            var tiles = OrderedTreemap(slice, w + MarginPerCard, h + MarginPerCard);
            for (var i = 0; i < tiles.Count; i++)
            {
                var t = tiles[i];
                // The merged tile is always the last slice, and only it takes the list tooltip.
                var isOthers = tip != null && i == slice.Count - 1;

                var tile = new Border
                {
                    Width = Math.Max(0, t.W - MarginPerCard),
                    Height = Math.Max(0, t.H - MarginPerCard),
                    CornerRadius = new CornerRadius(8),
                    ClipToBounds = true,
                    BorderThickness = new Thickness(1),
                    ToolTip = isOthers ? tip : t.Label + " · " + DiskAnalyzerService.FormatSize(t.Size),
                };
                tile.SetResourceReference(Border.BackgroundProperty, "SurfaceRaisedBrush");
                tile.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

                // Tiles of at least 110×64 show the size with a large number, tiles of at least
                // 56×47 show name and size in small text, and smaller tiles stay blank with only
                // their tooltip.
                var wide = tile.Width >= 110 && tile.Height >= 64;
                var readable = !wide && tile.Width >= 56 && tile.Height >= 47;
                if (wide || readable)
                {
                    tile.Padding = wide ? new Thickness(14, 12, 14, 12) : new Thickness(10, 6, 10, 6);
                    var stack = new StackPanel();

                    var name = new TextBlock
                    {
                        Text = t.Label,
                        FontSize = 13,
                        FontWeight = FontWeights.Medium,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    };
                    name.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
                    name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrightBrush");
                    stack.Children.Add(name);

                    // SplitSize lets the wide layout style the number and its unit apart.
                    SplitSize(t.Size, out var num, out var unit);
                    var sub = new TextBlock
                    {
                        Margin = new Thickness(0, wide ? 4 : 2, 0, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    };
                    if (wide)
                    {
                        var numRun = new Run(num)
                        {
                            FontSize = 20,
                            FontWeight = FontWeights.Medium,
                        };
                        numRun.SetResourceReference(TextElement.FontFamilyProperty, "MonoFont");
                        numRun.SetResourceReference(TextElement.ForegroundProperty, "TextBrightBrush");
                        var unitRun = new Run(" " + unit)
                        {
                            FontSize = 12,
                        };
                        unitRun.SetResourceReference(TextElement.FontFamilyProperty, "MainFont");
                        unitRun.SetResourceReference(TextElement.ForegroundProperty, "TextDimBrush");
                        sub.Inlines.Add(numRun);
                        sub.Inlines.Add(unitRun);
                    }
                    else
                    {
                        sub.Text = num + " " + unit;
                        sub.FontSize = 12;
                        sub.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
                        sub.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                    }
                    stack.Children.Add(sub);

                    tile.Child = stack;
                }

                Canvas.SetLeft(tile, t.X);
                Canvas.SetTop(tile, t.Y);
                TreemapCanvas.Children.Add(tile);
            }
        }

        // Smallest slice a tile may shrink to along the axis being cut.
        private const double MinTileWidth = 60, MinTileHeight = 52;
        // Gap between neighbouring tiles.
        private const double MarginPerCard = 3;
        // Slice-and-dice layout in item order: each item takes its share of the
        // remaining space along the longer axis; the last item takes what is left.
        internal static List<DiskAnalyzerService.Tile> OrderedTreemap(
            IReadOnlyList<(string Label, long Size)> items, double width, double height)
        {
            var result = new List<DiskAnalyzerService.Tile>();
            double x = 0, y = 0, w = width, h = height;

            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                long remaining = 0;
                // The sum covers this item and all later ones, with negative sizes counted as
                // zero.
                for (var k = i; k < items.Count; k++) remaining += Math.Max(0, items[k].Size);

                // The last item, or any item once nothing after it has size, takes the whole
                // remaining rectangle without moving the cut.
                if (i == items.Count - 1 || remaining <= 0)
                {
                    result.Add(new DiskAnalyzerService.Tile(item.Label, item.Size, x, y, w, h));
                    continue;
                }

                // Portrait space is cut horizontally (height floor), landscape vertically (width floor).
                var portrait = h >= w;
                var available = portrait ? h : w;
                var minAtAxis = portrait ? MinTileHeight : MinTileWidth;
                // This item's share of the remaining size, applied to the length of the axis being
                // cut.
                var consume = (double)Math.Max(0L, item.Size) / remaining * available;
                // Below two floors of room the unclamped share stands unchanged.
                if (available >= 2 * minAtAxis)
                    consume = Math.Clamp(consume, minAtAxis, available - minAtAxis);

                if (portrait)
                {
                    result.Add(new DiskAnalyzerService.Tile(item.Label, item.Size, x, y, w, consume));
                    y += consume;
                    h -= consume;
                }
                else
                {
                    result.Add(new DiskAnalyzerService.Tile(item.Label, item.Size, x, y, consume, h));
                    x += consume;
                    w -= consume;
                }
            }
            return result;
        }

        /// <summary>
        /// The service's parenthesised bucket names show without parentheses; any other folder name
        /// passes through as it is.
        /// </summary>
        private static string FolderLabel(string bucket) => bucket switch
        {
            "(root files)" => "root files",
            "(other)" => "other",
            _ => bucket
        };

        /// <summary>Short roots ("D:\") stay as they are; longer folder roots are truncated.</summary>
        private static string DriveOrFolderLabel(string root)
            => root.Length > 3 ? TruncatePath(root) : root;

        private void ToggleFiles_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            _filesExpanded = !_filesExpanded;
            RenderFiles();
            UpdateActionLabels();
        }

        // Expanded lists and the "more" tooltip are capped at this many rows.
        private const int MaxRestLines = 40;

        private void RenderFiles()
        {
            FilesPanel.Children.Clear();
            FilesMeta.Inlines.Clear();
            var r = MainWindow.DiskAnalyzer.LastResult;

            // With no result the idle text shows; with a result but no files, "No files counted"
            // shows.
            if (r is null || r.TopFiles.Count == 0)
            {
                FilesEmpty.Text = r is null ? IdleFiles : "No files counted";
                FilesEmpty.Visibility = Visibility.Visible;
                FilesScroll.Visibility = Visibility.Collapsed;
                BtnFilesToggle.Visibility = Visibility.Collapsed;
                return;
            }

            FilesEmpty.Visibility = Visibility.Collapsed;
            FilesScroll.Visibility = Visibility.Visible;

            var restMax = Math.Min(MaxRestLines, r.TopFiles.Count);
            // Collapsed shows up to 6 rows, expanded up to MaxRestLines; the header total below
            // sums only the rows shown.
            var shown = r.TopFiles.Take(_filesExpanded ? restMax : 6).ToList();

            SplitSize(shown.Sum(f => f.SizeBytes), out var num, out var unit);
            FilesMeta.Inlines.Add(new Run("top "));
            FilesMeta.Inlines.Add(Mono(shown.Count.ToString()));
            FilesMeta.Inlines.Add(new Run(" · "));
            FilesMeta.Inlines.Add(Mono(num));
            FilesMeta.Inlines.Add(new Run(" " + unit));

            foreach (var f in shown)
                FilesPanel.Children.Add(MakeFileRow(f.Path, f.SizeBytes, f.ModifiedUtc));

            // The toggle is offered only when there are more than 6 files to expand into.
            BtnFilesToggle.Visibility = r.TopFiles.Count > 6 ? Visibility.Visible : Visibility.Collapsed;
            FilesToggleText.Text = _filesExpanded ? "Show top 6" : $"Show top {restMax}";
            FilesChevron.Data = Geo(_filesExpanded ? ChevronUp : ChevronDown);
            // Collapsing scrolls back to the top so the six rows shown are in view.
            if (!_filesExpanded)
                FilesScroll.ScrollToTop();
        }

        /// <summary>
        /// Four columns: type icon, name above its directory, size, and the remove action; a
        /// recycled file keeps its row but is dimmed and its directory line reads "Removed".
        /// </summary>
        private Border MakeFileRow(string path, long size, DateTime modifiedUtc)
        {
            var removed = _removed.Contains(path);
            var row = new Border
            {
                MinHeight = 52,
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            row.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = IconTile(IconFor(path));
            grid.Children.Add(icon);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 6, 12, 6) };
            var name = Text(Path.GetFileName(path), 14, "TextBrightBrush");
            text.Children.Add(name);
            text.Children.Add(removed
                ? RemovedLine(Path.GetDirectoryName(path) ?? "", 12)
                : Text(Path.GetDirectoryName(path) ?? "", 12, "TextDimBrush"));
            text.ToolTip = removed ? path + "\nNo longer at this path" : $"{path}\nModified {modifiedUtc.ToLocalTime():yyyy-MM-dd}";
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var sizeText = Text(DiskAnalyzerService.FormatSize(size), 13, "TextBrush");
            sizeText.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
            Grid.SetColumn(sizeText, 2);
            grid.Children.Add(sizeText);

            var action = RemoveAction(path, Path.GetFileName(path), removed);
            action.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(action, 3);
            grid.Children.Add(action);

            if (removed)
            {
                icon.Opacity = 0.45;
                name.Opacity = 0.45;
                sizeText.Opacity = 0.45;
            }
            row.Child = grid;
            return row;
        }

        private void ToggleSets_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            _setsExpanded = !_setsExpanded;
            RenderDups();
        }

        /// <summary>Expand the top set, bring the duplicates card on screen and focus
        /// the first set.</summary>
        private void ReviewDuplicates()
        {
            var r = MainWindow.DiskAnalyzer.LastResult;
            if (r is null || r.Duplicates.Count == 0) return;
            _expandedSets.Add(0);
            RenderDups();
            DupScroll.ScrollToTop();
            DupCard.BringIntoView();
            // _firstSetButton was set by the RenderDups call just above; it stays null when the
            // set list is empty.
            _firstSetButton?.Focus();
        }

        /// <summary>
        /// Rebuilds the duplicate card: the status chip or the meta line, then the first
        /// CollapsedSets sets or all of them, each followed by its copies when expanded.
        /// </summary>
        private void RenderDups()
        {
            DupPanel.Children.Clear();
            DupMeta.Inlines.Clear();
            _firstSetButton = null;
            var r = MainWindow.DiskAnalyzer.LastResult;

            if (r is null)
            {
                DupEmpty.Text = IdleDups;
                DupEmpty.Visibility = Visibility.Visible;
                DupScroll.Visibility = Visibility.Collapsed;
                BtnSetsToggle.Visibility = Visibility.Collapsed;
                DupCappedChip.Visibility = Visibility.Collapsed;
                return;
            }

            // A capped check compared only the largest candidates, and says so instead of
            // claiming exact on files it never read.
            if (r.DuplicatesCapped)
            {
                DupCappedChip.Content = $"Checked largest {r.DuplicateCandidatesChecked:N0}";
                DupCappedChip.ToolTip = "Not every same-size file was compared · largest first";
                DupCappedChip.Visibility = Visibility.Visible;
                DupMeta.Visibility = Visibility.Collapsed;
            }
            else if (r.DuplicateSetsTruncated)
            {
                DupCappedChip.Content = "Top 200 sets shown";
                DupCappedChip.ToolTip = "More sets were found · these are the ones whose extra copies take the most space";
                DupCappedChip.Visibility = Visibility.Visible;
                DupMeta.Visibility = Visibility.Collapsed;
            }
            else
            {
                DupCappedChip.Visibility = Visibility.Collapsed;
                DupMeta.Visibility = Visibility.Visible;
                DupMeta.Inlines.Add(Mono(r.Duplicates.Count.ToString("N0")));
                DupMeta.Inlines.Add(new Run(r.Duplicates.Count == 1 ? " set · exact · 1 MB+" : " sets · exact · 1 MB+"));
                if (r.Capped)
                    DupMeta.Inlines.Add(new Run(" · partial"));
            }

            if (r.Duplicates.Count == 0)
            {
                DupEmpty.Text = NoDuplicatesText(r);
                DupEmpty.Visibility = Visibility.Visible;
                DupScroll.Visibility = Visibility.Collapsed;
                BtnSetsToggle.Visibility = Visibility.Collapsed;
                return;
            }

            DupEmpty.Visibility = Visibility.Collapsed;
            DupScroll.Visibility = Visibility.Visible;
            // Sets are added in result order, and their index is what _expandedSets remembers.
            var shown = _setsExpanded ? r.Duplicates.Count : Math.Min(CollapsedSets, r.Duplicates.Count);
            for (var i = 0; i < shown; i++)
                AddSet(r.Duplicates[i], i);

            BtnSetsToggle.Visibility = r.Duplicates.Count > CollapsedSets ? Visibility.Visible : Visibility.Collapsed;
            SetsToggleText.Text = _setsExpanded ? "Show fewer" : $"Show all {r.Duplicates.Count:N0}";
            SetsChevron.Data = Geo(_setsExpanded ? ChevronUp : ChevronDown);
        }

        /// <summary>
        /// Adds one set: a header button that toggles the set open or closed, and when open, an
        /// indented list with one row per copy.
        /// </summary>
        private void AddSet(DiskAnalyzerService.DuplicateGroup g, int index)
        {
            var expanded = _expandedSets.Contains(index);
            // The set is named after its first copy's file name; copies with a different name show
            // their full path below.
            var first = Path.GetFileName(g.Paths[0]);
            var header = new Grid { MinHeight = 52 };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });

            header.Children.Add(IconTile(IconFor(g.Paths[0])));

            var filename = Text(first, 14, "TextBrightBrush");
            filename.Margin = new Thickness(12, 0, 12, 0);
            Grid.SetColumn(filename, 1);
            header.Children.Add(filename);

            // Counts intact copies, so the header reads for example "2 × 1.5 GB" after one of
            // three copies is recycled.
            var remaining = g.Paths.Count(p => !_removed.Contains(p));
            var removed = g.Paths.Count - remaining;
            // Copies × size of one copy.
            var meta = Text($"{remaining} × {DiskAnalyzerService.FormatSize(g.SizeBytes)}", 13, "TextBrush");
            meta.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
            Grid.SetColumn(meta, 2);
            header.Children.Add(meta);

            var chev = new Icon
            {
                Size = 14,
                Data = Geo(expanded ? ChevronUp : ChevronDown),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            chev.SetResourceReference(Icon.ForegroundProperty, expanded ? "TextBrush" : "TextDimBrush");
            Grid.SetColumn(chev, 3);
            header.Children.Add(chev);

            var body = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = header,
            };
            body.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");

            var btn = new Button
            {
                Style = (Style)Resources["SetRowButton"],
                Content = body,
            };
            AutomationProperties.SetName(btn,
                $"{first}, {remaining} copies of {DiskAnalyzerService.FormatSize(g.SizeBytes)}" +
                (removed > 0 ? $", {removed} removed" : ""));
            AutomationProperties.SetItemStatus(btn, expanded ? "expanded" : "collapsed");
            btn.ToolTip = removed > 0 ? $"Compared by SHA-256 · {removed} removed" : "Compared by SHA-256";
            var captured = index;
            btn.Click += (_, _) =>
            {
                if (!IsLoaded) return;
                // Remove returns false when the index was not expanded, which then adds it, so
                // each click flips the set.
                if (!_expandedSets.Remove(captured))
                    _expandedSets.Add(captured);
                RenderDups();
            };
            if (index == 0)
                _firstSetButton = btn;
            DupPanel.Children.Add(btn);

            if (!expanded)
                return;

            var stack = new StackPanel();
            var inner = new Border
            {
                Margin = new Thickness(15, 0, 0, 8),
                Padding = new Thickness(16, 0, 0, 0),
                BorderThickness = new Thickness(2, 0, 0, 0),
                Child = stack,
            };
            inner.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            for (var i = 0; i < g.Paths.Count; i++)
            {
                var p = g.Paths[i];
                var removedPath = _removed.Contains(p);
                var name = Path.GetFileName(p);
                var dir = Path.GetDirectoryName(p) ?? "";
                // A copy with the same name as the first shows only its directory; a copy with
                // another name shows the full path.
                var diff = string.Equals(name, first, StringComparison.OrdinalIgnoreCase) ? dir : Path.Combine(dir, name);
                var grid = new Grid { MinHeight = 46 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var t = removedPath ? RemovedLine(diff, 13) : Text(diff, 13, "TextBrush");
                t.ToolTip = removedPath ? p + "\nNo longer at this path" : p;
                grid.Children.Add(t);

                // The first copy gets no remove button in the set list; a recycled copy gets
                // RemoveAction's empty 32×32 placeholder instead of a button.
                if (i > 0 || removedPath)
                {
                    var action = RemoveAction(p, name, removedPath, dir);
                    Grid.SetColumn(action, 1);
                    grid.Children.Add(action);
                }

                var row = new Border
                {
                    BorderThickness = new Thickness(0, i == 0 ? 0 : 1, 0, 0),
                    Child = grid,
                };
                row.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");
                stack.Children.Add(row);
            }

            DupPanel.Children.Add(inner);
        }

        /// <summary>
        /// "Removed" followed by the muted location, for rows whose file this view has already
        /// recycled.
        /// </summary>
        private static TextBlock RemovedLine(string where, double size)
        {
            var t = new TextBlock { FontSize = size, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            t.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
            var label = new Run("Removed");
            label.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
            var path = new Run(" · " + where);
            path.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
            t.Inlines.Add(label);
            t.Inlines.Add(path);
            return t;
        }

        /// <summary>Remove button for a file row or a duplicate-set copy. <paramref name="where"/>
        /// names the directory in the accessible name, since copies in a set share one
        /// filename.</summary>
        private FrameworkElement RemoveAction(string path, string name, bool removed,
            string where = null)
        {
            // A recycled path gets an empty 32×32 box in place of a button.
            if (removed)
                return new Border { Width = 32, Height = 32 };

            // Disabled while busy: a removal mid-scan would re-render the lists under the scan.
            var btn = new Button { Style = (Style)Resources["RowIconButton"], IsEnabled = !_busy,
                ToolTip = _busy ? "Available when the scan finishes" : "Move to Recycle Bin" };
            ToolTipService.SetShowOnDisabled(btn, true);
            btn.Content = new Icon { Size = 14, Data = Geo(TrashIcon) };
            AutomationProperties.SetName(btn, where == null
                ? "Move " + name + " to the Recycle Bin"
                : $"Move the copy of {name} in {where} to the Recycle Bin");
            // The button captures only the path; RemovePath re-reads the result and _removed when
            // clicked.
            btn.Click += (_, _) => RemovePath(path);
            return btn;
        }

        /// <summary>Recycle Bin only. False from the helper means the file is in use or
        /// protected.</summary>
        private void RemovePath(string path)
        {
            // Sends one path to the Recycle Bin through RecycleHelper, asks first when it is the
            // last intact copy of a set, and on success repaints the headline and both lists.
            if (!IsLoaded || _busy) return;

            // Removing the last intact copy of a set needs a confirmation.
            var r = MainWindow.DiskAnalyzer.LastResult;
            // Finds the set holding the path, matching case-insensitively like _removed.
            var group = r?.Duplicates.FirstOrDefault(g => g.Paths.Contains(path, StringComparer.OrdinalIgnoreCase));
            // The count includes the path being removed, so a set of two with one copy already
            // recycled has one left and triggers the question.
            if (group != null && group.Paths.Count(p => !_removed.Contains(p)) <= 1 &&
                MessageBox.Show("This is the last copy of " + Path.GetFileName(path) + ". Remove it?",
                    "Disk Analyzer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            if (RecycleHelper.Recycle(path))
            {
                // Recorded only after the helper succeeds, so a failed move changes no list.
                _removed.Add(path);
                // Only the headline and the two lists are repainted; the total, the meta line and
                // the treemap keep the scanned sizes until the next scan.
                if (r is not null) RenderHeadline(r);
                RenderFiles();
                RenderDups();
            }
            else
                MessageBox.Show("Could not move to Recycle Bin (in use or protected).", "Disk Analyzer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void DiskCleaner_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Navigation goes by MainWindow's key and does nothing when MainWindow.Instance is
            // null.
            MainWindow.Instance?.NavigateTo("NavJunk");
        }

        private void DriveHealth_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            MainWindow.Instance?.NavigateTo("NavStorage");
        }

        /// <summary>
        /// The extension is lower-cased first, so ".ISO" and ".iso" both get the disc icon; disc
        /// images, videos and everything else map to three icons.
        /// </summary>
        private static string IconFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".iso" or ".img" or ".vhd" or ".bin" or ".vhdx" or ".vmdk" => DiscIcon,
            ".wmv" or ".mp4" or ".mkv" or ".avi" or ".mov" or ".m4v" or ".flv" or ".webm" => VideoIcon,
            _ => FileIcon
        };

        private Border IconTile(string icon)
        {
            return new Border
            {
                Style = (Style)FindResource("DsIconTile"),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Icon { Size = 16, Data = Geo(icon), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
        }

        private static TextBlock Text(string text, double size, string brushKey)
        {
            var t = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            t.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
            t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            return t;
        }

        /// <summary>
        /// Splits a formatted size at its last space, so a string such as "12.4 GB" gives "12.4"
        /// and "GB"; a string without a space becomes the number with an empty unit.
        /// </summary>
        private static void SplitSize(long b, out string number, out string unit)
        {
            // Byte formatting belongs to the service; only the number/unit split stays local.
            var s = DiskAnalyzerService.FormatSize(b);
            var sp = s.LastIndexOf(' ');
            number = sp > 0 ? s[..sp] : s;
            unit = sp > 0 ? s[(sp + 1)..] : "";
        }

        private static Geometry Geo(string d)
        {
            var g = Geometry.Parse(d);
            // Each call parses a new Geometry; freezing makes it read-only, which WPF then uses
            // without change tracking.
            g.Freeze();
            return g;
        }
    }
}
