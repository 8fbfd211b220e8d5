using TelneVia.Services;

namespace TelneVia.Models;

/// <summary>
/// A file found on a raw disk that <see cref="RecoveryCandidate.TryFrom"/> would not offer,
/// with the reason and the evidence the judge saw. Kept so the page can say what was found
/// and why it is not offered, rather than letting it vanish.
/// </summary>
/// <param name="Name">The name the disk recorded; null when nothing named the file.</param>
/// <param name="ClaimedSizeBytes">The size the file's record states; never measured.</param>
internal sealed record RecoveryRefusal(
    string? Name,
    string ParentPath,
    long ClaimedSizeBytes,
    RefusalReason Reason,
    string Sentence,
    RecoveryEvidence Evidence)
{
    /// <param name="hadBytes">Whether the record stated a length worth showing.</param>
    public RecoveryRefusal(string? name, string parentPath, long claimedSizeBytes, RefusalReason reason,
        string sentence, RecoveryEvidence evidence, bool hadBytes)
        : this(name, parentPath, claimedSizeBytes, reason, sentence, evidence)
        => LengthKnown = hadBytes;

    /// <summary>
    /// False when the record gave no length to show, so the row says "size not known" instead
    /// of presenting 0 bytes as a fact.
    /// </summary>
    public bool LengthKnown { get; init; }
}
