/*
 * Tests of AppUpdateService driven by faked winget output: reading the upgrade table into apps and
 * back from the saved scan, how refusals and repeated failures change an app's state, which apps
 * the consent keeps out of unattended updates, the gate and read-back checks of an unattended run,
 * and how exit codes are classified. Each test builds services over its own temp folder and swaps
 * the winget runner for a delegate that answers from the arguments. Tests that change the static
 * AppUpdateSettings put the old values back in a finally block.
 */
using TelneVia.Models;
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class AppUpdateServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own cache folder, removed
    /// in Dispose.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "appupd-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // A test that never saved leaves no folder, and Directory.Delete would throw; the catch
        // keeps cleanup from failing a test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Pads the columns to 21, 22, 10 and 10 characters, then the source; TrimEnd drops the
    /// trailing blanks, so Row("Old Tool", id, "2.0") ends right after "2.0".
    /// </summary>
    private static string Row(string name, string id, string version, string available = "", string source = "")
        => (name.PadRight(21) + id.PadRight(22) + version.PadRight(10) + available.PadRight(10) + source).TrimEnd();

    /// <summary>
    /// The header goes through the same padding as the rows, so every column starts at the same
    /// offset in the header and the data lines.
    /// </summary>
    private static string Table(params string[] rows)
        => Row("Name", "Id", "Version", "Available", "Source") + "\n" + new string('-', 70) + "\n" + string.Join("\n", rows) + "\n";

    // A spinner before the header, a wide-character name (two characters, four cells), a Store
    // app, an entry winget only matched to Windows' list, then the footer and second table that
    // winget upgrade prints after its rows.
    private static readonly string Listed = "   - \r   \\ \r" + Table(
        Row("7-Zip 23.01 (x64)", "7zip.7zip", "23.01", "24.08", "winget"),
        Row("Notepad++", "Notepad++.Notepad++", "8.6", "8.7", "winget"),
        Row("Spotify", "Spotify.Spotify", "1.2.50", "1.2.52", "winget"),
        "微信".PadRight(19) + "Tencent.WeChat".PadRight(22) + "3.9.10".PadRight(20) + "winget",
        Row("Windows Terminal", "9N0DX20HK701", "1.21.2", "", "msstore"),
        Row("Old Tool", @"ARP\Machine\X64\Old", "2.0"))
        + "3 upgrades available.\n\nThe following packages have an upgrade available, but require explicit targeting for upgrade:\n"
        + Table(Row("Pinned", "Pinned.App", "1.0", "2.0", "winget"));

    // Answers winget calls from the arguments; a null answer means winget isn't installed.
    private static Func<IReadOnlyList<string>, TimeSpan, CancellationToken, Task<AppUpdateService.WingetRun?>> Winget(
        Func<IReadOnlyList<string>, (int Code, string Output)?> answer)
        => (args, _, _) => Task.FromResult(answer(args) is { } a ? new AppUpdateService.WingetRun(a.Code, a.Output) : (AppUpdateService.WingetRun?)null);

    /// <summary>
    /// Routes a fake call: "list --id X" gets a one-row table showing X at 23.01, a plain "list"
    /// gets the Listed table, and any other call goes to the callback with its third argument.
    /// </summary>
    private static (int, string)? ListOr(IReadOnlyList<string> args, Func<string, (int, string)?> upgrade)
        => args[0] == "list" && args.Count > 1 && args[1] == "--id" ? (0, Table(Row("x", args[2], "23.01")))
         : args[0] == "list" ? (0, Listed) : upgrade(args[2]);

    [Fact]
    public async Task ScanListsAppsFromWingetTableAndKeepsThemForTheNextStart()
    {
        // Every winget call, whatever its arguments, answers the Listed table with exit code 0.
        var svc = new AppUpdateService(_dir) { RunWinget = Winget(a => (0, Listed)) };
        await svc.ScanAsync();

        Assert.Equal(AppScanStatus.Completed, svc.ScanStatus);
        // Apps with a newer version come first and each group is in name order; the Pinned entry
        // from the second table is not listed, leaving six apps.
        Assert.Equal(new[] { "7-Zip 23.01 (x64)", "Notepad++", "Spotify", "Old Tool", "Windows Terminal", "微信" },
            svc.Apps.Select(a => a.Name));
        var zip = svc.Apps[0];
        Assert.Equal(("7zip.7zip", "23.01", "24.08", AppUpdateState.UpdateAvailable), (zip.WingetId, zip.InstalledVersion, zip.AvailableVersion, zip.State));
        Assert.True(zip.CanUpdate);
        var wide = svc.Apps.Single(a => a.Name == "微信");
        // The wide name is padded to 19 so that it fills 21 cells, and the version is padded
        // across the Available column, so the row parses as up to date with source winget.
        Assert.Equal(("Tencent.WeChat", "3.9.10", "winget", AppUpdateState.UpToDate), (wide.Id, wide.InstalledVersion, wide.Source, wide.State));
        // Spotify updates itself: outstanding, but left out of a bulk update.
        Assert.False(svc.Apps.Single(a => a.Name == "Spotify").CanUpdate);
        Assert.True(svc.Apps.Single(a => a.Name == "Windows Terminal").IsStoreApp);
        // An entry that winget only matched to Windows' list carries no winget id.
        Assert.Null(svc.Apps.Single(a => a.Name == "Old Tool").WingetId);
        // Spotify counts among the three updates even though a bulk update skips it.
        Assert.Equal((3, 0), (svc.UpdatesAvailable, svc.VendorOnlyUpdates));

        // No runner is set here; the second service reads the first one's saved scan from the
        // shared folder.
        var next = new AppUpdateService(_dir);
        next.LoadCachedScan();
        Assert.Equal((AppScanStatus.Completed, 6, 3), (next.ScanStatus, next.Apps.Count, next.UpdatesAvailable));
        Assert.Equal(svc.LastScanTime, next.LastScanTime);

        // No table, or no winget at all, is no answer.
        var failed = new AppUpdateService(_dir) { RunWinget = Winget(a => (unchecked((int)0x8A15000F), "")) };
        await failed.ScanAsync();
        Assert.Equal(AppScanStatus.CheckFailed, failed.ScanStatus);
        // A null run from the runner means winget isn't installed at all, which differs from a
        // failed check.
        var missing = new AppUpdateService(_dir) { RunWinget = Winget(a => null) };
        await missing.ScanAsync();
        Assert.Equal(AppScanStatus.WingetUnavailable, missing.ScanStatus);
    }

    [Fact]
    public async Task UpdateRefusedByWingetWaitsForTheVendorUntilOfferedAgain()
    {
        // The lambda captures this variable, so changing it later changes the exit code every
        // later fake upgrade returns.
        int code = unchecked((int)0x8A15002B);
        var svc = new AppUpdateService(_dir) { RunWinget = Winget(a => ListOr(a, _ => (code, ""))) };
        await svc.ScanAsync();
        var zip = svc.Apps[0];

        // With click false this is the bulk path; 0x8A15002B is the NotUpdatableHere code, which
        // moves the app straight to NeedsManualUpdate.
        var r = await svc.UpdateAppAsync(zip, click: false);
        Assert.Equal(AutoUpdateOutcome.Failed, r!.Outcome);
        Assert.Equal(AppUpdateState.NeedsManualUpdate, zip.State);
        Assert.Contains("vendor", zip.BlockReason);

        // The refusal stands for the same versions on the next scan, until the user offers it again.
        await svc.ScanAsync();
        // After the scan the test takes 7-Zip from the current list instead of reusing the earlier
        // reference.
        zip = svc.Apps.Single(a => a.WingetId == "7zip.7zip");
        Assert.True(AppUpdateService.IsVendorOnly(zip));
        // 7-Zip moves from the update count to the vendor-only count: 3 and 0 become 2 and 1, and
        // ClearRefusal moves it back.
        Assert.Equal((2, 1), (svc.UpdatesAvailable, svc.VendorOnlyUpdates));
        svc.ClearRefusal(zip);
        Assert.Equal(AppUpdateState.UpdateAvailable, zip.State);
        Assert.Equal((3, 0), (svc.UpdatesAvailable, svc.VendorOnlyUpdates));

        // A hard failure refuses it only on the third strike; a success clears the count.
        code = unchecked((int)0x8A150006);
        // The loop runs StrikeLimit − 1 times; with a limit of 3 two failures leave Failed and the
        // third turns the app to NeedsManualUpdate.
        for (int strike = 1; strike < AppUpdateService.StrikeLimit; strike++)
        {
            await svc.UpdateAppAsync(zip, true);
            Assert.Equal(AppUpdateState.Failed, zip.State);
        }
        await svc.UpdateAppAsync(zip, true);
        Assert.Equal(AppUpdateState.NeedsManualUpdate, zip.State);
        Assert.Contains("3 times", zip.BlockReason);

        code = 0;
        var notepad = svc.Apps.Single(a => a.Name == "Notepad++");
        // With exit code 0 the row reports ReportedByWinget and the installed version becomes the
        // offered 8.7.
        Assert.Equal(AutoUpdateOutcome.ReportedByWinget, (await svc.UpdateAppAsync(notepad, false))!.Outcome);
        Assert.Equal((AppUpdateState.Updated, "8.7"), (notepad.State, notepad.InstalledVersion));
        // A self-updating app runs only from its own row.
        var spotify = svc.Apps.Single(a => a.Name == "Spotify");
        // A self-updating app gets no result on the bulk path, only from a row click.
        Assert.Null(await svc.UpdateAppAsync(spotify, click: false));
        Assert.NotNull(await svc.UpdateAppAsync(spotify, click: true));
    }

    [Fact]
    public void AutoUpdateLeavesOutWhatTheConsentExcludes()
    {
        // These lists are static and shared by every test, so they are saved here and restored in
        // the finally block.
        var deny = AppUpdateSettings.DenyIds;
        var allow = AppUpdateSettings.AllowOnlyIds;
        try
        {
            AppUpdateSettings.DenyIds = new() { "Deny.Me" };
            AppUpdateSettings.AllowOnlyIds = new();
            AppInfo App(string id, string name = "App") => new() { WingetId = id, Id = id, Name = name };

            // The reason is passed as the assertion message, so a failure shows why the app was
            // turned away.
            Assert.True(AppUpdateService.IsAutoUpdateEligible(App("7zip.7zip"), out var why), why);
            // Each case pairs an app with a fragment its refusal reason must contain: no winget
            // id, Store app, self-updating, deny list, then refusals by id or name.
            foreach (var (app, expect) in new[]
            {
                (App(null!), "winget doesn't manage it"),
                (new AppInfo { WingetId = "9N0DX20HK701", Name = "Terminal", IsStoreApp = true }, "Store"),
                (new AppInfo { WingetId = "Spotify.Spotify", Name = "Spotify", IsSelfUpdating = true }, "updates itself"),
                (App("Deny.Me"), "excluded"),
                (App("SafeNet.AuthenticationClient", "SafeNet Authentication Client"), "code-signing"),
                (App("Malwarebytes.Malwarebytes"), "security"),
                (App("WireGuard.WireGuard"), "VPN"),
                (App("Microsoft.VCRedist.2015+.x64"), "shared Windows component"),
            })
            {
                Assert.False(AppUpdateService.IsAutoUpdateEligible(app, out why));
                Assert.Contains(expect, why);
            }
            // A non-empty allow list turns away every app not on it, even one that passed above.
            AppUpdateSettings.AllowOnlyIds = new() { "Other.App" };
            Assert.False(AppUpdateService.IsAutoUpdateEligible(App("7zip.7zip"), out why));
            Assert.Contains("allow list", why);
        }
        finally
        {
            AppUpdateSettings.DenyIds = deny;
            AppUpdateSettings.AllowOnlyIds = allow;
        }
    }

    [Fact]
    public async Task UnattendedRunWaitsForTheGateAndVerifiesEachInstall()
    {
        // The three static settings this test changes, put back in the finally block.
        var (enabled, lastRun, max) = (AppUpdateSettings.AutoUpdateEnabled, AppUpdateSettings.LastRunUtc, AppUpdateSettings.MaxPerRun);
        try
        {
            AppUpdateSettings.AutoUpdateEnabled = true;
            // A null last-run time makes a run due at once; at most three apps per run.
            AppUpdateSettings.LastRunUtc = null;
            AppUpdateSettings.MaxPerRun = 3;
            int calls = 0, upgradeCode = 0;
            // The no-op SaveSettings keeps the runs from writing settings out.
            var svc = new AppUpdateService(_dir) { SaveSettings = () => { } };
            // 7-Zip reads back at its new version, Notepad++ still at its old one.
            svc.RunWinget = Winget(a =>
            {
                calls++;
                // After an install, 7-Zip reads back at 24.08 and any other app at 8.6.
                return a[0] == "list" && a.Count > 1 && a[1] == "--id"
                    ? (0, Table(Row("x", a[2], a[2] == "7zip.7zip" ? "24.08" : "8.6")))
                    : a[0] == "list" ? (0, Listed) : (upgradeCode, "");
            });

            // A closed gate stops the run before any winget call and leaves the last-run time
            // unset.
            Assert.Null(await svc.RunAutoUpdateAsync(() => (false, "a game or emulator is running")));
            Assert.Equal((0, (DateTime?)null), (calls, AppUpdateSettings.LastRunUtc));
            // The gate is read again before each app: closing the door after the scan installs nothing.
            int asked = 0;
            // The gate opens on its first read and closes on the next: one list call runs, nothing
            // installs, and the run is not recorded.
            Assert.Null(await svc.RunAutoUpdateAsync(() => (++asked == 1, "you came back")));
            Assert.Equal((1, (DateTime?)null), (calls, AppUpdateSettings.LastRunUtc));

            // An app in use is held off, and the run stays due.
            upgradeCode = unchecked((int)0x8A150101);
            // 0x8A150101 is the Deferred code, so every app is held off and LastRunUtc stays null.
            var held = await svc.RunAutoUpdateAsync(() => (true, ""));
            Assert.Equal("guardian", held!.Trigger);
            Assert.All(held.Results, r => Assert.Equal(AutoUpdateOutcome.Deferred, r.Outcome));
            Assert.Null(AppUpdateSettings.LastRunUtc);
            // The candidates are 7-Zip and Notepad++ (Spotify updates itself, 微信 is up to date),
            // so one is named and one counted; the wait is measured from the run's finish time.
            Assert.Equal("7-Zip 23.01 (x64) and 1 more held off · next try in ~60 min",
                AppUpdateService.AllHeldOffWords(svc.LastHeldOff, svc.GetAutoUpdateCandidates(), DateTime.Parse(held.FinishedUtc).ToUniversalTime()));
            // Straight after the held-off run, another run returns null.
            Assert.Null(await svc.RunAutoUpdateAsync(() => (true, "")));

            upgradeCode = 0;
            // A new service over the same folder and fake winget carries out a run where the
            // held-off service returned null.
            var fresh = new AppUpdateService(_dir) { SaveSettings = () => { }, RunWinget = svc.RunWinget };
            var run = await fresh.RunAutoUpdateAsync(() => (true, ""));
            // 7-Zip reads back at its new version and counts as Installed; Notepad++ still reads
            // 8.6 and counts as Unverified.
            Assert.Equal(new[] { ("7zip.7zip", AutoUpdateOutcome.Installed), ("Notepad++.Notepad++", AutoUpdateOutcome.Unverified) },
                run!.Results.Select(r => (r.Id, r.Outcome)));
            Assert.NotNull(AppUpdateSettings.LastRunUtc);
            Assert.Equal("1 updated, 1 not confirmed", AppUpdateSettings.LastRunSummary);
            Assert.Equal(new[] { "guardian", "guardian" }, fresh.ReadAutoUpdateLedger().Select(r => r.Trigger));

            AppUpdateSettings.AutoUpdateEnabled = false;
            AppUpdateSettings.LastRunUtc = null;
            // With auto update off, a due run with an open gate still returns null.
            Assert.Null(await fresh.RunAutoUpdateAsync(() => (true, "")));
        }
        finally
        {
            (AppUpdateSettings.AutoUpdateEnabled, AppUpdateSettings.LastRunUtc, AppUpdateSettings.MaxPerRun) = (enabled, lastRun, max);
        }
    }
}

