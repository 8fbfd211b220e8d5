using System.IO;
using System.Text.Json;

namespace TelneVia.Services
{
    /// <summary>
    /// The Boost level the user chose, persisted so the next session inherits it,
    /// in a small settings file under <c>%LOCALAPPDATA%\BRUTAL\</c>.
    ///
    /// ── Failure ─────────────────────────────────────────────────────────────
    /// Unreadable, oversized, malformed, or an unrecognised name loads as
    /// <see cref="BoostMode.Balanced"/>. A write that cannot be made is
    /// swallowed: the preference then simply does not survive, which is the
    /// worst this module can do.
    /// </summary>
    public sealed class BoostPreference
    {
        /// <summary>
        /// File cap. The payload is one small object; the bound exists solely to
        /// stop every launch parsing an unbounded file.
        /// </summary>
        internal const int MaxFileChars = 4096;

        private readonly string _path;
        private readonly object _gate = new();
        /// <summary>
        /// Null until the first Mode or Set; after that the file is never read again.
        /// </summary>
        private BoostMode? _mode;

        internal BoostPreference(string path) => _path = path;

        internal static string DefaultPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRUTAL", "boost_settings.json");

        /// <summary>The process-wide preference store.</summary>
        public static BoostPreference Current { get; } = new(DefaultPath);

        /// <summary>
        /// Raised once per <i>accepted</i> state change, ON THE CALLER'S THREAD, outside the lock. A
        /// subscriber may re-enter <see cref="Mode"/> or <see cref="Set"/> without deadlocking, and a
        /// subscriber that throws does not undo the change.
        /// </summary>
        public event Action<BoostMode>? Changed;

        /// <summary>The user's persisted choice. Read once, then cached under the preference's lock;
        /// the file is not watched.</summary>
        public BoostMode Mode
        {
            get
            {
                lock (_gate)
                    return _mode ??= Load(_path);
            }
        }

        /// <summary>
        /// Persist a choice.
        /// <b>Returns whether anything TRANSITIONED</b>: an undefined value or a repeated select
        /// of the current mode changes nothing and writes nothing. The store and the settings
        /// write happen under the lock; <see cref="Changed"/> is raised after it is released.
        /// </summary>
        public bool Set(BoostMode mode)
        {
            // Rejects values cast from undefined integers before any lock or write.
            if (!Enum.IsDefined(mode))
                return false;
            lock (_gate)
            {
                var value = _mode ??= Load(_path);
                // A repeat select returns early with no write and no Changed event.
                if (value == mode)
                    return false;
                _mode = mode;
                // The cache is updated whether or not Save succeeds, so an unsaved choice still
                // holds for this session.
                Save(_path, mode);
            }
            try
            {
                // Raised outside the lock so a subscriber can call Mode or Set again without
                // deadlocking.
                Changed?.Invoke(mode);
            }
            catch
            {
            }
            return true;
        }

        // ── Focused seams (kept internal; exceptions never escape) ───────────

        /// <summary>Parse the settings file; any failure leaves Balanced.</summary>
        internal static BoostMode Load(string path)
        {
            try
            {
                var info = new FileInfo(path);
                // Length is in bytes while the cap is named in chars; for ASCII content the two
                // are the same.
                if (!info.Exists || info.Length > MaxFileChars)
                    return BoostMode.Balanced;
                return Parse(File.ReadAllText(path));
            }
            catch
            {
                return BoostMode.Balanced;
            }
        }

        /// <summary>Interpret one payload. Only a recognised <see cref="BoostMode"/> name
        /// qualifies; anything else is Balanced.</summary>
        internal static BoostMode Parse(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json))
                    return BoostMode.Balanced;
                SecurityHelper.ValidateJsonSize(json, MaxFileChars);
                using var doc = JsonDocument.Parse(json, SecurityHelper.SafeJsonDocOptions);

                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    return BoostMode.Balanced;
                if (!doc.RootElement.TryGetProperty("mode", out var value)
                    || value.ValueKind != JsonValueKind.String)
                    return BoostMode.Balanced;

                var name = value.GetString();
                // Names match regardless of case; a numeric string like "2" never qualifies
                // because only names are compared.
                foreach (var candidate in Enum.GetValues<BoostMode>())
                    if (string.Equals(candidate.ToString(), name, StringComparison.OrdinalIgnoreCase))
                        return candidate;
                return BoostMode.Balanced;
            }
            catch
            {
                return BoostMode.Balanced;
            }
        }

        /// <summary>Write the payload via a temp file that then replaces the settings file.
        /// <c>true</c> on success. Suppressed outright while recovery mode is on.</summary>
        internal static bool Save(string path, BoostMode mode)
        {
            if (RecoveryMode.Suppressed(RecoveryWriter.BoostModeSave))
                return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing to a temp file and moving it over keeps a partly written file from ever
                // standing at the settings path.
                var tmp = path + ".tmp";
                // The payload is the enum name, not its number, matching what Parse accepts.
                File.WriteAllText(tmp, JsonSerializer.Serialize(new { settingsVersion = 1, mode = mode.ToString() }));
                File.Move(tmp, path, overwrite: true);
                return true;
            }
            catch
            {
                // Swallow: the preference fails back to Balanced and the worst
                // case is that it does not survive the restart. Nothing else to
                // do from here.
                return false;
            }
        }
    }
}
