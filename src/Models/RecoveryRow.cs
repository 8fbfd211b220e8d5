using System.Collections.Generic;
using System.ComponentModel;
using TelneVia.Services;

namespace TelneVia.Models;

/// <summary>One thing the scan found — bound to a row.</summary>
public sealed class RecoveryRow : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _isRestored;
    private string _stateText = "";

    internal RecoveryRow(RecoveryCandidate candidate)
    {
        Candidate = candidate;
    }

    internal RecoveryCandidate Candidate { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raising only on a real change keeps bound views from re-rendering on no-op
            // assignments. The property name comes from CallerMemberName in Raise.
            if (_isSelected != value) { _isSelected = value; Raise(); }
        }
    }

    public string StateText
    {
        get => _stateText;
        set
        {
            if (_stateText != value) { _stateText = value; Raise(); }
        }
    }

    public bool IsRestored
    {
        get => _isRestored;
        set
        {
            if (_isRestored != value) { _isRestored = value; Raise(); }
        }
    }

    /// <summary>The original name. Never dropped when it's missing — a missing name is itself information.</summary>
    public string DisplayName => Candidate.Name ?? "(no name was recorded for this file)";

    /// <summary>Size, format and where it was: one quiet line of the facts underneath the name.</summary>
    public string SubLine
    {
        get
        {
            // Size is always the first part, so the line is never empty. Optional parts follow,
            // joined by a spaced middle dot.
            var parts = new List<string> { DeepScanService.FormatSize(Candidate.SizeBytes) };
            if (!string.IsNullOrWhiteSpace(Candidate.DetectedFormat)) parts.Add(Candidate.DetectedFormat);
            if (Candidate.Modified is { } modified)
                parts.Add($"modified {modified:yyyy-MM-dd HH:mm} (as recorded)");
            // A bare root "/" says nothing about where the file was, so it is left out.
            if (!string.IsNullOrWhiteSpace(Candidate.ParentPath) && Candidate.ParentPath != "/")
                parts.Add(Candidate.ParentPath);
            if (Candidate.NameMayBeIncomplete)
                parts.Add("name may be incomplete");
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>The proof tier, in words.</summary>
    public string TierText => Candidate.Verdict.Tier switch
    {
        RecoveryTier.Verified => "Verified",
        RecoveryTier.ReadComplete => "Read complete",
        _ => "Read, unconfirmed"
    };

    /// <summary>The evidence in one plain sentence.</summary>
    public string Sentence => Candidate.Verdict.Sentence;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>One thing the scan looked at and could not vouch for.</summary>
public sealed class RefusalRow
{
    internal RefusalRow(RecoveryRefusal refusal)
    {
        Refusal = refusal;
    }

    internal RecoveryRefusal Refusal { get; }

    /// <summary>The original name. Never dropped when it's missing.</summary>
    public string DisplayName => Refusal.Name ?? "(no name was recorded for this file)";

    /// <summary>
    /// Without a known length, ClaimedSizeBytes is not shown at all. The word "recorded" marks the
    /// size as claimed, not measured.
    /// </summary>
    public string SubLine => (Refusal.LengthKnown
            ? DeepScanService.FormatSize(Refusal.ClaimedSizeBytes) + " recorded"
            : "size not known")
        + (!string.IsNullOrWhiteSpace(Refusal.ParentPath) && Refusal.ParentPath != "/"
            ? "  ·  " + Refusal.ParentPath
            : "");

    /// <summary>The reason, in one plain sentence.</summary>
    public string Sentence => Refusal.Sentence;

    /// <summary>The short reason, for a one-word column.</summary>
    public string ReasonText => ReasonLabel(Refusal);

    /// <summary>
    /// Arm order matters: the guarded ContentsGone arm must stay above the plain one, or every
    /// ContentsGone would read "Read back empty". "Contents gone" is claimed only when the evidence
    /// proves the data is unrecoverable.
    /// </summary>
    internal static string ReasonLabel(RecoveryRefusal refusal) => refusal.Reason switch
    {
        RefusalReason.ContentsGone when ProvesDataGone(refusal) => "Contents gone",
        RefusalReason.ContentsGone => "Read back empty",
        RefusalReason.BlocksReused => "Blocks reused",
        RefusalReason.CouldNotRead => "Unreadable",
        RefusalReason.ExtentImplausible => "Record damaged",
        _ => "Not established"
    };

    /// <summary>Whether the evidence proves this file's data is unrecoverable.</summary>
    internal static bool ProvesDataGone(RecoveryRefusal refusal)
        => RecoveryJudge.ProvesDataGone(refusal.Reason, refusal.Evidence, refusal.ClaimedSizeBytes);

    /// <summary>True when the contents were found gone and the evidence proves the data is unrecoverable.</summary>
    internal static bool ProvesContentsGone(RecoveryRefusal refusal)
        => refusal.Reason == RefusalReason.ContentsGone && ProvesDataGone(refusal);
}

/// <summary>One file a shadow copy still holds, as a row.</summary>
public sealed class SnapshotRow
{
    internal SnapshotRow(ShadowFile file)
    {
        File = file;
    }

    internal ShadowFile File { get; }

    public string Name => File.Name;

    public string OriginalPath => File.OriginalPath;

    /// <summary>
    /// ModifiedUtc is converted to local time for display. SnapshotAge is inserted as given.
    /// </summary>
    public string SubLine => $"{DeepScanService.FormatSize(File.SizeBytes)}  ·  "
        + $"from the copy taken {File.SnapshotAge}  ·  "
        + $"last changed {File.ModifiedUtc.ToLocalTime():yyyy-MM-dd HH:mm}";
}
