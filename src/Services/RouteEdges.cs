using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>Edge legs — measured service-RTT buckets physically closest to the endpoint you play on. Two ends of one wire: a measuring copy sends this machine's current destination back to the relay service (one bounded report per target, claim-first, at most hourly/6h/24h for measured/dark/failed), and the relays list carries every serving relay's legs so a choice can rank on the second leg.</summary>
internal static class RouteEdges
{
    /// <summary>
    /// The tag a leg entry must carry at index 3; the comparison is ordinal, so case matters.
    /// </summary>
    internal const string EvidenceTag = "edges";
    /// <summary>
    /// Ages up to this many minutes count as recent evidence; 31 minutes falls into aged.
    /// </summary>
    internal const int FreshMinutes = 30;
    /// <summary>
    /// Ages beyond this many hours are dropped; 6 h matches the 21 600 s cap on entry ages.
    /// </summary>
    internal const int MaxAgeHours = 6;

    /// <summary>The support words on the settled-report failure status: the server could not be registered, so the row stays a timed estimate rather than being called edge evidence.</summary>
    internal const string ReportFailureLine = "Couldn't register this server for relay measurement — relays that haven't measured it are ranked on estimates.";

    internal const string StatMedianWord = "median";
    internal const string StatMeanWord = "mean";

    /// <summary>
    /// A reading stamped up to one minute in the future is still kept, as clock skew between relay
    /// and this machine.
    /// </summary>
    internal static readonly TimeSpan ClockSkewAllowance = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan ReReportInterval = TimeSpan.FromHours(1);
    internal static readonly TimeSpan DarkBackoff = TimeSpan.FromHours(6);
    internal static readonly TimeSpan FailureBackoff = TimeSpan.FromHours(24);

    /// <summary>The settled outcome of a destination report.</summary>
    internal enum ReportOutcome
    {
        /// <summary>
        /// Failed is zero, so a default outcome takes the longest backoff.
        /// </summary>
        Failed = 0,
        Accepted = 1,
        Dark = 2,
    }

    /// <summary>Edge legs ride on the GPN entitlement.</summary>
    internal static bool Entitled(bool storeEdition, bool gpnEnabled, bool hasGpn) =>
        GpnService.EngageEntitled(storeEdition, gpnEnabled, hasGpn, freeForPro: false, isPro: false);

    /// <summary>The /report-destination reply's status: any 2xx is a settled report, 404 is a dark endpoint, and anything else — including no reply at all — is a failure.</summary>
    internal static ReportOutcome OutcomeOf(int? status) => status switch
    {
        >= 200 and <= 299 => ReportOutcome.Accepted,
        404 => ReportOutcome.Dark,
        _ => ReportOutcome.Failed,
    };

    /// <summary>
    /// Anything not Accepted or Dark, Failed included, gets the 24 h backstop.
    /// </summary>
    internal static TimeSpan NextReportAfter(ReportOutcome outcome) => outcome switch
    {
        ReportOutcome.Accepted => ReReportInterval,
        ReportOutcome.Dark => DarkBackoff,
        _ => FailureBackoff,
    };

    /// <summary>A tagged leg entry: [0] = relay IP, [1] = upstream ms (0..10 000), [2] = loss 0-100 (optional, null allowed — absence is not zero), [3] = the evidence tag, [4] = age seconds (0..21 600), optional [5] = a second loss reading used when [2] is null, optional [6] = stat word ("median"/"mean"/null = mean).</summary>
    internal static bool IsTagged(System.Text.Json.JsonElement[] t) =>
        t is { Length: >= 4 } && t[3].ValueKind == System.Text.Json.JsonValueKind.String && string.Equals(t[3].GetString(), EvidenceTag, StringComparison.Ordinal);

