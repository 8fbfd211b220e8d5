/*
 * Drives a history page that shows which optimization modules are applied and can be undone, the
 * latest read-back receipt, one merged timeline of past activity, and the undo and rollback
 * actions. On load it subscribes to finding changes, starts a 1.5-second poll of the optimizer's
 * run flag, and calls ReloadAsync. ReloadAsync runs Gather on a worker thread to build a
 * HistoryData snapshot of module states, the receipt and timeline events read from several ledgers
 * and logs. Render then fills every panel on the UI thread. Reloads never overlap: a request made
 * during a load is queued and replayed once afterwards. Undo and rollback hold the optimizer's
 * TryBeginRun/EndRun gate, set _busy to disable actions, and reload with a rebuilt receipt when
 * they finish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

public partial class HistoryView : UserControl, IFixedCanvasPage, IPageCleanup
{
    /// <summary>
    /// Path-markup icons for timeline rows. TimelineItem.From parses each distinct string once and
    /// caches the frozen geometry.
    /// </summary>
    internal const string IconDownload = "M 12 3 v 12 M 7 10 l 5 5 5 -5 M 5 21 h 14";
    internal const string IconTrash = "M 4 7 h 16 M 9 7 V 4 h 6 v 3 M 6 7 l 1 13 h 10 l 1 -13";
    internal const string IconShield = "M 12 3 l 8 3 v 6 c 0 5 -3.5 8 -8 9 -4.5 -1 -8 -4 -8 -9 V 6 z M 9 12 l 2 2 4 -4";
    internal const string IconSliders = "M 4 6 h 9 M 17 6 h 3 M 4 12 h 3 M 11 12 h 9 M 4 18 h 11 M 19 18 h 1 M13 6 A2 2 0 1 0 17 6 A2 2 0 1 0 13 6 Z M7 12 A2 2 0 1 0 11 12 A2 2 0 1 0 7 12 Z M15 18 A2 2 0 1 0 19 18 A2 2 0 1 0 15 18 Z";
    internal const string IconReceipt = "M 14 3 H 6 a 2 2 0 0 0 -2 2 v 14 a 2 2 0 0 0 2 2 h 12 a 2 2 0 0 0 2 -2 V 9 z M 14 3 v 6 h 6 M 8 13 h 8 M 8 17 h 5";
    internal const string IconBolt = "M 13 2 L 4 14 h 7 l -1 8 9 -12 h -7 z";
    internal const string IconGamepad = "M7 7 H17 A5 5 0 0 1 22 12 V13 A5 5 0 0 1 17 18 H7 A5 5 0 0 1 2 13 V12 A5 5 0 0 1 7 7 Z M 7 11 v 3 M 5.5 12.5 h 3 M15 12 A1 1 0 1 0 17 12 A1 1 0 1 0 15 12 Z M17 14 A1 1 0 1 0 19 14 A1 1 0 1 0 17 14 Z";

    /// <summary>
    /// Per-source caps on how many timeline rows each ledger contributes. MaxUpdateRows limits both
    /// the auto-update ledger and the driver ledger.
    /// </summary>
    private const int MaxJunkRows = 12;
    private const int MaxUpdateRows = 12;
    /// <summary>
    /// Receipt rows are de-duplicated first, and then only the last three of the walk are kept.
    /// </summary>
    private const int MaxReceiptRows = 3;
    private const int MaxBoostRows = 12;
    private const int MaxSessionRows = 12;

    /// <summary>
    /// Matched ordinally against the text that follows the bracketed stamp in a guardian log line,
    /// so the character and the spacing must match exactly.
    /// </summary>
    internal const string BaselineOutcomeTag = "⑯ Persistence baseline: ";
    internal const string DateUnknownHeading = "DATE UNKNOWN";
    /// <summary>
    /// Layout heights shared by the code that sizes the scroll viewports. A header line is 16 + 6 =
    /// 22 px for the first group and 22 + 12 = 34 px for every later group; a row is 46 px.
    /// </summary>
    internal const double ListRowHeight = 46d;
    internal const double ListHeaderHeight = 16d;
    internal const double HeaderGapBelow = 6d;
    internal const double GroupGapAbove = 12d;
    /// <summary>
    /// Right margin reserved beside a list header when the list's vertical scrollbar is showing, so
    /// the header columns stay in line with the rows.
    /// </summary>
    internal const double ScrollGutter = 12d;
    internal const string DateUnknown = "date unknown";

    /// <summary>
    /// Set while this view is subscribed to PendingFindings.Changed, so that repeated Loaded events
    /// do not subscribe twice and StopLive only unsubscribes once.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// _loading marks a Gather in flight. The two queued flags record that another reload (and
    /// whether any of those requests wanted a receipt rebuild) must run when it ends.
    /// </summary>
    private bool _loading;
    private bool _reloadQueued;
    private bool _rebuildQueued;
    /// <summary>
    /// True while this view's own undo or rollback is running. It disables the actions and suspends
    /// the run poll.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while the rollback confirmation is being prepared or shown. It blocks a second rollback
    /// or undo from starting in the meantime.
    /// </summary>
    private bool _confirming;
    /// <summary>
    /// Last run-in-progress value seen by the poll. Only a change in this value triggers work.
    /// </summary>
    private bool _lastRunInProgress;
    private HistoryData? _data;
    /// <summary>
    /// Module number whose "undone" status line is showing; 0 means none is shown.
    /// </summary>
    private int _undoneModule;
    /// <summary>
    /// Static, so it is shared by every instance for the life of the process. Once a receipt has
    /// been built here, a missing receipt alone no longer forces another build.
    /// </summary>
    private static bool _receiptBuiltHere;

    /// <summary>
    /// Polls the optimizer's run flag so that actions are re-enabled and the data is reloaded when
    /// an optimization started elsewhere finishes.
    /// </summary>
    private readonly DispatcherTimer _runPoll = new() { Interval = TimeSpan.FromSeconds(1.5) };
    /// <summary>
    /// Timeline filter taken from the radio button Tag. "all" shows everything, "changes" keeps
    /// only change events, and any other value keeps only non-change events.
    /// </summary>
    private string _filter = "all";

    public double MinCanvasHeight => 700;

    /// <summary>
    /// Set by UpdateActionState to false while any optimization run or this view's own work is in
    /// progress; defaults to true.
    /// </summary>
    public static readonly DependencyProperty ActionsEnabledProperty =
        DependencyProperty.Register(nameof(ActionsEnabled), typeof(bool), typeof(HistoryView),
            new PropertyMetadata(true));
    public bool ActionsEnabled
    {
        get => (bool)GetValue(ActionsEnabledProperty);
        set => SetValue(ActionsEnabledProperty, value);
    }

    /// <summary>
    /// Computed once at type initialization from the selection OneClickOptimizer returns for these
    /// arguments, then de-duplicated and sorted ascending. Its largest value sizes the arrays in
    /// HistoryData, and the ascending order fixes the order of the segment bar.
    /// </summary>
    internal static readonly int[] AllModules = OneClickOptimizer
        .SelectModules(HardwareTier.ULTRA, true, true, false)
        .Distinct()
        .OrderBy(n => n)
        .ToArray();

    /// <summary>
    /// Modules that can hold a rollback record. Classify with no file and no verification returns
    /// OneWay only for modules 1 and 2, so exactly those are left out.
    /// </summary>
    internal static IEnumerable<int> RecordModules =>
        AllModules.Where(n => Classify(n, false, false) != ManifestState.OneWay);

    /// <summary>
    /// The one-way name list is fixed for the page's lifetime, so it is filled once here rather
    /// than on every render.
    /// </summary>
    public HistoryView()
    {
        InitializeComponent();
        _runPoll.Tick += RunPoll_Tick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        OneWayNames.Text = string.Join(" · ", AllModules
            .Where(n => Classify(n, false, false) == ManifestState.OneWay)
            .Select(OptimizeView.ModuleDisplayName));
    }

    /// <summary>
    /// Loaded can fire again each time the page is re-attached, so subscription is guarded and the
    /// poll restarts here after StopLive stopped it.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
            return;
        if (!_subscribed)
        {
            PendingFindings.Changed += OnFindingsChanged;
            _subscribed = true;
        }
        GameSessionRecorder.EnsureStarted(MainWindow.Guardian);
        // Seeds the poll's last-seen state, so the first tick reacts only to a real change and not
        // to the initial value.
        _lastRunInProgress = RunInProgress();
        UpdateActionState();
        HideUndoStatus();
        _runPoll.Start();
        // The first load does not force a receipt rebuild. Gather still rebuilds when the receipt
        // is missing, stale, or disagrees with the module states.
        await ReloadAsync(false);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => StopLive();

    /// <summary>
    /// Unloaded and Cleanup share StopLive. Stopping an already stopped timer does nothing and the
    /// _subscribed flag prevents a double unsubscribe, so calling both is harmless.
    /// </summary>
    public void Cleanup() => StopLive();

    private void StopLive()
    {
        _runPoll.Stop();
        if (_subscribed)
        {
            PendingFindings.Changed -= OnFindingsChanged;
            _subscribed = false;
        }
    }

    /// <summary>
    /// May be raised on a non-UI thread, so the reload is posted to this view's dispatcher. Any
    /// exception from posting it is swallowed.
    /// </summary>
    private void OnFindingsChanged()
    {
        try
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                // Rechecked inside the posted action because the page may have been unloaded
                // before the dispatcher ran it.
                if (!IsLoaded)
                    return;
                await ReloadAsync(false);
            }));
        }
        catch { }
    }

    /// <summary>
    /// An exception while reading the flag is treated as "not running", which leaves the actions
    /// enabled.
    /// </summary>
    private static bool RunInProgress()
    {
        try { return MainWindow.RegOpt.RunInProgress; }
        catch { return false; }
    }

    /// <summary>
    /// Acts only on edges of the run flag. A start just disables actions. A finish also reloads
    /// with a receipt rebuild, because the run may have changed module states. Ticks are skipped
    /// while _busy, since the view's own undo or rollback holds the gate then.
    /// </summary>
    private async void RunPoll_Tick(object? sender, EventArgs e)
    {
        if (!IsLoaded || _busy)
            return;
        bool running = RunInProgress();
        if (running == _lastRunInProgress)
            return;
        _lastRunInProgress = running;
        UpdateActionState();
        if (!running)
            await ReloadAsync(true);
    }

    /// <summary>
    /// Button text priority is this view's own work, then an external run, then idle.
    /// </summary>
    private void UpdateActionState()
    {
        bool running = RunInProgress();
        ActionsEnabled = !running && !_busy;
        BtnRollback.IsEnabled = ActionsEnabled;
        RollbackText.Text = _busy ? "Working…" : running ? "Optimization running…" : "Roll back all changes";
    }

    /// <summary>
    /// Modules 1 and 2 are one-way whatever is on disk. Otherwise a verified record means
    /// UndoReady, a record that fails verification means CannotVerify, and no record means
    /// NotApplied. Gather passes verified only when a file exists, so NotApplied never comes with
    /// verified true.
    /// </summary>
    internal static ManifestState Classify(int module, bool hasFile, bool verified)
    {
        if (module is 1 or 2)
            return ManifestState.OneWay;
        if (verified)
            return ManifestState.UndoReady;
        return hasFile ? ManifestState.CannotVerify : ManifestState.NotApplied;
    }

    /// <summary>
    /// Coalesces overlapping requests. If two calls arrive during a load, one with rebuild true,
    /// exactly one follow-up runs afterwards with rebuild true. A failed Gather leaves the previous
    /// _data and display untouched.
    /// </summary>
    private async Task ReloadAsync(bool rebuildReceipt)
    {
        if (_loading)
        {
            _reloadQueued = true;
            _rebuildQueued |= rebuildReceipt;
            return;
        }
        _loading = true;
        HistoryData? data;
        try
        {
            // Gather runs on the thread pool, so it reads only services and files and never
            // touches UI elements.
            data = await Task.Run(() => Gather(rebuildReceipt));
        }
        catch
        {
            data = null;
        }
        finally
        {
            _loading = false;
        }

        if (data != null)
        {
            _data = data;
            if (IsLoaded)
                Render(data);
        }
        // If the page is unloaded by now, the queued flags stay set and are replayed after the
        // next reload completes.
        if (_reloadQueued && IsLoaded)
        {
            bool rebuild = _rebuildQueued;
            _reloadQueued = false;
            _rebuildQueued = false;
            await ReloadAsync(rebuild);
        }
    }

    /// <summary>
    /// Builds one snapshot. Module states come first, because the receipt check and the timeline
    /// both read States and FirstCaptured.
    /// </summary>
    private static async Task<HistoryData> Gather(bool rebuildReceipt)
    {
        var d = new HistoryData();
        var opt = MainWindow.RegOpt;
        foreach (int n in AllModules)
        {
            bool hasFile = false;
            bool verified = false;
            // A module whose backup cannot be read ends with hasFile false and is classified
            // NotApplied (or OneWay for 1 and 2).
            try
            {
                hasFile = opt.HasBackup(n);
                verified = hasFile && opt.HasValidBackup(n);
            }
            catch { }
            d.States[n] = Classify(n, hasFile, verified);
            if (hasFile)
            {
                try { d.FirstCaptured[n] = ParseStamp(opt.GetBackupTimestamp(n)); }
                catch { }
            }
        }

        Receipt? receipt = OptimizationReceipt.Latest;
        var onRecord = RecordModules.ToHashSet();
        // Compares the record modules the receipt says were applied (sorted) with the record
        // modules that now hold a rollback record, in AllModules' ascending order. For example, a
        // receipt listing 3 and 5 while states show 3, 5 and 7 on record counts as moved and
        // forces a rebuild.
        bool modulesMoved = receipt != null && !receipt.AppliedModules
            .Where(onRecord.Contains)
            .OrderBy(m => m)
            .SequenceEqual(RecordModules.Where(n => d.States[n] is ManifestState.UndoReady or ManifestState.CannotVerify));
        bool fromEarlierDay = receipt != null
            && ParseStamp(receipt.GeneratedAt) is DateTime generated
            && generated.Date < DateTime.Today;

        // A rebuild happens for a missing receipt (only the first time in the process), a module
        // mismatch, a receipt from an earlier day, or an explicit request. If building throws, the
        // last stored receipt is used instead.
        if ((receipt == null && !_receiptBuiltHere) || modulesMoved || fromEarlierDay || rebuildReceipt)
        {
            _receiptBuiltHere = true;
            try
            {
                BenchmarkResult latest = new BenchmarkService().LoadLatestResult();
                receipt = new OptimizationReceipt().Build(latest, false, false);
            }
            catch
            {
                receipt = OptimizationReceipt.Latest;
            }
        }
        d.Receipt = receipt;

        // Each optional section is read in its own try, so one failing service leaves that flag
        // false without losing the rest of the snapshot.
        try
        {
            d.PrivacyApplied = MainWindow.PrivacySvc.BuildSettings().Any(s => s.Applied);
        }
        catch { }
        try
        {
            var options = await MainWindow.Defender.BuildHardeningOptionsAsync(false);
            d.DefenderCaptured = NamesDefender(options, MainWindow.Defender.HardeningCaptureOnDisk);
        }
        catch { }

        d.RestoreAttempt = SystemRestoreHelper.LastAttemptLocal;
        d.RestoreOk = SystemRestoreHelper.LastAttemptSucceeded;
        // A failure while building the timeline leaves it empty instead of discarding the module
        // and receipt data already gathered.
        try
        {
            d.Timeline.AddRange(BuildTimeline(d));
        }
        catch { }
        return d;
    }

    internal static DateTime? ParseStamp(string s) => LocalStamp.Read(s, "yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// RoundtripKind keeps the kind the text carries. A stamp marked UTC (for example one ending in
    /// Z) is converted to local time, while local or unmarked stamps are returned unchanged;
    /// unparseable text gives null.
    /// </summary>
    private static DateTime? ParseUtc(string s)
    {
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            return null;
        return parsed.Kind == DateTimeKind.Utc ? parsed.ToLocalTime() : parsed;
    }

    /// <summary>
    /// Freezing makes the geometry read-only, so one instance can be shared by every timeline item
    /// that uses the same icon.
    /// </summary>
    private static Geometry G(string s)
    {
        var geometry = Geometry.Parse(s);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// The saved copy of the live session is dropped by Id so that the session is not listed twice.
    /// The live session is added back only if GameSessionRecorder.Keep accepts it. The newest 12 by
    /// start time become rows, and a session's ChangedAnything decides whether it counts as a
    /// change.
    /// </summary>
    internal static IEnumerable<TimelineEvent> SessionRows(IEnumerable<GameSessionRecord> saved,
        GameSessionRecord? current, DateTime nowUtc, string runId)
    {
        var sessions = saved.Where(r => current == null || r.Id != current.Id).ToList();
        if (current != null && GameSessionRecorder.Keep(current))
            sessions.Add(current);
        return sessions
            .OrderByDescending(r => r.StartUtc)
            .Take(MaxSessionRows)
            .Select(r => new TimelineEvent(r.StartUtc.ToLocalTime(), r.ChangedAnything, IconGamepad, Tone.Neutral,
                (!r.EndUtc.HasValue && !GameSessionText.EndedWithBrutal(r, runId) ? "Game session (now) · " : "Game session · ")
                    + GameSessionText.Heading(r),
                GameSessionText.Summary(r, nowUtc, runId),
                Tip: GameSessionText.Detail(r, nowUtc, runId)));
    }

    internal static TimelineEvent? SessionStoreRow(GameSessionStore.LoadState state, DateTime nowLocal)
    {
        // Absent and Loaded are normal states. Any other load state gets one warning row stamped at
        // the current time, so a store that could not be read is not silently shown as "no
        // sessions".
        if (state is GameSessionStore.LoadState.Absent or GameSessionStore.LoadState.Loaded)
            return null;
        return new TimelineEvent(nowLocal, false, IconGamepad, Tone.Warn, "Saved game sessions couldn't be read",
            GameSessionText.EmptyState(state).Item2);
    }

    /// <summary>
    /// Walks the ledger from its last entry backwards, taking at most MaxBoostRows rows. Only the
    /// newest row gets a read-back status, because that check lists the optimizer's records.
    /// </summary>
    private static IEnumerable<TimelineEvent> ReadBoostLedger()
    {
        var events = new List<TimelineEvent>();
        var rows = BoostRunLedger.Read();
        for (int i = rows.Count - 1, shown = 0; i >= 0 && shown < MaxBoostRows; i--, shown++)
        {
            var row = rows[i];
            string? status = null;
            if (shown == 0)
                status = BoostRunLedger.Status(row,
                    BoostRunLedger.ReadBackFor(row, BoostRunLedger.ListRecords(MainWindow.RegOpt)));
            // A failed run puts its failure reason in front of its chips. Distinct drops the
            // reason if it is already a chip. Session chips are then left out of the tooltip, and
            // an empty tooltip becomes null.
            IEnumerable<string> chips = !row.Success && row.FailureReason.Length != 0
                ? row.Chips.Prepend(row.FailureReason).Distinct()
                : row.Chips;
            string tip = string.Join(" · ", chips.Where(c => !ExtremeOptimizer.IsSessionChip(c)));
            events.Add(new TimelineEvent(row.Utc.ToLocalTime(), true, IconBolt, row.Success ? Tone.Neutral : Tone.Warn,
                "Boost · " + BoostRunLedger.ModeWord(row.Mode), BoostRunLedger.TimelineDetail(row, status),
                Tip: tip.Length > 0 ? tip : null));
        }
        return events;
    }

    /// <summary>
    /// Each source is read inside its own try, so one broken ledger does not hide the others. The
    /// order of adding matters only for ties, because TimelineItems sorts by time with a stable
    /// sort.
    /// </summary>
    private static IEnumerable<TimelineEvent> BuildTimeline(HistoryData d)
    {
        var events = new List<TimelineEvent>();

        try
        {
            var updates = MainWindow.AppUpdateSvc;
            // The app list is copied once before filtering, so the counts and the first name below
            // all come from the same set.
            var outstanding = updates.Apps.ToList().Where(AppUpdateService.IsOutstanding).ToList();
            // The row appears only when something is outstanding and a scan time exists. It is
            // stamped at the scan time and is not a change, so it shows under the checks filter.
            if (outstanding.Count > 0 && updates.LastScanTime is DateTime scanned)
            {
                int failed = outstanding.Count(a => a.State == AppUpdateState.Failed);
                // With auto-update turned off, no app is counted as auto-installing, so the detail
                // never promises an idle install.
                int auto = AppUpdateSettings.AutoUpdateEnabled
                    ? outstanding.Count(a => a.HasUpdate && AppUpdateService.IsAutoUpdateEligible(a, out _))
                    : 0;
                var (title, detail) = OutstandingUpdatesRow(outstanding.Count, failed, auto, outstanding[0].Name);
                events.Add(new TimelineEvent(scanned, false, IconDownload, Tone.Warn, title, detail,
                    false, "Review", "NavUpdates"));
            }
        }
        catch { }

        try
        {
            events.AddRange(ReadBoostLedger());
        }
        catch { }

        try
        {
            var (saved, state) = GameSessionRecorder.Store.Read();
            events.AddRange(SessionRows(saved, GameSessionRecorder.Current, DateTime.UtcNow, GameSessionRecorder.RunId));
            var storeRow = SessionStoreRow(state, DateTime.Now);
            if (storeRow is not null)
                events.Add(storeRow);
        }
        catch { }

        // One row per calendar day of first capture, stamped at that day's earliest capture, with
        // the module names in the tooltip. For example, two modules captured at 09:10 and 09:40 on
        // one day give one row "2 modules first applied" at 09:10.
        foreach (var day in RecordModules
            .Where(n => (d.States[n] is ManifestState.UndoReady or ManifestState.CannotVerify) && d.FirstCaptured[n].HasValue)
            .GroupBy(n => d.FirstCaptured[n]!.Value.Date))
        {
            DateTime first = day.Min(n => d.FirstCaptured[n]!.Value);
            int count = day.Count();
            events.Add(new TimelineEvent(first, true, IconSliders, Tone.Neutral,
                count == 1 ? "1 module first applied" : $"{count} modules first applied", "",
                Tip: string.Join(" · ", day.Select(OptimizeView.ModuleDisplayName))));
        }

        try
        {
            // Takes the last MaxJunkRows ledger entries, newest first. Entries whose timestamp
            // does not parse are skipped but still use up one of those places.
            foreach (var entry in MainWindow.JunkSvc.ReadLedger().AsEnumerable().Reverse().Take(MaxJunkRows))
            {
                if (ParseUtc(entry.TimestampUtc) is not DateTime when)
                    continue;
                string trigger = entry.Trigger ?? "";
                bool cancelled = trigger.EndsWith(":cancelled", StringComparison.OrdinalIgnoreCase);
                events.Add(new TimelineEvent(when, true, IconTrash, Tone.Neutral,
                    cancelled ? "Clean cancelled" : "Junk cleaned",
                    JunkCleanDetail(trigger, entry.CleanedBytes, entry.VerifiedBytes),
                    Tip: JunkTip(trigger, entry.Categories)));
            }
        }
        catch { }

        try
        {
            // The latest junk measurement becomes a single check row. If it is actionable it gets
            // a warning tone and a Review link to the junk page; otherwise it gets a good tone.
            PendingFindings.Finding junk = PendingFindings.Junk;
            if (junk.LastCheckedUtc is DateTime checkedAt)
            {
                DateTime when = checkedAt.Kind == DateTimeKind.Utc ? checkedAt.ToLocalTime() : checkedAt;
                events.Add(junk.Actionable
                    ? new TimelineEvent(when, false, IconTrash, Tone.Warn, "Junk measured",
                        FormatBytes(junk.Bytes) + " to reclaim", false, "Review", "NavJunk")
                    : new TimelineEvent(when, false, IconTrash, Tone.Good, "Junk measured",
                        FormatBytes(junk.Bytes) + " · nothing worth clearing"));
            }
        }
        catch { }

        try
        {
            // The auto-update ledger is passed newest first, so AutoUpdateTimeline can fold
            // repeats of the same result into the newer row.
            foreach (var row in AutoUpdateTimeline(
                MainWindow.AppUpdateSvc.ReadAutoUpdateLedger().AsEnumerable().Reverse(), MaxUpdateRows))
            {
                events.Add(new TimelineEvent(row.When, true, IconDownload, row.Tone, row.Title, row.Detail, Tip: row.Tip));
            }
        }
        catch { }

        // These three readers catch their own failures and return an empty result or null, so they
        // need no try here.
        events.AddRange(ReadDriverLedger());
        var baseline = BaselineRow();
        if (baseline != null)
            events.Add(baseline);
        events.AddRange(ReadReceiptRows());
        return events;
    }

    /// <summary>
    /// A single outstanding app is named. For example, 1 outstanding with 1 failed gives
    /// "&lt;name&gt; update failed". Several apps are counted: 3 outstanding with 1 failed and 2
    /// auto gives "3 app updates outstanding" with "1 failed · 2 auto-install when idle".
    /// </summary>
    internal static (string Title, string Detail) OutstandingUpdatesRow(int outstanding, int failed, int auto, string firstName)
    {
        if (outstanding == 1)
        {
            if (failed == 1)
                return (firstName + " update failed", "Still on the old version");
            return (firstName + " update waiting", auto > 0 ? "Auto-installs when idle" : "Update available");
        }
        string title = failed == 0 ? $"{outstanding} app updates waiting" : $"{outstanding} app updates outstanding";
        string detail = failed > 0
            ? $"{failed} failed" + (auto > 0 ? $" · {auto} auto-install when idle" : "")
            : auto > 0 ? $"{auto} auto-install when idle" : "Update available";
        return (title, detail);
    }

    /// <summary>
    /// When more was removed than was verified freed, both numbers are shown. For example, cleaned
    /// 5 MB and verified 2 MB gives "5 MB removed · 2 MB freed". Otherwise only the verified amount
    /// is shown; a negative verified value is shown as 0.
    /// </summary>
    internal static string JunkCleanDetail(string trigger, long cleaned, long verified)
    {
        if (cleaned <= 0 && verified <= 0)
            return "nothing removed";
        if (cleaned > verified)
            return FormatBytes(cleaned) + " removed · " + FormatBytes(Math.Max(0L, verified)) + " freed";
        return FormatBytes(verified) + " freed · deleted for good";
    }

    /// <summary>
    /// The source is the text before the first colon, compared case-insensitively. For example,
    /// "auto:cancelled" gives "Guardian auto-clean". An unknown or empty prefix is credited to
    /// "You".
    /// </summary>
    private static string JunkTip(string trigger, string[]? categories)
    {
        string who = trigger.Split(':')[0].ToLowerInvariant() switch
        {
            "auto" => "Guardian auto-clean",
            "boost" => "Boost",
            "health" => "Tune-up",
            _ => "You"
        };
        if (categories == null || categories.Length <= 0)
            return who;
        return who + " · " + string.Join(", ", categories);
    }

    /// <summary>
    /// Outcomes not listed here return null, and AutoUpdateTimeline skips those results entirely.
    /// </summary>
    internal static (string Title, string Detail, Tone Tone)? AutoUpdateRow(AutoUpdateResult r, string trigger)
    {
        string who = AppUpdateService.IsManualTrigger(trigger) ? "You · "
            : trigger.Contains("guardian", StringComparison.OrdinalIgnoreCase) ? "Guardian · " : "";
        return r.Outcome switch
        {
            AutoUpdateOutcome.Installed => (r.Name + " updated", who + "version verified", Tone.Neutral),
            AutoUpdateOutcome.InstalledNeedsRestart => (r.Name + " updated", who + "restart needed", Tone.Neutral),
            AutoUpdateOutcome.Unverified => (r.Name + " update", who + "not confirmed", Tone.Warn),
            AutoUpdateOutcome.Failed => (r.Name + " update", who + FailedDetail(r.ExitCode), Tone.Warn),
            AutoUpdateOutcome.ReportedByWinget => (r.Name + " updated", who + "winget reported it installed", Tone.Neutral),
            AutoUpdateOutcome.AlreadyUpdated => (r.Name + " update", who + "already updated · " + r.ToVersion, Tone.Neutral),
            _ => null
        };
    }

    /// <summary>
    /// The order of checks matters. A code classified as NotUpdatableHere reads as "declined" even
    /// if it is -1; -1 otherwise means winget did not finish; any other non-zero code is quoted; 0
    /// gives a plain "failed".
    /// </summary>
    private static string FailedDetail(int exitCode)
    {
        WingetExit exit = AppUpdateService.ClassifyWingetExit(exitCode);
        if (exit.Kind == WingetExitKind.NotUpdatableHere)
            return "declined (" + exit.CodeText + ")";
        if (exitCode == -1)
            return "failed (winget did not finish)";
        if (exitCode != 0)
            return "failed (winget " + exit.CodeText + ")";
        return "failed";
    }

    /// <summary>
    /// Folds a result that repeats the entry just before it (same id or name, from and to versions,
    /// and detail) into one row. The newest time is kept and the oldest is moved back on each fold.
    /// For example, the same failure in three consecutive runs gives "... · 3 times since &lt;MMM
    /// d&gt;". Only neighbouring repeats fold.
    /// </summary>
    internal static List<UpdateTimelineRow> AutoUpdateTimeline(IEnumerable<AutoUpdateRun> runsNewestFirst, int max)
    {
        var rows = new List<(DateTime Newest, DateTime Oldest, int Times, string Key, string Title, string Detail, Tone Tone, string? Tip)>();
        foreach (var run in runsNewestFirst)
        {
            // The finish time is preferred and the start time is the fallback; a run with neither
            // parseable is skipped.
            if ((ParseUtc(run.FinishedUtc) ?? ParseUtc(run.StartedUtc)) is not DateTime when)
                continue;
            foreach (var result in run.Results ?? new List<AutoUpdateResult>())
            {
                if (AutoUpdateRow(result, run.Trigger) is not { } line)
                    continue;
                // The Id is preferred over the display name, lower-cased, so the same app recorded
                // with differing case still folds.
                string key = $"{(string.IsNullOrEmpty(result.Id) ? result.Name : result.Id).ToLowerInvariant()}|{result.FromVersion}|{result.ToVersion}|{line.Detail}";
                if (rows.Count > 0 && rows[^1].Key == key)
                {
                    var last = rows[^1];
                    last.Oldest = when;
                    last.Times++;
                    rows[^1] = last;
                    continue;
                }
                // At the cap, folds into the last row still happen, but the first new distinct row
                // ends the walk.
                if (rows.Count >= max)
                    return ToUpdateRows();
                string? tip = result.Outcome == AutoUpdateOutcome.Failed && result.ExitCode != 0
                    ? AppUpdateService.DescribeExit(AppUpdateService.ClassifyWingetExit(result.ExitCode))
                    : null;
                rows.Add((when, when, 1, key, line.Title, line.Detail, line.Tone, tip));
            }
        }
        return ToUpdateRows();

        // The "since" date uses the current culture, unlike the invariant time labels elsewhere on
        // this page.
        List<UpdateTimelineRow> ToUpdateRows() => rows
            .Select(x => new UpdateTimelineRow(x.Newest, x.Title,
                x.Times > 1
                    ? $"{x.Detail} · {x.Times} times since {x.Oldest.ToString("MMM d", CultureInfo.CurrentCulture)}"
                    : x.Detail,
                x.Tone, x.Tip))
            .ToList();
    }

    /// <summary>
    /// Reads the driver auto-update ledger, a JSON array of objects, from the per-user
    /// LocalApplicationData folder. The newest MaxUpdateRows entries are kept; non-string fields
    /// read as "", and entries with an unknown outcome are dropped but still use up one of those
    /// places. On any exception, the rows collected so far are returned.
    /// </summary>
    private static IEnumerable<TimelineEvent> ReadDriverLedger()
    {
        var events = new List<TimelineEvent>();
        try
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BRUTAL", "drivers", "driver_auto_update_ledger.json");
            if (!File.Exists(path))
                return events;
            string json = File.ReadAllText(path);
            SecurityHelper.ValidateJsonSize(json, 1048576);
            var entries = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(json)
                ?? new List<Dictionary<string, JsonElement>>();
            foreach (var entry in entries.AsEnumerable().Reverse().Take(MaxUpdateRows))
            {
                string Str(string key) =>
                    entry.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? ""
                        : "";

                if (ParseUtc(Str("utc")) is not DateTime when)
                    continue;
                string device = Str("device");
                (string Title, string Detail, Tone Tone)? row = Str("outcome") switch
                {
                    "installed" => ("Driver updated", "version verified", Tone.Neutral),
                    "unverified" => ("Driver update", "not confirmed", Tone.Warn),
                    "failed" => ("Driver update", "failed", Tone.Warn),
                    _ => null
                };
                if (row is { } r)
                    events.Add(new TimelineEvent(when, true, IconDownload, r.Tone, r.Title, "Guardian · " + r.Detail,
                        Tip: device.Length > 0 ? device : null));
            }
        }
        catch { }
        return events;
    }

    /// <summary>
    /// The log is opened with ReadWrite and Delete sharing, so it can be read while another process
    /// has it open for writing or deletion. A missing file or any read error gives no row.
    /// </summary>
    private static TimelineEvent? BaselineRow()
    {
        try
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BRUTAL", "guardian_log.txt");
            if (!File.Exists(path))
                return null;
            string log;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                log = reader.ReadToEnd();
            }
            return BaselineRow(log);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Scans from the last line back, so the newest baseline result wins. The \r is trimmed so that
    /// CRLF logs still match the exact tag comparison.
    /// </summary>
    internal static TimelineEvent? BaselineRow(string log)
    {
        foreach (string line in log.Split('\n').Reverse())
        {
            if (ParseBaselineLogLine(line.TrimEnd('\r')) is { } parsed)
                return BaselineEvent(parsed.When, parsed.Alerts);
        }
        return null;
    }

    /// <summary>
    /// Expects "[stamp] &lt;tag&gt;&lt;outcome&gt;" with at least 22 characters. "no new items..."
    /// gives 0 alerts, and "&lt;digits&gt; NEW ..." gives that count; NumberStyles.None rejects
    /// signs and spaces. Any other outcome gives null. A stamp that does not parse still returns,
    /// with a null When.
    /// </summary>
    internal static (DateTime? When, int Alerts)? ParseBaselineLogLine(string line)
    {
        if (line.Length < 22 || line[0] != '[')
            return null;
        int close = line.IndexOf(']');
        if (close < 0)
            return null;
        string stamp = line.Substring(1, close - 1);
        string rest = line.Substring(close + 1).TrimStart(' ');
        if (!rest.StartsWith(BaselineOutcomeTag, StringComparison.Ordinal))
            return null;
        string outcome = rest.Substring(BaselineOutcomeTag.Length).Trim();
        int? alerts = null;
        if (outcome.StartsWith("no new items", StringComparison.Ordinal))
        {
            alerts = 0;
        }
        else
        {
            string[] words = outcome.Split(' ');
            if (words.Length > 1
                && int.TryParse(words[0], NumberStyles.None, CultureInfo.InvariantCulture, out int count)
                && string.Equals(words[1], "NEW", StringComparison.Ordinal))
                alerts = count;
        }
        if (alerts is not int found)
            return null;
        return (ParseStamp(stamp), found);
    }

    /// <summary>
    /// A missing time becomes DateTime.MinValue marked Undated, so TimelineItems places the row
    /// under DATE UNKNOWN instead of sorting it as the oldest event. Alerts add a Review link to
    /// the threat page.
    /// </summary>
    private static TimelineEvent BaselineEvent(DateTime? when, int alerts)
    {
        if (alerts <= 0)
            return new TimelineEvent(when ?? DateTime.MinValue, false, IconShield, Tone.Good,
                "Nothing suspicious added", "Persistence baseline", true, Undated: !when.HasValue);
        return new TimelineEvent(when ?? DateTime.MinValue, false, IconShield, Tone.Warn,
            alerts == 1 ? "1 new startup item" : $"{alerts} new startup items", "Persistence baseline", true,
            "Review", "NavThreat", Undated: !when.HasValue);
    }

    private static IEnumerable<TimelineEvent> ReadReceiptRows() =>
        ReadReceiptRows(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRUTAL", "receipts"));

    /// <summary>
    /// Each receipt file's headline is the line just after a "VERDICT" line within its first 8
    /// lines. The list returned by LocalStamp.Dated is reversed before the walk. Empty verdicts are
    /// skipped, and so is a verdict equal to the previous one kept, so runs of identical verdicts
    /// collapse to one row.
    /// </summary>
    internal static IEnumerable<TimelineEvent> ReadReceiptRows(string dir)
    {
        var events = new List<TimelineEvent>();
        try
        {
            if (!Directory.Exists(dir))
                return events;
            string? previous = null;
            var receipts = LocalStamp.Dated(Directory.GetFiles(dir, "receipt_*.txt"), "receipt_");
            receipts.Reverse();
            foreach (var (path, when) in receipts)
            {
                string? headline = null;
                var head = File.ReadLines(path).Take(8).ToList();
                int at = head.FindIndex(l => l.Trim() == "VERDICT");
                if (at >= 0 && at + 1 < head.Count)
                    headline = head[at + 1].Trim();
                var (text, tone) = ReceiptVerdictShort(headline);
                if (text.Length == 0 || text == previous)
                    continue;
                previous = text;
                events.Add(new TimelineEvent(when, false, IconReceipt, tone, "Receipt saved", text,
                    Tip: Path.GetFileName(path)));
            }
        }
        catch { }
        // Keeps only the last MaxReceiptRows events of the walk; fewer than three are all kept.
        return events.Skip(Math.Max(0, events.Count - MaxReceiptRows));
    }

    /// <summary>
    /// Maps known headline openings (ordinal prefix match) to a short text and tone. Unknown or
    /// missing headlines return empty text, which ReadReceiptRows skips.
    /// </summary>
    internal static (string Text, Tone Tone) ReceiptVerdictShort(string? headline)
    {
        if (string.IsNullOrEmpty(headline))
            return ("", Tone.Neutral);
        if (headline.StartsWith("Every change we can read back", StringComparison.Ordinal))
            return ("Every read-back still in place", Tone.Good);
        if (headline.StartsWith("Some of what we changed", StringComparison.Ordinal))
            return ("Some changes no longer in place", Tone.Warn);
        if (headline.StartsWith("A measured number moved", StringComparison.Ordinal))
            return ("A measured number moved the wrong way", Tone.Warn);
        if (headline.StartsWith("Nothing to verify", StringComparison.Ordinal))
            return ("Nothing to verify yet", Tone.Neutral);
        return ("", Tone.Neutral);
    }

    /// <summary>
    /// From 100 MiB upward the value is shown in GB, with two decimals below 10 GB and one above.
    /// For example, 150 MiB is 157,286,400 bytes, about 0.146 GiB, and shows as "0.15 GB". MB and
    /// KB are rounded to whole numbers, and anything under 1 KiB is shown in bytes.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes >= 100L * 1024 * 1024)
        {
            double gb = bytes / (1024d * 1024 * 1024);
            return (gb >= 10
                ? gb.ToString("0.#", CultureInfo.InvariantCulture)
                : gb.ToString("0.##", CultureInfo.InvariantCulture)) + " GB";
        }
        if (bytes >= 1024L * 1024)
            return (bytes / (1024d * 1024)).ToString("0", CultureInfo.InvariantCulture) + " MB";
        if (bytes >= 1024L)
            return (bytes / 1024d).ToString("0", CultureInfo.InvariantCulture) + " KB";
        return bytes.ToString(CultureInfo.InvariantCulture) + " B";
    }

    /// <summary>
    /// RenderRollback refreshes the action state. The applied panel reads the host heights for its
    /// layout, and SyncGutters goes last, after every list has its items. List_ScrollChanged syncs
    /// the gutters again once layout changes the scroll extents.
    /// </summary>
    private void Render(HistoryData d)
    {
        RenderRestorePoint(d);
        RenderApplied(d);
        RenderReceipt(d.Receipt);
        RenderRollback(d);
        RenderTimeline();
        RenderAppliedModules(d);
        SyncGutters();
    }

    /// <summary>
    /// Shown only when an attempt was recorded and reported failure. An unknown result (null) keeps
    /// the chip hidden.
    /// </summary>
    private void RenderRestorePoint(HistoryData d)
    {
        bool failed = d.RestoreOk == false && d.RestoreAttempt.HasValue;
        RestorePointChip.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        if (failed)
            RestorePointText.Text = "No restore point · " + TimeLabel(d.RestoreAttempt!.Value);
    }

    /// <summary>
    /// One segment per module in ascending module order, in a grid with one column per module. The
    /// fill shows the state: success for Undo ready, attention for can't verify, muted for not
    /// applied, and a hollow outline for one-way.
    /// </summary>
    private void RenderApplied(HistoryData d)
    {
        AppliedTotal.Text = $"{AllModules.Length} modules";
        UndoCount.Text = d.UndoReadyCount.ToString(CultureInfo.InvariantCulture);
        SegmentGrid.Children.Clear();
        SegmentGrid.Columns = AllModules.Length;
        foreach (int n in AllModules)
        {
            var state = d.States[n];
            var segment = new Border
            {
                Margin = new Thickness(2, 0, 2, 0),
                CornerRadius = new CornerRadius(3),
                SnapsToDevicePixels = true
            };
            switch (state)
            {
                case ManifestState.OneWay:
                    segment.BorderThickness = new Thickness(1);
                    segment.SetResourceReference(Border.BorderBrushProperty, "TextMutedBrush");
                    break;
                case ManifestState.UndoReady:
                    segment.SetResourceReference(Border.BackgroundProperty, "SuccessBrush");
                    break;
                case ManifestState.CannotVerify:
                    segment.SetResourceReference(Border.BackgroundProperty, "AttentionBrush");
                    break;
                default:
                    segment.SetResourceReference(Border.BackgroundProperty, "TextMutedBrush");
                    break;
            }
            segment.ToolTip = OptimizeView.ModuleDisplayName(n) + " · " + StateLabel(state);
            SegmentGrid.Children.Add(segment);
        }
        AutomationProperties.SetName(SegmentGrid,
            $"{AllModules.Length} modules: {d.UndoReadyCount} with Undo, {d.OneWayCount} one-way with no tracked state, {d.NotAppliedCount} not applied"
            + (d.CannotVerifyCount > 0 ? $", {d.CannotVerifyCount} can't verify" : ""));

        AppliedLegend.Children.Clear();
        // Undo-ready modules have no legend entry because their count is shown in UndoCount. The
        // can't-verify entry appears only when there is at least one.
        AppliedLegend.Children.Add(LegendItem(true, null, true, $"{d.OneWayCount} one-way"));
        AppliedLegend.Children.Add(LegendItem(false, "TextMutedBrush", true, $"{d.NotAppliedCount} not applied"));
        if (d.CannotVerifyCount > 0)
            AppliedLegend.Children.Add(LegendItem(false, "AttentionBrush", true, $"{d.CannotVerifyCount} can't verify",
                "A rollback record exists but will not verify, so it cannot be undone from here"));
    }

    private static string StateLabel(ManifestState s) => s switch
    {
        ManifestState.OneWay => "one-way, no tracked state",
        ManifestState.UndoReady => "Undo ready",
        ManifestState.CannotVerify => "record can't be verified",
        _ => "not applied"
    };

    /// <summary>
    /// A hollow swatch takes priority over fillKey. Square swatches have 2 px corners; the others
    /// have 4 px corners, which on an 8 px swatch makes a circle. The transparent background lets
    /// the whole item hit-test, so its tooltip shows anywhere on it.
    /// </summary>
    private FrameworkElement LegendItem(bool hollow, string? fillKey, bool square, string text, string? tip = null)
    {
        var swatch = new Border
        {
            Width = 8,
            Height = 8,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(square ? 2 : 4)
        };
        if (hollow)
        {
            swatch.BorderThickness = new Thickness(1);
            swatch.SetResourceReference(Border.BorderBrushProperty, "TextMutedBrush");
        }
        else if (fillKey != null)
        {
            swatch.SetResourceReference(Border.BackgroundProperty, fillKey);
        }
        var label = new TextBlock
        {
            Text = text,
            Style = (Style)FindResource("DsSmall"),
            VerticalAlignment = VerticalAlignment.Center
        };
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 14, 0),
            ToolTip = tip,
            Background = Brushes.Transparent,
            Children = { swatch, label }
        };
    }

    /// <summary>
    /// Draws a proportional bar: each non-zero count gets a star-width column with a 2 px gap
    /// column between segments, and only the outer ends are rounded. For example, 6 match, 1 drift
    /// and 2 no-spot give columns 6*, 2, 1*, 2, 2*.
    /// </summary>
    private void RenderReceipt(Receipt? r)
    {
        ReceiptBar.Children.Clear();
        ReceiptBar.ColumnDefinitions.Clear();
        ReceiptLegend.Children.Clear();

        if (r == null)
        {
            ReceiptTime.Text = "";
            MatchCount.Text = "—";
            MatchCount.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
            MatchOf.Text = " not read back yet";
            var empty = new Border { CornerRadius = new CornerRadius(4) };
            empty.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
            ReceiptBar.Children.Add(empty);
            return;
        }

        var tally = BenchmarkView.CountReadBacks(r.Checks);
        int noSpot = BenchmarkView.NoSpotCheckModules(r).Count;
        ReceiptTime.Text = "Read back " + BenchmarkView.ShortStamp(r.GeneratedAt);
        // No read-back checks at all shows a dash and "nothing to read back" instead of "0 of 0
        // match".
        if (tally.Of == 0)
        {
            MatchCount.Text = "—";
            MatchCount.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
            MatchOf.Text = " nothing to read back";
        }
        else
        {
            MatchCount.Text = tally.Match.ToString(CultureInfo.InvariantCulture);
            // Any drift turns the count to the warning colour. Otherwise it shows success only
            // when every check matched.
            MatchCount.SetResourceReference(TextElement.ForegroundProperty,
                tally.Drift > 0 ? "WarnTextBrush" : tally.Match == tally.Of ? "SuccessBrush" : "TextBrightBrush");
            MatchOf.Text = $" of {tally.Of} match";
        }

        var parts = new List<(int Count, string Kind)>
        {
            (tally.Match, "match"),
            (tally.Drift, "drift"),
            (tally.Unreadable, "unread"),
            (tally.NotClaimed, "notclaimed"),
            (noSpot, "nospot")
        }.Where(p => p.Count > 0).ToList();

        // If every count is zero, the plain placeholder is shown and the loop below adds nothing.
        if (parts.Count == 0)
        {
            var empty = new Border { CornerRadius = new CornerRadius(4) };
            empty.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
            ReceiptBar.Children.Add(empty);
        }

        for (int i = 0; i < parts.Count; i++)
        {
            if (i > 0)
                ReceiptBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2) });
            ReceiptBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(parts[i].Count, GridUnitType.Star) });
            bool first = i == 0;
            bool last = i == parts.Count - 1;
            var corners = new CornerRadius(first ? 4 : 0, last ? 4 : 0, last ? 4 : 0, first ? 4 : 0);

            FrameworkElement segment;
            switch (parts[i].Kind)
            {
                case "unread":
                    var dashed = new System.Windows.Shapes.Rectangle
                    {
                        StrokeThickness = 1,
                        StrokeDashArray = new DoubleCollection { 2, 2 },
                        RadiusX = 2,
                        RadiusY = 2
                    };
                    dashed.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TextMutedBrush");
                    segment = dashed;
                    break;
                case "nospot":
                    var outline = new Border { BorderThickness = new Thickness(1), CornerRadius = corners };
                    outline.SetResourceReference(Border.BorderBrushProperty, "TextMutedBrush");
                    segment = outline;
                    break;
                default:
                    var fill = new Border { CornerRadius = corners };
                    fill.SetResourceReference(Border.BackgroundProperty, parts[i].Kind switch
                    {
                        "match" => "SuccessBrush",
                        "drift" => "AttentionBrush",
                        _ => "TextMutedBrush"
                    });
                    segment = fill;
                    break;
            }
            // The segment's column is the star column just added, which is always the last one.
            Grid.SetColumn(segment, ReceiptBar.ColumnDefinitions.Count - 1);
            ReceiptBar.Children.Add(segment);
        }

        // The spoken total counts read-back checks plus not-claimed items plus modules with no
        // spot-check.
        AutomationProperties.SetName(ReceiptBar,
            $"{tally.Of + tally.NotClaimed + noSpot} items on record: {tally.Match} read-back checks match, {tally.Drift} changed, {tally.Unreadable} couldn't be read, {tally.NotClaimed} not claimed, {noSpot} modules with no spot-check");

        // There is no legend entry for matches, since that count is shown in MatchCount.
        if (tally.Drift > 0)
            ReceiptLegend.Children.Add(LegendItem(false, "AttentionBrush", false, $"{tally.Drift} changed",
                "Now reads a different value than the one we write"));
        if (tally.Unreadable > 0)
            ReceiptLegend.Children.Add(LegendItem(true, null, false, $"{tally.Unreadable} couldn't read"));
        if (tally.NotClaimed > 0)
            ReceiptLegend.Children.Add(LegendItem(false, "TextMutedBrush", false, $"{tally.NotClaimed} not claimed",
                "Nothing was asked for right now, so there is nothing to match"));
        if (noSpot > 0)
            ReceiptLegend.Children.Add(LegendItem(true, null, false, $"{noSpot} no spot-check",
                string.Join(" · ", BenchmarkView.NoSpotCheckModules(r).Select(OptimizationReceipt.ModuleLabel))));
    }

    /// <summary>
    /// The coverage chips list what a full rollback would touch. Module coverage appears only when
    /// at least one module is Undo ready.
    /// </summary>
    private void RenderRollback(HistoryData d)
    {
        int undoReady = d.UndoReadyCount;
        CoverModules.Visibility = undoReady > 0 ? Visibility.Visible : Visibility.Collapsed;
        CoverModulesText.Text = undoReady == 1 ? "1 module" : $"{undoReady} modules";
        CoverModules.ToolTip = "Each goes back to the values this PC had before BRUTAL changed it";
        CoverPrivacy.Visibility = d.PrivacyApplied ? Visibility.Visible : Visibility.Collapsed;
        CoverDefender.Visibility = d.DefenderCaptured ? Visibility.Visible : Visibility.Collapsed;
        UpdateActionState();
    }

    /// <summary>
    /// Applies the filter, keeps the 40 newest dated events, and keeps every undated one. They are
    /// grouped under TODAY, EARLIER and DATE UNKNOWN, and empty groups are skipped. Only a header
    /// after another group gets the gap above it. shown counts events, not headers, and drives the
    /// empty-state text.
    /// </summary>
    internal static List<TimelineItem> TimelineItems(IEnumerable<TimelineEvent> all, string filter, DateTime today, out int shown)
    {
        var matching = all.Where(e => filter == "all" || (filter == "changes") == e.IsChange).ToList();
        var dated = matching.Where(e => !e.Undated).OrderByDescending(e => e.When).Take(40).ToList();
        var undated = matching.Where(e => e.Undated).ToList();
        var items = new List<TimelineItem>();
        foreach (var (heading, group) in new[]
        {
            ("TODAY", dated.Where(e => e.When.Date == today).ToList()),
            ("EARLIER", dated.Where(e => e.When.Date != today).ToList()),
            (DateUnknownHeading, undated)
        })
        {
            if (group.Count == 0)
                continue;
            items.Add(TimelineItem.Header(heading,
                new Thickness(0, items.Count > 0 ? GroupGapAbove : 0, 0, HeaderGapBelow)));
            items.AddRange(group.Select(e => TimelineItem.From(e, today)));
        }
        shown = dated.Count + undated.Count;
        return items;
    }

    private void RenderTimeline()
    {
        // With no snapshot yet, an empty list still renders, which shows the empty-state text.
        var items = TimelineItems(_data?.Timeline ?? new List<TimelineEvent>(), _filter, DateTime.Today, out int shown);
        TimelineList.ItemsSource = items;
        TimelineEmpty.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
        TimelineEmpty.Text = _filter switch
        {
            "changes" => "No changes recorded yet",
            "checks" => "No checks recorded yet",
            _ => "Nothing recorded yet"
        };
        FitTimeline();
    }

    /// <summary>
    /// Headers are measured as their text height plus their margins, and rows as ListRowHeight, to
    /// match what the list template draws.
    /// </summary>
    private void FitTimeline()
    {
        var items = TimelineList.ItemsSource as List<TimelineItem> ?? new List<TimelineItem>();
        TimelineScroll.Height = ViewportFor(items
            .Select(i => (i.IsHeader ? ListHeaderHeight + i.HeaderMargin.Top + i.HeaderMargin.Bottom : ListRowHeight, i.IsHeader))
            .ToList(), TimelineHost.ActualHeight);
    }

    /// <summary>
    /// The first header has no gap above it: 22 px for the first, 34 px for the others.
    /// </summary>
    internal static double HeaderLine(bool first) =>
        ListHeaderHeight + HeaderGapBelow + (first ? 0 : GroupGapAbove);

    /// <summary>
    /// If everything fits (with 0.5 px tolerance), the full height is used. Otherwise the height
    /// stops at the end of the last whole row that fits, so no row is cut off at the bottom. For
    /// example, with 100 px available and lines of 22 (header), 46 and 46, the result is 68. If not
    /// even one row fits, the full height is used.
    /// </summary>
    internal static double ViewportFor(IReadOnlyList<(double Height, bool IsHeader)> lines, double available)
    {
        available = Math.Max(0, available);
        if (lines.Sum(l => l.Height) <= available + 0.5)
            return available;
        double used = 0;
        double lastRowEnd = 0;
        foreach (var (height, isHeader) in lines)
        {
            if (used + height > available + 0.5)
                break;
            used += height;
            if (!isHeader)
                lastRowEnd = used;
        }
        return lastRowEnd > 0 ? lastRowEnd : available;
    }

    /// <summary>
    /// Shared by both list hosts. The timeline only needs refitting, while the applied panel is
    /// rebuilt because the choice between two columns and the flow layout depends on the height.
    /// </summary>
    private void ListHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!IsLoaded || !e.HeightChanged)
            return;
        if (ReferenceEquals(sender, TimelineHost))
        {
            FitTimeline();
            return;
        }
        if (_data != null)
            RenderAppliedModules(_data);
    }

    private void List_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (!IsLoaded)
            return;
        // A change to the scroll offset alone cannot change whether a scrollbar is showing, so it
        // is ignored.
        if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0 && e.ViewportWidthChange == 0)
            return;
        SyncGutters();
    }

    private void SyncGutters()
    {
        SetRightGutter(TimelineHeader, TimelineScroll);
        SetRightGutter(AppliedHeader, AppliedScroll);
        SetRightGutter(OneWayRow, AppliedScroll);
    }

    /// <summary>
    /// The margin is assigned only when it differs, so that scroll events do not cause needless
    /// re-layout.
    /// </summary>
    private static void SetRightGutter(FrameworkElement el, ScrollViewer sv)
    {
        double right = sv.Visibility == Visibility.Visible && sv.ComputedVerticalScrollBarVisibility == Visibility.Visible
            ? ScrollGutter : 0;
        var margin = el.Margin;
        if (margin.Right != right)
            el.Margin = new Thickness(margin.Left, margin.Top, right, margin.Bottom);
    }

    internal static string TimeLabel(DateTime when) => TimeLabel(when, DateTime.Today);

    /// <summary>
    /// Today's events show the clock time and older events show the month and day, both in the
    /// invariant culture.
    /// </summary>
    internal static string TimeLabel(DateTime when, DateTime today) =>
        when.Date == today
            ? when.ToString("HH:mm", CultureInfo.InvariantCulture)
            : when.ToString("MMM d", CultureInfo.InvariantCulture);

    /// <summary>
    /// Lists record modules that hold a rollback record (Undo ready or can't verify), grouped by
    /// day of first capture, newest day first. The undated group sorts last because its key falls
    /// back to MinValue. Within a group, modules are ordered by capture time (undated last) and
    /// then by number.
    /// </summary>
    private void RenderAppliedModules(HistoryData d)
    {
        var applied = RecordModules
            .Where(n => d.States[n] is ManifestState.UndoReady or ManifestState.CannotVerify)
            .ToList();
        int undoReady = d.UndoReadyCount;
        WithUndoMeta.Text = applied.Count == 0 ? "" : $"{undoReady} with Undo";
        // The "undone" status is hidden once that module shows up again with a record, for example
        // after it is applied again.
        if (_undoneModule > 0 && d.States[_undoneModule] != ManifestState.NotApplied)
            HideUndoStatus();
        AppliedEmpty.Visibility = applied.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AppliedScroll.Visibility = applied.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        var groups = applied
            .GroupBy(n => d.FirstCaptured[n]?.Date)
            .OrderByDescending(g => g.Key ?? DateTime.MinValue)
            .Select(g => (
                Header: GroupHeader(g.Key,
                    g.Where(n => d.FirstCaptured[n].HasValue)
                        .Select(n => d.FirstCaptured[n]!.Value)
                        .DefaultIfEmpty()
                        .Min(),
                    g.Count()),
                Items: g.OrderBy(n => d.FirstCaptured[n] ?? DateTime.MaxValue)
                    .ThenBy(n => n)
                    .Select(n => ModuleRow(n, d.States[n]))
                    .ToList()))
            .ToList();

        // Two balanced columns are tried first and used only if the taller one fits the host
        // height. Otherwise the rows flow in pairs inside a scrolling list sized by ViewportFor.
        var sizes = groups.Select(g => g.Items.Count).ToList();
        double available = AppliedHost.ActualHeight;
        var (left, right) = SplitColumns(sizes);
        bool twoColumns = Math.Max(ColumnHeight(left), ColumnHeight(right)) <= available + 0.5;
        AppliedLeft.Visibility = AppliedRight.Visibility = twoColumns ? Visibility.Visible : Visibility.Collapsed;
        AppliedFlow.Visibility = twoColumns ? Visibility.Collapsed : Visibility.Visible;

        if (twoColumns)
        {
            AppliedLeft.ItemsSource = left.Select(SlotItem).ToList();
            AppliedRight.ItemsSource = right.Select(SlotItem).ToList();
            AppliedFlow.ItemsSource = null;
            AppliedScroll.Height = Math.Max(0, available);
            return;
        }

        var lines = RowMajorLines(sizes);
        AppliedFlow.ItemsSource = lines
            .Select(l => l.Left >= 0
                ? new FlowItem
                {
                    Left = groups[l.Group].Items[l.Left],
                    Right = l.Right < 0 ? null : groups[l.Group].Items[l.Right]
                }
                : new FlowItem { IsHeader = true, Left = HeaderItem(groups[l.Group].Header, l.First) })
            .ToList();
        AppliedLeft.ItemsSource = null;
        AppliedRight.ItemsSource = null;
        AppliedScroll.Height = ViewportFor(lines
            .Select(l => (l.Left < 0 ? HeaderLine(l.First) : ListRowHeight, l.Left < 0))
            .ToList(), available);

        // A column slot with Row -1 is a header. A continued slot shows the group's header with
        // its count replaced by "CONT.".
        AppliedItem SlotItem(ColumnSlot slot) => slot.Row >= 0
            ? groups[slot.Group].Items[slot.Row]
            : HeaderItem(slot.Continued ? ContinuedHeader(groups[slot.Group].Header) : groups[slot.Group].Header, slot.First);
    }

    internal static double ColumnHeight(IEnumerable<ColumnSlot> column) =>
        column.Sum(s => s.Row < 0 ? HeaderLine(s.First) : ListRowHeight);

    /// <summary>
    /// Each group gives one header line and then rows in pairs. For example, sizes [3, 2] give:
    /// header 0 (first), rows 0/1, row 2 alone (Right -1), header 1, rows 0/1.
    /// </summary>
    internal static List<FlowLine> RowMajorLines(IReadOnlyList<int> groupSizes)
    {
        var lines = new List<FlowLine>();
        for (int g = 0; g < groupSizes.Count; g++)
        {
            lines.Add(new FlowLine(g, -1, -1, g == 0));
            for (int row = 0; row < groupSizes[g]; row += 2)
                lines.Add(new FlowLine(g, row, row + 1 < groupSizes[g] ? row + 1 : -1, false));
        }
        return lines;
    }

    private void HideUndoStatus()
    {
        UndoStatus.Visibility = Visibility.Collapsed;
        _undoneModule = 0;
    }

    /// <summary>
    /// First looks for the group boundary that makes the taller column shortest, and keeps whole
    /// groups if that column is at most half+2 rows. For example, [5, 1, 4] splits after the first
    /// group. Otherwise it splits by row count at half: [9, 1] puts 5 rows left and continues group
    /// 0 on the right under a CONT. header.
    /// </summary>
    internal static (List<ColumnSlot> Left, List<ColumnSlot> Right) SplitColumns(IReadOnlyList<int> groupSizes)
    {
        int total = groupSizes.Sum();
        int half = (total + 1) / 2;
        int splitAt = 0;
        int best = int.MaxValue;
        int before = 0;
        // Starts at 1 because a boundary needs at least one group on each side. With a single
        // group splitAt stays 0 and the row split is used.
        for (int g = 1; g < groupSizes.Count; g++)
        {
            before += groupSizes[g - 1];
            int taller = Math.Max(before, total - before);
            if (taller < best)
            {
                best = taller;
                splitAt = g;
            }
        }
        bool wholeGroups = splitAt > 0 && best <= half + 2;

        var left = new List<ColumnSlot>();
        var right = new List<ColumnSlot>();
        int placed = 0;
        for (int g = 0; g < groupSizes.Count; g++)
        {
            var column = (wholeGroups ? g < splitAt : placed < half) ? left : right;
            // First is true only for the first slot in a column, so that slot's header gets no gap
            // above.
            column.Add(new ColumnSlot(g, -1, false, column.Count == 0));
            for (int row = 0; row < groupSizes[g]; row++)
            {
                // In the row split, the left column takes exactly half (rounded up) of all rows
                // and then hands over to the right column in the middle of a group.
                if (!wholeGroups && ReferenceEquals(column, left) && placed >= half)
                {
                    column = right;
                    column.Add(new ColumnSlot(g, -1, true, true));
                }
                column.Add(new ColumnSlot(g, row, false, false));
                placed++;
            }
        }
        return (left, right);
    }

    /// <summary>
    /// Replaces the trailing " · count" with " · CONT.". For example, "SINCE 09:10 TODAY · 9"
    /// becomes "SINCE 09:10 TODAY · CONT.".
    /// </summary>
    internal static string ContinuedHeader(string header)
    {
        int at = header.LastIndexOf(" · ", StringComparison.Ordinal);
        return (at > 0 ? header.Substring(0, at) : header) + " · CONT.";
    }

    private static AppliedItem HeaderItem(string text, bool first) => new()
    {
        IsHeader = true,
        HeaderText = text,
        HeaderMargin = new Thickness(0, first ? 0 : GroupGapAbove, 0, HeaderGapBelow)
    };

    /// <summary>
    /// Today's group shows the clock time of its earliest capture, and older groups show the
    /// upper-case month and day. The count is always the last " · " part, which ContinuedHeader
    /// relies on.
    /// </summary>
    internal static string GroupHeader(DateTime? day, DateTime earliest, int count)
    {
        if (!day.HasValue)
            return $"DATE UNKNOWN · {count}";
        if (day.Value == DateTime.Today)
            return $"SINCE {earliest.ToString("HH:mm", CultureInfo.InvariantCulture)} TODAY · {count}";
        return $"SINCE {day.Value.ToString("MMM d", CultureInfo.InvariantCulture).ToUpperInvariant()} · {count}";
    }

    /// <summary>
    /// Only Undo-ready modules get an Undo button. A can't-verify module carries a warning line,
    /// and module 22 carries a fixed one-way note.
    /// </summary>
    private static AppliedItem ModuleRow(int n, ManifestState state) => new()
    {
        Module = n,
        Name = OptimizeView.ModuleDisplayName(n),
        CanUndo = state == ManifestState.UndoReady,
        Secondary = state == ManifestState.CannotVerify ? "Can't verify · no Undo"
            : n == 22 ? "Cache clean is one-way" : "",
        SecondaryWarn = state == ManifestState.CannotVerify
    };

    private void Filter_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores events raised before the page is loaded and radio buttons without a string Tag.
        if (!IsLoaded || sender is not RadioButton { Tag: string filter })
            return;
        _filter = filter;
        RenderTimeline();
    }

    private void TimelineAction_Click(object sender, RoutedEventArgs e)
    {
        // The destination comes from the button's Tag, taken from the timeline row's ActionNav.
        if (!IsLoaded || sender is not Button { Tag: string nav } || nav.Length == 0)
            return;
        MainWindow.Instance?.NavigateTo(nav);
    }

    private void OpenReceipt_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
            return;
        MainWindow.Instance?.NavigateTo("NavBenchmark");
    }

    private void OpenGuardian_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
            return;
        MainWindow.Instance?.NavigateTo("NavGuardian", "log");
    }

    private void OpenBoost_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
            return;
        MainWindow.Instance?.NavigateTo("NavBoost");
    }

    /// <summary>
    /// Reads the module's change list on a worker thread. A failure shows the same "no verified
    /// record" line as an empty result.
    /// </summary>
    private async void Changes_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || sender is not Button { Tag: int n })
            return;
        string name = OptimizeView.ModuleDisplayName(n);
        List<string> changes;
        try
        {
            changes = await Task.Run(() => MainWindow.RegOpt.GetModuleChanges(n));
        }
        catch
        {
            changes = new List<string>();
        }
        // Rechecked after the await because the page may have been left while the list was being
        // read.
        if (!IsLoaded)
            return;
        if (changes.Count == 0)
            changes.Add("No verified record of this module's changes.");
        BenchmarkView.ShowDetailsDialog(this, "What changed · " + name, changes);
    }

    /// <summary>
    /// The gate is checked twice: once before the dialog, for quick feedback, and again with
    /// TryBeginRun after it, since a run may have started while the dialog was open. Success is
    /// judged by whether the record is gone, not by whether UndoModule threw.
    /// </summary>
    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || sender is not Button { Tag: int n })
            return;
        if (_confirming)
            return;
        RegistryOptimizer opt = MainWindow.RegOpt;
        if (opt.RunInProgress || _busy)
        {
            ShowRunning("Undo");
            return;
        }
        string name = OptimizeView.ModuleDisplayName(n);
        if (MessageBox.Show(RegistryOptimizer.UndoConfirmMessage(name, n), "Undo module",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        if (!opt.TryBeginRun())
        {
            ShowRunning("Undo");
            return;
        }

        _busy = true;
        UpdateActionState();
        HideUndoStatus();
        // A concurrent queue, because OnLog may be raised from the worker thread that runs the
        // undo.
        var lines = new ConcurrentQueue<string>();
        Action<string> capture = lines.Enqueue;
        opt.OnLog += capture;
        bool stillOnRecord;
        try
        {
            try
            {
                await Task.Run(() => { opt.UndoModule(n); });
            }
            catch { }
            finally
            {
                // The handler is removed in finally, so a throwing undo does not leave it attached
                // to the shared optimizer.
                opt.OnLog -= capture;
            }
            try
            {
                stillOnRecord = await Task.Run(() => opt.HasBackup(n));
            }
            catch
            {
                // If the record cannot be checked, the module is assumed to still be on record, so
                // the shortfall dialog is shown instead of a false "undone".
                stillOnRecord = true;
            }
        }
        finally
        {
            // The gate is released and the busy state cleared even if the checks above fail. The
            // poll's last-seen state is reset to match the released gate.
            opt.EndRun();
            _lastRunInProgress = false;
            _busy = false;
        }

        UpdateActionState();
        if (!stillOnRecord)
        {
            UndoStatus.Text = name + " undone";
            UndoStatus.Visibility = Visibility.Visible;
            _undoneModule = n;
        }
        else
        {
            // The shortfall message differs depending on whether any captured log line shows that
            // something was restored.
            bool restoredSome = lines.Any(RegistryOptimizer.UndoRestoredSomething);
            MessageBox.Show(RegistryOptimizer.UndoShortfallMessage(name, lines, restoredSome, null),
                RegistryOptimizer.UndoShortfallTitle(lines, restoredSome, null),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        if (IsLoaded)
            await ReloadAsync(true);
    }

    /// <summary>
    /// _confirming covers both the Defender check and the dialog, so a second click during either
    /// one does nothing.
    /// </summary>
    private async void Rollback_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
            return;
        if (RunInProgress() || _busy)
        {
            ShowRunning("Roll back");
            return;
        }
        if (_confirming)
            return;

        _confirming = true;
        MessageBoxResult answer;
        try
        {
            bool defender;
            try
            {
                defender = await Task.Run(async () => NamesDefender(
                    await MainWindow.Defender.BuildHardeningOptionsAsync(false),
                    MainWindow.Defender.HardeningCaptureOnDisk));
            }
            catch
            {
                // If the Defender check fails, the confirmation still mentions Defender rather
                // than leaving it out.
                defender = true;
            }
            if (!IsLoaded)
                return;
            answer = MessageBox.Show(RollbackConfirmText(defender), "Roll back all changes",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
        }
        finally
        {
            _confirming = false;
        }
        if (answer != MessageBoxResult.Yes)
            return;

        _busy = true;
        UpdateActionState();
        HideUndoStatus();
        RollbackOutcome outcome;
        try
        {
            outcome = await RollBackEverythingAsync();
        }
        catch
        {
            // An exception from the rollback is reported as an outcome with Threw set, so the user
            // still sees a result message.
            outcome = new RollbackOutcome(0, 0, 0, 0, Threw: true);
        }
        finally
        {
            _lastRunInProgress = false;
            _busy = false;
        }

        UpdateActionState();
        // Refused means another run held the gate, so nothing was changed and no result dialog is
        // shown.
        if (outcome.Refused)
        {
            ShowRunning("Roll back");
            return;
        }
        MessageBox.Show(RollbackResultText(outcome), "Roll back", MessageBoxButton.OK, RollbackResultIcon(outcome));
        if (IsLoaded)
            await ReloadAsync(true);
    }

    private static void ShowRunning(string what) =>
        MessageBox.Show("An optimization is running. " + what + " once it finishes.", "BRUTAL Optimizer",
            MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Counts as revertible only when an option captured its before-state and DefenderService
    /// reports an original value for it.
    /// </summary>
    internal static bool HasDefenderRevert(IEnumerable<DefenderHardeningOption> opts) =>
        opts.Any(o => o.BeforeStateCaptured && DefenderService.HasOriginal(o.DefaultValue));

    /// <summary>
    /// The options are turned into a list once, so a lazy sequence is not enumerated twice.
    /// Otherwise Defender is named only when a capture file exists but no option reports a captured
    /// state.
    /// </summary>
    internal static bool NamesDefender(IEnumerable<DefenderHardeningOption> opts, bool captureOnDisk)
    {
        var options = opts as IReadOnlyCollection<DefenderHardeningOption> ?? opts.ToList();
        if (HasDefenderRevert(options))
            return true;
        return captureOnDisk && !options.Any(o => o.BeforeStateCaptured);
    }

    internal static string RollbackConfirmText(bool defender) =>
        "Roll back?\n\nModules return to the values this PC had before BRUTAL changed them. Services Boost stopped are started again. Privacy settings and three Windows services (SysMain, Windows Search, DiagTrack) go to Windows defaults."
        + (defender ? " Defender settings we strengthened go back to the values captured first." : "")
        + "\n\nClosed apps, cleared caches and deleted junk cannot come back. Records that can't be restored are cleared. DNS, startup items and game profiles are rolled back on their own pages.\n\nRestart your PC afterwards.";

    /// <summary>
    /// The restored count is clamped at zero. For example, 10 on record with 2 failed gives "8 of
    /// 10 module records rolled back. 2 could not be fully restored...".
    /// </summary>
    internal static string RollbackResultText(RollbackOutcome o)
    {
        if (o.Threw)
            return "Roll back stopped before it finished. Some settings may not have changed back.";
        int restored = Math.Max(0, o.ModulesOnRecord - o.FailedModules);
        string modules = o.ModulesOnRecord == 0
            ? "No module records to roll back."
            : o.FailedModules == 0
                ? $"{restored} of {o.ModulesOnRecord} module records rolled back."
                : $"{restored} of {o.ModulesOnRecord} module records rolled back. {o.FailedModules} could not be fully "
                    + "restored, and their records were cleared.";
        string privacy = o.PrivacyFailed > 0 ? $" {o.PrivacyFailed} privacy setting(s) could not be reset." : "";
        return modules + DefenderResultText(o.Defender) + privacy + "\n\nRestart your PC to finish.";
    }

    /// <summary>
    /// The Interrupted, RecordUnreadable and RecordSetAside flags are checked in that order and the
    /// first one set replaces the counts. Otherwise each non-zero count adds a sentence, and all
    /// zero gives empty text.
    /// </summary>
    internal static string DefenderResultText(DefenderRevertResult d)
    {
        if (d.Interrupted)
            return " The Defender step stopped before it finished, so some Defender settings may not have gone back.";
        if (d.RecordUnreadable)
            return " BRUTAL couldn't read its record of the Defender settings it strengthened, so they were left as they are. The record is kept for the next roll back.";
        if (d.RecordSetAside)
            return " BRUTAL couldn't read its record of the Defender settings it strengthened, so they were left as they are and the record was set aside (kept, not deleted). Windows Security shows their current values.";
        string text = "";
        if (d.Reverted > 0)
            text += $" {d.Reverted} Defender setting(s) back to their earlier values.";
        if (d.ChangedSince > 0)
            text += $" {d.ChangedSince} Defender setting(s) no longer held BRUTAL's value and were left as they are.";
        if (d.NotConfirmed > 0)
            text += $" {d.NotConfirmed} Defender setting(s) could not be confirmed as back. Their earlier values stay on "
                + "record for the next roll back.";
        return text;
    }

    /// <summary>
    /// Information only when nothing threw, no module or privacy setting failed, and the Defender
    /// result reports every setting accounted for.
    /// </summary>
    internal static MessageBoxImage RollbackResultIcon(RollbackOutcome o) =>
        !o.Threw && o.FailedModules <= 0 && o.PrivacyFailed <= 0 && o.Defender.AllAccountedFor
            ? MessageBoxImage.Information
            : MessageBoxImage.Warning;

    /// <summary>
    /// Counts matching log lines, not modules. A line counts if it has any listed phrase, or has
    /// both "Undo module" and "failed".
    /// </summary>
    internal static int CountFailedRestores(IEnumerable<string> lines) =>
        lines.Count(l => l.Contains("restore operations failed", StringComparison.Ordinal)
            || l.Contains("can't be undone", StringComparison.Ordinal)
            || l.Contains("Undo failed", StringComparison.Ordinal)
            || l.Contains("refusing to restore", StringComparison.Ordinal)
            || l.Contains("file may be tampered", StringComparison.Ordinal)
            || l.Contains("unauthorized restore operations", StringComparison.Ordinal)
            || (l.Contains("Undo module", StringComparison.Ordinal) && l.Contains("failed", StringComparison.Ordinal)));

    /// <summary>
    /// Returns a Refused outcome if another run holds the gate. Otherwise the gate is released in
    /// finally whatever the inner steps do.
    /// </summary>
    internal static async Task<RollbackOutcome> RollBackEverythingAsync()
    {
        RegistryOptimizer opt = MainWindow.RegOpt;
        if (!opt.TryBeginRun())
            return new RollbackOutcome(0, 0, 0, 0, Refused: true);
        try
        {
            return await RollBackUnderGateAsync(opt);
        }
        finally
        {
            opt.EndRun();
        }
    }

    /// <summary>
    /// Steps run in order: end the extreme session, count the records present beforehand, restore
    /// the modules while capturing the log, revert Defender, then reset each applied privacy
    /// setting.
    /// </summary>
    private static async Task<RollbackOutcome> RollBackUnderGateAsync(RegistryOptimizer opt)
    {
        try
        {
            MainWindow.NativeOpt.EndExtremeSession();
        }
        catch { }

        // Counted before RestoreAllDefaults runs, so the total describes what was on record going
        // in, across module numbers 1 to 89.
        int onRecord = await Task.Run(() => Enumerable.Range(1, 89).Count(opt.HasBackup));

        var lines = new ConcurrentQueue<string>();
        Action<string> capture = lines.Enqueue;
        opt.OnLog += capture;
        try
        {
            await Task.Run(() => { opt.RestoreAllDefaults(); });
        }
        finally
        {
            opt.OnLog -= capture;
        }

        DefenderRevertResult defender;
        try
        {
            defender = await Task.Run(() => MainWindow.Defender.RevertAllHardeningAsync());
        }
        catch
        {
            defender = new DefenderRevertResult(0, 0, 0, 0, false, true, false);
        }

        int reverted = 0;
        int failed = 0;
        // The counters are changed only inside this one task and read after it has been awaited. A
        // failure to list the privacy settings leaves both counters where they stood.
        await Task.Run(() =>
        {
            try
            {
                foreach (PrivacySetting setting in MainWindow.PrivacySvc.BuildSettings())
                {
                    if (!setting.Applied)
                        continue;
                    try
                    {
                        if (MainWindow.PrivacySvc.SetApplied(setting, false))
                            reverted++;
                        else
                            failed++;
                    }
                    catch
                    {
                        failed++;
                    }
                }
            }
            catch { }
        });

        return new RollbackOutcome(onRecord, CountFailedRestores(lines), reverted, failed, false, false, defender);
    }

    /// <summary>
    /// The arrays are indexed directly by module number and sized to the largest module plus one.
    /// Indexes that are not modules keep their defaults, NotApplied and null. The three record
    /// counts cover RecordModules only, and OneWayCount covers all modules.
    /// </summary>
    internal sealed class HistoryData
    {
        public Receipt? Receipt { get; set; }
        public bool PrivacyApplied { get; set; }
        public bool DefenderCaptured { get; set; }
        public DateTime? RestoreAttempt { get; set; }
        public bool? RestoreOk { get; set; }

        public int UndoReadyCount => RecordModules.Count(n => States[n] == ManifestState.UndoReady);
        public int CannotVerifyCount => RecordModules.Count(n => States[n] == ManifestState.CannotVerify);
        public int NotAppliedCount => RecordModules.Count(n => States[n] == ManifestState.NotApplied);
        public int OneWayCount => AllModules.Count(n => States[n] == ManifestState.OneWay);

        public ManifestState[] States { get; } = new ManifestState[AllModules.Max() + 1];
        public DateTime?[] FirstCaptured { get; } = new DateTime?[AllModules.Max() + 1];
        public List<TimelineEvent> Timeline { get; } = new();
    }

    /// <summary>
    /// Pro becomes ShowPro on the item. An action link needs both ActionLabel and ActionNav.
    /// Undated sends the event to the DATE UNKNOWN group with its time shown as "date unknown".
    /// </summary>
    internal sealed record TimelineEvent(DateTime When, bool IsChange, string Icon, Tone Tone, string Title, string Detail,
        bool Pro = false, string? ActionLabel = null, string? ActionNav = null, string? Tip = null, bool Undated = false);

    internal sealed record UpdateTimelineRow(DateTime When, string Title, string Detail, Tone Tone, string? Tip);

    internal sealed class TimelineItem
    {
        /// <summary>
        /// Cache of frozen geometries keyed by the path string. It is shared by every item and
        /// filled from TimelineItems, which RenderTimeline calls on the UI thread.
        /// </summary>
        private static readonly Dictionary<string, Geometry> Icons = new();

        public bool IsHeader { get; init; }
        public Thickness HeaderMargin { get; init; }
        public string HeaderText { get; init; } = "";
        public Geometry? Icon { get; init; }
        public string Tone { get; init; } = "neutral";
        public string Title { get; init; } = "";
        public string Detail { get; init; } = "";
        /// <summary>
        /// True when there is detail text or the Pro marker, so an event with empty detail but Pro
        /// set still shows its detail line.
        /// </summary>
        public bool HasDetail => Detail.Length > 0 || ShowPro;
        public bool ShowPro { get; init; }
        public string? ActionLabel { get; init; }
        public string? ActionNav { get; init; }
        public bool HasAction => !string.IsNullOrEmpty(ActionLabel) && !string.IsNullOrEmpty(ActionNav);
        public string ActionAutomation => ActionLabel + " " + Title;
        public string Time { get; init; } = "";
        public string WhenFull { get; init; } = "";
        public string? Tip { get; init; }
        public string Automation => $"{Title}. {Detail}. {WhenFull}";

        public static TimelineItem Header(string text, Thickness margin) =>
            new() { IsHeader = true, HeaderText = text, HeaderMargin = margin };

        public static TimelineItem From(TimelineEvent e, DateTime today)
        {
            if (!Icons.TryGetValue(e.Icon, out var icon))
                Icons[e.Icon] = icon = G(e.Icon);
            return new TimelineItem
            {
                Icon = icon,
                Tone = e.Tone switch
                {
                    HistoryView.Tone.Good => "good",
                    HistoryView.Tone.Warn => "warn",
                    _ => "neutral"
                },
                Title = e.Title,
                Detail = e.Detail,
                ShowPro = e.Pro,
                ActionLabel = e.ActionLabel,
                ActionNav = e.ActionNav,
                Time = e.Undated ? DateUnknown : TimeLabel(e.When, today),
                WhenFull = e.Undated ? DateUnknown : e.When.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                Tip = e.Tip
            };
        }
    }

    internal sealed class AppliedItem
    {
        public bool IsHeader { get; init; }
        public Thickness HeaderMargin { get; init; }
        public string HeaderText { get; init; } = "";
        public int Module { get; init; }
        public string Name { get; init; } = "";
        public string Secondary { get; init; } = "";
        public bool HasSecondary => Secondary.Length > 0;
        public bool SecondaryWarn { get; init; }
        public bool CanUndo { get; init; }
        public string UndoAutomation => "Undo " + Name;
        public string ChangesAutomation => "What changed: " + Name;
    }

    /// <summary>
    /// Left -1 marks a header line; Right -1 marks a row with one item. First marks the first
    /// header, which has no gap above it.
    /// </summary>
    internal readonly record struct FlowLine(int Group, int Left, int Right, bool First = false);

    internal sealed class FlowItem
    {
        public bool IsHeader { get; init; }
        public AppliedItem? Left { get; init; }
        public AppliedItem? Right { get; init; }
        public bool HasRight => Right != null;
    }

    /// <summary>
    /// Row -1 marks a header slot. Continued shows the group's header as "CONT.", and First drops
    /// the gap above it at the top of a column.
    /// </summary>
    internal readonly record struct ColumnSlot(int Group, int Row, bool Continued = false, bool First = false);

    /// <summary>
    /// Threw and Refused are the two early-exit outcomes; the counts and the Defender result are
    /// filled only after a completed rollback.
    /// </summary>
    internal readonly record struct RollbackOutcome(int ModulesOnRecord, int FailedModules, int PrivacyReverted,
        int PrivacyFailed, bool Threw = false, bool Refused = false, DefenderRevertResult Defender = default);

    /// <summary>
    /// The default value, NotApplied, is also the state of any States index that no module sets.
    /// </summary>
    internal enum ManifestState
    {
        NotApplied = 0,
        OneWay = 1,
        UndoReady = 2,
        CannotVerify = 3
    }

    internal enum Tone
    {
        Neutral = 0,
        Good = 1,
        Warn = 2
    }
}
