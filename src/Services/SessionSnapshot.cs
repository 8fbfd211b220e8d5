using System.Collections.Generic;
using System.Linq;

namespace TelneVia.Services;

/// <summary>
/// What the host's process list said at one instant — what either detector reads from the box.
/// A value, so the tracker can be driven offline with the exact shape the reader produces.
/// </summary>
internal sealed class SessionSnapshot
{
    public IReadOnlyDictionary<int, SessionProcess> ByPid { get; init; } =
        new Dictionary<int, SessionProcess>();

    /// <summary>Whether the box is running an emulator at all — the liveness signal both
    /// session kinds stand on.</summary>
    public bool AnyEmulator { get; init; }

    /// <summary>The emulators' window titles as read this instant.</summary>
    public IReadOnlyList<string> EmulatorWindowTitles { get; init; } = System.Array.Empty<string>();

    /// <summary>The titles could be read this instant. Title evidence is ABSENCE when it answers
    /// zero windows, but nothing may read that absence when the reading itself failed.</summary>
    public bool TitlesKnown { get; init; }

    public static SessionSnapshot From(IEnumerable<SessionProcess> entries, IEnumerable<string> windowTitles = null)
    {
        // ToDictionary throws on a repeated pid, so one snapshot must never list the same pid
        // twice.
        var additions = entries.ToDictionary(p => p.Pid);
        return new SessionSnapshot
        {
            ByPid = additions,
            AnyEmulator = LiveGameSignal.AnyEmulator(additions.Values.Select(p => p.Name)),
            EmulatorWindowTitles = windowTitles?.ToList() ?? new List<string>(),
            TitlesKnown = windowTitles != null,
        };
    }
}
