/*
 * Exercises RegistryOptimizer's signed backup records and its planning helpers. The record tests
 * run in a temporary folder with the undo record log redirected there. Each starts from a file
 * rewritten between BeginBackup and SaveBackup, then reads the record back, undoes it or tampers
 * with it. The rule tests feed ParseBootBool fixed boot-configuration text, PlanMsi a fake PCI
 * reader and PlanModule1 an exclusion set, and check only the plans they return.
 */
using TelneVia.Services;
using Xunit;
using static TelneVia.Services.RegistryOptimizer;

namespace TelneVia.Tests;

public class OptimizerRecordTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("opt-").FullName;
    private readonly IDisposable _log;

    public OptimizerRecordTests() =>
        _log = UndoRecordLog.UseForTest(new UndoRecordLog(Path.Combine(_dir, "undo_record_log.json")));

    public void Dispose()
    {
        // The log override is released before the folder holding its file is deleted.
        _log.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    // An integrity fix rewrites a file under a signed record, as ThreatScanService does.
    private (RegistryOptimizer Opt, string Target) FixedFile()
    {
        var target = Path.Combine(_dir, "hosts");
        File.WriteAllText(target, "before");
        var opt = new RegistryOptimizer(Path.Combine(_dir, "Backups"));
        // BeginBackup comes before the rewrite so the record can hold what the file contained;
        // SaveBackup afterwards writes the record as module_90.json.
        opt.BeginBackup(90, "Integrity fix: hosts");
        opt.RemediationRewriteFile(target, "after");
        opt.SaveBackup();
        return (opt, target);
    }

    [Fact]
    public void ARecordReadsBackVerifiedAndUndoPutsBackExactlyWhatWasThere()
    {
        var (opt, target) = FixedFile();
        Assert.Equal("after", File.ReadAllText(target));
        Assert.Equal(1, opt.ChangesAttempted);
        Assert.Equal(RecordLoad.Ok, opt.ReadVerifiedRecord(90, out var record));
        Assert.Equal(target, Assert.Single(record.FileBackups).OriginalPath);
        Assert.True(opt.HasValidBackup(90));
        Assert.True(opt.TryListBackupModules(out var modules) && modules.SetEquals(new[] { 90 }));

        opt.UndoModule(90);
        Assert.Equal("before", File.ReadAllText(target));
        // Undo consumes the record: HasBackup turns false and a fresh read reports Absent, not
        // Unverifiable.
        Assert.False(opt.HasBackup(90));
        Assert.Equal(RecordLoad.Absent, opt.ReadVerifiedRecord(90, out _));
    }

    // ThreatScanService hears of a failed fix only through the throw; without it the finding reads Fixed.
    [Fact]
    public void AFixThatCouldNotBeWrittenThrows()
    {
        var opt = new RegistryOptimizer(Path.Combine(_dir, "Backups"));
        opt.BeginBackup(90, "Integrity fix: hosts");
        // _dir is a folder, not a file, so the rewrite cannot write to it and the IOException must
        // reach the caller.
        Assert.Throws<IOException>(() => opt.RemediationRewriteFile(_dir, "after"));
    }

    [Fact]
    public void ARecordThatDoesNotVerifyIsRefusedAndKept()
    {
        var (opt, target) = FixedFile();
        var path = Path.Combine(opt.BackupDirectory!, "module_90.json");
        // A correctly signed record copied into another slot, and an edited one.
        File.Copy(path, Path.Combine(opt.BackupDirectory!, "module_91.json"));
        File.WriteAllText(path, File.ReadAllText(path).Replace("hosts", "hostz"));
        // Slot 91 holds bytes signed for slot 90, and slot 90 now holds text changed after
        // signing; both read as Unverifiable.
        Assert.Equal(RecordLoad.Unverifiable, opt.ReadVerifiedRecord(91, out _));
        Assert.Equal(RecordLoad.Unverifiable, opt.ReadVerifiedRecord(90, out _));
        Assert.False(opt.HasValidBackup(90));

        var lines = new List<string>();
        opt.OnLog += lines.Add;
        // Undo of an unverifiable record leaves the target at its fixed content, keeps the record
        // file, and explains itself through OnLog.
        opt.UndoModule(90);
        Assert.Equal("after", File.ReadAllText(target));
        Assert.True(opt.HasBackup(90));
        Assert.Contains(lines, l => l.Contains("refusing to restore"));
        Assert.Equal("Undo refused", UndoShortfallTitle(lines, lines.Any(UndoRestoredSomething), null));
    }
}

