using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace TelneVia.Models;

public class DriverInfo : INotifyPropertyChanged
{
    public string DeviceName { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string CurrentVersion { get; set; } = "";
    public DateTime? CurrentDate { get; set; }
    public string? NewVersion { get; set; }
    public DateTime? NewDriverDate { get; set; }
    public string InfName { get; set; } = "";
    public string DeviceClass { get; set; } = "";
    public DriverCategory Category { get; set; } = DriverCategory.Other;

    /// <summary>Title of the WU update that would replace this driver, if any.</summary>
    public string? UpdateTitle { get; set; }
    public long UpdateSizeBytes { get; set; }
    [JsonIgnore]
    public object? WuUpdateObject { get; set; }

    /// <summary>Hardware IDs of the device, e.g. PCI\VEN_10DE&amp;DEV_2684.
    /// Ordered most-specific first, as Windows reports them.</summary>
    public string[] HardwareIds { get; set; } = Array.Empty<string>();

    /// <summary>Who wrote the currently installed driver, as Windows
    /// records it — the Driver_Provider Device Manager shows.</summary>
    public string DriverProviderName { get; set; } = "";

    /// <summary>What is actually wrong, in Windows' own words when we can
    /// get them — empty when all we know is the problem code.</summary>
    public string DeviceProblemText { get; set; } = "";

    /// <summary>The hardware id the Windows Update offer applies to.</summary>
    public string? WuDriverHardwareId { get; set; }

    public bool IsBrowseOnly { get; set; }

    public bool IsNvidiaDirectUpdate { get; set; }

    public DriverUpdateStatus Status
    {
        get => _status;
        set { _status = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusDisplay)); OnPropertyChanged(nameof(StatusColor)); OnPropertyChanged(nameof(ShowDownloadLink)); OnPropertyChanged(nameof(StatusExplanation)); OnPropertyChanged(nameof(HasStatusExplanation)); OnPropertyChanged(nameof(IsCountableUpdate)); }
    }
    public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }
    public int InstallProgress { get => _installProgress; set { _installProgress = value; OnPropertyChanged(); } }

    // Device Manager "problem code"; 0 for every healthy device.
    public uint DeviceProblemCode { get; set; }

    [JsonIgnore]
    public bool IsGamingRelevant => Category is
        DriverCategory.Display or DriverCategory.Network or DriverCategory.USB;

    // Microsoft's own driver, on a device it has always had.
    [JsonIgnore]
    public bool IsInboxDriver
    {
        get
        {
            // A provider of "Microsoft" alone makes the driver inbox; the manufacturer and INF
            // checks below are only fallbacks.
            if (DriverProviderName.Equals("Microsoft", StringComparison.OrdinalIgnoreCase)) return true;
            // Matches manufacturer strings that begin with "(Standard", compared
            // case-insensitively.
            if (Manufacturer.StartsWith("(Standard", StringComparison.OrdinalIgnoreCase)) return true;

            // The INF name is lowercased so the fixed list below matches regardless of how Windows
            // cased it.
            var inf = InfName.ToLowerInvariant();
            return inf is "monitor.inf" or "display.inf" or "machine.inf" or "usbport.inf"
                       or "hdaudio.inf" or "disk.inf" or "storahci.inf" or "netvwifibus.inf";
        }
    }

    /// <summary>
    /// The provider prefix of the WU title, if it decodes to one. "Intel - Network" → "Intel".
    /// </summary>
    [JsonIgnore]
    public string? OfferedProviderName
    {
        get
        {
            // No title means no offer, so there is no provider to read.
            if (string.IsNullOrWhiteSpace(UpdateTitle)) return null;
            var dash = UpdateTitle.IndexOf(" - ", StringComparison.Ordinal);
            // A dash at index 0 or no " - " at all yields null, so a title like " - Network" never
            // gives an empty provider.
            if (dash <= 0) return null;
            // Takes everything before the first " - ". "Intel - Network - 1.2" gives "Intel".
            var provider = UpdateTitle[..dash].Trim();
            return provider.Length > 0 ? provider : null;
        }
    }

    [JsonIgnore]
    public bool IsProviderSwap
    {
        // True only when an inbox driver would be replaced by an offer from a non-Microsoft
        // provider.
        get
        {
            if (string.IsNullOrWhiteSpace(UpdateTitle)) return false;
            // A vendor-to-vendor update is not a swap, even when the provider changes.
            if (!IsInboxDriver) return false;

            // UpdateTitle is "<provider> - <category>" in practice.
            var provider = OfferedProviderName;
            // A title with no decodable provider is never treated as a swap.
            return provider is { Length: > 0 } && !provider.Equals("Microsoft", StringComparison.OrdinalIgnoreCase);
        }
    }

    [JsonIgnore]
    public bool IsNvidiaGpuDriver
    {
        // Each check below is enough by itself. Hardware ids come first, then the WU offer's id,
        // then the provider and manufacturer names, then the offered provider.
        get
        {
            // Only Display-category devices can count, whatever their ids or names say.
            if (Category != DriverCategory.Display) return false;

            foreach (var hwid in HardwareIds)
                if (hwid.Contains(@"VEN_10DE", StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrEmpty(WuDriverHardwareId) &&
                WuDriverHardwareId.Contains(@"VEN_10DE", StringComparison.OrdinalIgnoreCase)) return true;

            if (DriverProviderName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) return true;
            if (Manufacturer.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) return true;

            var offered = OfferedProviderName;
            return offered is not null && offered.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Outdated is left out here, because that status only points at a manufacturer site and is not
    /// a direct install.
    /// </summary>
    [JsonIgnore]
    public bool IsCountableUpdate => Status is DriverUpdateStatus.UpdateAvailable or DriverUpdateStatus.VendorDriverAvailable;

    /// <summary>
    /// The `is` pattern binds before `&amp;&amp;`, so the URL check applies to both statuses.
    /// </summary>
    [JsonIgnore]
    public bool ShowDownloadLink => Status is DriverUpdateStatus.Outdated or DriverUpdateStatus.VendorDriverAvailable
                                    && !string.IsNullOrEmpty(ManufacturerUrl);

    public string? ManufacturerUrlOverride { get; set; }

    [JsonIgnore]
    public string? ManufacturerUrl
    {
        get
        {
            // The WU title carries the real provider name, so it is searched
            // along with the manufacturer and device name.
            if (!string.IsNullOrEmpty(ManufacturerUrlOverride))
                return ManufacturerUrlOverride;

            // Matching is on lowercase substrings, and the first hit in the order below wins. A
            // device whose text contains both "nvidia" and "intel" gets the NVIDIA link.
            var m = Manufacturer.ToLowerInvariant();
            var d = DeviceName.ToLowerInvariant();
            var t = (UpdateTitle ?? "").ToLowerInvariant();
            var combined = m + " " + d + " " + t;
            if (combined.Contains("nvidia")) return "https://www.nvidia.com/Download/index.aspx";
            // "amd" is a bare substring, so any word that contains it also matches.
            if (combined.Contains("amd") || combined.Contains("radeon") || combined.Contains("ryzen")) return "https://www.amd.com/en/support";
            if (combined.Contains("intel")) return "https://www.intel.com/content/www/us/en/download-center/home.html";
            if (combined.Contains("realtek")) return "https://www.realtek.com/Download/List?cate_id=593";
            if (combined.Contains("logitech")) return "https://support.logi.com/hc/en-us/categories/360001702474-Downloads";
            if (combined.Contains("razer")) return "https://www.razer.com/synapse-3";
            if (combined.Contains("corsair")) return "https://www.corsair.com/icue";
            if (combined.Contains("steelseries")) return "https://steelseries.com/gg";
            return null;
        }
    }

    // ========== Display Properties ==========

    [JsonIgnore]
    public string StatusDisplay => Status switch
    {
        DriverUpdateStatus.UpToDate => "Up to date",
        DriverUpdateStatus.UpdateAvailable => "Update available",
        DriverUpdateStatus.Outdated => "Update available on manufacturer site",
        DriverUpdateStatus.VendorDriverAvailable => "Vendor driver available",
        DriverUpdateStatus.DriverMissing => "No driver installed",
        DriverUpdateStatus.DeviceProblem => "Windows reports a problem",
        DriverUpdateStatus.Downloading => "Downloading...",
        DriverUpdateStatus.Installing => "Installing...",
        DriverUpdateStatus.Failed => "Failed",
        DriverUpdateStatus.Updated => "Updated",
        _ => "—"
    };

    /// <summary>
    /// The one line that tells the user what the status is based on.
    /// </summary>
    [JsonIgnore]
    public string StatusExplanation => Status switch
    {
        DriverUpdateStatus.VendorDriverAvailable =>
            "This device is running the Windows generic driver. " + OfferedProviderName +
            " publishes one built for it. Their version numbers aren't comparable, so we can't tell " +
            "you it's newer — only that it's the vendor's own.",

        DriverUpdateStatus.DriverMissing =>
            "Windows has no driver for this device, so it isn't working. This is worth fixing.",

        DriverUpdateStatus.DeviceProblem =>
            (DeviceProblemText.Length > 0 ? DeviceProblemText + " " : "") +
            $"(Device Manager code {DeviceProblemCode}.) That can mean a driver fault or failing " +
            "hardware — we can't tell which, so we won't guess.",

        _ => ""
    };

    /// <summary>
    /// Drives visibility, so it must stay in step with the empty default arm of StatusExplanation.
    /// </summary>
    [JsonIgnore]
    public bool HasStatusExplanation => StatusExplanation.Length > 0;

    [JsonIgnore]
    public string StatusColor => Status switch
    {
        DriverUpdateStatus.UpToDate => "Dim",
        DriverUpdateStatus.UpdateAvailable => "Accent",
        DriverUpdateStatus.Outdated => "Orange",
        DriverUpdateStatus.VendorDriverAvailable => "Cyan",
        DriverUpdateStatus.DriverMissing => "Orange",
        // Dim, not Orange — a device Windows flags could already be working.
        DriverUpdateStatus.DeviceProblem => "Dim",
        DriverUpdateStatus.Downloading or DriverUpdateStatus.Installing => "Cyan",
        DriverUpdateStatus.Failed => "Red",
        DriverUpdateStatus.Updated => "Accent",
        _ => "Dim"
    };

    [JsonIgnore]
    public string CategoryIcon => Category switch
    {
        DriverCategory.Display => "GPU",
        DriverCategory.Network => "NET",
        DriverCategory.Audio => "AUD",
        DriverCategory.USB => "USB",
        DriverCategory.Storage => "DSK",
        DriverCategory.Bluetooth => "BT",
        DriverCategory.System => "SYS",
        DriverCategory.Firmware => "FW",
        _ => "DRV"
    };

    /// <summary>
    /// Arms are checked in order. 1536 bytes gives "2 KB" (F0 rounds), 2,621,440 gives "2.5 MB",
    /// and 0 or a negative size gives "".
    /// </summary>
    [JsonIgnore]
    public string SizeDisplay => UpdateSizeBytes switch
    {
        > 1024 * 1024 => $"{UpdateSizeBytes / (1024.0 * 1024.0):F1} MB",
        > 1024 => $"{UpdateSizeBytes / 1024.0:F0} KB",
        > 0 => $"{UpdateSizeBytes} B",
        _ => ""
    };

    [JsonIgnore]
    public string DateDisplay => CurrentDate?.ToString("yyyy-MM-dd") ?? "Unknown";

    /// <summary>
    /// An offer Microsoft Update made, as the user reads it — vendor, version
    /// and date. Prefers structured fields; falls back to the title as written.
    /// </summary>
    [JsonIgnore]
    public string OfferDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(UpdateTitle)) return "";

            // The lead word depends on IsProviderSwap, so the same title can read "Vendor driver"
            // or "Update".
            var lead = IsProviderSwap ? "Vendor driver" : "Update";
            var describable = new List<string>();

            // The property is read twice, so the title is parsed twice. It is cheap and has no
            // side effects.
            if (!string.IsNullOrWhiteSpace(OfferedProviderName))
                describable.Add(OfferedProviderName!);

            // A KB article number is not a version and is not shown as one.
            if (LooksLikeVersion(NewVersion))
                describable.Add("v" + NewVersion);

            // Each part is added only when present. If all three are missing, the raw title is
            // shown instead.
            if (NewDriverDate is { } date)
                describable.Add(date.ToString("yyyy-MM-dd"));

            // Nothing structured survived -> show the title as written.
            return describable.Count == 0
                ? $"{lead}: {UpdateTitle}"
                : $"{lead}: {string.Join("  ·  ", describable)}";
        }
    }

    [JsonIgnore]
    public bool HasOffer => OfferDisplay.Length > 0;

    /// <summary>True when it starts with a digit, every character is a digit or a
    /// full stop and it has at least one full stop. "46.111.2232.0" passes,
    /// "KB9849717" does not.</summary>
    public static bool LooksLikeVersion(string? value)
    {
        // Null, empty and whitespace-only strings are rejected before text[0] is indexed.
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        // A lone "1" has no full stop and fails. "1." passes, since a trailing stop is allowed.
        if (!char.IsDigit(text[0]) || !text.Contains('.')) return false;
        foreach (var c in text)
            if (!char.IsDigit(c) && c != '.') return false;
        return true;
    }

    /// <summary>The driver's key in the ledger JSON: the device id, else the hardware id of the
    /// Windows Update offer, else the device name; "" when none is known.</summary>
    public string ToJsonKey()
        => !string.IsNullOrEmpty(DeviceId) ? DeviceId
         : !string.IsNullOrEmpty(WuDriverHardwareId) ? WuDriverHardwareId
         : DeviceName.Trim();

    /// <summary>
    /// Defaults to UpToDate, so a newly created driver shows as current until a scan assigns its
    /// status.
    /// </summary>
    private DriverUpdateStatus _status = DriverUpdateStatus.UpToDate;
    private bool _isSelected;
    private int _installProgress;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name. The Status setter also raises the
    /// derived names itself, because they have no setters of their own.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// The counts are stored fields rather than values computed from the lists, so whoever fills this
