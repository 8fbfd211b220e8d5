/*
 * Plain data models cover backup manifests, security findings and baselines, sensor readings,
 * startup items and machine hardware facts. Most are property bags with defaults, and any logic
 * sits in computed properties. In StartupItem, the Enabled setter raises PropertyChanged for
 * itself and the two status properties built from it. SystemInfo's own setters raise nothing.
 * SystemInfo derives emulator resolution, frame cap, RAM and CPU budgets from its tier and
 * hardware totals.
 */
using System.Collections.Generic;
using System.ComponentModel;
using TelneVia.Services;

namespace TelneVia.Models;

/// <summary>
/// Records one named value under a path, with Existed and nullable string and integer slots that
/// stay null unless set.
/// </summary>
public class BackupEntry
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Existed { get; set; }
    public string? Kind { get; set; }
    public string? StringValue { get; set; }
    public int? IntValue { get; set; }
}

public class CommandBackupEntry
{
    /// <summary>
    /// Pairs the command that was run with the one meant to undo it. Both default to "", not null.
    /// </summary>
    public string ForwardCommand { get; set; } = "";
    public string ReverseCommand { get; set; } = "";
    /// <summary>The state could not be read first, so the reverse is guessed.</summary>
    public bool PriorUnknown { get; set; }
}

