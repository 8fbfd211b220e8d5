/*
 * Lists folders that the shared cleanup service on MainWindow reports as possible leftovers of
 * removed programs, and moves the folders the user picks to the Recycle Bin. One primary button
 * runs a scan until the service has a scan time, and after that it runs a wipe of the selected
 * items. The _busy flag blocks the click handlers while an operation runs. When a scan or wipe
 * ends, RenderResults wraps the service's items as ResidueRow objects, subscribes to their changes
 * and redraws the hero, the empty state and the evidence bar. Later selection or state changes on
 * an item redraw only the hero, through the dispatcher. Service log lines go to a size-capped log
 * panel, and while busy they also replace the line under the title.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TelneVia.Models;
using TelneVia.Controls;
using TelneVia.Services;

namespace TelneVia.Views
{
    public partial class CleanUninstallView : UserControl, IFixedCanvasPage, ILeaveGuard
    {
        /// <summary>
        /// Reported through IFixedCanvasPage. The value is fixed at 700.
        /// </summary>
        public double MinCanvasHeight => 700;

        /// <summary>
        /// Set only by SetBusy. While it is true the click handlers and Scope_Click return early,
        /// and RenderHero and UpdateSelectedSize leave the titles and button text that SetBusy
        /// wrote.
        /// </summary>
        private bool _busy;
        private bool _logOpen;
        /// <summary>
        /// True after ScanAsync threw something other than a cancellation, and cleared when the
        /// next scan starts. It selects the "didn't finish" titles and the pointers to the scan
        /// log.
        /// </summary>
        private bool _scanFailed;
        /// <summary>
        /// Token source of the scan in progress, or null when no scan runs. LeaveStops and
        /// OnUnloaded read it.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// The exact items that carry OnItemPropertyChanged. Keeping them here lets
        /// UnsubscribeItems detach them even after the service has swapped in a new Items list.
        /// </summary>
        private readonly List<LeftoverItem> _subscribed = new();
        private List<ResidueRow> _rows = new();
        /// <summary>
        /// The Items list instance that _rows was built from. It is compared by reference, not by
        /// content.
        /// </summary>
        private List<LeftoverItem>? _wrappedFor;

        private const string ScanningLabel = "Scanning…";

        public CleanUninstallView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // The segments are created once here, so RenderEvidence can later recolour them by
            // index instead of rebuilding them.
            BuildEvidenceSegments();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Removing before adding means repeated Loaded events never leave two handlers. Two
            // handlers would append every log line twice.
            MainWindow.CleanSvc.OnLog -= OnSvcLog;
            MainWindow.CleanSvc.OnLog += OnSvcLog;
            // The service lives on MainWindow, so results from an earlier visit are drawn again as
            // soon as the page loads.
            RenderResults();
        }

        /// <summary>
        /// Leaving the page while a scan runs stops that scan.
        /// </summary>
        public string? LeaveStops
        {
            get
            {
                // Copied to a local so the null check and the cancellation check read the same
                // instance.
                var scan = _cts;
                // A token source that was cancelled but not yet cleared also returns null, because
                // leaving would stop nothing new.
                return scan is { IsCancellationRequested: false } ? "the scan" : null;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaching here keeps the service from calling into a page that is no longer shown.
            // The running scan is then cancelled, and any exception from Cancel is swallowed so
            // unloading always completes.
            MainWindow.CleanSvc.OnLog -= OnSvcLog;
            UnsubscribeItems();
            try { _cts?.Cancel(); } catch { }
        }

        private static CleanUninstallService Svc => MainWindow.CleanSvc;

        // ---------------------------------------------------------------
        //  Scan / Wipe
        // ---------------------------------------------------------------

        // One button, two jobs: Scan until a scan has run, then Wipe.

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            // After the first scan this button only ever wipes. Running another scan has to go
            // through Scan_Click by another route.
            if (!Svc.LastScanTime.HasValue) Scan_Click(sender, e);
            else Wipe_Click(sender, e);
        }

        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;

            // Both scope choices are read once, before the await, so the scan runs with the scope
            // that was set when it started.
            var includeProgramData = ChkIncludeProgramData.IsChecked == true;
            var includeProgramFiles = ChkIncludeProgramFiles.IsChecked == true;

            // Stored in the field so LeaveStops and OnUnloaded can see it, and in a local so the
            // finally block disposes this scan's source even if the field has been replaced.
            var cts = _cts = new CancellationTokenSource();
            _scanFailed = false;
            // The failure flag is reset before SetBusy, because SetBusy calls RenderEmptyState and
            // would otherwise show the old failure.
            SetBusy(true, ScanningLabel, "Leaving this page stops a scan");
            try
            {
                await Svc.ScanAsync(includeProgramData, includeProgramFiles, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // The user left mid-scan. Nothing was removed.
            }
            catch (Exception ex)
            {
                // The detail stays in the log.
                _scanFailed = true;
                // Only the sanitized message reaches the log, and the panel is opened so the user
                // sees it.
                AppendLog("Scan error: " + SecurityHelper.SanitizeError(ex));
                SetLogOpen(true);
            }
            finally
            {
                // Busy is cleared before RenderResults, because RenderHero writes the titles and
                // meta line only when not busy.
                SetBusy(false);
                RenderResults();
                // The field is cleared only if it still points at this scan's source, and only
                // then is the source disposed.
                if (ReferenceEquals(_cts, cts)) _cts = null;
                cts.Dispose();
            }
        }

        private async void Wipe_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            // A snapshot of the wipeable selected items. Later selection changes do not alter what
            // is wiped.
            var selected = Svc.Items.Where(i => i.IsSelected && i.CanWipe).ToList();
            if (selected.Count == 0) return;

            long totalSize = selected.Sum(i => i.SizeBytes);

            // Name the items, not just a count, and say how much comes back.
            var listed = selected.Take(15).Select(i => $"  • {i.InferredApp}  ({i.SizeDisplay})");
            var listing = string.Join("\n", listed);
            if (selected.Count > 15) listing += $"\n  … and {selected.Count - 15} more";

            int programFolders = selected.Count(i => i.IsProgramFolder);
            // Singular and plural wording: 1 gives "1 of these is a PROGRAM folder", and 3 gives
            // "3 of these are PROGRAM folders".
            string programNote = programFolders > 0
                ? $"\n\n{programFolders} of these {(programFolders == 1 ? "is a PROGRAM folder" : "are PROGRAM folders")} " +
                  "(Program Files), not settings. Nothing on this PC points at them and none have changed in 60+ days — " +
                  "but if one belongs to something you installed manually and rarely open, removing it will break that " +
                  "program until you reinstall it."
                : "";

            var result = MessageBox.Show(
                $"Move these {selected.Count} folder(s) ({FormatSize(totalSize)}) to the Recycle Bin?\n\n" +
                $"{listing}{programNote}\n\n" +
                "They can be restored from the Recycle Bin. A folder too large to recycle will prompt " +
                "before any permanent deletion. Make sure none of these belong to an app you still use.",
                "Move to Recycle Bin", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            // Any answer other than Yes returns before the page becomes busy, so nothing changes.
            if (result != MessageBoxResult.Yes) return;

            SetBusy(true, "Moving to Recycle Bin…", $"{selected.Count} selected · {FormatSize(totalSize)}");

            try
            {
                // WipeAsync runs on the thread pool. Item state changes can therefore be raised
                // off the UI thread, which is why the change handlers marshal through the
                // dispatcher.
                await Task.Run(() => Svc.WipeAsync(selected));
            }
            finally
            {
                // Runs whether or not the wipe completed, so the button and the busy bar are
                // always restored.
                SetBusy(false);
                RenderResults();
            }
        }

        private void SelectHigh_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            // Replaces the whole selection. Every item that is not both wipeable and High
            // confidence ends up deselected.
            foreach (var item in Svc.Items)
                item.IsSelected = item.CanWipe && item.Confidence == LeftoverConfidence.High;
        }

        private void DeselectAll_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            foreach (var item in Svc.Items) item.IsSelected = false;
        }

        // ---------------------------------------------------------------
        //  Rendering
        // ---------------------------------------------------------------

        private void RenderResults()
        {
            var svc = Svc;

            // Detaching first means no item ever carries the handler twice when the service
            // returns the same list again.
            UnsubscribeItems();
            // Rebuild the wrappers only when the scan actually changed, so
            // the expanded/collapsed state of each row survives.
            if (!ReferenceEquals(_wrappedFor, svc.Items))
            {
                _wrappedFor = svc.Items;
                // New wrappers drop each row's expanded state. That is why they are built only
                // when the service holds a different list instance.
                _rows = svc.Items.Select(i => new ResidueRow(i)).ToList();
            }
            ItemList.ItemsSource = _rows;
            foreach (var item in svc.Items)
            {
                item.PropertyChanged += OnItemPropertyChanged;
                _subscribed.Add(item);
            }

            bool hasScan = svc.LastScanTime.HasValue;
            bool hasItems = svc.Items.Count > 0;

            ItemList.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
            ColumnHead.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
            BtnSelectHigh.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
            RenderEmptyState();

            // Program Files counts as skipped if the coverage says so or if the service gave any
            // reason. The reason string also becomes the tooltip.
            bool programFilesSkipped = svc.LastScanProgramFiles == CleanUninstallService.ProgramFilesCoverage.Skipped
                                       || !string.IsNullOrEmpty(svc.ProgramFilesSkippedReason);
            ProgramFilesSkipped.Visibility = hasScan && programFilesSkipped ? Visibility.Visible : Visibility.Collapsed;
            ProgramFilesSkipped.ToolTip = svc.ProgramFilesSkippedReason;
            BtnRescan.Visibility = hasScan ? Visibility.Visible : Visibility.Collapsed;

            RenderHero();
            RenderEvidence();
        }

        // One place decides what the empty area is showing: "nothing scanned
        // yet", "searching", or "scanned, nothing found".
        private void RenderEmptyState()
        {
            var svc = Svc;
            bool hasScan = svc.LastScanTime.HasValue;

            if (svc.Items.Count > 0)
            {
                EmptyState.Visibility = Visibility.Collapsed;
                return;
            }

            string? title = null;
            string? body = null;
            bool showUninstallHint = false;

            // The branches are checked in order. A first scan in progress shows a hint. A failed
            // first scan leaves both title and body null, so the whole area is hidden. A rescan of
            // an empty result while busy falls through to "Checked …", because _scanFailed was
            // reset.
            if (_busy && !hasScan)
                body = "Folders appear when the scan finishes";
            else if (_scanFailed)
                body = hasScan ? "Details in the scan log" : null;
            else if (!hasScan)
            {
                title = "Scan to list leftover folders";
                showUninstallHint = true;
            }
            else
                body = "Checked " + ScopeWords(svc);

            EmptyStateTitle.Text = title ?? "";
            EmptyStateTitle.Visibility = title != null ? Visibility.Visible : Visibility.Collapsed;
            EmptyStateBody.Text = body ?? "";
            EmptyStateBody.Visibility = body != null ? Visibility.Visible : Visibility.Collapsed;
            // The body gets a top margin only when a title sits above it.
            EmptyStateBody.Margin = new Thickness(0, title != null ? 6 : 0, 0, 0);
            NoUninstallHint.Visibility = showUninstallHint ? Visibility.Visible : Visibility.Collapsed;
            // Shown only if there is a title or a body to show.
            EmptyState.Visibility = title != null || body != null ? Visibility.Visible : Visibility.Collapsed;
        }

        // The hero counts folders still pending and shows the confidence split;
        // the ring follows the selection.
        private void RenderHero()
        {
            var svc = Svc;
            bool hasScan = svc.LastScanTime.HasValue;
            // Only Pending items count as found. Wiped, failed and in-progress items are left out
            // of the title and the chips.
            var found = svc.Items.Where(i => i.State == LeftoverState.Pending).ToList();

            // While busy, the text written by SetBusy and OnSvcLog stays in place.
            if (!_busy)
            {
                MetaText.Inlines.Clear();
                if (hasScan) BuildMetaLine(svc);
                else MetaText.Text = _scanFailed ? "Details in the scan log" : PlannedScopeWords();
            }

            if (!_busy)
            {
                // Precedence: failure, then no scan, then pending count, then empty list, then
                // outcome. For example, three items that were all wiped give "3 removed", and
                // items that all failed give "Nothing removed".
                if (_scanFailed)
                    CountTitle.Text = hasScan ? "Rescan didn't finish" : "Scan didn't finish";
                else if (!hasScan)
                    CountTitle.Text = "No scan yet";
                else if (found.Count > 0)
                    CountTitle.Text = found.Count == 1
                        ? "1 possible leftover"
                        : $"{found.Count} possible leftovers";
                else if (svc.Items.Count == 0)
                    CountTitle.Text = "Nothing met the removal bar";
                else
                {
                    int removed = svc.Items.Count(i => i.State == LeftoverState.Wiped);
                    CountTitle.Text = removed > 0 ? $"{removed} removed" : "Nothing removed";
                }
            }

            // The chips show only when items are pending and the page is idle. The three counts
            // are still updated so they are right when the chips reappear.
            ConfidenceChips.Visibility = hasScan && found.Count > 0 && !_busy
                ? Visibility.Visible
                : Visibility.Collapsed;
            HighCount.Text = found.Count(i => i.Confidence == LeftoverConfidence.High).ToString();
            MediumCount.Text = found.Count(i => i.Confidence == LeftoverConfidence.Medium).ToString();
            LowCount.Text = found.Count(i => i.Confidence == LeftoverConfidence.Low).ToString();

            UpdateSelectedSize();
        }

        // The freshness line: when, what was covered, whether Program Files
        // was skipped, and how much was found.
        private void BuildMetaLine(CleanUninstallService svc)
        {
            MetaText.Inlines.Clear();
            var when = svc.LastScanTime!.Value;
            // Shows only the time for a scan made today, and adds day and short month otherwise.
            // Formatting follows the current culture.
            string stamp = when.Date == DateTime.Today ? when.ToString("HH:mm") : when.ToString("d MMM HH:mm");
            MetaText.Inlines.Add(new Run($"Scanned {stamp} · {ScopeWords(svc)}"));

            if (svc.LastScanProgramFiles == CleanUninstallService.ProgramFilesCoverage.Skipped)
            {
                MetaText.Inlines.Add(new Run(" · "));
                var skipped = new Run("Program Files skipped");
                // A resource reference, so the warning colour follows a theme change.
                skipped.SetResourceReference(TextElement.ForegroundProperty, "WarnTextBrush");
                MetaText.Inlines.Add(skipped);
            }

            if (svc.TotalReclaimableBytes > 0)
                MetaText.Inlines.Add(new Run(" · " + FormatSize(svc.TotalReclaimableBytes) + " found"));
        }

        /// <summary>What the freshness line will say after a scan, so the
        /// user sees the plan before committing to it.</summary>
        private string PlannedScopeWords()
        {
            // Built from the checkboxes rather than from the service, because no scan has recorded
            // a scope yet. It is capitalised because it starts the line.
            var parts = new List<string> { "App data" };
            if (ChkIncludeProgramData.IsChecked == true) parts.Add("ProgramData");
            if (ChkIncludeProgramFiles.IsChecked == true) parts.Add("Program Files");
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// The scope checkboxes. Flipping one only moves the next scan — the
        /// results on the page are the ones it describes — so before anything
        /// has been scanned the line beneath the title is still naming that
        /// next scan.
        /// </summary>
        private void Scope_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _busy) return;
            // Once a scan exists, the line describes that scan, so a checkbox change redraws
            // nothing until the next scan.
            if (!Svc.LastScanTime.HasValue) RenderHero();
        }

        private static string ScopeWords(CleanUninstallService svc)
        {
            var parts = new List<string> { "app data" };
            if (svc.LastScanIncludedProgramData) parts.Add("ProgramData");
            // Program Files is named only when coverage is Covered. It is left out both when the
            // scan skipped it and when it was not asked for.
            if (svc.LastScanProgramFiles == CleanUninstallService.ProgramFilesCoverage.Covered)
                parts.Add("Program Files");
            return string.Join(" + ", parts);
        }

        private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only selection and state changes affect the hero. Other item properties reach the
            // rows through ResidueRow.
            if (e.PropertyName == nameof(LeftoverItem.IsSelected) ||
                e.PropertyName == nameof(LeftoverItem.State))
            {
                // Marshals to the UI thread, because wipes change items on a pool thread. IsLoaded
                // is checked again since the page may have unloaded before the queued call runs.
                Dispatcher.BeginInvoke(() => { if (IsLoaded) RenderHero(); });
            }
        }

        private void UpdateSelectedSize()
        {
            var svc = Svc;
            bool hasScan = svc.LastScanTime.HasValue;
            // Uses the same IsSelected and CanWipe filter as Wipe_Click, so the button's size
            // matches what a wipe would move.
            var selected = svc.Items.Where(i => i.IsSelected && i.CanWipe).ToList();
            long selectedSize = selected.Sum(i => i.SizeBytes);
            long reclaimable = svc.TotalReclaimableBytes;

            if (!hasScan)
            {
                // Before a scan there is nothing to measure against, so the
                // ring shows an unknown state.
                SelectedRing.IsUnknown = true;
                RingValue.Text = "—";
                RingCaption.Text = "selected";
            }
            else
            {
                SelectedRing.IsUnknown = false;
                // Fraction of the reclaimable total that is selected. For example, 512 MB of 2 GB
                // gives 0.25. A zero total gives 0 instead of dividing by zero.
                SelectedRing.Value = reclaimable > 0 ? (double)selectedSize / reclaimable : 0;
                // For example, 3072 bytes formats as "3 KB", so the ring shows "3" and the caption
                // reads "KB selected".
                SplitSize(selectedSize, out var numberText, out var unitText);
                RingValue.Text = selectedSize > 0 ? numberText : "0";
                RingCaption.Text = selectedSize > 0 ? unitText + " selected" : "selected";
            }

            if (!_busy)
            {
                if (!hasScan)
                {
                    PrimaryText.Text = "Scan for leftovers";
                    PrimaryIcon.Data = Geo(SearchIcon);
                    BtnPrimary.IsEnabled = true;
                }
                else
                {
                    PrimaryText.Text = selected.Count > 0
                        ? "Move " + FormatSize(selectedSize) + " to Recycle Bin"
                        : "Move to Recycle Bin";
                    PrimaryIcon.Data = Geo(RecycleIcon);
                    // With a scan on screen and nothing selected, the button stays disabled.
                    BtnPrimary.IsEnabled = selected.Count > 0;
                }
            }

            // Deselect All only changes a scan already on the page.
            BtnDeselectAll.Visibility = hasScan ? Visibility.Visible : Visibility.Collapsed;
            // Both buttons are disabled while busy, whatever the selection is.
            BtnDeselectAll.IsEnabled = !_busy && svc.Items.Any(i => i.IsSelected);
            BtnSelectHigh.IsEnabled = !_busy && svc.Items.Any(i => i.CanWipe);
        }

        private void UnsubscribeItems()
        {
            foreach (var item in _subscribed)
                item.PropertyChanged -= OnItemPropertyChanged;
            _subscribed.Clear();
        }

        private void SetBusy(bool busy, string? text = null, string? hint = null)
        {
            // The flag is set first, because UpdateSelectedSize and RenderEmptyState below read
            // it.
            _busy = busy;
            if (busy)
            {
                MetaText.Inlines.Clear();
                MetaText.Text = hint ?? "";
                CountTitle.Text = text ?? "Working…";
                // A scan is recognised by an exact match with ScanningLabel. Any other text is
                // treated as a wipe and gets the recycle icon.
                bool scanning = text == ScanningLabel;
                if (!scanning || !Svc.LastScanTime.HasValue)
                {
                    PrimaryText.Text = text ?? "Working…";
                    PrimaryIcon.Data = Geo(scanning ? SearchIcon : RecycleIcon);
                }
                else
                {
                    // Rescanning a result that is still on screen: the page
                    // already knows what Move does, so it keeps saying that
                    // rather than reverting to a generic "Scan" while busy.
                    PrimaryText.Text = "Move to Recycle Bin";
                    PrimaryIcon.Data = Geo(RecycleIcon);
                }
                BtnPrimary.IsEnabled = false;
                ConfidenceChips.Visibility = Visibility.Collapsed;
            }
            BusyBar.IsIndeterminate = busy;
            BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            BtnRescan.IsEnabled = !busy;
            // Rescan reads "Scanning…" only during a scan, and "Rescan" during a wipe or when
            // idle.
            RescanText.Text = busy && text == ScanningLabel ? ScanningLabel : "Rescan";
            ChkIncludeProgramData.IsEnabled = !busy;
            ChkIncludeProgramFiles.IsEnabled = !busy;
            // When busy ends, this restores the primary button's text and enabled state. The
            // callers then call RenderResults for the rest.
            UpdateSelectedSize();
            RenderEmptyState();
        }

        // ---------------------------------------------------------------
        //  Evidence
        //
        //  The readout states whether Program Files coverage is complete,
        //  since that decides what a Move may touch. One segment per
        //  evidence source shows which of them could be read.
        // ---------------------------------------------------------------

        private static readonly (string Label, string Marker)[] EvidenceSources =
        {
            ("Uninstall entries",               "Uninstall entries"),
            ("Running processes",               "Running processes"),
            ("Services",                        "Services"),
            ("Scheduled tasks",                 "Scheduled tasks"),
            ("Start Menu and desktop shortcuts","Start Menu"),
            ("App Paths",                       "App Paths"),
            ("Signed-in user accounts",         "Other user hives"),
            ("Shell registrations",             "Shell registrations"),
        };

        /// <summary>
        /// One segment per entry in EvidenceSources, in array order. Each entry's Label is the
        /// tooltip text, and its Marker is the prefix looked for in the service's list of failed
        /// sources.
        /// </summary>
        private void BuildEvidenceSegments()
        {
            EvidenceSegments.Children.Clear();
            for (int i = 0; i < EvidenceSources.Length; i++)
            {
                var seg = new Border
                {
                    CornerRadius = new System.Windows.CornerRadius(2),
                    Margin = new Thickness(i == 0 ? 0 : 1.5, 0, i == EvidenceSources.Length - 1 ? 0 : 1.5, 0),
                    ToolTip = EvidenceSources[i].Label
                };
                // Neutral colour until RenderEvidence marks the sources that were read.
                seg.SetResourceReference(Border.BackgroundProperty, "ControlBorderBrush");
                EvidenceSegments.Children.Add(seg);
            }
        }

        private void RenderEvidence()
        {
            var svc = Svc;
            // With no scan on record, coverage is forced to NotRequested so that stale service
            // values are ignored.
            var coverage = svc.LastScanTime.HasValue
                ? svc.LastScanProgramFiles
                : CleanUninstallService.ProgramFilesCoverage.NotRequested;
            var failed = svc.LastEvidenceFailedSources;

            switch (coverage)
            {
                case CleanUninstallService.ProgramFilesCoverage.Covered:
                    EvidenceReadout.Text = "Complete";
                    EvidenceReadout.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
                    EvidenceNote.Text = "Incomplete evidence skips Program Files";
                    EvidenceNote.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
                    break;
                case CleanUninstallService.ProgramFilesCoverage.Skipped:
                    EvidenceReadout.Text = "Incomplete";
                    EvidenceReadout.SetResourceReference(TextBlock.ForegroundProperty, "WarnTextBrush");
                    EvidenceNote.Text = "Program Files skipped this scan";
                    EvidenceNote.SetResourceReference(TextBlock.ForegroundProperty, "WarnTextBrush");
                    break;
                default:
                    EvidenceReadout.Text = "Not checked";
                    EvidenceReadout.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                    EvidenceNote.Text = "Incomplete evidence skips Program Files";
                    EvidenceNote.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
                    break;
            }

            // Here "hasScan" means coverage other than NotRequested. A finished scan that reports
            // NotRequested is also drawn with every segment marked not checked.
            bool hasScan = coverage != CleanUninstallService.ProgramFilesCoverage.NotRequested;
            int failedCount = 0;
            // The loop stops at the smaller count, so a mismatch between the array and the
            // children cannot index past either one.
            for (int i = 0; i < EvidenceSources.Length && i < EvidenceSegments.Children.Count; i++)
            {
                var (label, marker) = EvidenceSources[i];
                // A case-insensitive prefix match. For example, a failed entry beginning with
                // "Start Menu" marks the shortcuts segment as unread.
                bool didFail = failed.Any(f => f.StartsWith(marker, StringComparison.OrdinalIgnoreCase));
                if (didFail) failedCount++;
                var seg = (Border)EvidenceSegments.Children[i];
                seg.SetResourceReference(Border.BackgroundProperty,
                    hasScan && !didFail ? "SuccessBrush" : "ControlBorderBrush");
                seg.ToolTip = !hasScan ? $"{label} · not checked"
                    : didFail ? $"{label} · could not read"
                    : $"{label} · read";
            }
            // Gives screen readers a total. For example, two failed sources read "6 of 8 evidence
            // sources read".
            AutomationProperties.SetName(EvidenceSegments, !hasScan
                ? "Evidence sources not checked"
                : $"{EvidenceSources.Length - failedCount} of {EvidenceSources.Length} evidence sources read");
        }

        // ---------------------------------------------------------------
        //  Log popover
        // ---------------------------------------------------------------

        private void ToggleLog_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            SetLogOpen(!_logOpen);
        }

        private void SetLogOpen(bool open)
        {
            _logOpen = open;
            LogPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            SkippedByName.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            // The star-sized row moves to the log when it is open, so the log fills the space the
            // scope area had.
            ScopeArea.Height = open ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
            LogArea.Height = open ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
            LogChevron.Data = Geo(open ? "M 6 15 l 6 -6 6 6" : "M 6 9 l 6 6 6 -6");
            // Jumps to the newest line on opening, since new lines are appended at the end.
            if (open) LogScroller.ScrollToEnd();
        }

        private void ItemList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // ScrollChanged bubbles up from nested viewers. Only an event raised by a ScrollViewer
            // is used to measure the scrollbar.
            if (!IsLoaded || e.OriginalSource is not ScrollViewer sv) return;
            bool scrollbarVisible = sv.ComputedVerticalScrollBarVisibility == Visibility.Visible;
            // The right margin grows from 12 to 24 while the scrollbar shows, keeping the headers
            // over their columns.
            ColumnHead.Margin = new Thickness(12, 10, scrollbarVisible ? 24 : 12, 8);
        }

        /// <summary>
        /// The size-centred tool lives on the Disk Analyzer page.
        /// </summary>
        private void DiskAnalyzer_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            MainWindow.Instance?.NavigateTo("NavDiskAnalyzer");
        }

        // Windows Settings has its own surface for finding and removing programs,
        // which is the right place for anything that still has a real uninstaller.
        private void OpenAppsSettings_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            try
            {
                // UseShellExecute is needed for the system to open a settings URI instead of
                // looking for an executable.
                var psi = new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true };
                // The process handle is disposed at once. Any failure to launch is swallowed and
                // the page stays as it was.
                Process.Start(psi)?.Dispose();
            }
            catch { }
        }

        private void OnSvcLog(string msg)
        {
            // The service may raise this from a worker thread, so the work is queued onto the UI
            // thread.
            Dispatcher.BeginInvoke(() =>
            {
                AppendLog(msg);
                // While busy, the newest message replaces the line under the title as live
                // progress.
                if (IsLoaded && _busy)
                {
                    MetaText.Inlines.Clear();
                    MetaText.Text = msg;
                }
            });
        }

        private void AppendLog(string msg)
        {
            // Past 8000 characters only the last 6000 are kept. The 2000-character slack means
            // trimming does not run on every append, and the cut can fall mid-line.
            LogText.Text += (LogText.Text.Length > 0 ? "\n" : "") + msg;
            if (LogText.Text.Length > 8000)
                LogText.Text = LogText.Text[^6000..];
            LogEmpty.Visibility = Visibility.Collapsed;
            if (_logOpen) LogScroller.ScrollToEnd();
        }

        /// <summary>
        /// Binary units. GB gets two decimals, MB and KB none. For example, 1,610,612,736 bytes
        /// gives "1.50 GB", and 5,000,000 bytes gives "5 MB".
        /// </summary>
        private static string FormatSize(long b)
        {
            if (b >= 1024L * 1024 * 1024)
                return $"{b / (1024.0 * 1024 * 1024):F2} GB";
            if (b >= 1024L * 1024)
                return $"{b / (1024.0 * 1024):F0} MB";
            if (b >= 1024)
                return $"{b / 1024.0:F0} KB";
            return $"{b} B";
        }

        private static void SplitSize(long b, out string number, out string unit)
        {
            var whole = FormatSize(b);
            int space = whole.LastIndexOf(' ');
            // FormatSize always puts a space before the unit. The fallback keeps the whole text as
            // the number if no space is found.
            number = space > 0 ? whole[..space] : whole;
            unit = space > 0 ? whole[(space + 1)..] : "";
        }

        private static Geometry Geo(string data)
        {
            var g = Geometry.Parse(data);
            // Frozen so the geometry can be shared and is never changed after parsing.
            g.Freeze();
            return g;
        }

        // ---------------------------------------------------------------
        //  Rows — one list, each row wrapping a leftover item.
        // ---------------------------------------------------------------

        private const string SearchIcon = "M4 11 A7 7 0 1 0 18 11 A7 7 0 1 0 4 11 Z M 20 20 l -4 -4";
        private const string RecycleIcon = "M 4 7 h 16 M 9 7 V 4 h 6 v 3 M 6 7 l 1 13 h 10 l 1 -13 M 12 11 v 6 M 9.5 14.5 L 12 17 l 2.5 -2.5";
        internal const string FolderIcon = "M 3 7 a 2 2 0 0 1 2 -2 h 4 l 2 2 h 8 a 2 2 0 0 1 2 2 v 8 a 2 2 0 0 1 -2 2 H 5 a 2 2 0 0 1 -2 -2 z";

        /// <summary>A program folder: a window frame, not a folder shape.</summary>
        internal const string AppWindowIcon = "M5 4 H19 A2 2 0 0 1 21 6 V18 A2 2 0 0 1 19 20 H5 A2 2 0 0 1 3 18 V6 A2 2 0 0 1 5 4 Z M 3 9 h 18 M 7 6.5 h 0.01 M 10 6.5 h 0.01";


        // A wrapper, not binding paths straight onto the model: the row
        // exposes only the handful of fields it displays.
        public sealed class ResidueRow : INotifyPropertyChanged
        {
            private bool _expanded;

            public LeftoverItem Item { get; }

            public ResidueRow(LeftoverItem item)
            {
                Item = item;
                // Forwards the item's changes under the row's own property names. A State change
                // raises every property derived from the state.
                item.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(LeftoverItem.IsSelected)) Raise(nameof(IsSelected));
                    if (e.PropertyName == nameof(LeftoverItem.State))
                    {
                        Raise(nameof(StateLabel));
                        Raise(nameof(CheckVisibility));
                        Raise(nameof(ChipVisibility));
                        Raise(nameof(StateVisibility));
                        Raise(nameof(IsWiped));
                        Raise(nameof(IsFailed));
                    }
                };
            }

            public bool IsSelected
            {
                get => Item.IsSelected;
                // Writes straight to the item, so the item raises the change and the handler above
                // re-raises it for the binding.
                set => Item.IsSelected = value;
            }

            public bool IsExpanded
            {
                get => _expanded;
                // Held only by the row. It survives a redraw because RenderResults reuses rows
                // while the service list is unchanged.
                set { if (_expanded != value) { _expanded = value; Raise(); } }
            }

            public string Name => Item.InferredApp;
            public string Path => Item.Path;
            public string Reason => Item.Reason;
            public string EvidenceSummary => Item.EvidenceSummary;

            /// <summary>A program folder and leftover app data are different
            /// things, and the list shows which is which.</summary>
            public Geometry IconData => Item.IsProgramFolder ? AppGeo : FolderGeo;

            /// <summary>
            /// A scope without its own label falls back to the enum name.
            /// </summary>
            public string ScopeLabel => Item.Scope switch
            {
                LeftoverScope.Roaming => "App data · Roaming",
                LeftoverScope.Local => "App data · Local",
                LeftoverScope.LocalLow => "App data · LocalLow",
                LeftoverScope.ProgramData => "ProgramData",
                LeftoverScope.ProgramFiles => "Program Files",
                LeftoverScope.ProgramFilesX86 => "Program Files (x86)",
                _ => Item.Scope.ToString()
            };

            public string NewestText
            {
                get
                {
                    // DateTime.MinValue marks an unknown time. Days are truncated, so 36 hours
                    // gives "1 day", and a time in the future gives "today".
                    if (Item.LastModifiedUtc == DateTime.MinValue) return "unknown";
                    var days = (int)(DateTime.UtcNow - Item.LastModifiedUtc).TotalDays;
                    return days <= 0 ? "today" : days == 1 ? "1 day" : $"{days} days";
                }
            }

            public string SizeText => Item.SizeDisplay;
            public string ConfidenceText => Item.ConfidenceDisplay;

            /// <summary>
            /// Evidence depth, 1–3 segments.
            /// </summary>
            public int Level => Item.Confidence switch
            {
                LeftoverConfidence.High => 3,
                LeftoverConfidence.Medium => 2,
                _ => 1
            };

            public string CheckLabel => $"{Item.InferredApp}, {(Item.IsProgramFolder ? "program folder" : "app data")}, {Item.SizeDisplay}";
            /// <summary>
            /// Hidden rather than Collapsed, so rows without a checkbox keep the same column
            /// layout.
            /// </summary>
            public Visibility CheckVisibility => Item.CanWipe ? Visibility.Visible : Visibility.Hidden;
            /// <summary>
            /// The chip and the state label are complementary: only one of them shows for any
            /// state.
            /// </summary>
            public Visibility ChipVisibility => Item.State == LeftoverState.Pending ? Visibility.Visible : Visibility.Collapsed;
            public Visibility StateVisibility => Item.State == LeftoverState.Pending ? Visibility.Collapsed : Visibility.Visible;
            public string StateLabel => Item.State switch
            {
                LeftoverState.Wiping => "Removing…",
                LeftoverState.Wiped => "Removed",
                LeftoverState.Failed => "Couldn't remove",
                _ => ""
            };
            public bool IsWiped => Item.State == LeftoverState.Wiped;
            public bool IsFailed => Item.State == LeftoverState.Failed;

            public Visibility EvidenceVisibility => Item.HasEvidence ? Visibility.Visible : Visibility.Collapsed;
            public string EvidenceLabel => "Evidence for " + Item.InferredApp;

            /// <summary>
            /// ExeText caps its wording at "50+" for 50 or more files, and uses the singular for
            /// exactly one.
            /// </summary>
            public Visibility ExeVisibility =>
                Item.ExecutableCount > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Worded as "still holds" so the count doesn't read as a file name.
            public string ExeText => Item.ExecutableCount switch
            {
                >= 50 => "Still holds 50+ .exe files",
                1 => "Still holds 1 .exe file",
                var n => $"Still holds {n} .exe files",
            };

            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling property's name, as in IsExpanded's setter.
            /// </summary>
            private void Raise([CallerMemberName] string? n = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

            // Parsed and frozen once, shared by every row.
            private static readonly Geometry FolderGeo = MakeGeo(FolderIcon);
            /// <summary>
            /// Built once when the class is first used, so every row returns the same frozen
            /// instance.
            /// </summary>
            private static readonly Geometry AppGeo = MakeGeo(AppWindowIcon);

            private static Geometry MakeGeo(string d)
            {
                var g = Geometry.Parse(d);
                g.Freeze();
                return g;
            }
        }
    }
}
