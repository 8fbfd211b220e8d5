using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TelneVia.Services;

/// <summary>
/// Local human date-time columns. The column stays <c>yyyy-MM-dd HH:mm:ss</c>, persisted as
/// <see cref="CultureInfo.InvariantCulture"/> so a file survives a regional-settings change, and a stamp that
/// fails to parse or is implausible is rejected instead of being trusted as a real point in time.
/// </summary>
internal static class LocalStamp
{
    internal const string Format = "yyyy-MM-dd HH:mm:ss";
    /// <summary>
    /// Differs from Format because ':' and spaces are awkward in file names.
    /// </summary>
    internal const string FileFormat = "yyyyMMdd_HHmmss"; // a timestamp embedded in a file name, read from the name

    /// <summary>The stored form. Invariant so the data is locale-agnostic.</summary>
    internal static string Write(DateTime local, string format = Format) =>
        local.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the machine's local clock, matching how Read interprets a stored stamp as local.
    /// </summary>
    internal static string Now(string format = Format) => Write(DateTime.Now, format);

    /// <summary>A date earlier than 2025 is rejected, and so is one more than <see cref="FutureSlack"/> ahead of
    /// now.</summary>
    internal static bool Plausible(DateTime utc, DateTime nowUtc) =>
        utc >= EarliestPlausibleUtc && utc <= nowUtc + FutureSlack;

    /// <summary>
    /// The lower bound of Plausible; any parsed time before it is treated as garbage.
    /// </summary>
    internal static readonly DateTime EarliestPlausibleUtc = new(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Wide enough to absorb any real timezone offset and an ordinary clock skew; narrow enough to reject a clock
    /// that ran a whole day ahead.
    /// </summary>
    internal static readonly TimeSpan FutureSlack = TimeSpan.FromHours(27);

    /// <summary>Read a stored timestamp back as a local time, or null if it does not parse.</summary>
    internal static DateTime? Read(string? stamp, string format = Format) =>
        Read(stamp, format, DateTime.UtcNow, CultureInfo.CurrentCulture);

    /// <param name="nowUtc">When it is now, as instant. What keeps the future-clock case out.</param>
    /// <param name="current">The culture tried after the invariant one.</param>
    internal static DateTime? Read(string? stamp, string format, DateTime nowUtc, CultureInfo current)
    {
        // Null, empty and whitespace-only stamps are treated as unreadable rather than attempted.
        if (string.IsNullOrWhiteSpace(stamp)) return null;

        // Surrounding whitespace is dropped because TryParseExact with these styles would
        // otherwise reject a padded stamp.
        var text = stamp.Trim();

        // Settle the shape exactly, trying the invariant culture this class writes first, then the current one;
        // only a plausible result is accepted.
        foreach (var culture in new[] { CultureInfo.InvariantCulture, current })
        {
            // AssumeLocal marks the parsed value as local, so ToUniversalTime below shifts it by
            // the machine's offset before the plausibility check.
            if (!DateTime.TryParseExact(text, format, culture, DateTimeStyles.AssumeLocal, out var local)) continue;
            // A stamp that parses but is implausible in one culture is not accepted; the next
            // culture is still tried, and if none yields a plausible time the result is null.
            if (!Plausible(local.ToUniversalTime(), nowUtc)) continue;
            return local;
        }

        return null;
    }

    /// <summary>Read the name of a file whose name carries the time it was written, or null if the name does not.</summary>
    internal static DateTime? ReadFileName(string path, string prefix) =>
        ReadFileName(path, prefix, DateTime.UtcNow, CultureInfo.CurrentCulture);

    internal static DateTime? ReadFileName(string path, string prefix, DateTime nowUtc, CultureInfo current)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // The prefix match ignores case, and only the rest of the name is parsed, against
        // FileFormat; for example prefix "backup_" and name "backup_20250314_091500" parse
        // "20250314_091500".
        return name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? Read(name.Substring(prefix.Length), FileFormat, nowUtc, current)
            : null;
    }

    /// <summary>Pair every file with the time it carries in its name, falling back to its write time when the name
    /// carries none, newest first; a tie is broken by the name.
    ///
    /// A write time that cannot be read is given <see cref="DateTime.MinValue"/> rather than being thrown: one file
    /// must cost only that file its place in the ordering, not the whole decision.</summary>
    internal static List<(string Path, DateTime At)> Dated(IEnumerable<string> paths, string prefix,
                                                           Func<string, DateTime> lastWriteLocal,
                                                           DateTime nowUtc, CultureInfo current) =>
        paths.Select(p => (p, ReadFileName(p, prefix, nowUtc, current) ?? SafeLastWrite(lastWriteLocal, p)))
             .OrderByDescending(x => x.Item2).ThenByDescending(x => x.p, StringComparer.Ordinal)
             .ToList();

    /// <summary>
    /// Uses the real file system and clock; the longer overload takes them as arguments so the
    /// ordering can be driven with fixed inputs.
    /// </summary>
    internal static List<(string Path, DateTime At)> Dated(IEnumerable<string> paths, string prefix) =>
        Dated(paths, prefix, File.GetLastWriteTime, DateTime.UtcNow, CultureInfo.CurrentCulture);

    /// <summary>The paths alone, newest first — in the same order as Dated.</summary>
    internal static List<string> NewestFirst(IEnumerable<string> paths, string prefix, Func<string, DateTime> lastWriteLocal) =>
        NewestFirst(paths, prefix, lastWriteLocal, DateTime.UtcNow, CultureInfo.CurrentCulture);

    internal static List<string> NewestFirst(IEnumerable<string> paths, string prefix, Func<string, DateTime> lastWriteLocal,
                                             DateTime nowUtc, CultureInfo current) =>
        Dated(paths, prefix, lastWriteLocal, nowUtc, current).Select(x => x.Path).ToList();

    /// <summary>
    /// Same defaults as the Dated overload above, so both orderings agree on identical inputs.
    /// </summary>
    internal static List<string> NewestFirst(IEnumerable<string> paths, string prefix) =>
        NewestFirst(paths, prefix, File.GetLastWriteTime);

    /// <summary>
    /// Any exception from the supplied reader, not only I/O ones, yields MinValue, which sorts that
    /// file last.
    /// </summary>
    private static DateTime SafeLastWrite(Func<string, DateTime> lastWriteLocal, string path)
    {
        try { return lastWriteLocal(path); }
        catch { return DateTime.MinValue; }
    }
}