public class FileBackupEntry
{
    public string OriginalPath { get; set; } = "";
    public string BackupPath { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

public class ModuleBackup
{
    /// <summary>The manifest's own version.</summary>
    public int SchemaVersion { get; set; } = 2;
    /// <summary>
    /// The three lists start empty rather than null, so a fresh manifest can be appended to at
    /// once.
    /// </summary>
    public int ModuleNumber { get; set; }
    public string ModuleName { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public List<BackupEntry> Entries { get; set; } = new();
    public List<CommandBackupEntry> Commands { get; set; } = new();
    /// <summary>Explicitly declared files only.</summary>
    public List<FileBackupEntry> FileBackups { get; set; } = new();
    /// <summary>
    /// IsTransient defaults to false.
    /// </summary>
    public bool IsTransient { get; set; }
}

/// <summary>One finding of the security scan.</summary>
public sealed class SecurityFinding
{
    public string Id { get; set; } = "";
    public FindingKind Kind { get; set; }
    public string Title { get; set; } = "";
    public string Evidence { get; set; } = "";
    public FindingSeverity Severity { get; set; }
    public string? Location { get; set; }
    public bool IsAllowListed { get; set; }
    public bool IsReversible { get; set; }
    /// <summary>
    /// Stays at its default until it is assigned.
    /// </summary>
    public DateTime FirstSeenUtc { get; set; }
}

/// <summary>Serialized snapshot for lock / JSON persistence.</summary>
public sealed class BaselineSnapshot
{
    public string MachineId { get; set; } = "";
    public DateTime CapturedUtc { get; set; }
    public List<string> Ids { get; set; } = new();
    /// <summary>
    /// Meta may be null, while Ids always starts as an empty list.
    /// </summary>
    public Dictionary<string, string>? Meta { get; set; }
}

public class SensorReading
{
    public string GpuName { get; set; } = "";
    /// <summary>What the clock sensors expose on this machine.</summary>
    public ClockLimitReading ClockLimits { get; set; } = ClockLimitReading.Idle;
    /// <summary>
    /// Usage and clock figures are plain numbers that default to 0, unlike the nullable
    /// temperature, power and fan fields.
    /// </summary>
    public double CpuUsage { get; set; }
    public int CpuClockMhz { get; set; }
    /// <summary>Live clock as % of max clock. Not a quality score.</summary>
    public double? CpuPerformancePercent { get; set; }
    /// <summary>Lead temperature in °C, or null when not reported — never 0.</summary>
    public double? CpuTempC { get; set; }
    public CpuTempStatus CpuTempStatus { get; set; }
    public int CpuCores { get; set; }
    public bool GpuNvml { get; set; }
    public double GpuUsage { get; set; }
    /// <summary>
    /// Null here means the GPU temperature was not reported, as with CpuTempC.
    /// </summary>
    public double? GpuTempC { get; set; }
    public int GpuCoreClockMhz { get; set; }
    public int GpuMemClockMhz { get; set; }
    public double GpuVramUsedGb { get; set; }
    public double GpuVramTotalGb { get; set; }
    public double? GpuPowerW { get; set; }
    /// <summary>
    /// Fan speed as an optional integer percent, null when unavailable.
    /// </summary>
    public int? GpuFanPercent { get; set; }
    public double RamUsedGb { get; set; }
    public double RamTotalGb { get; set; }
    public double RamPercent { get; set; }
    public double DiskActivity { get; set; }
    public double NetDownKbps { get; set; }
    public double NetUpKbps { get; set; }
}

public sealed class StartupMechanism
{
    /// <summary>
    /// Public fields, not properties, so nothing here raises change notifications.
    /// </summary>
    public StartupLocation Location;
    public bool Enabled;
    public int OriginalServiceStart;
    public string ValueName = "";
    /// <summary>
    /// Builds a throwaway StartupItem only to reuse its location switch, so both types label
    /// locations with the same words.
    /// </summary>
    public string LocationDisplay => new StartupItem { Location = Location }.LocationDisplay;
}

public class StartupItem : INotifyPropertyChanged
{
    public string Name { get; set; } = "";
    public StartupLocation Location { get; set; }
    public string Command { get; set; } = "";
    public string ExePath { get; set; } = "";
    public string Publisher { get; set; } = "";

    private bool _enabled = true;
    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Unlike the other setters in these models, this one raises notifications even when
            // the value is unchanged.
            _enabled = value;
            OnPropertyChanged(nameof(Enabled));
            // StatusDisplay and StatusColor both derive from Enabled, so they are notified with
            // it.
            OnPropertyChanged(nameof(StatusDisplay));
            OnPropertyChanged(nameof(StatusColor));
        }
    }

    public string ValueName { get; set; } = "";
    public int OriginalServiceStart { get; set; }
    public bool RequiresAdmin { get; set; }
    public StartupRisk Risk { get; set; }
    public string? CautionNote { get; set; }
    public bool TargetMissing { get; set; }
    public string? ProtectedReason { get; set; }
    /// <summary>Other mechanisms behind this same program.</summary>
    public List<StartupMechanism> Mechanisms { get; } = new();
    /// <summary>Informational merge label (e.g. "Dropbox + Dropbox Update").</summary>
    public string? MergedSources { get; set; } = "";
    /// <summary>
    /// MergedSources starts as "", so this is false until a label is set.
    /// </summary>
    public bool HasMergedSources => !string.IsNullOrWhiteSpace(MergedSources);
    /// <summary>True when the item is protected by its risk or carries a protection reason.</summary>
    public bool IsProtected => Risk == StartupRisk.Protected || !string.IsNullOrEmpty(ProtectedReason);
    /// <summary>
    /// A Caution item with no ProtectedReason and a present target is toggleable and also needs the
    /// confirm click.
    /// </summary>
    public bool CanToggle => !IsProtected && !TargetMissing;

    /// <summary>True when turning this off needs a second click.</summary>
    public bool NeedsConfirm => Risk == StartupRisk.Caution;

    /// <summary>What turning it off actually does. The panel states this instead of calling the switch "Disable".</summary>
    public string OffEffect => Location switch
    {
        StartupLocation.ScheduledTask =>
            "The scheduled task stays registered but will not run. "
            + "Auto-updaters that use a task will stop checking for updates.",
        StartupLocation.Service =>
            "Stops starting automatically. It can still start on demand when something asks for it (set to Manual, never Disabled).",
        _ => "The program no longer launches when you sign in. Nothing is deleted — you can turn it back on here."
    };

    /// <summary>
    /// Any location not listed falls back to the generic "Startup".
    /// </summary>
    public string LocationDisplay => Location switch
    {
        StartupLocation.HkcuRun => "Registry (current user)",
        StartupLocation.HklmRun => "Registry (all users)",
        StartupLocation.HklmRun32 => "Registry (all users, 32-bit)",
        StartupLocation.UserFolder => "Startup folder (you)",
        StartupLocation.CommonFolder => "Startup folder (all users)",
        StartupLocation.PackagedTask => "Store / packaged app",
        StartupLocation.ScheduledTask => "Scheduled task",
        StartupLocation.Service => "Windows service (automatic)",
        _ => "Startup"
    };

    public bool HasExePath => !string.IsNullOrWhiteSpace(ExePath);
    /// <summary>
    /// A blank or whitespace publisher is shown as "Unknown publisher".
    /// </summary>
    public string PublisherDisplay => !string.IsNullOrWhiteSpace(Publisher) ? Publisher : "Unknown publisher";

    public string StatusDisplay => Enabled ? "Enabled" : "Disabled";
    public string StatusColor => Enabled ? "Accent" : "Dim";
    
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public class SystemInfo : INotifyPropertyChanged
{
    public string CpuName { get; set; } = "Detecting...";
    public int CpuCores { get; set; }
    public int CpuLogical { get; set; }
    /// <summary>
    /// VRAM and RAM default to 0, meaning not yet known. The displays and budgets below treat 0
    /// specially.
    /// </summary>
    public int GpuVramMB { get; set; } = 0;
    public string GpuName { get; set; } = "Detecting...";
    public string GpuVendor { get; set; } = "UNKNOWN";
    public int TotalRamMB { get; set; } = 0;
    public int MonitorRefreshRate { get; set; } = 60;
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public string WindowsVersion { get; set; } = "";
    public string WindowsBuild { get; set; } = "";
    /// <summary>
    /// Tier starts at MID until it is assigned.
    /// </summary>
    public HardwareTier Tier { get; set; } = HardwareTier.MID;
    public string MachineId { get; set; } = "";
    public string? LegacyMachineId { get; set; }
    public bool IsLaptop { get; set; } = false;

    public string TierLabel => Tier switch
    {
        HardwareTier.LOW => "LOW-END — conservative settings",
        HardwareTier.MID => "MID-RANGE — balanced settings",
        HardwareTier.HIGH => "HIGH-END — high-quality settings",
        HardwareTier.ULTRA => "ULTRA — high-refresh settings",
        _ => "UNKNOWN"
    };

    /// <summary>
    /// HIGH and ULTRA share 2560x1440, and an unlisted tier gets MID's 1920x1080.
    /// </summary>
    public string EmulatorResolution => Tier switch
    {
        HardwareTier.LOW => "1280x720",
        HardwareTier.MID => "1920x1080",
        HardwareTier.HIGH => "2560x1440",
        HardwareTier.ULTRA => "2560x1440",
        _ => "1920x1080"
    };

    /// <summary>Frame-rate cap per tier, 60–165 FPS.</summary>
    public int MaxTierFps => Tier switch
    {
        HardwareTier.LOW => 60,
        HardwareTier.MID => 90,
        HardwareTier.HIGH => 120,
        HardwareTier.ULTRA => 165,
        _ => 60
    };

    public int EmulatorRamMB
    {
        get
        {
            // Unknown or zero RAM gets a fixed 4096 MB.
            if (TotalRamMB <= 0) return 4096;
            // Budget 1/3 of physical RAM, clamped to a safe emulator window.
            return Math.Clamp(TotalRamMB / 3, 2048, 8192);
        }
    }

    /// <summary>Budget ≈ half of physical cores for the emulator VM (2 to 8).</summary>
    public int EmulatorCpuCores
    {
        get
        {
            if (CpuCores <= 0) return 2;
            // 6 cores give 3, 3 cores give 1 and clamp to 2, and 24 cores give 12 and clamp to 8.
            return Math.Clamp(CpuCores / 2, 2, 8);
        }
    }

    /// <summary>
    /// The VRAM suffix is left off while it is 0, so an undetected GPU shows only its name.
    /// </summary>
    public string GpuDisplay => GpuVramMB > 0
        ? $"{GpuName} ({GpuVramMB}MB)"
        : GpuName;

    /// <summary>
    /// These show raw values as they are, so unset fields print as 0 MB, 0C / 0T or 0 x 0.
    /// </summary>
    public string RamDisplay => $"{TotalRamMB} MB";
    public string CpuDisplay => $"{CpuCores}C / {CpuLogical}T";
    public string DisplayRes => $"{ScreenWidth} x {ScreenHeight}";

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
