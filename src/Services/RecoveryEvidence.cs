
/*
 * Turns what was learned about one file on a volume into a recovery verdict and a list of
 * plain-language evidence lines. Judge applies its checks in a fixed order, and the first failing
 * check decides the tier, the reason and the sentence shown to the person. ProvesDataGone and
 * RecordVouchesForBlocks only decide whether a refusal can be stated as proof or just as a
 * refusal. Explain and ContentLine describe each piece of evidence on its own and never consult
 * the verdict.
 */
namespace TelneVia.Services;

// Two plain records, kept apart because they play different roles.
//
// RecoveryEvidence is what one file read on a volume can say about itself: what each field is worth,
// whether some other structure vouched for it, and how much of the file was actually checked. It has
// nothing of its own to say about verdicts.
//
// RecoveryVerdict is the conclusion drawn from that evidence, together with why.
internal readonly record struct RecoveryEvidence(
    OriginEvidence Origin,
    ExtentEvidence Extent,
    AllocationEvidence Allocation,
    ContentEvidence Content,
    bool ContentReadInFull,
    bool RecordChecksumValid,
    bool NameHashValid,
    string DetectedFormat,
    bool StartAmbiguous = false);

/// <summary>
/// Recoverable tiers always carry RefusalReason.Undetermined, so Reason only has meaning when Tier
/// is Refused.
/// </summary>
internal readonly record struct RecoveryVerdict(RecoveryTier Tier, RefusalReason Reason, string Sentence)
{
    /// <summary>
    /// True for every non-refused tier, including ReadUnconfirmed, so recoverable does not mean
    /// confirmed.
    /// </summary>
    public bool CanRecover => Tier != RecoveryTier.Refused;
}

/// <summary>
/// Stateless. Every result depends only on the evidence and the length passed in.
/// </summary>
internal static class RecoveryJudge
{
    // Proof that the data is gone only counts when the record itself vouches for the blocks it names.
    internal static bool ProvesDataGone(RefusalReason reason, RecoveryEvidence e, long lengthBytes)
    {
        // Without a vouching record, neither reason can be proven, whatever the allocation or
        // content says.
        var trusts = RecordVouchesForBlocks(e);
        if (!trusts)
            return false;
        // Only ContentsGone and BlocksReused can ever be proven, and any other reason returns
        // false. ContentsGone also needs more than one byte. For example, with lengthBytes 1, a
        // blank, free, fully read file still returns false.
        return reason switch
        {
            RefusalReason.ContentsGone => e.Allocation == AllocationEvidence.Free && e.Content == ContentEvidence.Blank
                && e.ContentReadInFull && lengthBytes > 1,
            RefusalReason.BlocksReused => e.Allocation == AllocationEvidence.Reused,
            _ => false,
        };
    }

    // The record vouches for its blocks when its extent was stated by the filesystem, its start is not
    // ambiguous, and its own checksum matched.
    private static bool RecordVouchesForBlocks(RecoveryEvidence e) =>
        e.Extent is ExtentEvidence.ContiguousByFormat or ExtentEvidence.ChainFollowed
            && !e.StartAmbiguous && e.RecordChecksumValid;

