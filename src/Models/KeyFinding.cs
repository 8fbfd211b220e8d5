/*
 * Plain data for a finding: what was found, where, its severity and confidence, allow-list and
 * fixed flags, and an optional RemediationAction. The action names a target path and name, a value
 * to restore with its registry value kind, and an Hklm flag.
 */
namespace TelneVia.Models;

public sealed class Finding
{
    public string Id { get; set; } = "";
    public FindingCategory Category { get; set; }
    public FindingSeverity Severity { get; set; }
    public string Title { get; set; } = "";
    public string EvidencePath { get; set; } = "";
    public string EvidenceName { get; set; } = "";
    public string EvidenceValue { get; set; } = "";
    public string Publisher { get; set; } = "";
    /// <summary>
    /// Defaults to "N/A" rather than empty when no signature is recorded.
    /// </summary>
    public string Signature { get; set; } = "N/A";
    public string Explanation { get; set; } = "";
    public FindingConfidence Confidence { get; set; }
    public bool IsReversible { get; set; }
    public bool IsAllowListed { get; set; }
    public RemediationAction? Remediation { get; set; }
    public bool Fixed { get; set; }
}

public sealed class RemediationAction
{
    public RemediationKind Kind { get; set; }
    public string Description { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public string TargetName { get; set; } = "";
    public string? RestoreValue { get; set; }
    public string? RegistryValueKind { get; set; }
    public bool Hklm { get; set; }
    /// <summary>
    /// Defaults to 90 unless a caller sets it.
    /// </summary>
    public int PseudoModuleNumber { get; set; } = 90;
}
