using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelneVia.Services;

/// <summary>
/// One-shot "clean + optimize everything". Orchestrates the main services in one pass: restore point →
/// system tuning (tier-aware) → junk cleanup → privacy hardening → memory clean → start Guardian.
/// </summary>
public class OneClickOptimizer
{
    // The chips a finished run can leave behind. Named so the card that speaks them is tested
    // against the words themselves, not restated beside them.
    public const string RestartAdviceChip = "Restart for full effect";
    public const string GuardianStartedChip = "Guardian started";

    public event Action<string, int>? OnProgress;

    private void Report(string step, int pct) => OnProgress?.Invoke(step, Math.Clamp(pct, 0, 100));

    // ── Ledger ──────────────────────────────────────────────────────────────
    // A run is recorded once, at its exit. The surface is overridable for other callers of this optimizer.
    public bool RecordInLedger { get; set; } = true;
    public string LedgerSurface { get; set; } = "boost";

    private void RecordRun(Result r, bool aggressive, Models.SystemInfo? sys)
    {
        if (!RecordInLedger) return;
        try
        {
            BoostRunLedger.Append(BoostRunLedger.NewRow(
                aggressive ? BoostMode.Aggressive : BoostMode.Balanced,
                r.Success, r.FailureReason, r.AppliedModules, r.UndoableModules,
                sys?.Tier.ToString() ?? "", r.IsPro, r.Chips,
                LedgerSurface, MainWindow.VERSION, r.StartedUtc, r.FailedModule));
        }
        catch { /* the run outranks its own record */ }
    }

    public OneClickOptimizer() { }

