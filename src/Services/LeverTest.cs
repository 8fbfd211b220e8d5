/*
 * Runs a seeded lever-switching schedule against a running game, measures frame times in each
 * block, and writes the results to a JSON report file. LeverTestSession drives the run: it waits
 * for a measured game, begins each lever, asks LeverTestPlan for blocks, switches levers in Apply,
 * and harvests frame intervals through the host. All per-lever state is shared with RevertNow
 * under one lock, and RevertNow's _closed flag blocks any later Begin or switch. LeverTestReport
 * turns the plan, refusals and log into the JSON document, LeverTestReportStore writes it to disk,
 * and LeverTestConsole echoes log lines to a parent terminal and routes Ctrl+C to a cancel
 * callback.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TelneVia.Services;

/// <summary>
/// Runs the "test the levers yourself" check.  A developer starts it from the
/// launcher.  BRUTAL switches the levers in a planned, seeded order, measures
/// the game's frame times under each, and reports the effect.  It writes a
/// report and proposes nothing.
/// </summary>
internal sealed class LeverTestSession
{
    /// <summary>
    /// The request supplies the lever ids, seed, block, washout and total minutes used throughout
    /// the run.
    /// </summary>
    private readonly LeverTestRequest _request;
    private readonly ILeverTestHost _host;
    /// <summary>
    /// Factory called once per requested id and once more for "sham".
    /// </summary>
    private readonly Func<string, ILeverUnderTest> _makeLever;
    private readonly string _appVersion;

    private readonly LeverTestDesign _design = LeverTestDesign.Default;
    private readonly List<string> _log = new();
    /// <summary>
    /// Lever id to the reason it would not begin; exceptions are reduced to their type name, and
    /// this goes into the report.
    /// </summary>
    private readonly Dictionary<string, string> _refused = new(StringComparer.Ordinal);
    /// <summary>
    /// Levers still in play; refused ones are removed after the Begin pass, so Apply and RevertNow
    /// never touch them.
    /// </summary>
    private readonly Dictionary<string, ILeverUnderTest> _levers = new(StringComparer.Ordinal);
    /// <summary>
    /// Only ids in _begun are ended by RevertNow, and _ended makes that happen at most once per
    /// lever.
    /// </summary>
    private readonly HashSet<string> _begun = new(StringComparer.Ordinal);
    private readonly HashSet<string> _ended = new(StringComparer.Ordinal);
    private readonly object _revertLock = new();
    /// <summary>
    /// Set by RevertNow and never cleared; once true, Begin, the initial switch-off and Apply all
    /// stop changing levers.
    /// </summary>
    private bool _closed;

    private LeverTestPlan? _plan;
    /// <summary>
    /// Used when the plan was never built or has no end of its own; the End property prefers the
    /// plan's.
    /// </summary>
    private LeverTestEnd _end;
    private DateTime _startedUtc;
    private int _seed;
    private string? _game;
    /// <summary>
    /// Kept across CollectAsync calls, so intervals harvested during a washout are not harvested
    /// again in the block that follows.
    /// </summary>
    private double _watermark;

    /// <summary>
    /// A block counts only if at least this share of its seconds brought a
    /// fresh measured reading.
    /// </summary>
    internal const double MinMeasuredShare = 0.8;

    /// <summary>
    /// Grace period in ConfirmGameAsync before a vanished target counts as gone.
    /// </summary>
    internal static readonly TimeSpan GameGoneAfter = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan WaitForGameAtMost = TimeSpan.FromMinutes(20);
    internal static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// The constructor only stores its arguments; levers are created in RunAsync.
    /// </summary>
    internal LeverTestSession(LeverTestRequest request, ILeverTestHost host,
                              Func<string, ILeverUnderTest> makeLever, string appVersion)
    {
        _request = request;
        _host = host;
        _makeLever = makeLever;
        _appVersion = appVersion;
    }

    internal LeverTestPlan? Plan => _plan;
    /// <summary>
    /// Reports the plan's end once it has one other than NotEnded, otherwise the session's own
    /// _end, which starts out as the enum's default value.
    /// </summary>
    internal LeverTestEnd End => _plan?.Ended is { } e && e != LeverTestEnd.NotEnded ? e : _end;

    /// <summary>
    /// Runs to completion.  Always leaves the levers off, whatever happened,
    /// and always writes the report.  Revert may run on a second thread while
    /// RunAsync is still in flight, so every access to the per-lever state is
    /// serialised on <c>_revertLock</c>.
    /// </summary>
    internal async Task RunAsync(CancellationToken ct)
    {
        _startedUtc = _host.UtcNow;
        // Without a requested seed, a random non-negative int below int.MaxValue is drawn; it is
        // logged and written to the report so the order can be reproduced.
        _seed = _request.Seed ?? RandomNumberGenerator.GetInt32(int.MaxValue);
        Log(LeverTestText.Started(_request, _request.Levers, _seed));

        try
        {
            lock (_revertLock)
            {
                // The sham lever is always created next to the requested ones and is scheduled
                // like them.
                foreach (var id in _request.Levers.Append("sham"))
                    _levers[id] = _makeLever(id);
            }
            Log("Lever test: waiting for Guardian to detect a game whose frames the sensor can measure. " +
                "Start the game and stay in one steady scene.");
            // A result of 0 means no stable measured game appeared within the wait or the token
            // was cancelled.
            var pid = await WaitForGameAsync(ct).ConfigureAwait(false);
            if (pid <= 0)
            {
                _end = ct.IsCancellationRequested ? LeverTestEnd.Cancelled : LeverTestEnd.NothingToTest;
                return;
            }
            _game = _host.TargetName();
            Log("Lever test: a game is being measured. Starting the schedule.");

            // Only levers that begin make it into the schedule.
            var usable = new List<string>();
            foreach (var (id, lever) in _levers)
            {
                string? refusal;
                lock (_revertLock)
                {
                    // If RevertNow has already run, Begin is never called, so nothing is left for
                    // RevertNow to end.
                    if (_closed) refusal = "the run is ending";
                    else
                    {
                        try { refusal = lever.Begin(); }
                        catch (Exception ex) { refusal = ex.GetType().Name; }
                        // Recording the id under the same lock means a concurrent RevertNow either
                        // sees the lever as begun and ends it, or runs first and blocks Begin.
                        if (refusal == null) _begun.Add(id);
                    }
                }
                if (refusal == null) usable.Add(id);
                else
                {
                    _refused[id] = refusal;
                    Log(LeverTestText.Refused(id, refusal));
                }
            }
            lock (_revertLock)
                foreach (var id in _refused.Keys) _levers.Remove(id);

            // A run with requested levers needs at least one real lever to have begun: if only the
            // sham began it ends NothingToTest, while a request with zero levers goes on with the
            // sham alone.
            if (!usable.Any(k => k != "sham") && _request.Levers.Count > 0)
            {
                _end = LeverTestEnd.NothingToTest;
                return;
            }

            // The plan gets the usable ids, the sham included, and the seed that fixes the block
            // order.
            _plan = new LeverTestPlan(usable, _design, _seed);
            Log(LeverTestText.LookPlan(_request, usable.Count, _design));

            // Start from a known state.
            lock (_revertLock) if (!_closed) foreach (var l in _levers.Values) SafeSet(l, false);

            var deadline = _host.UtcNow.AddMinutes(_request.Minutes);
            // Used below to check that a whole pair still fits before its first half starts.
            var pairDuration = TimeSpan.FromSeconds(LeverTestText.PairSeconds(_request));

            while (!ct.IsCancellationRequested)
            {
                var scheduled = _plan.Next();
                // A null block means the plan has nothing more to run.
                if (scheduled is not { } block) break;

                // A pair is never split: both of its halves, washouts
                // included, must fit inside the time limit.
                if (block.FirstOfPair && _host.UtcNow.Add(pairDuration) > deadline)
                {
                    // For example, with 100 s left before the deadline and a 130 s pair, the pair
                    // is not started and the run ends TimeUp.
                    _plan.End(LeverTestEnd.TimeUp);
                    break;
                }

                // The run ends when the measured game is gone or replaced.
                var before = await ConfirmGameAsync(pid, ct).ConfigureAwait(false);
                // Checked before every block, so a block never starts on a lost or replaced game.
                if (before != LeverTestEnd.NotEnded) { _plan.End(before); break; }

                var applied = Apply(block);
                // The block is measured even when the switch failed, and its metrics are then
                // thrown away on the next line.
                var (metrics, note) = await MeasureBlockAsync(pid, ct).ConfigureAwait(false);
                if (!applied.Applied) { metrics = null; note = "the switch did not land"; }
                Log(LeverTestText.Block(block, applied, metrics, note));
                // Recording null metrics marks the block unusable; the report shows that as usable
                // false.
                _plan.Record(block, metrics);
                // After a usable first half the save waits for the second half; every other block
                // saves the report at once.
                if (block.FirstOfPair && metrics is not null) continue;
                Save();
            }

            // Token cancellation without an exception still ends the plan as Cancelled.
            if (ct.IsCancellationRequested) _plan.End(LeverTestEnd.Cancelled);
        }
        catch (OperationCanceledException)
        {
            _end = LeverTestEnd.Cancelled;
        }
        catch (Exception ex)
        {
            Log("Lever test stopped by an error: " + ex.GetType().Name);
            _end = LeverTestEnd.Cancelled;
        }
        finally
        {
            // A run that stopped without an end reason is recorded as Cancelled.
            _plan?.End(_end == LeverTestEnd.NotEnded ? LeverTestEnd.Cancelled : _end);
            // Reverting happens here so every exit path, errors included, puts the levers back
            // before the sensor is released.
            RevertNow();
            _host.HoldSensor(false);
            Log("Lever test ended: " + LeverTestText.Ended(End) + ". Everything it switched has been put back.");
            // One summary line per lever result, written only when a plan was built.
            if (_plan != null)
                foreach (var lr in _plan.Result.Levers)
                    Log(LeverTestText.Summary(lr, _plan.PairsOf(lr.Key), _design));
            Log("Lever test report: " + _host.ReportPath);
            // The final save comes after the closing log lines so the report contains them.
            Save();
        }
    }

    /// <summary>
    /// Puts everything back.  Safe to call more than once, idempotent, and
    /// serialised against RunAsync, which may still be measuring on its own
    /// thread.
    /// </summary>
    internal void RevertNow()
    {
        lock (_revertLock)
        {
            // Setting _closed first stops RunAsync from switching or beginning any lever after
            // this point.
            _closed = true;
            foreach (var (id, lever) in _levers)
            {
                // Skips levers that never began, and _ended.Add returning false makes a second
                // call a no-op for that lever.
                if (!_begun.Contains(id) || !_ended.Add(id)) continue;
                SafeSet(lever, false);
                // A failing End is swallowed so the remaining levers are still switched off and
                // ended.
                try { lever.End(); } catch { }
            }
        }
    }

    private static LeverSwitch SafeSet(ILeverUnderTest l, bool on)
    {
        // A thrown exception becomes a failed switch carrying the exception type name, so callers
        // only have to check Applied.
        try { return l.Set(on); }
        catch (Exception ex) { return new LeverSwitch(false, ex.GetType().Name); }
    }

    private LeverSwitch Apply(PlannedBlock b)
    {
        lock (_revertLock)
        {
            // Once reverting has started no lever may be switched on again.
            if (_closed) return new LeverSwitch(false, "the run is ending");
            // Any other lever must be off before one goes on: between blocks
            // only one lever is ever in the game.
            foreach (var (id, lever) in _levers)
                if (id != b.Lever)
                {
                    var off = SafeSet(lever, false);
                    // If any other lever fails to go off, the target is left untouched and the
                    // whole block counts as not applied.
                    if (!off.Applied) return new LeverSwitch(false, $"{id} could not be switched off ({off.Note})");
                }
            // An off block also sets the target explicitly, so the sent state is always the
            // planned one.
            return _levers.TryGetValue(b.Lever, out var target)
                ? SafeSet(target, b.On)
                : new LeverSwitch(false, "no such lever");
        }
    }

    /// <summary>
    /// Waits until a measured game is present.  The same game must have been
    /// measured for five ticks in a row, not merely exist.
    /// </summary>
    private async Task<int> WaitForGameAsync(CancellationToken ct)
    {
        // Waits at most WaitForGameAtMost, polling about once a second.
        var until = _host.UtcNow + WaitForGameAtMost;
        int stable = 0, last = 0;
        while (!ct.IsCancellationRequested && _host.UtcNow < until)
        {
            var pid = _host.TargetPid();
            // The sensor is held only while a target process exists.
            _host.HoldSensor(pid > 0);
            // The count rises only for a repeat of the same pid with a measured reading; any other
            // tick resets it to zero.
            if (pid > 0 && pid == last && _host.Reading(pid).Source == FrameSource.Measured) stable++;
            else stable = 0;
            last = pid;
            // The first sighting only sets last, so five increments need six matching readings in
            // a row, about five seconds apart in total.
            if (stable >= 5) return pid;
            await _host.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }
        // On timeout or cancellation the sensor hold is dropped before returning 0.
        _host.HoldSensor(false);
        return 0;
    }

    /// <summary>
    /// Distinguishes losing the game from briefly losing sight of it.
    /// </summary>
    private async Task<LeverTestEnd> ConfirmGameAsync(int pid, CancellationToken ct)
    {
        var until = _host.UtcNow + GameGoneAfter;
        while (true)
        {
            var now = _host.TargetPid();
            // The original pid still being the target means the game is still there.
            if (now == pid) return LeverTestEnd.NotEnded;
            // A different positive pid ends the run at once, with no grace period.
            if (now > 0) return LeverTestEnd.GameChanged;
            if (ct.IsCancellationRequested) return LeverTestEnd.Cancelled;
            // No target at all counts as gone only after GameGoneAfter has passed; until then it
            // polls every two seconds.
            if (_host.UtcNow > until) return LeverTestEnd.GameGone;
            await _host.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lets the washout pass, then measures one block.  Returns no metrics
    /// and a note when the block cannot be used.
    /// </summary>
    private async Task<(BlockMetrics? Metrics, string? Note)> MeasureBlockAsync(int pid, CancellationToken ct)
    {
        // The washout is harvested into a throwaway list so its intervals advance the watermark
        // without counting; the extra 1.5 s pads it.
        await CollectAsync(pid, _request.WashoutSeconds + 1.5, null, ct).ConfigureAwait(false);
        // Presized for up to 160 intervals per second of block.
        var intervals = new List<double>(_request.BlockSeconds * 160);
        var (measuredReadings, presenterChanged, clockReset) =
            await CollectAsync(pid, _request.BlockSeconds, intervals, ct).ConfigureAwait(false);
        // A sensor restart or a change of presenting process makes the whole block unusable, since
        // its intervals cannot be compared.
        if (clockReset) return (null, "the sensor restarted");
        if (presenterChanged) return (null, "the process drawing the game changed");

        // For example, with 30 s blocks at least 24 fresh readings are needed; 23 discards the
        // block.
        if (measuredReadings < MinMeasuredShare * _request.BlockSeconds)
            return (null, $"measured {measuredReadings} of {_request.BlockSeconds} s");
        var measured = LeverTestStatistics.Measure(intervals);
        // When Measure returns no metrics, the note gives how many intervals were collected.
        return measured is { } metrics
            ? (metrics, null)
            : (null, $"{intervals.Count} frame intervals");
    }

    /// <summary>
    /// Watermarked harvest over a span: each interval is counted once, even
    /// across repeated readings.
    /// </summary>
    private async Task<(int Measured, bool PresenterChanged, bool ClockReset)> CollectAsync(
        int pid, double seconds, List<double>? into, CancellationToken ct)
    {
        // Without a caller's list, intervals are still harvested into a scratch list so the
        // watermark moves forward.
        var sink = into ?? new List<double>();
        var until = _host.UtcNow.AddSeconds(seconds);
        // Starts at zero on each call, so the first measured reading of a span is always counted.
        long lastPublished = 0;
        int measured = 0, presenter = 0;
        bool presenterChanged = false, clockReset = false;
        while (_host.UtcNow < until)
        {
            await _host.Delay(Poll, ct).ConfigureAwait(false);
            var r = _host.Reading(pid);
            // Readings not from the measured source, or republishing the same snapshot, neither
            // count nor get harvested.
            if (r.Source != FrameSource.Measured || r.PublishedTicks == lastPublished) continue;
            lastPublished = r.PublishedTicks;
            measured++;
            // The first presenter seen in the span is the reference, and any later different pid
            // flags the change.
            if (presenter == 0) presenter = r.PresenterPid;
            else if (r.PresenterPid != presenter) presenterChanged = true;
            // Harvest appends intervals past the watermark and returns the new one; its reset flag
            // marks the whole span as having a sensor restart.
            _watermark = LeverTestStatistics.Harvest(r.PresentTimesMs, _watermark, sink, out var reset, 1500);
            if (reset) clockReset = true;
            // The scratch list is emptied after each reading so washout intervals never
            // accumulate.
            if (into == null) sink.Clear();
        }
        return (measured, presenterChanged, clockReset);
    }

    private void Log(string line)
    {
        // Each entry is stamped with the host's UTC time; the lock guards the list against Save
        // copying it.
        lock (_log) _log.Add(_host.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + " " + line);
        // A failing console write never interrupts the run.
        try { _host.Write(line); } catch { }
    }

    private void Save()
    {
        try
        {
            string[] log;
            // A snapshot is taken so the report is built outside the lock.
            lock (_log) log = _log.ToArray();
            var end = End;
            // endedUtc stays null while the run has no end, marking a report saved mid-run.
            var json = LeverTestReport.Build(_plan, _design, _request, _seed, _appVersion,
                _startedUtc, end == LeverTestEnd.NotEnded ? null : _host.UtcNow,
                end, _game, _refused, log);
            // All errors are swallowed so a failed save never stops the run or the revert in its
            // finally block.
            _host.SaveReport(json);
        }
        catch { }
    }
}

/// <summary>
/// The JSON report, tagged with its kind and version.
/// </summary>
internal static class LeverTestReport
{
    internal const string Kind = "brutal-lever-test";
    internal const int Version = 1;

    internal static string Build(LeverTestPlan? plan, LeverTestDesign design,
        LeverTestRequest request, int seed, string appVersion, DateTime startedUtc,
        DateTime? endedUtc, LeverTestEnd ended, string? game,
        IReadOnlyDictionary<string, string> refused, IReadOnlyList<string> log)
    {
        // With no plan the result is null, and the levers and blocks lists are written empty.
        var result = plan?.Result;
        var doc = new Dictionary<string, object?>
        {
            ["kind"] = Kind,
            ["v"] = Version,
            ["internalOnly"] = "Internal developer measurement. Never shown in the app, never uploaded, never part of a receipt.",
            ["appVersion"] = appVersion,
            ["startedUtc"] = startedUtc.ToString("o", CultureInfo.InvariantCulture),
            ["endedUtc"] = endedUtc?.ToString("o", CultureInfo.InvariantCulture),
            ["ended"] = ended.ToString(),
            ["endedBecause"] = LeverTestText.Ended(ended),
            ["seed"] = seed,
            ["game"] = game,
            ["design"] = new Dictionary<string, object?>
            {
                ["blockSeconds"] = request.BlockSeconds,
                ["washoutSeconds"] = request.WashoutSeconds,
                ["minutes"] = request.Minutes,
                ["looks"] = design.Looks,
                ["spend"] = design.Spend,
                ["familyAlpha"] = design.FamilyAlpha,
                ["equivalenceAlpha"] = design.EquivalenceAlpha,
                ["equivalencePercent"] = design.EquivalencePercent,
                ["capPairs"] = design.CapPairs,
                ["metric"] = "natural log of (lever on / lever off) per adjacent pair; lower frame time is better",
            },
            ["shamMoved"] = result?.ShamMoved ?? false,
            ["refused"] = refused.ToDictionary(kv => kv.Key, kv => kv.Value),
            ["levers"] = result is null ? new List<object?>() :
                result.Levers.Select(l => (object?)new Dictionary<string, object?>
                {
                    ["key"] = l.Key,
                    ["description"] = LeverCatalog.Describe(l.Key),
                    ["sham"] = l.IsSham,
                    ["verdict"] = LeverTestText.Verdict(l.Reported),
                    ["verdictBeforeShamCheck"] = LeverTestText.Verdict(l.Verdict),
                    ["pairs"] = plan!.PairsOf(l.Key),
                    ["discardedPairs"] = plan.DiscardedOf(l.Key),
                    ["stopped"] = plan.StopOf(l.Key).ToString(),
                    ["order"] = l.Order.ToString(),
                    ["metrics"] = l.Metrics.Select(m => (object?)Metric(m, design)).ToList(),
                }).ToList(),
            ["blocks"] = plan?.Blocks.Select(b => (object?)new Dictionary<string, object?>
            {
                ["index"] = b.Index,
                ["round"] = b.Round,
                ["lever"] = b.Lever,
                ["on"] = b.On,
                ["usable"] = b.Metrics is not null,
                ["pairDiscarded"] = b.PairDiscarded,
                ["frames"] = b.Metrics?.Frames,
                ["meanFrameTimeMs"] = Num(b.Metrics?.MeanFrameTimeMs),
                ["slowestOnePercentMs"] = Num(b.Metrics?.SlowestOnePercentMs),
            }).ToList() ?? new List<object?>(),
            ["log"] = log,
        };
        // Written indented; NaN and infinite values must already be nulled by Num, since the
        // serializer rejects them by default.
        return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
    }

    private static Dictionary<string, object?> Metric(MetricResult m, LeverTestDesign design)
    {
        var a = m.Analysis;
        // The 0.95 quantile with Pairs minus 1 degrees of freedom gives a two-sided 90% interval;
        // under two pairs there is no interval and t stays NaN.
        var t = a.Pairs >= 2 ? LeverTestStatistics.StudentTQuantile(0.95, a.Pairs - 1) : double.NaN;
        return new Dictionary<string, object?>
        {
            ["metric"] = LeverTestText.MetricName(a.Metric),
            ["verdict"] = LeverTestText.Verdict(m.Verdict),
            ["pairs"] = a.Pairs,
            ["estimatePercent"] = Num(Pct(a.EstimateLog)),
            // An unadjusted 90% reading interval for the proportional change.
            // It is for reading the result only; the verdict uses the
            // sequential p values and the Holm-corrected level.
            ["readingInterval90Percent"] = a.Pairs >= 2
                ? new[] { Num(Pct(a.EstimateLog - t * a.StandardError)), Num(Pct(a.EstimateLog + t * a.StandardError)) }
                : null,
            ["readingIntervalNote"] = "unadjusted 90% interval, for reading only; the verdict uses the sequential, Holm-corrected levels",
            ["sequentialPDifference"] = Num(a.SequentialPDifference),
            ["sequentialPEquivalence"] = Num(a.SequentialPEquivalence),
            ["holmRejected"] = m.HolmRejected,
            ["order"] = new Dictionary<string, object?>
            {
                ["state"] = m.Order.State.ToString(),
                ["onFirstPercent"] = Num(Pct(m.Order.OnFirstLog)),
                ["offFirstPercent"] = Num(Pct(m.Order.OffFirstLog)),
                ["p"] = Num(m.Order.P),
                ["onFirstPairs"] = m.Order.OnFirstPairs,
                ["offFirstPairs"] = m.Order.OffFirstPairs,
            },
            ["looks"] = a.Looks.Select(l => (object?)new Dictionary<string, object?>
            {
                ["pairs"] = l.Pairs,
                ["spend"] = Num(l.Weight),
                ["estimatePercent"] = Num(Pct(l.MeanLog)),
                ["pDifference"] = Num(l.PDifference),
                ["pEquivalence"] = Num(l.PEquivalence),
            }).ToList(),
        };
    }

    /// <summary>
    /// Turns a log ratio into a percent change, for example -0.05 gives exp of about 0.9512 and so
    /// about -4.88%.
    /// </summary>
    private static double Pct(double log) => (Math.Exp(log) - 1) * 100;

    /// <summary>
    /// Non-finite values become JSON null, and finite ones are rounded to six decimals.
    /// </summary>
    private static double? Num(double? x) =>
        x is { } v && double.IsFinite(v) ? Math.Round(v, 6) : null;
}

/// <summary>
/// Where the report is kept, and how it is written.
/// </summary>
internal static class LeverTestReportStore
{
    /// <summary>
    /// Kept under the user's local application data folder, in BRUTAL\receipts\lever_tests.
    /// </summary>
    internal static string Directory =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRUTAL", "receipts", "lever_tests");

    /// <summary>
    /// One file per run, named from its start time, so a later run with another start time writes a
    /// new file.
    /// </summary>
    internal static string PathFor(DateTime startedUtc) =>
        System.IO.Path.Combine(Directory, "lever_test_" + startedUtc.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture) + ".json");

    /// <summary>
    /// Writes through a temporary file.  Returns false when recovery mode
    /// suppresses the write or the write fails.
    /// </summary>
    internal static bool Save(string path, string json)
    {
        // In recovery mode nothing is written and the caller gets false.
        if (RecoveryMode.Suppressed(RecoveryWriter.LeverTestReport)) return false;
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            // UTF-8 without a byte order mark.
            System.IO.File.WriteAllText(tmp, json, new UTF8Encoding(false));
            // The finished temp file replaces any earlier report, so the path never holds a
            // half-written report from this call.
            System.IO.File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch { return false; }
    }
}

/// <summary>
/// A console for a developer-only mode.  This attaches to the parent's
/// console -- a terminal that started it -- and stays detached otherwise.
/// </summary>
internal static class LeverTestConsole
{
    /// <summary>
    /// Passing -1 to AttachConsole attaches to the parent process's console.
    /// </summary>
    private const int AttachParentProcess = -1;
    private static readonly object _lock = new();
    /// <summary>
    /// Attaching is tried once; after that the state stays 1 or 2 for the life of the process.
    /// </summary>
    private static int _state;            // 0 unknown, 1 attached, 2 no parent
    private static Action? _onCancel;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    /// <summary>
    /// Ctrl+C in an attached console ends the run through this callback, so
    /// the levers are put back instead of the process being terminated.
    /// </summary>
    internal static void OnCancel(Action cancel)
    {
        lock (_lock) _onCancel = cancel;
    }

    internal static void Write(string line)
    {
        lock (_lock)
        {
            // The attach attempt is deferred until the first write and is never retried.
            if (_state == 0)
            {
                var ok = false;
                try { ok = AttachConsole(AttachParentProcess); } catch { }
                _state = ok ? 1 : 2;
                if (ok)
                    try
                    {
                        // The Ctrl+C handler is registered only when a console was attached.
                        Console.CancelKeyPress += (_, e) =>
                        {
                            // Setting Cancel keeps the process alive so the callback can put the
                            // levers back.
                            e.Cancel = true;
                            Action? c;
                            // The callback is read under the lock, so one registered later by
                            // OnCancel is still the one invoked.
                            lock (_lock) c = _onCancel;
                            try { c?.Invoke(); } catch { }
                        };
                    }
                    catch { }
            }
            // Without an attached console, lines are dropped.
            if (_state != 1) return;
            try { Console.Out.WriteLine(line); Console.Out.Flush(); }
            catch { }
        }
    }
}
