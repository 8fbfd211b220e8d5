using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// What your receipts say about how often the tunnel beats the plain path, worked
/// out on the receipts themselves. Pure arithmetic, so every number the receipt
/// page prints can be checked.
///
/// The headline is about the sessions Smart Route *proves* faster: each session's
/// direct and relayed times were measured the same way, at the time. Sessions where
/// a relay is carrying the player and no proven comparison exists (kept mid-match,
/// pinned by hand, still being proven) are counted on the receipt page, but their
/// numbers prove nothing, so they are left out of the headline.
///
/// Nothing here changes what the tool routes. It summarizes.
/// </summary>
public static class ReceiptStats
{
	// Bounds a measured figure must fall inside to count towards any average.
	public const double MinPlausibleMs = 0.5;
	public const double MaxPlausibleMs = 60000.0;
	/// <summary>
	/// The loss ceiling, in percent, above which a zero jitter is not believed. A non-zero jitter
	/// does not depend on it.
	/// </summary>
	public const double MaxLossForAZeroJitter = 75.0;
	public const string MixedMethods = "mixed";

	// What the cells show, stated once so the labels and the headline sentence cannot
	// drift apart. Loss to a tenth, jitter whole. The ping comparison rounds too — it
	// is computed from the *shown* whole milliseconds, so the sentence can never cite
	// a figure it did not print.
	public const int LossDecimals = 1;
	public const int JitterDecimals = 0;

	// One dash, and everything the page prints uses it.
	public const string Dash = "—";
	public const string Separator = " · ";

	// Shared tool-tip texts, defined once.
	public const string WinsToolTip = "Sessions that measured faster or steadier through the tunnel than direct — both legs measured the same way, at the time.";
	public const string HoldsToolTip = "Sessions your direct path won: it measured better than the relays tested, or it was already shorter than the trip to the nearest relay, so Smart Route kept you direct.";

	// Smart Route's kill switch blocked the test, so it measured and decided nothing.
	public const string BlockedToolTip = "Tests a kill switch on this PC blocked before anything could be timed. They show nothing about either path, so no figure includes them.";

	// The tail every population tool tip carries: what the averages exclude.
	private const string Excluded = " Direct holds and routed sessions that never proved a win (match-guard keeps, pinned relays, routes still being proven) are not included; the line below counts them.";

	// --- the buckets, by receipt kind -------------------------------------------

	/// <summary>
	/// A proven win of either kind, swept or steadier, whose comparison was confirmed.
	/// Every average comes from these sessions.
	/// </summary>
	public static bool CountsTowardAverages(GpnReceipt r) =>
		r is not null && r.IsWin && IsComparable(r);

	/// <summary>
	/// A receipt whose outcome kept the player direct, excluding blocked tests (the
	/// kill switch guard, which measured nothing about either path).
	/// </summary>
	public static bool IsDirectHold(GpnReceipt r) =>
		r is not null && r.IsOutcome && r.WinReason != "blocked";

	/// <summary>
	/// Smart Route's kill switch stopped a test on this PC: its figures are
	/// placeholders, so this bucket counts it apart from every average.
	/// </summary>
	public static bool IsBlockedTest(GpnReceipt r) =>
		r is not null && r.IsOutcome && r.WinReason == "blocked";

	/// <summary>
	/// A session a relay carried without a proven win: kept mid-match after it lost its
	/// measurement so the match would not drop, a relay pinned by hand, or a route
	/// engaged before the match and never confirmed against it. Its numbers prove
	/// nothing, so the averages leave it out.
	/// </summary>
	public static bool IsRoutedUnproven(GpnReceipt r) =>
		r is not null && !r.IsOutcome && !CountsTowardAverages(r);

	private static bool IsComparable(GpnReceipt r) =>
		!r.ConnectFirst || r.ConnectFirstConfirmed;

	// --- figures never reach a screen or a percentage unmeasured ----------------

