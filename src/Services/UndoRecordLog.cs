using System.IO;
using System.Text.Json;

namespace TelneVia.Services;

/// <summary>
/// Remembers, per optimization module, when its setting was last changed and when — and whether — it
/// was last restored, across every app session.
///
/// The data is local only: it never leaves the machine, nothing is uploaded.
///
/// Two timestamps per module, deliberately separate:
///   Utc        — the last module event of ANY kind (Saved, Restored, Cleared).
///   ChangedUtc — the last time a save actually changed a value. It carries over a save that
///                changed nothing after an earlier save, and is empty after a Restore or Clear.
/// </summary>
public sealed class UndoRecordLog
{
    public enum Event
    {
        /// <summary>Setting saved; the pre-change value is captured for restore.</summary>
        Saved,
        /// <summary>Setting restored to Windows defaults (or verified already there).</summary>
        Restored,
        /// <summary>A restore point was discarded without restoring.</summary>
        Cleared,
    }

    public sealed class Entry
    {
        public Event Event { get; set; }

        /// <summary>UTC time of the most recent module event of any kind — refreshes on every
        /// Save, Restore, and Clear. See <see cref="ChangedUtc"/> for the last actual change.</summary>
        public DateTime Utc { get; set; }

        /// <summary>UTC time the setting last actually CHANGED a value — stamped on a save that
        /// changed something, kept across a following save that changed nothing, and empty after a
        /// Restore or a Clear. Null until the module has ever been saved with a change.</summary>
        public DateTime? ChangedUtc { get; set; }
    }

    /// <summary>
    /// Modules span index 1..89. The reader drops out-of-range keys without parsing their values.
    /// </summary>
    internal const int FirstModule = 1, LastModule = 89;

    /// <summary>
    /// The largest record file that is read; a larger one is treated as empty.
    /// </summary>
    internal const int MaxFileChars = 65536;

    private readonly string _path;

    /// <summary>
    /// The log in force. Production is one process-wide file. <see cref="UseForTest"/> swaps in a
    /// sandboxed instance for the current async flow for the span of one test, so record-keeping
    /// can't leak, in either direction, between tests.
    /// </summary>
    public static UndoRecordLog Current => TestOverride.Value ?? ProcessWide;

    /// <summary>Uses <paramref name="log"/> as <see cref="Current"/> until the returned scope is
    /// disposed. Flows with the async context, so awaits after the assignment still see it.</summary>
    internal static IDisposable UseForTest(UndoRecordLog log)
    {
        // The override is set in the caller's async context, so the test must create the scope in
        // the flow it wants to affect.
        TestOverride.Value = log;
        return new EndTestOverride();
    }

