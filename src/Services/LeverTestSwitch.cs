using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TelneVia.Services;

//
// The flag that turns on the lever test, and its refusals. Everything here
// is pure: the consent variable and the session's state are read by the
// caller and passed in, so the whole switch is testable.
//
// Refusals, each a sentence the person can act on:
//   - a Recovery-Safe session                            -> refused
//   - the Store edition                                  -> refused (a developer tool)
//   - the consent variable is not held                   -> refused
//   - no lever, an unknown lever, or an option out of range -> refused
//
// There is no hidden "enable" step: the BRUTAL_LEVER_TEST variable and
// --lever-test are the whole switch.

internal sealed record LeverTestRequest(
    IReadOnlyList<string> Levers, int Minutes, int BlockSeconds,
    int WashoutSeconds, int? Seed);

internal static class LeverTestSwitch
{
    internal const string Flag = "--lever-test";
    internal const string MinutesFlag = "--minutes";
    internal const string BlockFlag = "--block-seconds";
    internal const string WashoutFlag = "--washout-seconds";
    internal const string SeedFlag = "--seed";
    internal const string DeveloperVariable = "BRUTAL_LEVER_TEST";
    internal const string DeveloperValue = "1";
    internal const int DefaultMinutes = 60, MinMinutes = 5, MaxMinutes = 240;
    internal const int DefaultBlockSeconds = 30, MinBlockSeconds = 15, MaxBlockSeconds = 120;
    internal const int DefaultWashoutSeconds = 15, MinWashoutSeconds = 10, MaxWashoutSeconds = 20;

    /// <summary>
    /// Matching is whole-argument and case-insensitive, so "--LEVER-TEST" counts but
    /// "--lever-test=timer" does not. A null args array reads as not requested.
    /// </summary>
    internal static bool IsRequested(string[] args) =>
        args != null && Array.Exists(args,
            a => String.Equals(a, Flag, StringComparison.OrdinalIgnoreCase));

    internal static (LeverTestRequest Request, string Refusal) Parse(
        string[] args, string developerVariable, bool recoveryActive, bool storeEdition)
    {
        // Without the flag both parts are null: the caller tells "not asked" from "refused" by
        // Refusal being non-null.
        if (!IsRequested(args)) return (null, null);

        // The order of refusals matters: recovery and the Store edition are refused before consent
        // is checked, so holding the variable never overrides them.
        if (recoveryActive)
            return (null, "Lever test refused: this is a Recovery-Safe session, which " +
                          "changes nothing on this PC.");
        if (storeEdition)
            return (null, "Lever test refused: this is the Microsoft Store edition. " +
                          "The lever test is a developer tool for the website build.");
        // Only "1" after trimming counts; " 1 " passes, while "true", "yes" and an unset (null)
        // variable are refused.
        if (!String.Equals(developerVariable?.Trim(), DeveloperValue, StringComparison.Ordinal))
            return (null, LeverTestText.RefusedNoDeveloperVariable);

        string levers = OptionValue(LeverTestSwitch.Flag, args);
        if (String.IsNullOrWhiteSpace(levers))
            return (null, LeverTestText.RefusedNoLever);

        // 'sham' switches nothing: it is accepted but not added to the levers.
        var chosen = new List<string>();
        // Keys are lowered before lookup, so "Timer,CAGE-music" is accepted. Duplicates collapse:
        // "timer,timer" yields one lever.
        foreach (string raw in levers.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            string key = raw.ToLowerInvariant();
            if (!LeverCatalog.IsKnown(key))
                return (null, LeverTestText.RefusedUnknownLever(raw));
            if (key != "sham" && !chosen.Contains(key)) chosen.Add(key);
        }
        // An empty list here means either only sham was named, or every entry was blank, as with
        // ",,".
        if (chosen.Count == 0)
        {
            // 'sham' alone is a valid request: it switches nothing.
            bool onlySham = levers.Split(',').Any(x => x.Trim().Equals("sham", StringComparison.OrdinalIgnoreCase));
            if (!onlySham) return (null, LeverTestText.RefusedNoLever);
        }

        // A missing option takes its default; a present but non-numeric or out-of-range value is
        // refused rather than clamped. For example --minutes 300 is refused, since 240 is the
        // limit.
        if (!TryRange(OptionValue(LeverTestSwitch.MinutesFlag, args), DefaultMinutes,
                      MinMinutes, MaxMinutes, out int minutes))
            return (null, LeverTestText.RefusedRange(LeverTestSwitch.MinutesFlag, MinMinutes, MaxMinutes));
        if (!TryRange(OptionValue(BlockFlag, args), DefaultBlockSeconds,
                      MinBlockSeconds, MaxBlockSeconds, out int block))
            return (null, LeverTestText.RefusedRange(BlockFlag, MinBlockSeconds, MaxBlockSeconds));
        if (!TryRange(OptionValue(WashoutFlag, args), DefaultWashoutSeconds,
                      MinWashoutSeconds, MaxWashoutSeconds, out int washout))
            return (null, LeverTestText.RefusedRange(WashoutFlag, MinWashoutSeconds, MaxWashoutSeconds));

        // An absent seed stays null; any value that parses as an integer, negative or zero
        // included, is accepted.
        int? seed = null;
        string rawSeed = OptionValue(SeedFlag, args);
        if (rawSeed != null)
        {
            if (!Int32.TryParse(rawSeed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int s))
                return (null, $"Lever test refused: {SeedFlag} takes a whole number.");
            seed = s;
        }

        return (new LeverTestRequest(chosen, minutes, block, washout, seed), null);
    }

    /// <summary>
    /// Value is left as the parse result even on a range failure, so callers must only read it when
    /// this returns true.
    /// </summary>
    private static bool TryRange(string text, int fallback, int min, int max, out int value)
    {
        value = fallback;
        if (text == null) return true;
        return Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
               && value >= min && value <= max;
    }

    // The flag's next argument: a value only when it is there and not
    // another flag.
    private static string OptionValue(string flag, string[] args)
    {
        // Only the first occurrence of a flag is read, and a value starting with "--" counts as
        // absent. So "--seed --minutes" leaves the seed as null and is not refused.
        int i = Array.FindIndex(args, a => String.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        return (i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            ? args[i + 1] : null;
    }
}