public class OptimizerRuleTests
{
    [Fact]
    public void BootFlagsReadYesNoAbsentAndNeverGuess()
    {
        const string bcd = "Windows Boot Loader\r\n-------------------\r\nidentifier              {current}\r\n" +
                           "useplatformclock        Yes\r\nuseplatformtick         No\r\ndisabledynamictick      Ja\r\n";
        // ParseBootBool takes the output text, the run's exit code and the setting name.
        Assert.Equal(BootBoolState.Yes, ParseBootBool(bcd, 0, "useplatformclock"));
        Assert.Equal(BootBoolState.No, ParseBootBool(bcd, 0, "useplatformtick"));
        Assert.Equal(BootBoolState.Absent, ParseBootBool(bcd, 0, "hypervisorlaunchtype"));
        // A translated value, a failed run and no output are unreadable, not a default.
        Assert.Equal(BootBoolState.Unreadable, ParseBootBool(bcd, 0, "disabledynamictick"));
        Assert.Equal(BootBoolState.Unreadable, ParseBootBool(bcd, 1, "useplatformclock"));
        Assert.Equal(BootBoolState.Unreadable, ParseBootBool(null, 0, "useplatformclock"));
    }

    private sealed class Pci : IPciDeviceReader
    {
        // device → (class, MSISupported); a device named GONE vanishes while it is read.
        private readonly Dictionary<string, (string Class, object? Msi)> _d = new()
        {
            ["GPU"] = ("{display}", null), ["NIC"] = ("{net}", 1), ["NVME"] = ("{net}", 0),
            ["ODD"] = ("{net}", "1"), ["AUDIO"] = ("{media}", null), ["GONE"] = ("{net}", null),
        };
        /// <summary>
        /// Fake reader: each device has a single instance "0", and GONE throws when its instances
        /// are listed.
        /// </summary>
        public IReadOnlyList<string> DeviceIds() => _d.Keys.ToList();
        public IReadOnlyList<string> InstanceIds(string id) => id == "GONE" ? throw new IOException() : new[] { "0" };
        public string InstanceClassGuid(string id, string inst) => _d[id].Class;
        public object MsiSupported(string id, string inst) => _d[id].Msi!;
    }

    [Fact]
    public void MsiIsWrittenOnlyWhereTheDriverLeftItUnset()
    {
        // Only the display and net classes are in scope, so AUDIO is neither written nor counted.
        // GPU, with no value, is the one entry to write. NIC's 1 is already on and NVME's 0 is a
        // driver opt-out. Between ODD's string "1" and GONE's throw, the test expects one
        // unreadable device and the plan marked incomplete.
        var plan = PlanMsi(new Pci(), new HashSet<string> { "{display}", "{net}" });
        Assert.Equal(("GPU", "0"), Assert.Single(plan.ToWrite));
        Assert.Equal(1, plan.AlreadyOn);
        Assert.Equal(1, plan.DriverOptedOut);
        Assert.Equal(1, plan.Unreadable);
        Assert.True(plan.Incomplete);
    }

    [Fact]
    public void FreshStartSparesExclusionsAndKeepsGameBarWhereTheGateSays()
    {
        // Exclusions match case-insensitively through the set's comparer. chrome is a process and
        // WSearch a service, so only chrome counts toward ExcludedProcesses.
        var plan = PlanModule1(false, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "chrome", "WSearch" }, leaveGameBar: true);
        Assert.DoesNotContain("chrome", plan.Processes);
        Assert.DoesNotContain("WSearch", plan.Services);
        Assert.Equal(1, plan.ExcludedProcesses);
        // With leaveGameBar true, GameBarPresenceWriter goes to GameBarKept instead of the process
        // list.
        Assert.Contains("GameBarPresenceWriter", plan.GameBarKept);
        Assert.DoesNotContain("GameBarPresenceWriter", plan.Processes);
        Assert.DoesNotContain(ProProcessExtras[0], plan.Processes);
    }
}