    /// <summary>One tagged relays legs entry into its IP and leg — validation the readers share. Tag and IP key first (without them there is no leg), then ms and age (hard requirements), then loss and stat as read optionals: a malformed present value drops the whole entry, while an absent or null loss is absent, never coerced to zero, and a null stat keeps the mean.</summary>
    internal static bool TryParseEntry(System.Text.Json.JsonElement[] t, DateTime receivedUtc, out string ip, out EdgeLeg leg)
    {
        ip = "";
        leg = default;
        // Index 4 (age) is required, so a tagged entry of length 4 is still rejected.
        if (!IsTagged(t) || t.Length < 5) return false;
        if (t[0].ValueKind != System.Text.Json.JsonValueKind.String) return false;
        var key = t[0].GetString() ?? "";
        // An empty IP gives no dictionary key; the entry is skipped without raising an error.
        if (key.Length == 0) return false;   // no key → no leg, no error
        if (t[1].ValueKind != System.Text.Json.JsonValueKind.Number) return false;                    // whole-entry rule: a numeric ms is required
        if (t[4].ValueKind != System.Text.Json.JsonValueKind.Number) return false;
        var ms = t[1].GetDouble();
        var age = t[4].GetDouble();
        // Out-of-range ms rejects the entry rather than clamping it, so 10 001 ms never reaches
        // the ranker.
        if (!double.IsFinite(ms) || ms < 0 || ms > 10_000) return false;
        if (!double.IsFinite(age) || age < 0 || age > 21_600) return false;  // the bound cap — not a clamp, not an 0 default
        // A present but malformed loss at [2] drops the whole entry; null passes through as
        // absent.
        if (!TryLoss(t[2], out var loss)) return false;
        if (t.Length > 5)
        {
            // [5] is validated even when [2] already holds a value, so a bad [5] still drops the
            // entry.
            if (!TryLoss(t[5], out var loss5)) return false;
            // [5] only fills in when [2] was null; a real [2] reading wins.
            loss ??= loss5;
        }
        var stat = RouteStat.Mean;
        // Entries of length 5 or 6 carry no stat word and keep Mean.
        if (t.Length > 6 && !TryStat(t[6], out stat)) return false;
        ip = key;
        // MeasuredUtc is back-dated from receipt: received at 12:00 with age 600 gives 11:50.
        leg = new EdgeLeg(ms, loss, receivedUtc - TimeSpan.FromSeconds(age), stat);
        return true;
    }

    private static bool TryLoss(System.Text.Json.JsonElement e, out double? loss)
    {
        loss = null;
        // JSON null means unmeasured and is accepted; it is never read as 0%.
        if (e.ValueKind == System.Text.Json.JsonValueKind.Null) return true;
        if (e.ValueKind != System.Text.Json.JsonValueKind.Number) return false;
        var v = e.GetDouble();
        // Loss is a percentage, so 0..100 inclusive; 150 rejects the entry.
        if (!double.IsFinite(v) || v < 0 || v > 100) return false;
        loss = v;
        return true;
    }

    private static bool TryStat(System.Text.Json.JsonElement e, out RouteStat stat)
    {
        stat = RouteStat.Mean;
        if (e.ValueKind == System.Text.Json.JsonValueKind.Null) return true;
        if (e.ValueKind != System.Text.Json.JsonValueKind.String) return false;
        var word = e.GetString();
        if (string.Equals(word, StatMedianWord, StringComparison.Ordinal)) { stat = RouteStat.Median; return true; }
        // Only the exact words "median" or "mean" are accepted; any other string, including a
        // different case, fails the entry.
        return string.Equals(word, StatMeanWord, StringComparison.Ordinal);
    }

    /// <summary>The evidence class for a leg age: an age further in the future than the 1-min skew allowance is dropped; up to the 30-min window is recent; up to 6 h is aged; beyond that the row is dropped before it reaches the ranker (a stale leg must never out-rank a live path).</summary>
    internal static GpnService.PathEvidence? EvidenceFor(TimeSpan age)
    {
        // Negative ages inside the allowance fall through to recent.
        if (age < -ClockSkewAllowance) return null;
        if (age <= TimeSpan.FromMinutes(FreshMinutes)) return GpnService.PathEvidence.RelayRecent;
        if (age <= TimeSpan.FromHours(MaxAgeHours)) return GpnService.PathEvidence.RelayAged;
        return null;
    }

    /// <summary>The serving relay's leg toward this machine's current destination, reduced for the ranker: its bucket ms under the carried statistic, its evidence window, the age it carries, and the carried loss (absent = unmeasured, never a zero).</summary>
    internal readonly record struct Reading(double Ms, GpnService.PathEvidence Evidence, TimeSpan Age, RouteStat Stat = RouteStat.Mean, double? LossPct = null);

