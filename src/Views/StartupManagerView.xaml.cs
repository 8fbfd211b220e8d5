/*
 * Drives the startup-manager page. It reads startup entries through the shared StartupSvc off the
 * UI thread and binds them to ItemList behind a filter predicate. From the same list it paints a
 * summary ring, a partial-read line, chips, per-source filter counts and a detail card.
 * RenderItems stores the list and its read errors, then RenderCounts and EnsureSelection derive
 * everything else from _items, _errors, _filter and _rescanError; ApplyFilter and Toggle_Click
 * re-run RenderCounts so the counts stay in step. Layout-dependent work is queued on the
 * dispatcher at Loaded priority, with one flag per queue so repeated requests collapse into one
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views
{
    public partial class StartupManagerView : UserControl, Controls.IFixedCanvasPage
    {
        /// <summary>
        /// Constant height reported through IFixedCanvasPage; it does not depend on how many items
        /// are listed.
        /// </summary>
        public double MinCanvasHeight => 700;

        /// <summary>
        /// Only a boxed true is visible; false, null or any non-bool value collapses.
        /// </summary>
        public static readonly System.Windows.Data.IValueConverter BoolVisConverter = new Conv(v => v is true ? Visibility.Visible : Visibility.Collapsed);
        /// <summary>
        /// Anything other than a boxed true is visible, so null is treated like false.
        /// </summary>
        public static readonly System.Windows.Data.IValueConverter InverseBoolVisConverter = new Conv(v => v is true ? Visibility.Collapsed : Visibility.Visible);
        /// <summary>
        /// Non-location values fall back to the key icon, the same icon IconFor gives registry and
        /// unmapped sources.
        /// </summary>
        public static readonly System.Windows.Data.IValueConverter LocationIconConverter = new Conv(v => v is StartupLocation l ? IconFor(l) : IcoKey);
        /// <summary>
        /// Non-items get an empty string rather than null, so the bound text renders blank.
        /// </summary>
        public static readonly System.Windows.Data.IValueConverter RowSecondaryConverter = new Conv(v => v is StartupItem i ? SecondaryLine(i) : "");
        /// <summary>
        /// Names the caution kind in long form, e.g. an item whose note matches the agent probe
        /// gives "Check first: remote access, backup or signing agent". Non-items give null, so no
        /// tooltip appears.
        /// </summary>
        public static readonly System.Windows.Data.IValueConverter CautionTipConverter = new Conv(v => v is not StartupItem i ? null : "Check first: " + KindLong(KindOf(i)));
        /// <summary>
        /// NoSwitchTip returns null for rows that can be switched, which leaves them without a
        /// tooltip.
        /// </summary>
        public static readonly System.Windows.Data.IValueConverter NoSwitchTipConverter = new Conv(v => v is StartupItem i ? NoSwitchTip(i) : null);
        // Lock marks a rule, the broken-file mark a missing target.
        public static readonly System.Windows.Data.IValueConverter NoSwitchIconConverter = new Conv(v =>
            v is not StartupItem i || i.IsProtected || !i.TargetMissing ? IcoLock : IcoFileX);
        // Leaves 30 px beside the name for the row's marks.
        public static readonly System.Windows.Data.IValueConverter NameMaxWidthConverter = new Conv(v => v is double w ? System.Math.Max(0, w - 30) : double.PositiveInfinity);

        // Set on list rows whose top divider is hidden.
        public static readonly DependencyProperty HideDividerProperty =
            DependencyProperty.RegisterAttached("HideDivider", typeof(bool), typeof(StartupManagerView),
                new PropertyMetadata(false));
        /// <summary>
        /// Attached-property accessors; UpdateDividers writes the value only when it differs from
        /// the current one.
        /// </summary>
        public static bool GetHideDivider(DependencyObject d) => (bool)d.GetValue(HideDividerProperty);
        public static void SetHideDivider(DependencyObject d, bool value) => d.SetValue(HideDividerProperty, value);

        /// <summary>
        /// Share of the list height covered by the bottom fade. ItemList_ScrollChanged puts the
        /// gradient's opaque stop at 1 - 0.1 = 0.9, and KeepSelectionClearOfFade uses the same
        /// fraction, so the two stay aligned.
        /// </summary>
        private const double FadeFraction = 0.1;

        /// <summary>
        /// Defaults to Filter.All, the enum's first member, so a fresh view shows every item.
        /// </summary>
        private Filter _filter;
        /// <summary>
        /// Null until the first successful read. RenderAsync uses null to choose the reading and
        /// could-not-read screens instead of keeping an old list on screen.
        /// </summary>
        private List<StartupItem>? _items;
        /// <summary>
        /// Set only when a rescan throws while a list is already shown; RenderItems clears it on
        /// the next good read.
        /// </summary>
        private string? _rescanError;
        /// <summary>
        /// Read errors of the last successful enumeration. A non-empty list marks the counts as
        /// partial.
        /// </summary>
        private IReadOnlyList<string> _errors = Array.Empty<string>();

        public StartupManagerView()
        {
            InitializeComponent();
            // Divider flags live on the generated containers, so they are recomputed each time the
            // generator's status changes.
            ItemList.ItemContainerGenerator.StatusChanged += (_, _) => UpdateDividers();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Reuses the service's cached items when there are some and they were not a partial read;
        /// otherwise it enumerates again.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            if (MainWindow.StartupSvc.Items.Count > 0 && !MainWindow.StartupSvc.PartialResult)
            {
                RenderItems(MainWindow.StartupSvc.Items);
                return;
            }
            await RenderAsync();
        }

        /// <summary>
        /// Refresh always enumerates again, even when the cache is complete.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            await RenderAsync();
        }

        /// <summary>
        /// _enumerating turns overlapping loads and refresh clicks into no-ops while a scan runs.
        /// _toggling does the same for switch clicks.
        /// </summary>
        private bool _enumerating;
        private bool _toggling;
        /// <summary>
        /// Runs one enumeration, paints the result, and on failure either shows the error screen or
        /// keeps the previous list and flags it.
        /// </summary>
        private async System.Threading.Tasks.Task RenderAsync()
        {
            if (_enumerating) return;
            _enumerating = true;
            BtnRefresh.IsEnabled = false;
            // Only the first read shows the placeholder; a rescan leaves the previous list visible
            // while it runs.
            if (_items == null) RenderReading();
            try
            {
                // Enumerate runs on a pool thread. The await resumes on the UI thread, so the
                // renders below may touch controls.
                var items = await System.Threading.Tasks.Task.Run(() => MainWindow.StartupSvc.Enumerate());
                // The view may have unloaded during the await; in that case nothing is painted.
                if (!IsLoaded) return;
                RenderItems(items);
            }
            catch (Exception ex)
            {
                if (!IsLoaded) return;
                // Without a previous list the failure screen replaces everything. Otherwise the
                // old list stays, and RenderCounts reports the stored message as a failed rescan.
                if (_items == null) RenderCouldNotRead();
                else { _rescanError = ex.Message; RenderCounts(_items, _errors); }
            }
            finally
            {
                // Runs on the early returns too, so the guard and the Refresh button are always
                // released.
                _enumerating = false;
                BtnRefresh.IsEnabled = true;
            }
        }

        /// <summary>
        /// Neutral first-read state. It hides the chips, partial line, show-check button and empty
        /// state, but leaves the list and detail untouched.
        /// </summary>
        private void RenderReading()
        {
            OnRing.IsUnknown = true;
            RingValue.Text = "—";
            RingSub.Text = "reading";
            CheckHeadline.Text = "Reading startup items…";
            ChipRow.Visibility = Visibility.Collapsed;
            PartialLine.Visibility = Visibility.Collapsed;
            BtnShowCheck.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shown only when the very first read throws. It offers the rescan button inside the empty
        /// state.
        /// </summary>
        private void RenderCouldNotRead()
        {
            OnRing.IsUnknown = true;
            RingValue.Text = "—";
            RingSub.Text = "not read";
            CheckHeadline.Text = "We couldn't read your startup locations";
            ChipRow.Visibility = Visibility.Collapsed;
            BtnShowCheck.Visibility = Visibility.Collapsed;
            EmptyStateText.Text = "We couldn't read your startup locations";
            BtnEmptyRescan.Visibility = Visibility.Visible;
            EmptyState.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Replaces the shown list. The filter is attached to the default collection view of this
        /// list instance, so a new list object needs the predicate set again.
        /// </summary>
        private void RenderItems(List<StartupItem> items)
        {
            _items = items;
            _rescanError = null;
            ItemList.ItemsSource = items;
            System.ComponentModel.ICollectionView? view = System.Windows.Data.CollectionViewSource.GetDefaultView(items);
            if (view != null) view.Filter = PassesFilter;
            // Takes the error snapshot after enumeration finishes, so it belongs to the same read
            // as the items.
            _errors = MainWindow.StartupSvc.ReadErrorsSnapshot();
            RenderCounts(items, _errors);
            // Selection is re-evaluated against the new list, keeping the current row only if it
            // is still present and passes the filter.
            EnsureSelection();
        }

        // Ring + partial line + check ribbon + chips + counts, all from one count.
        private void RenderCounts(IReadOnlyList<StartupItem> items, IReadOnlyList<string> errors)
        {
            // Any read error marks the whole count as partial.
            bool partial = errors.Count > 0;
            var c = StartupCounts.From(items, partial);
            string plus = partial ? "+" : "";
            // Unknown only when nothing was read and some location failed. An empty scan with no
            // errors shows "0" and "of 0 on" instead.
            bool unknown = c.Total == 0 && partial;

            OnRing.IsUnknown = unknown;
            // Fill ratio, e.g. 3 on of 12 gives 0.25; a zero total gives 0 instead of dividing by
            // zero.
            OnRing.Value = c.Total > 0 ? (double)c.On / c.Total : 0;
            RingValue.Text = unknown ? "—" : c.On.ToString(System.Globalization.CultureInfo.CurrentCulture);
            // The "+" marks a lower bound when reads failed, e.g. "of 12+ on".
            RingSub.Text = unknown ? "not read" : $"of {c.Total}{plus} on";

            // A failed rescan keeps the last render and says so here.
            PartialLine.Visibility = partial || _rescanError != null ? Visibility.Visible : Visibility.Collapsed;
            // The rescan message wins over the partial-read wording when both apply.
            if (_rescanError != null)
            {
                PartialText.Text = "Rescan failed · showing the previous read";
                PartialLine.ToolTip = _rescanError;
            }
            else if (partial)
            {
                // Singular or plural follows the count, e.g. 1 gives "1 location couldn't be
                // read", 3 gives "3 locations…".
                int n = errors.Count;
                // With items read the list is called incomplete; with nothing read the text warns
                // that an empty result is not an all-clear.
                PartialText.Text = c.Total > 0
                    ? $"{n} {(n == 1 ? "location" : "locations")} couldn't be read · list may be incomplete"
                    : $"{n} {(n == 1 ? "location" : "locations")} couldn't be read · this is not an all-clear";
                // The tooltip lists at most the first four error messages, one per line.
                PartialLine.ToolTip = string.Join("\n", System.Linq.Enumerable.Take(errors, 4));
            }

            if (c.Total == 0)
            {
                // With nothing read, the headline separates an empty scan from a failed one using
                // the same partial flag as the ring.
                CheckHeadline.Text = partial ? "We couldn't read your startup locations" : "Nothing starts with Windows";
                ChipRow.Visibility = Visibility.Collapsed;
            }
            else
            {
                // The check-first count leads when non-zero; otherwise the wording depends on
                // whether some reads failed.
                CheckHeadline.Text = c.CheckFirst > 0
                    ? $"{c.CheckFirst} to check before switching off"
                    : partial ? "Nothing flagged to check in what we could read" : "Nothing flagged to check";
                ChipRow.Visibility = Visibility.Visible;
                OffChipText.Text = $"{c.Off} off";
                ProtectedChipText.Text = $"{c.Protected} protected";
            }

            // All stays enabled even at zero, so there is always a chip to return to.
            SetFilterCount(FilterAll, CountAll, c.Total, alwaysEnabled: true);
            SetFilterCount(FilterRegistry, CountRegistry, c.Registry);
            SetFilterCount(FilterFolders, CountFolders, c.Folders);
            SetFilterCount(FilterStore, CountStore, c.Store);
            SetFilterCount(FilterTasks, CountTasks, c.Tasks);
            SetFilterCount(FilterServices, CountServices, c.Services);
            SetFilterCount(FilterCheck, CountCheck, c.CheckFirst);
            // The accessible name carries the count, e.g. "Check first, 2".
            AutomationPropertiesName(FilterCheck, $"Check first, {c.CheckFirst}");

            // In the check-first view the button offers the way back, e.g. "Show all 12+".
            if (_filter == Filter.CheckFirst)
            {
                ShowCheckText.Text = "Show all " + c.Total + plus;
                BtnShowCheck.Visibility = Visibility.Visible;
            }
            else
            {
                ShowCheckText.Text = $"Show {c.CheckFirst} to check";
                // Never "Show 0 to check".
                BtnShowCheck.Visibility = c.CheckFirst > 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            // An unreadable scan offers its rescan in the empty state.
            BtnEmptyRescan.Visibility = c.Total == 0 && partial ? Visibility.Visible : Visibility.Collapsed;
            // A scan with nothing in it uses the empty state directly; otherwise the empty state
            // only reflects whether the filter hid every row.
            if (c.Total == 0)
            {
                EmptyStateText.Text = partial ? "We couldn't read your startup locations" : "Nothing starts with Windows";
                EmptyState.Visibility = Visibility.Visible;
            }
            else UpdateFilteredEmpty();

            // The chip texts and counts may have changed width, so the strip is fitted again.
            QueueFitFilterStrip();
        }

        /// <summary>
        /// Sets the UI Automation name screen readers announce for the element.
        /// </summary>
        private static void AutomationPropertiesName(DependencyObject d, string name) =>
            System.Windows.Automation.AutomationProperties.SetName(d, name);

        /// <summary>
        /// Writes the count in the current culture. A chip with count 0 is disabled unless it is
        /// the checked one, e.g. the Tasks chip at 0 stays enabled while it is selected.
        /// </summary>
        private void SetFilterCount(RadioButton rb, TextBlock count, int n, bool alwaysEnabled = false)
        {
            count.Text = n.ToString(System.Globalization.CultureInfo.CurrentCulture);
            // The checked chip keeps its enabled look even when the view goes empty.
            rb.IsEnabled = alwaysEnabled || n > 0 || rb.IsChecked.GetValueOrDefault();
        }

        // "Nothing here" (empty scan) and "nothing in this view" (filtered out) are not the same.
        private void UpdateFilteredEmpty()
        {
            // Empty scans are handled by RenderCounts; this only covers a non-empty list that the
            // filter has emptied.
            if (_items == null || _items.Count == 0) return;
            // Uses the filtered view's IsEmpty. If there is no view, it evaluates the same
            // predicate over the items directly.
            bool empty = System.Windows.Data.CollectionViewSource.GetDefaultView(_items)?.IsEmpty
                ?? !System.Linq.Enumerable.Any(_items, PassesFilterItem);
            // The text is set before the visibility, so the same control can show either empty
            // message.
            EmptyStateText.Text = "Nothing in this view";
            EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Starts at 0, so the first ApplyStripLevel(0) returns without touching margins or icons.
        /// </summary>
        private int _stripLevel; // 0: 6 px gaps, 1: 3 px gaps, 2: 3 px gaps without icons
        /// <summary>
        /// Set while a fit is waiting on the dispatcher; cleared when that fit runs.
        /// </summary>
        private bool _fitQueued;
        /// <summary>
        /// Any resize of the strip can change whether the chips fit, so a fit is queued.
        /// </summary>
        private void FilterStrip_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!IsLoaded) return;
            QueueFitFilterStrip();
        }

        // Queued so several renders in one pass fit the strip once.
        private void QueueFitFilterStrip()
        {
            // A fit already waiting will see the latest sizes, so a second one is not queued.
            if (_fitQueued) return;
            _fitQueued = true;
            // Loaded priority runs after layout and render passes, so the measured widths are
            // current when FitFilterStrip runs.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                _fitQueued = false;
                if (IsLoaded) FitFilterStrip();
            }));
        }

        /// <summary>
        /// Walks levels 0 to 2 and stops at the first where the summed desired widths fit, with
        /// half a pixel of slack. If none fit, level 2 stays. Starting from 0 each time lets a
        /// wider strip get its gaps and icons back.
        /// </summary>
        private void FitFilterStrip()
        {
            // Tighter gaps first; icons go only if that is not enough.
            for (int level = 0; level <= 2; level++)
            {
                ApplyStripLevel(level);
                // Forces a layout so DesiredSize reflects the margins and icons just applied.
                FilterStrip.UpdateLayout();
                double width = FilterStrip.ActualWidth;
                // A zero width means the strip has not been laid out yet; the current level is
                // kept.
                if (width <= 0) return;
                double need = 0;
                foreach (UIElement child in FilterStrip.Children) need += child.DesiredSize.Width;
                if (need <= width + 0.5) return;
            }
        }

        /// <summary>
        /// Applies one of three strip densities to the chips and divider.
        /// </summary>
        private void ApplyStripLevel(int level)
        {
            // Returns early when nothing would change, which avoids relayouts during
            // FitFilterStrip's loop.
            if (level == _stripLevel) return;
            _stripLevel = level;
            // Only the right margin changes: 6 px at level 0, 3 px at levels 1 and 2.
            var gap = new Thickness(0, 0, level >= 1 ? 3 : 6, 0);
            foreach (var child in SourceChips.Children)
            {
                if (child is not RadioButton chip) continue;
                chip.Margin = gap;
                // SourceChip: icon, label, count. The divider rides the same margin as the chips.
                if (chip.Content is Panel content)
                    foreach (Controls.Icon icon in content.Children.OfType<Controls.Icon>())
                        icon.Visibility = level >= 2 ? Visibility.Collapsed : Visibility.Visible;
            }
            // The divider takes the same gap as the chips, so the spacing stays even.
            StripDivider.Margin = gap;
        }

        // Maps a filter to its StartupSource; All and CheckFirst have none.
        private static StartupSource? SourceOfFilter(Filter f) => f switch
        {
            Filter.Registry => StartupSource.Registry,
            Filter.Folders => StartupSource.Folders,
            Filter.Store => StartupSource.Store,
            Filter.Tasks => StartupSource.Tasks,
            Filter.Services => StartupSource.Services,
            _ => null,
        };

        /// <summary>
        /// Predicate used by the default view. Objects that are not StartupItem never pass.
        /// </summary>
        private bool PassesFilter(object o) => o is StartupItem i && PassesFilterItem(i);
        /// <summary>
        /// Source filters compare mapped sources, e.g. Filter.Tasks passes items whose location
        /// maps to StartupSource.Tasks. All and CheckFirst are matched by their own arms first.
        /// </summary>
        private bool PassesFilterItem(StartupItem i) => _filter switch
        {
            Filter.All => true,
            Filter.CheckFirst => StartupCounts.IsCheckFirst(i),
            _ => StartupCounts.SourceOf(i.Location) == SourceOfFilter(_filter),
        };

        /// <summary>
        /// Set while a fade check is waiting on the dispatcher, so several selection changes queue
        /// only one check.
        /// </summary>
        private bool _fadeCheckQueued;
        /// <summary>
        /// Set while ApplyFilter checks a radio button from code, so the Checked event that raises
        /// does not re-enter ApplyFilter.
        /// </summary>
        private bool _syncingFilter;
        private void Filter_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _syncingFilter) return;
            // The chip's Tag string is parsed into Filter; a tag that does not parse is ignored.
            if (sender is RadioButton rb && rb.Tag is string tag && Enum.TryParse(tag, out Filter f))
                ApplyFilter(f);
        }

        private void ShowCheck_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Toggles between the check-first view and All; from any source filter it goes to
            // check-first.
            ApplyFilter(_filter == Filter.CheckFirst ? Filter.All : Filter.CheckFirst);
        }

        /// <summary>
        /// Sets the filter, syncs the checked chip, then refreshes the view, counts, selection and
        /// dividers in that order.
        /// </summary>
        private void ApplyFilter(Filter f)
        {
            _filter = f;
            _syncingFilter = true;
            try
            {
                // Enabled first so a chip with a zero count can still be checked.
                RadioButton target = f switch
                {
                    Filter.Registry => FilterRegistry,
                    Filter.Folders => FilterFolders,
                    Filter.Store => FilterStore,
                    Filter.Tasks => FilterTasks,
                    Filter.Services => FilterServices,
                    Filter.CheckFirst => FilterCheck,
                    _ => FilterAll,
                };
                target.IsEnabled = true;
                target.IsChecked = true;
            }
            finally { _syncingFilter = false; }
            // Before the first read only the chip state changes.
            if (_items == null) return;
            // Refresh re-runs PassesFilter over the list under the new _filter.
            System.Windows.Data.CollectionViewSource.GetDefaultView(_items)?.Refresh();
            // Counts are redrawn because the show-check button and the enabled state of the chips
            // depend on _filter.
            RenderCounts(_items, _errors);
            EnsureSelection();
            // Row positions moved after filtering, so the hidden dividers are recomputed.
            UpdateDividers();
        }

        // Keeps the selection if it still passes, else picks the first check-first row.
        private void EnsureSelection()
        {
            // With no list, the detail panel shows its empty state.
            if (_items == null) { RenderDetail(null); return; }
            // Uses the same predicate as the view, so the candidates match the visible rows.
            var visible = System.Linq.Enumerable.Where(_items, PassesFilterItem).ToList();
            if (ItemList.SelectedItem is StartupItem cur && visible.Contains(cur)) { RenderDetail(cur); return; }
            // Prefers the first check-first row, e.g. in All with rows A (plain) then B
            // (check-first), B is selected. Otherwise it takes the first visible row, or null.
            var first = System.Linq.Enumerable.FirstOrDefault(visible, StartupCounts.IsCheckFirst) ?? visible.FirstOrDefault();
            // Setting SelectedItem raises SelectionChanged only when the value changes. The
            // explicit RenderDetail below covers the unchanged and null cases.
            ItemList.SelectedItem = first;
            if (first != null)
            {
                ItemList.ScrollIntoView(first);
                QueueSelectionClearOfFade();
            }
            RenderDetail(first);
        }

        /// <summary>
        /// Keeps the detail card, dividers and fade clearance in step with the user's choice.
        /// </summary>
        private void ItemList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            RenderDetail(ItemList.SelectedItem as StartupItem);
            UpdateDividers();
            QueueSelectionClearOfFade();
        }

        // Hides the divider above the first row and the one just below the selected row.
        private void UpdateDividers()
        {
            var gen = ItemList.ItemContainerGenerator;
            // Acts only once containers exist. Rows without a container are skipped and handled on
            // a later status change.
            if (gen.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated) return;
            int sel = ItemList.SelectedIndex;
            for (int i = 0, n = ItemList.Items.Count; i < n; i++)
            {
                if (gen.ContainerFromIndex(i) is not ListBoxItem lbi) continue;
                // For example, with row 2 selected, the dividers on rows 0 and 3 are hidden and
                // all the others are shown.
                bool hide = i == 0 || (sel >= 0 && i == sel + 1);
                if (GetHideDivider(lbi) != hide) SetHideDivider(lbi, hide);
            }
        }

        // Queued until layout has placed the selected row.
        private void QueueSelectionClearOfFade()
        {
            // A check already waiting will read the latest selection.
            if (_fadeCheckQueued) return;
            _fadeCheckQueued = true;
            // Loaded priority waits for layout, so the row's position is known when the check
            // runs.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                _fadeCheckQueued = false;
                if (IsLoaded) KeepSelectionClearOfFade();
            }));
        }

        // Scrolls the selected row up out of the list's bottom fade.
        private void KeepSelectionClearOfFade()
        {
            // No mask, no fade to clear.
            if (ItemList.OpacityMask == null) return;
            // There must be a selected row with a realized, visible container, plus the template's
            // PART_Scroll viewer, or nothing is done.
            if (ItemList.SelectedItem == null) return;
            if (ItemList.ItemContainerGenerator.ContainerFromItem(ItemList.SelectedItem) is not FrameworkElement row) return;
            if (!row.IsVisible || ItemList.Template?.FindName("PART_Scroll", ItemList) is not ScrollViewer viewer) return;
            Rect bounds;
            try
            {
                // The row's bounds are taken in the list's own coordinates, so they compare
                // directly with its ActualHeight.
                bounds = row.TransformToAncestor(ItemList).TransformBounds(new Rect(row.RenderSize));
            }
            catch (InvalidOperationException) { return; } // no longer connected
            double h = ItemList.ActualHeight;
            double fadeStart = h * (1 - FadeFraction);
            // Nothing to do if the row ends above the fade (with half a pixel of slack) or lies
            // wholly below the list.
            if (bounds.Bottom <= fadeStart + 0.5 || bounds.Top >= h) return;
            // Scrolls by the overlap, e.g. with a height of 500 the fade starts at 450; a row
            // bottom of 470 scrolls by 20.
            viewer.ScrollToVerticalOffset(viewer.VerticalOffset + (bounds.Bottom - fadeStart));
        }

        /// <summary>
        /// Parses path data once and freezes it, so the shared static geometries are read-only.
        /// </summary>
        private static Geometry Geo(string d) { var g = Geometry.Parse(d); g.Freeze(); return g; }
        private static readonly Geometry IcoKey = Geo("M4 15 A4 4 0 1 0 12 15 A4 4 0 1 0 4 15 Z M 11 12 l 9 -9 M 17 6 l 3 3 M 15 8 l 2 2");
        private static readonly Geometry IcoFolder = Geo("M 3 7 a 2 2 0 0 1 2 -2 h 4 l 2 2 h 8 a 2 2 0 0 1 2 2 v 8 a 2 2 0 0 1 -2 2 H 5 a 2 2 0 0 1 -2 -2 z");
        private static readonly Geometry IcoBag = Geo("M 5 8 h 14 l -1 12 H 6 z M 9 8 V 6 a 3 3 0 0 1 6 0 v 2");
        private static readonly Geometry IcoClock = Geo("M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 Z M 12 7 v 5 l 3 2");
        private static readonly Geometry IcoStack = Geo("M5 4 H19 A2 2 0 0 1 21 6 V8 A2 2 0 0 1 19 10 H5 A2 2 0 0 1 3 8 V6 A2 2 0 0 1 5 4 Z M5 14 H19 A2 2 0 0 1 21 16 V18 A2 2 0 0 1 19 20 H5 A2 2 0 0 1 3 18 V16 A2 2 0 0 1 5 14 Z M 7 7 h 0.01 M 7 17 h 0.01");
        private static readonly Geometry IcoLock = Geo("M7 11 H17 A2 2 0 0 1 19 13 V19 A2 2 0 0 1 17 21 H7 A2 2 0 0 1 5 19 V13 A2 2 0 0 1 7 11 Z M 8 11 V 7 a 4 4 0 0 1 8 0 v 4");
        private static readonly Geometry IcoFileX = Geo("M 14 3 H 6 a 2 2 0 0 0 -2 2 v 14 a 2 2 0 0 0 2 2 h 12 a 2 2 0 0 0 2 -2 V 9 z M 14 3 v 6 h 6 M 10 13 l 4 4 M 14 13 l -4 4");

        /// <summary>
        /// Registry and any unmapped source get the key icon.
        /// </summary>
        private static Geometry IconFor(StartupLocation l)
        {
            return StartupCounts.SourceOf(l) switch
            {
                StartupSource.Folders => IcoFolder,
                StartupSource.Store => IcoBag,
                StartupSource.Tasks => IcoClock,
                StartupSource.Services => IcoStack,
                _ => IcoKey,
            };
        }

        /// <summary>
        /// Uses the same source mapping as IconFor, with "Registry" as the fallback.
        /// </summary>
        private static string ShortLocation(StartupLocation l)
        {
            return StartupCounts.SourceOf(l) switch
            {
                StartupSource.Folders => "Startup folder",
                StartupSource.Store => "Store app",
                StartupSource.Tasks => "Scheduled task",
                StartupSource.Services => "Windows service",
                _ => "Registry",
            };
        }

        // Locations left after the primary one. List rows and detail card share this.
        private static List<string> OtherMechanisms(StartupItem i)
        {
            // Returns short labels for every mechanism except the first one at the primary
            // location.
            var r = new List<string>();
            // Zero or one mechanism leaves nothing else to report.
            if (i.Mechanisms.Count <= 1) return r;
            bool skip = false;
            foreach (StartupMechanism m in i.Mechanisms)
            {
                // Only the first match is skipped, so duplicates remain. E.g. locations [P, F, P]
                // with primary P yield the labels of F and P; this list is not deduplicated.
                if (!skip && m.Location == i.Location) { skip = true; continue; }
                r.Add(ShortLocation(m.Location));
            }
            return r;
        }

        // List rows only.
        private static string SecondaryLine(StartupItem i)
        {
            // A missing target replaces the publisher line entirely.
            if (i.TargetMissing) return "File missing · launches nothing";
            // Duplicate labels are removed here, e.g. two other registry entries show "Registry"
            // once.
            var others = System.Linq.Enumerable.Distinct(OtherMechanisms(i)).ToList();
            // E.g. "Publisher · also Startup folder, Scheduled task"; with no other locations only
            // the publisher is shown.
            return others.Count > 0 ? i.PublisherDisplay + " · also " + string.Join(", ", others) : i.PublisherDisplay;
        }

        // Why a row has no switch: protected, or its file is gone.
        private static string? NoSwitchTip(StartupItem i)
        {
            // A protected row is explained as protected even when its file is also missing.
            if (i.IsProtected) return "Protected: " + ShortProtectedReason(i.ProtectedReason);
            if (i.TargetMissing) return "No switch: file no longer exists";
            return null;
        }

        // Shortens a protection reason to its first sentence, without a leading "this is".
        internal static string ShortProtectedReason(string reason)
        {
            // A blank reason gets fixed wording in lower case, since callers prefix it with
            // "Protected: ".
            if (string.IsNullOrWhiteSpace(reason)) return "part of Windows or your security";
            string r = reason.Trim();
            int dash = r.IndexOf('—');
            // Drops a leading "Protected …—" label only when a dash follows it.
            if (r.StartsWith("Protected", StringComparison.OrdinalIgnoreCase) && dash >= 0)
                r = r[(dash + 1)..].Trim();
            // Cuts at the first ". ", e.g. "Protected — this is a security component. It runs at
            // boot." becomes "this is a security component".
            int cut = r.IndexOf(". ", StringComparison.Ordinal);
            if (cut > 0) r = r[..cut];
            r = r.TrimEnd('.');
            // At most one prefix is removed. "this is " comes last because it would also match the
            // two longer prefixes.
            foreach (string article in new[] { "this is an ", "this is a ", "this looks like ", "this is " })
                if (r.StartsWith(article, StringComparison.OrdinalIgnoreCase)) { r = r[article.Length..]; break; }
            // Capitalizes the first character, e.g. "security component" becomes "Security
            // component". An empty result stays empty.
            return r.Length > 0 ? char.ToUpper(r[0], System.Globalization.CultureInfo.CurrentCulture) + r[1..] : r;
        }

        // ---- Check-first kind -----------------------------------

        internal enum CautionKind { None, Vpn, Agent, Publisher, Other }

        /// <summary>
        /// Member names must match the radio buttons' Tag strings parsed in Filter_Checked.
        /// </summary>
        private enum Filter { All, Registry, Folders, Store, Tasks, Services, CheckFirst }

        // A note names its own kind by matching back the note generated against a fixed probe.
        private static readonly Lazy<(string? vpn, string? agent, string? publ)> CautionNotes = new(() => (
            TryProbe(() => StartupManagerService.ClassifyCaution("cyberghost", "")),
            TryProbe(() => StartupManagerService.ClassifyCaution("anydesk", "")),
            TryProbe(() => StartupManagerService.UnknownPublisherCaution("", @"C:\probe.exe"))));

        // A probe that throws yields null; notes then land on Other.
        internal static string? TryProbe(Func<string> f) { try { return f(); } catch { return null; } }

        /// <summary>
        /// Non-confirming items are None, and an empty note is Other without running the probes.
        /// Otherwise the note is compared exactly with the three probe notes, which are computed
        /// once on first use.
        /// </summary>
        internal static CautionKind KindOf(StartupItem i)
        {
            if (!i.NeedsConfirm) return CautionKind.None;
            string note = i.CautionNote;
            if (string.IsNullOrEmpty(note)) return CautionKind.Other;
            var (vpn, agent, publ) = CautionNotes.Value;
            if (vpn != null && note == vpn) return CautionKind.Vpn;
            if (agent != null && note == agent) return CautionKind.Agent;
            if (publ != null && note == publ) return CautionKind.Publisher;
            return CautionKind.Other;
        }

        /// <summary>
        /// The publisher kind has no chip text, so RenderDetail shows only the chip's icon and
        /// drops the icon's right margin.
        /// </summary>
        private static string KindChip(CautionKind k) => k switch
        {
            CautionKind.Vpn => "VPN",
            CautionKind.Agent => "Agent",
            CautionKind.Publisher => "",
            _ => "Check first",
        };

        /// <summary>
        /// Long wording, used after "Check first: " in tooltips and accessible names.
        /// </summary>
        private static string KindLong(CautionKind k) => k switch
        {
            CautionKind.Vpn => "VPN",
            CautionKind.Agent => "remote access, backup or signing agent",
            CautionKind.Publisher => "publisher couldn't be read",
            _ => "see details",
        };

        /// <summary>
        /// None and Other share the generic headline.
        /// </summary>
        private static string CautionHeadline(CautionKind k) => k switch
        {
            CautionKind.Vpn => "Kill switch may leave you offline",
            CautionKind.Agent => "You may rely on this agent",
            CautionKind.Publisher => "Publisher couldn't be read",
            _ => "Check what this is first",
        };

        /// <summary>
        /// Fills the detail card for one item, or shows the empty panel for null.
        /// </summary>
        private void RenderDetail(StartupItem? item)
        {
            if (item == null)
            {
                // Same emptied panel as filtering the last item out.
                DetailBody.Visibility = Visibility.Collapsed;
                DetailEmpty.Visibility = Visibility.Visible;
                return;
            }
            DetailEmpty.Visibility = Visibility.Collapsed;
            DetailBody.Visibility = Visibility.Visible;
            // The icon and short source label come from the same mapping as the list rows.
            DetailIcon.Data = IconFor(item.Location);
            DetailName.Text = item.Name;
            DetailName.ToolTip = item.Name;
            DetailSub.Text = item.PublisherDisplay + " · " + ShortLocation(item.Location);
            // The tooltip shows the full location text behind the short label.
            DetailSub.ToolTip = item.PublisherDisplay + " · " + item.LocationDisplay;

            // Only switchable items get a caution kind and the "when off" section. Others get
            // None.
            bool enabled = item.CanToggle;
            CautionKind kind = enabled && item.NeedsConfirm ? KindOf(item) : CautionKind.None;
            DetailKindChip.Visibility = kind != CautionKind.None ? Visibility.Visible : Visibility.Collapsed;
            string chip = KindChip(kind);
            DetailKindText.Text = chip;
            DetailKindText.Visibility = chip.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The margin drops to 0 when the chip has no text, so the icon sits centred.
            DetailKindIcon.Margin = new Thickness(0, 0, chip.Length > 0 ? 6 : 0, 0);
            DetailKindChip.ToolTip = kind != CautionKind.None ? item.CautionNote : null;
            System.Windows.Automation.AutomationProperties.SetName(DetailKindChip,
                kind != CautionKind.None ? "Check first: " + KindLong(kind) : "");
            // Zero-width space after each backslash so the path wraps between folders.
            DetailPath.Text = item.HasExePath ? item.ExePath.Replace("\\", "\\\u200B")
                : item.Location == StartupLocation.PackagedTask ? "Store app · no file path" : "No file path";
            // The tooltip shows the full command, or nothing when it is blank.
            DetailPath.ToolTip = string.IsNullOrWhiteSpace(item.Command) ? null : item.Command;

            // Hidden for items that cannot be switched; its texts are only refreshed when it is
            // shown.
            WhenOffSection.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            if (enabled)
            {
                // Describes what switching off changes, depending on the kind of startup location.
                switch (item.Location)
                {
                    case StartupLocation.ScheduledTask:
                        WhenFrom.Text = "Enabled";
                        WhenTo.Text = "Disabled";
                        WhenOffNote.Text = "Task stays registered";
                        break;
                    case StartupLocation.Service:
                        WhenFrom.Text = "Automatic";
                        WhenTo.Text = "Manual";
                        WhenOffNote.Text = "Still starts on demand · stays listed here";
                        break;
                    default:
                        WhenFrom.Text = "On";
                        WhenTo.Text = "Off";
                        WhenOffNote.Text = "Nothing deleted";
                        break;
                }
                // The short note's tooltip carries the item's full off effect.
                WhenOffNote.ToolTip = item.OffEffect;

                // Lists other locations without removing duplicates, unlike the list row's line.
                var others = OtherMechanisms(item);
                AlsoSwitches.Visibility = others.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                AlsoSwitches.Text = others.Count > 0
                    ? "Also switches: " + string.Join(", ", others)
                    : "";
                // The merged sources appear only as a tooltip, and only when the item has them.
                AlsoSwitches.ToolTip = item.HasMergedSources ? item.MergedSources : null;
            }

            // The box shows only for switchable items that need confirmation. Its title and
            // tooltip are set either way.
            CautionBox.Visibility = enabled && item.NeedsConfirm ? Visibility.Visible : Visibility.Collapsed;
            // With kind None the hidden box gets the generic headline.
            CautionTitle.Text = CautionHeadline(kind);
            CautionBox.ToolTip = item.CautionNote;

            // Protected wins over a missing target.
            if (item.IsProtected)
            {
                // A protected item gets the lock icon, its shortened reason, and the full reason
                // as a tooltip.
                ProtectedBox.Visibility = Visibility.Visible;
                ProtectedIcon.Data = IcoLock;
                ProtectedTitle.Text = "Protected: " + ShortProtectedReason(item.ProtectedReason);
                ProtectedSub.Text = "Listed, never switched off";
                ProtectedBox.ToolTip = item.ProtectedReason;
                // Returns early so the missing-file wording below cannot overwrite the protected
                // box.
                return;
            }
            if (item.TargetMissing)
            {
                // The same box is reused for a missing target, with the file icon and no tooltip.
                ProtectedBox.Visibility = Visibility.Visible;
                ProtectedIcon.Data = IcoFileX;
                ProtectedTitle.Text = "File no longer exists · launches nothing";
                ProtectedSub.Text = "We don't delete the entry";
                ProtectedBox.ToolTip = null;
                return;
            }
            // Neither protected nor missing, so the box is hidden.
            ProtectedBox.Visibility = Visibility.Collapsed;
        }

        // Fades the list's bottom edge while there is more to scroll.
        private void ItemList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Adds the bottom fade while content remains below the view and removes it at the end.
            if (!IsLoaded) return;
            // ScrollChanged bubbles, so only events raised by a ScrollViewer are handled.
            if (e.OriginalSource is not ScrollViewer sv) return;
            // More to scroll means a scrollable range and an offset at least half a pixel short of
            // its end.
            if (sv.ScrollableHeight > 0.5 && sv.VerticalOffset < sv.ScrollableHeight - 0.5)
            {
                // The brush is built once and kept while scrolling continues, rather than rebuilt
                // on every event.
                if (ItemList.OpacityMask == null)
                {
                    // Vertical gradient: fully opaque down to 90% of the height, then fading to
                    // transparent at the bottom.
                    var fade = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
                    fade.GradientStops.Add(new GradientStop(Colors.Black, 1 - FadeFraction));
                    fade.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));
                    fade.Freeze();
                    ItemList.OpacityMask = fade;
                }
            }
            else
            {
                ItemList.OpacityMask = null; // never leave it attached at the bottom
            }
        }

        // SetEnabled runs off the UI thread; _toggling blocks a second switch meanwhile.
        private async void Toggle_Click(object sender, RoutedEventArgs e)
        {
            // Switches one item on or off off the UI thread, asking first before turning off
            // anything that needs confirmation.
            if (!IsLoaded) return;
            // The clicked box's DataContext is the row's item, and desired is the state the click
            // just gave the box.
            if (sender is not CheckBox cb || cb.DataContext is not StartupItem item) return;
            bool desired = cb.IsChecked == true;
            // Selects the clicked row, so the detail card shows the item being changed.
            if (!ReferenceEquals(ItemList.SelectedItem, item)) ItemList.SelectedItem = item;

            // Confirmation is asked only when switching off an item with a caution note. Switching
            // on never asks.
            if (!desired && item.NeedsConfirm && !string.IsNullOrEmpty(item.CautionNote))
            {
                var go = MessageBox.Show(
                    $"{item.CautionNote}\n\n{item.OffEffect}\n\nTurn off automatic startup for '{item.Name}'?",
                    "Before you switch this off", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (go != MessageBoxResult.OK)
                {
                    // Cancel puts the item back on.
                    item.Enabled = true;
                    return;
                }
            }

            if (_toggling) { item.Enabled = !desired; return; } // ignore the re-entrant click
            _toggling = true;
            bool ok;
            // SetEnabled's result decides whether the change stands. The flag is cleared in
            // finally, even if the call throws.
            try { ok = await System.Threading.Tasks.Task.Run(() => MainWindow.StartupSvc.SetEnabled(item, desired)); }
            finally { _toggling = false; }
            if (!IsLoaded) return;
            if (!ok)
            {
                // On failure the item returns to its previous state and the message explains why.
                item.Enabled = !desired;
                MessageBox.Show(
                    item.IsProtected
                        ? "'" + item.Name + "' is protected and cannot be changed here.\n\n" + item.ProtectedReason
                        : "Could not change '" + item.Name + "'. It may require different permissions, or another program may have taken ownership of the entry.",
                    "Startup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Counts are redrawn after success and failure alike. Before any list is stored, the
            // service's items are used.
            RenderCounts(_items ?? MainWindow.StartupSvc.Items, _errors);
        }

        private void StartWithWindows_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Sends the user to the settings page's startup section through the main window, if
            // one exists.
            MainWindow.Instance?.NavigateTo("NavSettings", "startup");
        }

        /// <summary>
        /// One-way converter that wraps a lambda so the static helpers can be used from XAML
        /// bindings.
        /// </summary>
        private sealed class Conv : System.Windows.Data.IValueConverter
        {
            private readonly Func<object, object> _f;

            public Conv(Func<object, object> f)
            {
                _f = f;
            }

            /// <summary>
            /// Calls the wrapped function with the bound value; the target type, parameter and
            /// culture are ignored.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => _f(value);

            /// <summary>
            /// Binding.DoNothing leaves the source unchanged if a binding ever converts back.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
                System.Windows.Data.Binding.DoNothing;
        }
    }
}
