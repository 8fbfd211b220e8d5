namespace TelneVia.Controls;

/// <summary>
/// Opt-in hook: a page can do in-app work when the router lands on it.
/// </summary>
public interface INavigationTarget
{
    /// <summary>Called when the router lands on the page, with the argument it was opened with.</summary>
    void OnNavigatedTo(object? arg);
}
