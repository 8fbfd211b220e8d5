using System.ComponentModel;

namespace TelneVia.Models;

public enum JunkRisk { Safe, Caution }

public class JunkCategory : INotifyPropertyChanged
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Paths { get; set; } = new();
    public List<string> Files { get; set; } = new();
    public List<string> FilePatterns { get; set; } = new();

    //   - minAge: only delete items older than this (logs, crash dumps)
    //   - recycleBin: empty the Recycle Bin instead of deleting loose files
    //   - gameGuarded: leave anything a running game owns untouched
    public JunkRisk Risk { get; set; }
    public TimeSpan? MinAge { get; set; }
    public bool IsRecycleBin { get; set; }
    public bool GameGuarded { get; set; }

    // What cleaning this category means in practice, shown to the operator.
    public string Aftermath { get; set; } = "";

    private long _sizeBytes;
    /// <summary>
    /// The setter also raises SizeDisplay, because that text is derived from this value and
    /// bindings would not refresh otherwise.
    /// </summary>
    public long SizeBytes { get => _sizeBytes; set { _sizeBytes = value; OnPropertyChanged(nameof(SizeBytes)); OnPropertyChanged(nameof(SizeDisplay)); } }
    public int FileCount { get; set; }

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }

    // Space still held on disk after a clean because something still holds
    // the removed files open.
    public long PendingReclaimBytes { get; set; }

    // The space that would come back once those files are released.
    public long PendingReclaimHint { get; set; }

    // Bytes that could not be removed because another process has them open.
    public long BlockedBytes { get; set; }

    // The application holding the files open, when known.
    public string? BlockedBy { get; set; }

    private bool _cleaned;
    public bool Cleaned
    {
        get => _cleaned;
        // The setter also raises StatusDisplay, because Cleaned decides its first branch. The
        // pending and blocked byte setters raise nothing, so they need to be set before Cleaned
        // changes.
        set { _cleaned = value; OnPropertyChanged(nameof(Cleaned)); OnPropertyChanged(nameof(StatusDisplay)); }
    }

    /// <summary>
    /// Binary units, with two decimals only for GB. 1,572,864 bytes shows as "2 MB" because of F0
    /// rounding, and zero or negative sizes show a dash.
    /// </summary>
    public string SizeDisplay => SizeBytes switch
    {
        >= 1024L * 1024 * 1024 => $"{SizeBytes / (1024.0 * 1024 * 1024):F2} GB",
        >= 1024L * 1024 => $"{SizeBytes / (1024.0 * 1024):F0} MB",
        >= 1024L => $"{SizeBytes / 1024.0:F0} KB",
        > 0 => $"{SizeBytes} B",
        _ => "—"
    };

    /// <summary>Folders followed by exact files, or a placeholder when there are none.</summary>
    public List<string> AllLocations
    {
        get
        {
            // A new list is built on every read, so changes to it never reach Paths or Files.
            var list = new List<string>(Paths);
            list.AddRange(Files);
            if (list.Count == 0)
                list.Add(IsRecycleBin ? "Recycle Bin (all drives)" : "(nothing found)");
            return list;
        }
    }

    /// <summary>
    /// Derived from BlockedHint, so it is false whenever the holding app is unknown.
    /// </summary>
    public bool HasBlockedHint => !string.IsNullOrEmpty(BlockedHint);
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public string RiskDisplay => Risk switch
    {
        JunkRisk.Caution => "Caution",
        _ => "Safe",
    };

    // Plain theme tokens -- the junk view binds these directly as text
    // colors, mirroring the pattern LeftoverView already uses.
    public string RiskColor => Risk switch
    {
        JunkRisk.Caution => "Orange",
        _ => "Dim"
    };

    // The state of this category's last clean: cleared, waiting on an app to
    // close before the space comes back, or partly cleared because files are
    // still open.
    public string StatusDisplay
    {
        get
        {
            // Cleaned takes priority, so a cleaned category hides any pending or blocked bytes.
            if (Cleaned) return "Cleared";
            // Pending reclaim is checked before blocked bytes, so when both are set only the
            // pending message shows.
            if (PendingReclaimBytes > 0) return "Frees when " + (BlockedBy ?? "the app") + " closes";
            if (BlockedBytes > 0) return "Partly cleared — " + (BlockedBy ?? "something") + " has files open";
            return "";
        }
    }

    /// True whenever a locked file is known to be holding space -- checked as
    /// its own property rather than string-compared against StatusDisplay.
    public bool StatusIsWarning => !Cleaned && (PendingReclaimBytes > 0 || BlockedBytes > 0);

    /// A full sentence about what this category is still waiting on, naming
    /// <see cref="BlockedBy"/>. Empty when nothing is waiting or the holder
    /// is unknown.
    public string BlockedHint
    {
        get
        {
            // Needs a known holder. With BlockedBy null this is empty even though StatusDisplay
            // still shows a generic warning.
            if (PendingReclaimBytes > 0 && BlockedBy != null)
                return "The files are gone, but Windows only hands the space back once " + BlockedBy + " closes. Close it to see the drive free up.";
            if (BlockedBytes > 0 && BlockedBy != null)
                return BlockedBy + " has these files open. Close it and scan again to clear the rest.";
            return "";
        }
    }
}