/// must keep them consistent.
/// </summary>
public class DriverScanResult
{
    public DateTime ScanTime { get; set; }
    public List<DriverInfo> InstalledDrivers { get; set; } = new();
    public List<DriverInfo> AvailableUpdates { get; set; } = new();
    public int TotalDrivers { get; set; }
    public int UpdatesAvailable { get; set; }
    public int VendorDriversAvailable { get; set; }
    public int MissingDrivers { get; set; }
    public int ProblemDevices { get; set; }

    /// <summary>
    /// Set when a scan could not finish checking. The reason text is optional.
    /// </summary>
    public bool CheckIncomplete { get; set; }
    public string? CheckIncompleteReason { get; set; }

    // `null` = the stored scan predates this field; only a value that was actually
    // written (false or true) is kept as recorded. The computed property reads
    // absent/null as false.
    [JsonIgnore]
    public bool WindowsUpdateUnanswered
    {
        // Reading it never throws: an unrecorded value reads as false. Writing it always records a
        // concrete value.
        get => WindowsUpdateUnansweredRecorded ?? false;
        set => WindowsUpdateUnansweredRecorded = value;
    }

    /// <summary>
    /// Serialized under the old name, so stored scans keep their key. A missing key deserializes to
    /// null.
    /// </summary>
    [JsonPropertyName("WindowsUpdateUnanswered")]
    public bool? WindowsUpdateUnansweredRecorded { get; set; }

