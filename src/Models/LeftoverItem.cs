using System.IO;

namespace TelneVia.Models;

/// <summary>
/// App Leftovers: where a leftover folder lives.
/// </summary>
public enum LeftoverScope { Roaming, Local, LocalLow, ProgramData, ProgramFiles, ProgramFilesX86 }

/// <summary>
/// Confidence that a folder is a genuine leftover.
/// </summary>
public enum LeftoverConfidence { Low, Medium, High }

/// <summary>What happened when this folder was wiped.</summary>
public enum LeftoverState { Pending, Wiping, Wiped, Failed }

/// <summary>
/// App Leftovers: one candidate folder. <see cref="State"/> and
/// <see cref="IsSelected"/> both raise INotifyPropertyChanged because the
/// running wipe updates a row's state while the user may have scrolled
/// elsewhere.
/// </summary>
public class LeftoverItem : System.ComponentModel.INotifyPropertyChanged
{
    public string Path { get; set; } = "";
    public string FolderName { get; set; } = "";
    public LeftoverScope Scope { get; set; }
    public long SizeBytes { get; set; }
    public DateTime LastModifiedUtc { get; set; }

    /// <summary>
    /// The human name picked for this folder. Empty only if nothing was good
    /// enough -- LeftoverView shows <see cref="FolderName"/> alone in that
    /// case rather than leave a blank title.
    /// </summary>
    public string InferredApp { get; set; } = "";

    public LeftoverConfidence Confidence { get; set; }

    /// <summary>
    /// Why the folder was flagged. Empty when no reason was recorded.
    /// </summary>
    public string Reason { get; set; } = "";

    /// <summary>
    /// Human line for which installed-program evidence sources matched this
    /// folder (empty when none matched).
    /// </summary>
    public string EvidenceSummary { get; set; } = "";

    /// <summary>
    /// True for Program Files / Program Files (x86) candidates.
    /// </summary>
    public bool IsProgramFolder => Scope is LeftoverScope.ProgramFiles or LeftoverScope.ProgramFilesX86;

    /// <summary>
    /// Number of executables found in the folder; zero when not measured.
    /// </summary>
    public int ExecutableCount { get; set; }

    /// <summary>True when the scanner recorded any evidence summary.</summary>
    public bool HasEvidence => !string.IsNullOrWhiteSpace(EvidenceSummary);

    private LeftoverState _state = LeftoverState.Pending;
    public LeftoverState State
    {
        get => _state;
        // Setting State also refreshes StateDisplay and CanWipe. A row that has moved past Pending
        // drops out of any later wipe run.
        set { _state = value; OnPropertyChanged(); OnPropertyChanged(nameof(StateDisplay)); OnPropertyChanged(nameof(CanWipe)); }
    }

    /// <summary>
    /// The row's checkbox.
    /// </summary>
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Whether a Wipe Selected run is allowed to touch this row at all --
    /// not merely whether its checkbox is currently ticked.
    /// </summary>
    public bool CanWipe => State == LeftoverState.Pending;

    public string ScopeDisplay => Scope switch
    {
        LeftoverScope.Roaming => @"AppData\Roaming",
        LeftoverScope.Local => @"AppData\Local",
        LeftoverScope.LocalLow => @"AppData\LocalLow",
        LeftoverScope.ProgramData => "ProgramData",
        LeftoverScope.ProgramFiles => "Program Files",
        LeftoverScope.ProgramFilesX86 => "Program Files (x86)",
        _ => Scope.ToString(),
    };

    public string ConfidenceDisplay => Confidence switch
    {
        LeftoverConfidence.High => "High",
        LeftoverConfidence.Medium => "Medium",
        _ => "Low",
    };

    /// <summary>
    /// These are theme token names that the view binds as colors, not literal colors.
    /// </summary>
    public string ConfidenceColor => Confidence switch
    {
        LeftoverConfidence.High => "Accent",
        LeftoverConfidence.Medium => "Orange",
        _ => "Dim",
    };

    /// <summary>
    /// Unlike JunkCategory, zero or negative sizes show as bytes here, for example "0 B", rather
    /// than a dash.
    /// </summary>
    public string SizeDisplay => SizeBytes switch
    {
        >= 1024L * 1024 * 1024 => $"{SizeBytes / (1024.0 * 1024 * 1024):F2} GB",
        >= 1024L * 1024 => $"{SizeBytes / (1024.0 * 1024):F0} MB",
        >= 1024L => $"{SizeBytes / 1024.0:F0} KB",
        _ => $"{SizeBytes} B",
    };

    public string LastModifiedDisplay
    {
        get
        {
            // MinValue marks a time that was never read.
            if (LastModifiedUtc == DateTime.MinValue) return "unknown";
            // Whole days, truncated. Anything under 24 hours, or a future timestamp, shows
            // "today".
            var days = (int)(DateTime.UtcNow - LastModifiedUtc).TotalDays;
            // Exactly one day reads in the singular, for example "1 day ago", and anything older
            // uses the plural count.
            return days <= 0 ? "today" : days == 1 ? "1 day ago" : $"{days} days ago";
        }
    }

    public string StateDisplay => State switch
    {
        LeftoverState.Wiping => "Removing…",
        LeftoverState.Wiped => "Removed",
        LeftoverState.Failed => "Could not remove",
        _ => "",
    };

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
