using System.Collections.Generic;

namespace TelneVia.Services;

/// <summary>The outcome of one automatic update attempt for one product.</summary>
public sealed record AutoUpdateResult(
    string Id,
    string Name,
    string FromVersion,
    string ToVersion,
    AutoUpdateOutcome Outcome,
    int ExitCode,
    string Reason);

/// <summary>One automatic update run and its per-product results.</summary>
public sealed record AutoUpdateRun(
    string StartedUtc,
    string FinishedUtc,
    string Trigger,
    List<AutoUpdateResult> Results)
{
    /// <summary>
    /// Init-only, so it is set when the run record is created and is not part of the positional
    /// constructor.
    /// </summary>
    public int Repeats { get; init; }
}
