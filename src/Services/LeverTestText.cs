/*
 * Builds every console line the lever test prints, from request, design, block, verdict and
 * cage-result values, as fixed refusals and notices plus formatting helpers. Decimal and rounded
 * numbers are formatted with the invariant culture, so the decimal mark does not follow the PC's
 * locale. The look-plan text estimates wall-clock cost from the pair duration, and the block,
 * summary and percent helpers turn measured windows and log-ratio estimates into readable text.
 * Cage results get separate wording for lowering and for releasing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TelneVia.Services;

// The lever-test wording.
//
// Everything the lever test tells the tester on the console comes from here,
// in plain English: refusals, the planned looks, every block with its note,
// the verdicts and why the run ended.
internal static class LeverTestText
{
    // The always-true line, logged before anything else.
    internal const string InternalOnly = "Internal developer measurement. Never shown in the app, never uploaded, never part of a receipt.";

    internal const string WaitingForGame = "Lever test: waiting for Guardian to detect a game whose frames the sensor can measure. Start the game and stay in one steady scene.";

    internal const string GameMeasured = "Lever test: a game is being measured. Starting the schedule.";

    // Recovery-Safe sessions change nothing, so the lever test does not run in one.
    internal const string RefusedRecovery = "Lever test refused: this is a Recovery-Safe session, which changes nothing on this PC.";

    internal const string RefusedStore = "Lever test refused: this is the Microsoft Store edition. The lever test is a developer tool for the website build.";

    internal const string RefusedSeed = "Lever test refused: --seed takes a whole number.";

    internal const string AlreadyRunning = "Lever test not started: BRUTAL Optimizer is already running. Exit it from the tray, then run the lever test again.";

    /// <summary>
    /// Clip caps the echoed argument at 40 characters, so a long mistyped value cannot flood the
    /// refusal line.
    /// </summary>
    internal static string RefusedUnknownLever(string raw)
        => "Lever test refused: \"" + Clip(raw) + "\" is not a lever. Levers: " + string.Join(", ", LeverCatalog.AllKeys) + ".";

    internal static string RefusedRange(string flag, int min, int max)
        => "Lever test refused: " + flag + " takes a whole number from " + min + " to " + max + ".";

    internal static string Started(LeverTestRequest r, IReadOnlyList<string> levers, int seed)
        => "Lever test: " + string.Join(", ", levers) + " (plus the sham arm), up to " + r.Minutes +
           " min, blocks of " + r.BlockSeconds + " s after a " + r.WashoutSeconds + " s washout, seed " + seed + ".";

    // What one pair costs on wall clock: every block, the washouts between blocks,
    // and the ten-second measure-window opening.
    internal static double PairSeconds(LeverTestRequest r) => 2 * (r.WashoutSeconds + 1.5 + r.BlockSeconds) + 10;

    // The planned looks and how far the time budget reaches among them
    // (no silent verdicts).
    internal static string LookPlan(LeverTestRequest r, int arms, LeverTestDesign d)
    {
        var decimalA = CultureInfo.InvariantCulture;
        // Cost of a look is pairs × arms × PairSeconds / 60, with arms below one counted as one.
        // Example: washout 10 s, block 30 s gives 2 × (10 + 1.5 + 30) + 10 = 93 s per pair, so 6
        // pairs with 2 arms take 6 × 2 × 93 / 60 = 18.6 min, printed as 19.
        double MinutesFor(int pairs) => pairs * Math.Max(1, arms) * PairSeconds(r) / 60;
        var looks = string.Join(", ", d.Looks.Select(l => l + " pairs ≈ " + Math.Ceiling(MinutesFor(l)).ToString(decimalA) + " min"));
        // Takes the last look in list order whose cost fits the budget, or 0 when none fits.
        // Example: with looks of 6, 12 and 18 pairs costing 18.6, 37.2 and 55.8 min, --minutes 40
        // gives 12.
        var firstPossible = d.Looks.LastOrDefault(l => MinutesFor(l) <= r.Minutes);
        // A zero result means no look fits, so the message suggests the first look's cost, rounded
        // up, as the minimum --minutes.
        if (firstPossible == 0)
        {
            return "Lever test: verdicts come only from the planned looks (" + looks + "). --minutes " + r.Minutes +
                   " does not reach the first one, so this run can only end inconclusive: use --minutes " +
                   Math.Ceiling(MinutesFor(d.Looks[0]))
                   .ToString(decimalA) + " or more.";
        }
        return "Lever test: verdicts come only from the planned looks (" + looks + "). --minutes " + r.Minutes + " reaches the " +
               firstPossible + "-pair look at most; a run that ends between looks reports the looks it reached.";
    }

    internal static string Refused(string lever, string why) => "Lever test: " + lever + " not tested — " + why + ".";

    // What happened in one block, in words and in the measured numbers, with the
    // switch's note alongside.
    internal static string Block(PlannedBlock b, LeverSwitch s, BlockMetrics? m, string why)
    {
        var decimalA = CultureInfo.InvariantCulture;
        // Without metrics the block reads "unusable", followed by the reason in parentheses when
        // one is given.
        var measured = m is { } v
            ? v.Frames.ToString(decimalA) + " frame intervals, mean frame time " + v.MeanFrameTimeMs.ToString("F2", decimalA) +
              " ms, slowest 1% " + v.SlowestOnePercentMs.ToString("F2", decimalA) + " ms"
            : "unusable" + (why != null ? " (" + why + ")" : "");
        // Index is zero-based and is shown plus one; Round is printed as stored.
        return "Lever test: block " + (b.Index + 1) + " (round " + b.Round + ") " + b.Lever + " " +
               (b.On ? "on" : "off") + ": " + measured + " · " + s.Note;
    }

    /// <summary>
    /// Any end value not matched, including the default, reads "not ended".
    /// </summary>
    internal static string Ended(LeverTestEnd e) => e switch
    {
        LeverTestEnd.AllDecided =>
            "every lever has its answer or reached the cap",
        LeverTestEnd.ShamMoved =>
            "the sham arm moved, so this PC's measurement is not trustworthy right now; every verdict is inconclusive",
        LeverTestEnd.TimeUp =>
            "the time budget would not fit another pair",
        LeverTestEnd.Cancelled =>
            "stopped (the app is closing, or the test was cancelled)",
        LeverTestEnd.GameGone =>
            "no game was measured for too long",
        LeverTestEnd.GameChanged =>
            "the game being measured changed",
        LeverTestEnd.NoGame =>
            "no game was measured",
        LeverTestEnd.NothingToTest =>
            "no lever could be taken over",
        _ => "not ended",
    };

    internal static string Verdict(LeverVerdict v) => v switch
    {
        LeverVerdict.Improved => "improved",
        LeverVerdict.Worse => "worse",
        LeverVerdict.NoMeasurableChange => "no measurable change",
        LeverVerdict.Inconclusive => "inconclusive",
        _ => "not measured",
    };

    /// <summary>
    /// Every metric other than MeanFrameTime is named as the slowest 1%.
    /// </summary>
    internal static string MetricName(FrameMetric m) => m == FrameMetric.MeanFrameTime
        ? "mean frame time"
        : "slowest 1% of frame times";

    internal static string Summary(LeverResult r, int pairs, LeverTestDesign d)
    {
        // Each metric's estimate is a log ratio of lever on to off, which Percent turns into a
        // signed percentage.
        var metrics = string.Join("; ", r.Metrics.Select(m =>
            MetricName(m.Analysis.Metric) + " " + Verdict(m.Verdict) + " (" + Percent(m.Analysis.EstimateLog) +
            " lever on vs off)"));
        var decimalA = CultureInfo.InvariantCulture;
        // The pair count comes from the caller, not from the result; OrderReason adds text only
        // for an order effect or too few pairs per order.
        return "Lever test: " + r.Key + ": " + Verdict(r.Reported) + " after " + pairs + " pair(s)" + OrderReason(r.Order) +
               " — " + metrics + ". " +
               "Band ±" + d.EquivalencePercent.ToString("0.#", decimalA) + "%, family-wise level " + d.FamilyAlpha.ToString("0.##", decimalA) + ".";
    }

    internal static string OrderReason(OrderState s) => s switch
    {
        OrderState.OrderEffect =>
            " (order effect: pairs run on-then-off and off-then-on disagree, so something carries over the switch; lengthen the washout)",
        OrderState.TooFewPerOrder =>
            " (too few pairs in one order to check for a carryover yet)",
        _ => "",
    };

    // The counting sentence a background cage shows in the lever test, when one is
    // taken. Two tellings: lowering puts processes down, while releasing puts them back.
    internal static string CageCounts(BackgroundCage.Result r, bool releasing)
    {
        // The four state flags are checked in this order and the first true one wins, with no
        // counts shown.
        if (r.StoodDown) return "the cage stood down";
        if (r.CouldNotLook) return "could not list the running processes";
        if (r.CouldNotRead) return "could not read the cage's record";
        if (r.SetAside) return "the cage's record was set aside";

        var parts = new List<string>();
        // Zero counts are left out, so only the categories that happened appear. Restored reads
        // "put back" when releasing but "put back for Process Rules" when lowering.
        void Add(int n, string what) { if (n > 0) parts.Add(n + " " + what); }
        if (releasing)
        {
            Add(r.Restored, "put back");
            Add(r.LeftChanged, "left as changed since");
            Add(r.ForYourRule, "left to Process Rules");
            Add(r.Gone, "exited");
            Add(r.Unreachable, "could not be reached");
            return parts.Count > 0 ? string.Join(" · ", parts) : "nothing to put back";
        }

        Add(r.Lowered, "lowered");
        Add(r.Holding, "holding");
        Add(r.AlreadyLow, "already low");
        Add(r.ForYourRule, "left to Process Rules");
        Add(r.Restored, "put back for Process Rules");
        Add(r.Gone, "exited");
        Add(r.Unreachable, "could not be reached");
        Add(r.ChangedHands, "changed after the list was taken");
        Add(r.Protected, "protected");
        Add(r.WindowsRefused, "refused by Windows");
        Add(r.NoJournal, "not changed (could not record it first)");
        return parts.Count > 0 ? string.Join(" · ", parts) : "none running";
    }

    /// <summary>
    /// Example: a log ratio of 0.05 gives e^0.05 − 1 ≈ 0.0513, shown as "+5.1%"; −0.05 gives
    /// "−4.9%". A value that rounds to zero uses the third section and shows "0.0%", and NaN shows
    /// "n/a".
    /// </summary>
    internal static string Percent(double logRatio) => double.IsNaN(logRatio)
        ? "n/a"
        : ((Math.Exp(logRatio) - 1) * 100).ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + "%";

    internal static readonly string RefusedNoDeveloperVariable = "Lever test refused: set BRUTAL_LEVER_TEST=1 in this shell first. The lever test is an internal developer tool.";

    /// <summary>
    /// This is readonly rather than const because it is built at type initialization from
    /// LeverCatalog.AllKeys.
    /// </summary>
    internal static readonly string RefusedNoLever =
        "Lever test refused: name at least one lever after --lever-test (" + string.Join(", ", LeverCatalog.AllKeys) + ").";

    /// <summary>
    /// Strings of 40 characters or fewer are returned unchanged; longer ones keep their first 40
    /// characters and gain an ellipsis.
    /// </summary>
    private static string Clip(string s) => s.Length > 40 ? s[..40] + "…" : s;
}
