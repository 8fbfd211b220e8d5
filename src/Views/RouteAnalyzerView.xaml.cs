/*
 * Runs a staged connection test and explains where delay comes from: first latency to a list of
 * endpoints, then DNS resolver lookup times, then a traceroute to the fastest region. It grades
 * the result and names any hop that adds a large delay, and it also offers separate tests for
 * bufferbloat, the current game server and a wider region list. Each test button stores a new
 * CancellationTokenSource in _cts and calls SetBusy, then does its work on a thread-pool task.
 * Partial results come back through Dispatcher.BeginInvoke into list fields, and generation
 * counters drop callbacks from older runs. The Render* methods rebuild their visual children from
 * those fields on every call instead of patching them. A second part applies the fastest resolver
 * with netsh after saving each adapter's previous DNS to a JSON file, and later restores from that
 * file or falls back to DHCP.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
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
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Control = System.Windows.Controls.Control;
using Ellipse = System.Windows.Shapes.Ellipse;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Rectangle = System.Windows.Shapes.Rectangle;
using Shape = System.Windows.Shapes.Shape;
using UserControl = System.Windows.Controls.UserControl;

namespace TelneVia.Views
{
    /// <summary>
    /// Route &amp; Network Analyzer — why your ping is bad and what is worth fixing.
    /// </summary>
    public partial class RouteAnalyzerView : UserControl, IFixedCanvasPage, IPageCleanup, ILeaveGuard
    {
        /// <summary>
        /// Computed once when the type is first used, from the full server list; it only feeds the
        /// "Show all N" / "Re-test all N" button text in RenderAws.
        /// </summary>
        private static readonly int AllRegionCount = PingTester.GetServerList().Count;

        /// <summary>
        /// One analyzer serves the main run, the trace and match detection. Each of those adds
        /// AppendLog to its OnLog event at the start and removes it in finally, so handlers do not
        /// pile up across runs.
        /// </summary>
        private readonly RouteAnalyzer _analyzer = new();
        /// <summary>
        /// Holds the whole log text. ShowLog clears it when a test starts, and AppendLog appends to
        /// it on the dispatcher thread before copying it into LogText.
        /// </summary>
        private readonly StringBuilder _logBuilder = new();

        // Result store — repainted as results arrive
        private readonly List<ServerPingResult> _pingRows = [];
        /// <summary>
        /// Filled one result at a time as resolvers answer; RenderDns matches entries to the fixed
        /// resolver list by Name.
        /// </summary>
        private readonly List<DnsTestResult> _dnsRows = [];
        /// <summary>
        /// Live hops from the running trace. RenderTrace uses them only until a finished
        /// TraceResult is stored in _lastTrace.
        /// </summary>
        private readonly List<TraceHop> _traceHops = [];
        /// <summary>
        /// The result flagged IsRecommended in the last DNS phase, or null. The Apply button's
        /// label, tooltip and enabled state all follow it.
        /// </summary>
        private DnsTestResult? _recommendedDns;
        /// <summary>
        /// Kept even when the run is cancelled after the ping phase, so a later standalone trace
        /// can still aim at the fastest region that answered.
        /// </summary>
        private List<ServerPingResult>? _lastPingResults;
        private List<DnsTestResult>? _lastDnsResults;
        /// <summary>
        /// Set only after both the ping and DNS phases finish; RenderHero shows a score only when
        /// this exists and _run is Done.
        /// </summary>
        private NetworkHealthReport? _lastHealth;
        private TraceResult? _lastTrace;
        /// <summary>
        /// The short label for the trace target, shown in TraceMeta. It is either the shortened
        /// region name or the fallback label.
        /// </summary>
        private string _traceTarget = "";
        /// <summary>
        /// Phase text shown in HeroMeta while _run is Running; SetPhase updates it and repaints the
        /// hero.
        /// </summary>
        private string _phase = "";
        private BufferbloatTester.Result? _bloat;
        /// <summary>
        /// Time the last bufferbloat result arrived, shown as HH:mm next to the grade.
        /// </summary>
        private DateTime _bloatAt;
        private bool _bloatRunning;
        /// <summary>
        /// Last detected game server. RefreshGaming clears it when the game stops, and a cancelled
        /// detection leaves it unchanged.
        /// </summary>
        private GameServerInfo? _match;
        private DateTime _matchAt;
        private bool _matchRunning;
        /// <summary>
        /// True while any network test owns _cts. Every start handler except the DNS and repair
        /// buttons checks it first, so only one such test runs at a time.
        /// </summary>
        private bool _netBusy;
        /// <summary>
        /// Shared by the main run, the standalone trace, match detection, bufferbloat and the
        /// region list; each creates it, then disposes it and sets it to null in finally. Cancel
        /// requests come from the Analyze/Trace buttons, Unloaded and Cleanup.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Drives which branch RenderHero takes, and the "so far" / "partial" suffixes in
        /// RenderLatency.
        /// </summary>
        private RunState _run;
        private DateTime _ranAt;
        /// <summary>
        /// Bumped on each Analyze run. Ping and DNS callbacks compare their captured value against
        /// it and drop rows queued by an earlier run.
        /// </summary>
        private int _runGen;
        /// <summary>
        /// Same guard for trace hop callbacks, bumped in RunTraceAsync.
        /// </summary>
        private int _traceGen;

        // AWS region live state for the optional full region list.
        private readonly HashSet<string> _regionsDone = [], _regionsTesting = [];
        /// <summary>
        /// When true, RenderAws lists every region from _allRegions instead of the short list drawn
        /// from the main ping results.
        /// </summary>
        private bool _awsShowAll;
        /// <summary>
        /// The list the last "Show all" click is testing; a new click replaces it, and callbacks
        /// holding an older list are ignored by reference.
        /// </summary>
        private List<PingResult>? _allRegions;

        // The standalone trace button needs to know whether it started the tracer.
        private bool _traceRunning;
        /// <summary>
        /// True only when the trace came from the trace button rather than as phase 3 of a run;
        /// RenderTrace then turns that button into a Cancel control.
        /// </summary>
        private bool _traceStandalone;
        // Set when the user ended the trace early, so the partial result says so.
        private bool _traceCancelled;
        /// <summary>
        /// Compact mode hides hop labels and "no reply" captions; SyncTraceCompact sets it from the
        /// chart's real height.
        /// </summary>
        private bool _traceCompact;

        /// <summary>
        /// Polls the gaming state every 5 seconds, but only while the page is loaded and visible.
        /// </summary>
        private readonly DispatcherTimer _gameTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Last polled gaming state; a change from true to false clears _match.
        /// </summary>
        private bool _gamingNow;

        /// <summary>
        /// The "· +N ms" run inside the hop chip. SyncHopChipMs empties or refills it when the
        /// headline width changes.
        /// </summary>
        private Run? _hopChipMs;
        private string _hopChipMsText = "";
        /// <summary>
        /// Whether the headline already names the same hop as the chip, which lets the chip drop
        /// its ms suffix.
        /// </summary>
        private bool _headlineNamesHop;

        /// <summary>
        /// A bottleneck must add at least this many ms before the headline, the hero chip or the
        /// chart accent will call it out.
        /// </summary>
        private const double StrongJumpMs = 25;
        /// <summary>
        /// Height of the label row above each hop bar. It is set to zero in compact mode.
        /// </summary>
        private const double HopLabelRowPx = 22;
        /// <summary>
        /// Space the axis row and its gap take out of the chart height. Example: a 90 px chart
        /// leaves 54 px of bar area, which is above TraceMinBarAreaForLabelsPx, so labels stay.
        /// </summary>
        private const double TraceAxisAndGapPx = 36;
        internal const double TraceMinBarAreaForLabelsPx = 46;
        /// <summary>
        /// Jitter above 10 ms counts as high in the hero chip, the jitter card state and
        /// JitterText's rounding guard.
        /// </summary>
        internal const double JitterHighMs = 10;
        /// <summary>
        /// A 150 ms median fills the latency track. Example: 75 ms fills half.
        /// </summary>
        internal const double LatencyBarFullScaleMs = 150;
        /// <summary>
        /// Full scale for the bufferbloat track, so 20 ms idle plus 80 ms bloat fills 0.1 and 0.4
        /// of it.
        /// </summary>
        internal const double BloatBarFullScaleMs = 200;

        /// <summary>
        /// These three strings are matched exactly against the verdict headline in StoreSubLine and
        /// HeroDetail. They only take effect when the verdict produces identical text.
        /// </summary>
        private const string UnsteadyHeadline = "Your connection is unsteady, but not at a hop a relay can skip.";
        private const string SteadyNoHopHeadline = "Your ping is high but steady, with no single hop to blame.";
        private const string GoodRouteHeadline = "Your route is already good — a GPN would only add latency.";
        /// <summary>
        /// Store edition sub-line used whenever the verdict would offer the routing handoff.
        /// </summary>
        internal const string StoreHandoffSubLine = "That delay is added beyond your home network.";
        /// <summary>
        /// Store edition replacement for any sub-line that EditionCopy.NamesRouting flags.
        /// </summary>
        internal const string StoreTraceLine = "Each hop's delay is in the route trace.";

        // ── DNS apply / restore ───────────────────────────────────────────────
        // The previous settings are snapshotted BEFORE the first change, one record per adapter,
        // so "Undo DNS" can restore exactly what each adapter had.
        private sealed class DnsSnapshot
        {
            /// <summary>
            /// Set when the saved DNS text did not pass DnsSafety sanitization. Dns is then left
            /// empty, so a restore sets the adapter to DHCP instead of using the unreadable values.
            /// </summary>
            public bool Tampered;
            public string Guid = "";      // Windows adapter GUID — stable, unlike the display name
            public string Adapter = "";   // display name, only for user-facing text
            // Empty = the adapter was on automatic (DHCP); restoring sets it back the same way.
            public List<string> Dns = new();
        }
        /// <summary>
        /// Loaded by SyncDnsRevertUiAsync. RevertDns_Click treats null as "no snapshot", which
        /// means a reset to DHCP.
        /// </summary>
        private List<DnsSnapshot>? _dnsSnapshots;   // null = not loaded yet

        /// <summary>
        /// Blocks a second apply while netsh is still running, and keeps the Apply button disabled.
        /// </summary>
        private bool _dnsApplyBusy;
        /// <summary>
        /// Blocks a second restore and keeps the Undo button disabled until SyncDnsRevertUiAsync
        /// runs in finally.
        /// </summary>
        private bool _dnsRevertBusy;
        // The server that "Apply fastest" actually applied.
        private string? _dnsAppliedName;

        /// <summary>
        /// One row of the region list: Ms is -1 when there is no answer, and Tcp marks a
        /// TCP-connect measurement used for the "tcp" marker.
        /// </summary>
        private sealed record RegionRow(string Name, int Ms, bool Tcp, RowState State, string Tip);

        /// <summary>
        /// How a bufferbloat result is shown. BloatOutcomeOf decides, and the view renders a full
        /// grade only for Graded.
        /// </summary>
        internal enum BloatOutcome
        {
            Graded = 0,
            NoBaseline = 1,
            Failed = 2,
        }

        /// <summary>
        /// Outcome of ApplyDnsSettings. PrimaryOnly means the first server was set but adding the
        /// second failed. Unconfirmed means the primary command returned a non-positive non-zero
        /// code, such as the -1 that RunDnsCmd returns on timeout.
        /// </summary>
        private enum DnsApplyResult
        {
            NotApplied = 0,
            Applied = 1,
            PrimaryOnly = 2,
            Unconfirmed = 3,
        }

        /// <summary>
        /// Row states for the DNS and region lists; both sort Measured rows first and choose their
        /// text and tone by state.
        /// </summary>
        private enum RowState
        {
            Pending = 0,
            Testing = 1,
            Measured = 2,
            Timeout = 3,
        }

        /// <summary>
        /// None before any run. Failed is used when the run leaves the try block without being
        /// marked Done or Cancelled.
        /// </summary>
        private enum RunState
        {
            None = 0,
            Running = 1,
            Cancelled = 2,
            Failed = 3,
            Done = 4,
        }

        /// <summary>
        /// Disables the side-test buttons but leaves Analyze enabled and relabels it "Cancel",
        /// because Analyze_Click treats a click while busy as a cancel request.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _netBusy = busy;
            BtnMatch.IsEnabled = !busy;
            BtnBufferbloat.IsEnabled = !busy;
            BtnTrace.IsEnabled = !busy;
            BtnAllRegions.IsEnabled = !busy;
            SyncApplyButton();
            AnalyzeLabel.Text = busy ? "Cancel" : "Run tests";
            AnalyzeIcon.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Called at the start of each test, so the log popup shows only that test's output.
        /// </summary>
        private void ShowLog()
        {
            BtnLog.Visibility = Visibility.Visible;
            _logBuilder.Clear();
            LogText.Text = "";
        }

        /// <summary>
        /// Shows the log button without clearing earlier lines; used by DNS apply and restore so
        /// their output adds to the existing log.
        /// </summary>
        private void EnsureLogVisible()
        {
            BtnLog.Visibility = Visibility.Visible;
        }

        private void SetStatus(string text)
        {
            StatusText.Text = text;
        }

        // Offered whenever the run's token is live.
        public string? LeaveStops
        {
            get
            {
                var token = _cts;
                return (token is null || token.IsCancellationRequested) ? null : "the connection test";
            }
        }

        /// <summary>
        /// The snapshot file lives in per-user local app data, so an earlier apply can still be
        /// undone after a restart.
        /// </summary>
        private static readonly string DnsSnapFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRUTAL", "route_prior_dns.json");

        /// <summary>
        /// Minimum height the page asks for on its fixed canvas.
        /// </summary>
        public double MinCanvasHeight => 700;

        public RouteAnalyzerView()
        {
            InitializeComponent();
            // Each tick re-reads the gaming state and repaints the match card.
            _gameTimer.Tick += (_, _) => RefreshGaming();
            Loaded += View_Loaded;

            // Rounds the fill inside each metric track to the track's corner radius.
            foreach (var track in new[] { LatencyTrack, JitterTrack, BloatTrack })
                ClipTrack(track);

            // Compact topology mode tracks the real hop-chart height.
            TraceChart.SizeChanged += (_, _) => SyncTraceCompact();

            // The chip's ms suffix depends on whether the headline overflows, so it is rechecked
            // whenever the headline's width changes.
            HeroTitle.SizeChanged += (_, _) => SyncHopChipMs();

            // Leaving the visual tree cancels any running test and detaches the log handler, so
            // background work stops reporting into a page that is no longer shown.
            Unloaded += (_, _) =>
            {
                try { _cts?.Cancel(); } catch { }
                _analyzer.OnLog -= AppendLog;
                _gameTimer.Stop();
            };
            // Keeps the game poll running only while the page is both loaded and visible.
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible && IsLoaded) _gameTimer.Start(); else _gameTimer.Stop();
            };

            // Draws the "Not tested" state right away, before Loaded fires.
            RenderAll();
        }

        /// <summary>
        /// Runs on every load, so returning to the page restarts the game poll and reloads the DNS
        /// snapshot state from disk.
        /// </summary>
        private async void View_Loaded(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            RenderAll();
            RefreshGaming();
            if (IsVisible) _gameTimer.Start();
            // Snapshots are persisted, so one saved by an earlier apply still drives the revert button.
            await SyncDnsRevertUiAsync();
        }

        // Called when navigating away: stops the game timer and cancels a running test.
        public void Cleanup()
        {
            try { _gameTimer.Stop(); } catch { }
            try { _cts?.Cancel(); } catch { }
        }

        // -- tests (one compound action: latency → DNS → route) -----------------

        private async void Analyze_Click(object sender, RoutedEventArgs e)
        {
            // One button does both jobs: while busy it only requests cancellation and shows
            // "Cancelling…"; the running handler's catch and finally do the cleanup.
            if (!IsLoaded) return;
            if (_netBusy)
            {
                try { _cts?.Cancel(); } catch { }
                AnalyzeLabel.Text = "Cancelling…";
                return;
            }

            SetBusy(true);
            ShowLog();
            SetStatus("");
            // Clears every result from the previous run, including the applied-DNS name and the
            // full region list, and repaints an empty page.
            ResetRunResults();
            _run = RunState.Running;
            // Captured by the ping and DNS callbacks; rows still queued on the dispatcher from an
            // earlier run compare unequal and are dropped.
            var gen = ++_runGen;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // Removed again in finally, whether the run ends normally, is cancelled or throws.
            _analyzer.OnLog += AppendLog;

            try
            {
                // Phase text goes into HeroMeta while _run is Running.
                SetPhase($"Phase 1 of 3 · latency to {RouteAnalyzer.GameServers.Length} endpoints");
                // Ping work runs on the thread pool. Each result is posted to the dispatcher, so
                // _pingRows is only touched on the UI thread, and the partial latency, jitter and
                // region cards repaint as each endpoint answers.
                var pings = await Task.Run(() => _analyzer.PingAllServersAsync(r =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (gen != _runGen) return;
                        _pingRows.Add(r);
                        if (IsLoaded) RenderPingSide();
                    })), ct), ct);
                // The returned list is the complete set; _pingRows only mirrors what the callbacks
                // delivered.
                _lastPingResults = pings;
                // A cancelled phase that returns normally is handled like one that throws: the run
                // is marked Cancelled and no grade is made.
                if (ct.IsCancellationRequested)
                {
                    EndCancelled();
                    return;
                }

                SetPhase($"Phase 2 of 3 · {RouteAnalyzer.DnsServers.Length} DNS resolvers");
                // DNS lookups are timed the same way; each answered resolver repaints the DNS
                // list.
                var dns = await Task.Run(() => _analyzer.BenchmarkDnsAsync(d =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (gen != _runGen) return;
                        _dnsRows.Add(d);
                        if (IsLoaded) RenderDns();
                    })), ct), ct);
                _lastDnsResults = dns;
                if (ct.IsCancellationRequested)
                {
                    EndCancelled();
                    return;
                }

                // The recommendation and the Apply button are updated before grading, so they show
                // even if the trace later fails.
                ShowDnsRecommendation(dns);
                // The grade comes from the ping and DNS results only; the trace adds detail but
                // does not change the score.
                var health = RouteAnalyzer.GenerateHealthReport(pings, dns);
                _lastHealth = health;
                _ranAt = DateTime.Now;
                // Marked Done before the trace starts, so the score appears at once; RunTraceAsync
                // repaints the hero again as the trace progresses and ends.
                _run = RunState.Done;
                RenderAll();

                // The trace runs only when at least one endpoint answered, and it shares the run's
                // token, so Cancel stops it too. _netBusy stays true until it ends.
                if (health.ServersReachable > 0 && !ct.IsCancellationRequested)
                    await RunTraceAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // A cancel during the trace arrives after _run is already Done, so the grade is
                // kept; only a cancel during ping or DNS turns the run into Cancelled.
                if (_run == RunState.Running) EndCancelled();
            }
            finally
            {
                _analyzer.OnLog -= AppendLog;
                // Disposed and cleared here, so LeaveStops returns null and the next test can
                // create a new source.
                try { _cts?.Dispose(); } catch { }
                _cts = null;
                // Any other exit that left the run mid-way is shown as "Tests stopped" with no
                // grade.
                if (_run == RunState.Running) _run = RunState.Failed;
                SetBusy(false);
                if (IsLoaded) RenderAll();
            }
        }

        /// <summary>
        /// Stores the text and repaints only the hero, which is the one place it appears.
        /// </summary>
        private void SetPhase(string text)
        {
            _phase = text;
            RenderHero();
        }

        /// <summary>
        /// Marks the run cancelled and repaints everything, so partial rows stay visible under a
        /// "Tests cancelled" heading.
        /// </summary>
        private void EndCancelled()
        {
            _run = RunState.Cancelled;
            RenderAll();
        }

        /// <summary>
        /// _regionsDone and _regionsTesting are not cleared here; they are reset when the next
        /// "Show all" click starts.
        /// </summary>
        private void ResetRunResults()
        {
            _pingRows.Clear();
            _dnsRows.Clear();
            _lastPingResults = null;
            _lastDnsResults = null;
            _lastHealth = null;
            _lastTrace = null;
            _traceHops.Clear();
            _traceCancelled = false;
            _recommendedDns = null;
            _dnsAppliedName = null;
            _awsShowAll = false;
            _allRegions = null;
            RenderAll();
        }

        /// <summary>
        /// A report is gradeable only if it exists, the run was not cancelled, at least one
        /// endpoint answered, and Score is not negative. Example: 0 of 12 reachable gives false
        /// even with a score of 0.
        /// </summary>
        internal static bool CanGrade(NetworkHealthReport? health, bool cancelled) =>
            health is not null && !cancelled && health.ServersReachable > 0 && !(health.Score < 0);

        /// <summary>
        /// Any grade other than A to D, including an empty string, reads "Poor".
        /// </summary>
        internal static string GradeWord(string grade) => grade switch
        {
            "A" => "Excellent",
            "B" => "Good",
            "C" => "Average",
            "D" => "Below average",
            _ => "Poor",
        };

        /// <summary>
        /// Example: grade B with a bottleneck segment containing "backbone" and 38.4 ms added gives
        /// "Good, but one ISP hop adds ~38 ms". Grade D with a transit segment adding 40 ms gives
        /// "Below average, and one transit hop adds ~40 ms". Without a nameable hop the result is
        /// "Good connection".
        /// </summary>
        internal static string ComposeHeadline(NetworkHealthReport health, TraceResult? trace)
        {
            var word = GradeWord(health.Grade);
            if (HeadlineNamesHop(trace))
            {
                var kind = trace!.BottleneckSegment.Contains("backbone") ? "ISP" : "transit";
                var joiner = health.Grade is "A" or "B" ? "but" : "and";
                return $"{word}, {joiner} one {kind} hop adds ~{trace.BottleneckAddedMs:F0} ms";
            }
            return word + " connection";
        }

        /// <summary>
        /// Names the hop only when a bottleneck exists, it adds at least StrongJumpMs, and its
        /// segment contains "backbone" or "transit". Local segments are never named, even when they
        /// add more.
        /// </summary>
        internal static bool HeadlineNamesHop(TraceResult? trace) =>
            trace?.Bottleneck is not null && trace.BottleneckAddedMs >= StrongJumpMs &&
            (trace.BottleneckSegment.Contains("backbone") || trace.BottleneckSegment.Contains("transit"));

        /// <summary>
        /// A click during a standalone trace requests cancellation and repaints so the button reads
        /// "Cancelling…". A click while some other test is busy is ignored.
        /// </summary>
        private async void Trace_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            if (_traceRunning)
            {
                try { _cts?.Cancel(); } catch { }
                RenderTrace();
                return;
            }
            if (_netBusy) return;

            SetBusy(true);
            ShowLog();
            SetStatus("");
            // Must be set before RunTraceAsync repaints, so the button shows "Cancel trace" from
            // the first frame.
            _traceStandalone = true;
            // SetBusy just disabled the trace button; it is re-enabled so it can act as the cancel
            // control.
            BtnTrace.IsEnabled = true;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _analyzer.OnLog += AppendLog;

            try
            {
                // The trace stores its own result and state; the catch only stops a cancellation
                // from escaping this async void handler.
                await RunTraceAsync(ct);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _analyzer.OnLog -= AppendLog;
                _traceStandalone = false;
                try { _cts?.Dispose(); } catch { }
                _cts = null;
                SetBusy(false);
                if (IsLoaded) RenderTrace();
            }
        }

        /// <summary>
        /// Targets the lowest-latency endpoint of category "Region" that answered in the last ping
        /// phase. With no ping results, or none that answered, it falls back to the fixed address
        /// and label.
        /// </summary>
        private async Task RunTraceAsync(CancellationToken ct)
        {
            var target = "1.1.1.1";
            var label = "Cloudflare";
            var fastest = _lastPingResults?
                .Where(p => p.LatencyMs > 0 && p.Category == "Region")
                .OrderBy(p => p.LatencyMs)
                .FirstOrDefault();
            if (fastest != null)
            {
                target = fastest.Host;
                label = ShortRegion(fastest.Region);
            }

            _traceTarget = label;
            _traceHops.Clear();
            // The previous trace is cleared first, so RenderTrace draws from the live _traceHops
            // list while this one runs.
            _lastTrace = null;
            _traceCancelled = false;
            _traceRunning = true;
            // Hops queued by an earlier trace compare unequal to this value and are dropped.
            var gen = ++_traceGen;
            RenderTrace();
            RenderHero();

            try
            {
                // Hops are posted to the dispatcher as they arrive, so the chart grows hop by hop.
                // The await returns the finished TraceResult even when the trace was cut short.
                var result = await Task.Run(() => _analyzer.TracerouteAsync(target, 30, 3, h =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (gen != _traceGen) return;
                        _traceHops.Add(h);
                        if (IsLoaded) RenderTrace();
                    })), ct));
                // Recorded before the early return, so the empty chart says "Trace cancelled"
                // instead of "Not traced yet".
                _traceCancelled = ct.IsCancellationRequested;
                // A cancelled trace with no hops leaves _lastTrace null; with at least one hop,
                // the partial result is kept and labelled "cancelled".
                if (ct.IsCancellationRequested && result.Hops.Count == 0) return;
                _lastTrace = result;
            }
            finally
            {
                // Cleared in finally so the chart and hero leave their "tracing" state even when
                // the tracer throws.
                _traceRunning = false;
                RenderTrace();
                RenderHero();
            }
        }

        private void GpnHandoff_Click(object sender, RoutedEventArgs e)
        {
            // The store edition never navigates to the GPN page, even if the button is reached.
            if (!IsLoaded || AppEdition.IsStore) return;
            MainWindow.Instance?.NavigateTo("NavGpn");
        }

        /// <summary>
        /// Detects the current game server connection on the thread pool and probes it; the result
        /// fills the match card.
        /// </summary>
        private async void Match_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _netBusy) return;

            SetBusy(true);
            ShowLog();
            _matchRunning = true;
            // Repainted before the work starts, so the card shows "Detecting…" straight away.
            RenderMatch();
            SetStatus("");
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _analyzer.OnLog += AppendLog;

            try
            {
                var info = await Task.Run(() => _analyzer.DetectAndProbeGameServerAsync(ct), ct);
                // A cancelled or unloaded detection keeps the previous match; _matchAt changes
                // only when a new result is stored.
                if (!IsLoaded || ct.IsCancellationRequested) return;
                _match = info;
                _matchAt = DateTime.Now;
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _analyzer.OnLog -= AppendLog;
                _matchRunning = false;
                try { _cts?.Dispose(); } catch { }
                _cts = null;
                SetBusy(false);
                if (IsLoaded) RenderMatch();
            }
        }

        /// <summary>
        /// A throwing gaming check counts as "not gaming". When a game stops, the measured match is
        /// cleared because it described a session that has ended.
        /// </summary>
        private void RefreshGaming()
        {
            bool gaming;
            try
            {
                gaming = MainWindow.Guardian.IsGamingNow;
            }
            catch
            {
                gaming = false;
            }
            if (_gamingNow && !gaming) _match = null;
            _gamingNow = gaming;
            RenderMatch();
        }

        /// <summary>
        /// Unlike the other tests, this one passes AppendLog directly as the tester's log callback
        /// instead of going through the analyzer's OnLog event.
        /// </summary>
        private async void Bufferbloat_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _netBusy) return;

            SetBusy(true);
            ShowLog();
            _bloatRunning = true;
            RenderBloat();
            SetStatus("");
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            try
            {
                var result = await BufferbloatTester.RunAsync(AppendLog, null, ct);
                // A cancelled or unloaded run keeps the previous result and time.
                if (!IsLoaded || ct.IsCancellationRequested) return;
                _bloat = result;
                _bloatAt = DateTime.Now;
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _bloatRunning = false;
                try { _cts?.Dispose(); } catch { }
                _cts = null;
                SetBusy(false);
                if (IsLoaded) RenderBloat();
            }
        }

        /// <summary>
        /// Tests every region in the full server list, not just the short set from the main run,
        /// and switches the region card into its full-list mode.
        /// </summary>
        private async void AllRegions_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _netBusy) return;

            SetBusy(true);
            _awsShowAll = true;
            // A new list object on each click. The callbacks compare against it by reference, so
            // results from an older click cannot mark rows in this one.
            _allRegions = PingTester.GetServerList();
            _regionsDone.Clear();
            _regionsTesting.Clear();
            RenderAws();
            SetStatus("");
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            var list = _allRegions;

            try
            {
                await Task.Run(() => PingTester.TestAllAsync(list, r =>
                {
                    // Region and testing flag are read on the worker when the callback fires, so
                    // the posted action uses the values from that moment.
                    var region = r.Region;
                    var testing = r.IsTesting;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!ReferenceEquals(list, _allRegions)) return;
                        (testing ? _regionsTesting : _regionsDone).Add(region);
                        if (IsLoaded) RenderAws();
                    }));
                }, ct));
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                try { _cts?.Dispose(); } catch { }
                _cts = null;
                SetBusy(false);
                if (IsLoaded) RenderAws();
            }
        }

        private void Log_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            LogPopup.IsOpen = true;
            LogScroller.ScrollToEnd();
        }

        /// <summary>
        /// Picks the first result flagged IsRecommended, or null when none is flagged, and resets
        /// the applied name because the recommendation may have changed.
        /// </summary>
        private void ShowDnsRecommendation(List<DnsTestResult> results)
        {
            _recommendedDns = results.FirstOrDefault(d => d.IsRecommended);
            _dnsAppliedName = null;
            SyncApplyButton();
            RenderDns();
        }

        /// <summary>
        /// The label has three forms: "Apply fastest" with nothing to apply, "Apply &lt;name&gt;",
        /// and "&lt;name&gt; applied". The button is enabled only with a recommendation that is not
        /// yet applied and no test or apply running.
        /// </summary>
        private void SyncApplyButton()
        {
            var rec = _recommendedDns;
            var applied = rec != null && _dnsAppliedName == rec.Name;
            ApplyDnsLabel.Text = rec == null ? "Apply fastest" : applied ? rec.Name + " applied" : "Apply " + rec.Name;
            // The automation name follows the visible label, so screen readers announce the
            // current state.
            AutomationProperties.SetName(BtnApplyDns, ApplyDnsLabel.Text);
            BtnApplyDns.IsEnabled = !_netBusy && !_dnsApplyBusy && rec != null && !applied;
            BtnApplyDns.ToolTip = rec == null
                ? "Run tests first. Applies the fastest resolver measured."
                : rec.PrimaryIp + " / " + rec.SecondaryIp + ". Speeds up loading and matchmaking, not in-game ping.";
        }

        private async void ApplyDns_Click(object sender, RoutedEventArgs e)
        {
            // The busy flag blocks a second apply while netsh is still running from the first.
            if (!IsLoaded || _recommendedDns == null || _dnsApplyBusy) return;

            var confirm = MessageBox.Show(
                $"Set system DNS to {_recommendedDns.Name}?\n\n" +
                $"Primary: {_recommendedDns.PrimaryIp}\n" +
                $"Secondary: {_recommendedDns.SecondaryIp}\n\n" +
                "This changes your active network adapter's DNS and flushes the DNS cache. Your current settings are saved first — \"Undo DNS\" on this page puts them back, even after a restart.",
                "Apply DNS", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            _dnsApplyBusy = true;
            SyncApplyButton();
            try
            {
                // Captured before the background call, so the server applied is the one the user
                // confirmed.
                var dns = _recommendedDns;
                // Runs on the thread pool because the two netsh calls and the cache flush can each
                // block for several seconds.
                var result = await Task.Run(() => ApplyDnsSettings(dns));
                if (!IsLoaded) return;

                // NotApplied means nothing changed on the adapter, so there is no success line and
                // no revert refresh.
                if (result == DnsApplyResult.NotApplied)
                {
                    AppendLog("DNS apply failed — the active adapter may not accept static DNS.");
                    MessageBox.Show("Could not apply DNS to the active adapter. Try again, or set it manually in Windows.",
                        "DNS", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                EnsureLogVisible();
                AppendLog(DescribeApply(dns, result));
                AppendLog("DNS cache flushed");
                // Only a full apply marks the server as applied. PrimaryOnly and Unconfirmed leave
                // the button enabled so the user can try again, and they show a warning that
                // points to Undo.
                if (result == DnsApplyResult.Applied)
                {
                    _dnsAppliedName = dns.Name;
                    SetStatus("DNS set to " + dns.Name + ".");
                }
                else
                {
                    SetStatus(DescribeApply(dns, result));
                    MessageBox.Show(DescribeApply(dns, result) +
                        "\n\nThe settings you had are still saved — use \"Undo DNS\" on this page to put them back.",
                        "DNS", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // The apply may have written the first snapshot, so the Undo button's label and
                // tooltip are reloaded from disk.
                await SyncDnsRevertUiAsync();
            }
            catch (Exception ex)
            {
                // Any exception from the apply is shown as a message box, and the finally still
                // clears the busy flag.
                if (IsLoaded)
                    MessageBox.Show("Failed to set DNS: " + ex.Message, "DNS Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _dnsApplyBusy = false;
                if (IsLoaded) SyncApplyButton();
            }
        }

        /// <summary>
        /// Without a usable snapshot the button offers "Reset DNS · Automatic". When every saved
        /// adapter was on DHCP it reads "Undo DNS · Automatic", and when at least one saved adapter
        /// had static servers it reads "Undo DNS · Previous".
        /// </summary>
        internal static string CompactRevertLabel(bool haveSnapshot, bool allTampered, bool anyStatic)
        {
            if (!haveSnapshot || allTampered) return "Reset DNS · Automatic";
            if (!anyStatic) return "Undo DNS · Automatic";
            return "Undo DNS · Previous";
        }

        /// <summary>
        /// Example: one readable snapshot with an empty list and one tampered snapshot gives
        /// haveSnapshot true, allTampered false and anyStatic false, which yields "Undo DNS ·
        /// Automatic".
        /// </summary>
        private static string CompactRevertLabel(List<DnsSnapshot> snaps) =>
            CompactRevertLabel(
                snaps.Count > 0,
                snaps.Count > 0 && snaps.All(s => s.Tampered),
                snaps.Any(s => !s.Tampered && s.Dns.Count > 0));

        // -- render -------------------------------------------------------------

        private void RenderAll()
        {
            RenderHero();
            RenderPingSide();
            RenderBloat();
            RenderMatch();
            RenderTrace();
            RenderDns();
            SyncApplyButton();
        }

        // The slice of RenderAll that a single ping result can wake.
        private void RenderPingSide()
        {
            RenderLatency();
            RenderJitter();
            RenderAws();
        }

        /// <summary>
        /// Each call first clears the chips, tooltips and handoff button, then rebuilds them for
        /// the current state, so nothing from an earlier state is left behind.
        /// </summary>
        private void RenderHero()
        {
            var health = _lastHealth;
            HeroChips.Children.Clear();
            HeroChips.Visibility = Visibility.Collapsed;
            VerdictPanel.ToolTip = null;
            HeroSub.ToolTip = null;
            BtnGpnHandoff.Visibility = Visibility.Collapsed;
            _hopChipMs = null;
            _headlineNamesHop = false;

            // A score is shown only after a completed run whose report can be graded; everything
            // else falls through to the status switch below.
            if (_run == RunState.Done && health is not null && CanGrade(health, false))
            {
                ScoreRing.IsUnknown = false;
                // The ring takes a fraction, so a score of 82 draws 0.82 of the ring.
                ScoreRing.Value = health.Score / 100.0;
                ScoreText.Text = health.Score.ToString();
                Tone(ScoreText, "TextBrightBrush");
                GradeText.Text = "Grade " + health.Grade;
                HeroMeta.Text = $"Ran {_ranAt:HH:mm} · {health.ServersReachable}/{health.ServersTotal} endpoints answered" +
                                (_traceRunning ? " · tracing route" : "");
                HeroTitle.Text = ComposeHeadline(health, _lastTrace);
                HeroTitle.ToolTip = HeroTitle.Text;

                var trace = _lastTrace;
                // The chip text is "Hop N · segment". Its ms suffix is a separate Run so
                // SyncHopChipMs can hide it without rebuilding the chip.
                if (trace?.Bottleneck is { } hop && trace.BottleneckAddedMs >= StrongJumpMs)
                {
                    var chip = AddChip($"Hop {hop.Hop} · {SegmentLabel(trace.BottleneckSegment)}");
                    _hopChipMsText = $" · +{trace.BottleneckAddedMs:F0} ms";
                    _hopChipMs = new Run(_hopChipMsText);
                    chip.Inlines.Add(_hopChipMs);
                    // The suffix drops whenever the headline already names this same hop.
                    _headlineNamesHop = HeadlineNamesHop(trace);
                    SyncHopChipMs();
                }
                // JitterText keeps a value just above the limit from being shown as exactly 10, so
                // the chip never reads "Jitter 10 ms · high".
                if (health.BestJitterMs > JitterHighMs)
                    AddChip("Jitter " + JitterText(health.BestJitterMs) + " ms · high");
                // Loss above 2% adds its own chip; the 2% limit is written only here.
                if (health.BestLossPercent > 2.0)
                    AddChip($"Loss {health.BestLossPercent:0.#}% · high");

                HeroChips.Visibility = HeroChips.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

                if (health.Tips.Count > 0)
                {
                    VerdictPanel.ToolTip = string.Join("\n", health.Tips.Select(t => "• " + t));
                }

                // Once a trace result exists, the sub-line, its tooltip and the handoff button all
                // come from the GPN verdict, and the method returns before the status switch.
                if (_lastTrace != null)
                {
                    var v = RouteAnalyzer.EvaluateGpn(_lastTrace, health);
                    var anyChip = HeroChips.Children.Count > 0;
                    var store = AppEdition.IsStore;
                    HeroSub.Text = HeroSubLine(v, health.Grade, anyChip, _traceCancelled, store);
                    HeroSub.ToolTip = VerdictTextMayShow(v, health.Grade, anyChip, _traceCancelled)
                        ? HeroDetail(v, _lastTrace, health, store)
                        : null;
                    var handoff = OffersHandoff(v, store);
                    if (handoff)
                    {
                        BtnGpnHandoff.ToolTip = v.Detail;
                        AutomationProperties.SetName(BtnGpnHandoff, v.ActionLabel);
                    }
                    BtnGpnHandoff.Visibility = handoff ? Visibility.Visible : Visibility.Collapsed;
                    return;
                }

                // Before a trace result exists, the sub-line says whether a trace is running or
                // still needs to be started.
                HeroSub.Text = _traceRunning
                    ? "Tracing the route to your fastest region…"
                    : "Trace the route to see where latency is added.";
                return;
            }

            // Ungraded states show an unknown ring and a dash instead of a score.
            ScoreRing.IsUnknown = true;
            ScoreText.Text = "—";
            Tone(ScoreText, "TextMutedBrush");
            switch (_run)
            {
                case RunState.Running:
                    GradeText.Text = "Testing";
                    HeroMeta.Text = _phase;
                    HeroTitle.Text = "Testing your connection…";
                    HeroSub.Text = "Latency, then DNS, then the route.";
                    break;
                case RunState.Cancelled:
                    GradeText.Text = "No grade";
                    HeroMeta.Text = "Cancelled · partial results below";
                    HeroTitle.Text = "Tests cancelled";
                    HeroSub.Text = "A partial run gets no grade.";
                    break;
                case RunState.Failed:
                    GradeText.Text = "No grade";
                    HeroMeta.Text = "Stopped early · partial results below";
                    HeroTitle.Text = "Tests stopped";
                    HeroSub.Text = "A partial run gets no grade.";
                    break;
                // Reached when the run completed but CanGrade failed; when the report is missing,
                // the endpoint count falls back to the length of the static list.
                case RunState.Done:
                    // Ran to completion but not gradeable: no endpoint answered.
                    GradeText.Text = "No grade";
                    HeroMeta.Text = $"Ran {_ranAt:HH:mm} · 0/{health?.ServersTotal ?? RouteAnalyzer.GameServers.Length} endpoints answered";
                    HeroTitle.Text = "Couldn't reach any test endpoint";
                    HeroSub.Text = "Check the connection, then run again.";
                    break;
                default:
                    GradeText.Text = "Not tested";
                    HeroMeta.Text = $"{RouteAnalyzer.GameServers.Length} endpoints · {RouteAnalyzer.DnsServers.Length} resolvers · route trace";
                    HeroTitle.Text = "Not tested yet";
                    HeroSub.Text = "Run tests to grade this connection.";
                    break;
            }
            HeroTitle.ToolTip = HeroTitle.Text;
        }

        /// <summary>
        /// The verdict's own wording is shown when it recommends a relay, or for a clean A or B
        /// result with no finding chips and a trace that was not cancelled.
        /// </summary>
        internal static bool VerdictTextMayShow(GpnVerdict v, string grade, bool anyFindingChip, bool traceCancelled)
        {
            if (v.Recommend) return true;
            return !anyFindingChip && (grade == "A" || grade == "B") && !traceCancelled;
        }

        /// <summary>
        /// Example: a non-recommending verdict on a C grade gives "No relay recommended for this
        /// route.", or the cancelled wording when the trace was cut short.
        /// </summary>
        internal static string VerdictSubLine(GpnVerdict v, string grade, bool anyFindingChip, bool traceCancelled)
        {
            if (v.Recommend) return "A relay can sometimes route around it.";
            if (VerdictTextMayShow(v, grade, anyFindingChip, traceCancelled)) return v.Headline;
            return traceCancelled ? "Trace cancelled · no route verdict." : "No relay recommended for this route.";
        }

        /// <summary>
        /// The handoff appears only outside the store edition, when the verdict offers smart
        /// routing and has a non-blank action label.
        /// </summary>
        internal static bool OffersHandoff(GpnVerdict v, bool isStore) =>
            !isStore && v.OfferSmartRoute && !string.IsNullOrWhiteSpace(v.ActionLabel);

        internal static string HeroSubLine(GpnVerdict v, string grade, bool anyFindingChip, bool traceCancelled, bool isStore) =>
            isStore
                ? StoreSubLine(v, grade, anyFindingChip, traceCancelled)
                : VerdictSubLine(v, grade, anyFindingChip, traceCancelled);

        /// <summary>
        /// Store copy: a smart-route offer becomes StoreHandoffSubLine, two known headlines are
        /// reworded, and any remaining line that EditionCopy.NamesRouting flags is replaced by
        /// StoreTraceLine.
        /// </summary>
        internal static string StoreSubLine(GpnVerdict v, string grade, bool anyFindingChip, bool traceCancelled)
        {
            if (v.OfferSmartRoute) return StoreHandoffSubLine;
            var line = VerdictSubLine(v, grade, anyFindingChip, traceCancelled) switch
            {
                UnsteadyHeadline => "Your connection is unsteady, but not at a backbone or transit hop.",
                GoodRouteHeadline => "Your route is good.",
                var other => other,
            };
            return EditionCopy.NamesRouting(line) ? StoreTraceLine : line;
        }

        /// <summary>
        /// Outside the store the verdict's Detail is used unchanged. In the store, the tooltip is
        /// rebuilt from the trace numbers or chosen by headline, and any text that still names
        /// routing is reduced to the nearest-endpoint sentence.
        /// </summary>
        internal static string HeroDetail(GpnVerdict v, TraceResult? trace, NetworkHealthReport health, bool isStore)
        {
            if (!isStore) return v.Detail;

            var lossJitter = $"{health.BestLossPercent:F1}% loss / {health.BestJitterMs:F0} ms jitter";
            // Example: a 42 ms bottleneck at "ISP backbone" hop 6 reads "Your route adds ~42 ms at
            // the ISP backbone (hop 6)", followed by the loss and jitter figures when the verdict
            // recommends.
            if (v.OfferSmartRoute && trace?.Bottleneck != null)
            {
                var added = $"Your route adds ~{trace.BottleneckAddedMs:F0} ms at the {trace.BottleneckSegment} (hop {trace.Bottleneck.Hop})";
                return v.Recommend ? added + ", with " + lossJitter + "." : added + ", with low loss and jitter.";
            }

            var detail = v.Headline switch
            {
                UnsteadyHeadline => lossJitter + " with no backbone or transit bottleneck: the cause is usually on your side of the ISP (Wi-Fi, the router, or the access line).",
                SteadyNoHopHeadline => $"Your nearest test endpoint answered in {health.BestPingMs} ms with {lossJitter}, and the " +
                                       "trace found no backbone or transit hop adding a large delay. A steady line with high ping usually means distance to the servers.",
                GoodRouteHeadline => "No backbone or transit hop adds a large delay, and your jitter and loss are low.",
                _ => v.Detail,
            };
            return EditionCopy.NamesRouting(detail)
                ? $"Your nearest test endpoint answered in {health.BestPingMs} ms with {lossJitter}."
                : detail;
        }

        /// <summary>
        /// Returns the chip's TextBlock instead of the chip, so the caller can append inline runs
        /// such as the hop's ms suffix.
        /// </summary>
        private TextBlock AddChip(string text)
        {
            var dot = new Ellipse();
            dot.SetResourceReference(FrameworkElement.StyleProperty, "DsDot");
            dot.SetResourceReference(Shape.FillProperty, "AccentBrush");
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(dot);
            var tb = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            inner.Children.Add(tb);
            var chip = new ContentControl
            {
                Content = inner,
                Margin = new Thickness(0, 0, 8, 0),
            };
            chip.SetResourceReference(FrameworkElement.StyleProperty, "DsChipWarn");
            HeroChips.Children.Add(chip);
            return tb;
        }

        // Shows the "· +N ms" suffix unless the headline already names this hop and fits.
        private void SyncHopChipMs()
        {
            if (_hopChipMs is null) return;
            bool titleOverflows = HeroTitle.ActualWidth <= 0 || TextWidth(HeroTitle) > HeroTitle.ActualWidth + 0.5;
            _hopChipMs.Text = !_headlineNamesHop || titleOverflows ? _hopChipMsText : "";
        }

        /// <summary>
        /// Shortens two segment names for the chip; any other segment is shown as it is.
        /// </summary>
        private static string SegmentLabel(string segment) => segment switch
        {
            "Local/ISP" => "Local / ISP",
            "Internet transit" => "Transit",
            _ => segment,
        };

        /// <summary>
        /// Rows with zero or negative latency did not answer and are left out. Ties on latency go
        /// to the lower jitter.
        /// </summary>
        private ServerPingResult? BestRow() =>
            _pingRows.Where(p => p.LatencyMs > 0)
                     .OrderBy(p => p.LatencyMs)
                     .ThenBy(p => p.JitterMs)
                     .FirstOrDefault();

        /// <summary>
        /// The probe count is a fixed number shown only in the method label; the measurement method
        /// comes from whether the best row needed TCP fallback.
        /// </summary>
        private void RenderLatency()
        {
            var best = BestRow();
            const int probes = 8;
            LatencyMethod.Text = best != null
                ? $"{(best.TcpFallback ? "TCP connect" : "ICMP")} · {probes} probes"
                : $"{probes} probes";
            LatencyCard.ToolTip = _pingRows.Count == 0
                ? null
                : string.Join("\n", _pingRows.Select(r => r.LatencyMs <= 0
                    ? r.Region + ": no answer"
                    : $"{r.Region}: {r.LatencyMs} ms · p95 {r.P95Ms} · jitter {r.JitterMs:0.#} · loss {r.LossPercent:0.#}%" +
                      (r.TcpFallback ? " · TCP connect" : "")));

            if (best == null)
            {
                LatencyValue.Text = "—";
                Tone(LatencyValue, "TextMutedBrush");
                LatencyFill.SetResourceReference(Border.BackgroundProperty, "SuccessBrush");
                SetSegments(LatencyCol0, LatencyCol1, LatencyCol2, 0, 0);
                LatencySub.Text = "p95 — · loss —";
                // "No endpoint answered" appears only once rows exist and the run is no longer
                // running; until then the foot names the endpoint count.
                LatencyFoot.Text = _pingRows.Count > 0 && _run != RunState.Running
                    ? "No endpoint answered"
                    : $"Best of {RouteAnalyzer.GameServers.Length} endpoints";
                return;
            }

            LatencyValue.Text = best.LatencyMs.ToString();
            Tone(LatencyValue, "TextBrightBrush");
            // p95 is raised to at least the median so the second segment is never negative.
            // Example: median 40 and p95 70 give segments of 0.27 and 0.2.
            double p95 = Math.Max(best.P95Ms, best.LatencyMs);
            LatencyFill.SetResourceReference(Border.BackgroundProperty, LatencyToneKey(best.LatencyMs));
            SetSegments(LatencyCol0, LatencyCol1, LatencyCol2,
                best.LatencyMs / LatencyBarFullScaleMs, (p95 - best.LatencyMs) / LatencyBarFullScaleMs);
            LatencySub.Text = $"p95 {(best.P95Ms <= 0 ? "—" : best.P95Ms.ToString())} ms · loss {best.LossPercent:0.#}%";
            var suffix = _run switch
            {
                RunState.Running => " so far",
                RunState.Cancelled or RunState.Failed => " · partial",
                _ => "",
            };
            LatencyFoot.Text = ShortRegion(best.Region) + " · lowest median" + suffix;
        }

        /// <summary>
        /// Under 100 ms is green, 100 to 199 ms is the warning tone, and 200 ms or more is the
        /// danger tone.
        /// </summary>
        internal static string LatencyToneKey(int ms)
        {
            if (ms >= 200) return "DangerBrush";
            return ms < 100 ? "SuccessBrush" : "WarnTextBrush";
        }

        /// <summary>
        /// Example: 10.04 rounds to 10.0, which sits on the limit while the real value is above it,
        /// so it is rounded up to 10.1. Values of 20 and above are shown with no decimal, so 25.3
        /// becomes "25".
        /// </summary>
        internal static string JitterText(double j)
        {
            double shown = Math.Round(j, 1, MidpointRounding.AwayFromZero);
            // Never round a value above the high threshold down onto it.
            if (j > JitterHighMs && shown <= JitterHighMs)
                shown = Math.Ceiling(j * 10) / 10;
            return shown < 20 ? shown.ToString("0.#") : shown.ToString("0");
        }

        /// <summary>
        /// Bands: 5 ms or less is Low, up to JitterHighMs is OK, and above that is High. The bar is
        /// full at 30 ms, and only the High state turns the card border to the warning tone.
        /// </summary>
        private void RenderJitter()
        {
            var best = BestRow();
            if (best == null)
            {
                JitterValue.Text = "—";
                Tone(JitterValue, "TextMutedBrush");
                JitterState.Text = "";
                SetSegments(JitterCol0, null, JitterCol1, 0, 0);
                JitterCard.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                return;
            }

            double jitter = best.JitterMs;
            JitterValue.Text = JitterText(jitter);
            Tone(JitterValue, "TextBrightBrush");
            var state = jitter <= 5 ? "Low" : jitter <= JitterHighMs ? "OK" : "High";
            JitterState.Text = state;
            Tone(JitterState, state == "High" ? "WarnTextBrush" : state == "Low" ? "SuccessBrush" : "TextDimBrush");
            JitterFill.SetResourceReference(Border.BackgroundProperty,
                state == "High" ? "WarnTextBrush" : state == "Low" ? "SuccessBrush" : "TextMutedBrush");
            SetSegments(JitterCol0, null, JitterCol1, Math.Min(jitter, 30) / 30, 0);
            JitterCard.SetResourceReference(Border.BorderBrushProperty, state == "High" ? "WarnChipBorderBrush" : "BorderBrush");
        }

        private void RenderBloat()
        {
            var r = _bloat;
            // Reset on every call because only some branches hide the unit or set a tooltip.
            BloatUnit.Visibility = Visibility.Visible;
            BloatState.ToolTip = null;

            // A running test hides the previous result instead of showing it next to "Running…".
            if (_bloatRunning || r == null)
            {
                BloatGradeRun.Text = _bloatRunning ? "Running…" : "";
                Tone(BloatGradeRun, "TextDimBrush");
                BloatTimeRun.Text = "";
                BloatValue.Text = "—";
                Tone(BloatValue, "TextMutedBrush");
                SetSegments(BloatCol0, BloatCol1, BloatCol2, 0, 0);
                BloatSub.Text = _bloatRunning ? "measuring under load…" : "idle — · ↑— · ↓—";
                return;
            }

            BloatTimeRun.Text = $" · {_bloatAt:HH:mm}";
            Tone(BloatTimeRun, "TextDimBrush");

            switch (BloatOutcomeOf(r))
            {
                case BloatOutcome.NoBaseline:
                    BloatGradeRun.Text = "Couldn't measure";
                    Tone(BloatGradeRun, "WarnTextBrush");
                    BloatState.ToolTip = "No idle ping came back from the test server, so there was nothing to compare the loaded pings against. Some networks block ping while browsing works normally.";
                    BloatValue.Text = "—";
                    Tone(BloatValue, "TextMutedBrush");
                    SetSegments(BloatCol0, BloatCol1, BloatCol2, 0, 0);
                    BloatSub.Text = "no idle ping replies";
                    return;
                case BloatOutcome.Failed:
                    BloatGradeRun.Text = "Couldn't run";
                    Tone(BloatGradeRun, "WarnTextBrush");
                    BloatState.ToolTip = "The load test stopped on an error before it could measure anything.";
                    BloatValue.Text = "—";
                    Tone(BloatValue, "TextMutedBrush");
                    SetSegments(BloatCol0, BloatCol1, BloatCol2, 0, 0);
                    BloatSub.Text = "test error";
                    return;
                default:
                    // A negative loaded ping marks that leg as dropped; the headline value then
                    // reads "dropped", the "ms" unit is hidden, and the bloat segment is drawn at
                    // zero.
                    bool dropped = r.LoadedDownMs < 0 || r.LoadedUpMs < 0;
                    BloatGradeRun.Text = r.Grade + " under load";
                    Tone(BloatGradeRun, r.Grade is "A" or "B" ? "SuccessBrush" : r.Grade == "C" ? "TextBrush" : "WarnTextBrush");
                    BloatState.ToolTip = r.Summary;
                    BloatValue.Text = dropped ? "dropped" : $"+{r.WorstBloatMs:F0}";
                    Tone(BloatValue, "TextBrightBrush");
                    BloatUnit.Visibility = dropped ? Visibility.Collapsed : Visibility.Visible;
                    BloatSub.Text = BloatSubLine(r);
                    SetSegments(BloatCol0, BloatCol1, BloatCol2,
                        r.IdleMs / BloatBarFullScaleMs, dropped ? 0 : r.WorstBloatMs / BloatBarFullScaleMs);
                    return;
            }
        }

        /// <summary>
        /// A missing idle baseline wins over a general failure. A result marked Ok but with a
        /// negative idle ping is also treated as having no baseline.
        /// </summary>
        internal static BloatOutcome BloatOutcomeOf(BufferbloatTester.Result r)
        {
            if (r.NoBaseline || (r.Ok && r.IdleMs < 0)) return BloatOutcome.NoBaseline;
            return r.Ok ? BloatOutcome.Graded : BloatOutcome.Failed;
        }

        /// <summary>
        /// Example: idle 18, upload +30 and a dropped download give "idle 18 · ↑+30 ms · ↓dropped".
        /// The unit sits on the last part with a number, and when the idle ping is missing no part
        /// gets a unit.
        /// </summary>
        internal static string BloatSubLine(BufferbloatTester.Result r)
        {
            bool idleOk = r.IdleMs >= 0;
            // A leg with no idle ping shows a dash, because bloat is measured against the idle
            // value.
            string Leg(double loaded, double bloat) => loaded < 0 ? "dropped" : !idleOk ? "—" : $"+{bloat:F0}";

            var parts = new (string Text, bool HasValue)[]
            {
                ("idle " + (idleOk ? $"{r.IdleMs:F0}" : "—"), idleOk),
                ("↑" + Leg(r.LoadedUpMs, r.UpBloatMs), idleOk && r.LoadedUpMs >= 0),
                ("↓" + Leg(r.LoadedDownMs, r.DownBloatMs), idleOk && r.LoadedDownMs >= 0),
            };
            // The unit goes on the last part that carries a number.
            int last = Array.FindLastIndex(parts, p => p.HasValue);
            return string.Join(" · ", parts.Select((p, i) => i == last ? p.Text + " ms" : p.Text));
        }

        /// <summary>
        /// The card is drawn as filled only when detection finished, found a game connection, and
        /// got reachable stats. Every other case shows dashes and a note explaining why.
        /// </summary>
        private void RenderMatch()
        {
            MatchState.Text = _gamingNow ? "Game detected" : "Idle";
            var match = _match;
            var stats = match?.Stats;
            bool filled = !_matchRunning && match != null && match.Detected && stats != null && stats.Reachable;
            MatchCard.SetResourceReference(FrameworkElement.StyleProperty, filled ? "NtFilledCard" : "DsIdleCard");

            if (filled)
            {
                MatchMedian.Text = stats!.MedianMs.ToString("0");
                // Loss under 10% keeps one decimal, so 2.5 stays "2.5" while 12.4 becomes "12".
                MatchLoss.Text = stats.LossPercent < 10 ? stats.LossPercent.ToString("0.#") : stats.LossPercent.ToString("0");
                Tone(MatchMedian, "TextBrightBrush");
                Tone(MatchLoss, "TextBrightBrush");
                MatchNote.Text = "to server · unconfirmed" + (stats.TcpFallback ? " · TCP" : "") + $" · {_matchAt:HH:mm}";
                MatchNote.ToolTip = $"{match!.Ip}:{match.Port}" +
                                    (string.IsNullOrEmpty(match.Host) ? "" : " (" + match.Host + ")") +
                                    $"\np95 {stats.P95Ms:F0} ms · jitter {stats.JitterMs:F1} ms · {stats.MethodLabel}";
                // The button wording switches to "Measure again" once a measurement is shown.
                BtnMatch.Content = "Measure again →";
                return;
            }

            MatchMedian.Text = "—";
            MatchLoss.Text = "—";
            Tone(MatchMedian, "TextMutedBrush");
            Tone(MatchLoss, "TextMutedBrush");
            MatchNote.ToolTip = null;
            MatchNote.Text = _matchRunning ? "Detecting…"
                : match == null ? (_gamingNow ? "Game running · not measured." : "Needs a game running.")
                : match.Detected ? "Server didn't answer pings." : "No game connection found.";
            BtnMatch.Content = "Detect my match →";
        }

        /// <summary>
        /// The full resolver list is always drawn in the same order: measured rows by latency, then
        /// timeouts, then pending, with the original index breaking ties. Only the top five are
        /// shown.
        /// </summary>
        private void RenderDns()
        {
            DnsList.Children.Clear();
            int total = RouteAnalyzer.DnsServers.Length;

            var rows = RouteAnalyzer.DnsServers
                .Select((server, i) =>
                {
                    var measured = _dnsRows.FirstOrDefault(d => d.Name == server.Name);
                    var state = measured == null ? RowState.Pending
                        : measured.LatencyMs >= 0 ? RowState.Measured : RowState.Timeout;
                    return (Server: server, Result: measured, State: state, Index: i);
                })
                .OrderBy(x => x.State == RowState.Measured ? 0 : x.State == RowState.Timeout ? 1 : 2)
                .ThenBy(x => x.Result?.LatencyMs ?? 0)
                .ThenBy(x => x.Index)
                .ToList();

            var shown = rows.Take(5).ToList();
            // Counts answers among the five rows shown, while the tooltip lists every resolver.
            int answered = shown.Count(x => x.State != RowState.Pending);
            DnsMeta.Text = _dnsRows.Count == 0
                ? "lookup ms · not game ping"
                : $"lookup ms · not game ping · {answered} of {total}";
            DnsMeta.ToolTip = _dnsRows.Count == 0
                ? null
                : string.Join("\n", rows.Select(x => x.Server.Name + ": " +
                    (x.State == RowState.Measured ? $"{x.Result!.LatencyMs} ms" : x.State == RowState.Timeout ? "timeout" : "—")));

            // Bars are scaled to 1.75 times the slowest shown result. Example: with a maximum of
            // 40 ms the scale is 70, so a 20 ms resolver fills 0.29 of its track. The scale is at
            // least 1 when nothing was measured.
            int max = shown.Where(x => x.State == RowState.Measured).Select(x => x.Result!.LatencyMs).DefaultIfEmpty(0).Max();
            double scale = Math.Max(1, max * 1.75);

            foreach (var row in shown)
            {
                bool best = row.Result != null && row.Result.IsRecommended;
                int ms = row.State == RowState.Measured ? row.Result!.LatencyMs : -1;
                var bar = MakeBarRow(row.Server.Name, 132, 28,
                    ms < 0 ? 0 : ms / scale,
                    ms < 0 ? "—" : ms.ToString(),
                    null, best, row.State == RowState.Measured,
                    $"{row.Server.Name} · {row.Server.PrimaryIp} / {row.Server.SecondaryIp}" +
                    (row.State == RowState.Timeout ? " · timed out" : ""));
                DnsList.Children.Add(bar);
            }
            LastRowFlush(DnsList);
        }

        /// <summary>
        /// Two modes. The full list shows TCP-connect times from "Show all", and the short list
        /// uses the main run's "Region" endpoints with each row's own method.
        /// </summary>
        private void RenderAws()
        {
            AwsList.Children.Clear();
            List<RegionRow> rows;
            bool mixedMethods = false;

            if (_awsShowAll && _allRegions != null)
            {
                rows = _allRegions.Select(r =>
                {
                    // A row shows as Testing only while a test is busy, so rows still marked
                    // testing after a cancel go back to Pending.
                    var state = _regionsDone.Contains(r.Region)
                        ? (r.LatencyMs >= 0 ? RowState.Measured : RowState.Timeout)
                        : (_regionsTesting.Contains(r.Region) && _netBusy ? RowState.Testing : RowState.Pending);
                    return new RegionRow(r.Region, r.LatencyMs, true, state,
                        state == RowState.Measured ? $"{r.Region}: {r.LatencyMs} ms (TCP connect)" : r.Region);
                }).ToList();
                AwsMeta.Text = "TCP connect ms · not game servers";
            }
            else
            {
                var names = RouteAnalyzer.GameServers.Where(g => g.Item3 == "Region").Select(g => g.Item1).ToList();
                rows = names.Select(n =>
                {
                    var ping = _pingRows.FirstOrDefault(p => p.Region == n);
                    // In the short list, an endpoint without a result counts as Testing only while
                    // the main run is running.
                    var state = ping == null
                        ? (_run == RunState.Running ? RowState.Testing : RowState.Pending)
                        : (ping.LatencyMs > 0 ? RowState.Measured : RowState.Timeout);
                    var tip = ping == null ? n
                        : ping.LatencyMs > 0
                            ? $"{n}: {ping.LatencyMs} ms · p95 {ping.P95Ms} · jitter {ping.JitterMs:0.#} · loss {ping.LossPercent:0.#}%" +
                              (ping.TcpFallback ? " · TCP connect" : " · ICMP")
                            : n + ": no answer";
                    return new RegionRow(n, ping?.LatencyMs ?? -1, ping?.TcpFallback ?? false, state, tip);
                }).ToList();

                var measured = rows.Where(r => r.State == RowState.Measured).ToList();
                // The meta line names the method only when every measured row used the same one;
                // mixed rows get plain "ms" plus a per-row marker.
                var method = measured.Count == 0
                    ? (_run == RunState.Running ? "Measuring" : _pingRows.Count > 0 ? "No answer" : "Not run yet")
                    : measured.All(r => r.Tcp) ? "TCP connect ms"
                    : measured.All(r => !r.Tcp) ? "ICMP ms"
                    : "ms";
                // When methods are mixed, every row gets a marker cell: "tcp" for measured TCP
                // rows and empty text for the others, so the shared marker column stays aligned.
                mixedMethods = measured.Count > 0 && measured.Any(r => r.Tcp) && measured.Any(r => !r.Tcp);
                AwsMeta.Text = method + " · not game servers";
            }

            // Measured rows come first, fastest first, then testing and pending rows, then
            // timeouts; the original index keeps the order stable within each group.
            var sorted = rows
                .Select((r, i) => (Row: r, Index: i))
                .OrderBy(x => x.Row.State == RowState.Measured ? 0 : x.Row.State == RowState.Timeout ? 2 : 1)
                .ThenBy(x => x.Row.State == RowState.Measured ? x.Row.Ms : 0)
                .ThenBy(x => x.Index)
                .Select(x => x.Row)
                .ToList();

            // Bars are relative to the slowest measured row. Example: with a maximum of 120 ms, a
            // 60 ms row fills half. Every row equal to the minimum is marked best, so ties all get
            // highlighted.
            int max = sorted.Where(r => r.State == RowState.Measured).Select(r => r.Ms).DefaultIfEmpty(0).Max();
            int min = sorted.Where(r => r.State == RowState.Measured).Select(r => r.Ms).DefaultIfEmpty(-1).Min();

            foreach (var row in sorted)
            {
                bool isMeasured = row.State == RowState.Measured;
                var value = isMeasured ? row.Ms.ToString() : row.State == RowState.Testing ? "…" : "—";
                string? marker = mixedMethods ? (isMeasured && row.Tcp ? "tcp" : "") : null;
                var tip = row.Tip + (row.State == RowState.Timeout ? " · no answer" : "");
                AwsList.Children.Add(MakeBarRow(ShortRegion(row.Name), 84, 36,
                    isMeasured && max > 0 ? (double)row.Ms / max : 0,
                    value, marker, isMeasured && row.Ms == min, isMeasured, tip));
            }
            LastRowFlush(AwsList);
            // The button reads "Re-test" once the full list is showing.
            BtnAllRegions.Content = _awsShowAll ? $"Re-test all {AllRegionCount}" : $"Show all {AllRegionCount}";
        }

        /// <summary>
        /// Removes the bottom spacing from the last row, so the list ends flush with its card.
        /// </summary>
        private static void LastRowFlush(Panel list)
        {
            if (list.Children.Count > 0 && list.Children[list.Children.Count - 1] is FrameworkElement last)
                last.Margin = new Thickness(0);
        }

        /// <summary>
        /// Six columns: name, gap, bar, gap, value and marker. The shared size groups line up the
        /// value and marker columns across rows inside a Grid shared-size scope.
        /// </summary>
        private FrameworkElement MakeBarRow(string name, double nameWidth, double valueMinWidth, double fraction,
            string value, string? marker, bool best, bool measured, string tooltip)
        {
            var grid = new Grid
            {
                Height = 22,
                Margin = new Thickness(0, 0, 0, 4),
                Background = Brushes.Transparent,
                ToolTip = tooltip,
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(nameWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = valueMinWidth, SharedSizeGroup = "BarValue" });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "BarMarker" });

            var label = new TextBlock
            {
                Text = name,
                FontSize = 13,
                FontWeight = best ? FontWeights.Medium : FontWeights.Normal,
            };
            label.SetResourceReference(FrameworkElement.StyleProperty, "DsText");
            Tone(label, best ? "TextBrightBrush" : "TextBrush");

            // The fraction is clamped to 0..1 and mapped onto the 0..100 range of the ProgressBar.
            var bar = new ProgressBar
            {
                Value = Math.Clamp(fraction, 0, 1) * 100,
                VerticalAlignment = VerticalAlignment.Center,
            };
            bar.SetResourceReference(FrameworkElement.StyleProperty, "DsBar");
            bar.SetResourceReference(Control.ForegroundProperty, best ? "SuccessBrush" : "TextMutedBrush");
            Grid.SetColumn(bar, 2);

            var number = new TextBlock
            {
                Text = value,
                TextAlignment = TextAlignment.Right,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            number.SetResourceReference(FrameworkElement.StyleProperty, "DsMono");
            Tone(number, best ? "SuccessBrush" : measured ? "TextBrush" : "TextMutedBrush");
            Grid.SetColumn(number, 4);

            grid.Children.Add(label);
            grid.Children.Add(bar);
            grid.Children.Add(number);

            if (marker != null)
            {
                var tag = new TextBlock { Text = marker, Margin = new Thickness(5, 0, 0, 0) };
                tag.SetResourceReference(FrameworkElement.StyleProperty, "DsMonoSmall");
                Tone(tag, "TextMutedBrush");
                Grid.SetColumn(tag, 5);
                grid.Children.Add(tag);
            }
            return grid;
        }

        /// <summary>
        /// Draws the finished trace when one exists, otherwise the live hops. The chart grid is
        /// cleared and rebuilt on every call, including per hop during a trace.
        /// </summary>
        private void RenderTrace()
        {
            TraceChart.Children.Clear();
            TraceChart.ColumnDefinitions.Clear();
            TraceChart.RowDefinitions.Clear();

            var hops = _lastTrace?.Hops ?? _traceHops;
            // True between a cancel request and the tracer returning, so the button can read
            // "Cancelling…".
            bool cancelling = _traceRunning && (_cts?.IsCancellationRequested ?? false);
            TraceLabel.Text = _traceRunning && _traceStandalone
                ? (cancelling ? "Cancelling…" : "Cancel trace")
                : hops.Count > 0 ? "Trace again" : "Trace route";
            TraceIcon.Visibility = _traceRunning && _traceStandalone ? Visibility.Collapsed : Visibility.Visible;

            if (hops.Count == 0)
            {
                TraceEmpty.Visibility = Visibility.Visible;
                TraceEmpty.Text = _traceRunning ? "Tracing…" : _traceCancelled ? "Trace cancelled" : "Not traced yet";
                TraceMeta.Text = _traceRunning ? _traceTarget : "";
                return;
            }

            TraceEmpty.Visibility = Visibility.Collapsed;
            int replied = hops.Count(x => x.RttMs >= 0);
            TraceMeta.Text = _traceRunning
                ? $"{_traceTarget} · hop {hops.Count}…"
                : $"{_traceTarget} · {replied} of {hops.Count} replied · " +
                  ((_lastTrace?.ReachedTarget ?? false) ? "reached" : _traceCancelled ? "cancelled" : "stopped");

            // At least 12 columns, so a short trace keeps narrow bars instead of stretching a few
            // hops across the chart.
            int columns = Math.Max(hops.Count, 12);
            for (int c = 0; c < columns; c++)
                TraceChart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TraceChart.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            TraceChart.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            TraceChart.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Bars scale to the highest replying RTT; with no replies the scale is 1, to avoid
            // dividing by zero.
            double maxRtt = hops.Where(x => x.RttMs >= 0).Select(x => x.RttMs).DefaultIfEmpty(0).Max();
            double scale = maxRtt > 0 ? maxRtt : 1;
            // Only a bottleneck that adds at least StrongJumpMs is drawn as a split bar with a "+N
            // ms" label.
            var strong = _lastTrace?.Bottleneck != null && _lastTrace.BottleneckAddedMs >= StrongJumpMs
                ? _lastTrace.Bottleneck
                : null;
            // The slowest replying hop gets a plain RTT label, unless it is also the strong hop,
            // which already carries the added-ms label.
            var peak = hops.Where(x => x.RttMs >= 0).OrderByDescending(x => x.RttMs).FirstOrDefault();

            for (int i = 0; i < hops.Count; i++)
            {
                var hop = hops[i];
                // The first cell's label is anchored left and a cell in the last column is
                // anchored right, so the labels are not cut off at the chart edges. With fewer
                // than 12 hops, no hop sits in the last column.
                int edge = i == 0 ? -1 : i == columns - 1 ? 1 : 0;
                var cell = BuildHopCell(hop, scale,
                    ReferenceEquals(hop, strong) ? _lastTrace!.BottleneckAddedMs : -1,
                    ReferenceEquals(hop, peak) && !ReferenceEquals(hop, strong),
                    edge, _traceCompact);
                Grid.SetColumn(cell, i);
                TraceChart.Children.Add(cell);
            }

            // Runs of three or more silent hops get one "no reply" caption.
            int start = 0;
            // Example: hops at indexes 4 to 7 all silent give one caption spanning four columns
            // from column 4. Runs of one or two silent hops get no caption, and compact mode skips
            // captions altogether.
            while (start < hops.Count && !_traceCompact)
            {
                if (hops[start].RttMs >= 0)
                {
                    start++;
                    continue;
                }
                int end = start;
                while (end < hops.Count && hops[end].RttMs < 0) end++;
                if (end - start >= 3)
                {
                    var caption = new TextBlock
                    {
                        Text = "no reply",
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 26),
                        IsHitTestVisible = false,
                    };
                    caption.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
                    Tone(caption, "TextMutedBrush");
                    Grid.SetColumn(caption, start);
                    Grid.SetColumnSpan(caption, end - start);
                    TraceChart.Children.Add(caption);
                }
                start = end;
            }

            // Consecutive hops with the same axis group share one labelled border along the bottom
            // row. The group holding the strong hop is drawn in the accent and warning tones.
            int strongIndex = strong == null ? -1 : hops.FindIndex(x => ReferenceEquals(x, strong));
            int groupStart = 0;
            for (int u = 1; u <= hops.Count; u++)
            {
                // The loop runs to hops.Count inclusive, so the final group is closed when the
                // index passes the last hop.
                if (u < hops.Count && AxisGroup(hops, u) == AxisGroup(hops, groupStart)) continue;

                bool holdsStrong = strongIndex >= groupStart && strongIndex < u;
                var groupName = AxisGroup(hops, groupStart);
                var text = new TextBlock { Text = groupName, FontSize = 12, TextTrimming = TextTrimming.None };
                text.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
                Tone(text, holdsStrong ? "WarnTextBrush" : "TextDimBrush");
                var axis = new Border
                {
                    BorderThickness = new Thickness(0, 2, 0, 0),
                    Padding = new Thickness(0, 8, 0, 0),
                    Margin = new Thickness(2.5, 0, 2.5, 0),
                    Child = text,
                    Background = Brushes.Transparent,
                    ToolTip = groupName,
                };
                axis.SetResourceReference(Border.BorderBrushProperty, holdsStrong ? "AccentBrush" : "ControlBorderBrush");
                // Hide the label rather than clip it when the segment is too narrow.
                axis.SizeChanged += (_, _) =>
                    text.Visibility = TextWidth(text) <= axis.ActualWidth + 0.5 ? Visibility.Visible : Visibility.Hidden;
                Grid.SetRow(axis, 2);
                Grid.SetColumn(axis, groupStart);
                Grid.SetColumnSpan(axis, u - groupStart);
                TraceChart.Children.Add(axis);
                groupStart = u;
            }
        }

        /// <summary>
        /// A Destination hop after the first takes its predecessor's group, following back through
        /// any run of Destination hops. An unknown segment is placed by position: indexes 0 to 2
        /// count as Local / ISP, 3 to 7 as ISP backbone, and 8 and beyond as Transit.
        /// </summary>
        private static string AxisGroup(List<TraceHop> hops, int i)
        {
            var segment = hops[i].Segment;
            if (segment == "Destination" && i > 0) return AxisGroup(hops, i - 1);
            return segment switch
            {
                "Local" or "Local/ISP" or "Destination" => "Local / ISP",
                "ISP backbone" => "ISP backbone",
                "Internet transit" => "Transit",
                _ => i <= 2 ? "Local / ISP" : i > 7 ? "Transit" : "ISP backbone",
            };
        }

        /// <summary>
        /// A height of 0 (not laid out yet) never counts as compact. Example: 80 px minus 36 leaves
        /// 44, below the 46 px needed, so the chart goes compact.
        /// </summary>
        internal static bool TraceIsCompact(double chartHeight) =>
            chartHeight > 0 && chartHeight - TraceAxisAndGapPx < TraceMinBarAreaForLabelsPx;

        /// <summary>
        /// Repaints only when compact mode flips, so the resize handler does not rebuild the chart
        /// on every size change.
        /// </summary>
        private void SyncTraceCompact()
        {
            var compact = TraceIsCompact(TraceChart.ActualHeight);
            if (compact == _traceCompact) return;
            _traceCompact = compact;
            RenderTrace();
        }

        /// <summary>
        /// A silent hop is a dashed outline of fixed height. A replying hop has three rows: empty
        /// space, the label row, and a bar row weighted by RTT/scale. Example: scale 100 and RTT 40
        /// give star weights of 0.6 and 0.4, with the bar at least 4 px tall.
        /// </summary>
        private FrameworkElement BuildHopCell(TraceHop h, double scale, double addedMs, bool isPeak, int edge, bool compact)
        {
            var cell = new Grid { Background = Brushes.Transparent, Margin = new Thickness(2.5, 0, 2.5, 0) };
            cell.ToolTip = h.RttMs < 0
                ? $"Hop {h.Hop} · no reply"
                : $"Hop {h.Hop} · {h.Ip}" +
                  (string.IsNullOrEmpty(h.Host) ? "" : " · " + h.Host) +
                  $" · {h.RttMs:F0} ms · {h.LossPercent:F0}% loss" +
                  (string.IsNullOrEmpty(h.Segment) ? "" : " · " + h.Segment);

            if (h.RttMs < 0)
            {
                var silent = new Rectangle
                {
                    Height = compact ? 10 : 18,
                    RadiusX = 3,
                    RadiusY = 3,
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 3, 2 },
                    VerticalAlignment = VerticalAlignment.Bottom,
                    SnapsToDevicePixels = true,
                };
                silent.SetResourceReference(Shape.StrokeProperty, "ControlBorderBrush");
                cell.Children.Add(silent);
                return cell;
            }

            double share = Math.Clamp(h.RttMs / scale, 0, 1);
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1 - share, GridUnitType.Star) });
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(compact ? 0 : HopLabelRowPx) });
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(share, GridUnitType.Star), MinHeight = 4 });

            FrameworkElement bar;
            // The strong hop's bar splits into the added delay (accent, on top) and the delay
            // before it. Example: RTT 70 with 40 added puts 40/70 of the bar in the accent and
            // 30/70 in the muted tone.
            if (addedMs > 0)
            {
                double before = Math.Max(0, h.RttMs - addedMs);
                var stack = new Grid();
                stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(addedMs, GridUnitType.Star) });
                stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(before, GridUnitType.Star) });
                var jump = new Border { CornerRadius = new CornerRadius(3, 3, 0, 0) };
                jump.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                var baseline = new Border();
                baseline.SetResourceReference(Border.BackgroundProperty, "TextMutedBrush");
                Grid.SetRow(baseline, 1);
                stack.Children.Add(jump);
                stack.Children.Add(baseline);
                bar = stack;
            }
            else
            {
                var plain = new Border { CornerRadius = new CornerRadius(3, 3, 0, 0) };
                plain.SetResourceReference(Border.BackgroundProperty, "TextMutedBrush");
                bar = plain;
            }
            Grid.SetRow(bar, 2);
            cell.Children.Add(bar);

            if ((addedMs > 0 || isPeak) && !compact)
            {
                var label = new TextBlock
                {
                    Text = addedMs > 0 ? $"+{addedMs:F0} ms" : $"{h.RttMs:F0} ms",
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    TextAlignment = edge < 0 ? TextAlignment.Left : edge > 0 ? TextAlignment.Right : TextAlignment.Center,
                    HorizontalAlignment = edge < 0 ? HorizontalAlignment.Left : edge > 0 ? HorizontalAlignment.Right : HorizontalAlignment.Center,
                    Margin = new Thickness(edge < 0 ? 0 : -40, 0, edge > 0 ? 0 : -40, 6),
                };
                label.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
                Tone(label, addedMs > 0 ? "WarnTextBrush" : "TextDimBrush");
                Grid.SetRow(label, 1);
                cell.Children.Add(label);
            }
            return cell;
        }

        /// <summary>
        /// Measures the text with FormattedText at the element's own DPI, using its font settings;
        /// any failure returns 0.
        /// </summary>
        private static double TextWidth(TextBlock tb)
        {
            try
            {
                var dpi = VisualTreeHelper.GetDpi(tb);
                var formatted = new FormattedText(
                    tb.Text ?? "",
                    CultureInfo.CurrentUICulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
                    tb.FontSize,
                    Brushes.Black,
                    dpi.PixelsPerDip);
                return formatted.WidthIncludingTrailingWhitespace;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Rebuilds the clip on every resize of the inner element, using the track's top-left
        /// corner radius for all corners.
        /// </summary>
        private static void ClipTrack(Border track)
        {
            if (track.Child is not FrameworkElement inner) return;
            double radius = track.CornerRadius.TopLeft;
            inner.SizeChanged += (_, e) =>
                inner.Clip = new RectangleGeometry(new Rect(e.NewSize), radius, radius);
        }

        /// <summary>
        /// Sets three star columns so the first two fill fa and fb of the track and the rest takes
        /// what is left. Non-finite inputs become 0, and fb is limited to what fa leaves. Example:
        /// fa 0.8 and fb 0.5 give 0.8, 0.2 and 0.
        /// </summary>
        private static void SetSegments(ColumnDefinition a, ColumnDefinition? b, ColumnDefinition rest, double fa, double fb)
        {
            fa = double.IsFinite(fa) ? Math.Clamp(fa, 0, 1) : 0;
            fb = b == null || !double.IsFinite(fb) ? 0 : Math.Clamp(fb, 0, 1 - fa);
            a.Width = new GridLength(fa, GridUnitType.Star);
            if (b != null) b.Width = new GridLength(fb, GridUnitType.Star);
            rest.Width = new GridLength(Math.Max(0, 1 - fa - fb), GridUnitType.Star);
        }

        /// <summary>
        /// Uses a resource reference, so the colour follows a theme change without another render.
        /// </summary>
        private static void Tone(FrameworkElement el, string brushKey)
        {
            el.SetResourceReference(TextElement.ForegroundProperty, brushKey);
        }

        private static void Tone(Run run, string brushKey)
        {
            run.SetResourceReference(TextElement.ForegroundProperty, brushKey);
        }

        /// <summary>
        /// Splits on the first " — ". The part before it is kept when it starts with "US " or
        /// equals "Bahrain", otherwise the part after it. Example: "US East — Virginia" gives "US
        /// East", and a name without the separator is returned unchanged.
        /// </summary>
        internal static string ShortRegion(string region)
        {
            if (string.IsNullOrEmpty(region)) return "";
            int dash = region.IndexOf(" — ", StringComparison.Ordinal);
            if (dash < 0) return region;
            var head = region.Substring(0, dash);
            var tail = region.Substring(dash + 3);
            return head.StartsWith("US ", StringComparison.Ordinal) || head == "Bahrain" ? head : tail;
        }

        // -- DNS apply / restore ------------------------------------------------

        private static DnsApplyResult ApplyDnsSettings(DnsTestResult dns)
        {
            // Both addresses must parse as IP addresses before any command runs, so a bad entry
            // changes nothing.
            if (!IPAddress.TryParse(dns.PrimaryIp, out _) || !IPAddress.TryParse(dns.SecondaryIp, out _))
                return DnsApplyResult.NotApplied;

            var nic = ResolveActiveAdapter();
            if (nic == null) return DnsApplyResult.NotApplied;
            // The sanitized name goes inside quoted netsh arguments; an empty result stops the
            // apply before anything is written.
            var name = SanitizeAdapterName(nic.Name);
            if (string.IsNullOrWhiteSpace(name)) return DnsApplyResult.NotApplied;

            // The snapshot is taken before the first command that changes anything. It returns
            // false when this adapter already has a record, which keeps the settings from before
            // the very first change.
            bool captured = CaptureDnsSnapshot(nic, name);
            // Sets the primary as the only static server, replacing whatever the adapter had.
            int primary = RunDnsCmd("netsh", "interface ip set dns name=\"" + name + "\" static " + dns.PrimaryIp, 12000);
            if (primary != 0)
            {
                RunDnsCmd("ipconfig", "/flushdns", 5000);
                // A clean refusal changed nothing, so the fresh snapshot is not needed.
                if (primary > 0 && captured) RemoveDnsSnapshot(nic.Id);
                // A positive exit code means netsh refused the change and nothing was applied.
                // Zero or negative, including the -1 for a timeout, leaves it unknown whether the
                // change took effect, so the snapshot is kept.
                return primary <= 0 ? DnsApplyResult.Unconfirmed : DnsApplyResult.NotApplied;
            }

            // Adds the secondary as the second entry; a failure here leaves the primary in place,
            // which is reported as PrimaryOnly.
            int secondary = RunDnsCmd("netsh", $"interface ip add dns name=\"{name}\" {dns.SecondaryIp} index=2", 12000);
            RunDnsCmd("ipconfig", "/flushdns", 5000);
            return secondary != 0 ? DnsApplyResult.PrimaryOnly : DnsApplyResult.Applied;
        }

        /// <summary>
        /// User-facing wording for each apply outcome; the same text goes to the log, the status
        /// line and, for partial outcomes, a warning box.
        /// </summary>
        private static string DescribeApply(DnsTestResult dns, DnsApplyResult r) => r switch
        {
            DnsApplyResult.Applied => $"DNS set to {dns.Name}: {dns.PrimaryIp} / {dns.SecondaryIp}",
            DnsApplyResult.PrimaryOnly => $"DNS partly set to {dns.Name}: the primary ({dns.PrimaryIp}) is active, but Windows refused " +
                                          $"the secondary ({dns.SecondaryIp}). Your resolver HAS changed.",
            DnsApplyResult.Unconfirmed => $"Windows did not confirm the change to {dns.Name} ({dns.PrimaryIp}) in time — it may or may " +
                                          "not have applied. Check your adapter, or put the saved settings back.",
            DnsApplyResult.NotApplied => "DNS was not applied — your adapter still has the settings it had before.",
            _ => "The DNS change could not be confirmed — check your adapter settings.",
        };

        /// <summary>
        /// Prefers an adapter that is up, is neither loopback nor tunnel, and has a gateway other
        /// than 0.0.0.0. Otherwise it takes the first such adapter that is up, and it returns null
        /// when there is none or the query throws.
        /// </summary>
        private static NetworkInterface? ResolveActiveAdapter()
        {
            try
            {
                var up = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up &&
                                 ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                 ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .ToList();
                return up.FirstOrDefault(ni => ni.GetIPProperties().GatewayAddresses
                           .Any(g => g.Address != null && !g.Address.Equals(IPAddress.Any)))
                       ?? up.FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps only letters, digits, spaces and - _ ( ) . so the name cannot carry a quote that
        /// would end the quoted netsh argument. A null name becomes empty.
        /// </summary>
        private static string SanitizeAdapterName(string? name) =>
            new string((name ?? "").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' ||
                                               c == '(' || c == ')' || c == '.').ToArray()).Trim();

        /// <summary>
        /// Returns true only when a new record was written. Registry values separated by spaces are
        /// turned into commas before sanitizing, and an empty value records the adapter as on DHCP.
        /// </summary>
        private static bool CaptureDnsSnapshot(NetworkInterface nic, string adapterName)
        {
            try
            {
                var guid = nic.Id;
                if (!IsAdapterGuid(guid)) return false;
                var snaps = LoadDnsSnapshots();
                // Never overwrite the first snapshot: it holds the settings from before any change.
                if (snaps.Any(s => string.Equals(s.Guid, guid, StringComparison.OrdinalIgnoreCase))) return false;

                // Values that fail sanitization are recorded as tampered with an empty list, so a
                // later restore sets DHCP instead of writing them back.
                var (servers, tampered) = DnsSafety.SanitizeDnsServers(ReadStaticDnsFromRegistry(guid).Replace(' ', ','));
                snaps.Add(new DnsSnapshot
                {
                    Guid = guid,
                    Adapter = adapterName,
                    Dns = tampered ? new List<string>() : servers,
                    Tampered = tampered,
                });
                SaveDnsSnapshots(snaps);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// NameServer holds the statically set servers for that interface GUID. It is empty when
        /// the adapter is on automatic DNS, when the key is missing, or when reading fails.
        /// </summary>
        private static string ReadStaticDnsFromRegistry(string guid)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    "SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + guid);
                return key?.GetValue("NameServer") as string ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Accepts only hex digits, dashes and braces up to 64 characters, so a GUID read from the
        /// file can be joined into the registry path as it is.
        /// </summary>
        private static bool IsAdapterGuid(string guid) =>
            !string.IsNullOrEmpty(guid) && guid.Length <= 64 &&
            guid.All(c => char.IsAsciiHexDigit(c) || c == '-' || c == '{' || c == '}');

        /// <summary>
        /// Records with a bad GUID or a blank adapter name are skipped. Each record's DNS text is
        /// sanitized again and OR-ed with its stored tampered flag. A parse error returns whatever
        /// was read before it, and a missing file gives an empty list.
        /// </summary>
        private static List<DnsSnapshot> LoadDnsSnapshots()
        {
            var list = new List<DnsSnapshot>();
            try
            {
                if (!File.Exists(DnsSnapFile)) return list;
                using var doc = JsonDocument.Parse(File.ReadAllText(DnsSnapFile));
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;

                foreach (var item in doc.RootElement.EnumerateArray())
                {
                    var guid = item.TryGetProperty("guid", out var g) ? g.GetString() ?? "" : "";
                    var adapter = SanitizeAdapterName(item.TryGetProperty("adapter", out var a) ? a.GetString() ?? "" : "");
                    var dns = item.TryGetProperty("dns", out var d) ? d.GetString() ?? "" : "";
                    var flagged = item.TryGetProperty("tampered", out var t) && t.ValueKind == JsonValueKind.True;
                    if (!IsAdapterGuid(guid) || string.IsNullOrWhiteSpace(adapter)) continue;

                    var (servers, tampered) = DnsSafety.SanitizeDnsServers(dns);
                    tampered |= flagged;
                    list.Add(new DnsSnapshot
                    {
                        Guid = guid,
                        Adapter = adapter,
                        Dns = tampered ? new List<string>() : servers,
                        Tampered = tampered,
                    });
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// An empty list deletes the file, so "no snapshot" and "no file" mean the same thing.
        /// Otherwise the JSON is written to a .tmp file and moved over the real one.
        /// </summary>
        private static void SaveDnsSnapshots(List<DnsSnapshot> snaps)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DnsSnapFile)!);
                if (snaps.Count == 0)
                {
                    try { File.Delete(DnsSnapFile); } catch { }
                    return;
                }

                var sb = new StringBuilder("[");
                for (int i = 0; i < snaps.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"guid\":\"").Append(snaps[i].Guid)
                      .Append("\",\"adapter\":\"").Append(snaps[i].Adapter)
                      .Append("\",\"dns\":\"").Append(string.Join(",", snaps[i].Dns))
                      .Append("\",\"tampered\":").Append(snaps[i].Tampered ? "true" : "false")
                      .Append('}');
                }
                sb.Append(']');

                var tmp = DnsSnapFile + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                File.Move(tmp, DnsSnapFile, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Drops every record for the GUID, ignoring case, and rewrites the file only when
        /// something was removed.
        /// </summary>
        private static void RemoveDnsSnapshot(string guid)
        {
            try
            {
                var snaps = LoadDnsSnapshots();
                if (snaps.RemoveAll(s => string.Equals(s.Guid, guid, StringComparison.OrdinalIgnoreCase)) > 0)
                    SaveDnsSnapshots(snaps);
            }
            catch
            {
            }
        }

        // Returns the snapshots that could not be restored (kept for a retry) and a log line per adapter.
        private static (List<DnsSnapshot> Remaining, List<string> Log) RevertDnsSnapshots(List<DnsSnapshot> snaps)
        {
            var remaining = new List<DnsSnapshot>();
            var log = new List<string>();
            foreach (var snap in snaps)
            {
                var name = CurrentAdapterName(snap.Guid) ?? snap.Adapter;
                if (string.IsNullOrWhiteSpace(name))
                {
                    remaining.Add(snap);
                    log.Add("  ⚠ " + snap.Adapter + ": adapter not found — nothing changed on it");
                    continue;
                }

                bool ok;
                if (snap.Dns.Count == 0)
                {
                    ok = RunDnsCmd("netsh", "interface ip set dns name=\"" + name + "\" source=dhcp", 12000) == 0;
                    log.Add(ok ? "  ✓ " + name + ": DNS back to automatic (DHCP)" : "  ⚠ " + name + ": could not set DNS back to automatic");
                }
                else
                {
                    ok = RunNetshDns("interface ip set dns name=\"" + name + "\" static " + snap.Dns[0]);
                    for (int i = 1; i < snap.Dns.Count && ok; i++)
                        ok = RunNetshDns($"interface ip add dns name=\"{name}\" {snap.Dns[i]} index={i + 1}");
                    log.Add(ok
                        ? "  ✓ " + name + ": DNS restored to " + string.Join(", ", snap.Dns)
                        : "  ⚠ " + name + ": could not restore " + string.Join(", ", snap.Dns));
                }
                if (!ok) remaining.Add(snap);
            }
            // A single cache flush after all adapters, whether or not each one succeeded.
            RunDnsCmd("ipconfig", "/flushdns", 5000);
            return (remaining, log);
        }

        /// <summary>
        /// Used when no snapshot exists: sets the active adapter to DHCP and reports whether netsh
        /// returned 0.
        /// </summary>
        private static (bool Ok, List<string> Log) ResetActiveAdapterToAutomatic()
        {
            var log = new List<string>();
            var nic = ResolveActiveAdapter();
            var name = nic == null ? "" : SanitizeAdapterName(nic.Name);
            if (string.IsNullOrWhiteSpace(name))
            {
                log.Add("  ⚠ No active network adapter found — nothing was changed.");
                return (false, log);
            }
            bool ok = RunDnsCmd("netsh", "interface ip set dns name=\"" + name + "\" source=dhcp", 12000) == 0;
            RunDnsCmd("ipconfig", "/flushdns", 5000);
            log.Add(ok ? "  ✓ " + name + ": DNS set to automatic (DHCP)" : "  ⚠ " + name + ": could not set DNS to automatic");
            return (ok, log);
        }

        /// <summary>
        /// Tries with validate=no first and, if that does not return 0, runs the same command
        /// without it.
        /// </summary>
        private static bool RunNetshDns(string args)
        {
            if (RunDnsCmd("netsh", args + " validate=no", 12000) == 0) return true;
            return RunDnsCmd("netsh", args, 12000) == 0;
        }

        /// <summary>
        /// Returns null when no adapter with that GUID exists, when its sanitized name is blank, or
        /// when the query throws.
        /// </summary>
        private static string? CurrentAdapterName(string guid)
        {
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => string.Equals(n.Id, guid, StringComparison.OrdinalIgnoreCase));
                if (nic == null) return null;
                var name = SanitizeAdapterName(nic.Name);
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gives the button title, the tooltip and the confirmation text. With no snapshot, all
        /// three say the action only resets to DHCP. The title says "Reset" only when every saved
        /// record is tampered.
        /// </summary>
        private static (string Title, string Tooltip, string Confirm) BuildRevertCopy(List<DnsSnapshot> snaps)
        {
            if (snaps.Count == 0)
            {
                return ("Reset DNS to Automatic",
                    "No saved DNS snapshot on this PC — this does NOT restore settings you made yourself. It sets the active adapter's DNS to automatic (DHCP), the Windows default.",
                    "There is no saved snapshot of your previous DNS, so this cannot restore your old settings.\n\nInstead it will set your active adapter's DNS to AUTOMATIC (DHCP) — the Windows default, where your router hands out the resolver.\n\nContinue?");
            }

            var lines = string.Join("\n", snaps.Select(s => "  • " + DescribeSnapshot(s)));
            return (snaps.All(s => s.Tampered) ? "Reset DNS to Automatic" : "Restore Previous DNS",
                "Puts back what your adapter had before we changed it:\n" + lines,
                "Restore DNS to what it was before BRUTAL Optimizer changed it?\n\n" + lines + "\n\nYour DNS cache is flushed afterwards.\n\nContinue?");
        }

        /// <summary>
        /// One line per adapter: saved servers, DHCP as it was before, or DHCP because the saved
        /// values could not be read.
        /// </summary>
        private static string DescribeSnapshot(DnsSnapshot s)
        {
            if (s.Tampered)
                return s.Adapter + " → automatic (DHCP) — the saved values couldn't be read, so we won't guess at them";
            return s.Dns.Count != 0
                ? s.Adapter + " → " + string.Join(", ", s.Dns)
                : s.Adapter + " → automatic (DHCP), which is what it was on";
        }

        /// <summary>
        /// Reads the file on the thread pool and updates the revert button. The button stays
        /// enabled even with no snapshot, because then it resets to DHCP.
        /// </summary>
        private async Task SyncDnsRevertUiAsync()
        {
            List<DnsSnapshot> snaps;
            try
            {
                snaps = await Task.Run(LoadDnsSnapshots);
            }
            catch
            {
                snaps = new List<DnsSnapshot>();
            }
            if (!IsLoaded) return;

            _dnsSnapshots = snaps;
            var (title, tooltip, _) = BuildRevertCopy(snaps);
            RevertLabel.Text = CompactRevertLabel(snaps);
            AutomationProperties.SetName(BtnRevertDns, RevertLabel.Text + ": " + title);
            BtnRevertDns.ToolTip = tooltip;
            BtnRevertDns.IsEnabled = !_dnsRevertBusy;
        }

        private async void RevertDns_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _dnsRevertBusy) return;

            // Uses the cached list from the last sync; a list that has not loaded yet counts as no
            // snapshot, and the confirmation text says so.
            var snaps = _dnsSnapshots ?? new List<DnsSnapshot>();
            bool hadSnapshot = snaps.Count > 0;
            if (MessageBox.Show(BuildRevertCopy(snaps).Confirm, "Restore DNS",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            _dnsRevertBusy = true;
            BtnRevertDns.IsEnabled = false;
            EnsureLogVisible();
            AppendLog(hadSnapshot ? "── Restoring DNS ──" : "── Setting DNS to automatic (no saved snapshot) ──");

            try
            {
                var (ok, log) = await Task.Run(() =>
                {
                    // With no snapshot, only the active adapter is reset; with snapshots, each
                    // saved adapter is restored.
                    if (snaps.Count == 0) return ResetActiveAdapterToAutomatic();
                    var (remaining, lines) = RevertDnsSnapshots(snaps);
                    // Only the records that failed are kept, so a full success deletes the file
                    // and a partial one leaves the rest for a retry.
                    SaveDnsSnapshots(remaining);
                    return (remaining.Count == 0, lines);
                });
                if (!IsLoaded) return;

                foreach (var line in log) AppendLog(line);
                AppendLog(ok
                    ? (hadSnapshot ? "── DNS restored ──" : "── DNS set to automatic ──")
                    : "── Incomplete — see the lines above ──");
                StatusText.Text = ok
                    ? (hadSnapshot
                        ? "DNS restored — the settings we saved before applying are back."
                        : "DNS set to automatic (DHCP). No snapshot existed, so nothing you set yourself was restored.")
                    : "Incomplete — some adapters could not be set (details in the log).";
                // Clearing the applied name makes the Apply button usable again for the
                // recommended resolver.
                _dnsAppliedName = null;
                SyncApplyButton();
                if (!ok)
                {
                    MessageBox.Show("Some adapters could not be set back. The saved snapshot was kept so you can try again, and you can also set DNS manually in Windows Network Settings.",
                        "Restore DNS", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                if (IsLoaded)
                {
                    AppendLog("  ⚠ DNS restore failed: " + ex.Message);
                    MessageBox.Show("Could not restore DNS: " + ex.Message, "Restore DNS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                _dnsRevertBusy = false;
                // Reloads the snapshot file, so the button label shows what is left after a
                // partial restore.
                if (IsLoaded) await SyncDnsRevertUiAsync();
            }
        }

        /// <summary>
        /// After confirmation, runs four stack-reset commands in order on the thread pool and asks
        /// for a restart at the end.
        /// </summary>
        private async void RepairNetwork_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            if (MessageBox.Show(
                    "Reset the Windows network stack to defaults?\n\nThis runs:\n  • netsh winsock reset\n  • netsh int ip reset\n  • netsh int tcp reset\n  • ipconfig /flushdns\n\nIt recovers from broken/aggressive network tweaks. A RESTART is required to finish.",
                    "Repair Network Stack", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            BtnRepairNet.IsEnabled = false;
            try
            {
                AppendLog("── Repairing network stack ──");
                var steps = new (string Exe, string Args, string Label)[]
                {
                    ("netsh", "winsock reset", "Winsock reset"),
                    ("netsh", "int ip reset", "TCP/IP reset"),
                    ("netsh", "int tcp reset", "TCP global reset"),
                    ("ipconfig", "/flushdns", "DNS cache flush"),
                };
                await Task.Run(() =>
                {
                    foreach (var (exe, args, label) in steps)
                    {
                        try
                        {
                            // AppendLog can be called from this worker thread because it posts
                            // each line to the dispatcher.
                            RunDnsCmd(exe, args, 5000);
                            AppendLog("  ✓ " + label);
                        }
                        catch (Exception ex)
                        {
                            AppendLog("  ⚠ " + label + " failed: " + ex.Message);
                        }
                    }
                });
            }
            finally
            {
                if (IsLoaded) BtnRepairNet.IsEnabled = true;
            }

            // The completion line and restart prompt are skipped when the page unloaded during the
            // reset.
            if (!IsLoaded) return;
            AppendLog("── Network stack reset complete — please RESTART your PC ──");
            MessageBox.Show("Network stack reset. Please restart your PC to complete the repair.",
                "BRUTAL Optimizer", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // Runs a system tool from the Windows system directory; -1 when it could not start or timed out.
        private static int RunDnsCmd(string exe, string args, int timeoutMs = 5000)
        {
            // Builds the full path under the system directory and adds ".exe" when missing, so the
            // tool is found there and not through the search path.
            var psi = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe : exe + ".exe"),
                args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var proc = Process.Start(psi);
            if (proc == null) return -1;
            // Both output streams are read asynchronously so the child cannot block on a full pipe
            // before WaitForExit returns.
            var stdout = proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed and -1 is returned, which
            // ApplyDnsSettings treats as unconfirmed.
            if (!proc.WaitForExit(timeoutMs))
            {
                try { proc.Kill(true); } catch { }
                return -1;
            }
            // Waits up to 2 seconds for the stream reads before returning the exit code.
            try { Task.WaitAll(new Task[] { stdout, stderr }, 2000); } catch { }
            return proc.ExitCode;
        }

        /// <summary>
        /// Can be called from any thread: the append and the scroll are posted to the dispatcher,
        /// and the log button is made visible with the first line.
        /// </summary>
        private void AppendLog(string msg)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _logBuilder.AppendLine(msg);
                LogText.Text = _logBuilder.ToString();
                BtnLog.Visibility = Visibility.Visible;
                LogScroller.ScrollToEnd();
            }));
        }
    }
}
