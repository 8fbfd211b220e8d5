using System.Globalization;
using System.IO;
using System.Text.Json;

namespace TelneVia.Services;

/// <summary>
/// NEVER-CLOSE LIST — the owner's persistent "never touch these apps" set.
///
/// Stored as <c>\BRUTAL\never_close.json</c> under LocalAppData, committed via
/// <c>.tmp</c>-then-<c>File.Move(overwrite:true)</c> so a crash mid-save never leaves a torn
/// list persisted, read STRICTLY — control characters and Windows-reserved characters
/// refused, names capped and de-duplicated.
///
/// AN ENTRY THAT DOESN'T NORMALIZE IS DROPPED, NEVER SHORTENED. Silently turning
/// <c>"chrome&lt;NUL"</c> into <c>"chrome"</c> would protect an app that was never named.
///
/// Membership is EXACT normalized-name equality (never a prefix or wildcard). The CALL SITE
/// decides what the name protects; this file does NOTHING to the machine beyond its own list.
/// </summary>
internal static class NeverCloseList
{
    /// <summary>Hard cap on one file. Deliberately low for a NAME list: a hostile or torn file
    /// must not become a large allocation.</summary>
    internal const int MaxFileChars = 16 * 1024;

    /// <summary>Hard cap on the number of names accepted.</summary>
    internal const int MaxNames = 256;

    /// <summary>Longest single name (an exe name is short — this is not a path cap).</summary>
    private const int MaxNameLength = 128;

    /// <summary>An EMPTY snapshot carrying the READING OUTCOME — "we saw nothing" and "we saw
    /// nothing BECAUSE WE COULDN'T LOOK" are not the same condition.</summary>
    internal static Snapshot Empty(ReadState state) => new(state, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    /// <summary><c>%LOCALAPPDATA%\BRUTAL\never_close.json</c> — the convention the rest of the
    /// BRUTAL state uses.</summary>
    internal static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BRUTAL", "never_close.json");

    /// <summary>
    /// Read + parse + normalize the on-disk list.
    /// </summary>
    internal static Snapshot Load() => Load(FilePath);

    /// <summary>
    /// Reads the list at a path and reports how the read went, so callers can tell absent from
    /// unreadable.
    /// </summary>
    internal static Snapshot Load(string path)
    {
        try
        {
            // OPEN EXISTING (never create, never write) and READ THROUGH THE HANDLE.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Length is compared in bytes against a character cap, which is at least as strict for
            // any encoding.
            if (fs.Length > MaxFileChars) return Empty(ReadState.Corrupt);
            using var sr = new StreamReader(fs);
            return Parse(sr.ReadToEnd());
        }
        catch (FileNotFoundException)
        {
            // Absent is a decisive outcome: no file means no protected names.
            return Empty(ReadState.Absent);
        }
        catch (DirectoryNotFoundException)
        {
            return Empty(ReadState.Absent);
        }
        catch
        {
            // An unreadable (locked/denied) list may EXIST and be protective; the caller
            // distinguishes it from "genuinely absent".
            return Empty(ReadState.Unreadable);
        }
    }

    /// <summary>
    /// The STRICT read/parse/normalize authority — one spelling, so the editor and the
    /// loader cannot drift apart on what a file means. Everything not fully understood
    /// fails CLOSED to <see cref="Snapshot.Known"/> false.
    /// </summary>
    internal static Snapshot Parse(string? json)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaxFileChars)
                return Empty(ReadState.Corrupt);

