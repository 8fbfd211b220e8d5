namespace TelneVia.Services;

/// <summary>A managed startup task's user-visible outcome.</summary>
public enum StartupTaskOutcome
{
    /// <summary>
    /// Failed is the default value, so an outcome never set reads as a failure, not as Done.
    /// </summary>
    Failed,
    Done,
    OutsideProgramFiles,
    InstallFolderWritable,
    SchedulerUnavailable,
    RegistrationRefused,
    SkippedInRecoveryMode,
    AlreadyRegistered,
    /// <summary>Disable could not confirm the task is gone; not claimed as a cause.</summary>
    Unconfirmed,
}

internal enum StartupSource { Other, Registry, Folders, Store, Tasks, Services }

public enum TaskPresence { Unknown, Absent, Present }

internal enum InstallTrust
{
    Unverifiable,
    Protected,
    Missing,
    OutsideProgramFiles,
    WritableByUnprivileged,
}

/// <summary>
/// Unconfirmed is the default value, so a result never set is not taken as Done.
/// </summary>
public enum HardeningResult
{
    Unconfirmed,
    Done,
    NotApplied,
    NotWritten,
    RecordUnreadable,
    RecordSetAside,
    WriteFailed,
}
