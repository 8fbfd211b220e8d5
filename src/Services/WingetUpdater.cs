/*
 * Classifies winget upgrade exits, winget availability, app scan status and auto-update outcomes.
 */
namespace TelneVia.Services;

/// <summary>
/// The outcome a <c>winget upgrade</c> exit means.
/// </summary>
public enum WingetExitKind
{
    Ok,
    InstalledNeedsRestart,
    Deferred,
    NotUpdatableHere,
    Failed
}

public enum WingetState { Unknown, Available, Missing }

public enum AppScanStatus { NotRun, Completed, WingetUnavailable, CheckFailed }

/// <summary>
/// Installed is the zero value, so a default-initialised AutoUpdateOutcome reads as Installed.
/// </summary>
public enum AutoUpdateOutcome
{
    Installed,
    Unverified,
    InstalledNeedsRestart,
    Deferred,
    Skipped,
    Failed,
    ReportedByWinget,
    AlreadyUpdated,
}
