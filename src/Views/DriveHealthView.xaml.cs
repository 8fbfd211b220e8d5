/*
 * Runs a drive-health page built in code: ScanAsync asks the storage-health service for drives,
 * RenderDrives turns each into a card, and a second reliability pass fills in counters before a
 * second render. Card actions (Analyze, Defragment, ReTrim) share the _busy flag and the _cts
 * token, so only one drive task runs at a time. A task's results live in the drive objects and in
 * two dictionaries keyed by drive letter, which lets them survive RenderDrives rebuilding every
 * card from scratch. The disk-analyzer section has its own flag and token, runs the analyzer
 * service on a chosen root, and paints folder and duplicate bars from the service's last result.
 * OnUnloaded cancels both tokens, and LeaveStops names whichever task leaving would stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TelneVia.Controls;
using TelneVia.Services;

namespace TelneVia.Views
{
    // DRIVE HEALTH: per-drive cards (capacity, health status, temperature,
    // wear or fragmentation, power-on hours) with defrag / ReTrim / analysis
    // actions, a per-drive "is a deleted file still recoverable" outlook, a
    // disk analyzer (largest folders, duplicate files) and a myths panel.
    //
    // SCANS OFF THE UI THREAD: every drive read runs inside the services; this
    // class only touches the visual tree after an await, with a CTS that
    // OnUnloaded cancels.
    public partial class DriveHealthView : UserControl, IFixedCanvasPage, ILeaveGuard
    {
        /// <summary>
        /// Minimum height of every card, and the scroll cap for the drive area when the cards need
        /// more than one row.
        /// </summary>
        private const double CardHeight = 294;
        private const string SsdIcon = "M5 7 H19 A2 2 0 0 1 21 9 V15 A2 2 0 0 1 19 17 H5 A2 2 0 0 1 3 15 V9 A2 2 0 0 1 5 7 Z M 7 11 h 4 v 2 H 7 z M 14 11 h 3 M 14 13 h 3";
        private const string HddIcon = "M6 3 H18 A3 3 0 0 1 21 6 V18 A3 3 0 0 1 18 21 H6 A3 3 0 0 1 3 18 V6 A3 3 0 0 1 6 3 Z M7 11 A5 5 0 1 0 17 11 A5 5 0 1 0 7 11 Z M11 11 A1 1 0 1 0 13 11 A1 1 0 1 0 11 11 Z M 16 18 h 2";
        private const string DefragIcon = "M4 3 H9 A1 1 0 0 1 10 4 V9 A1 1 0 0 1 9 10 H4 A1 1 0 0 1 3 9 V4 A1 1 0 0 1 4 3 Z M15 3 H20 A1 1 0 0 1 21 4 V9 A1 1 0 0 1 20 10 H15 A1 1 0 0 1 14 9 V4 A1 1 0 0 1 15 3 Z M4 14 H9 A1 1 0 0 1 10 15 V20 A1 1 0 0 1 9 21 H4 A1 1 0 0 1 3 20 V15 A1 1 0 0 1 4 14 Z M15 14 H20 A1 1 0 0 1 21 15 V20 A1 1 0 0 1 20 21 H15 A1 1 0 0 1 14 20 V15 A1 1 0 0 1 15 14 Z";
        private const string SearchIcon = "M4 11 A7 7 0 1 0 18 11 A7 7 0 1 0 4 11 Z M 21 21 l -4.3 -4.3";
        private const string CheckIcon = "M 5 12 l 5 5 9 -10";
        private const string CrossIcon = "M 6 6 l 12 12 M 18 6 l -12 12";
        private const string AlertIcon = "M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 Z M 12 8 v 5 M 12 16 h 0.01";
        /// <summary>
        /// Stored in _fragMissing when an analysis ends without a percentage or fails; it becomes
        /// the tooltip of the FRAGMENTED tile's dash.
        /// </summary>
        private const string NoFragReading = "No reading from Windows' defrag";

        /// <summary>
        /// Replaced wholesale by each scan. Card click handlers capture entries of this list, and
        /// RunAnalyze/RunOptimize write the fragmentation fields on those same objects.
        /// </summary>
        private List<StorageHealthService.DriveHealth> _drives = new();
        /// <summary>
        /// The last status line per drive letter, matched case-insensitively. RenderDrives rebuilds
        /// every card, so this is what makes a message outlive the re-render; each new scan clears
        /// it.
        /// </summary>
        private readonly Dictionary<string, string> _cardStatus = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per drive letter, the reason an HDD's fragmentation tile shows a dash; with no entry the
        /// tile says "Not analyzed yet".
        /// </summary>
        private readonly Dictionary<string, string> _fragMissing = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Refilled by every RenderDrives with the new cards' buttons, so SetActionsEnabled only
        /// ever toggles buttons that are on screen.
        /// </summary>
        private readonly List<Button> _actionButtons = new();
        // Serializes drive analysis/optimization across the cards: a second
        // click must not start a second defrag/analysis on the machine.
        private bool _busy;
        /// <summary>
        /// Set as soon as a scan starts, so a later Loaded only rebuilds the recovery list instead
        /// of scanning again; reset when the page unloads mid-scan.
        /// </summary>
        private bool _scanned;
        /// <summary>
        /// False until the reliability pass finishes. It switches the counter placeholders from
        /// "Reading…" to "Not reported" and lets RenderDrives repaint the page status.
        /// </summary>
        private bool _reliabilityRead;
        /// <summary>
        /// The phrase LeaveStops returns while a card task holds _cts; RunAnalyze and RunOptimize
        /// overwrite it before creating their token.
        /// </summary>
        private string _actionStops = "the drive task";
        /// <summary>
        /// Token of the running card task, read by OnUnloaded and LeaveStops. Each task clears it
        /// in finally, but only if it still holds that task's own source.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Flag and token of the disk analyzer, separate from _busy, so an analyzer scan can run
        /// alongside a drive task.
        /// </summary>
        private bool _analyzing;
        private CancellationTokenSource _analyzeCts;
        /// <summary>
        /// Target of the disk analyzer; null until LoadRootChoicesAsync or the user sets one.
        /// </summary>
        private string _root;

        public double MinCanvasHeight => 700;
        /// <summary>
        /// A live card task is checked first, so when both kinds run, only the drive task is named.
        /// A source that has already been cancelled counts as not running, and null means leaving
        /// stops nothing.
        /// </summary>
        public string LeaveStops =>
            _cts is { IsCancellationRequested: false } ? _actionStops
            : _analyzeCts is { IsCancellationRequested: false } ? "the disk scan"
            : null;

        public DriveHealthView()
        {
            InitializeComponent();
            // Fills the myths panel once per instance; later loads reuse the rows.
            BuildTruthPanel();
            KeepClosingClick(RootPopup, BtnRoot);
            KeepClosingClick(MythsPopup, MythsLink);
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        // Auto-scan once on first open (the constructor can't -- controls are
        // built by InitializeComponent); afterwards the Rescan button is the
        // user's control.
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Removing before adding keeps a single subscription even though Loaded fires every
            // time the page is shown again; OnUnloaded removes it as well.
            MainWindow.DiskAnalyzer.OnLog -= OnAnalyzerLog;
            MainWindow.DiskAnalyzer.OnLog += OnAnalyzerLog;
            RenderAnalyzer();
            // Not awaited: the root list loads on its own while the drive scan starts, and it
            // re-checks IsLoaded after its off-thread listing.
            LoadRootChoicesAsync();
            // On a return visit the cards already built by this instance stay as they were; only
            // the recovery list is rebuilt.
            if (_scanned) { RenderRecovery(); return; }
            await ScanAsync();
        }

        // Stop any in-flight analysis/optimization and disk scan so their
        // closures don't keep working on behalf of a page that is gone.
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Any exception from Cancel is swallowed, so unloading always reaches the unsubscribe
            // and the popup closes.
            try { _cts?.Cancel(); } catch { }
            try { _analyzeCts?.Cancel(); } catch { }
            MainWindow.DiskAnalyzer.OnLog -= OnAnalyzerLog;
            RootPopup.IsOpen = false;
            MythsPopup.IsOpen = false;
        }

        private async void Rescan_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a card task or a scan holds _busy; ScanAsync repeats the check because
            // OnLoaded calls it directly.
            if (!IsLoaded || _busy) return;
            await ScanAsync();
        }

        // Scans, renders, then enriches SMART with a SECOND pass. The first
        // pass repaints with the base read (volume/trim/media); the reliability
        // counters follow behind their own status line.
        private async Task ScanAsync()
        {
            if (_busy) return;
            _busy = true;
            // Set before the first await, so a Loaded that fires while this scan runs takes the
            // return-visit path instead of starting a second scan.
            _scanned = true;
            SetActionsEnabled(false);
            SetStatus("Scanning drives…");
            ShowScanBar(true);
            // With no drives yet, the recovery list now shows "Reading your drives…" because _busy
            // is already true.
            if (_drives.Count == 0) RenderRecovery();
            try
            {
                var svc = MainWindow.StorageHealth;
                var fresh = await svc.ScanAsync();
                // If the page unloaded during the read, the results are dropped; finally still
                // releases _busy and resets _scanned.
                if (!IsLoaded) return;
                _drives = fresh;
                // Per-card messages and fragmentation reasons belonged to the previous drive
                // objects, so a fresh scan starts them empty.
                _cardStatus.Clear();
                _fragMissing.Clear();
                _reliabilityRead = false;
                // First render: counter tiles show "Reading…" because _reliabilityRead is false.
                RenderDrives();
                SetStatus(fresh.Count == 0 ? "No fixed drives found"
                    : Plural(fresh.Count, "drive") + " · reading health…");
                // Works on the same list that _drives now holds, so the second RenderDrives paints
                // whatever this pass set on those objects.
                await svc.EnrichReliabilityAsync(fresh);
                if (!IsLoaded) return;
                _reliabilityRead = true;
                RenderDrives();
                SetStatus(DriveCountStatus());
            }
            catch (Exception ex)
            {
                if (IsLoaded)
                {
                    // The exception text goes into the status tooltip. Cards from an earlier
                    // successful scan stay on screen; the idle message appears only when there are
                    // none.
                    SetStatus("Scan failed", ex.Message);
                    if (_drives.Count == 0) ShowIdle("Couldn't read your drives", "Rescan to try again");
                }
            }
            finally
            {
                _busy = false;
                ShowScanBar(false);
                SetActionsEnabled(true);
                // With _busy now false and _scanned true, an empty result turns the recovery
                // placeholder into "No drives read".
                if (_drives.Count == 0) RenderRecovery();
                // An unmounted page loses the guard; this instance's next load scans.
                if (!IsLoaded) _scanned = false;
            }
        }

        private void SetStatus(string text, string tip = null)
        {
            ScanStatus.Text = text;
            ScanStatus.ToolTip = tip;
        }

        private void ShowScanBar(bool on)
        {
            ScanBar.IsIndeterminate = on;
            ScanBar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetActionsEnabled(bool enabled)
        {
            BtnRescan.IsEnabled = enabled;
            foreach (var b in _actionButtons) b.IsEnabled = enabled;
        }

        /// <summary>
        /// Example: four drives, one under 10% free and another the amber defrag pick, give "4
        /// drives · 2 need attention"; a single one reads "1 needs attention".
        /// </summary>
        private string DriveCountStatus()
        {
            if (_drives.Count == 0) return "No fixed drives found";
            var amber = AmberDrive();
            // Fragmentation counts toward attention only for the one amber drive; other fragmented
            // drives don't raise the count.
            int attention = _drives.Count(d => NeedsAttention(d, d == amber));
            bool anyAttention = _drives.Any(d => NeedsAttention(d, d == amber));
            return Plural(_drives.Count, "drive") + (anyAttention ? $" · {attention} need{(attention == 1 ? "s" : "")} attention" : "");
        }

        // While a popup is open its opener ignores hit-testing, so the click
        // that dismisses the popup doesn't land on the opener and reopen it.
        private static void KeepClosingClick(Popup popup, UIElement opener)
        {
            // Popup events toggle the opener's hit-testing for as long as the popup is open.
            popup.Opened += (_, _) => opener.IsHitTestVisible = false;
            popup.Closed += (_, _) => opener.IsHitTestVisible = true;
        }

        private void ShowIdle(string title, string sub)
        {
            DrivesIdleTitle.Text = title;
            DrivesIdleSub.Text = sub;
            DrivesIdle.Visibility = Visibility.Visible;
        }

        // ---- Drive cards ------------------------------------------------------

        // One to three columns, 16px gaps, rows fill.
        private void RenderDrives()
        {
            DrivesPanel.Children.Clear();
            DrivesPanel.RowDefinitions.Clear();
            // Column and row definitions are rebuilt too, because the number of columns depends on
            // how many drives there are.
            DrivesPanel.ColumnDefinitions.Clear();
            _actionButtons.Clear();

            if (_drives.Count == 0) ShowIdle("No fixed drives found", "Rescan after connecting one");
            else DrivesIdle.Visibility = Visibility.Collapsed;

            // The grid wraps at 3 columns so five drives paint as a tidy 3+2.
            int cols = Math.Clamp(_drives.Count, 1, 3);
            for (int c = 0; c < cols; c++)
            {
                if (c > 0) DrivesPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                DrivesPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            // Ceiling division: 5 drives over 3 columns gives (5+2)/3 = 2 card rows, defined as
            // Auto, 16px, Auto. No drives gives 0 rows.
            int rowsN = (_drives.Count + cols - 1) / cols;
            for (int r = 0; r < rowsN; r++)
            {
                if (r > 0) DrivesPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });
                DrivesPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var amber = AmberDrive();
            for (int i = 0; i < _drives.Count; i++)
            {
                var card = BuildCard(_drives[i], ReferenceEquals(_drives[i], amber));
                // Cards sit on even indexes because the odd rows and columns are the 16px gaps.
                // Drive 4 of 5 lands in column (4%3)*2 = 2, row (4/3)*2 = 2.
                Grid.SetColumn(card, (i % cols) * 2);
                Grid.SetRow(card, (i / cols) * 2);
                DrivesPanel.Children.Add(card);
            }

            // One row shows in full; more rows scroll inside the drive area,
            // which is sized to at least the first row once it has been laid out.
            DrivesScroll.MaxHeight = rowsN > 1 ? CardHeight : double.PositiveInfinity;
            // The 12px right margin is applied only when the drive area can scroll.
            BottomRow.Margin = new Thickness(0, 0, rowsN > 1 ? 12 : 0, 0);
            if (rowsN > 1)
            {
                // Deferred to Loaded priority so layout has measured the first row. The cap then
                // grows to that row's real height when it is taller than CardHeight, and never
                // shrinks below it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Skips the update if the grid has since been rebuilt with a single row or has
                    // not been measured yet.
                    if (DrivesPanel.RowDefinitions.Count > 1 && DrivesPanel.RowDefinitions[0].ActualHeight > 0)
                        DrivesScroll.MaxHeight = Math.Max(CardHeight, DrivesPanel.RowDefinitions[0].ActualHeight);
                }), DispatcherPriority.Loaded);
            }

            if (_busy)
            {
                // A re-render while a task runs must not leave the new buttons enabled.
                foreach (var b in _actionButtons) b.IsEnabled = false;
            }
            // Only once the reliability pass is done and no task runs, so scan-progress messages
            // in the status line are not overwritten mid-scan.
            if (!_busy && _reliabilityRead) SetStatus(DriveCountStatus());
            // Rebuilt on every render, so the recovery list always matches the current _drives.
            RenderRecovery();
        }

        // At most one amber defrag suggestion: the most-fragmented drive that
        // can be defragmented, once it is at least 10% fragmented.
        private StorageHealthService.DriveHealth AmberDrive()
        {
            // Example: defraggable drives at 30%, 12% and 8% make the 30% drive amber, and the 8%
            // one never qualifies. On a tie the stable sort keeps list order, so the earlier drive
            // wins; null percentages are filtered out.
            return _drives
                .Where(d => d.CanDefrag && d.FragmentationPercent is >= 10)
                .OrderByDescending(d => d.FragmentationPercent)
                .FirstOrDefault();
        }

        /// <summary>
        /// A zero size never counts as low, which also avoids dividing by zero. Example: 50 GB free
        /// of 1 TB is about 0.049, so the drive is low.
        /// </summary>
        private static bool LowSpace(StorageHealthService.DriveHealth d)
            => d.SizeBytes > 0 && (double)d.FreeBytes / d.SizeBytes < 0.10;

        /// <summary>
        /// Null error counters and null health compare false, so a drive without reliability data
        /// can only be flagged by low space or the amber defrag pick.
        /// </summary>
        private static bool NeedsAttention(StorageHealthService.DriveHealth d, bool amberDefrag)
            => LowSpace(d) || amberDefrag || d.ReadErrorsTotal > 0 || d.WriteErrorsTotal > 0
               || d.HealthStatus is "Warning" or "Unhealthy";

        /// <summary>
        /// The card grid has six rows: identity, capacity, counters, actions, status, and a star
        /// row left empty that absorbs the extra height from MinHeight so the content stays packed
        /// at the top.
        /// </summary>
        private Border BuildCard(StorageHealthService.DriveHealth d, bool amberDefrag)
        {
            bool low = LowSpace(d);
            // Missing counters read as zero here, so the fault line below only appears for
            // reported, non-zero errors.
            long readErr = d.ReadErrorsTotal ?? 0, writeErr = d.WriteErrorsTotal ?? 0;
            // A failing or near-full drive is a safety story, not a flat status row.
            var card = new Border { Style = (Style)FindResource(NeedsAttention(d, amberDefrag) ? "DsCardWarn" : "DsCard"), MinHeight = CardHeight };
            AutomationProperties.SetName(card, "Drive " + d.DriveLetter);
            var grid = new Grid();
            for (int i = 0; i < 6; i++) grid.RowDefinitions.Add(new RowDefinition { Height = i == 5 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

            // ---- identity ----------------------------------------------------
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var iconTile = new Border { Style = (Style)FindResource("DsIconTile"), Width = 40, Height = 40, CornerRadius = new CornerRadius(10) };
            iconTile.Child = new Icon { Size = 20, Data = System.Windows.Media.Geometry.Parse(d.MediaType == StorageHealthService.Media.HDD ? HddIcon : SsdIcon), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            header.Children.Add(iconTile);
            var identity = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var nameRow = new DockPanel();
            // The badge is null for an empty or "Unknown" status. It is added first because a
            // DockPanel docks children in the order they are added.
            var healthBadge = HealthLabel(d.HealthStatus);
            if (healthBadge != null) { DockPanel.SetDock(healthBadge, Dock.Right); nameRow.Children.Add(healthBadge); }
            nameRow.Children.Add(new TextBlock { Style = (Style)FindResource("DsCardTitle"), FontSize = 20, Text = d.DriveLetter, TextTrimming = TextTrimming.None });
            // The chip says "HDD" for spinning disks and the media label otherwise; the tooltip
            // adds " · " and the bus type unless that is empty or "Unknown".
            var mediaChip = Chip("DsChip", d.MediaType == StorageHealthService.Media.HDD ? "HDD" : d.MediaLabel, d.MediaLabel + (string.IsNullOrEmpty(d.BusType) || d.BusType == "Unknown" ? "" : " · " + d.BusType));
            mediaChip.Margin = new Thickness(8, 0, 0, 0);
            nameRow.Children.Add(mediaChip);
            if (low)
            {
                // Rounded down so a drive just under the threshold, e.g. 9.8% free, shows "9%
                // free" and never looks like 10%.
                double pct = Math.Floor(100.0 * d.FreeBytes / d.SizeBytes);
                var pctChip = Chip("DsChipWarn", $"{pct:0}% free", "Under 10% free");
                pctChip.Margin = new Thickness(8, 0, 0, 0);
                nameRow.Children.Add(pctChip);
            }
            // An empty element as the last child takes the DockPanel's fill, so the chips before
            // it keep their natural width.
            nameRow.Children.Add(new FrameworkElement());
            identity.Children.Add(nameRow);
            // Falls back to the volume label when the model is blank, then to "Model not
            // reported".
            var model = new TextBlock { Style = (Style)FindResource("DsSmall"), Text = string.IsNullOrWhiteSpace(d.Model) ? (string.IsNullOrWhiteSpace(d.VolumeLabel) ? "Model not reported" : d.VolumeLabel) : d.Model, Margin = new Thickness(0, 2, 0, 0) };
            if (!string.IsNullOrWhiteSpace(d.VolumeLabel)) model.ToolTip = "Volume: " + d.VolumeLabel;
            identity.Children.Add(model);
            // Reported lifecycle faults, next to the health chip (hidden at zero):
            // these are the drive's own SMART counters, so they belong on the card,
            // not only inside the reliability hover list.
            if (readErr > 0 || writeErr > 0)
            {
                var msg = new List<string>();
                if (readErr > 0) msg.Add($"{readErr:N0} read error{(readErr == 1 ? "" : "s")}");
                if (writeErr > 0) msg.Add($"{writeErr:N0} write error{(writeErr == 1 ? "" : "s")}");
                var fault = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0), ToolTip = "Reported by the drive" };
                var bang = new Icon { Size = 12, Data = System.Windows.Media.Geometry.Parse(AlertIcon), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                bang.SetResourceReference(Icon.ForegroundProperty, "AttentionBrush");
                fault.Children.Add(bang);
                fault.Children.Add(new TextBlock { Style = (Style)FindResource("DsWarnText"), Text = string.Join(" · ", msg) });
                identity.Children.Add(fault);
            }
            Grid.SetColumn(identity, 1);
            header.Children.Add(identity);
            grid.Children.Add(header);

            // ---- capacity: free of total
            var capGroup = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            var capRow = new DockPanel();
            if (d.SizeBytes > 0)
            {
                var tot = new TextBlock { Style = (Style)FindResource("DsMonoSmall"), Text = "of " + JoinSize(d.SizeBytes), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 5) };
                DockPanel.SetDock(tot, Dock.Right);
                capRow.Children.Add(tot);
            }
            // With an unknown size the free figure is a dash and the unit is just "free".
            var (freeNum, freeUnit) = d.SizeBytes > 0 ? SplitSize(d.FreeBytes) : ("—", "");
            capRow.Children.Add(NumberWithUnit(freeNum, (freeUnit.Length > 0 ? freeUnit + " " : "") + "free", 32, 14, "TextBrightBrush"));
            capGroup.Children.Add(capRow);
            if (d.SizeBytes > 0)
            {
                var bar = new ProgressBar { Style = (Style)FindResource("DsBarThick"), Margin = new Thickness(0, 10, 0, 0) };
                // Used share of capacity: 1 TB with 250 GB free fills the bar to 75.
                bar.Value = 100.0 * (d.SizeBytes - d.FreeBytes) / d.SizeBytes;
                bar.ToolTip = "Used space";
                bar.SetResourceReference(Control.ForegroundProperty, low ? "AttentionBrush" : "TextMutedBrush");
                capGroup.Children.Add(bar);
            }
            Grid.SetRow(capGroup, 1);
            grid.Children.Add(capGroup);

            // ---- three counters ---------------------------------------------
            var stats = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 14, 0, 0), Margin = new Thickness(0, 12, 0, 0) };
            stats.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");
            var statsGrid = new Grid();
            // Five columns (star, 12px, star, 12px, star); the three tiles go in columns 0, 2 and
            // 4.
            for (int i = 0; i < 5; i++)
                statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = i % 2 == 1 ? new GridLength(12) : new GridLength(1, GridUnitType.Star) });
            // The reliability pass paints these in afterwards -- until then the
            // honest placeholder is "Reading…", not a claim the drive reports nothing.
            string noCounter = _reliabilityRead ? "Not reported" : "Reading…";
            // A null temperature shows a dash with the placeholder as tooltip. At 60 °C or more
            // the value turns to the warning colour, and a null reading never does.
            var tempStat = Stat("TEMP",
                d.TemperatureC?.ToString(),
                " °C", noCounter, d.TemperatureC >= 60 ? "WarnTextBrush" : null, false);
            // Example: 85% wear uses the danger colour, 55% the warning colour, and 40% the
            // default.
            string wearBrush = d.WearPercent >= 80 ? "DangerBrush" : d.WearPercent >= 50 ? "WarnTextBrush" : null;
            FrameworkElement thirdStat;
            // HDDs show fragmentation in this tile, so their missing reason comes from
            // _fragMissing rather than the reliability pass.
            string thirdMissing = d.MediaType == StorageHealthService.Media.HDD
                ? (_fragMissing.TryGetValue(d.DriveLetter, out var m) ? m : "Not analyzed yet")
                : noCounter;
            string thirdBrush = d.MediaType == StorageHealthService.Media.HDD
                ? (d.FragmentationPercent is >= 10 ? "WarnTextBrush" : null)
                : wearBrush;
            // Fragmentation is formatted with no decimals. The label turns to the warning colour
            // only for an HDD at 10% or more, the same threshold as AmberDrive.
            thirdStat = Stat(d.MediaType == StorageHealthService.Media.HDD ? "FRAGMENTED" : "WEAR",
                d.MediaType == StorageHealthService.Media.HDD ? d.FragmentationPercent?.ToString("0") : d.WearPercent?.ToString(),
                d.MediaType == StorageHealthService.Media.HDD ? "%" : "% used", thirdMissing, thirdBrush,
                warnLabel: d.MediaType == StorageHealthService.Media.HDD && d.FragmentationPercent is >= 10);
            var hoursStat = Stat("POWER-ON", d.PowerOnHours?.ToString("N0"), " h", noCounter, null, false);
            Grid.SetColumn(thirdStat, 2);
            Grid.SetColumn(hoursStat, 4);
            statsGrid.Children.Add(tempStat);
            statsGrid.Children.Add(thirdStat);
            statsGrid.Children.Add(hoursStat);
            // Bus type and lifetime counters that don't get a tile are
            // surfaced as a hover list.
            statsGrid.ToolTip = ExtraCounters(d);
            stats.Child = statsGrid;
            Grid.SetRow(stats, 2); grid.Children.Add(stats);

            // ---- status line + per-media action row --------------------------
            var status = new TextBlock { Style = (Style)FindResource("DsSmall"), Visibility = Visibility.Collapsed };
            // Restores the message remembered from before the rebuild, including one set while the
            // page was unloaded.
            if (_cardStatus.TryGetValue(d.DriveLetter, out var cs)) { status.Text = cs; status.ToolTip = cs; status.Visibility = Visibility.Visible; }
            // statusArea wraps status + the card's busy indicator in one Grid row:
            // the bar is inserted at 0 above the visible message (ShowCardBusy).
            var statusArea = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            statusArea.Children.Add(status);

            var actionRow = new Grid { MinHeight = 44, Margin = new Thickness(0, 12, 0, 0) };
            // Checked before media type: flash drives get the TRIM state and a ReTrim button. Both
            // ReTrim and Defragment go through RunOptimize, which asks for confirmation only when
            // the drive can be defragmented.
            if (d.IsFlash)
            {
                actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                actionRow.Children.Add(TrimState(d.TrimEnabled));
                var retrim = new Button { Style = (Style)FindResource("DsButton"), Content = "ReTrim", ToolTip = "Ask Windows to re-send TRIM for this drive" };
                // The handler captures this card's status controls, which stay current until the
                // next RenderDrives replaces the card.
                retrim.Click += async (_, _) => await RunOptimize(d, status, statusArea); Grid.SetColumn(retrim, 1); actionRow.Children.Add(retrim);
                _actionButtons.Add(retrim);
            }
            else if (d.MediaType == StorageHealthService.Media.HDD)
            {
                actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // An HDD that cannot be defragmented shows the neutral notice in column 0 but
                // still offers Analyze.
                if (d.CanDefrag)
                {
                    var defrag = new Button
                    {
                        Style = (Style)FindResource(amberDefrag ? "DsPrimaryButton" : "DsButtonLarge"),
                        Content = IconText(DefragIcon, 16, "Defragment", amberDefrag ? 2.2 : 2.0),
                        HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center,
                    };
                    defrag.Click += async (_, _) => await RunOptimize(d, status, statusArea);
                    actionRow.Children.Add(defrag); _actionButtons.Add(defrag);
                }
                else actionRow.Children.Add(NoSafeOptimization(d));
                var analyze = new Button
                {
                    Style = (Style)FindResource("DsButtonLarge"),
                    Content = IconText(SearchIcon, 14, "Analyze", 2.0), ToolTip = "Analyze fragmentation", Padding = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
                };
                analyze.Click += async (_, _) => await RunAnalyze(d, status, statusArea); Grid.SetColumn(analyze, 2);
                actionRow.Children.Add(analyze); _actionButtons.Add(analyze);
            }
            else actionRow.Children.Add(NoSafeOptimization(d));
            // Actions sit above the status area, which sits above the empty star row.
            Grid.SetRow(actionRow, 3); grid.Children.Add(actionRow);
            Grid.SetRow(statusArea, 4); grid.Children.Add(statusArea);

            card.Child = grid;
            return card;
        }

        // Both analysis and optimize serialize on _busy, so two cards never
        // run drive work at the same time.
        private async Task RunAnalyze(StorageHealthService.DriveHealth d, TextBlock status, Panel statusArea)
        {
            if (!IsLoaded) return;
            if (_busy) return;
            _busy = true;
            // Set before the token exists, so LeaveStops names the analysis from the moment it
            // starts.
            _actionStops = "the analysis";
            // The field lets OnUnloaded and LeaveStops reach this run; the local copy lets finally
            // dispose exactly this source even if _cts has changed.
            var cts = _cts = new CancellationTokenSource();
            SetActionsEnabled(false);
            ShowCardStatus(d, status, "Analyzing…");
            ShowCardBusy(d, statusArea);
            // The fragmentation reading must reflect a fresh analysis, never the
            // previous one the card may still be holding.
            var priorFrag = (d.FragmentationPercent, d.FragmentationNote);
            d.FragmentationPercent = null;
            d.FragmentationNote = null;
            try
            {
                // Progress lines arrive through UiLog, which marshals them onto the dispatcher.
                await MainWindow.StorageHealth.AnalyzeFragmentationAsync(d, m =>
                {
                    UiLog(d, status, m);
                }, cts.Token);
                // A cancellation that ends without an exception restores the previous reading and
                // drops the card message, so the card looks as it did before the click.
                if (cts.IsCancellationRequested) { d.FragmentationPercent = priorFrag.Item1; d.FragmentationNote = priorFrag.Item2; _cardStatus.Remove(d.DriveLetter); return; }
                // Example: a reading of 23.4 with no note gives "Fragmented 23% · Analysis
                // complete.".
                if (d.FragmentationPercent is { } h)
                {
                    _fragMissing.Remove(d.DriveLetter);
                    _cardStatus[d.DriveLetter] = $"Fragmented {h:F0}% · {d.FragmentationNote ?? "Analysis complete."}";
                }
                else
                {
                    // The FRAGMENTED tile then explains its dash instead of saying "Not analyzed
                    // yet".
                    _fragMissing[d.DriveLetter] = NoFragReading;
                    _cardStatus[d.DriveLetter] = NoFragmentationStatus(d.FragmentationNote);
                }
            }
            catch (OperationCanceledException) { d.FragmentationPercent = priorFrag.Item1; d.FragmentationNote = priorFrag.Item2; _cardStatus.Remove(d.DriveLetter); }
            catch (Exception ex) { _fragMissing[d.DriveLetter] = NoFragReading; _cardStatus[d.DriveLetter] = "Analyze failed: " + ex.Message; }
            finally
            {
                _busy = false;
                // Only this run's own source is released from the field.
                if (ReferenceEquals(_cts, cts)) _cts = null;
                cts.Dispose();
                // Rebuilding the card also drops the busy bar, because the bar lives only in the
                // old status area.
                RenderDrives(); // re-render regardless so the card never stays busy/disabled
                SetActionsEnabled(true);
            }
        }

        /// <summary>
        /// Handles both Defragment and ReTrim: drives that can be defragmented get a confirmation
        /// and have their old reading cleared; any other drive goes straight to the service.
        /// </summary>
        private async Task RunOptimize(StorageHealthService.DriveHealth d, TextBlock status, Panel statusArea)
        {
            if (!IsLoaded) return;
            if (_busy) return; // a defrag/analysis is already running; don't overlap on the machine
            if (d.CanDefrag)
            {
                // Declining returns before _busy is set, so nothing on the card changes.
                if (MessageBox.Show($"Defragment {d.DriveLetter} ({d.MediaLabel})?\n\nThis consolidates files on the spinning disk and can take a long time on large or heavily-used volumes. It uses the built-in Windows engine. You can keep using your PC.",
                        "Defragment HDD", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                // The pre-defrag fragmentation reading is now stale: the card
                // shows the missing-reading hint until the user analyzes again.
                d.FragmentationPercent = null;
                d.FragmentationNote = null;
                // Replaces "Not analyzed yet" on the tile until an Analyze succeeds.
                _fragMissing[d.DriveLetter] = "Analyze again after the defrag";
            }
            _busy = true;
            // Picks the phrase LeaveStops reports, using the same CanDefrag branch as the
            // confirmation above.
            _actionStops = d.CanDefrag ? "the defrag" : "the ReTrim";
            var cts = _cts = new CancellationTokenSource();
            SetActionsEnabled(false);
            ShowCardStatus(d, status, "Working…");
            ShowCardBusy(d, statusArea);
            try
            {
                // The service streams its own progress and outcome lines; if it
                // reports nothing and the card still says "Working…", close it out.
                if (!await MainWindow.StorageHealth.OptimizeAsync(d, m =>
                    {
                        UiLog(d, status, m);
                    }, cts.Token)
                    && _cardStatus.TryGetValue(d.DriveLetter, out var cur) && cur == "Working…")
                    _cardStatus[d.DriveLetter] = "Finished.";
            }
            catch (OperationCanceledException) { _cardStatus.Remove(d.DriveLetter); }
            catch (Exception ex) { _cardStatus[d.DriveLetter] = "Optimize failed: " + ex.Message; }
            finally
            {
                _busy = false;
                if (ReferenceEquals(_cts, cts)) _cts = null;
                cts.Dispose();
                RenderDrives(); // re-render regardless so the card never stays busy/disabled
                SetActionsEnabled(true);
            }
        }

        // Analysis ran to completion but offered no reading. Joins the
        // service's note without doubling "Analysis complete.".
        internal static string NoFragmentationStatus(string serviceNote)
            => "No fragmentation reading" +
               (string.IsNullOrWhiteSpace(serviceNote) || serviceNote.Trim() == "Analysis complete."
                   ? "" : " · " + serviceNote.Trim());

        // Indeterminate stripe above a card's status while it is busy; it lives
        // and dies with the card's status area.
        private void ShowCardBusy(StorageHealthService.DriveHealth d, Panel statusArea)
        {
            // Nothing removes this bar directly; it goes away when RenderDrives replaces the card
            // after the task.
            var bar = new ProgressBar
            {
                Style = (Style)FindResource("DsBar"),
                Height = 4,
                IsIndeterminate = true,
                Focusable = false,
                Margin = new Thickness(0, 2, 0, 8),
            };
            // The automation name gives screen readers the drive the bar belongs to.
            AutomationProperties.SetName(bar, "Working on " + d.DriveLetter);
            statusArea.Children.Insert(0, bar);
        }

        private void ShowCardStatus(StorageHealthService.DriveHealth d, TextBlock status, string text)
        {
            // Recorded in the dictionary first, so a re-render during the task shows the same
            // text.
            _cardStatus[d.DriveLetter] = text;
            status.Text = text;
            status.ToolTip = text;
            status.Visibility = Visibility.Visible;
        }

        // Streaming updates from the service can land after this page unloads;
        // they are still remembered for the card but only painted while loaded.
        private void UiLog(StorageHealthService.DriveHealth d, TextBlock target, string msg)
        {
            // The service may call back from a worker thread, so all work, including the
            // dictionary write, runs on the UI thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                string visible = msg.Trim();
                // Whitespace-only lines are ignored and keep the previous message.
                if (visible.Length == 0) return;
                _cardStatus[d.DriveLetter] = visible;
                if (IsLoaded)
                {
                    target.Text = visible;
                    target.ToolTip = visible;
                    target.Visibility = Visibility.Visible;
                }
            }));
        }

        // ---- Recovery outlook per drive ---------------------------------------
        private void RenderRecovery()
        {
            // Example placeholders with no drives: "Reading your drives…" during a scan, "No
            // drives read" after one, "Not scanned yet" before any.
            RecoveryList.Children.Clear();
            if (_drives.Count == 0)
            {
                string text = _busy ? "Reading your drives…" : _scanned ? "No drives read" : "Not scanned yet";
                RecoveryList.Children.Add(new TextBlock { Style = (Style)FindResource("DsSmall"), Text = text });
                return;
            }
            // Sorted by letter case-insensitively, unlike the cards, which keep scan order.
            foreach (var d in _drives.OrderBy(x => x.DriveLetter, StringComparer.OrdinalIgnoreCase))
            {
                var o = d.DeletedFileOutlook;
                var row = new Border { Style = (Style)FindResource("DsRowTall") };
                var rg = new Grid { VerticalAlignment = VerticalAlignment.Center };
                rg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                left.Children.Add(new TextBlock { Style = (Style)FindResource("DsMono"), FontSize = 14, Text = d.DriveLetter });
                left.Children.Add(new TextBlock { Style = (Style)FindResource("DsSmall"), Text = RecoveryFacts(d), Margin = new Thickness(0, 2, 0, 0) });
                rg.Children.Add(left);
                var pill = new Border { CornerRadius = new CornerRadius(13), Height = 26, Padding = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
                pill.SetResourceReference(Border.BackgroundProperty, "SurfaceRaisedBrush");
                var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var dot = new Ellipse { Style = (Style)FindResource("DsDot"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                dot.SetResourceReference(Shape.FillProperty, RecoveryBrushKey(o));
                sp.Children.Add(dot);
                var tb = new TextBlock { Style = (Style)FindResource("DsSmall"), Text = RecoveryLabel(o), VerticalAlignment = VerticalAlignment.Center };
                tb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                sp.Children.Add(tb);
                pill.Child = sp;
                Grid.SetColumn(pill, 1);
                rg.Children.Add(pill);
                row.Child = rg;
                // The tooltip stacks headline, detail and the "verify it" text, separated by blank
                // lines.
                row.ToolTip = new TextBlock { Text = d.RecoveryHeadline + "." + Environment.NewLine + Environment.NewLine + d.RecoveryDetail + Environment.NewLine + Environment.NewLine + d.RecoveryVerifyIt, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
                // Hover-safe: the detail takes longer to read than WPF's default 5s.
                row.SetValue(ToolTipService.ShowDurationProperty, 30000);
                RecoveryList.Children.Add(row);
            }
        }

        /// <summary>
        /// Any outlook other than the two named ones, including one the service could not decide,
        /// reads "Can't tell yet".
        /// </summary>
        private static string RecoveryLabel(StorageHealthService.RecoveryOutlook o) => o switch
        {
            StorageHealthService.RecoveryOutlook.Plausible => "May still be recoverable",
            StorageHealthService.RecoveryOutlook.VeryUnlikely => "Recovery very unlikely",
            _ => "Can't tell yet",
        };

        // Plain facts for the row's second line: the medium and the property
        // that actually governs recovery.
        private static string RecoveryFacts(StorageHealthService.DriveHealth d)
        {
            // Short names for the flash types; any other media type uses the service's label.
            string media = d.MediaType switch
            {
                StorageHealthService.Media.NVMe => "NVMe",
                StorageHealthService.Media.SSD => "SSD",
                StorageHealthService.Media.SCM => "PMem",
                _ => d.MediaLabel,
            };
            // First match wins: HDD, removable (USB or not), unknown media, external drives with
            // their bus, then a format other than NTFS or ReFS, then the TRIM state. Example: an
            // internal NVMe drive on NTFS with TRIM enabled reads "NVMe · TRIM on"; the same drive
            // formatted exFAT reads "NVMe · exFAT".
            return d.MediaType == StorageHealthService.Media.HDD ? "HDD · no TRIM"
                : d.MediaType == StorageHealthService.Media.Removable ? (string.Equals(d.BusType, "USB", StringComparison.OrdinalIgnoreCase) ? "USB" : "Removable")
                : d.MediaType == StorageHealthService.Media.Unknown ? "Media not reported"
                : d.IsExternalOrRemovable ? media + " · " + (string.IsNullOrEmpty(d.BusType) ? "external" : d.BusType)
                // The pill carries the outlook; this line stays informational
                // (format and TRIM posture).
                : !d.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase)
                  && !d.DriveFormat.Equals("ReFS", StringComparison.OrdinalIgnoreCase)
                    ? (string.IsNullOrEmpty(d.DriveFormat) ? media + " · filesystem unknown" : media + " · " + d.DriveFormat)
                    : d.TrimEnabled is { } t
                    ? media + (t ? " · TRIM on" : " · TRIM off")
                    : media + " · TRIM unknown";
        }

        /// <summary>
        /// Same cases as RecoveryLabel: Plausible gets the attention colour, VeryUnlikely the
        /// success colour, anything else muted.
        /// </summary>
        private static string RecoveryBrushKey(StorageHealthService.RecoveryOutlook o) => o switch
        {
            StorageHealthService.RecoveryOutlook.Plausible => "AttentionBrush",
            StorageHealthService.RecoveryOutlook.VeryUnlikely => "SuccessBrush",
            _ => "TextMutedBrush",
        };

        private void RecoverFiles_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Navigation goes through the main window instance and does nothing when it is null.
            MainWindow.Instance?.NavigateTo("NavRestore");
        }

        private void DiskCleaner_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            MainWindow.Instance?.NavigateTo("NavJunk");
        }

        private void Myths_Click(object sender, RoutedEventArgs e) { if (!IsLoaded) return; MythsPopup.IsOpen = !MythsPopup.IsOpen; }

        // ---- Disk analyzer ----------------------------------------------------
        // Root-folder picker: a popup of the machine's fixed drives plus a
        // custom folder via the folder dialog.
        private async Task LoadRootChoicesAsync()
        {
            // GetDrives can stall on unresponsive drives, so the listing runs
            // off the UI thread and the render re-checks that the page is loaded.
            List<string> roots;
            // Only fixed drives that report ready are listed. Any exception gives an empty list,
            // leaving "Choose folder…" as the only choice.
            try { roots = await Task.Run(() => DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.Name).ToList()); }
            catch { roots = new List<string>(); }
            if (!IsLoaded) return;
            // Keeps a selection that already exists; otherwise it uses the analyzer's last root,
            // then the first fixed drive, and stays null when there are none.
            _root ??= MainWindow.DiskAnalyzer.LastRoot ?? roots.FirstOrDefault();
            ShowRoot();
            // Cleared first because every Loaded calls this method again.
            RootChoices.Children.Clear();
            foreach (var r in roots)
            {
                var item = new Button { Style = (Style)FindResource("PickerItem"), Content = r, Tag = r, HorizontalContentAlignment = HorizontalAlignment.Left };
                item.Click += RootChoice_Click;
                RootChoices.Children.Add(item);
            }
            var choose = new Button { Style = (Style)FindResource("PickerItem"), Content = "Choose folder…", HorizontalContentAlignment = HorizontalAlignment.Left };
            choose.SetResourceReference(Control.FontFamilyProperty, "MainFont");
            choose.Click += PickFolder_Click;
            RootChoices.Children.Add(choose);
            // Re-rendered now that _root is known, so the summary can decide whether the last
            // result belongs to it.
            RenderAnalyzer();
        }

        private void Root_Click(object sender, RoutedEventArgs e)
        {
            // The target cannot change while a scan runs, matching BtnRoot being disabled.
            if (!IsLoaded || _analyzing) return;
            RootPopup.IsOpen = !RootPopup.IsOpen;
        }

        private void RootChoice_Click(object sender, RoutedEventArgs e)
        {
            // Each choice button carries its drive root in Tag; anything else is ignored.
            if (!IsLoaded || sender is not Button b || b.Tag is not string root) return;
            RootPopup.IsOpen = false;
            SetRoot(root);
        }

        private void PickFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            RootPopup.IsOpen = false;
            // The WinForms dialog is disposed on leaving the method; a cancelled dialog or a
            // folder that no longer exists changes nothing.
            using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Select a folder to analyze" };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && Directory.Exists(dlg.SelectedPath))
                SetRoot(dlg.SelectedPath);
        }

        // Note shown ahead of the analyzer summary (missing target, failed scan).
        private string _analyzerNote;

        private void SetRoot(string root)
        {
            _root = root;
            ShowRoot();
            // A new target drops any earlier note about a missing target or a failed scan.
            _analyzerNote = null;
            RenderAnalyzer();
        }

        // The label keeps the tail of long paths; the full path is the tooltip.
        private void ShowRoot()
        {
            string full = _root;
            // Paths over 17 characters keep their last 16 after an ellipsis, so the label is never
            // longer than 17; a null root shows "Pick…".
            RootText.Text = full == null ? "Pick…" : (full.Length > 17 ? "…" + full.Substring(full.Length - 16) : full);
            RootText.ToolTip = full;
        }

        // ---- Scan -------------------------------------------------------------
        private async void AnalyzeDisk_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _analyzing) return;
            // Captured once, so the scan and its checks use the same target even if _root changes.
            string root = _root;
            // A missing or deleted target only sets a note; nothing is scanned.
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                _analyzerNote = "Pick a drive or folder first";
                RenderAnalyzer();
                return;
            }
            _analyzing = true;
            _analyzerNote = null;
            BtnAnalyzeDisk.IsEnabled = false;
            BtnRoot.IsEnabled = false; // changing the target mid-scan would stamp results from a different root
            AnalyzerSummary.Text = "Scanning " + root + "…";
            // Shown only until the first log line or the end of the scan replaces the summary.
            AnalyzerSummary.ToolTip = "Leaving this page stops the scan";
            FolderIdleText.Text = "Scanning…";
            DupIdleText.Text = "Scanning…";
            var cts = _analyzeCts = new CancellationTokenSource();
            // Cancellation is swallowed and leaves no note, so the summary falls back to the last
            // stored result.
            try { await MainWindow.DiskAnalyzer.AnalyzeAsync(root, cts.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The exception text stays as tooltip because RenderAnalyzer does not touch the
                // tooltip while a note is set.
                _analyzerNote = "Scan failed";
                AnalyzerSummary.ToolTip = ex.Message;
            }
            finally
            {
                _analyzing = false;
                BtnAnalyzeDisk.IsEnabled = true;
                BtnRoot.IsEnabled = true;
                if (ReferenceEquals(_analyzeCts, cts)) _analyzeCts = null;
                cts.Dispose();
                // Runs after _analyzing is cleared, because RenderAnalyzer returns early while it
                // is set.
                RenderAnalyzer();
            }
        }

        private void OnAnalyzerLog(string msg)
        {
            // Lines that arrive after the scan ends or the page unloads are dropped, so they
            // cannot overwrite the final summary.
            Dispatcher.BeginInvoke(new Action(() => { if (IsLoaded && _analyzing) AnalyzerSummary.Text = msg; }));
        }

        // ---- Analyzer rendering -----------------------------------------------
        private void RenderAnalyzer()
        {
            if (_analyzing) return; // OnAnalyzerLog owns the summary while a scan runs
            var svc = MainWindow.DiskAnalyzer;
            var r = svc.LastResult;
            string lastRoot = svc.LastRoot ?? "";

            FolderList.Children.Clear();
            DupList.Children.Clear();

            if (r == null)
            {
                AnalyzerSummary.Text = _analyzerNote ?? "Not analyzed yet";
                AnalyzerSummary.ToolTip = null;
                FolderIdleText.Text = "Scan to see where the space went";
                DupIdleText.Text = "Scan to find duplicate files";
                ShowAnalyzerIdle(true);
                CappedNote.Visibility = Visibility.Collapsed;
                DupHeadline.Visibility = Visibility.Collapsed;
                BtnReviewDups.IsEnabled = false;
                return;
            }
            ShowAnalyzerIdle(false);

            // When the stored result came from another root than the selected one, the summary
            // starts with that root, e.g. "D:\ · " while C:\ is selected.
            string scope = string.Equals(lastRoot, _root, StringComparison.OrdinalIgnoreCase) ? "" : lastRoot + " · ";
            string totalStr = DiskAnalyzerService.FormatSize(r.TotalBytes);
            // A capped walk says "in the first N files", since its total covers only the files
            // walked.
            string base_ = scope + (r.Capped ? $"{totalStr} in the first {r.FilesScanned:N0} files" : $"{totalStr} in {r.FilesScanned:N0} files");
            AnalyzerSummary.Text = _analyzerNote != null ? _analyzerNote + " · last: " + base_ : base_;
            if (_analyzerNote == null)
                AnalyzerSummary.ToolTip = lastRoot + (svc.LastScanUtc is { } scanned ? $" · scanned {scanned.ToLocalTime():MMM d HH:mm}" : "");

            // Scaled bars: biggest = 100.
            var folders = r.Folders.Take(3).ToList();
            // Bars scale against the first folder, and Math.Max(1, …) avoids dividing by zero.
            // Example: 40, 20 and 10 GB give bars of 100, 50 and 25.
            long maxF = folders.Count > 0 ? Math.Max(1, folders[0].SizeBytes) : 1;
            for (int i = 0; i < folders.Count; i++)
                FolderList.Children.Add(BarRow(folders[i].Name, DiskAnalyzerService.FormatSize(folders[i].SizeBytes), 100.0 * folders[i].SizeBytes / maxF, i > 0, folders[i].Path));
            if (folders.Count == 0) FolderList.Children.Add(new TextBlock { Style = (Style)FindResource("DsSmall"), Text = "No files counted" });
            CappedNote.Visibility = r.Capped ? Visibility.Visible : Visibility.Collapsed;
            // The tooltip only exists while the note is visible.
            CappedNote.ToolTip = r.Capped ? $"The walk stopped after {r.FilesScanned:N0} files; the real total is larger" : null;

            int dupSets = r.Duplicates.Count;
            DupHeadline.Visibility = Visibility.Visible;
            // At the service's set limit the count shows "200+" instead of an exact number.
            DupNumber.Text = dupSets >= DiskAnalyzerService.MaxDuplicateSets ? "200+" : dupSets.ToString("N0");
            DupNumber.SetResourceReference(TextElement.ForegroundProperty, "TextBrightBrush");
            DupUnit.Text = dupSets == 1 ? " set found" : " sets found";
            var dups = r.Duplicates.Take(3).ToList();
            // Each set is weighed by its total bytes, size times copies, against the largest of
            // the three shown. Example: 3 × 100 MB and 2 × 500 MB weigh 300 and 1000, giving bars
            // of 30 and 100.
            long maxD = dups.Count > 0 ? Math.Max(1, dups.Max(g => g.SizeBytes * g.Paths.Count)) : 1;
            for (int i = 0; i < dups.Count; i++)
            {
                var g = dups[i];
                // Labelled by the first path's file name; the tooltip lists every copy, one per
                // line.
                DupList.Children.Add(BarRow(System.IO.Path.GetFileName(g.Paths[0]), $"{g.Paths.Count} × {DiskAnalyzerService.FormatSize(g.SizeBytes)}", 100.0 * g.SizeBytes * g.Paths.Count / maxD, i > 0, string.Join("\n", g.Paths)));
            }
            if (dupSets == 0) DupList.Children.Add(new TextBlock { Style = (Style)FindResource("DsSmall"), Text = "No duplicate files found" });
            BtnReviewDups.IsEnabled = dupSets > 0;
            // Re-fit after this render, deferred so the fit reads the lists' new heights.
            Dispatcher.BeginInvoke(new System.Action(FitAnalyzerLists), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Re-fits whenever the list area resizes, so window resizes also trim or restore rows.
        /// </summary>
        private void AnalyzerLists_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!IsLoaded) return;
            FitAnalyzerLists();
        }

        // The idle panels and the list hosts toggle together, so the idle and
        // loaded states are never visible at the same time.
        private void ShowAnalyzerIdle(bool idle)
        {
            var vis = idle ? Visibility.Visible : Visibility.Collapsed;
            FolderIdle.Visibility = vis;
            DupIdle.Visibility = vis;
            FolderHost.Visibility = idle ? Visibility.Collapsed : Visibility.Visible;
            DupHost.Visibility = idle ? Visibility.Collapsed : Visibility.Visible;
        }

        // Both hosts show only the rows that fit whole: no partially clipped row.
        private void FitAnalyzerLists()
        {
            // CardListHost decides which rows fit; each host is fitted against its own list.
            CardListHost.FitWholeRows(FolderHost, FolderList);
            CardListHost.FitWholeRows(DupHost, DupList);
        }

        private FrameworkElement BarRow(string label, string value, double pct, bool gapAbove, string tip)
        {
            // An 11px gap separates a row from the one above it; the first row has none.
            var sp = new StackPanel { Margin = new Thickness(0, gapAbove ? 11 : 0, 0, 0), ToolTip = tip };
            var head = new DockPanel();
            var num = new TextBlock { Style = (Style)FindResource("DsMono"), Text = value, Margin = new Thickness(12, 0, 0, 0) };
            DockPanel.SetDock(num, Dock.Right); // value at natural width on the right; the label takes the remainder
            head.Children.Add(num);
            head.Children.Add(new TextBlock { Style = (Style)FindResource("DsText"), FontSize = 13, Text = label });
            sp.Children.Add(head);
            var bar = new ProgressBar { Style = (Style)FindResource("DsBar"), Margin = new Thickness(0, 5, 0, 0) };
            // Clamped, so a value outside 0 to 100 can never overflow or go negative on the bar.
            bar.Value = Math.Clamp(pct, 0, 100);
            bar.SetResourceReference(Control.ForegroundProperty, "TextMutedBrush");
            sp.Children.Add(bar);
            return sp;
        }

        private void ReviewDuplicates_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            MainWindow.Instance?.NavigateTo("NavDiskAnalyzer", "duplicates");
        }

        // ---- Stat cards -------------------------------------------------------
        // TRIM posture as Windows' delete-notify setting reports it.
        private FrameworkElement TrimState(bool? trim)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // A null state gets no check or cross icon, only muted "TRIM unknown" text.
            if (trim is bool b)
            {
                var mark = new Icon { Size = 14, StrokeWidth = 2.4, Data = System.Windows.Media.Geometry.Parse(b ? CheckIcon : CrossIcon), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                mark.SetResourceReference(Icon.ForegroundProperty, b ? "SuccessBrush" : "DangerBrush");
                sp.Children.Add(mark);
            }
            var tb = new TextBlock { Style = (Style)FindResource("DsSmall"), Text = trim is bool ? (trim.Value ? "TRIM on" : "TRIM off") : "TRIM unknown" };
            tb.SetResourceReference(TextBlock.ForegroundProperty, trim is bool ? "TextBrush" : "TextMutedBrush");
            sp.Children.Add(tb);
            sp.ToolTip = trim is bool ? "Windows' delete-notify setting (fsutil)" : "Windows didn't report the delete-notify setting";
            return sp;
        }

        // Stat tile: a micro label over a value with its unit, or a muted dash
        // with the reason as tooltip.
        private FrameworkElement Stat(string label, string value, string unit, string missingTip, string valueBrush, bool warnLabel)
        {
            var sp = new StackPanel();
            var lbl = new TextBlock { Style = (Style)FindResource("DsMicro"), Text = label };
            if (warnLabel) lbl.SetResourceReference(TextBlock.ForegroundProperty, "WarnTextBrush");
            sp.Children.Add(lbl);
            if (value == null)
            {
                var dash = new TextBlock { Style = (Style)FindResource("DsMono"), FontSize = 20, Text = "—", Margin = new Thickness(0, 4, 0, 0) };
                dash.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                sp.Children.Add(dash);
                sp.ToolTip = missingTip;
            }
            else
            {
                // A value colour, when given, also colours the unit; otherwise the number is
                // bright and the unit dim.
                var nu = NumberWithUnit(value, unit, 20, 12, valueBrush ?? "TextBrightBrush", valueBrush, unitMono: true);
                nu.Margin = new Thickness(0, 4, 0, 0);
                sp.Children.Add(nu);
            }
            return sp;
        }

        private TextBlock NumberWithUnit(string number, string unit, double size, double unitSize, string brush, string unitBrush = null, bool unitMono = false)
        {
            var tb = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            var n = new Run(number) { FontSize = size, FontWeight = FontWeights.Medium };
            n.SetResourceReference(TextElement.FontFamilyProperty, "MonoFont");
            n.SetResourceReference(TextElement.ForegroundProperty, brush);
            Typography.SetContextualAlternates(n, false);
            tb.Inlines.Add(n);
            if (unit.Length > 0)
            {
                // A unit that starts with a space or "%" is appended as is; anything else gets a
                // space. Examples: "42" with " °C" gives "42 °C", "13" with "% used" gives "13%
                // used", and "120" with "GB free" gives "120 GB free".
                var u = new Run((unit.StartsWith(" ") || unit.StartsWith("%") ? "" : " ") + unit) { FontSize = unitSize };
                u.SetResourceReference(TextElement.FontFamilyProperty, unitMono ? "MonoFont" : "MainFont");
                if (unitMono) Typography.SetContextualAlternates(u, false);
                u.SetResourceReference(TextElement.ForegroundProperty, unitBrush ?? "TextDimBrush");
                tb.Inlines.Add(u);
            }
            return tb;
        }

        // ---- Drive chips ------------------------------------------------------
        // Windows' reported health status as a dot + label; an unknown state
        // shows nothing.
        private FrameworkElement HealthLabel(string health)
        {
            // Any other status text still shows, in the dim colour.
            if (string.IsNullOrEmpty(health) || health == "Unknown") return null;
            string brushKey = health switch { "Healthy" => "SuccessBrush", "Warning" => "WarnTextBrush", "Unhealthy" => "DangerBrush", _ => "TextDimBrush" };
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Status reported by Windows", Margin = new Thickness(8, 0, 0, 0) };
            // The dot uses the attention colour for a warning.
            var dot = new Ellipse { Style = (Style)FindResource("DsDot") };
            // For "Warning" the dot and the text use different colours; every other status uses
            // one colour for both.
            dot.SetResourceReference(Shape.FillProperty, health == "Warning" ? "AttentionBrush" : brushKey);
            sp.Children.Add(dot);
            var tb = new TextBlock { Style = (Style)FindResource("DsSmall"), Text = health };
            tb.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            sp.Children.Add(tb);
            return sp;
        }

        // A drive with no reliable optimization path (unknown media/format) is a
        // neutral status, never a click that pops a MessageBox error.
        private FrameworkElement NoSafeOptimization(StorageHealthService.DriveHealth d)
            => new TextBlock
            {
                Style = (Style)FindResource("DsMuted"), Text = "No safe optimization", VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "No safe optimization for " + d.MediaLabel + ". Defragmentation is only appropriate for internal spinning HDDs."
            };

        /// <summary>
        /// The style key picks the chip's look, e.g. DsChipWarn for the low-space chip.
        /// </summary>
        private ContentControl Chip(string style, string text, string tip) => new ContentControl { Style = (Style)FindResource(style), Content = text, ToolTip = tip };

        // Icon-forward action content: geometry Icon + label.
        private StackPanel IconText(string geometry, double size, string text, double stroke = 2.0)
            => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Icon { Size = size, StrokeWidth = stroke, Data = System.Windows.Media.Geometry.Parse(geometry), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
                }
            };

        // ---- Drive-card details ---------------------------------------------
        // The remaining reliability counters as one hover list for the card
        // body; each line renders only when it has a value, and with none the
        // whole tooltip disappears.
        private static string ExtraCounters(StorageHealthService.DriveHealth d)
        {
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(d.BusType) && d.BusType != "Unknown") lines.Add("Bus: " + d.BusType);
            // Wear is listed here only for HDDs, whose tile shows fragmentation instead; other
            // drives already show wear in the tile.
            if (d.MediaType == StorageHealthService.Media.HDD && d.WearPercent is int usedPct) lines.Add($"Wear: {usedPct}% used");
            if (d.StartStopCycles is long cycles) lines.Add($"Start/stop cycles: {cycles:N0}");
            if (d.ReadErrorsTotal is long reErr) lines.Add($"Read errors: {reErr:N0}");
            if (d.WriteErrorsTotal is long wrErr) lines.Add($"Write errors: {wrErr:N0}");
            return lines.Count > 0 ? string.Join("\n", lines) : null;
        }

        // ---- Formatting ---------------------------------------------------------

        private static string Plural(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";

        /// <summary>
        /// Binary units with precision that drops as values grow. Examples: 1.5 TiB gives "1.50"
        /// TB, 500 GiB gives "500" GB, 40.5 GiB gives "40.5" GB, and 700 MiB gives "700" MB.
        /// </summary>
        private static (string Number, string Unit) SplitSize(long b)
        {
            if (b >= (1L << 40)) return (((double)b / (1L << 40)).ToString("F2"), "TB");
            if (b >= (100L << 30)) return (((double)b / (1L << 30)).ToString("F0"), "GB");
            if (b >= (1L << 30)) return (((double)b / (1L << 30)).ToString("F1"), "GB");
            return (((double)b / (1L << 20)).ToString("F0"), "MB");
        }

        // Value and unit stay together: "931 GB".
        private static string JoinSize(long b)
        {
            // Used for the "of …" capacity label; the free figure uses SplitSize so number and
            // unit can be styled apart.
            var (n, u) = SplitSize(b);
            return n + " " + u;
        }

        private void BuildTruthPanel()
        {
            // Static rows of claim and answer, rendered once into the myths popup.
            var rows = new (string k, string v)[]
            {
                ("“Defragment your SSD to speed it up”", "Defragmenting flash does nothing but burn write cycles and fight the drive's wear-leveling. We never defrag an SSD — ReTrim is the real maintenance."),
                ("“Disable SysMain / Prefetch / Superfetch for SSDs”", "Obsolete advice. Windows already detects SSDs and adapts these services. Turning them off can hurt app-launch times for no gain."),
                ("“Move or delete the pagefile to save your SSD”", "Actively harmful — it causes crashes, breaks crash dumps, and the SSD is the fast place to page. We leave it exactly where Windows wants it."),
                ("“Disable indexing / hibernation to extend SSD life”", "The endurance claim is false: those writes are a rounding error next to a drive's rated TBW. You'd lose Search and fast boot for nothing."),
                ("“Securely wipe files with 7/35-pass overwrites”", "On an SSD, wear-leveling leaves the original data in spare cells — multi-pass overwrite is security theater that just wears the drive. Real erasure = BitLocker + a single full-disk reset."),
                ("“Overwrite your free space to shred deleted files”", "On flash the controller decides which physical blocks your write actually lands on, so an overwrite pass can miss the very blocks it was aimed at while burning write cycles on the ones it hits. If a file has to be unreadable later, the honest answer is full-disk encryption plus a single manufacturer secure-erase — and we don't ship a wipe tool because we can't stand behind one."),
                ("“Recovery software can get anything back, so install it and scan”", "Installing anything onto the drive you're recovering from can overwrite the files you're looking for — including installing us. If you've just lost something, stop writing to that drive first. The recovery outlook on this page tells you which situation each drive is in."),
            };
            foreach (var (k, v) in rows)
            {
                // Each row is a two-column grid: a cross icon in the Auto column and the wrapped
                // claim and answer in the star column.
                var r = new Grid { Margin = new Thickness(0, 0, 0, 12) };
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var x = new Icon { Size = 12, StrokeWidth = 2.4, Data = System.Windows.Media.Geometry.Parse(CrossIcon), Margin = new Thickness(0, 3, 10, 0), VerticalAlignment = VerticalAlignment.Top };
                x.SetResourceReference(Icon.ForegroundProperty, "DangerBrush");
                r.Children.Add(x);
                var txt = new StackPanel();
                var kt = new TextBlock { Text = k, FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
                kt.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
                kt.SetResourceReference(TextBlock.ForegroundProperty, "TextBrightBrush");
                var vt = new TextBlock { Text = v, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
                vt.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
                vt.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
                txt.Children.Add(kt);
                txt.Children.Add(vt);
                Grid.SetColumn(txt, 1);
                r.Children.Add(txt);
                TruthPanel.Children.Add(r);
            }
        }
    }
}
