using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace TelneVia.Services;

/// <summary>
/// Recovery mode: a sealed, explicitly-entered session whose only job is to
/// let the user copy a file off a drive that has started failing. This class
/// is the switch and the one record of it.
///
/// Automatic writers guard on <see cref="Suppressed"/> first. The promise is
/// not "we try not to write" - it is "the code path that would write does
/// not run".
///
/// One <see cref="Active"/> flag per PROCESS - an explicit recovery launch is
/// always its own process.
/// </summary>
internal static class RecoveryMode
{
    /// <summary>The command-line switch that turns recovery mode on.</summary>
    public const string Flag = "--recovery";

    /// <summary>
    /// Set only by Detect, so the value is fixed for the process. An explicit recovery launch is
    /// always a process of its own, which means a normal session can never switch into recovery
    /// halfway through, and a recovery session can never leave it.
    /// </summary>
    public static bool Active { get; private set; }

    /// <summary>
    /// Any one of three spellings turns the mode on: --recovery, --recovery-mode or /recovery. Case
    /// is ignored by ordinal comparison, and the switch can appear at any position. An empty args
    /// array leaves the mode off. This assigns Active rather than OR-ing into it, so calling Detect
    /// again can also turn the mode back off.
    /// </summary>
    public static void Detect(string[] args) =>
        Active = args.Any(a => string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(a, "--recovery-mode", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(a, "/recovery", StringComparison.OrdinalIgnoreCase));

    // ---- suppression counters ---------------------------------

    static readonly ConcurrentDictionary<RecoveryWriter, int> _suppressions = new();

    /// <summary>THE one guard. Returns <c>true</c> when recovery mode is on,
    /// and counts the write as SKIPPED, so each suppression claim is backed
    /// by a counter.</summary>
    public static bool Suppressed(RecoveryWriter writer)
    {
        // In a normal session the guard returns false and records nothing, so Suppressions stays
        // empty and SuppressionCount is 0.
        if (!Active) return false;
        // AddOrUpdate is atomic per key, so guards that fire on several threads at once never lose
        // a count. The first skip stores 1, and later skips add 1 each, for example three calls
        // leave 3. The update delegate is static, so it captures no state.
        _suppressions.AddOrUpdate(writer, 1, static (_, n) => n + 1);
        // A true result means the caller must not run its write path at all. The count has already
        // been recorded at this point, even if the caller goes on to do something else.
        return true;
    }

    /// <summary>Every writer suppressed in this session, with how often.</summary>
    public static IReadOnlyList<(RecoveryWriter Writer, int Count)> Suppressions() =>
        _suppressions.Select(kv => (kv.Key, kv.Value))
                     // Count first, so the popular writers lead; the NAME is
                     // the tie-break, so the order is reproducible everywhere.
                     .OrderByDescending(x => x.Value)
                     .ThenBy(x => x.Key.ToString(), StringComparer.Ordinal)
                     .ToList();

    /// <summary>
    /// The sum of every per-writer count, so a writer skipped 3 times adds 3 here, not 1. The same
    /// writer can be skipped many times in one session, so this number can be larger than the
    /// number of distinct rows in Suppressions. Each value is read as the enumeration reaches it,
    /// so a total taken while guards are still firing may fall between two moments.
    /// </summary>
    public static int SuppressionCount() => _suppressions.Values.Sum();

    /// <summary>Names one suppressed writer in plain English. It is the one
    /// place a writer's plain-English name lives, so it has to stay in step
    /// with the <see cref="RecoveryWriter"/> enum.</summary>
    public static string Describe(RecoveryWriter w) => w switch
    {
        RecoveryWriter.BackupStoreInit => "Rollback store setup",
        RecoveryWriter.CatalogCacheSweep => "Driver cache cleanup (a recursive delete)",
        RecoveryWriter.NvidiaCacheDirInit => "Driver cache folder creation",
        RecoveryWriter.SessionMarker => "Crash-detection session marker",
        RecoveryWriter.StartupTaskSelfHeal => "Start-with-Windows task repair",
        RecoveryWriter.WerRepair => "Windows Error Reporting self-repair",
        RecoveryWriter.LocalDumpsRegister => "Crash-dump registration",
        RecoveryWriter.UriSchemeRegister => "brutal:// link registration",
        RecoveryWriter.HostsFileRepair => "Hosts file repair",
        RecoveryWriter.HarmfulWriteRepair => "Repair of writes made by older builds",
        RecoveryWriter.LegacyGuardianTaskCleanup => "Legacy scheduled-task cleanup",
        RecoveryWriter.GuardianStart => "Guardian background service and all its engines",
        RecoveryWriter.UpdateCheck => "Update check",
        RecoveryWriter.AutoUpdateInstall => "Automatic update download and install",
        RecoveryWriter.SelfUpdateVerdict => "Clearing the pending self-update attempt record",
        RecoveryWriter.AnnouncementPoll => "Announcement check",
        RecoveryWriter.ReleaseBeacon => "Anonymous launch beacon",
        RecoveryWriter.LicenseOnlineVerify => "Online licence check",
        RecoveryWriter.GameCatalogRefresh => "Game catalog refresh",
        RecoveryWriter.GpnInit => "Smart Route startup and tunnel cleanup",
        RecoveryWriter.WhatsNewStamp => "What's New version stamp",
        RecoveryWriter.SessionDeathReport => "Previous-crash report",
        RecoveryWriter.CrashReportDrain => "Crash report upload",
        RecoveryWriter.AutoOverlay => "Automatic game overlay",
        RecoveryWriter.BoostModeSave => "Saving the chosen Boost mode",
        RecoveryWriter.BoostAnswersSave => "Saving your Boost preferences",
        RecoveryWriter.MachineFallbackPersist => "Saving this PC's fallback licence id",
        RecoveryWriter.CageJournal => "Recording which background apps were lowered during a game",
        RecoveryWriter.NeverCloseListSave => "Saving the apps Guardian should never close",
        RecoveryWriter.GameSessionRecord => "Saving the game-session record",
        RecoveryWriter.EmulatorConfigWrite => "Changing emulator settings files for a game profile",
        RecoveryWriter.FrameObservationStore => "Saving the receipt's per-game frame capture",
        RecoveryWriter.LeverTestReport => "Saving a developer lever-test report",
        RecoveryWriter.FeedbackReportSave => "Saving the list of reports you sent from Feedback & support",
        RecoveryWriter.StartupTaskFirstRun => "Creating the Start-with-Windows task chosen on the first-run screen",
        _ => w.ToString(),
    };

    /// <summary>The recovery session's built-in notice lines.</summary>
    public static IReadOnlyList<string> NoticeLines { get; } = new[]
    {
        "Everything BRUTAL Optimizer normally does in the background is switched off: Guardian and its engines, the junk cleaner, driver and app scans, updates, sign-in and every self-repair. Nothing on this PC is optimised, cleaned, updated or repaired while this window is open.",
        "Windows keeps writing to your system drive on its own - a launch record for this program, its own search indexing, updates, the pagefile. No program can switch that off from inside itself.",
        "This build unpacks itself into your TEMP folder before it starts, and that already happened. Running a copy from a USB stick avoids it; an installed copy cannot.",
        "If the file you are looking for was on the drive this program is installed on, that drive has already been written to. The right order is: stop using the drive, run this from a USB stick, and restore to a different physical disk - which is the only thing we allow anyway.",
        "Recovery mode still runs with administrator rights. It has to, to read the drive directly. It is a rule we follow, not a wall around the program.",
    };
}
