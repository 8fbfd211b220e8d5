/*
 * RecoverFormat turns Recover-tab grid rows into display text and icon geometry, choosing the
 * output by the bound object's runtime type and the ConverterParameter string. Any type/parameter
 * pair it does not handle yields an empty string. Icons come from extension sets, except deep-scan
 * finds, which first try their detected format family. RecoverChipText merges a chip's label with
 * a state string, and the state wins when it is non-empty. Both converters are one-way, and
 * ConvertBack throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>
/// Presentation converter for the Recover tab's grid kinds — Recycle Bin
/// items, snapshot copies, deep-scan finds — plus the bin restore chip's text.
/// </summary>
public sealed class RecoverFormat : IValueConverter
{
    /// <summary>
    /// Freezing makes each parsed path read-only, so the static geometries can be shared by every
    /// bound element.
    /// </summary>
    private static Geometry Geo(string d) { var g = Geometry.Parse(d); g.Freeze(); return g; }
    private static readonly Geometry DocIcon   = Geo("M 14 3 H 7 a 2 2 0 0 0 -2 2 v 14 a 2 2 0 0 0 2 2 h 10 a 2 2 0 0 0 2 -2 V 8 z M 14 3 v 5 h 5 M 9 13 h 6 M 9 17 h 6");
    private static readonly Geometry ImageIcon = Geo("M5 3 H19 A2 2 0 0 1 21 5 V19 A2 2 0 0 1 19 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z M7 8.5 A1.5 1.5 0 1 0 10 8.5 A1.5 1.5 0 1 0 7 8.5 Z M 21 15 l -5 -5 L 5 21");
    private static readonly Geometry VideoIcon = Geo("M4 6 H14 A2 2 0 0 1 16 8 V16 A2 2 0 0 1 14 18 H4 A2 2 0 0 1 2 16 V8 A2 2 0 0 1 4 6 Z M 16 10 l 6 -3 v 10 l -6 -3 z");
    private static readonly Geometry AudioIcon = Geo("M 9 18 V 5 l 12 -2 v 13 M 3 18 a 3 3 0 1 0 6 0 a 3 3 0 1 0 -6 0 M 15 16 a 3 3 0 1 0 6 0 a 3 3 0 1 0 -6 0");
    private static readonly Geometry SheetIcon = Geo("M 14 3 H 7 a 2 2 0 0 0 -2 2 v 14 a 2 2 0 0 0 2 2 h 10 a 2 2 0 0 0 2 -2 V 8 z M 14 3 v 5 h 5 M 8 13 h 8 M 8 17 h 8 M 12 13 v 4");

    /// <summary>
    /// OrdinalIgnoreCase lets ".JPG" and ".jpg" match alike.
    /// </summary>
    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".heif", ".tif", ".tiff", ".raw", ".cr2", ".nef", ".arw", ".dng" };
    private static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".m4v", ".webm", ".mts", ".3gp" };
    private static readonly HashSet<string> AudioExt = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".wma" };
    private static readonly HashSet<string> SheetExt = new(StringComparer.OrdinalIgnoreCase) { ".xlsx", ".xls", ".csv", ".ods" };

    // Drive letter of the deep-scanned volume, prefixed to a find's folder path.
    internal string DeepLetter { get; set; } = "";

    /// <summary>
    /// DeepLetter lives on this shared instance, so setting it changes the folder text for every
    /// binding that uses Instance.
    /// </summary>
    public static readonly RecoverFormat Instance = new();

    private static Geometry IconForName(string name)
    {
        // GetExtension keeps the leading dot and gives "" for names without one, which matches no
        // set and falls to DocIcon; "IMG_1.HEIC" gives ".HEIC" and ImageIcon.
        var ext = Path.GetExtension(name ?? "");
        if (ImageExt.Contains(ext)) return ImageIcon;
        if (VideoExt.Contains(ext)) return VideoIcon;
        if (AudioExt.Contains(ext)) return AudioIcon;
        if (SheetExt.Contains(ext)) return SheetIcon;
        return DocIcon;
    }

    // Handles every kind the tab's grid puts through: a Recycle Bin row, a deep-scan
    // find, a refusal's tooltip, a snapshot copy, and a RestoreState chip.
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        // A missing or non-string parameter becomes "", which every branch maps to an empty
        // result.
        string which = parameter as string ?? "";
        switch (value)
        {
            // The icon uses OriginalPath and falls back to RPath only when OriginalPath is null.
            case RecycledItem b: return which switch
            {
                "binSub" => BinSub(b),
                "size"   => Services.RecycleBinIndexService.FormatSize(b.SizeBytes),
                "icon"   => IconForName(b.OriginalPath ?? b.RPath),
                "tip"    => $"{b.SubLine}\n{b.Evidence}",
                _        => "",
            };
            // The four known format families override the name's extension, so a find whose name
            // is missing or wrong still gets a fitting icon.
            case RecoveryRow rr: return which switch
            {
                "deepSub" => DeepSub(rr),
                "size"    => Services.DeepScanService.FormatSize(rr.Candidate.SizeBytes),
                "icon"    => RestoreFilesView.FormatFamily(rr.Candidate.DetectedFormat) switch
                {
                    "Pictures"  => ImageIcon,
                    "Video"     => VideoIcon,
                    "Audio"     => AudioIcon,
                    "Documents" => DocIcon,
                    _           => IconForName(rr.Candidate.Name),
                },
                "tip"     => $"{rr.SubLine}\n{rr.Sentence}",
                _         => "",
            };
            // Refusal rows answer only "tip"; other parameters fall through to the empty default.
            case RefusalRow rr when which == "tip": return $"{rr.SubLine}\n{rr.Sentence}";
            case SnapshotRow s: return which switch
            {
                "snapSub" => SnapSub(s),
                "tip"     => $"{s.OriginalPath}\n{s.SubLine}",
                _         => "",
            };
            // States outside the three listed ones show the ordinary "Whole file" text.
            case RestoreState rs when which == "binChip":
                return rs switch
                {
                    RestoreState.Restoring => "Restoring…",
                    RestoreState.Restored  => "Restored",
                    RestoreState.Failed    => "Not restored",
                    _                      => "Whole file",
                };
            default:
                return "";
        }
    }

    /// <summary>
    /// The checks run in priority order: orphan first, then an unreadable record, then the deletion
    /// date. A date in the current local year omits the year, and dates in other years include it.
    /// Both formats follow the current culture.
    /// </summary>
    private static string BinSub(RecycledItem b)
    {
        // TrimEnd: VolumeRoot may or may not already end with '\'.
        string root = $"Recycle Bin ({b.VolumeRoot.TrimEnd('\\')})";
        if (b.IsOrphan) return $"{root} · not in Explorer";
        if (string.IsNullOrEmpty(b.OriginalPath)) return $"{root} · record unreadable";
        return b.DeletedUtc is { } d
            ? ((Func<string>)(() => { var l = d.ToLocalTime(); return $"{root} · deleted {l.ToString(l.Year == DateTime.Now.Year ? "MMM d" : "MMM d, yyyy")}"; }))()
            : $"{root} · deletion date unknown";
    }

    /// <summary>
    /// A parent of "/Photos/Trip/" becomes "Photos\Trip", and with DeepLetter "D" it shows as
    /// "D:\Photos\Trip". An empty parent shows "Top of the drive" when no letter is set, or "D:\"
    /// when one is.
    /// </summary>
    private string DeepSub(RecoveryRow r)
    {
        // A find whose containing-folder record is missing has no parent path.
        var rel = r.Candidate.ParentPath?.Replace('/', '\\').Trim('\\');
        var folder = rel == null
            ? "Folder no longer known"
            : (DeepLetter.Length > 0 ? $"{DeepLetter}:\\{rel}" : rel.Length > 0 ? rel : "Top of the drive");
        // The incomplete-name warning is appended after whichever folder text was chosen.
        return r.Candidate.NameMayBeIncomplete ? $"{folder} · name may be incomplete" : folder;
    }

    private static string SnapSub(SnapshotRow s)
    {
        string folder = "";
        // For "C:\Docs\a.txt" this yields "Docs". For a file at the drive root it yields "", so no
        // folder prefix is shown. Any exception also leaves the folder empty, so the copy age
        // still displays.
        try { folder = Path.GetFileName(Path.GetDirectoryName(s.OriginalPath) ?? "") ?? ""; } catch { }
        return $"{(folder.Length > 0 ? folder + " · " : "")}copy from {s.File.SnapshotAge}";
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        => throw new System.NotSupportedException();
}

/// <summary>
/// A bin restore chip prefers <see cref="RestoreState"/>' own words and falls
/// back to the ordinary whole-vs-partial label otherwise.
/// </summary>
public sealed class RecoverChipText : IMultiValueConverter
{
    public static readonly RecoverChipText Instance = new();

    public object Convert(object[] values, System.Type targetType, object parameter, CultureInfo culture)
    {
        // Missing or non-string entries count as "".
        string label = values.Length > 0 ? values[0] as string ?? "" : "";
        string state = values.Length > 1 ? values[1] as string ?? "" : "";
        return state.Length > 0 ? state : label;
    }

    public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new System.NotSupportedException();
}
