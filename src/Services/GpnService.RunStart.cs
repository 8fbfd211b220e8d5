using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TelneVia.Services;

public sealed partial class GpnService : IDisposable
{
    public bool WireGuardInstalled => _wg.IsWireGuardInstalled;
    public static string WireGuardInstallUrl => WireGuardController.InstallUrl;
    public bool IsEngaged => _wg.IsEngaged();
    public bool EngagedNow => _engagedRelay != null;

    private ServerEvidence.RunTarget ResolveRunTarget(TelneVia.Models.DetectedServer? live, string? game,
                                                      bool emulatorSession = false)
        => ServerEvidence.Choose(live, RecentMatchServerFor(game), emulatorSession, DateTime.UtcNow);

    /// <summary>
    /// Connect-first anchor: the live server when it is a match server, else the game's remembered
    /// server, which is then flagged as an anchor on the run options.
    /// </summary>
    private TelneVia.Models.DetectedServer? ConnectFirstAnchor(TelneVia.Models.DetectedServer? live,
        string? game, TelneVia.Models.GpnRunOptions opts)
    {
        if (ServerEvidence.IsLiveMatchServer(live))
            return live;
        var remembered = LookupLastServer(game);
        if (remembered != null) opts.ServerIsAnchor = true;
        return remembered;
    }

    private void NoteAwaitingMatchOnce(string? game)
    {
        var key = GameKey(game);
        // The reprobe time is pushed back on every call, but the log line is written only once per
        // game key until the key changes.
        _awaitingMatchReprobeUtc = DateTime.UtcNow.AddSeconds(ServerEvidence.AwaitingMatchReprobeSeconds);
        if (_awaitingMatchNoted == key) return;
        _awaitingMatchNoted = key;
        Log("Auto Smart Route: " + ServerEvidence.AwaitingMatchVerdict(game, _udp.IsRunning, LastMatchAge(game)));
    }

    /// <summary>The remembered server's age while a recent-match fallback is still on the books.</summary>
    private TimeSpan? LastMatchAge(string? game)
        => RecentMatchServerFor(game) is { SeenUtc: { } seen } ? DateTime.UtcNow - seen : null;

    /// <summary>
    /// A finished auto run feeds the retest backoff and may start a cooldown for this game.
    /// </summary>
    private void CoolDownAfterAutoRun(string? game, TelneVia.Models.GpnSession r)
    {
        var outcome = RetestBackoff.Classify(r);
        if (outcome == RetestBackoff.Outcome.NoResult) return;

        // An engaged outcome is keyed with an empty network, so it does not depend on which local
        // network the run happened on.
        var network = outcome == RetestBackoff.Outcome.Engaged ? "" : LocalNetworkKey();
        var ctx = new RetestBackoff.Context(GameKey(game), RetestBackoff.Server24(r.Server?.Ip), network);
        var now = DateTime.UtcNow;
        RetestBackoff.Step step;
        lock (_retestLock)
        {
            step = RetestBackoff.AfterAutoRun(_retest, ctx, outcome, now);
            _retest = step.Next;
            if (step.CooldownMinutes is { } cooldown)
            {
                _autoNoGainGame = game; // auto resumes muted for this title
                _autoRetryAfterUtc = now.AddMinutes(cooldown);
            }
        }
        // Short cooldowns of ten minutes or less are applied silently; only longer backoffs are
        // logged.
        if (step.CooldownMinutes is { } minutes && minutes > 10)
            Log(RetestBackoff.BackoffLine(game, step.Next.Streak, minutes, now.AddMinutes(minutes).ToLocalTime()));
    }

    /// <summary>Discards the accumulated retest streak.</summary>
    private void ResetRetestBackoff() { lock (_retestLock) _retest = default; }

    /// <summary>Clears a streak that belongs to another game title.</summary>
    private void ForgetRetestStreakUnlessFor(string? game)
    {
        lock (_retestLock)
        {
            var title = _retest.Context.Title;
            // An empty title means no streak, so there is nothing to clear. A null game always
            // clears a titled streak.
            if (title is { Length: > 0 } && (game == null || GameKey(game) != title))
                _retest = default;
        }
    }

