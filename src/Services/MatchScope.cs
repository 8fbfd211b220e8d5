/*
 * Decides which IPv4 ranges a relayed game route covers beyond the one measured server, and what
 * to do when the game moves to another server. Per-game /24 networks seen in match traffic are
 * learned, aged and capped by Learn and Expire, and stored to and loaded from JSON by ToStored and
 * FromStored. Build merges them with the game's published CIDRs into an immutable Frozen scope.
 * Every range that holds a relay host or touches a reserved block is kept out. The rotation,
 * silence and dead-burst helpers then read that Frozen scope to pick follow, retest or revert, and
 * the text helpers word the result for the user.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TelneVia.Models;

namespace TelneVia.Services;

internal static class MatchScope
{
    internal const int MaxNetsPerTitle = 16;

    internal const int ExpiryDays = 30;

    internal const int NetPrefix = 24;

    internal const int MinPublishedPrefix = 20;

    internal const string UnprovenFollowRevertReason =
        "This match's server never answered our checks through the relay, so " +
        "we couldn't confirm the route was helping — reverted at the match break.";

    internal const string OutsideScopeRetestLine =
        "Smart Route: the new match server is outside the ranges your route " +
        "covers, so we'll re-test against it at the next break.";

    internal static readonly TimeSpan PersistRefreshEvery = TimeSpan.FromHours(24);

    internal static readonly TimeSpan MaxClockSkew = TimeSpan.FromDays(1);

    private static uint V(int a, int b, int c, int d)
        => (uint)((a << 24) | (b << 16) | (c << 8) | d);

    /// <summary>
    /// Special-use IPv4 blocks (private, loopback, link-local, documentation, multicast and the
    /// like). Any address or range overlapping one of them is never learned or routed.
    /// </summary>
    private static readonly (uint Net, int Prefix)[] _reserved =
    [
        (V(0, 0, 0, 0), 8),        (V(10, 0, 0, 0), 8),
        (V(100, 64, 0, 0), 10),    (V(127, 0, 0, 0), 8),
        (V(169, 254, 0, 0), 16),   (V(172, 16, 0, 0), 12),
        (V(192, 0, 0, 0), 24),     (V(192, 0, 2, 0), 24),
        (V(192, 88, 99, 0), 24),   (V(192, 168, 0, 0), 16),
        (V(198, 18, 0, 0), 15),    (V(198, 51, 100, 0), 24),
        (V(203, 0, 113, 0), 24),   (V(224, 0, 0, 0), 4),
        (V(240, 0, 0, 0), 4),
    ];

    /// <summary>
    /// Prefix 0 returns 0 explicitly because C# masks a uint shift count to five bits, so shifting
    /// by 32 would leave MaxValue. Example: Mask(24) = 0xFFFFFF00.
    /// </summary>
    private static uint Mask(int prefix)
        => (prefix <= 0) ? 0u : uint.MaxValue << (32 - prefix);

    internal static bool TryParseV4(string s, out uint value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        var t = s.Trim();
        // Requiring exactly three dots rejects shorthand forms such as "10.1" or a bare integer,
        // which IPAddress.TryParse would otherwise accept.
        if (t.Count(ch => ch == '.') != 3) return false;
        if (!IPAddress.TryParse(t, out var ip) ||
            ip.AddressFamily != AddressFamily.InterNetwork)
            return false;
        var b = ip.GetAddressBytes();
        value = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        return true;
    }

    internal static string Format(uint v)
        => $"{v >> 24}.{(v >> 16) & 255}.{(v >> 8) & 255}.{v & 255}";

    internal static bool TryParseCidr(string cidr, out uint network, out int prefix)
    {
        network = 0; prefix = 0;
        if (string.IsNullOrWhiteSpace(cidr)) return false;
        var t = cidr.Trim();
        var slash = t.IndexOf('/');
        // Exactly one slash is allowed, and it must not be the first character.
        if (slash <= 0 || slash != t.LastIndexOf('/')) return false;
        if (!TryParseV4(t[..slash], out var addr)) return false;
        // NumberStyles.None allows digits only, so a sign or inner spaces fail, and the prefix
        // must be 0 to 32.
        if (!int.TryParse(t[(slash + 1)..].Trim(),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out prefix) || prefix is < 0 or > 32)
            return false;
        network = addr & Mask(prefix);
        return true;
    }

    private static bool Contains(uint net, int prefix, uint a)
        => (a & Mask(prefix)) == net;

    private static bool Overlaps(uint netA, int prefixA, uint netB, int prefixB)
    {
        var shared = Math.Min(prefixA, prefixB);
        return (netA & Mask(shared)) == (netB & Mask(shared));
    }

    private static bool TouchesReserved(uint net, int prefix)
        => _reserved.Any(r => Overlaps(net, prefix, r.Net, r.Prefix));

    internal static string? Net24Of(string ip)
    {
        if (!TryParseV4(ip, out var host) || TouchesReserved(host, 32)) return null;
        return Format(host & Mask(NetPrefix));
    }

    // null = a relay hop whose address couldn't be read as IPv4.
    internal static IReadOnlyCollection<string>? RelayHosts(IEnumerable<RelayInfo>? relays)
    {
        // A null relay list gives an empty set, which differs from the null result described
        // above.
        var hosts = new HashSet<string>(StringComparer.Ordinal);
        if (relays is null) return hosts;
        foreach (var relay in relays)
        {
            if (relay is null) continue;
            // Both the main endpoint and every forwarder are checked. Blank entries and IPv6 hops
            // are skipped, while a hostname or other non-IPv4 host makes the whole result null.
            foreach (var ep in new[] { relay.Endpoint }
                .Concat(relay.Forwarders ?? new List<string>()))
            {
                if (string.IsNullOrWhiteSpace(ep)) continue;
                var host = HostOf(ep);
                if (host.StartsWith('[')) continue;
                if (IPAddress.TryParse(host, out var v6) &&
                    v6.AddressFamily == AddressFamily.InterNetworkV6)
                    continue;
                if (!TryParseV4(host, out var v4)) return null;
                // Stored in Format's canonical dotted form, so entries compare by ordinal string
                // equality.
                hosts.Add(Format(v4));
            }
        }
        return hosts;
    }

    private static string HostOf(string endpoint)
    {
        var t = endpoint.Trim();
        if (t.StartsWith('['))
        {
            var close = t.IndexOf(']');
            return close > 0 ? t[..(close + 1)] : t;
        }
        var colon = t.LastIndexOf(':');
        return colon > 0 && t.IndexOf(':') == colon ? t[..colon] : t;
    }

    private static bool HoldsAny(uint net, int prefix, IEnumerable<uint> hosts)
        => hosts.Any(h => Contains(net, prefix, h));

    /// <summary>
    /// Strings that don't parse as IPv4 are dropped silently.
    /// </summary>
    private static List<uint> ParseHosts(IReadOnlyCollection<string> hosts)
    {
        var parsed = new List<uint>(hosts.Count);
        foreach (var h in hosts)
            if (TryParseV4(h, out var a)) parsed.Add(a);
        return parsed;
    }

    /// <summary>
    /// A network is learnable only from a positive port that is neither 443 nor a port
    /// ServerEvidence.IsServicePort reports.
    /// </summary>
    internal static string? LearnableNet(string ip, int port)
        => (port > 0 && !ServerEvidence.IsServicePort(port) && port != 443)
            ? Net24Of(ip) : null;

    /// <summary>
    /// An immutable scope snapshot. In Build the first CIDR is always the server's /32, so Widened
    /// means at least one extra range. SeenRanges counts learned /24s and PublishedRanges counts
    /// catalog ranges.
    /// </summary>
    internal sealed class Frozen
    {
        private readonly string[] _cidrs;

        internal Frozen(string serverIp, IEnumerable<string> cidrs, int seenRanges, int publishedRanges)
        {
            ServerIp = serverIp;
            _cidrs = cidrs.ToArray();
            SeenRanges = seenRanges;
            PublishedRanges = publishedRanges;
        }

        public string ServerIp { get; }

        public IReadOnlyList<string> Cidrs => Array.AsReadOnly(_cidrs);

        public bool Widened => _cidrs.Length > 1;

        public string AllowedIps => string.Join(", ", _cidrs);

        public int SeenRanges { get; }

        public int PublishedRanges { get; }

        public bool Covers(string? ip)
            => !string.IsNullOrEmpty(ip) && GpnService.IsServerInCidrs(ip, _cidrs);
    }

    internal readonly record struct Net(string Network, DateTime LastSeenUtc);

    internal readonly record struct LearnResult(IReadOnlyList<Net> Nets, bool Changed, bool Persist);

    /// <summary>
    /// Expires first, then adds, refreshes or drops the network of ip. Changed reports that the
    /// list differs in content or order, and Persist reports that it should be saved.
    /// </summary>
    internal static LearnResult Learn(
        IReadOnlyList<Net> current, string ip, int port, DateTime nowUtc,
        IReadOnlyCollection<string>? relayHosts)
    {
        var list = Expire(current, nowUtc);
        // This counts as a change only when expiry shortened the list.
        var touched = list.Count != (current?.Count ?? 0);
        var netStr = LearnableNet(ip, port);
        if (netStr is null) return new LearnResult(list, touched, touched);

        // The result is ignored because netStr is already Format output and always parses.
        TryParseV4(netStr, out var net);
        var idx = list.FindIndex(n => n.Network == netStr);
        // A /24 that holds one of the user's own relay hosts is never kept, and any earlier entry
        // for it is removed.
        if (relayHosts != null && HoldsAny(net, NetPrefix, ParseHosts(relayHosts)))
        {
            if (idx < 0) return new LearnResult(list, touched, touched);
            list.RemoveAt(idx);
            return new LearnResult(list, true, true);
        }

        if (idx >= 0)
        {
            var prev = list[idx];
            list.RemoveAt(idx);
            list.Insert(0, new Net(netStr, nowUtc));
            // A refreshed entry moves to the front but is saved only when expiry changed the list
            // or the last save is at least 24 hours old. For example, an entry seen 3 hours
            // earlier gives Persist false, and one seen 25 hours earlier gives true.
            var persist = touched || (nowUtc - prev.LastSeenUtc) >= PersistRefreshEvery;
            return new LearnResult(list, true, persist);
        }

        list.Insert(0, new Net(netStr, nowUtc));
        // New entries go to the front, so trimming past 16 discards the least recently seen.
        if (list.Count > MaxNetsPerTitle)
            list.RemoveRange(MaxNetsPerTitle, list.Count - MaxNetsPerTitle);
        return new LearnResult(list, true, true);
    }

    internal static List<Net> Expire(IReadOnlyList<Net> nets, DateTime nowUtc)
    {
        var kept = new List<Net>();
        if (nets is null) return kept;
        // Walking newest first makes the cap and the dedupe keep the freshest entries, and the
        // result stays in that order.
        foreach (var n in nets.OrderByDescending(x => x.LastSeenUtc))
        {
            var age = nowUtc - n.LastSeenUtc;
            // Entries older than 30 days are dropped. So are entries more than a day in the
            // future, which guards against clock jumps.
            if (age > TimeSpan.FromDays(ExpiryDays) || age < -MaxClockSkew) continue;
            var canon = Net24Of(n.Network);
            if (canon is null || canon != n.Network) continue;
            if (kept.Any(r => r.Network == canon)) continue;
            kept.Add(n);
            if (kept.Count == MaxNetsPerTitle) break;
        }
        return kept;
    }

    internal static Frozen ServerOnly(string serverIp)
        => new(serverIp, new[] { serverIp + "/32" }, 0, 0);

    /// <summary>
    /// Filters catalog CIDRs down to routable, non-nested ranges. Unparseable ranges, prefixes
    /// shorter than /20, reserved overlaps and ranges holding a relay host are rejected.
    /// </summary>
    private static List<(uint Net, int Prefix)> RoutablePublished(
        IReadOnlyList<string>? catalogCidrs, List<uint>? relays)
    {
        var ranges = new List<(uint Net, int Prefix)>();
        if (catalogCidrs is null) return ranges;
        foreach (var c in catalogCidrs)
        {
            if (!TryParseCidr(c, out var net, out var prefix)) continue;
            if (prefix < MinPublishedPrefix) continue;
            if (TouchesReserved(net, prefix)) continue;
            if (HoldsAny(net, prefix, relays)) continue;
            if (ranges.Any(r => r.Prefix <= prefix && Contains(r.Net, r.Prefix, net))) continue;
            ranges.RemoveAll(r => r.Prefix > prefix && Contains(net, prefix, r.Net));
            ranges.Add((net, prefix));
        }
        return ranges;
    }

    internal static bool CoveredByRoutedPublished(
        string ip, IReadOnlyList<string>? catalogCidrs,
        IReadOnlyCollection<string>? relayHosts)
    {
        // Without a known relay list or a catalog, nothing counts as covered.
        if (relayHosts is null || catalogCidrs is null || catalogCidrs.Count == 0) return false;
        if (!TryParseV4(ip, out var addr)) return false;
        var routed = RoutablePublished(catalogCidrs, ParseHosts(relayHosts));
        return routed.Any(r => Contains(r.Net, r.Prefix, addr));
    }

    /// <summary>
    /// Learning is allowed only for a confirmed, non-assumed detection whose GameKey matches key,
    /// and only when ip isn't already inside a routed published range, since Build would skip such
    /// a /24 anyway.
    /// </summary>
    internal static bool MayLearnFor(
        GameDetection? detected, string key, string ip,
        IReadOnlyList<string>? catalogCidrs,
        IReadOnlyCollection<string>? relayHosts)
    {
        if (detected is null || detected.Assumed ||
            string.IsNullOrWhiteSpace(detected.Name) || string.IsNullOrWhiteSpace(key))
            return false;
        if (!string.Equals(GpnService.GameKey(detected.Name), key, StringComparison.Ordinal))
            return false;
        return !CoveredByRoutedPublished(ip, catalogCidrs, relayHosts);
    }

    // null relayHosts isn't provably clear of the user's own relay → widen nothing.
    internal static Frozen Build(
        string serverIp, IReadOnlyList<Net> learned,
        IReadOnlyList<string>? catalogCidrs,
        IReadOnlyCollection<string>? relayHosts, DateTime nowUtc)
    {
        // Invalid or reserved server addresses fall back to a scope of the server's /32 alone.
        if (relayHosts is null || !TryParseV4(serverIp, out var serverNet) ||
            TouchesReserved(serverNet, 32))
            return ServerOnly(serverIp);
        var relays = ParseHosts(relayHosts);
        // A server that is itself a relay host is never widened.
        if (HoldsAny(serverNet, 32, relays)) return ServerOnly(serverIp);

        var ranges = RoutablePublished(catalogCidrs, relays);
        bool Covered(uint net, int prefix)
            => ranges.Any(r => r.Prefix <= prefix && Contains(r.Net, r.Prefix, net));

        // The published-range count is passed to Frozen as PublishedRanges, and additions becomes
        // SeenRanges.
        var seen = ranges.Count;
        var additions = 0;
        // Learned networks pass through Expire again, so stale, malformed or duplicate entries
        // never widen the route.
        foreach (var n in Expire(learned, nowUtc))
        {
            if (!TryParseV4(n.Network, out var net)) continue;
            if (HoldsAny(net, NetPrefix, relays)) continue;
            if (Covered(net, NetPrefix)) continue;
            ranges.Add((net, NetPrefix));
            additions++;
        }

        if (ranges.Count == 0) return ServerOnly(serverIp);

        var cidrs = new List<string>(1 + ranges.Count) { Format(serverNet) + "/32" };
        cidrs.AddRange(ranges.Select(r => $"{Format(r.Net)}/{r.Prefix}"));
        return new Frozen(serverIp, cidrs, additions, seen);
    }

    internal enum RotationAction { Retest, Follow }

    /// <summary>
    /// Follow only when a widened scope is engaged, the game is unchanged and the new IP falls
    /// inside the scope. Everything else is retested.
    /// </summary>
    internal static RotationAction OnNewMatchServer(Frozen? engaged, string newIp, bool sameGame)
        => engaged is { Widened: true } && sameGame && engaged.Covers(newIp)
            ? RotationAction.Follow : RotationAction.Retest;

    internal sealed record FollowPlan(
        DetectedServer Anchor, int HoldStrikes, int QualityCountdown, int Follows);

    /// <summary>
    /// Returns null unless OnNewMatchServer says Follow. The anchor is marked catalog-confirmed
    /// only when newIp is inside the catalog CIDRs. A negative follow count is clamped to 0 before
    /// it is incremented.
    /// </summary>
    internal static FollowPlan? PlanFollow(
        Frozen? engaged, string? newIp, int newPort, bool sameGame,
        IReadOnlyList<string>? catalogCidrs, int followsSoFar)
    {
        if (string.IsNullOrEmpty(newIp) ||
            OnNewMatchServer(engaged, newIp!, sameGame) != RotationAction.Follow)
            return null;
        return new FollowPlan(
            new DetectedServer(newIp!, newPort, ServerDetectSource.UdpFlow)
            {
                MatchGrade = true,
                CatalogConfirmed = catalogCidrs != null && GpnService.IsServerInCidrs(newIp!, catalogCidrs),
            },
            0, 1, Math.Max(0, followsSoFar) + 1);
    }

    /// <summary>
    /// An unwidened scope counts as silent. A null flow list counts as not silent, so scope traffic
    /// is treated as silent only when a list is present and holds no match-grade flow inside the
    /// scope.
    /// </summary>
    internal static bool ScopeTrafficSilent(
        Frozen? engaged, IEnumerable<EtwUdpFlowMonitor.MatchFlow>? recent)
    {
        if (engaged is null || !engaged.Widened) return true;
        return recent != null && !recent.Any(
            f => f.MatchGrade && engaged.Covers(f.Ip));
    }

    /// <summary>
    /// Short-circuiting means scopeFlows is invoked only when the engaged flow is silent and a
    /// widened scope is engaged.
    /// </summary>
    internal static bool EngagedSilent(
        bool engagedFlowSilent, Frozen? engaged,
        Func<IEnumerable<EtwUdpFlowMonitor.MatchFlow>?>? scopeFlows)
        => engagedFlowSilent &&
           (engaged is null || !engaged.Widened ||
            ScopeTrafficSilent(engaged, scopeFlows?.Invoke()));

    internal enum DeadRelayedBurst { RevertNow, DeferToBreak }

    // answeredRelayed is a frozen snapshot: a check still airborne when this
    // burst dies counts as a failure, not as proof.
    internal static DeadRelayedBurst OnDeadRelayedBurst(
        Frozen? engaged, string? measuringIp, IReadOnlyCollection<string>? answeredRelayed)
    {
        // Outside a widened scope there is nothing to wait for.
        if (engaged is null || !engaged.Widened || string.IsNullOrEmpty(measuringIp))
            return DeadRelayedBurst.RevertNow;
        // A dead burst on the originally measured server, or on an IP outside the scope, reverts
        // immediately.
        if (string.Equals(measuringIp, engaged.ServerIp, StringComparison.Ordinal) ||
            !engaged.Covers(measuringIp))
            return DeadRelayedBurst.RevertNow;
        // Waiting for the break happens only for a followed in-scope server that has not answered
        // through the relay.
        return answeredRelayed != null && answeredRelayed.Contains(measuringIp!)
            ? DeadRelayedBurst.RevertNow
            : DeadRelayedBurst.DeferToBreak;
    }

    internal static string UnprovenFollowLine(string ip)
        => $"The new match server ({ip}) didn't answer a check through the " +
           "relay — holding your route to the match break (no mid-match " +
           "switches), then going direct unless it answers.";

    /// <summary>
    /// The baseline is reused only when no baseline IP was recorded or it matches the IP now being
    /// measured. Otherwise null is returned so that stats from another server are not compared.
    /// </summary>
    internal static LatencyStats? EngageBaselineFor(
        string measuringIp, string? baselineIp, LatencyStats? baseline)
        => string.IsNullOrEmpty(baselineIp) ||
           string.Equals(measuringIp, baselineIp, StringComparison.Ordinal)
            ? baseline
            : null;

    internal static string? VerdictLine(Frozen? f)
    {
        if (f is null || !f.Widened) return null;
        // Subtracts the server's own /32 from the range count.
        var also = f.Cidrs.Count - 1;
        return $"Also routing {also} other server range{(also == 1 ? "" : "s")} " +
               $"{RangeOrigin(f.SeenRanges, f.PublishedRanges)}, so your next match stays on this " +
               "route if it lands there. The numbers above are for the one server we measured.";
    }

    /// <summary>
    /// Both counts positive gives a mixed description. No published ranges gives the on-PC wording,
    /// and otherwise only published ranges are meant.
    /// </summary>
    private static string RangeOrigin(int seen, int published)
        => (seen, published) switch
        {
            ( > 0, > 0) => $"this game uses ({seen} seen on this PC, {published} published)",
            (_, <= 0) => "this game has used on this PC",
            _ => "this game's publisher lists",
        };

    internal static string RouteLogLine(Frozen f)
        => $"Route scope: {f.Cidrs.Count - 1} range(s) beyond {f.ServerIp} " +
           $"({f.SeenRanges} seen on this PC, {f.PublishedRanges} published) — AllowedIPs {f.AllowedIps}.";

    internal static string FollowLine(string ip)
        => $"New match server ({ip}) is inside your route's ranges — it's already on the relay, so Smart Route now checks your route against this server (no switch).";

    // null when nothing widened.
    internal static string? ReceiptNote(int seenRanges, int publishedRanges, int follows)
    {
        var other = Math.Max(0, seenRanges) + Math.Max(0, publishedRanges);
        if (other == 0) return null;
        var note = $"also routed {other} other server range{(other == 1 ? "" : "s")} " +
                   $"{RangeOrigin(seenRanges, publishedRanges)}; the numbers are for the server we measured";
        if (follows > 0)
            note += $" — {follows} later match{(follows == 1 ? "" : "es")} landed inside " +
                    $"{(other == 1 ? "it" : "them")} and {(follows == 1 ? "was" : "were")} re-checked against {(follows == 1 ? "its" : "their")} own server";
        return note;
    }

    /// <summary>
    /// Only a literal JSON true counts as armed, so "true" as a string or the number 1 does not.
    /// </summary>
    internal static bool ArmedIn(JsonElement root)
        => root.ValueKind == JsonValueKind.Object &&
           root.TryGetProperty("match_scope", out var ms) &&
           ms.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Each entry becomes {net, t} with t in Unix seconds. SpecifyKind(Utc) stops the
    /// DateTimeOffset constructor from treating an Unspecified time as local and shifting it.
    /// </summary>
    internal static object[] ToStored(IReadOnlyList<Net> nets)
        => nets.Select(n => new
        {
            net = n.Network,
            t = new DateTimeOffset(DateTime.SpecifyKind(n.LastSeenUtc, DateTimeKind.Utc)).ToUnixTimeSeconds(),
        }).ToArray();

    /// <summary>
    /// A non-array gives an empty list.
    /// </summary>
    internal static List<Net> FromStored(JsonElement arr, DateTime nowUtc)
    {
        var parsed = new List<Net>();
        if (arr.ValueKind != JsonValueKind.Array) return parsed;
        foreach (var item in arr.EnumerateArray())
        {
            // Malformed items are skipped one by one. The catch also covers a t outside the range
            // FromUnixTimeSeconds accepts.
            try
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                if (!item.TryGetProperty("net", out var netEl) ||
                    netEl.ValueKind != JsonValueKind.String) continue;
                if (!item.TryGetProperty("t", out var tEl) ||
                    tEl.ValueKind != JsonValueKind.Number ||
                    !tEl.TryGetInt64(out var t)) continue;
                // A null string becomes "", which Expire then drops as non-canonical.
                parsed.Add(new Net(netEl.GetString() ?? "", DateTimeOffset.FromUnixTimeSeconds(t).UtcDateTime));
            }
            catch { }
        }
        // Loaded entries follow the same age, canonical-form, dedupe and 16-entry rules as learned
        // ones.
        return Expire(parsed, nowUtc);
    }
}
