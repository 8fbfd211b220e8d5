/*
 * Checks the module plans built from hardware tier and flags, how setup answers drop modules and
 * word the reason, how the answers store handles missing, damaged, newer-schema and repaired
 * files, and the statistics behind lever tests. Plans are compared as ordered lists, so a change
 * in module order fails these tests just as a change in membership does. Each store test gets its
 * own temporary directory, made in the constructor and removed in Dispose.
 */
using TelneVia.Models;
using TelneVia.Services;
using Xunit;
using static TelneVia.Services.SetupAnswers;

namespace TelneVia.Tests;

public class BoostPlanTests
{
    /// <summary>
    /// The modules an aggressive HIGH-tier Free plan is expected to leave out of the full 1 to 22.
    /// </summary>
    private static readonly int[] ProOnly = { 11, 16, 19, 20, 21 };

    [Fact]
    public void AggressivePlanRunsEveryModuleOnProAndSkipsTheProModulesOnFree()
    {
        var pro = OneClickOptimizer.ConfirmedRunModules(HardwareTier.HIGH, true, true, false, Answers.None);
        var free = OneClickOptimizer.ConfirmedRunModules(HardwareTier.HIGH, false, true, false, Answers.None);
        Assert.Equal(Enumerable.Range(1, 22), pro);
        // Except keeps the first sequence's order, so Free must be exactly 1-10, 12-15, 17, 18 and
        // 22, in that order. The Pro and Free calls differ only in the second argument.
        Assert.Equal(Enumerable.Range(1, 22).Except(ProOnly), free);
        // Extreme is the same set as an aggressive Pro run with module 11 named.
        Assert.Equal(pro, ExtremeOptimizer.RunModules(HardwareTier.LOW, true, false, Answers.None));

        var balancedMid = OneClickOptimizer.ConfirmedRunModules(HardwareTier.MID, false, false, true, Answers.None);
        // Balanced on a MID tier without Pro yields 13 modules. Besides the Pro-only ones, it also
        // leaves out 4, 12, 14 and 18.
        Assert.Equal(new[] { 1, 2, 3, 5, 6, 7, 8, 9, 10, 13, 15, 17, 22 }, balancedMid);
    }

    [Fact]
    public void AnswersOnlyRemoveTheirModulesAndNameOnlyWhatWouldHaveRun()
    {
        var virt = new Answers { UsesVirtualization = true };
        var plan = OneClickOptimizer.ConfirmedRunModules(HardwareTier.HIGH, true, true, false, virt);
        Assert.DoesNotContain(11, plan);
        // 21 is the full 22 less module 11 alone, so the virtualization answer removes nothing
        // else.
        Assert.Equal(21, plan.Count);
        // Subtract works on whatever list it is handed: here the three answers together remove 3,
        // 6, 7 and 9, and the rest keep their order.
        Assert.Equal(new[] { 1, 2, 4, 5 }, Subtract(new List<int> { 1, 2, 3, 4, 5, 6, 7, 9 },
            new Answers { KeepPointerPrecision = true, KeepAnimations = true, StreamsWithDiscord = true }));

        // On Free module 11 never runs, so the answer has nothing to say there.
        var freeRuns = OneClickOptimizer.ConfirmedRunModules(HardwareTier.HIGH, false, true, false, Answers.None);
        Assert.Empty(SkipsFor(virt, freeRuns));
        var proRuns = OneClickOptimizer.ConfirmedRunModules(HardwareTier.HIGH, true, true, false, Answers.None);
        // Assert.Single fails on zero or several entries, so on Pro the answer yields exactly one
        // skip, and its reason is this fixed text.
        Assert.Equal("you use virtual machines, WSL or Hyper-V", Assert.Single(SkipsFor(virt, proRuns)).Because);

        Assert.Equal("", DescribeForConfirmation(Answers.None, proRuns, new EarlierRun(new[] { 11 })));
        // An earlier run that never ran module 11 leaves nothing for the virtualization answer to
        // note, so the result is null.
        Assert.Null(EarlierRunNote(virt, new EarlierRun(new[] { 4 })));
        Assert.Contains("module 11", EarlierRunNote(virt, new EarlierRun(new[] { 4, 11 })));
    }
}

