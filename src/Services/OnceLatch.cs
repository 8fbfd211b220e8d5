namespace TelneVia.Services;

/// <summary>Exactly-once latch — lock-free and one-shot (never resets), so callers just call <see cref="TryFirst"/>.</summary>
internal sealed class OnceLatch
{
    /// <summary>
    /// 0 = not yet fired, 1 = fired; it never goes back to 0.
    /// </summary>
    private int _fired;

    /// <summary>True exactly once — for the caller that crossed the gate first.</summary>
    internal bool TryFirst() => Interlocked.Exchange(ref _fired, 1) == 0;
}
