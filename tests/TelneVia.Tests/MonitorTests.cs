/*
 * Tests the driver latency pieces, which fold DPC and ISR timings per routine address, map
 * addresses to kernel images and judge DPCs against a 100 µs guideline. Also tests the clock limit
 * text, which turns a stream of timed GPU and CPU readings into words, tones and tips.
 * ClockLimitText keeps state across Update calls, so the order of updates in each test matters.
 */
using TelneVia.Models;
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class MonitorLatencyTests
{
    /// <summary>
    /// Addresses below are offsets from the start of kernel space, so they count as kernel
    /// addresses.
    /// </summary>
    private const ulong Kernel = KernelModuleTable.KernelSpaceStart;

    [Fact]
    public void AggregatorFoldsEachRoutineAndCountsTimesItCannotTrustAsUntimed()
    {
        var agg = new DriverLatencyAggregator(maxRunNs: 10_000_000_000);
        // Durations go in as milliseconds and come out as nanoseconds: 0.05 and 0.12 ms sum to
        // 170,000 ns, with a longest of 120,000 ns.
        agg.Record(LatencyKind.Dpc, Kernel + 0x10, 0.05);
        agg.Record(LatencyKind.Dpc, Kernel + 0x10, 0.12);
        agg.Record(LatencyKind.Isr, Kernel + 0x20, 0.2);
        agg.Record(LatencyKind.Dpc, Kernel + 0x10, double.NaN);
        agg.Record(LatencyKind.Dpc, Kernel + 0x10, -1);
        agg.Record(LatencyKind.Dpc, Kernel + 0x10, 11_000); // longer than the 10 s run

        var snap = agg.Freeze();
        agg.Record(LatencyKind.Dpc, Kernel + 0x10, 0.5); // after the freeze: ignored

        // NaN, the negative time and the 11,000 ms one count as untimed. Only the two plausible
        // DPCs count as events.
        Assert.Equal(3, snap.Untimed);
        Assert.Equal(2, snap.DpcEvents);
        Assert.Equal(1, snap.IsrEvents);
        Assert.Contains((LatencyKind.Dpc, Kernel + 0x10, 2L, 170_000L, 120_000L), snap.Routines);
        Assert.Contains((LatencyKind.Isr, Kernel + 0x20, 1L, 200_000L, 200_000L), snap.Routines);
    }

    [Fact]
    public void ModuleTableNamesOnlyAnUnambiguousKernelImage()
    {
        var modules = new KernelModuleTable();
        Assert.True(modules.Add(Kernel + 0x1000, 0x1000, @"\SystemRoot\System32\drivers\a.sys"));
        // A user-space address below the kernel start is refused.
        Assert.False(modules.Add(0x1000, 0x1000, @"C:\user.dll"));
        Assert.Equal(@"\SystemRoot\System32\drivers\a.sys", modules.Resolve(Kernel + 0x1800));
        Assert.Null(modules.Resolve(Kernel + 0x2000)); // the end is exclusive

        // b.sys overlaps a.sys from +0x1800 to +0x2000, and Add still accepts it.
        Assert.True(modules.Add(Kernel + 0x1800, 0x1000, @"\SystemRoot\System32\drivers\b.sys"));
        Assert.Null(modules.Resolve(Kernel + 0x1900)); // two images overlap: no guess
    }

    [Fact]
    public void GuidelineJudgesOnlyDpcsLongerThan100Microseconds()
    {
        Assert.False(DriverLatencyGuideline.AboveGuideline(LatencyKind.Dpc, 100_000));
        // The guideline is strictly above 100,000 ns, and ISRs are never judged.
        Assert.True(DriverLatencyGuideline.AboveGuideline(LatencyKind.Dpc, 100_001));
        Assert.False(DriverLatencyGuideline.AboveGuideline(LatencyKind.Isr, 500_000));

        var stats = RoutineStats.Empty.Plus(170_000, 120_000, 2).Plus(40_000, 40_000, 1);
        // Plus takes total, longest, count, while the constructor takes count, total, longest.
        // That gives 2+1 = 3 events, 210,000 ns in all, longest 120,000 ns.
        Assert.Equal(new RoutineStats(3, 210_000, 120_000), stats);
        var report = new DriverLatencyReport
        {
            Rows = new[]
            {
                new DriverLatencyRow { FileName = "a.sys", Dpc = stats },
                new DriverLatencyRow { FileName = "b.sys", Isr = new RoutineStats(1, 900_000, 900_000) },
            },
        };
        Assert.Equal(120_000, report.LongestDpcNs); // the ISR's 900 µs is not a DPC
    }
}

