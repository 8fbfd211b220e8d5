using TelneVia.Services;

namespace TelneVia.Models
{
    /// <summary>
    /// A PC game profile: what to find (process names) plus its network ports
    /// and launcher / anti-cheat details.
    /// </summary>
    public class PcGameProfile
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Icon { get; set; } = "";
        /// <summary>
        /// Arrays default to empty rather than null, so callers can enumerate them without a null
        /// check.
        /// </summary>
        public string[] ProcessNames { get; set; } = Array.Empty<string>();
        public string[] TcpPorts { get; set; } = Array.Empty<string>();
        public string[] UdpPorts { get; set; } = Array.Empty<string>();

        /// <summary>Which launcher (if any) distributes this game.</summary>
        public GameLauncher Launcher { get; set; }

        /// <summary>Anti-cheat system that protects this game, if any.</summary>
        public AntiCheatType AntiCheat { get; set; }

        /// <summary>Display name of the anti-cheat.</summary>
        public string AntiCheatName { get; set; }

        /// <summary>Steam AppID of the game.</summary>
        public int SteamAppId { get; set; }

        /// <summary>Genre of the game; null when not set.</summary>
        public GameGenre? Genre { get; set; }

        /// <summary>
        /// Optional. Null when not set.
        /// </summary>
        public string? RiotKey { get; set; }

        /// <summary>When set, detection only counts when the match is located
        /// under the launcher's install path.</summary>
        public bool RequireInstallPath { get; set; }

        /// <summary>Absolute install path for this profile.</summary>
        public string? InstallPath { get; set; }

        /// <summary>Whether the game is present on disk.</summary>
        public bool IsInstalled { get; set; }

        /// <summary>Which launcher/source the install was detected through.</summary>
        public GameLauncher? FoundVia { get; set; }

        /// <summary>True once this profile has been optimized.</summary>
        public bool IsOptimized { get; set; }

        // ── BUILT-IN PROFILES ──────────────────────────────────────
        public static PcGameProfile[] BuiltInProfiles => GameProfileData.Pc;

        /// <summary>Shallow copy of the profile's definition fields; detection
        /// state (install path, installed, found-via, optimized) is not copied.</summary>
        public PcGameProfile CloneDefinition() => new()
        {
            Id = Id,
            Name = Name,
            Icon = Icon,
            Launcher = Launcher,
            ProcessNames = ProcessNames,
            TcpPorts = TcpPorts,
            UdpPorts = UdpPorts,
            AntiCheat = AntiCheat,
            AntiCheatName = AntiCheatName,
            SteamAppId = SteamAppId,
            Genre = Genre,
            AltNames = AltNames,
            RiotKey = RiotKey,
            RequireInstallPath = RequireInstallPath,
            ExcludePaths = ExcludePaths,
        };

        /// <summary>Other names this game can have besides
        /// <see cref="ProcessNames"/>.</summary>
        public string[] AltNames { get; set; } = Array.Empty<string>();

        /// <summary>Absolute folder prefixes whose match doesn't count.</summary>
        public string[] ExcludePaths { get; set; } = Array.Empty<string>();
    }
}
