/*
 * Holds one recycle-bin item as a list row. The private constructor means rows come only from
 * TryFrom, which rejects a source that is missing, empty or has an empty head hash. For Missing or
 * Unreadable metadata, TryFrom drops the original path and deletion date. The display properties
 * derive their text from that fixed identity and spell out unknown metadata instead of blanking
 * it. Only State and IsSelected change later, and both raise PropertyChanged so bound views
 * refresh.
 */
using System.ComponentModel;
using System.IO;
using TelneVia.Services;

namespace TelneVia.Models;

public class RecycledItem : INotifyPropertyChanged
{
    // Immutable identity
    /// <summary>$Recycle.Bin path (e.g. <c>$R3S4WZQ.txt</c>) — identity, never shown to users.</summary>
    public string RPath { get; private set; } = "";
    /// <summary>Volume root the item lives on (drive-qualified, e.g. <c>C:\</c>).</summary>
    public string VolumeRoot { get; private set; } = "";
    /// <summary>
    /// Starts at -1 and takes whatever disk number the caller passes to TryFrom.
    /// </summary>
    public int SourceDiskNumber { get; private set; } = -1;
    /// <summary>Sha256 of the file's head — identity only.</summary>
    public string HeadSha256 { get; private set; } = "";

    /// <summary>
    /// Private, so TryFrom's checks are the only way to get an instance.
    /// </summary>
    private RecycledItem() { }

    public long SizeBytes { get; private set; }
    public string? OriginalPath { get; private set; }
    public DateTime? DeletedUtc { get; private set; }
    public MetadataState Metadata { get; private set; }

    /// <summary>
    /// These two states match TryFrom's orphan test, so an orphan always has a null OriginalPath
    /// and DeletedUtc.
    /// </summary>
    public bool IsOrphan => Metadata is MetadataState.Missing or MetadataState.Unreadable;

    /// <summary>Name for the list. A metadata-orphan has no original path — say so plainly instead of inventing one.</summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrEmpty(OriginalPath))
            {
                // A path ending in a separator yields an empty name here, which falls through to
                // the extension fallback.
                var n = Path.GetFileName(OriginalPath);
                if (!string.IsNullOrWhiteSpace(n)) return n;
            }
            // GetExtension keeps the dot, so an RPath ending in .txt with no original path shows
            // "Unknown name (.txt file)".
            var ext = Path.GetExtension(RPath);
            return string.IsNullOrWhiteSpace(ext)
                ? "Unknown name (no extension)"
                : "Unknown name (" + ext + " file)";
        }
    }

    /// <summary>Original folder, or "" when unknown.</summary>
    public string OriginalFolder
    {
        get
        {
            if (string.IsNullOrEmpty(OriginalPath)) return "";
            // GetDirectoryName returns null for a root path, and that is mapped to "" so callers
            // can test with IsNullOrEmpty.
            return Path.GetDirectoryName(OriginalPath) ?? "";
        }
    }

    /// <summary>Folder + date line. Always present — unknown metadata is spelled out, not blanked.</summary>
    public string SubLine
    {
        get
        {
            var size = FormatSize(SizeBytes);
            // Without an original path, the size is the only real fact on this line.
            if (string.IsNullOrEmpty(OriginalPath))
                return "Original name and folder unknown · deletion date unknown · " + size;

            var folder = OriginalFolder;
            var when = DeletedUtc is { } d
                ? $"deleted {d.ToLocalTime():d MMM yyyy}"
                : "deletion date unknown";

            // A path with no directory part leaves folder empty, so the line drops that segment
            // and starts with the date.
            return string.IsNullOrEmpty(folder) ? when + " · " + size : $"{folder} · {when} · {size}";
        }
    }

    /// <summary>
    /// Uses binary thresholds and at most two decimals, dropping trailing zeros: 1536 bytes gives
    /// 1.5 KB, and 1048576 gives 1 MB.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):0.##} MB";
        if (bytes >= 1024L) return $"{bytes / 1024.0:0.##} KB";
        return $"{bytes} B";
    }

    /// <summary>One honest line explaining how we know what we know about this row.</summary>
    public string Evidence
    {
        get
        {
            // The default arm covers every MetadataState other than Read, Missing and Unreadable.
            return Metadata switch
            {
                MetadataState.Read =>
                    "Explorer lists this one too.",
                MetadataState.Missing =>
                    "Explorer can't show you this one — its index record is gone, but the file itself is whole.",
                MetadataState.Unreadable =>
                    "Explorer can't show you this one — its index record is damaged, but the file itself is whole.",
                _ => "We couldn't open its index record, so we can't tell you the original name. " +
                     "That's about the record, not about the file."
            };
        }
    }

    private RestoreState _state;
    public RestoreState State
    {
        get => _state;
        set
        {
            if (_state != value)
            {
                _state = value;
                OnPropertyChanged(nameof(State));
                // StateText is computed from State, so it is notified too, or its binding would
                // keep the old text.
                OnPropertyChanged(nameof(StateText));
            }
        }
    }

    public string StateText => State switch
    {
        RestoreState.Restoring => "Restoring…",
        RestoreState.Restored => "Restored",
        RestoreState.Failed => "Not verified — see the log",
        _ => "Ready"
    };

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    /// <summary>Build a row from an already-opened source. Never throws; returns false if unusable.</summary>
    internal static bool TryFrom(
        IRestoreSource src, string volumeRoot, int sourceDiskNumber,
        MetadataState meta, string? originalPath, DateTime? deletedUtc,
        out RecycledItem? row)
    {
        row = null;
        // The checks run in order so the head hash is computed only for a source that exists and
        // has content.
        if (src == null || !src.Exists) return false;
        if (src.Length <= 0) return false;
        var head = src.ComputeHeadSha256();
        if (string.IsNullOrEmpty(head)) return false;

        // Orphan rows keep their size and hash, but any path or date passed in is discarded.
        bool orphan = meta is MetadataState.Missing or MetadataState.Unreadable;
        row = new RecycledItem
        {
            RPath = src.Path,
            VolumeRoot = volumeRoot,
            SourceDiskNumber = sourceDiskNumber,
            SizeBytes = src.Length,
            HeadSha256 = head,
            Metadata = meta,
            OriginalPath = orphan ? null : originalPath,
            DeletedUtc = orphan ? null : deletedUtc,
        };
        return true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
