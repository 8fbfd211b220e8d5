using System.IO;
using TelneVia.Services;

namespace TelneVia.Models;

/// <summary>
/// A file found on a raw disk that the system itself records nothing about, carried through the
/// whole recovery path. Every instance passed through <see cref="TryFrom"/>, which is the only
/// way one is built, so holding one means what it measured is in this object: that the disk
/// held the whole file in one stretch, and that those bytes identify as a real file of a real
/// format by what they say rather than by the name they carry.
/// </summary>
internal sealed class RecoveryCandidate
{
    // These sentences are the refusals' contract, and the test pins its meaning rather than
    // its wording — the literals live here, together with the judge's.
    internal const string RecordFailedCheckSentence =
        "This file's record did not pass its own integrity check, so we cannot rely on what it says " +
        "about the file's contents, and we will not offer it.";

    internal const string NoUsableLengthSentence =
        "This file's record does not give a size we can use for it, so there is nothing for us to " +
        "read, and we will not offer it.";

    private RecoveryCandidate()
    { }

    public string? Name { get; private set; }

    public string ParentPath { get; private set; }

    public long ByteOffset { get; private set; }

    /// <summary>
    /// Bytes the source record carried inline (NTFS resident data); written to the restore
    /// verbatim instead of being read off the disk.
    /// </summary>
    public byte[]? SelfContainedBytes { get; private set; }

    /// <summary>
    /// The cluster runs the file occupies, in order, when it is fragmented; null means the
    /// one stretch at <see cref="ByteOffset"/>. The restore preflight checks the whole set
    /// against the free bitmap and the read stream concatenates it.
    /// </summary>
    public IReadOnlyList<(long ByteOffset, long Length)>? Extents { get; private set; }

    /// <summary>The number of bytes of the file, as the file's own record states.</summary>
    public long SizeBytes { get; private set; }

    /// <summary>
    /// When the file was last changed, as its own record states it; null when the record keeps
    /// no time of its own. Placed back on the restored file, since the bytes on disk cannot supply
    /// it — what is there now is what we just wrote.
    /// </summary>
    public DateTime? Modified { get; private set; }

    /// <summary>
    /// True when the record's own bytes omitted name parts (NTFS overflow lost in the sweep);
    /// the offer keeps the found stem and drops the suspect extension.
    /// </summary>
    public bool NameMayBeIncomplete { get; private set; }

    /// <summary>The drive the file was found on.</summary>
    public int SourceDiskNumber { get; private set; } = -1;

    /// <summary>The format recorded in that evidence, which is what the judge relied on.</summary>
    public string? DetectedFormat => Evidence.DetectedFormat;

    /// <summary>The evidence assembled along the way, exactly as the judge saw it.</summary>
    public RecoveryEvidence Evidence { get; private set; }

    /// <summary>The verdict the judge reached, carried with the candidate.</summary>
    public RecoveryVerdict Verdict { get; private set; }

    /// <summary>The SHA-256 (lowercase hex) over the full content span, computed over bytes
    /// actually read; empty unless the judge allowed recovery and reading succeeded.</summary>
    public string ContentSha256 { get; private set; } = "";

    /// <summary>The number of bytes the hash covers — end-of-data possibly before the file's named end.</summary>
    public long HashedBytes { get; private set; }

