using System.IO;
using System.Text.Json;
using TelneVia.Models;

namespace TelneVia.Services;

// The daily work, run beside the cycle and only while no game runs: the Defender check (and,
// on Pro, auto-maintain), the driver check, the persistence baseline, the automatic app
// updates, the idle service restore, the auto-clean, the junk measure and the memory trim. One pass at a time; each engine decides for itself whether it
// is due.
public sealed partial class GuardianService
{
    private static readonly TimeSpan Daily = TimeSpan.FromHours(24);
    private static readonly TimeSpan MemoryEvery = TimeSpan.FromMinutes(30);
    // Defender's auto-maintain waits for definitions this old and a PC idle this long.
    private const int StaleDefinitionDays = 7;
    private const int IdleMinutesForScan = 10;

    private static readonly string BaselinePath = Path.Combine(DataDir, "persistence_baseline.json");

    private readonly CleanReportOutbox _cleanOutbox = new();
    private DateTime? _defenderScanTriedUtc;
    private DateTime? _autoCleanTriedUtc;
    private DateTime? _measureTriedUtc;
    private DateTime? _memoryTrimUtc;

    /// <summary>Local time of Guardian's last Defender check; null before the first.</summary>
    public DateTime? LastDefenderCheck { get; private set; }
    public DefenderStatus? LastDefenderStatus { get; private set; }
    public int PendingDriverUpdates { get; private set; }

    public DateTime? LastBaselineCheckUtc { get; private set; }
    public DateTime? LastBaselineReviewedAtUtc { get; private set; }
    public bool LastBaselineWasCreation { get; private set; }
    public int PendingPersistenceAlerts { get; private set; }

    private void StartUpkeep(bool pro, CancellationToken ct)
    {
        lock (_gate)
        {
            if (_upkeep is { IsCompleted: false }) return;
            _upkeep = Task.Run(() => UpkeepAsync(pro, ct));
        }
    }

    private async Task UpkeepAsync(bool pro, CancellationToken ct)
    {
        async Task Step(string what, Func<Task> step)
        {
            if (ct.IsCancellationRequested || IsGamingNow) return;
            try { await step().ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log($"⚠ {what} failed: " + SecurityHelper.SanitizeError(ex)); }
        }

        await Step("Defender check", () => DefenderCheckAsync(pro, ct));
        if (pro) await Step("Persistence baseline", () => { BaselineCheck(ct); return Task.CompletedTask; });
        if (pro) await Step("Driver check", () => DriverCheckAsync(ct));
        await Step("App auto-update", () => AppAutoUpdateAsync(ct));
        await Step("Idle service restore", () => { RestoreIdleServices(); return Task.CompletedTask; });
        await Step("Auto-clean", () => AutoCleanAsync(ct));
        await Step("Junk measure", () => MeasureJunkAsync(ct));
        if (pro) await Step("Memory trim", () => { TrimMemory(); return Task.CompletedTask; });
    }

    // ⑮ The daily Defender reading; on Pro with auto-maintain, stale definitions are updated and
    // a quick scan runs while the PC is idle.
    private async Task DefenderCheckAsync(bool pro, CancellationToken ct)
    {
        var defender = MainWindow.Defender;
        if (defender == null) return;
        if (LastDefenderCheck is not { } at || DateTime.Now - at >= Daily)
        {
            DefenderStatus status = defender.GetStatus();
            LastDefenderStatus = status;
            LastDefenderCheck = DateTime.Now;
            Log("⑮ Defender: " + (status.ReadSucceeded ? status.VerdictHeadline : "couldn't read its status"));
        }

        var read = LastDefenderStatus;
        if (!pro || !defender.AutoMaintenanceEnabled || read is not { ReadSucceeded: true }
            || read.SignatureAgeDays <= StaleDefinitionDays) return;
        if (_defenderScanTriedUtc is { } tried && DateTime.UtcNow - tried < Daily) return;
        if (AppAutoUpdateGate.UserIdleMinutes() < IdleMinutesForScan) return;

        _defenderScanTriedUtc = DateTime.UtcNow;
        Log($"⑮ Defender definitions are {read.SignatureAgeDays} days old: updating them, then a quick scan");
        await defender.UpdateSignaturesAsync(null, ct).ConfigureAwait(false);
        bool scanned = await defender.RunQuickScanAsync(null, ct).ConfigureAwait(false);
        Log(scanned ? "⑮ Defender quick scan complete" : "⚠ Defender quick scan did not finish");
        LastDefenderStatus = defender.GetStatus();
    }

