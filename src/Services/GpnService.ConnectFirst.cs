using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelneVia.Services
{
    public sealed partial class GpnService : IDisposable
    {
        /// <summary>Connect-first engage: the server isn't known yet (match not started), so we attach a relay to the game's own CIDRs
        /// and wait. Smart Route then measures against the live match server and drops the relay only if the direct path is
        /// genuinely better — so if we need the tunnel, we're already in it when the match loads.</summary>
        public async Task<Models.GpnSession> RunConnectFirstAsync(string game, Models.DetectedServer? anchor,
            Models.GpnRunOptions? opts = null)
        {
            if (AppEdition.IsStore)
                return StoreEditionRefusedRun(anchor);
            opts ??= new Models.GpnRunOptions();
            // This flag is written onto the caller's options object, so a queued run or a
            // delegated run sees it. The delegating branches set it back to false before handing
            // off.
            opts.ConnectFirstMode = true;
            var s = new Models.GpnSession { Server = anchor };
            // shutdown (Dispose) wipes scheduled work: a run never starts
            // on a closing app.
            if (_disposed)
            {
                s.Verdict = "Cancelled - app closing.";
                return s;
            }
            // one pipeline at a time: a user click during a running measurement gets told, not stacked
            if (Interlocked.CompareExchange(ref _routeBusy, 1, 0) != 0)
            {
                s.Verdict = "Smart Route is already measuring - hang on.";
                s.GuardBusy = true; // a busy answer, not a refusal (the caller must not flip its states)
                return s;
            }
            // a Stop after THIS point queues for our finally instead
            // of getting in the way of our own roll-back teardown.
            Interlocked.Exchange(ref _disengagePending, 0);
            bool guardHeld = true;
            try
            {
                await Task.Run(() => StartDetection(GpnDetectReason.Run));
                if (!_udp.IsRunning)
                {
                    // connect-first is impossible blind: with a detected server, measure it instead; with nothing detected, say so
                    if (anchor != null && !opts.ForceEngageLosing)
                    {
                        // A Stop queued so far is honoured before the slot is given up, because
                        // after this point the finally no longer runs for this call.
                        if (await HonorPendingStopAsync(s)) return s;
                        opts.ConnectFirstMode = false;
                        // Dropping guardHeld and freeing the slot hands the whole run to
                        // RunSmartRouteAsync. Our finally then skips the deferred Stop,
                        // StopDetection and the second slot release.
                        guardHeld = false;
                        Interlocked.Exchange(ref _routeBusy, 0);
                        return await RunSmartRouteAsync(anchor, opts);
                    }
                    s.Verdict = "Smart Route can't watch this PC's game traffic, so it needs a detected server to measure against.";
                    return s;
                }
                // mid-match guard: never shuffle a player's tunnel mid-game — queue the move for the match break;
                // an unknown match phase also queues
                if (IsMatchLiveOrUnknown(anchor))
                {
                    // The queued run reuses these options, so ConnectFirstMode is still true when
                    // it runs at the match break.
                    s.QueuedForBoundary = true; QueuePendingRun(game, opts);
                    s.Verdict = EngagedNow ? "Match in progress — holding your current route (Smart Route never switches mid-match). Re-checking at the match break."
                                           : "Match in progress — no switch mid-match. Smart Route connects at the match break.";
                    Log(s.Verdict);
                    return s;
                }
                // a VPN running on this PC hijacks traffic and its
                // kill switch silently drops unknown tunnels — say so upfront instead of "Relays connected, but nothing got through"
                try
                {
                    // Failing to detect another VPN does not end the run. The field is only used
                    // for warnings and verdict text.
                    s.OtherVpn = await Task.Run(() => VpnDetector.DetectOtherVpn()) ?? "";
                }
                catch { }
                if (s.OtherVpn != "") Log($"Heads-up: {s.OtherVpn} is routing this PC's traffic — its kill switch may block relay tunnels.");
                var relays = await FetchRelaysAsync();
                // gate is re-checked on our OWN fetch
                string? block = EngageBlockVerdict(_countryUnavailable, CanEngage,
                    _wg.IsWireGuardInstalled, relays.Count, _gpnEnabled, _gpnFreeForPro, MainWindow.LicMgr?.License?.IsPro == true);
                if (block != null) { s.Verdict = block; return s; }
                if (!ConnectFirstAvailableFor(game))
                {
                    // no coverage: measure the detected server (if any), else stay direct
                    if (anchor != null && !opts.ForceEngageLosing)
                    {
                        if (await HonorPendingStopAsync(s)) return s;
                        Log("Connect-first isn't available for this game right now — measuring your route instead.");
                        opts.ConnectFirstMode = false;
                        guardHeld = false;
                        Interlocked.Exchange(ref _routeBusy, 0);
                        return await RunSmartRouteAsync(anchor, opts);
                    }
                    s.Verdict = "Connect-first isn't available for this game."; return s;
                }
                // Blank entries are dropped. If none remain, the run stops here instead of
                // engaging a tunnel with no allowed ranges.
                var cidrs = Games.ConnectFirstCidrs(game).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
                if (cidrs.Count == 0) { s.Verdict = "No server-range coverage for this game yet."; return s; }
                // The keypair is loaded or created once and reused by later runs. A null result
                // ends the run at the next line.
                _weights = ConnectionWeights.ForGenre(MainWindow.GameCat?.Resolve(game)?.Genre); _keypair ??= await LoadOrCreateKeypairAsync();
                if (!_keypair.HasValue) { s.Verdict = "Couldn't generate a WireGuard key."; return s; }
                var candidates = RegionPreferred(relays, MainWindow.GameCat?.Resolve(game)?.RegionHint);
                // pin/pick rules - a manual click and a Slipstream auto-route
                // converge here rather than running a second, diverging ladder
                // pin: THIS relay or nothing — no automatic fallback
                bool pinned = false;
                if (!string.IsNullOrEmpty(opts.PinRelayId))
                {
                    var pin = relays.FirstOrDefault(r => r.Id == opts.PinRelayId);
                    // If the pinned id isn't in the fetched list, the run stops here and
                    // keeps the current route, or stays direct.
                    if (pin == null) { s.Verdict = "Your pinned relay isn't available right now."; return s; }
                    candidates = new List<Models.RelayInfo> { pin }; pinned = true;
                }
                // prefer: THIS relay is tried first
                else if (!string.IsNullOrEmpty(opts.PreferRelayId))
                {
                    var pref = relays.FirstOrDefault(r => r.Id == opts.PreferRelayId);
                    if (pref != null)
                    {
                        // fallback link: the one other relay tried after the preferred one
                        var fb = string.IsNullOrEmpty(opts.FallbackRelayId) ? null
                            : relays.FirstOrDefault(r => r.Id == opts.FallbackRelayId && r.Id != pref.Id);
                        candidates = fb != null ? new List<Models.RelayInfo> { pref, fb } : new List<Models.RelayInfo> { pref };
                    }
                }
                var ranked = ApplyTrouble(await OrderByPingAsync(candidates, anchor?.Ip), MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator);
                if (ranked.Count == 0) { s.Verdict = "No relays available right now (fleet offline)."; return s; }
                // Ranking by ping can push the preferred relay down, so it is moved back to the
                // front. pi == 0 is already first, and -1 means it wasn't ranked.
                if (!pinned && !string.IsNullOrEmpty(opts.PreferRelayId))
                {
                    int pi = ranked.FindIndex(x => x.Item1.Id == opts.PreferRelayId);
                    if (pi > 0) { var hit = ranked[pi]; ranked.RemoveAt(pi); ranked.Insert(0, hit); }
                }
                // slipstream: lead with the relay the network predicts best for this server,
                // when it's a candidate whose endpoint we actually measured
                if (!pinned && string.IsNullOrEmpty(opts.PreferRelayId) && anchor != null)
                {
                    _lastPredictRelayId = await PredictBestRelayAsync(anchor);
                    if (_lastPredictRelayId != null)
                    {
                        int hit = ranked.FindIndex(x => x.Item1.Id == _lastPredictRelayId);
                        // The prediction only wins the front slot if its endpoint was actually
                        // measured (Item2 >= 0). Index 0 needs no move.
                        if (hit > 0 && ranked[hit].Item2 >= 0)
                        {
                            var pick = ranked[hit]; ranked.RemoveAt(hit); ranked.Insert(0, pick);
                            Log($"Slipstream: players like you win via {pick.Item1.City} here — connecting there first.");
                        }
                    }
                }
                foreach (var (rr, em) in ranked)
                    s.Relays.Add(new Models.RelayResult { Id = rr.Id, City = rr.City, Region = rr.Region, EndpointMs = em, IsPinned = pinned && rr.Id == opts.PinRelayId });
                // Only one tunnel can be up at a time, so the current relay is torn down before
                // any candidate is brought up.
                if (IsEngaged)
                {
                    // a match may have started meanwhile — check once more before tearing the current route down
                    if (IsMatchLiveOrUnknown(anchor))
                    {
                        s.QueuedForBoundary = true; QueuePendingRun(game, opts);
                        s.Verdict = "A match started — holding your current route (Smart Route never switches mid-match). Re-checking at the match break.";
                        Log(s.Verdict);
                        return s;
                    }
                    await Task.Run(() => DisengageCoreAsync(opts.ReHome ? "re-routed" : "stopped"));   // tear down the old relay before trying a new one
                }
                // Port 443 is the TCP fallback when the anchor gives none or no server is known.
                int fbPort = anchor?.TcpFallbackPort ?? 443;
                // Measure the direct path once, up front, when a server is known.
                if (anchor != null) { Log($"Measuring your direct path to {anchor.Display}…"); s.Direct = await NetMeasure.ProbeAsync(anchor.Ip, QualityProbeCount, QualityProbeTimeoutMs, 25, fbPort, ProbeMethod.Auto); s.Measured = s.Direct.Reachable; var lostLine = TunnelTestGate.LostProbesLine("Your direct path", s.Direct); if (lostLine != null) LogToFileOnly(lostLine); }
                var baseline = s.Direct;
                // This is false when no server is known. Then nothing is compared, and any tunnel
                // that comes up is kept.
                bool anchorDirectOk = baseline is { Reachable: true };
                // Direct-shortest gate: when even the nearest relay endpoint is more than
                // ReHomeEndpointGainMs farther than the direct path, stay direct.
                double nearest = ranked.Where(x => x.Item2 >= 0).Select(x => x.Item2).DefaultIfEmpty(-1).Min();
                if (anchorDirectOk && nearest >= 0 && nearest > baseline!.MedianMs + ReHomeEndpointGainMs)
                {
                    s.DirectShortest = true;
                    s.Verdict = $"Your direct path ({baseline.MedianMs:F0} ms) is already shorter than the trip to our nearest relay ({nearest:F0} ms) — staying direct.";
                    // direct is already tight, so a "you're shielded" report would be wrong
                    if (baseline.MedianMs < 40) s.Hint = "Your server is already close — no relay can beat a path this short. Smart Route keeps watching loss & jitter.";
                    Log(s.Verdict);
                    RecordOutcomeReceipt(s, "direct-shortest", null, nearest);
                    LastSession = s;
                    ReportRouteSampleAsync(s);
                    return s;
                }
                string cidrSpec = string.Join(", ", cidrs);
                Models.RelayInfo? upRelay = null; LatencyStats? upStats = null; double upEndpoint = -1;
                // With a pin, only that relay is tried. Otherwise at most the top two ranked
                // relays are tried, or just one if only one ranked.
                int maxTests = pinned ? 1 : Math.Min(2, ranked.Count);   // pin = the ONLY relay
                for (int i = 0; i < maxTests; i++)
                {
                    if (_disposed)
                    {
                        await _wg.DisengageAsync(); s.Verdict = "Cancelled - app closing."; return s;
                    }
                    // Checked before every attempt, because bringing up one relay can take long
                    // enough for a match to start.
                    if (IsMatchLiveOrUnknown(anchor)) { s.QueuedForBoundary = true; QueuePendingRun(game, opts); s.Verdict = "A match started — no switch mid-match. Smart Route connects at the next break."; Log(s.Verdict); return s; }
                    var relay = ranked[i].Item1;
                    var rr = s.Relays.First(x => x.Id == relay.Id);
                    Log($"Connecting to {relay.City}…");
                    // The tunnel probe uses the same method as the direct probe, so the two
                    // medians are comparable. TCP handshake is used when no direct path was
                    // measured.
                    var (stats, tunnelUp, ok, notAuthorized, outcome) = await BringUpAsync(relay, anchor, anchorDirectOk, cidrSpec, cidrs, baseline?.Method ?? ProbeMethod.TcpConnect, fbPort);
                    if (_disposed)
                    {
                        await _wg.DisengageAsync(); ReleasePeerAsync(relay.Id); s.Verdict = "Cancelled - app closing."; return s;
                    }
                    // BringUpAsync sets this flag only when a match went live during bring-up. It
                    // is queued for the break and not counted as a failed relay.
                    if (notAuthorized)
                    {
                        s.QueuedForBoundary = true; QueuePendingRun(game, opts);
                        s.Verdict = "A match started — no switch mid-match. Smart Route connects at the next break.";
                        Log(s.Verdict);
                        return s;
                    }
                    rr.Tested = true;
                    rr.TunnelUp = tunnelUp;
                    rr.Reachable = stats is { Reachable: true };
                    rr.Ms = rr.Reachable ? stats!.MedianMs : -1;
                    if (rr.Reachable) { rr.LossPercent = stats!.LossPercent; rr.JitterMs = stats!.JitterMs; }
                    // A reason is recorded only for tunnels that never came up. A tunnel that came
                    // up but carried nothing is explained in the log below.
                    if (!tunnelUp) rr.NotMeasuredWhy = TunnelTestGate.NotMeasuredWhy(outcome, _disposed) ?? "";
                    // The first accepted relay wins. Later ranked relays are not tried.
                    if (ok) { upRelay = relay; upStats = stats; upEndpoint = ranked[i].Item2; break; }
                    await _wg.DisengageAsync();
                    ReleasePeerAsync(relay.Id);
                    Log(tunnelUp
                        ? $"{relay.City} couldn't carry your traffic — the tunnel came up but nothing got through (a VPN or firewall kill switch is likely interfering)."
                        : TunnelTestGate.ResultLine(relay.City, outcome, null, _disposed));
                }
                if (upRelay == null)
                {
                    // This runs again after the loop so no tunnel from a failed attempt stays
                    // attached while we report "staying direct".
                    await _wg.DisengageAsync();
                    bool sawTunnel = s.Relays.Any(r => r.TunnelUp);
                    s.Verdict = sawTunnel
                        ? (s.OtherVpn != ""
                            ? $"Relays connected, but nothing got through — {s.OtherVpn} is routing your traffic, and VPN kill switches drop other tunnels. Disconnect it, then try again."
                            : "Relays connected, but traffic through them was blocked on this PC — a VPN or firewall kill switch is likely interfering. Staying direct.")
                        : "No relay tunnel could be brought up — staying direct (see the activity feed for per-relay reasons).";
                    if (sawTunnel && s.OtherVpn != "")
                        s.Hint = $"Your \"direct\" ping is currently measured through {s.OtherVpn} — closing it may cut your ping more than any relay could.";
                    // A "blocked" receipt needs a working direct path and a tunnel that came up.
                    // Otherwise there is nothing to compare.
                    if (sawTunnel && anchorDirectOk) RecordOutcomeReceipt(s, "blocked", null, -1);
                    Log(s.Verdict);
                    LastSession = s;
                    return s;
                }
                if (_disposed)
                {
                    await _wg.DisengageAsync(); ReleasePeerAsync(upRelay.Id); s.Verdict = "Cancelled - app closing.";
                    return s; // never engage a closing app
                }
                s.Engaged = true;
                _winReason = "connect-first"; s.WinReason = _winReason;
                ResetRetestBackoff();
                s.Relay = upRelay; s.Relayed = upStats;
                _engagedRelay = upRelay; _engagedServer = anchor; _engagedCidrs = cidrs;
                _connectFirstCovered = false; _engagedScope = null; _scopeFollows = 0;
                _scopeRelayedSeen.Clear(); _currentEndpoint = upRelay.Endpoint;
                _engagedGameKey = game == null ? "" : GameKey(game);
                // An empty base IP means the direct path was never reachable or no server was
                // known.
                _baseDirect = s.Direct; _baseRelayed = upStats; _baseDirectIp = anchorDirectOk ? (anchor?.Ip ?? "") : "";
                _engagedAtUtc = DateTime.UtcNow; _lastPeerRefreshUtc = DateTime.UtcNow; _holdStrikes = 0;
                _cfProven = false; _cfDemoteStrikes = 0; _engagedEndpointMs = upEndpoint;
                _cfShadowOk = true; _cfShadowFails = 0;
                // The re-home count and backoff reset only when the game changes. Reconnecting for
                // the same game keeps its limits.
                if (_cfReHomeGameKey != _engagedGameKey) { _cfReHomeGameKey = _engagedGameKey; _cfReHomes = 0; _cfReHomeNextUtc = DateTime.MinValue; }
                var wonRr = s.Relays.FirstOrDefault(r => r.Id == upRelay.Id);
                if (wonRr != null) wonRr.IsBest = true;
                StartReceipt(s, upRelay, upStats);
                // Engaged-reason detection is started here, so watching continues after the
                // finally stops the run-reason detection.
                StartDetection(GpnDetectReason.Engaged);
                StartHealthMonitor();
                // Both medians are quoted only when both were measured. Otherwise the generic
                // message avoids printing a missing number.
                s.Verdict = upStats is { Reachable: true } && anchorDirectOk
                    ? $"Connected via {upRelay.City} before the match — {upStats.MedianMs:F0} ms vs {s.Direct!.MedianMs:F0} ms direct so far, not proven yet. Smart Route confirms it against the live match server and drops it only if your direct path is genuinely better."
                    : $"Connected via {upRelay.City} before the match. Nothing is proven yet — Smart Route measures against the live match server and drops the relay only if your direct path is genuinely better.";
                Log(s.Verdict);
                LastSession = s;
                ReportRouteSampleAsync(s);
                return s;
            }
            finally
            {
                // a Stop that landed during the run is deferred to
                // HERE (deliberately before the slot opens, so no queued
                // route can win the slot in the meantime).
                if (guardHeld && Interlocked.Exchange(ref _disengagePending, 0) == 1)
                    try { await Task.Run(() => DisengageCoreAsync("stopped")); } catch { }
                // When the run was delegated, the slot and the run-reason detection belong to the
                // other call, so nothing is released here.
                if (guardHeld)
                {
                    await Task.Run(() => StopDetection(GpnDetectReason.Run));
                    Interlocked.Exchange(ref _routeBusy, 0);
                }
            }
        }

        /// <summary>Brings one relay tunnel up and, if the anchor server lies inside the tunneled CIDRs, measures it through the tunnel. Returns (stats, tunnelUp, accept,
        /// notAuthorized, outcome). <paramref name="anchorDirectOk"/> is true when the direct path to the anchor was reachable.</summary>
        private async Task<(LatencyStats? stats, bool tunnelUp, bool accept, bool notAuthorized, TunnelTestOutcome outcome)> BringUpAsync(
            Models.RelayInfo relay, Models.DetectedServer? anchor, bool anchorDirectOk, string cidrs, IReadOnlyList<string> cidrList, ProbeMethod method, int fbPort)
        {
            // probative only if the anchor server actually lives inside this relay's CIDRs
            bool anchorProbative = anchor != null && IsServerInCidrs(anchor.Ip, cidrList);
            // ask the relay for a seat for our public key
            var seat = await RequestPeerAsync(relay, _keypair!.Value.pub);
            if (seat == null)
                return (null, false, false, false, TunnelTestOutcome.NoSeat);
            if (_disposed)
            {
                ReleasePeerAsync(relay.Id);
                return (null, false, false, false, TunnelTestOutcome.Stopped);
            }
            // a match started mid-fetch: don't bolt a tunnel up mid-match at all — release the seat and hand it back
            // (the caller queues the boundary move instead of counting this as a failed attempt)
            if (IsMatchLiveOrUnknown(anchor))
            {
                ReleasePeerAsync(relay.Id);
                return (null, false, false, true, TunnelTestOutcome.Stopped);
            }
            // This is taken before EngageAsync, so only a handshake newer than this engage counts
            // as fresh. The resolution is whole seconds.
            long engageStarted = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!await _wg.EngageAsync(_keypair!.Value.priv, seat.Value.relayPubkey, seat.Value.ip, seat.Value.endpoint, cidrs, Log))
            {
                await _wg.DisengageAsync(); ReleasePeerAsync(relay.Id);
                return (null, false, false, false, TunnelTestOutcome.TunnelFailed);
            }
            // Wait for a fresh handshake; a match going live meanwhile abandons the wait
            var hw = await AwaitFreshHandshakeAsync(engageStarted,
                () => IsMatchLiveOrUnknown(anchor));
            if (hw == HandshakeWait.Abandoned)
            {
                await _wg.DisengageAsync(); ReleasePeerAsync(relay.Id);
                // If the wait was abandoned because the app is closing, the result is a plain
                // stop, not a match-live signal, so nothing is queued.
                return (null, false, false, !_disposed, TunnelTestOutcome.Stopped);
            }
            // The tunnel is left attached here. The caller disengages and releases the seat
            // because accept is false.
            if (hw == HandshakeWait.NotAuthorized)
                return (null, false, false, false, TunnelTestOutcome.NotAuthorized);
            LatencyStats? stats = null;
            // If the anchor is outside the tunneled ranges, probing it would measure the direct
            // path, so no probe is made.
            if (anchorProbative)
            {
                // measured through the tunnel for real, against the server we're here for
                stats = await NetMeasure.ProbeAsync(anchor!.Ip, QualityProbeCount, QualityProbeTimeoutMs, 25, fbPort, method);
                var lostLine = TunnelTestGate.LostProbesLine(relay.City, stats);
                if (lostLine != null) LogToFileOnly(lostLine);
                if (stats.Reachable)
                    return (stats, true, true, false, TunnelTestOutcome.Measured);   // tunnel works AND measured against OUR server — accepted
            }
            // rejected only when the server was probative and reachable directly, yet not through the tunnel;
            // otherwise the tunnel is up and there is no comparison to make — keep it
            bool accept = !(anchorProbative && anchorDirectOk);
            return (stats, true, accept, false, TunnelTestOutcome.Measured);
        }

        private static List<Models.RelayInfo> RegionPreferred(List<Models.RelayInfo> relays, string? regionHint)
        {
            // Null and disabled relays are filtered out. If none are enabled, the full list is
            // used, so a fleet marked all-disabled still yields candidates.
            var enabled = relays.Where(r => r != null && r.Enabled).ToList();
            if (enabled.Count == 0) enabled = relays.ToList();
            if (string.IsNullOrWhiteSpace(regionHint)) return enabled;
            var inRegion = enabled.Where(r => RegionMatches(r.Region, regionHint)).ToList();
            // If no relay matches the hint, all enabled relays are used instead of an empty list.
            return inRegion.Count > 0 ? inRegion : enabled;
        }

        private static bool RegionMatches(string? relayRegion, string hint)
        {
            // A relay with no region never matches a hint. It is still kept by the fallbacks
            // above.
            if (string.IsNullOrWhiteSpace(relayRegion)) return false;
            string region = relayRegion.Trim();
            string wanted = hint.Trim();
            // The prefix test runs both ways. A hint "eu" matches region "eu-west", and a hint
            // "eu-west" matches a relay tagged just "eu".
            return region.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)
                || wanted.StartsWith(region, StringComparison.OrdinalIgnoreCase);
        }
    }
}