public class WingetExitTests
{
    [Fact]
    public void ExitCodesClassifyByWhatTheyMeanForTheUpdate()
    {
        // The winget codes exceed int.MaxValue, so the uint is cast unchecked to the negative int
        // the classifier takes.
        WingetExit Of(uint code) => AppUpdateService.ClassifyWingetExit(unchecked((int)code));

        Assert.Equal(WingetExitKind.Ok, Of(0).Kind);
        Assert.Equal(WingetExitKind.InstalledNeedsRestart, Of(0x8A150109).Kind);
        Assert.Equal(WingetExitKind.NotUpdatableHere, Of(0x8A15002B).Kind);
        // Held off or passing trouble is never a strike; a broken installer is.
        Assert.Equal((WingetExitKind.Deferred, false), (Of(0x8A150101).Kind, Of(0x8A150101).IsStrike));
        Assert.Equal((WingetExitKind.Failed, false), (Of(0x8A150011).Kind, Of(0x8A150011).IsStrike));
        Assert.True(Of(0x8A150006).IsStrike);
        // A plain installer exit code such as 1603 counts as a strike, like a broken installer.
        Assert.True(Of(1603).IsStrike);
        // -1 reads as winget not finishing and is not a strike.
        Assert.Equal(("winget did not finish", false), (AppUpdateService.ClassifyWingetExit(-1).Plain, AppUpdateService.ClassifyWingetExit(-1).IsStrike));

        Assert.Equal("1603", Of(1603).CodeText);
        // The description joins the plain words, the hex code and the code's name.
        Assert.Equal("The download failed (winget 0x8A150008 · DOWNLOAD_FAILED)", AppUpdateService.DescribeExit(Of(0x8A150008)));
    }
}
