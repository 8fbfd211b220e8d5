using System.Diagnostics;
using System.Text;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// EXTREME BOOST — runs the optimization pipeline at maximum aggression (deep tier forced),
/// then adds native tuning the scripts can't do: a session 0.5 ms timer + emulator boost.
/// Pro gated.
/// </summary>
public class ExtremeOptimizer
{
    /// <summary>Chip shown when the 0.5 ms timer is held for this session.</summary>
    public const string SessionTuningChip = "0.5 ms timer held (this session)";

    /// <summary>Older session chip text — still recognised as the session chip.</summary>
    public const string LegacySessionTuningChip = "Extreme game tuning on (this session)";

    internal const string InterruptAffinityRisk = "Pins the network adapter's interrupts to one CPU core (module 19, Interrupt Affinity) — takes effect after a restart; Undo puts it back";

    /// <summary>Modules that need a Pro licence.</summary>
    private static readonly HashSet<int> ProOnly = new() { 11, 16, 19, 20, 21 };

    /// <summary>
    /// The arguments are the step text and a percentage from 0 to 100.
    /// </summary>
    public event Action<string, int>? OnProgress;

    /// <summary>
    /// Percentages are clamped so that listeners always get a value from 0 to 100.
    /// </summary>
    private void Report(string step, int pct)
        => OnProgress?.Invoke(step, Math.Clamp(pct, 0, 100));

    public static bool IsSessionChip(string chip)
        => chip == SessionTuningChip || chip == LegacySessionTuningChip;

    public class Preview
    {
        public bool IsPro;
        public List<int> Modules = new();
        public List<int> ProLocked = new();
        /// <summary>Modules the user's answers leave out — shown on the confirmation.</summary>
        public List<int> KeptByAnswers = new();
        /// <summary>The user's answers that shape this run.</summary>
        public SetupAnswers.Answers Answers = SetupAnswers.Answers.None;
        public List<string> NativeActions = new();
        public List<string> Risks = new();
        public bool RebootRecommended;
        public SetupAnswers.EarlierRun? Earlier;
    }

    public class Result
    {
        public bool IsPro;
        public bool RestorePoint;
        public int ModulesApplied;
        public int FreedRamMb;
        public long JunkFreedBytes;
        public int PrivacyHardened;
        public bool GuardianStarted;
        public bool RebootRecommended;
        public bool Success = true;
        public string FailureReason = "";
        public string NativeSummary = "";
        public List<string> Chips = new();
    }

