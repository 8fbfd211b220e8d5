using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Smart Route (GPN) — Ultra, or paid Pro while the beta runs. The client
/// orchestration: it generates a per-install WireGuard keypair, asks a relay to
/// admit it (/gpn/peer), then hands the tunnel to the WireGuard wrapper with only
/// the chosen game server's /32 routed through it — everything else stays direct.
/// </summary>
public sealed partial class GpnService : IDisposable
{
    private void PublishHealth(Action<GpnHealth> fill)
    {
        // Build the *next* snapshot — clone the live one, then apply this
        // writer's continuous fields — and assign it whole at the end
        // (clone-and-swap, never mutate in place), so a reader never
        // observes a torn mix of pre- and post-write values.
        var h = new GpnHealth
        {
            Engaged = _health.Engaged,
            EngagedAtUtc = _health.EngagedAtUtc,
            RelayCity = _health.RelayCity,
            ServerIp = _health.ServerIp,
            HandshakeAgeSec = _health.HandshakeAgeSec,
            RxBytes = _health.RxBytes,
            TxBytes = _health.TxBytes,
            RxKbps = _health.RxKbps,
            TxKbps = _health.TxKbps,
            DirectBaselineMs = _health.DirectBaselineMs,
            RelayedNowMs = _health.RelayedNowMs,
            Status = _health.Status,
            CfGainMs = _health.CfGainMs,
            CfLive = _health.CfLive,
        };
        fill(h);
        // Engaged went false in this same write (the status loop's self-heal):
        // the connect-first gain reading described a relayed path that no longer
        // exists, so it must not survive into the published snapshot.
        if (!h.Engaged) { h.CfGainMs = double.NaN; h.CfLive = false; }
        _health = h; // single reference swap — the snapshot is final here
        // A subscriber that throws is ignored, so one bad handler can't break the writer or the
        // other listeners. The snapshot is already published above.
        try { OnHealth?.Invoke(h); } catch { }
    }