	/// <summary>
	/// A value a test could have produced. These receipts are ordinary JSON, so a
	/// hand-edited or corrupted one can carry a number no test measured; such a value
	/// is held out of every figure. Loss is held to 0–100.
	/// </summary>
	private static bool ValidMs(double v) =>
		double.IsFinite(v) && v >= MinPlausibleMs && v <= MaxPlausibleMs;

	private static bool ValidLoss(double v) =>
		double.IsFinite(v) && v >= 0.0 && v <= 100.0;

	/// <summary>
	/// Jitter belongs to the same measurement as its loss. A zero counts only when its
	/// leg's loss is valid and low enough that there were echoes to be jittery about;
	/// a non-zero value counts as measured.
	/// </summary>
	private static bool ValidJitter(double jitter, double lossOfThatLeg) =>
		double.IsFinite(jitter)
		&& jitter >= 0.0
		&& jitter <= MaxPlausibleMs
		&& (jitter > 0.0 || (ValidLoss(lossOfThatLeg) && lossOfThatLeg <= MaxLossForAZeroJitter));

	/// <summary>
	/// The method a session's ping numbers were timed with. A receipt that carries
	/// no method is read as ICMP.
	/// </summary>
	private static string MethodOf(GpnReceipt r) =>
		!string.IsNullOrWhiteSpace(r.Method) ? r.Method.Trim().ToUpperInvariant() : "ICMP";

	// --- the balance ------------------------------------------------------------

	/// <summary>
	/// Summarize parsed receipts. Every receipt lands in exactly one bucket: proven
	/// win, routed unproven, direct hold or blocked test. The active receipt is
	/// counted once, even when it is also among the finalized ones.
	/// </summary>
	public static Balance Compute(IReadOnlyList<GpnReceipt> finalized, GpnReceipt? active)
	{
		// The + 1 leaves room for the active receipt so the list need not grow when it is
		// appended.
		var list = new List<GpnReceipt>((finalized?.Count ?? 0) + 1);
		if (finalized is not null)
			foreach (var r in finalized)
				if (r is not null)
					list.Add(r);
		// Only the same instance counts as a duplicate. An active receipt that is a separate
		// object with equal contents would be added a second time.
		if (active is not null && !list.Exists(r => ReferenceEquals(r, active)))
			list.Add(active);

		var wins = new List<GpnReceipt>();
		var unproven = new List<GpnReceipt>();
		int routedUnproven = 0, directHolds = 0, blocked = 0, winsHeldLosing = 0;

		foreach (var r in list)
		{
			// Each receipt falls into the first bucket that takes it, so an outcome receipt counts
			// as a hold or a blocked test and never as a win, even if its IsWin is set.
			if (IsDirectHold(r))
				directHolds++;
			else if (IsBlockedTest(r))
				blocked++;
			else if (CountsTowardAverages(r))
			{
				// Wins and unproven are collected as lists rather than counts because Summarize
				// needs each receipt's figures.
				wins.Add(r);
				// A proven win later seen losing while its route was held.
				if (r.LosingChecks > 0)
					winsHeldLosing++;
			}
			else
			{
				routedUnproven++;
				// A connect-first session that was never confirmed is still counted as
				// routed-unproven, but its figures stay out of every average. Its legs were not
				// timed against the same thing.
				if (IsComparable(r))
					unproven.Add(r);
			}
		}

		// Every routed session: the wins first, then the unproven ones.
		var ordered = new List<GpnReceipt>(wins.Count + unproven.Count);
		// Wins are added first, then the unproven ones. Summarize only sums, so the order does not
		// change the averages.
		ordered.AddRange(wins);
		ordered.AddRange(unproven);

		return new Balance(
			ProvenWins: wins.Count,
			RoutedUnproven: routedUnproven,
			DirectHolds: directHolds,
			BlockedTests: blocked,
			Wins: Summarize(wins),
			Unproven: Summarize(unproven),
			Routed: Summarize(ordered),
			WinsHeldLosing: winsHeldLosing);
	}

