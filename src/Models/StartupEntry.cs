namespace TelneVia.Models;

/// <summary>Where a startup entry was recorded.</summary>
public enum StartupLocation
{
    /// <summary>
    /// HklmRun32 is kept apart from HklmRun so 32-bit and 64-bit registry entries stay distinct.
    /// </summary>
    HkcuRun,
    HklmRun,
    HklmRun32,
    UserFolder,
    CommonFolder,
    PackagedTask,
    ScheduledTask,
    Service,
}

public enum StartupRisk { Safe, Caution, Protected }