    /// <summary>
    /// This install's WireGuard keypair, generated once and DPAPI-encrypted at rest.
    /// The private half never leaves this machine; only the public half is shipped
    /// to the relay.
    /// </summary>
    private async Task<(string priv, string pub)?> LoadOrCreateKeypairAsync()
    {
        try
        {
            if (File.Exists(_keyPath))
            {
                var enc = await File.ReadAllBytesAsync(_keyPath);
                using var doc = JsonDocument.Parse(SecurityHelper.DpapiDecrypt(enc));
                string priv = doc.RootElement.TryGetProperty("priv", out var p) ? p.GetString() ?? "" : "";
                string pub  = doc.RootElement.TryGetProperty("pub",  out var q) ? q.GetString() ?? "" : "";
                // Older files can hold only the private half. Whenever only the
                // private half is there, re-derive the public half. One extra `wg`
                // call beats shipping a bogus key to the server, which would hand
                // out an unreachable peer config forever.
                if (priv != "" && pub == "")
                {
                    // A null from the derivation becomes "", which fails the check below. The code
                    // then falls through and generates a fresh keypair that overwrites this file.
                    pub = await _wg.DerivePublicKeyAsync(priv) ?? "";
                }
                // Any unreadable, undecryptable or half-empty file ends up here or in the catch.
                // Either way a new keypair replaces it, and this install gets a new public key.
                if (priv != "" && pub != "") return (priv, pub);
            }
        }
        catch { }

        // Generate fresh, persist encrypted, return.
        var fresh = await _wg.GenerateKeypairAsync();
        // WireGuard couldn't produce a keypair, so there is nothing to return or persist. The
        // caller gets null.
        if (fresh is null) return null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_keyPath)!);
            var json = JsonSerializer.Serialize(new
            {
                priv = fresh.Value.privateKey,
                pub = fresh.Value.publicKey,
            });
            // A failed write is swallowed and the fresh keypair is still returned. The next run
            // then finds no file and generates another pair.
            await File.WriteAllBytesAsync(_keyPath, SecurityHelper.DpapiEncrypt(json));
        }
        catch { }
        // Returned even when it was not saved. This run still uses one consistent pair.
        return fresh;
    }

    // ---- MIGP: handoff prediction + outcome report -----
    // The relay ring's predictive layer. Hour is LOCAL time — handoffs are
    // timezone behaviour, not UTC timestamps.
    private static int HourOfWeek()
    {
        var now = DateTime.Now;
        // DayOfWeek counts from Sunday = 0, so the range is 0..167. Example: Tuesday 14:00 gives
        // 2*24 + 14 = 62.
        return (int)now.DayOfWeek * 24 + now.Hour;
    }

    private async Task<string?> PredictBestRelayAsync(DetectedServer server)
    {
        // With the intel setting off, no prediction request is sent at all.
        if (!_shareRouteIntel) return null;
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                license = MainWindow.AUTH_TOKEN,
                game = (MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator ?? "").Trim(),
                server_ip = server.Ip,
                hour_of_week = HourOfWeek(),
            });
            using var resp = await _http.PostAsync("https://api.relay-backend.example/gpn/predict",
                new StringContent(body, Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode) return null;
            using var j = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            string relay = Str(j.RootElement, "predict");
            // An empty value and "direct" both mean "no relay suggestion", and the caller sees
            // null either way.
            return relay == "" || relay == "direct" ? null : relay;
        }
        catch { return null; }
    }

    /// <summary>
    /// Feed a completed measurement back into the shared table. Sent only when
    /// the intel setting is on and the measurement says "direct was reachable" —
    /// an all-unreachable sample must not corrupt the predictor, so those are
    /// never reported.
    /// </summary>
    private async Task ReportRouteSampleAsync(GpnSession s)
    {
        if (!_shareRouteIntel || s.Direct is not { Reachable: true } || s.Server == null) return;

        // Only confirmed curated servers feed the shared table:
        // a random player's self-probed server report would become
        // a route suggestion served to every nearby client — a liability
        // and a bad intel sample (relay → player's PC, not → a game host).
        // This rule applies only here: the predictor keeps taking
        // self-probed servers into account.
        if (!s.Server.CatalogConfirmed) return;

        try
        {
            // Untested and unreachable relays are left out, so every entry sent has reachable =
            // true.
            var relays = s.Relays
                .Where(r => r.Tested && r.Reachable)
                .Select(r => new
                {
                    id = r.Id,
                    ms = r.Ms,
                    jitter = r.JitterMs,
                    loss = r.LossPercent,
                    reachable = true,
                }).ToArray();
            var body = JsonSerializer.Serialize(new
            {
                license = MainWindow.AUTH_TOKEN,
                game = (MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator ?? "").Trim(),
                server_ip = s.Server.Ip,
                hour_of_week = HourOfWeek(),
                direct = new
                {
                    ms = s.Direct.MedianMs,
                    loss = s.Direct.LossPercent,
                    jitter = s.Direct.JitterMs,
                },
                relays,
            });
            // The response is never read. Only the attempt matters.
            using var resp = await _http.PostAsync("https://api.relay-backend.example/gpn/report",
                new StringContent(body, Encoding.UTF8, "application/json"));
            // Fire-and-forget: a failed report is simply a lost sample;
            // the predictor is always best-effort.
        }
        catch { }
    }

    // -- fetch relay list ---------------------------------------------------

    private async Task<List<RelayInfo>> FetchRelaysAsync(string? legsFor = null)
    {
        try
        {
            // Who's asking: the licence rides along so the accounting table
            // attributes a fetch to a real customer and alternates' prices can
            // be dressed for them.
            string body = RouteEdges.RelaysRequestBody(
                MainWindow.AUTH_TOKEN,
                legsFor);

            using var resp = await _http.PostAsync(
                "https://api.relay-backend.example/gpn/relays",
                new StringContent(body, Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode)
                return new List<RelayInfo>();

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;

            // Route age is based on when WE received the table, since each
            // relay's block will often be served from an edge cache;
            // LastSeenUtc is still parsed for anything that wants relay-side time.
            var now = DateTime.UtcNow;

            // Defaults differ on purpose. GPN stays enabled unless the field is literally false.
            // Free-for-Pro is on only when the field is literally true. A missing field keeps GPN
            // on but Pro access off.
            _gpnEnabled = !root.TryGetProperty("gpn_enabled", out var en) ||
                          en.ValueKind != JsonValueKind.False;
            _gpnFreeForPro = root.TryGetProperty("gpn_free_for_pro", out var li) &&
                             li.ValueKind == JsonValueKind.True;
            // These flags are updated only on a parsed 200. A failed fetch leaves the previous
            // values in place.
            _countryUnavailable = CountryUnavailableIn(root);
            _connectFirst = root.TryGetProperty("connect_first", out var cf) &&
                            cf.ValueKind == JsonValueKind.True;
            _matchScopeOn = MatchScope.ArmedIn(root);
            // The one WireGuard installer this build may download — the server's
            // URL pair, never a constant of ours. Absent from older workers: the
            // field simply stays null until a fetch supplies it.
            _wgMsiUrl = Str(root, "wg_msi_url");
            // A blank value becomes null, so callers only have to test for null.
            if (_wgMsiUrl == "") _wgMsiUrl = null;
            _wgMsiSha = Str(root, "wg_msi_sha256");
            if (_wgMsiSha == "") _wgMsiSha = null;
            var list = new List<RelayInfo>();
            if (root.TryGetProperty("relays", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var r in arr.EnumerateArray())
                    list.Add(ParseRelay(r, now));
            }
            // An empty table never replaces the last known relays. Carrier picking keeps its
            // previous list after a bad fetch.
            if (list.Count > 0) _knownRelays = list;
            return list;
        }
        catch { return new List<RelayInfo>(); }
    }

    /// <summary>
    /// One relay's block, from either the full-table shape or a single /relay
    /// route body (same fields, no "relays" array around it). Shared so the
    /// targeted fetch can't drift from the shape it narrows.
    /// </summary>
    internal static RelayInfo ParseRelay(JsonElement r, DateTime receivedUtc)
    {
        var info = new RelayInfo
        {
            Id = Str(r, "id"),
            City = Str(r, "city"),
            Region = Str(r, "region"),
            Endpoint = Str(r, "endpoint"),
            WgPublicKey = Str(r, "wgPublicKey"),
            Asn = Str(r, "asn"),
        };

        if (r.TryGetProperty("last_seen", out var ls) && ls.ValueKind == JsonValueKind.Number)
            info.LastSeenUtc = DateTimeOffset.FromUnixTimeMilliseconds(ls.GetInt64()).UtcDateTime;
        if (r.TryGetProperty("forwarders", out var fw) && fw.ValueKind == JsonValueKind.Array)
            foreach (var f in fw.EnumerateArray())
            {
                var ip = f.GetString();
                // Blank forwarder entries are skipped.
                if (!string.IsNullOrWhiteSpace(ip)) info.Forwarders.Add(ip);
            }
        if (r.TryGetProperty("routes", out var rt) && rt.ValueKind == JsonValueKind.Array)
            ParseRoutes(rt, info, receivedUtc);
        return info;
    }

    /// <summary>
    /// Edge telemetry off the wire. Accepts edge-tagged entries and untagged
    /// [city, ms, loss] triples; anything else is skipped, and out-of-range
    /// values are dropped.
    /// </summary>
    internal static void ParseRoutes(JsonElement rt, RelayInfo info, DateTime receivedUtc)
    {
        foreach (var item in rt.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Array) continue;
            var el = item.EnumerateArray().ToArray();
            if (RouteEdges.IsTagged(el))
            {
                if (RouteEdges.TryParseEntry(el, receivedUtc,
                        out var tag, out var leg))
                    info.EdgeLegs[tag] = leg;
                continue;
            }
            if (el.Length >= 3 && el[0].ValueKind == JsonValueKind.String &&
                el[1].ValueKind == JsonValueKind.Number &&
                el[2].ValueKind == JsonValueKind.Number)
            {
                string cityKey = el[0].GetString() ?? "";
                double ms = el[1].GetDouble(), lossP = el[2].GetDouble();
                // Bounds: 0–10000 ms and 0–100 % loss, both finite. Example: ["X", 45.2, 1.5] is
                // kept, while ["X", 12000, 1] or a NaN is dropped. For a repeated city, the later
                // entry wins.
                if (cityKey.Length != 0 && double.IsFinite(ms) &&
                    ms >= 0d && ms <= 10_000d &&
                    double.IsFinite(lossP) && lossP >= 0d && lossP <= 100d)
                    info.Routes[cityKey] = (ms, lossP);
            }
        }
    }

    /// <summary>
    /// The copy shown when Smart Route is off for this user's tier, keyed on
    /// the server's flag pair and the user's tier. Testable with no service instance.
    /// </summary>
    internal static string LicenceBlockVerdict(bool gpnEnabled, bool freeForPro, bool isPro) =>
        !gpnEnabled
            ? SmartRoutePausedCopy
            : freeForPro && !isPro
                ? "Smart Route is part of Ultra, or included with Pro while the beta runs."
                : isPro && !freeForPro
                    ? "Smart Route is part of Ultra. Engaging a relay needs Ultra on this license."
                    : "Smart Route is part of Ultra.";

    /// <summary>
    /// The engage-button reason, keyed on why THIS user can't engage right now.
    /// </summary>
    internal static string UltraGateCopy(bool freeForPro, bool isPro) =>
        isPro
            ? "Measuring routes, your receipts and the live fleet stay free. " +
              "Engaging a relay needs Ultra on this license."
            : "You're on Free — measuring routes, your receipts and the live fleet are free. " +
              "Engaging a relay needs Ultra" +
              (freeForPro ? " (or Pro, while the beta runs)." : ".");

    /// <summary>
    /// A 403 whose JSON body carries error "country_unavailable" — the relay
    /// refusing this client's country, as opposed to any other refusal.
    /// </summary>
    internal static bool IsCountryRefusal(int status, string body)
    {
        // Only a 403 with a body can be a country refusal. Any other status is treated as an
        // ordinary failure.
        if (status != 403 || string.IsNullOrEmpty(body)) return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Object &&
                   root.TryGetProperty("error", out var err) &&
                   err.ValueKind == JsonValueKind.String &&
                   err.GetString() == "country_unavailable";
        }
        catch { return false; }
    }

    /// <summary>The relay table's own country flag.</summary>
    internal static bool CountryUnavailableIn(JsonElement relaysRoot) =>
        relaysRoot.ValueKind == JsonValueKind.Object &&
        relaysRoot.TryGetProperty("country_unavailable", out var flag) &&
        flag.ValueKind == JsonValueKind.True;

    // -- engage / disengage -------------------------------------------------

    // -- one-tap session --------------------------

    private GpnSession StoreEditionRefusedRun(DetectedServer server)
    {
        Log(StoreEditionLogLine);
        return new GpnSession
        {
            Server = server,
            Verdict = StoreEditionRunVerdict,
        };
    }

    /// <summary>
    /// The engage-refusal order, pure and testable, WITH the licence gate in it:
    /// the rule lives here so every engage site calls it. Store verdict →
    /// country refusal → the licence line → WireGuard → no relays → null
    /// (nothing blocks).
    /// </summary>
    internal static string? EngageBlockVerdict(
        bool countryUnavailable, bool canEngage, bool wireGuardInstalled, int relayCount,
        bool gpnEnabled = true, bool freeForPro = false, bool isPro = false) =>
        AppEdition.IsStore
            ? StoreEditionRunVerdict
            : countryUnavailable ? CountryUnavailableCopy
            : !canEngage ? LicenceBlockVerdict(gpnEnabled, freeForPro, isPro)
            : !wireGuardInstalled ? WireGuardMissingVerdict
            : relayCount == 0 ? "No relays available right now."
            : null;

    // A seat release still pending for THIS relay is awaited at the start of
    // the next request for it, but only up to PendingReleaseWaitMs, so a stuck
    // release can't hang the request forever.
    private async Task<(string ip, string endpoint, string relayPubkey)?>
        RequestPeerAsync(RelayInfo relay, string clientPubkey)
    {
        if (_countryUnavailable) return null; // asked once, refused once — stop serving
        if (!await _releases.WaitAsync(relay.Id, PendingReleaseWaitMs))
            // A `false` return is "the wait timed out", not "the release
            // failed" — the release keeps running in the background and
            // the peer call below proceeds regardless.
            LogToFileOnly($"{relay.City}: the previous seat release had not finished " +
                          $"after {PendingReleaseWaitMs / 1000}s — requesting a seat anyway.");
        // The claim starts before the request. It is bound to the server's lease id only after a
        // parsed 200, so every early return below leaves it unaccepted.
        var claim = _leaseIds.Begin(relay.Id);
        try
        {
            // lease_id is stable: a second
            // request that never saw the first finish is refused rather than
            // allowed to mint a second key on the same machine.
            string body = PeerRequestBody(
                MainWindow.AUTH_TOKEN, MainWindow.LicMgr?.License?.MachineId ?? "",
                clientPubkey, relay.Id, claim.LeaseId);

            using var resp = await _http.PostAsync(
                "https://api.relay-backend.example/gpn/peer",
                new StringContent(body, Encoding.UTF8, "application/json"));

            // A 503 means the relay has no free seat. It is logged and never checked for a country
            // refusal.
            if (resp.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
            {
                Log($"{relay.City} is full right now.");
                return null;
            }
            if (!resp.IsSuccessStatusCode)
            {
                int code = (int)resp.StatusCode;
                string jsonBody = await resp.Content.ReadAsStringAsync();
                // Only a country refusal sets the sticky flag. Every other failure just returns
                // null, and a later call may try again.
                if (IsCountryRefusal(code, jsonBody))
                {
                    _countryUnavailable = true; // wins over every pause and delivery nicety
                    Log(CountryUnavailableCopy);
                }
                return null;
            }
            var answer = ParsePeerAnswer(await resp.Content.ReadAsStringAsync());
            // The answer lacked a tunnel ip, endpoint or relay key. No lease is accepted.
            if (answer is null) return null;
            // Bind the owner key to the SERVER's answer only here — after
            // parse + 200.
            _leaseIds.Accept(claim, answer.Value.leaseId);
            return (answer.Value.ip, answer.Value.endpoint, answer.Value.relayPubkey);
        }
        catch { return null; }
    }

    /// <summary>
    /// The /gpn/peer body. One builder so which fields
    /// the client ships cannot drift. <c>lease_id</c> is OMITTED when null,
    /// not sent as "": <see cref="PeerLeaseIds.Normalize"/> is the single
    /// blank test, and a "" key would still be PRESENT, so it would land in
    /// the legacy branch and mint a SECOND key on the machine instead of
    /// being refused.
    /// </summary>
    internal static string PeerRequestBody(string authToken, string machineId,
        string clientPubkey, string relayId, string? leaseId)
    {
        var body = new
        {
            license = authToken,
            machine_id = machineId,
            client_pubkey = clientPubkey,
            relay_id = relayId,
            lease_id = PeerLeaseIds.Normalize(leaseId),
        };
        // _omitNulls is what drops a null lease_id from the JSON instead of writing it as null.
        return JsonSerializer.Serialize(body, _omitNulls);
    }

    /// <summary>
    /// The /gpn/peer-release body — same fields, same omission rule.
    /// </summary>
    internal static string PeerReleaseBody(string authToken, string machineId,
        string relayId, string clientPubkey, string? leaseId)
    {
        var body = new
        {
            license = authToken,
            machine_id = machineId,
            relay_id = relayId,
            client_pubkey = clientPubkey,
            lease_id = PeerLeaseIds.Normalize(leaseId),
        };
        return JsonSerializer.Serialize(body, _omitNulls);
    }

    /// <summary>
    /// The /gpn/peer 200, parsed. Null when the answer is unusable. An OLD
    /// relay that omits lease_id yields a null lease id: its seat is keyless,
    /// so the client then lends NO key and its eventual release leaves that
    /// seat untouched instead of sending "" and taking it.
    /// </summary>
    internal static (string ip, string endpoint, string relayPubkey, string? leaseId)? ParsePeerAnswer(
        string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string ip = Str(root, "tunnel_ip"), ep = Str(root, "relay_endpoint"),
               rp = Str(root, "relay_pubkey");
        // All three fields are required. A partial answer can't build a tunnel, so it counts as
        // unusable.
        if (ip == "" || ep == "" || rp == "") return null;
        return (ip, ep, rp, PeerLeaseIds.Normalize(Str(root, "lease_id")));
    }

    // -- release (deliberate teardown) -----------------------------------

    private Task ReleasePeerAsync(string relayId)
    {
        // Callers may return without waiting; the returned registrar task
        // lets a caller that needs the release finished await it.
        //
        // `Take` consumes the key synchronously — BEFORE the first await — so
        // an attempt superseded by switching relays can't release whichever
        // key a newer engagement has in the field by then.
        var leaseId = _leaseIds.Take(relayId);
        // Tracking under the relay id is what lets the next RequestPeerAsync for this relay wait
        // on this release.
        return _releases.Track(relayId, () => ReleasePeerCoreAsync(relayId, leaseId));
    }

    private async Task ReleasePeerCoreAsync(string relayId, string? leaseId)
    {
        try
        {
            string body = PeerReleaseBody(MainWindow.AUTH_TOKEN,
                MainWindow.LicMgr?.License?.MachineId ?? "", relayId, _keypair?.pub ?? "", leaseId);
            using var resp = await _http.PostAsync(
                "https://api.relay-backend.example/gpn/peer-release",
                new StringContent(body, Encoding.UTF8, "application/json"));
        }
        catch { }
    }

    /// <summary>One relay's wire triple from a flow answer.</summary>
    private static AmrPeer PeerFrom(JsonElement e) => new AmrPeer
    {
        PublicKey = Str(e, "pubkey"),
        Endpoint = Str(e, "endpoint"),
        MpxDst = Str(e, "mpx_dst"),
    };

    /// <summary>
    /// Tell the exit relay we're gone, so the flow
    /// registry drops the binding now instead of after its TTL. Best-effort.
    /// </summary>
    private async Task ReleaseFlowAsync(string exitRelayId, string clientPubkey)
    {
        try
        {
            string body = JsonSerializer.Serialize(new
            {
                license = MainWindow.AUTH_TOKEN,
                machine_id = MainWindow.LicMgr?.License?.MachineId ?? "",
                exit_relay_id = exitRelayId,
                client_pubkey = clientPubkey,
            });
            using var resp = await _http.PostAsync(
                "https://api.relay-backend.example/gpn/flow-release",
                new StringContent(body, Encoding.UTF8, "application/json"));
        }
        catch { }
    }

    // ==== Route redundancy: Fork-dup2 =======================
    // Dup2 is a client-side send policy: the game server's traffic is
    // duplicated over the exit and an independent carrier relay while the
    // gate says so.

    private async Task RedundancyTickAsync(RelayInfo exit, DetectedServer server)
    {
        if (!_redMasterOn) return;
        _redTickCount++;
        // There may be no carrier. Then the tick still runs the gate, but it can only disarm.
        var carrier = PickIndependentCarrier(exit);
        // A missing carrier, or an unknown or shared ASN, counts as correlated.
        bool correlated = carrier == null || SameAsn(exit, carrier);
        // The gate is evaluated on every tick from a fresh direct loss/jitter
        // measurement; it decides whether to duplicate over the carrier.
        bool masterEnabled = _redMasterOn && CanEngage && _amr.ForkAvailable
                             && server.Port > 0 && _knownRelays.Count >= 2
                             && _engagedCidrs == null && _engagedScope == null;
        double loss = 0, jitter = 0;
        try
        {
            var lat = await MeasureDirectAsync(server);
            // A failed or null measurement leaves loss and jitter at 0. Negative readings are
            // clamped to 0.
            if (lat is not null) { loss = Math.Max(0, lat.LossPercent); jitter = Math.Max(0, lat.JitterMs); }
        }
        catch { }
        // The causal flag is refreshed only on ticks 1, 9, 17, … In between, the last value is
        // held.
        if (_redTickCount % 8 == 1) _redCausalLast = carrier != null && !correlated;
        // The budget is open once the cooldown time has passed.
        bool redundancyBudgetOpen = DateTime.UtcNow >= _redBudgetCooldownUntil;
        var verdict = _redGate.Update(loss, jitter, _redCausalLast,
                                     correlated, redundancyBudgetOpen,
                                     masterEnabled, _redEager);
        bool wantDup = verdict.Tier == RedundancyTier.Dup2;
        bool haveDup = _dataPath == DataPath.ForkDup2;
        // Arming needs a carrier. Disarming happens whenever the gate stops asking for Dup2.
        if (wantDup && !haveDup && carrier != null)
            await ArmRedundancyAsync(exit, carrier, server, verdict.Reason);
        else if (!wantDup && haveDup)
            await DisarmRedundancyAsync(verdict.Reason);
    }

    /// <summary>
    /// Bind a carrier head and move the game server's traffic onto the
    /// Fork-dup2 tunnel. Best-effort: any failure falls back to the
    /// single-path tunnel.
    /// </summary>
    private async Task<bool> ArmRedundancyAsync(RelayInfo exit, RelayInfo carrier,
        DetectedServer server, string why)
    {
        if (_keypair is null) return false;
        string pub = _keypair.Value.pub;
        var exitPeer = await RequestPeerAsync(exit, pub);
        var carrierPeer = await RequestPeerAsync(carrier, pub);
        // Both seats are needed before binding a flow. Resetting the gate makes it re-decide from
        // scratch.
        if (exitPeer is null || carrierPeer is null) { _redGate.Reset(); return false; }
        var fb = await BindFlowAsync(pub, exit, new[] { carrier }, server, _engagedGameKey);
        if (fb is null) { _redGate.Reset(); return false; }
        var f = fb.Value;
        // Every carrier must carry its own non-empty mpx destination, different from the exit's.
        // Otherwise the duplicate paths can't be told apart.
        if (string.IsNullOrEmpty(f.Exit.MpxDst) ||
            f.Carriers.Count == 0 ||
            f.Carriers.Any(c => string.IsNullOrEmpty(c.MpxDst) || c.MpxDst == f.Exit.MpxDst))
        {
            // Old relay fleet with no MPQUIC datagrams.
            ReleaseFlowAsync(exit.Id, pub); _redGate.Reset(); return false;
        }
        // The single-path tunnel comes down first, so it and the AMR tunnel are never up together.
        if (_wg.IsEngaged()) await _wg.DisengageAsync();
        var cfg = new AmrTunnelConfig
        {
            ClientPrivateKey = _keypair.Value.priv,
            ClientTunnelIp = exitPeer.Value.ip,
            FlowId = f.FlowId, GameServerCidr = server.Ip + "/32",
            Exit = f.Exit, Carriers = f.Carriers,
        };
        bool ok = await _amr.EngageAsync(cfg);
        if (!ok)
        {
            // Roll the server-side binding back and return to the single path.
            ReleaseFlowAsync(exit.Id, pub);
            _redGate.Reset();
            // Needed because the single-path tunnel was already torn down above.
            await RestoreLatencyPathAsync(exit, server);
            Log("Doublecast couldn't start — staying on your single path.");
            return false;
        }
        _flow = fb; // only once AMR is up
        _redExit = exit; _redCarrier = carrier;
        _dataPath = DataPath.ForkDup2;
        StampReceiptRedundancy("dup2", null);
        Log($"Doublecast on ({why}) — duplicating over {exit.City} + {carrier.City}.");
        return true;
    }

    private async Task DisarmRedundancyAsync(string why)
    {
        // Stats are read while the AMR tunnel still exists, before disengaging it.
        StampReceiptRedundancy("dup2", await _amr.QueryStatsAsync());
        var exit = _redExit;
        var server = _engagedServer;
        await _amr.DisengageAsync();
        // The exit is captured first because the fields are cleared just below.
        if (exit is not null && _keypair is not null) ReleaseFlowAsync(exit.Id, _keypair.Value.pub);
        _flow = null; _redExit = _redCarrier = null;
        _dataPath = DataPath.Direct;
        await RestoreLatencyPathAsync(exit, server);
    }

    /// <summary>
    /// Put the single-path tunnel back to the engaged relay — or leave the
    /// path direct when it can't be re-established.
    /// </summary>
    private async Task RestoreLatencyPathAsync(RelayInfo? exit, DetectedServer? server)
    {
        // Only re-engage when the exit is still the engaged relay. Otherwise the data path is left
        // direct.
        if (exit is null || server is null || _keypair is null || _engagedRelay?.Id != exit.Id)
        { _dataPath = DataPath.Direct; return; }
        var exitPeer = await RequestPeerAsync(exit, _keypair.Value.pub);
        if (exitPeer is null) { _dataPath = DataPath.Direct; return; }
        bool ok = await _wg.EngageAsync(_keypair.Value.priv, exitPeer.Value.relayPubkey,
            exitPeer.Value.ip, exitPeer.Value.endpoint, server.Ip + "/32",
            s => Log(s));
        // Race here is the single-path tunnel being up again.
        _dataPath = ok ? DataPath.Race : DataPath.Direct;
    }

    /// <summary>
    /// The session row must carry the event's OUTCOME: stamps the redundancy
    /// mode and, when stats are at hand, the recovery/overhead counters.
    /// </summary>
    private void StampReceiptRedundancy(string mode, AmrStats? stats)
    {
        lock (_receiptLock)
        {
            var r = _activeReceipt;
            if (r is null) return;
            r.RedundancyMode = mode;
            if (stats is { } s)
            {
                r.Recovered = s.Recovered;
                r.ExtraBytesUp = s.CarrierTxBytes;
                // Example: 1000 packets sent as 1800 copies gives 100 * 800 / 1000 = 80 %
                // overhead. With zero packets it is 0.
                r.OverheadPct = s.UpPackets > 0 ? 100.0 * (s.UpCopies - s.UpPackets) / s.UpPackets : 0;
            }
        }
    }

    /// <summary>
    /// The first enabled fetched relay in the exit's region on a different,
    /// known ASN — never the exit relay itself.
    /// </summary>
    private RelayInfo? PickIndependentCarrier(RelayInfo exit)
        => _knownRelays.FirstOrDefault(r => r != null && r.Enabled &&
               r.Id != exit.Id &&
               r.Region == exit.Region &&
               !string.IsNullOrEmpty(r.Asn) && !string.IsNullOrEmpty(exit.Asn) &&
               r.Asn != exit.Asn);

    /// <summary>
    /// A blank ASN on either side counts as the same network, so an unknown relay is never treated
    /// as independent.
    /// </summary>
    private static bool SameAsn(RelayInfo a, RelayInfo b)
        => string.IsNullOrEmpty(a.Asn) || string.IsNullOrEmpty(b.Asn) || a.Asn == b.Asn;

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
                                                                                   : "";

    private void Log(string m)
    {
        // A throwing subscriber doesn't stop the file write below.
        try { OnLog?.Invoke(m); } catch { }
        LogToFileOnly(m);
    }

    /// <summary>
    /// The log-file writer on its own, without raising <c>OnLog</c>;
    /// <see cref="Log"/> calls it too. Carries the file-rotation backstop.
    /// </summary>
    private void LogToFileOnly(string m)
    {
        try
        {
            // The timestamp uses local time, like the rest of the log.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {m}";
            lock (_logFileLock)
            {
                // Directory safe on first write after a fresh/wiped data folder;
                // without it the append below throws and this catch swallows it.
                Directory.CreateDirectory(Path.GetDirectoryName(_gpnLogPath)!);
                File.AppendAllText(_gpnLogPath, line + Environment.NewLine);
                // A long session emits far past the 1500-line cap. Rotate in a
                // 100-write batch, never per-line, and on any failure just keep
                // writing.
                if (++_gpnLogWrites >= 100)
                {
                    _gpnLogWrites = 0;
                    // The check runs once every 100 writes, so the file can grow past 1500 lines
                    // between checks. Example: 1650 lines keeps the last 1500.
                    var all = File.ReadAllLines(_gpnLogPath);
                    if (all.Length > GpnLogMaxLines)
                        File.WriteAllLines(_gpnLogPath, all.Skip(all.Length - GpnLogMaxLines));
                }
            }
        }
        catch { }
    }
}
