namespace TelneVia.Controls;

/// <summary>
/// Leave-confirmation hook: a page with something uncommitted asks before the shell discards it, so
/// nothing is thrown away without the user choosing.
/// </summary>
public interface ILeaveGuard
{
    /// <summary>
    /// What this page still holds, as the user would recognise it: present tense, one item. Null when
    /// there is nothing left to lose, which goes through silently.
    /// </summary>
    string? LeaveStops { get; }
}

/// <summary>What the shell should do about a page's <see cref="ILeaveGuard.LeaveStops"/> right now.</summary>
public enum LeaveVerdict
{
    /// <summary>Leave without asking.</summary>
    Leave,
    /// <summary>Stay on the page.</summary>
    Stay,
    /// <summary>Ask, and let the user say which.</summary>
    Ask,
}