    public async Task<Result> RunAsync(
        HashSet<string>? processExclusions, bool aggressive = false,
        bool mitigationsNamed = false, SetupAnswers.Answers? answers = null)
    {
        var r = new Result();
        var sys = MainWindow.SysInfo;
        answers ??= SetupAnswers.Current.Snapshot;
        r.IsPro = MainWindow.LicMgr?.License?.IsPro == true;
        r.Aggressive = aggressive;

        // Overlap within the process is refused — the backup pairing must stay atomic.
        var opt = MainWindow.RegOpt;
        // A refused run returns before the try, so EndRun is not called for a run that never
        // began, and the refusal is not written to the ledger.
        if (!opt.TryBeginRun())
        {
            r.Refused = true; r.Success = false;
            r.FailureReason = "Another optimization is already running.";
            r.Chips.Clear();
            r.Chips.Add("Already optimizing — nothing was changed by this click");
            Report("Another optimization is already running", 100);
            return r;
        }
        try
        {
        Report("Creating a safety restore point…", 3);
        // The restore point has a once-per-session limit, so a second click in the same session
        // may report false even though an earlier point exists. Modules still run either way.
        r.RestorePoint = await Task.Run(() => SystemRestoreHelper.TryCreateOncePerSession(
            aggressive ? "BRUTAL — Aggressive Optimize" : "BRUTAL — One-Click Optimize"));
        if (!r.RestorePoint) r.Chips.Add("No restore point (System Restore off) — per-module Undo is the rollback");

        // Tier picks the breadth: Low = safe on a weak machine; Mid/High go deeper.
        var modules = ModulesForRun(sys.Tier, r.IsPro, aggressive, sys.IsLaptop, mitigationsNamed, answers);

        // Heal first, so the modules below compute against a full network stack rather than one a
        // previous build had stopped. Best-effort.
        try { await Task.Run(() => opt.RepairNetworkServicesStoppedByOlderBuilds()); }
        catch { }

        try { await Task.Run(() => opt.RepairHarmfulWritesFromOlderBuilds(MainWindow.Guardian.NoteAppEvent)); }
        catch { }

        var applied = r.AppliedModules;   // an interrupted run still knows what it did
        // Each module runs inside BackupGate on a pool thread. BeginBackup, the module, the read
        // of LastModule1Result, SaveBackup and VerifyRollback form one locked unit, so no other
        // run's backup rows can interleave with this module's.
        for (int i = 0; i < modules.Count; i++)
        {
            int m = modules[i];
            Report($"Optimizing system ({i + 1}/{modules.Count})…", 5 + (int)(45.0 * i / Math.Max(1, modules.Count)));
            try
            {
                // Module 1 keeps its kill result on the optimizer; reading it unlocked would see a
                // concurrent click's pairs, so it is captured with the module that set it.
                bool undoable = await Task.Run(() =>
                {
                    lock (opt.BackupGate)
                    {
                        // Back up first: only a backup-worthy module, and SaveBackup keeps its actual row count so
                        // Status/Undo can tell which ones can really be reversed.
                        bool backupStarted = m != 1 && m != 2;
                        if (backupStarted) opt.BeginBackup(m, $"Module {m}");
                        opt.RunModuleByNumber(m, sys, processExclusions);
                        if (m == 1) r.Module1 = opt.LastModule1Result;   // keep the Fresh-start kills for the card
                        if (backupStarted) opt.SaveBackup();
                        // This runs after SaveBackup and inside the lock. It throws when a prior
                        // value couldn't be read, or when changes were made without a valid
                        // manifest. That throw lands in the catch below and stops the whole run.
                        if (backupStarted) VerifyRollback(opt, m);
                        // A module counts as undoable only if it was backed up and either
                        // attempted changes or left a valid backup. A module that wrote nothing is
                        // applied but not undoable.
                        return backupStarted &&
                            (opt.ChangesAttempted > 0 || opt.HasValidBackup(m));
                    }
                });
                // This is reached only when the module and its verification returned normally. A
                // module that threw is never added to applied, so the rollback below never undoes
                // it.
                r.ModulesApplied++; applied.Add(m);
                if (undoable) r.UndoableModules.Add(m);
            }
            catch (Exception ex)
            {
                // A module changed what it could not be proven to undo, or failed before proving
                // anything. A one-click boost must not continue into unknown machine state.
                //
                // Stop the remaining modules and put the ones already applied back the way they
                // were, newest first, each on a background thread.
                foreach (var done in applied.AsEnumerable().Reverse())
                {
                    try { await Task.Run(() => opt.UndoModule(done)); }
                    catch { }
                }

                r.Success = false;
                r.FailedModule = m;
                r.FailureReason = $"Module {m} failed verification: {ex.Message}";

                r.Chips.Clear();
                // The stop chip replaces every chip gathered so far, including the restore-point
                // note. The lambda asks the undo log whether each undoable module was actually
                // restored after StartedUtc, so the card counts real restores rather than
                // attempts.
                r.Chips.Add(StopChip(m, applied, r.UndoableModules, u => UndoRecordLog.Current.RestoredThisSession(u, r.StartedUtc)));

                // The run is recorded here, before returning, because this path skips the normal
                // end-of-run record. It returns without throwing, so the outer catch does not
                // record it a second time.
                RecordRun(r, aggressive, sys);
                Report("Stopped safely - rollback completed", 100);
                return r;
            }
        }

        Report("Clearing junk files…", 58);
        try
        {
            var junk = MainWindow.JunkSvc;
            var scan = await junk.ScanSafeAsync(default);
            // Only categories with bytes to free are passed to CleanAsync. An empty selection
            // leaves all junk fields at zero, and no junk chip appears.
            var sel = scan.Where(c => c.SizeBytes > 0).ToList();
            if (sel.Count > 0)
            {
                r.JunkFreedBytes = await junk.CleanAsync(sel, default, "boost");
                r.JunkVerifiedBytes  = junk.LastVerifiedFreedBytes;
                r.JunkPendingReclaimBytes = junk.LastPendingReclaimBytes;
                r.JunkBlockedBy      = junk.LastBlockedBy;
            }
        }
        catch { }

        if (PrivacyService.HardenDuringBoost)
        {
            // The Caution settings stay excluded: defaults never weaken a setting.
            Report("Hardening privacy…", 72);
            try
            {
                var priv = MainWindow.PrivacySvc;
                var settings = priv.BuildSettings();
                r.PrivacyHardened = await Task.Run(() =>
                {
                    int n = 0;
                    // Caution settings are never applied here. Each setting's failure is caught on
                    // its own, so n counts only settings whose SetApplied returned true.
                    foreach (var s in settings.Where(s => !s.Caution))
                    {
                        try { if (priv.SetApplied(s, true)) n++; } catch { }
                    }
                    return n;
                });
            }
            catch { }
        }
        else
        {
            r.Chips.Add("privacy hardening skipped (your choice)");
        }

        // The last step: guarded again, because a game may have launched while the earlier steps ran.
        var protectedPid =
            MainWindow.Guardian?.LastEmulatorPid > 0 || MainWindow.Guardian?.LastGamePid > 0 ||
            PresentGameDetector.ProtectedPid > 0;
        if (protectedPid)
        {
            Report("Skipping memory clean (game running)…", 85);
            r.MemorySkipped = true;
            r.MemoryNote = "Skipped — a game is running";
        }
        else
        {
            Report("Checking memory…", 85);
            try
            {
                var cr = await Task.Run(() => MemoryService.CleanMemoryDetailed(true));
                r.FreedRamMb = cr.FreedMb;
                r.MemoryNote = cr.Reason;
                // MemorySkipped and MemoryHealthy are separate on purpose. "Not run" and "ran but
                // found nothing worth freeing" produce different chips below.
                r.MemorySkipped = !cr.Ran;             // genuinely skipped (game)
                r.MemoryHealthy = cr.SkippedBecauseHealthy;  // ran, decided there was nothing to recover
            }
            catch { }
        }

        Report("Enabling Guardian…", 95);
        try
        {
            var g = MainWindow.Guardian;
            // Guardian is started only for Pro and only if it isn't already running.
            // GuardianStarted therefore means this run started it, not that it is on.
            if (r.IsPro && g is not null && !g.IsRunning) { g.Start(); r.GuardianStarted = true; }
        }
        catch { }

        // Give the freshly-tuned (and possibly just-freed) system a few minutes of breathing room from
        // Guardian's own automatic trimming/clean-ups.
        try { MainWindow.Guardian?.SetQuietWindow(TimeSpan.FromMinutes(10)); } catch { }

        // A restart is advised only for aggressive runs that applied at least one module, because
        // the aggressive set includes the boot and timer tweaks.
        r.RebootRecommended = aggressive && r.ModulesApplied > 0;

        if (r.ModulesApplied > 0) r.Chips.Add($"{r.ModulesApplied} modules applied");

        // Kept open — and named, because silence would let the user think the boost closed them.
        r.Chips.AddRange(Module1KeptChips(r.Module1));
        if (r.FreedRamMb > 0) r.Chips.Add($"{r.FreedRamMb} MB RAM freed");
        else if (r.MemoryHealthy) r.Chips.Add("RAM already healthy — left the cache alone");
        // The verified-freed chip needs at least 32 MB (33554432 bytes). Below that, the card
        // falls back to pending-reclaim or raw freed bytes. For example, 20 MB verified with 0
        // pending shows "20 MB of junk removed".
        if (r.JunkVerifiedBytes >= 33554432L)
        {
            string junkChip = $"{FormatSize(r.JunkVerifiedBytes)} freed on disk";
            if (r.JunkPendingReclaimBytes > 0) junkChip += $" · {FormatSize(r.JunkPendingReclaimBytes)} more when {BlockedByLabel(r)} closes";
            r.Chips.Add(junkChip);
        }
        else if (r.JunkPendingReclaimBytes > 0)
            r.Chips.Add($"{FormatSize(r.JunkPendingReclaimBytes)} removed — frees up when {BlockedByLabel(r)} closes");
        else if (r.JunkFreedBytes > 0) r.Chips.Add($"{FormatSize(r.JunkFreedBytes)} of junk removed");
        if (r.PrivacyHardened > 0) r.Chips.Add($"{r.PrivacyHardened} privacy settings");
        if (r.GuardianStarted) r.Chips.Add(GuardianStartedChip);
        if (r.RestorePoint) r.Chips.Add("Restore point saved");
        if (r.RebootRecommended) r.Chips.Add(RestartAdviceChip);
        // This fallback keeps the card from being empty when nothing changed.
        if (r.Chips.Count == 0) r.Chips.Add("Already optimized");
        RecordRun(r, aggressive, sys);
        Report("Done", 100);
        }
        catch (Exception ex)
        {
            r.Success = false;
            if (string.IsNullOrWhiteSpace(r.FailureReason)) r.FailureReason = ex.Message;
            RecordRun(r, aggressive, sys);
            throw;
        }
        finally { opt.EndRun(); }
        return r;
    }

