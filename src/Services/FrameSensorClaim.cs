using System;

namespace TelneVia.Services;

/// The App's claim on the background side's per-game frame sensor, as the window sees it: a binary
/// claim per holder (the window only, never its visibility), released on close or minimise and
/// re-taken on restore; the side keeps the claim-file lifecycle underneath in case the window ever
/// exits less cleanly than this method runs. The defaulted constructors are the production seam;
/// tests drive the state machine with recording actions.
internal sealed class FrameSensorClaim
{
    /// <summary>
    /// The actions are fixed at construction; the parameterless form binds them to
    /// PresentEtwSource.
    /// </summary>
    private readonly Action _acquire;
    private readonly Action _release;

    internal FrameSensorClaim()
        : this(PresentEtwSource.Acquire, PresentEtwSource.Release) { }

    internal FrameSensorClaim(Action acquire, Action release)
    {
        _acquire = acquire;
        _release = release;
    }

    /// Whether this holder currently counts as a claim holder on the side.
    internal bool Held { get; private set; }

    /// Applies this holder's present want: taken only on the rising edge, released only on the
    /// falling edge, so a refresh loop that re-reads the want on every tick can call it blindly.
    internal void Sync(bool want)
    {
        if (!want)
        {
            Release();
            return;
        }
        // A repeated want of true while held does nothing, so acquire runs once per rising edge.
        if (Held) return;
        // Held is set before calling acquire, so if acquire throws the claim still counts as held
        // and a later Release will still run release.
        Held = true;
        _acquire();
    }

    /// Unconditional release of this holder's claim, for an exit path that has no want to consult.
    /// Releases only this holder's own claim; the side's own fail-safe timeout (see
    /// <see cref="GameFrameStats.ClaimPollMs"/> and the Guardian's holder-vanished release path)
    /// catches a holder that exits without reaching here and cannot be asked.
    internal void Release()
    {
        // Release is idempotent: release runs only on a held-to-free edge, so repeated false wants
        // or exit paths never double-release.
        if (!Held) return;
        // Held is cleared before calling release, so a throwing release is not retried by the next
        // call.
        Held = false;
        _release();
    }
}