    /// <summary>
    /// Turns one catalogued file into a candidate or a refusal. This is the whole path for a file
    /// found on the disk: look, decide, and only say yes when something read off the disk agrees
    /// with what the claim says.
    /// </summary>
    public static bool TryFrom(
        RecoveryClaim claim,
        IRawReader reader,
        int sourceDiskNumber,
        out RecoveryCandidate? candidate,
        out RecoveryRefusal? refusal,
        long budget = 32L * 1024 * 1024,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(reader);

        // A content-only candidate carries no name the disk recorded, so no path must be
        // offered under one. Null is the only name a content-only claim may present.
        if (claim.Origin == OriginEvidence.ContentOnly && claim.Name is not null)
            throw new ArgumentException("A content-only candidate cannot carry a name: nothing on the disk named it.", nameof(claim));

        // Both out values start as null, so exactly one of them is set on every return path.
        candidate = null;
        refusal = null;

        // A record that failed its own check cannot be used even when its size and extents
        // read fine — the claim was never accepted, and no part of it is offered as fact.
        if (claim.RecordFailedCheck)
        {
            var failedEvidence = new RecoveryEvidence(
                claim.Origin, ExtentEvidence.NotEstablished, AllocationEvidence.NotChecked,
                ContentEvidence.NotRead, false, false, claim.NameHashValid, null, claim.StartClusterAmbiguous);
            // hadBytes follows the stated length even though nothing was read, because a failed
            // record may still claim a size.
            refusal = new RecoveryRefusal(claim.Name, claim.ParentPath, claim.Length,
                RefusalReason.Undetermined, RecordFailedCheckSentence, failedEvidence, claim.Length > 0);
            return false;
        }

        // A file whose length or layout lies beyond the scan's extent scope (an $ATTRIBUTE_LIST
        // truncated at the sector cap) measured nothing usable: no length to judge, no
        // first cluster to walk. The scope, not the record, is the constraint.
        if (claim.LayoutBeyondScope && !claim.RecordChecksumValid)
        {
            // Nothing in this record was accepted — the claim rests on the origin alone.
            var failedEvidence = new RecoveryEvidence(
                claim.Origin, ExtentEvidence.NotEstablished, AllocationEvidence.NotChecked,
                ContentEvidence.NotRead, false, false, claim.NameHashValid, null, claim.StartClusterAmbiguous);
            refusal = new RecoveryRefusal(
                claim.Name, claim.ParentPath, claim.Length,
                RefusalReason.Undetermined, RecordFailedCheckSentence,
                failedEvidence, claim.Length > 0);
            return false;
        }

        if (claim.LayoutBeyondScope)
        {
            // The start-cluster ambiguity is reported as false here, because the layout was never
            // walked.
            var scopeEvidence = new RecoveryEvidence(
                claim.Origin, ExtentEvidence.NotEstablished, AllocationEvidence.NotChecked,
                ContentEvidence.NotRead, false, claim.RecordChecksumValid, claim.NameHashValid,
                null, false);
            // This refusal's sentence is written here instead of taken from the judge, because the
            // cause is the scan's own reach rather than anything in the evidence.
            refusal = new RecoveryRefusal(
                claim.Name, claim.ParentPath, claim.Length, RefusalReason.LayoutBeyondScope,
                "This file's contents are catalogued in a part of the file table this scan doesn't read yet, " +
                "so we can't locate them. The record itself is fine — the limit is ours.",
                scopeEvidence, claim.Length > 0);
            return false;
        }

        // A file with no length has no contents to recover. Writing a 0-byte file and
        // letting it verify would be the tool promising a recovery it did not perform —
        // the same species of wrong answer as identifying an empty file by its name.
        if (claim.Length == 0)
        {
            var emptyEvidence = new RecoveryEvidence(
                claim.Origin, ExtentEvidence.NotEstablished, AllocationEvidence.NotChecked,
                ContentEvidence.NotRead, false, claim.RecordChecksumValid, claim.NameHashValid,
                null, claim.StartClusterAmbiguous);
            // hadBytes is false because a zero length gives nothing that could have been read.
            refusal = new RecoveryRefusal(claim.Name, claim.ParentPath, claim.Length,
                RefusalReason.Undetermined, NoUsableLengthSentence,
                emptyEvidence, false);
            return false;
        }

        // Everything below trusts these extents, so a single one that is not real stops the lot.
        bool extentsOk;
        // A file may fill a fragmented stretch completely, and often does; owning the whole of
        // every stretch is not a requirement. What is required is that the stretches can hold
        // the file — neither negative nor past the end of the disk — and the stream then reads
        // from them first to last, exactly as the filesystem laid them down.
        if (claim.Extents is { } runs)
        {
            long capacity = 0L;
            // An empty run list gives no place to read from, so it is refused even though the loop
            // below would not run.
            extentsOk = runs.Count > 0 && claim.Length > 0;
            foreach (var (offset, length) in runs)
            {
                // Written as a subtraction so that a huge length cannot overflow when added to the
                // offset. For example, offset 4096 on a 1 MiB disk allows a length of at most
                // 1,044,480 bytes.
                if (offset < 0 || length <= 0 || offset > reader.LengthBytes || length > reader.LengthBytes - offset)
                {
                    extentsOk = false;
                    break;
                }
                capacity += length;
            }
            // Capacity is the sum of all the runs. Runs of 4096 and 8192 bytes can hold a
            // 10,000-byte file but not a 12,289-byte one. Any space left over in the last run is
            // simply not read.
            extentsOk = extentsOk && claim.Length <= capacity;
        }
        else
        {
            // This is the same overflow-free bound as in the fragmented case, applied to the
            // single stretch at ByteOffset.
            extentsOk = claim.Length > 0 && claim.ByteOffset >= 0 && claim.ByteOffset <= reader.LengthBytes
                        && claim.Length <= reader.LengthBytes - claim.ByteOffset;
        }
        if (!extentsOk)
        {
            // The arithmetic, not the evidence we collected, is the thing that failed.
            var badExtent = new RecoveryEvidence(
                claim.Origin, claim.Extent, AllocationEvidence.Unusable, ContentEvidence.NotRead,
                false, claim.RecordChecksumValid, claim.NameHashValid, null, claim.StartClusterAmbiguous);
            // The judge is still asked, through BuildRefusal, so that this refusal's reason and
            // sentence match those of every refusal the judge decides.
            refusal = BuildRefusal(claim, badExtent);
            return false;
        }
        // SelfContained passes this check because its bytes come from the record itself, not from
        // clusters that someone else might own.
        if (claim.Allocation != AllocationEvidence.Free && claim.Allocation != AllocationEvidence.SelfContained)
        {
            // The first cluster is somebody else's, so reading from it would hand over
            // other files' bytes under this name. Stop before the read.
            var inhabited = new RecoveryEvidence(
                claim.Origin, claim.Extent, claim.Allocation, ContentEvidence.NotRead,
                false, claim.RecordChecksumValid, claim.NameHashValid, null, claim.StartClusterAmbiguous);
            refusal = BuildRefusal(claim, inhabited);
            return false;
        }

        // Only the size the file's own record states may be read.
        ContentFinding finding;
        try
        {
            using Stream contents = claim.Extents is { } fragments
                ? new MultiExtentStream(reader, fragments, claim.Length)
                : new ExtentStream(reader, claim.ByteOffset, claim.Length);
            // The stream is capped at claim.Length, so the inspector never sees bytes past the
            // size the record states.
            finding = ContentInspector.Inspect(contents, budget, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation has to reach the caller. Without this rethrow, the catch below would
            // turn a cancel into an Unreadable finding and a refusal.
            throw;
        }
        catch (Exception)
        {
            // Any other read failure becomes evidence and goes to the judge, so a bad stretch of
            // disk produces a refusal instead of an exception. A HashedBytes of 0 also keeps the
            // hash check further down from passing.
            finding = new ContentFinding(ContentEvidence.Unreadable, null, false, null, 0L);
        }

        var evidence = new RecoveryEvidence(
            claim.Origin, claim.Extent, claim.Allocation, finding.Evidence, finding.ReadInFull,
            claim.RecordChecksumValid, claim.NameHashValid, finding.Format, claim.StartClusterAmbiguous);
        // The judge receives the claimed length, not HashedBytes, so it can weigh how much of the
        // stated file the read covered.
        var verdict = RecoveryJudge.Judge(evidence, claim.Length);

        if (!verdict.CanRecover)
        {
            refusal = new RecoveryRefusal(
                claim.Name, claim.ParentPath, claim.Length, verdict.Reason,
                verdict.Sentence, evidence, hadBytes: true);
            return false;
        }

        // This runs only after a verdict that allows recovery. The candidate's seal is the digest,
        // so a candidate is never built without one.
        if (string.IsNullOrEmpty(finding.Sha256) || finding.HashedBytes <= 0)
        {
            // A verdict that allows recovery but arrives without the content digest is our own
            // defect; refuse honestly rather than offering bytes nobody verified.
            var unhashed = new RecoveryEvidence(
                claim.Origin, claim.Extent, claim.Allocation, ContentEvidence.Unreadable,
                false, claim.RecordChecksumValid, claim.NameHashValid, finding.Format,
                claim.StartClusterAmbiguous);
            refusal = BuildRefusal(claim, unhashed);
            return false;
        }

        // This is the only point where a candidate is created. Every field is copied from a claim
        // or finding that has passed every check above.
        candidate = new RecoveryCandidate
        {
            Name = claim.Name,
            NameMayBeIncomplete = claim.NameMayBeIncomplete,
            ParentPath = claim.ParentPath,
            Extents = claim.Extents,
            ByteOffset = claim.ByteOffset,
            SelfContainedBytes = claim.SelfContainedBytes,
            SizeBytes = claim.Length,
            Modified = claim.Modified,
            SourceDiskNumber = sourceDiskNumber,
            Evidence = evidence,
            Verdict = verdict,
            ContentSha256 = finding.Sha256,
            HashedBytes = finding.HashedBytes
        };
        return true;
    }

    /// <summary>
    /// The failures before the content read occur where the judge is never consulted, so the
    /// refusal still names the reason the judge would give — asking it keeps the sentence and
    /// the reason in step with every other refusal this process makes.
    /// </summary>
    private static RecoveryRefusal BuildRefusal(RecoveryClaim claim, RecoveryEvidence evidence)
    {
        var verdict = RecoveryJudge.Judge(evidence, claim.Length);
        // hadBytes is true here even for refusals made before the read, because these claims have
        // a length greater than zero and extents that were examined.
        return new RecoveryRefusal(
            claim.Name, claim.ParentPath, claim.Length, verdict.Reason, verdict.Sentence,
            evidence, hadBytes: true);
    }

    /// <summary>
    /// Reads the restored file back and proves the content seal before anyone is told it exists.
    ///
    /// A file that silently fails to appear — disk full, the drive revoking the volume, the
    /// write dying in the filter driver — must not leave a success notice behind it. Size and
    /// the full-content SHA-256 are the two facts this tool must be able to stand behind.
    /// </summary>
    public bool ConfirmRestoredFile(string path, string expectedFullSha256, out string reason)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                reason = "The restored file is not there.";
                return false;
            }

