/*
 * Holds a game's profile: how it is recognised (package names, process patterns, window keywords),
 * emulator and in-game settings for four hardware tiers, TCP and UDP ports, and a string-keyed map
 * of string arrays. The two getters pick the field matching a HardwareTier, so callers choose a
 * tier once and read both setting sets with it.
 */
using System;
using System.Collections.Generic;

namespace TelneVia.Models;

public class GameProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public string[] PackageNames { get; set; } = Array.Empty<string>();
    public string[] ProcessPatterns { get; set; } = Array.Empty<string>();
    public string[] WindowKeywords { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Each tier starts as its own EmulatorSettings instance with the class defaults, so an unset
    /// tier is never null.
    /// </summary>
    public EmulatorSettings LowTier { get; set; } = new();
    public EmulatorSettings MidTier { get; set; } = new();
    public EmulatorSettings HighTier { get; set; } = new();
    public EmulatorSettings UltraTier { get; set; } = new();

    public string[] InGameLow { get; set; } = Array.Empty<string>();
    public string[] InGameMid { get; set; } = Array.Empty<string>();
    public string[] InGameHigh { get; set; } = Array.Empty<string>();
    public string[] InGameUltra { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Ports are kept as strings; nothing here parses or range-checks them.
    /// </summary>
    public string[] TcpPorts { get; set; } = Array.Empty<string>();
    public string[] UdpPorts { get; set; } = Array.Empty<string>();

    public Dictionary<string, string[]> EmulatorConfigs { get; set; } = new();

    public bool Retired { get; set; }
    public string? RetiredReason { get; set; }

    /// <summary>
    /// LOW, HIGH and ULTRA map to their own fields; any other value, MID included, falls through to
    /// MidTier.
    /// </summary>
    public EmulatorSettings GetTierSettings(HardwareTier tier) => tier switch
    {
        HardwareTier.LOW => LowTier,
        HardwareTier.HIGH => HighTier,
        HardwareTier.ULTRA => UltraTier,
        _ => MidTier
    };

    /// <summary>
    /// Same mapping as GetTierSettings, so a tier's emulator and in-game settings always come from
    /// the same tier.
    /// </summary>
    public string[] GetInGameSettings(HardwareTier tier) => tier switch
    {
        HardwareTier.LOW => InGameLow,
        HardwareTier.HIGH => InGameHigh,
        HardwareTier.ULTRA => InGameUltra,
        _ => InGameMid
    };
}

public class EmulatorSettings
{
    public string Resolution { get; set; } = "1280x720";
    public int CpuCores { get; set; } = 4;
    public int RamMB { get; set; } = 4096;
    public int Dpi { get; set; } = 240;
    public int TargetFps { get; set; } = 60;
    public string Renderer { get; set; } = "OpenGL+";
}
