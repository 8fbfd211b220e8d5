/*
 * Supplies a raw sector reader contract and the evidence, tier and refusal values that grade a
 * recovery's extent, allocation, content and origin, plus the result of listing snapshots.
 */
namespace TelneVia.Services;

internal interface IRawReader
{
    int BytesPerSector { get; }
    long LengthBytes { get; }
    int Read(long offset, byte[] buffer, int count);
}

internal enum ExtentEvidence
{
    NotEstablished,
    Inferred,
    RecordedContiguous,
    ContiguousByFormat,
    ChainFollowed,
}

internal enum AllocationEvidence { NotChecked, Unusable, Reused, Free, SelfContained }

internal enum ContentEvidence
{
    NotRead,
    Unreadable,
    Blank,
    NonTrivial,
    FormatConsistent,
    StructurallyComplete,
    ChecksumVerified,
}

internal enum OriginEvidence { Unknown, ContentOnly, DirectoryRecord, FilesystemRecord }

/// <summary>
/// RecoveryTier's zero default is Refused and RefusalReason's is Undetermined, so an unset grade
/// reads as a refusal with no stated reason.
/// </summary>
internal enum RecoveryTier { Refused, ReadUnconfirmed, ReadComplete, Verified }

internal enum RefusalReason
{
    Undetermined,
    ContentsGone,
    BlocksReused,
    CouldNotRead,
    ExtentImplausible,
    NoNameAndNoContent,
    LayoutBeyondScope,
}

internal enum ShadowListOutcome { CouldNotList, NoSnapshots, Ok }
