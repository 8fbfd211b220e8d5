using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using TelneVia.Models;

namespace TelneVia.Services;

// One cycle: look, tell the others what was seen, tune (Pro) or only watch (Free), and put
// back what a game no longer needs.
public sealed partial class GuardianService
{
    private static readonly string StoppedServicesPath = Path.Combine(DataDir, "stopped_services.txt");

    private Sighting _seen = Sighting.Nothing;
    private DateTime? _lastProofScanUtc;
    // Emulator processes raised to High, by pid, with their start time and the class they had.
    private readonly Dictionary<int, (DateTime Started, ProcessPriorityClass Prior)> _raised = new();
    private int _nativePid;
    private string? _closerLine;
    private readonly HashSet<string> _stopped = new(StringComparer.OrdinalIgnoreCase);
    private bool _stoppedRead;
    private bool _stoppedByEarlierRun;
    private BackgroundCage? _cage;
    private string? _cageLine;
    private string? _rulesRefused;

    private static bool IsPro() => MainWindow.LicMgr?.License?.IsPro == true;

    private void RunCycle(CancellationToken ct)
    {
        bool pro = IsPro();
        Log("── Guardian cycle started" + (pro ? "" : " · " + FreeLine));
        ReadStoppedServicesOnce();

        Sighting s = Look();
        // The others read the sighting while this cycle's lines arrive, so it is published first.
        Publish(s);

        Tuning t = Decide(s, pro, NativeOpt?.ExtremeMode ?? false, ProfileManager?.ActiveProfileId,
            GameProfileManager.AllProfiles);
        Tune(t, s);
        if (pro) ApplyProcessRules();

        DeliverCleanReport(s.Gaming);
        if (!s.Gaming) StartUpkeep(pro, ct);
        TrimLog();
        Log("── Guardian cycle complete");
        LastCycleTime = DateTime.Now;
    }

    // ── detection ───────────────────────────────────────────────────────────────

    /// <summary>
    /// One walk of the process table: the PC game the matcher proves, the emulator (the first
    /// of LiveGameSignal's names running), its window titles, and the game they name.
    /// </summary>
    private Sighting Look()
    {
        var procs = new List<(int Pid, string Name)>();
        var titles = new List<string>();
        int emulatorPid = 0, emulatorRank = int.MaxValue;
        string? emulatorProcess = null;
        var emulatorNames = LiveGameSignal.EmulatorProcessNames;

        Process[] all = Process.GetProcesses();
        try
        {
            foreach (Process p in all)
            {
                try
                {
                    string name = p.ProcessName;
                    int pid = p.Id;
                    procs.Add((pid, name));
                    int rank = -1;
                    for (int i = 0; i < emulatorNames.Count; i++)
                        if (string.Equals(emulatorNames[i], name, StringComparison.OrdinalIgnoreCase)) { rank = i; break; }
                    if (rank < 0) continue;
                    try
                    {
                        string title = p.MainWindowTitle;
                        if (!string.IsNullOrWhiteSpace(title)) titles.Add(title);
                    }
                    catch { }
                    if (rank < emulatorRank) { emulatorRank = rank; emulatorPid = pid; emulatorProcess = name; }
                }
                catch { /* exited while being read */ }
            }
        }
        finally
        {
            foreach (Process p in all) { try { p.Dispose(); } catch { } }
        }

        var byName = procs.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<int>)g.Select(x => x.Pid).ToList(), StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<int> PidsNamed(string n) =>
            byName.TryGetValue(GameProcessPolicy.BareName(n), out var pids) ? pids : Array.Empty<int>();

        // A path-proven game running before any install scan is proven by a scan, at most
        // every PcGameMatcher.ProofScanInterval.
        IReadOnlyList<PcGameProfile> seeds = PcGameProfile.BuiltInProfiles;
        DateTime now = DateTime.UtcNow;
        if (PcGameMatcher.ShouldScanForProof(
                PcGameMatcher.UnindexedFlaggedNameRunning(seeds, PidsNamed, PcInstallIndex.InstallPathOf),
                _lastProofScanUtc, now))
        {
            _lastProofScanUtc = now;
            try { new PcGameScanner().ScanInstalledGames(); } catch { }
        }
        var match = PcGameMatcher.Find(seeds, PidsNamed, EmulatorExePaths.ImagePath, PcInstallIndex.InstallPathOf);

