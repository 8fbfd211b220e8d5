/*
 * Two enums tag a finding: the kind of system change it concerns, and how sure it is.
 */
namespace TelneVia.Models;

public enum FindingCategory
{
    WmiPersistence,
    Autorun,
    ScheduledTask,
    ImageHijack,
    HostsHijack,
    NetworkHijack,
    BrowserHijack,
    RootCertificate,
    ServiceTamper,
    ProcessMasquerade,
}

public enum FindingConfidence
{
    Heuristic,
    Likely,
    HighFidelity,
}