	private static Figures Summarize(List<GpnReceipt> population)
	{
		if (population.Count == 0)
			return Figures.None;

		int pingN = 0, lossN = 0, jitterN = 0;
		double dPing = 0, rPing = 0, dLoss = 0, rLoss = 0, dJit = 0, rJit = 0;
		var methods = new HashSet<string>(StringComparer.Ordinal);

		foreach (var r in population)
		{
			// A comparison is per leg-pair: a session that measured one leg and not
			// the other has no comparison to make.
			if (ValidMs(r.DirectMs) && ValidMs(r.RelayedMs))
			{
				dPing += r.DirectMs;
				rPing += r.RelayedMs;
				pingN++;
				methods.Add(MethodOf(r));
			}
			if (ValidLoss(r.DirectLoss) && ValidLoss(r.RelayedLoss))
			{
				dLoss += r.DirectLoss;
				rLoss += r.RelayedLoss;
				lossN++;
			}
			// Each leg's jitter is checked against its own leg's loss. A lossy direct leg cannot
			// invalidate a clean relayed zero, and the reverse holds too.
			if (ValidJitter(r.DirectJitter, r.DirectLoss) && ValidJitter(r.RelayedJitter, r.RelayedLoss))
			{
				dJit += r.DirectJitter;
				rJit += r.RelayedJitter;
				jitterN++;
			}
		}

		// The method comes only from sessions that entered the ping average. A session dropped for
		// a bad leg cannot make the population "mixed".
		var ping = Mean(pingN, dPing, rPing);
		// The population's method is the one its ping comparisons agreed on, or mixed
		// when that is not one thing. No ping data means no method.
		string pingMethod = !ping.HasData ? ""
			: methods.Count == 1 ? methods.First()
			: ReceiptStats.MixedMethods;
		return new Figures(population.Count, ping, pingMethod,
			Mean(lossN, dLoss, rLoss), Mean(jitterN, dJit, rJit));
	}

	private static Paired Mean(int n, double directSum, double relayedSum)
	{
		if (n <= 0)
			return Paired.None;
		var d = directSum / n;
		var r = relayedSum / n;
		// A mean that is not finite is no data.
		if (!double.IsFinite(d) || !double.IsFinite(r))
			return Paired.None;
		return new Paired(n, d, r);
	}

	// --- faster-/slower-by percentage -------------------------------------------

	/// <summary>
	/// Round to the decimals a cell prints. The percentage is computed from the
	/// *rounded* averages, so it is the change between the figures shown.
	/// </summary>
	private static double Shown(double v, int decimals) =>
		Math.Round(v, decimals, MidpointRounding.AwayFromZero);

	/// <summary>
	/// How much faster the tunnel measures, in percent vs the direct leg, from the
	/// ping averages of the population it is computed over. Positive when the tunnel
	/// is faster. With no ping data, or a direct average that rounds below 1 ms, there
	/// is no percentage and this reads 0.
	/// </summary>
	public static double PctFaster(Paired ping)
	{
		if (!ping.HasData) return 0.0;
		// From the shown averages, so '25% faster' is the change between the two
		// whole-millisecond figures the player sees.
		double direct = Shown(ping.Direct, ReceiptStats.JitterDecimals);
		double relayed = Shown(ping.Relayed, ReceiptStats.JitterDecimals);
		// A direct average that rounds below 1 ms would make the division meaningless or huge.
		// Zero there reads as "no percentage".
		if (direct < 1.0) return 0.0;
		double pct = (direct - relayed) / direct * 100.0;
		return double.IsFinite(pct) ? pct : 0.0;
	}

	/// <summary>
	/// The whole-percent the ping cell prints for a population: PctFaster over the shown
	/// averages, rounded. The cell, the direction and the sentences all use this one path.
	/// </summary>
	public static double PctShown(Paired ping)
	{
		if (!ping.HasData) return 0.0;
		double pct = PctFaster(ping);
		// Rounding is away from zero, so 12.5 becomes 13 and −12.5 becomes −13, both here and in
		// every sentence built from this value.
		return double.IsFinite(pct) ? Shown(pct, 0) : 0.0;
	}

