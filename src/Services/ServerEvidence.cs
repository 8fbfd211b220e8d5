using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>The one decision about which game server this PC is playing on. Pure and clock-free so it can be proved;
/// the orchestrator only gathers inputs (live detector, remembered record, TCP anchor, range) and acts on the answer.</summary>
internal static class ServerEvidence
{
    internal enum RunTargetKind { None, Live, Remembered, PcTcp }

    internal readonly record struct RunTarget(RunTargetKind Kind, DetectedServer? Server, TimeSpan Age);

    internal readonly record struct MatchRecord(string Ip, int Port, DateTime SeenUtc);

    internal const int RememberedMaxAgeMinutes = 15;
    internal const int QuicPort = 443;
    internal static IReadOnlyCollection<int> ServicePorts => _servicePorts;
    private static readonly HashSet<int> _servicePorts = new() { 53, 123, 5228, 3478, 19302 };

    internal static bool IsServicePort(int port) => _servicePorts.Contains(port);

    /// <summary>The live match server: match-grade, currently seen, and not a service port. The one predicate every caller uses.</summary>
    internal static bool IsLiveMatchServer(DetectedServer? server) =>
        server is not null && server.MatchGrade && server.SeenUtc is null && !IsServicePort(server.Port);

    /// <summary>A result captured against a different match server than the live one right now.</summary>
    internal static bool IsRotatedMatchServer(DetectedServer? live, string? resultServerIp) =>
        resultServerIp is not null && IsLiveMatchServer(live) && !string.Equals(live!.Ip, resultServerIp, StringComparison.Ordinal);

    /// <summary>True when the record's server is this IP but it isn't where the session engaged.
    /// Both null (no run yet) is not a new server.</summary>
    internal static bool IsNewMatchServer(string? topIp, DetectedServer? record, string? engagedIp) =>
        record is not null && string.Equals(record.Ip, topIp, StringComparison.Ordinal) && !string.Equals(topIp, engagedIp, StringComparison.Ordinal);

    /// <summary>What the sighting is worth: inside a published range; else QUIC/UDP-443 — the transport game
    /// servers use but local cloud endpoints too; else generic traffic. The order only disambiguates.</summary>
    internal enum RecordEvidence { Flow, Quic, InRange }

    internal static RecordEvidence EvidenceOf(string ip, int port, Func<string, bool>? inRange) =>
        inRange is not null && inRange(ip) ? RecordEvidence.InRange :
        port == QuicPort ? RecordEvidence.Quic : RecordEvidence.Flow;

    /// <summary>Maintain the "last remembered match server": while the remembered record is still fresh it stands,
    /// and a sustained match-grade UDP flow only replaces it on strictly better evidence — or equal evidence once the
    /// record's own flow is gone. Once the record is stale, the best sustained match-grade UDP flow replaces it:
    /// inside a published range over QUIC (443), QUIC over other flows, and the heavier one on a tie.
    /// Pure: the caller supplies the flows, the published-range predicate, and the clock. Returns the record to store.</summary>
    internal static MatchRecord? NextMatchRecord(MatchRecord? current, IReadOnlyList<EtwUdpFlowMonitor.MatchFlow>? flows, Func<string, bool>? inRange, DateTime nowUtc)
    {
        var udp = new List<EtwUdpFlowMonitor.MatchFlow>();
        if (flows is not null)
            foreach (var f in flows)
                if (f.MatchGrade && !IsServicePort(f.Port)) udp.Add(f); // a service port (DNS, NTP, STUN...) can never be a match server

        // A record counts as fresh only from 0 to 15 minutes old. A timestamp in the future is
        // stale, which stops a clock jump from pinning a record in place.
        if (current is { } cur && IsFresh(cur.SeenUtc, nowUtc))
        {
            var curRank = EvidenceOf(cur.Ip, cur.Port, inRange);
            // Flows are matched to the record by IP alone, so the record takes up the port the
            // session is using now.
            var activeAt = udp.FindIndex(f => f.Ip == cur.Ip);
            // A challenger replaces the fresh record only on strictly better evidence — or equal when the record's
            // own flow is gone (a rotation the session has to follow). A same-rank rival while the record is still
            // running holds it: several hosts sharing one play hub look identical, and the server
            // that's actually playing is the one that stays.
            var challenger = Best(udp, f => f.Ip != cur.Ip && f.Sustained &&
                (activeAt >= 0 ? EvidenceOf(f.Ip, f.Port, inRange) > curRank : EvidenceOf(f.Ip, f.Port, inRange) >= curRank), inRange);
            if (challenger is { } c) return new MatchRecord(c.Ip, c.Port, nowUtc);
            // The (possibly long) session is still running on this server: keep reporting it as the live link.
            if (activeAt >= 0) return new MatchRecord(cur.Ip, udp[activeAt].Port, nowUtc);
            return cur; // no engagement right now: keep it until it ages out or is replaced
        }

        var best = Best(udp, f => f.Sustained, inRange);
        if (best is { } b) return new MatchRecord(b.Ip, b.Port, nowUtc);
        // A stale record with no sustained flow is returned unchanged; it is not cleared, and
        // Choose applies the age limit afterwards.
        return current; // no new evidence: keep what we had (the menu keeps showing where you just played)
    }