    // ── Rows shaped for the surfaces that read them ─────────────────────

    /// <summary>
    /// What was kept open, and the live truth behind it: whether something right now is using the
    /// camera or microphone. Empty when Module 1 left nothing behind.
    /// </summary>
    internal static IEnumerable<string>? Module1KeptChips(RegistryOptimizer.Module1KillResult? m)
    {
        if (m is null) yield break;
        foreach (var (name, device, us) in m.InUse)
            yield return us
                ? $"Left {name} open: a program it started was using {MediaInUse.DeviceWords(device)}"
                : $"Left {name} open: it was using {MediaInUse.DeviceWords(device)}";
        if (m.Unchecked.Count > 0)
            yield return $"Left {string.Join(", ", m.Unchecked)} open: couldn't check whether " +
                         $"{(m.Unchecked.Count == 1 ? "it was" : "they were")} using the microphone or camera";
    }

    internal static string StopChip(int failedModule, IEnumerable<int> applied,
        IEnumerable<int> undoable, Func<int, bool> restored)
    {
        // Any applied module numbered 1 or 2 makes the irreversible sentence appear, because those
        // two are never backed up.
        bool touchedIrrecoverably = applied.Any(x => x == 1 || x == 2);
        // Distinct guards against a module number listed twice being counted as two change-sets.
        var reversible = undoable.Distinct().ToList();
        int restoredOk = reversible.Count(restored);
        int kept = reversible.Count - restoredOk;
        string irre = touchedIrrecoverably ? " Ended processes and cleared caches are not reversible." : "";
        // When nothing was left unrestored, the message doesn't point to History. With 3 undoable
        // and 2 restored, the message reads "2 of 3 … rolled back" plus the History note.
        if (kept == 0)
            return touchedIrrecoverably
                ? $"Stopped: module {failedModule} failed. {restoredOk} reversible change-set(s) rolled back; ended processes and cleared caches are not reversible."
                : $"Stopped: module {failedModule} failed and prior changes were rolled back";
        return $"Stopped: module {failedModule} failed. {restoredOk} of {reversible.Count} reversible change-set(s) rolled back; " +
               $"the rest kept their Undo records (see History).{irre}";
    }