    internal static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL",
        "undo_record_log.json");

    private static readonly UndoRecordLog ProcessWide = new(DefaultPath);
    private static readonly AsyncLocal<UndoRecordLog?> TestOverride = new();

    private readonly object _gate = new();

    /// <summary>
    /// Events this process has noted, latest per module. Held here so a disk that won't yield its
    /// own last write cannot make the page claim a state the module doesn't hold.
    /// </summary>
    private readonly Dictionary<int, Entry> _session = new();

    internal UndoRecordLog(string path) => _path = path;

    /// <summary>Records an event for a module now. Never throws — record-keeping must not break the
    /// optimization action that triggered it. <paramref name="module"/> is a K-code (1..89);
    /// out-of-range is ignored.</summary>
    /// <remarks>
    /// <paramref name="changedSetting"/> stamps the dashboard's "last changed" time — pass true only
    /// where a save actually changed a setting.
    /// </remarks>
    public void Note(int module, Event ev, bool changedSetting = false) =>
        Note(module, ev, DateTime.UtcNow, changedSetting);

    internal void Note(int module, Event ev, DateTime utc, bool changedSetting = false)
    {
        // Undefined event values, such as a cast integer, are dropped before any file access.
        if (module < FirstModule || module > LastModule || !Enum.IsDefined(ev)) return;
        try
        {
            lock (_gate)
            {
                // A null result means the file could not be read; the event still goes into the
                // session cache but is not written, so a locked file is never overwritten with a
                // partial record.
                var onDisk = TryReadFile(out var all) ? all : null;
                // Whichever of the session cache and the disk is newer counts as the previous record.
                _session.TryGetValue(module, out var mine);
                Entry? theirs = null;
                onDisk?.TryGetValue(module, out theirs);
                // A tie goes to the session copy, since it holds this process's own last write.
                var previous = mine is not null && (theirs is null || mine.Utc >= theirs.Utc) ? mine : theirs;
                // The kind is relabelled, not converted, so a caller must pass an instant that is
                // already UTC.
                var stamped = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
                var changedUtc = ChangedUtcAfter(previous, ev, stamped, changedSetting);
                var entry = new Entry { Event = ev, Utc = stamped, ChangedUtc = changedUtc };
                _session[module] = entry;
                if (onDisk is null) return; // disk unreadable — keep the session view and move on
                onDisk[module] = entry;
                Write(onDisk);
            }
        }
        catch { }
    }

    /// <summary>
    /// The "last changed" stamp for a new event, decided from the previous stored
    /// <see cref="Entry"/> for the module, what happened now, and whether it actually changed
    /// a setting:
    /// <list type="bullet">
    ///   <item><see cref="Event.Saved"/> that changed a value stamps <paramref name="utc"/>.</item>
    ///   <item><see cref="Event.Saved"/> that changed nothing keeps the previous stamp when the
    ///   previous record was also a save, and has none otherwise.</item>
    ///   <item><see cref="Event.Restored"/> and <see cref="Event.Cleared"/> have none.</item>
    /// </list>
    /// </summary>
    internal static DateTime? ChangedUtcAfter(Entry? previous, Event ev, DateTime utc, bool changedSetting)
    {
        if (ev != Event.Saved) return null;                                 // Restore/Clear
        if (changedSetting) return utc;                                     // a real change: now is "last changed"
        // A save that changed nothing after a Restore or Clear has no stamp, so the dashboard does
        // not show a stale change time.
        return previous is { Event: Event.Saved } ? previous.ChangedUtc : null;
    }

    /// <summary>The persisted record per module, merged with this session's newer events. Reads the
    /// disk each time, so an external delete takes effect without an app restart.</summary>
    public Dictionary<int, Entry> Read()
    {
        lock (_gate)
        {
            // A file that is unreadable for now reads as empty here; the session cache still
            // supplies this process's events.
            var committed = TryReadFile(out var all) ? all : new Dictionary<int, Entry>();
            // The session cache may hold a later record the disk has not persisted yet.
            // For the same module the newer timestamp wins.
            foreach (var (module, cached) in _session)
                if (!committed.TryGetValue(module, out var entry) || cached.Utc >= entry.Utc)
                    committed[module] = cached;
            return committed;
        }
    }

    /// <summary>True only when THIS session Restored this module at-or-after <paramref name="sinceUtc"/>
    /// — the disk answer's proof the restore completed, which only this process's cache can give.</summary>
    public bool RestoredThisSession(int module, DateTime sinceUtc)
    {
        lock (_gate)
            return _session.TryGetValue(module, out var e)
                && e.Event == Event.Restored && e.Utc >= sinceUtc;
    }

    /// <returns>
    /// <c>true</c> when <paramref name="entries"/> is an authoritative read — the file parsed, is
    /// absent, or is corrupt-beyond-the-attempt. <c>false</c> when the bytes could not even be read
    /// (lock held, permissions), so the caller must not write a rewrite decision derived from them.
    /// </returns>
    private bool TryReadFile(out Dictionary<int, Entry> entries)
    {
        entries = new Dictionary<int, Entry>();
        try
        {
            var fi = new FileInfo(_path);
            // A missing or oversized file counts as an authoritative empty read, so the next Note
            // rewrites it with only the current module.
            if (!fi.Exists || fi.Length > MaxFileChars) return true;
            string json;
            // The share flags let another process write or delete the file while it is read,
            // rather than making this read fail.
            using (var fs = new FileStream(_path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs))
                json = sr.ReadToEnd();
            entries = Parse(json);
            return true;
        }
        catch (IOException) { return false; }       // locked — a transient read, not corruption
        catch (UnauthorizedAccessException) { return false; }
        catch { return true; }                        // genuinely unreadable content → treat as empty
    }

    /// <summary>Parses the per-module events file. Absent, null, empty, or malformed content
    /// yields no modules rather than throwing. Out-of-range keys (outside 1..89) and unrecognized
    /// events are dropped individually while the rest of the file parses.</summary>
    internal static Dictionary<int, Entry> Parse(string? json)
    {
        var result = new Dictionary<int, Entry>();
        try
        {
            if (string.IsNullOrWhiteSpace(json)) return result;
            // This size check guards direct callers of Parse, which do not go through the length
            // check in TryReadFile.
            SecurityHelper.ValidateJsonSize(json, MaxFileChars);

            using var doc = JsonDocument.Parse(json, SecurityHelper.SafeJsonDocOptions);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                try
                {
                    // Out-of-range keys are dropped WITHOUT parsing their values — no entry
                    // object is materialized for a key nothing consumes.
                    if (!int.TryParse(prop.Name, out var module) ||
                        module < FirstModule || module > LastModule) continue;
                    var entry = JsonSerializer.Deserialize<Entry>(prop.Value, Options);
                    // An entry with no time is skipped, since a default Utc would lose every
                    // newer-wins comparison.
                    if (entry is null || !Enum.IsDefined(entry.Event) || entry.Utc == default) continue;
                    entry.Utc = AsUtc(entry.Utc);
                    if (entry.ChangedUtc is { } changed) entry.ChangedUtc = AsUtc(changed);
                    result[module] = entry;
                }
                catch { /* bad single entry — skip, keep the rest */ }
            }
        }
        catch { result.Clear(); }
        return result;
    }

    // Entry times are UTC by contract, but a foreign tool that wrote the file with Kind = Local
    // would shift the dashboard's displayed time by the machine's offset. Re-marking keeps the
    // instant and the kind honest.
    private static DateTime AsUtc(DateTime t) =>
        t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    private void Write(Dictionary<int, Entry> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        // Keys sorted ordinally so the file is written in a stable order.
        var sorted = new SortedDictionary<string, Entry>(StringComparer.Ordinal);
        foreach (var (module, entry) in all)
            sorted[module.ToString(System.Globalization.CultureInfo.InvariantCulture)] = entry;
        // The record is written whole to a temp file and then moved over, so a reader never sees a
        // half-written file.
        File.WriteAllText(tmp, JsonSerializer.Serialize(sorted, Options));
        for (int attempt = 0; ; attempt++)
        {
            // Up to three move attempts 40 ms apart; the third IO or access failure escapes to
            // Note, which swallows it.
            try { File.Move(tmp, _path, overwrite: true); break; }
            catch (Exception ex) when (
                (ex is IOException || ex is UnauthorizedAccessException) && attempt < 2)
            { Thread.Sleep(40); }
        }
    }

    private sealed class EndTestOverride : IDisposable
    {
        public void Dispose() => TestOverride.Value = null;
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        MaxDepth = 8,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(null, allowIntegerValues: false) },
    };
}
