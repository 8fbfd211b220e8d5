namespace TelneVia.Services;

/// <summary>Claim-first, crash-safe rate limit for edge-leg target reports: a target is claimed BEFORE the POST, so a crashed or restarted engine can only under-report, never spam — a re-test's report and every retry stay inside the target's window. Only IPs whose reports settled ACCEPTED re-report after one hour; dark addresses wait six hours, and failures receive the backstop window.</summary>
internal sealed class RouteTargetClaims
{
    /// <summary>
    /// Keyed by IP only, so two ports on the same IP share one report window.
    /// </summary>
    private readonly Dictionary<string, Claim> _claims = new(StringComparer.Ordinal);

    private readonly record struct Claim(DateTime ClaimedUtc, DateTime NextUtc);

    /// <summary>
    /// Expired claims are swept only above this count, so the map can hold up to 257 entries, plus
    /// any that are still live.
    /// </summary>
    private const int PruneAbove = 256;

    /// <summary>Atomically claims one report for an ip at now: true only when the target is eligible (Ultra-entitled, share setting on, plain IPv4, real port) AND its next report window has passed. A failed claim never moves the window.</summary>
    internal bool TryClaim(bool ultraEntitled, bool shareRouteIntel, string? ip, int port, DateTime nowUtc)
    {
        if (!RouteEdges.MayReport(ultraEntitled, shareRouteIntel, ip, port)) return false;
        lock (_claims)
        {
            // A live window blocks the claim and leaves the existing claim untouched.
            if (_claims.TryGetValue(ip!, out var existing) && nowUtc < existing.NextUtc) return false;
            if (_claims.Count > PruneAbove)
                foreach (var k in _claims.Where(kv => kv.Value.NextUtc <= nowUtc).Select(kv => kv.Key).ToList()) _claims.Remove(k);
            // The claim starts with the 24 h failure window, so a crash before Settle cannot cause
            // an earlier re-report.
            _claims[ip!] = new Claim(nowUtc, nowUtc + RouteEdges.NextReportAfter(RouteEdges.ReportOutcome.Failed));
            return true;
        }
    }

    /// <summary>Applies the settled report outcome to the claim's window: accepted reports wait one hour, dark endpoints wait six hours, and every other outcome waits twenty-four hours, counted from the claim.</summary>
    internal void Settle(string ip, RouteEdges.ReportOutcome outcome)
    {
        lock (_claims)
        {
            // Settle for an IP that was never claimed, or was pruned, is ignored.
            if (_claims.TryGetValue(ip, out var existing))
                _claims[ip] = existing with { NextUtc = existing.ClaimedUtc + RouteEdges.NextReportAfter(outcome) };
        }
    }
}
