namespace TelneVia.Services;

/// <summary>
/// Ownership of the one trace-session name the process has.
///
/// Every start and dispose runs under one lock here, so the check, the stop of a session left
/// behind by a client that crashed, and the start of a new one never interleave.
///
/// <b>Ownership, not teardown.</b> A dispose only gives up its share of the name. Once the
/// owning client has declared itself closing with <see cref="RequestClose"/>, no start runs.
/// </summary>
internal sealed class TraceNameOwnership
{
    /// <summary>
    /// One lock guards every change to _owners, and every stopOrphan and start call.
    /// </summary>
    private readonly object _lock = new();
    private int _owners;
    /// <summary>
    /// Volatile so that Closing can be read without the lock. TryStart still checks it inside the
    /// lock, before starting anything.
    /// </summary>
    private volatile bool _closing;

    /// <summary>Whether the owning client has announced its own shutdown.</summary>
    public bool Closing => _closing;

    /// <summary>
    /// How many sessions are open on this name right now.
    /// </summary>
    public int Owners
    {
        get { lock (_lock) { return _owners; } }
    }

    /// <summary>
    /// Declare the owning client gone. Once set, <see cref="TryStart"/> refuses.
    /// </summary>
    public void RequestClose() => _closing = true;

    /// <returns>
    /// False when the owning client has declared itself closing and the name must be left
    /// to it. <paramref name="stopOrphan"/> runs first when nothing owns the name, to clear a
    /// session left behind by a client that crashed; <paramref name="start"/> then opens
    /// this life's own. Both run under the one lock, so two lives may not interleave.
    /// </returns>
    public bool TryStart(Action stopOrphan, Action start)
    {
        lock (_lock)
        {
            if (_closing)
            {
                return false;
            }

            // Only the first owner clears what is left on the name. A later start must not stop a
            // session another life is still using.
            if (_owners == 0)
            {
                stopOrphan();
            }

            // If start throws, _owners is not raised, so a failed start never counts as a share of
            // the name.
            start();
            _owners++;
            return true;
        }
    }

    /// <summary>One life's dispose: it gives up its share of the name and tears nothing down.</summary>
    public void Released()
    {
        lock (_lock)
        {
            // Never goes below zero, so an extra Released call cannot make the next TryStart skip
            // stopOrphan.
            if (_owners > 0)
            {
                _owners--;
            }
        }
    }

    /// <summary>
    /// Stop a session left on the name, only when no session owns it.
    /// </summary>
    /// <returns>False when <paramref name="stopOrphan"/> did not run.</returns>
    public bool StopOrphanIfIdle(Action stopOrphan)
    {
        lock (_lock)
        {
            // Any open share means the session on the name belongs to a live owner.
            if (_owners != 0)
            {
                return false;
            }

            stopOrphan();
            return true;
        }
    }
}
