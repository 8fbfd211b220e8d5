/*
 * Runs one health pass over an engaged relay route, and two interlocked busy flags keep a pass
 * from overlapping another pass or another route operation. The pass follows a fixed order:
 * engagement, plan and game policy, redundancy, transport liveness, then the tunnel counters with
 * dead-relay detection and an entry-swap recovery attempt. After that come a periodic peer
 * refresh, game and match-server tracking, firing a queued revert once traffic goes quiet, the
 * quality re-check, and publishing a health snapshot. Queued reverts share one reason string and
 * one kind field; an empty reason means nothing is queued, and each section queues only when the
 * reason is empty and cancels only its own kind. A disengage requested during the pass is carried
 * out in the inner finally block before the route flag is released.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services
{
    public sealed partial class GpnService : IDisposable
    {
        // ---------------------------------------------------------------
        // Health monitor tick
        // ---------------------------------------------------------------

        /// <summary>
        /// One health-monitor pass over the engaged route: honours the fleet switch, plan and game
        /// eligibility, watches the tunnel counters for a dead or stalled relay, follows match-server
        /// changes, re-checks relayed vs direct quality, and publishes the live health snapshot.
        /// Reverts are either immediate (nothing in flight) or queued to the next match break.
        /// </summary>
        private async Task HealthTickAsync()
        {
            // This check runs before either flag is taken, so a disposed service returns without
            // touching any busy state.
            if (_disposed) return;
            // CompareExchange sets _healthBusy from 0 to 1 and returns the old value, so a tick
            // that overlaps a running pass returns at once; the outer finally puts the flag back
            // to 0.
            if (Interlocked.CompareExchange(ref _healthBusy, 1, 0) != 0) return;
            try
            {
                // The empty catch below swallows any exception from the pass, so a failing probe
                // or revert does not escape the caller; both finally blocks still release their
                // flags.
                try
                {
                    // This is the shared route flag. If another operation holds it, the tick is
                    // skipped rather than waiting, and because this return sits before the inner
                    // try, the holder's flag is not reset here.
                    if (Interlocked.CompareExchange(ref _routeBusy, 1, 0) != 0) return;
                    try
                    {
                        // Checked again after taking the route flag, because disposal can happen
                        // between the first check and this point.
                        if (_disposed) return;
                        // The relay and server are copied to locals. `server` keeps its starting
                        // value even when _engagedServer is replaced later in this pass, and the
                        // quality check reads the field again instead.
                        var relay = _engagedRelay;
                        var server = _engagedServer;
                        bool cfEngaged = _engagedCidrs != null;
                        // && binds tighter than ||, so this reads relay == null || (server == null
                        // && !cfEngaged). A connect-first engagement, marked by a CIDR set, may
                        // run without a concrete server.
                        if (relay == null || server == null && !cfEngaged)
                        {
                            StopHealthMonitor();
                            return;
                        }

                        if (!_gpnEnabled)
                        {
                            // The fleet-wide switch overrides everything else and reverts at once,
                            // even mid-match.
                            await HonestRevertAsync("Smart Route was paused fleet-wide — reverted to your direct route.", "auto-reverted");
                            return;
                        }
                        if (_countryUnavailable)
                        {
                            // A country-unavailable state also reverts at once, with its shared
                            // message.
                            await HonestRevertAsync(CountryUnavailableRevert, "auto-reverted");
                            return;
                        }

                        // Plan entitlement: revert now when nothing is in flight, otherwise at the match break.
                        if (!CanEngage)
                        {
                            // With the UDP flow watcher stopped there is no live match to protect,
                            // so the revert happens now instead of being queued.
                            if (!_udp.IsRunning)
                            {
                                await HonestRevertAsync("Smart Route is no longer available on your plan — reverted to your direct route.", "auto-reverted");
                                return;
                            }
                            // An empty reason means nothing is queued, so a revert already queued
                            // for another reason is kept and not overwritten.
                            if (_revertQueuedReason == "")
                            {
                                _revertQueuedReason = "Smart Route is no longer available on your plan — reverted to your direct route.";
                                _revertQueuedKind = RevertKind.Entitlement;
                                Log("Your plan no longer includes Smart Route — this session ends at the match break.");
                            }
                        }
                        else if (_revertQueuedKind == RevertKind.Entitlement)
                        {
                            // Only an entitlement-kind revert is cancelled when the plan returns;
                            // queued reverts of other kinds stay.
                            _revertQueuedReason = "";
                            _revertQueuedKind = RevertKind.None;
                            Log("Your plan is active again — the queued Smart Route revert is cancelled.");
                        }

                        // Per-game policy.
                        string? game = MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator;
                        // GameKey is applied to both sides. With no engaged key, or no detected
                        // game, sameGame is false.
                        bool sameGame = game != null && _engagedGameKey.Length > 0 && GameKey(game) == _engagedGameKey;
                        // Connect-first cover is withdrawn only once some game is detected and it
                        // is a different game, connect-first is switched off, or the game has lost
                        // eligibility. With no detection, cover stays.
                        bool cfWithdrawn = cfEngaged && game != null
                            && (!sameGame || !_connectFirst || !Games.IsConnectFirstEligible(game));
                        bool autoOff = false;
                        // Per-game policy is applied only while the engaged game is still the one
                        // detected.
                        if (sameGame)
                        {
                            var policy = Games.Decide(game);
                            if (policy == GpnAutoPolicy.Blocked)
                            {
                                await HonestRevertAsync("This game is no longer eligible for Smart Route — reverted to your direct route.", "auto-reverted");
                                return;
                            }
                            // autoOff applies only to engagements this service made by itself,
                            // when the game is now manual-only or no longer an auto game.
                            autoOff = _autoEngagedByUs && (policy == GpnAutoPolicy.ManualOnly || !IsAutoGame(game));
                        }
                        bool policyRevert = autoOff || cfWithdrawn;
                        // When both conditions hold, the connect-first wording wins.
                        string policyReason = cfWithdrawn
                            ? "Smart Route's connect-first cover was withdrawn for this game — reverted to your direct route."
                            : "Auto Smart Route was turned off for this game — reverted to your direct route.";
                        // This uses the same split as the entitlement check: immediate when the
                        // UDP watcher is stopped, queued for the break otherwise. Only the autoOff
                        // case clears the auto-engaged mark.
                        if (policyRevert && !_udp.IsRunning)
                        {
                            if (autoOff) _autoEngagedByUs = false;
                            await HonestRevertAsync(policyReason, "auto-reverted");
                            return;
                        }
                        if (policyRevert && _revertQueuedReason == "")
                        {
                            _revertQueuedReason = policyReason;
                            _revertQueuedKind = RevertKind.Policy;
                            Log(cfWithdrawn
                                ? "Connect-first cover was withdrawn for this game — this session ends at the match break."
                                : "Auto Smart Route no longer covers this game — this session ends at the match break.");
                        }
                        else if (_revertQueuedKind == RevertKind.Policy && !policyRevert && (sameGame || cfEngaged))
                        {
                            // A policy revert is cancelled only while the same game is seen or
                            // connect-first is engaged. Outside those cases policyRevert is false
                            // just because no game matched, so the queued revert is kept.
                            _revertQueuedReason = "";
                            _revertQueuedKind = RevertKind.None;
                            Log("Smart Route covers this game again — the queued revert is cancelled.");
                        }

                        // The redundancy tick needs a concrete server, so it is skipped for
                        // connect-first engagements that have none.
                        if (server != null)
                            await RedundancyTickAsync(relay, server);

                        // Transport still up?
                        if (_dataPath == DataPath.ForkDup2)
                        {
                            // On the ForkDup2 path, liveness is judged by _amr instead of the
                            // tunnel, and the dead-relay recovery below is also skipped for it.
                            if (!_amr.IsEngaged)
                            {
                                await HonestRevertAsync("Doublecast stopped — reverted to your direct route.", "auto-reverted");
                                return;
                            }
                        }
                        else if (!_wg.IsEngaged())
                        {
                            await HonestRevertAsync("Smart Route tunnel closed — you're back on your direct route.", "auto-reverted");
                            return;
                        }

                        // Tunnel counters: handshake age, throughput, one-way stall.
                        var stats = await _wg.QueryStatsAsync();
                        // A value of -1 means no handshake age is known. It stays -1 when stats
                        // are missing or the handshake timestamp is 0.
                        double hsAge = -1d;
                        double rxKbps = 0d;
                        double txKbps = 0d;
                        long rx = 0L;
                        long tx = 0L;
                        // The stats tuple is read here as Item1 last handshake in Unix seconds,
                        // Item2 received bytes and Item3 sent bytes.
                        bool haveStats = stats.HasValue;
                        if (haveStats)
                        {
                            _statsNullTicks = 0;
                            rx = stats.Value.Item2;
                            tx = stats.Value.Item3;
                            if (stats.Value.Item1 > 0L)
                                hsAge = Math.Max(0L, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - stats.Value.Item1);
                            // The interval is floored at 1 second so two back-to-back ticks cannot
                            // divide by a tiny span and inflate the rates.
                            double secs = Math.Max(1d, (DateTime.UtcNow - _lastStatsUtc).TotalSeconds);
                            // Deltas are clamped at 0, so if the counters fall below the previous
                            // reading, for example after the tunnel is rebuilt, the tick shows no
                            // traffic instead of a negative amount.
                            long dRx = Math.Max(0L, rx - _lastRx);
                            long dTx = Math.Max(0L, tx - _lastTx);
                            // A reading with no previous counters, both 0, has no baseline, so the
                            // rates stay 0 and no stall is counted. For example, rx going from
                            // 1,000,000 to 1,250,000 over 10 s gives 250,000*8/1000/10 = 200 kbps.
                            bool hadPrior = _lastRx > 0L || _lastTx > 0L;
                            if (hadPrior)
                            {
                                rxKbps = dRx * 8d / 1000d / secs;
                                txKbps = dTx * 8d / 1000d / secs;
                            }
                            var guardian = MainWindow.Guardian;
                            bool gameRunning = guardian != null && (guardian.LastEmulatorPid > 0 || guardian.LastGamePid > 0);
                            // A stall tick needs a prior reading, a running game or emulator
                            // process, at least OneWayTxFloorBytes sent and nothing received. Any
                            // other tick resets the streak.
                            bool sending = dTx >= OneWayTxFloorBytes;
                            if (hadPrior && gameRunning && sending && dRx == 0L)
                                _rxStallTicks++;
                            else
                                _rxStallTicks = 0;
                            // Stored for the next tick's deltas and interval.
                            _lastRx = rx;
                            _lastTx = tx;
                            _lastStatsUtc = DateTime.UtcNow;
                        }
                        else
                        {
                            // Counts consecutive ticks without stats; the counter resets as soon
                            // as stats arrive.
                            _statsNullTicks++;
                        }

                        double engagedSecs = (DateTime.UtcNow - _engagedAtUtc).TotalSeconds;
                        // The relay counts as dead on any of four signals. These are a handshake
                        // older than HandshakeDeadSeconds, no handshake at all after being engaged
                        // that long, three stat-less ticks after 150 s engaged, or
                        // RxStallTicksToDeclareDead stall ticks after 45 s engaged.
                        bool relayDead = (haveStats && hsAge > HandshakeDeadSeconds)
                            || (haveStats && hsAge < 0d && engagedSecs > HandshakeDeadSeconds)
                            || (_statsNullTicks >= 3 && engagedSecs > 150d)
                            || (_rxStallTicks >= RxStallTicksToDeclareDead && engagedSecs > 45d);
                        if (relayDead && _dataPath != DataPath.ForkDup2)
                        {
                            // After a successful entry swap, every counter and the engage time are
                            // reset. This restarts the grace windows, and the old counter values
                            // cannot produce a false stall or odd deltas against the new tunnel.
                            if (await TryEntrySwapRecoveryAsync(relay))
                            {
                                _statsNullTicks = 0;
                                _rxStallTicks = 0;
                                _lastRx = _lastTx = 0L;
                                _lastStatsUtc = DateTime.UtcNow;
                                _engagedAtUtc = DateTime.UtcNow;
                            }
                            else
                            {
                                await HonestRevertAsync("Relay stopped responding — reverted to your direct route.", "auto-reverted");
                                return;
                            }
                        }

                        // The peer refresh runs at most once per 15 minutes and only when a
                        // keypair exists. The timestamp is set before the call, and the call is
                        // not awaited, so its outcome does not affect this tick.
                        if ((DateTime.UtcNow - _lastPeerRefreshUtc).TotalMinutes >= 15d && _keypair.HasValue)
                        {
                            _lastPeerRefreshUtc = DateTime.UtcNow;
                            _ = RequestPeerAsync(relay, _keypair.Value.Item2);
                        }

                        // Game still running, and which server is it talking to?
                        var pids = BuildTargetPids();
                        // Two consecutive ticks with no target processes are needed before
                        // reverting, so one empty scan does not end the session.
                        if (pids.Count == 0)
                        {
                            if (++_gameGoneTicks >= 2)
                            {
                                _autoEngagedByUs = false;
                                await HonestRevertAsync("Game closed — reverted to your direct route.", "auto-reverted");
                                return;
                            }
                        }
                        else
                        {
                            _gameGoneTicks = 0;
                            // The UDP watcher is pointed at the current game processes before the
                            // match server is read from it.
                            _udp.SetTargetPids(pids);
                            string? liveGame = MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator;
                            NoteMatchServer(liveGame, null);
                            // Item1 of the result is compared with the engaged server's IP, and
                            // Item2 is used as its port.
                            var top = _udp.GetTopServer(20, 0L, null);
                            // While connect-first coverage is unconfirmed, each active server is
                            // tried in turn, stopping once one confirms it.
                            if (_engagedCidrs != null && !_connectFirstCovered)
                            {
                                foreach (var (ip, port) in _udp.GetActiveServers(MatchGradeWindowBytes, 20))
                                {
                                    TryConfirmCoverage(ip, port);
                                    if (_connectFirstCovered) break;
                                }
                            }

                            // With no engaged server the comparison is against "", so any top
                            // server counts as a rotation candidate.
                            if (top.HasValue && top.Value.Item1 != (server?.Ip ?? ""))
                            {
                                // The same candidate on consecutive ticks adds to the streak, and
                                // a different IP restarts it at 1. Ticks where the top server
                                // matches or is missing clear it in the else branch.
                                if (_rotCandidateIp == top.Value.Item1)
                                {
                                    _rotTicks++;
                                }
                                else
                                {
                                    _rotCandidateIp = top.Value.Item1;
                                    _rotTicks = 1;
                                }

                                // A candidate must be seen on two consecutive ticks. For example,
                                // a new IP seen on one tick gives 1, seeing it again gives 2, and
                                // the checks below run.
                                if (_rotTicks >= 2)
                                {
                                    // The rotation check names the game from Detection first,
                                    // falling back to the active emulator, not LastDetectedGame.
                                    var detection = MainWindow.Guardian?.Detection ?? GameDetection.None;
                                    string? rotGame = detection.Name ?? MainWindow.Guardian?.LastActiveEmulator;
                                    var rotPolicy = Games.Decide(rotGame);
                                    bool rotSameGame = rotGame != null && _engagedGameKey.Length > 0 && GameKey(rotGame) == _engagedGameKey;
                                    // Blocked always reverts. Manual-only reverts only when the
                                    // rotation belongs to a different game than the engaged one.
                                    if (rotPolicy == GpnAutoPolicy.Blocked || (rotPolicy == GpnAutoPolicy.ManualOnly && !rotSameGame))
                                    {
                                        await HonestRevertAsync("This game isn't eligible for Smart Route — reverted to your direct route.", "auto-reverted");
                                        return;
                                    }

                                    if (_engagedCidrs != null && rotSameGame)
                                    {
                                        // Inside coverage, the engaged server is replaced only if
                                        // coverage was already confirmed before this call. The
                                        // candidate is cleared either way.
                                        if (IsServerInCidrs(top.Value.Item1, _engagedCidrs))
                                        {
                                            bool wasCovered = _connectFirstCovered;
                                            TryConfirmCoverage(top.Value.Item1, top.Value.Item2);
                                            if (wasCovered)
                                            {
                                                // The new server counts as match-grade only if its
                                                // IP also appears among the servers in the
                                                // match-grade byte window.
                                                bool matchGrade = _udp.GetActiveServers(MatchGradeWindowBytes, 20)
                                                    .Any(s => s.Item1 == top.Value.Item1);
                                                _engagedServer = new DetectedServer(top.Value.Item1, top.Value.Item2, ServerDetectSource.UdpFlow)
                                                {
                                                    CatalogConfirmed = matchGrade,
                                                    MatchGrade = matchGrade,
                                                };
                                            }
                                            _rotCandidateIp = null;
                                            _rotTicks = 0;
                                        }
                                        else if (_rotTicks == 2)
                                        {
                                            // Outside coverage, this runs only when the streak is
                                            // exactly 2, so once per streak. A coverage revert is
                                            // queued only with active flows, none inside the
                                            // CIDRs, an engaged key, the game not already flagged
                                            // and nothing else queued.
                                            var active = _udp.GetActiveServers(MatchGradeWindowBytes, 20);
                                            if (active.Count > 0
                                                && !active.Any(f => IsServerInCidrs(f.Item1, _engagedCidrs))
                                                && _engagedGameKey.Length > 0
                                                && _cfMissGameKey != _engagedGameKey
                                                && _revertQueuedReason == "")
                                            {
                                                // Recording the key means a coverage revert is
                                                // queued at most once per game key.
                                                _cfMissGameKey = _engagedGameKey;
                                                _revertQueuedReason = "This game's matches are landing outside the server ranges we cover, so the route wasn't carrying them — back on direct.";
                                                _revertQueuedKind = RevertKind.Coverage;
                                                Log("Connect-first: this match's server (" + top.Value.Item1 + ") is outside your route's coverage — reverting at the match break, and measuring instead for the rest of this session.");
                                            }
                                        }
                                    }
                                    else if (_engagedCidrs == null
                                        && _rotBookedIp != top.Value.Item1
                                        && ServerEvidence.IsNewMatchServer(top.Value.Item1, RecentMatchServerFor(liveGame), server?.Ip))
                                    {
                                        // The IP is booked before planning, so the same server is
                                        // weighed only once even when the plan says to hold.
                                        _rotBookedIp = top.Value.Item1;
                                        // A null plan means hold the current route. A plan
                                        // supplies the new anchor, hold strikes, quality countdown
                                        // and follow count.
                                        var follow = MatchScope.PlanFollow(_engagedScope, top.Value.Item1, top.Value.Item2,
                                            rotSameGame, Games.ConnectFirstCidrs(liveGame), _scopeFollows);
                                        if (follow is not null)
                                        {
                                            _engagedServer = follow.Anchor;
                                            _rotCandidateIp = null;
                                            _rotTicks = 0;
                                            _holdStrikes = follow.HoldStrikes;
                                            _qualityCountdown = follow.QualityCountdown;
                                            _scopeFollows = follow.Follows;
                                            // The receipt is shared state, so it is updated under
                                            // _receiptLock.
                                            lock (_receiptLock)
                                            {
                                                if (_activeReceipt != null)
                                                    _activeReceipt.ScopeFollows = _scopeFollows;
                                            }
                                            Log(MatchScope.FollowLine(top.Value.Item1));
                                        }
                                        else
                                        {
                                            Log("New match server detected (" + top.Value.Item1 + ") — holding your current route (Smart Route never switches mid-match).");
                                            // The retest flag is true only for the same game whose
                                            // detection was not assumed.
                                            QueueRotationRetest(rotGame, rotSameGame && !detection.Assumed);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // No candidate this tick, so the streak starts over.
                                _rotCandidateIp = null;
                                _rotTicks = 0;
                            }
                        }

                        // A queued revert fires once the game traffic goes quiet (match break).
                        if (_revertQueuedReason != "" && EngagedTrafficSilent())
                        {
                            // A queued quality revert records the game and a retry-after time and
                            // clears the auto mark, matching the immediate quality revert further
                            // down.
                            if (_revertQueuedKind == RevertKind.Quality)
                            {
                                var guardian = MainWindow.Guardian;
                                _autoNoGainGame = guardian?.LastDetectedGame ?? guardian?.LastActiveEmulator;
                                _autoRetryAfterUtc = DateTime.UtcNow.AddMinutes(ReHomeEndpointGainMs);
                                _autoEngagedByUs = false;
                            }
                            // Any queued kind that survived this tick's cancellation checks fires
                            // here.
                            await HonestRevertAsync(_revertQueuedReason, "reverted-at-break");
                            return;
                        }

                        // Quality re-check: relayed latency against a direct baseline.
                        double relayedNow = -1d;
                        // NaN means no connect-first gain was measured this tick; it is published
                        // as is.
                        double cfGain = double.NaN;
                        bool cfLive = false;
                        var qServer = _engagedServer;
                        bool cfMode = _engagedCidrs != null;
                        // The countdown is the left operand, so it is decremented every tick even
                        // when there is no server.
                        bool qualityDue = --_qualityCountdown <= 0 && qServer != null;
                        bool liveBaseline = false;
                        LatencyStats? baseline = null;
                        if (qualityDue)
                        {
                            // Outside connect-first mode, a live shadow probe of the direct path
                            // is preferred when allowed. The engage-time reading is the fallback.
                            if (!cfMode)
                            {
                                if (_cfShadowOk && qServer != null)
                                {
                                    var shadow = await ShadowProbe.MeasureDirectAsync(qServer,
                                        _baseDirect?.Method ?? ProbeMethod.Icmp, QualityProbeCount, QualityProbeTimeoutMs);
                                    if (shadow.Reachable)
                                    {
                                        baseline = shadow;
                                        _cfShadowFails = 0;
                                    }
                                    else if (++_cfShadowFails >= 2 && _cfShadowOk)
                                    {
                                        // After two consecutive unreachable shadow probes the flag
                                        // is switched off; nothing in this method turns it back
                                        // on.
                                        _cfShadowOk = false;
                                        Log("Smart Route: this PC can't re-measure your direct path from inside the route, so the hold check falls back to the engage-time reading.");
                                    }
                                }
                                // ??= assigns only when the shadow probe produced no baseline.
                                baseline ??= MatchScope.EngageBaselineFor(qServer?.Ip, _baseDirectIp, _baseDirect);
                            }
                            else if (_connectFirstCovered && _cfShadowOk)
                            {
                                // In connect-first mode with confirmed coverage, a live
                                // out-of-tunnel reading is taken, and liveBaseline marks it as
                                // such.
                                var shadow = await ShadowProbe.MeasureDirectAsync(qServer!,
                                    _baseDirect?.Method ?? ProbeMethod.Icmp, QualityProbeCount, QualityProbeTimeoutMs);
                                if (shadow.Reachable)
                                {
                                    baseline = shadow;
                                    liveBaseline = true;
                                    _cfShadowFails = 0;
                                }
                                else
                                {
                                    if (++_cfShadowFails >= 2 && _cfShadowOk)
                                    {
                                        _cfShadowOk = false;
                                        Log("Smart Route: this PC can't measure an out-of-tunnel comparison, so the route stays unconfirmed — it's still watched for failures.");
                                    }
                                    // When the shadow probe fails, the anchor counterfactual
                                    // stands in for the baseline.
                                    baseline = AnchorCounterfactual(qServer);
                                }
                            }
                            else
                            {
                                // Connect-first without coverage or without shadow probing uses
                                // only the counterfactual.
                                baseline = AnchorCounterfactual(qServer);
                            }
                        }

                        // The flag is read without changing it. If a disengage arrived during the
                        // probes, the rest is skipped and the inner finally carries it out.
                        if (Interlocked.CompareExchange(ref _disengagePending, 0, 0) == 1) return;

                        // The quality check runs only with a reachable baseline; otherwise it is
                        // retried two ticks later.
                        if (qualityDue && baseline != null && baseline.Reachable)
                        {
                            // This restores the normal cadence, and the branches below shorten it
                            // again.
                            _qualityCountdown = QualityEveryTicks;
                            var relayed = await NetMeasure.ProbeAsync(qServer!.Ip, QualityProbeCount, QualityProbeTimeoutMs, 25,
                                qServer.TcpFallbackPort, baseline.Method);
                            relayedNow = relayed.Reachable ? relayed.MedianMs : -1d;
                            if (!relayed.Reachable)
                            {
                                // Connect-first mode always reverts at once. Otherwise
                                // OnDeadRelayedBurst decides: a default result reverts now, and
                                // anything else queues a quality revert for the break.
                                if (cfMode || MatchScope.OnDeadRelayedBurst(_engagedScope, qServer.Ip, _scopeRelayedSeen) == default)
                                {
                                    await HonestRevertAsync("The relayed route stopped answering — reverted to your direct route.", "auto-reverted");
                                    return;
                                }
                                if (_revertQueuedReason == "")
                                {
                                    _revertQueuedReason = "This match's server never answered our checks through the relay, so we couldn't confirm the route was helping — reverted at the match break.";
                                    _revertQueuedKind = RevertKind.Quality;
                                    Log(MatchScope.UnprovenFollowLine(qServer.Ip));
                                }
                                // A dead burst is re-checked two ticks later.
                                _qualityCountdown = 2;
                            }
                            else if (!cfMode)
                            {
                                // Records that this server answered through the relay, which
                                // OnDeadRelayedBurst uses on later ticks.
                                _scopeRelayedSeen.Add(qServer.Ip);
                            }

                            if (relayed.Reachable)
                            {
                                bool gained = ConnectionBrain.TryGain(baseline, relayed, _weights, out double gainMs);
                                if (cfMode)
                                {
                                    cfGain = gained ? gainMs : double.NaN;
                                    cfLive = liveBaseline;
                                    // ConnectFirstHoldAsync may disengage. A null relay afterwards
                                    // means the route is gone, so nothing is published.
                                    await ConnectFirstHoldAsync(relay, baseline, relayed, gained, gainMs, liveBaseline);
                                    if (_engagedRelay == null) return;
                                }
                                else if (_winReason == "forced" || ConnectionBrain.Decide(baseline, relayed, _weights, 2d).Wins)
                                {
                                    // A forced route or a win at a margin of 2 clears the strikes
                                    // and cancels only a quality-kind queued revert.
                                    _holdStrikes = 0;
                                    if (_revertQueuedKind == RevertKind.Quality)
                                    {
                                        _revertQueuedReason = "";
                                        _revertQueuedKind = RevertKind.None;
                                        Log("Relay recovered above the hold margin — the queued revert is cancelled.");
                                    }
                                    BumpReceiptRecheck();
                                }
                                else if (++_holdStrikes < HoldStrikesToRevert)
                                {
                                    // A losing check below the strike limit is re-run next tick.
                                    // With a limit of N, the first N-1 losses in a row each
                                    // re-check on the next tick, and the Nth decides.
                                    _qualityCountdown = 1;
                                }
                                else if (_udp.IsRunning && !EngagedTrafficSilent())
                                {
                                    // Never switch mid-match: hold to the break, then revert.
                                    if (_revertQueuedReason == "")
                                    {
                                        // The reason is built once, comparing the relay median
                                        // against the baseline median, and later losing checks do
                                        // not rewrite it.
                                        _revertQueuedReason = $"Smart Route stopped helping ({relayed.MedianMs:F0} ms relayed vs {baseline.MedianMs:F0} ms direct at engage) — reverted at the match break.";
                                        _revertQueuedKind = RevertKind.Quality;
                                        Log("Relay dropped below the hold margin mid-match — holding to the match break (no mid-match switches), then reverting.");
                                    }
                                    // Every losing check during the hold is added to the receipt.
                                    lock (_receiptLock)
                                    {
                                        if (_activeReceipt != null)
                                            _activeReceipt.LosingChecks++;
                                    }
                                    _qualityCountdown = 2;
                                }
                                else
                                {
                                    // With the UDP watcher stopped or traffic silent, the revert
                                    // happens now, and the game is recorded to hold off auto
                                    // re-engaging until the retry time.
                                    var guardian = MainWindow.Guardian;
                                    _autoNoGainGame = guardian?.LastDetectedGame ?? guardian?.LastActiveEmulator;
                                    _autoRetryAfterUtc = DateTime.UtcNow.AddMinutes(ReHomeEndpointGainMs);
                                    _autoEngagedByUs = false;
                                    await HonestRevertAsync($"Smart Route stopped helping ({relayed.MedianMs:F0} ms relayed vs {baseline.MedianMs:F0} ms direct) — reverted to your direct route.", "auto-reverted");
                                    return;
                                }
                            }
                        }
                        else if (qualityDue)
                        {
                            // No usable baseline, so the quality check is tried again in two
                            // ticks.
                            _qualityCountdown = 2;
                        }

                        if (_disposed) return;
                        // The snapshot uses the server captured at the start of the pass, and
                        // RelayedNowMs stays -1 when no reachable relayed check ran.
                        PublishHealth(h =>
                        {
                            h.RelayCity = relay.City;
                            h.ServerIp = server?.Ip;
                            h.RelayedNowMs = relayedNow;
                            h.HandshakeAgeSec = hsAge;
                            h.RxBytes = rx;
                            h.TxBytes = tx;
                            h.RxKbps = rxKbps;
                            h.TxKbps = txKbps;
                            h.CfGainMs = cfGain;
                            h.CfLive = cfLive;
                        });
                    }
                    finally
                    {
                        // Exchange clears the pending flag and returns its old value in one step.
                        // The disengage runs only if a route is still engaged, and its exceptions
                        // are swallowed so the route flag is still released.
                        if (Interlocked.Exchange(ref _disengagePending, 0) == 1 && _engagedRelay != null)
                        {
                            try { await DisengageCoreAsync("stopped"); } catch { }
                        }
                        // The flag is released only after any pending disengage, so no other route
                        // operation can start in between.
                        Interlocked.Exchange(ref _routeBusy, 0);
                    }
                }
                catch { }
            }
            finally
            {
                // The health flag is released last, after the route flag, whichever path ended the
                // pass.
                Interlocked.Exchange(ref _healthBusy, 0);
            }
        }
    }
}
