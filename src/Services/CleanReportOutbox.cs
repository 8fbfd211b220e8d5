namespace TelneVia.Services;

/// <summary>Outcome of one automatic clean: bytes removed, bytes verified as freed, bytes
/// still waiting on the apps in <see cref="HeldBy"/>, and when the clean ran.</summary>
public sealed record CleanReport(long RemovedBytes, long VerifiedBytes, long PendingBytes, IReadOnlyList<string> HeldBy, DateTime CleanedUtc);

/// <summary>
/// One-slot outbox for a clean report that could not be delivered yet. The held report
/// is delivered on a later attempt, and is dropped once it is older than <see cref="MaxAge"/>.
/// </summary>
internal sealed class CleanReportOutbox
{
    /// <summary>How long a held report stays deliverable.</summary>
    internal static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    internal enum Outcome { Nothing, Delivered, Deferred, Refused, Expired }

    private readonly object _gate = new();
    private CleanReport? _held;

    /// <summary>The held report, if any.</summary>
    internal CleanReport? Held { get { lock (_gate) return _held; } }

    /// <summary>Holds the report, replacing any report held before.</summary>
    internal void Hold(CleanReport report)
    {
        lock (_gate) _held = report;
    }

    /// <summary>
    /// Tries to deliver the held report through <paramref name="send"/>. A report past
    /// <see cref="MaxAge"/> is dropped; nothing is sent while gaming; the slot is emptied
    /// only when <paramref name="send"/> reports success.
    /// </summary>
    internal Outcome TryDeliver(DateTime nowUtc, bool gaming, Func<CleanReport, bool> send)
    {
        lock (_gate)
        {
            if (_held is null) return Outcome.Nothing;
            // Age is measured from the clean time, not from when the report was held, so a late
            // Hold can expire on the first attempt.
            if (nowUtc - _held.CleanedUtc > MaxAge)
            {
                _held = null; // bounded outbox: a stale report is abandoned, not held forever
                return Outcome.Expired;
            }
            // A deferred report keeps its slot and its age keeps counting toward MaxAge.
            if (gaming) return Outcome.Deferred; // never surface while the player is in a game
            bool delivered;
            // send runs under the lock, so a concurrent Hold waits and cannot be wiped by the
            // clear below.
            try { delivered = send(_held); }
            catch { delivered = false; }
            // A refused report stays held for the next attempt until it expires.
            if (!delivered) return Outcome.Refused;
            _held = null;
            return Outcome.Delivered;
        }
    }
}
