namespace TelneVia.Services;

/// <summary>
/// The decisions behind one tunnel-ping pass — held apart from the UI code that issues them so the
/// awkward ordering (a late click overtaking the pass's own test, the game quitting while this
/// waits, a cancel landing between two probes) can be tested without standing up a relay or a tray.
/// </summary>
internal static class TunnelTestGate
{
    /// <summary>How long the wait gives the relay to accept this PC's key before the pass counts as
    /// not authorized.</summary>
    internal const int AuthorizeWaitMs = 25000;

    /// <summary>How often the wait re-reads the tunnel for a handshake or a change of plan.</summary>
    internal const int AuthorizePollMs = 1000;

    /// <summary>After this long the pill states why it is still waiting, instead of leaving the wait
    /// to read as an app that has stopped answering.</summary>
    internal const int AuthorizeNoticeMs = 3000;

    /// <summary>True when the tunnel's reported handshake counts as this device's: non-zero, and not
    /// from before the engage started. <paramref name="handshakeEpoch"/> is the whole-second truncation
    /// WireGuard reports, so exact equality is truncation noise rather than a change of tunnel.</summary>
    internal static bool HandshakeIsFresh(long handshakeEpoch, long engageStartedEpoch)
        => handshakeEpoch > 0 && handshakeEpoch >= engageStartedEpoch;

    /// <summary>One step of the wait: a fresh handshake wins, then an abandoned pass, then the
    /// <see cref="AuthorizeWaitMs"/> limit. Null means keep waiting.</summary>
    /// <remarks>Returns <see cref="HandshakeWait.NotAuthorized"/> once 25 s elapse without a handshake.</remarks>
    internal static HandshakeWait? WaitStep(bool fresh, bool abandon, long elapsedMs)
    {
        // A fresh handshake wins even when the pass was also abandoned or the limit has passed, so
        // a key accepted on the last poll still counts.
        if (fresh) return HandshakeWait.Fresh;
        if (abandon) return HandshakeWait.Abandoned;
        // At exactly 25000 ms the wait is over; 24999 still returns null and polls again.
        return elapsedMs >= AuthorizeWaitMs ? HandshakeWait.NotAuthorized : null;
    }

    /// <summary>Polls until the handshake becomes fresh, the pass is abandoned, or the wait runs out.
    /// When <paramref name="closing"/> goes up the pass is abandoned at once, without reading the
    /// tunnel again.</summary>
    /// <remarks>
    /// <paramref name="readHandshakeEpoch"/> returns null when it cannot be read, which works out the
    /// same as stale; a throw from it is swallowed for the same reason. <paramref name="abandon"/> is
    /// read only after a handshake that is not fresh; a throw from it counts as abandoned.
    /// <paramref name="onLongWait"/> fires once, after <see cref="AuthorizeNoticeMs"/>.
    /// </remarks>
    internal static async Task<HandshakeWait> AwaitAsync(
        long engageStartedEpoch,
        Func<Task<long?>> readHandshakeEpoch,
        Func<bool> abandon,
        Func<bool> closing,
        Func<Task> pollDelay,
        Func<long> elapsedMs,
        Action? onLongWait = null)
    {
        bool noticed = false;
        for (; ; )
        {
            // The delay comes before the first read, so even a tunnel that is already up is read
            // only after one poll interval.
            await pollDelay().ConfigureAwait(false);
            // Closing is checked before the tunnel read so a closing app never waits on another
            // read, which may be slow.
            if (closing()) return HandshakeWait.Abandoned;

            long hs = 0;
            // A null read becomes 0, which HandshakeIsFresh rejects, so an unreadable tunnel keeps
            // the wait going until it is abandoned or runs out.
            try { hs = await readHandshakeEpoch().ConfigureAwait(false) ?? 0; }
            catch { /* an unreadable tunnel behaves the same as a stale handshake */ }
            bool fresh = HandshakeIsFresh(hs, engageStartedEpoch);
            bool done = false;
            if (!fresh)
            {
                // Abandon is only asked when the handshake is stale, so a fresh handshake is never
                // overridden by a late abandon.
                try { done = abandon(); }
                catch { done = true; }
            }
            // Elapsed time is read once and shared by the limit check and the notice, so the two
            // cannot disagree within one step.
            long ms = elapsedMs();
            HandshakeWait? step = WaitStep(fresh, done, ms);
            if (step is { } reached) return reached;

            // The notice fires at most once per wait; with 1000 ms polls it lands on the first
            // poll at or past 3000 ms.
            if (!noticed && ms >= AuthorizeNoticeMs)
            {
                noticed = true;
                onLongWait?.Invoke();
            }
        }
    }