    // ⑯ What starts with Windows, against the baseline the last audit (or the first check) set.
    private void BaselineCheck(CancellationToken ct)
    {
        if (LastBaselineCheckUtc is { } at && DateTime.UtcNow - at < Daily) return;
        var scan = MainWindow.ThreatScan;
        if (scan == null) return;
        List<SecurityFinding> current = scan.SnapshotPersistence(ct);
        DateTime now = DateTime.UtcNow;
        BaselineSnapshot? baseline = LoadBaseline();
        if (baseline == null)
        {
            SaveBaseline(current, now);
            LastBaselineWasCreation = true;
            PendingPersistenceAlerts = 0;
            Log($"⑯ Persistence baseline: recorded {current.Count} startup and persistence items");
        }
        else
        {
            List<SecurityFinding> fresh = NewSinceBaseline(current, baseline);
            LastBaselineWasCreation = false;
            PendingPersistenceAlerts = fresh.Count;
            Log(fresh.Count == 0 ? "⑯ Persistence baseline: no new items"
                : $"⑯ Persistence baseline: {fresh.Count} NEW item(s) — " + string.Join(", ", fresh.Take(3).Select(f => f.Title)));
        }
        LastBaselineCheckUtc = now;
    }

    /// <summary>
    /// A completed integrity audit makes what starts with Windows now the baseline.
    /// </summary>
    public void AcknowledgePersistenceBaseline()
    {
        var scan = MainWindow.ThreatScan;
        if (scan == null) return;
        DateTime now = DateTime.UtcNow;
        SaveBaseline(scan.SnapshotPersistence(), now);
        PendingPersistenceAlerts = 0;
        LastBaselineReviewedAtUtc = now;
        Log("⑯ Persistence baseline: no new items — the integrity audit made what starts with Windows now the baseline");
    }

    // A baseline taken on another machine is no baseline here.
    private static BaselineSnapshot? LoadBaseline()
    {
        try
        {
            if (!File.Exists(BaselinePath)) return null;
            string json = File.ReadAllText(BaselinePath);
            SecurityHelper.ValidateJsonSize(json, 4 * 1024 * 1024);
            var b = JsonSerializer.Deserialize<BaselineSnapshot>(json, SecurityHelper.SafeJsonOptions);
            string machine = MainWindow.SysInfo?.MachineId ?? "";
            return b != null && string.Equals(b.MachineId, machine, StringComparison.Ordinal) ? b : null;
        }
        catch { return null; }
    }

    private static void SaveBaseline(List<SecurityFinding> current, DateTime nowUtc)
    {
        if (RecoveryMode.Active) return;
        try
        {
            var b = new BaselineSnapshot
            {
                MachineId = MainWindow.SysInfo?.MachineId ?? "",
                CapturedUtc = nowUtc,
                Ids = current.Select(f => f.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            };
            Directory.CreateDirectory(DataDir);
            string tmp = BaselinePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(b));
            File.Move(tmp, BaselinePath, true);
        }
        catch { }
    }

    // ⑪ The daily driver check; with automatic installs on, the eligible ones are installed.
    private async Task DriverCheckAsync(CancellationToken ct)
    {
        var drivers = MainWindow.DriverSvc;
        if (drivers == null || !drivers.AutoCheckEnabled) return;
        if (drivers.GetLastCheckTime() is { } last && DateTime.Now - last.ToLocalTime() < Daily)
        {
            PendingDriverUpdates = drivers.LastScan?.UpdatesAvailable ?? PendingDriverUpdates;
            return;
        }
        // Stamped first, so a check that fails is not retried every cycle.
        drivers.SaveLastCheckTime();
        if (drivers.AutoUpdateEnabled)
        {
            var (installed, failed, reboot) = await drivers.RunAutoUpdateAsync(ct).ConfigureAwait(false);
            Log($"⑪ Driver auto-update: {installed} installed, {failed} failed" + (reboot ? " · restart needed" : ""));
        }
        else
        {
            DriverScanResult scan = await drivers.ScanForUpdatesAsync(ct).ConfigureAwait(false);
            Log($"⑪ Driver check: {scan.UpdatesAvailable} update(s) available");
        }
        PendingDriverUpdates = drivers.LastScan?.UpdatesAvailable ?? 0;
    }

    // ⑳ Automatic app updates, when the player turned them on. The service decides whether a run
    // is due; the gate is read before the run and again before each app.
    private async Task AppAutoUpdateAsync(CancellationToken ct)
    {
        var apps = MainWindow.AppUpdateSvc;
        if (apps == null || !AppUpdateSettings.AutoUpdateEnabled) return;
        string? waited = null;
        AutoUpdateRun? run = await apps.RunAutoUpdateAsync(() =>
        {
            bool ok = AppAutoUpdateGate.IsSafeToInstallNow(out string reason);
            if (!ok) waited = reason;
            return (ok, reason);
        }, "guardian", ct).ConfigureAwait(false);
        if (waited != null) Log("⑳ Auto-update: waiting — " + waited);
        if (run == null) return;
        int updated = run.Results.Count(r => r.Outcome is AutoUpdateOutcome.Installed or AutoUpdateOutcome.InstalledNeedsRestart);
        int held = run.Results.Count(r => r.Outcome == AutoUpdateOutcome.Deferred);
        Log($"⑳ Auto-update: {updated} of {run.Results.Count} app(s) updated");
        // The consent promises a notification of what changed, as the driver run gives one.
        if (updated > 0)
        {
            var done = run.Results.Where(r => r.Outcome is AutoUpdateOutcome.Installed or AutoUpdateOutcome.InstalledNeedsRestart).ToList();
            try { MainWindow.Notifier?.AppsUpdated(updated, string.Join(", ", done.Select(r => r.Name)), done.Any(r => r.Outcome == AutoUpdateOutcome.InstalledNeedsRestart)); }
            catch { }
        }
        if (held > 0) Log($"⑳ Auto-update: holding off {held} app(s) that were in use");
    }

