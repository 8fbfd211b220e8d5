using TelneVia.Models;

namespace TelneVia.Services.Tabs;

/// <summary>The region a relay counts for when the route plan spreads its tests over regions.</summary>
internal static class RelayRegion
{
    /// <summary>
    /// The relay's region tag, trimmed and lower-case, so "EU-West" and "eu-west" are one group. A
    /// relay with no region tag stands for its city, so untagged relays aren't all taken for one
    /// region.
    /// </summary>
    internal static string Group(RelayInfo relay)
    {
        var tag = string.IsNullOrWhiteSpace(relay.Region) ? relay.City : relay.Region;
        return (tag ?? "").Trim().ToLowerInvariant();
    }
}