    /// <summary>Why a pass that produced no median could not. Null for a pass that did measure.
    /// <paramref name="closing"/> separates a stop caused by the app closing from one made so a
    /// starting match keeps its direct path.</summary>
    internal static string? NotMeasuredWhy(TunnelTestOutcome outcome, bool closing) => outcome switch
    {
        TunnelTestOutcome.Measured => null,
        TunnelTestOutcome.NoSeat => "the relay didn't give this device a seat",
        TunnelTestOutcome.TunnelFailed => "the tunnel couldn't be brought up on this PC",
        TunnelTestOutcome.NotAuthorized => "the relay didn't authorize this device in time",
        TunnelTestOutcome.Stopped => closing
            ? "the app is closing"
            : "stopped so a starting match keeps its direct path",
        _ => "no reason was recorded",
    };

    /// <summary>The result line for a pass that timed out waiting for its own key to be accepted —
    /// kept out of the record (no ms value, so neither the drop log nor the dashboard gets a partial
    /// median) but not left implying a technical failure.</summary>
    internal static string NotAuthorizedLine(string city)
        => $"{city}: the relay didn't authorize this device in time — not measured.";

    /// <summary>The numbers line for a pass that measured — what the relay answered, the spread of what
    /// it took — or that blocked, remembering that a handshake only proves the key was accepted.</summary>
    internal static string ResultLine(string city, TunnelTestOutcome outcome, LatencyStats? st, bool closing)
    {
        switch (outcome)
        {
            // A measured pass with no stats, or stats not reachable, falls to the next case and
            // reads as blocked rather than as a number.
            case TunnelTestOutcome.Measured when st is { Reachable: true }:
                return $"{city}: {st.MedianMs:F0} ms through the tunnel, {st.LossPercent:0.##}% loss, {st.JitterMs:0.#} ms jitter.";
            case TunnelTestOutcome.Measured:
                return $"{city}: tunnel connected (handshake OK) but probes through it were blocked on this PC — not measured.";
            case TunnelTestOutcome.NotAuthorized:
                return NotAuthorizedLine(city);
            case TunnelTestOutcome.NoSeat:
            case TunnelTestOutcome.TunnelFailed:
            case TunnelTestOutcome.Stopped:
                // The same sentence around its reason, and NotMeasuredWhy is the one place those
                // reasons are worded.
                return $"{city}: not measured — {NotMeasuredWhy(outcome, closing)}.";
            // Reached only for an outcome value not listed above.
            default:
                return $"{city}: not measured.";
        }
    }

    /// <summary>Which probes went unanswered, for a reachable result that lost at least two and
    /// recorded each lost one; null otherwise.</summary>
    internal static string? LostProbesLine(string label, LatencyStats? st)
    {
        if (st is not { Reachable: true }) return null;
        // For example Sent 20 and Received 17 gives 3 lost, reported only when LostAt holds
        // exactly 3 entries.
        int lost = st.Sent - st.Received;
        // Single losses are not reported, and a loss count that differs from the recorded
        // positions suppresses the line rather than listing a partial set.
        if (lost < 2 || st.LostAt.Length != lost) return null;
        return $"{label}: {lost} of {st.Sent} probes went unanswered (probes {string.Join(", ", st.LostAt)}).";
    }
}
