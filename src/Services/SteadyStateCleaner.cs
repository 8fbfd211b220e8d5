using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// The drivers an unattended update run has handed to the installer, each with the version it
/// had before. The run takes them back when it ends to verify them; taking empties the list, so
/// every run starts clean and none verifies another's attempts.
/// </summary>
internal static class SteadyStateCleaner
{
    private static readonly object Gate = new();
    private static List<(DriverInfo Driver, string FromVersion)> _attempted = new();

    /// <summary>Records <paramref name="drivers"/> as attempted, with their current versions.</summary>
    internal static void NoteAttempted(IEnumerable<DriverInfo> drivers)
    {
        lock (Gate)
            foreach (var d in drivers)
                _attempted.Add((d, d.CurrentVersion));
    }

    /// <summary>Everything attempted since the last take, oldest first; the list is emptied.</summary>
    internal static IReadOnlyList<(DriverInfo Driver, string FromVersion)> TakeAttemptedDrivers()
    {
        lock (Gate)
        {
            var taken = _attempted;
            _attempted = new();
            return taken;
        }
    }
}
