/*
 * Holds the shared infrastructure of the partial GpnService class: one static HTTP client, the
 * paths of its files under the user's local application data folder, a set of emulator process
 * names, JSON options, disposal, and the server call that binds a flow. Dispose clears flags,
 * stops background work, finalizes the receipt and tears down the VPN link and relay tunnel.
 * BindFlowAsync posts a flow-bind request and turns the JSON reply into a FlowBindResult, or null
 * on any failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services
{
    public sealed partial class GpnService : IDisposable
    {
        // ── house http client ─────────────────────────────────────────────
        private static readonly HttpClient _http =
            SecurityHelper.CreateApiHttpClient(timeoutSeconds: ApiTimeoutSeconds);
        /// <summary>
        /// Every file path resolves to the same folder, LocalApplicationData/BRUTAL/gpn, with
        /// Path.Combine supplying the platform separator.
        /// </summary>
        private static readonly string _cfgPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRUTAL", "gpn", "gpn-config.json");
        private static readonly string _keyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRUTAL", "gpn", "wg-key.bin");
        /// <summary>
        /// Being static readonly, this stays false for the life of the process.
        /// </summary>
        private static readonly bool _redMasterOn = false;                   // local super switch
        private static readonly string _receiptPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRUTAL", "gpn", "receipts.json");
        private static readonly string RelayTroublePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRUTAL", "gpn", "relay_trouble.json");

        // Known Android/PC emulator engines.
        private static readonly HashSet<string> EmulatorEngineNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "aow_exe",                 // AOW driver
                "AndroidProcess", "GameLoop", "TxGameAssistant", "AppMarket",
                "HD-Player", "BstkSVC", "Bluestacks",
                "dnplayer", "LdVBoxHeadless",
                "Nox", "NoxVMHandle",
                "MEmu", "MEmuHeadless",
                "MuMuPlayer", "MuMuVMMHeadless", "NemuHeadless"
            };
        /// <summary>
        /// With these options, properties whose value is null are left out of the JSON instead of
        /// being written as null.
        /// </summary>
        private static readonly JsonSerializerOptions _omitNulls = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        private static readonly string _gpnLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRUTAL", "gpn", "route_log.txt");
        public void Dispose()
        {
            _disposed = true;
            _autoSwitch = false;
            StopAutoEngine();
            StopHealthMonitor();
            // The queued run and its timer are cleared together under the pending lock, and a
            // throwing timer Dispose is swallowed so teardown goes on.
            lock (_pendingLock) { _pendingRun = null; try { _boundaryTimer?.Dispose(); } catch { } _boundaryTimer = null; }
            // The receipt is finalized with reason "app-exit" before the socket and tunnels are
            // closed.
            FinalizeReceipt("app-exit");
            // The UDP socket is disposed under the detection lock, so it is not closed while code
            // holding that lock is using it.
            try { lock (_detectLock) _udp.Dispose(); } catch { }

            // Never leave the VPN link or the relay tunnel behind when the
            // app exits.
            try { WireGuardController.EmergencyTeardown(); } catch { }
            // Each teardown has its own try, so a failure in the VPN teardown does not skip the
            // relay teardown.
            try { AmrTunnelController.EmergencyTeardown(); } catch { }
        }

        // Per-flow tunnel (api /gpn/flow-bind): a single flow's carriers + exit.
        internal readonly struct FlowBindResult
        {
            /// <summary>
            /// The server's id is cast from int, so values above 65535 wrap, e.g. 70000 becomes
            /// 4464.
            /// </summary>
            public ushort FlowId { get; init; }
            public AmrPeer Exit { get; init; }
            public IReadOnlyList<AmrPeer> Carriers { get; init; }
        }

        /// <summary>
        /// One queued run request: the game key, its run options, and the UTC time it was queued.
        /// </summary>
        private sealed class PendingRun { public string GameKey = ""; public GpnRunOptions Opts = new(); public DateTime QueuedUtc; }

        // POST /gpn/flow-bind: binds this flow's exit relay and carrier set
        // server-side. Failures return null.
        private async Task<FlowBindResult?> BindFlowAsync( string clientPubkey,
            RelayInfo exit, IReadOnlyList<RelayInfo> carriers,
            DetectedServer server, string game)
        {
            // Any exception, from network, timeout, JSON parsing or PeerFrom, ends in null, so
            // callers get one failure signal.
            try {
                // machine_id falls back to an empty string when no license is loaded, and carrier
                // ids keep the order of the carriers argument.
                var body = JsonSerializer.Serialize(new {
                    auth_token = MainWindow.AUTH_TOKEN,
                    machine_id = MainWindow.LicMgr?.License?.MachineId ?? "",
                    client_pubkey = clientPubkey,
                    exit_relay_id = exit.Id,
                    carrier_ids = carriers.Select(c => c.Id).ToArray(),
                    server_endpoint = $"{server.Ip}:{server.Port}",
                    transport = "dup2",
                    game });
                using var resp = await _http.PostAsync(
                    "https://api.relay-service.example/gpn/flow-bind",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                // A 503 or 429 sets a five-minute cooldown before the success check, so the
                // cooldown holds even though null is returned.
                int status = (int)resp.StatusCode;
                if (status == 503 || status == 429) _redBudgetCooldownUntil = DateTime.UtcNow.AddMinutes(5);
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var rt = doc.RootElement;
                // flow_id must be present, fit an Int32 and be positive; a value of 0 returns
                // null, and a non-number makes TryGetInt32 throw, which the catch also turns into
                // null.
                if (!rt.TryGetProperty("flow_id", out var fid) || !fid.TryGetInt32(out var flowId) || flowId <= 0)
                    return null;
                // The exit relay is required, while carriers are optional: a missing or non-array
                // field yields an empty list.
                if (!rt.TryGetProperty("exit_relay", out var el)) return null;
                var exitPeer = PeerFrom(el);
                var carrierPeers = new List<AmrPeer>();
                if (rt.TryGetProperty("carriers", out var ca) && ca.ValueKind == JsonValueKind.Array)
                    foreach (var c in ca.EnumerateArray()) carrierPeers.Add(PeerFrom(c));
                return new FlowBindResult { FlowId = (ushort)flowId, Exit = exitPeer, Carriers = carrierPeers };
            } catch { return null; }
        }
    }
}
