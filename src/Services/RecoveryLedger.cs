using System.Collections.Generic;

namespace TelneVia.Services;

/// <summary>
/// The recovery-mode reconciliation ledger. Each row names a
/// <see cref="RecoveryWriter"/>, where it is called, what it touches, and
/// why recovery mode suppresses it.
/// </summary>
internal static class RecoveryLedger
{
    /// <summary>How many writers the ledger accounts for.</summary>
    public const int AccountedWriterCount = 76;

    public static readonly IReadOnlyList<RecoveryLedgerRow> Rows = new RecoveryLedgerRow[]
    {
        // The ProgramData store: a CREATE, an ACL REWRITE and a best-effort
        // MIGRATION every launch. Nothing in a recovery session restores
        // anything, and the migration happens on the next normal launch.
        new(RecoveryWriter.BackupStoreInit,
            RecoveryDisposition.Suppressed,
            "Services/RegistryOptimizer.cs", ".ctor",
            new[] { "ProgramData Backups mkdir + ACL rewrite", "MigrateLegacyBackups", "rollback HMAC key create" },
            "An unconditional directory create, ACL rewrite and legacy-manifest migration on EVERY launch. Nothing in a recovery session touches the rollback store, and the migration simply happens on the next normal launch - its marker is skipped with it, so nothing is retired."),

        // A recursive delete of the cab cache, run unconditionally at startup.
        new(RecoveryWriter.CatalogCacheSweep,
            RecoveryDisposition.Suppressed,
            "Services/CatalogDriverService.cs", ".ctor",
            new[] { "catalog cache mkdir", "Directory.Delete(recursive) of the cab cache" },
            "A RECURSIVE DELETE executed unconditionally at every launch. It only targets our own stale cab cache, but a recursive delete on the volume someone is recovering from is the exact shape this mode exists to remove - and deletes issue TRIM."),

        new(RecoveryWriter.NvidiaCacheDirInit,
            RecoveryDisposition.Suppressed,
            "Services/NvidiaDriverService.cs", ".ctor",
            new[] { "drivers cache mkdir" },
            "Recreated at point of use by the scan path, so skipping it costs nothing."),

        // Skipped both ways: clearing it could delete a concurrently-running
        // normal instance's marker.
        new(RecoveryWriter.SessionMarker,
            RecoveryDisposition.Suppressed,
            "Services/CrashDiagnostics.cs", "MarkSessionStart",
            new[] { "session.txt write", "crash_log.txt unclean-exit append" },
            "Skipped BOTH ways - never stamped and never cleared - because clearing it could delete a running normal instance's marker. Accepted cost: a recovery session that dies is not reported on the next launch."),

        // A scheduled-task repoint and a registry value change, on every
        // launch. Self-heals on the next normal launch.
        new(RecoveryWriter.StartupTaskSelfHeal,
            RecoveryDisposition.Suppressed,
            "Services/StartupTaskService.cs", "SelfHeal",
            new[] { "scheduled task repoint", "legacy HKCU Run value delete" },
            "Self-heals on the next normal launch; there is no deadline on it."),

        // The guard is placed BEFORE both the Windows write AND the marker,
        // so a recovery launch cannot permanently retire a repair that the
        // user's next normal launch still needs.
        new(RecoveryWriter.WerRepair,
            RecoveryDisposition.Suppressed,
            "Services/CrashDiagnostics.cs", "RepairErrorReporting",
            new[] { "WER registry repair", "wer_repaired.txt marker" },
            "SKIP-BUT-DO-NOT-MARK: the guard is above both the work and its marker, so a recovery launch cannot permanently retire a repair the user's normal install still needs."),

        // A registry write for our own crash dump location.
        new(RecoveryWriter.LocalDumpsRegister,
            RecoveryDisposition.Suppressed,
            "Services/CrashDiagnostics.cs", "RegisterLocalDumps",
            new[] { "HKLM LocalDumps subkey" },
            "A registry write for our own crash dumps. Nothing in a recovery session needs it."),

        // Per-user URI-scheme registration under HKCU Classes.
        new(RecoveryWriter.UriSchemeRegister,
            RecoveryDisposition.Suppressed,
            "App.xaml.cs", "RegisterUriScheme",
            new[] { "HKCU Classes brutal:// keys" },
            "Activation is unavailable in recovery mode anyway, so the scheme has nothing to serve."),

        // A write to a SYSTEM file (System32\drivers\etc\hosts).
        new(RecoveryWriter.HostsFileRepair,
            RecoveryDisposition.Suppressed,
            "Services/HostsBlockService.cs", "RepairHostsFile",
            new[] { "System32/drivers/etc/hosts rewrite" },
            "Rewrites a system file from the MainWindow constructor. Self-heals next normal launch."),

        // The repair writes REGISTRY KEYS (power, graphics, IFEO, MSI).
        new(RecoveryWriter.HarmfulWriteRepair,
            RecoveryDisposition.Suppressed,
            "Services/RegistryOptimizer.cs", "RepairHarmfulWritesFromOlderBuilds",
            new[] { "power/graphics/IFEO/MSI registry repair", "harmful-writes-repaired markers (v3 + one per Phase 1.7 arm)", "Undo records re-signed (Phase 1.7): self-captured and earlier-version harmful priors corrected, legacy reverses flagged" },
            "SKIP-BUT-DO-NOT-MARK, same rule as WerRepair - the marker is versioned and retiring it early would strand the machines the repair exists for."),

        // A scheduled-task delete.
        new(RecoveryWriter.LegacyGuardianTaskCleanup,
            RecoveryDisposition.Suppressed,
            "Services/GuardianService.cs", "CleanupLegacyTask",
            new[] { "legacy scheduled task + PS1/VBS delete" },
            "A delete. Runs on the next normal launch."),

        // Guardian is the single largest suppression by reach: it starts for
        // EVERY user on a timer, and two of its engines delete files and
        // install software.
        new(RecoveryWriter.GuardianStart,
            RecoveryDisposition.Suppressed,
            "Services/GuardianService.cs", "Start",
            new[] { "guardian_log.txt append per cycle", "stopped_services.txt delete + service restarts", "Engine 2 memory purge", "Engine 3 priority writes", "Engine 10 game profile apply (IFEO + QoS + active.txt)", "Engine 11 driver scan + optional install", "Engine 12 app priority writes", "Engine 13 scheduled auto-clean (PERMANENTLY DELETES FILES)", "Engine 14 process rules", "Engine 15 Defender maintenance + signature download", "Engine 16 persistence baseline", "Engine 17 app update scan", "Engine 18 reclaimable-space measure", "Engine 19 idle service restore", "Engine 20 unattended app installs", "native runtime tuning writes" },
            "The single largest suppression: Guardian starts for EVERY user on a three-minute timer, and two of its engines delete files and install software. Guarding Start() is what makes the rest of the session quiet."),

        // The check itself is a network POST, but it is the gateway to the
        // installer download below.
        new(RecoveryWriter.UpdateCheck,
            RecoveryDisposition.Suppressed,
            "Services/UpdateService.cs", "CheckForUpdateAsync",
            new[] { "POST /update", "3h re-check timer" },
            "No disk cost alone, but it is the gateway to the installer download, and a mandatory-update banner mid-recovery is its own hazard."),

        // The largest single unattended write the product can make: a full
        // installer staged to ProgramData.
        new(RecoveryWriter.AutoUpdateInstall,
            RecoveryDisposition.Suppressed,
            "MainWindow.xaml.cs", "TryAutoUpdateAsync",
            new[] { "~108MB installer staged to ProgramData", "installer execution" },
            "The largest unattended write the product can make, landing in exactly the session where free-space reuse is fatal. Guarded independently of the update check above."),

        // The launch-path delete of TakeSelfUpdateOutcome.
        new(RecoveryWriter.SelfUpdateVerdict,
            RecoveryDisposition.Suppressed,
            "Services/UpdateService.cs", "TakeSelfUpdateOutcome",
            new[] { "update_attempt.json delete" },
            "Tiny, but it is a launch-path delete under ProgramData - and suppressing it is also the CORRECT behaviour rather than merely the safe one: skipping the read without clearing the record leaves the verdict pending for the next normal launch, instead of a single recovery session permanently retiring the one report that a self-update failed."),

        new(RecoveryWriter.AnnouncementPoll,
            RecoveryDisposition.Suppressed,
            "Services/AnnouncementService.cs", "GetAsync",
            new[] { "GET /announcement", "dismissed-id write", "3h timer re-arm" },
            "The timer re-arms the update check for the whole session, so it is not harmless."),

        // Zero disk cost, listed with its stated reason.
        new(RecoveryWriter.ReleaseBeacon,
            RecoveryDisposition.Suppressed,
            "Services/ReleaseBeacon.cs", "LaunchOk",
            new[] { "POST /telemetry/launch-ok", "beacon_day.txt" },
            "Stated cost: a recovery launch does not vote in the bad-release detector."),

        new(RecoveryWriter.LicenseOnlineVerify,
            RecoveryDisposition.Suppressed,
            "Services/LicenseManager.cs", "VerifyOnlineAsync",
            new[] { "POST /verify", "brutal.lic rewrite" },
            "The cached licence still drives the tier badge; the offline grace ladder covers the session."),

        // Hardware detection runs on every launch; recovery mode may read the
        // fallback id, it must not write it.
        new(RecoveryWriter.MachineFallbackPersist,
            RecoveryDisposition.Suppressed,
            "Services/HardwareDetector.cs", "PersistFallbackMachineId",
            new[] { "machine_fallback.txt first-mint write" },
            "Hardware detection runs on every launch, and on a PC whose WMI cannot name it, with no Windows install id (MachineGuid) to fall back on, the first launch mints and saves a licence id. A saved id and the MachineGuid are still READ in a recovery session, so nobody is re-keyed; with neither, the session stays unidentified (licence calls wait and refuse) rather than bind a licence to an id that would not survive it. The next normal launch mints and saves it."),

        new(RecoveryWriter.GameCatalogRefresh,
            RecoveryDisposition.Suppressed,
            "Services/GameCatalog.cs", "RefreshAsync",
            new[] { "POST /catalog/games", "game-catalog.json rewrite" },
            "Nothing routes anything in a recovery session, and the cached blob still gates Decide()."),

        // Smart Route initialisation deletes the leftover tunnel SERVICE on
        // every launch. A zombie tunnel left running is a networking hazard,
        // not a data one.
        new(RecoveryWriter.GpnInit,
            RecoveryDisposition.Suppressed,
            "Services/GpnService.cs", "InitializeDeferred",
            new[] { "zombie tunnel service delete", "route_log.txt", "15s auto-engine timer" },
            "Leaving a zombie tunnel up is a networking hazard, not a data one, and the next normal launch tears it down. The recovery promise wins."),

        // Skipped but not marked: a stamp costs the user their What's New
        // screen on the next normal launch.
        new(RecoveryWriter.WhatsNewStamp,
            RecoveryDisposition.Suppressed,
            "MainWindow.xaml.cs", "ShowWhatsNewIfUpgraded",
            new[] { "last-seen-version stamp" },
            "SKIP-BUT-DO-NOT-MARK: stamping here would cost the user their What's New on the next normal launch."),

        // Marking the dumps processed is the writer; the dumps are the user's
        // evidence and must still be offered to send from a normal launch.
        new(RecoveryWriter.SessionDeathReport,
            RecoveryDisposition.Suppressed,
            "Services/CrashDiagnostics.cs", "CheckSessionDeathReport",
            new[] { "dumps_reported.txt" },
            "SKIP-BUT-DO-NOT-MARK - marking the dumps processed would retire evidence the user's normal install would have offered to send."),

        // The diagnostics uploader. Spool reports are retained and retried
        // on the next normal launch.
        new(RecoveryWriter.CrashReportDrain,
            RecoveryDisposition.Suppressed,
            "Services/CrashReporter.cs", "DrainAsync",
            new[] { "spool writes", "spool deletes", "ledger rewrite" },
            "Spooled reports retry on the next normal launch by design. Never purge the spool here - that is a delete of the user's pending evidence."),

        new(RecoveryWriter.AutoOverlay,
            RecoveryDisposition.Suppressed,
            "MainWindow.xaml.cs", "FinishStartupAsync",
            new[] { "auto-overlay show" },
            "NOT a writer - suppressed for clarity, and recorded here with that stated reason so nobody later removes the guard thinking it was dead. A gaming HUD over a recovery session is noise."),

        // Home's Boost segment and Boost's own cards both save on every
        // change. The guard sits at the writer, so a caller added later
        // cannot bring the write back.
        new(RecoveryWriter.BoostModeSave,
            RecoveryDisposition.Suppressed,
            "Services/BoostPreference.cs", "Save",
            new[] { "boost_settings.json tmp write + File.Move" },
            "Home's Boost segment and Boost's cards save the selection on every change (8.1.0). Neither page is reachable in a recovery session - the first paint lands on Recover files before the hardware detect - but the guard is at the writer, so a page or a path added later cannot bring the write back. The selection is still held in memory for the session."),

        // The background-app cage's crash journal. It runs only inside
        // Guardian, which recovery mode never starts.
        new(RecoveryWriter.CageJournal,
            RecoveryDisposition.Suppressed,
            "Services/BackgroundCage.cs", "CageJournal",
            new[] { "background_cage.json write before each change", "background_cage.json delete when released", "Guardian\\<SID> folder create + ACL hardening at first use", "unreadable background_cage.json renamed aside" },
            "The background-app cage (Guardian Engine 12) journals every change BEFORE it makes it, so a crash mid-game is put right at the next start. It runs only inside Guardian, which recovery mode never starts, but the guard is at the writer so a later caller cannot bring the write back - and a journal write that is suppressed makes the cage change nothing (no journal, no change)."),
        new(RecoveryWriter.NeverCloseListSave,
            RecoveryDisposition.Suppressed,
            "Services/NeverCloseList.cs", "Replace",
            new[] { "never_close.json tmp write + File.Move", "unreadable never_close.json copied aside (never overwritten)" },
            "The player's never-close list for Guardian Engine 6, saved from Guardian's Emulator game tuning row. Guardian is not reachable in a recovery session and Engine 6 never runs there, but the guard is at the writer so a later path cannot bring the write back. The same guard covers copying a list it could not understand aside, which happens inside the writer. Reading the list writes nothing."),
        new(RecoveryWriter.BoostAnswersSave,
            RecoveryDisposition.Suppressed,
            "Services/SetupAnswers.cs", "Write",
            new[] { "setup_answers.json tmp write + File.Move", "unreadable setup_answers.json renamed aside to .bad" },
            "The Boost preferences window (opened from Boost and Settings) saves the answers, and the Boost card saves its dismissal. Neither page is reachable in a recovery session, but the guard is at the writer so a later path cannot bring the write back. The same guard covers the rename-aside of an unreadable file, which happens inside the writer. The answers are still held in memory."),
        new(RecoveryWriter.GameSessionRecord,
            RecoveryDisposition.Suppressed,
            "Services/GameSessionRecorder.cs", "Save",
            new[] { "receipts/game_sessions.json tmp write + File.Move", "damaged game_sessions.json moved aside to .bad-<utc>" },
            "The session record (Game mode's This session card, History's game-session rows) is saved when a game session starts, once per Guardian cycle while it runs, and when it ends. A recovery session never starts Guardian, so there is no session to record, but the guard is at the writer so a later caller cannot bring the write back. The move-aside of a damaged file happens inside the same writer."),
        new(RecoveryWriter.EmulatorConfigWrite,
            RecoveryDisposition.Suppressed,
            "Services/GameProfileManager.cs", "ApplyEmulatorConfigs",
            new[] { "AowConfig.ini / bluestacks.conf / leidianN.config rewrite (random temp + rename)" },
            "A game profile applied by the user rewrites the emulators' own settings files. Guardian never does (it passes userInitiated: false), and the pages that apply a profile are hidden in a recovery session, but the guard is at the writer so an import or a later caller cannot reach the files."),
        new(RecoveryWriter.FrameObservationStore,
            RecoveryDisposition.Suppressed,
            "Services/OptimizationReceipt.cs", "SavePreviousFrameObservation",
            new[] { "receipts/frame_observations.json tmp write + File.Move", "damaged frame_observations.json moved aside to .bad-<utc>" },
            "The Receipt page saves one frame capture per game so the next capture of that game can be put beside it. The page is not reachable in a recovery session, but the guard is at the writer so a later caller cannot bring the write back. The move-aside of a damaged store happens inside the same writer."),
        new(RecoveryWriter.LeverTestReport,
            RecoveryDisposition.Suppressed,
            "Services/LeverTestRunner.cs", "LeverTestReportStore.Save",
            new[] { "receipts/lever_tests/lever_test_<utc>.json tmp write + File.Move" },
            "The internal developer harness (--lever-test, plus a developer environment variable) writes its report after each pair and at the end. It refuses to start in a recovery session at all (LeverTestSwitch.Parse), but the guard is at the writer so a later caller cannot bring the write back."),

        // The first-run screen creates the Guardian scheduled task when the
        // user ticks the box.
        new(RecoveryWriter.StartupTaskFirstRun,
            RecoveryDisposition.Suppressed,
            "Services/StartupTaskService.cs", "EnableChosenAtFirstRun",
            new[] { "scheduled task create from the first-run Terms screen" },
            "8.7.0: the first-run screen offers Start with Windows, ticked. The screen does not offer it in a recovery session, and the guard is at the writer so no later caller can register the task there either; the user can turn it on in Settings once they are back on a normal launch."),

        // The Feedback & support window keeps the reference and status token
        // it got back after a successful send, so it can show where the report
        // stands. It rewrites feedback_reports.json in ProgramData.
        new(RecoveryWriter.FeedbackReportSave,
            RecoveryDisposition.Suppressed,
            "Services/FeedbackReportStore.cs", "FeedbackReportStore.Add",
            new[] { "feedback_reports.json tmp write + File.Move" },
            "After a report is sent, the Feedback & support window keeps its reference and status token so it can show where the report stands. The window is not reachable in a recovery session (its entry points are on pages and a tray item that recovery mode hides), but the guard is at the writer so a later caller cannot bring the write back."),
    };
}
