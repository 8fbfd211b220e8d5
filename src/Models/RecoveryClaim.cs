using TelneVia.Services;

namespace TelneVia.Models;

/// <param name="Name">The file's own name as the disk stored it. Null when nothing on the
/// disk named the file — only the origin and extent evidence established it.</param>
internal sealed record RecoveryClaim(
    string? Name,
    string ParentPath,
    long ByteOffset,
    long Length,
    OriginEvidence Origin,
    ExtentEvidence Extent,
    AllocationEvidence Allocation,
    bool RecordChecksumValid,
    bool NameHashValid,
    DateTime? Modified,
    byte[]? SelfContainedBytes = null,
    bool LayoutBeyondScope = false,
    IReadOnlyList<(long ByteOffset, long Length)>? Extents = null,
    // The first cluster came from a source the filesystem's own structures hadn't confirmed
    // (follows a proven run, find-based). Tailings reject; the recoverer consults the volume
    // bitmap when present.
    bool StartClusterAmbiguous = false,
    bool NameMayBeIncomplete = false,
    bool RecordFailedCheck = false);