    // ⑲ The services Boost's Fresh start stopped for the session, started again once the PC has
    // sat idle, never while a Boost run is going.
    private void RestoreIdleServices()
    {
        var opt = MainWindow.RegOpt;
        if (opt == null || opt.RunInProgress || AppAutoUpdateGate.UserIdleMinutes() < IdleMinutesForScan) return;
        int started = opt.StartStoppedServices();
        if (started > 0) Log($"⑲ Idle: started {started} service(s) Boost had stopped");
    }

    // ⑬ The daily safe-junk clean, when the player turned it on.
    private async Task AutoCleanAsync(CancellationToken ct)
    {
        if (!AutoCleanEnabled || InQuietWindow) return;
        var junk = MainWindow.JunkSvc;
        if (junk == null) return;
        DateTime now = DateTime.UtcNow;
        if (_autoCleanTriedUtc is { } tried && now - tried < Daily) return;
        DateTime? lastAuto = junk.ReadLedger()
            .Where(e => e.Trigger == "auto")
            .Select(e => DateTime.TryParse(e.TimestampUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t.ToUniversalTime() : (DateTime?)null)
            .Max();
        if (lastAuto is { } done && now - done < Daily) return;

        _autoCleanTriedUtc = now;
        AutoCleanInProgress = true;
        try
        {
            List<JunkCategory> found = await junk.ScanSafeAsync(ct).ConfigureAwait(false);
            List<JunkCategory> chosen = found.Where(c => c.SizeBytes > 0).ToList();
            if (chosen.Count == 0)
            {
                Log("⑬ Auto-clean: nothing to clean");
                return;
            }
            long removed = await junk.CleanAsync(chosen, ct, "auto").ConfigureAwait(false);
            Log($"⑬ Auto-clean: removed {DiskAnalyzerService.FormatSize(removed)} of safe junk");
            // Told through the tray once no game runs; held here until then.
            _cleanOutbox.Hold(new CleanReport(removed, junk.LastVerifiedFreedBytes, junk.LastPendingReclaimBytes,
                junk.LastBlockedBy, junk.LastCleanUtc ?? DateTime.UtcNow));
        }
        catch (InvalidOperationException)
        {
            // A scan or clean the player started is running; the next day's turn comes sooner.
            _autoCleanTriedUtc = null;
        }
        finally { AutoCleanInProgress = false; }
        DeliverCleanReport(IsGamingNow);
    }

    private void DeliverCleanReport(bool gaming)
    {
        try { _cleanOutbox.TryDeliver(DateTime.UtcNow, gaming, r => MainWindow.Notifier?.AutoCleaned(r) ?? false); }
        catch { }
    }

    // ⑱ The daily measure of safe junk, which the Maintain page and the tray show.
    private async Task MeasureJunkAsync(CancellationToken ct)
    {
        var junk = MainWindow.JunkSvc;
        if (junk == null) return;
        DateTime now = DateTime.UtcNow;
        if (_measureTriedUtc is { } tried && now - tried < Daily) return;
        if (junk.GetLastMeasureTime() is { } last && now - last.ToUniversalTime() < Daily) return;
        _measureTriedUtc = now;
        long bytes = await junk.MeasureSafeReclaimableAsync(ct).ConfigureAwait(false);
        junk.SaveMeasure(bytes);
        PendingFindings.ReportJunk(bytes, DateTime.UtcNow);
        Log($"⑱ Reclaimable junk: {DiskAnalyzerService.FormatSize(bytes)}");
    }

    // ② Working sets trimmed when memory runs short; MemoryService decides whether it does.
    private void TrimMemory()
    {
        if (InQuietWindow) return;
        DateTime now = DateTime.UtcNow;
        if (_memoryTrimUtc is { } last && now - last < MemoryEvery) return;
        _memoryTrimUtc = now;
        var result = MemoryService.CleanMemoryDetailed(false);
        if (result.Ran && result.FreedMb > 0) Log($"② Memory: freed {result.FreedMb} MB");
    }
}
