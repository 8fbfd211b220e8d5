/*
 * Lists the game catalog sorted by tier and then by name, narrows it by a filter chip and search
 * text, and shows a detail pane with the selected title's anti-cheat class, settings guidance,
 * tuning chips and apply/remove actions. OnLoaded fills _sorted and _searchKeys, starts a
 * background scan of installed PC games and then calls ApplyFilter, which rebuilds every
 * LibraryRow. When the scan finishes it updates each row's install column and the detail status,
 * and it starts an engine read whose result feeds the engine line. _selected, the scan fields and
 * the busy fields are shared by all handlers. The busy fields keep apply and remove to one
 * operation at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

public partial class GameLibraryView : UserControl, IFixedCanvasPage, INavigationTarget
{
    /// <summary>
    /// Used by the Remove button tooltip in RefreshActions and by the Remove_Click confirmation
    /// text, in each case only when WritesSystemQos returns true.
    /// </summary>
    internal const string EarlierQosLine = "If an earlier version set the system-wide QoS bandwidth setting, it stays as it is.";

    /// <summary>
    /// For XAML bindings: an entry gives SafetyTextFor, a row gives its precomputed Safety, and any
    /// other value, null included, gives an empty string.
    /// </summary>
    public static readonly IValueConverter SafetyLabelConverter = new SafetyLabelTextConverter();

    /// <summary>
    /// StartScan reuses a successful scan younger than this. For example, coming back after 10
    /// seconds skips the rescan, and coming back after 25 seconds runs a new one. A failed scan is
    /// never held back by this window.
    /// </summary>
    private static readonly TimeSpan RescanAfter = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Built-in PC profiles keyed by Id, ignoring case. GroupBy keeps the first profile when two
    /// Ids differ only in case, so ToDictionary cannot throw on a duplicate key.
    /// </summary>
    private static readonly Dictionary<string, PcGameProfile> PcById = PcGameProfile.BuiltInProfiles
        .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shared by every instance. It is built on the first construction and frozen in BuildHatch.
    /// </summary>
    private static Geometry _hatch;

    /// <summary>
    /// The entry shown in the detail pane. It can be an entry the current filter hides, because
    /// Select and ApplyFilter keep it even when no row matches.
    /// </summary>
    private GameCatalogEntry _selected;
    /// <summary>
    /// True only while ApplyFilter swaps ItemsSource, so Game_Selected ignores the selection events
    /// that the swap raises.
    /// </summary>
    private bool _refilling;
    /// <summary>
    /// One apply or remove runs at a time for the whole view, whichever game it targets;
    /// RefreshActions disables both buttons while this is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Together with _busyOp, tells RefreshActions which game's button label should show progress.
    /// </summary>
    private string _busyId;
    private BusyOp _busyOp;
    /// <summary>
    /// A navigation argument that arrived before the view loaded. OnLoaded consumes it once and
    /// clears it.
    /// </summary>
    private string _pendingArg;
    /// <summary>
    /// Id of the last entry picked through navigation. IsDefaultVisible keeps it in the "all" list
    /// even when it is not tier 1.
    /// </summary>
    private string _pinnedId;
    /// <summary>
    /// The running game's id as of the previous load, so OnLoaded auto-selects the running game
    /// only when it has changed.
    /// </summary>
    private string _lastRunningId;
    /// <summary>
    /// Refreshed by ResolveRunning on every ApplyFilter and SelectByArg; null when nothing detected
    /// resolves to a catalog entry.
    /// </summary>
    private string _runningId;
    private ScanState _scan;
    private bool _scanning;
    /// <summary>
    /// The running RunScanAsync task, awaited by AwaitScanAsync before apply and remove so they can
    /// use the scanned install path.
    /// </summary>
    private Task _scanTask;
    /// <summary>
    /// Set on both success and failure, but StartScan reads it only after a successful scan.
    /// </summary>
    private DateTime _scanFinishedUtc;

    /// <summary>
    /// The whole catalog in display order. Filtering always starts from this list, never from the
    /// current rows.
    /// </summary>
    private List<GameCatalogEntry> _sorted = new List<GameCatalogEntry>();
    /// <summary>
    /// Lowercased name and match names joined with newlines, so a search without a newline cannot
    /// match across the end of one name and the start of the next.
    /// </summary>
    private Dictionary<GameCatalogEntry, string> _searchKeys = new Dictionary<GameCatalogEntry, string>();
    private string _filter = "all";
    private string _search = "";
    private string _scanSignature = "";
    /// <summary>
    /// Scan results keyed by profile id. A successful scan replaces the whole dictionary; a failed
    /// scan leaves it untouched, but readers ignore it unless _scan is Done.
    /// </summary>
    private Dictionary<string, PcGameProfile> _scanned = new Dictionary<string, PcGameProfile>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced as a whole by ReadEnginesOnceAsync; EngineFor looks up entries by profile id.
    /// </summary>
    private Dictionary<string, EngineAt> _engines = new Dictionary<string, EngineAt>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Handed to the engine detector on every read and kept for the life of the view.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedEngine> _engineCache = new ConcurrentDictionary<string, CachedEngine>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts ReadEnginesOnceAsync with the installed list after each successful scan.
    /// </summary>
    private readonly LatestRequestRunner<List<PcGameProfile>> _engineReads = new LatestRequestRunner<List<PcGameProfile>>();

    public double MinCanvasHeight => 700;

    public GameLibraryView()
    {
        InitializeComponent();
        // The hatch geometry is frozen, so every instance can share the one static copy.
        Hatch.Data = _hatch ??= BuildHatch();
        // The clip depends on the new size, so it is rebuilt on every resize.
        HatchHost.SizeChanged += (_, e) =>
        {
            // Rounded on the right end only: the left half is unclipped.
            HatchHost.Clip = new CombinedGeometry(
                GeometryCombineMode.Union,
                new RectangleGeometry(new Rect(e.NewSize), 5, 5),
                new RectangleGeometry(new Rect(0, 0, e.NewSize.Width / 2, e.NewSize.Height)));
        };
        ListProbe.SizeChanged += (_, e) =>
        {
            // Heights of 40 or less are ignored, so a collapsed or half-laid-out probe cannot
            // shrink the list to almost nothing.
            if (e.NewSize.Height > 40)
                GameList.MaxHeight = e.NewSize.Height;
        };
        // The whole-row viewport is recomputed when either the space available or the settings
        // content changes size.
        SettingsProbe.SizeChanged += (_, _) => SnapSettingsViewport();
        DSettings.SizeChanged += (_, _) => SnapSettingsViewport();
        // Runs before the first load, so the store edition never shows route controls.
        ApplyEdition();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// In the store edition, hides the auto-route card, the auto filter, the route column and link
    /// and the policy chip, and rewords the texts to speak of anti-cheat; in other editions it
    /// changes nothing.
    /// </summary>
    private void ApplyEdition()
    {
        if (!AppEdition.IsStore)
            return;

        Header.Subtitle = "Anti-cheat class and tuning depth for every title";
        CatalogCountLine.ToolTip = "Titles in the game catalog, including those whose anti-cheat is not verified yet";
        LegendKernelItem.ToolTip = "Kernel-level anti-cheat";
        LegendUnverifiedItem.ToolTip = "Anti-cheat not checked yet";
        AutoCard.Visibility = Visibility.Collapsed;
        // HandTunedCard takes over the three columns that AutoCard and it shared.
        Grid.SetColumnSpan(HandTunedCard, 3);
        FilterAuto.Visibility = Visibility.Collapsed;
        RouteHeading.Visibility = Visibility.Collapsed;
        // Zero widths through these resources collapse the route column wherever the layout reads
        // them.
        Resources["LibRouteColWidth"] = new GridLength(0);
        Resources["LibRouteGapWidth"] = new GridLength(0);
        DRouteHeading.Text = "ANTI-CHEAT";
        OpenSmartRouteLink.Visibility = Visibility.Collapsed;
        DPolicyChip.Visibility = Visibility.Collapsed;
        DetailEmpty.Text = "Select a game to see its anti-cheat class and tuning.";
    }

    /// <summary>
    /// Runs on every load, including when the user navigates back. It rebuilds the list from the
    /// catalog as it is at this moment and picks what to select.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
            return;

        var cat = MainWindow.GameCat;
        // The refresh runs on the thread pool and is not awaited, so this load still sorts the
        // entries cat.All already holds.
        if (cat != null)
            _ = Task.Run(() => cat.RefreshAsync());
        VariableRefreshCheck.WarmInBackground();

        // Lower tiers come first, then names ignoring case. For example, every tier-1 title comes
        // before any tier-2 title.
        _sorted = (cat?.All ?? Array.Empty<GameCatalogEntry>())
            .OrderBy(g => g.Tier)
            .ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        _searchKeys = _sorted.ToDictionary(g => g, g => (g.Name + "\n" + string.Join("\n", g.MatchNames)).ToLowerInvariant());

        // StartScan must come before ApplyFilter. It sets _scanning synchronously, so rows show
        // "Scanning this PC…" rather than a stale failure from an earlier scan.
        UpdateSummary();
        StartScan();
        ApplyFilter();

        // A pending navigation target takes precedence over auto-selecting the running game.
        if (_pendingArg != null)
        {
            var arg = _pendingArg;
            _pendingArg = null;
            SelectByArg(arg);
        }
        else
        {
            // ApplyFilter has just refreshed _runningId. The running game is selected only if it
            // differs from the last load's, so returning while the same game still runs keeps the
            // user's previous choice.
            var runningRow = _runningId != null && !string.Equals(_runningId, _lastRunningId, StringComparison.OrdinalIgnoreCase)
                ? FindRow(_runningId)
                : null;
            if (runningRow != null)
                Select(runningRow.Entry);
            else if (_selected == null)
                SelectDefault();
            else
                ShowDetail(_selected, false);
        }
        _lastRunningId = _runningId;
    }

    /// <summary>
    /// Looks only at the rows now shown, by id; it returns null when ItemsSource is not yet a row
    /// list.
    /// </summary>
    private LibraryRow FindRow(string id)
    {
        if (GameList.ItemsSource is not IEnumerable<LibraryRow> rows)
            return null;
        return rows.FirstOrDefault(r => string.Equals(r.Entry.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ignores non-string and blank arguments. Before the view loads, the text is stored for
    /// OnLoaded rather than resolved against an empty list.
    /// </summary>
    public void OnNavigatedTo(object arg)
    {
        if (arg is not string text || string.IsNullOrWhiteSpace(text))
            return;
        if (!IsLoaded)
        {
            _pendingArg = text;
            return;
        }
        SelectByArg(text);
    }

    /// <summary>
    /// Resolves the argument in this order: catalog id; emulator profile by id, then by name,
    /// mapped to the mobile entry with that name; catalog entry name; and finally the catalog's
    /// Resolve. If nothing matches, the list and the selection stay as they are.
    /// </summary>
    private void SelectByArg(string arg)
    {
        var cat = MainWindow.GameCat;
        var entry = cat?.ById(arg);
        if (entry == null)
        {
            var mob = GameProfileManager.AllProfiles.FirstOrDefault(p => string.Equals(p.Id, arg, StringComparison.OrdinalIgnoreCase))
                ?? GameProfileManager.AllProfiles.FirstOrDefault(p => string.Equals(p.Name, arg, StringComparison.OrdinalIgnoreCase));
            if (mob != null)
                entry = _sorted.FirstOrDefault(e => e.Mobile && string.Equals(e.Name, mob.Name, StringComparison.OrdinalIgnoreCase));
        }
        if (entry == null)
            entry = _sorted.FirstOrDefault(e => string.Equals(e.Name, arg, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
            entry = cat?.Resolve(arg);
        if (entry == null)
            return;

        _pinnedId = entry.Id;
        // IsDefaultVisible, inside Matches, reads _runningId, so it is refreshed first.
        ResolveRunning();
        // Once pinned, the entry shows under "all" with no search, so only another filter or the
        // search text can hide it; both are then cleared.
        if (!Matches(entry, _filter, _search))
        {
            _filter = "all";
            _search = "";
            SearchBox.Text = "";
            // Checking FilterAll raises Filter_Checked, but _filter is already "all", so that
            // handler does not filter a second time.
            FilterAll.IsChecked = true;
        }
        ApplyFilter();
        Select(entry);
    }

    /// <summary>
    /// Picks the running game if it is in the current rows, else the first row, else shows the
    /// empty detail state.
    /// </summary>
    private void SelectDefault()
    {
        var guardian = MainWindow.Guardian;
        var cat = MainWindow.GameCat;
        // A detected game takes precedence over an active emulator; Resolve gets null when the
        // guardian has neither.
        var running = cat?.Resolve(guardian?.LastDetectedGame ?? guardian?.LastActiveEmulator);
        var pick = running != null && Contains(running) ? running : null;
        if (pick == null)
            pick = GameList.Items.Count > 0 ? (GameList.Items[0] as LibraryRow)?.Entry : null;

        if (pick != null)
        {
            Select(pick);
            return;
        }
        ShowDetail(null, false);
    }

    private bool Contains(GameCatalogEntry g)
    {
        return GameList.ItemsSource is IEnumerable<LibraryRow> rows && rows.Any(r => Same(r.Entry, g));
    }

    /// <summary>
    /// Compares by Id, ignoring case. Either side being null gives false, so two nulls are not "the
    /// same".
    /// </summary>
    private static bool Same(GameCatalogEntry a, GameCatalogEntry b)
    {
        return a != null && b != null && string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the row's own entry instance. When g is filtered out, the detail still shows g, but
    /// the list selection is left unchanged.
    /// </summary>
    private void Select(GameCatalogEntry g)
    {
        var row = (GameList.ItemsSource as IEnumerable<LibraryRow>)?.FirstOrDefault(r => Same(r.Entry, g));
        _selected = row?.Entry ?? g;
        if (row != null)
        {
            GameList.SelectedItem = row;
            GameList.ScrollIntoView(row);
        }
        ShowDetail(_selected, false);
    }

    /// <summary>
    /// Counts run over the whole catalog, not the filtered rows. Any AcClass other than kernel,
    /// server or none counts as unverified.
    /// </summary>
    private void UpdateSummary()
    {
        var all = _sorted;
        var kernel = all.Count(g => g.AcClass == "kernel");
        var server = all.Count(g => g.AcClass == "server");
        var none = all.Count(g => g.AcClass == "none");
        var unverified = all.Count(Unverified);
        var auto = all.Count(BanSafeAuto);
        var mobile = all.Count(g => g.Mobile);

        CatalogCount.Text = N(all.Count);
        LegendKernel.Text = N(kernel);
        LegendServer.Text = N(server);
        LegendNone.Text = N(none);
        LegendUnverified.Text = N(unverified);
        // Star widths make each bar segment proportional to its count. For example, 30 kernel and
        // 10 server give a 3:1 split. The first segment has no gap column before it.
        Segment(ColKernel, null, kernel);
        Segment(ColServer, GapServer, server);
        Segment(ColNone, GapNone, none);
        Segment(ColUnverified, GapUnverified, unverified);
        AcBar.ToolTip = $"{N(kernel)} kernel · {N(server)} server-side · {N(none)} none on record · {N(unverified)} not verified";

        // Counts built-in PC profiles, not catalog entries, so this can differ from the number of
        // catalog titles with a hand-tuned profile.
        HandTunedCount.Text = N(PcGameProfile.BuiltInProfiles.Length);
        AutoCount.Text = N(auto);
        var autoEligible = all.Where(BanSafeAuto).ToList();
        // Adds "· mobile" only when every auto-eligible title is mobile. With none eligible, the
        // plain label stays.
        AutoLabel.Text = autoEligible.Count > 0 && autoEligible.All(g => g.Mobile)
            ? "titles auto-eligible · mobile"
            : "titles auto-eligible";

        CountAuto.Text = N(auto);
        CountUnverified.Text = N(unverified);
        CountKernel.Text = N(kernel);
        CountMobile.Text = N(mobile);
        var both = BothNote();
        FilterMobile.ToolTip = "Mobile titles, played through an emulator" + (both.Length > 0 ? ". " + both : "");
    }

    /// <summary>
    /// A zero count collapses both the segment and its gap. MinWidth 4 keeps a count of 1 visible
    /// beside much larger ones.
    /// </summary>
    private static void Segment(ColumnDefinition col, ColumnDefinition gap, int count)
    {
        col.MinWidth = count > 0 ? 4 : 0;
        col.Width = count > 0 ? new GridLength(count, GridUnitType.Star) : new GridLength(0);
        if (gap != null)
            gap.Width = new GridLength(count > 0 ? 2 : 0);
    }

    /// <summary>
    /// Finds emulator profiles whose names match a built-in PC profile, ignoring case, in emulator
    /// profile order. One match reads "&lt;name&gt; is listed once, as a PC title."; two or more
    /// are comma-joined and use "are".
    /// </summary>
    private static string BothNote()
    {
        var pcNames = new HashSet<string>(PcGameProfile.BuiltInProfiles.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
        var both = GameProfileManager.AllProfiles.Where(p => pcNames.Contains(p.Name)).Select(p => p.Name).ToList();
        if (both.Count == 0)
            return "";
        return string.Join(", ", both) + (both.Count == 1 ? " is" : " are") + " listed once, as a PC title.";
    }

    /// <summary>
    /// Group separators follow the current culture; for example, 1234 becomes "1,234" under en-US.
    /// </summary>
    private static string N(int n) => n.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Matching uses the trimmed text, while the placeholder uses the raw length, so typing only
    /// spaces hides the placeholder but still shows the default list.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded)
            return;
        _search = SearchBox.Text.Trim();
        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    /// <summary>
    /// The radio button's Tag holds the filter key. Re-checking the active filter does nothing.
    /// </summary>
    private void Filter_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
            return;
        if (sender is RadioButton button && button.Tag is string filter && filter != _filter)
        {
            _filter = filter;
            ApplyFilter();
        }
    }

    /// <summary>
    /// With no search and the "all" filter, only tier-1, pinned or running titles pass. Any search
    /// text, or any other filter, reaches the whole catalog. For example, a tier-2 kernel title
    /// shows under "kernel" but not under "all".
    /// </summary>
    private bool Matches(GameCatalogEntry g, string filter, string search)
    {
        var searching = search.Length > 0;
        if (!searching && filter == "all" && !IsDefaultVisible(g))
            return false;

        var inFilter = filter switch
        {
            "auto" => BanSafeAuto(g),
            "unknown" => Unverified(g),
            "kernel" => g.IsKernel,
            "mobile" => g.Mobile,
            _ => true,
        };
        if (!inFilter)
            return false;
        if (!searching)
            return true;

        var needle = search.ToLowerInvariant();
        // An entry missing from _searchKeys is matched on its name alone, ignoring case.
        if (!_searchKeys.TryGetValue(g, out var key))
            return g.Name.Contains(search, StringComparison.OrdinalIgnoreCase);
        // Both sides are lowercased invariantly, so an ordinal comparison is enough.
        return key.Contains(needle, StringComparison.Ordinal);
    }

    private bool IsDefaultVisible(GameCatalogEntry g)
    {
        if (g.Tier == 1)
            return true;
        if (_pinnedId != null && string.Equals(g.Id, _pinnedId, StringComparison.OrdinalIgnoreCase))
            return true;
        return _runningId != null && string.Equals(g.Id, _runningId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The detected game takes precedence over the emulator, matching SelectDefault and ShowDetail.
    /// </summary>
    private void ResolveRunning()
    {
        var guardian = MainWindow.Guardian;
        var cat = MainWindow.GameCat;
        _runningId = cat?.Resolve(guardian?.LastDetectedGame ?? guardian?.LastActiveEmulator)?.Id;
    }

    /// <summary>
    /// Builds new LibraryRow objects on every call, so the selection is carried over by Id rather
    /// than by reference.
    /// </summary>
    private void ApplyFilter()
    {
        ResolveRunning();
        var rows = _sorted.Where(g => Matches(g, _filter, _search)).Select(MakeRow).ToList();

        _refilling = true;
        try
        {
            GameList.ItemsSource = rows;
            // If the selected entry is filtered out, SelectedItem becomes null but _selected
            // remains, and the detail pane keeps showing it.
            var keep = _selected != null ? rows.FirstOrDefault(r => Same(r.Entry, _selected)) : null;
            if (keep != null)
                _selected = keep.Entry;
            GameList.SelectedItem = keep;
        }
        finally
        {
            _refilling = false;
        }

        ListEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListEmpty.Text = _search.Length > 0 ? "No title matches this search." : "No titles in this filter.";

        // When narrowed, the footer reads like "12 of 340 titles". Otherwise it shows the tier-1
        // count and the number of PC plus emulator profiles.
        var narrowed = _search.Length > 0 || _filter != "all";
        FooterText.Inlines.Clear();
        if (narrowed)
        {
            FooterText.Inlines.Add(Mono(N(rows.Count)));
            FooterText.Inlines.Add(new Run(" of "));
            FooterText.Inlines.Add(Mono(N(_sorted.Count)));
            FooterText.Inlines.Add(new Run(" titles"));
            FooterText.ToolTip = null;
            return;
        }

        var supported = _sorted.Count(g => g.Tier == 1);
        var pcProfiles = PcGameProfile.BuiltInProfiles.Length;
        var emulatorProfiles = GameProfileManager.AllProfiles.Length;
        FooterText.Inlines.Add(Mono(N(supported)));
        FooterText.Inlines.Add(new Run(" supported · "));
        // The two profile lists are added together, so a title with both kinds of profile counts
        // twice; BothNote's tooltip text names such titles.
        FooterText.Inlines.Add(Mono(N(pcProfiles + emulatorProfiles)));
        FooterText.Inlines.Add(new Run(" profiles · type to search all"));
        var both = BothNote();
        FooterText.ToolTip = $"{pcProfiles} PC + {emulatorProfiles} emulator profiles" + (both.Length > 0 ? ". " + both : "");
    }

    /// <summary>
    /// Resource references, not fixed values, so the run follows theme changes.
    /// </summary>
    private Run Mono(string text)
    {
        var run = new Run(text);
        run.SetResourceReference(TextElement.FontFamilyProperty, "MonoFont");
        run.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        return run;
    }

    /// <summary>
    /// The install column has three values: "yes" or "no" once a scan succeeded, and "na" for
    /// untracked titles, a failed scan or a scan still pending.
    /// </summary>
    private LibraryRow MakeRow(GameCatalogEntry g)
    {
        var pc = PcProfileFor(g);
        string onPc;
        string onPcLabel;
        if (pc == null)
        {
            onPc = "na";
            onPcLabel = "Not tracked";
        }
        else if (_scan == ScanState.Done)
        {
            // After a successful scan, a PC profile that the scan did not return counts as not
            // installed.
            var installed = _scanned.TryGetValue(pc.Id, out var found) && found.IsInstalled;
            onPc = installed ? "yes" : "no";
            onPcLabel = installed ? "Installed" : "Not found by scan";
        }
        else if (_scan == ScanState.Failed && !_scanning)
        {
            onPc = "na";
            onPcLabel = "Couldn't read game launchers";
        }
        else
        {
            onPc = "na";
            onPcLabel = "Scanning this PC…";
        }

        // Precedence: a hand-tuned PC profile, then mobile, then tier 3 or higher as "Detected",
        // otherwise "Classified". Only the first two get an icon.
        var profileText = pc != null ? "Hand-tuned" : g.Mobile ? "Emulator" : g.Tier >= 3 ? "Detected" : "Classified";
        var profileIcon = pc != null ? (Geometry)FindResource("IcoSliders") : g.Mobile ? (Geometry)FindResource("IcoPhone") : null;

        return new LibraryRow
        {
            Entry = g,
            Name = g.Name,
            Subline = SublineFor(g),
            AcText = AcTextFor(g),
            AcKernel = g.IsKernel,
            AcUnverified = Unverified(g),
            Safety = SafetyTextFor(g),
            AcTip = AcTipFor(g, AppEdition.IsStore),
            RouteVisibility = AppEdition.IsStore ? Visibility.Collapsed : Visibility.Visible,
            RouteKind = RouteKindFor(g),
            RouteText = RouteKindFor(g) switch
            {
                "auto" => "Auto",
                "off" => "Off",
                _ => "Manual",
            },
            ProfileText = profileText,
            ProfileIcon = profileIcon,
            OnPc = onPc,
            OnPcLabel = onPcLabel,
        };
    }

    /// <summary>
    /// Mobile entries never get a PC profile, even when their Id matches one.
    /// </summary>
    private static PcGameProfile PcProfileFor(GameCatalogEntry g)
    {
        if (g.Mobile || !PcById.TryGetValue(g.Id, out var pc))
            return null;
        return pc;
    }

    /// <summary>
    /// Matches by display name, ignoring case; the first emulator profile with that name wins.
    /// </summary>
    private static GameProfile MobileProfileFor(GameCatalogEntry g)
    {
        if (!g.Mobile)
            return null;
        return GameProfileManager.AllProfiles.FirstOrDefault(p => string.Equals(p.Name, g.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any launcher value not listed here is returned unchanged.
    /// </summary>
    internal static string LauncherLabel(string launcher) => launcher switch
    {
        "BattleNet" => "Battle.net",
        "Standalone" => "Own launcher",
        "EA" => "EA app",
        "Ubisoft" => "Ubisoft Connect",
        _ => launcher,
    };

    /// <summary>
    /// Parses case-insensitively. A null or unknown genre gives an empty string, which ShowDetail
    /// then drops from the meta line.
    /// </summary>
    private static string GenreText(string genre)
    {
        if (!Enum.TryParse<GameGenre>(genre, true, out var parsed))
            return "";
        return PcGameSettingsRecommender.GenreLabel(parsed);
    }

    /// <summary>
    /// Precedence: mobile, then launcher, then a positive store app id, then genre; the result can
    /// be empty.
    /// </summary>
    private static string SublineFor(GameCatalogEntry g)
    {
        if (g.Mobile)
            return "Mobile · emulator";
        if (!string.IsNullOrWhiteSpace(g.Launcher))
            return LauncherLabel(g.Launcher);
        if (g.SteamAppId > 0)
            return "Steam";
        return GenreText(g.Genre);
    }

    /// <summary>
    /// Any AcClass outside the three known values reads "Not verified", matching Unverified.
    /// </summary>
    internal static string AcTextFor(GameCatalogEntry g)
    {
        switch (g.AcClass)
        {
            case "kernel":
                return !string.IsNullOrWhiteSpace(g.AcName) ? g.AcName + " · kernel" : "Kernel";
            case "server":
                return "Server-side";
            case "none":
                return "None on record";
            default:
                return "Not verified";
        }
    }

    /// <summary>
    /// The store edition shows the plain anti-cheat sentence; other editions show the route safety
    /// text.
    /// </summary>
    internal static string AcTipFor(GameCatalogEntry g, bool isStore)
    {
        return isStore ? AcSentenceFor(g) : SafetyTextFor(g);
    }

    internal static string AcSentenceFor(GameCatalogEntry g)
    {
        switch (g.AcClass)
        {
            case "kernel":
                return "Kernel anti-cheat" + (string.IsNullOrWhiteSpace(g.AcName) ? "" : " (" + g.AcName + ")");
            case "server":
                return "Server-side anti-cheat";
            case "none":
                return "No anti-cheat on record";
            default:
                return "Anti-cheat not verified";
        }
    }

    /// <summary>
    /// Unverified is checked before tier, so an unverified tier-3 title gets the unverified
    /// wording.
    /// </summary>
    internal static string NoProfileLine(GameCatalogEntry g, bool isStore)
    {
        if (Unverified(g))
        {
            return isStore
                ? "Anti-cheat not verified · no hand-tuned profile yet."
                : "Anti-cheat not verified — Smart Route stays manual.";
        }
        if (g.Tier >= 3)
            return "Detected · no hand-tuned profile yet.";
        return isStore
            ? "Classified · no hand-tuned profile yet."
            : "Classified for Smart Route · no hand-tuned profile yet.";
    }

    /// <summary>
    /// A disabled title or the "never" policy gives "off" before verification is considered.
    /// Otherwise the result is "auto" only when BanSafeAuto holds.
    /// </summary>
    internal static string RouteKindFor(GameCatalogEntry g)
    {
        if (!g.Enabled || g.GpnPolicy == "never")
            return "off";
        return BanSafeAuto(g) ? "auto" : "manual";
    }

    /// <summary>
    /// Follows the same order as RouteKindFor, but separates unverified titles from other manual
    /// ones.
    /// </summary>
    internal static string PolicyChipText(GameCatalogEntry g)
    {
        if (!g.Enabled || g.GpnPolicy == "never")
            return "Smart Route off";
        if (Unverified(g))
            return "Not verified · manual only";
        return BanSafeAuto(g) ? "Auto-eligible" : "Manual only";
    }

    /// <summary>
    /// Skips when a scan is running or when a successful scan finished under RescanAfter ago. After
    /// a failure it always scans again.
    /// </summary>
    private void StartScan()
    {
        if (_scanning)
            return;
        if (_scan == ScanState.Done && DateTime.UtcNow - _scanFinishedUtc < RescanAfter)
            return;
        _scanning = true;
        _scanTask = RunScanAsync();
    }

    /// <summary>
    /// Called from the UI thread, so the code after each await runs there too. That is why it can
    /// assign fields and touch controls without dispatching.
    /// </summary>
    private async Task RunScanAsync()
    {
        var scanner = MainWindow.PcScanner;
        // The previous state and signature are captured so that a repeat scan with the same result
        // can skip the redraw below.
        var prevState = _scan;
        var prevSignature = _scanSignature;
        try
        {
            var found = await Task.Run(() => scanner.ScanInstalledGames());
            _scanned = found.ToDictionary(p => p.Id, p => p, StringComparer.OrdinalIgnoreCase);
            // The signature lists installed profiles as "id=path" sorted by id and joined with
            // "|", so any added, removed or moved install changes it.
            _scanSignature = string.Join("|", found
                .Where(p => p.IsInstalled)
                .OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                .Select(p => p.Id + "=" + p.InstallPath));
            _scan = ScanState.Done;
        }
        catch
        {
            _scanSignature = "";
            _scan = ScanState.Failed;
        }
        finally
        {
            _scanning = false;
            _scanFinishedUtc = DateTime.UtcNow;
        }

        // Engines are read only after a successful scan, and only for installed profiles; the read
        // is not awaited here.
        if (_scan == ScanState.Done)
            _engineReads.RunAsync(_scanned.Values.Where(p => p.IsInstalled).ToList(), ReadEnginesOnceAsync);

        // The scan can outlive the view; without this check it would update controls of an
        // unloaded page.
        if (!IsLoaded)
            return;
        // Skips the redraw only when a successful scan repeats a successful scan with the same
        // signature. A first success, any failure or any change redraws.
        if (_scan == prevState && _scanSignature == prevSignature && prevState == ScanState.Done)
            return;

        ApplyFilter();
        if (GameList.SelectedItem != null)
            GameList.ScrollIntoView(GameList.SelectedItem);
        // keepStatus true keeps a status message, such as one from an apply, visible.
        if (_selected != null)
            ShowDetail(_selected, true);
    }

    /// <summary>
    /// Detection runs on the thread pool with the shared cache. Its result replaces _engines, and
    /// the selected title's engine line is refreshed if the view is still loaded.
    /// </summary>
    private async Task ReadEnginesOnceAsync(List<PcGameProfile> installed)
    {
        var cache = _engineCache;
        var engines = await Task.Run(() => GameEngineDetector.DetectInstalled(installed, cache, null, null, null));
        _engines = engines;
        if (!IsLoaded || _selected == null)
            return;
        ShowEngine(_selected, PcProfileFor(_selected));
    }

    /// <summary>
    /// Returns at once when no scan is running. Exceptions are ignored here because callers read
    /// the outcome from _scan afterwards.
    /// </summary>
    private async Task AwaitScanAsync()
    {
        if (_scanning && _scanTask != null)
        {
            try
            {
                await _scanTask;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Ignored while ApplyFilter swaps rows. A null selection, such as the selected game being
    /// filtered out, leaves _selected as it is.
    /// </summary>
    private void Game_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _refilling)
            return;
        if (GameList.SelectedItem is LibraryRow row)
        {
            _selected = row.Entry;
            ShowDetail(row.Entry, false);
        }
    }

    /// <summary>
    /// keepStatus false hides the last action message; this is used when the user picks a different
    /// title.
    /// </summary>
    private void ShowDetail(GameCatalogEntry g, bool keepStatus = false)
    {
        if (g == null)
        {
            DetailEmpty.Visibility = Visibility.Visible;
            DetailBody.Visibility = Visibility.Collapsed;
            return;
        }

        DetailEmpty.Visibility = Visibility.Collapsed;
        DetailBody.Visibility = Visibility.Visible;
        if (!keepStatus)
            DActionStatus.Visibility = Visibility.Collapsed;

        var pc = PcProfileFor(g);
        var mob = MobileProfileFor(g);

        // The first character of the name, uppercased; "?" for an empty name.
        DMonogram.Text = g.Name.Length > 0 ? char.ToUpperInvariant(g.Name[0]).ToString() : "?";
        DName.Text = g.Name;
        DName.ToolTip = g.Name;
        var genre = pc != null ? PcGameSettingsRecommender.GenreLabel(PcGameSettingsRecommender.GenreOf(pc)) : GenreText(g.Genre);
        var subline = SublineFor(g);
        // Mobile titles show only the subline. Other titles join the subline and the genre,
        // dropping empties and duplicates; for example, an empty subline with genre "Shooter"
        // gives "Shooter".
        DMeta.Text = g.Mobile
            ? subline
            : string.Join(" · ", new[] { subline, genre }.Where(x => !string.IsNullOrEmpty(x)).Distinct());
        ShowEngine(g, pc);

        var guardian = MainWindow.Guardian;
        var running = MainWindow.GameCat?.Resolve(guardian?.LastDetectedGame ?? guardian?.LastActiveEmulator);
        var isRunning = Same(running, g);
        // Installed is known only after a successful scan; until then the status chip stays hidden
        // for installed games.
        var isInstalled = pc != null && _scan == ScanState.Done && _scanned.TryGetValue(pc.Id, out var scanned) && scanned.IsInstalled;
        if (isRunning || isInstalled)
        {
            DStatus.Visibility = Visibility.Visible;
            // When both hold, "Running" takes precedence over "Installed".
            DStatusText.Text = isRunning ? "Running" : "Installed";
            DStatusDot.SetResourceReference(Shape.FillProperty, isRunning ? "FpsBrush" : "SuccessBrush");
            DStatusText.SetResourceReference(TextBlock.ForegroundProperty, isRunning ? "FpsBrush" : "SuccessBrush");
        }
        else
        {
            DStatus.Visibility = Visibility.Collapsed;
        }

        DAcText.Text = AcTextFor(g);
        DAcLock.Visibility = g.IsKernel ? Visibility.Visible : Visibility.Collapsed;
        DAcChip.ToolTip = AcTipFor(g, AppEdition.IsStore);
        if (Unverified(g))
        {
            DAcChip.SetResourceReference(Control.ForegroundProperty, "WarnTextBrush");
            DAcChip.SetResourceReference(Control.BorderBrushProperty, "WarnChipBorderBrush");
        }
        else
        {
            DAcChip.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            DAcChip.BorderBrush = Brushes.Transparent;
        }

        DPolicyText.Text = PolicyChipText(g);
        DPolicyChip.ToolTip = SafetyTextFor(g);
        DPolicyDot.SetResourceReference(Shape.FillProperty, RouteKindFor(g) == "auto" ? "SuccessBrush" : "TextMutedBrush");

        // Without a profile, the settings, tuning and action blocks are hidden and the method
        // returns early, so their old contents are not rebuilt.
        var hasProfile = pc != null || mob != null;
        DSettingsBlock.Visibility = hasProfile ? Visibility.Visible : Visibility.Collapsed;
        DNoProfile.Visibility = hasProfile ? Visibility.Collapsed : Visibility.Visible;
        DTuningBlock.Visibility = hasProfile ? Visibility.Visible : Visibility.Collapsed;
        DActions.Visibility = hasProfile ? Visibility.Visible : Visibility.Collapsed;
        EmulatorSettingsLink.Visibility = mob != null ? Visibility.Visible : Visibility.Collapsed;
        if (!hasProfile)
        {
            DNoProfileText.Text = NoProfileLine(g, AppEdition.IsStore);
            return;
        }

        // With no system info, guidance uses the MID tier.
        var tier = MainWindow.SysInfo?.Tier ?? HardwareTier.MID;
        DSettingsMeta.Text = "Guidance · " + TierWord(tier) + " tier";
        DSettings.Children.Clear();
        if (pc != null)
        {
            var gpuVendor = MainWindow.SysInfo?.GpuVendor ?? "";
            var rows = PcGameSettingsRecommender.RecommendRows(
                pc, tier, gpuVendor, MainWindow.SysInfo?.GpuName,
                MainWindow.SysInfo?.MonitorRefreshRate ?? 0,
                VariableRefreshCheck.MainDisplayForAdvice());
            foreach (var row in OrderRows(rows))
                AddSettingRow(row.Setting, row.Short, row.Full);
        }
        else
        {
            // Each line is split at its first ": ". For example, "Graphics: Smooth" gives label
            // "Graphics" and value "Smooth". A line without the separator, or one starting with
            // it, becomes the label with an empty value.
            foreach (var line in mob.GetInGameSettings(tier))
            {
                var split = line.IndexOf(": ", StringComparison.Ordinal);
                if (split > 0)
                    AddSettingRow(line.Substring(0, split), line.Substring(split + 2), line);
                else
                    AddSettingRow(line, "", line);
            }
        }

        // The scroll position resets only for a new selection, not when a scan refreshes the same
        // title.
        if (!keepStatus)
            SettingsScroll.ScrollToTop();
        // Must run after the rows are added, because it measures DSettings' children.
        SnapSettingsViewport();
        BuildTuningChips(pc, mob);
        DTuningHead.ToolTip = DetailsTip(pc, mob);
        RefreshActions();
    }

    /// <summary>
    /// An empty engine line hides the text and drops the tooltip. The launcher used in the tooltip
    /// comes only from a successful scan.
    /// </summary>
    private void ShowEngine(GameCatalogEntry g, PcGameProfile pc)
    {
        var reading = GameEngineText.Resolve(g, EngineFor(pc));
        var line = GameEngineText.Line(reading);
        DEngine.Text = line;
        DEngine.Visibility = line.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        GameLauncher? foundVia = pc == null ? null : ScannedClone(pc)?.FoundVia;
        DEngine.ToolTip = line.Length > 0
            ? new TextBlock
            {
                Text = GameEngineText.Tooltip(reading, MainWindow.SysInfo?.GpuVendor, foundVia),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
            }
            : null;
    }

    /// <summary>
    /// Non-PC titles have no engine reading. The scanned clone is null until a scan succeeds, and
    /// the detection record is null until engines are read.
    /// </summary>
    private EngineDetection EngineFor(PcGameProfile pc)
    {
        if (pc == null)
            return null;
        return GameEngineDetector.ReadingFor(ScannedClone(pc), _engines.TryGetValue(pc.Id, out var at) ? at : null);
    }

    /// <summary>
    /// Any tier not listed here, MID included, reads "Mid".
    /// </summary>
    private static string TierWord(HardwareTier t) => t switch
    {
        HardwareTier.LOW => "Low",
        HardwareTier.HIGH => "High",
        HardwareTier.ULTRA => "Ultra",
        _ => "Mid",
    };

    /// <summary>
    /// Puts rows for these setting names first, in this order, followed by the other rows in their
    /// original order. Names with no matching row are skipped, and only the first row for each
    /// listed name is kept.
    /// </summary>
    private static IEnumerable<PcGameSettingsRecommender.Recommendation> OrderRows(List<PcGameSettingsRecommender.Recommendation> rows)
    {
        var first = new[] { "Overall preset", "V-Sync", "Frame rate limit", "Low-latency", "Shadows", "Anti-aliasing", "Ray tracing", "Textures" };
        return first
            .Select(k => rows.FirstOrDefault(r => r.Setting == k))
            .Where(r => r.Setting != null)
            .Concat(rows.Where(r => Array.IndexOf(first, r.Setting) < 0))
            .ToList();
    }

    /// <summary>
    /// Caps the scroll viewport at a whole number of rows so no row is cut off at the bottom. For
    /// example, with 100 available and rows 30 high, the fourth row would reach 120, so the cap is
    /// 90. If all rows fit, the cap is the full height.
    /// </summary>
    private void SnapSettingsViewport()
    {
        var available = SettingsProbe.ActualHeight;
        // Heights of 20 or less mean layout has not happened yet, so the cap is left as it is.
        if (available <= 20)
            return;

        double used = 0;
        var allFit = true;
        foreach (UIElement child in DSettings.Children)
        {
            // Children not yet measured are measured at unbounded size so their natural height can
            // be used.
            if (child.DesiredSize.Height <= 0)
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var height = child.DesiredSize.Height;
            // The 0.5 tolerance stops layout rounding from pushing out a row that does fit.
            if (used + height > available + 0.5)
            {
                allFit = false;
                break;
            }
            used += height;
        }
        // If even the first row does not fit, used is 0 and the full height is used rather than a
        // cap of zero.
        SettingsScroll.MaxHeight = allFit || used <= 0 ? available : used;
    }

    /// <summary>
    /// The first row has no top gap or divider; later rows get a 4-pixel gap and a 1-pixel top
    /// divider.
    /// </summary>
    private void AddSettingRow(string label, string value, string full)
    {
        var isFirst = DSettings.Children.Count == 0;
        var border = new Border
        {
            Margin = new Thickness(0, isFirst ? 0 : 4, 0, 0),
            BorderThickness = new Thickness(0, isFirst ? 0 : 1, 0, 0),
            Padding = new Thickness(0, 5, 0, 5),
            ToolTip = full,
            Background = Brushes.Transparent,
        };
        border.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");

        var grid = new Grid();
        // The label column sizes to its text; the value takes the rest and is right-aligned.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var labelText = new TextBlock { Text = label };
        labelText.SetResourceReference(StyleProperty, "DsBodyDim");
        labelText.FontSize = 13;

        var valueText = new TextBlock
        {
            Text = value,
            HorizontalAlignment = HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(12, 0, 0, 0),
        };
        valueText.SetResourceReference(StyleProperty, "DsText");
        valueText.FontSize = 13;
        Grid.SetColumn(valueText, 1);

        grid.Children.Add(labelText);
        grid.Children.Add(valueText);
        border.Child = grid;
        DSettings.Children.Add(border);
    }

    /// <summary>
    /// True only for title class "none" with at least one process name that IfeoNameRefusal does
    /// not refuse, since null means no refusal. An empty ProcessNames list gives false.
    /// </summary>
    internal static bool PriorityChipShown(PcGameProfile pc, string titleClass, IEnumerable<PcGameProfile> seeds)
    {
        return titleClass == "none" && pc.ProcessNames.Any(n => PcGameProfileManager.IfeoNameRefusal(pc, n, seeds) == null);
    }

    /// <summary>
    /// Each chip mirrors a condition in the profile. A PC install path found by the scan unlocks
    /// the GPU and fullscreen chips, and ports unlock QoS.
    /// </summary>
    private void BuildTuningChips(PcGameProfile pc, GameProfile mob)
    {
        DTuningChips.Children.Clear();
        if (pc != null)
        {
            if (PriorityChipShown(pc, GameProcessPolicy.TitleClass(pc.Id, pc.AntiCheat), PcGameProfile.BuiltInProfiles))
                AddChip("CPU & I/O priority", "IFEO priority for the game's process, which has no anti-cheat. Not written while an anti-cheat service is running");
            var hasInstall = !string.IsNullOrEmpty(ScannedClone(pc)?.InstallPath);
            if (hasInstall)
                AddChip("High-performance GPU", "Windows graphics preference for the game's programs");
            // Needs at least one port. For a profile that requires an install path, it also needs
            // the scan to have found one.
            if (pc.TcpPorts.Length + pc.UdpPorts.Length > 0 && (!pc.RequireInstallPath || hasInstall))
                AddChip("Network QoS", "DSCP 46 for the game's own ports");
            if (hasInstall)
                AddChip("Fullscreen opt. off", "Only where the scan found the game's install");
        }
        else if (mob != null)
        {
            AddChip("CPU & I/O priority", "On the emulator's process");
            if (mob.TcpPorts.Length + mob.UdpPorts.Length > 0)
                AddChip("Network QoS", "DSCP 46 for the game's ports");
            AddChip("Emulator config", "Only where the emulator keeps a config file");
        }
    }

    private void AddChip(string text, string tip)
    {
        var chip = new ContentControl { Content = text, ToolTip = tip, Margin = new Thickness(0, 0, 8, 8) };
        chip.SetResourceReference(StyleProperty, "DsChip");
        DTuningChips.Children.Add(chip);
    }

    /// <summary>
    /// Returns the scan's own instance for this profile, which carries InstallPath and FoundVia,
    /// but only when the last scan succeeded; otherwise null.
    /// </summary>
    private PcGameProfile ScannedClone(PcGameProfile pc)
    {
        if (_scan != ScanState.Done || !_scanned.TryGetValue(pc.Id, out var scanned))
            return null;
        return scanned;
    }

    /// <summary>
    /// Returns null for a title with neither profile, which clears the tooltip.
    /// </summary>
    private TextBlock DetailsTip(PcGameProfile pc, GameProfile mob)
    {
        var lines = new List<string>();
        if (pc != null)
        {
            lines.Add("Launcher: " + LauncherLabel(pc.Launcher.ToString()));
            lines.Add("Process: " + (pc.ProcessNames.Length != 0 ? string.Join(", ", pc.ProcessNames) : "none"));
            lines.Add("TCP ports: " + Ports(pc.TcpPorts));
            lines.Add("UDP ports: " + Ports(pc.UdpPorts));
            lines.Add("Install path: " + InstallPathText(pc));
            lines.Add("");
            lines.Add("Changes Windows settings only — no injection, no hooks and no kernel driver of ours.");
        }
        else if (mob != null)
        {
            lines.Add("Runs in: an Android emulator");
            if (mob.PackageNames.Length != 0)
                lines.Add("Package: " + string.Join(", ", mob.PackageNames));
            lines.Add("TCP ports: " + Ports(mob.TcpPorts));
            lines.Add("UDP ports: " + Ports(mob.UdpPorts));
            lines.Add("");
            lines.Add("Changes Windows settings and the emulator's config file only — no injection, no hooks and no kernel driver of ours.");
        }
        else
        {
            return null;
        }
        return new TextBlock { Text = string.Join("\n", lines), TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
    }

    private static string Ports(string[] ports)
    {
        return ports.Length == 0 ? "none" : string.Join(", ", ports);
    }

    /// <summary>
    /// Three cases: the scanned path, "not found" after a scan, or, with no usable scan data, a
    /// scanning or failure text. The failure text shows only when the last scan failed and none is
    /// running.
    /// </summary>
    private string InstallPathText(PcGameProfile pc)
    {
        var scanned = ScannedClone(pc);
        if (scanned != null)
        {
            if (!scanned.IsInstalled || string.IsNullOrEmpty(scanned.InstallPath))
                return "not found by scan";
            return scanned.InstallPath;
        }
        if (_scan != ScanState.Failed || _scanning)
            return "scanning this PC…";
        return "couldn't read game launchers";
    }

    /// <summary>
    /// Wording follows whether the profile has ports. A PC profile always lists priority and GPU
    /// preference; an emulator profile, or none, lists priority.
    /// </summary>
    internal static string RemovedEntries(PcGameProfile pc, GameProfile mob)
    {
        if (pc != null)
        {
            return pc.TcpPorts.Length + pc.UdpPorts.Length > 0
                ? "CPU & I/O priority, per-game QoS policy and GPU preference"
                : "CPU & I/O priority and GPU preference";
        }
        if (mob == null || mob.TcpPorts.Length + mob.UdpPorts.Length <= 0)
            return "priority";
        return "priority and per-game QoS policy";
    }

    /// <summary>
    /// True whenever the chosen profile lists any TCP or UDP port; the PC profile is checked in
    /// preference to the emulator profile.
    /// </summary>
    internal static bool WritesSystemQos(PcGameProfile pc, GameProfile mob)
    {
        if (pc != null)
            return pc.TcpPorts.Length + pc.UdpPorts.Length > 0;
        return mob != null && mob.TcpPorts.Length + mob.UdpPorts.Length > 0;
    }

    /// <summary>
    /// A PC title counts as applied when the PC manager reports it optimized; a mobile title counts
    /// when its profile is the active one. Both buttons are disabled during any operation, but only
    /// the busy game's button label changes.
    /// </summary>
    private void RefreshActions()
    {
        if (_selected == null)
            return;

        var pc = PcProfileFor(_selected);
        var mob = MobileProfileFor(_selected);
        bool applied;
        if (pc != null)
        {
            var pcMgr = MainWindow.PcGameMgr;
            applied = pcMgr != null && pcMgr.IsOptimized(pc.Id);
        }
        else
        {
            applied = mob != null && MainWindow.ProfileMgr?.ActiveProfileId == mob.Id;
        }

        OptimizeBtn.Visibility = applied ? Visibility.Collapsed : Visibility.Visible;
        AppliedRow.Visibility = applied ? Visibility.Visible : Visibility.Collapsed;
        OptimizeBtn.IsEnabled = !_busy;
        RemoveBtn.IsEnabled = !_busy;

        // BusyOp.Waiting matches neither label test, so waiting for a scan disables the buttons
        // without relabeling them.
        var busyHere = _busy && string.Equals(_busyId, _selected.Id, StringComparison.OrdinalIgnoreCase);
        OptimizeText.Text = busyHere && _busyOp == BusyOp.Apply ? "Applying…" : "Optimize this game";
        RemoveBtn.Content = busyHere && _busyOp == BusyOp.Remove ? "Removing…" : "Remove";
        RemoveBtn.ToolTip = "Deletes its " + RemovedEntries(pc, mob) + " entries." + (WritesSystemQos(pc, mob) ? " " + EarlierQosLine : "");
    }

    /// <summary>
    /// Refreshes the buttons at once. EndBusy does not, so callers check IsLoaded and then call
    /// RefreshActions themselves.
    /// </summary>
    private void BeginBusy(GameCatalogEntry g, BusyOp op)
    {
        _busy = true;
        _busyId = g.Id;
        _busyOp = op;
        RefreshActions();
    }

    private void EndBusy()
    {
        _busy = false;
        _busyId = null;
        _busyOp = BusyOp.None;
    }

    private void ShowStatus(string text, bool warn)
    {
        DActionStatus.Text = text;
        DActionStatus.SetResourceReference(StyleProperty, warn ? "DsWarnText" : "DsSmall");
        DActionStatus.Visibility = Visibility.Visible;
    }

    private void OpenSmartRoute_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || AppEdition.IsStore)
            return;
        MainWindow.Instance?.NavigateTo("NavGpn");
    }

    private void EmulatorSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _selected == null)
            return;
        // mob can be null here, in which case the profiles page receives a null id.
        var mob = MobileProfileFor(_selected);
        MainWindow.Instance?.NavigateTo("NavProfiles", mob?.Id);
    }

    /// <summary>
    /// Flow: check Pro, mark busy, apply on the thread pool, clear busy, then show a status only if
    /// the user is still on the same game.
    /// </summary>
    private async void Optimize_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _selected == null || _busy)
            return;

        var g = _selected;
        var pc = PcProfileFor(g);
        var mob = MobileProfileFor(g);
        if (pc == null && mob == null)
            return;

        // A missing license manager or license is treated as not Pro.
        if (!(MainWindow.LicMgr?.License?.IsPro).GetValueOrDefault())
        {
            if (MessageBox.Show("Per-game Windows tuning is part of Pro.\n\nOpen License?", "Pro required",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                MainWindow.Instance?.NavigateTo("NavLicense");
            return;
        }

        BeginBusy(g, BusyOp.Apply);
        string last = null;
        GameProfileManager.EmulatorApplyResult emulatorResult = null;
        var renderer = "";
        try
        {
            if (pc != null)
            {
                // Waits for a running scan so the applied profile can carry the scanned install
                // path.
                await AwaitScanAsync();
                // Falls back to the built-in profile when the scan failed or did not list this
                // game.
                var target = ScannedClone(pc) ?? pc;
                var mgr = MainWindow.PcGameMgr;
                // The handler can run on the worker thread, but it only stores the latest line
                // containing "Profile applied".
                Action<string> onLog = m =>
                {
                    if (m.Contains("Profile applied", StringComparison.Ordinal))
                        last = m;
                };
                // The handler is removed in finally so it never outlives this apply, even when
                // ApplyProfile throws.
                mgr.OnLog += onLog;
                try
                {
                    await Task.Run(() => mgr.ApplyProfile(target));
                }
                finally
                {
                    mgr.OnLog -= onLog;
                }
            }
            else
            {
                var tier = MainWindow.SysInfo.Tier;
                var gpu = MainWindow.SysInfo.GpuVendor;
                var profileMgr = MainWindow.ProfileMgr;
                emulatorResult = await Task.Run(() =>
                {
                    var custom = GameProfileView.LoadCustomSettingsFor(mob.Id);
                    // Saved custom settings replace the tier settings, and the renderer shown
                    // afterwards is worked out from those same settings.
                    renderer = GameProfileManager.EffectiveRenderer(gpu, (custom ?? mob.GetTierSettings(tier)).Renderer);
                    return profileMgr.ApplyProfile(mob, tier, gpu, custom, true);
                });
            }

            // Busy is cleared before the IsLoaded check, so an unloaded view never stays locked.
            EndBusy();
            if (!IsLoaded)
                return;
            RefreshActions();
            // The user may have picked another title during the apply; the result is then not
            // written over that title's detail.
            if (!Same(_selected, g))
                return;

            if (pc != null)
            {
                var changes = ParseTweaks(last);
                ShowStatus(changes > 0 ? $"Applied · {changes} changes" : "Applied", false);
                return;
            }
            ShowStatus(GameProfileView.ApplyStatusText(emulatorResult, renderer), false);
        }
        catch (Exception ex)
        {
            EndBusy();
            if (!IsLoaded)
                return;
            RefreshActions();
            if (Same(_selected, g))
                ShowStatus("Couldn't apply: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Reads the number before " tweaks". For example, "Profile applied: 7 tweaks" gives 7. A null
    /// line, no match or a number too large for int gives 0.
    /// </summary>
    private static int ParseTweaks(string line)
    {
        if (line == null)
            return 0;
        var match = Regex.Match(line, "(\\d+) tweaks");
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var count))
            return 0;
        return count;
    }

    /// <summary>
    /// Flow: for PC titles, wait for a running scan first; then confirm with a message that
    /// describes what will be deleted; then remove on the thread pool.
    /// </summary>
    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _selected == null || _busy)
            return;

        var g = _selected;
        var pc = PcProfileFor(g);
        var mob = MobileProfileFor(g);
        if (pc == null && mob == null)
            return;

        // Waiting marks the view busy, so neither button can start an operation while the scan
        // finishes.
        if (pc != null && _scanning)
        {
            BeginBusy(g, BusyOp.Waiting);
            await AwaitScanAsync();
            EndBusy();
            if (!IsLoaded)
                return;
            RefreshActions();
            if (!Same(_selected, g))
                return;
        }

        var details = new StringBuilder();
        PcGameProfile pcTarget = null;
        if (pc != null)
        {
            // The scanned clone carries the install path; without it the fullscreen entry cannot
            // be targeted, and the message says so.
            pcTarget = ScannedClone(pc) ?? pc;
            var hasInstall = !string.IsNullOrEmpty(pcTarget.InstallPath);
            details.Append($"Its {RemovedEntries(pc, null)} entries will be deleted");
            details.Append(hasInstall ? ", and fullscreen optimizations turned back on." : ".");
            if (!hasInstall)
            {
                // The reason given depends on whether the scan failed or simply did not find the
                // game.
                details.Append(_scan == ScanState.Failed
                    ? "\n\nGame launchers couldn't be read, so a fullscreen-optimizations entry from an earlier apply, if there is one, stays."
                    : "\n\nThe scan didn't find the game's install, so a fullscreen-optimizations entry from an earlier apply, if there is one, stays.");
            }
        }
        else
        {
            details.Append($"Its {RemovedEntries(null, mob)} entries will be deleted. Emulator config files it changed stay as they are.");
        }
        if (WritesSystemQos(pc, mob))
            details.Append("\n\n" + EarlierQosLine);

        // The state is read again after the dialog closes. A No answer, an unloaded view or a set
        // busy flag all cancel.
        if (MessageBox.Show($"Remove the tuning for \"{g.Name}\"?\n\n{details}", "Remove tuning",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes || !IsLoaded || _busy)
            return;

        BeginBusy(g, BusyOp.Remove);
        try
        {
            if (pcTarget != null)
                await Task.Run(() => MainWindow.PcGameMgr.RemoveProfile(pcTarget));
            else
                await Task.Run(() => MainWindow.ProfileMgr.RemoveProfile(mob));

            EndBusy();
            if (!IsLoaded)
                return;
            RefreshActions();
            if (Same(_selected, g))
                ShowStatus("Tuning removed", false);
        }
        catch (Exception ex)
        {
            EndBusy();
            if (!IsLoaded)
                return;
            RefreshActions();
            if (Same(_selected, g))
                ShowStatus("Couldn't remove: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Any value other than the three known classes, including null or empty, counts as unverified.
    /// </summary>
    internal static bool Unverified(GameCatalogEntry g)
    {
        return g.AcClass != "none" && g.AcClass != "server" && g.AcClass != "kernel";
    }

    /// <summary>
    /// Requires both the catalog's auto flag and a verified anti-cheat class.
    /// </summary>
    internal static bool BanSafeAuto(GameCatalogEntry g)
    {
        return g.IsAuto && !Unverified(g);
    }

    /// <summary>
    /// The override applies only to titles whose route is not off; otherwise the catalog's own
    /// label is used.
    /// </summary>
    internal static string SafetyTextFor(GameCatalogEntry g)
    {
        if (g.Enabled && g.GpnPolicy != "never" && Unverified(g))
            return "Anti-cheat not verified — manual only";
        return g.SafetyLabel;
    }

    /// <summary>
    /// Diagonal strokes rising to the right over a 12-unit height, spaced 8√2 ≈ 11.31 apart, from x
    /// = -12 so the left edge is covered, until x reaches 1600. That comes to 143 strokes. Figures
    /// are open and unfilled, and the frozen result can be shared by all instances.
    /// </summary>
    private static Geometry BuildHatch()
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            var step = 8 * Math.Sqrt(2);
            for (var x = -12.0; x < 1600; x += step)
            {
                ctx.BeginFigure(new Point(x, 12), false, false);
                ctx.LineTo(new Point(x + 12, 0), true, false);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// ApplyFilter builds new rows each time; the computed visibility properties let XAML bind
    /// without converters.
    /// </summary>
    public sealed class LibraryRow
    {
        public GameCatalogEntry Entry { get; init; }
        public string Name { get; init; } = "";
        public string Subline { get; init; } = "";
        public Visibility SublineVisibility => !string.IsNullOrEmpty(Subline) ? Visibility.Visible : Visibility.Collapsed;
        public string AcText { get; init; } = "";
        public bool AcKernel { get; init; }
        public bool AcUnverified { get; init; }
        public Visibility LockVisibility => AcKernel ? Visibility.Visible : Visibility.Collapsed;
        public string Safety { get; init; } = "";
        public string AcTip { get; init; } = "";
        public Visibility RouteVisibility { get; init; }
        public string RouteKind { get; init; } = "manual";
        public string RouteText { get; init; } = "";
        public string ProfileText { get; init; } = "";
        public Geometry ProfileIcon { get; init; }
        public Visibility ProfileIconVisibility => ProfileIcon != null ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Expected to be "yes", "no" or "na"; each of those values makes exactly one of the three
        /// visibility properties below Visible.
        /// </summary>
        public string OnPc { get; init; } = "na";
        public string OnPcLabel { get; init; } = "";
        public Visibility OnPcYesVisibility => OnPc == "yes" ? Visibility.Visible : Visibility.Collapsed;
        public Visibility OnPcNoVisibility => OnPc == "no" ? Visibility.Visible : Visibility.Collapsed;
        public Visibility OnPcNaVisibility => OnPc == "na" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only: ConvertBack throws.
    /// </summary>
    private sealed class SafetyLabelTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value switch
            {
                GameCatalogEntry entry => SafetyTextFor(entry),
                LibraryRow row => row.Safety,
                _ => "",
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Waiting is used only while Remove_Click waits for the scan.
    /// </summary>
    private enum BusyOp
    {
        None,
        Waiting,
        Apply,
        Remove,
    }

    /// <summary>
    /// NotRun is the initial state. Failed persists until the next scan completes.
    /// </summary>
    private enum ScanState
    {
        NotRun,
        Done,
        Failed,
    }
}