    public async Task<Result> ApplyAsync(HashSet<string>? exclusions,
                                         Preview? confirmed = null)
    {
        // The licence is checked again here even though the preview is gated, so a direct call
        // without Pro throws before anything runs.
        var result = new Result { IsPro = MainWindow.LicMgr?.License?.IsPro == true };
        if (!result.IsPro)
            throw new InvalidOperationException("Extreme Mode requires a Pro license.");

        var startedUtc = DateTime.UtcNow;

        // Full pipeline, DEEP tier forced. On failure, return here.
        OneClickOptimizer.Result opt;
        try
        {
            // RecordInLedger=false: this orchestrator records the single ledger row for the run.
            var one = new OneClickOptimizer { RecordInLedger = false };
            // The pipeline's 0–100 progress is squeezed into 0–90 so the native step can report 94
            // and the end 100. For example, pipeline 50% shows as 45%.
            one.OnProgress += (s, pct) => Report(s, (int)(pct * 0.9));
            // confirmed.Answers: the answers the user was shown on the confirmation.
            opt = await one.RunAsync(exclusions, true, true, confirmed?.Answers);
        }
        catch
        {
            // Any exception from the pipeline becomes a failed result stamped with this run's
            // start time, so the failure is still recorded and reported rather than thrown to the
            // caller.
            opt = new OneClickOptimizer.Result { Success = false,
                FailureReason = "The optimization pipeline stopped unexpectedly.",
                StartedUtc = startedUtc };
        }

        result.RestorePoint = opt.RestorePoint;
        result.ModulesApplied = opt.ModulesApplied;
        result.FreedRamMb = opt.FreedRamMb;
        result.JunkFreedBytes = opt.JunkFreedBytes;
        result.PrivacyHardened = opt.PrivacyHardened;
        result.GuardianStarted = opt.GuardianStarted;
        result.RebootRecommended = opt.RebootRecommended;

        // On a failed pipeline, the native timer and emulator boost never run; the counters copied
        // above still show whatever the pipeline managed before it stopped.
        if (!opt.Success)
        {
            // Nothing past the pipeline ran, so roll nothing back.
            result.Success = false;
            result.FailureReason = opt.FailureReason;
            result.Chips.Add(string.IsNullOrWhiteSpace(opt.FailureReason)
                ? "Stopped safely before native tuning"
                : opt.FailureReason);
            // A refused run never began, so nothing is recorded.
            if (!opt.Refused)
            {
                // Clear any extreme session state before recording the failed run.
                try { MainWindow.NativeOpt.EndExtremeSession(); } catch { }
                // Only one ledger row is written per Extreme run, here or at the end, because the
                // pipeline was told not to record its own row.
                RecordRun(result, opt);
            }
            Report("Extreme Mode stopped safely", 100);
            return result;
        }

        // Native layer: the session timer + emulator boost the scripts can't do.
        try { MainWindow.NativeOpt.ExtremeMode = true; }
        catch { }

        Report("Applying extreme native tuning…", 94);
        try
        {
            // CollectRunningEmulator hands back owned Process handles; dispose them once
            // the native boost no longer needs them.
            var emulators = CollectRunningEmulator();
            try
            {
                // The native apply runs off the calling thread. The emulator handles stay alive
                // until it returns, because the finally block disposes them only after the await.
                result.NativeSummary = await Task.Run(() =>
                    MainWindow.NativeOpt.ApplyExtremeNow(emulators, requireEmulator: true));
            }
            finally
            {
                // A failed dispose is swallowed so that one bad handle can't stop the others from
                // being released.
                foreach (var p in emulators) { try { p.Dispose(); } catch { } }
            }
        }
        catch { }

        // If the timer isn't held after the apply, end the extreme session.
        bool timerHeld = TimerHeldAfterApply();
        // The session is ended whenever the timer isn't held, including when the native step
        // threw, so extreme state never outlives a timer that isn't actually pinned.
        if (!timerHeld)
        {
            try { MainWindow.NativeOpt.EndExtremeSession(); }
            catch { }
        }

        // Build chips from what actually happened.
        if (result.ModulesApplied > 0) result.Chips.Add($"{result.ModulesApplied} modules (max)");
        result.Chips.AddRange(OneClickOptimizer.Module1KeptChips(opt.Module1));

        if (result.FreedRamMb > 0) result.Chips.Add($"{result.FreedRamMb} MB RAM freed");
        if (result.JunkFreedBytes > 0) result.Chips.Add($"{FormatSize(result.JunkFreedBytes)} junk cleared");
        if (result.PrivacyHardened > 0) result.Chips.Add($"{result.PrivacyHardened} privacy settings");
        // The chip is based on the timer state read back after the apply, not on whether the apply
        // call returned, so it only claims what is really held.
        if (timerHeld) result.Chips.Add(SessionTuningChip);
        if (result.GuardianStarted) result.Chips.Add("Guardian started");
        if (result.RestorePoint) result.Chips.Add("Restore point saved");
        if (result.RebootRecommended) result.Chips.Add("Restart for full effect");
        // A successful run that changed nothing still gets one chip, so the chip list is never
        // empty.
        if (result.Chips.Count == 0) result.Chips.Add("Already at the limit");

        RecordRun(result, opt);

        Report("Extreme Mode complete", 100);
        return result;
    }

    /// <summary>
    /// Whether the 0.5 ms timer is actually held after the extreme sequence; false when the
    /// state can't be read.
    /// </summary>
    private static bool TimerHeldAfterApply()
    {
        // Any error reading the state counts as "not held", which also ends the session in the
        // caller.
        try { return MainWindow.NativeOpt.TimerActive; }
        catch
        {
            return false;
        }
    }

    /// <summary>The emulator the launcher last recorded, if it is still running.</summary>
    private static List<Process> CollectRunningEmulator()
    {
        var found = new List<Process>();
        int recorded = MainWindow.Guardian.LastEmulatorPid;
        if (recorded > 0)
            try { found.Add(Process.GetProcessById(recorded)); } catch { }
        return found;
    }