    /// <summary>
    /// While a longer wait is in force, a changed network or match server voids it and brings the
    /// retry time back to the base wait.
    /// </summary>
    private void VoidRetestBackoffIfChanged(string? game)
    {
        RetestBackoff.State streak; DateTime retryUtc;
        // Takes a snapshot under the lock so that the network lookup, which can be slow, runs
        // outside it.
        lock (_retestLock) { streak = _retest; retryUtc = _autoRetryAfterUtc; }
        if (!RetestBackoff.LongerWaitInForce(streak, retryUtc)) return;
        var why = RetestBackoff.BackoffVoided(streak, retryUtc, LocalNetworkKey(), RecentMatchServerFor(game));
        if (why == RetestBackoff.VoidReason.None) return;
        lock (_retestLock)
        {
            // The lock was dropped while the void reason was worked out, so a run or reset that
            // landed in between wins, and its newer state is kept.
            if (_retest != streak) return; // another run or reset already moved on
            _retest = default;
            var baseTime = RetestBackoff.BaseRetryAfterUtc(streak);
            // The retry time only ever moves earlier here; a retry that is already sooner than the
            // base wait stays as it is.
            if (_autoRetryAfterUtc > baseTime) _autoRetryAfterUtc = baseTime;
        }
        Log(RetestBackoff.BackoffClearedLine(game, why));
    }

