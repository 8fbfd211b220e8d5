using TelneVia.Controls;

namespace TelneVia;

/// <summary>
/// Whether Back may leave a page that still holds something (<see cref="ILeaveGuard.LeaveStops"/>,
/// e.g. "the scan"). Nothing held leaves at once. A stray back key or mouse button never discards
/// the work: the page stays and a toast says why. A deliberate Back click asks first.
/// </summary>
internal static class LeaveGuard
{
    internal static LeaveVerdict Decide(string? stops, bool deliberate) =>
        string.IsNullOrWhiteSpace(stops) ? LeaveVerdict.Leave
        : deliberate ? LeaveVerdict.Ask
        : LeaveVerdict.Stay;

    /// <summary>The toast when a stray back press was ignored.</summary>
    internal static string StayMessage(string? stops) =>
        $"Stayed on this page so {stops} keeps running. Use the back button to leave and stop it.";

    /// <summary>The question for a deliberate Back click.</summary>
    internal static string AskMessage(string? stops) =>
        $"Leaving this page stops {stops}.\n\nLeave anyway?";
}
