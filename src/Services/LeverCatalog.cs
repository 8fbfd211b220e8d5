using System;
using System.Collections.Generic;
using System.Linq;

namespace TelneVia.Services;

//
// The named levers a test can hold on: the timer request, the whole
// background cage, each cage group by name, and the sham arm.
//
internal static class LeverCatalog
{
    internal const string Timer = "timer";
    internal const string WholeCage = "cage";
    internal const string CagePrefix = "cage-";

    // The cage's group names and the process names each group recognises.
    internal static readonly System.Collections.Generic.IReadOnlyDictionary<string, string[]> CageGroups =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["call-helpers"]     = ["Discord", "DiscordCanary", "DiscordPTB", "Slack", "steamwebhelper"],
            ["launcher-helpers"] = ["EpicWebHelper", "GalaxyClient Helper", "UplayWebCore"],
            ["music"]            = ["Spotify"],
            ["cloud-sync"]       = ["OneDrive", "Dropbox", "GoogleDriveFS"],
            ["updaters"]         = ["MicrosoftEdgeUpdate", "GoogleUpdate"],
            ["search"]           = ["SearchIndexer", "SearchApp", "SearchHost"],
            ["windows-extras"]   = ["Widgets", "WidgetService", "Cortana", "GameBarPresenceWriter", "TextInputHost"],
            ["rgb"]              = ["lghub", "SteelSeriesGG", "RazerAppEngine", "NZXT CAM", "SignalRgb"]
        };

    /// <summary>
    /// Every group key gets the "cage-" prefix, so "music" becomes "cage-music". The bare group
    /// name is not a lever.
    /// </summary>
    internal static IEnumerable<string> AllKeys =>
        new[] { Timer, WholeCage, "sham" }
            .Concat(CageGroups.Keys.Select(g => CagePrefix + g));

    /// <summary>
    /// Matching is ordinal and case-sensitive, so callers must lower the key first, as Parse does.
    /// </summary>
    internal static bool IsKnown(string key) =>
        AllKeys.Contains(key, StringComparer.Ordinal);

    // The scope a whole-cage Hold must apply, or null for the whole cage.
    // Throws for a name that is neither, so a refused lever cannot Hold(null)
    // against the whole cage by accident.
    internal static Func<BackgroundCage.Offender, bool> CageScope(string key)
    {
        // Null means no filter, which BackgroundCage.Hold is given for the whole cage.
        if (key == WholeCage) return null;
        if (!key.StartsWith(CagePrefix, StringComparison.Ordinal))
            throw new ArgumentException("not a cage lever: " + key);
        // The indexer throws KeyNotFoundException for an unknown group after the prefix, such as
        // "cage-foo", so an unlisted name never widens to the whole cage.
        var names = CageGroups[key[CagePrefix.Length..]];
        // Process names are compared without regard to case, so "spotify" matches the "Spotify"
        // entry.
        return o => names.Contains(o.Name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is a prefix test only, so "cage-foo" reads as a cage lever here even though IsKnown
    /// rejects it.
    /// </summary>
    internal static bool IsCageLever(string key) =>
        key == WholeCage || key.StartsWith(CagePrefix, StringComparison.Ordinal);

    // The description printed for each lever: what switches, in plain words.
    internal static string Describe(string key) => key switch
    {
        Timer                                     => "BRUTAL's own 0.5 ms timer request (NtSetTimerResolution) — on: requested, off: none",
        WholeCage                                 => "the background cage, every group — on: allow-listed background apps lowered, off: put back",
        "sham"                                    => "the sham arm — switches nothing; it must read no measurable change",
        _ when key.StartsWith(CagePrefix, StringComparison.Ordinal)
               && CageGroups.TryGetValue(key[CagePrefix.Length..], out var names)
                                                  => $"the background cage, {key[CagePrefix.Length..]} only ({names.Length} app name(s)) — on: lowered, off: put back",
        _                                         => key
    };
}