    /// <summary>
    /// Runtime only, and never persisted. It is false on anything freshly deserialized.
    /// </summary>
    [JsonIgnore]
    public bool IsHydratedFromCache { get; set; }

    [JsonIgnore] public string? NvidiaOutcome { get; set; }
    [JsonIgnore]
    public string? NvidiaInstalledVersion { get; set; }
}

/// <summary>
/// What a list of drivers needs, counted once for the Drivers and Updates pages so the two can
/// never disagree.
/// </summary>
public readonly record struct DriverTally(int Missing, int Vendor, int Flagged, int Failed, int Update)
{
    /// <summary>
    /// Counts each status. Where vendor drivers have a chip of their own they count there only;
    /// with <paramref name="driversOwnRow"/> the drivers share one row, and a vendor driver is also
    /// one of its updates, as in <see cref="DriverInfo.IsCountableUpdate"/>.
    /// </summary>
    public static DriverTally Of(IEnumerable<DriverInfo> drivers, bool driversOwnRow)
    {
        int missing = 0, vendor = 0, flagged = 0, failed = 0, update = 0;
        foreach (var d in drivers)
        {
            switch (d.Status)
            {
                case DriverUpdateStatus.DriverMissing: missing++; break;
                case DriverUpdateStatus.VendorDriverAvailable: vendor++; if (driversOwnRow) update++; break;
                case DriverUpdateStatus.DeviceProblem: flagged++; break;
                case DriverUpdateStatus.Failed: failed++; break;
                case DriverUpdateStatus.UpdateAvailable: update++; break;
            }
        }
        return new DriverTally(missing, vendor, flagged, failed, update);
    }
}