    internal static Reading? For(RelayInfo? relay, string? serverIp, DateTime nowUtc)
    {
        // Only a non-empty server IP can match, because entries with an empty key are never parsed
        // into legs.
        if (relay?.EdgeLegs == null || string.IsNullOrEmpty(serverIp)) return null;
        if (!relay.EdgeLegs.TryGetValue(serverIp, out var leg)) return null;
        // Legs are re-checked here since EdgeLegs may be filled by paths other than TryParseEntry.
        if (!double.IsFinite(leg.Ms) || leg.Ms < 0 || leg.Ms > 10_000) return null;
        var age = nowUtc - leg.MeasuredUtc;
        if (EvidenceFor(age) is not { } ev) return null;
        // A small future skew is reported as zero age so the words never read negative.
        return new Reading(leg.Ms, ev, age < TimeSpan.Zero ? TimeSpan.Zero : age, leg.Stat, leg.LossPct);
    }

    internal static bool IsEdges(GpnService.PathEvidence evidence) =>
        evidence == GpnService.PathEvidence.RelayRecent || evidence == GpnService.PathEvidence.RelayAged;

    /// <summary>"under a minute ago" / "42 min ago" / "3 h ago" — every support row's time scope names its basis in words.</summary>
    internal static string AgeWords(TimeSpan age)
    {
        // Negative ages show as "under a minute ago" instead of negative minutes.
        var minutes = Math.Max(0d, age.TotalMinutes);
        if (minutes < 1) return "under a minute ago";
        // Minutes are kept up to 119; from 120 on whole hours are shown, so 150 min reads "2 h
        // ago".
        if (minutes < 120) return $"{(int)Math.Floor(minutes)} min ago";
        return $"{(int)Math.Floor(minutes / 60d)} h ago";
    }

    internal static string Label(TimeSpan age) => "relay-measured " + AgeWords(age);

    /// <summary>The carried statistic in plain words: the median is named as such, anything else reads as the average.</summary>
    internal static string StatWords(RouteStat stat) => stat == RouteStat.Median ? StatMedianWord : "average";

    /// <summary>"relay-measured 42 min ago, average, 12.3% loss" — the portion behind the ranker's leg sentence: the evidence class, the carried window words, the named statistic, and the carried loss (omitted when absent — unmeasured is never a zero).</summary>
    internal static string Describe(TimeSpan? age, RouteStat stat, double? lossPct)
    {
        var label = age.HasValue ? Label(age.Value) : "relay-measured";
        // Loss prints with at most one decimal and invariant culture: 12.34 gives "12.3", 5.0
        // gives "5".
        var loss = lossPct is double lv && double.IsFinite(lv) ? $", {lv.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}% loss" : "";
        return label + ", " + StatWords(stat) + loss;
    }

    /// <summary>A plain IPv4 address in its canonical form — a hostname has no leg column to measure.</summary>
    internal static bool IsPlainIpv4(string? ip) =>
        !string.IsNullOrEmpty(ip)
        && System.Net.IPAddress.TryParse(ip, out var ip4)
        && ip4.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
        && string.Equals(ip4.ToString(), ip, StringComparison.Ordinal);

    /// <summary>A report needs the Ultra entitlement, the Share server info setting, a real port that is not a service port, and a plain-IPv4 address; a copy that lacks any of them reports nothing.</summary>
    internal static bool MayReport(bool ultraEntitled, bool shareRouteIntel, string? ip, int port) =>
        ultraEntitled && shareRouteIntel
        && port is > 0 and <= 65535
        && !ServerEvidence.IsServicePort(port)
        && IsPlainIpv4(ip);

    /// <summary>The POST body for the report-destination request: the install token, the MachineId, the destination IP (no port in it), and the port.</summary>
    internal static string ReportBody(string authToken, string machineId, string ip, int port) =>
        System.Text.Json.JsonSerializer.Serialize(new { auth_token = authToken, machine_id = machineId, ip, port });

    /// <summary>The relays request's optional destination bound. The bound rides only when the entitlement and setting hold and the server's address is the plain-IPv4 the support layer keys its legs by; null = the plain all-relays read.</summary>
    internal static string? LegsRequestIp(bool ultraEntitled, bool shareRouteIntel, string? serverIp) =>
        ultraEntitled && shareRouteIntel && IsPlainIpv4(serverIp) ? serverIp : null;


    /// <summary>The JSON body for a relays request. The legs bound rides as for_ip, never in the URL.</summary>
    internal static string RelaysRequestBody(string authToken, string? legsFor) =>
        legsFor == null
            ? System.Text.Json.JsonSerializer.Serialize(new { auth_token = authToken })
            : System.Text.Json.JsonSerializer.Serialize(new { auth_token = authToken, for_ip = legsFor });
}
