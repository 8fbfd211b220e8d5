using System.IO;
using System.Net.Http;
using System.Text.Json;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Game catalog. Built-in seed, with the catalog fetched from the server (and cached on disk) merged on top.
/// </summary>
public sealed class GameCatalog
{
    // Bound on the catalog response read.
    internal const long MaxCatalogResponseBytes = 16 * 1024 * 1024;

    // Per-attempt cap, well inside the refresh cadence.
    internal const int CatalogTimeoutSeconds = 45;

    // One client for every catalog fetch.
    private static readonly HttpClient _http =
        SecurityHelper.CreateApiHttpClient(CatalogTimeoutSeconds, true, MaxCatalogResponseBytes, true, true);

    // The live catalog, published as a whole so readers see one stable object while a refresh
    // swaps in a replacement.
    private volatile Dictionary<string, GameCatalogEntry> _byId;
    private volatile List<GameCatalogEntry> _all;
    private int _fetching;         // Interlocked refresh latch: only one fetch at a time.
    private string? _lastFailure;

    // Why the last refresh attempt failed. Raised once per distinct cause; a clean refresh
    // clears it, so the next failure reports again.
    public event Action<string>? RefreshFailed;

    public string? LastRefreshFailure => _lastFailure;

    /// <summary>
    /// MinValue lets the first RefreshAsync pass both age checks, unless LoadCache has already set
    /// it.
    /// </summary>
    private DateTime _fetchedUtc = DateTime.MinValue;
    private DateTime _attemptedUtc = DateTime.MinValue;
    private static readonly string _cachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BRUTAL", "gpn", "game-catalog.json");
    private static readonly TimeSpan RefreshAge = TimeSpan.FromHours(6);
    private static readonly TimeSpan RetryAge   = TimeSpan.FromMinutes(10); // floor between attempts

    public GameCatalog()
    {
        _byId = BuiltInSeed().ToDictionary(e => e.Id, e => e, StringComparer.OrdinalIgnoreCase);
        _all  = _byId.Values.ToList();
        // The cache loads after the seed, so it merges on top of it exactly as a live refresh
        // would.
        LoadCache();
    }

    public IReadOnlyList<GameCatalogEntry> All => _all;
    /// <summary>
    /// This builds a new filtered list on every access.
    /// </summary>
    public IReadOnlyList<GameCatalogEntry> AutoCandidates => _all.Where(e => e.AllowsAutoEngage).ToList();

