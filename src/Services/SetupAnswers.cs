using System.IO;
using System.Text;
using System.Text.Json;

namespace TelneVia.Services;

/// <summary>
/// The Boost questions: four answers that each leave out the Boost modules that would harm
/// something the user said they need. Answers only ever REMOVE modules (after tier, licence and
/// laptop filtering); they never add one. Saved as <c>setup_answers.json</c> beside the Boost
/// mode's own settings file, with a schema version, written through a temp file.
/// </summary>
public static class SetupAnswers
{
    /// <summary>What the user answered. <see cref="None"/> leaves every module in.</summary>
    public sealed record Answers
    {
        /// <summary>No answers: the plan is exactly what the tier and licence pick.</summary>
        public static Answers None { get; } = new();

        /// <summary>Virtual machines, WSL or Hyper-V are in use: the hypervisor must stay on.</summary>
        public bool UsesVirtualization { get; init; }
        public bool KeepPointerPrecision { get; init; }
        public bool KeepAnimations { get; init; }
        /// <summary>Streams or shares the screen with Discord: Windows capture must stay on.</summary>
        public bool StreamsWithDiscord { get; init; }
    }

    /// <summary>
    /// What earlier Boost runs left on this PC: the modules whose rollback records are on disk,
    /// so their changes are still in place.
    /// </summary>
    public sealed class EarlierRun
    {
        public EarlierRun(IEnumerable<int> applied) => Applied = applied.ToHashSet();

        public IReadOnlySet<int> Applied { get; }
    }

    /// <summary>How the saved file read. Only Corrupt, NewerSchema and Unreadable are problems.</summary>
    public enum LoadState { Missing, Loaded, Corrupt, NewerSchema, Unreadable }

    /// <summary>
    /// What a save did. ReloadedFromFile writes nothing: the window had shown no saved answers
    /// because the file could not be read, and it reads now.
    /// </summary>
    public enum SaveOutcome { Saved, ReloadedFromFile, SavedOldFileKeptAside, KeptNewerFile, NotSaved }

    // Each answer and the modules it leaves out, with the line the plan shows for it. Module 11
    // switches off VBS/HVCI, the Spectre mitigations and the hypervisor; 7 turns off Enhance
    // pointer precision; 3 sets visual effects for performance; 6 and 9 turn off the game
    // recording and broadcasting policy (AllowGameDVR) that capture relies on.
    private static readonly (Func<Answers, bool> Given, int[] Modules, string What, string Because)[] Rules =
    {
        (a => a.UsesVirtualization, new[] { 11 },
            "Disable Hyper-V, VBS/HVCI and the Spectre mitigations", "you use virtual machines, WSL or Hyper-V"),
        (a => a.KeepPointerPrecision, new[] { 7 },
            "Turn off Enhance pointer precision", "you want to keep Enhance pointer precision"),
        (a => a.KeepAnimations, new[] { 3 },
            "Turn off Windows animations and visual effects", "you want to keep Windows animations"),
        (a => a.StreamsWithDiscord, new[] { 6, 9 },
            "Turn off Windows game recording and broadcasting", "you stream or share your screen with Discord"),
    };

    /// <summary>The modules without the ones these answers leave out, in their order. Null
    /// answers leave every module in.</summary>
    public static List<int> Subtract(List<int> modules, Answers? answers)
    {
        var removed = Rules.Where(r => answers is not null && r.Given(answers))
            .SelectMany(r => r.Modules).ToHashSet();
        return modules.Where(m => !removed.Contains(m)).ToList();
    }

    /// <summary>
    /// One line per answer that leaves out a module of <paramref name="runsNow"/>, the plan
    /// without answers. An answer whose modules would not run anyway says nothing.
    /// </summary>
    public static IEnumerable<(string What, string Because)> SkipsFor(Answers answers, List<int> runsNow)
        => Rules.Where(r => r.Given(answers) && r.Modules.Any(runsNow.Contains))
            .Select(r => (r.What, r.Because));

