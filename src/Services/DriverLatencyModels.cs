namespace TelneVia.Services
{
    /// <summary>
    /// What is known about the driver image a routine address fell inside. Every
    /// field may be absent on its own: a file that cannot be versioned is still
    /// named. <c>null</c> is an answer here, not an omission to paper over — the
    /// reader decides what an absent part means.
    /// </summary>
    public sealed record DriverFileFacts(string? Description, string? Company, string? Version);

    /// <summary>
    /// One kind of routine summed over a driver: how many calls were timed, their total time and
    /// the longest one. The default value is <see cref="Empty"/>, so a missing entry builds on
    /// zero.
    /// </summary>
    public readonly record struct RoutineStats(long Count, long TotalNs, long MaxNs)
    {
        public static RoutineStats Empty => default;

        /// <summary>Whether any call was timed.</summary>
        public bool Any => Count > 0;

        /// <summary>These stats with more calls folded in; the longest stays the longest of both.</summary>
        public RoutineStats Plus(long totalNs, long maxNs, long count)
            => new(Count + count, TotalNs + totalNs, Math.Max(MaxNs, maxNs));
    }

    /// <summary>
    /// Microsoft's driver guideline: a DPC should run for no more than 100 µs each time. The line
    /// is drawn for DPCs only; interrupt routines are listed with their times and never judged.
    /// </summary>
    internal static class DriverLatencyGuideline
    {
        internal const long DpcLineNs = 100_000;

        /// <summary>Exactly 100 µs is still within the guideline.</summary>
        internal static bool AboveGuideline(LatencyKind kind, long maxNs)
            => kind == LatencyKind.Dpc && maxNs > DpcLineNs;
    }

    /// <summary>
    /// One driver, aggregated. <see cref="Unattributed"/> rows have no image at
    /// all: JIT code, or an address no reported load event covers. They are kept
    /// rather than merged away so that the total of what was measured can be
    /// reconciled against the number printed.
    /// </summary>
    public sealed class DriverLatencyRow
    {
        public string? FileName { get; init; }
        public string? Path { get; init; }
        public bool Unattributed { get; init; }
        public DriverFileFacts? File { get; init; }
        public RoutineStats Dpc { get; init; } = RoutineStats.Empty;
        public RoutineStats Isr { get; init; } = RoutineStats.Empty;

        /// <summary>
        /// Any kind other than Dpc reads the ISR stats, so a new LatencyKind value would land on
        /// Isr.
        /// </summary>
        public RoutineStats StatsFor(LatencyKind kind) => kind != LatencyKind.Dpc ? Isr : Dpc;
    }

    /// <summary>
    /// Reduced run result. This type carries numbers, counts, and states only —
    /// no file handle, session name, provider GUID, or write access leaves the
    /// data-access component through it.
    /// </summary>
    public sealed class DriverLatencyReport
    {
        public DriverLatencyOutcome Outcome { get; init; }
        public DriverLatencyStartVerdict Refusal { get; init; }
        public DriverLatencyStartFailure StartFailure { get; init; }
        public int StartFailureCode { get; init; }
        public DriverLatencyGaps Gaps { get; init; }
        public DriverLatencyPlay Play { get; init; } = DriverLatencyPlay.None;
        public double PlannedSeconds { get; init; }
        public double ObservedSeconds { get; init; }
        public long EventsLost { get; init; }
        public long BuffersLost { get; init; }
        public long UntimedEvents { get; init; }
        public long DpcEvents { get; init; }
        public long IsrEvents { get; init; }
        public System.DateTime FinishedUtc { get; init; }

        /// <summary>
        /// Never null by default, so LongestDpcNs and callers can enumerate without a check.
        /// </summary>
        public IReadOnlyList<DriverLatencyRow> Rows { get; init; } = Array.Empty<DriverLatencyRow>();

        /// <summary>
        /// Max throws on an empty sequence, so no rows reads as zero rather than failing.
        /// </summary>
        public long LongestDpcNs => Rows.Count == 0 ? 0 : Rows.Max(r => r.Dpc.MaxNs);

        /// <summary>Numbers exist only for a run that finished with timed events.</summary>
        public bool HasNumbers => Outcome is DriverLatencyOutcome.StoppedForGame
            or DriverLatencyOutcome.Partial or DriverLatencyOutcome.Completed
            && (DpcEvents + IsrEvents) > 0;

        /// <summary>
        /// A refused start carries no numbers. Every count stays zero and Outcome is NotRun, so
        /// HasNumbers is false.
        /// </summary>
        public static DriverLatencyReport Refused(
            DriverLatencyStartVerdict verdict, DriverLatencyPlay play, double plannedSeconds)
            => new()
            {
                Outcome = DriverLatencyOutcome.NotRun,
                Refusal = verdict,
                Play = play,
                PlannedSeconds = plannedSeconds,
                FinishedUtc = DateTime.UtcNow,
            };
    }
}
