/*
 * Recovers deleted files from three sources: the Recycle Bin index service, a read-only deep scan
 * of one chosen drive, and Windows' point-in-time copies through the shadow-copy service. Each
 * long operation follows one pattern. It creates a CancellationTokenSource, stores it in _cts and
 * calls SetBusy(true, kind), then awaits the service. In its finally it renders again, calls
 * SetBusy(false), clears _cts only if it still holds its own source, and disposes it. Bin items
 * and deep-scan rows merge into one Found list through ApplyListFilters, which applies a debounced
 * search, kind and tier chips, and a sort. UpdateSelectionUi recomputes the selection totals and
 * schedules a debounced check that the destination is on a different physical disk, the same
 * RestoreDestinationGate check a restore repeats before copying anything. Generation counters and
 * IsLoaded checks after each await drop results that arrive after a newer request or after the
 * page has unloaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;
using Forms = System.Windows.Forms;

namespace TelneVia.Views
{
    // A page is either a fixed canvas or a scrolling page.
    public partial class RestoreFilesView : IFixedCanvasPage, IPageCleanup, ILeaveGuard
    {
        // Recover files. Three sources: the Recycle Bin, a read-only scan of a drive's file
        // table, and the point-in-time copies Windows keeps. Nothing is written to the drive
        // being read; every action says what it does first.

        private bool _busy;
        /// <summary>
        /// Which operation owns _busy. SetBusy resets it to None whenever busy is false, and
        /// Scan_Click reads it to turn the bin button into a Stop.
        /// </summary>
        private BusyKind _busyKind;
        /// <summary>
        /// Token source of the current long operation. Each operation nulls it in its finally only
        /// when ReferenceEquals still matches, so an operation that ends late cannot clear a newer
        /// one's source.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Result of the last deep scan that returned. It is reset to null when a scan starts, and
        /// it stays null when the scan throws, so RenderDeep then falls through to the
        /// _deepScanError branch.
        /// </summary>
        private DeepScanService.DeepScanResult _lastDeep;
        /// <summary>
        /// Set only when ScanAsync throws. RenderDeep checks whether it starts with "Stopped" to
        /// choose between "stopped" and "couldn't read" in the status line.
        /// </summary>
        private string _deepScanError;
        /// <summary>
        /// Clock time the last deep scan returned, shown as HH:mm in the "scan complete" status.
        /// </summary>
        private DateTime? _deepFinishedAt;
        /// <summary>
        /// 200 ms debounce between typing in the filter box and refiltering the lists.
        /// </summary>
        private readonly DispatcherTimer _searchTimer;
        /// <summary>
        /// Whether the filter bar was opened. SetToolbarOpen also keeps the bar visible while any
        /// filter is active, even when this is false.
        /// </summary>
        private bool _toolbarOpen;
        /// <summary>
        /// While true, the chip Checked and Unchecked handlers still update their sets but skip
        /// ApplyListFilters, so a bulk reset does not refilter once per chip. The caller refilters
        /// afterwards.
        /// </summary>
        private bool _chipBulk;
        /// <summary>
        /// Last folder picked for restores. RestoreSelectedAsync reuses it without asking if it
        /// still exists, RenderDestination shows it, and RunGateCheck tests it against the selected
        /// rows' disks.
        /// </summary>
        private string _lastDestination;
        /// <summary>
        /// Full path of the narrowing folder, for display and for matching its drive letter. It is
        /// set and cleared together with _scanFolderRelative.
        /// </summary>
        private string _scanFolderDisplay;
        /// <summary>
        /// Path below the drive root that is passed to ScanAsync. Only null means the whole drive:
        /// picking the root itself gives "", which still counts as narrowed.
        /// </summary>
        private string _scanFolderRelative;
        /// <summary>
        /// Set during bulk select or deselect so that each row's IsSelected change does not call
        /// UpdateSelectionUi. One call follows the loop instead.
        /// </summary>
        private bool _suppressSelectionUi;
        /// <summary>
        /// 250 ms debounce for the destination check, so a burst of selection changes costs one
        /// check.
        /// </summary>
        private readonly DispatcherTimer _gateTimer;
        /// <summary>
        /// Incremented by each RunGateCheck. A check applies its verdict only if no newer check
        /// started while it awaited.
        /// </summary>
        private int _gateGen;
        /// <summary>
        /// Kept apart from _cts so the background listing run on load neither marks the page busy
        /// nor is stopped by CancelScan. A new listing cancels the previous one.
        /// </summary>
        private CancellationTokenSource _snapListCts;
        /// <summary>
        /// Cleared when a bin read starts and set when it ends in any way. RenderBinCard reads a
        /// set value with no LastScanTime as a read that failed, and RenderFoundBody shows
        /// "Reading…" while it is null during a bin read.
        /// </summary>
        private DateTime? _binTriedAt;
        /// <summary>
        /// Letter of the checked drive row. RenderDriveRows replaces it with the first readable
        /// drive when it is null or no longer readable.
        /// </summary>
        private string _selectedDriveLetter;
        /// <summary>
        /// Incremented by each PopulateDrives, so only the newest enumeration is applied.
        /// </summary>
        private int _driveGen;
        /// <summary>
        /// RenderDriveRows compares the note's text to this constant, so it clears only this note
        /// and not a warning shown for another reason.
        /// </summary>
        private const string NoDriveNote = "No drive we can read is available. For a card or stick, plug it in and refresh.";
        /// <summary>
        /// Tick count when the notice popup last closed, read by ClosedByThisClick.
        /// </summary>
        private long _noticeClosedAt;
        /// <summary>
        /// Tick count when the Activity popup last closed, read by ClosedByThisClick.
        /// </summary>
        private long _logClosedAt;
        /// <summary>
        /// Set before the probe starts, so a later drive refresh does not start a second health
        /// scan.
        /// </summary>
        private bool _healthProbeStarted;
        /// <summary>
        /// Once true, a drive with no health facts reads "Can't tell for this drive" instead of
        /// "Checking drive…".
        /// </summary>
        private bool _healthProbeDone;
        /// <summary>
        /// Separators shared by the refusal and search summary lines.
        /// </summary>
        private const string DASH = "—";
        private const string MID = "·";

        public double MinCanvasHeight => 700;

        // What this page has in flight, so leaving it says which work would really stop. The
        // flag and the token are always set together, but a false true here would promise a
        // cancellation nothing can act on, so this reads them both before it speaks.
        public string LeaveStops
        {
            get
            {
                // A null source and one already cancelled both count as not running. After
                // CancelScan_Click, for example, a deep scan that is still unwinding reports
                // nothing to stop.
                bool running = _busy && _cts is { IsCancellationRequested: false };
                return LeaveStopsFor(running, _busyKind);
            }
        }

        /// <summary>
        /// Returns null when nothing is running, which callers treat as nothing to stop. A running
        /// kind without its own phrase, such as None, gets the generic phrase.
        /// </summary>
        private static string LeaveStopsFor(bool running, BusyKind kind)
        {
            if (!running) return null;
            return kind switch
            {
                BusyKind.Deep => "the drive scan",
                BusyKind.Restore => "the restore",
                BusyKind.Snap => "the Previous versions task",
                BusyKind.Bin => "the Recycle Bin read",
                _ => "the work on this page",
            };
        }

        // A click is taken as closing a popup when the popup closed on that very click, so the
        // same click does not open it again.
        private static bool ClosedByThisClick(long closedAt) => Environment.TickCount64 - closedAt < 300;

        /// <summary>
        /// Timestamped lines behind the Activity popup. AppendLog keeps at most 200 of them.
        /// </summary>
        private readonly List<string> _log = new();
        // Held once rather than constructed per call, so its events have a stable subscription.
        private readonly DeepScanService _deep = new();

        /// <summary>
        /// Every candidate of the last deep scan in the order the scan returned them. Filters and
        /// sort never change this list; they build _deepShown from it.
        /// </summary>
        private readonly List<RecoveryRow> _deepRows = new();
        /// <summary>
        /// Everything the last deep scan found but would not offer for restore.
        /// </summary>
        private readonly List<RefusalRow> _refusedRows = new();
        /// <summary>
        /// Drive the current rows came from. It is set when a scan starts and is not changed by
        /// later clicks on a drive row, because deep restores read from this letter.
        /// </summary>
        private string _deepDriveLetter = "";
        /// <summary>
        /// Filtered and sorted view rebuilt by ApplyListFilters. SelectAll_Click acts only on this
        /// view, and restores compare the selection against it to count checked rows that are
        /// hidden.
        /// </summary>
        private List<RecoveryRow> _deepShown = new();
        /// <summary>
        /// Refusals that match the current search.
        /// </summary>
        private List<RefusalRow> _refusedShown = new();
        /// <summary>
        /// Bin items that match the current search.
        /// </summary>
        private List<RecycledItem> _binShown = new();
        /// <summary>
        /// Trimmed search text, applied when the debounce fires. An empty string means no search.
        /// </summary>
        private string _searchQuery = "";
        /// <summary>
        /// Tag of the checked sort option. SortDeep sorts any tag it does not know newest first.
        /// </summary>
        private string _sortTag = "newest";

        // What a file's type is called where a person sees it. Every parsed label ends in
        // " image", " video", " audio", " archive" or " document"; whatever else remains is a
        // format nothing read. The result is the exact key the chips filter on.
        internal static string FormatFamily(string detectedFormat)
        {
            // Null and empty map to the same key as an unrecognised label, so both are counted
            // under one chip. The match is ordinal and case-sensitive: "JPEG image" gives
            // "Pictures", but "JPEG Image" gives "Format not read".
            if (string.IsNullOrEmpty(detectedFormat)) return "Format not read";
            if (detectedFormat.EndsWith(" image", StringComparison.Ordinal)) return "Pictures";
            if (detectedFormat.EndsWith(" video", StringComparison.Ordinal)) return "Video";
            if (detectedFormat.EndsWith(" audio", StringComparison.Ordinal)) return "Audio";
            if (detectedFormat.EndsWith(" archive", StringComparison.Ordinal)) return "Archives";
            if (detectedFormat.EndsWith(" document", StringComparison.Ordinal)) return "Documents";
            return "Format not read";
        }

        // Chips are rebuilt only when this scan's shape changes. Rebuilding on every keystroke
        // would reset a chip a person just toggled, which is an action vanishing unasked.
        private readonly HashSet<string> _activeKinds = new();
        /// <summary>
        /// Tier labels (the TierText of the rows) that the tier chips narrow to. An empty set means
        /// no tier filter.
        /// </summary>
        private readonly HashSet<string> _activeTiers = new();

        // Point-in-time copies: Windows' own copies of the drive. Restoring from one is a
        // copy-out and never writes back. A copy holds a file only if it was taken while the
        // file existed.
        private readonly ShadowCopyService _snap = new();
        /// <summary>
        /// Hits of the last snapshot search. It is cleared when a search starts, so an old result
        /// never sits under a new query.
        /// </summary>
        private readonly List<SnapshotRow> _snapRows = new();

        // Drive enumeration probes read-only attributes, but removable media and network
        // shares are genuinely slow to answer them. So the probes run in Task.Run and are
        // cached; opening the page is instant and the list fills in when the probes come back.
        private List<DriveProbe> _driveProbes = new();
        /// <summary>
        /// Rows built from the probes plus health facts. SelectedDrive, PickScanFolder_Click and
        /// the drive list all read this list.
        /// </summary>
        private List<DriveOption> _driveOptions = new();

        // Health warnings by drive letter, shown on the drive's row and asked about before a scan.
        private readonly Dictionary<string, string> _healthWarnings =
            new(StringComparer.OrdinalIgnoreCase);

        // Windows' own per-disk health findings, keyed by volume letter.
        private readonly Dictionary<string, StorageHealthService.DriveHealth> _driveFacts =
            new(StringComparer.OrdinalIgnoreCase);

        public RestoreFilesView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Each keystroke restarts this timer, so the lists are refiltered 200 ms after the
            // last one.
            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _searchTimer.Tick += (_, _) =>
            {
                // Stopped first so that each burst of typing gives exactly one tick.
                _searchTimer.Stop();
                // The box is read at the tick, so the query is whatever was typed last, not what
                // was there when the timer started.
                _searchQuery = SearchBox.Text.Trim();
                ApplyListFilters();
            };

            // Restarted by ScheduleGateCheck. The check runs 250 ms after the last selection or
            // destination change.
            _gateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _gateTimer.Tick += (_, _) =>
            {
                _gateTimer.Stop();
                RunGateCheck();
            };

            // Ctrl+F opens the filter bar and puts the cursor in it. Hooked as a preview so the
            // TextBox's own handling cannot eat it.
            PreviewKeyDown += (_, e) =>
            {
                // Ctrl+F is taken only while the filter toggle is visible, which RenderFoundBody
                // allows only when there are results. Otherwise the key passes through.
                if (e.Key != Key.F
                    || Keyboard.Modifiers != ModifierKeys.Control
                    || BtnSearchToggle.Visibility != Visibility.Visible)
                    return;

                SetToolbarOpen(true);
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscriptions are removed before being added, because Loaded can fire again after
            // Unloaded when the page is shown again, and a plain += would deliver each log line
            // twice.
            if (!IsLoaded) return;
            ApplyRecoveryModeUi();
            MainWindow.RestoreSvc.OnLog -= OnServiceLog;
            MainWindow.RestoreSvc.OnLog += OnServiceLog;
            _deep.OnLog -= OnServiceLog;
            _deep.OnLog += OnServiceLog;
            _deep.OnProgress -= OnDeepProgress;
            _deep.OnProgress += OnDeepProgress;
            _snap.OnLog -= OnServiceLog;
            _snap.OnLog += OnServiceLog;
            // Refreshes every area in order: the note is cleared, drives and snapshots start
            // loading in the background, then the result lists and the destination (which
            // schedules a gate check) are drawn.
            ShowDriveNote(null, false);
            PopulateDrives();
            ListSnapshots();
            Render();
            RenderDestination();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // RestoreSvc lives on MainWindow and outlasts this page, so its handler is removed
            // here to stop log lines reaching an unloaded view.
            MainWindow.RestoreSvc.OnLog -= OnServiceLog;
            _deep.OnLog -= OnServiceLog;
            _deep.OnProgress -= OnDeepProgress;
            _snap.OnLog -= OnServiceLog;
            // Only cancelled, not nulled. Each operation's finally resets _busy and _cts as it
            // unwinds.
            try { _cts?.Cancel(); } catch { }
            try { _snapListCts?.Cancel(); } catch { }
            _searchTimer.Stop();
            _gateTimer.Stop();
            LogPopup.IsOpen = false;
            NoticePopup.IsOpen = false;
        }

        // IPageCleanup: navigating away stops this page's in-flight work.
        public void Cleanup()
        {
            // Cancel instead of setting _busy = false: the finally in each operation resets
            // _busy itself when it unwinds.
            try { _cts?.Cancel(); } catch { }
            // The background snapshot listing runs on its own source, so it is cancelled
            // separately.
            try { _snapListCts?.Cancel(); } catch { }
            try
            {
                _searchTimer.Stop();
                _gateTimer.Stop();
            }
            catch { }
        }

        // Service and deep-scan log lines arrive on worker threads — marshal back to the UI
        // thread before touching the log box.
        private void OnServiceLog(string msg)
        {
            // BeginInvoke queues the append without blocking the worker thread that raised the
            // event.
            Dispatcher.BeginInvoke(() =>
            {
                AppendLog(msg);
            });
        }

        // Deep-scan progress: entry counts from the disk walk (marshaled from whatever
        // thread the walk runs on). "found" counts every recoverable record so far, so it
        // shows the listing climbing while the walk is still going.
        private void OnDeepProgress(long walked, long total, int found)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Progress that arrives after the scan ended, after another operation took over,
                // or after unload is dropped, so it cannot overwrite the final status.
                if (!IsLoaded || !_busy || _busyKind != BusyKind.Deep) return;
                // With 500,000 records of which 120,000 have been read and 37 found, the text
                // reads "Read 120,000 of 500,000 file records · 37 recoverable so far".
                ScanProgressText.Text = total > 0
                    ? $"Read {walked:N0} of {total:N0} file records · {found:N0} recoverable so far"
                    : $"Read {walked:N0} directory entries · {found:N0} recoverable so far";
                if (total > 0)
                {
                    Bar.IsIndeterminate = false;
                    Bar.Visibility = Visibility.Visible;
                    Bar.Maximum = total;
                    // Capped at Maximum so that a walk count passing the estimated total cannot
                    // push the bar past full.
                    Bar.Value = Math.Min(walked, total);
                }
                // else: leave the indeterminate bar running — the total wasn't knowable,
                // so there is no number to show.
            });
        }

        /// <summary>
        /// Cancels whichever operation owns _cts, not only the deep scan. Scan_Click routes its
        /// Stop click here too. The log line differs only for a deep scan.
        /// </summary>
        private void CancelScan_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            try { _cts?.Cancel(); } catch { }
            AppendLog(_busyKind == BusyKind.Deep
                ? "Stopping — anything already found will be shown as a partial result."
                : "Stopping.");
        }

        // Selects every pending row on screen; with a filter active, only what the filter shows.
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Suppressed so that each IsSelected change does not recompute totals. The single
            // UpdateSelectionUi after the loop does it once.
            _suppressSelectionUi = true;
            try
            {
                // Only rows that can still be restored are checked: Pending bin items and deep
                // rows not yet restored, taken from the shown lists so that hidden rows stay as
                // they were.
                foreach (var item in _binShown)
                    if (item.State == RestoreState.Pending) item.IsSelected = true;

                foreach (var row in _deepShown)
                    if (!row.IsRestored) row.IsSelected = true;
            }
            finally
            {
                _suppressSelectionUi = false;
            }
            UpdateSelectionUi();
        }

        // Closing the toolbar also clears what it was narrowing.
        private void SearchToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Filters are cleared before the bar is hidden, because SetToolbarOpen keeps the bar
            // visible while FiltersActive is true.
            if (_toolbarOpen)
            {
                ClearResultFilters();
                SetToolbarOpen(false);
                ApplyListFilters();
                return;
            }

            SetToolbarOpen(true);
            SearchBox.Focus();
        }

        // A search, a kind chip, or a tier chip narrowing the list counts as "filtering".
        private bool FiltersActive => _searchQuery.Length > 0 || _activeKinds.Count > 0 || _activeTiers.Count > 0;

        /// <summary>
        /// The bar shows only when there are results and it was opened or a filter is still
        /// narrowing. Calling this with the current state re-checks visibility after results
        /// change.
        /// </summary>
        private void SetToolbarOpen(bool open)
        {
            _toolbarOpen = open;
            // The container carries the toolbar's frame, so the frame and the row hide together —
            // a bordered empty strip with "Filter" over it would read as a stuck control.
            ResultsToolbar.Visibility = HaveAnyResults() && (open || FiltersActive)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // One explicit reset: search text and active kind/tier toggles clear together.
        private void ClearResultFilters()
        {
            // Cancel any pending debounce before clearing chips as well — otherwise a
            // timer fires and only then learns the filter was reset.
            _chipBulk = true;
            // Unchecking each chip raises Unchecked, which removes a key from a set that is
            // already empty. _chipBulk stops each of those from refiltering, so the caller must
            // call ApplyListFilters afterwards.
            try
            {
                _searchTimer.Stop();
                _searchQuery = "";
                if (SearchBox.Text.Length > 0) SearchBox.Clear();
                // Clearing the box raises TextChanged, which restarts the debounce, so the timer
                // is stopped again after it.
                _searchTimer.Stop();
                _activeKinds.Clear();
                _activeTiers.Clear();
                foreach (var child in ChipRow.Children)
                    if (child is ToggleButton tb) tb.IsChecked = false;
            }
            finally
            {
                _chipBulk = false;
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded) return;
            // The placeholder and the clear button follow the text at once; only the refilter
            // waits for the debounce.
            var empty = string.IsNullOrEmpty(SearchBox.Text);
            SearchPlaceholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            BtnClearSearch.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;

            // Debounced, so the lists are refiltered once a person stops typing rather than
            // on every keystroke.
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Clear raises TextChanged and restarts the timer. It is stopped and the filter
            // applied at once, so clearing takes effect without the 200 ms wait.
            SearchBox.Clear();
            _searchTimer.Stop();
            _searchQuery = "";
            ApplyListFilters();
        }

        private void Sort_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // A sender with no string Tag keeps the previous sort but still refilters.
            if (sender is FrameworkElement { Tag: string tag })
                _sortTag = tag;
            ApplyListFilters();
        }

        /// <summary>
        /// A null or empty value never matches. Case is ignored, so "img" matches "IMG_0042".
        /// </summary>
        private bool ContainsQuery(string hay) => !string.IsNullOrEmpty(hay) &&
                                                  hay.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0;

        private void SnapQuery_KeyDown(object sender, KeyEventArgs e)
        {
            if (!IsLoaded) return;
            // Enter runs the same search as the button, including its busy check.
            if (e.Key == Key.Enter) SnapSearch_Click(sender, e);
        }

        private void SnapQuery_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded) return;
            SnapPlaceholder.Visibility = string.IsNullOrEmpty(SnapQuery.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void SnapSearch_Click(object sender, RoutedEventArgs e)
        {
            // The busy check applies to any running operation, since the search takes _cts.
            if (!IsLoaded || _busy) return;
            var query = SnapQuery.Text.Trim();
            if (query.Length == 0)
            {
                SnapHint.Text = "Type part of the file's name first.";
                SnapHint.Visibility = Visibility.Visible;
                return;
            }

            // The source becomes _cts, so CancelScan and leaving the page both stop the search.
            var cts = new CancellationTokenSource();
            _cts = cts;
            SetBusy(true, BusyKind.Snap);
            _snapRows.Clear();
            SnapHint.Text = "Searching the copies Windows kept…";
            RenderSnapshots();

            try
            {
                // The listing is also shown on the chip, so a search refreshes the snapshot count.
                // The early returns below still pass through the finally.
                var listing = await _snap.ListAsync(cts.Token);
                ShowSnapshotListing(listing);
                if (listing.Outcome == ShadowListOutcome.CouldNotList)
                {
                    SnapHint.Text = "Couldn't read Windows' list of copies. That says nothing about your file.";
                    return;
                }
                if (listing.Outcome == ShadowListOutcome.NoSnapshots)
                {
                    SnapHint.Text = "Windows keeps no copies here — a System Protection setting, not a verdict on your file.";
                    return;
                }

                // The first listed snapshot is the one reported as newest in the hint.
                var snapshots = listing.Snapshots;
                AppendLog($"Searching {snapshots.Count} point-in-time copy/copies of your drive.");
                var result = await _snap.SearchAsync(query, snapshots, cts.Token);
                foreach (var hit in result.Hits)
                    _snapRows.Add(new SnapshotRow(hit));

                var newest = snapshots[0];
                // With no folder names reported, the hint falls back to "your personal folders".
                var where = result.FoldersSearched.Count > 0
                    ? string.Join(", ", result.FoldersSearched)
                    : "your personal folders";

                if (result.Hits.Count > 0)
                    SnapHint.Text = $"{result.Hits.Count} found · the newest copy of each is shown";
                else
                {
                    SnapHint.Text =
                        $"Nothing matching \"{query}\" in {where} (newest copy {newest.Age}).";
                    // An incomplete search without hits says why: either the file cap was reached,
                    // or some subfolders would not open (with their count).
                    if (!result.Complete)
                        SnapHint.Text += result.HitFileCap
                            ? " Not every folder was searched to the end."
                            : $" {result.SubtreesRefused:N0} folder(s) wouldn't open.";
                }
            }
            catch (OperationCanceledException)
            {
                // A stopped search shows no hits; _snapRows holds only hits added before
                // cancellation, and RenderSnapshots in the finally shows whatever is there.
                SnapHint.Text = "Search stopped — nothing is shown for it.";
            }
            catch (Exception ex)
            {
                AppendLog(SecurityHelper.SanitizeError(ex));
                SnapHint.Text = "Couldn't search the copies — a failure to look, not a verdict on your file.";
            }
            finally
            {
                // Rendered before SetBusy(false), so the list and hint are final when the controls
                // are enabled again.
                RenderSnapshots();
                SetBusy(false);
                if (ReferenceEquals(_cts, cts)) _cts = null;
                cts.Dispose();
            }
        }

        // Reads what Windows already keeps, and says plainly whether it is any.
        private async void ListSnapshots()
        {
            // A newer listing supersedes the old one, which then returns early or has its failure
            // ignored.
            try { _snapListCts?.Cancel(); } catch { }
            var cts = new CancellationTokenSource();
            _snapListCts = cts;
            try
            {
                var listing = await _snap.ListAsync(cts.Token);
                // A listing that was cancelled after it finished, or that returned after unload,
                // does not overwrite the chip.
                if (!IsLoaded || cts.IsCancellationRequested) return;
                ShowSnapshotListing(listing);
            }
            catch (OperationCanceledException){}
            catch (Exception ex)
            {
                AppendLog(SecurityHelper.SanitizeError(ex));
                // Only a listing that was not superseded turns its failure into "Couldn't list" on
                // the chip.
                if (!cts.IsCancellationRequested)
                    ShowSnapshotListing(ShadowListing.Failed());
            }
        }

        /// <summary>
        /// Three chip states: a warning when the list failed, dim "None kept" when Windows keeps
        /// none, and otherwise the snapshot count with the drives they cover.
        /// </summary>
        private void ShowSnapshotListing(ShadowListing listing)
        {
            if (!IsLoaded) return;
            switch (listing.Outcome)
            {
                case ShadowListOutcome.CouldNotList:
                    SnapChipText.Text = "Couldn't list";
                    SnapChip.SetResourceReference(TextElement.ForegroundProperty, "WarnTextBrush");
                    SnapDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "WarnTextBrush");
                    SnapChip.ToolTip = "Windows' list of point-in-time copies wouldn't come "
                        + "back. That says nothing about your file or your settings.";
                    return;
                case ShadowListOutcome.NoSnapshots:
                    SnapChipText.Text = "None kept";
                    SnapChip.SetResourceReference(TextElement.ForegroundProperty, "TextDimBrush");
                    SnapDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "TextMutedBrush");
                    SnapChip.ToolTip = "Windows is not keeping point-in-time copies of your drives "
                        + "(System Protection).";
                    return;
            }

            var snaps = listing.Snapshots;
            // Snapshots for C, C and D give "3 snapshots · C: D:". A snapshot with an empty volume
            // counts toward the total but adds no letter.
            var drives = snaps.Select(s => s.ForVolume)
                              .Where(v => v.Length > 0)
                              .Distinct()
                              .OrderBy(v => v)
                              .Select(v => v + ":")
                              .ToList();

            SnapChipText.Text = $"{snaps.Count} snapshot{(snaps.Count == 1 ? "" : "s")}" +
                                (drives.Count > 0 ? " · " + string.Join(" ", drives) : "");
            SnapChip.SetResourceReference(TextElement.ForegroundProperty, "SuccessBrush");
            SnapDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "SuccessBrush");
            SnapChip.ToolTip = $"Newest copy taken {snaps[0].Age}. A copy holds your file "
                               + "only if it was taken while the file existed.";
        }

        private void RenderSnapshots()
        {
            if (!IsLoaded) return;
            var any = _snapRows.Count > 0;
            // ItemsSource is set to null first so that the same list instance, changed in place,
            // is bound again and redrawn.
            SnapList.ItemsSource = null;
            SnapList.ItemsSource = _snapRows;
            SnapList.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            // The hint is hidden while hits are shown, so its text moves to the list's tooltip.
            SnapList.ToolTip = any ? SnapHint.Text : null;
            SnapHint.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
            SnapList.Margin = any ? new Thickness(0, 4, 0, 0) : new Thickness(0);
        }

        /// <summary>
        /// An empty query matches everything. Bin items pass null for the format, which never
        /// matches.
        /// </summary>
        private bool MatchesQuery(string name, string path, string format) =>
            _searchQuery.Length == 0 || ContainsQuery(name) || ContainsQuery(path) || ContainsQuery(format);

        private async void SnapRestore_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            if (sender is not FrameworkElement { Tag: SnapshotRow row } || _busy)
                return;
            // The file's own drive letter tells the picker which physical disk to steer away from.
            var sourceDisks = await Task.Run(() =>
            {
                var disks = new List<int>();
                try
                {
                    var map = RestoreDestinationGate.SafeLetterMap();
                    // The file's drive is the first character of its original path, uppercased to
                    // match the map's keys.
                    if (row.File.OriginalPath.Length > 0
                        && map.TryGetValue(char.ToUpperInvariant(row.File.OriginalPath[0]), out var disk))
                        disks.Add(disk);
                }
                catch { }
                return disks;
            });
            if (!IsLoaded)
                return;
            // Null when the person cancels or the picker fails, and the restore stops there.
            var folder = await PickDestinationAsync(sourceDisks);
            if (folder == null || !IsLoaded)
                return;
            // Shows the newly picked folder and schedules a gate check for it.
            RenderDestination();

            // Busy is set only after the picker closes, so cancelling the dialog never leaves the
            // page busy.
            var cts = new CancellationTokenSource();
            _cts = cts;
            SetBusy(true, BusyKind.Snap);
            AppendLog($"Restoring one file ({DeepScanService.FormatSize(row.File.SizeBytes)}) "
                      + $"from the copy taken {row.File.SnapshotAge}...");
            try
            {
                var (ok, msg, opened) = await _snap.RestoreAsync(row.File, folder, cts.Token);
                AppendLog(msg);
                // The folder is offered only on success with a non-null third value. A failure
                // shows the message as a warning; a success with null shows only the log line.
                if (ok && opened != null)
                {
                    if (MessageBox.Show(msg + "\n\nOpen the destination folder now?",
                            "Recover files", MessageBoxButton.YesNo, MessageBoxImage.Information)
                        == MessageBoxResult.Yes)
                        OpenFolder(folder);
                }
                else if (!ok)
                    MessageBox.Show(msg, "Recover files", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
            }
            catch (OperationCanceledException){}
            catch (Exception ex)
            {
                AppendLog(SecurityHelper.SanitizeError(ex));
            }
            finally
            {
                SetBusy(false);
                if (ReferenceEquals(_cts, cts)) _cts = null;
                cts.Dispose();
            }
        }

        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Same control, two jobs: while the bin is being read, this button is its Stop.
            if (_busyKind == BusyKind.Bin) { CancelScan_Click(sender, e); return; }
            if (_busy) return;

            var cts = new CancellationTokenSource();
            _cts = cts;
            // Cleared so that RenderFoundBody shows "Reading…" while this read runs.
            _binTriedAt = null;
            SetBusy(true, BusyKind.Bin);
            try
            {
                await MainWindow.RestoreSvc.ScanAsync(cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                AppendLog(SecurityHelper.SanitizeError(ex));
            }
            finally
            {
                // Set however the read ended. RenderBinCard uses it, together with LastScanTime,
                // to tell a failed read from one never tried.
                _binTriedAt = DateTime.Now;
                // Rendered before SetBusy(false), while _busyKind is still Bin, with _binTriedAt
                // already set so the idle text no longer says "Reading…".
                Render();
                SetBusy(false);
                if (ReferenceEquals(_cts, cts)) _cts = null;
                cts.Dispose();
            }
        }

        private void PickScanFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            try
            {
                using var dialog = new Forms.FolderBrowserDialog
                {
                    Description = "Choose the folder you lost files from. Everything under it is included.",
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = false
                };
                if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
                var path = dialog.SelectedPath;
                if (string.IsNullOrWhiteSpace(path)) return;

                // "D:\Photos\Trips" gives root "D:\", letter "D" and relative "Photos\Trips". A
                // network path has no ':' as its second character, so it is turned down here.
                var root = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root) || root.Length < 2 || root[1] != ':')
                {
                    ShowDriveNote("That folder isn't on a local drive letter, so it can't be matched to a drive we can read.", true);
                    return;
                }

                var letter = root[0].ToString().ToUpperInvariant();
                var relative = path.Substring(root.Length).Trim('\\');
                // The folder's drive must be one of the listed drives and readable. A drive not
                // yet probed, or one in a format the scan cannot read, is turned down.
                var option = _driveOptions.FirstOrDefault(o =>
                    string.Equals(o.Letter, letter, StringComparison.OrdinalIgnoreCase));
                if (option == null || !option.Readable)
                {
                    ShowDriveNote(letter + ": isn't a drive we can read, so that folder can't be scanned.", true);
                    return;
                }

                // Picking a folder also selects its drive, so the scan button and the folder chip
                // always point at the same letter.
                _selectedDriveLetter = option.Letter;
                _scanFolderDisplay = path;
                _scanFolderRelative = relative;
                ShowDriveNote(null, false);
                // Redraws the rows with the new checked drive. DropFolderFromOtherDrive inside it
                // keeps the folder, because the letters match.
                RenderDriveRows();
                UpdateScanFolderUi();
            }
            catch (Exception ex)
            {
                AppendLog(SecurityHelper.SanitizeError(ex));
            }
        }

        /// <summary>
        /// Clearing the folder returns the next scan to the whole drive. Disabled while busy, so it
        /// cannot change a scan already running.
        /// </summary>
        private void ClearScanFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            _scanFolderDisplay = null;
            _scanFolderRelative = null;
            UpdateScanFolderUi();
        }

        private void UpdateScanFolderUi()
        {
            // Only null counts as not narrowed; the root folder, with relative "", still shows the
            // chip.
            var narrowed = _scanFolderRelative != null;
            BtnPickFolder.Visibility = narrowed ? Visibility.Collapsed : Visibility.Visible;
            FolderChip.Visibility = narrowed ? Visibility.Visible : Visibility.Collapsed;
            ScanFolderText.Text = narrowed ? "Only " + _scanFolderDisplay : "";
            FolderChip.ToolTip = narrowed
                ? "Only " + _scanFolderDisplay + " and everything under it. The whole file table is still read; only files in this folder are checked."
                : null;
        }

        private void ShowDriveNote(string text, bool warn = false)
        {
            // Null or empty hides the note. The colour resource is applied even when hidden, so
            // the next text shows in the right colour.
            DriveNote.Text = text ?? "";
            DriveNote.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            DriveNote.SetResourceReference(TextBlock.ForegroundProperty, warn ? "WarnTextBrush" : "TextDimBrush");
        }

        private void ApplyRecoveryModeUi()
        {
            // When recovery-safe mode is on, the restart button and the drive health link are
            // hidden, and the chip and notice show instead.
            var active = RecoveryMode.Active;
            BtnRestartRecovery.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
            RecoveryChip.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            RecoveryNotice.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            BtnDriveHealth.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
            // The separator follows the drive health link, so no separator is left with nothing
            // beside it.
            FooterSep.Visibility = BtnDriveHealth.Visibility;
            if (!active) return;

            RecoveryNoticeLines.ItemsSource = RecoveryMode.NoticeLines;
            // Shows the first notice line on its own, or nothing when there are none.
            RecoveryNoticeFirst.Text = RecoveryMode.NoticeLines.Count > 0 ? RecoveryMode.NoticeLines[0] : "";

            // One stopped write reads "1 write stopped"; zero gets the "nothing has tried to write
            // yet" wording.
            var stopped = RecoveryMode.SuppressionCount();
            RecoveryChipText.Text = stopped != 0
                ? $"Recovery-safe mode · {stopped:N0} write{(stopped == 1 ? "" : "s")} stopped"
                : "Recovery-safe mode · nothing has tried to write yet";
            // With six suppressions, the first four are described and ", and more." is added; with
            // four or fewer, the list ends with a full stop.
            RecoverySuppressed.Text = stopped == 0
                ? "Nothing has tried to write yet this session."
                : $"{stopped:N0} background write(s) stopped so far this session: "
                  + string.Join(", ", RecoveryMode.Suppressions().Take(4).Select(x => RecoveryMode.Describe(x.Item1)))
                  + (RecoveryMode.Suppressions().Count > 4 ? ", and more." : ".");
            RecoveryChip.ToolTip = RecoverySuppressed.Text;
        }

        private void NoticePopup_Closed(object sender, EventArgs e)
        {
            // Recorded so that NoticeMore_Click can tell whether this same click just closed the
            // popup.
            _noticeClosedAt = Environment.TickCount64;
        }

        private void LogPopup_Closed(object sender, EventArgs e)
        {
            // Recorded so that Activity_Click can tell whether this same click just closed the
            // popup.
            _logClosedAt = Environment.TickCount64;
        }

        private void NoticeMore_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // A click while the popup is open closes it. If the popup closed on this click before
            // the handler ran, the 300 ms check stops the click reopening it.
            if (NoticePopup.IsOpen)
            {
                NoticePopup.IsOpen = false;
                return;
            }
            if (ClosedByThisClick(_noticeClosedAt)) return;
            NoticePopup.IsOpen = true;
        }

        private void RestartRecovery_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            (Application.Current.MainWindow as MainWindow)?.RestartInRecoveryMode();
        }

        private void RefreshDrives_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while busy, because replacing the drive rows mid-scan would change the
            // selection under the running work.
            if (!IsLoaded || _busy) return;
            ShowDriveNote(null, false);
            PopulateDrives();
        }

        private void DriveHealth_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // The per-disk health details are on another page; this only navigates there.
            MainWindow.Instance?.NavigateTo("NavStorage");
        }

        private void Activity_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            if (LogPopup.IsOpen)
            {
                LogPopup.IsOpen = false;
                return;
            }
            if (ClosedByThisClick(_logClosedAt)) return;
            LogPopup.IsOpen = true;
        }

        // One health scan per page lifetime; its findings label the drive rows.
        private void StartHealthProbe()
        {
            // The flag is set before the work starts, so even a refresh that arrives while the
            // probe runs does not start a second one.
            if (_healthProbeStarted) return;
            _healthProbeStarted = true;
            Task.Run(async () =>
            {
                var warnings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var facts = new Dictionary<string, StorageHealthService.DriveHealth>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // ConfigureAwait(false) keeps the loop off the UI thread. Results go into
                    // local dictionaries and touch the page's fields only on the dispatcher.
                    foreach (var drive in await MainWindow.StorageHealth.ScanAsync().ConfigureAwait(false))
                    {
                        if (string.IsNullOrEmpty(drive.DriveLetter)) continue;
                        // "C:" becomes "C", matching the probe letters the rows are keyed on.
                        var letter = drive.DriveLetter.TrimEnd(':');
                        facts[letter] = drive;
                        // Only a status of Warning or Unhealthy, in any case, produces a warning.
                        // Other statuses are kept only as facts.
                        if (string.Equals(drive.HealthStatus, "Warning", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(drive.HealthStatus, "Unhealthy", StringComparison.OrdinalIgnoreCase))
                            warnings[letter] = "Windows reports this drive's health as " + drive.HealthStatus
                                + ". A full scan is a long stretch of continuous reading, which stresses a failing drive — "
                                + "if this data matters, consider a professional service before scanning.";
                    }
                }
                catch { }

                // Merged on the UI thread and never replaced, so facts gathered before a failure
                // still label the rows, and the probe still counts as done.
                await Dispatcher.BeginInvoke(() =>
                {
                    foreach (var w in warnings) _healthWarnings[w.Key] = w.Value;
                    foreach (var f in facts) _driveFacts[f.Key] = f.Value;
                    _healthProbeDone = true;
                    // The facts are kept even when the page has unloaded; the next render uses
                    // them, since the flag stops a new probe.
                    if (IsLoaded) RenderDriveRows();
                });
            });
        }

        private async void PopulateDrives()
        {
            // A refresh that starts while an older enumeration is still running wins: the older
            // result is dropped at the generation check below.
            var gen = ++_driveGen;
            List<DriveProbe> probes;
            try
            {
                // Drive probes can be slow on removable media, so EnumerateDrives runs on the
                // thread pool. A failure leaves an empty list and the no-drive note.
                probes = await Task.Run(EnumerateDrives);
            }
            catch (Exception ex)
            {
                AppendLog(SecurityHelper.SanitizeError(ex));
                probes = new List<DriveProbe>();
            }
            if (gen != _driveGen || !IsLoaded) return;
            _driveProbes = probes;
            // Started only after the first enumeration has produced letters; later calls return at
            // once.
            StartHealthProbe();
            RenderDriveRows();
        }

        private static List<DriveProbe> EnumerateDrives()
        {
            var probes = new List<DriveProbe>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                string letter, format, label;
                long size;
                try
                {
                    // Drives that are not ready, or whose properties throw, are skipped instead of
                    // failing the whole list.
                    if (!drive.IsReady) continue;
                    // Takes the first character of the drive's name, for example "C" from "C:\".
                    letter = drive.Name.Substring(0, 1);
                    format = drive.DriveFormat ?? "";
                    label = drive.VolumeLabel ?? "";
                    size = drive.TotalSize;
                }
                catch
                {
                    continue;
                }

                var readable = DeepScanService.IsScannableFormat(format);
                var removable = drive.DriveType == DriveType.Removable;
                var fixedDisk = drive.DriveType == DriveType.Fixed;
                // Removable drives are listed in any format, so an unreadable one still shows with
                // its reason. Fixed drives are listed only when their format can be scanned. Other
                // drive types, such as network drives, are not listed.
                if (removable || (fixedDisk && readable))
                    probes.Add(new DriveProbe(letter, format, label, size, removable, readable));
            }
            return probes;
        }

        private void RenderDriveRows()
        {
            // Keeps the current choice while it is still readable; otherwise it falls to the first
            // readable drive, or to null when there is none.
            if (_selectedDriveLetter == null || !_driveProbes.Any(p =>
                    p.Readable && string.Equals(p.Letter, _selectedDriveLetter, StringComparison.OrdinalIgnoreCase)))
                _selectedDriveLetter = _driveProbes.FirstOrDefault(p => p.Readable)?.Letter;
            // Run after the fallback, so a folder on a drive that just lost the selection is
            // dropped.
            DropFolderFromOtherDrive();

            var options = new List<DriveOption>();
            foreach (var probe in _driveProbes)
            {
                _driveFacts.TryGetValue(probe.Letter, out var health);
                _healthWarnings.TryGetValue(probe.Letter, out var warning);

                // Name by preference: the disk model from the health facts, then the volume label,
                // then "Removable drive" or "Local disk".
                var name = health?.Model is { Length: > 0 } model
                    ? model
                    : string.IsNullOrWhiteSpace(probe.Label)
                        ? (probe.Removable ? "Removable drive" : "Local disk")
                        : probe.Label;

                string line, tip;
                int dot;
                // Three cases: the format cannot be read; the health facts have not come back (or
                // none exist); or an outlook line from the facts.
                if (!probe.Readable)
                {
                    line = (probe.Format.Length > 0 ? probe.Format : "This format") + " isn't a format this reads";
                    tip = probe.Letter + ": can't be scanned — only the formats named above are read.";
                    dot = 0;
                }
                else if (health == null)
                {
                    line = _healthProbeDone ? "Can't tell for this drive" : "Checking drive…";
                    tip = probe.Format + " · " + DeepScanService.FormatSize(probe.Size);
                    dot = 0;
                }
                else
                {
                    (line, dot) = OutlookLine(health);
                    tip = $"{probe.Format} · {DeepScanService.FormatSize(probe.Size)} · {health.MediaLabel}\n{health.RecoveryDetail}";
                }
                // A health warning forces the warning dot, whatever the outlook gave.
                if (warning != null) dot = 2;

                // Display reads like "C:  Local disk" and is also what ToString returns.
                options.Add(new DriveOption(probe.Letter, probe.Letter + ":  " + name, probe.Removable, probe.Readable)
                {
                    Name = name,
                    Line = line,
                    Tip = tip,
                    Dot = dot,
                    Warning = warning,
                    IsChecked = string.Equals(probe.Letter, _selectedDriveLetter, StringComparison.OrdinalIgnoreCase)
                });
            }

            _driveOptions = options;
            DriveList.ItemsSource = options;
            // With no options, the no-drive note shows. With options, the note is cleared only if
            // it is that same note.
            if (options.Count == 0)
                ShowDriveNote(NoDriveNote, false);
            else if (DriveNote.Text == NoDriveNote)
                ShowDriveNote(null, false);
            UpdateDriveButton();
        }

        /// <summary>
        /// A Plausible outlook gets dot 1 and a reason chosen in order: spinning disk, removable or
        /// external, TRIM explicitly off, then the drive format. An SSD with TrimEnabled false
        /// reads "TRIM off · may still be recoverable". With an empty format, the line is only "may
        /// still be recoverable".
        /// </summary>
        private static (string Line, int Dot) OutlookLine(StorageHealthService.DriveHealth h)
        {
            switch (h.DeletedFileOutlook)
            {
                case StorageHealthService.RecoveryOutlook.Plausible:
                    var reason = h.MediaType == StorageHealthService.Media.HDD
                        ? "Spinning disk"
                        : h.MediaType == StorageHealthService.Media.Removable || h.IsExternalOrRemovable
                            ? "Removable or USB"
                            : h.TrimEnabled == false ? "TRIM off" : h.DriveFormat;
                    return ((reason.Length > 0 ? reason + " · " : "") + "may still be recoverable", 1);
                case StorageHealthService.RecoveryOutlook.VeryUnlikely:
                    return ("TRIM on · recovery very unlikely", 0);
                default:
                    return ("Can't tell for this drive", 0);
            }
        }

        private void DriveRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // The DriveOption comes from the radio's Tag. Other senders are ignored.
            if ((sender as FrameworkElement)?.Tag is DriveOption option)
            {
                _selectedDriveLetter = option.Letter;
                DropFolderFromOtherDrive();
                UpdateDriveButton();
            }
        }

        // A narrowing folder only makes sense on the drive it lives on.
        private void DropFolderFromOtherDrive()
        {
            // A folder "D:\Photos" with drive C selected is dropped; with D selected it stays. The
            // comparison uses the first character of the display path and ignores case.
            var display = _scanFolderDisplay;
            if (display is not { Length: > 0 }) return;
            if (_selectedDriveLetter is { Length: > 0 } selected
                && string.Equals(display.Substring(0, 1), selected, StringComparison.OrdinalIgnoreCase))
                return;
            _scanFolderDisplay = null;
            _scanFolderRelative = null;
            UpdateScanFolderUi();
        }

        /// <summary>
        /// Null when no option matches the selected letter, including when no drive is selected.
        /// </summary>
        private DriveOption SelectedDrive =>
            _driveOptions.FirstOrDefault(o => string.Equals(o.Letter, _selectedDriveLetter, StringComparison.OrdinalIgnoreCase));

        private void UpdateDriveButton()
        {
            var drive = SelectedDrive;
            // Shows "Scan D:" for drive D. The button is enabled only when idle and on a readable
            // drive.
            DeepScanLabel.Text = drive == null ? "Scan" : "Scan " + drive.Letter + ":";
            BtnDeepScan.IsEnabled = !_busy && drive != null && drive.Readable;
        }

        private async void DeepScan_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            var chosen = SelectedDrive;
            if (chosen == null) return;
            // A drive with a health warning needs an explicit OK. Cancelling returns before any
            // state is reset.
            if (_healthWarnings.TryGetValue(chosen.Letter, out var warning)
                && MessageBox.Show(warning + "\n\nScan " + chosen.Letter + ": anyway?", "Recover files",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;

            var cts = new CancellationTokenSource();
            _cts = cts;
            // Old rows, result, error and finish time are cleared before the await, so the render
            // below shows an empty, reading state.
            _deepRows.Clear();
            _refusedRows.Clear();
            _lastDeep = null;
            _deepScanError = null;
            _deepFinishedAt = null;
            // Pinned here so that restores read from the scanned drive even if another row is
            // checked later.
            _deepDriveLetter = chosen.Letter;
            // New results make old filters, sort and the open refused list meaningless, so they
            // are reset before the rows change.
            ResetNarrowing();
            DriveBusyTitle.Text = _scanFolderRelative == null
                ? "Reading " + chosen.Letter + ": · read-only"
                : "Reading " + chosen.Letter + ": for one folder · read-only";
            ScanProgressText.Text = "Starting…";
            // Indeterminate until OnDeepProgress reports a non-zero total.
            Bar.IsIndeterminate = true;
            Bar.Visibility = Visibility.Visible;
            SetBusy(true, BusyKind.Deep);
            // Rendered once before the await. With no result and no error yet, RenderFoundBody
            // shows "Reading…".
            Render();
            RecoverFormat.Instance.DeepLetter = chosen.Letter;
            try
            {
                AppendLog(_scanFolderRelative == null
                    ? "Reading " + chosen.Letter + ": — read-only."
                    : "Reading " + chosen.Letter + ": — read-only, narrowed to one folder.");
                var result = await _deep.ScanAsync(chosen.Letter, 32L * 1024 * 1024, _scanFolderRelative, cts.Token);
                // Set only after ScanAsync returns. A thrown scan leaves _lastDeep null and
                // _deepScanError set instead.
                _lastDeep = result;
                _deepFinishedAt = DateTime.Now;
                foreach (var candidate in result.Candidates)
                    _deepRows.Add(new RecoveryRow(candidate));
                foreach (var refusal in result.Refusals)
                    _refusedRows.Add(new RefusalRow(refusal));
            }
            catch (OperationCanceledException)
            {
                // The message starts with "Stopped", which RenderDeep tests to label the status
                // "stopped".
                _deepScanError = "Stopped before anything was read, so nothing is listed for " + chosen.Letter + ":.";
            }
            catch (Exception ex)
            {
                AppendLog(SecurityHelper.SanitizeError(ex));
                _deepScanError = "We couldn't finish reading " + chosen.Letter + ":. Nothing was written to it.";
            }
            finally
            {
                // Rendered while still busy as Deep, but with a result or error already set, so
                // the idle text no longer reads "Reading…".
                Render();
                SetBusy(false);
                if (ReferenceEquals(_cts, cts)) _cts = null;
                cts.Dispose();
            }
        }

        // The physical disks every checked row comes from.
        private List<int> SelectedSourceDisks()
        {
            // Two checked bin items on disk 0 and one checked deep row on disk 1 give [0, 1]. Only
            // rows that can still be restored count.
            return MainWindow.RestoreSvc.Items
                .Where(i => i.IsSelected && i.State == RestoreState.Pending)
                .Select(i => i.SourceDiskNumber)
                .Concat(_deepRows.Where(r => r.IsSelected && !r.IsRestored)
                                 .Select(r => r.Candidate.SourceDiskNumber))
                .Distinct()
                .ToList();
        }
        private async void ChangeDest_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            // A picker that returns a folder has already stored it in _lastDestination;
            // RenderDestination then shows it and schedules a gate check.
            if (await PickDestinationAsync(SelectedSourceDisks()) == null) return;
            if (!IsLoaded) return;
            RenderDestination();
        }

        // A second click can arrive before the restore's first await sets _busy — so
        // re-entrancy closes on its own flag.
        private bool _restoreArming;

        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy || _restoreArming) return;
            _restoreArming = true;
            try
            {
                await RestoreSelectedAsync();
            }
            catch (Exception ex)
            {
                AppendLog(SecurityHelper.SanitizeError(ex));
            }
            finally
            {
                _restoreArming = false;
            }
        }

        private async Task RestoreSelectedAsync()
        {
            // The selection is captured once. Checks made while the restore runs do not change
            // what is copied.
            var chosen = MainWindow.RestoreSvc.Items
                .Where(i => i.IsSelected && i.State == RestoreState.Pending).ToList();
            var chosenDeep = _deepRows.Where(r => r.IsSelected && !r.IsRestored).ToList();
            var total = chosen.Count + chosenDeep.Count;
            // Nothing checked means nothing to do: no picker and no message.
            if (total == 0) return;

            var sourceDisks = chosen.Select(i => i.SourceDiskNumber).Concat(
                chosenDeep.Select(r => r.Candidate.SourceDiskNumber)).Distinct().ToList();
            // A remembered destination is checked again here, not at the moment it was chosen:
            // a drive plugged in, or a folder re-mapped, between scans would otherwise steer a
            // restore back onto the very volume being read. Being unable to revalidate counts
            // the same as failing the check.
            var last = _lastDestination;
            // Fails safe to the picker, never to restoring without asking.
            var remembered = last is { Length: > 0 } && await Task.Run(() =>
            {
                try { return Directory.Exists(last); }
                catch { return false; }
            });
            if (!IsLoaded) return;
            // A remembered folder skips the picker; otherwise the picker runs with the source
            // disks so its description can name safe letters.
            var folder = remembered ? last : await PickDestinationAsync(sourceDisks);
            if (folder == null || !IsLoaded) return;
            RenderDestination();

            // One gate serves remembered and picked destinations alike.
            foreach (var disk in sourceDisks)
            {
                var gate = await Task.Run(() =>
                    RestoreDestinationGate.Check(folder, disk, RestoreDestinationGate.SafeLetterMap()));
                if (!IsLoaded) return;
                if (!gate.Ok)
                {
                    MessageBox.Show(gate.Reason, "Recover files", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            // If the narrowing filters are hiding some of the checked boxes, say so — the
            // confirm must not read as if the visible set were everything about to be copied.
            var hiddenChecked = 0;
            // Counted only while filters are active; without filters, every checked row is shown.
            if (FiltersActive)
            {
                var shownBin = new HashSet<RecycledItem>(_binShown);
                var shownDeep = new HashSet<RecoveryRow>(_deepShown);
                hiddenChecked = chosen.Count(i => !shownBin.Contains(i)) + chosenDeep.Count(r => !shownDeep.Contains(r));
            }

            // With 5 selected and 2 hidden, the confirmation says that 2 of the selected files are
            // hidden and will be restored too.
            if (MessageBox.Show($"Restore {total} file(s) to:\n{folder}\n\n" +
                                (hiddenChecked > 0 ? $"{hiddenChecked} of the selected files are hidden by your current search — they will " +
                                                     "be restored too.\n\n" : "") +
                                "Nothing is deleted and nothing on the drive being read is changed. Each file is copied out and then read back and checked against what we read from the drive — anything that doesn't match is kept under a name that says so, rather than left looking like your file.\n\nContinue?",
                    "Recover files", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Created only after confirmation, so declining leaves the page idle.
            var cts = new CancellationTokenSource();
            _cts = cts;
            SetBusy(true, BusyKind.Restore);
            // One step per file across both sources; done keeps counting from bin items into deep
            // rows.
            RestoreBar.Maximum = total;
            RestoreBar.Value = 0;

            var verified = 0;
            var unverified = 0;
            var done = 0;
            var lastMessage = "";
            var stopped = false;

            try
            {
                foreach (var item in chosen)
                {
                    // Checked before each item, so a cancel between items throws here and the
                    // finally cleans up.
                    cts.Token.ThrowIfCancellationRequested();
                    RestoreBusyText.Text = $"Restoring {done + 1} of {total}…";
                    // Only failure sets State here. The finally returns an item left in Restoring
                    // to Pending.
                    item.State = RestoreState.Restoring;
                    AppendLog($"Restoring {item.DisplayName} to {folder}…");

                    var result = await MainWindow.RestoreSvc.RestoreAsync(item, folder, cts.Token);
                    lastMessage = result.Message;
                    if (result.Success) verified++;
                    else { unverified++; item.State = RestoreState.Failed; AppendLog(result.Message); }
                    RestoreBar.Value = ++done;
                }

                foreach (var row in chosenDeep)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    RestoreBusyText.Text = $"Restoring {done + 1} of {total}…";
                    row.StateText = "Restoring…";
                    AppendLog($"Restoring one file ({DeepScanService.FormatSize(row.Candidate.SizeBytes)}) " +
                              $"from {_deepDriveLetter}: …");

                    // Deep rows are read from the drive the scan ran on, not from the drive
                    // selected now.
                    var r = await _deep.RestoreAsync(
                        row.Candidate, _deepDriveLetter, folder, cts.Token);
                    lastMessage = r.Message;
                    if (r.Success)
                    {
                        verified++;
                        row.StateText = "Restored";
                        // A restored row is unchecked and marked restored, so it leaves the
                        // selection totals and SelectAll skips it.
                        row.IsRestored = true;
                        row.IsSelected = false;
                    }
                    else
                    {
                        unverified++;
                        row.StateText = "Not restored";
                        AppendLog(r.Message);
                    }
                    RestoreBar.Value = ++done;
                }
            }
            catch (OperationCanceledException)
            {
                stopped = true;
                AppendLog("Restore stopped. If a file was mid-copy, its unfinished part was kept "
                          + "in the destination folder under a name ending .brutal-partial — move or "
                          + "delete it before restoring that file again.");
            }
            catch (Exception ex)
            {
                AppendLog(SecurityHelper.SanitizeError(ex));
            }
            finally
            {
                // If the operation is torn down mid-item (or a cancel lands between items),
                // that item has already moved to Restoring but will never resolve — fall it
                // back to Pending so the list shows an honest state instead of being frozen
                // on "Restoring…" until the next scan.
                foreach (var item in chosen)
                    if (item.State == RestoreState.Restoring)
                        item.State = RestoreState.Pending;
                // Deep rows mark progress by StateText, so the in-progress text is blanked
                // instead.
                foreach (var row in chosenDeep)
                    if (row.StateText == "Restoring…")
                        row.StateText = "";
                // Rendered before SetBusy(false), so the restored and failed states are drawn when
                // the controls are enabled again.
                Render();
                SetBusy(false);
                if (ReferenceEquals(_cts, cts)) _cts = null;
                cts.Dispose();
            }

            if (stopped)
            {
                // A stopped restore still names what finished and where an unfinished part was kept.
                var note = verified + unverified == 0
                    ? "Restore stopped before any file finished."
                    : $"Restore stopped. {verified} file(s) were restored and verified"
                      + (unverified > 0
                          ? $", {unverified} were not (the reasons are in Activity)."
                          : ".");
                var why = note + "\n\nIf a file was mid-copy, its unfinished part was kept in\n"
                          + folder + "\nunder a name ending .brutal-partial. Move or "
                          + "delete it before restoring that file again.";

                // The folder is offered only when at least one file arrived; otherwise there is
                // nothing to open.
                if (verified > 0)
                {
                    if (MessageBox.Show(why + "\n\nOpen the destination folder now?", "Recover files",
                            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        OpenFolder(folder);
                }
                else
                    MessageBox.Show(why, "Recover files", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // A single file reports the service's own message. Several files report counts, in
                // wording that depends on whether any failed.
                var summary = total == 1
                    ? lastMessage
                    : unverified == 0
                        ? $"Restored {verified} file(s). Every copy was read back off the disk and checked against its original."
                        : $"Restored and verified {verified} file(s). {unverified} FAILED — each failure "
                          + "and what was kept is in Activity. Nothing that failed is wearing an ordinary filename.";

                // When no item finished, because an exception other than cancellation ended the
                // loop first, no dialog is shown; the exception is in the log.
                if (verified + unverified > 0)
                {
                    if (verified > 0)
                    {
                        if (MessageBox.Show(summary + "\n\nOpen the destination folder now?", "Recover files",
                                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                            OpenFolder(folder);
                    }
                    else
                        MessageBox.Show(summary, "Recover files", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Any exception from the file system counts as the folder not existing.
        /// </summary>
        private static bool DirectoryExistsSafe(string path)
        {
            try { return Directory.Exists(path); }
            catch { return false; }
        }

        private void OpenFolder(string folder)
        {
            try
            {
                // With UseShellExecute, a folder path opens in the shell's file browser. Any
                // failure goes only to the log.
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppendLog(SecurityHelper.SanitizeError(ex));
            }
        }

        // The picker's description names which drive letters are safe and which share a
        // physical disk with the files being restored.
        private async Task<string> PickDestinationAsync(List<int> sourceDisks)
        {
            try
            {
                var last = _lastDestination;
                Dictionary<char, int> letterMap;
                bool lastExists;
                try
                {
                    (letterMap, lastExists) = await Task.Run(() =>
                        (RestoreDestinationGate.SafeLetterMap(), last is { Length: > 0 } && DirectoryExistsSafe(last)));
                }
                catch
                {
                    letterMap = new Dictionary<char, int>();
                    lastExists = false;
                }
                if (!IsLoaded) return null;

                var description = "Choose a folder on a DIFFERENT physical drive from the one you're restoring from.";
                // With C and D on disk 0, E on disk 1, and source [0], safe is E: and unsafe is C:
                // and D:. The description then reads "Choose a folder on E: — C: and D: are the
                // physical disk you're restoring from…". Negative disk numbers are left out of
                // both lists.
                var safe = letterMap.Where(kv => kv.Value >= 0 && !sourceDisks.Contains(kv.Value))
                                    .Select(kv => kv.Key + ":").OrderBy(x => x).ToList();
                var unsafeLetters = letterMap.Where(kv => kv.Value >= 0 && sourceDisks.Contains(kv.Value))
                                             .Select(kv => kv.Key + ":").OrderBy(x => x).ToList();
                if (safe.Count > 0 && unsafeLetters.Count > 0)
                    description = $"Choose a folder on {string.Join(" or ", safe)} — {string.Join(" and ", unsafeLetters)} "
                                  + (unsafeLetters.Count == 1 ? "is" : "are")
                                  + " the physical disk you're restoring from, so we won't write there.";
                else if (safe.Count == 0 && unsafeLetters.Count > 0)
                    description = "Every drive letter on this PC is on the disk you're restoring from. Plug in an external drive to restore to.";

                using var dialog = new Forms.FolderBrowserDialog
                {
                    Description = description,
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = true
                };
                // The last folder is preselected only if it still exists.
                if (lastExists) dialog.SelectedPath = last;
                if (dialog.ShowDialog() != Forms.DialogResult.OK) return null;
                var picked = dialog.SelectedPath;
                if (string.IsNullOrWhiteSpace(picked)) return null;
                // Remembered, so the next restore reuses it without the picker if it still exists
                // then.
                _lastDestination = picked;
                return picked;
            }
            catch (Exception ex)
            {
                AppendLog(SecurityHelper.SanitizeError(ex));
                return null;
            }
        }

        private void RenderDestination()
        {
            if (!IsLoaded) return;
            var has = _lastDestination is { Length: > 0 };
            DestPathText.Text = has ? _lastDestination : "Choose where";
            DestPathText.ToolTip = has ? _lastDestination : null;
            DestPathText.SetResourceReference(TextBlock.ForegroundProperty, has ? "TextBrightBrush" : "TextDimBrush");
            DestPathText.SetResourceReference(TextBlock.FontFamilyProperty, has ? "MonoFont" : "MainFont");
            BtnChangeDest.Content = has ? "Change" : "Choose…";
            // "e:\restore" shows "E:". A path with no drive-letter root, such as a network path,
            // shows "?".
            var root = has ? Path.GetPathRoot(_lastDestination) ?? "" : "";
            DestLetter.Text = root.Length >= 2 && root[1] == ':' ? root.Substring(0, 2).ToUpperInvariant() : "?";
            // Every destination change is followed by a gate check.
            ScheduleGateCheck();
        }

        private void ScheduleGateCheck()
        {
            // Stop then Start restarts the 250 ms wait, so a burst of changes collapses into one
            // check.
            _gateTimer.Stop();
            _gateTimer.Start();
        }

        // Checks the destination against every selected row's disk; only the newest check lands.
        private async void RunGateCheck()
        {
            if (!IsLoaded) return;
            var gen = ++_gateGen;
            var folder = _lastDestination;
            var disks = SelectedSourceDisks();
            // No destination and no selection each give a neutral chip without any disk check.
            if (folder == null)
            {
                ApplyGate(GateState.NoDestination, null);
                return;
            }
            if (disks.Count == 0)
            {
                ApplyGate(GateState.NoSelection, null);
                return;
            }

            ApplyGate(GateState.Checking, null);
            (bool Ok, string Reason) verdict;
            try
            {
                // One map is built per check and shared by all disks. The first disk that fails
                // gives the reason.
                verdict = await Task.Run(() =>
                {
                    var map = RestoreDestinationGate.SafeLetterMap();
                    foreach (var disk in disks)
                    {
                        var gate = RestoreDestinationGate.Check(folder, disk, map);
                        if (!gate.Ok) return (false, gate.Reason);
                    }
                    return (true, "");
                });
            }
            catch
            {
                // A check that throws counts as refused, not as allowed.
                verdict = (false, "We couldn't check that folder just now, so we won't write there yet.");
            }
            // A newer check or an unload discards this verdict.
            if (gen != _gateGen || !IsLoaded) return;
            ApplyGate(verdict.Ok ? GateState.Ok : GateState.Refused, verdict.Reason);
        }

        /// <summary>
        /// Ok shows a green check, Refused a red cross with the reason as tooltip, and the other
        /// three states a plain chip. The reason line appears only when a refusal has text.
        /// </summary>
        private void ApplyGate(GateState state, string reason)
        {
            switch (state)
            {
                case GateState.Ok:
                    DestChip.SetResourceReference(Border.BorderBrushProperty, "SuccessBrush");
                    DestBadge.SetResourceReference(Border.BackgroundProperty, "SuccessBrush");
                    DestBadgeIcon.Data = (Geometry)FindResource("IcoCheck");
                    DestBadge.Visibility = Visibility.Visible;
                    DestChip.ToolTip = "A different physical disk from every file selected";
                    break;
                case GateState.Refused:
                    DestChip.SetResourceReference(Border.BorderBrushProperty, "DangerBrush");
                    DestBadge.SetResourceReference(Border.BackgroundProperty, "DangerBrush");
                    DestBadgeIcon.Data = (Geometry)FindResource("IcoClose");
                    DestBadge.Visibility = Visibility.Visible;
                    DestChip.ToolTip = reason;
                    break;
                default:
                    // Assigned directly, which replaces any resource reference set by the Ok or
                    // Refused states.
                    DestChip.BorderBrush = Brushes.Transparent;
                    DestBadge.Visibility = Visibility.Collapsed;
                    DestChip.ToolTip = null;
                    break;
            }

            var refusedWithReason = state == GateState.Refused && !string.IsNullOrEmpty(reason);
            GateText.Text = state == GateState.Refused ? reason ?? "" : "";
            GateText.ToolTip = refusedWithReason ? reason : null;
            GateText.Visibility = refusedWithReason ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Deselect_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            _suppressSelectionUi = true;
            try
            {
                // Clears every row, shown or hidden, unlike SelectAll_Click, which checks only
                // what is shown.
                foreach (var item in MainWindow.RestoreSvc.Items) item.IsSelected = false;
                foreach (var row in _deepRows) row.IsSelected = false;
            }
            finally
            {
                _suppressSelectionUi = false;
            }
            UpdateSelectionUi();
        }

        private void ResetNarrowing()
        {
            ClearResultFilters();
            // _sortTag is set directly as well, so the sort is reset even if the newest option is
            // already checked and no Checked event follows.
            _sortTag = "newest";
            if (SortNewest.IsChecked != true) SortNewest.IsChecked = true;
            RefusalChip.IsChecked = false;
        }

        /// <summary>
        /// The bin items, the deep rows and the refusals all count, so a scan that only refused
        /// files still offers the filter bar.
        /// </summary>
        private bool HaveAnyResults() =>
            MainWindow.RestoreSvc.Items.Count > 0 || _deepRows.Count > 0 || _refusedRows.Count > 0;

        // Search narrows all three lists; kind and tier chips narrow only the Found rows.
        private void ApplyListFilters()
        {
            if (!IsLoaded) return;
            var svc = MainWindow.RestoreSvc;
            var searchActive = _searchQuery.Length > 0;
            var chipsActive = _activeKinds.Count > 0 || _activeTiers.Count > 0;
            var filtering = searchActive | chipsActive;

            // Bin items match on name and original path, deep rows on name, folder and format.
            // Refusals match on name and folder and ignore the chips.
            _binShown = searchActive
                ? svc.Items.Where(i => MatchesQuery(i.DisplayName, i.OriginalPath, null)).ToList()
                : svc.Items.ToList();
            var deep = _deepRows.Where(r =>
                (!searchActive || MatchesQuery(r.DisplayName, r.Candidate.ParentPath, r.Candidate.DetectedFormat))
                && (_activeKinds.Count == 0 || _activeKinds.Contains(FormatFamily(r.Candidate.DetectedFormat)))
                && (_activeTiers.Count == 0 || _activeTiers.Contains(r.TierText)));
            _deepShown = SortDeep(deep).ToList();
            _refusedShown = searchActive
                ? _refusedRows.Where(r => MatchesQuery(r.DisplayName, r.Refusal.ParentPath, null)).ToList()
                : _refusedRows.ToList();

            // Bin items come first, then deep rows in their sorted order; the sort applies only to
            // deep rows.
            FoundList.ItemsSource = _binShown.Cast<object>().Concat(_deepShown).ToList();
            RefusedList.ItemsSource = _refusedShown;
            // With a search, for example, "3 of 12 match". Without one, the full refusal summary.
            RefusedCount.Text = _refusedRows.Count == 0
                ? ""
                : searchActive
                    ? $"{_refusedShown.Count:N0} of {_refusedRows.Count:N0} match"
                    : RefusalSummary();
            // Said outright, because refusals stay listed in full while the chips narrow the found
            // rows.
            if (chipsActive && _refusedRows.Count > 0)
                RefusedCount.Text += " · kind filters don't apply here";

            // Counts what SelectAll_Click would check, so the button text matches what it does.
            var selectable = _binShown.Count(i => i.State == RestoreState.Pending) + _deepShown.Count(r => !r.IsRestored);
            BtnSelectAll.Content = filtering ? $"Select the {selectable:N0} shown" : "Select all";
            RenderSearchSummary(filtering);
            RenderFoundBody();
            UpdateSelectionUi();
        }

        /// <summary>
        /// Every rebuild empties both sets and makes new unchecked chips, so any active kind or
        /// tier filter is dropped. Render calls this through RenderDeep.
        /// </summary>
        private void RebuildChips()
        {
            _activeKinds.Clear();
            _activeTiers.Clear();
            ChipRow.Children.Clear();
            if (_deepRows.Count == 0)
            {
                ChipRow.Visibility = Visibility.Collapsed;
                return;
            }

            // Kind chips are ordered by how many rows they cover, the largest first.
            foreach (var group in _deepRows.GroupBy(r => FormatFamily(r.Candidate.DetectedFormat))
                                           .OrderByDescending(g => g.Count()))
                ChipRow.Children.Add(MakeChip(group.Key, group.Count(), _activeKinds));

            // Tier chips keep this fixed order, and a tier with no rows gets no chip.
            foreach (var tier in new[] { "Verified", "Read complete", "Read, unconfirmed" })
            {
                var count = _deepRows.Count(r => r.TierText == tier);
                if (count > 0)
                    ChipRow.Children.Add(MakeChip(tier, count, _activeTiers));
            }
            ChipRow.Visibility = Visibility.Visible;
        }

        private ToggleButton MakeChip(string key, int count, HashSet<string> axis)
        {
            // Reads like "Pictures (1,204)". The handlers close over the key and the set, so
            // toggling changes only its own filter.
            var chip = new ToggleButton
            {
                Content = $"{key} ({count:N0})",
                Margin = new Thickness(0, 0, 8, 6)
            };
            chip.SetResourceReference(StyleProperty, "DsChipToggle");
            chip.Checked += (_, _) =>
            {
                axis.Add(key);
                if (!_chipBulk) ApplyListFilters();
            };
            chip.Unchecked += (_, _) =>
            {
                axis.Remove(key);
                if (!_chipBulk) ApplyListFilters();
            };
            return chip;
        }

        private string RefusalSummary() => RefusalSummaryText(RefusalsOf(_refusedRows));

        private static List<RecoveryRefusal> RefusalsOf(IEnumerable<RefusalRow> rows) =>
            rows.Select(r => r.Refusal).ToList();

        // "can't come back" only when every refusal proves the data is gone.
        internal static string RefusedVerb(IReadOnlyCollection<RecoveryRefusal> refusals) =>
            refusals.All(RefusalRow.ProvesDataGone) ? "can't come back" : "not offered";

        /// <summary>
        /// With five refusals, three under one reason and two under another, the parts read
        /// "&lt;first&gt; 3 · &lt;second&gt; 2", the larger group first, after "5 found, but …".
        /// </summary>
        internal static string RefusalSummaryText(IReadOnlyCollection<RecoveryRefusal> refusals)
        {
            var parts = refusals.GroupBy(RefusalRow.ReasonLabel)
                                .OrderByDescending(g => g.Count())
                                .Select(g => $"{g.Key} {g.Count():N0}");
            return $"{refusals.Count:N0} found, but {RefusedVerb(refusals)} {DASH} {string.Join(" · ", parts)}";
        }

        internal static string RefusalChipLine(IReadOnlyCollection<RecoveryRefusal> refusals)
        {
            // Needs at least one refusal, because First() throws on an empty sequence. RenderDeep
            // calls this only when there are refused rows.
            var top = refusals.GroupBy(RefusalRow.ReasonLabel)
                              .OrderByDescending(g => g.Count())
                              .First().Key;
            return $"{refusals.Count:N0} {RefusedVerb(refusals)} {MID} {top.ToLowerInvariant()}";
        }

        internal static string FoundIdleRefusedLine(IReadOnlyList<RecoveryRefusal> refusals)
        {
            var count = refusals.Count;
            // When every refusal proves the contents are gone, the line says so without listing
            // reasons.
            if (refusals.All(RefusalRow.ProvesContentsGone))
                return count == 1
                    ? "1 deleted file found · its data is gone"
                    : $"{count:N0} deleted files found {MID} none still has its data";

            // A single refusal names its reason in lower case inside parentheses.
            if (count == 1)
                return $"1 deleted file found {MID} {RefusedVerb(refusals)} ({RefusalRow.ReasonLabel(refusals[0]).ToLowerInvariant()})";

            var parts = refusals.GroupBy(RefusalRow.ReasonLabel)
                                .OrderByDescending(g => g.Count())
                                .Select(g => $"{g.Count():N0} {g.Key.ToLowerInvariant()}");
            var verdict = refusals.All(RefusalRow.ProvesDataGone) ? "none can come back" : "none could be offered";
            return $"{count:N0} deleted files found {MID} {verdict} {DASH} {string.Join(" · ", parts)}";
        }

        internal static string SearchRefusedText(int total, int restorable, IReadOnlyCollection<RecoveryRefusal> refused, string what)
        {
            // When nothing shown can be restored, only the refused count is given, with wording
            // that depends on whether all the data is provably gone.
            if (restorable == 0)
                return refused.All(RefusalRow.ProvesDataGone)
                    ? $"{refused.Count:N0} match {what}, and none can come back — see the refused list."
                    : $"{refused.Count:N0} match {what}, and none could be offered — see the refused list.";
            return $"{total:N0} match {what} {DASH} {restorable:N0} can be restored {MID} {refused.Count:N0} {RefusedVerb(refused)}.";
        }

        private void RenderSearchSummary(bool filtering)
        {
            if (!filtering)
            {
                SearchSummary.Visibility = Visibility.Collapsed;
                return;
            }

            // Counts only what is shown, unlike the selection totals, which also count hidden
            // checked rows.
            var restorable = _binShown.Count(i => i.State == RestoreState.Pending) + _deepShown.Count(r => !r.IsRestored);
            var refused = _refusedShown.Count;
            var total = _binShown.Count + _deepShown.Count + refused;
            // A search names the quoted text; chips alone are called "these filters".
            var what = _searchQuery.Length > 0 ? "\"" + _searchQuery + "\"" : "these filters";
            string text;
            if (total == 0)
            {
                text = "Nothing in these results matches " + what + " — that's about this scan, not whether the file is gone.";
                // Noted when the last deep scan did not read the drive to the end, so an empty
                // match is not read as proof.
                if (_lastDeep is { ReadEverything: false })
                    text += " " + _deepDriveLetter + ": was only partly read.";
            }
            else if (refused > 0)
                text = SearchRefusedText(total, restorable, RefusalsOf(_refusedShown), what);
            else
                text = $"{total:N0} match {what} {DASH} {restorable:N0} can be restored.";

            SearchSummary.Text = text;
            SearchSummary.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Undated rows sort last both when sorting oldest first (MaxValue) and newest first
        /// (MinValue, descending). By name, rows without a name follow named ones. "scan" keeps the
        /// order the scan returned.
        /// </summary>
        private IEnumerable<RecoveryRow> SortDeep(IEnumerable<RecoveryRow> rows) => _sortTag switch
        {
            "oldest" => rows.OrderBy(r => r.Candidate.Modified ?? DateTime.MaxValue),
            "largest" => rows.OrderByDescending(r => r.Candidate.SizeBytes),
            "name" => rows.OrderBy(r => r.Candidate.Name == null ? 1 : 0)
                          .ThenBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase),
            "scan" => rows,
            _ => rows.OrderByDescending(r => r.Candidate.Modified ?? DateTime.MinValue),
        };

        private void UpdateSelectionUi()
        {
            if (!IsLoaded) return;
            var svc = MainWindow.RestoreSvc;
            // Totals count every checked row that can still be restored, shown or not. The hidden
            // count tells how many of them the filters hide.
            var bin = svc.Items.Where(i => i.IsSelected && i.State == RestoreState.Pending).ToList();
            var deep = _deepRows.Where(r => r.IsSelected && !r.IsRestored).ToList();
            var count = bin.Count + deep.Count;
            var bytes = bin.Sum(i => i.SizeBytes) + deep.Sum(r => r.Candidate.SizeBytes);

            var hidden = 0;
            if (FiltersActive)
            {
                var shownBin = new HashSet<RecycledItem>(_binShown);
                var shownDeep = new HashSet<RecoveryRow>(_deepShown);
                hidden = bin.Count(i => !shownBin.Contains(i)) + deep.Count(r => !shownDeep.Contains(r));
            }

            SelectedText.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Diagram.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            NothingSelected.Visibility = count > 0 ? Visibility.Collapsed : Visibility.Visible;
            SelCount.Text = count.ToString("N0");
            SelUnit.Text = "  file" + (count == 1 ? "" : "s") + " · " + DeepScanService.FormatSize(bytes)
                           + (hidden > 0 ? $" · {hidden:N0} not shown" : "");

            // Bin items from "C:\" and "D:\" with deep rows from E give C:, D:, E:. Five letters
            // would show the first two and "+3".
            var letters = bin.Select(i => i.VolumeRoot.TrimEnd('\\').ToUpperInvariant())
                             .Concat(deep.Count > 0 ? new[] { _deepDriveLetter.ToUpperInvariant() + ":" } : Array.Empty<string>())
                             .Where(l => l.Length > 0)
                             .Distinct()
                             .OrderBy(l => l)
                             .ToList();
            var chips = letters.Count > 3 ? letters.Take(2).Append($"+{letters.Count - 2}").ToList() : letters;
            // The chips are rebound only when the letters change, so a selection change with the
            // same drives does not redraw them.
            if (SourceChips.ItemsSource is not List<string> current || !current.SequenceEqual(chips))
                SourceChips.ItemsSource = chips;

            var anyPending = svc.Items.Any(i => i.State == RestoreState.Pending) || _deepRows.Any(r => !r.IsRestored);
            BtnRestore.IsEnabled = !_busy && count > 0;
            // Select all is hidden when nothing can be restored, or while the refused list is open
            // and the found rows are out of view.
            BtnSelectAll.Visibility = !anyPending || RefusalChip.IsChecked == true
                ? Visibility.Collapsed : Visibility.Visible;
            BtnSelectAll.IsEnabled = !_busy;
            // Deselect follows any checked row, including ones no longer pending, so leftover
            // checks can always be cleared.
            var anySelected = svc.Items.Any(i => i.IsSelected) || _deepRows.Any(r => r.IsSelected);
            BtnDeselect.Visibility = anySelected ? Visibility.Visible : Visibility.Collapsed;
            BtnDeselect.IsEnabled = !_busy;
            // Every selection change can change the source disks, so the destination is checked
            // again.
            ScheduleGateCheck();
        }

        private void Render()
        {
            if (!IsLoaded) return;
            var svc = MainWindow.RestoreSvc;
            foreach (var item in svc.Items)
            {
                // Removed before being added, because Render runs many times over the same items.
                item.PropertyChanged -= OnItemChanged;
                item.PropertyChanged += OnItemChanged;
            }
            // The bin card and the deep status are drawn before the lists are filtered, since the
            // filtering reads the chips RenderDeep rebuilds.
            RenderBinCard(svc);
            RenderDeep();
            ApplyListFilters();
        }

        /// <summary>
        /// "C:, D:" gives "C:" and "D:". Empty entries are dropped and spaces are trimmed.
        /// </summary>
        private static IEnumerable<string> SplitScopes(string scopes) =>
            scopes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>
        /// Today's times show the time only; other days show day, short month and time.
        /// </summary>
        private static string FormatWhen(DateTime t) =>
            t.Date == DateTime.Today ? t.ToString("HH:mm") : t.ToString("d MMM, HH:mm");

        private void RenderDeep()
        {
            foreach (var r in _deepRows)
            {
                // Removed before being added, so rows rendered again are not subscribed twice.
                r.PropertyChanged -= OnDeepRowChanged;
                r.PropertyChanged += OnDeepRowChanged;
            }
            RebuildChips();

            var anyFound = _deepRows.Count > 0;
            var anyRefused = _refusedRows.Count > 0;
            var notes = new List<string>();
            var warn = false;

            // Four states: an error with no result, no scan yet, a scan that reported failure, and
            // a finished scan that may be partial.
            if (_lastDeep == null && _deepScanError != null)
            {
                // Matches the "Stopped" message set by the cancellation branch in DeepScan_Click.
                var wasStopped = _deepScanError.StartsWith("Stopped", StringComparison.Ordinal);
                SetDeepStatus(_deepDriveLetter + ": " + (wasStopped ? "stopped" : "couldn't read"), _deepScanError, true);
                notes.Add(_deepScanError);
                warn = true;
            }
            else if (_lastDeep == null)
            {
                DeepStatus.Visibility = Visibility.Collapsed;
            }
            else if (!_lastDeep.Succeeded)
            {
                var why = (_lastDeep.FailureReason ?? "We couldn't read that drive.") + " Nothing was written to it.";
                SetDeepStatus(_deepDriveLetter + ": couldn't read", why, true);
                notes.Add(why);
                warn = true;
            }
            else
            {
                var partial = !_lastDeep.ReadEverything;
                // A narrowed scan of Photos on D reads "D:\Photos"; a whole-drive scan reads "D:".
                var scope = _lastDeep.FolderFilter is { Length: > 0 } folder
                    ? _deepDriveLetter + ":\\" + folder
                    : _deepDriveLetter + ":";
                if (partial)
                {
                    var note = "This is a PARTIAL LIST: " + _deepDriveLetter + ": wasn't read to the end (the scan was stopped, "
                               + "or part of the drive couldn't be read), so files can exist that aren't shown.";
                    SetDeepStatus(_deepDriveLetter + ": partial read", note, true);
                    notes.Add(note);
                    warn = true;
                }
                else
                {
                    var when = _deepFinishedAt is DateTime at ? at.ToString("HH:mm") : "";
                    SetDeepStatus((scope + " scan complete " + when).TrimEnd(), null, false);
                }

                // An empty result gets a note that matches its scope: partial, narrowed to a
                // folder, or the whole drive.
                if (!anyFound && !anyRefused)
                    notes.Add(partial
                        ? "Nothing recoverable in the part of " + scope + " that was read. That is NOT an all-clear for the rest."
                        : _lastDeep.FolderFilter is { Length: > 0 }
                            ? $"Nothing we can put back from {scope}. Files deleted elsewhere on {_deepDriveLetter}: weren't examined."
                            : "Nothing on " + _deepDriveLetter + ": we can put back — ordinary on a drive that has been reused since.");

                if (_lastDeep.FolderUnresolved > 0)
                    notes.Add($"{_lastDeep.FolderUnresolved:N0} deleted file(s) couldn't be placed in any folder, so they "
                              + "weren't examined. Scan the whole drive to include them.");
                if (_lastDeep.DirectoriesNotFollowed > 0)
                    notes.Add($"{_lastDeep.DirectoriesNotFollowed:N0} deleted folder(s) here can't be opened — exFAT "
                              + "discards a folder's contents list when it is deleted.");
            }

            DeepNotes.Text = string.Join(" ", notes);
            DeepNotes.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            DeepNotes.SetResourceReference(TextBlock.ForegroundProperty, warn ? "WarnTextBrush" : "TextDimBrush");

            if (anyRefused)
            {
                RefusalChipText.Text = RefusalChipLine(RefusalsOf(_refusedRows));
                RefusalChip.ToolTip = RefusalSummary();
                RefusalChip.Visibility = Visibility.Visible;
                return;
            }
            // With no refusals, the chip is unchecked as well as hidden, so the refused panel
            // cannot stay open over an empty list.
            RefusalChip.IsChecked = false;
            RefusalChip.Visibility = Visibility.Collapsed;
        }

        private void SetDeepStatus(string text, string tip, bool warnInk)
        {
            DeepStatus.Text = text;
            // Without a tip, the tooltip repeats the status text.
            DeepStatus.ToolTip = tip ?? text;
            DeepStatus.SetResourceReference(TextBlock.ForegroundProperty, warnInk ? "WarnTextBrush" : "TextDimBrush");
            DeepStatus.Visibility = Visibility.Visible;
        }

        // The Recycle Bin card: never read, a read that failed or didn't finish, an empty bin, or a
        // row per drive with something in it (and per drive that wouldn't be listed).
        private void RenderBinCard(RecycleBinIndexService svc)
        {
            // A successful read sets LastScanTime and LastScanSucceeded; a read that threw or
            // stopped leaves only _binTriedAt, and the card shows its not-finished reason.
            var read = svc.LastScanTime.HasValue;
            // A read that stopped or threw sets no LastScanTime, only the tried time.
            var failed = read ? !svc.LastScanSucceeded : _binTriedAt.HasValue;
            var listed = read && svc.LastScanSucceeded;
            var items = svc.Items;

            // Idle only when the bin was neither read nor tried.
            BinIdle.Visibility = !read && !failed ? Visibility.Visible : Visibility.Collapsed;
            BinReadText.Text = listed && svc.LastScanTime is DateTime at
                ? "Read " + FormatWhen(at) + " " + MID + " " + string.Join(" ", SplitScopes(svc.LastScanScopes))
                : "";
            BinReadText.Visibility = listed ? Visibility.Visible : Visibility.Collapsed;

            ErrorState.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
            // A read that returned a failure shows the service's skipped reason when there is one;
            // a read that never returned shows its own fixed text.
            ErrorReason.Text = !failed ? ""
                : read ? svc.SkippedReason ?? "We couldn't read the Recycle Bin. That says nothing about what's in it."
                : "The Recycle Bin read didn't finish, so nothing is listed from it. That says nothing about what's in it.";

            EmptyState.Visibility = listed && items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyScope.Text = listed
                ? "Checked " + string.Join(" ", SplitScopes(svc.LastScanScopes))
                  + (svc.SkippedReason is { Length: > 0 } skipped ? " " + MID + " " + skipped : "")
                : "";

            // Kind follows the drive rows' dot: 0 a drive with files, 2 (warning) one whose bin wouldn't be listed.
            var rows = new List<BinDriveRow>();
            if (listed && items.Count > 0)
            {
                // Items are grouped by volume root, "C:\" becoming "C:", in letter order, each row
                // showing its count, size and how many are invisible to Explorer.
                foreach (var drive in items.GroupBy(i => i.VolumeRoot.TrimEnd('\\').ToUpperInvariant()).OrderBy(g => g.Key))
                {
                    var count = drive.Count();
                    var orphans = drive.Count(i => i.IsOrphan);
                    rows.Add(new BinDriveRow(drive.Key, $"{count:N0} file{(count == 1 ? "" : "s")}", 0,
                        orphans > 0 ? $"{orphans:N0} invisible to Explorer" : "",
                        RecycleBinIndexService.FormatSize(drive.Sum(i => i.SizeBytes))));
                }
                // Drives whose bins could not be listed are appended with the warning kind and no
                // size.
                foreach (var letter in SplitScopes(svc.LastScanRefusedScopes))
                    rows.Add(new BinDriveRow(letter, "Couldn't list its bin", 2, "", ""));
            }
            BinDrives.ItemsSource = rows;
            BinScroll.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            var (line, tip) = BuildScopeLine(svc);
            ScopeText.Text = line;
            // The tooltip is set only when the scope line has details to give.
            ScopeText.ToolTip = tip.Length > 0 ? tip : null;
            ScopeText.Visibility = line.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // The results area shows one of three: the refused list (while its chip is on), the found
        // rows, or a line saying why there is nothing to list.
        private void RenderFoundBody()
        {
            // The refused panel wins while its chip is checked and there are refusals; otherwise
            // the found list shows when anything is shown, and the idle line when nothing is.
            var refusedOpen = RefusalChip.IsChecked == true && _refusedRows.Count > 0;
            var shown = _binShown.Count + _deepShown.Count;
            RefusedPanel.Visibility = refusedOpen ? Visibility.Visible : Visibility.Collapsed;
            FoundList.Visibility = !refusedOpen && shown > 0 ? Visibility.Visible : Visibility.Collapsed;
            FoundIdle.Visibility = !refusedOpen && shown == 0 ? Visibility.Visible : Visibility.Collapsed;
            FoundCount.Text = shown > 0 ? $"Found ({shown:N0})" : "Found";

            var showWhy = false;
            // The idle text is chosen in order: the filter hides everything, only refusals were
            // found, a read is running, nothing has been read, or the read found nothing.
            if (FiltersActive && HaveAnyResults())
                // The search summary above says what the filter matched; this only explains the blank.
                FoundIdleText.Text = "Nothing in these results matches the filter.";
            else if (_refusedRows.Count > 0)
            {
                FoundIdleText.Text = FoundIdleRefusedLine(RefusalsOf(_refusedRows));
                showWhy = true;
            }
            // Only until the read has a result: the scans render once more before SetBusy(false).
            else if (_busyKind == BusyKind.Deep && _lastDeep == null && _deepScanError == null
                     || _busyKind == BusyKind.Bin && _binTriedAt == null)
                FoundIdleText.Text = "Reading…";
            else if (!MainWindow.RestoreSvc.LastScanTime.HasValue && _lastDeep == null)
                FoundIdleText.Text = "Read the Recycle Bin or scan a drive to see what can be put back.";
            else
                FoundIdleText.Text = "Nothing to put back from what was read.";
            FoundIdleLink.Visibility = showWhy ? Visibility.Visible : Visibility.Collapsed;

            // The filter bar is offered only while there are results for it to narrow.
            BtnSearchToggle.Visibility = HaveAnyResults() ? Visibility.Visible : Visibility.Collapsed;
            // Results may have appeared or gone, so the bar's visibility is checked again with the
            // current open state.
            SetToolbarOpen(_toolbarOpen);
        }

        private void RefusalChip_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Toggling the refused list changes which body shows and whether Select all is
            // offered.
            RenderFoundBody();
            UpdateSelectionUi();
        }

        private void RefusedBack_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Unchecking the chip raises RefusalChip_Changed, which returns to the found rows.
            RefusalChip.IsChecked = false;
        }

        private void FoundIdleLink_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Checking the chip raises RefusalChip_Changed, which opens the refused list.
            RefusalChip.IsChecked = true;
        }

        private void OnDeepRowChanged(object sender, PropertyChangedEventArgs e)
        {
            // Bulk select and deselect set the flag and update once afterwards.
            if (_suppressSelectionUi) return;
            if (e.PropertyName == "IsSelected") UpdateSelectionUi();
        }

        // A short line for the bin card and a longer tooltip naming what the read left out.
        private static (string Line, string Tip) BuildScopeLine(RecycleBinIndexService svc)
        {
            // Only a successful read has a scope line; a failure shows its reason on the error
            // state instead.
            if (!svc.LastScanTime.HasValue || !svc.LastScanSucceeded) return ("", "");

            var line = new List<string>();
            var tip = new List<string>();
            // Each count above zero adds a short part to the line and a longer sentence to the
            // tooltip.
            if (svc.OtherAccountsWithDeletedFiles > 0)
            {
                line.Add($"+{svc.OtherAccountsWithDeletedFiles} other account(s) with deleted files");
                tip.Add($"{svc.OtherAccountsWithDeletedFiles} other Windows account(s) have deleted files too — sign in to that account to see them.");
            }
            if (svc.UnreadableMetadataCount > 0)
            {
                line.Add($"{svc.UnreadableMetadataCount} record(s) unreadable");
                tip.Add($"{svc.UnreadableMetadataCount} record(s) couldn't be read, so some rows show no original name.");
            }
            if (svc.FolderEntriesNotListed > 0)
            {
                line.Add($"{svc.FolderEntriesNotListed} folder(s) not listed");
                tip.Add($"{svc.FolderEntriesNotListed} deleted folder(s) are in the bin. This page restores files; folders aren't listed.");
            }
            return (string.Join(" · ", line), string.Join("\n", tip));
        }

        private void OnItemChanged(object sender, PropertyChangedEventArgs e)
        {
            // Same rule as OnDeepRowChanged, for the bin items.
            if (_suppressSelectionUi) return;
            if (e.PropertyName == "IsSelected") UpdateSelectionUi();
        }

        private void SetBusy(bool busy, BusyKind kind = BusyKind.None)
        {
            _busy = busy;
            _busyKind = busy ? kind : BusyKind.None;
            // The bin button stays enabled while the bin is read, because it is then the Stop.
            BtnScan.IsEnabled = !busy || _busyKind == BusyKind.Bin;
            BtnRefreshDrives.IsEnabled = !busy;
            DriveList.IsEnabled = !busy;
            BtnPickFolder.IsEnabled = !busy;
            BtnClearFolder.IsEnabled = !busy;
            BtnChangeDest.IsEnabled = !busy;
            BtnSnapSearch.IsEnabled = !busy;
            SnapQuery.IsEnabled = !busy;
            SnapList.IsEnabled = !busy;
            ResultsToolbar.IsEnabled = !busy;
            UpdateDriveButton();

            var deep = _busyKind == BusyKind.Deep;
            // A deep scan swaps the drive list and its actions for the progress panel and the
            // cancel button.
            DriveScroll.Visibility = deep ? Visibility.Collapsed : Visibility.Visible;
            DriveBusy.Visibility = deep ? Visibility.Visible : Visibility.Collapsed;
            DriveActions.Visibility = deep ? Visibility.Collapsed : Visibility.Visible;
            BtnCancelScan.Visibility = deep ? Visibility.Visible : Visibility.Collapsed;

            var snap = _busyKind == BusyKind.Snap;
            // A snapshot search swaps its search button for a stop button.
            BtnSnapSearch.Visibility = snap ? Visibility.Collapsed : Visibility.Visible;
            BtnSnapStop.Visibility = snap ? Visibility.Visible : Visibility.Collapsed;

            RestoreBusy.Visibility = _busyKind == BusyKind.Restore ? Visibility.Visible : Visibility.Collapsed;
            // The bin button reads "Stop reading" during a read, "Read Recycle Bin" before the
            // first read, and "Rescan" after one.
            BinScanLabel.Text = _busyKind == BusyKind.Bin
                ? "Stop reading"
                : !MainWindow.RestoreSvc.LastScanTime.HasValue ? "Read Recycle Bin" : "Rescan";
            // Refreshes the restore, select and deselect buttons, which depend on _busy.
            UpdateSelectionUi();
        }

        // The Activity log keeps the last 200 lines.
        private void AppendLog(string msg)
        {
            // Blank and whitespace-only messages are not logged.
            if (string.IsNullOrWhiteSpace(msg)) return;
            _log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
            // With 201 lines, the oldest one is removed, keeping the newest 200.
            if (_log.Count > 200) _log.RemoveRange(0, _log.Count - 200);
            // The whole text is rebuilt each time from the kept lines.
            LogText.Text = string.Join("\n", _log);
        }

        /// <summary>
        /// One line of the bin card per drive. Kind 0 marks a drive with files and 2 a drive whose
        /// bin could not be listed; the orphan note shows only when it has text.
        /// </summary>
        internal sealed record BinDriveRow(string Letter, string Main, int Kind, string OrphanText, string Size)
        {
            public Visibility OrphanVisibility => OrphanText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// One drive row, rebuilt on every RenderDriveRows. Dot 0 is plain, 1 marks a plausible
        /// recovery outlook, and 2 a health warning. The warning line shows only when Warning is
        /// not null.
        /// </summary>
        internal sealed record DriveOption(string Letter, string Display, bool IsRemovable, bool Readable = false)
        {
            public string LetterText => Letter + ":";
            public string Name { get; init; } = "";
            public string Line { get; init; } = "";
            public string Tip { get; init; } = "";
            public int Dot { get; init; }
            public string Warning { get; init; }
            public Visibility WarningVisibility => Warning != null ? Visibility.Visible : Visibility.Collapsed;
            public bool IsChecked { get; init; }

            /// <summary>
            /// Display is what shows wherever the row is turned into text.
            /// </summary>
            public override string ToString() => Display;
        }

        /// <summary>
        /// Raw facts from DriveInfo gathered off the UI thread; RenderDriveRows turns them into
        /// DriveOption rows.
        /// </summary>
        private sealed record DriveProbe(string Letter, string Format, string Label, long Size, bool Removable, bool Readable);

        /// <summary>
        /// What _busy is for, which LeaveStopsFor and SetBusy use to word and lay out the page.
        /// </summary>
        private enum BusyKind
        {
            None = 0,
            Bin = 1,
            Deep = 2,
            Snap = 3,
            Restore = 4,
        }

        /// <summary>
        /// Result of RunGateCheck; ApplyGate draws Ok and Refused distinctly and the other three as
        /// a plain chip.
        /// </summary>
        private enum GateState
        {
            NoDestination = 0,
            NoSelection = 1,
            Checking = 2,
            Ok = 3,
            Refused = 4,
        }
    }
}
