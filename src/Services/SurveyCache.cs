using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelneVia.Services;

/// <summary>Per-server cache + in-flight dedup: one probe per server, shared across callers; settled surveys are served for up to
/// [RouteSurvey.MaxAge] without re-probing. An entry is replaced only when the new result improves on it; the cache is capped
/// and evicts the oldest measurements; keyed by server ip; a failing survey yields null instead of propagating.</summary>
internal sealed class SurveyCache
{
    internal void Put(SurveyResult r)
    {
        // Results with nothing measured or no server ip are never cached.
        if (r is null || r.Measured == 0 || string.IsNullOrEmpty(r.ServerIp)) return;
        lock (_lock)
        {
            _byServer.TryGetValue(r.ServerIp, out var current);
            if (RouteSurvey.Improves(current, r))
                _byServer[r.ServerIp] = r;
            // Eviction runs after the insert, so the new result can be evicted if it is the
            // oldest. With 65 entries, the single oldest is removed.
            if (_byServer.Count > 64)
            {
                foreach (var key in _byServer.OrderBy(kv => kv.Value.MeasuredUtc).Take(_byServer.Count - 64).Select(kv => kv.Key).ToList())
                    _byServer.Remove(key);
            }
        }
    }

    internal SurveyResult? Fresh(string ip, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(ip)) return null;
        lock (_lock)
        {
            if (!_byServer.TryGetValue(ip, out var r)) return null;
            var age = nowUtc - r.MeasuredUtc;
            // A stamp slightly in the future is still accepted, up to ClockSkewAllowance, so small
            // clock differences do not reject fresh results.
            return age >= -RouteSurvey.ClockSkewAllowance && age <= RouteSurvey.MaxAge ? r : null;
        }
    }

    internal Task<SurveyResult?>? Running(string ip)
    {
        if (string.IsNullOrEmpty(ip)) return null;
        // Returns only a probe still running for this ip; callers who get null must check Fresh or
        // call Start themselves.
        lock (_lock)
            return _inFlight.TryGetValue(ip, out var task) ? task : null;
    }

    internal Task<SurveyResult?> Start(string ip, Func<Task<SurveyResult?>> survey)
    {
        lock (_lock)
        {
            if (_inFlight.TryGetValue(ip, out var running)) return running;
            var task = Run(ip, survey);
            // A survey that finished synchronously has already run Run's finally, which re-enters
            // this same lock on this thread. Storing it now would leave an entry that is never
            // removed.
            if (!task.IsCompleted) _inFlight[ip] = task;
            return task;
        }
    }

    private async Task<SurveyResult?> Run(string ip, Func<Task<SurveyResult?>> survey)
    {
        try
        {
            // The result is not cached here; callers must Put it.
            return await survey().ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including cancellation, becomes null for every shared caller.
            return null;
        }
        finally
        {
            // Removal in finally lets the next Start probe again after success or failure.
            lock (_lock)
                _inFlight.Remove(ip);
        }
    }

    private readonly Dictionary<string, SurveyResult> _byServer = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task<SurveyResult?>> _inFlight = new(StringComparer.Ordinal);
    private readonly object _lock = new();
}
