using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Holds Auto Smart Route's automatic re-tests back while a result keeps coming
/// back direct. It reports and decides; it does not read or write anything, so the
/// whole policy runs with no engine, no session store and no files.
///
/// The wait starts at <see cref="BaseMinutes"/> and doubles with each counted run
/// against the same game, server and network, up to <see cref="CapMinutes"/>.
/// A change of server or network ends the longer wait.
/// </summary>
internal static class RetestBackoff
{
    /// <summary>The base cadence between automatic runs.</summary>
    internal const int BaseMinutes = 10;

    /// <summary>No backoff reaches past this.</summary>
    internal const int CapMinutes = 40;

    /// <summary>What a backoff is keyed on: the game, the server's /24 and the network.</summary>
    internal readonly record struct Context(string Title, string Server24, string Network)
    {
        /// <summary>
        /// A context with any part empty never matches a stored one for a carried-over streak, and
        /// never holds a longer wait.
        /// </summary>
        internal bool IsKnown =>
            !string.IsNullOrEmpty(Title) && !string.IsNullOrEmpty(Server24) && !string.IsNullOrEmpty(Network);
    }

    /// <summary>How many counted runs in a row a context has had, and when the last one ran.</summary>
    internal readonly record struct State(Context Context, int Streak, DateTime LastRunUtc);

    /// <summary>The state after a run, and the wait before the next automatic one (null: leave it as it was).</summary>
    internal readonly record struct Step(State Next, int? CooldownMinutes);

    /// <summary>A finished automatic run, classified against what the relay concluded from it.</summary>
    internal enum Outcome
    {
        /// <summary>
        /// Nothing new to go on: no session, a run queued for a boundary, one not measured,
        /// one still waiting on a server match, or one drawn out by a busy engine guard.
        /// Leaves everything as it was.
        /// </summary>
        NoResult,

        /// <summary>
        /// A run that neither held direct nor was ruled out. The streak is kept, and the
        /// next run comes at the base cadence.
        /// </summary>
        Inconclusive,

        /// <summary>A routing decision was reached and stayed direct. Counted.</summary>
        NoGain,

        /// <summary>
        /// Nothing to gain this time: the direct route was already the shortest, or the
        /// pinned route was too far. Counted.
        /// </summary>
        FloorSkip,

        /// <summary>The user engaged with Smart Route. Clears the backoff.</summary>
        Engaged
    }

    /// <summary>Why a longer wait was ended early.</summary>
    internal enum VoidReason
    {
        None,
        NetworkChanged,
        ServerChanged
    }

    internal static Outcome Classify(GpnSession? s)
    {
        if (s == null) return Outcome.NoResult;
        if (s.Engaged) return Outcome.Engaged;
        // Engaged is tested first, so engagement clears the backoff even on a run that would
        // otherwise count as no result.
        if (s.QueuedForBoundary || !s.Measured || s.AwaitingMatch || s.GuardBusy) return Outcome.NoResult;
        // FloorSkip is tested before DirectHeld, so a run that is both is counted as a floor skip.
        // Either way it adds to the streak.
        if (s.DirectShortest || s.PinTooFar) return Outcome.FloorSkip;
        if (s.DirectHeld) return Outcome.NoGain;
        return Outcome.Inconclusive;
    }

    /// <summary>The wait after <paramref name="streak"/> counted runs in a row: 10, 20, then 40 minutes.</summary>
    internal static int CooldownMinutes(int streak)
    {
        // Streak 0 or 1 gives 10, 2 gives 20, and 3 or more gives 40. The loop stops at the cap,
        // so a huge streak cannot overflow.
        var minutes = BaseMinutes;
        for (var run = 1; run < streak && minutes < CapMinutes; run++)
            minutes *= 2;
        return Math.Min(minutes, CapMinutes);
    }

    internal static Step AfterAutoRun(State prior, Context ctx, Outcome outcome, DateTime nowUtc)
    {
        switch (outcome)
        {
            case Outcome.NoResult:
                return new Step(prior, null);
            case Outcome.Engaged:
                // Clears both the context and the streak, so the next counted run starts again at
                // 10 minutes.
                return new Step(default, null);
        }

        // A streak only carries over while the game, server and network are the same.
        var streak = ctx.IsKnown && prior.Context == ctx ? prior.Streak : 0;
        // Stamps the run time and context but keeps the streak unchanged, so a later counted run
        // continues the count.
        if (outcome == Outcome.Inconclusive)
            return new Step(new State(ctx, streak, nowUtc), BaseMinutes);

        // For a first counted run in a new context this gives 1, which is a 10 minute wait.
        var next = streak + 1;
        return new Step(new State(ctx, next, nowUtc), CooldownMinutes(next));
    }