    /// <summary>
    /// The order of checks matters. Allocation is checked first, then readability, then blankness,
    /// then whether the extent is known, and only then the quality of the content. A later branch
    /// can assume every earlier one passed.
    /// </summary>
    public static RecoveryVerdict Judge(RecoveryEvidence e, long lengthBytes)
    {
        // Checked before Reused, so a record pointing off the volume is reported as implausible
        // rather than as overlapping another file.
        if (e.Allocation == AllocationEvidence.Unusable)
            return new RecoveryVerdict(RecoveryTier.Refused, RefusalReason.ExtentImplausible,
                "The record points outside this volume, so it does not describe a file we can read.");

        // Reuse is always refused. ProvesDataGone only chooses between the sentence that asserts
        // the blocks belong to another file and the weaker one.
        if (e.Allocation == AllocationEvidence.Reused)
            return new RecoveryVerdict(RecoveryTier.Refused, RefusalReason.BlocksReused, ProvesDataGone(RefusalReason.BlocksReused, e, lengthBytes)
                ? "Another file now owns at least one of the blocks this file used. Whatever is stored there belongs to that file, not to this one, so we will not offer it."
                : "Another file now occupies at least one of the blocks we checked for this one, so we will not offer it. The record cannot confirm this file's data was in those blocks.");

        // By this point Unusable and Reused have returned, so this catches any remaining
        // allocation state, such as blocks that were never checked.
        if (e.Allocation is not (AllocationEvidence.Free or AllocationEvidence.SelfContained))
            return new RecoveryVerdict(RecoveryTier.Refused, RefusalReason.Undetermined,
                "We could not establish whether anything else is using these blocks, so we will not offer this file.");

        // Unread content is refused before blankness is tested, because blank and unread must not
        // be confused.
        if (e.Content is ContentEvidence.NotRead or ContentEvidence.Unreadable)
            return new RecoveryVerdict(RecoveryTier.Refused, RefusalReason.CouldNotRead,
                "We could not read these blocks, so we cannot tell you what is in them.");

        // Contents held inside the record itself, read in full from a record whose checksum matched.
        var selfContainedBlank =
            e.Content == ContentEvidence.Blank && e.Allocation == AllocationEvidence.SelfContained
            && e.ContentReadInFull && e.RecordChecksumValid;

        // A self-contained blank that was fully read from a record with a valid checksum skips
        // this refusal and is offered later as ReadUnconfirmed.
        if (e.Content == ContentEvidence.Blank && !selfContainedBlank)
        {
            // The strongest refusal, used only when the record vouches for free blocks that were
            // read in full and came back blank.
            if (ProvesDataGone(RefusalReason.ContentsGone, e, lengthBytes))
                return new RecoveryVerdict(RecoveryTier.Refused, RefusalReason.ContentsGone,
                    "These blocks read back empty. The record survived but the data did not — this is what a file looks like after the drive has discarded it.");
            // This is reached for lengths of one or less, because ProvesDataGone rejects those
            // lengths. The file is refused as undetermined rather than as gone.
            if (lengthBytes <= 1)
                return new RecoveryVerdict(RecoveryTier.Refused, RefusalReason.Undetermined,
                    "This file is only one byte long, which gives our check nothing to compare it against, so we could not establish whether it survived and will not offer it.");
            // The blocks were read in full and are blank, but the record does not vouch for them,
            // so the sentence stops short of claiming the data is gone.
            if (e.ContentReadInFull)
                return new RecoveryVerdict(RecoveryTier.Refused, RefusalReason.ContentsGone,
                    "Everything we read for this file came back empty, so we will not offer it. That alone does not show its data is gone.");
            // Only part of the file was read. The wording names the sampled amount and, when the
            // record does not vouch for its blocks, stresses that the bytes came from where the
            // record points.
            return new RecoveryVerdict(RecoveryTier.Refused, RefusalReason.ContentsGone, RecordVouchesForBlocks(e)
                ? $"We checked the first {SampledPrefix} of this file and every byte there came back empty, so we will not offer it. That alone does not show its data is gone."
                : $"We checked the first {SampledPrefix} at the place this file's record points to, and every byte there came back empty, so we will not offer it. That alone does not show its data is gone.");
        }

        // A file whose start or end is unknown cannot be tied to any blocks.
        if (e.Origin == OriginEvidence.Unknown || e.Extent == ExtentEvidence.NotEstablished)
            return new RecoveryVerdict(RecoveryTier.Refused, RefusalReason.Undetermined,
                "We could not establish where this file starts and ends, so we will not offer it.");

        // The fallback covers RecordedContiguous and Inferred; NotEstablished was refused just
        // above.
        var chain = e.Extent switch
        {
            ExtentEvidence.ContiguousByFormat => "The filesystem recorded this file as unbroken",
            ExtentEvidence.ChainFollowed      => "Its allocation was followed link by link",
            _                                 => "Its start and length come from a directory record",
        };

        // Partial reads cap the file at ReadUnconfirmed before any content quality is considered.
        // Even ChecksumVerified content that was not read in full lands here.
        if (!e.ContentReadInFull)
            return new RecoveryVerdict(RecoveryTier.ReadUnconfirmed, RefusalReason.Undetermined,
                $"This file is large enough that we checked parts of it rather than all of it: the blocks hold real data and nothing else has claimed them. {chain}. Recovering it will read every byte, and you will be told if any of it could not be read.");

        // Reached only after the origin and extent checks pass, because the blank branch above let
        // this case through.
        if (selfContainedBlank)
            return new RecoveryVerdict(RecoveryTier.ReadUnconfirmed, RefusalReason.Undetermined,
                "Read every byte from the file's own record, where its contents are stored. Every byte has the same value, and that is what the record holds for this file.");

        // Verified is the only tier backed by checksums inside the file, and it requires a full
        // read.
        if (e.Content == ContentEvidence.ChecksumVerified)
            return new RecoveryVerdict(RecoveryTier.Verified, RefusalReason.Undetermined,
                $"Read every byte and recomputed the checksums stored inside the file — they all matched. {chain}.");

        if (e.Content == ContentEvidence.StructurallyComplete)
        {
            // ReadComplete sits between Verified and ReadUnconfirmed. The structure is whole, but
            // the format has no checksum to confirm it.
            return new RecoveryVerdict(RecoveryTier.ReadComplete, RefusalReason.Undetermined,
                $"Read every byte. The {Describe(e.DetectedFormat)} structure runs complete from the first " +
                $"byte to the last. {chain}. This format stores no checksum of its own, so that is as " +
                "far as checking can go.");
        }

        // The structure starts correctly but ends early, so the file is offered but not confirmed.
        if (e.Content == ContentEvidence.FormatConsistent)
        {
            // Valid structural bytes at the recorded position with the end missing.
            return new RecoveryVerdict(RecoveryTier.ReadUnconfirmed, RefusalReason.Undetermined,
                $"Read every byte. The start is a valid {Describe(e.DetectedFormat)}, but its structure " +
                $"does not run through to the end of the file, so the tail is missing or has been written over. {chain}.");
        }

        // Ambiguous start: real bytes at the recorded offset, but they could belong to a different file.
        if (e.StartAmbiguous)
        {
            // StartAmbiguous is consulted only after the recognised-content branches, so a
            // verified or structurally checked format takes precedence over an ambiguous start.
            return new RecoveryVerdict(RecoveryTier.ReadUnconfirmed, RefusalReason.Undetermined,
                $"Real data was read at the recorded position, but this format destroys part of a deleted file's " +
                $"starting-block number on a volume this large, so we cannot confirm these bytes are this file's. " +
                $"Nothing we recognise is in them to settle it. {chain}.");
        }

        // The fallback, for content that is non-trivial but unrecognised, with an unambiguous
        // start.
        return new RecoveryVerdict(RecoveryTier.ReadUnconfirmed, RefusalReason.Undetermined,
            $"Read every byte and found real data, but nothing we recognise, so we cannot tell you whether it is complete. {chain}.");
    }

