using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace TelneVia.Services;

/// <summary>
/// The ledger behind the run-history timeline.
/// One <see cref="Row"/> per Boost run, capped at the newest <see cref="Cap"/>, kept in
/// <c>%LOCALAPPDATA%\BRUTAL\boost_ledger.json</c> and written temp-then-replace.
/// <see cref="ListRecords"/> reads which module records exist on disk — never the
/// undo-record bodies — degrading to "couldn't check", never a throw.
/// The undo files stay the truth for what is reversible; the ledger records what was
/// <em>attempted</em>.
/// </summary>
public static class BoostRunLedger
{
    /// <summary>Hard cap on retained rows.</summary>
    public const int Cap = 50;

    /// <summary>Ledger files larger than this are not read.</summary>
    internal const int MaxFileChars = 1048576;

    /// <summary>The <see cref="Row.Surface"/> values: boost = written by the Boost experience,
    /// optimize = written by the Optimize module-install history. Rows written before
    /// Surface existed decode to <see cref="SurfaceBoost"/>.</summary>
    public const string SurfaceBoost = "boost";
    public const string SurfaceOptimize = "optimize";

    /// <summary>Fires after a row is persisted through <see cref="Append(Row)"/>, on the thread
    /// it ran on.</summary>
    public static event System.Action? Changed;

