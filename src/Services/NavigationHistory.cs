namespace TelneVia;

/// <summary>A page the user left: its navigation key and how far down it was scrolled.</summary>
internal readonly record struct NavigationEntry(string NavKey, double ScrollOffset);

/// <summary>
/// The shell's Back stack, newest last. It holds at most the capacity it was made with; once full,
/// the oldest entry drops to make room.
/// </summary>
internal sealed class NavigationHistory
{
    private readonly int _capacity;
    private readonly LinkedList<NavigationEntry> _entries = new();

    public NavigationHistory(int capacity) => _capacity = capacity;

    /// <summary>True while there is at least one page to go back to.</summary>
    public bool CanGoBack => _entries.Count > 0;

    /// <summary>
    /// Records the page being left. A page without a key (nothing was open yet) is no place to
    /// return to, so it is not recorded.
    /// </summary>
    public void Push(string navKey, double verticalOffset)
    {
        if (string.IsNullOrEmpty(navKey)) return;
        _entries.AddLast(new NavigationEntry(navKey, verticalOffset));
        if (_entries.Count > _capacity) _entries.RemoveFirst();
    }

    /// <summary>The page Back would try first, without taking it; null when there is none.</summary>
    public NavigationEntry? Peek() => _entries.Count > 0 ? _entries.Last!.Value : null;

    /// <summary>
    /// Walks back from the newest entry. Each entry is dropped before it is tried, so a page that
    /// refuses (the current page, or one that fails to open) is skipped for good and the Back
    /// button already shows the next one while the page opens. Returns the entry that opened, or
    /// null when none did and the history is empty.
    /// </summary>
    public NavigationEntry? Back(Func<NavigationEntry, bool> tryNavigate)
    {
        while (_entries.Count > 0)
        {
            NavigationEntry entry = _entries.Last!.Value;
            _entries.RemoveLast();
            if (tryNavigate(entry)) return entry;
        }
        return null;
    }

    /// <summary>Forgets every entry.</summary>
    public void Clear() => _entries.Clear();
}