    public string LedgerSurface { get; set; } = "boost";

    private void RecordRun(Result r, OneClickOptimizer.Result opt)
    {
        try
        {
            // Ledger failures are swallowed so that recording can never turn a finished run into
            // an exception.
            BoostRunLedger.Append(BoostRunLedger.NewRow(
                BoostMode.Extreme, r.Success, r.FailureReason,
                opt.AppliedModules, opt.UndoableModules,
                MainWindow.SysInfo?.Tier.ToString() ?? "", r.IsPro, r.Chips,
                surface: LedgerSurface,
                appVersion: MainWindow.VERSION,
                startUtc: opt.StartedUtc,
                failedModule: opt.FailedModule));
        }
        catch { }
    }

    /// <summary>Plain-English GB/MB/KB/bytes for chips.</summary>
    private static string FormatSize(long bytes)
        => bytes >= 1 << 30 ? $"{bytes / (double)(1 << 30):F1} GB"
            : bytes >= 1 << 20 ? $"{bytes / (double)(1 << 20):F0} MB"
            : bytes >= 1 << 10 ? $"{bytes / 1024.0:F0} KB"
            : $"{bytes} B";

    /// <summary>Builds the preview for this machine, reading Vanguard's consent state on
    /// the click.</summary>
    public Preview Scan(SetupAnswers.EarlierRun? earlier = null)
    {
        // When system info is missing, MID is used as the default tier and the machine is treated
        // as not a laptop.
        var tier = MainWindow.SysInfo?.Tier ?? HardwareTier.MID;
        var isPro = MainWindow.LicMgr?.License?.IsPro == true;
        return BuildPreview(tier, isPro, MainWindow.SysInfo?.IsLaptop ?? false,
                            SetupAnswers.Current.Snapshot, earlier,
                            Module11Consent.ReadVanguard());
    }

    /// <summary>
    /// The preview with the MID tier default, no answers and no earlier run.
    /// </summary>
    internal static Preview BuildPreview(bool isPro, bool isLaptop)
        => BuildPreview(HardwareTier.MID, isPro, isLaptop, SetupAnswers.Answers.None, null);

    /// <summary>
    /// The module set an Extreme run applies, from tier + licence + laptop + the user's answers.
    /// </summary>
    internal static List<int> RunModules(HardwareTier tier, bool isPro, bool isLaptop,
                                         SetupAnswers.Answers answers)
        => OneClickOptimizer.ModulesForRun(tier, isPro, aggressive: true,
                                           isLaptop, mitigationsNamed: true, answers);

