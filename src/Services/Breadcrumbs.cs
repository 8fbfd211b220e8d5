using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace TelneVia.Services;

/// <summary>Bounded in-memory breadcrumb ring for the setup line.</summary>
public static class Breadcrumbs
{
    /// <summary>
    /// The oldest crumbs are dequeued past 100 entries, so memory stays bounded however often Drop
    /// is called.
    /// </summary>
    private const int Cap = 100;
    private static readonly object _lock = new();
    private static readonly Queue<(TimeSpan At, string Category, string Message)> _ring = new();
    /// <summary>
    /// A monotonic stopwatch keeps the relative offsets correct across wall-clock changes.
    /// </summary>
    private static readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>Record one breadcrumb — the caller sanitises the message: this stores it as given.</summary>
    public static void Drop(string category, string message)
    {
        try
        {
            lock (_lock)
            {
                // Null category or message is stored as "", so Snapshot never appends null.
                _ring.Enqueue((_clock.Elapsed, category ?? "", message ?? ""));
                while (_ring.Count > Cap) _ring.Dequeue();
            }
        }
        catch { }
    }

    /// <summary>One line per breadcrumb, seconds relative to now, oldest first, trailing newline per line. Never throws, "" when empty.</summary>
    public static string Snapshot()
    {
        try
        {
            (TimeSpan At, string Category, string Message)[] copy;
            TimeSpan now;
            // The copy and the current time are taken under the same lock, so every offset is zero
            // or negative; a crumb dropped 2.5 s ago prints as -2.5s.
            lock (_lock) { if (_ring.Count == 0) return ""; copy = _ring.ToArray(); now = _clock.Elapsed; }
            var sb = new StringBuilder();
            foreach (var (at, cat, msg) in copy)
                sb.Append("  ").Append((at - now).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture))
                  .Append("s  ").Append(cat).Append(": ").Append(msg).Append('\n');
            return sb.ToString();
        }
        catch { return ""; }
    }
}
