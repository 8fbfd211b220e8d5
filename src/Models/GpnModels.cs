using System.Text.Json.Serialization;
using TelneVia.Services;

namespace TelneVia.Models;

// One recorded sample against a relay: latency in ms under the chosen
// statistic (mean by default), the loss percentage when known (null when
// it was not measured), and when it was taken.
public readonly record struct EdgeLeg(double Ms, double? LossPct,
                                      DateTime MeasuredUtc,
                                      RouteStat Stat = RouteStat.Mean);

// Advanced mapping data for a game. It is optional: a conservative CIDR
// list is still enough to be useful when exact server IP ranges are
// unknown or stale.
public class GameNetProfile
{
    public bool Enabled { get; set; } = true;
    public string Game { get; set; } = "";
    public List<string> MatchNames { get; set; } = new();
    public List<string> ProcessNames { get; set; } = new();
    public List<string> EmulatorNames { get; set; } = new();
    public List<string> KnownServerCidrs { get; set; } = new();
    public List<int> GameplayPorts { get; set; } = new();
    public string PreferredRelayRegion { get; set; } = "";
    public string AntiCheatClass { get; set; } = "unknown";
    public string AntiCheatName { get; set; } = "";
    public string GpnPolicy { get; set; } = "auto";
    public bool MenuEngageSafe { get; set; }

    // Whether the "game starts -> engage automatically" path may engage by
    // itself for this game. Anti-cheat class and policy gate only --
    // "MenuEngageSafe" is NOT checked here. Same rule as
    // GameCatalogEntry.AllowsAutoEngage.
    public bool AllowsAutoEngage =>
        Enabled
        && GpnPolicy == "auto"
        && (AntiCheatClass == "none" || AntiCheatClass == "server");

    /// <summary>
    /// Connect First needs the auto-engage gate to pass, menu engage to be marked safe, and at
    /// least one known server CIDR. An empty CIDR list always makes this false, whatever the policy
    /// says.
    /// </summary>
    public bool ConnectFirstEligible =>
        MenuEngageSafe && KnownServerCidrs.Count > 0 && AllowsAutoEngage;
}

// A catalog entry is the game-aware layer above raw detection.
public class GameCatalogEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public List<string> MatchNames { get; set; } = new();
    public List<string> ProcessNames { get; set; } = new();
    public List<string> Packages { get; set; } = new();
    public List<string> KnownServerCidrs { get; set; } = new();
    public string Launcher { get; set; } = "";

    public string AcClass { get; set; } = "unknown";
    public string AcName { get; set; } = "";
    public string GpnPolicy { get; set; } = "manual-only";
    public string RegionHint { get; set; } = "";
    public bool MenuEngageSafe { get; set; }

    public bool OnlineMultiplayer { get; set; } = true;
    public List<string> TcpPorts { get; set; } = new();
    public List<string> UdpPorts { get; set; } = new();
    public string Genre { get; set; } = "";
    public int SteamAppId { get; set; }
    public bool Mobile { get; set; }
    public GameEngine Engine { get; set; }
    public int Tier { get; set; } = 3;

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Derived on every read and kept out of the JSON, so a saved catalog can't carry a stale value
    /// that disagrees with its inputs.
    /// </summary>
    [JsonIgnore]
    public bool ConnectFirstEligible =>
        MenuEngageSafe && KnownServerCidrs.Count > 0 && AllowsAutoEngage;

    /// <summary>
    /// The policy must be exactly "auto" and the anti-cheat class exactly "none" or "server". The
    /// comparisons are case-sensitive, so "Auto" or "unknown" falls through to manual. The default
    /// "manual-only" policy never auto-engages.
    /// </summary>
    public bool AllowsAutoEngage =>
        Enabled
        && GpnPolicy == "auto"
        && (AcClass == "none" || AcClass == "server");

    public bool IsKernel => AcClass == "kernel";
    public bool IsAuto => AllowsAutoEngage;

    /// <summary>
    /// Any tier other than 1 or 2 shows "Detected", including the default 3 and out-of-range values
    /// such as 0.
    /// </summary>
    public string DepthLabel => Tier switch
    {
        1 => "Hand-tuned",
        2 => "Classified",
        _ => "Detected",
    };

    public string SafetyLabel
    {
        get
        {
            // The order of checks matters. Off or "never" wins first, then kernel anti-cheat, so a
            // kernel game is always labelled manual even when its policy says "auto".
            if (!Enabled || GpnPolicy == "never") return "Smart Route off";
            // The parenthesised name is added only when AcName is non-empty. With "EAC", for
            // example, this gives "Kernel anti-cheat (EAC) - manual only".
            if (AcClass == "kernel") return "Kernel anti-cheat" + (AcName is "" ? "" : $" ({AcName})") + " - manual only";
            if (!AllowsAutoEngage) return "Manual only";
            if (AcClass == "server") return "Server-side anti-cheat - auto";
            // Reached only when auto-engage is allowed and the class is not "server", so the class
            // here is "none".
            return "No anti-cheat on record - auto";
        }
    }
}

