using TelneVia.Models;
using TelneVia.Services;
using Xunit;
using static TelneVia.Services.DefenderService;

namespace TelneVia.Tests;

public class DefenderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("protect-").FullName;
    private string Record => Path.Combine(_dir, "hardening_backup.json");
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    private static DefenderHardeningOption Option(string id) => NewHardeningList().Single(o => o.Id == id);

    [Fact]
    public void VerdictNeverClaimsProtectionItCannotSee()
    {
        DefenderVerdict Judge(DefenderStatus s) { ComputeVerdict(s); return s.Verdict; }
        Assert.Equal(DefenderVerdict.Unknown, Judge(new() { ReadSucceeded = false, RealTimeProtectionEnabled = true }));
        Assert.Equal(DefenderVerdict.Protected, Judge(new() { ReadSucceeded = true, RealTimeProtectionEnabled = true, AmRunningMode = "Normal" }));
        // Passive mode with real-time on is not Defender protecting; a third party must be named.
        Assert.Equal(DefenderVerdict.ProtectedByThirdParty,
            Judge(new() { ReadSucceeded = true, RealTimeProtectionEnabled = true, AmRunningMode = "Passive Mode", ThirdPartyAvName = "Other AV" }));
        // An unread third-party list leaves it unconfirmed, never "needs attention".
        Assert.Equal(DefenderVerdict.Unconfirmed, Judge(new() { ReadSucceeded = true, ThirdPartyQueryFailed = true }));
        Assert.Equal(DefenderVerdict.AttentionNeeded, Judge(new() { ReadSucceeded = true }));

        // productState 0x061100: scanner on, definitions up to date; Defender's own entry never counts.
        var av = OtherAntivirusEntry("Other AV", null, 0x061100)!;
        Assert.True(av.IsEnabled && av.IsUpToDate);
        Assert.False(OtherAntivirusEntry("Other AV", null, 0x060110)!.IsEnabled);
        Assert.Null(OtherAntivirusEntry("Some name", "{d68ddc3a-831f-4fae-9e44-da132c1acf46}", 0x061100));
    }

    [Fact]
    public void FolderScanPathKeepsEveryKindOfSingleQuoteInsideItsString()
    {
        // PowerShell ends a '…' string at a typographic quote as well as at ', so each is doubled.
        Assert.Equal("C:\\Bob''s \u2018\u2018old \u2019\u2019games\u2019\u2019", EscapePs("C:\\Bob's \u2018old \u2019games\u2019"));
    }

    [Fact]
    public void HardeningReadBackJudgesApplyByStrictnessAndRevertByExactValue()
    {
        var cfa = Option("cfa");
        // Block (1) is stricter than the Audit (2) this build applies.
        Assert.Equal(HardeningResult.Done, JudgeReadBack(cfa, apply: true, "2", now: "1", exit: 0));
        Assert.Equal(HardeningResult.NotApplied, JudgeReadBack(cfa, apply: true, "2", now: "0", exit: 0));
        Assert.Equal(HardeningResult.WriteFailed, JudgeReadBack(cfa, apply: false, "0", now: "1", exit: 1));
        Assert.Equal(HardeningResult.Unconfirmed, JudgeReadBack(cfa, apply: false, "0", now: null, exit: 0));
        Assert.True(IsAtLeastHardened(Option("sample"), "3"));
        Assert.False(IsAtLeastHardened(Option("pua"), "2"));
        // Only a refused Apply that itself created the record entry has nothing to undo.
        Assert.True(ApplyChangedNothing(true, HardeningResult.NotApplied, 0, recordedNow: true));
        Assert.False(ApplyChangedNothing(true, HardeningResult.NotApplied, 0, recordedNow: false));
        Assert.False(ApplyChangedNothing(true, HardeningResult.WriteFailed, -1, recordedNow: true));
    }

    [Fact]
    public void HardeningRecordKeepsTheFirstOriginalAndSetsADamagedOneAside()
    {
        var first = RecordCapture(Record, "pua", "0");
        Assert.True(first.Added);
        // A later Apply after an outside change still restores what was there before the first.
        var second = RecordCapture(Record, "pua", "2");
        Assert.Equal(("0", false), (second.Original, second.Added));
        var options = NewHardeningList();
        Assert.True(TryLoadHardeningDict(Record, out var dict));
        Hydrate(options, dict);
        Assert.Equal(new[] { "pua" }, options.Where(o => o.BeforeStateCaptured).Select(o => o.Id));

        File.WriteAllText(Record, "{ not json");
        // A revert that changes nothing peeks without moving the record.
        Assert.Null(ReadOriginal(Record, "pua", setAsideIfDamaged: false).SetAside);
        Assert.True(File.Exists(Record));
        var damaged = RecordCapture(Record, "maps", "0");
        Assert.Null(damaged.Original);
        Assert.True(File.Exists(damaged.SetAside) && !File.Exists(Record));
        Assert.Equal(HardeningResult.RecordSetAside, NothingChangedResult(damaged.Read, damaged.SetAside));
    }

    [Fact]
    public void RevertForgetsOnlyWhatWasPutBack()
    {
        File.WriteAllText(Record, """{"maps":"0","pua":"2","cfa":"bad"}""");
        // pua was captured again since ("2" no longer the restored "0"), so it stays on record; the
        // malformed entry goes with the put-back one.
        Assert.True(ForgetOriginals(Record, new Dictionary<string, string> { ["maps"] = "0", ["pua"] = "0" }));
        Assert.True(TryLoadHardeningDict(Record, out var left));
        Assert.Equal(new[] { "pua" }, left.Keys);
        Assert.True(ForgetOriginals(Record, new Dictionary<string, string> { ["pua"] = "2" }));
        Assert.False(File.Exists(Record));

        // A revert that stopped part way never reads as all accounted for.
        Assert.True(new DefenderRevertResult(3, 2, 0, 1).AllAccountedFor);
        Assert.False(new DefenderRevertResult(0, 0, 0, 0, Interrupted: true).AllAccountedFor);
    }
}
