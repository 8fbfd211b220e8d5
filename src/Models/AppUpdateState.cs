namespace TelneVia.Models;

/// <summary>
/// The running program's own update state.
/// </summary>
public enum AppUpdateState
{
    UpToDate,
    UpdateAvailable,
    Updating,
    Updated,
    Failed,
    /// <summary>
    /// Distinct from Failed: an update that cannot be applied by the program itself.
    /// </summary>
    NeedsManualUpdate,
}