    /// <summary>Resolve the catalog title for an observed foreground window (longest match name wins).</summary>
    public GameCatalogEntry? Resolve(string gameDisplayName)
    {
        // Null, empty or whitespace titles resolve to nothing.
        if (string.IsNullOrWhiteSpace(gameDisplayName)) return null;
        // string.Contains is ordinal, so only an already lower-case match name can hit the lowered
        // title.
        var lower = Normalize(gameDisplayName);
        GameCatalogEntry? best = null;
        var bestLen = 0;
        foreach (var entry in _all)
        {
            foreach (var name in entry.MatchNames)
            {
                // Contains, not Equals: the foreground title carries more than the name.
                // A longer name always wins; on an exactly-tied length the safer entry survives.
                if (name.Length <= 1 || !lower.Contains(name)) continue;
                // Longest match wins. For the title "apex legends", a 12-character name beats
                // "apex" (4). Between equal lengths, the first entry keeps the lead unless
                // SaferOnTie says otherwise.
                if (name.Length > bestLen || (name.Length == bestLen && SaferOnTie(entry, best)))
                {
                    best = entry;
                    bestLen = name.Length;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Equal-length name tie-break (the "safer on tie" rule). A kernel-class candidate
    /// always beats a non-kernel holder; otherwise an unknown-class candidate beats a
    /// holder declared none or server.
    /// </summary>
    internal static bool SaferOnTie(GameCatalogEntry candidate, GameCatalogEntry? best)
    {
        // Two kernel entries tied on length: the earlier one stays.
        if (candidate.AcClass == "kernel" && best?.AcClass != "kernel") return true;
        // Only the candidate's class is canonicalised here; the holder's is compared as stored.
        if (best is not null && (best.AcClass == "none" || best.AcClass == "server")
            && GameProcessPolicy.Canonical(candidate.AcClass) == "unknown") return true;
        return false;
    }

    /// <summary>
    /// Lookup ignores case, following the dictionary's comparer.
    /// </summary>
    public GameCatalogEntry? ById(string? id)
        => string.IsNullOrWhiteSpace(id) ? null : _byId.TryGetValue(id, out var e) ? e : null;

    /// <summary>Fetch the catalog from the server and merge it; cache it. Fire-and-forget safe.</summary>
    public async Task RefreshAsync()
    {
        // The cheap checks come before the latch on purpose. Any return after the latch is taken
        // would leave it set, and refresh would stop for good. RefreshCoreAsync's finally is the
        // only place that releases it.
        if (RecoveryMode.Suppressed(RecoveryWriter.GameCatalogRefresh)) return;
        if (DateTime.UtcNow - _fetchedUtc < RefreshAge) return;
        // A failed attempt still counts: without the floor, a sustained outage re-attempts every timer tick.
        if (DateTime.UtcNow - _attemptedUtc < RetryAge) return;
        // Only the caller that flips 0 to 1 continues; every concurrent caller returns at once.
        if (Interlocked.CompareExchange(ref _fetching, 1, 0) != 0) return;
        // The token is read when the attempt runs, not when the client is built.
        await RefreshCoreAsync(_http, "https://api.catalog-service.example/catalog/games",
            () => MainWindow.AUTH_TOKEN, SaveCache).ConfigureAwait(false);
    }

    /// <summary>
    /// The whole refresh transaction: POST, parse, merge, cache. A failure is reported
    /// through RefreshFailed.
    /// </summary>
    internal async Task RefreshCoreAsync(
        HttpClient http, string url, Func<string> authToken, Action<string> save)
    {
        string? failure = null;
        try
        {
            var body = JsonSerializer.Serialize(new { authToken = authToken() });
            using var resp = await http.PostAsync(url,
                new StringContent(body, System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false);
            // Returning here still runs the finally, which stamps the attempt and reports, for
            // example, "HTTP 503".
            if (!resp.IsSuccessStatusCode) { failure = "HTTP " + (int)resp.StatusCode; return; }

            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // ParseBlob never throws. Malformed JSON comes back as empty lists and is reported as
            // "the response held no titles".
            var list = ParseBlob(text, out var disabled);
            // A document carrying only "disabled" ids still counts as a good refresh and is
            // cached.
            if (list.Count > 0 || disabled.Count > 0)
            {
                MergeServer(list, disabled);
                // Only a merge moves _fetchedUtc, so every failure keeps RefreshAge expired and
                // leaves only RetryAge spacing the attempts.
                _fetchedUtc = DateTime.UtcNow;
                // The raw response is cached, not the merged result. LoadCache therefore re-merges
                // it against whatever seed is current then.
                save?.Invoke(text);
                return;
            }
            failure = "the response held no titles";
            return;
        }
        catch (Exception ex) { failure = ex.GetType().Name + ": " + ex.Message; }
        finally
        {
            // Stamped on every attempt, so a failed one still closes RetryAge's window.
            _attemptedUtc = DateTime.UtcNow;
            // The latch is released before subscribers run. A handler that calls RefreshAsync is
            // then held off by RetryAge, since _attemptedUtc is already stamped, and not by the
            // latch.
            Interlocked.Exchange(ref _fetching, 0);
            ReportRefresh(failure);
        }
    }

    /// <summary>
    /// Report a refresh outcome, once per distinct failure cause. Success clears the
    /// latch, so the next failure reports again even if its cause repeats.
    /// </summary>
    internal void ReportRefresh(string? failure)
    {
        // A clean refresh clears the cause. "HTTP 503" twice raises one event; a success followed
        // by "HTTP 503" raises it again.
        if (failure is null) { _lastFailure = null; return; }
        if (failure == _lastFailure) return;
        _lastFailure = failure;
        // A throwing subscriber must not escape the refresh.
        try { RefreshFailed?.Invoke(failure); } catch { }
    }

    /// <summary>
    /// Merge the server's rows onto a fresh seed. A row with a seed id replaces the seed
    /// entry; a row matching a seed by Steam app id, else by normalised name, is folded onto
    /// that seed entry; any other row is appended.
    /// </summary>
    internal void MergeServer(List<GameCatalogEntry> server, List<string>? disabledIds = null)
    {
        // The merge starts from a freshly built seed, whose rows are new objects on every call.
        // Folds and demotions therefore never accumulate across refreshes, and rows from an
        // earlier server document vanish unless resent.
        var seed = BuiltInSeed();
        var dict = seed.ToDictionary(e => e.Id, e => e, StringComparer.OrdinalIgnoreCase);
        // An app id of 0 or below means none and never folds.
        var seedSteam = new HashSet<int>(seed.Where(e => e.SteamAppId > 0).Select(e => e.SteamAppId));
        // GroupBy then First: when seed entries share an app id, the first one takes the fold, and
        // ToDictionary cannot hit a duplicate key.
        var seedSteamById = seed
            .Where(e => e.SteamAppId > 0)
            .GroupBy(e => e.SteamAppId)
            .ToDictionary(g => g.Key, g => g.First());
        var seedNames = new HashSet<string>(seed.Select(e => Normalize(e.Name)), StringComparer.OrdinalIgnoreCase);
        // Same first-wins rule for seed entries whose names normalise alike.
        var seedNamesById = seed
            .GroupBy(e => Normalize(e.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var e in server)
        {
            // Edit-in-place: same stable id overwrites, keeping the stricter class.
            if (dict.TryGetValue(e.Id, out var existing))
            {
                // The server row is kept, but it inherits the seed's class if that is stricter. A
                // server row can raise a class and never lower it.
                TightenClass(e, existing);
                // The whole entry is replaced, so seed-only fields such as Icon or extra match
                // names do not survive.
                dict[e.Id] = e;
            }
            // Same Steam app under a different id: fold onto the seed entry.
            else if (e.SteamAppId > 0 && seedSteam.Contains(e.SteamAppId))
            {
                // When a row is folded, the server row itself is dropped. Only CIDRs (into an
                // empty list), a stricter class and an engine (only if unset) reach the seed
                // entry.
                if (seedSteamById.TryGetValue(e.SteamAppId, out var byApp))
                {
                    AdoptServerCidrs(byApp, e);
                    TightenClass(byApp, e);
                    AdoptServerEngine(byApp, e);
                }
            }
            // Display-name fallback: same canonical title as a seed entry.
            else if (e.Name != "" && seedNames.Contains(Normalize(e.Name)))
            {
                if (seedNamesById.TryGetValue(Normalize(e.Name), out var byName))
                {
                    AdoptServerCidrs(byName, e);
                    TightenClass(byName, e);
                    AdoptServerEngine(byName, e);
                }
            }
            else
            {
                // A title new to the seed: append it.
                dict[e.Id] = e;
            }
        }
        // Revocations from the server document, applied after everything else lands.
        if (disabledIds is not null)
            foreach (var id in disabledIds)
                if (dict.TryGetValue(id, out var d)) d.Enabled = false;
        // Retired mobile rows are disabled locally on every merge.
        foreach (var m in GameProfileData.MobileRetired)
            if (dict.TryGetValue(m.Id, out var d)) d.Enabled = false;
        // Demotion runs last, after revocations and retirements. It looks at disabled entries too,
        // so a disabled non-auto row can still contest an auto title.
        DemoteContestedAuto(dict.Values);
        // Fresh objects replace the old ones rather than being edited, so a reader still iterating
        // the previous list sees it unchanged.
        _byId = dict;
        _all = _byId.Values.ToList();
    }

    // An auto title whose identity key (package id or match name) is claimed by a
    // non-auto entry is contested: it takes the stricter class and drops to manual-only.
    internal static void DemoteContestedAuto(IEnumerable<GameCatalogEntry> entries)
    {
        var all     = entries as ICollection<GameCatalogEntry> ?? entries.ToList();
        // Keys arrive already lower-cased, so ordinal comparison is enough.
        var owner   = new Dictionary<string, GameCatalogEntry>(StringComparer.Ordinal);
        foreach (var ownerEntry in all)
        {
            // Only entries that do not allow auto-engage can own a key.
            if (ownerEntry.AllowsAutoEngage) continue;
            foreach (var id in IdentityKeys(ownerEntry))
            {
                // Stricter rank wins; on an equal rank the first writer keeps the key.
                if (!owner.TryGetValue(id, out var incumbent)
                    || GameProcessPolicy.Rank(ownerEntry.AcClass) > GameProcessPolicy.Rank(incumbent.AcClass))
                    owner[id] = ownerEntry;
            }
        }
        foreach (var e in all)
        {
            if (e.GpnPolicy != "auto") continue;
            var contested = false;
            foreach (var id in IdentityKeys(e))
                if (owner.TryGetValue(id, out var o)) { contested = true; TightenClass(e, o); }
            if (contested)
                e.GpnPolicy = "manual-only";
        }
    }

    // Identity keys shared by the owner map and the lookup.
    private static IEnumerable<string> IdentityKeys(GameCatalogEntry e)
    {
        // The "pkg:" and "name:" prefixes keep a package id and a match name with the same text
        // from colliding. For example, com.tencent.ig becomes "pkg:com.tencent.ig".
        foreach (var p in e.Packages)
        {
            var k = p.Trim().ToLowerInvariant();
            if (k.Length > 0) yield return "pkg:" + k;
        }
        foreach (var n in e.MatchNames)
        {
            var k = n.Trim().ToLowerInvariant();
            // Names of one character are dropped, the same floor Resolve applies.
            if (k.Length > 1) yield return "name:" + k;
        }
    }

    // A seed entry that already carries its own CIDRs is authoritative; the server row's
    // can only fill an empty list.
    internal static void AdoptServerCidrs(GameCatalogEntry seedEntry, GameCatalogEntry serverRow)
    {
        if (seedEntry.KnownServerCidrs.Count > 0) return;
        if (serverRow.KnownServerCidrs.Count == 0) return;
        // The list is copied, so the seed entry never shares the server row's list.
        seedEntry.KnownServerCidrs = serverRow.KnownServerCidrs.ToList();
    }

    internal static void AdoptServerEngine(GameCatalogEntry seedEntry, GameCatalogEntry serverRow)
    {
        // Only an unset engine is filled in; a seed engine is never replaced.
        if (seedEntry.Engine != default) return;
        seedEntry.Engine = serverRow.Engine;
    }

    /// <summary>
    /// Install the other row's class only when strictly stricter.
    /// Shared by every cross-source path so the rule never forks across call sites.
    /// </summary>
    internal static void TightenClass(GameCatalogEntry kept, GameCatalogEntry other)
    {
        // At a lower or equal rank, kept is left untouched, name included.
        if (GameProcessPolicy.Rank(other.AcClass) <= GameProcessPolicy.Rank(kept.AcClass)) return;
        kept.AcClass = GameProcessPolicy.Canonical(other.AcClass);
        // With no name on the other row, kept's previous name stays next to the new class.
        if (!string.IsNullOrWhiteSpace(other.AcName)) kept.AcName = other.AcName;
    }

    /// <summary>
    /// If parsing fails part way, for example a "tier" of 2.5 makes GetInt32 throw, the rows read
    /// so far are returned and the rest are lost.
    /// </summary>
    internal static List<GameCatalogEntry> ParseBlob(string jsonText, out List<string> disabledIds)
    {
        var list = new List<GameCatalogEntry>();
        disabledIds = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(jsonText);
            ReadBlob(doc, list, disabledIds);
        }
        catch { }
        return list;
    }

    private static List<GameCatalogEntry> ParseBlob(byte[] utf8, out List<string> disabledIds)
    {
        var list = new List<GameCatalogEntry>();
        disabledIds = new List<string>();
        try
        {
            // Skip a UTF-8 byte order mark.
            var start = utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF ? 3 : 0;
            using var doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(utf8, start, utf8.Length - start));
            ReadBlob(doc, list, disabledIds);
        }
        catch { }
        return list;
    }

    private static void ReadBlob(JsonDocument doc, List<GameCatalogEntry> list, List<string> disabledIds)
    {
        if (doc.RootElement.TryGetProperty("disabled", out var dis) && dis.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in dis.EnumerateArray())
            {
                if (d.ValueKind != JsonValueKind.String) continue;
                var id = d.GetString();
                if (!string.IsNullOrEmpty(id)) disabledIds.Add(id);
            }
        }
        if (!doc.RootElement.TryGetProperty("games", out var games) || games.ValueKind != JsonValueKind.Array) return;
        list.EnsureCapacity(games.GetArrayLength());
        foreach (var g in games.EnumerateArray())
        {
            var id = Str(g, "id");
            // A row without a string id is dropped entirely.
            if (id == "") continue;
            // Absent fields fall back to defaults: class "unknown", policy "manual-only", tier 3.
            // "online" is true unless it is literally false; menuEngageSafe is set only by literal
            // true.
            var entry = new GameCatalogEntry
            {
                Id = id,
                Name = Str(g, "name"),
                AcClass = StrOr(g, "acClass", "unknown"),
                AcName = Str(g, "acName"),
                GpnPolicy = StrOr(g, "gpnPolicy", "manual-only"),
                RegionHint = Str(g, "region"),
                Genre = Str(g, "genre"),
                Tier = g.TryGetProperty("tier", out var tier) && tier.ValueKind == JsonValueKind.Number ? tier.GetInt32() : 3,
                SteamAppId = g.TryGetProperty("steamAppId", out var steam) && steam.ValueKind == JsonValueKind.Number ? steam.GetInt32() : 0,
                OnlineMultiplayer = !(g.TryGetProperty("online", out var online) && online.ValueKind == JsonValueKind.False),
                MenuEngageSafe = g.TryGetProperty("menuEngageSafe", out var menu) && menu.ValueKind == JsonValueKind.True,
                Engine = GameEngineDetector.ParseCatalogEngine(Str(g, "engine")),
            };
            StrArr(g, "matchNames", entry.MatchNames);
            StrArr(g, "processNames", entry.ProcessNames);
            StrArr(g, "packages", entry.Packages);
            StrArr(g, "tcpPorts", entry.TcpPorts);
            StrArr(g, "udpPorts", entry.UdpPorts);
            StrArr(g, "serverCidrs", entry.KnownServerCidrs);
            // A row with no match names still gets its lower-cased full name, so Resolve can find
            // it.
            if (entry.MatchNames.Count == 0 && entry.Name != "") entry.MatchNames.Add(entry.Name.ToLowerInvariant());
            list.Add(entry);
        }
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static string StrOr(JsonElement e, string name, string dflt)
    {
        var s = Str(e, name);
        return s == "" ? dflt : s;
    }
    private static void StrArr(JsonElement e, string name, List<string> into)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return;
        foreach (var s in v.EnumerateArray())
        {
            // A null element yields null and is skipped. Any other non-string element throws,
            // which ends the read through ParseBlob's catch.
            var value = s.GetString();
            if (!string.IsNullOrWhiteSpace(value)) into.Add(value);
        }
    }

    /// <summary>
    /// The markers are stripped before lowering and case-sensitively, so "Valorant (PC)" becomes
    /// "valorant" while "(pc)" survives.
    /// </summary>
    private static string Normalize(string s) => s.Replace("(emulator)", "").Replace("(PC)", "").Trim().ToLowerInvariant();

    private void LoadCache()
    {
        try
        {
            if (!File.Exists(_cachePath)) return;
            var list = ParseBlob(File.ReadAllBytes(_cachePath), out var disabled);
            if (list.Count > 0 || disabled.Count > 0)
            { MergeServer(list, disabled); _fetchedUtc = File.GetLastWriteTimeUtc(_cachePath); }
        }
        catch { }
    }

    private void SaveCache(string jsonText)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            // A failed write is swallowed; the refresh still counts as successful.
            File.WriteAllText(_cachePath, jsonText);
        }
        catch { }
    }

    // ---- first-boot seed (the server catalog is merged on top on refresh) ----
    private static List<GameCatalogEntry> BuiltInSeed()
    {
        var list = new List<GameCatalogEntry>
        {
            Mobile("pubg-mobile", "PUBG Mobile / BGMI", "IN", new[] { "com.tencent.ig", "com.pubg.imobile" }, "kernel", "Tencent ACE / Krafton Anti-Cheat", "pubg", "bgmi"),
            Mobile("codm", "Call of Duty: Mobile", "SG", new[] { "com.activision.callofduty.shooter" }, "kernel", "Activision/Tencent (TiMi) in-house anti-cheat", "call of duty: mobile", "codm", "cod mobile"),
            Mobile("freefire", "Free Fire / Free Fire MAX", "SG", new[] { "com.dts.freefiremax", "com.dts.freefireth" }, "kernel", "Garena Anti-Hack", "free fire"),
            Mobile("mlbb", "Mobile Legends: Bang Bang", "SG", new[] { "com.mobile.legends" }, "unknown", "Moonton anti-cheat (device-ID banning)", "mobile legends", "mlbb"),
        };
        var clashRoyale = Mobile("clashroyale", "Clash Royale", "SG", new[] { "com.supercell.clashroyale" }, "unknown", "", "clash royale");
        // The row stays in the catalog, so ById still finds it, but it is disabled.
        clashRoyale.Enabled = false;
        list.Add(clashRoyale);
        list.Add(Mobile("asphalt9", "Asphalt Legends - Racing Game", "SG", Array.Empty<string>(), "unknown", "", "asphalt"));
        list.Add(Mobile("aov", "Arena of Valor", "SG", Array.Empty<string>(), "kernel", "", "arena of valor", "aov"));
        // PC titles come from the same profile table the scanner uses, so the two cannot drift apart.
        foreach (var p in PcGameProfile.BuiltInProfiles) list.Add(FromPc(p));
        // Not in the PC profile table: keep it in the seed.
        if (!list.Any(e => string.Equals(e.Id, "rust", StringComparison.OrdinalIgnoreCase)))
            list.Add(new GameCatalogEntry
            {
                Id = "rust", Name = "Rust", AcClass = "kernel", AcName = "Easy Anti-Cheat", GpnPolicy = "manual-only",
                Genre = "OnlineAaa", Tier = 2, SteamAppId = 252490,
                MatchNames = { "rust" }, ProcessNames = { "RustClient" },
            });
        // This is first-wins de-duplication by case-insensitive id, so mobile rows and earlier
        // profile rows beat later duplicates. Without it, the ToDictionary calls would throw.
        return list.GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Every mobile seed row is manual-only, tier 1, genre "Emulator".
    /// </summary>
    private static GameCatalogEntry Mobile(string id, string name, string region, string[] packages, string acClass, string acName, params string[] match) => new()
    {
        Id = id,
        Name = name,
        RegionHint = region,
        AcClass = acClass,
        AcName = acName,
        GpnPolicy = "manual-only",
        Genre = "Emulator",
        Tier = 1,
        Mobile = true,
        OnlineMultiplayer = true,
        MatchNames = match.ToList(),
        Packages = packages.ToList(),
    };

    /// <summary>Build one catalog row from a profile-table row.</summary>
    internal static GameCatalogEntry FromPc(PcGameProfile p)
    {
        var (acClass, acName) = SeedClass(p);
        var entry = new GameCatalogEntry
        {
            Id = p.Id,
            Name = p.Name,
            Icon = p.Icon,
            AcClass = acClass,
            AcName = acName,
            GpnPolicy = "manual-only",
            Genre = CatalogGenre(p),
            Tier = 1,
            SteamAppId = p.SteamAppId,
            Launcher = p.Launcher.ToString(),
            OnlineMultiplayer = true,
            ProcessNames = p.ProcessNames.ToList(),
            TcpPorts = p.TcpPorts.ToList(),
            UdpPorts = p.UdpPorts.ToList(),
        };
        entry.MatchNames.Add(p.Name.ToLowerInvariant());
        // These are short aliases; a longer name in the same title still wins in Resolve.
        switch (p.Id)    // recognition aliases for the foreground-title matcher
        {
            case "pubgpc": entry.MatchNames.Add("pubg: battlegrounds"); entry.MatchNames.Add("battlegrounds"); entry.MatchNames.Add("pubg pc"); break;
            case "cod": entry.MatchNames.Add("call of duty hq"); entry.MatchNames.Add("modern warfare"); entry.MatchNames.Add("warzone"); break;
            case "apex": entry.MatchNames.Add("apex"); break;
            case "r6siege": entry.MatchNames.Add("rainbow six"); entry.MatchNames.Add("r6 siege"); break;
            case "tarkov": entry.MatchNames.Add("tarkov"); break;
            case "genshinpc": entry.MatchNames.Add("genshin"); break;
        }
        return entry;
    }

    /// <summary>Seed class for a PC profile: its class key plus the human-readable anti-cheat name.</summary>
    internal static (string acClass, string acName) SeedClass(PcGameProfile p)
    {
        // Overrides beat the AntiCheat mapping; their ids match case-insensitively.
        if (SeedClassOverrides.TryGetValue(p.Id, out var custom)) return custom;
        // Other maps to "unknown" but keeps the profile's own anti-cheat name, which MapAc would
        // drop.
        return p.AntiCheat != AntiCheatType.Other
            ? MapAc(p.AntiCheat)
            : ("unknown", p.AntiCheatName ?? "");
    }

    /// <summary>Map the profile table's own anti-cheat type to a catalog class.</summary>
    internal static (string acClass, string acName) MapAc(AntiCheatType ac) => ac switch
    {
        AntiCheatType.None          => ("none", ""),
        AntiCheatType.BattlEye      => ("kernel", "BattlEye"),
        AntiCheatType.EasyAntiCheat => ("kernel", "Easy Anti-Cheat"),
        AntiCheatType.Vanguard      => ("kernel", "Riot Vanguard"),
        AntiCheatType.Ricochet      => ("kernel", "Ricochet"),
        AntiCheatType.GameGuard     => ("kernel", "nProtect GameGuard"),
        AntiCheatType.Arbiter       => ("kernel", "Arbiter"),
        AntiCheatType.EaAntiCheat   => ("kernel", "EA AntiCheat"),
        AntiCheatType.NetEase       => ("kernel", "NetEase"),
        AntiCheatType.TencentAce    => ("kernel", "Tencent ACE"),
        AntiCheatType.Unknown       => ("unknown", ""),
        AntiCheatType.Other         => ("unknown", ""),
        _                           => ("unknown", ""),
    };

    /// <summary>Genre for a PC profile: legacy ids use the fixed table below, all others the settings recommender's genre.</summary>
    internal static string CatalogGenre(PcGameProfile p)
    {
        if (GameProfileData.LegacyPcIds.Contains(p.Id)) return GuessGenre(p.Id);
        return PcGameSettingsRecommender.GenreOf(p).ToString();
    }

    /// <summary>
    /// Any id not listed falls through to "SinglePlayerAaa".
    /// </summary>
    private static string GuessGenre(string id) => id switch
    {
        "valorant" or "cs2" or "cod" or "bf6" or "r6siege" or "thefinals" => "CompetitiveShooter",
        "fortnite" or "apex" or "pubgpc" or "deltaforce" or "arcraiders" => "BattleRoyale",
        "deadlock" or "lol" or "smite2" or "dota2" => "Moba",
        "destiny2" or "warframe" or "palworld" or "enlisted" or "ow2" or "dbd" or "oncehuman"
            or "gtav" or "naraka" or "eafc26" or "warthunder" or "squad" or "helldivers2" or "haloinfinite"
            or "marvelrivals" or "seaofthieves" or "worldoftanks" or "hellletloose" or "firstdescendant"
            or "grayzonewarfare" or "throneliberty" => "OnlineAaa",
        "minecraft" or "roblox" or "rocketleague" => "Casual",
        _ => "SinglePlayerAaa",
    };

    /// <summary>Seed rows that deviate from the bare MapAc(AntiCheat) translation, by id.</summary>
    internal static readonly IReadOnlyDictionary<string, (string acClass, string acName)> SeedClassOverrides =
        new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            // Entries such as cs2 map to "server", a class the bare type translation never
            // produces.
            ["genshinpc"]    = ("kernel", "miHoYo (kernel driver)"),
            ["ow2"]          = ("kernel", "Warden"),
            ["warframe"]     = ("kernel", ""),
            ["worldoftanks"] = ("kernel", ""),
            ["cs2"]          = ("server", "VAC"),
            ["dota2"]        = ("server", "VAC"),
            ["deadlock"]     = ("server", "VAC"),
            ["roblox"]       = ("unknown", "Hyperion"),
        };
}