        string? evidenced = emulatorPid > 0
            ? SessionIdentity.Evidenced(procs.Select(p => p.Name), titles, GameProfileManager.AllProfiles).Title
            : null;
        string? activeId = ProfileManager?.ActiveProfileId;
        string? active = activeId == null ? null : ProfileManager?.GetProfileById(activeId)?.Name;

        return Sight(match?.Pid ?? 0, match?.Profile.Name,
            emulatorPid, emulatorProcess, evidenced, active);
    }

    private void Publish(Sighting s)
    {
        Sighting before = _seen;
        _seen = s;
        LastGamePid = s.GamePid;
        LastEmulatorPid = s.EmulatorPid;
        LastActiveEmulator = s.Emulator;
        LastDetectedGame = s.Detection.Name;
        Detection = s.Detection;
        IsGamingNow = s.Gaming;
        if (s.Gaming) LastGameSeenUtc = DateTime.UtcNow;

        string? now = Describe(s), was = Describe(before);
        if (now == was) return;
        Log(now != null ? "Detected: " + now : "No game running now · " + was + " ended");
    }

    private static string? Describe(Sighting s) =>
        !s.Gaming ? null
        : s.GamePid > 0 ? s.Detection.Name
        : s.Detection.Name == null ? s.Emulator + " (no game named yet)"
        : s.Detection.Name + " in " + s.Emulator + (s.Detection.Assumed ? " (assumed from the profile applied last)" : "");

    // ── in-game engines ─────────────────────────────────────────────────────────

    private void Tune(Tuning t, Sighting s)
    {
        string why = s.Gaming ? "detection only" : "game ended";
        if (t.RaiseEmulator) RaiseEmulators(); else RevertEmulators();
        if (t.Native) ApplyNative(s.EmulatorPid); else _nativePid = 0;
        if (t.CloseApps) CloseListedApps(); else _closerLine = null;
        if (t.PauseServices) PauseServices(); else RestartServices(s.Gaming ? why : "gaming ended");
        if (t.Cage) HoldCage(s); else ReleaseCage(why);
        if (t.MobileProfile != null) ApplyMobileProfile(t.MobileProfile, s);
    }

    /// <summary>Puts back everything the in-game engines hold.</summary>
    private void StandDown(string why)
    {
        RevertEmulators();
        RestartServices(why);
        ReleaseCage(why);
        _nativePid = 0;
        _closerLine = null;
    }

    // ③④ The emulator's processes at High priority while its game runs.
    private void RaiseEmulators()
    {
        int elevated = 0, already = 0, refused = 0;
        foreach (string name in LiveGameSignal.EmulatorProcessNames)
        {
            Process[] found;
            try { found = Process.GetProcessesByName(name); } catch { continue; }
            foreach (Process p in found)
            {
                try
                {
                    if (_raised.TryGetValue(p.Id, out var held) && held.Started == p.StartTime) continue;
                    ProcessPriorityClass prior = p.PriorityClass;
                    if (prior is ProcessPriorityClass.High or ProcessPriorityClass.RealTime) { already++; continue; }
                    p.PriorityClass = ProcessPriorityClass.High;
                    _raised[p.Id] = (p.StartTime, prior);
                    elevated++;
                }
                catch { refused++; }
                finally { p.Dispose(); }
            }
        }
        if (elevated + refused > 0)
            Log($"③④ Emulator priority: elevated {elevated} to High · {already} already High"
                + (refused > 0 ? $" · {refused} refused by Windows" : ""));
    }

    private void RevertEmulators()
    {
        if (_raised.Count == 0) return;
        int reverted = 0;
        foreach (var (pid, (started, prior)) in _raised)
        {
            try
            {
                using Process p = Process.GetProcessById(pid);
                // Only the same process still at the class Guardian set is put back.
                if (p.StartTime != started || p.PriorityClass != ProcessPriorityClass.High) continue;
                p.PriorityClass = prior;
                reverted++;
            }
            catch { /* exited: nothing to put back */ }
        }
        _raised.Clear();
        if (reverted > 0) Log($"③④ Reverted {reverted} emulator process(es) to their earlier priority");
    }

    // Native tuning of the Extreme session, once per emulator.
    private void ApplyNative(int emulatorPid)
    {
        var native = NativeOpt;
        if (native == null || emulatorPid == _nativePid) return;
        var emulators = new List<Process>();
        try
        {
            foreach (string name in LiveGameSignal.EmulatorProcessNames)
            {
                try { emulators.AddRange(Process.GetProcessesByName(name)); } catch { }
            }
            Log("Native: " + native.ApplyExtremeNow(emulators, requireEmulator: true));
            _nativePid = emulatorPid;
        }
        catch (Exception ex) { Log("⚠ Native tuning failed: " + SecurityHelper.SanitizeError(ex)); }
        finally { foreach (Process p in emulators) { try { p.Dispose(); } catch { } } }
    }

    // ⑥ The listed apps closed while an emulator game runs.
    private void CloseListedApps()
    {
        bool first = _closerLine == null;
        // Per-app notes once per game, not every cycle.
        var tally = ProcessWatchdog.Run(BloatProcesses, ProcessWatchdog.FindRunning, NeverCloseList.Load(),
            MediaInUse.For, first ? Log : null);
        string line = ProcessWatchdog.Describe(tally);
        if (tally.Closed > 0 || line != _closerLine) Log(line);
        _closerLine = line;
    }

    // ⑨ Services paused while a game runs. The list is saved before each stop, so a run that
    // ends early still has them started again by the next one.
    private void PauseServices()
    {
        foreach (string name in BloatServices)
        {
            if (_stopped.Contains(name)) continue;
            try
            {
                using var sc = new ServiceController(name);
                if (sc.Status != ServiceControllerStatus.Running || !sc.CanStop) continue;
                _stopped.Add(name);
                SaveStoppedServices();
                try
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }
                catch
                {
                    _stopped.Remove(name);
                    SaveStoppedServices();
                    continue;
                }
                // Stopped for this game now, so the restart is this game's too.
                _stoppedByEarlierRun = false;
                Log("⑨ Stopped service: " + name);
            }
            catch { /* not installed on this PC */ }
        }
    }

    private void RestartServices(string why)
    {
        if (_stopped.Count == 0) return;
        int started = 0;
        foreach (string name in _stopped)
        {
            try
            {
                using var sc = new ServiceController(name);
                if (sc.Status != ServiceControllerStatus.Stopped) continue;
                sc.Start();
                started++;
            }
            catch { }
        }
        _stopped.Clear();
        SaveStoppedServices();
        Log($"⑨ Restarted {started} service(s) — " + (_stoppedByEarlierRun ? "an earlier run left them stopped" : why));
        _stoppedByEarlierRun = false;
    }

    private void ReadStoppedServicesOnce()
    {
        if (_stoppedRead) return;
        _stoppedRead = true;
        try
        {
            if (!File.Exists(StoppedServicesPath)) return;
            // Only names on Guardian's own list are ever started from the file.
            foreach (string line in File.ReadAllLines(StoppedServicesPath))
            {
                string name = line.Trim();
                if (BloatServices.Contains(name, StringComparer.OrdinalIgnoreCase)) _stopped.Add(name);
            }
            _stoppedByEarlierRun = _stopped.Count > 0;
        }
        catch { }
    }

    private void SaveStoppedServices()
    {
        if (RecoveryMode.Active) return;
        try
        {
            if (_stopped.Count == 0) { File.Delete(StoppedServicesPath); return; }
            Directory.CreateDirectory(DataDir);
            File.WriteAllLines(StoppedServicesPath, _stopped);
        }
        catch { }
    }

    // ⑫ The background cage: listed helper apps lowered while a game runs.
    // The lever test reaches the cage from its own thread, so it is made under the lock.
    private BackgroundCage Cage
    {
        get { lock (_gate) return _cage ??= BackgroundCage.CreateLive(); }
    }

    private static bool HasUserRule(string name)
    {
        try { return MainWindow.ProcessRules?.HasRuleFor(name) ?? false; }
        catch { return false; }
    }

    private void HoldCage(Sighting s)
    {
        var protectedPids = new HashSet<int>();
        if (s.GamePid > 0) protectedPids.Add(s.GamePid);
        if (s.EmulatorPid > 0) protectedPids.Add(s.EmulatorPid);
        try { if (PresentGameDetector.ProtectedPid > 0) protectedPids.Add(PresentGameDetector.ProtectedPid); } catch { }

        BackgroundCage.Result r = Cage.Hold(protectedPids, HasUserRule);
        NoteCageReplay();
        // Standing down (a lever test holds it) or waiting on its record: nothing to report yet.
        if (r.StoodDown || r.CouldNotLook || r.CouldNotRead) return;
        string line = CageLine(r);
        if (r.Lowered > 0 || line != _cageLine) Log(line);
        _cageLine = line;
    }

    private void ReleaseCage(string why)
    {
        _cageLine = null;
        // Also the first release of a session, which gives back what an earlier run's record holds.
        BackgroundCage.Result r = Cage.Release(HasUserRule);
        NoteCageReplay();
        if (r.Restored > 0)
            Log($"⑫ Background apps ({why}): put back {r.Restored}"
                + (r.LeftChanged > 0 ? $" · {r.LeftChanged} left as changed since" : ""));
    }

    private void NoteCageReplay()
    {
        if (_cage?.TakeReplay() is { } replay && (replay.Restored > 0 || replay.SetAside || replay.CouldNotRead))
            Log(replay.Restored > 0 ? $"⑫ Cage record from an earlier run: put back {replay.Restored}"
                : replay.SetAside ? "⚠ The background cage's record could not be understood and was set aside"
                : "⚠ The background cage's record could not be read; nothing is lowered until it can be");
    }

    /// <summary>
    /// The cage's line: lowered and holding first, in the form SessionLogClassifier counts.
    /// </summary>
    internal static string CageLine(BackgroundCage.Result r)
    {
        string line = $"⑫ Background apps: lowered {r.Lowered} · holding {r.Holding}";
        if (r.AlreadyLow > 0) line += $" · {r.AlreadyLow} already low";
        if (r.ForYourRule > 0) line += $" · {r.ForYourRule} left to Process Rules";
        if (r.Protected > 0) line += $" · {r.Protected} protected";
        if (r.WindowsRefused > 0) line += $" · {r.WindowsRefused} refused by Windows" + (r.WindowsWhy != null ? $" ({r.WindowsWhy})" : "");
        return line;
    }

    /// <summary>
    /// Hands the cage to a lever test: everything it holds is given back first.
    /// </summary>
    internal BackgroundCage.Result HandCageToLeverTest()
    {
        var r = Cage.HandOver(HasUserRule);
        _cageLine = null;
        Log("Lever test took the background cage · " + (r.Restored > 0 ? $"put back {r.Restored}" : "nothing held"));
        return r;
    }

    /// <summary>The lever test is done with the cage; Guardian's next cycle holds again.</summary>
    public void TakeCageBackFromLeverTest()
    {
        Cage.TakeBack();
        _cageLine = null;
    }

    // ⑩ The detected game's profile.
    private void ApplyMobileProfile(GameProfile profile, Sighting s)
    {
        var mgr = ProfileManager;
        if (mgr == null) return;
        var sys = MainWindow.SysInfo;
        try
        {
            // Not user-initiated: the emulator's own settings files are left as they are.
            mgr.ApplyProfile(profile, sys?.Tier ?? HardwareTier.MID, sys?.GpuVendor ?? "UNKNOWN", null, userInitiated: false);
            Log($"⑩ Game profile applied: {profile.Name} in {s.Emulator} — Windows-side priority and network tuning");
        }
        catch (Exception ex) { Log($"⚠ Game profile {profile.Name} not applied: " + SecurityHelper.SanitizeError(ex)); }
    }

    // ⑭ The player's process rules, every cycle. Guardian is the only thing that applies them.
    private void ApplyProcessRules()
    {
        var rules = MainWindow.ProcessRules;
        if (rules == null || !rules.HasRules) return;
        int applied = rules.ApplyRules();
        if (applied > 0) Log($"⑭ Process rules applied to {applied} process(es)");
        string refused = string.Join("\n", rules.LastRefused.Select(r => r.Name + "\t" + r.Message));
        if (refused == _rulesRefused) return;
        _rulesRefused = refused;
        foreach (var (name, message) in rules.LastRefused)
            Log($"⑭ Process rule for {name} {GameProcessPolicy.Refusal} — {message}");
    }
}
