/*
 * Loads two embedded JSON catalogues of game profiles, one for PC and one for mobile, and checks
 * every row against field, format and cross-row rules before keeping it. Each public catalogue
 * property reads a thread-safe Lazy. That Lazy reads the resource bytes, has OpenFile vet the top
 * level, then walks the profiles array through ParsePc or ParseMobile and the shared checkers. A
 * row that breaks a rule throws the private Reject exception, and the load loop records the reason
 * under the row's label and moves on. The uniqueness sets live only inside one load call; apart
 * from the id, they are filled only after a row passes every check. Prewarm can start both loads
 * early on a background thread.
 */
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// The game catalogue's data rows, read from two JSON files embedded in the executable.
///
/// Each row is held to strict rules, because its values decide which processes are treated as a game.
/// A row that fails its rules is left out and the reason recorded, so the other rows still load.
/// </summary>
public static class GameProfileData
{
    /// <summary>The two resources, one per catalogue.</summary>
    internal const string PcResource = "TelneVia.GameProfiles.pc-profiles.json";
    internal const string MobileResource = "TelneVia.GameProfiles.mobile-profiles.json";

    /// <summary>A file with any other schema is refused outright.</summary>
    internal const int Schema = 1;

    /// <summary>
    /// The citation prefix of a profile carried over from the old hardcoded arrays (<see cref="LegacyPcIds"/>,
    /// <see cref="LegacyMobileIds"/>), which predate the data file.
    /// </summary>
    internal const string LegacySourcePrefix = "legacy-seed:";

    /// <summary>
    /// A bare process name shorter than this matches far too much to be listed on its own.
    /// Short names are still listable when the row sets requireInstallPath.
    /// </summary>
    internal const int ShortNameNeedsInstallPath = 5;

    /// <summary>An entry may hold at most this many names of each kind.</summary>
    internal const int MaxNamesPerList = 16;

    /// <summary>Ports, in total across TCP and UDP.</summary>
    internal const int MaxPortsPerEntry = 64;

    /// <summary>The PC catalogue, in order. Empty if its embedded file is missing or rejected whole.</summary>
    public static PcGameProfile[] Pc => _pc.Value.Profiles;
    /// <summary>The mobile catalogue, retired rows included (<see cref="MobileOffered"/> has the rows an apply may act on).</summary>
    public static GameProfile[] Mobile => _mobile.Value.Profiles;
    /// <summary>The mobile rows that are not retired.</summary>
    public static GameProfile[] MobileOffered => _mobileOffered.Value;
    /// <summary>The retired mobile rows.</summary>
    public static GameProfile[] MobileRetired => _mobileRetired.Value;
    /// <summary>Why each row the PC file held back was rejected, in file order (<see cref="MobileRejects"/> is the same for mobile).</summary>
    public static IReadOnlyList<string> PcRejects => _pc.Value.Rejects;
    /// <summary>
    /// Each reject reads as the row's label and its reason, for example "mobile-profiles.json entry
    /// 4 ('abc'): packageNames is empty". A refused file gives one line with the file name and no
    /// entry number.
    /// </summary>
    public static IReadOnlyList<string> MobileRejects => _mobile.Value.Rejects;

