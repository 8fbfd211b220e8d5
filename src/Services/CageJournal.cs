using System.IO;
using System.Security.Principal;
using System.Text.Json;

namespace TelneVia.Services;

/// <summary>
/// The cage's save game. It records each caged process and the priority, I/O priority and memory
/// priority it had before the cage, so they can be restored after a restart.
///
/// When the file cannot be made sure of, it is not read as empty. The record is set aside or
/// reported as unreadable, and a record that cannot be made sure of is not overwritten. When the
/// journal can no longer persist, that is remembered and the write is not retried.
/// </summary>
internal sealed class CageJournal
{
    /// <summary>
    /// Resolved on each use rather than once, so a failure to work out the path shows up as a null
    /// from PathNow instead of an exception from the constructor.
    /// </summary>
    private readonly Func<string> _path;
    private readonly Func<string, string>? _ensureDirectory;
    private readonly Func<string, bool> _trustedFile;
    private readonly Func<string, string> _readAllText;

    /// <summary>
    /// _ensured makes the directory check run once per instance; _blocked stops every later Save
    /// and Clear until a Load succeeds or finds no record.
    /// </summary>
    private bool _ensured, _blocked;

    /// <summary>Reading a bigger file buys nothing, and a crafted one could spend a service building
    /// a list out of it.</summary>
    internal const int MaxFileChars = 64 * 1024;

    internal CageJournal(Func<string> path, Func<string, string>? ensureDirectory = null,
        Func<string, bool>? trustedFile = null, Func<string, string>? readAllText = null)
    {
        _path = path;
        _ensureDirectory = ensureDirectory;
        // With no check supplied, every file is accepted; Live supplies IsTrustedFile.
        _trustedFile = trustedFile ?? (_ => true);
        _readAllText = readAllText ?? File.ReadAllText;
    }

    internal static CageJournal Live() => new CageJournal(
        () => Path.Combine(WindowsSecurity.ProtectedDataRoot, "Guardian",
            WindowsIdentity.GetCurrent().User?.Value
                ?? throw new InvalidOperationException("no user SID"), "background_cage.json"),
        WindowsSecurity.EnsureAdminOnlyDirectory,
        IsTrustedFile);

