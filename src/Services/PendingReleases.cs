namespace TelneVia.Services;

/// <summary>
/// Holds a region's own leases until its relay's release is known. A relay has one seat per device, so
/// a second result can arrive while the previous lease is still being given back; retiring the record
/// then would leave the client with a seat it cannot account for.
/// </summary>
internal sealed class PendingReleases
{
    private readonly object _lock = new();
    // Keys are relay identifiers, compared exactly.
    private readonly Dictionary<string, Task> _byRelay = new(StringComparer.Ordinal);

    /// <summary>Starts a relay release while recording the specific task that callers must wait for. The
    /// registration happens before invoking the transport, so no caller can observe the relay as free
    /// before this release has finished.</summary>
    internal Task Track(string relayId, Func<Task> start)
    {
        // A release still running for the same relay stays part of what callers wait for.
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            // Chaining onto an unfinished previous release means a waiter sees the relay free only
            // when both releases have ended; a completed one is simply replaced.
            _byRelay[relayId] = _byRelay.TryGetValue(relayId, out var previous) && !previous.IsCompleted
                ? Task.WhenAll(previous, finished.Task)
                : finished.Task;
        }

        Task operation;
        // The entry is registered before start runs, so a WaitAsync racing with this call already
        // sees the pending release.
        try { operation = start(); }
        // Converts call-site failure into an observed faulted task, preserving the same single waiter
        // contract as asynchronous failures instead of leaving a synchronous path to bypass tracking.
        catch (Exception ex) { operation = Task.FromException(ex); }
        // The waiter completes however the release ends, success or failure.
        _ = operation.ContinueWith(_ => finished.TrySetResult(),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        // The caller gets the real operation, with its fault; the tracked task only signals
        // completion and never faults.
        return operation;
    }

    /// <summary>Waits for prior owners of the same relay, or until a caller deadline expires.</summary>
    internal async Task<bool> WaitAsync(string relayId, int capMs)
    {
        Task pending;
        lock (_lock)
        {
            // No entry means no release was ever tracked for this relay, so it is free at once.
            if (!_byRelay.TryGetValue(relayId, out pending!)) return true;
            // Completed entries are pruned lazily here, keeping the dictionary from growing with
            // finished releases.
            if (pending.IsCompleted) { _byRelay.Remove(relayId); return true; }
        }

        // False means the cap expired first; the release keeps running and stays tracked. A
        // negative cap is treated as 0.
        return ReferenceEquals(await Task.WhenAny(pending, Task.Delay(Math.Max(0, capMs)))
            .ConfigureAwait(false), pending);
    }
}

/// <summary>
/// Remembers the session-lease id each relay handed out, so the close path can give it back without
/// awaiting the engage that claimed it. A retire that wins instead takes its own copy and releases
/// the same id — the one-lease invariant holds because exactly one of the two takes it.
/// </summary>
internal sealed class PeerLeaseIds
{
    private sealed class Entry
    {
        public string? LeaseId;
        // Bumped by each Take. Entries are never removed, so a claim begun before a Take can
        // never match again.
        public long Epoch;
    }

    private static readonly System.Text.RegularExpressions.Regex IdPattern = new(
        "^[A-Za-z0-9_-]{8,64}$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns the valid form of a lease id issued by the paired client, or null for a malformed
    /// or absent one. Leading and trailing whitespace is trimmed before the pattern check; an
    /// embedded newline (the classic HTTP header injection shape) fails the anchored pattern.
    /// The check happens once, before the value reaches HttpRequestMessage.Headers.TryAddWithoutValidation,
    /// rather than leaking an exception from deep inside every later caller.
    /// </summary>
    internal static string? Normalize(string? raw)
    {
        string? trimmed = raw?.Trim();
        // An id shorter than 8 or longer than 64 characters, or with any character outside
        // letters, digits, underscore and hyphen, returns null.
        return string.IsNullOrEmpty(trimmed) || !IdPattern.IsMatch(trimmed) ? null : trimmed;
    }

    /// <summary>A lease-id write generation for one measuring pass.</summary>
    internal readonly record struct Claim(string RelayId, string? LeaseId, long Epoch);

    private readonly object _lock = new();
    private readonly Dictionary<string, Entry> _byRelay = new(StringComparer.Ordinal);

    /// <summary>Reads the relay's id and its write epoch as one pair. A pass engages under
    /// this epoch; a Take for the same relay supersedes it (late results are dropped),
    /// and every release takes the id under the same lock, so each lease is released
    /// exactly once.</summary>
    internal Claim Begin(string relayId)
    {
        lock (_lock)
        {
            return _byRelay.TryGetValue(relayId, out var entry)
                ? new Claim(relayId, entry.LeaseId, entry.Epoch)
                : new Claim(relayId, null, 0L);
        }
    }

    /// <summary>
    /// Stores the id only if the claim's write generation is still current. False means the relay's
    /// id has been taken since; the caller discards its engage result rather than storing it.
    /// </summary>
    internal bool Accept(Claim claim, string? leaseId)
    {
        lock (_lock)
        {
            _byRelay.TryGetValue(claim.RelayId, out var entry);
            // A missing entry counts as epoch 0, so a claim begun before any Take is accepted;
            // after the first Take the epoch is 1 and it is refused.
            if ((entry?.Epoch ?? 0L) != claim.Epoch) return false;
            // The entry is created only on an accepted claim, at epoch 0, matching the claim just
            // checked.
            entry ??= _byRelay[claim.RelayId] = new Entry();
            // Stores only a valid id; an absent, empty, malformed, or hostile one is
            // treated as "no lease returned" — never a header-injecting string.
            entry.LeaseId = Normalize(leaseId);
            return true;
        }
    }

    /// <summary>Claims this relay's id and invalidates any pass still measuring: its result will
    /// be discarded rather than stored — the one-lease invariant held by this lock.</summary>
    internal string? Take(string relayId)
    {
        lock (_lock)
        {
            // An entry is created even when nothing was stored, so the epoch bump still refuses a
            // pass begun earlier against the missing entry.
            if (!_byRelay.TryGetValue(relayId, out var entry))
                entry = _byRelay[relayId] = new Entry();
            var id = entry.LeaseId;
            entry.LeaseId = null;
            // Raising the epoch makes every earlier Claim fail Accept, so a late engage cannot
            // store an id that the taker will not release.
            entry.Epoch++;
            return id;
        }
    }
}
