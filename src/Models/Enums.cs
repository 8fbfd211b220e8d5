/*
 * Defines the value sets that model records use for module risk and status, remediation kinds,
 * restore progress, license state, rule priority, route statistics, server detection source,
 * automatic policy and metadata reads, and each enum's first member is its zero default.
 */
namespace TelneVia.Models;

public enum ModuleRisk { Safe, Caution, Advanced }

public enum ModuleStatus { Idle, Running, Complete, Failed, Locked }

public enum RemediationKind {
    None,
    RegistryRestore,
    RegistryDelete,
    RegistryDeleteAllValues,
    FileRewrite,
    CertRemove,
    DetectOnly
}

public enum RestoreState
{
    Pending,
    Restoring,
    Restored,
    Failed,
}
public enum LicenseType { Lite, Pro, ProGrace, Expired, Offline }
public enum RulePriority { Idle, BelowNormal, Normal, AboveNormal, High }

public enum RouteStat { Mean, Median }

public enum ServerDetectSource { None, TcpControl, UdpFlow, ProfileFallback }

public enum GpnAutoPolicy { AllowAuto, ManualOnly, Blocked }

public enum MetadataState { Unopenable, Missing, Unreadable, Read }