// Everything a single GPN engage/test request carries in, grouped into one
// optional parameter.
public class GpnRunOptions
{
    public bool ManualConsent { get; set; }
    public string? PinRelayId { get; set; }
    public bool ForceEngageLosing { get; set; }
    // A headless/background auto-engage.
    public bool AutoRun { get; set; }

    /// <summary>
    /// Operator explicitly chose this game (Always-on or Connect First).
    /// </summary>
    public bool AppBooked { get; set; }
    // Server CIDRs the app explicitly booked for THIS match; used instead of
    // the machine-wide list when present.
    public List<string>? AllowedCidrsOverride { get; set; }
    // Connect First mode.
    public bool ConnectFirstMode { get; set; }
    /// <summary>
    /// Treat the booked server as the routing anchor.
    /// </summary>
    public bool ServerIsAnchor { get; set; }
    /// <summary>
    /// Relay to re-home toward when <see cref="ReHome"/> is set.
    /// </summary>
    public string? PreferRelayId { get; set; }
    public bool ReHome { get; set; }
    /// <summary>
    /// Relay to fall back to if <see cref="PreferRelayId"/> cannot be used.
    /// </summary>
    public string? FallbackRelayId { get; set; }
}

// Everything the dashboard's health panel renders for a session.
public class GpnHealth
{
    public bool Engaged { get; set; }
    public DateTime EngagedAtUtc { get; set; }
    public string RelayCity { get; set; } = "";
    public string ServerIp { get; set; } = "";
    /// <summary>
    /// The -1 sentinels mark values not yet seen or measured, and the UI has to test for them
    /// before showing a number.
    /// </summary>
    public double HandshakeAgeSec { get; set; } = -1;    // -1 = handshake never seen
    public double DirectBaselineMs { get; set; } = -1;   // the "was" capture
    public double RelayedNowMs { get; set; } = -1;       // the "now" measure
    public bool CfLive { get; set; }
    public bool CfUnprovenRevert { get; set; }
    /// <summary>
    /// Latency gain (ms) for the live session; NaN when none applies.
    /// </summary>
    public double CfGainMs { get; set; } = double.NaN;
    public long RxBytes { get; set; }
    public long TxBytes { get; set; }
    public double RxKbps { get; set; }
    public double TxKbps { get; set; }
    public string Status { get; set; } = "";
}

// One full evaluation the UI can render at once: the detected game server,
// the direct path's measurement, the relayed measurement, the per-relay
// race and the verdict.
public class GpnSession
{
    public DetectedServer? Server { get; set; }
    public TelneVia.Services.LatencyStats? Direct { get; set; }
    public TelneVia.Services.LatencyStats? Relayed { get; set; }
    // Every relay considered this session, measured or not.
    public List<RelayResult> Relays { get; set; } = new();
    public RelayInfo? Relay { get; set; }
    public bool Engaged { get; set; }
    public bool Measured { get; set; }
    public string WinReason { get; set; } = "";
    public string Verdict { get; set; } = "";
    // The plain one-liner shown to the player.
    public string Hint { get; set; } = "";
    public bool GuardBusy { get; set; }
    // Busy guard with a pending commit handoff.
    public bool QueuedForBoundary { get; set; }
    // The direct path is already shorter than the trip to the nearest relay.
    public bool DirectShortest { get; set; }
    // The operator explicitly pinned a relay and it was too far.
    public bool PinTooFar { get; set; }
    // A relay was measured but did not beat direct by enough to switch.
    public bool DirectHeld { get; set; }
    // Relay won the race, but the game server is not in scope yet.
    public bool AwaitingMatch { get; set; }
    // Another VPN/tunnel app the operator is connected through, if any.
    public string OtherVpn { get; set; } = "";
    // Index in Relays of the row for the relay this session engaged; -1 when none.
    public int CandidateId => Relay is { } engaged ? Relays.FindIndex(r => r.Id == engaged.Id) : -1;
    // The session that brought the route up owns it: its relay carries the game from here on.
    public bool RouteContinuityOwner => Engaged && Relay != null;
    public ContinuityState Continuity { get; set; }
}