            // The version must be exactly the number 1; a non-integer number makes GetInt32 throw,
            // which also ends as Corrupt.
            using var doc = JsonDocument.Parse(json, SecurityHelper.SafeJsonDocOptions);
            var root = doc.RootElement;
            // ONE VERSIONED SHAPE ONLY. An unknown or missing version fails closed rather
            // than being guessed at.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number
                || v.GetInt32() != 1
                || !root.TryGetProperty("names", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return Empty(ReadState.Corrupt);

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var el in arr.EnumerateArray())
            {
                // Entries past the cap are ignored, not rejected, so an oversized list still loads
                // its first 256 distinct names.
                if (seen.Count >= MaxNames) break; // capped
                // Non-string entries and names that fail normalization are skipped individually;
                // they do not make the whole file corrupt.
                if (el.ValueKind != JsonValueKind.String) continue;
                var name = Normalize(el.GetString());
                if (name != null && name.Length > 0) seen.Add(name);
            }
            return new Snapshot(ReadState.Loaded, seen);
        }
        catch
        {
            return Empty(ReadState.Corrupt);
        }
    }

    /// <summary>
    /// Normalize one entry, or <c>""</c> when it cannot be normalized SAFELY.
    ///
    /// Strips a trailing <c>.exe</c> so the list names processes the way the rest of the app
    /// does. Then FAILS CLOSED (returns <c>""</c>, never a shortened name) on: an empty or
    /// whitespace-only name, <b>any control character</b> (which includes NUL and newlines),
    /// any Windows-reserved character, or more than 128 chars.
    /// </summary>
    internal static string Normalize(string? name)
    {
        var s = (name ?? "").Trim();
        if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            s = s[..^4].TrimEnd();
        if (s.Length == 0 || s.Length > MaxNameLength) return "";
        foreach (var c in s)
        {
            if (char.IsControl(c)) return "";               // NUL, newlines, escapes
            if (c is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*')
                return "";                                  // path/device syntax
        }
        return s;
    }

    /// <summary>The exact JSON document the editor saves (compact: the Settings UI is the
    /// surface).</summary>
    internal static string Serialize(IEnumerable<string> names)
        => JsonSerializer.Serialize(new
        {
            v = 1,
            names = names.Select(Normalize).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Take(MaxNames)
        });

    /// <summary>
    /// Copies the current file aside for audit and returns the copy's path, or null when no copy
    /// could be made.
    /// </summary>
    private static string? SetAside(string path)
    {
        // COLLISION-SAFE name: a same-second audit copy must NEVER overwrite an earlier one.
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ux = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        // Up to 100 suffixed names per second are tried; after that the copy gives up and the save
        // is refused.
        for (int i = 0; i < 100; i++)
        {
            var target = Path.Combine(dir, $"{stem}.unreadable-{ux}{(i == 0 ? "" : "-" + i)}.json");
            if (File.Exists(target)) continue; // never overwrite another audit's evidence
            try
            {
                // COPY, not move — the original stays in place if the save fails.
                File.Copy(path, target, overwrite: false);
                return target; // ONLY a successful copy is a grant to replace the source
            }
            catch (IOException) when (File.Exists(target)) { continue; } // race: next suffix
            catch { return null; } // fail closed — the source is still intact
        }
        return null; // couldn't preserve it — caller must not overwrite either
    }

    /// <summary>
    /// Write <paramref name="names"/> as the new list, atomically, after copying a corrupt
    /// predecessor aside (<c>never_close.unreadable-{utc}.json</c>).
    /// </summary>
    internal static SaveOutcome Replace(IEnumerable<string> names, ReadState shown)
        => Replace(FilePath, names, shown);

    /// <summary>Saves without a shown read state; true only when the list was written.</summary>
    internal static bool Save(string path, IEnumerable<string> names)
        => Replace(path, names, null) == SaveOutcome.Saved;

    internal static SaveOutcome Replace(string path, IEnumerable<string> names,
        ReadState? shown)
    {
        // While recovery mode suppresses this writer, nothing is written.
        if (RecoveryMode.Suppressed(RecoveryWriter.NeverCloseListSave))
            return SaveOutcome.NotSaved;
        string? saved = null; // the collision-free audit copy made by this run
        try
        {
            // The file is re-read at save time, so the decision is based on current disk state,
            // not on what the editor showed earlier.
            var held = Load(path);
            if (held.State == ReadState.Unreadable)
                return SaveOutcome.CantOpenExisting;
            // A save is refused when the editor showed an unreadable list, or showed corrupt while
            // the file now loads, because the user never saw those names.
            if (shown == ReadState.Unreadable
                || (shown == ReadState.Corrupt && held.State == ReadState.Loaded))
                return SaveOutcome.ChangedSinceShown;

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var newPath = path + ".tmp";
            // The temporary file is written before the audit copy; a failure after this leaves the
            // .tmp behind, but the live list untouched.
            File.WriteAllText(newPath, Serialize(names));

            // Corrupt -> Loaded is a REPAIR, deletion is not (a failed
            // copy aborts the save rather than discarding the only record of the failure).
            saved = held.State == ReadState.Corrupt ? SetAside(path) : null;
            if (held.State == ReadState.Corrupt && saved == null)
                return SaveOutcome.NotSaved; // file copy failed; keep the bad file in place
            // An atomic rename on the same volume, so readers see either the old list or the new
            // one, never a partial write.
            File.Move(newPath, path, overwrite: true);
            return SaveOutcome.Saved;
        }
        catch
        {
            // If the final move failed, the audit copy is removed, since the original corrupt file
            // is still in place.
            if (saved != null)
                try { File.Delete(saved); } catch { }
            return SaveOutcome.NotSaved;
        }
    }

    /// <summary>One read of the list: how the read went, and the normalized names.</summary>
    internal sealed record Snapshot(ReadState State, IReadOnlySet<string> Names)
    {
        /// <summary>True only when the read was decisive: the file was absent or loaded.</summary>
        internal bool Known => State is ReadState.Absent or ReadState.Loaded;

        /// <summary>
        /// Names are normalized before lookup, so "App.exe" matches a stored "app".
        /// </summary>
        internal bool Keeps(string processName) => Names.Contains(Normalize(processName));
    }

    internal enum ReadState
    {
        /// <summary>
        /// Unreadable is zero, so an uninitialised state counts as not known.
        /// </summary>
        Unreadable = 0,
        Absent = 1,
        Loaded = 2,
        Corrupt = 3,
    }

    internal enum SaveOutcome
    {
        NotSaved = 0,
        Saved = 1,
        CantOpenExisting = 2,
        ChangedSinceShown = 3,
    }
}