	/// <summary>
	/// The ping percentage the cell prints, from Wins only.
	/// </summary>
	public static double PingPctShown(Balance b) => PctShown(b.Ping);

	/// <summary>
	/// What the ping cell and headline must say, as a value hue code behind can test.
	/// </summary>
	public static Direction PingDirection(Paired ping)
	{
		if (!ping.HasData) return Direction.NoData;
		double pct = PctShown(ping);
		// The direction comes from the rounded percent. A 0.4% change prints as 0% and is
		// therefore Same, not Better.
		return pct > 0.0 ? Direction.Better : pct < 0.0 ? Direction.Worse : Direction.Same;
	}

	/// <summary>
	/// What the headline must say, as a value hue code behind can test.
	/// </summary>
	public static Direction PingDirection(Balance b) => PingDirection(b.Ping);

	private static Direction LowerIsBetter(Paired p, int decimals)
	{
		if (!p.HasData) return Direction.NoData;
		double direct = Shown(p.Direct, decimals);
		double relayed = Shown(p.Relayed, decimals);
		// The comparison uses the rounded values. Example: loss 2.04 vs 2.01 both show 2.0, so the
		// result is Same and the label never contradicts the figures.
		return relayed < direct ? Direction.Better
			: relayed > direct ? Direction.Worse
			: Direction.Same;
	}

	/// <summary>
	/// Loss and jitter ride the win population as well — the same sessions the ping
	/// claim rests on, one comparison per leg-pair.
	/// </summary>
	public static Direction LossDirection(Balance b) => LowerIsBetter(b.Loss, ReceiptStats.LossDecimals);
	public static Direction JitterDirection(Balance b) => LowerIsBetter(b.Jitter, ReceiptStats.JitterDecimals);

	/// <summary>
	/// The named hue for a direction: better reads as the success hue, worse as the
	/// warn hue, an unchanged average as the bright ink, no data as the dim ink.
	/// </summary>
	public static string HueFor(Direction d) => d switch
	{
		Direction.Better => "SuccessBrush",
		Direction.Worse => "WarnTextBrush",
		Direction.Same => "TextBrightBrush",
		_ => "TextDimBrush",
	};

	// --- what the page prints ---------------------------------------------------

	private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

	// Rounded the same way the comparisons are, so what prints is what was compared.
	private static string F(double v, int decimals) =>
		Shown(v, decimals).ToString("F" + decimals.ToString(), CI);

	private static string N(int n) => n.ToString(CI);

	/// <summary>
	/// The ping cell: the percentage, the averages in the label with the method that
	/// measured them, and the tool tip. Mixed methods print no averages: averaging
	/// ICMP milliseconds with TCP milliseconds would mix two kinds of measurement.
	/// </summary>
	public static Cell PingCell(Balance b)
	{
		var dir = PingDirection(b);
		// No-data: the cell says so, with the reason under its own tool tip.
		if (dir == Direction.NoData)
			return new Cell(Dash, "", "", "AVG PING", HueFor(dir),
				NoDataTip(b, "ping"));
		double pct = PingPctShown(b);
		// " change" appears only for Same, so the cell reads "0% change".
		string word = dir == Direction.Better ? " faster" : dir == Direction.Worse ? " slower" : " change";
		string method = b.Wins.PingMethod;
		if (method == MixedMethods)
		{
			// Percent only: the averages' place carries the reason instead.
			return new Cell(Math.Abs(pct).ToString("F0", CI) + "%", "", word,
				"AVG PING · MIXED METHODS", HueFor(dir),
				PopulationTip(b, b.Ping.Sessions, "ping")
				+ " Not every one of these wins was timed the same way (where ICMP is blocked, Smart Route times a TCP connect instead), so the two averages are not printed: they would mix two kinds of measurement. Each session still compares like with like, and the percentage is the change in their combined average.");
		}
		string suffix = MethodSuffix(method);
		// The percent is printed without a sign. The word and the hue carry the direction.
		return new Cell($"{Math.Abs(pct).ToString("F0", CI)}%",
			"", word, $"AVG PING {F(b.Ping.Direct, 0)} → {F(b.Ping.Relayed, 0)} MS{suffix}", HueFor(dir),
			PopulationTip(b, b.Ping.Sessions, "ping")
			+ $" The percentage is the change in the average: ({F(b.Ping.Direct, 0)} − {F(b.Ping.Relayed, 0)}) ÷ {F(b.Ping.Direct, 0)}."
			+ (method == "TCP"
				? " ICMP was blocked, so both legs were timed by TCP connect — a connect time, not an ICMP echo." : ""));
	}

