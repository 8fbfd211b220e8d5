namespace TelneVia.Models;

/// <summary>What a finding is about.</summary>
public enum FindingKind
{
    /// <summary>
    /// Other is last so new kinds can be inserted before it without moving the existing members.
    /// </summary>
    DefenderPosture,
    WmiConsumer,
    RunKey,
    ScheduledTask,
    IfeoHijack,
    HostsRedirect,
    TrustedRootCa,
    ProxyHijack,
    ServiceTamper,
    Other,
}
