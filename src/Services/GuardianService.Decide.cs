using TelneVia.Models;

namespace TelneVia.Services;

// Guardian's decisions, kept apart from the process table, the registry and the licence so
// they read the same whether they run in a cycle or in a test.
public sealed partial class GuardianService
{
    /// <summary>
    /// What one cycle saw: the PC game's pid, the emulator (pid and its name), and the game
    /// Guardian names, with whether that name was assumed.
    /// </summary>
    internal sealed record Sighting(int GamePid, int EmulatorPid, string? Emulator, GameDetection Detection)
    {
        public static readonly Sighting Nothing = new(0, 0, null, GameDetection.None);

        /// <summary>A game or an emulator is up. An emulator with no game named still counts.</summary>
        public bool Gaming => GamePid > 0 || EmulatorPid > 0;
    }

    /// <summary>
    /// What Guardian does for the game it sees. Every flag off is detection only: whatever an
    /// earlier cycle changed is put back.
    /// </summary>
    internal sealed record Tuning(bool RaiseEmulator, bool Native, bool CloseApps, bool PauseServices, bool Cage,
        GameProfile? MobileProfile)
    {
        public static readonly Tuning None = new(false, false, false, false, false, null);
    }

    /// <summary>
    /// The name form a PC game is reported under; SessionIdentity reads the same suffix back.
    /// </summary>
    internal const string PcSuffix = " (PC)";

    /// <summary>
    /// Puts one look together. A PC game comes before an emulator: with both up, the PC game is
    /// the one named. Inside an emulator the game is the one its window or package names; failing
    /// that, the profile applied last is assumed, and said to be assumed.
    /// </summary>
    internal static Sighting Sight(int gamePid, string? pcGameName,
        int emulatorPid, string? emulatorProcess, string? evidencedTitle, string? activeProfileName)
    {
        string? emulator = emulatorPid > 0 ? EmulatorNameOf(emulatorProcess) : null;
        GameDetection detection =
            gamePid > 0 && pcGameName != null ? new GameDetection(pcGameName + PcSuffix, false)
            : emulatorPid > 0 && evidencedTitle != null ? new GameDetection(evidencedTitle, false)
            : emulatorPid > 0 && activeProfileName != null ? new GameDetection(activeProfileName, true)
            : GameDetection.None;
        return new Sighting(Math.Max(0, gamePid), Math.Max(0, emulatorPid), emulator, detection);
    }

    /// <summary>
    /// The in-game work for one sighting. Free gets detection only. Pro gets, for an emulator
    /// game: the emulator raised, listed apps closed, services paused, background apps caged,
    /// the native Extreme tuning while an Extreme session is on, and the detected game's profile
    /// when it is named (not assumed) and not the active one already. For a PC game: services
    /// paused and background apps caged; profiles Guardian applies are the emulator's only.
    /// </summary>
    internal static Tuning Decide(Sighting s, bool pro, bool extremeMode, string? activeProfileId,
        IEnumerable<GameProfile> mobileProfiles)
    {
        if (!s.Gaming || !pro) return Tuning.None;

        if (s.GamePid > 0)
            return new Tuning(RaiseEmulator: false, Native: false, CloseApps: false, PauseServices: true, Cage: true,
                MobileProfile: null);

        // An assumed name only repeats the profile already applied, so it never applies one.
        GameProfile? profile = s.Detection.Name != null && !s.Detection.Assumed
            ? mobileProfiles.FirstOrDefault(p => !p.Retired && string.Equals(p.Name, s.Detection.Name, StringComparison.Ordinal))
            : null;
        if (profile != null && string.Equals(profile.Id, activeProfileId, StringComparison.OrdinalIgnoreCase))
            profile = null;
        return new Tuning(RaiseEmulator: true, Native: extremeMode, CloseApps: true, PauseServices: true, Cage: true,
            MobileProfile: profile);
    }

    /// <summary>
    /// The emulator's own name for one of its processes, in the words the profile pages use.
    /// </summary>
    internal static string? EmulatorNameOf(string? process) => (process ?? "").Trim().ToLowerInvariant() switch
    {
        "androidemulatoren" or "androidemulatorex" or "androidemulator" or "aow_exe" => "GameLoop",
        "hd-player" or "bluestacks" or "bluestacksappplayer" => "BlueStacks",
        "dnplayer" or "ldplayer" => "LDPlayer",
        "nox" or "noxplayer" => "Nox Player",
        "memu" => "MEmu",
        "mumuplayer" or "mumuplayerglobal" or "nemuplayer" => "MuMu Player",
        "" => null,
        _ => process!.Trim(),
    };

    /// <summary>
    /// What starts with Windows now and was not there when the baseline was taken. Allow-listed
    /// items never alert; each id counts once.
    /// </summary>
    internal static List<SecurityFinding> NewSinceBaseline(IEnumerable<SecurityFinding> current, BaselineSnapshot baseline)
    {
        var known = new HashSet<string>(baseline.Ids, StringComparer.OrdinalIgnoreCase);
        return current.Where(f => !f.IsAllowListed && known.Add(f.Id)).ToList();
    }
}