// Whether a route is carried over from an earlier session; this version has no carried-over routes.
public enum ContinuityState { None }

// One relay's result in a race.
public class RelayResult
{
    public string Id { get; set; } = "";
    public string City { get; set; } = "";
    public string Region { get; set; } = "";
    public bool Reachable { get; set; }
    public bool Tested { get; set; }
    public bool TunnelUp { get; set; }
    public bool IsBest { get; set; }
    public bool IsPinned { get; set; }
    public double Ms { get; set; } = -1;
    public double EndpointMs { get; set; } = -1;
    public double LossPercent { get; set; } = -1;
    public double JitterMs { get; set; } = -1;
    // Why this relay was not measured; empty when it was.
    public string NotMeasuredWhy { get; set; } = "";
}

// A saved record of one engage: what was measured, why it engaged (or held
// direct), and how it ended.
public class GpnReceipt
{
    // Direct loss at or below this is treated as clean.
    public const double LossCleanPct = 1.0;
    // How much lower relayed loss must be to blame the network path.
    public const double LossRelayMarginPct = 1.5;

    public DateTime WhenUtc { get; set; }
    public string Game { get; set; } = "";
    public string ServerIp { get; set; } = "";
    public string Method { get; set; } = "ICMP";
    public string RelayCity { get; set; } = "";
    public double DirectMs { get; set; }
    public double RelayedMs { get; set; }
    public double DirectLoss { get; set; }
    public double RelayedLoss { get; set; }
    public double DirectJitter { get; set; }
    public double RelayedJitter { get; set; }
    public double DirectP95 { get; set; }
    public double RelayedP95 { get; set; }
    public string WinReason { get; set; } = "median";
    public int ReChecks { get; set; }
    public double LastCheckDirectMs { get; set; } = -1;
    public double LastCheckRelayedMs { get; set; } = -1;
    public bool ConnectFirst { get; set; }
    public bool ConnectFirstConfirmed { get; set; }
    public int LosingChecks { get; set; }
    public int BehindChecks { get; set; }
    public int ScopeSeenRanges { get; set; }
    public int ScopePublishedRanges { get; set; }
    public int ScopeFollows { get; set; }

    [JsonIgnore]
    public string ScopeNote =>
        MatchScope.ReceiptNote(ScopeSeenRanges, ScopePublishedRanges, ScopeFollows) ?? "";

    public DateTime? EndedUtc { get; set; }
    public string EndReason { get; set; } = "";
    public string RedundancyMode { get; set; } = "single";
    public long Recovered { get; set; }
    public double OverheadPct { get; set; }
    public long ExtraBytesUp { get; set; }

    [JsonIgnore]
    public bool UsedRedundancy => RedundancyMode != "single";

    [JsonIgnore]
    public string RedundancyHeadline
    {
        get
        {
            if (!UsedRedundancy) return "single · line clean, 0 MB";
            // Bytes become decimal megabytes (1e6) with no decimals, so 2,400,000 bytes shows as
            // "+2 MB up".
            if (Recovered <= 0) return $"armed · saved 0 · +{ExtraBytesUp / 1e6:F0} MB up";
            return $"recovered {Recovered} pkts · +{ExtraBytesUp / 1e6:F0} MB up (+{OverheadPct:F0}%)";
        }
    }

    // "none" = direct was clean, "midpath" = the relay cut the loss,
    // "endpoint" = the loss stayed, "" = not enough data to say.
    public static string ClassifyLoss(double directLoss, double relayedLoss, bool relayMeasured)
    {
        // A negative direct loss means it was unmeasured, and no class is given.
        if (directLoss < 0) return "";
        // Direct loss at or under 1% is clean, whatever the relay showed.
        if (directLoss <= LossCleanPct) return "none";
        // Past the clean check, an unmeasured relay leaves the loss class unknown rather than
        // blaming the endpoint.
        if (!relayMeasured || relayedLoss < 0) return "";
        // Relayed loss must come in at least the margin below direct to count as midpath. Direct
        // 5% against relayed 3.5% gives "midpath", while 3.6% gives "endpoint".
        return relayedLoss <= directLoss - LossRelayMarginPct ? "midpath" : "endpoint";
    }