    /// <summary>
    /// A missing or blank format name reads as "file", giving for example "The file structure runs
    /// complete".
    /// </summary>
    private static string Describe(string format) => string.IsNullOrWhiteSpace(format) ? "file" : format;

    // The amount read for files too large to be read in full.
    internal static string SampledPrefix => $"{256L:N0} MB";

    /// <summary>
    /// Always yields four lines in a fixed order (origin, extent, allocation, content), followed by
    /// up to two warnings.
    /// </summary>
    public static IReadOnlyList<string> Explain(RecoveryEvidence e)
    {
        // Each switch has a default line, so an unlisted enum value still produces a line instead
        // of failing.
        var lines = new List<string>
        {
            e.Origin switch
            {
                OriginEvidence.FilesystemRecord => "Named by a filesystem record.",
                OriginEvidence.DirectoryRecord => "Named by a directory entry.",
                OriginEvidence.ContentOnly => "No name survives anywhere — found by its content alone.",
                _ => "Source of this entry not established.",
            },
            e.Extent switch
            {
                ExtentEvidence.ChainFollowed => "End of file: allocation chain followed link by link.",
                ExtentEvidence.ContiguousByFormat => "End of file: the filesystem recorded it as unbroken.",
                ExtentEvidence.RecordedContiguous => "End of file: from the record's length, assuming it was never fragmented.",
                ExtentEvidence.Inferred => "End of file: chosen by us, not stated anywhere on the disk.",
                _ => "End of file not established.",
            },
            e.Allocation switch
            {
                AllocationEvidence.Free => "Blocks: all still free.",
                AllocationEvidence.SelfContained => "Blocks: none — the contents are held inside the file's own record.",
                AllocationEvidence.Reused => "Blocks: at least one is in use by another file.",
                AllocationEvidence.Unusable => "Blocks: outside this volume, or the allocation map could not be read.",
                _ => "Blocks: not checked.",
            },
            ContentLine(e),
        };

        // A warning is added only on failure. A matching checksum adds no line.
        if (!e.RecordChecksumValid)
            lines.Add("The record's own checksum did not match — part of it may have been overwritten.");
        // A name hash mismatch casts doubt only on the name, not on the contents.
        if (!e.NameHashValid)
            lines.Add("The stored name hash did not match the name we read, so the name may not be right.");

        return lines;
    }

    /// <summary>
    /// A partial read overrides the content kind. For example, ChecksumVerified with
    /// ContentReadInFull false still shows the sampled line. NotRead and Unreadable keep their own
    /// lines whether or not the read was full.
    /// </summary>
    private static string ContentLine(RecoveryEvidence e)
    {
        // Content that was read only in part gets the sampled line, unless nothing could be read at all.
        var sampled = !e.ContentReadInFull
            && e.Content is not (ContentEvidence.NotRead or ContentEvidence.Unreadable);
        // Blank content is worded differently for self-contained files, where identical bytes are
        // what the record holds rather than a sign of loss.
        return sampled
            ? "Contents: sampled, not read in full — this file is past the scan's read budget."
            : e.Content switch
            {
                ContentEvidence.ChecksumVerified => "Contents: read in full, checksums inside the file recomputed and matched.",
                ContentEvidence.StructurallyComplete => "Contents: read in full, structure complete start to end.",
                ContentEvidence.FormatConsistent => "Contents: read in full, structure incomplete towards the end.",
                ContentEvidence.NonTrivial => "Contents: read in full, format not recognised.",
                ContentEvidence.Blank => e.Allocation == AllocationEvidence.SelfContained
                                           ? "Contents: read in full from the file's own record, every byte the same value."
                                           : "Contents: read in full, every byte empty.",
                ContentEvidence.Unreadable => "Contents: could not be read.",
                _ => "Contents: not read.",
            };
    }
}
