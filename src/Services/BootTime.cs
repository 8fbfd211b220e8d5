using System;

namespace TelneVia.Services;

/// <summary>The boot instant, recovered from a measured quantity — no WMI, no event log. ONE bootline, ONE rule.</summary>
internal static class BootTime
{
    internal static DateTime Utc(DateTime nowUtc, long msSinceBoot)
        => nowUtc - TimeSpan.FromMilliseconds(Math.Max(0L, msSinceBoot));
}
