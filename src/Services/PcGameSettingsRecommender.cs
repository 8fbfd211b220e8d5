/*
 * Turns a game profile plus the detected hardware tier, GPU vendor and name, refresh rate and
 * main-display VRR state into an ordered list of settings rows, each with a short label and a full
 * advice text. GenreOf and GenreFor classify the game, and that classification splits the advice
 * into competitive and quality-oriented paths. RecommendRows first builds refresh-aware V-Sync and
 * frame-cap text, then lets a known VRR state replace it, then appends preset, upscaling,
 * low-latency and genre-specific rows. Recommend flattens those rows to setting/full-text pairs,
 * and no state is kept between calls.
 */
using TelneVia.Models;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelneVia.Services;

public static class PcGameSettingsRecommender {
  /// <summary>
  /// Prefixed to the V-Sync and frame-cap advice when the VRR state is On, so the reader sees why
  /// the VRR branch was chosen.
  /// </summary>
  internal const string VrrLeadOn = "The graphics driver reports G-Sync/FreeSync on for your main display.";
  internal const string VrrLeadNotSupported = "The graphics driver doesn't report G-Sync/FreeSync support for your main display.";

  /// <summary>
  /// Besides being used whole, this text is reused after its first character is cut off, so it must
  /// keep starting with "Cap".
  /// </summary>
  private const string CapSixty = "Cap 60 on a 60 Hz screen for stable frame times; if the game can't hold 60 fps, cap at 30 so frames stay evenly spaced. On a faster screen without VRR, cap at half its refresh rate or use V-Sync ON alone";

  /// <summary>
  /// An explicit Genre on the profile wins, and the id lookup runs only when it is null.
  /// </summary>
  public static GameGenre GenreOf(PcGameProfile game) =>
      game.Genre ?? GenreFor(game.Id);

  /// <summary>
  /// Ids match exactly and case-sensitively, and any id not listed here, unknown ones included,
  /// becomes OnlineAaa.
  /// </summary>
  public static GameGenre GenreFor(string id) => id switch {
    "valorant" or "cs2" or "ow2" or "r6siege" or "thefinals" or "marvelrivals" or "deltaforce" =>
            GameGenre.CompetitiveShooter,
    "fortnite" or "cod" or "bf6" or "arcraiders" or "apex" or "pubgpc" or "naraka" or "helldivers2" =>
            GameGenre.BattleRoyale,
    "deadlock" or "lol" or "smite2" or "dota2" =>
            GameGenre.Moba,
    "re9" or "genshinpc" or "haloinfinite" =>
            GameGenre.SinglePlayerAaa,
    "minecraft" or "roblox" => GameGenre.Casual,
    _ => GameGenre.OnlineAaa,
  };

  /// <summary>
  /// Any enum value not named here gets the generic label "Game".
  /// </summary>
  public static string GenreLabel(GameGenre g) => g switch {
    GameGenre.CompetitiveShooter => "Competitive shooter",
    GameGenre.BattleRoyale => "Battle royale / shooter",
    GameGenre.Moba => "MOBA",
    GameGenre.OnlineAaa => "Online AAA",
    GameGenre.SinglePlayerAaa => "Single-player AAA",
    GameGenre.Casual => "Casual",
    _ => "Game",
  };

  /// <summary>Recommended graphics settings as setting/full-text pairs,
  /// taken from <see cref="RecommendRows"/>.</summary>
  public static List<(string Setting, string Value)> Recommend(PcGameProfile game,
      HardwareTier tier, string? gpuVendor, string? gpuName = null, int refreshHz = 0,
      VrrState mainDisplayVrr = VrrState.Unknown) {
    // Keeps row order and drops each row's short label.
    var o = new List<(string Setting, string Value)>();
    foreach (var (Setting, _, Full) in RecommendRows(game, tier, gpuVendor,
             gpuName, refreshHz, mainDisplayVrr))
      o.Add((Setting, Full));
    return o;
  }

