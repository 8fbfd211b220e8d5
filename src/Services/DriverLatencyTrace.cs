/*
 * Declares the trace session contract that feeds DPC and ISR latency into an aggregator, the gap
 * flags that qualify a run, and the outcome, play, start-failure and start-verdict values it
 * reports.
 */
using System;

namespace TelneVia.Services;

internal interface IDriverLatencyTrace
{
    void StopOrphan();
    void Start(DriverLatencyAggregator sink);
    bool Ended { get; }
    /// <summary>
    /// Query reads the loss while the session is still running and Stop gives the final loss; both
    /// return a bool, and ConsumerLost is counted separately.
    /// </summary>
    bool Query(out SessionLoss loss);
    bool Stop(out SessionLoss final);
    bool WaitDrained(TimeSpan timeout);
    long ConsumerLost { get; }
    void Close();
}

/// <summary>
/// The bits combine, so a run that lost both events and buffers carries EventsLost | BuffersLost,
/// which is 16 + 32 = 48.
/// </summary>
[Flags]
public enum DriverLatencyGaps
{
    None = 0,
    Cancelled = 1,
    PageClosed = 2,
    AppClosing = 4,
    SessionEndedEarly = 8,
    EventsLost = 16,
    BuffersLost = 32,
    Untimed = 64,
    NotAllDelivered = 128,
}

public enum DriverLatencyOutcome
{
    NotRun,
    CouldNotStart,
    StoppedForGame,
    NothingRecorded,
    Partial,
    Completed,
}

public enum DriverLatencyPlay { CouldNotTell, None, DetectedGame, Emulator, FullScreen }

public enum DriverLatencyStartFailure { Unknown, AccessDenied, SessionLimit, NameInUse, Refused }

public enum DriverLatencyStartVerdict
{
    Undecided,
    Allowed,
    Playing,
    RecoveryMode,
    AlreadyRunning,
    Closing,
}

public enum LatencyKind { Dpc, Isr }
