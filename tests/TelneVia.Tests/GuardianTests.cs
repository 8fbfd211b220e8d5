using TelneVia.Models;
using TelneVia.Services;
using Xunit;
using static TelneVia.Services.GuardianService;

namespace TelneVia.Tests;

public class GuardianTests
{
    private static readonly GameProfile Pubg = new() { Id = "pubgm", Name = "PUBG Mobile" };
    private static readonly GameProfile[] Mobile = { Pubg, new() { Id = "old", Name = "Old Game", Retired = true } };

    // An emulator (BlueStacks' player) with the game its window names, or none.
    private static Sighting InEmulator(string? title, string? activeProfile = null) =>
        Sight(0, null, 4242, "HD-Player", title, activeProfile);

    [Fact]
    public void ProTunesAnEmulatorGameAndAppliesItsProfileOnce()
    {
        var s = InEmulator("PUBG Mobile");
        var t = Decide(s, pro: true, extremeMode: false, activeProfileId: null, Mobile);
        Assert.True(t.RaiseEmulator && t.CloseApps && t.PauseServices && t.Cage);
        Assert.False(t.Native);
        Assert.Same(Pubg, t.MobileProfile);
        // Applied once it is the active profile; the next cycle leaves it alone.
        Assert.Null(Decide(s, true, false, "pubgm", Mobile).MobileProfile);
        // The Extreme session's native tuning joins only while that session is on.
        Assert.True(Decide(s, true, extremeMode: true, "pubgm", Mobile).Native);
    }

    [Fact]
    public void ASessionLeftOpenByAnEarlierRunIsMeasuredToItsLastSave()
    {
        // Started three hours ago, last saved 70 minutes in, then that run stopped.
        var start = DateTime.UtcNow.AddHours(-3);
        var r = new GameSessionRecord
        {
            RunId = "an-earlier-run", StartUtc = start, LastUpdatedUtc = start.AddMinutes(70),
            Frames = FrameMeasurement.Measured, FrameCount = 108000, MeasuredSeconds = 1800, AvgFps = 60,
        };
        Assert.Equal("30 of 70 min", GameSessionText.Rows(r).Single(x => x.Label == GameSessionText.MeasuredLabel).Value);
    }

    [Fact]
    public void FreeGetsDetectionOnly()
    {
        var s = InEmulator("PUBG Mobile");
        Assert.True(s.Gaming);
        Assert.Equal("BlueStacks", s.Emulator);
        Assert.Equal(Tuning.None, Decide(s, pro: false, extremeMode: true, null, Mobile));
        var pc = Sight(777, "VALORANT", 0, null, null, null);
        Assert.Equal(Tuning.None, Decide(pc, pro: false, false, null, Mobile));
    }

    [Fact]
    public void AGameInTheEmulatorIsNamedByItsEvidenceElseAssumedAndAnAssumedNameAppliesNothing()
    {
        Assert.Equal(new GameDetection("PUBG Mobile", false), InEmulator("PUBG Mobile").Detection);
        var assumed = InEmulator(null, activeProfile: "PUBG Mobile");
        Assert.Equal(new GameDetection("PUBG Mobile", true), assumed.Detection);
        Assert.Null(Decide(assumed, true, false, null, Mobile).MobileProfile);
        // A retired profile is never applied by Guardian.
        Assert.Null(Decide(InEmulator("Old Game"), true, false, null, Mobile).MobileProfile);
        // No emulator and no game: nothing seen, whatever profile was applied last.
        var nothing = Sight(0, null, 0, null, null, "PUBG Mobile");
        Assert.False(nothing.Gaming);
        Assert.Equal(GameDetection.None, nothing.Detection);
        Assert.Equal(Tuning.None, Decide(nothing, true, true, null, Mobile));
    }

    [Fact]
    public void APcGameComesBeforeTheEmulator()
    {
        var s = Sight(777, "VALORANT", 4242, "HD-Player", "PUBG Mobile", null);
        Assert.Equal("VALORANT" + PcSuffix, s.Detection.Name);
        Assert.Equal(4242, s.EmulatorPid);

        var open = Decide(s, true, extremeMode: true, null, Mobile);
        // The emulator beside a PC game is not raised, and nothing of the emulator's runs.
        Assert.False(open.RaiseEmulator || open.CloseApps || open.Native || open.MobileProfile != null);
        Assert.True(open.PauseServices && open.Cage);
    }

    [Fact]
    public void PersistenceBaselineAlertsOnlyOnNewItemsThatAreNotAllowListed()
    {
        static SecurityFinding F(string id, bool allow = false) => new() { Id = id, IsAllowListed = allow };
        var baseline = new BaselineSnapshot { Ids = { "runkey|a" } };
        var current = new[] { F("runkey|a"), F("task|b"), F("task|b"), F("wmiconsumer|c", allow: true) };
        Assert.Equal(new[] { "task|b" }, NewSinceBaseline(current, baseline).Select(f => f.Id));
    }
}
