/*
 * Decides whether a pending self-update keeps waiting while a game or full-screen app runs, or
 * goes ahead. The static methods turn timer, liveness and server-answer flags into enum actions.
 * The instance tracks one pending version: when it was first deferred, how many deferrals it has
 * had, and when the server last answered. A new version string restarts the budget, which allows
 * 48 deferrals within 4 hours.
 */
namespace TelneVia.Services;

public sealed class SelfUpdateWait
{
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

    public static readonly TimeSpan MaxWait = TimeSpan.FromHours(4);

    public static readonly TimeSpan ServerRecheckInterval = TimeSpan.FromHours(1);

    public const string WaitingNote = "update waiting until your game or full-screen app closes";

    public const int MaxRetries = 48;

    private string? _version;
    private DateTime _firstUtc = DateTime.MinValue;
    private int _count;
    private DateTime _lastServerAnswerUtc = DateTime.MinValue;

    public int Count => _count;

    public static RetryTickAction OnRetryTick(
        bool isCurrentTimer,
        bool shuttingDown,
        bool autoUpdateEnabled)
    {
        if (!isCurrentTimer || shuttingDown) return RetryTickAction.Drop;
        return autoUpdateEnabled ? RetryTickAction.Recheck : RetryTickAction.NoteAvailable;
    }

    public static RetryLiveAction OnRetryLive(
        bool gameStillLive,
        bool retryLeft,
        bool serverRecheckDue)
    {
        // Waits only when all three hold; a closed game, a spent budget or a due recheck each
        // sends the flow to the server.
        if (gameStillLive && retryLeft && !serverRecheckDue) return RetryLiveAction.StillWaiting;
        return RetryLiveAction.AskServer;
    }

    public void NoteServerAnswered(DateTime nowUtc) => _lastServerAnswerUtc = nowUtc;

    public bool ServerRecheckDue(DateTime nowUtc)
    {
        if (_lastServerAnswerUtc == DateTime.MinValue) return true;
        TimeSpan gap = nowUtc - _lastServerAnswerUtc;
        // A negative gap means the clock went backwards, so a recheck is forced instead of
        // waiting.
        return gap < TimeSpan.Zero || gap >= ServerRecheckInterval;
    }

    public static RecheckAction OnRecheck(bool answered, bool isNewer)
    {
        if (!answered) return RecheckAction.KeepWaiting;
        return isNewer ? RecheckAction.Resume : RecheckAction.Withdrawn;
    }

    public bool HasRetryLeft(string version, DateTime nowUtc)
    {
        // An unseen version has no budget started yet, so a retry is always available.
        if (!string.Equals(_version, version, StringComparison.Ordinal))
            return true;
        TimeSpan wait = nowUtc - _firstUtc;
        // This mirrors Defer's test one step ahead: with _count at 48, 48 + 1 > 48 gives false.
        return _count + 1 <= MaxRetries && wait >= TimeSpan.Zero && wait < MaxWait;
    }

    public Decision Defer(string version, DateTime nowUtc)
    {
        bool firstForVersion = !string.Equals(_version, version, StringComparison.Ordinal);
        if (firstForVersion)
        {
            _version = version;
            _firstUtc = nowUtc;
            _count = 0;
        }
        // The count rises before the check, so the first deferral yields 1.
        _count++;

        TimeSpan wait = nowUtc - _firstUtc;
        // Example: deferrals at 5-minute intervals put the 49th at 240 minutes, which is exhausted
        // by both count and time.
        bool exhausted = _count > MaxRetries || wait < TimeSpan.Zero || wait >= MaxWait;
        return exhausted
            ? new Decision(RetryAfter: null, Exhausted: true, FirstForVersion: firstForVersion)
            : new Decision(RetryAfter: RetryInterval, Exhausted: false, FirstForVersion: firstForVersion);
    }

    public enum RetryTickAction
    {
        Drop,
        NoteAvailable,
        Recheck,
    }

    public enum RetryLiveAction
    {
        StillWaiting,
        AskServer,
    }

    public enum RecheckAction
    {
        KeepWaiting,
        Withdrawn,
        Resume,
    }

    public readonly record struct Decision(
        TimeSpan? RetryAfter,
        bool Exhausted,
        bool FirstForVersion);
}
