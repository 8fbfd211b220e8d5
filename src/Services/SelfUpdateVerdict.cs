/*
 * Records a self-update attempt's outcome, versions and setup log path; properties are init-only.
 */
namespace TelneVia.Services;

public sealed class SelfUpdateVerdict
{
    public SelfUpdateOutcome Outcome { get; init; }
    public string AttemptedVersion { get; init; } = "";
    public string FromVersion { get; init; } = "";
    public string SetupLogPath { get; init; } = "";
}
