/*
 * Reads Windows' processor performance-limit counters for the _Total instance and passes both
 * values to ClockLimitJudge.ComposeCpu. The public constructor builds the two PerformanceCounters
 * and owns them. The internal one takes ready-made delegates and owns nothing. A counter that
 * can't be built or read yields null instead of an exception.
 */
using System;
using System.Diagnostics;
using TelneVia.Models;

namespace TelneVia.Services;

// Windows' own % Performance Limit and Performance Limit Flags counters.
internal sealed class PdhClockLimitReader : ICpuLimitReader, IDisposable
{
    internal const string Category = "Processor Information";
    internal const string Instance = "_Total";
    internal const string LimitCounter = "% Performance Limit";
    internal const string FlagsCounter = "Performance Limit Flags";

    private readonly Func<double?> _limit;
    private readonly Func<double?> _flags;
    /// <summary>
    /// Counters released by Dispose. An entry is null when Build failed.
    /// </summary>
    private readonly IDisposable?[] _owned;

    public PdhClockLimitReader()
    {
        var limit = Build(LimitCounter);
        var flags = Build(FlagsCounter);
        _limit = () => Next(limit);
        _flags = () => Next(flags);
        _owned = new IDisposable?[] { limit, flags };
    }

    /// <summary>
    /// The delegates are used as given and never disposed, since _owned stays empty.
    /// </summary>
    internal PdhClockLimitReader(Func<double?> limit, Func<double?> flags)
    {
        _limit = limit;
        _flags = flags;
        _owned = Array.Empty<IDisposable?>();
    }

    private static PerformanceCounter? Build(string counter)
    {
        try { return new PerformanceCounter(Category, counter, Instance, readOnly: true); }
        catch { return null; }
    }

    private static double? Next(PerformanceCounter? c)
    {
        // A counter that failed to build reads as null on every call.
        if (c is null) return null;
        try { return c.NextValue(); } // may throw
        catch { return null; }
    }

    /// <summary>
    /// The limit is read before the flags on each call, and either may be null.
    /// </summary>
    public CpuClockLimits Read() => ClockLimitJudge.ComposeCpu(_limit(), _flags());

    public void Dispose()
    {
        foreach (var c in _owned)
        {
            // Each counter is disposed inside its own try, so one failure doesn't stop the other
            // from being released.
            try { c?.Dispose(); }
            catch { }
        }
    }
}
