/*
 * Plain data holders for Windows Defender reporting. DefenderStatus collects one read of
 * Defender's switches, versions, signature and scan ages, and any third-party antivirus products,
 * together with a verdict and its text. ThirdPartyAv describes one such product.
 * DefenderHardeningOption describes one preference, the value it takes when hardened and whether
 * it is applied. None of them holds logic beyond StatusDisplay.
 */
namespace TelneVia.Models;

/// <summary>A non-Defender antivirus product reported on this machine.</summary>
public class ThirdPartyAv
{
    /// <summary>The product name as the publisher supplies it.</summary>
    public string Name { get; set; } = "";

    public bool IsEnabled { get; set; }

    public bool IsUpToDate { get; set; }

    /// <summary>The raw <c>productState</c> value, kept for diagnostics.</summary>
    public uint RawProductState { get; set; }
}

/// <summary>A Defender preference that can be hardened.</summary>
public class DefenderHardeningOption
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string MpPreferenceName { get; set; } = "";
    public string HardenedValue { get; set; } = "";
    public string? DefaultValue { get; set; }
    public bool Caution { get; set; }
    public bool Applied { get; set; }
    public bool BeforeStateCaptured { get; set; }

    /// <summary>
    /// Shows "Default" whenever Applied is false, whatever DefaultValue holds.
    /// </summary>
    public string StatusDisplay => Applied ? "On" : "Default";
}

/// <summary>A snapshot of Windows Defender's state.</summary>
public class DefenderStatus
{
    public bool ReadSucceeded { get; set; }
    public bool RealTimeProtectionEnabled { get; set; }
    public bool AntivirusEnabled { get; set; }
    public bool AntispywareEnabled { get; set; }
    public bool BehaviorMonitorEnabled { get; set; }
    public bool NisEnabled { get; set; }
    public bool IsTamperProtected { get; set; }
    public string AmRunningMode { get; set; } = "";
    public string SignatureVersion { get; set; } = "";
    /// <summary>
    /// Starts at -1, not 0, so an age that was never filled in differs from one of zero days.
    /// QuickScanAgeDays and FullScanAgeDays follow the same rule.
    /// </summary>
    public int SignatureAgeDays { get; set; } = -1;
    public string SignatureLastUpdated { get; set; } = "";
    public string EngineVersion { get; set; } = "";
    public string ProductVersion { get; set; } = "";
    public int QuickScanAgeDays { get; set; } = -1;
    public int FullScanAgeDays { get; set; } = -1;
    /// <summary>
    /// A single name and the full product list are kept side by side, and nothing here keeps them
    /// in step.
    /// </summary>
    public string? ThirdPartyAvName { get; set; }
    public List<ThirdPartyAv> ThirdPartyProducts { get; set; } = new();
    /// <summary>
    /// Kept apart from the product list, so a failed query can be told from a query that found no
    /// products.
    /// </summary>
    public bool ThirdPartyQueryFailed { get; set; }
    public DefenderVerdict Verdict { get; set; }
    /// <summary>
    /// Reads "Checking…" until a verdict is filled in.
    /// </summary>
    public string VerdictHeadline { get; set; } = "Checking…";
    public string VerdictDetail { get; set; } = "";
}
