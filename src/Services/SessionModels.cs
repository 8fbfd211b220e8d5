/*
 * Enumerates session kinds, the facts a session records, background-write verdicts, writer sources
 * and how a source was found running.
 */
namespace TelneVia.Services;

internal enum SessionKind { Unknown, Emulator, PcGame }

internal enum SessionFactKind
{
    None,
    CycleStarted,
    CycleStartedDetectionOnly,
    CycleComplete,
    EmulatorPriority,
    EmulatorReverted,
    NativeApplied,
    NativeMaintained,
    NativeReverted,
    BloatClosed,
    ServiceStopped,
    ServicesRestarted,
    AppsDemoted,
    AppsRestored,
    AppsPutBack,
    RulesApplied,
    RuleRefused,
    UpdateWaited,
}

/// <summary>
/// NotChecked is the zero default, kept separate from NotRunning and from the two could-not values.
/// </summary>
internal enum BackgroundWriteVerdict
{
    NotChecked,
    NotRunning,
    CouldNotCheck,
    CouldNotRead,
    SharedHost,
    Measured,
}

internal enum BackgroundWriter { Unknown, Steam, Epic, DeliveryOptimization }

internal enum SourcePresence { CouldNotLook, NotRunning, Running, SharedHost }