    /// <summary>
    /// Identity of the physical IPv4 network: adapter id, IPv4 gateways, local subnets and DNS suffix.
    /// "" when nothing physical is up.
    /// </summary>
    private static string LocalNetworkKey()
    {
        try
        {
            var physIf = ShadowProbe.PhysicalIfIndex();
            // An index of zero or below means no physical adapter, which gives an empty key like
            // the failure path does.
            if (physIf <= 0) return "";
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties ip;
                // Only the interface whose IPv4 index matches the physical index counts;
                // interfaces whose properties throw are skipped instead of aborting the whole key.
                try { ip = nic.GetIPProperties(); if (ip.GetIPv4Properties()?.Index != physIf) continue; }
                catch { continue; }
                var gateways = ip.GatewayAddresses
                    .Where(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))
                    .Select(g => g.Address.ToString());
                var subnets = ip.UnicastAddresses.Select(u => RetestBackoff.SubnetOf(u.Address, u.PrefixLength));
                // Returns on the first matching interface; a later one with the same index is
                // never looked at.
                return RetestBackoff.NetworkKey(nic.Id, gateways, subnets, ip.DnsSuffix);
            }
        }
        catch { /* NetworkInformation can throw transiently — identity degrades to "" */ }
        return "";
    }

    /// <summary>
    /// True when `ip` sits inside one of `cidrs` ("a.b.c.d/nn"). Malformed entries are skipped.
    /// </summary>
    internal static bool IsServerInCidrs(string? ip, IReadOnlyList<string>? cidrs)
    {
        if (cidrs == null || cidrs.Count == 0 || string.IsNullOrEmpty(ip)) return false;
        if (!IPAddress.TryParse(ip, out var addr) || addr.AddressFamily != AddressFamily.InterNetwork)
            return false;
        uint target = ToU32(addr);
        foreach (var cidr in cidrs)
        {
            try
            {
                int slash = cidr.IndexOf('/');
                // A slash at index 0 or no slash at all makes the entry unusable; a bare address
                // without a prefix is never matched.
                if (slash <= 0) continue;
                if (!IPAddress.TryParse(cidr[..slash].Trim(), out var baseAddr)
                    || baseAddr.AddressFamily != AddressFamily.InterNetwork) continue;
                // Prefixes outside 0–32 are skipped, as are malformed entries.
                if (!int.TryParse(cidr[(slash + 1)..].Trim(), out int prefix) || prefix < 0 || prefix > 32) continue;
                // Builds the network mask from the prefix; /0 is special-cased because shifting a
                // 32-bit int by 32 is taken mod 32 and would give a full mask. Example: /24 gives
                // 1 << 8 = 256, minus 1 is 0xFF, inverted is 0xFFFFFF00.
                uint mask = prefix == 0 ? 0u : (uint)(~((1 << (32 - prefix)) - 1));
                if ((ToU32(baseAddr) & mask) == (target & mask)) return true;
            }
            catch { /* bad CIDR entry — harmless, skip */ }
        }
        return false;
    }

    private static uint ToU32(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
    }

    /// <summary>
    /// Honors a pending stop: runs the disengage, logs it and reports true so the caller skips the start.
    /// </summary>
    private async Task<bool> HonorPendingStopAsync(TelneVia.Models.GpnSession s)
    {
        // Exchange both reads and clears the flag in one step, so a single pending stop is
        // honoured at most once even when two starts race.
        if (Interlocked.Exchange(ref _disengagePending, 0) != 1) return false;
        // Disengage failures are swallowed so the stop is still reported and the start is still
        // skipped.
        try { await Task.Run(() => DisengageCoreAsync("stopped")); } catch { }
        s.Verdict = "Stopped — you're back on your direct route.";
        Log(s.Verdict);
        return true;
    }

    /// <summary>Marks connect-first coverage once the live match server is seen inside the engaged blocks.</summary>
    private void TryConfirmCoverage(string? ip, int port)
    {
        if (_engagedCidrs == null || _connectFirstCovered) return;
        var game = MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator;
        if (game == null || _engagedGameKey.Length == 0 || GameKey(game) != _engagedGameKey) return;
        // Flows 90 seconds old or more are treated as stale and do not confirm coverage.
        if (_udp.GetFlowAgeSeconds(MatchGradeWindowBytes) >= MatchLapseSeconds) return;
        if (!_udp.GetActiveServers(MatchGradeWindowBytes, 20).Any(f => f.Item1 == ip)) return;
        // Coverage needs the server to be among the current active flows and also inside the
        // engaged CIDR blocks.
        if (!IsServerInCidrs(ip, _engagedCidrs)) return;
        // A port of zero or below falls back to the previously engaged server's port, and to 0 if
        // there is none.
        _engagedServer = new TelneVia.Models.DetectedServer(ip!, port > 0 ? port : _engagedServer?.Port ?? 0,
            TelneVia.Models.ServerDetectSource.UdpFlow) { CatalogConfirmed = true, MatchGrade = true };
        _connectFirstCovered = true;
        // Sets the quality countdown to 1 so quality is measured on the next tick.
        _qualityCountdown = 1;
        Log($"Connect-first: match server {ip} is inside your route — born in-tunnel, no switch needed.");
    }

    private TelneVia.Models.DetectedServer? LookupLastServer(string? game)
    {
        if (string.IsNullOrWhiteSpace(game)) return null;
        lock (_cfgLock)
        {
            // Remembered servers older than 30 days are ignored and do not act as anchors.
            if (_lastServerByGame.TryGetValue(GameKey(game), out var s) &&
                DateTime.UtcNow - s.SeenUtc < TimeSpan.FromDays(LastServerStaleDays))
            {
                return new TelneVia.Models.DetectedServer(s.Ip, s.Port, TelneVia.Models.ServerDetectSource.UdpFlow)
                { MatchGrade = true, SeenUtc = s.SeenUtc };
            }
        }
        return null;
    }

    // Install the user's standalone WireGuard Windows app after the relay config and entitlement check.
    public async Task<bool> InstallWireGuardAsync(Action<string>? progress = null)
    {
        if (AppEdition.IsStore) { Log(StoreEditionLogLine); return false; }
        await FetchRelaysAsync(null);
        // The entitlement check runs after the relays are fetched, so the verdict uses freshly
        // loaded flags.
        var blocked = EngageBlockVerdict(_countryUnavailable, CanEngage, true, 1, _gpnEnabled, _gpnFreeForPro,
            MainWindow.LicMgr?.License?.IsPro ?? false);
        if (blocked != null) { progress?.Invoke(blocked); return false; }

        return await _wg.InstallWireGuardAsync(_wgMsiUrl, _wgMsiSha, progress);
    }

    /// <summary>
    /// Starts a run: the connect-first path when it is available for the current game, else the smart
    /// route on the given server or on the resolved live server.
    /// </summary>
    public Task<TelneVia.Models.GpnSession> RunRouteAsync(TelneVia.Models.DetectedServer? server,
        TelneVia.Models.GpnRunOptions? opts = null)
    {
        opts ??= new TelneVia.Models.GpnRunOptions();
        var game = MainWindow.Guardian?.LastDetectedGame ?? MainWindow.Guardian?.LastActiveEmulator;
        // ForceEngageLosing bypasses connect-first and goes straight to the smart route.
        if (ConnectFirstAvailableFor(game) && !opts.ForceEngageLosing)
            return RunConnectFirstAsync(game, ConnectFirstAnchor(server, game, opts), opts);
        // The resolved target here ignores any live server and relies on the remembered server for
        // the game.
        server ??= ResolveRunTarget(null, game).Server;
        if (server == null)
            return Task.FromResult(new TelneVia.Models.GpnSession { Verdict = "No game server detected yet." });
        return RunSmartRouteAsync(server, opts);
    }

    /// <summary>
    /// Whether the connect-first path may run for the given game.
    /// </summary>
    public bool ConnectFirstAvailableFor(string? game)
    {
        // A game whose key matches the recorded connect-first miss is excluded until that miss
        // changes; a null game skips this check.
        if (_connectFirst && CanEngage && (game == null || _cfMissGameKey != GameKey(game)))
            return Games.IsConnectFirstEligible(game);
        return false;
    }
}