    internal static DateTime BaseRetryAfterUtc(State s) => s.LastRunUtc.AddMinutes(BaseMinutes);

    /// <summary>Whether the scheduled re-test is later than the base cadence would have put it.</summary>
    internal static bool LongerWaitInForce(State s, DateTime retryAfterUtc)
        => s.Streak >= 2 && s.Context.IsKnown && retryAfterUtc > BaseRetryAfterUtc(s);

    internal static VoidReason BackoffVoided(State s, DateTime retryAfterUtc, string? currentNetwork, DetectedServer? observedMatchServer)
    {
        // Nothing to void unless the current wait is longer than the base cadence.
        if (!LongerWaitInForce(s, retryAfterUtc)) return VoidReason.None;

        // An unknown current network ("" or null) is never taken as a change.
        if (!string.IsNullOrEmpty(currentNetwork) && currentNetwork != s.Context.Network)
            return VoidReason.NetworkChanged;

        // Only a server seen after the last run, on a game port, says the game has moved.
        if (observedMatchServer != null && observedMatchServer.MatchGrade
            && observedMatchServer.SeenUtc is DateTime seenUtc && seenUtc > s.LastRunUtc
            && !ServerEvidence.IsServicePort(observedMatchServer.Port))
        {
            // A non-IPv4 address gives "" and is ignored, not counted as a move.
            var server = Server24(observedMatchServer.Ip);
            if (server.Length > 0 && server != s.Context.Server24)
                return VoidReason.ServerChanged;
        }

        return VoidReason.None;
    }

    /// <summary>The /24 an IPv4 address is in, or empty for anything else.</summary>
    internal static string Server24(string? ip)
    {
        if (string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip.Trim(), out var address)
            || address.AddressFamily != AddressFamily.InterNetwork)
            return "";
        var bytes = address.GetAddressBytes();
        return $"{bytes[0]}.{bytes[1]}.{bytes[2]}.0/24";
    }

    /// <summary>
    /// A key for the network the machine is on: adapter, gateways, subnets and DNS suffix.
    /// Empty when there is no adapter or no gateway.
    /// </summary>
    internal static string NetworkKey(string? adapterId, IEnumerable<string>? gateways, IEnumerable<string>? subnets, string? dnsSuffix)
    {
        if (string.IsNullOrWhiteSpace(adapterId)) return "";

        // Gateways are trimmed, de-duplicated and sorted ordinally, so the same gateways in any
        // order produce the same key.
        var gatewayList = (gateways ?? Enumerable.Empty<string>())
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Select(g => g.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(g => g, StringComparer.Ordinal)
            .ToList();
        if (gatewayList.Count == 0) return "";

        var subnetList = (subnets ?? Enumerable.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal);

        return $"{adapterId.Trim().ToLowerInvariant()}|{string.Join(",", gatewayList)}|{string.Join(",", subnetList)}|{(dnsSuffix ?? "").Trim().ToLowerInvariant()}";
    }

    /// <summary>The IPv4 network an address is in, as "a.b.c.d/len", or empty.</summary>
    internal static string SubnetOf(IPAddress? address, int prefixLength)
    {
        if (address == null || address.AddressFamily != AddressFamily.InterNetwork
            || prefixLength < 0 || prefixLength > 32)
            return "";

        var bytes = address.GetAddressBytes();
        // The bytes are in network order, so bytes[0] is the top octet. Casting to uint keeps
        // octets of 128 and above correct after the shift.
        var value = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        var mask = prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);
        var network = value & mask;
        return $"{network >> 24}.{(network >> 16) & 255u}.{(network >> 8) & 255u}.{network & 255u}/{prefixLength}";
    }

    internal static string BackoffLine(string game, int streak, int minutes, DateTime retestLocal)
        => $"Auto Smart Route: {game} stayed direct on {streak} runs in a row against this server, "
           + $"so the next automatic re-test waits {minutes} minutes (about {retestLocal:HH:mm}). "
           + "A test you start yourself still runs any time.";

    internal static string BackoffClearedLine(string game, VoidReason why)
        => why == VoidReason.ServerChanged
            ? "Auto Smart Route: " + game + " is on a different server now, so the longer wait between automatic re-tests is over."
            : "Auto Smart Route: your network changed, so " + game + "'s longer wait between automatic re-tests is over.";
}