    internal static void VerifyRollback(RegistryOptimizer opt, int moduleNumber)
    {
        // A capture failure is fatal even when the backup is otherwise valid, because those
        // settings have no prior value to return to.
        if (opt.CaptureFailures > 0)
            throw new InvalidOperationException(
                $"Module {moduleNumber} changed {opt.CaptureFailures} setting(s) whose previous value could " +
                "not be read, so they cannot be undone.");
        // A module that attempted no changes needs no manifest.
        if (opt.ChangesAttempted == 0) return;
        if (!opt.HasValidBackup(moduleNumber))
            throw new InvalidOperationException(
                $"Module {moduleNumber} applied {opt.ChangesAttempted} change(s) but did not produce a " +
                "valid rollback manifest.");
    }

    // Tier-aware module selection. An aggressive run takes every module; otherwise the tier picks a list,
    // and the weak tier gets only a short safe one. A laptop skips the thermally aggressive modules, and
    // Pro-gated modules are left out on Free.
    private static readonly HashSet<int> ProOnly = new() { 11, 16, 19, 20, 21 };
    internal static readonly HashSet<int> LaptopAutoSkip = new() { 4, 16, 19, 20, 21 };

    /// <summary>
    /// Filters apply after the list is chosen, so even an aggressive run drops Pro-only modules on
    /// Free and laptop-skip modules on a laptop. Pro-only modules are 11, 16, 19, 20, 21; laptop
    /// skips are 4, 16, 19, 20, 21. With every filter, aggressive Free on a laptop keeps 17 of 22.
    /// </summary>
    internal static List<int> SelectModules(Models.HardwareTier tier, bool isPro, bool aggressive, bool isLaptop)
    {
        IEnumerable<int> candidates;
        if (aggressive)
        {
            candidates = Enumerable.Range(1, 22);
        }
        else
        {
            int[] low = { 1, 2, 4, 5, 7, 10, 15 };
            int[] mid = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 13, 15, 16, 17, 20, 22 };
            int[] high = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 13, 14, 15, 16, 17, 18, 20, 21, 22 };
            // Any tier other than LOW or MID, including values added later, gets the high list.
            candidates = tier switch
            {
                Models.HardwareTier.LOW => low,
                Models.HardwareTier.MID => mid,
                _ => high,
            };
        }
        return candidates
            .Where(m => isPro || !ProOnly.Contains(m))
            .Where(m => !isLaptop || !LaptopAutoSkip.Contains(m))
            .ToList();
    }

    /// <summary>
    /// Setup answers are subtracted after tier, Pro and laptop filtering, so an answer can only
    /// remove modules, never add them.
    /// </summary>
    internal static List<int> SelectModules(Models.HardwareTier tier, bool isPro, bool aggressive,
                                             bool isLaptop, SetupAnswers.Answers answers)
        => SetupAnswers.Subtract(SelectModules(tier, isPro, aggressive, isLaptop), answers);

    /// <summary>The bare-button confirmation's privacy step, as one sentence. It references what
    /// Privacy Center calls each setting, because the settings page is where they are undone.</summary>
    internal static string DescribePrivacyStep()
    {
        try
        {
            var names = MainWindow.PrivacySvc.BuildSettings()
                .Where(s => !s.Caution).Select(s => s.Name).ToList();
            // An empty string tells the preview to print no privacy paragraph at all.
            if (names.Count == 0) return "";
            // Web results in search and the crash-report flow are privacy / telemetry choices, but each is
            // user-facing behaviour — odd if "Boost" clicked silently turned them off. Say so here; both stay
            // reversible per-setting in Privacy Center.
            return $"It also applies {names.Count} privacy settings: {string.Join(", ", names)}.\n" +
                   "Some of those change things you will notice — web results in Start search, typing suggestions, " +
                   "and whether error reports are sent. Each is reversible on its own in Privacy Center, and you " +
                   "can switch this whole step off there.\n\n";
        }
        catch { return "It also applies the recommended privacy settings (telemetry, advertising ID, activity history and similar). Each is reversible in Privacy Center, where you can also switch this step off.\n\n"; }
    }

    internal static bool IncludesMitigationModule(Models.HardwareTier tier, bool isPro,
                                                   bool aggressive, bool isLaptop)
        => SelectModules(tier, isPro, aggressive, isLaptop).Contains(11);

    internal static bool IncludesMitigationModule(Models.HardwareTier tier, bool isPro,
                                                   bool aggressive, bool isLaptop, SetupAnswers.Answers answers)
        => SelectModules(tier, isPro, aggressive, isLaptop, answers).Contains(11);

    internal static List<int> ModulesForRun(Models.HardwareTier tier, bool isPro, bool aggressive,
                                             bool isLaptop, bool mitigationsNamed)
    {
        var modules = SelectModules(tier, isPro, aggressive, isLaptop);
        // Module 11 runs only when the caller confirmed it was named. Without that, the run writes
        // nothing for it, even when the tier would pick it.
        if (!mitigationsNamed) modules.Remove(11);  // named-off run writes nothing
        return modules;
    }

    internal static List<int> ModulesForRun(Models.HardwareTier tier, bool isPro, bool aggressive,
                                             bool isLaptop, bool mitigationsNamed,
                                             SetupAnswers.Answers answers)
        => SetupAnswers.Subtract(
            ModulesForRun(tier, isPro, aggressive, isLaptop, mitigationsNamed), answers);

    internal static string DescribeAggressiveExtras(IReadOnlyCollection<int> modules, bool isPro,
        Module11Consent.Vanguard vanguard = Module11Consent.Vanguard.Unreadable)
    {
        // The aggressive prompt (and the one-click confirmation it feeds) enumerate everything
        // "Boost Now" deliberately skips, so nothing deep changes without naming it. Conditional on
        // the actual module set so a Free/Low-tier run is not lied to. The mitigation bullet names
        // what the write DOES — otherwise the button reads like a harmless timer knob when it
        // changes a machine-wide security choice.
        var sb = new System.Text.StringBuilder();
        sb.Append("Includes the deep tweaks 'Boost Now' deliberately skips:\n");
        // The mitigation bullet, and the Vanguard sentence, appear only when module 11 is really
        // in the set. This keeps a Free or filtered run from being told about a write it won't
        // make.
        if (modules.Contains(11))
        {
            sb.Append("•  Disables VBS/HVCI and Spectre/Meltdown mitigations — this removes the overhead those protections add, but it LOWERS Windows security.\n");
            var vgk = Module11Consent.VanguardSentence(vanguard);
            if (vgk is not null) sb.Append("•  " + vgk + "\n");
        }
        sb.Append("•  Boot & timer tweaks (HPET, timer resolution) — these need a RESTART to take effect.\n");
        sb.Append("•  Deep CPU, USB, interrupt and NVMe tuning.\n");
        if (!isPro) sb.Append("•  The Pro-only deep modules, including VBS/HVCI, are skipped on the Free tier.\n");
        sb.Append("\n");
        return sb.ToString();
    }

    /// <summary>Modules the confirmation names — the same computation the run uses, so the plan and
    /// its preview can never part ways.</summary>
    internal static List<int> ConfirmedRunModules(Models.HardwareTier tier, bool isPro, bool aggressive,
                                                   bool isLaptop, SetupAnswers.Answers answers)
        => ModulesForRun(tier, isPro, aggressive, isLaptop,
            IncludesMitigationModule(tier, isPro, aggressive, isLaptop, answers), answers);
    public static string BuildPreviewMessage(Models.HardwareTier tier, bool isPro, bool isLaptop, bool aggressive)
        => BuildPreviewMessage(tier, isPro, isLaptop, aggressive, SetupAnswers.Current.Snapshot, null);

    /// <summary>Live wrapper: reads the live fact about privacy before delegating. The math lives in
    /// ComposePreviewMessage so both halves are fed without this method deciding them.</summary>
    public static string BuildPreviewMessage(Models.HardwareTier tier, bool isPro, bool isLaptop,
        bool aggressive, SetupAnswers.Answers answers, SetupAnswers.EarlierRun? earlier)
        => ComposePreviewMessage(tier, isPro, isLaptop, aggressive, answers, earlier,
            PrivacyService.HardenDuringBoost ? DescribePrivacyStep() : "",
            Module11Consent.ReadVanguard());

    /// <summary>
    /// The privacy step and the Vanguard state are arguments here, so this method reads no live
    /// state for them and can be fed fixed values.
    /// </summary>
    internal static string ComposePreviewMessage(Models.HardwareTier tier, bool isPro, bool isLaptop,
        bool aggressive, SetupAnswers.Answers answers, SetupAnswers.EarlierRun? earlier, string privacyStep,
        Module11Consent.Vanguard vanguard = Module11Consent.Vanguard.Unreadable)
    {
        var modules = ConfirmedRunModules(tier, isPro, aggressive, isLaptop, answers);
        var sb = new System.Text.StringBuilder();
        sb.Append(aggressive ? "Run AGGRESSIVE optimization?\n\n" : "Optimize your whole PC now?\n\n");
        sb.Append($"{modules.Count} tuning modules for your {tier} hardware");
        if (isLaptop) sb.Append(" (the thermally-aggressive ones are skipped on a laptop)");
        sb.Append(", plus a junk clean.\n\n");
        sb.Append(privacyStep);
        if (aggressive) sb.Append(DescribeAggressiveExtras(modules, isPro, vanguard));
        // DescribeForConfirmation gets the selection before answers are subtracted, so it can name
        // what the answers removed.
        sb.Append(SetupAnswers.DescribeForConfirmation(answers, SelectModules(tier, isPro, aggressive, isLaptop), earlier));
        sb.Append("WHAT CAN BE UNDONE: the registry, power and network changes — every one of them, from Restore All or the per-module Undo buttons. A system restore point is taken first as a second net.\n\n");
        sb.Append("WHAT CANNOT: background apps and open browser windows are closed, and temporary files and web caches are deleted. Those are one-way — nothing can reopen your tabs or un-delete a cache.\n\n");
        sb.Append("AFTERWARDS: Windows rebuilds the caches we clear, so browsing and the first launch of some apps can feel slightly slower for a few minutes before settling.");
        if (aggressive) sb.Append(" Best for a gaming PC you own and control — not a shared or work machine.");
        return sb.ToString();
    }

    /// <summary>
    /// An empty blocked-by list falls back to a generic phrase, so the chip never reads "when
    /// closes".
    /// </summary>
    private static string BlockedByLabel(Result r)
        => r.JunkBlockedBy.Length != 0 ? string.Join(" / ", r.JunkBlockedBy) : "the app holding them";

    /// <summary>
    /// This uses binary units and one decimal only for GB. For example, 1610612736 bytes prints
    /// "1.5 GB", and 52428800 bytes prints "50 MB".
    /// </summary>
    private static string FormatSize(long b)
        => b >= 1073741824L ? $"{b / 1073741824.0:F1} GB"
         : b >= 1048576L ? $"{b / 1048576.0:F0} MB"
         : b >= 1024L ? $"{b / 1024.0:F0} KB"
         : $"{b} B";

    public class Result
    {
        public bool RestorePoint;
        public int ModulesApplied;
        public int FreedRamMb;
        public bool MemorySkipped;
        public bool MemoryHealthy;
        public long JunkFreedBytes;
        public long JunkVerifiedBytes;
        public long JunkPendingReclaimBytes;
        public int PrivacyHardened;
        public bool GuardianStarted;
        public bool IsPro;
        public bool Aggressive;
        public bool RebootRecommended;
        public bool Refused;
        public int? FailedModule;
        internal RegistryOptimizer.Module1KillResult? Module1;
        public bool Success = true;
        public string FailureReason = "";
        public string MemoryNote = "";
        public string[] JunkBlockedBy = Array.Empty<string>();
        public List<string> Chips = new();
        public List<int> AppliedModules = new();
        public List<int> UndoableModules = new();
        /// <summary>
        /// StartedUtc is set when the Result is constructed. The undo-log check and the ledger both
        /// use it as the start of this run.
        /// </summary>
        public DateTime StartedUtc = DateTime.UtcNow;
    }
}