public class SetupAnswersStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "setup-answers-" + Guid.NewGuid().ToString("N"));
    private string FilePath => Path.Combine(_dir, "setup_answers.json");

    public SetupAnswersStoreTests() => Directory.CreateDirectory(_dir);
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    [Fact]
    public void SavedAnswersReadBackInANewStore()
    {
        var store = new Store(FilePath);
        Assert.Equal(LoadState.Missing, store.State);
        var answers = new Answers { KeepAnimations = true, StreamsWithDiscord = true };
        Assert.Equal(SaveOutcome.Saved, store.Save(answers));

        var again = new Store(FilePath);
        Assert.Equal(LoadState.Loaded, again.State);
        Assert.Equal(answers, again.Snapshot);
    }

    [Fact]
    public void DamagedFileIsKeptAsideAndNewerSchemaIsNeverOverwritten()
    {
        File.WriteAllText(FilePath, "{ not json");
        var store = new Store(FilePath);
        Assert.Equal(LoadState.Corrupt, store.State);
        Assert.Equal(Answers.None, store.Snapshot);
        Assert.Equal(SaveOutcome.SavedOldFileKeptAside, store.Save(new Answers { KeepPointerPrecision = true }));
        // The damaged text survives byte for byte beside the new file, at the same path with .bad
        // appended.
        Assert.Equal("{ not json", File.ReadAllText(FilePath + ".bad"));
        Assert.True(new Store(FilePath).Snapshot.KeepPointerPrecision);

        const string newer = "{\"schema\":2,\"somethingNew\":true}";
        File.WriteAllText(FilePath, newer);
        store = new Store(FilePath);
        Assert.Equal(LoadState.NewerSchema, store.State);
        var held = new Answers { UsesVirtualization = true };
        // A file with a higher schema than the store reads is left alone: Save reports
        // KeptNewerFile and the text stays unchanged.
        Assert.Equal(SaveOutcome.KeptNewerFile, store.Save(held));
        Assert.Equal(newer, File.ReadAllText(FilePath));
        // Not saved, but it holds for the session, also after the window re-reads the file.
        store.ReReadForWindow();
        Assert.Equal(held, store.Snapshot);
    }

    [Fact]
    public void SaveAfterAReadProblemThatHasClearedReloadsInsteadOfWriting()
    {
        File.WriteAllText(FilePath, "garbage");
        var store = new Store(FilePath);
        Assert.Equal(LoadState.Corrupt, store.State);

        // Repaired behind the window's back: the answers on disk were never on screen.
        var onDisk = new Answers { UsesVirtualization = true };
        Assert.Equal(SaveOutcome.SavedOldFileKeptAside, new Store(FilePath).Save(onDisk));
        // This store last saw a corrupt file, but the file now holds valid answers written by
        // another store. Its Save returns ReloadedFromFile and adopts those answers instead of
        // writing its own.
        Assert.Equal(SaveOutcome.ReloadedFromFile, store.Save(new Answers { KeepAnimations = true }));
        Assert.Equal(onDisk, store.Snapshot);
        Assert.Equal(onDisk, new Store(FilePath).Snapshot);
    }
}

public class LeverTestStatisticsTests
{
    [Fact]
    public void StudentTQuantileMatchesTheTable()
    {
        Assert.Equal(1.833, LeverTestStatistics.StudentTQuantile(0.95, 9), 3);
        Assert.Equal(12.706, LeverTestStatistics.StudentTQuantile(0.975, 1), 3);
        Assert.Equal(2.042, LeverTestStatistics.StudentTQuantile(0.975, 30), 3);
        // The 5 % quantile is the 95 % one negated, since the t distribution is symmetric about
        // zero.
        Assert.Equal(-1.833, LeverTestStatistics.StudentTQuantile(0.05, 9), 3);
    }

