/*
 * Keeps an engaged relay route under watch and records what each run achieved. BoundaryTick runs
 * the single queued Smart Route run (_pendingRun, guarded by _pendingLock) when a match break
 * allows it. ConnectFirstHoldAsync turns each quality check into one of four outcomes: confirm,
 * demote, queue a re-home through ConsiderReHomeAsync, or revert. A revert goes through
 * HonestRevertAsync, which tears down the data path and clears the engaged-session fields.
 * Receipts follow one lifecycle: StartReceipt opens _activeReceipt at engage, the check methods
 * update it under _receiptLock, and FinalizeReceipt or RecordOutcomeReceipt push it onto
 * _receipts, which is trimmed to ReceiptCap and saved as JSON.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services
{
    public sealed partial class GpnService : IDisposable
    {
        // Runs a queued Smart Route test at a match break. A run that loses the route lock
        // (GuardBusy) restores its pending entry for the next tick instead of being dropped.
        private async void BoundaryTick(object? _)
        {
            // In the store edition a queued run is dropped silently: the null message means
            // nothing is logged.
            if (AppEdition.IsStore)
            {
                CancelPendingRun(null);
                return;
            }
            // After disposal the pending entry is still cleared, so no later tick finds work left
            // over.
            if (_disposed)
            {
                CancelPendingRun(null);
                return;
            }
            // This compare-exchange moves _boundaryBusy from 0 to 1, and the finally block always
            // puts it back to 0, even after an early return or an exception.
            if (Interlocked.CompareExchange(ref _boundaryBusy, 1, 0) != 0)
            {
                // Single-flight: a tick still busy with a run skips this fire.
                return;
            }
            try
            {
            PendingRun? next;
            // The run is snapshotted under the lock. The reference check further down uses this
            // snapshot to detect a run that was replaced or cancelled while this tick awaited.
            lock (_pendingLock) { next = _pendingRun; }
            if (next == null)
            {
                // The null check is repeated under the lock, so a run queued since the snapshot
                // keeps the boundary watch alive.
                lock (_pendingLock) { if (_pendingRun == null) StopBoundaryWatchLocked(); }
                return;
            }

            var guardian = MainWindow.Guardian;
            var det = guardian?.Detection ?? GameDetection.None;
            var game = det.Name ?? guardian?.LastActiveEmulator;
            // An empty target PID set counts as the game having closed, even when a game name is
            // still known.
            var targets = BuildTargetPids();
            if (targets.Count == 0 || game == null)
            {
                CancelPendingRun("Game closed — the queued Smart Route run was cancelled.");
                return;
            }

            if (next.GameKey.Length == 0)
            {
                // Queued without a game: bind it to the game running now and drop the per-game options.
                next.GameKey = GameKey(game);
                // These options were chosen for a specific game, so an unbound run drops them
                // before it takes on the current game.
                next.Opts.ManualConsent = false;
                next.Opts.ConnectFirstMode = false;
                next.Opts.ReHome = false;
                next.Opts.AllowedCidrsOverride = null;
                next.Opts.PreferRelayId = null;
            }
            else if (GameKey(game) != next.GameKey)
            {
                // The game changed since the run was queued -> cancel; never retarget.
                CancelPendingRun("Game changed — the queued Smart Route run was cancelled.");
                return;
            }

            // An automatic run only goes ahead while auto-switching is still on and the game still
            // qualifies. Otherwise it is cancelled without a message.
            if (next.Opts.AutoRun)
            {
                if (!_autoSwitch || !IsAutoGame(game))
                {
                    CancelPendingRun(null);
                    return;
                }
            }

            // One automatic attempt per suppressed game.
            if (next.Opts.AutoRun && _autoSuppressGame != null && GameKey(_autoSuppressGame) == next.GameKey)
            {
                CancelPendingRun(null);
                return;
            }

            // Arm the PID capture on the current process tree.
            _udp.SetTargetPids(targets);
            NoteMatchServer(game, null);

            // When this returns true the pending entry stays queued and a later tick tries again.
            if (HoldQueuedRunWhileAssumed(next.Opts, det.Assumed)) return;

            // Neither of these returns touches _pendingRun, so the run waits for a later tick that
            // finds the match break proven and the route lock free.
            if (!EngageBoundaryProven()) return;
            if (Volatile.Read(ref _routeBusy) != 0) return;

            var detected = DetectServer();
            // Normal mode needs a resolved server. Connect-first mode may go ahead with a null
            // anchor, which is why the next line only returns in normal mode.
            var anchor = !next.Opts.ConnectFirstMode ? ResolveRunTarget(detected, game).Server : ConnectFirstAnchor(detected, game, next.Opts);
            if (anchor == null && !next.Opts.ConnectFirstMode) return;

            // The run is claimed only if the pending entry is still the same object. Clearing it
            // before the await stops a second tick, or a re-queue, from starting it twice.
            lock (_pendingLock) { if (_pendingRun != next) return; _pendingRun = null; }
            Log(next.Opts.ReHome ? "Match break — re-homing Smart Route to a better relay now." : "Match break — running the queued Smart Route test now.");
            var session = next.Opts.ConnectFirstMode
                ? await RunConnectFirstAsync(game, anchor, next.Opts)
                : await RunSmartRouteAsync(anchor, next.Opts);
            if (session.GuardBusy)
            {
                // The run lost the route lock: restore the pending entry so the next tick retries.
                lock (_pendingLock) { if (_pendingRun == null) _pendingRun = next; }
                return;
            }
            if (next.Opts.AutoRun)
            {
                // The engaged flag records whether this automatic run owns the route. In
                // connect-first mode, a measured run that did not engage and was not re-queued
                // marks the game as no-gain.
                _autoEngagedByUs = session.Engaged;
                if (!next.Opts.ConnectFirstMode) CoolDownAfterAutoRun(game, session);
                else if (!session.Engaged && session.Measured && !session.QueuedForBoundary) { _autoNoGainGame = game; _autoRetryAfterUtc = DateTime.UtcNow.AddMinutes(ReHomeEndpointGainMs); }
            }
            // The watch stops only when the queue is still empty after the run, because the run
            // itself may have queued a follow-up.
            lock (_pendingLock) { if (_pendingRun == null) StopBoundaryWatchLocked(); }
            }
            catch
            {
                // The method is async void, so an escaping exception would not be observed by any
                // caller. It is swallowed here.
                return; // never let the boundary thread die
            }
            finally
            {
                Interlocked.Exchange(ref _boundaryBusy, 0);
            }
        }

        // ===== Health monitoring =====

        private void StartHealthMonitor()
        {
            // All per-session counters and rotation tracking are reset, so a new engagement never
            // inherits strikes or stall ticks from the previous one.
            _lastRx = _lastTx = 0;
            _lastStatsUtc = DateTime.UtcNow;
            _rotCandidateIp = null;
            _rotTicks = 0;
            _rotBookedIp = null;
            _gameGoneTicks = 0;
            _statsNullTicks = 0;
            _rxStallTicks = 0;
            // The first quality check comes a full interval of QualityEveryTicks after the start.
            _qualityCountdown = QualityEveryTicks;
            PublishHealth(h =>
            {
                h.Engaged = true;
                h.EngagedAtUtc = _engagedAtUtc;
                h.RelayCity = _engagedRelay?.City ?? "";
                h.ServerIp = _engagedServer?.Ip ?? "";
                h.DirectBaselineMs = _baseDirect?.MedianMs ?? -1;
                h.RelayedNowMs = _baseRelayed?.MedianMs ?? -1;
                h.Status = "Healthy";
            });

            // The timer is created only once. Calling this again while it runs only resets the
            // counters and republishes health.
            if (_healthTimer == null)
                _healthTimer = new Timer(HealthTick, null, HealthIntervalMs, HealthIntervalMs);
        }

        private void StopHealthMonitor()
        {
            // The timer is disposed before the field is nulled, so the next start creates a fresh
            // timer.
            try { _healthTimer?.Dispose(); } catch { }
            _healthTimer = null;
        }

        // The engage-time direct baseline only stands in for a server it was measured against
        // and that the engaged ranges still cover.
        private LatencyStats? AnchorCounterfactual(DetectedServer? anchor)
        {
            if (_baseDirect == null || !_baseDirect.Reachable || anchor == null)
                return null;
            // A baseline measured against a different server IP cannot stand in for the current
            // anchor, even when both servers are in the same ranges.
            if (_baseDirectIp.Length == 0 || anchor.Ip != _baseDirectIp)
                return null;
            // With no engaged ranges (normal mode) the range check is skipped, and the IP match
            // alone is enough.
            if (_engagedCidrs != null && !IsServerInCidrs(anchor.Ip, _engagedCidrs))
                return null;
            return _baseDirect;
        }

        // Connect-first quality check: confirm a winning relay, demote a win that stopped holding,
        // and after two losing checks re-home or revert (held to the match break while traffic flows).
        private async Task ConnectFirstHoldAsync(RelayInfo relay, LatencyStats direct, LatencyStats relayed, bool haveGain, double gain, bool live)
        {
            // The 8 passed to the brain is the same 8 ms threshold the gain tiers below use, so a
            // verdict win and the confirm tier agree.
            var verdict = haveGain ? ConnectionBrain.Decide(direct, relayed, _weights, 8) : BrainVerdict.NoComparison(8);
            // Only live shadow measurements refresh the receipt. A check against the last-known
            // server leaves the receipt numbers unchanged.
            if (live) RefreshConnectFirstNumbers(direct, relayed, verdict.Wins);

            // Without a comparison there is nothing to judge: strikes reset and the normal check
            // rhythm resumes.
            if (!haveGain)
            {
                _holdStrikes = 0;
                _qualityCountdown = QualityEveryTicks;
                return;
            }

            // Gain tiers, worked through. A gain of 12 confirms the win. A gain of 3 adds a demote
            // strike and then holds level. A gain of −4 also holds, but counts BehindChecks and
            // may re-home. A gain of −15 adds a hold strike.
            if (gain >= 8)
            {
                _holdStrikes = 0;
                _cfDemoteStrikes = 0;
                _qualityCountdown = QualityEveryTicks;
                if (!_cfProven && live && verdict.Wins)
                {
                    _cfProven = true;
                    _winReason = verdict.Reason;
                    lock (_receiptLock)
                    {
                        if (_activeReceipt != null) _activeReceipt.WinReason = _winReason;
                    }
                    Log($"Smart Route confirmed: {relay.City} is measurably better than your direct path to this match server ({direct.MedianMs:F0} → {relayed.MedianMs:F0} ms).");
                    try { OnReceipt?.Invoke(); } catch { }
                }
                if (_revertQueuedKind == RevertKind.Quality)
                {
                    _revertQueuedReason = "";
                    _revertQueuedKind = RevertKind.None;
                    Log("Relay is winning again — the queued revert is cancelled.");
                }
                BumpReceiptRecheck();
                return;
            }

            // _cfDemoteStrikes resets only on a check of 8 ms or more, so two live checks below 8
            // without a win in between withdraw the confirmation.
            if (_cfProven && live)
            {
                _cfDemoteStrikes++;
                if (_cfDemoteStrikes >= 2)
                {
                    _cfProven = false;
                    _cfDemoteStrikes = 0;
                    _winReason = "connect-first";
                    lock (_receiptLock)
                    {
                        if (_activeReceipt != null)
                        {
                            _activeReceipt.WinReason = "connect-first";
                            _activeReceipt.ConnectFirstConfirmed = false;
                        }
                    }
                    Log("Smart Route: " + relay.City + " stopped measuring better than direct for this match server — the confirmed win no longer stands.");
                    try { OnReceipt?.Invoke(); } catch { }
                }
            }

            // Anything above −10 ms is treated as level. It clears hold strikes and cancels a
            // quality revert that is waiting for the match break.
            if (gain > -10)
            {
                _holdStrikes = 0;
                _qualityCountdown = QualityEveryTicks;
                if (_revertQueuedKind == RevertKind.Quality)
                {
                    _revertQueuedReason = "";
                    _revertQueuedKind = RevertKind.None;
                    Log("Relay is back level with your direct path — the queued revert is cancelled.");
                }
                if (gain < 0)
                {
                    lock (_receiptLock)
                    {
                        if (_activeReceipt != null) _activeReceipt.BehindChecks++;
                    }
                }
                // A re-home is only considered on a live check that is behind, and never while a
                // disengage is already pending.
                if (gain < 0 && live && Interlocked.CompareExchange(ref _disengagePending, 0, 0) == 0)
                    await ConsiderReHomeAsync(relay);
                return;
            }

            // The countdown becomes 1 instead of QualityEveryTicks, so losing checks follow each
            // other quickly until HoldStrikesToRevert is reached.
            _holdStrikes++;
            if (_holdStrikes < HoldStrikesToRevert)
            {
                _qualityCountdown = 1;
                return;
            }

            // LosingChecks counts only checks that reached the strike limit, not each bad sample.
            lock (_receiptLock)
            {
                if (_activeReceipt != null) _activeReceipt.LosingChecks++;
            }

            // Queuing a re-home handles the loss. Strikes reset, and the revert below is skipped.
            if (await ConsiderReHomeAsync(relay))
            {
                _holdStrikes = 0;
                _qualityCountdown = QualityEveryTicks;
                return;
            }

            var why = live
                ? $"Smart Route is slower than your direct path here ({relayed.MedianMs:F0} ms relayed vs {direct.MedianMs:F0} ms direct, measured just now) — reverted to your direct route."
                : $"Smart Route is slower than your direct path here ({relayed.MedianMs:F0} ms relayed vs {direct.MedianMs:F0} ms direct, measured against your last-known server) — reverted to your direct route.";

            // While game traffic flows, only the first reason is kept, and the countdown of 2
            // keeps checking. A later winning or level check can still cancel the queued revert.
            if (_udp.IsRunning && !EngagedTrafficSilent())
            {
                // Game traffic is flowing: hold the revert to the match break.
                if (_revertQueuedReason == "")
                {
                    _revertQueuedReason = why;
                    _revertQueuedKind = RevertKind.Quality;
                    Log("Relay measured slower than your direct path mid-match — holding to the match break (no mid-match switches), then reverting.");
                }
                _qualityCountdown = 2;
                return;
            }

            var guardian = MainWindow.Guardian;
            // The game is remembered as no-gain before reverting. The auto-run flag is cleared
            // because the route is being removed.
            _autoNoGainGame = guardian?.LastDetectedGame ?? guardian?.LastActiveEmulator;
            _autoRetryAfterUtc = DateTime.UtcNow.AddMinutes(ReHomeEndpointGainMs);
            _autoEngagedByUs = false;
            await HonestRevertAsync(why, "auto-reverted");
        }

        // Queues a re-home to a better relay at the next match break (at most twice per session,
        // not in the first minute, and no more than once every three minutes).
        private async Task<bool> ConsiderReHomeAsync(RelayInfo current)
        {
            // The gates are checked in this order: connect-first only, the per-session cap, a
            // minimum hold after engaging, and the probe cooldown.
            if (_engagedCidrs == null || _disposed) return false;
            if (_cfReHomes >= MaxReHomesPerSession) return false;
            if ((DateTime.UtcNow - _engagedAtUtc).TotalSeconds < ReHomeMinHoldSeconds) return false;
            if (DateTime.UtcNow < _cfReHomeNextUtc) return false;

            bool queued;
            // Only one pending run can exist at a time, so an already queued run blocks a re-home.
            lock (_pendingLock) { queued = _pendingRun != null; }
            if (queued) return false;

            var det = MainWindow.Guardian?.Detection ?? GameDetection.None;
            var game = det.Name ?? MainWindow.Guardian?.LastActiveEmulator;
            // A re-home needs a confirmed detection of the same game that was engaged. Assumed
            // detections and a changed game both refuse.
            if (game == null || det.Assumed || _engagedGameKey.Length == 0 || GameKey(game) != _engagedGameKey)
                return false;
            // A relay the user pinned for this game is never re-homed away from.
            if (!string.IsNullOrEmpty(GetPinnedRelayId(game)))
                return false;

            // The cooldown is stamped before probing, so a probe that finds nothing still uses up
            // the cooldown window.
            _cfReHomeNextUtc = DateTime.UtcNow.AddMinutes(ReHomeProbeCooldownMinutes);

            // The current relay is excluded from the pool. With no other enabled relays there is
            // nothing to move to.
            var pool = _knownRelays.Where(r => r != null && r.Enabled && r.Id != current.Id).ToList();
            if (pool.Count == 0) return false;

            string? target = null;
            if (_engagedServer != null)
            {
                // A prediction is used only if it names a different relay that is still in the
                // enabled pool.
                var predicted = await PredictBestRelayAsync(_engagedServer);
                if (predicted != null && predicted != current.Id && pool.Any(r => r.Id == predicted))
                    target = predicted;
            }

            if (target == null)
            {
                var ordered = await OrderByPingAsync(pool, _engagedServer?.Ip, null);
                var troubleGame = MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator;
                // From the ping order, adjusted by ApplyTrouble for the game, this takes the first
                // relay whose measured ms is not negative.
                var best = ApplyTrouble(ordered, troubleGame).FirstOrDefault(x => x.Item2 >= 0);
                // The ping fallback must beat the engaged endpoint by the ReHomeEndpointGainMs
                // margin. With the engaged endpoint at 80 ms, a candidate needs at most 80 minus
                // that margin, and an unknown engaged endpoint (−1) never qualifies.
                if (best.Item1 != null && _engagedEndpointMs >= 0 && best.Item2 <= _engagedEndpointMs - ReHomeEndpointGainMs)
                    target = best.Item1.Id;
            }

            if (target == null) return false;

            var city = pool.FirstOrDefault(r => r.Id == target)?.City ?? "another relay";
            // The session counter only increases when a re-home is actually queued.
            _cfReHomes++;
            // The current relay is passed as FallbackRelayId, so the re-home run can return to it.
            QueuePendingRun(game, new GpnRunOptions
            {
                AutoRun = _autoEngagedByUs,
                AppBooked = true,
                ConnectFirstMode = true,
                ReHome = true,
                PreferRelayId = target,
                FallbackRelayId = current.Id
            });
            Log($"Smart Route: {current.City} isn't winning for this match server — re-homing to {city} at the next match break (never mid-match).");
            return true;
        }

        // The match server moved outside the engaged route: re-test at the next break,
        // at most twice per game.
        private void QueueRotationRetest(string? game, bool sameGame)
        {
            // A retest is only queued for a game the caller saw continue as the same game.
            if (_disposed || game == null || !sameGame) return;
            // Connect-first sessions with engaged ranges skip this retest path.
            if (_engagedCidrs != null) return;
            if (_engagedGameKey.Length == 0) return;

            var key = GameKey(game);
            // The retest counter is tracked per game key and starts again at zero when the key
            // changes.
            if (_rotRetestGameKey != key)
            {
                _rotRetestGameKey = key;
                _rotRetests = 0;
            }

            // Once the cap is reached, the counter is raised one step past it, so the message is
            // logged only once. With a cap of 2, counts 0 and 1 queue retests, count 2 logs and
            // becomes 3, and later calls return quietly.
            if (_rotRetests >= MaxRotationRetestsPerSession)
            {
                if (_rotRetests == MaxRotationRetestsPerSession)
                {
                    _rotRetests++;
                    Log("Smart Route: this game keeps moving between servers, so we're leaving your route alone for the rest of the session rather than reconnecting again.");
                }
                return;
            }

            lock (_pendingLock)
            {
                if (_pendingRun != null) return;
            }

            // The count is taken before queuing, so a retest that later fails still counts against
            // the cap.
            _rotRetests++;
            QueuePendingRun(game, new GpnRunOptions
            {
                AutoRun = _autoEngagedByUs,
                AppBooked = true,
                ManualConsent = true,
                PinRelayId = GetPinnedRelayId(game)
            });
            Log(_engagedScope != null
                ? "Smart Route: the new match server is outside the ranges your route covers, so we'll re-test against it at the next break."
                : "Smart Route: your current route is scoped to the previous match's server, so we'll re-test against the new one at the next break.");
        }

        // Tries the relay's other entry points without disconnecting: a candidate counts once a fresh
        // handshake appears. Within 10 s overall; otherwise the original endpoint is restored.
        private async Task<bool> TryEntrySwapRecoveryAsync(RelayInfo? relay)
        {
            if (relay == null || !_keypair.HasValue || string.IsNullOrEmpty(relay.WgPublicKey))
                return false;

            // Candidates in order: the relay's main endpoint first, when it is not the current
            // one, then each forwarder other than the current endpoint.
            var candidates = new List<string>();
            if (relay.Endpoint != _currentEndpoint && !string.IsNullOrEmpty(relay.Endpoint))
                candidates.Add(relay.Endpoint);
            foreach (var forwarder in relay.Forwarders)
            {
                if (!string.IsNullOrWhiteSpace(forwarder) && forwarder != _currentEndpoint)
                    candidates.Add(forwarder);
            }
            if (candidates.Count == 0) return false;

            // The last handshake time before any swap is the baseline. If the stats query fails it
            // stays 0, so any handshake counts as fresh.
            long baselineHs = 0;
            try
            {
                var stats = await _wg.QueryStatsAsync();
                baselineHs = stats?.Item1 ?? 0;
            }
            catch { }

            // The EntrySwapBudgetMs clock covers all candidates together, not each one separately.
            var swapClock = Stopwatch.StartNew();
            foreach (var cand in candidates)
            {
                if (_disposed || swapClock.ElapsedMilliseconds >= EntrySwapBudgetMs) break;
                // A candidate the tunnel refuses to repoint to is skipped without spending any
                // waiting time.
                if (!await _wg.RepointEndpointAsync(relay.WgPublicKey, cand)) continue;

                // Each accepted candidate is polled up to four times, one second apart, while the
                // overall budget lasts.
                for (int i = 0; i < 4 && !_disposed && swapClock.ElapsedMilliseconds < EntrySwapBudgetMs; i++)
                {
                    await Task.Delay(1000);
                    try
                    {
                        var stats = await _wg.QueryStatsAsync();
                        long hs = stats?.Item1 ?? 0;
                        // A handshake counts as fresh only if it is newer than the baseline and at
                        // most 60 seconds old in Unix seconds.
                        if (hs > 0 && hs > baselineHs && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - hs <= 60)
                        {
                            _currentEndpoint = cand;
                            Log(cand == relay.Endpoint
                                ? "Routed around a dead path — back on the direct route to " + relay.City + " (no disconnect)."
                                : "Routed around a dead path via an alternate entry to " + relay.City + " (no disconnect).");
                            return true;
                        }
                    }
                    catch { }
                }
            }

            // After every candidate fails, the tunnel goes back to the relay's main endpoint,
            // whatever it pointed at before.
            try
            {
                await _wg.RepointEndpointAsync(relay.WgPublicKey, relay.Endpoint);
                _currentEndpoint = relay.Endpoint;
            }
            catch { }
            return false;
        }

        // Tears the route down, finalizes the receipt and restores the direct network.
        private async Task HonestRevertAsync(string reason, string endReason = "auto-reverted")
        {
            // The disengage flag is cleared first, so the hold logic may start a re-home again in
            // a later session.
            Interlocked.Exchange(ref _disengagePending, 0);
            Log(reason);
            // Health ticks are stopped before any state is cleared, so no tick runs against a
            // half-reset session.
            StopHealthMonitor();
            // This is worked out before the reset below clears _engagedCidrs and _cfProven.
            bool cfUnproven = _engagedCidrs != null && !_cfProven;
            // The receipt is finalized before the fields are cleared. The session-end note then
            // gets the relay, game key and start time captured beforehand.
            FinalizeReceipt(endReason);

            var relay = _engagedRelay;
            NoteSessionEnded(relay, _engagedGameKey, _engagedAtUtc);
            _engagedRelay = null;
            _engagedServer = null;
            _baseDirect = null;
            _baseRelayed = null;
            _baseDirectIp = "";
            _winReason = "";
            _weights = ConnectionWeights.Competitive;
            _holdStrikes = 0;
            _engagedGameKey = "";
            _engagedCidrs = null;
            _connectFirstCovered = false;
            _currentEndpoint = "";
            _cfProven = false;
            _cfDemoteStrikes = 0;
            _engagedEndpointMs = -1;
            _cfShadowOk = true;
            _cfShadowFails = 0;
            _engagedScope = null;
            _scopeFollows = 0;
            _scopeRelayedSeen.Clear();
            _revertQueuedReason = "";
            _revertQueuedKind = RevertKind.None;
            StopDetection(GpnDetectReason.Engaged);

            // Only the ForkDup2 data path has an extra engine and flow to release before the
            // shared gate and path fields are reset.
            if (_dataPath == DataPath.ForkDup2)
            {
                try { await _amr.DisengageAsync(); } catch { }
                if (_redExit != null && _keypair.HasValue)
                    ReleaseFlowAsync(_redExit.Id, _keypair.Value.Item2);
            }
            _redGate.Reset();
            _redExit = _redCarrier = null;
            _flow = null;
            _dataPath = DataPath.Direct;

            // The tunnel comes down after the forked path. The relay's peer slot is released only
            // when a relay was engaged.
            await _wg.DisengageAsync();
            if (relay != null)
                ReleasePeerAsync(relay.Id);

            // The revert reason becomes the visible health status.
            PublishHealth(h =>
            {
                h.Engaged = false;
                h.Status = reason;
                h.CfUnprovenRevert = cfUnproven;
            });
        }

        // ===== Receipts =====

        private void StartReceipt(GpnSession s, RelayInfo relay, LatencyStats? relayed)
        {
            // A receipt needs either a direct baseline or a connect-first engagement. Otherwise
            // there is nothing to compare against.
            if (s.Direct == null && _engagedCidrs == null) return;

            var guardian = MainWindow.Guardian;
            var receipt = new GpnReceipt
            {
                WhenUtc = DateTime.UtcNow,
                Game = (guardian?.LastDetectedGame ?? guardian?.LastActiveEmulator ?? "").Trim(),
                ServerIp = s.Server?.Ip ?? "",
                Method = s.Direct?.MethodLabel ?? "ICMP",
                RelayCity = relay.City,
                WinReason = _winReason,
                DirectMs = s.Direct?.MedianMs ?? 0,
                RelayedMs = relayed != null ? relayed.MedianMs : 0,
                DirectLoss = s.Direct?.LossPercent ?? -1,
                RelayedLoss = relayed != null ? relayed.LossPercent : -1,
                DirectJitter = s.Direct?.JitterMs ?? -1,
                RelayedJitter = relayed != null ? relayed.JitterMs : -1,
                DirectP95 = s.Direct?.P95Ms ?? 0,
                RelayedP95 = relayed != null ? relayed.P95Ms : 0,
                ConnectFirst = _engagedCidrs != null,
                ScopeSeenRanges = _engagedScope?.SeenRanges ?? 0,
                ScopePublishedRanges = _engagedScope?.PublishedRanges ?? 0
            };
            // The receipt only becomes the active one here. It joins the saved list when
            // FinalizeReceipt runs.
            lock (_receiptLock) { _activeReceipt = receipt; }
            try { OnReceipt?.Invoke(); } catch { }
        }

        // A run that ended without engaging still leaves a receipt of what was measured.
        private void RecordOutcomeReceipt(GpnSession s, string kind, RelayResult? bestTested, double relayedOverride = -1)
        {
            // Without a reachable direct measurement, an outcome receipt would have no baseline,
            // so none is written.
            if (s.Direct == null || !s.Direct.Reachable) return;

            var guardian = MainWindow.Guardian;
            var now = DateTime.UtcNow;
            var receipt = new GpnReceipt
            {
                WhenUtc = now,
                EndedUtc = now,
                EndReason = kind,
                Game = (guardian?.LastDetectedGame ?? guardian?.LastActiveEmulator ?? "").Trim(),
                ServerIp = s.Server?.Ip ?? "",
                Method = s.Direct.MethodLabel,
                RelayCity = bestTested?.City ?? "",
                WinReason = kind,
                DirectMs = s.Direct.MedianMs,
                RelayedMs = relayedOverride >= 0 ? relayedOverride : bestTested?.Ms ?? 0,
                DirectLoss = s.Direct.LossPercent,
                RelayedLoss = bestTested?.LossPercent ?? -1,
                DirectJitter = s.Direct.JitterMs,
                RelayedJitter = bestTested?.JitterMs ?? -1,
                DirectP95 = s.Direct.P95Ms
            };
            lock (_receiptLock)
            {
                // Receipts are inserted at index 0, so the list runs newest first and the end
                // holds the oldest.
                _receipts.Insert(0, receipt);
                TrimReceiptsLocked();
            }
            SaveReceipts();
            try { OnReceipt?.Invoke(); } catch { }
        }

        // Evicts the oldest outcome or unconfirmed connect-first receipt first, else the oldest one.
        internal static int SelectEvictionIndex(IReadOnlyList<GpnReceipt> receipts)
        {
            if (receipts.Count == 0) return -1;
            // The scan runs from the end, so the oldest outcome or unconfirmed connect-first
            // receipt is found first.
            for (int i = receipts.Count - 1; i >= 0; i--)
            {
                var r = receipts[i];
                if (r.IsOutcome || (r.ConnectFirst && !r.ConnectFirstConfirmed))
                    return i;
            }
            // If no receipt matches, the oldest receipt of any kind is evicted.
            return receipts.Count - 1;
        }

        private void TrimReceiptsLocked()
        {
            while (_receipts.Count > ReceiptCap)
            {
                int idx = SelectEvictionIndex(_receipts);
                // This guard only fires on an empty list, which the loop condition already rules
                // out. It ends the loop instead of calling RemoveAt(-1).
                if (idx < 0) return;
                _receipts.RemoveAt(idx);
            }
        }

        private void RefreshConnectFirstNumbers(LatencyStats shadowDirect, LatencyStats relayed, bool confirmed)
        {
            lock (_receiptLock)
            {
                var r = _activeReceipt;
                if (r == null || !shadowDirect.Reachable || !relayed.Reachable) return;
                // Once confirmed, the headline numbers are frozen unless this check also confirms.
                // The last-check fields are always updated.
                if (!r.ConnectFirstConfirmed || confirmed)
                {
                    r.DirectMs = shadowDirect.MedianMs;
                    r.RelayedMs = relayed.MedianMs;
                    r.DirectLoss = shadowDirect.LossPercent;
                    r.RelayedLoss = relayed.LossPercent;
                    r.DirectJitter = shadowDirect.JitterMs;
                    r.RelayedJitter = relayed.JitterMs;
                    r.DirectP95 = shadowDirect.P95Ms;
                    r.RelayedP95 = relayed.P95Ms;
                }
                r.LastCheckDirectMs = shadowDirect.MedianMs;
                r.LastCheckRelayedMs = relayed.MedianMs;
                // Confirmation is never withdrawn here. ConnectFirstHoldAsync withdraws it when it
                // demotes the route.
                if (confirmed) r.ConnectFirstConfirmed = true;
            }
            try { OnReceipt?.Invoke(); } catch { }
        }

        private void BumpReceiptRecheck()
        {
            lock (_receiptLock)
            {
                if (_activeReceipt == null) return;
                // The recheck count only goes up while a session receipt is active.
                _activeReceipt.ReChecks++;
            }
            try { OnReceipt?.Invoke(); } catch { }
        }

        private void FinalizeReceipt(string endReason)
        {
            lock (_receiptLock)
            {
                var r = _activeReceipt;
                if (r == null) return;
                // The active receipt is detached and stored in the same locked step, so it can
                // never be finalized twice.
                _activeReceipt = null;
                r.EndedUtc = DateTime.UtcNow;
                r.EndReason = endReason;
                _receipts.Insert(0, r);
                TrimReceiptsLocked();
            }
            SaveReceipts();
            try { OnReceipt?.Invoke(); } catch { }
        }

        private void LoadReceipts()
        {
            try
            {
                if (!File.Exists(_receiptPath)) return;
                // A missing, unreadable or malformed file leaves the in-memory list as it is.
                var loaded = JsonSerializer.Deserialize<List<GpnReceipt>>(File.ReadAllText(_receiptPath));
                if (loaded != null)
                {
                    lock (_receiptLock)
                    {
                        _receipts.Clear();
                        // Saved files are newest first, so Take keeps the newest ReceiptCap
                        // entries.
                        _receipts.AddRange(loaded.Take(ReceiptCap));
                    }
                }
            }
            catch { }
        }

        // Written to a temp file and moved over the old one so a crash never leaves half a file.
        private void SaveReceipts()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_receiptPath)!);
                GpnReceipt[] snapshot;
                // The list is copied under the receipt lock. The file I/O then runs under a
                // separate save lock, so two saves cannot both write the temp file at once.
                lock (_receiptLock) { snapshot = _receipts.ToArray(); }
                lock (_receiptSaveLock)
                {
                    var tmp = _receiptPath + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot));
                    // The overwrite flag replaces the existing file in one move.
                    File.Move(tmp, _receiptPath, true);
                }
            }
            catch { }
        }
    }
}