  /// <summary>RTX-family GPUs expose DLSS; GTX/Intel/AMD do not.</summary>
  public static bool? SupportsDlss(string? gpuName) {
    // Null means the card is unknown, and for NVIDIA that selects the combined "DLSS on RTX, else
    // FSR" advice instead of a yes or no.
    if (string.IsNullOrWhiteSpace(gpuName)) return null;
    if (gpuName.StartsWith("Detect", StringComparison.OrdinalIgnoreCase)) return null;
    // The word-boundary match makes "GeForce RTX 4070" true and "GeForce GTX 1650" false.
    return Regex.IsMatch(gpuName, @"\bRTX\b", RegexOptions.IgnoreCase);
  }

  public static List<Recommendation> RecommendRows(
      PcGameProfile game, HardwareTier tier, string? gpuVendor,
      string? gpuName = null, int refreshHz = 0, VrrState mainDisplayVrr = VrrState.Unknown) {
    // Shooters, battle royales and MOBAs all share the competitive path: V-Sync off in game, no
    // cap, and low effects.
    var genre = GenreOf(game);
    bool competitive = genre is GameGenre.CompetitiveShooter
        or GameGenre.BattleRoyale
        or GameGenre.Moba;
    // Vendor flags come from case-insensitive substring checks, and a null vendor makes null >= 0
    // false, so every flag stays false.
    bool nv = gpuVendor?.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;
    bool amd = gpuVendor?.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0
        || gpuVendor?.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0;
    bool intel = gpuVendor?.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0;
    // The default refreshHz of 0 counts as not above 60, so only the generic wording that contains
    // no concrete numbers is used.
    bool above60 = refreshHz > 60;

    // For example, 165 Hz gives "162 on this 165 Hz screen".
    string refreshAware = above60
        ? $"With G-Sync/FreeSync: cap ~3 fps below refresh ({refreshHz - 3} on this {refreshHz} Hz screen)."
        : "With G-Sync/FreeSync: cap ~3 fps below refresh (e.g. 141 on 144 Hz).";
    // Half of an odd refresh rate is fractional and no limiter takes that,
    // so round down and say so.
    string halfCap = refreshHz % 2 == 0
        ? $"cap at {refreshHz / 2} (half the refresh rate)"
        : $"cap at about {refreshHz / 2} (half of {refreshHz}; most limiters take whole numbers, so "
          + (nv ? "for exactly half set Vertical sync to Adaptive (half refresh rate) in the NVIDIA Control Panel)"
                : "for exactly half use the game's half-rate V-Sync if it offers one)");
    // halfCap only appears on this above-60 branch, so its text never shows a figure like 0 for an
    // unknown refresh rate. For example, 144 Hz gives "cap at 72", and 165 Hz gives "cap at about
    // 82" plus a note on exact half-rate sync.
    string holdOrHalf = above60
        ? $"if the game can't hold {refreshHz} fps, {halfCap} so frames stay evenly spaced"
        : "if the game can't hold your refresh rate, cap at half of it so frames stay evenly spaced";
    string halfLabel = refreshHz % 2 == 0
        ? $"No VRR: half ({refreshHz / 2})"
        : $"No VRR: half (~{refreshHz / 2})";
    string noVrrVsync = competitive
        ? "Without VRR: OFF for the lowest input lag (expect some tearing)"
        : "Without VRR: ON in the game to stop tearing";
    // Tiers are compared by enum order. Low-tier non-competitive games get a half-refresh cap
    // above 60 Hz or CapSixty at 60 Hz and below, while higher tiers lean on V-Sync.
    string nonVrr = competitive
        ? "Without VRR: uncapped, or the game's own limiter"
        : tier <= HardwareTier.LOW
            ? (above60
                ? "Without VRR: " + holdOrHalf + "; if it can, V-Sync ON alone"
                : CapSixty)
            : "Without VRR: V-Sync ON limits it to the refresh rate; " + holdOrHalf;
    // Only reaches the output for a non-competitive LOW-tier game whose VRR state is not known.
    var fallback = above60
        ? (halfLabel, refreshAware + " " + nonVrr)
        : ("Cap 60 on 60 Hz", CapSixty + "; with G-Sync/FreeSync, cap ~3 fps below the refresh rate instead");
    // The two branches differ only in the short label, and the full text is the same.
    var vsyncRec = competitive
        ? ("Off in game", "With G-Sync/FreeSync: V-Sync ON in the GPU driver, OFF in the game. " + noVrrVsync)
        : ("VRR-dependent", "With G-Sync/FreeSync: V-Sync ON in the GPU driver, OFF in the game. " + noVrrVsync);
    var cap = competitive || tier > HardwareTier.LOW
        ? ("~3 below refresh (VRR)", refreshAware + " " + nonVrr)
        : fallback;

    // A known VRR state replaces both defaults, and Unknown keeps the texts that give advice for
    // either case.
    if (mainDisplayVrr == VrrState.On) {
      vsyncRec = (competitive ? "Off in game" : "Off in game (VRR on)",
          VrrLeadOn + " With G-Sync/FreeSync: V-Sync ON in the GPU driver, OFF in the game. " + noVrrVsync);
      // For a low-tier non-competitive game at 60 Hz or below, [1..] drops CapSixty's "C" so it
      // reads on after the "Without VRR: c" prefix.
      cap = ("~3 below refresh (VRR)", VrrLeadOn + " " + refreshAware + " "
          + (competitive || tier > HardwareTier.LOW || above60 ? nonVrr : "Without VRR: c" + CapSixty[1..]));
    } else if (mainDisplayVrr == VrrState.NotSupported) {
      vsyncRec = (competitive ? "Off in game" : "On in game (no VRR)", VrrLeadNotSupported + " "
          + noVrrVsync + ". With G-Sync/FreeSync: V-Sync ON in the GPU driver, OFF in the game.");
      // Without VRR the main label follows the non-VRR advice, and the VRR note moves to the end.
      cap = competitive
          ? ("Uncapped (no VRR)", VrrLeadNotSupported + " " + nonVrr + ". " + refreshAware)
          : tier > HardwareTier.LOW
              ? ("V-Sync ON (no VRR)", VrrLeadNotSupported + " " + nonVrr + ". " + refreshAware)
              : above60
                  ? (halfLabel, VrrLeadNotSupported + " " + nonVrr + ". " + refreshAware)
                  : ("Cap 60 on 60 Hz", VrrLeadNotSupported + " " + CapSixty +
              ". With G-Sync/FreeSync, cap ~3 fps below the refresh rate instead.");
    }

    // List order is the display order, and these four rows always lead.
    var entries = new List<Recommendation> {
      Rec("Resolution", ("Native", "Native panel resolution (don't downscale)")),
      Rec("Display mode", ("Fullscreen", "Exclusive / Borderless Fullscreen")),
      Rec("V-Sync", vsyncRec),
      Rec("Frame rate limit", cap),
    };

    // Arms are tried top to bottom, so the competitive guards must stay above plain HIGH and
    // ULTRA. MID without competitive, like any other value, falls to Medium.
    entries.Add(Rec("Overall preset", tier switch {
      HardwareTier.MID when competitive => ("Low–Medium", "Low–Medium — favor FPS & target visibility"),
      HardwareTier.HIGH when competitive => ("Medium", "Medium — keep effects low for clarity"),
      HardwareTier.HIGH => ("High", "High"),
      HardwareTier.ULTRA when competitive => ("High-FPS", "High-FPS profile — textures High, effects Low"),
      HardwareTier.ULTRA => ("High–Ultra", "High–Ultra"),
      HardwareTier.LOW => ("Low", "Low — lightest load on CPU and GPU"),
      _ => ("Medium", "Medium"),
    }));

    // LOW and MID cards get Quality/Balanced upscaling, and higher tiers get Quality only.
    bool lowEnd = tier <= HardwareTier.MID;
    // DLSS only exists on RTX-family cards. NVIDIA GTX (e.g. GTX 1650) has none —
    // never recommend DLSS there; use FSR / XeSS / driver scaling instead.
    var dlssOk = nv ? SupportsDlss(gpuName) : false;
    // Checks run in order: a confirmed RTX card, then NVIDIA known not to be RTX, then NVIDIA with
    // an unknown name, then AMD, then Intel, then generic. A vendor string matching several flags
    // is treated as NVIDIA.
    var upscale = dlssOk == true
        ? (lowEnd
            ? ("DLSS Quality/Balanced", "DLSS: Quality/Balanced (renders below native, then upscales)")
            : ("DLSS Quality", "DLSS: Quality"))
        : nv && dlssOk == false
        ? (lowEnd
            ? ("FSR/XeSS Quality/Bal.", "FSR or XeSS: Quality/Balanced (DLSS needs an RTX card)")
            : ("FSR/XeSS Quality", "FSR or XeSS: Quality (DLSS needs an RTX card)"))
        : nv
        ? ("DLSS on RTX, else FSR",
          "DLSS: Quality on an RTX card; on a GTX card use FSR or XeSS: Quality")
        : amd
        ? (lowEnd
            ? ("FSR Quality/Balanced", "FSR: Quality/Balanced")
            : ("FSR Quality", "FSR: Quality"))
        : intel
        ? ("XeSS Quality/Balanced", "XeSS: Quality/Balanced")
        : ("Quality", "FSR or XeSS at Quality (DLSS only on an NVIDIA RTX card)");
    entries.Add(Rec("Upscaling", upscale));

    // Uses the same vendor priority as upscaling, and unknown vendors get generic advice.
    if (nv)
      entries.Add(Rec("Low-latency", ("Reflex on", "NVIDIA Reflex: On + Boost (if supported)")));
    else if (amd)
      entries.Add(Rec("Low-latency", ("Anti-Lag on", "Radeon Anti-Lag: On")));
    else
      entries.Add(Rec("Low-latency", ("On if offered", "Enable in-game 'low latency'/'Reflex' if present")));

    // Competitive games keep shadows and effects low on every tier, and only textures scale up at
    // HIGH and above.
    if (competitive) {
      entries.Add(Rec("Shadows", ("Low", "Low — among the heaviest settings to render, and clearer sightlines")));
      entries.Add(Rec("Anti-aliasing", ("TAA Low", "TAA/Low (or Off for sharpness)")));
      entries.Add(Rec("Effects / Post-FX", ("Low", "Low — reduces on-screen clutter")));
      entries.Add(Rec("Textures", tier >= HardwareTier.HIGH
          ? ("High", "High — cheap on VRAM-rich cards")
          : ("Medium", "Medium")));
    } else {
      entries.Add(Rec("Shadows", tier >= HardwareTier.HIGH ? ("High", "High") : ("Medium", "Medium")));
      entries.Add(Rec("Textures", tier >= HardwareTier.HIGH
          ? ("High/Ultra", "High/Ultra (if VRAM allows)")
          : ("Medium", "Medium")));
      // Only non-competitive games get a ray-tracing row, and it is turned on only at ULTRA or
      // above.
      entries.Add(Rec("Ray tracing", tier >= HardwareTier.ULTRA ? ("On (Medium)", "On (Medium) with upscaling") : ("Off", "Off — costly for marginal gain")));
    }
    return entries;
  }

  /// <summary>
  /// Short suits compact display, and Full carries the complete advice that Recommend returns.
  /// </summary>
  public readonly record struct Recommendation(
      string Setting,
      string Short,
      string Full);

  internal static Recommendation Rec(string setting, (string Short, string Full) v)
      => new(setting, v.Short, v.Full);
}
