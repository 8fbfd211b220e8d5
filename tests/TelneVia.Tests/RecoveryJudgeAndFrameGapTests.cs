/*
 * Checks two rule helpers on hand-built inputs. RecoveryJudge.Judge refuses evidence that never
 * read the contents or cannot place the file's start. FrameGapRules.Top skips NotEstablished even
 * when it has the most seconds.
 */
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class RecoveryJudgeAndFrameGapTests
{
    [Fact]
    public void RecoveryRefusesUnreadContentsAndAFileWithNoKnownPlace()
    {
        // Blocks free and vouched for, but never read: nothing may be offered.
        var unread = new RecoveryEvidence(OriginEvidence.FilesystemRecord, ExtentEvidence.ChainFollowed,
            AllocationEvidence.Free, ContentEvidence.NotRead, false, true, true, "");
        var v = RecoveryJudge.Judge(unread, 4096);
        Assert.False(v.CanRecover);
        Assert.Equal(RefusalReason.CouldNotRead, v.Reason);

        // Readable contents, but where the file starts is unknown.
        var placeless = unread with { Origin = OriginEvidence.Unknown, Content = ContentEvidence.NonTrivial, ContentReadInFull = true };
        v = RecoveryJudge.Judge(placeless, 4096);
        Assert.False(v.CanRecover);
        Assert.Equal(RefusalReason.Undetermined, v.Reason);
    }

    [Fact]
    public void FrameGapTopNeverNamesAnUnestablishedGap()
    {
        var seconds = new Dictionary<FrameGap, double>
        {
            [FrameGap.NotEstablished] = 30,
            [FrameGap.NotOnScreen] = 10,
        };
        Assert.Equal(FrameGap.NotOnScreen, FrameGapRules.Top(seconds));
    }
}