    [JsonIgnore]
    public string LossClass
    {
        get
        {
            // An unconfirmed Connect First receipt never had a fair comparison, so it shows no
            // loss class.
            if (ConnectFirst && !ConnectFirstConfirmed) return "";
            // The relay counts as measured only if it has a positive latency and a recorded city.
            var cls = ClassifyLoss(DirectLoss, RelayedLoss, RelayedMs > 0 && !string.IsNullOrEmpty(RelayCity));
            // A receipt that stayed direct can't claim that routing cut the loss, so "midpath" is
            // suppressed there.
            if (cls == "midpath" && IsOutcome) return "";
            return cls;
        }
    }

    [JsonIgnore]
    public string LossClassNote => LossClass switch
    {
        "midpath" => $"loss was on the network path — routing cut it {DirectLoss:F0}% → {RelayedLoss:F0}%",
        "endpoint" => "loss was on your own connection or at the game server — routing can't clear it",
        _ => "",
    };

    [JsonIgnore]
    public double DeltaMs => DirectMs - RelayedMs;

    /// <summary>
    /// Rounded to a whole percent, and 0 when DirectMs is 0 or less, which avoids dividing by zero.
    /// Direct 80 ms and relayed 60 ms give a delta of 20 ms and 25%.
    /// </summary>
    [JsonIgnore]
    public int DeltaPct => DirectMs > 0 ? (int)Math.Round(DeltaMs / DirectMs * 100) : 0;

    public static bool IsProvenWinReason(string why) =>
        why is "median" or "loss" or "jitter" or "tail";

    /// <summary>
    /// Only measured reasons count as a win. "forced", "match-guard" and "connect-first" are never
    /// wins.
    /// </summary>
    [JsonIgnore]
    public bool IsWin => IsProvenWinReason(WinReason) && !IsOutcome;

    // A receipt that records a decision to stay direct rather than a relay win.
    [JsonIgnore]
    public bool IsOutcome => WinReason is "direct-held" or "direct-shortest" or "blocked";

    [JsonIgnore]
    public bool Active => EndedUtc == null;

    /// <summary>
    /// An active receipt is timed up to now. Clamping at 0 keeps the value from going negative if
    /// WhenUtc is later than the end time.
    /// </summary>
    [JsonIgnore]
    public double HeldMinutes => Math.Max(0, ((EndedUtc ?? DateTime.UtcNow) - WhenUtc).TotalMinutes);

    /// <summary>
    /// The wording depends on WinReason. An unknown reason falls to the default arm, which shows
    /// the saving only when relayed was faster.
    /// </summary>
    [JsonIgnore]
    public string Headline => WinReason switch
    {
        "median" => DeltaMs > 0 ? $"saved {DeltaMs:F0} ms  (−{DeltaPct}%)" : "faster median",
        "loss" => $"cut loss {DirectLoss:F0}% → {RelayedLoss:F0}%",
        "jitter" => $"steadier · jitter {DirectJitter:F0} → {RelayedJitter:F0} ms",
        "tail" => RelayedP95 <= DirectP95
            ? $"tighter spikes · p95 {DirectP95:F0} → {RelayedP95:F0} ms"
            : $"tighter spikes · p95 {RelayedP95:F0} ms vs {DirectP95:F0} ms",
        "forced" => "your pinned relay",
        "match-guard" => "kept mid-match (no disconnect) — re-optimizing at the break",
        "connect-first" => DirectMs > 0 && RelayedMs > 0
            ? (EndedUtc == null
                ? $"connected first · {RelayedMs:F0} ms vs {DirectMs:F0} ms direct — not proven yet"
                : $"connected first · {RelayedMs:F0} ms vs {DirectMs:F0} ms direct — never confirmed against the live match server")
            : (EndedUtc == null
                ? "connected first — measuring against the live match server"
                : "connected first — no comparison was ever measurable"),
        "direct-shortest" => $"direct held — your whole path ({DirectMs:F0} ms) is shorter than the trip to our nearest relay ({RelayedMs:F0} ms)",
        "direct-held" => RelayedMs > 0 && RelayedMs < DirectMs
            ? $"direct held — best relay {RelayedMs:F0} ms wasn't a big enough win over {DirectMs:F0} ms to switch"
            : RelayedMs > 0
                ? $"direct held — best relay {RelayedMs:F0} ms did not beat {DirectMs:F0} ms"
                : "direct held — no relay beat your path",
        "blocked" => "blocked locally — kill switch stopped the test, stayed direct",
        _ => DeltaMs > 0 ? $"saved {DeltaMs:F0} ms" : "engaged",
    };
}
