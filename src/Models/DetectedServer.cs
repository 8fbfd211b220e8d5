namespace TelneVia.Models;

using System;

/// <summary>
/// A server address BRUTAL detected, with where it came from.
/// </summary>
public record DetectedServer(string Ip, int Port, ServerDetectSource Source)
{
    /// <summary>"ip:port" when a port is known, otherwise just the address.</summary>
    public string Display => Port > 0 ? $"{Ip}:{Port}" : Ip;

    /// <summary>True when the address matches a catalog endpoint.</summary>
    public bool CatalogConfirmed { get; init; }

    /// <summary>
    /// Set only through init, like the other flags, so a detection is changed by building a copy
    /// with `with`.
    /// </summary>
    public bool MatchGrade { get; init; }

    /// <summary>
    /// UTC time this address was last freshly confirmed; null = never freshly confirmed.
    /// </summary>
    public DateTime? SeenUtc { get; init; }

    /// <summary>The observed port for a TCP control source; otherwise 443.</summary>
    public int TcpFallbackPort => Source == ServerDetectSource.TcpControl && Port > 0 ? Port : 443;
}
