using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services
{
    /// <summary>
    /// Game-route service: finds the game's live server from its own flows, remembers servers and
    /// match ranges per game, and asks the relay backend to measure them.
    /// </summary>
    public sealed partial class GpnService : IDisposable
    {
        // ===============================================================
        // PERSISTENCE — per-game settings
        // ===============================================================
        private void LoadConfig()
        {
            try
            {
                if (!File.Exists(_cfgPath)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(_cfgPath));
                var root = doc.RootElement;
                _autoSwitch = root.TryGetProperty("autoSwitch", out var sw) && sw.ValueKind == JsonValueKind.True;
                // The two flags default differently: sharing is on unless the file stores an
                // explicit false, while auto-switch is off unless it stores an explicit true.
                _shareRouteIntel = !root.TryGetProperty("shareRouteIntel", out var cc) || cc.ValueKind != JsonValueKind.False;
                if (root.TryGetProperty("autoGames", out var ag) && ag.ValueKind == JsonValueKind.Array)
                    lock (_cfgLock)
                        foreach (var el in ag.EnumerateArray())
                        {
                            var n = el.GetString();
                            // Auto-game names are normalized through GameKey, the same as the keys
                            // used for lookup.
                            if (!string.IsNullOrWhiteSpace(n)) _autoGames.Add(GameKey(n!));
                        }
                // Manual per-game pins.
                if (root.TryGetProperty("pins", out var pins) && pins.ValueKind == JsonValueKind.Object)
                    lock (_cfgLock)
                        foreach (var p in pins.EnumerateObject())
                        {
                            var id = p.Value.GetString();
                            // Pin names are stored exactly as written, without going through
                            // GameKey.
                            if (!string.IsNullOrWhiteSpace(id)) _pins[p.Name] = id!;
                        }
                // The last server seen per game, and when.
                if (root.TryGetProperty("lastServers", out var lastServers)
                    && lastServers.ValueKind == JsonValueKind.Object)
                    lock (_cfgLock)
                        foreach (var p in lastServers.EnumerateObject())
                        {
                            // A bad row is skipped on its own, so one broken entry does not
                            // discard the other games' last servers.
                            try
                            {
                                // Rows without the mg flag are skipped.
                                if (!p.Value.TryGetProperty("mg", out var mgProp) || mgProp.ValueKind != JsonValueKind.True)
                                    continue;
                                var ip = Str(p.Value, "ip");
                                var port = p.Value.TryGetProperty("port", out var portProp) &&
                                           portProp.ValueKind == JsonValueKind.Number
                                    ? portProp.GetInt32() : 0;
                                // A missing timestamp becomes DateTime.MinValue, which always
                                // fails the 30-day check below, so the row is dropped.
                                var seen = p.Value.TryGetProperty("t", out var tProp) &&
                                           tProp.ValueKind == JsonValueKind.Number
                                    ? DateTimeOffset.FromUnixTimeSeconds(tProp.GetInt64()).UtcDateTime
                                    : DateTime.MinValue;
                                // Entries older than 30 days are dropped.
                                if (ip != "" && DateTime.UtcNow - seen < TimeSpan.FromDays(LastServerStaleDays))
                                    _lastServerByGame[p.Name] = (ip, port, seen);
                            }
                            catch { }
                        }
                // The network ranges each game's matches were seen on; a bad entry skips only itself.
                if (root.TryGetProperty("matchScopes", out var scopes)
                    && scopes.ValueKind == JsonValueKind.Object)
                {
                    var now = DateTime.UtcNow;
                    lock (_cfgLock)
                        foreach (var p in scopes.EnumerateObject())
                        {
                            try
                            {
                                // The current time is read once before the loop and passed to
                                // every entry, so all scopes are aged against the same instant.
                                var nets = MatchScope.FromStored(p.Value, now);
                                if (nets.Count > 0) _matchScopes[GameKey(p.Name)] = nets;
                            }
                            catch { }
                        }
                }
            }
            catch { }
        }

        private void SaveConfig()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_cfgPath)!);
                string[] names;
                Dictionary<string, string> pinsCopy;
                Dictionary<string, object> lastOut;
                Dictionary<string, object[]> scopesOut;
                // The dictionaries are copied under the lock and the file is written outside it,
                // so slow disk I/O never holds up readers of the settings.
                lock (_cfgLock)
                {
                    names = _autoGames.ToArray();
                    pinsCopy = new Dictionary<string, string>(_pins);
                    // Every row is written with mg = true, because LoadConfig skips any row that
                    // lacks that flag. The time is written as Unix seconds taken as UTC.
                    lastOut = _lastServerByGame.ToDictionary(
                        kv => kv.Key,
                        kv => (object)new { ip = kv.Value.Item1, port = kv.Value.Item2,
                                            t = new DateTimeOffset(kv.Value.Item3, TimeSpan.Zero).ToUnixTimeSeconds(),
                                            mg = true });
                    // Empty scope lists are left out of the file. When loading, an entry with no
                    // nets is dropped in the same way.
                    scopesOut = _matchScopes
                        .Where(kv => kv.Value.Count > 0)
                        .ToDictionary(kv => kv.Key, kv => MatchScope.ToStored(kv.Value));
                }
                // On failure the exception is swallowed, so the earlier file, if any, stays on
                // disk and the in-memory state is unchanged.
                File.WriteAllText(_cfgPath,
                    JsonSerializer.Serialize(new { autoSwitch = _autoSwitch, shareRouteIntel = _shareRouteIntel, autoGames = names, pins = pinsCopy, lastServers = lastOut, matchScopes = scopesOut }));
            }
            catch { }
        }

        public event Action<string> OnLog;

        /// <summary>True while any client's detection window (or the daemon's own probe) holds the trace open.</summary>
        public bool DetectionRunning => Volatile.Read(ref _detectReasons) != 0;

        public bool UdpMonitorLive => _udp.IsRunning;
        public string DetectionError => _udp.LastError;

        /// <summary>Detection window. Called at setup / monitoring stage.</summary>
        public void StartDetection(GpnDetectReason reason = GpnDetectReason.View)
        {
            lock (_detectLock)
            {
                // Multiple clients and the daemon's own probe may start detection; the trace stays
                // up while any of them holds it. A repeated probe start logs only a changed line.
                if (_disposed) return;
                var before = _detectReasons;
                _detectReasons = before | (int)reason;
                // Only the first claim starts the monitor: if another reason was already held, the
                // trace is already up. A zero reason value leaves the mask empty, so nothing
                // starts.
                if (before != 0 || _detectReasons == 0) return;
                _udp.Start();
                var started = _udp.IsRunning
                    ? "Detection started — watching live UDP game flows."
                    : "Detection started (TCP only — UDP monitor unavailable: " + (_udp.LastError ?? "no kernel session") + ").";
                // Auto-probe starts repeat often, so they log only when the start line differs
                // from the last one. Starts for other reasons always log.
                if (reason != GpnDetectReason.AutoProbe || started != _lastDetectStartLine) Log(started);
                _lastDetectStartLine = started;
            }
        }

        /// <summary>Detection stop. Each reason releases only its own claim.</summary>
        public void StopDetection(GpnDetectReason reason = GpnDetectReason.View)
        {
            lock (_detectLock)
            {
                var before = _detectReasons;
                // Clearing only this reason's bit keeps the others' claims. For example,
                // View|AutoProbe minus View leaves AutoProbe, and the trace stays up.
                _detectReasons = before & ~(int)reason;
                // The monitor is stopped and reset only when the last claimant releases.
                if (before == 0 || _detectReasons != 0) return;
                _udp.Stop();
                // The reset runs after the stop so that flows gathered in this window don't carry
                // into the next one.
                _udp.Reset();
            }
        }

        /// <summary>Awaitable toggle wrappers for a client's view hold.</summary>
        public Task StartDetectionFromViewAsync() =>
            QueueViewClaim(() => StartDetection(GpnDetectReason.View));
        public Task StopDetectionFromViewAsync() =>
            QueueViewClaim(() => StopDetection(GpnDetectReason.View));

        /// <summary>Serialize per-client view holds; queued work becomes inert once disposed.</summary>
        private Task QueueViewClaim(Action action)
        {
            lock (_viewClaimLock)
            {
                // Each claim is chained onto the previous one, so a client's start and stop run in
                // the order they were queued, even when they are called from different threads.
                _viewClaim = _viewClaim.ContinueWith(
                    _ =>
                    {
                        // Swallowing errors here keeps the chain alive. A faulted link would not
                        // block later claims, because the continuation runs whatever the outcome,
                        // but the task returned to the caller would fault.
                        try { if (!_disposed) action(); }
                        catch { }
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default);
                return _viewClaim;
            }
        }

        /// <summary>
        /// PID set for flow monitoring: the tracked game and emulator, every emulator engine process,
        /// and same-name siblings of a tracked process that pass <see cref="SiblingCounts"/>.
        /// </summary>
        public HashSet<int> BuildTargetPids()
        {
            var pids = new HashSet<int>();
            // A zero PID means nothing is tracked. The process with ID zero is skipped below, so
            // an untracked slot never matches.
            var emulatorPid = MainWindow.Guardian?.LastEmulatorPid ?? 0;
            var gamePid = MainWindow.Guardian?.LastGamePid ?? 0;
            var seeds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Process[] all = null;
            try
            {
                all = Process.GetProcesses();
                var profiles = PcGameProfile.BuiltInProfiles;

                // The owner of each shared-name seed, queried once.
                var seedOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in all)
                {
                    try
                    {
                        // The first pass collects only the tracked processes, whose names become
                        // the seeds for the sibling search.
                        if (p.Id == 0 || (p.Id != emulatorPid && p.Id != gamePid)) continue;
                        pids.Add(p.Id);
                        seeds.Add(p.ProcessName);
                        // The sibling owner is looked up once per shared seed name, so it isn't
                        // queried again for every same-name process in the second pass.
                        if (GameProcessPolicy.IsSharedGameName(p.ProcessName))
                            seedOwners[p.ProcessName] = profiles.SiblingOwnerId(p);
                    }
                    catch { }
                }

                foreach (var p in all)
                {
                    try
                    {
                        var name = p.ProcessName;
                        // Emulator engine processes are always included, whether or not they match
                        // a seed.
                        if (EmulatorEngineNames.Contains(name))
                        {
                            pids.Add(p.Id);
                            continue;
                        }
                        if (!seeds.Contains(name)) continue;
                        var tracked = seedOwners.GetValueOrDefault(name);
                        // The owner lookup is passed in as a delegate, so it runs only for shared
                        // names that have a known tracked owner.
                        if (SiblingCounts(name, tracked, () => profiles.SiblingOwnerId(p), GameProcessPolicy.IsSharedGameName))
                            pids.Add(p.Id);
                    }
                    catch { }
                }
            }
            catch { }
            finally
            {
                // Each Process object is disposed, including the ones that were skipped, because
                // GetProcesses returns an object for every process.
                if (all != null)
                    foreach (var p in all)
                    {
                        try { p.Dispose(); } catch { }
                    }
            }

            return pids;
        }

        /// <summary>
        /// Whether a same-name sibling counts. A non-shared name always does; a shared name counts
        /// only when the tracked owner is known and the sibling's owner reads as the same one.
        /// </summary>
        internal static bool SiblingCounts(string name, string trackedOwnerId, Func<string> siblingOwnerId, Func<string, bool> isShared)
        {
            if (!isShared(name)) return true;
            // An unknown tracked owner rejects every shared-name sibling, so unrelated games that
            // share a process name are not pulled in.
            if (trackedOwnerId == null) return false;
            string owner;
            // An owner lookup that fails counts as no match, because a null owner never equals a
            // non-null tracked ID.
            try { owner = siblingOwnerId(); }
            catch { owner = null; }
            return string.Equals(owner, trackedOwnerId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The active server: a match-grade UDP flow inside the game's known ranges first, then the
        /// strongest match-grade flow, then the top UDP flow, and finally a TCP guess.
        /// </summary>
        public DetectedServer DetectServer()
        {
            var targetPids = BuildTargetPids();
            // With no target PIDs there is nothing to watch, so no guess is made.
            if (targetPids.Count == 0)
                return null;
            _udp.SetTargetPids(targetPids);

            var game = MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator;
            var catalogCidrs = Games.ConnectFirstCidrs(game);
            // The match server is recorded before the detection choice below, so a new server gets
            // reported, surveyed and learned even when an earlier tier returns first.
            NoteMatchServer(game, catalogCidrs);
            // Known ranges: a match-grade flow inside them is the identified match.
            if (catalogCidrs.Count > 0)
            {
                var top = _udp.GetActiveServers(MatchGradeWindowBytes, 20)
                    .Where(f => IsServerInCidrs(f.Ip, catalogCidrs)).ToList();
                // Only the first in-range flow among the top 20 is used, and it is marked both
                // catalog-confirmed and match-grade.
                if (top.Count > 0) return new DetectedServer(top[0].Ip, top[0].Port, ServerDetectSource.UdpFlow) { CatalogConfirmed = true, MatchGrade = true };
            }

            var strong = _udp.GetTopServer(20, MatchGradeWindowBytes);
            if (strong.HasValue)
                return new DetectedServer(strong.Value.Ip, strong.Value.Port, ServerDetectSource.UdpFlow) { MatchGrade = true };

            var raw = _udp.GetTopServer(20);
            if (raw.HasValue)
                return new DetectedServer(raw.Value.Ip, raw.Value.Port, ServerDetectSource.UdpFlow);

            // The TCP guess is the last resort, for when the UDP monitor found no flows at all.
            var tcp = ConnectionInspector.GuessGameServer(targetPids);
            if (tcp != null) return new DetectedServer(tcp.Ip, tcp.Port, ServerDetectSource.TcpControl);
            return null;
        }

        /// <summary>Measure a detected server.</summary>
        public Task<LatencyStats> MeasureDirectAsync(DetectedServer server) =>
            EngagedNow
                ? ShadowProbe.MeasureDirectAsync(server, _baseDirect?.Method ?? ProbeMethod.TcpConnect,
                                                 QualityProbeCount, timeoutMs: 1000)
                : NetMeasure.ProbeAsync(server.Ip, QualityProbeCount, timeoutMs: QualityProbeTimeoutMs,
                                        intervalMs: 25, tcpFallbackPort: server.TcpFallbackPort);

        /// <summary>Whether <see cref="MeasureDirectAsync"/> can measure right now.</summary>
        public bool CanMeasureDirect => !EngagedNow || ShadowProbe.Available;

        private void RememberServer(string game, DetectedServer server)
        {
            if (string.IsNullOrWhiteSpace(game) || !ServerEvidence.IsLearnable(server)) return;
            var key = GameKey(game);
            bool changed;
            lock (_cfgLock)
            {
                // Persist only on change.
                changed = !_lastServerByGame.TryGetValue(key, out var prev) || prev.Item1 != server.Ip;
                _lastServerByGame[key] = (server.Ip, server.Port, DateTime.UtcNow);
            }
            if (changed) SaveConfig();
        }

        /// <summary>
        /// Remember the match server off an observed flow, and on a new one report it, survey it
        /// and learn its range.
        /// </summary>
        private void NoteMatchServer(string game, IReadOnlyList<string> knownCidrs = null)
        {
            if (string.IsNullOrWhiteSpace(game)) return;
            var cidrs = knownCidrs ?? Games.ConnectFirstCidrs(game);
            // A null scope means the game has no catalog ranges, so any match-grade flow can
            // qualify.
            Func<string, bool> scoped = cidrs.Count > 0 ? ip => IsServerInCidrs(ip, cidrs) : null;
            var flows = _udp.GetMatchFlows(MatchGradeWindowBytes, 20);
            var key = GameKey(game);
            ServerEvidence.MatchRecord? seenRec = default;
            lock (_recentMatchLock)
            {
                var prev = _recentMatchServer.TryGetValue(key, out var p)
                    ? (ServerEvidence.MatchRecord?)new ServerEvidence.MatchRecord(p.Item1, p.Item2, p.Item3)
                    : null;
                // A record is kept only when NextMatchRecord returns one that differs from the
                // previous record, so a repeat sighting does not trigger a report again.
                if (ServerEvidence.NextMatchRecord(prev, flows, scoped, DateTime.UtcNow) is { } rec
                    && rec != prev)
                {
                    _recentMatchServer[key] = (rec.Ip, rec.Port, rec.SeenUtc);
                    seenRec = rec;
                }
            }
            // The report, the survey and the learning happen outside the lock, because each of
            // them may do I/O or take other locks.
            if (seenRec is { } sr) MaybeReportRouteTarget(sr.Ip, sr.Port);
            if (seenRec is { } asked) MaybeSurveyMatchServer(asked.Ip, asked.Port);
            if (seenRec is { } learned) LearnMatchScope(key, learned, cidrs);
        }

        /// <summary>
        /// Record that a game's matches are answered from this range, when learning is allowed for it.
        /// </summary>
        private void LearnMatchScope(string key, ServerEvidence.MatchRecord rec, IReadOnlyList<string> catalogCidrs)
        {
            var relayHosts = MatchScope.RelayHosts(_knownRelays);
            if (!MatchScope.MayLearnFor(MainWindow.Guardian?.Detection, key, rec.Ip, catalogCidrs, relayHosts)) return;
            MatchScope.LearnResult learned;
            lock (_cfgLock)
            {
                _matchScopes.TryGetValue(key, out var nets);
                learned = MatchScope.Learn(nets, rec.Ip, rec.Port, DateTime.UtcNow, relayHosts);
                if (learned.Changed)
                {
                    // When learning leaves no nets, the key is removed rather than keeping an
                    // empty list, which matches how SaveConfig leaves out empty scopes.
                    if (learned.Nets.Count > 0) _matchScopes[key] = learned.Nets;
                    else _matchScopes.Remove(key);
                }
            }
            // Saving depends on learned.Persist, not on Changed, so a change that only affects
            // memory does not write to disk.
            if (learned.Persist) SaveConfig();
        }

        /// <summary>
        /// The ranges learned for this game, read under <see cref="_cfgLock"/>.
        /// </summary>
        private IReadOnlyList<MatchScope.Net> LearnedScopeFor(string game)
        {
            if (string.IsNullOrWhiteSpace(game)) return null;
            lock (_cfgLock)
                return _matchScopes.TryGetValue(GameKey(game), out var nets) ? nets : null;
        }

        /// <summary>
        /// Report a newly seen match server to the relay backend when sharing is on and a claim is granted.
        /// </summary>
        private void MaybeReportRouteTarget(string ip, int port)
        {
            if (!_shareRouteIntel) return;
            // The claim limits how often reports go out per server. The outcome is later given
            // back through Settle in ReportRouteTargetAsync.
            if (!_routeTargets.TryClaim(UltraEntitled, _shareRouteIntel, ip, port, DateTime.UtcNow))
                return;
            Task.Run(() => ReportRouteTargetAsync(ip, port));
        }

        private async Task ReportRouteTargetAsync(string ip, int port)
        {
            int? status = null;
            try
            {
                var body = RouteEdges.ReportBody(
                    MainWindow.AUTH_TOKEN,
                    MainWindow.LicMgr?.License?.MachineId ?? "",
                    ip, port);
                using var resp = await _http.PostAsync("https://api.relaynet.example/gpn/route-target",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                status = (int)resp.StatusCode;
            }
            catch { }

            // A null status, meaning an exception or no response, is passed to OutcomeOf so that
            // it is always settled and the claim is never left pending.
            var outcome = RouteEdges.OutcomeOf(status);
            _routeTargets.Settle(ip, outcome);

            // The failure is logged to the file only once, through TryFirst, so repeated failures
            // don't flood the log.
            if (outcome == RouteEdges.ReportOutcome.Failed && _routeTargetFailure.TryFirst())
                LogToFileOnly("Couldn't register this server for relay measurement — relays that haven't measured it are ranked on estimates.");
        }

        /// <summary>
        /// Start a background survey of a match server unless one is fresh or running.
        /// </summary>
        private void MaybeSurveyMatchServer(string ip, int port)
        {
            if (!_shareRouteIntel) return;
            var now = DateTime.UtcNow;
            if (_surveys.Fresh(ip, now) != null || _surveys.Running(ip) != null) return;   // this spot is being measured, or was just
            if (!_surveyClaims.TryClaim(UltraEntitled, _shareRouteIntel, ip, port, now)) return;
            _surveys.Start(ip, () => Task.Run(() => SurveyAsync(ip, RouteSurvey.BackgroundBudget)));
        }

        /// <summary>
        /// The survey for this run's server: a fresh result, the running survey, a new one, or null
        /// when sharing is off or no claim is granted.
        /// </summary>
        private Task<SurveyResult> StartRunSurvey(DetectedServer server)
        {
            if (!_shareRouteIntel) return null;
            var now = DateTime.UtcNow;
            // A fresh cached result is wrapped as a finished task, so callers always await the
            // same way.
            if (_surveys.Fresh(server.Ip, now) is { } knownTask) return Task.FromResult(knownTask);
            if (_surveys.Running(server.Ip) is { } running) return running;
            // Null means no survey. RankOnSurveyAsync treats a null task as having nothing to rank
            // on.
            if (!_surveyClaims.TryClaim(UltraEntitled, _shareRouteIntel, server.Ip, server.Port, now)) return null;

            return _surveys.Start(server.Ip, () => Task.Run(() => SurveyAsync(server.Ip, RouteSurvey.RunBudget)));
        }

        /// <summary>
        /// Wait for the survey within the run budget and attach its readings to the relays.
        /// </summary>
        private async Task RankOnSurveyAsync(Task<SurveyResult> surveyTask, DateTime askedUtc,
            DetectedServer server, List<RelayInfo> relays)
        {
            if (surveyTask == null) return;

            // The wait budget counts from askedUtc, not from now, so time spent before this call
            // uses up the run budget. If the wait comes back empty, a result the survey may have
            // stored in the meantime is used.
            var survey = await RouteSurvey.AwaitBounded(
                           surveyTask,
                           askedUtc + RouteSurvey.RunBudget - DateTime.UtcNow)
                       ?? _surveys.Fresh(server.Ip, DateTime.UtcNow);
            if (survey == null || survey.Asked == 0)
            {
                // DarkKnown suppresses the log line when the backend is already known to be
                // unavailable.
                if (!_surveyClaims.DarkKnown(DateTime.UtcNow))
                    LogToFileOnly("Route survey: no relay had answered in time, so the ranking stands on the relays' older readings.");
                return;
            }

            RouteSurvey.Attach(relays, survey);
            LogToFileOnly(RouteSurvey.SummaryLine(survey, DateTime.UtcNow));
        }

        /// <summary>
        /// One request, then polling for results until complete, the ticket is gone or the budget runs out.
        /// </summary>
        private async Task<SurveyResult> SurveyAsync(string ip, TimeSpan budget)
        {
            SurveyResult result = null;
            // The deadline covers both the request and all of the polling, so the whole survey
            // stays within the budget.
            var deadline = DateTime.UtcNow + budget;
            int? status = null;
            // The ticket starts empty so that it is always assigned. It is used only when the
            // outcome is Accepted, which requires a ticket that parsed.
            string ticket = "";
            TimeSpan? limitedFor = null;
            try
            {
                using var cts = new CancellationTokenSource(budget);
                var body = RouteSurvey.RequestBody(
                    MainWindow.AUTH_TOKEN,
                    MainWindow.LicMgr?.License?.MachineId ?? "",
                    ip);
                using var resp = await _http.PostAsync("https://api.relaynet.example/gpn/survey",
                    new StringContent(body, Encoding.UTF8, "application/json"), cts.Token);
                status = (int)resp.StatusCode;
                if (resp.IsSuccessStatusCode && !RouteSurvey.TryParseTicket(
                        await resp.Content.ReadAsStringAsync(cts.Token), out ticket, out bool dark))
                    status = null;                       // malformed accept → Failed, not Accepted-with-no-ticket
                else if (status == (int)System.Net.HttpStatusCode.TooManyRequests)
                    limitedFor = RouteSurvey.LimitedHold(
                        await resp.Content.ReadAsStringAsync(cts.Token),
                        resp.Headers.TryGetValues("Retry-After", out var ra) ? ra.FirstOrDefault() : null);
            }
            catch { status = status == (int)System.Net.HttpStatusCode.TooManyRequests ? status : null; }
                                                         // a client timeout/transport drop is not a 429

            var outcome = RouteSurvey.OutcomeOf(status);
            // The claim is settled before any polling, so other callers see the request's outcome
            // right away. A 429 carries its hold time.
            _surveyClaims.Settle(ip, outcome, DateTime.UtcNow, limitedFor);
            if (outcome != RouteSurvey.RequestOutcome.Accepted)
            {
                if (outcome == RouteSurvey.RequestOutcome.Failed && _surveyFailure.TryFirst())
                    LogToFileOnly("Couldn't ask the relays to measure this server right now — relays are ranked on their older readings.");
                return null;
            }

            SurveyResult last = null;
            while (!_disposed)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) break;
                try
                {
                    using var cts = new CancellationTokenSource(left);
                    using var resp = await _http.PostAsync("https://api.relaynet.example/gpn/survey/read",
                        new StringContent(RouteSurvey.ReadBody(MainWindow.AUTH_TOKEN, ticket), Encoding.UTF8, "application/json"), cts.Token);
                    // A 404 means the ticket is gone, so polling stops and the best reading so far
                    // is kept.
                    if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) break;
                    if (resp.IsSuccessStatusCode)
                        result = RouteSurvey.ParseResult(
                            await resp.Content.ReadAsStringAsync(cts.Token), ip, DateTime.UtcNow);
                    // Keep the most complete reading seen, never a regression.
                    if (result != null && RouteSurvey.Improves(last, result))
                    {
                        last = result;
                        _surveys.Put(result);
                    }
                }
                catch { }
                // The result is cleared on every pass, so a failed read cannot re-submit the
                // previous reading.
                result = null;
                if (RouteSurvey.Complete(last)) break;
                var wait = deadline - DateTime.UtcNow;
                if (wait <= TimeSpan.Zero) break;
                // The final sleep is capped at the remaining time, so the loop never waits past
                // the deadline.
                try { await Task.Delay(wait < RouteSurvey.PollEvery ? wait : RouteSurvey.PollEvery); } catch { }
            }
            return last;
        }

        /// <summary>
        /// Recent endpoint for a game.
        /// </summary>
        private DetectedServer RecentMatchServerFor(string game)
        {
            if (string.IsNullOrWhiteSpace(game)) return null;
            lock (_recentMatchLock)
                return _recentMatchServer.TryGetValue(GameKey(game), out var r)
                    ? new DetectedServer(r.Item1, r.Item2, ServerDetectSource.UdpFlow)
                      { MatchGrade = true, SeenUtc = r.Item3 }
                    : null;
        }

        private ServerEvidence.RunTarget ResolveRunTarget(DetectedServer live, string game) =>
            ResolveRunTarget(live, game, (MainWindow.Guardian?.LastEmulatorPid ?? 0) > 0);
    }
}