    internal static Preview BuildPreview(HardwareTier tier, bool isPro, bool isLaptop,
                                         SetupAnswers.Answers answers,
                                         SetupAnswers.EarlierRun? earlier,
                                         Module11Consent.Vanguard vanguard =
                                             Module11Consent.Vanguard.Unreadable)
    {
        // Null answers are stored as None so the message builder never sees a null. The restart
        // flag is always set for Extreme.
        var p = new Preview { IsPro = isPro, RebootRecommended = true,
                              Answers = answers ?? SetupAnswers.Answers.None, Earlier = earlier };

        var all = Enumerable.Range(1, 22).ToList();

        // The run always passes aggressive and mitigationsNamed as true, so this set can differ from
        // what the normal one-click mode picks.
        p.Modules = RunModules(tier, isPro, isLaptop, answers);

        // Modules the run would include without the user's answers.
        p.KeptByAnswers = RunModules(tier, isPro, isLaptop, null).Except(p.Modules).ToList();

        // ProLocked lists every Pro-only module in 1..22 for a Free user, even ones the run's
        // module set would not include. For Pro it is always empty.
        p.ProLocked = all.Where(m => !isPro && ProOnly.Contains(m)).ToList();

        p.NativeActions.Add("Pin the system timer to 0.5 ms for this session");
        p.NativeActions.Add("Set a running Android emulator to High priority (not Realtime)");
        p.NativeActions.Add("Ask Windows for High I/O priority for that emulator and turn off its EcoQoS throttling");
        p.NativeActions.Add("Free physical RAM (skipped if a game is already running, to avoid a mid-game hitch)");

        // Only claim module 11 when it will actually run.
        if (p.Modules.Contains(11))
        {
            p.Risks.Add("Disables Windows security mitigations — VBS/HVCI + Spectre (module 11)");
            // The Vanguard sentence is added only when the consent helper returns one. With the
            // Unreadable default it may return nothing.
            if (Module11Consent.VanguardSentence(vanguard) is string vg) p.Risks.Add(vg);
        }
        if (p.Modules.Contains(19))
            p.Risks.Add(InterruptAffinityRisk);
        if (isLaptop)
            p.Risks.Add("Laptop/portable detected — the max-clock modules (the Ultimate power plan, Timer+Power, CPU Scheduling, Interrupt/USB) are skipped automatically, because pinning the CPU to maximum adds heat and can THROTTLE and reduce smoothness on thin cooling");
        p.Risks.Add("A couple of USB/Bluetooth-audio tweaks can cause crackle on some USB DACs or BT headsets — all reversible via Undo");
        p.Risks.Add("Best with a restart; some boot/timer tweaks (e.g. HPET) only take effect after a reboot");
        p.Risks.Add("Any frame-rate change depends on the game and your hardware — the Receipt on the Benchmark page shows what was changed and what your PC reports afterwards");
        p.Risks.Add("Registry/config modules have signed Undo; transient process/cache actions are not exact per-module restores");
        p.Risks.Add("A system restore point is ATTEMPTED first and the result is reported — but System Restore is switched off on many Windows installs, and if Windows declines the run CONTINUES. The per-module signed Undo is the rollback that always exists");
        return p;
    }

    public static string BuildPreviewMessage(Preview p, bool forApply)
    {
        var sb = new StringBuilder();
        sb.AppendLine("EXTREME MODE — the most aggressive tier. Exactly what it does:\n");

        // The wording assumes 22 modules in total, the same as the 1..22 range in BuildPreview.
        string regHead = p.Modules.Count == 22
            ? "all 22 modules"
            : $"{p.Modules.Count} of 22 modules";
        // There are three cases: module 11 runs, the user's answers left it out, or it is
        // Pro-locked or otherwise excluded.
        sb.AppendLine(p.Modules.Contains(11)
            ? $"• Registry: runs {regHead} at maximum aggression (including VBS/HVCI + HPET)."
            : p.KeptByAnswers.Contains(11)
                ? $"• Registry: runs {regHead} at maximum aggression (HPET included). Boost won't switch off VBS/HVCI, the Spectre mitigations or the hypervisor: your Boost preferences leave module 11 out."
                : $"• Registry: runs {regHead} at maximum aggression (HPET included; VBS/HVCI and the other deep modules are Pro — see below).");

        // This is never shown to Pro users, because ProLocked is empty for them.
        if (!p.IsPro && p.ProLocked.Count > 0)
            sb.AppendLine($"   • {p.ProLocked.Count} deep Pro module(s) skipped on Free: {string.Join(", ", p.ProLocked)}");

        foreach (var a in p.NativeActions) sb.AppendLine($"• {a}");

        var named = SetupAnswers.DescribeForConfirmation(
            p.Answers, p.Modules.Concat(p.KeptByAnswers).ToList(), p.Earlier);
        // The description's trailing newlines are trimmed and exactly one is added back, so
        // spacing before the trade-offs stays even.
        if (named.Length > 0) sb.Append('\n').Append(named.TrimEnd('\n')).Append('\n');

        sb.AppendLine("\nTRADE-OFFS (the honest truth):");
        foreach (var r in p.Risks) sb.AppendLine($"   – {r}");

        // A Free user gets the upgrade note even when forApply is set; the apply question only
        // appears for Pro.
        if (!p.IsPro)
            sb.AppendLine("\nApplying Extreme Mode is a Pro feature. The preview above is free so you can see exactly what it would change. Upgrade to Pro to run it.");
        else if (forApply)
            sb.AppendLine("\nA system restore point is attempted first; if Windows declines, the run continues and per-module signed Undo is the rollback. Registry/config modules have signed Undo; transient process/cache work is not an exact per-module restore. This run can't be cancelled midway.\n\nApply Extreme Mode now?");

        return sb.ToString();
    }
}
