/*
 * Tests when freeing memory is skipped as healthy, and how MediaInUse.Judge decides whether a
 * program using the microphone or camera may be closed.
 */
using TelneVia.Services;
using Xunit;
using static TelneVia.Services.MediaInUse;

namespace TelneVia.Tests;

public class MemoryTests
{
    [Fact]
    public void FreeUpMemorySkipsWhileHealthyAndRunsFromPressure()
    {
        // Below Home's 75 % pressure mark the cache is left alone and the result says why.
        Assert.Contains("healthy", MemoryService.HealthyReason(60, 8UL << 30));
        // At exactly 75 there is no healthy reason, so the mark itself counts as pressure.
        Assert.Null(MemoryService.HealthyReason(75, 4UL << 30));
    }

    private const string Discord = @"C:\Users\a\AppData\Local\Discord\app-1.0\Discord.exe";

    [Fact]
    public void MediaVerdictKeepsAProgramOnACallAndWhatItStarted()
    {
        // The path is stored with backslashes as '#'. A zero last value marks use that has not
        // ended.
        var live = new[] { new ConsentEntry(Device.Microphone, Discord.Replace('\\', '#'), 133_000_000_000_000_000, 0) };

        var own = Judge(live, new (string?, bool)[] { (Discord, false) });
        Assert.Equal((Use.InUse, Device.Microphone, false), (own.Use, own.Device, own.Owned));
        Assert.False(own.MayClose);

        // The launcher's entry is false and Discord's is true, and the verdict turns Owned while
        // the device stays in use.
        var started = Judge(live, new (string?, bool)[] { (@"C:\Apps\Launcher.exe", false), (Discord, true) });
        Assert.Equal((Use.InUse, true), (started.Use, started.Owned));
    }

    [Fact]
    public void MediaVerdictFreesAStoppedUseButNotAnUnreadableProcess()
    {
        var stopped = new[] { new ConsentEntry(Device.Camera, Discord.Replace('\\', '#'), 133_000_000_000_000_000, 133_000_000_100_000_000) };
        Assert.True(Judge(stopped, new (string?, bool)[] { (Discord, false) }).MayClose);
        // A process whose path could not be read, null here, turns the verdict Unknown even though
        // the use has stopped.
        Assert.Equal(Use.Unknown, Judge(stopped, new (string?, bool)[] { (Discord, false), (null, true) }).Use);
    }
}