    /// <summary>The production location. Tests pass explicit paths.</summary>
    internal static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "boost_ledger.json");

    /// <summary>
    /// Newest row, or <c>null</c> for a fresh install.
    /// </summary>
    public static Row? Last()
    {
        var rows = Read();
        return rows.Count > 0 ? rows[^1] : null;
    }

    public static List<Row> Read() => Read(DefaultPath);

    /// <summary>All rows at <paramref name="path"/>, oldest first; empty when unreadable.</summary>
    internal static List<Row> Read(string path) => TryRead(path, out var rows) ? rows : new List<Row>();

    /// <summary>
    /// False only on a sharing violation or denied access, so a writer can retry; a missing,
    /// oversized or corrupt file reads as an empty list.
    /// </summary>
    private static bool TryRead(string path, out List<Row> rows)
    {
        rows = new List<Row>();
        try
        {
            var info = new FileInfo(path);
            // A missing file counts as a successful empty read, which lets the first Append create
            // the ledger.
            if (!info.Exists) return true;
            // FileInfo.Length counts bytes while the cap is in chars, so a file just under the
            // limit in bytes can still fail the size check in Parse and read as empty.
            if (info.Length > MaxFileChars) return true;
            string json;
            // Sharing with writers and deleters keeps this read from blocking the
            // temp-then-replace move in Append.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                json = reader.ReadToEnd();
            rows = Parse(json);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch { return true; }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        MaxDepth = 10,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(null, false) }
    };

    private static readonly object WriteGate = new();

    /// <summary>One Boost run, as the ledger remembers it.</summary>
    public sealed class Row
    {
        public DateTime Utc { get; set; }
        /// <summary>When the run began — <see cref="Utc"/> is when it ended. Rows that predate
        /// the field backfill to <see cref="Utc"/> on decode.</summary>
        public DateTime StartUtc { get; set; }
        public BoostMode Mode { get; set; }
        public bool Success { get; set; }
        public string FailureReason { get; set; } = "";
        /// <summary>The module a failed run stopped on, when one was named (else null).
        /// Rows written before the field decode to null.</summary>
        public int? FailedModule { get; set; }
        public List<int> Modules { get; set; } = new();
        public List<int> Undoable { get; set; } = new();
        /// <summary>Whether module 11 was among the applied modules. Rows that predate the
        /// field decode to false.</summary>
        public bool MitigationsApplied { get; set; }
        public string Tier { get; set; } = "";
        /// <summary>
        /// Whether the run was a Pro run. A row that predates the field decodes to false.
        /// Distinct from <see cref="Tier"/>, which stays the bundle label the rows carry.
        /// </summary>
        public bool IsPro { get; set; }
        public string AppVersion { get; set; } = "";
        /// <summary>Which surface wrote this row: <see cref="SurfaceBoost"/> for the Boost
        /// experience (also the decode for pre-Surface rows) or <see cref="SurfaceOptimize"/>
        /// for the Optimize module-install timeline.</summary>
        public string Surface { get; set; } = SurfaceBoost;
        /// <summary>The run-source chips ("autopilot", "voice", "shortcut", …). Empty for a plain
        /// in-app run. A row that predates the field decodes to an empty list.</summary>
        public List<string> Chips { get; set; } = new();
    }

    /// <summary>The read-back of one run against disk and the undo log.</summary>
    public readonly record struct ReadBack(bool Read, int Total, int Still, int RolledBack, int Gone);

    public static void Append(Row row)
    {
        if (!Append(DefaultPath, row)) return;
        // A subscriber that throws must not turn an already persisted row into a failure for the
        // run-finish path.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>
    /// Pure decode — never throws. Per-row tolerant: a row with an unknown
    /// mode or a missing timestamp is dropped without discarding its
    /// siblings. Rows that lack newer fields decode with defaults.
    /// </summary>
    internal static List<Row> Parse(string? json)
    {
        var rows = new List<Row>();
        try
        {
            if (string.IsNullOrWhiteSpace(json)) return rows;
            SecurityHelper.ValidateJsonSize(json, MaxFileChars);
            using var doc = JsonDocument.Parse(json, SecurityHelper.SafeJsonDocOptions);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return rows;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                try
                {
                    // Each element is decoded separately, so one malformed row is skipped by the
                    // inner catch without losing the rest.
                    var row = JsonSerializer.Deserialize<Row>(el.GetRawText(), Options);
                    if (row != null && Normalize(row)) rows.Add(row);
                }
                catch { }
            }
        }
        catch { rows.Clear(); }
        return rows;
    }

    /// <summary>
    /// Backfill decoded fields against null (legacy entries omit the JSON
    /// keys entirely), coerce the clock kind, and drop rows without a known
    /// mode or an end time.
    /// </summary>
    private static bool Normalize(Row row)
    {
        // A row whose mode is outside BoostMode or whose end time is missing cannot be placed on
        // the timeline, so it is dropped.
        if (!Enum.IsDefined(row.Mode) || row.Utc == default) return false;
        row.Utc = AsUtc(row.Utc);
        // A start later than the end is replaced by the end, so StartUtc <= Utc always holds after
        // decode.
        row.StartUtc = row.StartUtc == default || AsUtc(row.StartUtc) > row.Utc
            ? row.Utc // no start (pre-field row) or an impossible one backfills to the end
            : AsUtc(row.StartUtc);
        // A module index outside the real 1–89 band is not a module the run could have died on.
        if (row.FailedModule is { } fm && fm is < 1 or > 89) row.FailedModule = null;
        row.FailureReason ??= "";
        row.Modules ??= new();
        row.Undoable ??= new();
        row.Chips ??= new();
        row.Tier ??= "";
        row.AppVersion ??= "";
        row.Surface ??= SurfaceBoost; // rows written before the Optimize timeline existed
        return true;
    }

    /// <summary>Local time is converted, never relabeled; an unspecified kind is taken as UTC.</summary>
    private static DateTime AsUtc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t,
        DateTimeKind.Local => t.ToUniversalTime(),
        _ => DateTime.SpecifyKind(t, DateTimeKind.Utc),
    };

    /// <summary>
    /// Build a row from a finished run — the Boost experience builds these from
    /// its published plan verdict, and the Optimize module-install history builds
    /// its own with <paramref name="surface"/> = <see cref="SurfaceOptimize"/>.
    /// </summary>
    /// <param name="modules">Module numbers that actually applied.</param>
    /// <param name="undoable">
    /// Subset of <paramref name="modules"/> with a record JSON right now —
    /// read via <see cref="RegistryOptimizer.TryListBackupModules"/>.
    /// </param>
    /// <param name="tier">Bundle label kept for lineage.</param>
    /// <param name="isPro">Whether the run was a Pro run.</param>
    /// <param name="appVersion">e.g. "8.5.49" — lineage, not display.</param>
    /// <param name="chips">Run-source chips the run earned — "autopilot" | "voice" | "shortcut".</param>
    public static Row NewRow(
        BoostMode mode, bool success, string failureReason,
        IEnumerable<int> modules, IEnumerable<int> undoable,
        string tier, bool isPro, IEnumerable<string> chips, string surface, string appVersion,
        DateTime? startUtc = null, int? failedModule = null)
    {
        var mods = modules.ToList();
        var now = DateTime.UtcNow;
        return new Row
        {
            Utc = now,
            // A start after the end would be clamped on decode anyway; without a
            // usable start the run is recorded as starting when it ended.
            StartUtc = startUtc is { } s && s != default && AsUtc(s) <= now ? AsUtc(s) : now,
            FailedModule = success ? null : failedModule,
            Mode = mode,
            Success = success,
            FailureReason = success ? "" : failureReason ?? "",
            Modules = mods,
            Undoable = undoable.Distinct().ToList(),
            MitigationsApplied = mods.Contains(11),
            Tier = tier,
            IsPro = isPro,
            AppVersion = appVersion,
            Chips = chips.ToList(),
            Surface = surface
        };
    }

    /// <summary>
    /// Append one row and persist. Never throws; drops the write rather than
    /// blocking the run-finish path. True when the row was written.
    /// </summary>
    internal static bool Append(string path, Row row)
    {
        try
        {
            // One lock covers read, trim and replace, so two appends in this process cannot both
            // read the same base and lose one row.
            lock (WriteGate)
            {
                // A transient read failure (sharing violation, denied access)
                // is retried a few times…
                List<Row>? latest = null;
                // Up to three reads with 40 ms pauses, so a persistent lock costs at most about 80
                // ms of sleep before the row is dropped.
                for (var i = 0; i < 3 && latest == null; i++)
                {
                    if (TryRead(path, out var got)) latest = got;
                    else Thread.Sleep(40);
                }
                // …but if it persists the row is skipped: overwriting history
                // that could not be read is worse than losing one row. A corrupt
                // or oversized file reads as an empty base and is replaced.
                if (latest == null) return false;
                latest.Add(row);
                // Trims from the front so the oldest rows go: with 50 stored, appending one gives
                // 51 and removes index 0, leaving the newest 50.
                if (latest.Count > Cap)
                    latest.RemoveRange(0, latest.Count - Cap);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing beside the target and then moving it in means a crash mid-write leaves
                // the old ledger intact, not a truncated file.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(latest, Options));
                // Bounded retry on the rename: a transient sharing violation on
                // the target (AV / indexer read between the two calls) must not
                // strand the temp file and drop the row.
                for (var attempt = 0; ; attempt++)
                {
                    try { File.Move(tmp, path, overwrite: true); break; }
                    catch (IOException) when (attempt < 2) { Thread.Sleep(40); }
                    catch (UnauthorizedAccessException) when (attempt < 2) { Thread.Sleep(40); }
                }
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>The module numbers that have an undo record on disk right now. Null when
    /// they can't be listed (degrade to "couldn't check"); never throws.</summary>
    public static HashSet<int>? ListRecords(RegistryOptimizer? opt)
    {
        try { return opt != null && opt.TryListBackupModules(out var got) ? got : null; }
        catch { return null; }
    }

    /// <summary>One run, read back against disk and the undo-record log. An unreadable log
    /// makes removed records count as gone, never as restored. Never throws on the log read.</summary>
    public static ReadBack ReadBackFor(Row row, HashSet<int>? onDisk)
    {
        Dictionary<int, UndoRecordLog.Entry>? log = null;
        try { log = UndoRecordLog.Current.Read(); } catch { }
        return ReadBackOf(row, onDisk, log);
    }

    /// <summary>Pure core of <see cref="ReadBackFor"/>: row × disk × log → tally.
    /// Undoable is re-filtered to 1–89 here too so a hand-edited row can not count outside
    /// the real-module band. A failed row's named module outside 1–2 that is not already
    /// counted joins the denominator, and is counted as still applied when its record is on
    /// disk. Log events only count when they postdate the run's start.</summary>
    internal static ReadBack ReadBackOf(Row row, IReadOnlySet<int>? onDisk, IReadOnlyDictionary<int, UndoRecordLog.Entry>? log)
    {
        // Duplicates are dropped here as well, so a hand-edited row cannot push Total above the
        // number of distinct modules.
        var modules = row.Undoable.Where(m => m is >= 1 and <= 89).Distinct().ToList();
        // Modules 1 and 2 leave no undo record, so a run that stopped on one of them adds nothing
        // to the tally; a module already in Undoable is not counted twice.
        var failedModule = !row.Success && row.FailedModule is { } fm
            && fm is not (>= 1 and <= 2)
            && !modules.Contains(fm)
            ? (int?)fm : null;
        // Without a readable disk listing nothing can be tallied, so the count still includes the
        // failed run's named module but every bucket stays at zero.
        if (onDisk == null) return new ReadBack(false, modules.Count + (failedModule.HasValue ? 1 : 0), 0, 0, 0);
        // The named module only joins the tally when its record is on disk; otherwise it stays out
        // of the denominator, so a missing record for it is never counted as gone.
        if (failedModule is int p && onDisk.Contains(p)) modules.Add(p);
        var since = row.StartUtc == default ? row.Utc : row.StartUtc;
        int still = 0, back = 0, gone = 0;
        foreach (var m in modules)
        {
            if (onDisk.Contains(m)) { still++; continue; }
            UndoRecordLog.Entry? e = null;
            // A log event older than the run's start belongs to an earlier run and must not
            // explain this one's missing record, so it is ignored and the module counts as gone.
            if (log != null && log.TryGetValue(m, out var ev) && ev.Utc >= since) e = ev;
            switch (e?.Event)
            {
                case UndoRecordLog.Event.Restored: back++; break; // Undo Changes verified it applied
                case UndoRecordLog.Event.Cleared: still++;        // the save moved the baseline forward
                    break;
                default: gone++; break;                            // touched outside BRUTAL's audited ways
            }
        }
        return new ReadBack(true, modules.Count, still, back, gone);
    }

    public static string ModeWord(BoostMode m) => m switch
    {
        BoostMode.Aggressive => "Aggressive",
        BoostMode.Extreme => "Extreme",
        _ => "Balanced",
    };

    /// <summary>
    /// A value already marked Local is kept; any other kind is treated as UTC before conversion,
    /// matching AsUtc.
    /// </summary>
    private static DateTime ToLocal(DateTime utc) => utc.Kind == DateTimeKind.Local
        ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

    /// <summary>The detail-popup stamp: one medium date plus 24-hour time ("28 Jan 14:07"),
    /// in the invariant culture.</summary>
    internal static string Stamp(DateTime utc)
    {
        var l = ToLocal(utc);
        return l.ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>The run's state phrase, without the mode word — the machine half
    /// <see cref="Describe"/> strings together: a cut the disk no longer agrees with, why a
    /// stopped run rolled, or null when the shape is intact.</summary>
    internal static string? Status(Row last, ReadBack rb)
    {
        var stopped = !last.Success;
        string Lead(string s) => stopped ? "stopped · " + s : s;
        var total = Math.Max(0, rb.Total);
        // A run with nothing reversible to check has no status line when it succeeded; a stopped
        // one still says so.
        if (total == 0) return stopped ? "stopped" : null;
        if (!rb.Read) return Lead("couldn't check what's still applied");
        // Clamping keeps still + back <= total, so removed can never go negative even from an
        // inconsistent ReadBack. Example: total 4, still 2, back 1 gives 1 removed.
        var still = Math.Clamp(rb.Still, 0, total);
        // The upper bound for back is what remains after still, so the two buckets never overlap.
        var back = Math.Clamp(rb.RolledBack, 0, total - still);
        var removed = total - still - back;
        if (removed > 0)
            return Lead(still == 0 && back == 0
                ? "undo records removed since"
                : $"{removed} of {total} undo records removed since");
        // Checked before the intact case so a fully restored run is never reported as intact.
        if (back == total) return stopped ? "stopped, reversible changes rolled back" : "modules rolled back since";
        if (still == total && !stopped) return null; // intact
        return stopped ? $"stopped · {still} of {total} modules still applied"
                       : $"partly undone ({still} of {total} modules still applied)";
    }

    /// <summary>The no-undo line of the detail popup: only a stopped run that included module
    /// 1 or 2 leaves one-way traces. Null when there is no one-way trace.</summary>
    internal static string? OneWayNote(Row row)
        => !row.Success && row.Modules.Any(m => m is >= 1 and <= 2)
            ? "Ended processes and cleared caches are not reversible."
            : null;

    /// <summary>The one-line summary of the last run: "Last Boost · mode · stamp", then its
    /// state phrase and the session timer suffix when they apply.</summary>
    public static string Describe(Row last, ReadBack rb, bool extremeSessionOn)
    {
        var parts = new List<string> { "Last Boost", ModeWord(last.Mode), Stamp(last.Utc) };
        if (Status(last, rb) is { } status) parts.Add(status);
        if (extremeSessionOn) parts.Add(ExtremeSessionPhrase); // mirrors the strip's suffix exactly
        return string.Join(" · ", parts);
    }

    /// <summary>The timeline title: "LAST RUN 16:21 · BALANCED" for a run today, else with
    /// an upper-cased date ("LAST RUN 28 JAN 14:07 · EXTREME").</summary>
    internal static string RunTitle(BoostMode mode, DateTime utc, DateTime nowLocal)
    {
        var local = ToLocal(utc);
        // The comparison is against the caller's local date, so "today" follows the passed clock
        // rather than DateTime.Now.
        var when = local.Date == nowLocal.Date
            ? local.ToString("HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("d MMM HH:mm", CultureInfo.InvariantCulture).ToUpperInvariant();
        return "LAST RUN " + when + " · " + ModeWord(mode).ToUpperInvariant();
    }

    /// <summary>The phrase with its first letter upper-cased.</summary>
    internal static string Sentence(string phrase)
        => phrase.Length == 0 ? phrase : char.ToUpperInvariant(phrase[0]) + phrase.Substring(1);

    /// <summary>The timeline's detail line: the state phrase as a sentence, else the applied
    /// module count for a finished run, or "Stopped".</summary>
    internal static string TimelineDetail(Row row, string? status)
    {
        if (status != null) return Sentence(status);
        if (!row.Success) return "Stopped";
        return row.Modules.Count == 1 ? "1 module applied" : $"{row.Modules.Count} modules applied";
    }

    /// <summary>The one session-scoped phrase, shared with the strip (which reads the
    /// timer collaborator directly, not this ledger) so the two never drift.</summary>
    public const string ExtremeSessionPhrase = "0.5 ms timer held (this session)";
}