public class MonitorClockLimitTests
{
    private static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a measured GPU reading with all limiting reasons supported and a 250 W limit, no CPU
    /// reading, stamped T0 plus the given seconds.
    /// </summary>
    private static ClockLimitReading Gpu(int second, GpuClockEventReasons active) => new(
        new GpuClockLimits
        {
            Status = LimitStatus.Measured, Reasons = active,
            SupportedReasons = GpuClockLimits.LimitingReasons, EnforcedPowerLimitW = 250,
        },
        CpuClockLimits.NotMeasured, true, T0.AddSeconds(second));

    [Fact]
    public void GpuLimitIsNamedAtOnceAndFlaggedOnThreeOfFiveDistinctReadings()
    {
        var text = new ClockLimitText();
        text.Update(Gpu(0, GpuClockEventReasons.SwPowerCap), held: true);
        text.Update(Gpu(0, GpuClockEventReasons.SwPowerCap), held: true); // same reading again
        text.Update(Gpu(1, GpuClockEventReasons.SwPowerCap), held: true);
        // The repeated second-0 reading counts once, so after two distinct readings the cap is
        // named but the tone is only Brief.
        Assert.Equal("power cap", text.Gpu.Text);
        Assert.Equal(ClockLimitTone.Brief, text.Gpu.Tone);
        Assert.Contains("Not flagged yet", text.Gpu.Tip);

        text.Update(Gpu(2, GpuClockEventReasons.SwPowerCap), held: true);
        // A third distinct capped reading makes it Persistent, and the tip quotes the 250 W limit.
        Assert.Equal(ClockLimitTone.Persistent, text.Gpu.Tone);
        Assert.Contains("(250 W)", text.Gpu.Tip);

        for (int s = 3; s < 8; s++) text.Update(Gpu(s, GpuClockEventReasons.None), held: true);
        // By second 7 the last five readings are all clear, so the GPU reads as not limited.
        Assert.Equal((ClockLimitText.GpuNotLimited, ClockLimitTone.Clear), (text.Gpu.Text, text.Gpu.Tone));
    }

    [Fact]
    public void CpuCapReadsItsFlooredLowestPercentAndMissingReadingsWarmUpFirst()
    {
        var text = new ClockLimitText();
        for (int tick = 0; tick < 3; tick++)
        {
            text.Update(ClockLimitReading.Idle, held: true);
            Assert.Equal(ClockLimitText.ReadingWords, text.Cpu.Text);
        }
        text.Update(ClockLimitReading.Idle, held: true);
        // Three idle updates show the warm-up words, and the fourth gives not measured.
        Assert.Equal("not measured", text.Cpu.Text);

        var capped = ClockLimitJudge.ComposeCpu(87.9, 3.7);
        text.Update(new ClockLimitReading(GpuClockLimits.NotMeasured, capped, true, T0), held: true);
        // 87.9 is floored to 87, not rounded to 88.
        Assert.Equal(("clock limited to 87 %", ClockLimitTone.Brief), (text.Cpu.Text, text.Cpu.Tone));

        // Values above 100 are clamped to 100, and NaN is Unreadable.
        Assert.Equal(100.0, ClockLimitJudge.ComposeCpu(104.2, null).PerformanceLimitPercent);
        Assert.Equal(LimitStatus.Unreadable, ClockLimitJudge.ComposeCpu(double.NaN, 1).Status);
        text.Update(ClockLimitReading.NoDetectedGameAt(T0), held: true);
        Assert.Equal("no detected game", text.Cpu.Text);
    }
}
