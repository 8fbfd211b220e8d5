/*
 * Runs one Smart Route check for a detected game server and decides whether to route it through a
 * WireGuard relay tunnel or stay direct. RunSmartRouteAsync first rejects app shutdown and
 * overlapping runs using the _routeBusy flag, then works out which server to test. If a match is
 * live, it only measures the direct path and relay distances, then queues a full run for the match
 * break. Otherwise it checks engagement blockers and game policy, probes the direct path, narrows
 * and orders relays with RouteFunnel, and tests the planned relays one at a time, stopping at the
 * first one ConnectionBrain judges a winner. A winner stays engaged and the service's
 * engaged-route fields are reset around it; without one the tunnel is dropped and the verdict
 * explains why, while AddRelayRows turns relay/endpoint-latency pairs into session rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services
{
    public sealed partial class GpnService : IDisposable
    {
        /// <summary>
        /// Measures the direct path to the server, tests the planned relays through a tunnel
        /// and keeps a relay only when it beats the direct route. Never switches mid-match.
        /// </summary>
        public async Task<GpnSession> RunSmartRouteAsync(DetectedServer server, GpnRunOptions? opts = null)
        {
            // Returns before the busy flag is taken, so nothing has to be released and the finally
            // block below does not run.
            if (AppEdition.IsStore)
                return StoreEditionRefusedRun(server);

            // Null options become defaults, so everything below reads opts without null checks.
            opts ??= new GpnRunOptions();
            var session = new GpnSession { Server = server };

            // Also checked before the busy flag is taken, so a closing app returns without
            // touching _routeBusy or the finally block.
            if (_disposed)
            {
                session.Verdict = "Cancelled - app closing.";
                return session;
            }

            // Atomically sets _routeBusy from 0 to 1; if it was already 1, another run owns it and
            // this call returns at once with GuardBusy set instead of waiting. Only a call that
            // won the exchange enters the try, so only that call clears the flag in finally.
            if (Interlocked.CompareExchange(ref _routeBusy, 1, 0) != 0)
            {
                session.Verdict = "Smart Route is already measuring - hang on.";
                session.GuardBusy = true;
                return session;
            }

            // Drops any disengage request left over from before this run, so the finally block
            // acts only on requests made while this run was measuring.
            Interlocked.Exchange(ref _disengagePending, 0);

            // Game name, or the active emulator when no game is known; null when Guardian is null
            // or neither is set. It keys remembered servers and queued runs.
            string? runGame = MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator;
            // With opts.ServerIsAnchor set, the passed server is not stored against this game.
            if (!opts.ServerIsAnchor)
                RememberServer(runGame, server);

            try
            {
                // Starts detection tagged with the Run reason on a pool thread; the finally block
                // stops the same reason, so every run that gets this far pairs a start with a
                // stop.
                await Task.Run(() => StartDetection(GpnDetectReason.Run));
                NoteMatchServer(runGame, null);

                // A Remembered target replaces both the local server and session.Server with the
                // stored one; other target kinds keep the server that was passed in.
                var target = ResolveRunTarget(server, runGame);
                if (target.Kind == ServerEvidence.RunTargetKind.Remembered)
                {
                    server = target.Server;
                    session.Server = server;
                }

                // A live match: measure what we can, but queue the real test for the break.
                if (IsMatchLive(server))
                {
                    // Set before either branch so every live-match return reports that the run was
                    // queued for the break.
                    session.QueuedForBoundary = true;

                    // With a relay already engaged, nothing is probed: the current tunnel is left
                    // as it is and the full run is queued.
                    if (EngagedNow)
                    {
                        QueuePendingRun(runGame, opts);
                        session.Verdict = "Match in progress — holding your current route (Smart Route never switches mid-match). Re-testing at the match break.";
                        Log(session.Verdict);
                        return session;
                    }

                    // Only Live and PcTcp targets are probed during a match; other kinds skip
                    // straight to queuing.
                    bool measureNow = target.Kind == ServerEvidence.RunTargetKind.Live ||
                                      target.Kind == ServerEvidence.RunTargetKind.PcTcp;
                    if (measureNow)
                    {
                        // A failing VPN check is ignored and leaves OtherVpn unassigned rather
                        // than stopping the measurement.
                        try
                        {
                            session.OtherVpn = await Task.Run(() => VpnDetector.DetectOtherVpn()) ?? "";
                        }
                        catch
                        {
                        }

                        var matchRelays = await FetchRelaysAsync(null);
                        // Unlike the full test below, Measured here is true only when the direct
                        // path actually answered.
                        session.Direct = await NetMeasure.ProbeAsync(server.Ip, QualityProbeCount, QualityProbeTimeoutMs, 25, server.TcpFallbackPort, ProbeMethod.Auto);
                        session.Measured = session.Direct.Reachable;

                        // These rows carry only the endpoint ping and are never marked Tested,
                        // because no tunnel is brought up mid-match.
                        if (matchRelays.Count > 0)
                        {
                            foreach (var (relay, endpointMs) in ApplyTrouble(await OrderByPingAsync(matchRelays, server.Ip, null), runGame))
                            {
                                session.Relays.Add(new RelayResult
                                {
                                    Id = relay.Id,
                                    City = relay.City,
                                    Region = relay.Region,
                                    EndpointMs = endpointMs
                                });
                            }
                        }
                    }

                    // Queued whether or not anything was measured, so the break always brings a
                    // full test.
                    QueuePendingRun(runGame, opts);
                    // The direct median is shown with F0, so a 47.6 ms median reads as "(48 ms)";
                    // an unreachable or unmeasured path uses the shorter text.
                    session.Verdict = session.Direct != null && session.Direct.Reachable
                        ? $"Match in progress — measured your direct path ({session.Direct.MedianMs:F0} ms), no switch mid-match. Smart Route runs the full test at the match break."
                        : "Match in progress — no switch mid-match. Smart Route runs the full test at the match break.";
                    Log(session.Verdict);
                    // A route sample is reported only when probes were actually taken.
                    if (measureNow)
                        ReportRouteSampleAsync(session);
                    return session;
                }

                // No server evidence yet: wait for the next match.
                if (target.Kind == ServerEvidence.RunTargetKind.None)
                {
                    // Marks the session as waiting; no probe or relay fetch happens on this path.
                    session.AwaitingMatch = true;
                    // The verdict text depends on whether _udp is running and on how long ago this
                    // game's last match was seen.
                    session.Verdict = ServerEvidence.AwaitingMatchVerdict(runGame, _udp.IsRunning, LastMatchAge(runGame));
                    if (_udp.IsRunning)
                        session.Hint = "Keep Smart Route open during your next match, or start a test while the match is on — it then tests against that match's server at the break.";
                    Log(session.Verdict);
                    return session;
                }

                if (target.Kind == ServerEvidence.RunTargetKind.Remembered)
                    Log(ServerEvidence.RememberedLine(server, target.Age));

                // An engaged tunnel is dropped before the direct probe, so the baseline below is
                // not taken while a relay is engaged.
                if (IsEngaged)
                    await Task.Run(() => DisengageCoreAsync("stopped"));

                try
                {
                    session.OtherVpn = await Task.Run(() => VpnDetector.DetectOtherVpn()) ?? "";
                }
                catch
                {
                }

                // Relies on OtherVpn being "" when no VPN was found; the `?? ""` above turns a
                // null result into "".
                if (session.OtherVpn != "")
                    Log("Heads-up: " + session.OtherVpn + " is routing this PC's traffic — your direct ping includes its detour, and its kill switch may block relay tests.");

                var relays = await FetchRelaysAsync(RouteEdges.LegsRequestIp(UltraEntitled, _shareRouteIntel, server.Ip));

                // Returns a user-facing refusal, or null when nothing blocks. Inputs cover country
                // availability, CanEngage, whether WireGuard is installed, the fetched relay count
                // and the license flags, and all are checked before any probe is sent.
                string? blocked = EngageBlockVerdict(
                    _countryUnavailable,
                    CanEngage,
                    _wg.IsWireGuardInstalled,
                    relays.Count,
                    _gpnEnabled,
                    _gpnFreeForPro,
                    MainWindow.LicMgr?.License?.IsPro ?? false);
                if (blocked != null)
                {
                    session.Verdict = blocked;
                    return session;
                }

                // Re-reads the game name; it decides the policy, the genre weights, the learned
                // scope and the game key stored when engaging.
                string? gameName = MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator;
                var policy = Games.Decide(gameName);
                if (policy == GpnAutoPolicy.Blocked)
                {
                    session.Verdict = "Smart Route is disabled for this game.";
                    return session;
                }
                // ManualOnly games go on only with opts.ManualConsent; any other non-Blocked
                // policy passes.
                if (policy == GpnAutoPolicy.ManualOnly && !opts.ManualConsent)
                {
                    session.Verdict = "This game needs your explicit confirmation first (" + Games.BadgeFor(gameName) + ").";
                    return session;
                }

                // Stored in _weights and passed to ConnectionBrain.Decide for every relay judged
                // below.
                _weights = ConnectionWeights.ForGenre(MainWindow.GameCat?.Resolve(gameName)?.Genre);
                // Built from the full fetched list plus _knownRelays before pinning narrows the
                // list, so the match scope still knows every relay host.
                var relayHosts = MatchScope.RelayHosts(relays.Concat(_knownRelays));

                // A pinned relay is the only one tested.
                bool pinned = false;
                // An unknown pin id stops the run here: the pin is this relay or nothing.
                if (!string.IsNullOrEmpty(opts.PinRelayId))
                {
                    // Matches on exact Id; the first relay with that Id wins.
                    var pin = relays.FirstOrDefault(r => r.Id == opts.PinRelayId);
                    if (pin == null)
                    {
                        session.Verdict = "Your pinned relay isn't available right now — staying direct.";
                        return session;
                    }
                    // From here on the pinned relay is the only relay ordered, funnelled and
                    // tested.
                    relays = new List<RelayInfo> { pin };
                    pinned = true;
                }

                // The time the survey was requested, handed to RankOnSurveyAsync together with the
                // task.
                var surveyAskedUtc = DateTime.UtcNow;
                // Pinned runs skip the survey; otherwise the survey runs while the direct probe
                // below is taken, and is awaited only before ordering.
                Task<SurveyResult>? surveyTask = pinned ? null : StartRunSurvey(server);

                Log("Measuring direct path to " + server.Display + "…");
                int fbPort = server.TcpFallbackPort;
                session.Direct = await NetMeasure.ProbeAsync(server.Ip, QualityProbeCount, QualityProbeTimeoutMs, 25, fbPort, ProbeMethod.Auto);
                // Set even when the probe failed, so the session records that a full measurement
                // was attempted.
                session.Measured = true;

                // LostProbesLine gives null when there is nothing to report; otherwise the line
                // goes to the log file only.
                var lostLine = TunnelTestGate.LostProbesLine("Your direct path", session.Direct);
                if (lostLine != null)
                    LogToFileOnly(lostLine);

                if (!session.Direct.Reachable)
                {
                    session.Verdict = "Couldn't measure your direct path — this server answers neither ping nor a TCP connect from here, so there's no honest baseline to compare a relay against. Staying direct.";
                    return session;
                }

                // The probe method the direct path settled on is reused for every relay test, so
                // direct and relayed figures come from the same kind of probe.
                ProbeMethod method = session.Direct.Method;

                // The key pair is loaded or created once and cached in _keypair; the second check
                // catches a load that still produced nothing.
                if (!_keypair.HasValue)
                    _keypair = await LoadOrCreateKeypairAsync();
                if (!_keypair.HasValue)
                {
                    session.Verdict = "Couldn't generate a WireGuard key.";
                    return session;
                }

                // A non-empty override, with blank entries removed, replaces the match scope; an
                // empty list counts as no override.
                List<string>? cfCidrs = opts.AllowedCidrsOverride != null && opts.AllowedCidrsOverride.Count > 0
                    ? opts.AllowedCidrsOverride.Where(c => !string.IsNullOrWhiteSpace(c)).ToList()
                    : null;

                // An override, or _matchScopeOn being false, limits the scope to the server IP
                // alone.
                MatchScope.Frozen scope = cfCidrs == null && _matchScopeOn
                    ? MatchScope.Build(server.Ip, LearnedScopeFor(gameName), Games.ConnectFirstCidrs(gameName), relayHosts, DateTime.UtcNow)
                    : MatchScope.ServerOnly(server.Ip);
                if (scope.Widened)
                    LogToFileOnly(MatchScope.RouteLogLine(scope));

                // The allowed-IP string passed to every tunnel test; an override of two entries
                // becomes "a, b", otherwise the scope's AllowedIps is used.
                string cidr = cfCidrs != null ? string.Join(", ", cfCidrs) : scope.AllowedIps;

                // Keyed by reference, so relays with equal values keep separate entries;
                // OrderByPingAsync fills it and WithEvidence reads it.
                var rankInfo = new Dictionary<RelayInfo, RankedRelay>(ReferenceEqualityComparer.Instance);
                // Waits on the survey task (null for pinned runs) before relays are ordered by
                // ping.
                await RankOnSurveyAsync(surveyTask, surveyAskedUtc, server, relays);
                var ordered = ApplyTrouble(await OrderByPingAsync(relays, server.Ip, rankInfo), gameName);
                // An empty list after ordering and ApplyTrouble ends the run before the funnel,
                // which indexes into its lists.
                if (ordered.Count == 0)
                {
                    session.Verdict = "No relays available right now (fleet offline).";
                    return session;
                }

                // Splits the ordered relays into candidates and skipped relative to the direct
                // path; forcing a losing relay is allowed only for a pinned run with
                // ForceEngageLosing.
                FunnelResult funnel = RouteFunnel.Apply(ordered, session.Direct, pinned && opts.ForceEngageLosing);
                var candidates = WithEvidence(funnel.Candidates, rankInfo);
                LogToFileOnly(RouteFunnel.RankingLine(candidates, WithEvidence(funnel.Skipped, rankInfo), 6));
                if (funnel.Skipped.Count > 0)
                    Log(RouteFunnel.SkippedLine(funnel.Skipped, session.Direct.MedianMs));

                // Every relay is further than the direct path: nothing worth tunnelling through.
                if (funnel.NothingReachableLeft)
                {
                    // The first skipped relay is reported as the nearest one in the verdict and in
                    // the receipt below.
                    var (nearest, nearestMs) = funnel.Skipped[0];
                    AddRelayRows(session, funnel.Candidates.Concat(funnel.Skipped), pinned ? opts.PinRelayId : null);
                    // An unpinned run reports that direct is shortest; a pinned run reports that
                    // the pin is too far.
                    session.DirectShortest = !pinned;
                    session.PinTooFar = pinned;
                    session.Verdict = RouteFunnel.FloorVerdict(session.Direct.MedianMs, nearest.City, nearestMs, pinned);

                    // Pinned runs always get the unpin hint; unpinned runs get the closeness hint
                    // only when the direct median is under 40 ms.
                    if (pinned)
                        session.Hint = "Smart Route only tests your pinned relay for this game. Unpin it to let Smart Route try the nearest relays.";
                    else if (session.Direct.MedianMs < 40d)
                        session.Hint = "Your server is already close — no relay can beat a path this short. Auto Smart Route will still guard loss & jitter.";

                    var unmeasuredLine = RouteFunnel.UnmeasuredLine(funnel.Candidates);
                    if (unmeasuredLine != null)
                        LogToFileOnly(unmeasuredLine);

                    Log(session.Verdict);
                    // Pinned runs record no outcome receipt here, since only one relay was
                    // considered.
                    if (!pinned)
                        RecordOutcomeReceipt(session, "direct-shortest", null, nearestMs);
                    LastSession = session;
                    ReportRouteSampleAsync(session);
                    return session;
                }

                // The prediction is skipped for pinned runs and kept in _lastPredictRelayId for
                // later use.
                _lastPredictRelayId = pinned ? null : await PredictBestRelayAsync(server);

                // Each plan entry indexes into candidates and carries a slot; a predicted relay
                // placed first is announced in the log.
                var plan = RouteFunnel.PlanTests(candidates, _lastPredictRelayId, pinned);
                if (plan.Count > 0 && plan[0].Slot == TestSlot.Predicted)
                    Log("Slipstream: players like you win via " + candidates[plan[0].Index].Relay.City + " here — testing it first.");

                var planLine = RouteFunnel.PlanLine(candidates, plan);
                if (planLine != null)
                    Log(planLine);

                // Rows are added before testing, so each tested relay finds its own row by Id in
                // the loop.
                AddRelayRows(session, funnel.Candidates.Concat(funnel.Skipped), pinned ? opts.PinRelayId : null);

                LatencyStats? winStats = null;
                RelayInfo? winRelay = null;
                bool keptUp = false;
                var judged = new List<(RelayResult Row, LatencyStats Stats, BrainVerdict Verdict)>();
                // Started at the first test and never stopped, since Start on a running Stopwatch
                // has no effect, so the budget check sees total time since the first relay test
                // began.
                var testClock = new Stopwatch();

                for (int t = 0; t < plan.Count; t++)
                {
                    // Checked before each relay; any tunnel still up is dropped before returning.
                    if (_disposed)
                    {
                        await _wg.DisengageAsync();
                        session.Verdict = "Cancelled - app closing.";
                        return session;
                    }

                    // A match found between tests queues the run and returns; the previous relay's
                    // tunnel was already dropped at the end of its iteration.
                    if (IsMatchLive(server))
                    {
                        session.QueuedForBoundary = true;
                        QueuePendingRun(MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator, opts);
                        session.Verdict = "A match started mid-test — no switch mid-match. Smart Route re-tests at the next break.";
                        Log(session.Verdict);
                        return session;
                    }

                    // Once the budget refuses, the remaining planned tests are skipped and
                    // counted; for example, a plan of 4 stopped at t = 2 logs 2.
                    if (!RouteFunnel.BudgetAllowsNextTest(t, testClock.ElapsedMilliseconds))
                    {
                        Log(RouteFunnel.BudgetStopLine(plan.Count - t));
                        break;
                    }

                    testClock.Start();
                    var relay = candidates[plan[t].Index].Relay;
                    // First throws if no row has this Id; rows come from the same funnel lists as
                    // the plan, so the tested relay's row is expected to be present.
                    var row = session.Relays.First(x => x.Id == relay.Id);

                    Log("Testing " + relay.City + " (full path)…");
                    // Yields the relayed stats, whether the tunnel came up, whether a match began
                    // during the test, and an outcome code used for the log and the not-measured
                    // reason.
                    var (stats, tunnelUp, matchStarted, outcome) = await MeasureThroughRelayAsync(relay, server, cidr, method, fbPort);

                    if (matchStarted)
                    {
                        session.QueuedForBoundary = true;
                        QueuePendingRun(MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator, opts);
                        session.Verdict = "A match started mid-test — no switch mid-match. Smart Route re-tests at the next break.";
                        Log(session.Verdict);
                        return session;
                    }

                    row.Tested = true;
                    row.TunnelUp = tunnelUp;
                    row.Reachable = stats != null && stats.Reachable;
                    // -1 marks a relay that gave no median; loss and jitter are filled only when
                    // it was reachable.
                    row.Ms = row.Reachable ? stats!.MedianMs : -1d;
                    if (row.Reachable)
                    {
                        row.LossPercent = stats!.LossPercent;
                        row.JitterMs = stats.JitterMs;
                    }
                    // Empty when there is no reason to show, so the row never holds null.
                    row.NotMeasuredWhy = TunnelTestGate.NotMeasuredWhy(outcome, _disposed) ?? "";
                    Log(TunnelTestGate.ResultLine(relay.City, outcome, stats, _disposed));

                    // An unreachable relay gets NoComparison, whose Reason is expected to be empty
                    // so it cannot win below.
                    BrainVerdict verdict = row.Reachable
                        ? ConnectionBrain.Decide(session.Direct, stats, _weights, 8d)
                        : BrainVerdict.NoComparison(8d);
                    // Only reachable relays are collected, since only they have stats for the
                    // refusal lines written later.
                    if (row.Reachable)
                        judged.Add((row, stats!, verdict));

                    string reason = verdict.Reason;
                    // A non-empty reason means this relay beat direct: the loop stops with the
                    // tunnel left up, so later planned relays stay untested.
                    if (reason != "")
                    {
                        winStats = stats;
                        winRelay = relay;
                        keptUp = true;
                        _winReason = reason;
                        break;
                    }

                    // A pinned, forced run engages any reachable result even when it lost,
                    // recording "forced" as the reason.
                    if (pinned && opts.ForceEngageLosing && row.Reachable)
                    {
                        winStats = stats;
                        winRelay = relay;
                        keptUp = true;
                        _winReason = "forced";
                        break;
                    }

                    // A match that began during this test but was not flagged by the measurement
                    // is handled here.
                    if (IsMatchLive(server))
                    {
                        // Keep a working tunnel rather than drop the match onto a new path.
                        if (row.Reachable)
                        {
                            winStats = stats;
                            winRelay = relay;
                            keptUp = true;
                            _winReason = "match-guard";
                            break;
                        }

                        // An unreachable relay during a live match is torn down and released, and
                        // the run waits for the next break.
                        await _wg.DisengageAsync();
                        ReleasePeerAsync(relay.Id);
                        session.QueuedForBoundary = true;
                        QueuePendingRun(MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator, opts);
                        session.Verdict = "A match started mid-test — staying on your direct route, re-testing at the next break.";
                        Log(session.Verdict);
                        return session;
                    }

                    // A relay that did not win is torn down and its peer released before the next
                    // one is tested.
                    await _wg.DisengageAsync();
                    ReleasePeerAsync(relay.Id);
                }

                // The best row is the lowest tested, reachable median; it can differ from the
                // engaged relay, because the loop stops at the first winner.
                var best = session.Relays
                    .Where(r => r.Tested && r.Reachable)
                    .OrderBy(r => r.Ms)
                    .FirstOrDefault();
                if (best != null)
                    best.IsBest = true;

                session.Relay = winRelay;
                session.Relayed = winStats;

                // keptUp is only ever set together with winRelay, so this branch means a tunnel is
                // up on the winner.
                if (winRelay != null && keptUp)
                {
                    // Shutdown after a winner was found still tears the winning tunnel down and
                    // releases its peer.
                    if (_disposed)
                    {
                        await _wg.DisengageAsync();
                        ReleasePeerAsync(winRelay.Id);
                        session.Verdict = "Cancelled - app closing.";
                        return session;
                    }

                    session.Engaged = true;
                    session.WinReason = _winReason;
                    // The engaged-route fields describe the new tunnel: the baselines are this
                    // run's direct and relayed stats, and the counters and caches (_holdStrikes,
                    // _scopeFollows, _scopeRelayedSeen) start empty.
                    _engagedRelay = winRelay;
                    _engagedServer = server;
                    ResetRetestBackoff();
                    _engagedCidrs = cfCidrs;
                    _connectFirstCovered = false;
                    // A scope is stored only when it widened beyond the server and no CIDR
                    // override was used.
                    _engagedScope = cfCidrs == null && scope.Widened ? scope : null;
                    _scopeFollows = 0;
                    _scopeRelayedSeen.Clear();
                    _currentEndpoint = winRelay.Endpoint;
                    _engagedGameKey = gameName == null ? "" : GameKey(gameName);
                    _baseDirect = session.Direct;
                    _baseRelayed = winStats;
                    _engagedAtUtc = DateTime.UtcNow;
                    _holdStrikes = 0;
                    _lastPeerRefreshUtc = DateTime.UtcNow;
                    _baseDirectIp = server.Ip;

                    // The receipt, the Engaged detection and the health monitor start only after
                    // every engaged field has been set.
                    StartReceipt(session, winRelay, winStats);
                    StartDetection(GpnDetectReason.Engaged);
                    StartHealthMonitor();

                    var won = winStats!;
                    // With direct at 60 ms and relay at 45 ms this reads "60 → 45 ms"; with a 65
                    // ms relay it reads "65 ms vs 60 ms direct". The p95 line below follows the
                    // same pattern.
                    string medianLine = won.MedianMs <= session.Direct.MedianMs
                        ? $"{session.Direct.MedianMs:F0} → {won.MedianMs:F0} ms"
                        : $"{won.MedianMs:F0} ms vs {session.Direct.MedianMs:F0} ms direct";
                    string tailLine = won.P95Ms <= session.Direct.P95Ms
                        ? $"p95 {session.Direct.P95Ms:F0} → {won.P95Ms:F0} ms"
                        : $"p95 {won.P95Ms:F0} ms vs {session.Direct.P95Ms:F0} ms";

                    // Any reason not listed here falls back to the plain median comparison.
                    session.Verdict = _winReason switch
                    {
                        "forced" => $"Engaged your pinned relay {winRelay.City}: {won.MedianMs:F0} ms vs {session.Direct.MedianMs:F0} ms direct (slower — you chose this).",
                        "match-guard" => "A match started mid-test — kept " + winRelay.City + " to avoid dropping it; re-optimizing at the next break.",
                        "loss" => $"Relay wins (less loss) via {winRelay.City}: cut loss {session.Direct.LossPercent:F0}% → {won.LossPercent:F0}% ({medianLine}).",
                        "jitter" => $"Relay wins (steadier) via {winRelay.City}: jitter {session.Direct.JitterMs:F0} → {won.JitterMs:F0} ms ({medianLine}).",
                        "tail" => $"Relay wins (fewer spikes) via {winRelay.City}: {tailLine} ({medianLine}).",
                        _ => $"Relay wins — routing via {winRelay.City}: {session.Direct.MedianMs:F0} → {won.MedianMs:F0} ms."
                    };

                    // VerdictLine may return null; the scope note is appended only when there is
                    // one.
                    var scopeLine = MatchScope.VerdictLine(_engagedScope);
                    if (scopeLine != null)
                        session.Verdict = session.Verdict + " " + scopeLine;
                }
                else
                {
                    // With no winner, the tunnel is dropped before the verdict is worked out.
                    await _wg.DisengageAsync();

                    var tested = session.Relays.Where(r => r.Tested).ToList();
                    // allUnreachable needs at least one tested relay, so a run where no relay was
                    // tested falls through to the last branch.
                    bool allUnreachable = tested.Count > 0 && tested.All(r => !r.Reachable);
                    bool anyTunnelUp = tested.Any(r => r.TunnelUp);

                    if (allUnreachable && anyTunnelUp)
                    {
                        // Tunnels came up but carried nothing: something on this PC is blocking them.
                        session.Verdict = session.OtherVpn != ""
                            ? "Relay tests were blocked on this PC — " + session.OtherVpn + " is routing your traffic, and VPN kill switches drop other tunnels. Disconnect it, then try again."
                            : "Relays connected, but traffic through them was blocked on this PC — a VPN or firewall kill switch is likely interfering. Staying direct.";
                        if (session.OtherVpn != "")
                            session.Hint = "Your \"direct\" ping is currently measured through " + session.OtherVpn + " — closing it may cut your ping more than any relay could.";
                        // Only the blocked case records a receipt among the all-unreachable
                        // outcomes.
                        RecordOutcomeReceipt(session, "blocked", null, -1d);
                    }
                    else if (allUnreachable)
                    {
                        session.Verdict = "No relay tunnel could be brought up to test — staying direct (see the activity feed for per-relay reasons).";
                        if (session.OtherVpn != "")
                            session.Hint = "Note: " + session.OtherVpn + " is routing this PC's traffic — your \"direct\" ping includes its detour, and it may also interfere with tunnels.";
                    }
                    else
                    {
                        // When no judged row matches, FirstOrDefault on the tuple list yields a
                        // default tuple with a null Row, which the next line checks.
                        var bestJudged = judged.FirstOrDefault(j => best != null && ReferenceEquals(j.Row, best));
                        session.Verdict = bestJudged.Row != null
                            ? RouteRefusal.NoGainVerdict(bestJudged.Row.City, session.Direct, bestJudged.Stats, bestJudged.Verdict)
                            : best != null
                                ? $"No gain — staying direct ({session.Direct.MedianMs:F0} ms vs best relay {best.Ms:F0} ms)."
                                : "No relay beat your direct path — staying direct.";

                        // Every other judged relay gets its own refusal line, written to the log
                        // file only.
                        foreach (var other in judged)
                        {
                            if (ReferenceEquals(other.Row, bestJudged.Row))
                                continue;
                            var refusalLine = RouteRefusal.Line(other.Row.City, session.Direct, other.Stats, other.Verdict);
                            if (refusalLine != null)
                                LogToFileOnly(refusalLine);
                        }

                        // Same 40 ms threshold as the direct-shortest hint above.
                        if (session.Direct.MedianMs < 40d)
                            session.Hint = "Your server is already close — big relay wins are rare here. Auto Smart Route will still guard loss & jitter.";

                        var fastest = session.Relays
                            .Where(r => r.Tested && r.Reachable)
                            .OrderBy(r => r.Ms)
                            .FirstOrDefault();
                        // The direct-held receipt is recorded only when at least one relay was
                        // reachable to compare against.
                        if (fastest != null)
                        {
                            session.DirectHeld = true;
                            RecordOutcomeReceipt(session, "direct-held", fastest, -1d);
                        }
                    }
                }

                // Both the engaged and the direct outcomes end here: log, keep as LastSession,
                // publish the finding, and report the sample.
                Log(session.Verdict);
                LastSession = session;
                PublishRouteFinding(session);
                ReportRouteSampleAsync(session);
                return session;
            }
            finally
            {
                // A disengage requested while measuring runs once the run is over.
                if (Interlocked.Exchange(ref _disengagePending, 0) == 1)
                {
                    // Errors from the deferred disengage are swallowed, so detection still stops
                    // and the busy flag is still cleared.
                    try
                    {
                        await Task.Run(() => DisengageCoreAsync("stopped"));
                    }
                    catch
                    {
                    }
                }
                // Matches the Run-reason StartDetection at the top of the try.
                await Task.Run(() => StopDetection(GpnDetectReason.Run));
                // The busy flag is cleared last, so a new run can start only after this run's
                // cleanup has finished.
                Interlocked.Exchange(ref _routeBusy, 0);
            }
        }

        /// <summary>
        /// Adds one row per relay with its endpoint ping. IsPinned marks the row whose Id equals
        /// pinnedId; a null pinnedId marks none. Test results are filled in later by the test loop.
        /// </summary>
        private static void AddRelayRows(GpnSession s, IEnumerable<(RelayInfo, double)> rows, string? pinnedId)
        {
            foreach (var (relay, endpointMs) in rows)
            {
                s.Relays.Add(new RelayResult
                {
                    Id = relay.Id,
                    City = relay.City,
                    Region = relay.Region,
                    EndpointMs = endpointMs,
                    IsPinned = pinnedId != null && relay.Id == pinnedId
                });
            }
        }
    }
}
