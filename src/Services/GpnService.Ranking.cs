/*
 * Ranks candidate relays for a detected game server, tests one relay at a time through a tunnel,
 * and tears an engaged route down. OrderByPingAsync drops relays with stale heartbeats and probes
 * the rest in parallel. It then passes the rows to the pure OrderCandidates, which builds one
 * RankKey per relay from a measured leg, a survey or route-edge reading, the relay's median leg or
 * a fleet-wide median. Relays sort by reachability, survey tier, adjusted total and evidence.
 * MeasureThroughRelayAsync takes a peer seat, engages, waits for a fresh handshake and probes the
 * server. DisengageAsync serializes with route tests through the _routeBusy flag.
 */
using TelneVia.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TelneVia.Services
{
    public sealed partial class GpnService : IDisposable
    {
        /// <summary>
        /// Returns the probe stats, whether the tunnel was really measured, whether a live match
        /// stopped the test, and an outcome. The seat is requested first. The disposed, live-match
        /// and failed-engage exits release it before returning.
        /// </summary>
        private async Task<(LatencyStats? v, bool active, bool matchStarted, TunnelTestOutcome outcome)> MeasureThroughRelayAsync(
            RelayInfo relay, DetectedServer server, string cidr, ProbeMethod method, int fbPort)
        {
            // The keypair must already exist, since .Value on an empty nullable throws. The public
            // half identifies this device when the seat is requested.
            var peer = await RequestPeerAsync(relay, _keypair!.Value.pub);
            if (!peer.HasValue)
            {
                return (null, false, false, TunnelTestOutcome.NoSeat);
            }

            // Disposal can happen while the seat request is awaited, so it is checked again here.
            if (_disposed)
            {
                ReleasePeerAsync(relay.Id);
                return (null, false, false, TunnelTestOutcome.Stopped);
            }

            // matchStarted is true only on this exit, which lets the caller tell a live match
            // apart from disposal, although both report Stopped.
            if (IsMatchLive(server))
            {
                ReleasePeerAsync(relay.Id);
                return (null, false, true, TunnelTestOutcome.Stopped);
            }

            // Unix seconds taken before engaging. This is the baseline the handshake must be newer
            // than, so a handshake stamp from an earlier tunnel is not taken as proof that this
            // one works.
            long engageStarted = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!await _wg.EngageAsync(_keypair!.Value.priv, peer.Value.relayPubkey, peer.Value.ip, peer.Value.endpoint, cidr, Log))
            {
                // A partly applied engage is undone before the seat is released.
                await _wg.DisengageAsync();
                ReleasePeerAsync(relay.Id);
                return (null, false, false, TunnelTestOutcome.TunnelFailed);
            }

            // The abandon callback re-evaluates match liveness, so a match that starts during the
            // wait can end it.
            HandshakeWait handshake = await AwaitFreshHandshakeAsync(engageStarted, () => IsMatchLive(server));
            if (handshake != HandshakeWait.Fresh)
            {
                // Abandoned maps to Stopped. Any other non-fresh result is reported as
                // NotAuthorized.
                return (null, false, false, handshake == HandshakeWait.Abandoned
                    ? TunnelTestOutcome.Stopped
                    : TunnelTestOutcome.NotAuthorized);
            }

            LatencyStats v = await NetMeasure.ProbeAsync(server.Ip, QualityProbeCount, QualityProbeTimeoutMs, 25, fbPort, method);
            // A null line means there is no lost-probe summary to write. Any line goes only to the
            // file log.
            string? lostLine = TunnelTestGate.LostProbesLine(relay.City, v);
            if (lostLine != null)
            {
                LogToFileOnly(lostLine);
            }

            return (v, true, false, TunnelTestOutcome.Measured);
        }

        /// <summary>
        /// Waits for a tunnel handshake newer than <paramref name="engageStartedEpoch"/>; gives up when
        /// <paramref name="abandon"/> says so or the service is disposed.
        /// </summary>
        private Task<HandshakeWait> AwaitFreshHandshakeAsync(long engageStartedEpoch, Func<bool> abandon)
        {
            // The stopwatch supplies elapsed time since this call. The handshake time comes from
            // tunnel stats and is null when no stats come back.
            var clock = Stopwatch.StartNew();
            return TunnelTestGate.AwaitAsync(
                engageStartedEpoch,
                async () => (await _wg.QueryStatsAsync())?.handshakeUnix,
                abandon,
                () => _disposed,
                () => Task.Delay(TunnelTestGate.AuthorizePollMs),
                () => clock.ElapsedMilliseconds,
                () => Log("Waiting for the relay to authorize this device…"));
        }

        /// <summary>
        /// Reports the route finding of a session that has a direct baseline and at least one tested,
        /// reachable relay: without a timestamp when engaged, with the current time otherwise.
        /// </summary>
        private static void PublishRouteFinding(GpnSession? s)
        {
            // Every exception is swallowed, so publishing a finding never disturbs the caller.
            try
            {
                if (s?.Direct == null)
                {
                    return;
                }

                if (!s.Relays.Any(r => r.Tested && r.Reachable))
                {
                    return;
                }

                // An engaged session reports with a null timestamp. All others carry the current
                // UTC time.
                if (s.Engaged)
                {
                    PendingFindings.ReportRoute(0, null);
                    return;
                }

                PendingFindings.ReportRoute(0, DateTime.UtcNow);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pure scoring for ordering relays to try. With a measured second leg (the relay's route to the
        /// game server) the total is endpoint + relay-to-game; otherwise endpoint ping alone.
        /// Returns ms or -1, and whether the second leg was measured.
        /// </summary>
        internal static (double EstimateMs, bool Measured) ScorePath(RelayInfo relay, double endpointMs, string serverIp)
        {
            // Example: an endpoint of 30 ms with a 45 ms route to the server gives (75, true). If
            // that route's ms is NaN, infinite or negative, the result is (30, false). A negative
            // endpoint always gives (-1, false).
            if (endpointMs < 0)
            {
                return (-1, false);
            }

            if (relay == null || string.IsNullOrEmpty(serverIp))
            {
                return (endpointMs, false);
            }

            if (!relay.Routes.TryGetValue(serverIp, out (double Ms, double LossPct) route))
            {
                return (endpointMs, false);
            }

            if (!double.IsFinite(route.Ms) || route.Ms < 0)
            {
                return (endpointMs, false);
            }

            return (endpointMs + route.Ms, true);
        }

        /// <summary>
        /// The median of the relay's finite, non-negative route latencies, or -1 when there are
        /// none. Example: legs 40, 10, 20 sort to 10, 20, 40 and give 20. Legs 10, 20, 30, 40 give
        /// (20+30)/2 = 25.
        /// </summary>
        internal static double MedianSecondLeg(RelayInfo relay)
        {
            if (relay?.Routes == null || relay.Routes.Count == 0)
            {
                return -1;
            }

            var values = relay.Routes.Values.Select(v => v.Latency).Where(m => double.IsFinite(m) && m >= 0).OrderBy(m => m)
                .ToList();
            if (values.Count == 0)
            {
                return -1;
            }

            if (values.Count % 2 == 1)
            {
                return values[values.Count / 2];
            }

            return (values[values.Count / 2 - 1] + values[values.Count / 2]) / 2.0;
        }

        /// <summary>
        /// Network-typical second leg: the median over finite measured legs from ALL mapped relays, not just
        /// the one in front of you.
        /// </summary>
        internal static double FleetPriorSecondLeg(IEnumerable<RelayInfo> relays)
        {
            // Pools the legs of every non-null relay before taking the median, and a relay with
            // null Routes adds nothing. Example: relay A has 10 and 30 and relay B has 20, so the
            // pooled 10, 20, 30 gives 20.
            if (relays == null)
            {
                return -1;
            }
            var values = relays.Where(r => r != null)
                               .SelectMany(r => r.Routes?.Values.Select(v => v.Latency) ?? Enumerable.Empty<double>())
                               .Where(m => double.IsFinite(m) && m >= 0)
                               .OrderBy(m => m)
                               .ToList();
            if (values.Count == 0)
            {
                return -1;
            }
            if (values.Count % 2 == 1)
            {
                return values[values.Count / 2];
            }

            return (values[values.Count / 2 - 1] + values[values.Count / 2]) / 2.0;
        }

        /// <summary>
        /// Order key for a relay: evidence before estimation. A measured second leg wins, then a survey
        /// reading, then a route-edge reading, then the relay's median leg, then the network-typical leg,
        /// and only then endpoint ping alone.
        /// Returns (estimate ms, evidence, age, reading); (-1, None) = no usable key.
        /// </summary>
        internal static (double EstimateMs, PathEvidence Evidence, TimeSpan? Age, RouteEdges.Reading? Reading) RankKey(
            RelayInfo relay, double endpointMs, string serverIp, double fleetPriorMs,
            DateTime? nowUtc = null)
        {
            // A negative endpoint means the relay is unreachable, so there is no key, whatever
            // second-leg data exists.
            if (endpointMs < 0)
            {
                return (-1, PathEvidence.None, null, null);
            }
            (double est, bool measured) = ScorePath(relay, endpointMs, serverIp);
            if (measured)
            {
                return (est, PathEvidence.Measured, null, null);
            }

            // One instant is used for both lookups so readings are aged against the same clock.
            // Passing nowUtc makes the result replayable.
            var now = nowUtc ?? DateTime.UtcNow;
            // Prefer the continuous survey over the route edges.
            RouteEdges.Reading? surveyed = RouteSurvey.For(relay, serverIp, now);
            if (surveyed.HasValue)
            {
                return (endpointMs + surveyed.Value.Ms, surveyed.Value.Evidence, surveyed.Value.Age, surveyed);
            }

            RouteEdges.Reading? edged = RouteEdges.For(relay, serverIp, now);
            if (edged.HasValue)
            {
                return (endpointMs + edged.Value.Ms, edged.Value.Evidence, edged.Value.Age, edged);
            }

            // Example: an endpoint of 30 ms with a relay median of 40 gives 70 with Unknown
            // evidence. With no median but a fleet prior of 50, the result is 80 with ModelPrior.
            double median = MedianSecondLeg(relay);
            if (median >= 0)
            {
                // The relay's own median leg; ranks behind a measured second leg.
                return (endpointMs + median, PathEvidence.Unknown, null, null);
            }

            if (fleetPriorMs >= 0)
            {
                // No second-leg key; add the network-typical leg so raw endpoint ping doesn't outrank
                // an unprobed two-hop path.
                return (endpointMs + fleetPriorMs, PathEvidence.ModelPrior, null, null);
            }

            // No second leg known anywhere: raw endpoint ping only.
            return (endpointMs, PathEvidence.None, null, null);
        }

        /// <summary>
        /// Ordering key: paths whose evidence earns the measured preference get a
        /// <see cref="MeasuredEvidencePreferenceMs"/> head start; all others keep their raw total.
        /// </summary>
        internal static double OrderingMs(double totalMs, PathEvidence evidence)
            => EarnsMeasuredPreference(evidence)
                ? totalMs - MeasuredEvidencePreferenceMs
                : totalMs;

        /// <summary>Measured, SurveyFresh and RelayRecent earn the measured-preference bonus; other buckets rank on raw total.</summary>
        internal static bool EarnsMeasuredPreference(PathEvidence evidence)
            => evidence == PathEvidence.Measured ||
               evidence == PathEvidence.SurveyFresh ||
               evidence == PathEvidence.RelayRecent;

        /// <summary>
        /// Final candidate order, one key per relay (see <see cref="RankKey"/>): reachable relays first,
        /// then by survey tier, then by ordering ms, then by evidence.
        /// Pure so the ranking is replayable. Input: (relay, measured endpoint ms — negative =
        /// unreachable).
        /// </summary>
        internal static List<RankedRelay> OrderCandidates(
            IEnumerable<(RelayInfo Relay, double EndpointMs)> probed, string serverIp,
            DateTime? nowUtc = null)
        {
            // A null input is treated as empty. Null relays are dropped before the fleet prior is
            // taken, so they neither rank nor feed the prior.
            var rows = (probed ?? Enumerable.Empty<(RelayInfo, double)>())
                .Where(p => p.Relay != null)
                .ToList();
            // The prior pools legs from every row, including rows whose endpoint was unreachable.
            double fleetPrior = FleetPriorSecondLeg(rows.Select(p => p.Relay));
            var now = nowUtc ?? DateTime.UtcNow;
            // Example: reachable A at 70 ms with Measured evidence and reachable B at 65 ms with
            // ModelPrior, both in tier 0. A sorts first when its total minus the preference bonus
            // is below 65. An estimate of -1 sorts as double.MaxValue within its group.
            return rows
                .Select(p =>
                {
                    // Only a measured endpoint ping counts as reachability.
                    double reach = RouteFunnel.IsMeasuredLeg(p.EndpointMs) ? p.EndpointMs : -1;
                    // When reach is -1, RankKey returns (-1, None), so the relay lands in the
                    // unreachable group with the last ordering value.
                    var key = RankKey(p.Relay, reach, serverIp, fleetPrior, now);
                    // A fresh survey reading whose loss counts as evidence is demoted a tier.
                    bool lossDemoted = key.Evidence == PathEvidence.SurveyFresh
                                       && RouteSurvey.LossIsEvidence(key.Reading?.LossPct);
                    // A fresh survey with no reply puts the relay in tier 2 whatever its estimate.
                    bool survey = RouteSurvey.NoReplyFresh(p.Relay, serverIp, now);
                    return new RankedRelay(
                        p.Relay, reach, key.EstimateMs, key.Evidence,
                        key.Age, OnwardStat: key.Reading?.Stat ?? default(TelneVia.Models.RouteStat),
                        OnwardLossPct: key.Reading?.LossPct, LossDemoted: lossDemoted, SurveyNoReply: survey);
                })
                .OrderBy(r => r.EndpointMs < 0 ? 1 : 0) // unreachable endpoints sort last
                .ThenBy(r => SurveyTier(r))
                .ThenBy(r => r.EstimateMs < 0 ? double.MaxValue : OrderingMs(r.EstimateMs, r.Evidence))
                .ThenBy(r => (int)r.Evidence) // exact measured-total ties prefer the better-evidenced path
                .ToList();
        }

        /// <summary>Survey tiers: clean (0) → loss-demoted fresh reading (1) → no reply on a fresh survey (2).</summary>
        internal static int SurveyTier(RankedRelay r)
            => r.SurveyNoReply ? 2 : (r.LossDemoted ? 1 : 0);

        /// <summary>
        /// May this relay be probed or engaged at all. Only meaningful when the heartbeat API actually
        /// answered this pass (<paramref name="heartbeatsServed"/>) — a hard gate, not a ranking nudge:
        /// a relay without a recent check-in is not used.
        /// </summary>
        internal static bool HeartbeatFresh(RelayInfo relay, bool heartbeatsServed)
        {
            // A null relay is never usable, even when no heartbeats were served.
            if (relay == null)
            {
                return false;
            }

            if (!heartbeatsServed)
            {
                return true; // nothing at all to verify against
            }

            if (relay.LastSeenUtc == null)
            {
                return false;
            }

            // Example: last seen 10 minutes ago passes. Last seen 20 minutes ago fails.
            TimeSpan? since = DateTime.UtcNow - relay.LastSeenUtc;
            return since <= TimeSpan.FromMinutes(15);
        }

        /// <summary>
        /// Measure reachability plus the relay's own leg to the game server.
        /// -1 = unreachable (sorts last, still tried last).
        /// </summary>
        private async Task<List<(RelayInfo, double)>> OrderByPingAsync(
            List<RelayInfo> relays, string? serverIp = null,
            IDictionary<RelayInfo, RankedRelay>? rankInfo = null)
        {
            // Whether heartbeats were served is inferred from the list itself. If no relay has
            // one, HeartbeatFresh lets every relay through.
            bool servedServers = relays.Any(r => r.HasHeartbeat);
            var fresh = new List<RelayInfo>();
            foreach (RelayInfo r in relays)
            {
                if (!HeartbeatFresh(r, servedServers))
                {
                    Log(r.LastSeenUtc == null
                        ? $"Skipping {r.City} — no check-in on record for this relay."
                        : $"Skipping {r.City} — relay agent hasn't checked in.");
                }
                else
                {
                    fresh.Add(r);
                }
            }

            // All probes run at once. Each task catches its own exception, so one failed probe
            // cannot fault Task.WhenAll.
            var probed = await Task.WhenAll(fresh.Select(async r =>
            {
                // The host is the text before the first colon. A null or empty endpoint leaves ms
                // at 9999, which is then treated as unreachable.
                string host = (r.Endpoint ?? "").Split(':')[0];
                // 9999 is the unreachable marker until the mapping to -1 below.
                double ms = 9999;
                if (!string.IsNullOrEmpty(host))
                {
                    try
                    {
                        LatencyStats s = await NetMeasure.ProbeAsync(host, 6, 1500, 25);
                        if (s.Reachable)
                        {
                            ms = s.MedianMs;
                        }
                    }
                    catch
                    {
                    }
                }

                return (r, ms);
            }));
            // Any value of 9999 or more becomes -1 here, including a real median that high.
            var rows = probed.Select(x => (x.r, endpointMs: x.ms >= 9999 ? -1.0 : x.ms)).ToList();
            List<RankedRelay> ranked = OrderCandidates(rows, serverIp!, nowUtc: null);
            // Entries are keyed by relay, so a relay already in the caller's map is overwritten.
            if (rankInfo != null)
            {
                foreach (RankedRelay p in ranked)
                {
                    rankInfo[p.Relay] = p;
                }
            }

            // Unreachable relays sort last, so a negative first entry means no relay answered at
            // all.
            if (ranked.Count > 0 && ranked[0].EndpointMs < 0)
            {
                Log("Route ranking: no relay answered a probe — nothing to rank right now.");
            }
            else if (rankInfo == null && !string.IsNullOrEmpty(serverIp) && ranked.Count > 0)
            {
                // The front runner is logged only when the caller did not ask for rank details.
                Log(RouteFunnel.FrontRunnerLine(ranked[0]));
            }

            // The result holds only relays that passed the heartbeat gate, in ranked order, with
            // -1 marking unreachable ones.
            return ranked.Select(x => (x.Relay, x.EndpointMs)).ToList();
        }

        /// <summary>
        /// Attaches each row's ranking details. A relay missing from the map gets a placeholder
        /// whose estimate equals its endpoint ms, with None evidence.
        /// </summary>
        private static List<RankedRelay> WithEvidence(
            IEnumerable<(RelayInfo, double)> rows, IReadOnlyDictionary<RelayInfo, RankedRelay> rankInfo)
            => rows.Select(r => rankInfo.TryGetValue(r.Item1, out RankedRelay u)
                    ? u
                    : new RankedRelay(r.Item1, r.Item2, r.Item2, PathEvidence.None, null,
                        TelneVia.Models.RouteStat.Mean, null, false, false))
                .ToList();

        /// <summary>
        /// Waits up to 6 s for _routeBusy. On timeout it only records _disengagePending and
        /// returns, without tearing anything down.
        /// </summary>
        public async Task DisengageAsync()
        {
            if (!await AcquireRouteBusyAsync(6000))
            {
                Interlocked.Exchange(ref _disengagePending, 1);
                Log("Stop requested — applying as soon as the current route test finishes.");
                return;
            }

            try
            {
                // Cleared here because this call carries out the stop itself.
                Interlocked.Exchange(ref _disengagePending, 0);
                await DisengageCoreAsync("stopped");
            }
            finally
            {
                // Released in finally, so a teardown that throws still lets later route work take
                // the flag.
                Interlocked.Exchange(ref _routeBusy, 0);
            }
        }

        /// <summary>
        /// Order matters: the monitor and receipt are closed before state is cleared. Engine and
        /// tunnel teardown come next, then the relay seat, and health is published last.
        /// </summary>
        private async Task DisengageCoreAsync(string endReason = "stopped")
        {
            Interlocked.Exchange(ref _disengagePending, 0);
            StopHealthMonitor();
            FinalizeReceipt(endReason);
            // Captured before _engagedRelay is nulled, because both the session-end note and the
            // seat release at the end need it.
            RelayInfo? relay = _engagedRelay;
            NoteSessionEnded(relay, _engagedGameKey, _engagedAtUtc);
            _engagedRelay = null;
            _engagedServer = null;
            _cfProven = false;
            _engagedEndpointMs = -1.0;
            _cfShadowOk = true;
            _cfShadowFails = 0;
            _baseDirect = null;
            _baseRelayed = null;
            _winReason = "";
            _weights = ConnectionWeights.Competitive;
            _holdStrikes = 0;
            _engagedGameKey = "";
            _engagedCidrs = null;
            _connectFirstCovered = false;
            _currentEndpoint = "";
            _engagedScope = null;
            _scopeFollows = 0;
            _scopeRelayedSeen.Clear();
            _revertQueuedReason = "";
            _revertQueuedKind = RevertKind.None;
            // A null reason drops any queued run without logging.
            CancelPendingRun(null);
            StopDetection(GpnDetectReason.Engaged);
            // Errors from the ForkDup2 engine are swallowed so that the rest of the teardown still
            // runs.
            if (_dataPath == DataPath.ForkDup2)
            {
                try
                {
                    await _amr.DisengageAsync();
                }
                catch
                {
                }

                // Releasing the flow needs both the exit relay and the keypair, and it is skipped
                // if either is missing.
                if (_redExit != null && _keypair.HasValue)
                {
                    ReleaseFlowAsync(_redExit.Id, _keypair.Value.pub);
                }
            }

            _redGate.Reset();
            _redExit = _redCarrier = null;
            _flow = null;
            _dataPath = DataPath.Direct;
            // The tunnel is taken down before the relay seat is released.
            await _wg.DisengageAsync();
            if (relay != null)
            {
                ReleasePeerAsync(relay.Id);
            }

            PublishHealth(h =>
            {
                h.Engaged = false;
                h.Status = "";
            });
        }

        /// <summary>
        /// Tries to flip _routeBusy from 0 to 1, retrying every 80 ms until capMs has elapsed. With
        /// 6000 ms that is roughly 75 attempts. A true result means the caller now owns the flag
        /// and must reset it to 0.
        /// </summary>
        private async Task<bool> AcquireRouteBusyAsync(int capMs)
        {
            var sw = Stopwatch.StartNew();
            while (Interlocked.CompareExchange(ref _routeBusy, 1, 0) != 0)
            {
                if (sw.ElapsedMilliseconds >= capMs)
                {
                    return false;
                }

                await Task.Delay(80).ConfigureAwait(false);
            }

            return true;
        }

        /// <summary>
        /// When UDP monitoring is off, only a server detected from a UDP flow counts as live.
        /// Otherwise the match is live if a match-grade flow is recent, or if too little time has
        /// been observed to rule a match out.
        /// </summary>
        private bool IsMatchLive(DetectedServer server)
        {
            if (!_udp.IsRunning)
            {
                return server.Source == ServerDetectSource.UdpFlow;
            }

            if (_udp.GetFlowAgeSeconds(MatchGradeWindowBytes) < MatchLapseSeconds)
            {
                return true;
            }

            return _udp.ObservedSeconds < MatchObserveMinSeconds;
        }

        /// <summary>
        /// Same test without a server to anchor on. With monitoring off, an unknown state is
        /// treated as live.
        /// </summary>
        private bool IsMatchLiveNoAnchor()
        {
            if (!_udp.IsRunning)
            {
                return true;
            }

            if (_udp.GetFlowAgeSeconds(MatchGradeWindowBytes) < MatchLapseSeconds)
            {
                return true;
            }

            return _udp.ObservedSeconds < MatchObserveMinSeconds;
        }

        private bool IsMatchLiveOrUnknown(DetectedServer? server)
            => server != null ? IsMatchLive(server) : IsMatchLiveNoAnchor();

        /// <summary>
        /// Without engaged CIDRs, silence is judged for the engaged server's IP through MatchScope,
        /// and no engaged server means not silent. With CIDRs, silence needs enough observation
        /// time and no match-grade flow within MatchLapseSeconds.
        /// </summary>
        private bool EngagedTrafficSilent()
        {
            if (_engagedCidrs == null)
            {
                DetectedServer? server = _engagedServer;
                return server is not null && MatchScope.EngagedSilent(
                    EngagedFlowSilent(server.Ip),
                    _engagedScope,
                    () => _udp.GetMatchFlows(MatchGradeWindowBytes, MatchLapseSeconds));
            }

            return _udp.IsRunning
                   && _udp.ObservedSeconds >= MatchLapseSeconds
                   && _udp.GetFlowAgeSeconds(MatchGradeWindowBytes) >= MatchLapseSeconds;
        }

        /// <summary>
        /// The same condition as the CIDR branch of EngagedTrafficSilent. Until monitoring has run
        /// for MatchLapseSeconds, the boundary is never proven.
        /// </summary>
        private bool EngageBoundaryProven()
            => _udp.IsRunning
               && _udp.ObservedSeconds >= MatchLapseSeconds
               && _udp.GetFlowAgeSeconds(MatchGradeWindowBytes) >= MatchLapseSeconds;

        /// <summary>
        /// Checks only the engaged IP's flow age, so traffic to other servers does not keep the
        /// match alive.
        /// </summary>
        private bool EngagedFlowSilent(string engagedIp)
            => _udp.IsRunning
               && _udp.ObservedSeconds >= MatchLapseSeconds
               && _udp.GetFlowAgeSecondsForIp(engagedIp) >= MatchLapseSeconds;

        /// <summary>
        /// Does nothing in the store edition or after disposal. A newer request replaces any queued
        /// run, so only the latest is kept.
        /// </summary>
        private void QueuePendingRun(string game, GpnRunOptions opts)
        {
            if (AppEdition.IsStore)
            {
                return;
            }

            if (_disposed)
            {
                return;
            }

            lock (_pendingLock)
            {
                _pendingRun = new PendingRun
                {
                    GameKey = string.IsNullOrWhiteSpace(game) ? "" : GameKey(game),
                    Opts = opts,
                    QueuedUtc = DateTime.UtcNow
                };
                // The watch starts once under the lock. The timer first fires after 5 s and then
                // every HealthIntervalMs.
                if (_boundaryTimer == null)
                {
                    StartDetection(GpnDetectReason.BoundaryWatch);
                    _boundaryTimer = new Timer(BoundaryTick, null, 5000, HealthIntervalMs);
                }
            }
        }

        /// <summary>
        /// The caller must hold _pendingLock. Timer dispose errors are ignored, and the field is
        /// nulled so that a later queue starts detection again, paired with the StopDetection call
        /// here.
        /// </summary>
        private void StopBoundaryWatchLocked()
        {
            if (_boundaryTimer == null)
            {
                return;
            }

            try
            {
                _boundaryTimer.Dispose();
            }
            catch
            {
            }

            _boundaryTimer = null;
            StopDetection(GpnDetectReason.BoundaryWatch);
        }

        /// <summary>
        /// The boundary watch always stops. The reason is logged only if a run was actually
        /// pending.
        /// </summary>
        private void CancelPendingRun(string? why = null)
        {
            bool hadPending;
            lock (_pendingLock)
            {
                hadPending = _pendingRun != null;
                _pendingRun = null;
                StopBoundaryWatchLocked();
            }

            if (hadPending && why != null)
            {
                Log(why);
            }
        }
    }
}