    private static EtwUdpFlowMonitor.MatchFlow? Best(List<EtwUdpFlowMonitor.MatchFlow> cands, Func<EtwUdpFlowMonitor.MatchFlow, bool> ok, Func<string, bool>? inRange)
    {
        EtwUdpFlowMonitor.MatchFlow? best = null;
        foreach (var f in cands)
        {
            if (!ok(f)) continue;
            if (best is not { } b) { best = f; continue; }
            var rank = EvidenceOf(f.Ip, f.Port, inRange);
            var bRank = EvidenceOf(b.Ip, b.Port, inRange);
            // Evidence rank comes first and window bytes only break ties. On a full tie the
            // earlier flow stays, so list order decides.
            if (rank > bRank || (rank == bRank && f.WindowBytes > b.WindowBytes)) best = f;
        }
        return best;
    }

    private static bool IsFresh(DateTime seenUtc, DateTime nowUtc) =>
        nowUtc - seenUtc is var age && age >= TimeSpan.Zero && age <= TimeSpan.FromMinutes(RememberedMaxAgeMinutes);

    /// <summary>The one sighting the match remembrance may learn from: a live match-grade UDP match server.
    /// TCP-route detail rows, session anchors and the remembered record itself never learn — so a TCP sighting
    /// can never strip the server's header while it keeps serving, and nothing can refresh its own timestamp.</summary>
    internal static bool IsLearnable(DetectedServer? server) =>
        IsLiveMatchServer(server) && server!.Source == ServerDetectSource.UdpFlow;

    /// <summary>The single run decision: a live match-grade sighting wins;
    /// otherwise a FRESH remembered sighting is "last match"; otherwise — and only when no emulator is in the
    /// session — a current TCP control flow; otherwise nothing. Pure clock comparison; the caller supplies every sighting.</summary>
    internal static RunTarget Choose(DetectedServer? live, DetectedServer? remembered, bool emulatorSession, DateTime nowUtc)
    {
        // Order matters here. A live match-grade server beats any remembered one, and the live
        // object is checked for freshness before the stored record.
        if (IsLiveMatchServer(live))
            return new RunTarget(RunTargetKind.Live, live, TimeSpan.Zero);
        if (IsFreshRemembered(live, nowUtc, out var liveAge))
            return new RunTarget(RunTargetKind.Remembered, live, liveAge);
        if (IsFreshRemembered(remembered, nowUtc, out var age))
            return new RunTarget(RunTargetKind.Remembered, remembered, age);
        // The TCP fallback is used only for a currently seen control flow on a non-service port,
        // and never during an emulator session.
        if (live is { Source: ServerDetectSource.TcpControl } && !live.SeenUtc.HasValue && !emulatorSession && !IsServicePort(live.Port))
            return new RunTarget(RunTargetKind.PcTcp, live, TimeSpan.Zero);
        return new RunTarget(RunTargetKind.None, null, TimeSpan.Zero);
    }

    private static bool IsFreshRemembered(DetectedServer? server, DateTime nowUtc, out TimeSpan age)
    {
        age = TimeSpan.Zero;
        // Without SeenUtc the sighting is live and not remembered, so it is left to the
        // live-server check.
        if (server is null || !server.MatchGrade || server.SeenUtc is not { } seen) return false;
        if (IsServicePort(server.Port)) return false;
        age = nowUtc - seen;
        return age >= TimeSpan.Zero && age <= TimeSpan.FromMinutes(RememberedMaxAgeMinutes);
    }

    internal static string RememberedLine(DetectedServer server, TimeSpan age) =>
        $"Testing against your last match server ({server.Ip}, seen {AgeWords(age)}).";

    internal static string AgeWords(TimeSpan age)
    {
        // A negative age is clamped to zero, and minutes are floored, so 1 min 59 s shows as "1
        // min ago".
        var minutes = (int)Math.Floor(Math.Max(0, age.TotalMinutes));
        return minutes >= 1 ? $"{minutes} min ago" : "under a minute ago";
    }

    /// <summary>When a requested run decides it can't test, this is the one truthful verdict: either this PC's
    /// game traffic can't be watched, no match was seen yet, or the last match seen is too old to test against.
    /// Returns why no server could be found so the caller can record and display it.</summary>
    internal static string AwaitingMatchVerdict(string? game, bool canWatchTraffic, TimeSpan? lastMatchAge = null)
    {
        // A blank or whitespace title falls back to "this game", so the sentence always names
        // something.
        var title = string.IsNullOrWhiteSpace(game) ? "this game" : game.Trim();
        // The order of the checks sets which reason is shown: being unable to watch traffic is
        // reported ahead of any match history.
        if (!canWatchTraffic)
            return $"Smart Route can't watch this PC's game traffic, so it can't tell which server your {title} match is on — staying direct rather than testing a lobby or service connection.";
        if (lastMatchAge is not { } age)
            return $"No {title} match seen yet this session — Smart Route tests your route after you've played a match.";
        return $"The last {title} match Smart Route saw was {AgeWords(age)}, too long ago to test against — Smart Route tests your route after you've played a match.";
    }

    /// <summary>The awaiting hold blocks a re-probe only while it is for the SAME title and its re-probe time
    /// hasn't come yet.</summary>
    internal static bool AwaitingMatchHoldsProbe(string? awaitingTitleKey, DateTime reprobeAfterUtc, string titleKey, DateTime nowUtc) =>
        !string.IsNullOrEmpty(awaitingTitleKey) && string.Equals(awaitingTitleKey, titleKey, StringComparison.Ordinal) && nowUtc < reprobeAfterUtc;

    internal const int AwaitingMatchReprobeSeconds = 60;
    internal const string AwaitingMatchHint = "Keep Smart Route open during your next match, or start a test while the match is on — it then tests against that match's server at the break.";
}