	public static Cell LossCell(Balance b)
	{
		var dir = LossDirection(b);
		if (dir == Direction.NoData)
			return new Cell(Dash, "", "", "AVG LOSS", HueFor(dir),
				NoDataTip(b, "packet loss"));
		return new Cell($"{F(b.Loss.Direct, ReceiptStats.LossDecimals)}%",
			$"{F(b.Loss.Relayed, ReceiptStats.LossDecimals)}%", "",
			"AVG LOSS · " + Word(dir), HueFor(dir), PopulationTip(b, b.Loss.Sessions, "packet loss"));
	}

	public static Cell JitterCell(Balance b)
	{
		var dir = JitterDirection(b);
		if (dir == Direction.NoData)
			return new Cell(Dash, "", "", "AVG JITTER", HueFor(dir),
				NoDataTip(b, "jitter"));
		// Milliseconds print as ms.
		return new Cell(F(b.Jitter.Direct, ReceiptStats.JitterDecimals), F(b.Jitter.Relayed, ReceiptStats.JitterDecimals), " ms",
			"AVG JITTER · " + Word(dir), HueFor(dir), PopulationTip(b, b.Jitter.Sessions, "jitter"));
	}

	private static string Word(Direction d) => d switch
	{
		Direction.Better => "LOWER", Direction.Worse => "HIGHER", _ => "SAME",
	};

	private static string MethodSuffix(string method) =>
		method is "" or "ICMP" or MixedMethods ? "" : ReceiptStats.Separator + method;

	/// <summary>
	/// The count line: one segment per bucket, proven wins first. The routed-unproven
	/// and blocked segments appear only when there are any.
	/// </summary>
	public static IReadOnlyList<Segment> CountSegments(Balance b)
	{
		var segs = new List<Segment>(4);
		// The wins segment always appears, even at zero, so the line always starts with the
		// headline bucket.
		segs.Add(b.ProvenWins == 0
			? new Segment("NO PROVEN WIN YET", "", "", "", "", WinsToolTip)
			: new Segment("ON ", N(b.ProvenWins),
				b.ProvenWins == 1 ? " PROVEN WIN" : " PROVEN WINS", "", "",
				"Sessions that measured faster or steadier through the tunnel than direct — both legs measured the same way, at the time. The averages above are over these sessions alone."));
		if (b.RoutedUnproven > 0)
		{
			// The unproven note uses the unproven population's own ping, never the wins' figures.
			var dir = PingDirection(b.Unproven.Ping);
			string pct = Math.Abs(PctShown(b.Unproven.Ping)).ToString("F0", CI);
			string tail = dir == Direction.Better ? " (" + pct + "% FASTER)"
				: dir == Direction.Worse ? " (" + pct + "% SLOWER)" : "";
			segs.Add(new Segment("", N(b.RoutedUnproven),
				" ROUTED, UNPROVEN", tail,
				dir == Direction.Worse ? HueFor(Direction.Worse) : "",
				UnprovenToolTip(b)));
		}
		// The direct-hold segment always appears, even when the count is 0.
		segs.Add(new Segment("", N(b.DirectHolds),
			b.DirectHolds == 1 ? " DIRECT HOLD" : " DIRECT HOLDS", "", "",
			HoldsToolTip));
		if (b.BlockedTests > 0)
			segs.Add(new Segment("", N(b.BlockedTests),
				b.BlockedTests == 1 ? " BLOCKED TEST" : " BLOCKED TESTS", "", "",
				BlockedToolTip));
		return segs;
	}

