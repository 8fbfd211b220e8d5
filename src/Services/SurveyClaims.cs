/*
 * Decides whether a survey request may go out now and records when the next one may. TryClaim
 * checks eligibility, then a shared dark pause, a shared limited pause and a per-ip next-allowed
 * time, and reserves the ip on success; Settle, given a request's outcome, lengthens the shared
 * pauses. All state sits behind one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelneVia.Services;

/// <summary>Every survey request must first pass [TryClaim].
/// The back-off stamps are shared so relaunching can't bypass it; monotone-max (later time never shortens an active pause).
/// Per-ip interval is pruned once it passes so roster rotation can't keep growing it.</summary>
internal sealed class SurveyClaims
{
    private const int PruneAbove = 256;

    internal bool TryClaim(bool ultraEntitled, bool shareRouteIntel, string ip, int port, DateTime nowUtc)
    {
        if (!RouteSurvey.MaySurvey(ultraEntitled, shareRouteIntel, ip, port)) return false;
        lock (_lock)
        {
            if (nowUtc < _darkUntil || nowUtc < _limitedUntil) return false;
            // A claim inside the ip's interval is refused without touching any stamp.
            if (_next.TryGetValue(ip, out var next) && nowUtc < next) return false;
            // Pruning runs only above 256 entries and drops only expired stamps; the claimed ip,
            // if expired and dropped, is re-added just below.
            if (_next.Count > PruneAbove)
            {
                foreach (var key in _next.Where(kv => kv.Value <= nowUtc).Select(kv => kv.Key).ToList())
                    _next.Remove(key);
            }
            _next[ip] = nowUtc + RouteSurvey.RequestInterval;
            return true;
        }
    }

    internal void Settle(string ip, RouteSurvey.RequestOutcome outcome, DateTime nowUtc, TimeSpan? limitedFor = null)
    {
        lock (_lock)
        {
            // Outcomes other than Dark and Limited leave every stamp unchanged.
            switch (outcome)
            {
                case RouteSurvey.RequestOutcome.Dark:
                    _darkUntil = Max(_darkUntil, nowUtc + RouteSurvey.DarkBackoff);
                    break;
                case RouteSurvey.RequestOutcome.Limited:
                    // A requested duration is used only when longer than LimitedBackoff, capped at
                    // MaxLimitedBackoff; null or shorter falls back to LimitedBackoff.
                    var backoff = limitedFor.HasValue && limitedFor.Value > RouteSurvey.LimitedBackoff
                        ? (limitedFor.Value < RouteSurvey.MaxLimitedBackoff ? limitedFor.Value : RouteSurvey.MaxLimitedBackoff)
                        : RouteSurvey.LimitedBackoff;
                    _limitedUntil = Max(_limitedUntil, nowUtc + backoff);
                    // This ip's stamp is set to the same end as the shared pause.
                    if (!string.IsNullOrEmpty(ip)) _next[ip] = nowUtc + backoff;
                    break;
            }
        }
    }

    internal bool DarkKnown(DateTime nowUtc)
    {
        lock (_lock) { return nowUtc < _darkUntil; }
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    private readonly Dictionary<string, DateTime> _next = new(StringComparer.Ordinal);
    private DateTime _darkUntil = DateTime.MinValue;
    private DateTime _limitedUntil = DateTime.MinValue;
    private readonly object _lock = new();
}
