namespace TelneVia.Services;

/// <summary>
/// Keeps background-write meters across sweeps and stamps each closing session's
/// record with its summary. The meter keys on the record ID, so a key that reused a
/// closed record cannot inherit an old session's pid set.
/// </summary>
internal sealed class BackgroundWriteTracker
{
    /// <summary>
    /// Every use of the meter in Step happens under the caller's gate. Stamp, StampClosed and Reset
    /// take no lock.
    /// </summary>
    private BackgroundWriteMeter? _meter;

    /// <summary>The open meter's record ID, or null.</summary>
    public string? RecordId => _meter?.RecordId;

    /// <summary>
    /// One tick worth of measuring: sweep while the open record is this session, feed
    /// every tick the sweep ran. Returns whether the answer differs from the tick
    /// before, so the caller can redraw only when the answer changed.
    /// </summary>
    public bool Step(object gate, GameSessionRecord? open, SessionSnapshot? snap, DateTime nowUtc,
        Func<SessionSnapshot, IReadOnlyList<SourceSweep>> sample)
    {
        string id;
        lock (gate)
        {
            if (open == null || !BackgroundWriteRules.ShouldSweep(open, nowUtc)) return false;
            // A new record ID means a new session, so the meter is replaced and no instance state
            // carries over.
            if (_meter?.RecordId != open.Id)
                _meter = new BackgroundWriteMeter(open.Id, open.StartUtc);
            id = open.Id;
        }
        // Sampling runs outside the lock so process and service calls don't hold the gate. A
        // missing snapshot still feeds a could-not-look attempt.
        var sweeps = snap == null ? BackgroundWriteRules.NoLook() : sample(snap);
        lock (gate)
        {
            // The record may have been closed or replaced while sampling ran, so the sweep is
            // dropped unless the same meter is still open.
            if (_meter == null || _meter.RecordId != id) return false;
            string before = BackgroundWriteText.Row(_meter.Summarize(null));
            _meter.Add(nowUtc, sweeps);
            // Comparing the rendered rows tells the caller whether a redraw is needed.
            return before != BackgroundWriteText.Row(_meter.Summarize(null));
        }
    }

    /// <summary>Sets this meter's summary on <paramref name="r"/> when it belongs to it; returns the record.</summary>
    public GameSessionRecord Stamp(GameSessionRecord? r)
    {
        // A record from another session is returned as it is. A null record passes through as null
        // despite the non-null return type.
        if (r == null || _meter == null || _meter.RecordId != r.Id) return r!;
        var results = _meter.Summarize(r.EndUtc);
        // With no looks, or with an end before the first look, the record keeps any summary it
        // already had.
        if (results != null) r.BackgroundWrites = results;
        return r;
    }

    /// <summary>Stamps a closed record and drops the meter; returns the same record for chaining.</summary>
    public GameSessionRecord? StampClosed(GameSessionRecord? closed)
    {
        Stamp(closed);
        // The meter is dropped only when it belongs to the closed record, so closing a stale
        // record leaves the current meter in place.
        if (closed != null && _meter?.RecordId == closed.Id) _meter = null;
        return closed;
    }

    /// <summary>Drops the meter.</summary>
    public void Reset() => _meter = null;
}
