using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace TelneVia.Services;

/// <summary>
/// Crash observability that doesn't depend on the app surviving to log
/// anything.
///
/// Three mechanisms:
/// 1. Unclean-exit detection: a session marker is written at startup and
///    removed only on a clean shutdown. Finding one on the next launch means
///    the previous session died without running the clean-shutdown handlers.
/// 2. Windows Error Reporting repair: an older build disabled WER machine-wide.
///    Startup removes those Disabled values once per install.
/// 3. Hard crashes (AccessViolation, StackOverflow, out-of-memory) are
///    uncatchable, so minidumps come from Windows instead: LocalDumps writes
///    them into DataDir\dumps, and the processed-dumps list tracks which of
///    them have already been handled.
/// </summary>
public static class CrashDiagnostics
{
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL");

    private static string SessionFile => Path.Combine(DataDir, "session.txt");
    private static string WerRepairedFile => Path.Combine(DataDir, "wer_repaired.txt");

    private const string WerPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\Windows Error Reporting";
    private const string WerHklmKey = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting";
    private const string WerHkcuKey = @"Software\Microsoft\Windows\Windows Error Reporting";

    /// <summary>
    /// Raised by RaisePendingUncleanExit() when the PREVIOUS session ended
    /// without a clean-shutdown signal.
    /// </summary>
    public static event Action<string>? OnUncleanExitDetected;

    /// <summary>True when MarkSessionStart found the previous session's marker still in place.</summary>
    public static bool PreviousExitWasUnclean { get; private set; }

    private static string DumpDir => Path.Combine(DataDir, "dumps");

    /// <summary>The folder WER LocalDumps writes this app's crash dumps into.</summary>
    public static string DumpDirectory => DumpDir;