    /// <summary>
    /// The one line about earlier runs: what an earlier Boost already did that these answers
    /// now leave out. Answers stop Boost doing it again but do not undo it. Null when nothing
    /// carried over or the earlier runs are not known.
    /// </summary>
    public static string? EarlierRunNote(Answers answers, EarlierRun? earlier)
    {
        if (earlier is null) return null;
        var carried = Rules.Where(r => r.Given(answers) && r.Modules.Any(earlier.Applied.Contains)).ToList();
        if (carried.Count == 0) return null;
        var modules = carried.SelectMany(r => r.Modules).Where(earlier.Applied.Contains).Distinct().OrderBy(m => m);
        return $"An earlier Boost already did this: {string.Join("; ", carried.Select(r => r.What))}. " +
               "Your answers stop Boost doing it again but don't undo it; Undo for " +
               $"{string.Join(" and ", modules.Select(m => $"module {m}"))} in History puts it back.";
    }

    /// <summary>
    /// The confirmation's paragraph on the answers, given the plan before they are subtracted.
    /// Empty when the answers change nothing and nothing carried over.
    /// </summary>
    public static string DescribeForConfirmation(Answers answers, List<int> modules, EarlierRun? earlier)
    {
        var skips = SkipsFor(answers, modules).ToList();
        var note = EarlierRunNote(answers, earlier);
        if (skips.Count == 0 && note is null) return "";
        var sb = new StringBuilder();
        if (skips.Count > 0)
        {
            sb.Append("YOUR BOOST PREFERENCES: Boost won't do these:\n");
            foreach (var (what, because) in skips) sb.Append($"•  {what} — because {because}.\n");
        }
        if (note is not null) sb.Append(note).Append('\n');
        sb.Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// The modules with a rollback record on disk. Null when they can't be listed, so nothing is
    /// said about earlier runs rather than something wrong.
    /// </summary>
    public static EarlierRun? ReadEarlierRun(RegistryOptimizer opt)
        => opt.TryListBackupModules(out var modules) ? new EarlierRun(modules) : null;

    /// <summary>Why the saved answers could not be read, in one sentence; null when they could
    /// (or there are none).</summary>
    public static string? ReadProblem(LoadState state) => state switch
    {
        LoadState.Corrupt => "The file setup_answers.json is damaged.",
        LoadState.NewerSchema => "They were saved by a newer version of the app.",
        LoadState.Unreadable => "The file setup_answers.json couldn't be opened.",
        _ => null,
    };

    /// <summary>The process-wide answers.</summary>
    public static Store Current { get; } = new(Path.Combine(
        Path.GetDirectoryName(BoostPreference.DefaultPath)!, "setup_answers.json"));

    /// <summary>
    /// The saved answers and how they read. Answers that could not be saved still hold for the
    /// session.
    /// </summary>
    public sealed class Store
    {
        internal const int Schema = 1;
        /// <summary>The payload is one small object; the cap only bounds a hostile file.</summary>
        internal const int MaxFileChars = 4096;

        private readonly string _path;
        private readonly object _gate = new();
        private bool _read;
        private Answers _snapshot = Answers.None;
        private LoadState _state;
        // Set when answers were given this session but not written, so a re-read that finds no
        // usable file keeps them.
        private bool _heldOnly;

        internal Store(string path) => _path = path;

        /// <summary>The answers Boost uses now.</summary>
        public Answers Snapshot { get { lock (_gate) { EnsureRead(); return _snapshot; } } }

        /// <summary>How the file read last.</summary>
        public LoadState State { get { lock (_gate) { EnsureRead(); return _state; } } }

        /// <summary>
        /// Reads the file again, so a file repaired or replaced since the last read is what the
        /// window starts from. Answers held only in memory survive a file that still can't be used.
        /// </summary>
        public void ReReadForWindow()
        {
            lock (_gate)
            {
                var (state, answers) = Read(_path);
                _read = true;
                _state = state;
                if (state == LoadState.Loaded) { _snapshot = answers; _heldOnly = false; }
                else if (!_heldOnly) _snapshot = Answers.None;
            }
        }

        /// <summary>
        /// Saves the answers. The file is read again first: when the window showed no saved
        /// answers because of a read problem and the file reads now, those answers are loaded
        /// instead and nothing is written. A newer schema is never overwritten, and a damaged
        /// file is kept aside as <c>.bad</c>. Whatever happens, <paramref name="answers"/> then
        /// hold for this session.
        /// </summary>
        public SaveOutcome Save(Answers answers)
        {
            lock (_gate)
            {
                EnsureRead();
                var shown = _state;
                var (now, onDisk) = Read(_path);
                if (now == LoadState.Loaded && shown is LoadState.Corrupt or LoadState.NewerSchema or LoadState.Unreadable)
                {
                    _state = now; _snapshot = onDisk; _heldOnly = false;
                    return SaveOutcome.ReloadedFromFile;
                }

                _snapshot = answers;
                _state = now;
                _heldOnly = true;
                if (now == LoadState.NewerSchema) return SaveOutcome.KeptNewerFile;
                // What stands there can't be told, so it is not overwritten.
                if (now == LoadState.Unreadable) return SaveOutcome.NotSaved;

                var outcome = Write(answers, keepAside: now == LoadState.Corrupt);
                if (outcome != SaveOutcome.NotSaved) { _state = LoadState.Loaded; _heldOnly = false; }
                return outcome;
            }
        }

        private void EnsureRead()
        {
            if (_read) return;
            (_state, _snapshot) = Read(_path);
            _read = true;
        }

        /// <summary>Reads and parses the file; never throws.</summary>
        internal static (LoadState State, Answers Answers) Read(string path)
        {
            string json;
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return (LoadState.Missing, Answers.None);
                // Length is in bytes against a character cap, at least as strict for any encoding.
                if (info.Length > MaxFileChars) return (LoadState.Corrupt, Answers.None);
                json = File.ReadAllText(path);
            }
            catch { return (LoadState.Unreadable, Answers.None); }
            return Parse(json);
        }

        /// <summary>One payload. Every answer must be present as a boolean; anything else is
        /// Corrupt rather than guessed at.</summary>
        internal static (LoadState State, Answers Answers) Parse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json, SecurityHelper.SafeJsonDocOptions);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("schema", out var v) || !v.TryGetInt32(out var schema))
                    return (LoadState.Corrupt, Answers.None);
                if (schema > Schema) return (LoadState.NewerSchema, Answers.None);
                if (schema != Schema) return (LoadState.Corrupt, Answers.None);

                bool? Flag(string name) => root.TryGetProperty(name, out var p)
                    && p.ValueKind is JsonValueKind.True or JsonValueKind.False ? p.GetBoolean() : null;
                if (Flag("usesVirtualization") is not bool virt || Flag("keepPointerPrecision") is not bool pointer
                    || Flag("keepAnimations") is not bool anim || Flag("streamsWithDiscord") is not bool discord)
                    return (LoadState.Corrupt, Answers.None);
                return (LoadState.Loaded, new Answers
                {
                    UsesVirtualization = virt, KeepPointerPrecision = pointer,
                    KeepAnimations = anim, StreamsWithDiscord = discord,
                });
            }
            catch { return (LoadState.Corrupt, Answers.None); }
        }

        /// <summary>
        /// Writes through a temp file moved over the real one; a damaged file is first renamed
        /// aside to <c>.bad</c>. Suppressed outright while recovery mode is on.
        /// </summary>
        private SaveOutcome Write(Answers a, bool keepAside)
        {
            if (RecoveryMode.Suppressed(RecoveryWriter.BoostAnswersSave)) return SaveOutcome.NotSaved;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(new
                {
                    schema = Schema,
                    usesVirtualization = a.UsesVirtualization,
                    keepPointerPrecision = a.KeepPointerPrecision,
                    keepAnimations = a.KeepAnimations,
                    streamsWithDiscord = a.StreamsWithDiscord,
                }));
                if (keepAside) File.Move(_path, _path + ".bad", overwrite: true);
                File.Move(tmp, _path, overwrite: true);
                return keepAside ? SaveOutcome.SavedOldFileKeptAside : SaveOutcome.Saved;
            }
            catch { return SaveOutcome.NotSaved; }
        }
    }
}