	public static string CountsText(Balance b) =>
		string.Join(Separator, CountSegments(b).Select(s => s.Text));

	/// <summary>
	/// The unproven bucket's tool tip, written from its own numbers so it cannot claim
	/// more than it measured: where none of these sessions has a comparison at all,
	/// the tip says so, and where some do, it says what they averaged and what every
	/// routed session averaged together.
	/// </summary>
	internal static string UnprovenToolTip(Balance b)
	{
		string tip = "Sessions a relay carried without a proven win: kept mid-match after it lost its "
		             + "test so the match would not drop, a relay you pinned, or a route engaged before "
		             + "the match and never confirmed against it. They are not in the averages above.";
		// If no routed-unproven session has a figure pair on any metric, the tip says so instead
		// of citing averages.
		if (!b.Unproven.HasAny)
			return tip + " None of them has a direct and a relayed number measured against the same "
			           + "server, so there is nothing to compare.";
		// "They" is used only when every unproven session was comparable. Otherwise the tip names
		// how many the averages cover.
		string who = b.Unproven.Sessions == b.RoutedUnproven
			? "They" : $"The {b.Unproven.Sessions} measured against the live match";
		tip += $" {who} averaged {Sentence(b.Unproven)}.";
		// The combined figure is shown only alongside at least one win, since without wins it
		// would just repeat the unproven one.
		if (b.ProvenWins > 0 && b.Routed.HasAny)
			tip += " Every routed session together, wins included, averaged "
			       + Sentence(b.Routed) + ".";
		return tip;
	}

	/// <summary>
	/// One population's figures in a sentence, each in its own measurement: the ping
	/// change in the percentage the cell prints over the whole-ms averages it shows.
	/// </summary>
	internal static string Sentence(Figures f)
	{
		var bits = new List<string>(3);
		if (f.Ping.HasData)
		{
			var d = PingDirection(f.Ping);
			string pct = Math.Abs(PctShown(f.Ping)).ToString("F0", CI);
			string change = d == Direction.Better ? pct + "% faster"
				: d == Direction.Worse ? pct + "% slower" : "no change";
			bits.Add(f.PingMethod == MixedMethods
				? $"ping {change} (timed by more than one method)"
				: $"ping {F(f.Ping.Direct, 0)} → {F(f.Ping.Relayed, 0)} ms{(f.PingMethod == "TCP" ? " by TCP connect" : "")} ({change})");
		}
		if (f.Loss.HasData)
			bits.Add($"loss {F(f.Loss.Direct, ReceiptStats.LossDecimals)}% → {F(f.Loss.Relayed, ReceiptStats.LossDecimals)}%");
		if (f.Jitter.HasData)
			bits.Add($"jitter {F(f.Jitter.Direct, ReceiptStats.JitterDecimals)} → {F(f.Jitter.Relayed, ReceiptStats.JitterDecimals)} ms");
		// A population with no data on any metric still yields readable text.
		return bits.Count == 0 ? "no comparable numbers" : string.Join(", ", bits);
	}

	/// <summary>
	/// A tile's tool tip: what the averages are computed over — singular when there is
	/// exactly one proven win — followed by the held-losing note and what is excluded.
	/// </summary>
	internal static string PopulationTip(Balance b, int sessions, string metric)
	{
		string basis;
		// The singular wording needs both counts to be 1. One measured session out of several wins
		// takes the "of your N" form.
		if (sessions == 1 && b.ProvenWins == 1)
		{
			basis = "From your 1 proven win — measured direct and through the tunnel the same way, at the time.";
		}
		else
		{
			// Fewer sessions than wins means some wins lacked this metric on both legs, and the
			// tip names the metric.
			basis = (sessions == b.ProvenWins
				? $"Averages over your {sessions} proven wins"
				: $"Averages over {sessions} of your {b.ProvenWins} proven wins (the ones that measured {metric} on both legs)")
				+ " — each measured direct and through the tunnel the same way, at the time.";
		}
		// The order is basis, then the held-losing note, then the exclusions. Excluded begins with
		// a space so the parts join as sentences.
		return basis + HeldLosingNote(b) + Excluded;
	}