    /// <summary>
    /// True when the dump folder holds a .dmp file that is not yet recorded
    /// as processed.
    /// </summary>
    public static bool HasPendingMinidump()
    {
        try
        {
            if (!Directory.Exists(DumpDir)) return false;
            var processed = ReadProcessedDumps();
            foreach (var path in Directory.EnumerateFiles(DumpDir, "*.dmp"))
            {
                var file = Path.GetFileName(path);
                // Names are compared case-insensitively, matching how the processed set is built.
                if (!string.IsNullOrEmpty(file) && !processed.Contains(file)) return true;
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Records every dump currently in the folder as processed. Earlier
    /// records are kept only while their dump file still exists.
    /// </summary>
    public static void MarkMinidumpsProcessed()
    {
        try
        {
            if (!Directory.Exists(DumpDir)) return;
            // OrdinalIgnoreCase matches Windows file name comparison, so "A.dmp" and "a.dmp" count
            // as one dump.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in Directory.EnumerateFiles(DumpDir, "*.dmp"))
            {
                var file = Path.GetFileName(path);
                if (!string.IsNullOrEmpty(file)) set.Add(file);
            }
            // Old names whose dump WER has since rotated out are dropped, so the file never grows
            // past what is in the folder.
            foreach (var name in ReadProcessedDumps())
                if (File.Exists(Path.Combine(DumpDir, name))) set.Add(name);
            Directory.CreateDirectory(DataDir);
            // Writing to a temp file and then moving it over the real one means a crash mid-write
            // leaves the previous list intact rather than a truncated one.
            var tmp = ProcessedDumpsFile + ".tmp";
            File.WriteAllLines(tmp, set);
            File.Move(tmp, ProcessedDumpsFile, overwrite: true);
        }
        catch { /* worst case the dumps look pending again on a later startup */ }
    }

    /// <summary>
    /// Names of dump files that have already been handled, one per line.
    /// </summary>
    private static string ProcessedDumpsFile => Path.Combine(DataDir, "dumps_reported.txt");

    private static HashSet<string> ReadProcessedDumps()
    {
        // Absent or unreadable must be the EMPTY set — never an exception.
        try
        {
            if (!File.Exists(ProcessedDumpsFile)) return new(StringComparer.OrdinalIgnoreCase);
            return new HashSet<string>(File.ReadAllLines(ProcessedDumpsFile), StringComparer.OrdinalIgnoreCase);
        }
        catch { return new(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Registers WER LocalDumps for this executable so Windows keeps up to
    /// three minidumps of its crashes in DataDir\dumps.
    /// </summary>
    public static void RegisterLocalDumps()
    {
        // Recovery mode can switch off individual registry and file writers, and this one is
        // skipped along with them.
        if (RecoveryMode.Suppressed(RecoveryWriter.LocalDumpsRegister)) return;
        try
        {
            var exeName = Path.GetFileName(Environment.ProcessPath);
            // Environment.ProcessPath can be null, and the LocalDumps key needs a non-empty exe
            // name to match this process.
            if (string.IsNullOrEmpty(exeName))
                exeName = "TelneVia.exe";
            try { Directory.CreateDirectory(DumpDir); }
            catch { /* ignore */ }
            using var key = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\" + exeName);
            if (key is null)
                return;
            // ExpandString lets WER resolve %LOCALAPPDATA% for the crashing user, so it points at
            // the same folder as DumpDir.
            key.SetValue("DumpFolder", @"%LOCALAPPDATA%\BRUTAL\dumps", RegistryValueKind.ExpandString);
            // A DumpType of 1 asks WER for a minidump rather than a full dump, and a DumpCount of
            // 3 caps how many it keeps.
            key.SetValue("DumpType", 1, RegistryValueKind.DWord);
            key.SetValue("DumpCount", 3, RegistryValueKind.DWord);
        }
        catch { /* a non-admin launch can't write HKLM, and a failed write
                   must not block startup. */ }
    }

    /// <summary>
    /// Older builds wrote a WER Disabled flag into the policy, per-user and
    /// machine keys. Once per install, delete those values. When only the
    /// machine key disabled reporting, the user's privacy choice moves onto the
    /// consent gate (reports ask before sending and carry no additional data)
    /// instead. DontShowUI keeps the crash popup suppressed.
    /// </summary>
    public static void RepairErrorReporting()
    {
        if (RecoveryMode.Suppressed(RecoveryWriter.WerRepair)) return;
        try
        {
            // The marker file makes the repair run once per install, once no Disabled value is
            // left; deleting it re-runs the repair.
            if (File.Exists(WerRepairedFile)) return;
            // Only an exact DWORD 1 counts as disabled; a missing value, a 0 or a non-DWORD value
            // reads as not disabled.
            var policyDisabled = ReadDword(Registry.LocalMachine, WerPolicyKey, "Disabled") == 1;
            var hkcuDisabled = ReadDword(Registry.CurrentUser, WerHkcuKey, "Disabled") == 1;
            var hklmDisabled = ReadDword(Registry.LocalMachine, WerHklmKey, "Disabled") == 1;
            if (!policyDisabled && !hkcuDisabled && !hklmDisabled)
            {
                // The marker is written even when nothing was disabled, so clean machines skip all
                // registry reads on later launches.
                MarkRepaired("nothing to repair");
                return;
            }

            // Only a block set solely in the machine key migrates onto the
            // consent gate.
            var migrated = hklmDisabled && !policyDisabled && !hkcuDisabled;
            // The consent gate is applied before the Disabled values are deleted, so reporting
            // never runs unrestricted between the two steps.
            if (migrated)
                ApplyUploadConsentGate();

            // Each delete is tried on its own; "changed" records whether any one of them removed a
            // value, and decides the note and log line below.
            var changed = false;
            changed |= DeleteValue(Registry.LocalMachine, WerPolicyKey, "Disabled");
            changed |= DeleteValue(Registry.CurrentUser, WerHkcuKey, "Disabled");
            changed |= DeleteValue(Registry.LocalMachine, WerHklmKey, "Disabled");
            try
            {
                // DontShowUI is set on every repair path, so restoring WER never brings back the
                // crash dialog.
                using var key = Registry.LocalMachine.CreateSubKey(WerHklmKey);
                key?.SetValue("DontShowUI", 1, RegistryValueKind.DWord);
            }
            catch { /* ignore */ }
            var stillDisabled = ReadDword(Registry.LocalMachine, WerPolicyKey, "Disabled") == 1
                || ReadDword(Registry.CurrentUser, WerHkcuKey, "Disabled") == 1
                || ReadDword(Registry.LocalMachine, WerHklmKey, "Disabled") == 1;
            if (!stillDisabled)
                MarkRepaired(changed
                ? (migrated ? "migrated the privacy toggle onto the upload gate" : "restored WER (older build had disabled it machine-wide)")
                : "no values changed");
            if (changed)
                AppendCrashLog(migrated
                    ? "[wer-repair] Your 'don't send error reports to Microsoft' choice is kept (reports are no longer uploaded), but Windows records crashes locally again — the old setting also switched off local crash logging machine-wide, which the option never promised."
                    : "[wer-repair] Windows Error Reporting was disabled machine-wide by an older build's Module 15 and has been restored, so real crashes leave evidence again. The crash popup stays suppressed (DontShowUI). Turn reports off in Privacy Center if you want that.");
        }
        catch { /* registry is best-effort — never block startup */ }
    }

    /// <summary>
    /// The replacement for the retired blanket WER kill: keep local crash
    /// evidence, with reports asking before they are sent and carrying no
    /// additional data.
    /// </summary>
    private static void ApplyUploadConsentGate()
    {
        try
        {
            // A DefaultConsent of 1 makes WER ask before sending, and DontSendAdditionalData keeps
            // extra data out of any report that is sent.
            using (var consent = Registry.LocalMachine.CreateSubKey(
                       @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\Consent"))
                consent?.SetValue("DefaultConsent", 1, RegistryValueKind.DWord);
            using (var wer = Registry.LocalMachine.CreateSubKey(WerHklmKey))
                wer?.SetValue("DontSendAdditionalData", 1, RegistryValueKind.DWord);
        }
        catch { /* best effort */ }
    }

    private static void MarkRepaired(string note)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(WerRepairedFile, $"{DateTime.UtcNow:o} {note}");
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Call once near app startup. Detects a previous session that didn't
    /// write a clean-shutdown marker.
    /// </summary>
    public static void MarkSessionStart(string version)
    {
        if (RecoveryMode.Suppressed(RecoveryWriter.SessionMarker)) return;
        try
        {
            // The folder must exist before the marker is checked and rewritten; without it the
            // write below throws and detection silently stops.
            Directory.CreateDirectory(DataDir);
            if (File.Exists(SessionFile))
            {
                var prev = "";
                // An unreadable or empty marker is treated as no evidence, so no unclean exit is
                // claimed.
                try { prev = File.ReadAllText(SessionFile).Trim(); } catch { }
                if (prev.Length > 0)
                {
                    var reason =
                        $"Previous session ended WITHOUT a clean exit ({prev}). Cause is one of: " +
                        "an uncatchable crash (AccessViolation/StackOverflow/out-of-memory), a " +
                        "force-kill (Task Manager, installer Restart Manager, taskkill), a " +
                        "Windows shutdown/restart that closed the app before it finished, or a " +
                        "power loss. A managed crash would also have written a stack trace " +
                        "above this line; an '[exit]' line above means the exit was ours and intentional.";
                    AppendCrashLog($"[unclean-exit] {reason}");
                    // The reason is held until RaisePendingUncleanExit, since the listeners may
                    // not be subscribed yet this early in startup.
                    _pendingUncleanReason = reason;
                    PreviousExitWasUnclean = true;
                }
            }
            // The marker is rewritten for this session only after the old one has been inspected;
            // swapping the order would hide every unclean exit.
            File.WriteAllText(SessionFile, $"v{version} started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // Ownership is set only after a successful write, so a failed start never lets
            // ClearSessionMarker delete a marker it did not write.
            _sessionOwned = true;
        }
        catch { /* ignore */ }
    }

    private static bool _sessionOwned;

    /// <summary>
    /// Call from a clean shutdown path to mark the session as ended properly.
    /// </summary>
    public static void ClearSessionMarker()
    {
        // Only a marker this process wrote is removed.
        if (!_sessionOwned) return;
        try
        {
            if (File.Exists(SessionFile)) File.Delete(SessionFile);
        }
        catch { /* ignore */ }
        // Clearing ownership makes repeated shutdown calls harmless.
        _sessionOwned = false;
    }

    /// <summary>
    /// Records a deliberate process exit in crash_log.txt so it isn't
    /// mistaken for a crash.
    /// </summary>
    public static void NoteIntentionalExit(string reason)
    {
        AppendCrashLog($"[exit] {reason}");
    }

    private static string? _pendingUncleanReason;

    /// <summary>
    /// Raises OnUncleanExitDetected, once, for an unclean exit found by
    /// MarkSessionStart.
    /// </summary>
    public static void RaisePendingUncleanExit()
    {
        var reason = _pendingUncleanReason;
        if (reason is null) return;
        // The reason is cleared before invoking, so a second call or a re-entrant call never
        // raises the event twice.
        _pendingUncleanReason = null;
        // An exception thrown by a subscriber is swallowed, so a faulty listener cannot break
        // startup.
        try { OnUncleanExitDetected?.Invoke(reason); } catch { /* ignore */ }
    }

    private static void AppendCrashLog(string line)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            var path = Path.Combine(DataDir, "crash_log.txt");
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}\n\n");
        }
        catch { /* ignore */ }
    }

    private static bool DeleteValue(RegistryKey root, string path, string name)
    {
        try
        {
            using var key = root.OpenSubKey(path, writable: true);
            // Returns false when the key or value is absent, so "changed" counts only deletions
            // that actually happened.
            if (key?.GetValue(name) == null) return false;
            key.DeleteValue(name, throwOnMissingValue: false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static int? ReadDword(RegistryKey root, string path, string name)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            // A non-DWORD value gives null rather than throwing, and null never equals 1.
            return key?.GetValue(name) as int?;
        }
        catch
        {
            return null;
        }
    }
}
