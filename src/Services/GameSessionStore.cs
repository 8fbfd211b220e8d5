using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TelneVia.Services;

/// <summary>
/// The one on-disk game-session record.
///
/// LoadState is what keeps "didn't read the file" and "there was no first session" from meaning
/// the same thing downstream. A file the build doesn't understand is not corrupt - it was stamped
/// by something newer than us, and Upsert answers it by not writing rather than renaming it away
/// and starting over.
/// </summary>
internal sealed class GameSessionStore
{
    /// <summary>
    /// At most this many records survive a write; Upsert drops the oldest by StartUtc beyond it.
    /// </summary>
    public const int Cap = 50;
    /// <summary>
    /// Files whose "V" is above this are read as NewerSchema and never written over.
    /// </summary>
    public const int Schema = 1;
    public const string FileName = "game_sessions.json";

    // Our own reads AND writes go through these options.
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
    };

    public string Dir { get; }
    public string PathOnDisk => Path.Combine(Dir, FileName);

    private sealed class FileShape
    {
        public int V { get; set; } = Schema;
        public List<GameSessionRecord> Sessions { get; set; } = new();
        // Every top-level key this build does not know, kept verbatim and written back. This is
        // what makes the file additive in BOTH directions: a key from a newer writer survives a
        // round trip through an older build, so a newer reader still sees it afterwards.
        [System.Text.Json.Serialization.JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }
    }

    public GameSessionStore(string? dir = null)
    {
        // Null means the per-user local application data folder, under BRUTAL\receipts.
        Dir = dir ?? Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "receipts");
    }

    private readonly object _gate = new();

    // Top-level keys this build doesn't model, taken from the last successful read and carried
    // over on the next save.
    private Dictionary<string, JsonElement>? _topExtra;

    public (IReadOnlyList<GameSessionRecord> Sessions, LoadState State) Read()
    {
        lock (_gate)
            return ReadUnlocked();
    }

    private (IReadOnlyList<GameSessionRecord>, LoadState) ReadUnlocked()
    {
        string text;
        try
        {
            if (!File.Exists(PathOnDisk)) return (System.Array.Empty<GameSessionRecord>(), LoadState.Absent);
            text = File.ReadAllText(PathOnDisk);
        }
        catch
        {
            // A sharing violation or any other IO failure is not "no first session". Stop.
            return (System.Array.Empty<GameSessionRecord>(), LoadState.Unreadable);
        }
        try
        {
            // Read the version through a DOM FIRST, before binding to the model. Binding first
            // would throw on any future shape (a Sessions that is not an array, a field that is
            // not what FileShape says), and that throw would be indistinguishable from "this
            // file is genuinely broken" - which is exactly the file we must leave in place.
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("V", out var vEl) ||
                vEl.ValueKind != JsonValueKind.Number)
                return (System.Array.Empty<GameSessionRecord>(), LoadState.Corrupt);

            // GetInt32 throws on a fractional or out-of-range "V", which lands in the catch below
            // as Corrupt.
            if (vEl.GetInt32() > Schema)
                return (System.Array.Empty<GameSessionRecord>(), LoadState.NewerSchema);

            var shape = JsonSerializer.Deserialize<FileShape>(text, Json);
            // Stored even when every session is filtered out, so unknown top-level keys are still
            // written back on the next save.
            _topExtra = shape?.Extra;
            // Records with no Id or a default StartUtc are dropped here; they could not be matched
            // by Upsert or ordered by time.
            var sessions = (shape?.Sessions ?? new List<GameSessionRecord>())
                .Where(r => r is not null && r.StartUtc != default && !string.IsNullOrEmpty(r.Id))
                .OrderByDescending(r => r.StartUtc)
                .ToList();
            return (sessions, LoadState.Loaded);
        }
        catch
        {
            return (System.Array.Empty<GameSessionRecord>(), LoadState.Corrupt);
        }
    }

    /// <summary>
    /// Put one record in, replacing any record with the same Id, and keep the newest
    /// <see cref="Cap"/> by start time. Returns whether the write happened; a false is something
    /// the caller should log, not retry into a file the guard refused.
    /// </summary>
    public bool Upsert(GameSessionRecord record)
    {
        lock (_gate)
        {
            // Read and write happen under one hold of _gate, so two Upserts cannot each save a
            // list missing the other's record.
            var (existing, state) = ReadUnlocked();
            // Corrupt and Absent both fall through to a write; only a file that could not be read
            // or was stamped newer is refused.
            if (state == LoadState.Unreadable || state == LoadState.NewerSchema) return false;

            var put = existing.Where(r => r.Id != record.Id).ToList();
            // The caller keeps mutating the object it handed us; a stored reference would quietly
            // change the copy we already decided to write.
            put.Add(record.Clone());
            // A record older than all fifty kept ones is dropped right after being added, and
            // Upsert still returns true.
            put = put.OrderByDescending(r => r.StartUtc).Take(Cap).ToList();
            // Only a Corrupt file is moved aside first; Loaded and Absent write straight over the
            // path.
            return Save(put, setAsideFirst: state == LoadState.Corrupt, topExtra: _topExtra);
        }
    }

    private bool Save(List<GameSessionRecord> sessions, bool setAsideFirst,
        Dictionary<string, JsonElement>? topExtra = null)
    {
        // Under recovery nothing is written, and a torn file stays where it is.
        if (RecoveryMode.Suppressed(RecoveryWriter.GameSessionRecord)) return false;
        try
        {
            Directory.CreateDirectory(Dir);
            if (setAsideFirst && File.Exists(PathOnDisk))
            {
                // Keep the unreadable file for inspection instead of overwriting it silently.
                var bak = Path.Combine(Dir, "game_sessions.bad-" + System.DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".json");
                // The same name twice in one second would make File.Move throw over an existing
                // file; skip this write rather than lose the copy already set aside.
                if (File.Exists(bak)) return false;
                // From here on, a failed write leaves no live file, only the set-aside copy, and
                // the next read sees Absent.
                File.Move(PathOnDisk, bak);
            }
            var json = JsonSerializer.Serialize(new FileShape
            {
                V = Schema,
                Sessions = sessions,
                // Round-trip whatever top-level keys this build didn't model.
                Extra = topExtra,
            }, Json);
            // Writing a temp file and then renaming it means a crash mid-write never leaves a
            // half-written live file.
            var tmp = PathOnDisk + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
            {
                sw.Write(json);
                sw.Flush();
                // Flushing to disk before the rename keeps the rename from publishing a file whose
                // bytes are still only in cache.
                fs.Flush(flushToDisk: true);
            }
            File.Move(tmp, PathOnDisk, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal enum LoadState
    {
        /// <summary>A read failed (locked, IO error) - nothing was learned about first sessions.</summary>
        Unreadable,
        /// <summary>No file at all. A proven first session.</summary>
        Absent,
        Loaded,
        /// <summary>The file existed but would not parse; the next write sets it aside.</summary>
        Corrupt,
        /// <summary>A &gt;Schema "V" we don't understand: left untouched.</summary>
        NewerSchema,
    }
}
