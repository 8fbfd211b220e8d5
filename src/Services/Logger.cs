using System.Collections.Generic;

namespace TelneVia.Services;

/// <summary>
/// What a player sends us when something goes wrong, one object, written out
/// in one call so it can be copied over unchanged.
/// </summary>
public class ExportData
{
    /// <summary>
    /// Null when no game profile is active.
    /// </summary>
    public string? ActiveGameProfile { get; set; }

    /// <summary>
    /// Starts empty rather than null, so the export always contains a list.
    /// </summary>
    public List<int>       AppliedModules  { get; set; } = [];

    public string          AppVersion      { get; set; } = "";
    public string          ExportedAt      { get; set; } = "";
    public string          HardwareTier    { get; set; } = "";
    /// <summary>
    /// Starts empty, so the export always carries a snapshot object even when no values were
    /// captured.
    /// </summary>
    public Dictionary<string, int> RegistrySnapshot { get; set; } = [];
    public SystemInfoExport SystemInfo     { get; set; } = new();
}

public class SystemInfoExport
{
    public int    CpuCores   { get; set; }
    public string CpuName    { get; set; } = "";
    public string GpuName    { get; set; } = "";
    public string GpuVendor  { get; set; } = "";
    public int    TotalRamMB { get; set; }
    public string Tier       { get; set; } = "";
}
