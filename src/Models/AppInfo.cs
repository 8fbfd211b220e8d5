/*
 * Holds one installed application's details and update state for display in a bindable list, and
 * groups a scan's results. Setting State raises change notifications for every display and
 * capability property derived from it, so bound views refresh together. BlockReason and
 * LastFailure also notify StatusTip. Setting WingetId, IsStoreApp, IsSelfUpdating or the version
 * strings raises no notification, so views pick those up only on the next State change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelneVia.Models;

public class AppInfo : INotifyPropertyChanged
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string InstalledVersion { get; set; } = "";
    public long SizeBytes { get; set; }
    public string InstallLocation { get; set; } = "";
    public string Source { get; set; } = "arp";

    public string WingetId { get; set; }
    public bool IsStoreApp { get; set; }
    public bool IsSelfUpdating { get; set; }
    public bool IsRunning { get; set; }

    private string _blockReason;
    public string BlockReason
    {
        get => _blockReason;
        set { _blockReason = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusTip)); }
    }

    private string _lastFailure;
    public string LastFailure
    {
        get => _lastFailure;
        set { _lastFailure = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusTip)); }
    }

    private AppUpdateState _state;
    public AppUpdateState State
    {
        get => _state;
        // The backing field is assigned before any notification, so handlers that read the derived
        // properties already see the new state.
        set { _state = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusDisplay)); OnPropertyChanged(nameof(StatusColor)); OnPropertyChanged(nameof(StatusTip)); OnPropertyChanged(nameof(HasUpdate)); OnPropertyChanged(nameof(CanUpdate)); OnPropertyChanged(nameof(CanUpdateManually)); OnPropertyChanged(nameof(NeedsVendorUpdate)); OnPropertyChanged(nameof(VersionDisplay)); }
    }

    public bool HasUpdate => State == AppUpdateState.UpdateAvailable;
    public bool NeedsVendorUpdate => State == AppUpdateState.NeedsManualUpdate;

    /// Manual update only when there's a winget ID and the app isn't a Store app
    public bool CanUpdateManually => (State == AppUpdateState.UpdateAvailable || State == AppUpdateState.Failed)
                               && !string.IsNullOrEmpty(WingetId) && !IsStoreApp;

    /// <summary>
    /// A self-updating app is excluded even when CanUpdateManually is true.
    /// </summary>
    public bool CanUpdate => CanUpdateManually && !IsSelfUpdating;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(); }
    }

    public string VersionDisplay
    {
        get
        {
            // With Installed "1.2" and Available "1.3" this gives "v1.2 → v1.3". An empty
            // installed version still yields "v → v1.3".
            if (!string.IsNullOrEmpty(AvailableVersion))
                return "v" + InstalledVersion + " → v" + AvailableVersion;
            return string.IsNullOrEmpty(InstalledVersion) ? "—" : "v" + InstalledVersion;
        }
    }

    public string AvailableVersion { get; set; }

    /// Publisher as shown: "Unknown publisher" when none is recorded
    public string PublisherDisplay =>
        string.IsNullOrWhiteSpace(Publisher) ? "Unknown publisher" : Publisher;

    /// <summary>
    /// Uses binary units. 1,610,612,736 bytes gives "1.5 GB" and 5,242,880 gives "5 MB". Anything
    /// under 1024, including zero and negatives, gives an empty string.
    /// </summary>
    public string SizeDisplay
    {
        get
        {
            if (SizeBytes >= 1024L*1024*1024)
                return $"{SizeBytes / (double)(1024L*1024*1024):F1} GB";
            if (SizeBytes >= 1024L*1024)
                return $"{SizeBytes / (double)(1024L*1024):F0} MB";
            if (SizeBytes >= 1024)
                return $"{SizeBytes / 1024.0:F0} KB";
            return "";
        }
    }

    /// <summary>
    /// The default arm covers every state not listed, so a self-updating app reads "Self-updating"
    /// rather than "Up to date".
    /// </summary>
    public string StatusDisplay => State switch
    {
        AppUpdateState.UpdateAvailable => "Update available",
        AppUpdateState.Updating => "Updating…",
        AppUpdateState.Updated => "Updated",
        AppUpdateState.Failed => "Update failed",
        AppUpdateState.NeedsManualUpdate => "Update it from the vendor",
        _ => IsSelfUpdating ? "Self-updating" : "Up to date"
    };

    /// Hover detail for the status label: why an app needs a manual update,
    /// or the last failure output.
    public string StatusTip => State switch
    {
        AppUpdateState.NeedsManualUpdate => BlockReason,
        AppUpdateState.UpdateAvailable or AppUpdateState.Failed => LastFailure,
        _ => null,
    };

    /// <summary>
    /// Returns a color key name rather than a color, and Updated shares "Accent" with
    /// UpdateAvailable.
    /// </summary>
    public string StatusColor => State switch
    {
        AppUpdateState.UpdateAvailable => "Accent",
        AppUpdateState.Updating => "Cyan",
        AppUpdateState.Updated => "Accent",
        AppUpdateState.Failed => "Red",
        _ => "Dim",
    };

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// With no argument, CallerMemberName supplies the calling property's name, so each setter
    /// reports itself.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// UpdatesAvailable is a separate stored count that is not computed from Apps, so whoever fills
/// Apps must set it to match.
/// </summary>
public class AppUpdateScanResult
{
    public List<AppInfo> Apps { get; set; } = new();
    public DateTime ScanTime { get; set; }
    public int UpdatesAvailable { get; set; }
    public Services.AppScanStatus Status { get; set; }
}