    /// <summary>The record is checked before anything reads it. A link is refused, and so is a file
    /// that is not admin-owned (`WindowsSecurity.IsAdminOwnedFile`).</summary>
    internal static bool IsTrustedFile(string path)
    {
        try
        {
            // A reparse point is refused before ownership is looked at, so the owner of a link's
            // target is never what decides.
            return !new FileInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint)
                && WindowsSecurity.IsAdminOwnedFile(path);
        }
        catch
        {
            // Any failure to inspect the file counts as untrusted, never as trusted.
            return false;
        }
    }

    internal string? Problem { get; private set; }

    private string? PathNow() { try { return _path(); } catch { return null; } }

    private bool EnsureDirectory(string dir)
    {
        if (_ensured) return true;
        try
        {
            if (_ensureDirectory is not null) _ensureDirectory(dir); else Directory.CreateDirectory(dir);
            _ensured = true;
            return true;
        }
        catch (Exception ex)
        {
            Block("the record's folder was refused (" + ex.Message + ")");
            return false;
        }
    }

    private void Block(string why)
    {
        _blocked = true;
        Problem = why;
    }

    /// <summary>Writes to a `.tmp` and moves it over, so a kill mid-write leaves the last complete
    /// file rather than a half one. Returns whether the record is on disk.</summary>
    internal bool Save(IEnumerable<BackgroundCage.Entry> entries)
    {
        // Recovery mode stops the write before anything else, including the directory check.
        if (RecoveryMode.Suppressed(RecoveryWriter.CageJournal)) return false;
        if (_blocked) return false;
        string? path = PathNow();
        if (path is null) return false;
        try
        {
            if (!EnsureDirectory(Path.GetDirectoryName(path)!)) return false;
            // A missing record is fine to create, but an existing one that fails the check is left
            // untouched and blocks the journal.
            if (File.Exists(path) && !_trustedFile(path))
            {
                Block("the record is not admin-owned");
                return false;
            }
            string tmp = path + ".tmp";
            // CreateNew below fails if the temp name is still taken, so a leftover temp has to be
            // cleared first.
            if (!ClearTemp(tmp)) return false;
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(Serialize(entries));
                fs.Write(bytes, 0, bytes.Length);
            }
            // Overwrite is on, so the move replaces the live record in one step.
            File.Move(tmp, path, true);
            return true;
        }
        catch
        {
            // Left standing rather than deleted: it is only ever a temp that never took, and the
            // next save clears it there.
            return false;
        }
    }

    private bool ClearTemp(string tmp)
    {
        // No attributes at all means the name is free, so there is nothing to clear.
        FileAttributes attributes;
        try { attributes = File.GetAttributes(tmp); }
        catch (FileNotFoundException) { return true; }
        catch (DirectoryNotFoundException) { return true; }
        // A folder or link at the temp name is never deleted or written through; the journal
        // blocks instead.
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) { Block("a link or a folder is where the record is written"); return false; }
        File.Delete(tmp);
        return true;
    }

    /// <summary>Nothing is caged any more, so there is nothing to remember.</summary>
    internal void Clear()
    {
        if (RecoveryMode.Suppressed(RecoveryWriter.CageJournal)) return;
        if (_blocked) return;
        string? path = PathNow();
        if (path is null) return;
        try
        {
            string? dir = Path.GetDirectoryName(path);
            // With no folder there was never a record, so nothing is created just to delete from
            // it.
            if (dir is null || !Directory.Exists(dir)) return;
            if (!EnsureDirectory(dir)) return;
            if (!File.Exists(path)) return;
            if (!_trustedFile(path)) { Block("the record is not admin-owned"); return; }
            File.Delete(path);
        }
        catch { }
    }

    internal (ReadState State, IReadOnlyList<BackgroundCage.Entry> Entries) Load()
    {
        var none = Array.Empty<BackgroundCage.Entry>();
        string? path = PathNow();
        // Without a path the outcome is unknown, so this is reported as unreadable, not absent.
        if (path is null) { Block("the record's place could not be worked out"); return (ReadState.Unreadable, none); }
        try
        {
            string? dir = Path.GetDirectoryName(path);
            // No record and no folder for one: nothing was ever cached.
            if (dir is null || !Directory.Exists(dir)) { _blocked = false; Problem = null; return (ReadState.Absent, none); }
            if (!EnsureDirectory(dir)) return (ReadState.Unreadable, none);
            if (!File.Exists(path)) { _blocked = false; Problem = null; return (ReadState.Absent, none); }
            if (!_trustedFile(path)) { Block("the record is not admin-owned"); return (ReadState.Unreadable, none); }
            string json;
            try
            {
                // The length is in bytes and the limit in chars; UTF-8 never has fewer bytes than
                // UTF-16 chars, so a file under it also passes the check in TryParse.
                if (new FileInfo(path).Length > MaxFileChars) return SetAside(path);
                json = _readAllText(path);
            }
            catch (Exception rx) { Block("the record could not be read (" + rx.Message + ")"); return (ReadState.Unreadable, none); }
            // Content that parses as no record at all is moved aside, not read as empty.
            if (!TryParse(json, out var entries)) return SetAside(path);
            _blocked = false;
            Problem = null;
            return (ReadState.Ok, entries);
        }
        catch (Exception ex)
        {
            Block("the record could not be read (" + ex.Message + ")");
            return (ReadState.Unreadable, none);
        }
    }

    /// <summary>
    /// Renames the bad record out of the way instead of deleting it. A rename that fails blocks the
    /// journal and reports the record as unreadable, so it is not rewritten.
    /// </summary>
    private (ReadState, IReadOnlyList<BackgroundCage.Entry>) SetAside(string path)
    {
        // Recovery mode may not rename, and Save is also suppressed then, so blocking keeps the
        // record as it is.
        if (RecoveryMode.Suppressed(RecoveryWriter.CageJournal))
        {
            Block("recovery mode");
            return (ReadState.Unreadable, Array.Empty<BackgroundCage.Entry>());
        }
        try
        {
            // The UTC stamp is to the second, so two set-asides in the same second collide; the
            // second move then fails and blocks.
            string name = $"background_cage.unreadable-{DateTime.UtcNow:yyyyMMddTHHmmssZ}.json";
            File.Move(path, Path.Combine(Path.GetDirectoryName(path)!, name));
            _blocked = false;   // Save may rewrite the live record now, from the resulting cage
            Problem = null;
            return (ReadState.SetAside, Array.Empty<BackgroundCage.Entry>());
        }
        catch (Exception mx)
        {
            Block("the record could not be set aside (" + mx.Message + ")");
            return (ReadState.Unreadable, Array.Empty<BackgroundCage.Entry>());
        }
    }

    internal static string Serialize(IEnumerable<BackgroundCage.Entry> entries)
    {
        return JsonSerializer.Serialize(new
        {
            v = 1,
            entries = entries.Select(e => new
            {
                pid = e.Pid,
                created = e.Created,
                name = e.Name,
                priority = (int?)e.Priors.Priority,   // null when no priority was set
                io = e.Priors.Io,
                memory = e.Priors.Memory,
            }),
        });
    }

    /// <summary>An unreadable record is ignored, not trusted.</summary>
    internal static IReadOnlyList<BackgroundCage.Entry> Parse(string json)
        => TryParse(json, out var e) ? e : Array.Empty<BackgroundCage.Entry>();

    /// <summary>Returns false when the record as a whole cannot be read. Entries that cannot be read
    /// or are not valid are skipped.</summary>
    internal static bool TryParse(string json, out IReadOnlyList<BackgroundCage.Entry> entries)
    {
        var list = new List<BackgroundCage.Entry>();
        entries = list;
        try
        {
            // An empty or oversized text fails the whole record, so the caller sets it aside.
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaxFileChars) return false;
            using var doc = JsonDocument.Parse(json, SecurityHelper.SafeJsonDocOptions);
            // Only version 1 with an entries array is accepted; any other shape fails the whole
            // record.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number || v.GetInt32() != 1
                || !doc.RootElement.TryGetProperty("entries", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return false;
            foreach (var x in arr.EnumerateArray())
            {
                // A bad entry (missing field, wrong type, out-of-range number) is dropped alone
                // and does not fail the record.
                try
                {
                    int pid = x.GetProperty("pid").GetInt32();
                    long created = x.GetProperty("created").GetInt64();
                    string name = x.GetProperty("name").GetString() ?? "";
                    var priors = new BackgroundCage.Knobs(
                        Opt(x, "priority") is int p ? (BackgroundCage.Priority)p : null,
                        Opt(x, "io"), Opt(x, "memory"));
                    if (Valid(pid, created, name, priors))
                        list.Add(new BackgroundCage.Entry(pid, created, name, priors));
                }
                catch { }
            }
            return true;
        }
        catch
        {
            // Entries from before the failure are dropped, so the out list is always empty when
            // this returns false.
            list.Clear();
            return false;
        }
    }

    /// <summary>
    /// A missing or non-number field reads as unset; a number that does not fit an int throws and
    /// drops the whole entry.
    /// </summary>
    private static int? Opt(JsonElement x, string name)
        => x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : (int?)null;

    /// <summary>What one entry has to look like to be worth restoring.</summary>
    internal static bool Valid(int pid, long created, string name, BackgroundCage.Knobs priors)
        // A value that is set has to be one this build can cage; an unset one is left alone.
        => pid > 0 && created > 0 && BackgroundCage.OnTheList(name)
           && priors.Priority is null or BackgroundCage.Priority.Idle or BackgroundCage.Priority.BelowNormal
           && priors.Io is null or 1 or 2
           && priors.Memory is null or (>= 2 and <= 5)
           && BackgroundCage.Any(priors);

    /// <summary>Why a record is or is not there to read.</summary>
    internal enum ReadState
    {
        /// <summary>The record could not be made sure of, read or moved aside: the outcome is
        /// unknown.</summary>
        Unreadable,
        /// <summary>The directory or the record does not exist. Nothing was there to restore.</summary>
        Absent,
        /// <summary>A parseable record; entries may still be empty.</summary>
        Ok,
        /// <summary>A record existed, could not be read, and was moved out of the way.</summary>
        SetAside,
    }
}