	/// <summary>
	/// Says when proven wins in the sample later measured behind direct while their
	/// route was held for the match: their figures are from when they engaged.
	/// </summary>
	private static string HeldLosingNote(Balance b)
	{
		// A value of zero or less adds nothing.
		int n = b.WinsHeldLosing;
		return n switch
		{
			<= 0 => "",
			1 => " 1 of your proven wins later measured behind direct while the route was held for the match; its numbers here are from when it engaged.",
			_ => $" {n} of your proven wins later measured behind direct while the route was held for the match; their numbers here are from when they engaged.",
		};
	}

	/// <summary>
	/// The tool tip a no-data cell carries.
	/// </summary>
	private static string NoDataTip(Balance b, string metric) =>
		b.ProvenWins == 0
		? "Shown after your first proven win — a session that measured faster or steadier through the tunnel than direct. Direct holds and routed sessions that never proved a win (match-guard keeps, pinned relays, routes still being proven) are not included; the line below counts them."
		: "Shown once a proven win measures " + metric + " on both legs.";

	// A population's two averages, direct and relayed, unrounded. No data is not 0:
	// Sessions 0 and HasData false say so.
	public readonly record struct Paired(int Sessions, double Direct, double Relayed)
	{
		/// <summary>
		/// A population with 0 sessions is "no data", not an average of 0.
		/// </summary>
		public bool HasData => Sessions > 0;
		public static Paired None => new(0, 0, 0);
	}

	// One population's figures. PingMethod is the method its ping comparisons used:
	// "" with no ping data, and ReceiptStats.MixedMethods when they were timed more
	// than one way.
	public sealed record Figures(int Sessions, Paired Ping, string PingMethod, Paired Loss, Paired Jitter)
	{
		/// <summary>
		/// True when any one metric has data. Ping alone is not required.
		/// </summary>
		public bool HasAny => Ping.HasData || Loss.HasData || Jitter.HasData;
		public static Figures None { get; } = new(0, Paired.None, "", Paired.None, Paired.None);
	}

	public enum Direction { NoData, Better, Same, Worse }

	public sealed record Balance(
		int ProvenWins,
		int RoutedUnproven,
		int DirectHolds,
		int BlockedTests,
		Figures Wins,
		Figures Unproven,
		Figures Routed,
		int WinsHeldLosing)
	{
		/// Sessions in the receipts, whatever their bucket.
		public int Entries => ProvenWins + RoutedUnproven + DirectHolds + BlockedTests;
		/// The averages a screen may print.
		public Paired Ping => Wins.Ping;
		/// <summary>
		/// Loss and jitter come from the wins only, like ping.
		/// </summary>
		public Paired Loss => Wins.Loss;
		public Paired Jitter => Wins.Jitter;
		/// The raw unrounded Avg Ping change in percent.
		public double PingPctFaster => ReceiptStats.PctFaster(Wins.Ping);
	}

	// The rendered pieces of a cell, separated so each can carry its own hue in place.
	// The labels say *what* each number is, so the hue is never the only carrier of the
	// claim.
	public readonly record struct Cell(string Number, string Then, string Unit, string Label,
		string HueKey, string ToolTip)
	{
		/// <summary>
		/// With no second figure there is no arrow, so single-number cells print cleanly.
		/// </summary>
		public string Arrow => Then.Length == 0 ? "" : " → ";
		public string Figure => Number + Arrow + Then + Unit;
	}

	// One cut of the count headline, with the tool tip its bucket carries and the
	// hue of any note worth colouring in place.
	public readonly record struct Segment(string Lead, string Count, string Words, string Note,
		string NoteHueKey, string ToolTip)
	{
		/// <summary>
		/// The NoteHueKey is not part of Text. CountsText therefore joins plain text only.
		/// </summary>
		public string Text => Lead + Count + Words + Note;
	}
}