            // Comparing sizes first is cheap and catches a truncated or padded write without
            // hashing the whole file.
            if (info.Length != SizeBytes)
            {
                reason = $"The restored file is {info.Length:N0} bytes; we read {SizeBytes:N0} from the drive.";
                return false;
            }

            // FileShare.Read lets other readers open the file during the check, but no writer can
            // change it mid-hash.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var sha = System.Security.Cryptography.SHA256.Create();
            var buf = new byte[256 * 1024];
            long remaining = SizeBytes;
            // Only SizeBytes bytes are hashed. The length check above has already made the file
            // exactly that long, so a short read here means the file changed or the read failed
            // partway.
            while (remaining > 0)
            {
                // The cast is safe because the value never exceeds the buffer's 256 KiB.
                int want = (int)Math.Min(buf.Length, remaining);
                int got = fs.Read(buf, 0, want);
                if (got <= 0)
                {
                    reason = "The restored file ended sooner than expected.";
                    return false;
                }

                sha.TransformBlock(buf, 0, got, null, 0);
                remaining -= got;
            }

            // The empty final block closes the digest. sha.Hash stays unset until this call.
            sha.TransformFinalBlock([], 0, 0);
            string actual = Convert.ToHexString(sha.Hash ?? []);
            // The comparison ignores case because Convert.ToHexString yields uppercase while the
            // stored digest is lowercase hex.
            if (!actual.Equals(expectedFullSha256, StringComparison.OrdinalIgnoreCase))
            {
                reason = "The restored file does not match the bytes we read from the drive.";
                return false;
            }

            reason = "";
            return true;
        }
        catch (Exception ex)
        {
            // Every exception is reported as a failed confirmation, so a restore that cannot be
            // read back never counts as confirmed.
            reason = $"We could not read the restored file back to check it: {ex.Message}";
            return false;
        }
    }
}
