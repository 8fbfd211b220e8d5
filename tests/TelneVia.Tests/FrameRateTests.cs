using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class FrameRateTests
{
    private const int Pid = 4242;

    [Fact]
    public void BusiestWindowsFrameTimesGiveTheRateAndTheLows()
    {
        var w = new PresentWindows();
        double t = 0;
        // The game: 16 ms frames with two 50 ms hitches early on; a launcher window presents now
        // and then and must not be the one judged.
        for (int i = 0; i < 300; i++)
        {
            t += i is 20 or 40 ? 50 : 16;
            w.Present(0x100, t, i);
            if (i % 30 == 0) w.Present(0x200, t + 1, i);
        }

        var r = PresentEtwSource.Judge(Pid, w.TakeTick(), followedMs: 10_000);

        Assert.Equal(FrameSource.Measured, r.Source);
        Assert.Equal(FrameReason.Measured, r.Reason);
        Assert.Equal(Pid, r.PresenterPid);
        // The rate is the newest second's: the hitches are older than that.
        Assert.Equal(62.5, r.Fps, 3);
        Assert.Equal(16, r.FrametimeMs, 3);
        // 299 intervals: the slowest 1% is the 3 slowest (50, 50, 16), the slowest 0.1% one 50 ms frame.
        Assert.Equal(1000 / (116 / 3.0), r.OnePercentLowFps, 3);
        Assert.Equal(20, r.PointOneLowFps, 3);
        Assert.Equal(200, r.RecentFrametimes.Count);
        Assert.Equal(300, r.PresentTimesMs.Count);
    }

    [Fact]
    public void NoFreshPresentsIsNeverTheOldRate()
    {
        var w = new PresentWindows();
        for (int i = 1; i <= 60; i++) w.Present(0x100, i * 16.0, i);
        Assert.Equal(FrameSource.Measured, PresentEtwSource.Judge(Pid, w.TakeTick(), 10_000).Source);

        // Stalled: the ring still holds the old frames, but nothing was presented since.
        var stalled = PresentEtwSource.Judge(Pid, w.TakeTick(), 10_000);
        Assert.Equal((FrameSource.CouldNotMeasure, FrameReason.NoFrames), (stalled.Source, stalled.Reason));
        Assert.Equal(0, stalled.Fps);
        Assert.Equal(FrameReason.Measuring, PresentEtwSource.Judge(Pid, w.TakeTick(), 1_000).Reason);

        // Only the kernel saw it present: the display counter's turn, not a dash.
        w.Progress();
        var silent = PresentEtwSource.Judge(Pid, w.TakeTick(), 10_000);
        Assert.Equal((FrameSource.DisplayOnly, FrameReason.PresenterSilent), (silent.Source, silent.Reason));

        Assert.Equal(PresentEtwSource.PresenterMapping.NotMeasuredYet, PresentEtwSource.MapPresenter("HD-Player.exe"));
        Assert.Equal(PresentEtwSource.PresenterMapping.OwnPresents, PresentEtwSource.MapPresenter("eldenring.exe"));
    }

    [Fact]
    public void SettledFramesAreHandedOnOnceWithTheirEndTimes()
    {
        var origin = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        double[] times = { 100, 116, 132, 150, 166 };

        var first = PresentEtwSource.Settle(Pid, times, afterMs: 0, origin);
        Assert.Equal(new[] { 16.0, 16, 18, 16 }, first.IntervalsMs);
        Assert.Equal(origin.AddMilliseconds(166), first.EndsUtc[^1]);

        var next = PresentEtwSource.Settle(Pid, times, afterMs: 132, origin);
        Assert.Equal(new[] { 18.0, 16 }, next.IntervalsMs);
        Assert.Equal(FrameSource.Measured, next.Source);
    }

    [Fact]
    public void DisplayCounterRateFromPresentCountsAndTheRefreshCap()
    {
        Assert.Equal((60, false), GameFpsCounter.Rate(600, 10_000, 144));
        Assert.Equal((144, true), GameFpsCounter.Rate(1_440, 10_000, 144));
        Assert.Equal((141, true), GameFpsCounter.Rate(1_410, 10_000, 144));
        Assert.Equal((130, false), GameFpsCounter.Rate(1_300, 10_000, 144));
        // An unknown refresh rate never claims the cap.
        Assert.Equal((144, false), GameFpsCounter.Rate(1_440, 10_000, 0));
        Assert.Equal((-1, false), GameFpsCounter.Rate(10, 0, 144));
    }

    [Fact]
    public void DisplaySnapshotWithAnUnknownRefreshRateKeepsTheRate()
    {
        var s = FrameStatsService.ComputeDisplaySnapshot(Enumerable.Repeat(20.0, 100).ToArray(), refreshCapHz: 0);

        Assert.Equal(50, s.Fps);
        Assert.Equal(50, s.OnePercentLowFps);
        Assert.Equal(50, s.PointOneLowFps);
        Assert.False(s.AtRefreshCap);
    }
}