    /// <summary>
    /// Reads and validates both catalogues on a background thread, so a first reader does not wait
    /// out the parse.
    /// </summary>
    public static void Prewarm()
    {
        // Task.Run is wrapped as well, so a failure to schedule the work never reaches the caller.
        try
        {
            Task.Run(() =>
            {
                // Each catalogue is forced in its own try, so a throw from one load does not stop
                // the other. ExecutionAndPublication makes a reader that arrives mid-load wait for
                // this run instead of parsing again.
                try { _ = _pc.Value; } catch { }
                try { _ = _mobile.Value; } catch { }
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// The factory runs once, and every later read of Pc and PcRejects shares the same Loaded
    /// result. LoadPc catches its own failures and returns an empty array with the reason instead
    /// of throwing.
    /// </summary>
    private static readonly Lazy<Loaded<PcGameProfile>> _pc =
        new(() => LoadPc(ReadResource(PcResource)), LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<Loaded<GameProfile>> _mobile =
        new(() => LoadMobile(ReadResource(MobileResource)), LazyThreadSafetyMode.ExecutionAndPublication);

    // Filtered once, on first access.
    private static readonly Lazy<GameProfile[]> _mobileOffered = new(
        () => Mobile.Where(p => !p.Retired).ToArray(), LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<GameProfile[]> _mobileRetired = new(
        () => Mobile.Where(p => p.Retired).ToArray(), LazyThreadSafetyMode.ExecutionAndPublication);

    // The ids of the profiles that predate the data files.
    internal static readonly IReadOnlySet<string> LegacyPcIds = new HashSet<string>(new[]
    {
        "valorant","fortnite","cod","apex","cs2","lol","dota2","ow2","gtav","minecraft","rocketleague","r6siege","pubgpc",
        "roblox","destiny2","tarkov","dbd","genshinpc","helldivers2","haloinfinite","mhworld","naraka","poe","thefinals",
        "warframe","arcraiders","marvelrivals","bf6","deltaforce","re9","deadlock","firstdescendant","throneliberty",
        "oncehuman","palworld","seaofthieves","warthunder","worldoftanks","eafc26","grayzonewarfare","squad","hellletloose",
        "smite2","enlisted",
    }, StringComparer.Ordinal);
    /// <summary>
    /// Membership in either legacy set does two things only. It exempts a row's names from the
    /// five-character short-name rule in CheckProcessName, and it lets the row cite a legacy-seed
    /// note in sources.
    /// </summary>
    internal static readonly IReadOnlySet<string> LegacyMobileIds = new HashSet<string>(new[]
    {
        "pubg","codm","freefire","genshin","mlbb","clashroyale","asphalt9","aov",
    }, StringComparer.Ordinal);

    /// <summary>
    /// Lowercase ASCII letters and digits only, 2 to 32 long: "cs2" passes, while "CS2" and "c" do
    /// not.
    /// </summary>
    private static readonly Regex IdRx = new(@"^[a-z0-9]{2,32}$", RegexOptions.CultureInvariant);
    // A process image name: letters, digits, space, '.', '_' and '-', no space at either end;
    // no path, drive, wildcard or quote.
    private static readonly Regex ProcessRx = new(@"^[A-Za-z0-9_\-](?:[A-Za-z0-9 ._\-]*[A-Za-z0-9_\-])?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// One to five digits without a leading zero, optionally followed by a dash and a second such
    /// number. The 65535 ceiling and the low-before-high order are checked in Ports, because this
    /// pattern alone lets "99999" through.
    /// </summary>
    private static readonly Regex PortRx = new(@"^([1-9][0-9]{0,4})(?:-([1-9][0-9]{0,4}))?$", RegexOptions.CultureInvariant);
    private static readonly Regex RiotKeyRx = new(@"^[a-z0-9_]{2,40}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// At least two dot-separated segments, each starting with a letter: "com.example.game" passes,
    /// while "game" and "com.1game" do not.
    /// </summary>
    private static readonly Regex PackageRx = new(@"^[A-Za-z][A-Za-z0-9_]*(?:\.[A-Za-z][A-Za-z0-9_]*)+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Each side is three or four digits without a leading zero, so "1280x720" passes and "720x80"
    /// or "1280X720" fail.
    /// </summary>
    private static readonly Regex ResolutionRx = new(@"^[1-9][0-9]{2,3}x[1-9][0-9]{2,3}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Up to 40 characters that begin and end with a letter or digit, with spaces, dots and dashes
    /// allowed only inside.
    /// </summary>
    private static readonly Regex AcNameRx = new(@"^[A-Za-z0-9](?:[A-Za-z0-9 .\-]{0,38}[A-Za-z0-9])?$", RegexOptions.CultureInvariant);

    // The mobile file writes an emulator's own config. Every value that reaches a file name or a
    // key=value line is matched against a small class.
    private static readonly Regex ConfigFileRx = new(@"^[A-Za-z0-9_.\-]{1,64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The brackets are part of the match, so a GameLoop entry carries "[Section]" and not the bare
    /// section name.
    /// </summary>
    private static readonly Regex IniSectionRx = new(@"^\[[A-Za-z0-9_]{1,40}\]$", RegexOptions.CultureInvariant);
    private static readonly Regex ConfigKeyRx = new(@"^[A-Za-z0-9_.]{1,80}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Same as ConfigKeyRx but also allows '*'; CheckConfigEntry uses it only for BlueStacks keys.
    /// </summary>
    private static readonly Regex ConfigKeyWildRx = new(@"^[A-Za-z0-9_.*]{1,80}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Either of the two literal placeholders or a short plain token. '=', spaces, slashes, quotes
    /// and line breaks never pass, so a value cannot carry a second key or line.
    /// </summary>
    private static readonly Regex ConfigValueRx = new(@"^(?:\{FPS\}|\{RENDER\}|[A-Za-z0-9_.\-]{1,40})$", RegexOptions.CultureInvariant);

    // A name like this matches far too much other software. Refused unless the row matches by its
    // install path; judged on the name and on its Unreal project name.
    internal static readonly IReadOnlySet<string> GenericProcessNames = new HashSet<string>(new[]
    {
        "game", "games", "client", "gameclient", "bin", "app", "main", "server", "start", "play", "player",
        "win32", "win64", "x64", "x86", "shipping", "launch", "ue4game", "ue5game", "unrealgame",
        "java", "javaw", "python", "pythonw", "node", "electron",
    }, StringComparer.OrdinalIgnoreCase);

    // Launchers, updaters, Windows processes and emulators: never a game.
    internal static readonly IReadOnlySet<string> NeverAGameNames = new HashSet<string>(new[]
    {
        "launcher", "setup", "update", "updater", "bootstrap", "bootstrapper", "crashreporter", "crashhandler",
        "unitycrashhandler32", "unitycrashhandler64", "unrealeditor", "ue4editor", "steam", "steamwebhelper",
        "epicgameslauncher", "battle.net", "explorer", "dwm", "svchost", "conhost", "cmd", "powershell", "rundll32",
        "dllhost", "runtimebroker", "discord", "chrome", "msedge", "firefox", "AndroidEmulatorEn", "AndroidEmulator",
        "aow_exe", "HD-Player", "dnplayer", "Nox", "MEmu", "MuMuPlayer",
    }, StringComparer.OrdinalIgnoreCase);

    // Words an emulator's own window title can carry, so never a game's window keyword.
    internal static readonly IReadOnlySet<string> GenericWindowWords = new HashSet<string>(new[]
    {
        "game", "games", "mobile", "play", "player", "android", "emulator", "gameloop", "bluestacks", "ldplayer",
        "noxplayer", "memu", "mumu", "launcher", "online", "legends", "battle", "world", "online game",
    }, StringComparer.OrdinalIgnoreCase);

    // The emulators whose config an apply may write.
    internal static readonly IReadOnlySet<string> ConfigEmulators = new HashSet<string>(new[]
    {
        "GameLoop", "BlueStacks", "LDPlayer",
    }, StringComparer.Ordinal);
    /// <summary>
    /// Matched by ordinal, so "opengl+" is refused; the plus signs are part of the names.
    /// </summary>
    internal static readonly IReadOnlySet<string> Renderers = new HashSet<string>(new[]
    {
        "OpenGL+", "DirectX+", "Vulkan",
    }, StringComparer.Ordinal);

    /// <summary>
    /// The only names a PC row may carry. OnlyFields refuses any other, so a misspelt field fails
    /// the row instead of being ignored.
    /// </summary>
    private static readonly string[] PcFields = { "id", "name", "altNames", "icon", "launcher", "riotKey", "steamAppId", "processNames", "bootstrapNameReasons", "requireInstallPath", "excludePaths", "tcpPorts", "udpPorts", "antiCheat", "antiCheatName", "genre", "sources", "notes" };
    /// <summary>
    /// The keys a PC row's sources object may cite; PcRequiredSources names the two that every row
    /// must have.
    /// </summary>
    private static readonly string[] PcSourceKeys = { "antiCheat", "processNames", "ports", "steamAppId", "genre", "launcher", "altNames", "riotKey", "name" };
    private static readonly string[] PcRequiredSources = { "antiCheat", "processNames" };
    private static readonly string[] MobileFields = { "id", "name", "icon", "retired", "retiredReason", "packageNames", "processPatterns", "windowKeywords", "tiers", "inGame", "tcpPorts", "udpPorts", "emulatorConfigs", "sources", "notes" };
    private static readonly string[] MobileSourceKeys = { "name", "retired", "packageNames", "processPatterns", "windowKeywords", "ports", "settings", "emulatorConfigs" };
    private static readonly string[] MobileRequiredSources = { "packageNames", "processPatterns" };
    /// <summary>
    /// Both tiers and inGame must hold exactly these four keys, because OnlyFields is called with
    /// requireAll on each.
    /// </summary>
    private static readonly string[] TierKeys = { "low", "mid", "high", "ultra" };
    /// <summary>
    /// Every tier object needs all six of these, and Settings turns them into one EmulatorSettings.
    /// </summary>
    private static readonly string[] SettingsFields = { "resolution", "cpuCores", "ramMB", "dpi", "targetFps", "renderer" };
    /// <summary>
    /// OpenFile refuses a file whose top-level object carries any other field.
    /// </summary>
    private static readonly string[] TopFields = { "schema", "about", "profiles" };
    // The reasons map of a row that sets none.
    private static readonly IReadOnlyDictionary<string, string> NoBootstrapReasons = new Dictionary<string, string>();
    // A citation's checked date, yyyy-mm-dd.
    private static readonly Regex CheckedRx = new(@"^20[0-9]{2}-[01][0-9]-[0-3][0-9]$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Thrown for a broken rule. The load loops report its message as written, while any other
    /// exception is reported only by its type name as unreadable.
    /// </summary>
    private sealed class Reject : Exception
    {
        public Reject(string why) : base(why) { }
    }

    /// <summary>
    /// Profiles holds only the kept rows, in file order. Rejects holds one line per refused row, or
    /// one line for a refused file.
    /// </summary>
    internal sealed record Loaded<T>(T[] Profiles, IReadOnlyList<string> Rejects);

    /// <summary>The embedded file's bytes, null if it is missing or unreadable.</summary>
    internal static byte[]? ReadResource(string name)
    {
        try
        {
            // An unknown resource name gives a null stream, which reaches OpenFile as "missing
            // from the build". Any read failure is also turned into null by the catch.
            using var stream = typeof(GameProfileData).Assembly.GetManifestResourceStream(name);
            if (stream is null) return null;
            using var buffer = new MemoryStream();
            // The whole stream is copied so the JSON parser can work on one contiguous byte array.
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
        catch { return null; }
    }

    /// <summary>
    /// Parses every PC row in order and checks each against the rows kept before it. When two rows
    /// clash, the first one wins and the later one is rejected.
    /// </summary>
    internal static Loaded<PcGameProfile> LoadPc(byte[]? utf8)
    {
        var rejects = new List<string>();
        var kept = new List<PcGameProfile>();
        try
        {
            // On a file-level failure OpenFile has already recorded why, so the result is an empty
            // catalogue carrying that single reason.
            var document = OpenFile(utf8, "pc-profiles.json", rejects);
            if (document is null) return new Loaded<PcGameProfile>(Array.Empty<PcGameProfile>(), rejects);

            // Every constraint that involves more than one entry is checked here.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // Names and alternate names share one case-insensitive set, so a row's alternate name
            // may not equal another row's main name either.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only positive ids enter this set, because 0 means the row has no Steam id.
            var steamIds = new HashSet<int>();
            // Holds only the process names of rows matched by name alone. Rows with
            // requireInstallPath neither join this set nor are checked against it, so two such
            // rows may list the same name.
            var processNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var riotKeys = new HashSet<string>(StringComparer.Ordinal);
            int n = 0;
            using (document)
            {
                // GetProperty and EnumerateArray are safe here, because OpenFile has already
                // required profiles to exist and be an array.
                foreach (var e in document.RootElement.GetProperty("profiles").EnumerateArray())
                {
                    // n counts every element, kept or not, so a label's entry number is the
                    // element's 1-based position in the file.
                    n++;
                    string label = $"pc-profiles.json entry {n}";
                    try
                    {
                        // label is passed by reference so ParsePc can append the id as soon as it
                        // reads it. A reject thrown later then names the row, as in
                        // "pc-profiles.json entry 7 ('apex'): ...".
                        var p = ParsePc(e, ref label);
                        // Add both tests and records the id, so the id is taken from here on even
                        // if a check below rejects this row.
                        if (!ids.Add(p.Id)) throw new Reject($"duplicate id '{p.Id}'");
                        // Every check runs before any set is updated below, so apart from its id a
                        // rejected row leaves nothing behind that could block later rows.
                        foreach (var name in new[] { p.Name }.Concat(p.AltNames))
                            if (names.Contains(name)) throw new Reject($"name '{name}' is already another profile's name or alternate name");
                        if (p.SteamAppId > 0 && steamIds.Contains(p.SteamAppId)) throw new Reject($"duplicate steamAppId {p.SteamAppId}");
                        if (!p.RequireInstallPath)
                            foreach (var pn in p.ProcessNames)
                                if (processNames.Contains(pn)) throw new Reject($"process name '{pn}' is already matched by name alone for another profile (set requireInstallPath on one of them)");
                        if (p.RiotKey is not null && riotKeys.Contains(p.RiotKey)) throw new Reject($"duplicate riotKey '{p.RiotKey}'");

                        foreach (var name in new[] { p.Name }.Concat(p.AltNames)) names.Add(name);
                        if (p.SteamAppId > 0) steamIds.Add(p.SteamAppId);
                        if (!p.RequireInstallPath) foreach (var pn in p.ProcessNames) processNames.Add(pn);
                        if (p.RiotKey is not null) riotKeys.Add(p.RiotKey);
                        kept.Add(p);
                    }
                    catch (Reject r) { rejects.Add(label + ": " + r.Message); }
                    catch (Exception ex) { rejects.Add(label + ": unreadable (" + ex.GetType().Name + ")"); }
                }
            }
        }
        catch (Exception ex) { rejects.Add("pc-profiles.json: unreadable (" + ex.GetType().Name + ")"); }
        return new Loaded<PcGameProfile>(kept.ToArray(), rejects);
    }

    /// <summary>
    /// Builds one PcGameProfile from a row, or throws Reject at the first broken rule. Checks run
    /// in the written order, so a row with several faults reports only the first.
    /// </summary>
    private static PcGameProfile ParsePc(JsonElement e, ref string label)
    {
        if (e.ValueKind != JsonValueKind.Object) throw new Reject("not an object");
        // id is read before OnlyFields, so even an unknown-field reject carries the id in its
        // label.
        string id = RequiredString(e, "id");
        label += $" ('{id}')";
        OnlyFields(e, PcFields);
        if (!IdRx.IsMatch(id)) throw new Reject($"id '{id}' must be 2-32 lowercase letters or digits");

        // name is 1-80 characters of display text. The ! is sound because a required DisplayString
        // throws rather than returning null.
        string name = DisplayString(e, "name", 1, 80, required: true)!;
        var altNames = StringArray(e, "altNames", required: false);
        CheckCount(altNames.Length, MaxNamesPerList, "altNames");
        foreach (var alt in altNames)
        {
            // Each alternate name needs at least 4 characters, stricter than the main name's
            // minimum of 1.
            CheckDisplay(alt, "altNames", 4, 80);
            if (string.Equals(alt, name, StringComparison.OrdinalIgnoreCase))
                throw new Reject($"alternate name '{alt}' is the profile's own name");
        }
        // Compared case-insensitively, so "Apex" and "APEX" count as a duplicate.
        if (altNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != altNames.Length)
            throw new Reject("altNames has a duplicate");
        // icon is capped at 16 characters through MaxNamesPerList and may hold format characters.
        // A joiner inside a combined symbol falls in that Unicode category and would otherwise be
        // refused.
        string icon = DisplayString(e, "icon", 1, MaxNamesPerList, required: true, allowFormatChars: true)!;

        // launcher must name a GameLauncher member exactly, and a riotKey is refused on any
        // launcher but Riot.
        var launcher = EnumValue<GameLauncher>(e, "launcher");
        string? riotKey = OptionalString(e, "riotKey");
        if (riotKey is not null)
        {
            if (launcher != GameLauncher.Riot) throw new Reject("riotKey is only for a Riot profile");
            if (!RiotKeyRx.IsMatch(riotKey)) throw new Reject($"riotKey '{riotKey}' must be 2-40 lowercase letters, digits or underscores");
        }
        int steamAppId = 0;
        if (e.TryGetProperty("steamAppId", out var sa))
        {
            // TryGetInt32 fails for fractions and for numbers past int range. So 730.5 and
            // 3000000000 are refused, along with 0 and negatives.
            if (sa.ValueKind != JsonValueKind.Number || !sa.TryGetInt32(out steamAppId) || steamAppId <= 0)
                throw new Reject("steamAppId must be a positive whole number (omit it for a game not on Steam)");
        }
        if (launcher == GameLauncher.Steam && steamAppId == 0)
            throw new Reject("a Steam profile needs its steamAppId (that is how the scanner finds it)");

        bool requireInstallPath = false;
        if (e.TryGetProperty("requireInstallPath", out var ri))
        {
            // Only JSON true or false pass; the string "true" or the number 1 is refused.
            if (ri.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw new Reject("requireInstallPath must be true or false");
            requireInstallPath = ri.GetBoolean();
        }

        var processNames = StringArray(e, "processNames", required: true);
        // An empty list is refused here, while a missing list has already been refused by
        // StringArray.
        if (processNames.Length == 0) throw new Reject("processNames is empty");
        CheckCount(processNames.Length, MaxNamesPerList, "processNames");
        // Read before the loop below, because CheckProcessName consults this map for names shaped
        // like an anti-cheat launcher.
        var bootstrapNameReasons = BootstrapNameReasons(e, processNames);
        // A legacy id relaxes only the short-name rule inside CheckProcessName.
        foreach (var n in processNames) CheckProcessName(n, "processNames", requireInstallPath, LegacyPcIds.Contains(id), bootstrapNameReasons);
        var excludePaths = StringArray(e, "excludePaths", required: false);
        if (excludePaths.Length != 0 && !requireInstallPath)
            throw new Reject("excludePaths needs requireInstallPath (an exclusion is judged on the image path)");
        foreach (var x in excludePaths)
        {
            CheckDisplay(x, "excludePaths", 3, 100);
            // A fragment must hold a '\' or '/', so a bare folder name is refused.
            if (x.IndexOfAny(new[] { '\\', '/' }) < 0) throw new Reject($"excludePaths: '{x}' must be a folder fragment such as \\\\MSCW\\\\");
            // Wildcards, quotes, redirection characters, colons and ".." are refused, so a
            // fragment cannot name a drive or step up a folder.
            if (x.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|', ':' }) >= 0 || x.Contains("..")) throw new Reject($"excludePaths: '{x}' must be a plain folder fragment");
        }
        // Checked only after each name has passed CheckProcessName, so a duplicate that also
        // breaks a name rule is reported for that rule instead.
        if (processNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != processNames.Length)
            throw new Reject("processNames has a duplicate");
        var tcp = Ports(e, "tcpPorts"); var udp = Ports(e, "udpPorts");
        // The 64-entry limit counts both lists together, and a range counts as one entry. For
        // example, 40 TCP and 30 UDP entries make 70 and fail.
        CheckCount(tcp.Length + udp.Length, MaxPortsPerEntry, "tcpPorts + udpPorts");

        var ac = EnumValue<AntiCheatType>(e, "antiCheat");
        string? acName = OptionalString(e, "antiCheatName");
        // antiCheatName must be present exactly when antiCheat is Other, and never otherwise.
        if (ac == AntiCheatType.Other)
        {
            if (acName is null || !AcNameRx.IsMatch(acName))
                throw new Reject("antiCheat Other needs antiCheatName: the anti-cheat's own name (letters, digits, space, '.', '-'; up to 40)");
        }
        else if (acName is not null) throw new Reject("antiCheatName is only for antiCheat Other");

        var genre = EnumValue<GameGenre>(e, "genre");
        // Sources and Notes only check the row; nothing they read is kept on the profile.
        Sources(e, id, PcSourceKeys, PcRequiredSources, LegacyPcIds);
        Notes(e);

        return new PcGameProfile
        {
            Id = id, Name = name, Icon = icon, Launcher = launcher,
            ProcessNames = processNames, TcpPorts = tcp, UdpPorts = udp,
            AntiCheat = ac, AntiCheatName = acName, SteamAppId = steamAppId, Genre = genre,
            AltNames = altNames, RiotKey = riotKey, RequireInstallPath = requireInstallPath, ExcludePaths = excludePaths,
        };
    }

    /// <summary>
    /// The same walk as LoadPc, but for the mobile file and with its own uniqueness sets. A retired
    /// row still claims its name, packages, patterns and keywords.
    /// </summary>
    internal static Loaded<GameProfile> LoadMobile(byte[]? utf8)
    {
        var rejects = new List<string>();
        var kept = new List<GameProfile>();
        try
        {
            var document = OpenFile(utf8, "mobile-profiles.json", rejects);
            if (document is null) return new Loaded<GameProfile>(Array.Empty<GameProfile>(), rejects);

            // These sets cross every row, retired ones included.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // Only the main name is tracked, since a mobile row has no alternate names.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Case-insensitive like the other sets here, so two rows cannot claim one package that
            // differs only in case.
            var packages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var patterns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            using (document)
            {
                foreach (var e in document.RootElement.GetProperty("profiles").EnumerateArray())
                {
                    n++;
                    string label = $"mobile-profiles.json entry {n}";
                    try
                    {
                        var p = ParseMobile(e, ref label);
                        if (!ids.Add(p.Id)) throw new Reject($"duplicate id '{p.Id}'");
                        if (names.Contains(p.Name)) throw new Reject($"duplicate name '{p.Name}'");
                        foreach (var pk in p.PackageNames) if (packages.Contains(pk)) throw new Reject($"package '{pk}' already belongs to another profile");
                        foreach (var pt in p.ProcessPatterns) if (patterns.Contains(pt)) throw new Reject($"process pattern '{pt}' already belongs to another profile");
                        foreach (var w in p.WindowKeywords) if (keywords.Contains(w)) throw new Reject($"window keyword '{w}' already belongs to another profile");

                        names.Add(p.Name);
                        foreach (var pk in p.PackageNames) packages.Add(pk);
                        foreach (var pt in p.ProcessPatterns) patterns.Add(pt);
                        foreach (var w in p.WindowKeywords) keywords.Add(w);
                        kept.Add(p);
                    }
                    catch (Reject r) { rejects.Add(label + ": " + r.Message); }
                    catch (Exception ex) { rejects.Add(label + ": unreadable (" + ex.GetType().Name + ")"); }
                }
            }
        }
        catch (Exception ex) { rejects.Add("mobile-profiles.json: unreadable (" + ex.GetType().Name + ")"); }
        return new Loaded<GameProfile>(kept.ToArray(), rejects);
    }

    /// <summary>
    /// Builds one GameProfile, or throws Reject at the first broken rule, in the same shape as
    /// ParsePc.
    /// </summary>
    private static GameProfile ParseMobile(JsonElement e, ref string label)
    {
        if (e.ValueKind != JsonValueKind.Object) throw new Reject("not an object");
        string id = RequiredString(e, "id");
        label += $" ('{id}')";
        OnlyFields(e, MobileFields);
        if (!IdRx.IsMatch(id)) throw new Reject($"id '{id}' must be 2-32 lowercase letters or digits");

        string name = DisplayString(e, "name", 1, 80, required: true)!;
        string icon = DisplayString(e, "icon", 1, MaxNamesPerList, required: true, allowFormatChars: true)!;

        bool retired = false;
        if (e.TryGetProperty("retired", out var rt))
        {
            if (rt.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw new Reject("retired must be true or false");
            retired = rt.GetBoolean();
        }
        // A retiredReason, when present, must be 10-300 characters of display text.
        string? retiredReason = DisplayString(e, "retiredReason", 10, 300, required: false);
        // Both directions are enforced: retired true without a reason fails, and so does a reason
        // on a row that is not retired.
        if (retired != (retiredReason is not null))
            throw new Reject("retiredReason goes with retired: true, and only with it");

        var packages = StringArray(e, "packageNames", required: true);
        if (packages.Length == 0) throw new Reject("packageNames is empty");
        CheckCount(packages.Length, MaxNamesPerList, "packageNames");
        foreach (var pk in packages)
            if (pk.Length > 100 || !PackageRx.IsMatch(pk)) throw new Reject($"package '{pk}' is not an Android package name");
        if (packages.Distinct(StringComparer.OrdinalIgnoreCase).Count() != packages.Length) throw new Reject("packageNames has a duplicate");

        var patterns = StringArray(e, "processPatterns", required: true);
        if (patterns.Length == 0) throw new Reject("processPatterns is empty");
        CheckCount(patterns.Length, MaxNamesPerList, "processPatterns");
        // Patterns get the process-name rules with requireInstallPath off and no bootstrap map. A
        // pattern shaped like an anti-cheat launcher is therefore always refused, and the generic
        // and short-name rules always apply, short names excepted for legacy ids.
        foreach (var pt in patterns) CheckProcessName(pt, "processPatterns", requireInstallPath: false, LegacyMobileIds.Contains(id), null);
        if (patterns.Distinct(StringComparer.OrdinalIgnoreCase).Count() != patterns.Length) throw new Reject("processPatterns has a duplicate");

        var keywords = StringArray(e, "windowKeywords", required: true);
        if (keywords.Length == 0) throw new Reject("windowKeywords is empty (modern emulators are recognised by their window title)");
        CheckCount(keywords.Length, MaxNamesPerList, "windowKeywords");
        foreach (var w in keywords)
        {
            CheckDisplay(w, "windowKeywords", 4, 40);
            // Matched whole and case-insensitively: "Mobile" is refused, but a longer keyword that
            // contains it, such as "Mobile Arena", is not.
            if (GenericWindowWords.Contains(w)) throw new Reject($"window keyword '{w}' is too generic: an emulator's own title can carry it");
        }
        if (keywords.Distinct(StringComparer.OrdinalIgnoreCase).Count() != keywords.Length) throw new Reject("windowKeywords has a duplicate");

        var tiers = RequiredObject(e, "tiers");
        // Exactly low, mid, high and ultra, each once; a missing or extra tier fails the row.
        OnlyFields(tiers, TierKeys, requireAll: true, what: "tiers");
        var inGame = RequiredObject(e, "inGame");
        OnlyFields(inGame, TierKeys, requireAll: true, what: "inGame");

        var tcp = Ports(e, "tcpPorts"); var udp = Ports(e, "udpPorts");
        CheckCount(tcp.Length + udp.Length, MaxPortsPerEntry, "tcpPorts + udpPorts");

        var configs = new Dictionary<string, string[]>();
        if (e.TryGetProperty("emulatorConfigs", out var ec))
        {
            if (ec.ValueKind != JsonValueKind.Object) throw new Reject("emulatorConfigs must be an object");
            // EnumerateObject yields repeated property names as they appear, which is why the next
            // check for a repeated emulator is needed.
            foreach (var emulator in ec.EnumerateObject())
            {
                // Names are matched by ordinal, so "bluestacks" is refused.
                if (!ConfigEmulators.Contains(emulator.Name))
                    throw new Reject($"emulatorConfigs: '{emulator.Name}' is not an emulator an apply can write ({string.Join(", ", ConfigEmulators)})");
                if (configs.ContainsKey(emulator.Name)) throw new Reject($"emulatorConfigs: '{emulator.Name}' appears twice");
                // This overload takes the element itself, and an empty array is allowed here,
                // unlike processNames or packageNames.
                var entries = StringArray(emulator.Value, "emulatorConfigs." + emulator.Name);
                foreach (var entry in entries) CheckConfigEntry(emulator.Name, entry);
                configs[emulator.Name] = entries;
            }
        }

        Sources(e, id, MobileSourceKeys, MobileRequiredSources, LegacyMobileIds);
        // GetProperty("sources") below is safe, because Sources has just required it to be an
        // object.
        if (retired)
        {
            // A retirement always cites its reason.
            if (!e.GetProperty("sources").TryGetProperty("retired", out _)) throw new Reject("sources.retired is missing: a retirement cites its reason");
        }
        Notes(e);

        // Settings and InGame run inside the initializer, so a bad tier value is reported only
        // after sources and notes have passed.
        return new GameProfile
        {
            Id = id, Name = name, Icon = icon,
            PackageNames = packages, ProcessPatterns = patterns, WindowKeywords = keywords,
            LowTier = Settings(tiers, "low"), MidTier = Settings(tiers, "mid"), HighTier = Settings(tiers, "high"), UltraTier = Settings(tiers, "ultra"),
            InGameLow = InGame(inGame, "low"), InGameMid = InGame(inGame, "mid"), InGameHigh = InGame(inGame, "high"), InGameUltra = InGame(inGame, "ultra"),
            TcpPorts = tcp, UdpPorts = udp, EmulatorConfigs = configs,
            Retired = retired, RetiredReason = retiredReason,
        };
    }

    /// <summary>
    /// One tier's settings under <paramref name="tiers"/>, held to the row rules. The custom
    /// settings file keeps one such object per profile id and is read with the same rules.
    /// </summary>
    internal static EmulatorSettings Settings(JsonElement tiers, string tier)
    {
        // GetProperty throws if the tier is absent. The callers in this file first require all
        // four tiers; if it did throw, the load loops would record the row as unreadable, not as a
        // Reject.
        var t = tiers.GetProperty(tier);
        if (t.ValueKind != JsonValueKind.Object) throw new Reject($"tiers.{tier} must be an object");
        // All six fields must be present, so Int below always finds its field.
        OnlyFields(t, SettingsFields, requireAll: true, what: $"tiers.{tier}");
        string resolution = RequiredString(t, "resolution");
        if (!ResolutionRx.IsMatch(resolution)) throw new Reject($"tiers.{tier}.resolution '{resolution}' must be WIDTHxHEIGHT");
        string renderer = RequiredString(t, "renderer");
        if (!Renderers.Contains(renderer)) throw new Reject($"tiers.{tier}.renderer '{renderer}' must be one of {string.Join(", ", Renderers)}");
        // The allowed ranges are 1-32 cores, 1024-32768 MB of RAM, 120-640 dpi and 15-240 fps,
        // with every bound inclusive.
        return new EmulatorSettings
        {
            Resolution = resolution,
            CpuCores = Int(t, "cpuCores", 1, 32, tier),
            RamMB = Int(t, "ramMB", 1024, 32768, tier),
            Dpi = Int(t, "dpi", 120, 640, tier),
            TargetFps = Int(t, "targetFps", 15, 240, tier),
            Renderer = renderer,
        };
    }

    private static string[] InGame(JsonElement inGame, string tier)
    {
        // GetProperty is safe here, because OnlyFields has already required all four tiers in
        // inGame.
        var lines = StringArray(inGame.GetProperty(tier), "inGame." + tier);
        // Each tier needs at least one line, and each line is 1-100 characters of display text.
        if (lines.Length == 0) throw new Reject($"inGame.{tier} is empty");
        foreach (var x in lines) CheckDisplay(x, "inGame." + tier, 1, 100);
        return lines;
    }

    /// <summary>One key=value line an emulator's config gets, refused unless it can only ever name a plain setting.</summary>
    private static void CheckConfigEntry(string emulator, string entry)
    {
        // The entry is split on every '|', so an extra '|' changes the count and fails the shape
        // check below.
        var parts = entry.Split('|');
        // Only GameLoop entries carry a section part: "file|[Section]|key=value", against
        // "file|key=value" for the other emulators.
        bool ld = emulator == "GameLoop";
        if (parts.Length != (ld ? 3 : 2))
            throw new Reject($"emulatorConfigs.{emulator}: '{entry}' must be {(ld ? "file|[section]|key=value" : "file|key=value")}");
        // A file name must pass three checks: the character class, ConfigFolder.IsPlainName, and a
        // ban on "..", which the class alone would let through.
        if (!ConfigFileRx.IsMatch(parts[0]) || !ConfigFolder.IsPlainName(parts[0]) || parts[0].Contains(".."))
            throw new Reject($"emulatorConfigs.{emulator}: '{parts[0]}' is not a plain file name");
        if (ld && !IniSectionRx.IsMatch(parts[1])) throw new Reject($"emulatorConfigs.{emulator}: '{parts[1]}' is not an [ini section]");
        // The key=value part is always the last piece: index 2 for GameLoop and 1 otherwise.
        string kv = parts[parts.Length - 1];
        // cut <= 0 covers both a missing '=' and an empty key such as "=60".
        int cut = kv.IndexOf('='); if (cut <= 0) throw new Reject($"emulatorConfigs.{emulator}: '{kv}' is not key=value");
        // Splitting at the first '=' leaves any later '=' in the value, where ConfigValueRx
        // refuses it.
        string key = kv.Substring(0, cut), value = kv.Substring(cut + 1);
        // BlueStacks keys may carry '*'; no other emulator's keys may.
        if (!(emulator == "BlueStacks" ? ConfigKeyWildRx : ConfigKeyRx).IsMatch(key))
            throw new Reject($"emulatorConfigs.{emulator}: key '{key}' is not a plain setting name");
        // For example, "fps=60" and "fps={FPS}" pass, while "fps=60 " and "fps=" fail.
        if (!ConfigValueRx.IsMatch(value))
            throw new Reject($"emulatorConfigs.{emulator}: value '{value}' must be a plain token, {{FPS}} or {{RENDER}}");
    }

    /// <summary>The file's bytes as a JSON document, or null with the reason recorded.</summary>
    private static JsonDocument? OpenFile(byte[]? utf8, string file, List<string> rejects)
    {
        // A null or empty array is treated as a missing resource, which is how a null from
        // ReadResource arrives here.
        if (utf8 is null || utf8.Length == 0) { rejects.Add(file + ": missing from the build (embedded resource not found)"); return null; }
        // A leading UTF-8 BOM is skipped.
        int start = utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF ? 3 : 0;
        JsonDocument document;
        try
        {
            // Trailing commas and comments are refused, and nesting is capped at 16 levels through
            // MaxNamesPerList. Deeper input throws JsonException, and the whole file is refused.
            document = JsonDocument.Parse(new ReadOnlyMemory<byte>(utf8, start, utf8.Length - start), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = MaxNamesPerList,
            });
        }
        catch (JsonException ex) { rejects.Add(file + ": not valid JSON (" + ex.Message + ")"); return null; }

        var root = document.RootElement;
        string? why = null;
        // Only the first problem found is recorded, checked in this order: an unknown field, then
        // the schema, then the profiles array.
        if (root.ValueKind != JsonValueKind.Object) why = "the top level is not an object";
        else
        {
            foreach (var p in root.EnumerateObject())
                if (!TopFields.Contains(p.Name)) { why = $"unknown top-level field '{p.Name}'"; break; }
            // schema must be the JSON number 1 exactly; the string "1" or the number 1.5 fails.
            if (why is null &&
                (!root.TryGetProperty("schema", out var s) || s.ValueKind != JsonValueKind.Number ||
                 !s.TryGetInt32(out var schema) || schema != Schema))
                why = $"schema must be {Schema}";
            if (why is null && (!root.TryGetProperty("profiles", out var profiles) || profiles.ValueKind != JsonValueKind.Array))
                why = "profiles must be an array";
        }
        // A refused document is disposed here. A returned one is the caller's to dispose, which
        // both load loops do with using.
        if (why is not null) { rejects.Add(file + ": " + why); document.Dispose(); return null; }
        return document;
    }

    /// <summary>
    /// Refuses unknown names first, then repeated names, then, when requireAll is set, any allowed
    /// name that is absent.
    /// </summary>
    private static void OnlyFields(JsonElement e, string[] allowed, bool requireAll = false, string what = "entry")
    {
        foreach (var p in e.EnumerateObject())
            if (!allowed.Contains(p.Name)) throw new Reject($"{what}: unknown field '{p.Name}'");
        // JSON allows the same name twice, and reading by name would pick just one of the values,
        // so any repeat fails the whole object.
        if (e.EnumerateObject().GroupBy(p => p.Name).Any(g => g.Count() > 1)) throw new Reject($"{what}: a field appears twice");
        if (requireAll)
            foreach (var a in allowed) if (!e.TryGetProperty(a, out _)) throw new Reject($"{what}: '{a}' is missing");
    }

    /// <summary>
    /// An empty string counts as missing, so "" never reaches the rules that follow.
    /// </summary>
    private static string RequiredString(JsonElement e, string field) =>
        e.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String && (v.GetString() ?? "").Length > 0
            ? v.GetString()! : throw new Reject($"'{field}' is missing or not a string");

    /// <summary>
    /// An absent field gives null, but a present one must be a non-empty string; an empty value
    /// fails rather than being treated as absent.
    /// </summary>
    private static string? OptionalString(JsonElement e, string field)
    {
        if (!e.TryGetProperty(field, out var v)) return null;
        if (v.ValueKind != JsonValueKind.String || (v.GetString() ?? "").Length == 0) throw new Reject($"'{field}' must be a non-empty string when present");
        return v.GetString();
    }

    private static JsonElement RequiredObject(JsonElement e, string field)
    {
        if (!e.TryGetProperty(field, out var v) || v.ValueKind != JsonValueKind.Object) throw new Reject($"'{field}' is missing or not an object");
        return v;
    }

    /// <summary>
    /// A string a person reads: of bounded length, without leading or trailing white space or a
    /// control character, and without an invisible formatting character unless allowed.
    /// </summary>
    private static string? DisplayString(JsonElement e, string field, int min, int max, bool required, bool allowFormatChars = false)
    {
        // Required fields throw when absent; optional ones return null and skip the display
        // checks.
        string? s = required ? RequiredString(e, field) : OptionalString(e, field);
        if (s is null) return null;
        CheckDisplay(s, field, min, max, allowFormatChars);
        return s;
    }

    private static void CheckDisplay(string s, string field, int min, int max, bool allowFormatChars = false)
    {
        // Length counts UTF-16 code units, so a character outside the basic plane uses two of the
        // allowed count.
        if (s.Length < min || s.Length > max) throw new Reject($"{field}: '{s}' must be {min}-{max} characters");
        // Trim strips all Unicode white space, so a non-breaking space at either end also fails.
        if (s != s.Trim()) throw new Reject($"{field}: '{s}' has leading or trailing white space");
        if (s.Any(char.IsControl)) throw new Reject($"{field}: '{s}' has a control character");
        if (!allowFormatChars && s.Any(IsInvisible))
            throw new Reject($"{field}: '{s}' has an invisible formatting character (zero-width, direction override)");
    }

    /// <summary>
    /// A format character (zero-width, direction marks), the combining grapheme joiner, a variation
    /// selector or one of the blank fillers that render as nothing.
    /// </summary>
    internal static bool IsInvisible(char c)
    {
        // Covers Unicode category Format, the combining grapheme joiner, the sixteen variation
        // selectors, and a few filler characters that draw as blank.
        return char.GetUnicodeCategory(c) == UnicodeCategory.Format
            || c == '\u034F'
            || (c >= '\uFE00' && c <= '\uFE0F')
            || c == '\u115F' || c == '\u1160' || c == '\u3164' || c == '\uFFA0' || c == '\u2800' || c == '\u17B4' || c == '\u17B5';
    }

    private static void CheckCount(int count, int max, string field)
    {
        // Only the upper bound is checked here; an empty list is left for the caller to handle.
        if (count > max) throw new Reject($"{field}: {count} entries, more than the {max} an entry may have");
    }

    private static void CheckProcessName(string n, string field, bool requireInstallPath, bool legacy,
        IReadOnlyDictionary<string, string>? bootstrapReasons)
    {
        // The upper bound reuses MaxPortsPerEntry, so a process name may be 2 to 64 characters.
        if (n.Length < 2 || n.Length > MaxPortsPerEntry) throw new Reject($"{field}: '{n}' must be 2-64 characters");
        // For example, "Shooter Game" and "my-game_2" pass. "C:game", "game*", " game" and "game."
        // fail, since only a letter, digit, '_' or '-' may begin or end the name.
        if (!ProcessRx.IsMatch(n))
            throw new Reject($"{field}: '{n}' must be a bare process name (no path, drive, wildcard or quote)");
        // ".." and a double space both fit ProcessRx, so they are refused separately.
        if (n.Contains("..") || n.Contains("  ")) throw new Reject($"{field}: '{n}' must not contain '..' or a double space");
        // Names are listed bare: "Shooter", not "Shooter.exe".
        if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new Reject($"{field}: '{n}' must be written without '.exe'");
        // Compared whole and case-insensitively, so "Steam" is refused but "SteamGame" is not.
        if (NeverAGameNames.Contains(n))
            throw new Reject($"{field}: '{n}' is never a game: it is a launcher, an updater, a Windows process or an emulator");
        // An anti-cheat component's name is never a game's.
        if (GameProcessPolicy.IsAntiCheatName(n))
            throw new Reject($"{field}: '{n}' is an anti-cheat component's name, not a game's");
        // A launcher-shaped name passes only if the row's bootstrap map holds it. Mobile patterns
        // pass null, so such a pattern never gets past this check.
        if (IsAntiCheatLauncherShape(n))
        {
            if (bootstrapReasons is null || !bootstrapReasons.ContainsKey(n))
                throw new Reject($"{field}: '{n}' is named like an anti-cheat launcher (ending _BE, EAC or BattlEye, or " +
                    $"start_protected_game): it starts the game, it is not the game. List the game's own binary, or name it in " +
                    $"bootstrapNameReasons with the evidence that it IS the game process");
        }
        // Every rule above applies to install-path rows too; only the generic and short-name rules
        // below are skipped.
        if (requireInstallPath) return;    // matched by where it is installed, so no name rule below applies

        // For example, "UnrealGame-Win64-Shipping" has the stem "UnrealGame", which is in
        // GenericProcessNames. The name is refused even though the full name is not in the set.
        string engine = EngineStem(n);
        if (GenericProcessNames.Contains(n) || GenericProcessNames.Contains(engine))
            throw new Reject($"{field}: '{n}' is too generic: other software runs under that name (set requireInstallPath to match it by install folder)");
        // The length is measured on the stem. "Abc-Win64-Shipping" has the stem "Abc", 3
        // characters, and fails with the Unreal message. A bare "Abcd" fails with the plain
        // message unless its row's id is legacy.
        if (!legacy && engine.Length < ShortNameNeedsInstallPath)
            throw new Reject(engine == n
                ? $"{field}: '{n}' is shorter than {ShortNameNeedsInstallPath} characters (set requireInstallPath to match it by install folder)"
                : $"{field}: '{n}': its Unreal project name '{engine}' is shorter than {ShortNameNeedsInstallPath} characters (set requireInstallPath to match it by install folder)");
    }

    /// <summary>A name shaped like an anti-cheat launcher's: it starts the game, it is not the game.</summary>
    internal static bool IsAntiCheatLauncherShape(string n) =>
        n.EndsWith("_BE", StringComparison.OrdinalIgnoreCase) ||
        n.EndsWith("EAC", StringComparison.OrdinalIgnoreCase) ||
        n.EndsWith("BattlEye", StringComparison.OrdinalIgnoreCase) ||
        n.Equals("start_protected_game", StringComparison.OrdinalIgnoreCase);

    /// <summary>The Unreal build suffixes that follow a project's name in its process name.</summary>
    internal static readonly string[] EngineSuffixes =
        { "-Win64-Shipping", "-WinGDK-Shipping", "-Win64-Test", "-Win64-Development" };

    /// <summary>
    /// A row's map from a process name shaped like an anti-cheat launcher to the evidence that it is
    /// the game process after all.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BootstrapNameReasons(JsonElement e, string[] processNames)
    {
        // An absent field gives the shared empty map, so CheckProcessName finds no exceptions.
        if (!e.TryGetProperty("bootstrapNameReasons", out var br)) return NoBootstrapReasons;
        if (br.ValueKind != JsonValueKind.Object) throw new Reject("bootstrapNameReasons must be an object: process name -> reason");
        // Keys compare case-insensitively, to match the case-insensitive lookup against
        // processNames and CheckProcessName's ContainsKey.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in br.EnumerateObject())
        {
            // A reason must name one of the row's own process names, and that name must be
            // launcher-shaped. Each entry here therefore excuses exactly one name that
            // CheckProcessName would otherwise refuse.
            if (!processNames.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                throw new Reject($"bootstrapNameReasons: '{p.Name}' is not one of processNames");
            if (!IsAntiCheatLauncherShape(p.Name))
                throw new Reject($"bootstrapNameReasons: '{p.Name}' is not named like an anti-cheat launcher, so it needs no reason");
            if (p.Value.ValueKind != JsonValueKind.String || p.Value.GetString() is not { } reason)
                throw new Reject($"bootstrapNameReasons: the reason for '{p.Name}' must be a string");
            // The evidence must be 40-500 characters of display text.
            CheckDisplay(reason, $"bootstrapNameReasons.{p.Name}", 40, 500);
            // JSON may repeat a key, and under the case-insensitive comparer "Game_BE" and
            // "game_be" also collide here.
            if (!dict.TryAdd(p.Name, reason))
                throw new Reject($"bootstrapNameReasons: '{p.Name}' is listed twice");
        }
        // An empty object is refused, so a row either leaves the field out or actually uses it.
        if (dict.Count == 0) throw new Reject("bootstrapNameReasons is empty (leave it out)");
        return dict;
    }

    /// <summary>The process name without its Unreal build suffix.</summary>
    internal static string EngineStem(string n)
    {
        // Suffixes are tried in array order and the first match wins. The length test keeps the
        // stem from being empty, so a name that is only "-Win64-Shipping" comes back unchanged.
        foreach (var suffix in EngineSuffixes)
            if (n.Length > suffix.Length && n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return n[..^suffix.Length];
        return n;
    }

    private static string[] StringArray(JsonElement e, string field, bool required = true)
    {
        // An absent optional list reads as empty, so callers need no null check.
        if (!e.TryGetProperty(field, out var a))
        {
            if (!required) return Array.Empty<string>();
            throw new Reject($"'{field}' is missing");
        }
        return StringArray(a, field);
    }

    private static string[] StringArray(JsonElement a, string field)
    {
        if (a.ValueKind != JsonValueKind.Array) throw new Reject($"'{field}' must be an array of strings");
        var list = new List<string>();
        foreach (var x in a.EnumerateArray())
        {
            // Nulls, numbers and empty strings all fail the array; the kept list follows file
            // order.
            if (x.ValueKind != JsonValueKind.String || (x.GetString() ?? "").Length == 0) throw new Reject($"'{field}' must hold only non-empty strings");
            list.Add(x.GetString()!);
        }
        return list.ToArray();
    }

    private static string[] Ports(JsonElement e, string field)
    {
        // Port lists are optional, and an absent one reads as empty.
        var ports = StringArray(e, field, required: false);
        foreach (var x in ports)
        {
            var m = PortRx.Match(x);
            if (!m.Success) throw new Reject($"{field}: '{x}' must be a port or a range 'low-high'");
            // Each group holds at most five digits, so int.Parse cannot overflow before the 65535
            // test.
            int low = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            int high = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : low;
            if (low > 65535 || high > 65535) throw new Reject($"{field}: '{x}' is past 65535");
            // For example, "27015-27030" passes, while "27030-27015" and "5000-5000" fail; a
            // single port is written as a plain number.
            if (m.Groups[2].Success && high <= low) throw new Reject($"{field}: '{x}' must run low-high (write a single port without a range)");
        }
        // Duplicates are exact text matches only, so "80" and "80-81" may both appear.
        if (ports.Distinct(StringComparer.Ordinal).Count() != ports.Length) throw new Reject($"{field} has a duplicate");
        return ports;
    }

    private static int Int(JsonElement e, string field, int min, int max, string tier)
    {
        // TryGetInt32 refuses fractions such as 4.5, and both bounds are inclusive.
        if (!e.TryGetProperty(field, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n) || n < min || n > max)
            throw new Reject($"tiers.{tier}.{field} must be a whole number {min}-{max}");
        return n;
    }

    private static T EnumValue<T>(JsonElement e, string field) where T : struct, Enum
    {
        string v = RequiredString(e, field);
        // Matched by ordinal against the member names. Lowercase spellings and numeric strings
        // such as "1", which Enum.Parse alone would accept, are refused first.
        if (!Enum.GetNames<T>().Contains(v, StringComparer.Ordinal)) throw new Reject($"{field} '{v}' must be one of {string.Join(", ", Enum.GetNames<T>())}");
        return Enum.Parse<T>(v);
    }

    private static void Sources(JsonElement e, string id, string[] allowedKeys, string[] requiredKeys, IReadOnlySet<string> legacy)
    {
        // Every key must be one of allowedKeys and hold a non-empty array. Each element must be a
        // citation object or a non-empty string. Afterwards, each required key must be present.
        var s = RequiredObject(e, "sources");
        foreach (var p in s.EnumerateObject())
        {
            if (!allowedKeys.Contains(p.Name)) throw new Reject($"sources: unknown key '{p.Name}'");
            if (p.Value.ValueKind != JsonValueKind.Array) throw new Reject($"sources.{p.Name} must be an array");
            int count = 0;
            foreach (var c in p.Value.EnumerateArray())
            {
                count++;
                if (c.ValueKind == JsonValueKind.Object) Citation(c, p.Name);
                else
                {
                    // A string citation must be non-empty, and it is either a legacy note or an
                    // https URL.
                    if (c.ValueKind != JsonValueKind.String || c.GetString() is not { Length: > 0 } s2)
                        throw new Reject($"sources.{p.Name}: a citation must be an https URL, a citation object or a legacy note");
                    if (s2.Length > 500 || s2.Any(char.IsControl)) throw new Reject($"sources.{p.Name}: a citation is too long or has a control character");
                    // A legacy note is accepted only on a legacy id and needs more than ten
                    // characters after the prefix; it is exempt from the https test.
                    if (s2.StartsWith(LegacySourcePrefix, StringComparison.Ordinal))
                    {
                        if (!legacy.Contains(id)) throw new Reject($"sources.{p.Name}: '{LegacySourcePrefix}' is only for the profiles that predate the data file; cite an https URL");
                        if (s2.Length <= LegacySourcePrefix.Length + 10) throw new Reject($"sources.{p.Name}: a legacy note must say what is known");
                    }
                    else if (!IsHttpsUrl(s2)) throw new Reject($"sources.{p.Name}: '{s2}' is not an https URL");
                }
            }
            if (count == 0) throw new Reject($"sources.{p.Name} is empty");
        }
        foreach (var key in requiredKeys)
            if (!s.TryGetProperty(key, out _)) throw new Reject($"sources.{key} is missing: every entry cites its {key}");
    }

    /// <summary>A citation object: an https url and, optionally, the date it was checked and a short note.</summary>
    private static void Citation(JsonElement c, string key)
    {
        // Only url, checked and note are allowed. url is required; the other two are optional.
        foreach (var p in c.EnumerateObject())
            if (p.Name is not ("url" or "checked" or "note"))
                throw new Reject($"sources.{key}: unknown citation field '{p.Name}'");
        string? url = c.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
        if (url is null || url.Length > 500 || !IsHttpsUrl(url))
            throw new Reject($"sources.{key}: a citation's url must be an https URL");
        // The pattern checks shape only: four digits starting with 20, a two-digit month from 00
        // to 19 and a day from 00 to 39. It does not prove a real calendar date.
        if (c.TryGetProperty("checked", out var d) && (d.ValueKind != JsonValueKind.String || !CheckedRx.IsMatch(d.GetString() ?? "")))
            throw new Reject($"sources.{key}: a citation's 'checked' must be a date, yyyy-mm-dd");
        // Length 0 and length over 1000 are tested in one pattern, so an empty note fails as well
        // as an overlong one.
        if (c.TryGetProperty("note", out var note) &&
            (note.ValueKind != JsonValueKind.String || (note.GetString() ?? "").Length is > 1000 or 0 || (note.GetString() ?? "").Any(char.IsControl)))
            throw new Reject($"sources.{key}: a citation's note must be 1-1000 characters with no control character");
    }

    /// <summary>
    /// The string must parse as an absolute URI with the https scheme and a non-empty host; http
    /// links and relative paths fail.
    /// </summary>
    private static bool IsHttpsUrl(string s) => Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && u.Host.Length > 0;

    /// <summary>
    /// notes is optional and its text is not kept. Each note must be non-empty (through
    /// StringArray), at most 1000 characters, and free of control characters.
    /// </summary>
    private static void Notes(JsonElement e)
    {
        foreach (var n in StringArray(e, "notes", required: false))
            if (n.Length > 1000 || n.Any(char.IsControl)) throw new Reject("notes: a note is too long or has a control character");
    }
}
