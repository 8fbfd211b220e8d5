using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Works out which game an activity session belongs to, from the guardian's own game name,
/// the running processes and the emulator window titles.
/// </summary>
internal static class SessionIdentity
{
    /// <summary>
    /// The suffix is matched ordinally, so case and spacing must be exact.
    /// </summary>
    internal const string PcSuffix = " (PC)";

    /// <summary>One title and the evidence it was chosen by.</summary>
    public readonly record struct Verdict(string Title, IdentitySource Source);

    /// <summary>Pure. No evidence → the default verdict.</summary>
    public static Verdict Resolve(string? guardianGame, bool pcGame,
        IEnumerable<string> processNames, IEnumerable<string> emulatorWindowTitles,
        IEnumerable<GameProfile> profiles)
    {
        // Every path that fails to find evidence returns the default Verdict, whose Title is null.
        if (string.IsNullOrWhiteSpace(guardianGame)) return default;

        // (1) A PC game: the guardian's name minus the " (PC)" suffix.
        if (pcGame)
        {
            // A PC game whose name lacks the suffix is rejected rather than used whole.
            if (!guardianGame.EndsWith(PcSuffix, StringComparison.Ordinal)) return default;
            var bare = guardianGame[..^PcSuffix.Length];
            return new Verdict(bare, IdentitySource.PcProcessName);
        }

        // The guardian name must equal a profile Name exactly. When names are duplicated, only the
        // first profile is tried.
        var emulator = profiles.FirstOrDefault(p =>
            string.Equals(p.Name, guardianGame, StringComparison.Ordinal));
        if (emulator == null) return default;

        // Process names are compared ignoring case against each profile's patterns, which are
        // tested by exact membership rather than as wildcards.
        var running = new HashSet<string>(processNames, StringComparer.OrdinalIgnoreCase);

        // (2) a process the profile names, then a window title carrying one of its keywords.
        if (emulator.ProcessPatterns.Any(running.Contains))
            return new Verdict(emulator.Name, IdentitySource.EmulatorPackageProcess);

        // Title evidence is used only after no profile process is running. Profiles without a
        // keyword entry can be evidenced only by a process.
        if (WindowKeywords.TryGetValue(emulator.Id, out var keys) &&
            emulatorWindowTitles.Any(t => !string.IsNullOrEmpty(t) &&
                keys.Any(k => t.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)))
            return new Verdict(emulator.Name, IdentitySource.EmulatorWindowTitle);

        return default;
    }

    /// <summary>The first profile whose process is running or whose window keywords appear in
    /// a window title; the default verdict when none does.</summary>
    public static Verdict Evidenced(IEnumerable<string> processNames,
        IEnumerable<string> emulatorWindowTitles, IEnumerable<GameProfile> profiles)
    {
        var running = new HashSet<string>(processNames, StringComparer.OrdinalIgnoreCase);
        var titles = emulatorWindowTitles.Where(t => !string.IsNullOrEmpty(t)).ToList();
        // Profile order decides the winner. A process hit on an earlier profile beats a title hit
        // on a later one, and both are checked for each profile before moving on.
        foreach (var emulator in profiles)
        {
            if (emulator.ProcessPatterns.Any(running.Contains))
                return new Verdict(emulator.Name, IdentitySource.EmulatorPackageProcess);
            if (WindowKeywords.TryGetValue(emulator.Id, out var keys) &&
                titles.Any(t => keys.Any(k => t.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)))
                return new Verdict(emulator.Name, IdentitySource.EmulatorWindowTitle);
        }
        return default;
    }

    /// <summary>The process names of the PC game the guardian named; empty when the name
    /// is not a PC game or no profile matches it.</summary>
    internal static IReadOnlyList<string> PcProcessNames(string? guardianGame,
        IEnumerable<PcGameProfile> pcProfiles)
    {
        if (guardianGame == null || !guardianGame.EndsWith(PcSuffix, StringComparison.Ordinal))
            return Array.Empty<string>();
        var bare = guardianGame[..^PcSuffix.Length];
        var row = pcProfiles.FirstOrDefault(p => string.Equals(p.Name, bare, StringComparison.Ordinal));
        // A profile match with null ProcessNames also yields an empty list.
        return row?.ProcessNames ?? Array.Empty<string>();
    }

    internal static readonly IReadOnlyDictionary<string, string[]> WindowKeywords = GameProfileManager.WindowKeywordsById();
}
