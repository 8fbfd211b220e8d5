/*
 * Runs a read-only Windows integrity audit: ten checks read persistence and hijack surfaces and
 * turn suspicious entries into Finding objects. The surfaces are WMI consumers, Run keys,
 * scheduled tasks, IFEO and Winlogon values, the hosts file, proxy settings, browser forcelist
 * policies, root certificates, auto-start services and running processes. ScanAsync runs the
 * checks on a worker thread, records which checks threw, drops allow-listed findings, keeps one
 * finding per Id and sorts them, storing the list in Findings. ApplyRemediation and
 * RevertRemediation act on one chosen finding through the window's registry engine, backing each
 * registry or file change into a slot from 90 to 99 so it can be undone. SnapshotPersistence
 * reuses the same enumerators to list persistence items cheaply, without filtering or signature
 * checks, and both entry points reset the managed-machine cache fields before using them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Management;
using System.Collections.Concurrent;
using TelneVia.Models;

namespace TelneVia.Services
{
    /// <summary>
    /// Holds the last scan's results plus a per-run cache of the managed-machine probes; ScanAsync
    /// and SnapshotPersistence both reset and fill the same two cache fields, so they share that
    /// state on one instance.
    /// </summary>
    public class ThreatScanService
    {
        // ── Event for UI logging ──────────────────────────────────────
        public event Action<string>? OnLog;

        /// <summary>
        /// Exceptions thrown by a subscriber are swallowed here, so a failing UI handler cannot
        /// abort a check or a remediation midway; with no subscriber the null-conditional call does
        /// nothing.
        /// </summary>
        private void Log(string m) { try { OnLog?.Invoke(m); } catch { } }

        /// <summary>
        /// Set in local time, and only at the end of a ScanAsync run that was not cancelled; it
        /// stays null until the first full scan, and SnapshotPersistence never changes it.
        /// </summary>
        public DateTime? LastScanTime { get; private set; }

        /// <summary>
        /// Recomputed on every access from the current user's local application data folder, with
        /// the subfolder name BRUTAL.
        /// </summary>
        private static string BrutalDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL");

        // ── Public API ────────────────────────────────────────────────
        public async Task<List<Finding>> ScanAsync(CancellationToken ct = default)
        {
            // Task.Run moves the blocking WMI, COM and registry work off the caller's thread;
            // passing ct means a token that is already cancelled keeps the work from starting at
            // all, and ConfigureAwait(false) resumes without capturing the caller's context.
            return await Task.Run(() =>
            {
                // Clearing both caches makes IsDomainJoined and IsManaged query the machine again
                // on first use in this scan, so a join or MDM enrollment that changed since the
                // last scan is seen.
                _domainJoined = null;   // fresh per scan — never reuse stale env/CIM probes
                _managed = null;
                var all = new List<Finding>();
                var failed = new List<string>();
                Log("Running System Integrity Audit (read-only)…");

                // Runs one check and appends its findings; any exception other than cancellation
                // is turned into a failed-check label and a log line, so one broken source does
                // not stop the checks after it. Cancellation escapes Task.Run, so Findings,
                // FailedChecks and LastScanTime keep the previous scan's values.
                void Run(string label, Func<List<Finding>> check)
                {
                    // The checks themselves take no token, so cancellation is only observed here,
                    // between two checks; a long WMI or COM query already in progress runs to its
                    // end first.
                    ct.ThrowIfCancellationRequested();
                    // Several checks catch their own read errors and return what they gathered so
                    // far, so a source that fails inside them shows up as nothing found rather
                    // than as a label in FailedChecks.
                    try { all.AddRange(check()); }
                    catch (OperationCanceledException) { throw; }   // Cancel button = clean stop, never "check failed"
                    catch (Exception ex) { failed.Add(label); Log($"  {label} check failed: {ex.Message}"); }
                }

                // The order of these calls sets the order of the combined list; when two findings
                // share an Id, the grouping below keeps the one added first.
                Run("WMI persistence",   CheckWmiPersistence);
                Run("Autoruns",          CheckAutoruns);
                Run("Scheduled tasks",   CheckScheduledTasks);
                Run("Image hijacks",     CheckImageHijacks);
                Run("Hosts file",        CheckHostsHijack);
                Run("Network / proxy",   CheckNetworkHijack);
                Run("Browser policies",  CheckBrowserHijack);
                Run("Root certificates", CheckRootCertificates);
                Run("Service tamper",    CheckServiceTamper);
                Run("Process masquerade", CheckProcessMasquerade);

                // Allow-listed findings are dropped first, then GroupBy keeps the first finding
                // per Id, then sorting uses the enums' numeric order. Example: a High/Heuristic
                // finding sorts above a Medium/HighFidelity one because Severity is compared
                // first, and two High findings are ordered by descending Confidence.
                var findings = all.Where(f => !f.IsAllowListed)
                                  .GroupBy(f => f.Id).Select(g => g.First())
                                  .OrderByDescending(f => f.Severity)
                                  .ThenByDescending(f => f.Confidence)
                                  .ToList();
                // The list is replaced wholesale, so the Fixed flags from earlier results are
                // gone; after a new scan PickFreeSlot can only see previously used slots through
                // reg.HasBackup.
                Findings = findings;
                // Checks that could not run are reported separately, so a partial audit
                // is not mistaken for "nothing found".
                FailedChecks = failed;
                // Local time, taken after the findings and failed checks are stored.
                LastScanTime = DateTime.Now;
                // Three outcomes: nothing found with every check run; nothing found but some
                // checks failed, e.g. "2 couldn't run"; or a count of indicators, which is
                // reported even when some checks also failed.
                Log(findings.Count == 0
                    ? (failed.Count == 0 ? "Audit complete — no integrity indicators found."
                                         : $"Audit complete — nothing found by the checks that ran; {failed.Count} couldn't run.")
                    : $"Audit complete — {findings.Count} indicator(s) to review.");
                // The same list instance is stored in Findings, so changes the caller makes to it,
                // such as Fixed flags set by ApplyRemediation, are visible to PickFreeSlot.
                return findings;
            }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts empty and is replaced only by a ScanAsync run that completes; it holds findings
        /// after the allow-list filter and de-duplication.
        /// </summary>
        public List<Finding> Findings { get; private set; } = new List<Finding>();

        // Per-check coverage: which checks could not READ their source this scan.
        public IReadOnlyList<string> FailedChecks { get; private set; } = Array.Empty<string>();

        // ── Framework Remediation Execution ───────────────────────────
        public bool ApplyRemediation(Finding f)
        {
            // Returns false without logging when there is no action or when its kind is not one of
            // the four automatic kinds, such as DetectOnly; true means the change ran without
            // throwing and Fixed was set.
            var action = f.Remediation;
            if (action == null) return false;

            // Only registry and file-rewrite actions are applied automatically.
            if (action.Kind != RemediationKind.RegistryDelete
                && action.Kind != RemediationKind.RegistryDeleteAllValues
                && action.Kind != RemediationKind.RegistryRestore
                && action.Kind != RemediationKind.FileRewrite) return false;

            // The engine is a static on the window; when it is null nothing is changed and the
            // finding keeps its current state.
            var reg = MainWindow.RegOpt;    // registry engine instance owned by the window
            if (reg == null) { Log("Registry engine unavailable."); return false; }

            // Any exception from slot selection, the backup or the change itself is logged and
            // turned into false, and Fixed is then left as it was.
            try
            {
                // Only slots 90 to 99 are used for these backups, so at most ten remediations can
                // be pending at once before one has to be undone.
                int slot = PickFreeSlot(reg);
                if (slot < 0) { Log("Too many pending integrity fixes (90-99 all in use) — undo one first."); return false; }
                // Holding BackupGate across BeginBackup, the change and SaveBackup keeps these
                // three steps together against other code that locks the same object.
                lock (reg.BackupGate)
                {
                    // The finding's title becomes the backup's label, so undo entries can be told
                    // apart by the finding they belong to.
                    reg.BeginBackup(slot, "Integrity fix: " + f.Title);
                    // A failed change throws; the backup is still closed, so no later writer's
                    // rows land on this slot.
                    try
                    {
                        // The four cases match the kinds let through above; TargetPath carries a
                        // hive prefix ("HKLM\..." or "HKCU\...") that the engine resolves.
                        switch (action.Kind)
                        {
                            case RemediationKind.RegistryDelete:
                                // Deletes the single value TargetName under TargetPath, e.g. the
                                // Run value found by CheckAutoruns or the IFEO "Debugger" value.
                                reg.RemediationDeleteValue(action.TargetPath, action.TargetName);
                                break;
                            case RemediationKind.RegistryDeleteAllValues:
                                // Value names are read again at remediation time rather than taken
                                // from the scan, so store-hosted entries stay and entries added
                                // since the scan are also removed; if none are off-store now,
                                // nothing is deleted but the remediation still counts as applied.
                                foreach (var v in OffendingForcelistValueNames(action.TargetPath))
                                    reg.RemediationDeleteValue(action.TargetPath, v);
                                break;
                            case RemediationKind.RegistryRestore:
                                // Unknown or null kind names map to String. For example, the
                                // Userinit restore carries "String", so the system32 userinit.exe
                                // path with its trailing comma is written as a string value.
                                var kind = ParseKind(action.RegistryValueKind);
                                // For DWord the text is parsed as an int, and non-numeric text
                                // becomes 0; every other kind writes the text itself, with null
                                // written as "". Example: the AppInit_DLLs restore has
                                // RestoreValue "" and kind String, so it writes an empty string.
                                object val = kind == Microsoft.Win32.RegistryValueKind.DWord ? (int.TryParse(action.RestoreValue, out int n) ? n : 0) : (action.RestoreValue ?? "");
                                reg.RemediationSetValue(action.TargetPath, action.TargetName, val, kind);
                                break;
                            case RemediationKind.FileRewrite:
                                // The file text was built at scan time by RewriteHostsRemoving, so
                                // edits made to the file after the scan are replaced by that text.
                                reg.RemediationRewriteFile(action.TargetPath, action.RestoreValue ?? "");
                                break;
                        }
                    }
                    finally { reg.SaveBackup(); }
                }
                // Record the slot only if its backup actually exists.
                action.PseudoModuleNumber = reg.HasBackup(slot) ? slot : -1;
                // Fixed is set even when no backup exists and -1 was recorded; RevertRemediation
                // then only clears the flag because -1 is outside 90-99.
                f.Fixed = true;
                Log("Fixed: " + f.Title);
                return true;
            }
            catch (Exception ex) { Log($"Fix failed for '{f.Title}': {ex.Message}"); return false; }
        }

        /// <summary>
        /// Calls UndoModule only when the recorded slot is between 90 and 99; any other value,
        /// including -1, just clears Fixed. When the registry engine is null the null-conditional
        /// call does nothing, and the revert is still logged and reported as successful.
        /// </summary>
        public bool RevertRemediation(Finding f)
        {
            var action = f.Remediation;
            if (action == null) return false;

            try
            {
                // Copied once so the range test and the call refer to the same number.
                int PseudoModule = action.PseudoModuleNumber;
                if (PseudoModule >= 90 && PseudoModule <= 99)
                {
                    // Restores the changed values or file from the backup saved into this slot by
                    // ApplyRemediation.
                    MainWindow.RegOpt?.UndoModule(action.PseudoModuleNumber);
                }
                f.Fixed = false;
                Log("Reverted: " + f.Title);
                return true;
            }
            catch (Exception ex) { Log($"Revert failed for '{f.Title}': {ex.Message}"); return false; }
        }

        /// <summary>First free pseudo-module backup slot (90-99). Skips slots that already
        /// have a backup and slots already assigned this session, so re-applying a DIFFERENT
        /// finding never overwrites an existing undo record.</summary>
        private int PickFreeSlot(RegistryOptimizer reg)
        {
            // Slots claimed by findings already marked Fixed in the current Findings list, counted
            // only when they lie in 90-99.
            var used = new HashSet<int>(Findings
                .Where(x => x.Fixed && x.Remediation != null
                            && x.Remediation.PseudoModuleNumber >= 90 && x.Remediation.PseudoModuleNumber <= 99)
                .Select(x => x.Remediation!.PseudoModuleNumber));
            // Example: backups exist for 90 and 92 and a fixed finding holds 91, so 90, 91 and 92
            // are skipped and 93 is returned.
            for (int s = 90; s <= 99; s++) if (!reg.HasBackup(s) && !used.Contains(s)) return s;
            // The caller treats a negative result as all ten slots being busy and refuses the
            // remediation.
            return -1;   // all 10 integrity slots in simultaneous use
        }

        // ===============================================================
        // Detection Engines
        // ===============================================================

        private static IEnumerable<string> ValueNamesUnder(string fullPath)
        {
            // Maps an "HKLM\..." path to the local machine hive and any other path to the current
            // user hive, then strips both prefixes; e.g. "HKLM\SOFTWARE\X" opens SOFTWARE\X under
            // the local machine hive. A missing key or any error gives an empty array.
            try
            {
                var root = fullPath.StartsWith("HKLM") ? Registry.LocalMachine : Registry.CurrentUser;
                var sub = fullPath.Replace("HKLM\\", "").Replace("HKCU\\", "");
                using var k = root.OpenSubKey(sub);
                return k?.GetValueNames() ?? Array.Empty<string>();
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Only "DWord" and "ExpandString" are recognised; any other text, including null, falls to
        /// the discard case and yields String.
        /// </summary>
        private static Microsoft.Win32.RegistryValueKind ParseKind(string k) => k switch
        {
            "DWord" => Microsoft.Win32.RegistryValueKind.DWord,
            "ExpandString" => Microsoft.Win32.RegistryValueKind.ExpandString,
            _ => Microsoft.Win32.RegistryValueKind.String
        };

        /// <summary>
        /// Read-only snapshot of persistence items: autorun values, scheduled tasks,
        /// WMI consumers, self-issued roots and hosts redirects. It never hashes files
        /// or checks signatures, so it is cheap enough to repeat frequently.
        /// </summary>
        public List<SecurityFinding> SnapshotPersistence(CancellationToken ct = default)
        {
            // Fills a flat list of persistence items with no severity gate and no de-duplication;
            // allow-listed items are kept and only marked, and every item gets the same
            // FirstSeenUtc.
            _domainJoined = null; _managed = null;   // fresh per snapshot — never reuse stale probes
            var list = new List<SecurityFinding>();
            // One UTC timestamp for the whole snapshot, so all items from one call compare equal
            // on FirstSeenUtc.
            var now = DateTime.UtcNow;
            // Builds each item's Id from the kind and a key, lowercased, e.g. "runkey|..." for a
            // Run value; these Ids use a different format from the Finding Ids made by MakeId.
            // IsReversible is false for every snapshot item.
            void add(FindingKind kind, string key, string title, string evidence, FindingSeverity sev, bool allow, string? loc = null)
                => list.Add(new SecurityFinding
                {
                    Id = $"{kind}|{key}".ToLowerInvariant(),
                    Kind = kind, Title = title, Evidence = evidence, Severity = sev,
                    IsAllowListed = allow, IsReversible = false, FirstSeenUtc = now,
                    Location = loc
                });
            // Each source has its own try: cancellation is rethrown to the caller, while any other
            // error ends only that source, keeping the items it already added.
            try
            {
                foreach (var (root, sub, loc) in RunKeyLocations())
                {
                    ct.ThrowIfCancellationRequested();
                    using var key = root.OpenSubKey(sub);
                    if (key == null) continue;
                    foreach (var name in key.GetValueNames())
                    {
                        var cmd = key.GetValue(name)?.ToString() ?? "";
                        // The value name is checked as well as the command, so an entry
                        // allow-listed by either one is marked.
                        var allow = IsAllowListed(cmd) || IsAllowListed(name);
                        var sev = ClassifyAutorun(cmd);
                        add(FindingKind.RunKey, $"{loc}\\{sub}\\{name}", "Startup: " + name, cmd, sev, allow, loc + "\\" + sub);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            try
            {
                // The hidden flag from the enumerator is ignored here, so hidden tasks are not
                // raised to High the way CheckScheduledTasks raises them.
                foreach (var (path, cmd, _) in EnumScheduledTasks())
                {
                    ct.ThrowIfCancellationRequested();
                    var allow = IsAllowListed(cmd) || IsAllowListed(path);
                    var sev = ClassifyAutorun(cmd);
                    add(FindingKind.ScheduledTask, path, "Task: " + path, cmd, sev, allow, path);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            try
            {
                // The first tuple element is the consumer class name (CommandLineEventConsumer or
                // ActiveScriptEventConsumer), so Location and the Id carry that class name.
                foreach (var (ns, name, cmd) in EnumWmiConsumers())
                {
                    ct.ThrowIfCancellationRequested();
                    // Only the three built-in consumer names count as allow-listed here; the
                    // anti-cheat and emulator tokens are not applied to WMI consumers in the
                    // snapshot.
                    var allow = MsBuiltinConsumers.Contains(name);
                    add(FindingKind.WmiConsumer, ns + "\\" + name, "WMI consumer: " + name, cmd,
                        FindingSeverity.High, allow, ns);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            // Self-issued roots; known AV vendors are marked as allow-listed.
            try
            {
                // Each self-issued root that survives EnumSelfIssuedRoots' filters is keyed by
                // thumbprint and rated Low.
                foreach (var c in EnumSelfIssuedRoots())
                {
                    ct.ThrowIfCancellationRequested();
                    add(FindingKind.TrustedRootCa, c.Thumbprint, "Trusted root: " + c.SubjectShort,
                        c.SubjectShort, FindingSeverity.Low, IsKnownAvVendor(c.SubjectShort));
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            // Hosts-file redirects; sensitive domains are rated High.
            try
            {
                // Every non-loopback redirect outside the app's marker block is listed, not only
                // sensitive ones; sensitive domains get High and the rest Low.
                foreach (var (host, ip, sensitive) in EnumHostsRedirects())
                {
                    ct.ThrowIfCancellationRequested();
                    add(FindingKind.HostsRedirect, host + "=" + ip, "hosts → " + host,
                        ip + " " + host, sensitive ? FindingSeverity.High : FindingSeverity.Low, allow: false);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            // On cancellation the exception leaves this method, so a partial list is never
            // returned.
            return list;
        }

        /// <summary>
        /// Built-in consumers are skipped entirely here, unlike the snapshot which keeps and marks
        /// them. Allow-listed consumers are still added with the flag set and are then removed by
        /// ScanAsync's filter.
        /// </summary>
        private List<Finding> CheckWmiPersistence()
        {
            var findings = new List<Finding>();
            foreach (var (ns, name, cmd) in EnumWmiConsumers())
            {
                if (MsBuiltinConsumers.Contains(name)) continue;
                var allow = IsAllowListed(cmd) || IsAllowListed(name);
                // Finish derives the Id from category, EvidencePath and EvidenceName, so two
                // consumers with the same name and class collapse into one finding in ScanAsync.
                findings.Add(Finish(new Finding
                {
                    Category = FindingCategory.WmiPersistence,
                    Title = "WMI event consumer: " + name,
                    EvidencePath = "root\\subscription:" + ns,
                    EvidenceName = name, EvidenceValue = Trunc(cmd),
                    Severity = FindingSeverity.High, Confidence = FindingConfidence.HighFidelity,
                    Explanation = "A permanent WMI event consumer runs code on system events — a stealthy, fileless persistence technique rarely used by normal software.",
                    IsReversible = false, IsAllowListed = allow,
                    Remediation = DetectOnly("Review in Autoruns (WMI tab); remove the consumer and its filter→consumer binding if unrecognized.")
                }));
            }
            return findings;
        }

        /// <summary>
        /// Connects to root\subscription on the local machine and queries two consumer classes. A
        /// failure on one class skips only that class, while a failed connect returns an empty
        /// list, which the caller cannot tell apart from having no consumers.
        /// </summary>
        private IEnumerable<(string ns, string name, string cmd)> EnumWmiConsumers()
        {
            var list = new List<(string, string, string)>();
            try
            {
                var scope = new ManagementScope("\\\\.\\root\\subscription");
                scope.Connect();
                foreach (var cls in new[] { "CommandLineEventConsumer", "ActiveScriptEventConsumer" })
                {
                    try
                    {
                        // Each consumer class is queried in its own try, so a failure on one class
                        // still leaves the other class's results in the list.
                        using var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM " + cls));
                        foreach (ManagementObject c in s.Get())
                        {
                            // Each WMI object is disposed as soon as its properties are read.
                            using (c)
                            {
                                var name = c["Name"]?.ToString() ?? "(unnamed)";
                                // For command-line consumers CommandLineTemplate is preferred and
                                // ExecutablePath is the fallback; for script consumers ScriptText
                                // comes before ScriptFileName; "" is used when all of them are
                                // null.
                                var payload = (cls == "CommandLineEventConsumer"
                                    ? (c["CommandLineTemplate"]?.ToString() ?? c["ExecutablePath"]?.ToString())
                                    : (c["ScriptText"]?.ToString() ?? c["ScriptFileName"]?.ToString())) ?? "";
                                list.Add((cls, name, payload));
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Reports Run and RunOnce values rated Medium or higher by ClassifyAutorun, with a
        /// reversible delete of that one value as the remediation.
        /// </summary>
        private List<Finding> CheckAutoruns()
        {
            var findings = new List<Finding>();
            foreach (var (root, sub, loc) in RunKeyLocations())
            {
                RegistryKey? key = null;
                // An access error on opening is treated the same as a missing key, and the loop
                // moves on to the next location.
                try { key = root.OpenSubKey(sub, false); } catch { }
                if (key == null) continue;
                using (key)
                {
                    foreach (var name in key.GetValueNames())
                    {
                        var cmd = key.GetValue(name)?.ToString() ?? "";
                        // Empty commands and allow-listed names or commands are skipped here,
                        // before classification, so they never reach the findings list.
                        if (string.IsNullOrWhiteSpace(cmd) || IsAllowListed(cmd) || IsAllowListed(name)) continue;
                        var sev = ClassifyAutorun(cmd);
                        // Example: "C:\Program Files\App\app.exe --tray" is rated Info and
                        // skipped, while an executable under %TEMP% is rated at least Medium and
                        // is kept.
                        if (sev < FindingSeverity.Medium) continue;       // per-value gate
                        var exe = ExtractExe(cmd);
                        // The signature status is only shown with the finding; it does not change
                        // severity or confidence.
                        var sig = SignatureStatusOf(exe);
                        // loc is already the full hive-prefixed path ("HKLM\SOFTWARE\...\Run"), so
                        // it can serve both as evidence and as the remediation target that the
                        // registry engine resolves.
                        var keyPath = loc;
                        findings.Add(Finish(new Finding
                        {
                            Category = FindingCategory.Autorun,
                            Title = "Suspicious startup entry: " + name,
                            EvidencePath = keyPath, EvidenceName = name,
                            EvidenceValue = Trunc(cmd),
                            Publisher = exe, Signature = sig,
                            Severity = sev,
                            Confidence = sev == FindingSeverity.High ? FindingConfidence.HighFidelity : FindingConfidence.Likely,
                            Explanation = "This startup command runs from a user-writable/temporary location or uses a script interpreter with encoded or remote payload — a common malware autostart pattern.",
                            IsReversible = true,
                            Remediation = new RemediationAction
                            {
                                Kind = RemediationKind.RegistryDelete,
                                Description = $"Remove the startup value '{name}' (reversible — Undo restores it).",
                                TargetPath = keyPath,
                                TargetName = name,
                                Hklm = loc.StartsWith("HKLM")
                            }
                        }));
                    }
                }
            }
            return findings;
        }

        /// <summary>Run/RunOnce keys (native and WOW6432Node) for HKLM, and the native ones for HKCU.</summary>
        private static IEnumerable<(RegistryKey root, string sub, string loc)> RunKeyLocations()
        {
            // Yields six locations in this order: HKLM Run, HKCU Run, HKLM RunOnce, HKCU RunOnce,
            // then the two WOW6432Node keys for HKLM only.
            var subs = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce"
            };
            foreach (var sub in subs)
            {
                yield return (Registry.LocalMachine, sub, "HKLM\\" + sub);
                if (!sub.Contains("WOW6432Node"))
                    yield return (Registry.CurrentUser, sub, "HKCU\\" + sub);
            }
        }

        /// <summary>Rates a startup command by its location (user-writable/temp) and by
        /// script-interpreter use with encoded or remote payloads.</summary>
        private static FindingSeverity ClassifyAutorun(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return FindingSeverity.Info;
            var lower = command.ToLowerInvariant();
            // ExtractExe resolves the executable first, so
            // "C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe -nop" gives the base name
            // "powershell".
            var baseName = Path.GetFileNameWithoutExtension(ExtractExe(command)).ToLowerInvariant();
            bool inTemp = IsUnderUserWritableTemp(ExtractExe(command));
            bool lolbin = LolBins.Contains(baseName);
            // Substring tests run on the lowercased whole command line; "iex " needs the trailing
            // space, and a URL only counts as a payload when the executable is one of the LolBins.
            bool payload = lower.Contains("-enc") || lower.Contains("encodedcommand") || lower.Contains("frombase64")
                           || lower.Contains("downloadstring") || lower.Contains("invoke-expression") || lower.Contains("iex ")
                           || ((lower.Contains("http://") || lower.Contains("https://")) && lolbin);
            // The rules are checked from strongest to weakest, and the first match decides the
            // rating.
            if (inTemp && (lolbin || payload)) return FindingSeverity.High;
            if (lolbin && payload) return FindingSeverity.High;
            if (inTemp) return FindingSeverity.Medium;
            if (lolbin && (lower.Contains("http") || payload)) return FindingSeverity.Medium;
            return FindingSeverity.Info;
        }

        /// <summary>
        /// Compared with the executable's base name without extension, as exact lowercase matches.
        /// </summary>
        private static readonly string[] LolBins = { "powershell", "powershell_ise", "pwsh", "mshta", "rundll32", "regsvr32", "wscript", "cscript", "certutil", "bitsadmin", "msbuild", "installutil", "regasm", "regsvcs", "curl" };
        /// <summary>
        /// Matched against the consumer Name with the default case-sensitive string comparison.
        /// </summary>
        private static readonly string[] MsBuiltinConsumers = { "SCM Event Log Consumer", "BVTConsumer", "NTEventLogConsumer" };

        /// <summary>Parses a command line into the executable path (handles trailing args).</summary>
        private static string ExtractExe(string command)
        {
            // Example: "\"C:\Program Files\A\a.exe\" /s" gives "C:\Program Files\A\a.exe". For the
            // unquoted "C:\Program Files\A\a.exe -x", the prefixes "C:\Program" and "C:\Program
            // Files\A\a.exe" are tried in turn and the first that exists on disk wins, so the
            // result depends on which files exist on this machine.
            if (string.IsNullOrWhiteSpace(command)) return "";
            var s = command.Trim();
            try
            {
                // The quoted form needs a closing quote after at least one character; for "" the
                // code falls through to the unquoted handling.
                if (s[0] == '"')
                {
                    int end = s.IndexOf('"', 1);
                    if (end > 1) return Environment.ExpandEnvironmentVariables(s.Substring(1, end - 1));
                }
                int sp = s.IndexOf(' ');
                if (sp > 0)
                {
                    var first = Environment.ExpandEnvironmentVariables(s.Substring(0, sp));
                    // A candidate that only matches with ".exe" added is returned without the
                    // extension.
                    if (File.Exists(first) || File.Exists(first + ".exe")) return first;
                    // may be unquoted path with spaces: progressively lengthen
                    int idx = sp;
                    while (idx > 0)
                    {
                        var cand = Environment.ExpandEnvironmentVariables(s.Substring(0, idx));
                        if (File.Exists(cand) || File.Exists(cand + ".exe")) return cand;
                        // Extends the candidate to the next space each time; the loop ends when no
                        // further space is found, since IndexOf then returns -1.
                        idx = s.IndexOf(' ', idx + 1);
                    }
                }
                // With no space, or no prefix found on disk, the whole expanded string is used if
                // it exists; otherwise the first space-separated token is returned.
                var whole = Environment.ExpandEnvironmentVariables(s);
                if (File.Exists(whole)) return whole;
                var first2 = s.IndexOf(' ');
                return Environment.ExpandEnvironmentVariables(first2 > 0 ? s.Substring(0, first2) : s);
            }
            catch { return s; }
        }

        private static bool IsUnderUserWritableTemp(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                var p = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)).ToLowerInvariant();
                var bad = new[]
                {
                    Environment.GetEnvironmentVariable("TEMP") ?? "",
                    Environment.GetEnvironmentVariable("TMP") ?? "",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
                    @"C:\Users\Public"
                };
                foreach (var b in bad)
                {
                    // An unset TEMP or TMP gives "", which is skipped rather than matched against
                    // every path.
                    if (string.IsNullOrEmpty(b)) continue;
                    var bb = Path.GetFullPath(b).ToLowerInvariant();
                    if (p.StartsWith(bb + Path.DirectorySeparatorChar, StringComparison.Ordinal) || p == bb) return true;
                }
                if (p.Contains(@"\downloads\")) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Plain prefix test against the System and SystemX86 folders, so both
        /// "C:\Windows\System32\..." and "C:\Windows\SysWOW64\..." count as system; any error gives
        /// false.
        /// </summary>
        private static bool IsUnderSystem(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                var p = Path.GetFullPath(path).ToLowerInvariant();
                var sys = Environment.GetFolderPath(Environment.SpecialFolder.System).ToLowerInvariant();
                var sys32 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86).ToLowerInvariant();
                return p.StartsWith(sys, StringComparison.Ordinal) || p.StartsWith(sys32, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Counts Program Files, Program Files (x86) and the common application data folder; the
        /// directory separator after the prefix keeps "C:\Program Files Evil\..." from matching.
        /// </summary>
        private static bool IsUnderProgramFiles(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                var p = Path.GetFullPath(path).ToLowerInvariant();
                foreach (var b in new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) })
                {
                    if (string.IsNullOrEmpty(b)) continue;
                    var bb = b.ToLowerInvariant();
                    if (p.StartsWith(bb + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return true;
                }
            }
            catch { }
            return false;
        }

        private static bool IsLocalOrPrivateHost(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return true;
            var x = s.ToLowerInvariant().Trim();
            if (x.StartsWith("file:")) return true;
            int idx = x.IndexOf("://"); if (idx >= 0) x = x.Substring(idx + 3);
            int eq = x.IndexOf('='); if (eq >= 0) x = x.Substring(eq + 1);
            int semi = x.IndexOf(';'); if (semi >= 0) x = x.Substring(0, semi);
            int slash = x.IndexOf('/'); if (slash >= 0) x = x.Substring(0, slash);
            int colon = x.IndexOf(':'); if (colon >= 0) x = x.Substring(0, colon);
            x = x.Trim();
            if (x == "" || x == "localhost" || x == "::1") return true;
            // Loopback 127.x and the private ranges 10.x, 192.168.x and 172.16-31.x are recognised
            // by their text prefixes; host names other than localhost never count as local.
            if (x.StartsWith("127.") || x.StartsWith("10.") || x.StartsWith("192.168.")) return true;
            if (x.StartsWith("172."))
            {
                var p = x.Split('.');
                if (p.Length >= 2 && int.TryParse(p[1], out int second) && second >= 16 && second <= 31) return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same severity gate as Run keys; a hidden task rated Medium is raised to High.
        /// Every finding here is detect-only and is given Heuristic confidence.
        /// </summary>
        private List<Finding> CheckScheduledTasks()
        {
            var findings = new List<Finding>();
            foreach (var (fullPath, cmd, hidden) in EnumScheduledTasks())
            {
                if (IsAllowListed(cmd) || IsAllowListed(fullPath)) continue;
                var sev = ClassifyAutorun(cmd);
                if (sev < FindingSeverity.Medium) continue;
                // Example: a hidden task running an executable from %TEMP% with no interpreter is
                // Medium by classification and becomes High here.
                if (hidden && sev == FindingSeverity.Medium) sev = FindingSeverity.High;
                findings.Add(Finish(new Finding
                {
                    Category = FindingCategory.ScheduledTask,
                    Title = "Suspicious scheduled task: " + fullPath,
                    EvidencePath = fullPath, EvidenceName = hidden ? "(hidden task)" : "",
                    EvidenceValue = Trunc(cmd), Severity = sev,
                    Confidence = FindingConfidence.Heuristic,
                    Explanation = "A scheduled task launches a script interpreter from a temporary/user-writable location or with an encoded/remote payload — a persistence pattern used by malware.",
                    IsReversible = false,
                    Remediation = DetectOnly("Open Task Scheduler, locate this task, and delete it if you don't recognize it. We don't auto-delete tasks.")
                }));
            }
            return findings;
        }

        /// <summary>
        /// A null COM type gives an empty list; a connect or walk failure returns whatever was
        /// collected before it, and the service object is released in finally whichever way the
        /// walk ends.
        /// </summary>
        private IEnumerable<(string path, string cmd, bool hidden)> EnumScheduledTasks()
        {
            var results = new List<(string, string, bool)>();
            var svcType = WindowsSecurity.ComTypeFromProgId("Schedule.Service");
            if (svcType == null) return results;
            object? svc = null;
            try
            {
                svc = Activator.CreateInstance(svcType);
                // Late binding through dynamic calls the Task Scheduler COM interfaces without a
                // typed interop reference.
                dynamic s = svc!;
                s.Connect();
                WalkTaskFolder(s.GetFolder("\\"), results, 0);
            }
            catch { }
            finally
            {
                if (svc != null)
                {
                    try { Marshal.FinalReleaseComObject(svc); }
                    catch { }
                }
            }
            return results;
        }

        /// <summary>Recursive task-folder walk; releases every COM RCW it touches.</summary>
        private void WalkTaskFolder(dynamic folder, List<(string, string, bool)> results, int depth)
        {
            // The root folder is depth 0, so at most seven folder levels are visited.
            if (depth > 6) return;
            try
            {
                // Flag 1 asks Task Scheduler to include hidden tasks in the enumeration.
                var tasks = folder.GetTasks(1);
                foreach (dynamic task in (System.Collections.IEnumerable)tasks)
                {
                    try
                    {
                        string path = task.Path?.ToString() ?? "";
                        bool hidden = false; string cmd = "";
                        try
                        {
                            var defn = task.Definition;
                            try { hidden = (bool)defn.Settings.Hidden; } catch { }
                            var acts = defn.Actions;
                            int cnt = acts.Count;
                            // Task Scheduler's action collection is indexed from 1.
                            for (int i = 1; i <= cnt; i++)
                            {
                                dynamic act = acts[i];
                                try
                                {
                                    // Action type 0 is an exec action; with several exec actions,
                                    // cmd ends up holding the last one's path and arguments.
                                    if ((int)act.Type == 0)
                                    {
                                        string c = act.Path?.ToString() ?? "";
                                        string a = "";
                                        try { a = act.Arguments?.ToString() ?? ""; } catch { }
                                        cmd = (c + " " + a).Trim();
                                    }
                                }
                                catch { }
                                finally
                                {
                                    // Each action object is released in finally, so its COM
                                    // reference is freed even when reading its properties throws.
                                    try { Marshal.FinalReleaseComObject(act); } catch { }
                                }
                            }
                            try { Marshal.FinalReleaseComObject(acts); } catch { }
                            try { Marshal.FinalReleaseComObject(defn); } catch { }
                        }
                        catch { }
                        // Tasks with no exec action are still listed with an empty command, which
                        // ClassifyAutorun rates Info.
                        if (!string.IsNullOrEmpty(path)) results.Add((path, cmd, hidden));
                    }
                    catch { }
                    finally { try { Marshal.FinalReleaseComObject(task); } catch { } }
                }
                try { Marshal.FinalReleaseComObject(tasks); } catch { }
                // Subfolders are walked after this folder's tasks, and each one is released once
                // its recursive walk returns.
                var subFolders = folder.GetFolders(0);
                foreach (dynamic sub in (System.Collections.IEnumerable)subFolders)
                {
                    try { WalkTaskFolder(sub, results, depth + 1); }
                    finally { try { Marshal.FinalReleaseComObject(sub); } catch { } }
                }
                try { Marshal.FinalReleaseComObject(subFolders); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Covers three surfaces in separate try blocks: IFEO Debugger values, the Winlogon Shell
        /// and Userinit values, and AppInit_DLLs, so an error in one does not hide the others.
        /// </summary>
        private List<Finding> CheckImageHijacks()
        {
            var findings = new List<Finding>();
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options", false);
                if (key != null)
                {
                    // Each IFEO subkey is named after the executable it affects, and that name is
                    // used in the finding's title and target path.
                    foreach (var sub in key.GetSubKeyNames())
                    {
                        try
                        {
                            using var k = key.OpenSubKey(sub, false);
                            var dbg = k?.GetValue("Debugger")?.ToString();
                            if (string.IsNullOrWhiteSpace(dbg) || IsAllowListed(dbg)) continue;
                            var exe = ExtractExe(dbg);
                            var bn = Path.GetFileName(exe).ToLowerInvariant();
                            // Debuggers are excluded by bare file name here, before their
                            // signature or location is looked at.
                            if (bn == "vsjitdebugger.exe" || bn == "werfault.exe" || bn == "drwtsn32.exe") continue;
                            // A validly signed debugger under System32 or Program Files is treated as benign.
                            if (SignatureStatusOf(exe) == "Valid" && (IsUnderSystem(exe) || IsUnderProgramFiles(exe))) continue;
                            // Full hive-prefixed path, so the delete remediation targets exactly
                            // this subkey's Debugger value.
                            var hijackKey = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + sub;
                            findings.Add(Finish(new Finding
                            {
                                Category = FindingCategory.ImageHijack,
                                Title = "IFEO debugger hijack on " + sub,
                                EvidencePath = hijackKey, EvidenceName = "Debugger", EvidenceValue = Trunc(dbg),
                                Severity = FindingSeverity.High, Confidence = FindingConfidence.Likely,
                                Explanation = "An Image File Execution Options 'Debugger' makes Windows launch another program in place of this one — a classic redirection/persistence hijack (also used to disable security tools).",
                                IsReversible = true,
                                Remediation = new RemediationAction
                                {
                                    Kind = RemediationKind.RegistryDelete,
                                    Description = $"Remove the IFEO Debugger on {sub} (reversible).",
                                    TargetPath = hijackKey,
                                    TargetName = "Debugger",
                                    Hklm = true
                                }
                            }));
                        }
                        catch { }
                    }
                }
            }
            catch { }

            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", false);
                if (key != null)
                {
                    var shell = key.GetValue("Shell")?.ToString() ?? "";
                    // Only the exact text "explorer.exe", in any case, passes; a full path such as
                    // "C:\Windows\explorer.exe" is reported too.
                    if (!string.IsNullOrEmpty(shell) && !shell.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        findings.Add(Finish(new Finding
                        {
                            Category = FindingCategory.ImageHijack,
                            Title = "Winlogon Shell altered",
                            EvidencePath = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",
                            EvidenceName = "Shell", EvidenceValue = Trunc(shell),
                            Severity = FindingSeverity.High, Confidence = FindingConfidence.Likely,
                            Explanation = "The Winlogon Shell value should be exactly 'explorer.exe'. A different value runs an attacker's program at every sign-in.",
                            IsReversible = true,
                            Remediation = new RemediationAction
                            {
                                Kind = RemediationKind.RegistryRestore,
                                Description = "Restore Winlogon Shell to 'explorer.exe' (reversible).",
                                TargetPath = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",
                                TargetName = "Shell",
                                RestoreValue = "explorer.exe", RegistryValueKind = "String",
                                Hklm = true
                            }
                        }));
                    }

                    var userinit = key.GetValue("Userinit")?.ToString() ?? "";
                    var normUinit = userinit.ToLowerInvariant();
                    string sys32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "userinit.exe").ToLowerInvariant();
                    bool uok = normUinit.Replace(" ", "").TrimEnd(',') == sys32;
                    if (!string.IsNullOrEmpty(userinit) && !uok)
                    {
                        findings.Add(Finish(new Finding
                        {
                            Category = FindingCategory.ImageHijack,
                            Title = "Winlogon Userinit altered",
                            EvidencePath = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",
                            EvidenceName = "Userinit", EvidenceValue = Trunc(userinit),
                            Severity = FindingSeverity.High, Confidence = FindingConfidence.Likely,
                            Explanation = "The Userinit value should point only to system32\\userinit.exe. Extra commands here run at every sign-in.",
                            IsReversible = true,
                            Remediation = new RemediationAction
                            {
                                Kind = RemediationKind.RegistryRestore,
                                Description = "Restore Userinit to the Windows default (reversible).",
                                TargetPath = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",
                                TargetName = "Userinit",
                                RestoreValue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "userinit.exe") + ",",
                                RegistryValueKind = "String",
                                Hklm = true
                            }
                        }));
                    }
                }
            }
            catch { }

            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows", false);
                var appInit = key?.GetValue("AppInit_DLLs")?.ToString() ?? "";
                // A missing value gives 0 and a conversion error leaves 0, so only an explicit 1
                // together with a non-empty list is reported.
                int loadB = 0; try { loadB = Convert.ToInt32(key?.GetValue("LoadAppInit_DLLs") ?? 0); } catch { }
                if (!string.IsNullOrWhiteSpace(appInit) && loadB == 1 && !IsAllowListed(appInit))
                {
                    findings.Add(Finish(new Finding
                    {
                        Category = FindingCategory.ImageHijack,
                        Title = "AppInit_DLLs injection enabled",
                        EvidencePath = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows",
                        EvidenceName = "AppInit_DLLs", EvidenceValue = Trunc(appInit),
                        Severity = FindingSeverity.High, Confidence = FindingConfidence.Likely,
                        Explanation = "AppInit_DLLs force-loads a DLL into nearly every process — an aggressive injection mechanism. It is disabled on modern Windows by default.",
                        IsReversible = true,
                        Remediation = new RemediationAction
                        {
                            Kind = RemediationKind.RegistryRestore,
                            Description = "Clear AppInit_DLLs (reversible).",
                            TargetPath = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows",
                            TargetName = "AppInit_DLLs", RestoreValue = "", RegistryValueKind = "String",
                            Hklm = true
                        }
                    }));
                }
            }
            catch { }
            return findings;
        }

        /// <summary>
        /// Matched as lowercase substrings anywhere in a host name by IsSensitiveDomain.
        /// </summary>
        private static readonly string[] SensitiveDomains = {
            "windowsupdate", "update.microsoft", "microsoft.com", "windows.com", "msftncsi", "msftconnecttest",
            "windowsdefender", "defender", "mcafee", "norton", "symantec", "avast", "avg.com", "kaspersky",
            "bitdefender", "malwarebytes", "eset", "sophos", "google.com", "mozilla", "apple.com",
            "steampowered", "riotgames", "battle.net", "epicgames"
        };

        private static bool IsBenignHostsIp(string ip)
            => string.IsNullOrEmpty(ip) || ip == "0.0.0.0" || ip == "::" || ip == "::1" || ip.StartsWith("127.", StringComparison.Ordinal);

        private static bool IsSensitiveDomain(string host)
        {
            var l = host.ToLowerInvariant();
            foreach (var d in SensitiveDomains) if (l.Contains(d)) return true;
            return false;
        }

        // Shared, BLOCK-MARKER-AWARE hosts parser. Returns (host, ip, sensitive) for every real non-loopback
        // redirect entry. Entries inside the app's own block markers are skipped, so its own ad-block
        // entries are never reported. Must stay in lockstep with CheckHostsHijack / RewriteHostsRemoving.
        private IEnumerable<(string host, string ip, bool sensitive)> EnumHostsRedirects()
        {
            var list = new List<(string host, string ip, bool sensitive)>();
            try
            {
                string p = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\drivers\etc\hosts");
                if (!File.Exists(p)) return list;
                bool inBlock = false;
                foreach (var raw in File.ReadAllLines(p))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("# === BRUTAL BLOCK START", StringComparison.OrdinalIgnoreCase)) { inBlock = true; continue; }
                    if (line.StartsWith("# === BRUTAL BLOCK END", StringComparison.OrdinalIgnoreCase)) { inBlock = false; continue; }
                    if (inBlock || line.Length == 0 || line[0] == '#') continue;
                    // A null separator splits on any whitespace, so tabs and runs of spaces
                    // between fields are handled.
                    var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2) continue;
                    var ip = parts[0];
                    if (IsBenignHostsIp(ip)) continue;
                    for (int i = 1; i < parts.Length; i++)
                    {
                        var host = parts[i];
                        if (host.StartsWith("#")) break;
                        list.Add((host, ip, IsSensitiveDomain(host)));
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>Remove only the offending lines, preserving every other line verbatim. BLOCK-MARKER-AWARE —
        /// never touches the app's own ad-block region (lines between the START/END markers are copied as-is).
        /// Must stay in lockstep with CheckHostsHijack / EnumHostsRedirects.</summary>
        private static string RewriteHostsRemoving(string[] lines, List<(string host, string ip)> offenders)
        {
            var drop = new HashSet<string>(offenders.Select(o => (o.ip + "|" + o.host).ToLowerInvariant()));
            var sb = new StringBuilder();
            bool inBlock = false;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // The START check comes before the keep test and the END check after it, so both
                // marker lines and everything between them are copied unchanged.
                if (line.StartsWith("# === BRUTAL BLOCK START", StringComparison.OrdinalIgnoreCase)) inBlock = true;
                bool keep = true;
                if (!inBlock && line.Length > 0 && line[0] != '#')
                {
                    var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && !IsBenignHostsIp(parts[0]))
                    {
                        bool allDrop = true;
                        for (int i = 1; i < parts.Length; i++)
                        {
                            if (parts[i].StartsWith("#")) break;
                            if (!drop.Contains((parts[0] + "|" + parts[i]).ToLowerInvariant())) { allDrop = false; break; }
                        }
                        if (allDrop) keep = false;
                    }
                }
                if (line.StartsWith("# === BRUTAL BLOCK END", StringComparison.OrdinalIgnoreCase)) inBlock = false;
                // The untrimmed line is appended, preserving its indentation; lines are rejoined
                // with the platform newline, so the returned text ends with one.
                if (keep) sb.AppendLine(raw);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only redirects of sensitive domains are reported, all together as one finding for the
        /// whole file; non-sensitive redirects appear only in SnapshotPersistence. The replacement
        /// file text is computed now and stored in the remediation.
        /// </summary>
        private List<Finding> CheckHostsHijack()
        {
            var findings = new List<Finding>();
            try
            {
                string hostsPath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\drivers\etc\hosts");
                if (!File.Exists(hostsPath)) return findings;
                var lines = File.ReadAllLines(hostsPath);
                var offenders = new List<(string host, string ip)>();
                bool inBlock = false;
                foreach (var raw in lines)
                {
                    var line = raw.Trim();
                    if (line.StartsWith("# === BRUTAL BLOCK START", StringComparison.OrdinalIgnoreCase)) { inBlock = true; continue; }
                    if (line.StartsWith("# === BRUTAL BLOCK END", StringComparison.OrdinalIgnoreCase)) { inBlock = false; continue; }
                    if (inBlock || line.Length == 0 || line[0] == '#') continue;
                    var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2) continue;
                    var ip = parts[0];
                    if (IsBenignHostsIp(ip)) continue;
                    for (int i = 1; i < parts.Length; i++)
                    {
                        var host = parts[i];
                        if (host.StartsWith("#")) break;
                        // The scan state for this loop has to stay in step with
                        // RewriteHostsRemoving, because that method only drops lines whose hosts
                        // all appear in this offenders list.
                        if (IsSensitiveDomain(host)) offenders.Add((host, ip));
                    }
                }
                if (offenders.Count > 0)
                {
                    // The fix deletes only the offending lines and keeps every other line
                    // (including the ad-block region and user comments) verbatim.
                    string fixedHosts = RewriteHostsRemoving(lines, offenders);
                    findings.Add(Finish(new Finding
                    {
                        Category = FindingCategory.HostsHijack,
                        Title = $"hosts file redirects {offenders.Count} sensitive domain(s)",
                        EvidencePath = hostsPath,
                        EvidenceName = "",
                        EvidenceValue = Trunc(string.Join("\n", offenders.Select(o => o.ip + " " + o.host).Take(8))),
                        Severity = FindingSeverity.High, Confidence = FindingConfidence.Likely,
                        Explanation = "Your hosts file points security, OS-update, or banking/game domains to a non-loopback address. Malware uses this to block updates/AV or to redirect you. (Ad-block entries to 0.0.0.0 are benign and ignored.)",
                        IsReversible = true,
                        Remediation = new RemediationAction
                        {
                            Kind = RemediationKind.FileRewrite,
                            Description = $"Remove the suspicious redirect lines (reversible — Undo restores the original hosts file). Your ad-block block is left untouched.",
                            TargetPath = hostsPath,
                            RestoreValue = fixedHosts
                        }
                    }));
                }
            }
            catch { }
            return findings;
        }

        /// <summary>
        /// Reads the current user's Internet Settings only; domain-joined, cloud-joined or
        /// MDM-enrolled machines return no findings at all.
        /// </summary>
        private List<Finding> CheckNetworkHijack()
        {
            var findings = new List<Finding>();
            if (IsManaged()) return findings;   // domain/MDM-managed PCs legitimately push PAC/proxy config
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", false);
                var pac = key?.GetValue("AutoConfigURL")?.ToString() ?? "";
                if (!string.IsNullOrWhiteSpace(pac))
                {
                    var sev = IsLocalOrPrivateHost(pac) ? FindingSeverity.Low : FindingSeverity.Medium;
                    findings.Add(Finish(new Finding
                    {
                        Category = FindingCategory.NetworkHijack,
                        Title = "Automatic proxy configuration (PAC) URL set",
                        EvidencePath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                        EvidenceName = "AutoConfigURL", EvidenceValue = Trunc(pac),
                        Severity = sev, Confidence = FindingConfidence.Heuristic,
                        Explanation = "A proxy auto-config (PAC) URL can silently route all your traffic through a third party. If you didn't set this for work or a VPN, it may be a hijack.",
                        IsReversible = true,
                        Remediation = new RemediationAction
                        {
                            Kind = RemediationKind.RegistryDelete,
                            Description = "Remove the AutoConfigURL (reversible).",
                            TargetPath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                            TargetName = "AutoConfigURL",
                            Hklm = false
                        }
                    }));
                }

                // A missing value gives 0 and an unconvertible one leaves 0, so only an explicit 1
                // enables this test.
                int enabled = 0; try { enabled = Convert.ToInt32(key?.GetValue("ProxyEnable") ?? 0); } catch { }
                var srv = key?.GetValue("ProxyServer")?.ToString() ?? "";
                // A proxy on a local or private address is not reported at all, while a public one
                // is reported as Low.
                if (enabled == 1 && !string.IsNullOrWhiteSpace(srv) && !IsLocalOrPrivateHost(srv))
                {
                    findings.Add(Finish(new Finding
                    {
                        Category = FindingCategory.NetworkHijack,
                        Title = "System proxy is enabled",
                        EvidencePath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                        EvidenceName = "ProxyServer", EvidenceValue = Trunc(srv),
                        Severity = FindingSeverity.Low, Confidence = FindingConfidence.Heuristic,
                        Explanation = "A system proxy is configured. This is often intentional (VPN/work), but malware also sets one. Review the address — disable it in Windows Settings if you don't recognize it.",
                        IsReversible = false,
                        Remediation = DetectOnly("Settings → Network → Proxy. Turn off 'Use a proxy server' if you didn't set it.")
                    }));
                }
            }
            catch { }
            return findings;
        }

        private List<Finding> CheckBrowserHijack()
        {
            var findings = new List<Finding>();
            if (IsManaged()) return findings;

            // Force-installed extensions whose update URL is the official Chrome Web Store / Edge Add-ons
            // host are legitimate; only entries pointing elsewhere are reported. Value format is
            // "<extension-id>;<update-url>", so only the part after the first ';' is inspected.
            foreach (var (root, pathSub, hive, brand) in new[] {
                (Registry.LocalMachine, @"SOFTWARE\Policies\Google\Chrome", "HKLM", "Chrome"),
                (Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Edge", "HKLM", "Edge"),
                (Registry.CurrentUser, @"SOFTWARE\Policies\Google\Chrome", "HKCU", "Chrome"),
                (Registry.CurrentUser, @"SOFTWARE\Policies\Microsoft\Edge", "HKCU", "Edge") })
            {
                // Each policy location has its own try, so an unreadable key skips only that
                // browser and hive.
                try
                {
                    using var pk = root.OpenSubKey(pathSub + @"\ExtensionInstallForcelist", false);
                    if (pk == null) continue;
                    var names = pk.GetValueNames();
                    if (names.Length == 0) continue;

                    // Partition entries: ignore official-store force-installs entirely.
                    var offending = new List<string>();
                    foreach (var vn in names)
                    {
                        var val = pk.GetValue(vn)?.ToString() ?? "";
                        // The offending list holds the value data for display; ApplyRemediation
                        // later finds the value names to delete through
                        // OffendingForcelistValueNames.
                        if (IsOffStoreForcelistValue(val)) offending.Add(val);
                    }
                    if (offending.Count == 0) continue;   // every entry was an official store/enterprise policy → not a hijack

                    // Only the first five offending entries are joined into the preview, while the
                    // title and description give the full count.
                    var preview = string.Join("; ", offending.Take(5));
                    findings.Add(Finish(new Finding
                    {
                        Category = FindingCategory.BrowserHijack,
                        Title = $"{brand}: {offending.Count} force-installed extension(s) from a non-store source",
                        EvidencePath = hive + "\\" + pathSub + @"\ExtensionInstallForcelist",
                        EvidenceName = "ExtensionInstallForcelist",
                        EvidenceValue = Trunc(preview),
                        Severity = FindingSeverity.Medium, Confidence = FindingConfidence.Heuristic,
                        Explanation = "A policy force-installs browser extension(s) from a NON-store update URL the user can't remove — the adware/hijacker pattern. (Official Web Store entries and managed PCs are ignored.)",
                        IsReversible = true,
                        // The fix removes only the off-store entries; ApplyRemediation re-enumerates
                        // them via OffendingForcelistValueNames.
                        Remediation = new RemediationAction
                        {
                            Kind = RemediationKind.RegistryDeleteAllValues,
                            Description = $"Remove {brand}'s {offending.Count} non-store force-install entr{(offending.Count == 1 ? "y" : "ies")} (reversible — leaves any store/enterprise extensions in place).",
                            TargetPath = hive + "\\" + pathSub + @"\ExtensionInstallForcelist",
                            TargetName = "",
                            Hklm = hive == "HKLM"
                        }
                    }));
                }
                catch { }
            }
            return findings;
        }

        /// <summary>True when a forcelist value's update_url (the part AFTER the first ';') is NOT the
        /// official Chrome Web Store / Edge Add-ons host. Value format is "&lt;extension-id&gt;;&lt;update-url&gt;".</summary>
        private static bool IsOffStoreForcelistValue(string v)
        {
            int s = v.IndexOf(';');
            string url = s >= 0 ? v.Substring(s + 1).Trim().ToLowerInvariant() : "";
            if (url.Length == 0) return false;   // malformed/empty — not counted as offending
            if (url.Contains("clients2.google.com") || url.Contains("chromewebstore.google.com") || url.Contains("edge.microsoft.com")) return false;   // official store/enterprise policy
            return true;
        }

        /// <summary>Names of the off-store ExtensionInstallForcelist entries at a registry path — the
        /// actual targets the surgical fix removes.</summary>
        private static IEnumerable<string> OffendingForcelistValueNames(string fullPath)
        {
            // Uses the same hive mapping as ValueNamesUnder, but returns only names whose data
            // IsOffStoreForcelistValue flags; a missing key or any error returns what was
            // collected so far.
            var names = new List<string>();
            try
            {
                var root = fullPath.StartsWith("HKLM") ? Registry.LocalMachine : Registry.CurrentUser;
                var sub = fullPath.Replace("HKLM\\", "").Replace("HKCU\\", "");
                using var k = root.OpenSubKey(sub, false);
                if (k == null) return names;
                foreach (var n in k.GetValueNames())
                {
                    if (IsOffStoreForcelistValue(k.GetValue(n)?.ToString() ?? "")) names.Add(n);
                }
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Reports each self-issued root that EnumSelfIssuedRoots keeps, except subjects matching
        /// AvVendorHints; managed machines are skipped entirely and every finding is Low and
        /// detect-only.
        /// </summary>
        private List<Finding> CheckRootCertificates()
        {
            var findings = new List<Finding>();
            if (IsManaged()) return findings;   // domain/AD-CS PCs legitimately push managed roots
            foreach (var c in EnumSelfIssuedRoots())
            {
                if (IsKnownAvVendor(c.SubjectShort)) continue;
                findings.Add(Finish(new Finding
                {
                    Category = FindingCategory.RootCertificate,
                    Title = "Root certificate added outside Windows Update: " + c.SubjectShort,
                    EvidencePath = @"Cert:\LocalMachine\Root",
                    EvidenceName = c.Thumbprint,
                    EvidenceValue = $"Subject={c.Subject}  Issuer={c.Issuer}  NotAfter={c.NotAfter:yyyy-MM-dd}",
                    Severity = FindingSeverity.Low, Confidence = FindingConfidence.Heuristic,
                    Explanation = "This certificate is trusted as a root on your PC but was not delivered by Windows Update or the Microsoft Trusted Root Program — something added it: software you installed, a developer tool, your organization, or (rarely) something unwanted. Most are perfectly legitimate. We list it only so you can recognise what's in your Trusted Root store. Review the publisher and remove via certlm.msc only if you don't recognise it — we never auto-remove root certs, because that can break legitimate TLS inspection.",
                    IsReversible = false,
                    Remediation = DetectOnly("Open certlm.msc → Trusted Root Certification Authorities → Certificates. Remove this entry only if you're sure it's unwanted.")
                }));
            }
            return findings;
        }

        /// <summary>
        /// Reads the local machine Root store read-only and keeps certificates whose Subject equals
        /// Issuer ignoring case, unless they are in the AuthRoot cache, mention the platform
        /// vendor, or match a public CA hint. A certificate that throws is skipped, and a store
        /// failure returns the certificates gathered so far.
        /// </summary>
        private IEnumerable<RootCert> EnumSelfIssuedRoots()
        {
            var list = new List<RootCert>();
            try
            {
                using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                foreach (var cert in store.Certificates)
                {
                    try
                    {
                        // Roots whose subject differs from their issuer are skipped before any of
                        // the filters below are evaluated.
                        if (!string.Equals(cert.Subject, cert.Issuer, StringComparison.OrdinalIgnoreCase)) continue;
                        // Roots delivered through the Microsoft Trusted Root Program are recorded in the AuthRoot cache.
                        if (IsCtlDistributedRoot(cert)) continue;
                        // Microsoft's own roots.
                        if (IsMicrosoftRoot(cert)) continue;
                        // Well-known public CAs.
                        if (IsKnownPublicCa(cert.Subject)) continue;
                        list.Add(new RootCert(cert.Thumbprint, cert.Subject, cert.Issuer,
                                              ShortName(cert.Subject), cert.NotAfter));
                    }
                    catch { /* skip unreadable certs */ }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Queries auto-start services through WMI and reports one only when its executable lies in
        /// a temp or user-writable location and neither its name, path nor executable is
        /// allow-listed. Every such finding is High and detect-only.
        /// </summary>
        private List<Finding> CheckServiceTamper()
        {
            var findings = new List<Finding>();
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name,DisplayName,PathName,StartMode FROM Win32_Service WHERE StartMode='Auto'");
                foreach (ManagementObject svc in searcher.Get())
                {
                    using (svc)
                    {
                    var name = svc["Name"]?.ToString() ?? "";
                    var path = svc["PathName"]?.ToString() ?? "";
                    // Services with no image path cannot be located on disk and are skipped.
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    var exe = ExtractExe(path);
                    if (IsAllowListed(name) || IsAllowListed(exe) || IsAllowListed(path)) continue;
                    // Services under Program Files or System32 never reach this point of the loop,
                    // since only temp or user-writable executables pass.
                    if (!IsUnderUserWritableTemp(exe)) continue;           // auto-start from a temp/user-writable dir
                    var sig = SignatureStatusOf(exe);
                    findings.Add(Finish(new Finding
                    {
                        Category = FindingCategory.ServiceTamper,
                        Title = "Auto-start service: " + name,
                        EvidencePath = "Win32_Service:" + name, EvidenceName = svc["DisplayName"]?.ToString() ?? name,
                        EvidenceValue = Trunc(path), Publisher = exe, Signature = sig,
                        Severity = FindingSeverity.High, Confidence = FindingConfidence.Heuristic,
                        Explanation = "An auto-start service runs from a temporary/user-writable folder — legitimate services live under Program Files or System32.",
                        IsReversible = false,
                        Remediation = DetectOnly("Confirm you installed this service. Disable it via services.msc if unrecognized. We don't auto-disable services.")
                    }));
                    }
                }
            }
            catch { }
            return findings;
        }

        /// <summary>
        /// Builds a process map keyed by PID first, so parent lookups in the second pass can see
        /// every process. Each process then produces at most one finding because the three tests
        /// are chained with else-if.
        /// </summary>
        private List<Finding> CheckProcessMasquerade()
        {
            var findings = new List<Finding>();
            try
            {
                // Holds name, executable path, parent PID and creation time for each process seen
                // in the WMI query.
                var procs = new Dictionary<int, (string name, string path, int ppid, DateTime created)>();
                using var searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId,Name,ExecutablePath,ParentProcessId,CreationDate FROM Win32_Process");
                foreach (ManagementObject p in searcher.Get())
                {
                    using (p)
                    {
                        int pid = ToI(p["ProcessId"]);
                        string name = p["Name"]?.ToString() ?? "";
                        string path = p["ExecutablePath"]?.ToString() ?? "";
                        int ppid = ToI(p["ParentProcessId"]);
                        DateTime created = default;
                        // CreationDate is a WMI DMTF date string; when it is missing or fails to
                        // convert the time stays default, which disables the parent test for that
                        // process.
                        try { var cd = p["CreationDate"]?.ToString(); if (!string.IsNullOrEmpty(cd)) created = ManagementDateTimeConverter.ToDateTime(cd); } catch { }
                        // PID 0 is left out, and a PID that appears twice keeps the later entry.
                        if (pid > 0) procs[pid] = (name, path, ppid, created);
                    }
                }
                foreach (var kv in procs)
                {
                    var (name, path, ppid, created) = kv.Value;
                    var lower = name.ToLowerInvariant();
                    // Processes whose executable path WMI does not return are skipped, as are
                    // allow-listed names and paths.
                    if (string.IsNullOrEmpty(path) || IsAllowListed(path) || IsAllowListed(name)) continue;
                    // The names are compared lowercase against this fixed list of core Windows
                    // process names.
                    bool coreName = new[] { "svchost.exe", "lsass.exe", "services.exe", "csrss.exe", "winlogon.exe", "smss.exe", "explorer.exe", "spoolsv.exe" }.Contains(lower);
                    bool system = IsUnderSystem(path);
                    // Plain prefix test on the Windows folder, ignoring case.
                    bool winDir = path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase);

                    if (coreName && lower != "explorer.exe" && !system)
                        findings.Add(Finish(new Finding
                        {
                            Category = FindingCategory.ProcessMasquerade,
                            Title = $"{name} running outside System32",
                            EvidencePath = path, EvidenceName = $"PID {kv.Key}", EvidenceValue = Trunc(path),
                            Severity = FindingSeverity.High, Confidence = FindingConfidence.Likely,
                            Explanation = $"A process named '{name}' (a core Windows binary) is running from outside System32. Malware often copies a Windows name to blend in.",
                            IsReversible = false,
                            Remediation = DetectOnly("Note the path, then run a Microsoft Defender scan (button above). Don't end the process blindly.")
                        }));
                    else if (lower == "explorer.exe" && !winDir)
                        findings.Add(Finish(new Finding
                        {
                            Category = FindingCategory.ProcessMasquerade,
                            Title = "explorer.exe running outside Windows folder",
                            EvidencePath = path, EvidenceName = $"PID {kv.Key}", EvidenceValue = Trunc(path),
                            Severity = FindingSeverity.Medium, Confidence = FindingConfidence.Heuristic,
                            Explanation = "A process named explorer.exe is running from an unusual location — a known masquerade trick.",
                            IsReversible = false,
                            Remediation = DetectOnly("Run a Microsoft Defender scan (button above) and review this path.")
                        }));

                    // A System32 svchost.exe whose parent is neither services.exe nor svchost.exe, was
                    // started no later than the child and lives outside System32 can indicate hollowing.
                    else if (lower == "svchost.exe" && system && ppid != 0
                             && procs.TryGetValue(ppid, out var parent)
                             && !parent.name.Equals("services.exe", StringComparison.OrdinalIgnoreCase)
                             && !parent.name.Equals("svchost.exe", StringComparison.OrdinalIgnoreCase)
                             && parent.created != default && created != default
                             && parent.created <= created
                             && !string.IsNullOrEmpty(parent.path) && !IsUnderSystem(parent.path))
                    {
                        // Example: a System32 svchost.exe whose parent is "updater.exe" in a user
                        // folder, started no later than the child, is reported as Medium.
                        findings.Add(Finish(new Finding
                        {
                            Category = FindingCategory.ProcessMasquerade,
                            Title = "svchost.exe with unexpected parent",
                            EvidencePath = path, EvidenceName = $"PID {kv.Key}",
                            EvidenceValue = Trunc($"parent={parent.name} (pid {ppid}) @ {parent.path}"),
                            Severity = FindingSeverity.Medium, Confidence = FindingConfidence.Heuristic,
                            Explanation = "Genuine svchost.exe is started by services.exe. A non-system parent can indicate process hollowing/masquerade.",
                            IsReversible = false,
                            Remediation = DetectOnly("Run a Microsoft Defender scan (button above). This is a heuristic — some legitimate tools re-parent processes.")
                        }));
                    }
                }
            }
            catch { }
            return findings;
        }

        // ── helpers ──
        private Finding Finish(Finding f) { f.Id = MakeId(f); return f; }
        /// <summary>
        /// Example: Category Autorun, path "HKLM\SOFTWARE\...\Run", name "X" gives
        /// "autorun:hklm\software\...\run:x"; findings with equal Ids are merged by ScanAsync.
        /// </summary>
        private static string MakeId(Finding f) => $"{f.Category}:{f.EvidencePath}:{f.EvidenceName}".ToLowerInvariant();
        /// <summary>
        /// Detect-only remediations carry just text for the user; ApplyRemediation returns false
        /// for them.
        /// </summary>
        private static RemediationAction DetectOnly(string desc) => new() { Kind = RemediationKind.DetectOnly, Description = desc };
        /// <summary>
        /// Caps evidence at 512 characters plus an ellipsis; null or empty input gives "".
        /// </summary>
        private static string Trunc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > 512 ? s.Substring(0, 512) + "…" : s;
        }

        // Cached per scan / snapshot; reset at the start of each.
        private bool? _domainJoined;
        /// <summary>
        /// null means not yet computed for the current scan or snapshot; once set, the value is
        /// reused by the later checks that call IsManaged.
        /// </summary>
        private bool? _managed;

        // Anti-cheat vendors install kernel components that can look suspicious. None are malware.
        // Token-matched against evidence paths / binary paths and names.
        private static readonly string[] AntiCheat = {
            "beservice", "battleye", "be_service", "easyanticheat", "eac_eos", "vgc", "vgk",
            "riotclientservices", "faceit", "nprotect", "gameguard", "xigncode", "mhyprot",
            "anticheatexpert"
        };

        /// <summary>
        /// Matched as whole tokens by ContainsToken, so "nox" matches "c:\nox\nox.exe" but not
        /// "noxious.exe".
        /// </summary>
        private static readonly string[] EmuArtifacts = {   // masquerade-benign: shipped by the emulator as host compatibility artifacts
            "txgameassistant", "aow_exe", "androidemulatoren",
            "bluestacks", "ldplayer", "dnplayer", "nox", "noxvmhandle",
            "memu", "mumu", "gameloop", "tencent"
        };

        /// <summary>Token-aware match: the pattern must occur where it is not surrounded
        /// by letters/digits.</summary>
        private static bool ContainsToken(string haystack, string token)
        {
            // Ordinal search, so callers lowercase first. Example: in "c:\games\vgc.exe" the token
            // "vgc" has '\' before it and '.' after it and matches; in "vgcx.exe" the 'x' after it
            // fails the test, and the search continues after that occurrence.
            if (string.IsNullOrEmpty(token)) return false;
            int idx = 0;
            while ((idx = haystack.IndexOf(token, idx, StringComparison.Ordinal)) >= 0)
            {
                bool leftOK = idx == 0 || !char.IsLetterOrDigit(haystack[idx - 1]);
                int end = idx + token.Length;
                bool rightOK = end >= haystack.Length || !char.IsLetterOrDigit(haystack[end]);
                if (leftOK && rightOK) return true;
                idx = end;
            }
            return false;
        }

        /// <summary>
        /// Lowercases the input and accepts it when any anti-cheat or emulator token appears as a
        /// whole token; null or empty input is not allow-listed.
        /// </summary>
        private static bool IsAllowListed(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            var lower = s.ToLowerInvariant();
            foreach (var t in AntiCheat) if (ContainsToken(lower, t)) return true;
            foreach (var t in EmuArtifacts) if (ContainsToken(lower, t)) return true;
            return false;
        }

        /// <summary>
        /// Reads PartOfDomain from the first Win32_ComputerSystem instance; a query error counts as
        /// not joined, and that result is cached for the rest of the run as well.
        /// </summary>
        private bool IsDomainJoined()
        {
            if (_domainJoined.HasValue) return _domainJoined.Value;
            bool joined = false;
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT PartOfDomain FROM Win32_ComputerSystem");
                foreach (ManagementObject o in searcher.Get())
                {
                    using (o)
                    {
                        joined = ToBool(o["PartOfDomain"]);
                        break;
                    }
                }
            }
            catch { joined = false; }
            _domainJoined = joined;
            return joined;
        }

        /// <summary>Domain-joined, Azure AD-joined or MDM-enrolled.</summary>
        private bool IsManaged()
        {
            // Managed means domain-joined, or cloud-joined (any subkey under JoinInfo), or
            // enrolled (an Enrollments subkey with a UPN value). The probes stop at the first
            // positive, and failed probes count as not managed.
            if (_managed.HasValue) return _managed.Value;
            bool managed = IsDomainJoined();
            if (!managed)
            {
                try
                {
                    using var join = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo", false);
                    if (join != null && join.GetSubKeyNames().Length != 0) managed = true;
                }
                catch { }
            }
            if (!managed)
            {
                try
                {
                    using var enr = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments", false);
                    if (enr != null)
                    {
                        foreach (var sub in enr.GetSubKeyNames())
                        {
                            try
                            {
                                using var k = enr.OpenSubKey(sub, false);
                                if (k?.GetValue("UPN") != null) { managed = true; break; }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            _managed = managed;
            return managed;
        }

        /// <summary>
        /// Gives "N/A" for an empty or missing path or when verification throws; otherwise the
        /// result of SecurityHelper.VerifyAuthenticode becomes "Valid" or "Unsigned", the exact
        /// strings CheckImageHijacks compares against.
        /// </summary>
        private static string SignatureStatusOf(string exe)
        {
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) return "N/A";
            try { return SecurityHelper.VerifyAuthenticode(exe, "", "") ? "Valid" : "Unsigned"; }
            catch { return "N/A"; }
        }

        /// <summary>
        /// Returns the first CN= component, e.g. "CN=My Root, O=Org" gives "My Root"; with no CN
        /// the subject is cut to 60 characters.
        /// </summary>
        private static string ShortName(string subject)
        {
            try
            {
                foreach (var part in subject.Split(','))
                {
                    var t = part.Trim();
                    if (t.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return t.Substring(3).Trim();
                }
            }
            catch { }
            return subject.Length <= 60 ? subject : subject.Substring(0, 60);
        }

        /// <summary>
        /// Matched as lowercase substrings of the certificate's short name; the list also holds
        /// names of debugging proxies and developer tools, not only antivirus products.
        /// </summary>
        private static readonly string[] AvVendorHints = {
            "kaspersky", "eset", "bitdefender", "avast", "avg", "mcafee", "norton", "symantec", "sophos",
            "trend micro", "malwarebytes", "f-secure", "comodo", "webroot", "gdata", "fiddler", "charles",
            "burp", "wsl", "docker"
        };

        /// <summary>
        /// Used to mark snapshot roots as allowed and to drop roots from CheckRootCertificates.
        /// </summary>
        private static bool IsKnownAvVendor(string subjectShort)
        {
            var l = subjectShort.ToLowerInvariant();
            foreach (var h in AvVendorHints) if (l.Contains(h)) return true;
            return false;
        }

        /// <summary>True when the root is present in the machine's AuthRoot cache (delivered by Windows Update).</summary>
        private static bool IsCtlDistributedRoot(X509Certificate2 cert)
        {
            // A root counts as distributed when a key named after its thumbprint exists under the
            // machine's AuthRoot certificates; any registry error gives false.
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\SystemCertificates\AuthRoot\Certificates\" + cert.Thumbprint, false);
                return k != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// A substring match on "microsoft" in the subject or issuer, ignoring case.
        /// </summary>
        private static bool IsMicrosoftRoot(X509Certificate2 cert)
            => (cert.Subject + " " + cert.Issuer).ToLowerInvariant().Contains("microsoft");

        // Well-known public CA subject hints.
        private static readonly string[] PublicCaHints = {
            "amazon root ca", "amazon rsa", "amazon ecc",
            "digicert", "globalsign", "baltimore cybertrust", "sectigo", "comodo",
            "usertrust", "addtrust", "aaa certificate services", "entrust", "affirmtrust",
            "go daddy", "godaddy", "starfield", "google trust services", "gts root", "gts ca",
            "isrg root", "let's encrypt", "verisign", "thawte", "geotrust", "rapidssl",
            "quovadis", "buypass", "certum", "actalis", "ssl.com", "identrust", "dst root",
            "digital signature trust", "swisssign", "d-trust", "t-telesec", "telesec",
            "telia", "hongkong post", "twca", "wisekey", "izenpe", "secure global ca",
            "certigna", "atos trustedroot", "network solutions", "xramp"
        };

        /// <summary>True if this self-issued root's subject matches a public CA we recognise.</summary>
        private static bool IsKnownPublicCa(string subject)
        {
            // Substring match against PublicCaHints on the lowercased full subject, so
            // "CN=DigiCert Global Root G2, O=DigiCert Inc" matches "digicert".
            var l = subject.ToLowerInvariant();
            foreach (var h in PublicCaHints) if (l.Contains(h)) return true;
            return false;
        }

        /// <summary>
        /// A boxed bool is returned directly; anything else is parsed from its text, so "True"
        /// gives true and null or unparsable text gives false.
        /// </summary>
        private static bool ToBool(object o)
            => o is bool b ? b : (o != null && bool.TryParse(o.ToString(), out var parsed) && parsed);

        /// <summary>
        /// null or any value that Convert.ToInt32 rejects gives 0, which the process scan treats as
        /// no PID or no parent.
        /// </summary>
        private static int ToI(object o)
        {
            try { return o == null ? 0 : Convert.ToInt32(o); }
            catch { return 0; }
        }

        /// <summary>
        /// Carries the certificate fields the root checks need, with SubjectShort taken from
        /// ShortName for titles and the vendor-hint test.
        /// </summary>
        private sealed record RootCert(string Thumbprint, string Subject, string Issuer, string SubjectShort, DateTime NotAfter);
    }
}
