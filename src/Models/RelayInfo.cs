namespace TelneVia.Models;

using System;
using System.Collections.Generic;

/// <summary>
/// Internet survey measurement for a relay.
///   Ms:      measured latency (ms). 0 = not measured.
///   LossPct: measured loss, percent (0-100). 0 = not measured.
/// </summary>
/// <param name="MeasuredUtc">Survey time.</param>
public readonly record struct SurveyLeg(double Ms, double LossPct, DateTime MeasuredUtc, int Probes = 8);

/// <summary>
/// Latency and loss come in three sources: Routes between relays, EdgeLegs keyed by origin city,
/// and SurveyLegs keyed by relay id.
/// </summary>
public class RelayInfo
{
    /// <summary>Relay id.</summary>
    public string Id { get; set; } = "";

    public string City { get; set; } = "";
    public string Region { get; set; } = "";

    /// <summary>This relay node's public endpoint.</summary>
    public string Endpoint { get; set; } = "";

    /// <summary>This relay node's current WireGuard public key.</summary>
    public string WgPublicKey { get; set; } = "";

    /// <summary>
    /// True by default, so a relay deserialized without this field counts as enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    public string Asn { get; set; } = "";

    /// <summary>Adjacency list</summary>
    public List<string> Forwarders { get; set; } = new();

    /// <summary>
    /// Tuple values have named elements only in C#; System.Text.Json does not write them under the
    /// names Latency and Loss.
    /// </summary>
    public Dictionary<string, (double Latency, double Loss)> Routes { get; set; } = new();

    // Edge-node origin city -> leg.
    public Dictionary<string, EdgeLeg> EdgeLegs { get; set; } = new();

    // Internet RTT survey, key = relay id.
    public Dictionary<string, SurveyLeg> SurveyLegs { get; set; } = new();

    /// <summary>
    /// Last time this node was seen present and valid; null until ever seen.
    /// </summary>
    public DateTime? LastSeenUtc { get; set; }

    /// <summary>The relay list carried a check-in ("last_seen") for this node.</summary>
    public bool HasHeartbeat => LastSeenUtc != null;

    /// <summary>
    /// The check-in is older than <c>GpnService.HeartbeatFresh</c> allows.
    /// </summary>
    public bool IsHeartbeatStale => HasHeartbeat && !TelneVia.Services.GpnService.HeartbeatFresh(this, heartbeatsServed: true);
}
