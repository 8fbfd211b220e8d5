using System;
using System.Collections.Generic;

namespace TelneVia.Services;

internal sealed record ShadowCopy(string DeviceObject, string ForVolume, DateTime? CreatedUtc)
{
    /// <summary>Human-scale age for the panel.</summary>
    public string Age
    {
        get
        {
            if (CreatedUtc is not { } created) return "date unknown";
            var span = DateTime.UtcNow - created;
            // Buckets are checked largest first, with whole units truncated: 50 hours reads "2
            // days ago", 30 hours "yesterday", 90 minutes "less than an hour ago". A future
            // creation time gives a negative span and also lands in the last bucket.
            return span.TotalDays >= 2 ? $"{(int)span.TotalDays} days ago"
                 : span.TotalDays >= 1 ? "yesterday"
                 : span.TotalHours >= 2 ? $"{(int)span.TotalHours} hours ago"
                 : "less than an hour ago";
        }
    }
}

internal sealed record ShadowListing(ShadowListOutcome Outcome, List<ShadowCopy> Snapshots)
{
    /// <summary>
    /// The snapshot list is empty here, never null.
    /// </summary>
    public static ShadowListing Failed() => new(ShadowListOutcome.CouldNotList, new());
}

/// <summary>
/// Kept honest: a search that died on its file cap or skipped a subtree
/// must not read as proof the files are gone.
/// </summary>
internal sealed record ShadowSearchResult(
    List<ShadowFile> Hits, IReadOnlyList<string> FoldersSearched,
    bool HitFileCap, int SubtreesRefused)
{
    /// <summary>
    /// Any refused subtree or a reached file cap makes the search incomplete, so missing hits prove
    /// nothing.
    /// </summary>
    public bool Complete => !HitFileCap && SubtreesRefused == 0;
}

internal sealed record ShadowFile(
    string SnapshotPath, string OriginalPath, string Name,
    long SizeBytes, DateTime ModifiedUtc, DateTime? SnapshotTakenUtc,
    string SnapshotAge);
