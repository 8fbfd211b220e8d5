using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TelneVia.Services;

/// <summary>Pure helpers behind the per-app GPU preference — the
/// <c>DirectXUserGlobalSettings</c> string <c>DirectXUserPreferencesWriter</c>
/// writes under <c>HKCU\Software\Microsoft\DirectX\UserGpuPreferences</c>. A
/// separate class that touches no registry types.</summary>
internal static class GpuPreferenceString
{
    internal const string KeyPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    internal const string GlobalValueName = "DirectXUserGlobalSettings";
    private const char PartSep = ';';

    internal const string GpuPreferenceKey = "GpuPreference";
    internal const string WindowedGamesKey = "SwapEffectUpgradeEnable";
    internal const string VrrKey = "VRROptimizeEnable";
    internal const string AutoHdrKey = "AutoHDREnable";

    /// <summary>Non-empty entries of the ';'-separated value in order — empties
    /// dropped so a trailing ';' never yields a phantom entry.</summary>
    internal static IReadOnlyList<string> Parts(string s)
        => (s ?? "").Split(PartSep).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();

    private static string KeyOf(string part)
    {
        int eq = part.IndexOf('=');
        // Only the first '=' splits key from value, so a value may itself contain '='.
        return eq < 0 ? part : part.Substring(0, eq).Trim();
    }

    /// <summary>The value of one "Key=value" entry, or null if absent — the first
    /// match, OrdinalIgnoreCase. Reads take the FIRST duplicate on purpose: a write
    /// keeps a key in its first slot, so the first occurrence is the instance just
    /// written.</summary>
    internal static string Get(string s, string key)
    {
        foreach (string part in Parts(s))
        {
            int eq = part.IndexOf('=');
            // eq > 0 skips entries with no '=' and entries starting with '=', so a bare key or an
            // empty key never matches here.
            if (eq > 0 && string.Equals(part.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                return part.Substring(eq + 1).Trim();
        }
        return null;
    }

    /// <summary>Sets Key=Value, leaving unrelated entries untouched and every entry
    /// ';'-terminated ("A;B;"). An existing key sits in its ORIGINAL slot (first
    /// occurrence only — later duplicates are dropped, so a key stored twice cannot
    /// keep a stale copy); a new key is appended.</summary>
    internal static string With(string existing, string key, string value)
    {
        var entries = new List<string>();
        bool replaced = false;
        foreach (string part in Parts(existing))
        {
            // Matching uses KeyOf, which returns the whole part when there is no '=', so a bare
            // "Key" entry counts as an occurrence and gets replaced.
            if (!string.Equals(KeyOf(part), key, StringComparison.OrdinalIgnoreCase)) { entries.Add(part); continue; }
            if (replaced) continue; // dup → dropped (rewrite deduplicates)
            entries.Add(key + "=" + value);
            replaced = true;
        }
        // When no entry matched, including on null or empty input, the key is appended last.
        if (!replaced) entries.Add(key + "=" + value);
        // Every entry gets its own trailing ';', so "A=1" plus key B gives "A=1;B=2;" rather than
        // a separator-joined string.
        return string.Concat(entries.Select(p => p + PartSep));
    }

    /// <summary>Removes Key=… in every position (DirectX deletes a disabled entry
    /// rather than storing =0); null when nothing remains.</summary>
    internal static string Without(string existing, string key)
    {
        var kept = Parts(existing).Where(p => !string.Equals(KeyOf(p), key, StringComparison.OrdinalIgnoreCase)).ToList();
        // Returns null rather than an empty string when no entries remain.
        return kept.Count > 0 ? string.Concat(kept.Select(p => p + PartSep)) : null;
    }

    internal static string WithGpuPreference(string existing, int preference)
        => With(existing, GpuPreferenceKey, preference.ToString(CultureInfo.InvariantCulture));
}