    [Fact]
    public void MeasureReadsMeanAndSlowestOnePercentAndHarvestCountsEachIntervalOnce()
    {
        var intervals = Enumerable.Repeat(10.0, 199).Append(50.0).Append(30.0).ToList();
        var m = LeverTestStatistics.Measure(intervals)!.Value;
        Assert.Equal(201, m.Frames);
        Assert.Equal((199 * 10 + 80) / 201.0, m.MeanFrameTimeMs, 9);
        Assert.Equal(30, m.SlowestOnePercentMs, 9);   // ceil(2.01) = 3 slowest: 50, 30, 10
        // 99 intervals are too few for a measurement, so Measure returns null.
        Assert.Null(LeverTestStatistics.Measure(Enumerable.Repeat(10.0, 99).ToList()));

        var sink = new List<double>();
        double w = LeverTestStatistics.Harvest(new double[] { 100, 110, 120 }, 0, sink, out var reset, 1500);
        w = LeverTestStatistics.Harvest(new double[] { 110, 120, 135, 150 }, w, sink, out reset, 1500);
        // From 0 the first call adds 10 and 10. Fed its returned value, the second call skips 110
        // and 120, already seen, and adds 15 (120 to 135) and 15 (135 to 150), so no interval is
        // counted twice.
        Assert.Equal(new double[] { 10, 10, 15, 15 }, sink);
        Assert.False(reset);
        Assert.Equal(20, LeverTestStatistics.Harvest(new double[] { 5, 20 }, w, sink, out reset, 1500));
        // Times below those already seen set the reset flag and add nothing, and the call returns
        // the newest time, 20.
        Assert.True(reset);
        Assert.Equal(4, sink.Count);
    }

    /// <summary>
    /// Each column cycles offsets -2 to 2 times spread, so over 15 pairs (three full cycles) both
    /// columns average exactly mean. The flag alternates, starting with true.
    /// </summary>
    private static List<PairResult> Pairs(double mean, double spread, int n)
        => Enumerable.Range(0, n).Select(i => new PairResult(
            mean + spread * ((i % 5) - 2), mean + spread * (((i + 2) % 5) - 2), i % 2 == 0)).ToList();

    [Fact]
    public void EvaluateDecidesAtThePlannedLookAndAMovedShamMakesEveryVerdictInconclusive()
    {
        var design = LeverTestDesign.Default;
        var fast = new LeverInput("timer", false, Pairs(-0.05, 0.005, 15));
        var quiet = new LeverInput("sham", true, Pairs(0, 0.002, 15));
        var r = LeverTestStatistics.Evaluate(new List<LeverInput> { fast, quiet }, design);
        Assert.False(r.ShamMoved);
        Assert.Equal(LeverVerdict.Improved, r.Levers[0].Reported);
        Assert.True(LeverTestStatistics.IsDecided(r.Levers[0]));
        Assert.Equal(LeverVerdict.NoMeasurableChange, r.Levers[1].Verdict);

        // Before the first look there is no verdict to give.
        var early = LeverTestStatistics.Evaluate(new List<LeverInput> { fast with { Pairs = fast.Pairs.Take(14).ToList() } }, design);
        // 14 pairs fall short of the default design's first look, while 15 reach it.
        Assert.Equal(LeverVerdict.Inconclusive, early.Levers[0].Verdict);
        Assert.False(LeverTestStatistics.IsDecided(early.Levers[0]));

        var moved = LeverTestStatistics.Evaluate(
            new List<LeverInput> { fast, quiet with { Pairs = Pairs(0.04, 0.002, 15) } }, design);
        Assert.True(moved.ShamMoved);
        Assert.Equal(LeverVerdict.Improved, moved.Levers[0].Verdict);
        // When the sham moves, the lever's own Verdict stays Improved, but Reported drops to
        // Inconclusive.
        Assert.Equal(LeverVerdict.Inconclusive, moved.Levers[0].Reported);
    }
}
