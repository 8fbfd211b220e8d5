/*
 * Keeps user rules that set a priority class, CPU cores and efficiency mode per executable name,
 * stored as JSON in the user's local app data folder. The constructor loads the rules, and each
 * Upsert, Remove or SetEnabled writes the whole list back through a temp file. ApplyRules copies
 * the enabled rules under the shared lock and sorts them through GameProcessPolicy into refused,
 * shared-name and plain groups. It then walks the running processes and hands each match to
 * ApplyToProcess, which opens Win32 handles and changes only the settings that differ. The
 * refusals from the latest pass are kept in LastRefused, and SnapshotTopProcesses separately lists
 * running processes by memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using TelneVia.Models;

namespace TelneVia.Services
{
    /// <summary>
    /// CPU-affinity and priority per process by active rules.
    /// Rules in %LocalAppData%\BRUTAL\process_rules.json. Settings are applied
    /// via Win32 (OpenProcess/SetPriorityClass/SetProcessAffinityMask).
    /// </summary>
    public class ProcessRulesService
    {
        /// <summary>
        /// Path of the rules file, fixed at construction; Save writes a sibling ".tmp" file and
        /// Load's failure path writes a sibling ".bak" file.
        /// </summary>
        private readonly string _file;
        /// <summary>
        /// Guards every read and write of _rules; file and process work runs outside it, on copies
        /// taken under it.
        /// </summary>
        private readonly object _gate = new();
        private List<ProcessRule> _rules = new();
        /// <summary>
        /// Set only when a load failed and the bad file could not be copied aside; after that, Save
        /// does nothing for this instance.
        /// </summary>
        private bool _loadFailed;

        public IReadOnlyList<ProcessRule> Rules
        {
            // The spread builds a new list on each call, so callers can enumerate it while other
            // threads Upsert or Remove.
            get { lock (_gate) return [.. _rules]; }
        }
        public bool HasRules { get { lock (_gate) return _rules.Count > 0; } }

        /// <summary>True if there is a rule for exeName (case-insensitive). Used to bypass the foreground handler.</summary>
        public bool HasRuleFor(string exeName)
        {
            var k = GameProcessPolicy.BareName(exeName); // rules are stored without .exe and any path — and so that entries
            if (k.Length == 0) return false;             // stored with .exe/path still match the foreground process name
            lock (_gate) return _rules.Any(r => string.Equals(GameProcessPolicy.BareName(r.ExeName), k, StringComparison.OrdinalIgnoreCase));
        }

        public ProcessRulesService()
        {
            _file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BRUTAL", "process_rules.json");
            // Load runs only here, so rules edited on disk afterwards are not picked up by this
            // instance.
            Load();
        }

        private void Load()
        {
            try
            {
                // A missing file is not an error: the list simply stays empty.
                if (!File.Exists(_file)) return;
                var json = File.ReadAllText(_file);
                SecurityHelper.ValidateJsonSize(json, 1024 * 1024);
                var loaded = JsonSerializer.Deserialize<List<ProcessRule>>(json, SecurityHelper.SafeJsonOptions);
                // A JSON null keeps the current empty list. Entries with a blank ExeName are
                // dropped. Names from the file are not passed through NormalizeName and may still
                // carry .exe or a path, which the BareName comparisons handle.
                if (loaded != null) lock (_gate) _rules = loaded.Where(r => !string.IsNullOrWhiteSpace(r.ExeName)).ToList();
            }
            catch
            {
                // The unreadable file is kept aside; if that is not possible, saving is held back so it is not overwritten.
                try { File.Copy(_file, _file + ".bak", overwrite: true); } catch { _loadFailed = true; }
            }
        }

        public void Save()
        {
            // After an unrecoverable load, _rules is empty, and writing it would replace the file
            // on disk with an empty list.
            if (_loadFailed) return;
            // Any I/O error is swallowed, so callers get no sign that the save failed, and the
            // in-memory rules stay ahead of the file.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                string json;
                // Serialization runs under the lock so the list cannot change mid-write; the disk
                // writes run after the lock is released.
                lock (_gate) json = JsonSerializer.Serialize(_rules, new JsonSerializerOptions { WriteIndented = true });
                var tmp = _file + ".tmp";
                // Writing a temp file and then moving it over the target means a failure mid-write
                // leaves the previous file whole instead of truncated.
                File.WriteAllText(tmp, json);
                File.Move(tmp, _file, overwrite: true);
            }
            catch { }
        }

        public void Upsert(ProcessRule rule)
        {
            if (string.IsNullOrWhiteSpace(rule.ExeName)) return;
            // Example: " Game.EXE " becomes "Game". The passed-in rule object is itself modified
            // and stored.
            rule.ExeName = NormalizeName(rule.ExeName);
            lock (_gate)
            {
                // Removing before adding keeps one rule per name, case-insensitively, so upserting
                // "game" replaces a stored "Game".
                _rules.RemoveAll(r => string.Equals(r.ExeName, rule.ExeName, StringComparison.OrdinalIgnoreCase));
                _rules.Add(rule);
            }
            Save();
        }

        public void Remove(string exeName)
        {
            // exeName is compared as given, without NormalizeName, so "game.exe" does not match a
            // rule that Upsert stored as "game". Save runs even when nothing was removed.
            lock (_gate) _rules.RemoveAll(r => string.Equals(r.ExeName, exeName, StringComparison.OrdinalIgnoreCase));
            Save();
        }

        public void SetEnabled(string exeName, bool enabled)
        {
            lock (_gate)
            {
                // Only the first matching rule is toggled; an unknown name changes nothing but
                // still triggers a Save.
                var r = _rules.FirstOrDefault(x => string.Equals(x.ExeName, exeName, StringComparison.OrdinalIgnoreCase));
                if (r != null) r.Enabled = enabled;
            }
            Save();
        }

        private static string NormalizeName(string s)
        {
            s = s.Trim();
            // Only a trailing ".exe" is cut; paths and other endings stay, so "tool.exe.bak" is
            // kept whole.
            if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s[..^4];
            return s;
        }

        /// <summary>Outcomes of the most recent ApplyRules pass: process name + refuse reason/info line.</summary>
        public IReadOnlyList<(string Name, string Message)> LastRefused { get; private set; } = Array.Empty<(string, string)>();

        /// <summary>
        /// Each handle from OpenProcess must be released with CloseHandle; ApplyToProcess does both
        /// inside one try/finally.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", EntryPoint = "GetPriorityClass", SetLastError = true)]
        private static extern uint GetPriorityClass(IntPtr h);
        [DllImport("kernel32.dll", EntryPoint = "SetPriorityClass", SetLastError = true)]
        private static extern bool SetPriorityClass(IntPtr h, uint priorityClass);
        [DllImport("kernel32.dll", EntryPoint = "GetProcessAffinityMask", SetLastError = true)]
        private static extern bool GetProcessAffinityMask(IntPtr h, out nuint processMask, out nuint systemMask);
        [DllImport("kernel32.dll", EntryPoint = "SetProcessAffinityMask", SetLastError = true)]
        private static extern bool SetProcessAffinityMask(IntPtr h, nuint mask);

        /// <summary>
        /// ApplyToProcess opens one handle with each right: the set-information handle serves all
        /// setters, and the limited-query handle serves the getters.
        /// </summary>
        private const uint PROCESS_SET_INFORMATION = 0x0200;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        // Process priority classes (KERNEL32, SetPriorityClass/GetPriorityClass).
        // WinAPI expects these exact values — not the enum's wire codes.
        private const uint IDLE_PRIORITY_CLASS = 0x00000040;
        private const uint BELOW_NORMAL_PRIORITY_CLASS = 0x00004000;
        private const uint NORMAL_PRIORITY_CLASS = 0x00000020;
        private const uint ABOVE_NORMAL_PRIORITY_CLASS = 0x00008000;
        private const uint HIGH_PRIORITY_CLASS = 0x00000080;

        /// <summary>Maps the enum's wire value to the Win32 constant.</summary>
        internal static uint Win32PriorityClass(RulePriority p) => p switch
        {
            RulePriority.Idle => IDLE_PRIORITY_CLASS,
            RulePriority.BelowNormal => BELOW_NORMAL_PRIORITY_CLASS,
            RulePriority.AboveNormal => ABOVE_NORMAL_PRIORITY_CLASS,
            RulePriority.High => HIGH_PRIORITY_CLASS,
            _ => NORMAL_PRIORITY_CLASS,
        };

        // Power throttling (EcoQoS) — KERNEL32.
        private const int ProcessPowerThrottling = 4;
        private const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
        private const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_POWER_THROTTLING_STATE
        {
            /// <summary>
            /// ControlMask selects which throttling flags the call governs, and StateMask says
            /// whether each selected flag is on.
            /// </summary>
            public uint Version;
            public uint ControlMask;
            public uint StateMask;
        }
        [DllImport("kernel32.dll", EntryPoint = "SetProcessInformation", SetLastError = true)]
        private static extern bool SetProcessInformation(IntPtr hProcess, int infoClass, ref PROCESS_POWER_THROTTLING_STATE info, int size);

        /// <summary>Apply rules to running processes. Returns count of applied.</summary>
        public int ApplyRules()
        {
            List<ProcessRule> rules;
            // Disabled rules are filtered out, and working on the copy lets the process scan run
            // without holding the lock.
            lock (_gate) rules = _rules.Where(r => r.Enabled).ToList();
            // LastRefused is reset so refusals from an earlier pass do not linger.
            if (rules.Count == 0) { LastRefused = Array.Empty<(string, string)>(); return 0; }

            var staticRules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // → refuse reason
            var sharedHasRules = new List<ProcessRule>();   // shared name + user rule: needs the resolver
            var userHasRules = new List<ProcessRule>();
            foreach (var rule in rules)
            {
                // Shared names are set aside before the name-only policy check, because whether
                // they may be touched is decided for each process later.
                if (GameProcessPolicy.IsSharedGameName(rule.ExeName))
                {
                    sharedHasRules.Add(rule);
                    continue;
                }

                // Rules the policy rejects by name are keyed by BareName with their reason, so
                // every running process of that name is skipped and reported.
                if (GameProcessPolicy.MayApplyUserRule(rule.ExeName, out var reason))
                    userHasRules.Add(rule);
                else
                    staticRules[GameProcessPolicy.BareName(rule.ExeName)] = reason;
            }

            int count = 0;
            var refused = new List<(string Name, string Message)>();

            Process[] procs;
            // If the process list cannot be read, the pass reports nothing and returns 0.
            try { procs = Process.GetProcesses(); } catch { LastRefused = Array.Empty<(string, string)>(); return 0; }
            // Each Process object is disposed in the finally whether it matched, was skipped or
            // threw; an exception skips only that process.
            foreach (var p in procs)
            {
                try
                {
                    var name = p.ProcessName;
                    // The OrdinalIgnoreCase dictionary makes "Game" and "game" the same key.
                    if (staticRules.TryGetValue(name, out var msg))
                    {
                        // Refusals are listed once per name, however many instances are running.
                        if (!refused.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                            refused.Add((name, msg));
                        continue;
                    }

                    // A shared-name rule only applies when the policy resolver accepts this very process.
                    if (sharedHasRules.FirstOrDefault(r => string.Equals(GameProcessPolicy.BareName(r.ExeName), name, StringComparison.OrdinalIgnoreCase)) is { } sr)
                    {
                        // The image path is passed as a delegate, for the resolver to call when it
                        // needs the path of this process.
                        if (GameProcessPolicy.MayApplyUserRuleTo(name, p.Id,
                                _ => GuardianService.TryGetProcessImagePath(p),
                                out var why))
                        {
                            // count counts changed processes, so two running instances matched by
                            // one rule can add 2.
                            if (ApplyToProcess(p.Id, sr)) count++;
                        }
                        else if (!refused.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                        {
                            refused.Add((name, why));
                        }
                        continue;
                    }

                    // Exact name comparison.
                    var rule = userHasRules.FirstOrDefault(r => string.Equals(GameProcessPolicy.BareName(r.ExeName), name, StringComparison.OrdinalIgnoreCase));
                    if (rule == null) continue;
                    if (ApplyToProcess(p.Id, rule)) count++;
                }
                catch { }
                finally { try { p.Dispose(); } catch { } }
            }

            // The list is replaced as a whole, so readers see either the previous pass or this
            // one.
            LastRefused = refused;
            return count;
        }

        /// <summary>
        /// Applies a rule to ONE process: opens a read and a write handle, changes only what differs.
        /// </summary>
        private bool ApplyToProcess(int pid, ProcessRule rule)
        {
            bool changed = false;
            IntPtr read = IntPtr.Zero;
            IntPtr write = IntPtr.Zero;
            try
            {
                // The read handle is optional. Without it, the current priority reads as 0, which
                // matches no class, so the priority is always set; the affinity comparison also
                // fails, so the mask is always set.
                read = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                write = OpenProcess(PROCESS_SET_INFORMATION, false, pid);
                // Without a write handle nothing can be changed; the finally still closes the read
                // handle.
                if (write == IntPtr.Zero) return false;

                try
                {
                    // Each setting has its own try, so a failure in one does not stop the others.
                    var want = Win32PriorityClass(rule.Priority);
                    var current = read != IntPtr.Zero ? GetPriorityClass(read) : 0;
                    if (current != want && SetPriorityClass(write, want)) changed = true;
                }
                catch { }

                try
                {
                    // An empty core list leaves affinity untouched.
                    if (rule.AffinityCores.Count > 0)
                    {
                        ulong mask = 0;
                        int cpus = Environment.ProcessorCount;
                        foreach (var core in rule.AffinityCores)
                        {
                            // Cores outside 0..ProcessorCount-1, or above 63, are dropped.
                            // Example: cores {0, 2, 5, 9} on 8 CPUs give mask 1 + 4 + 32 = 37,
                            // with 9 ignored.
                            if (core >= 0 && core < cpus && core < 64) mask |= 1UL << core;
                        }
                        // If every core was dropped, the mask is 0 and affinity is left as it is.
                        if (mask != 0)
                        {
                            bool same = read != IntPtr.Zero
                                && GetProcessAffinityMask(read, out var currentMask, out _)
                                && currentMask.ToUInt64() == mask;
                            if (!same && SetProcessAffinityMask(write, new UIntPtr(mask))) changed = true;
                        }
                    }
                }
                catch { }

                try
                {
                    // SetEcoQoS reports whether the call succeeded, not whether anything changed.
                    // Any successful call therefore counts the process as changed, even when
                    // priority and affinity already matched.
                    if (SetEcoQoS(write, rule.EfficiencyMode)) changed = true;
                }
                catch { }
            }
            catch { }
            finally
            {
                if (read != IntPtr.Zero) { try { CloseHandle(read); } catch { } }
                if (write != IntPtr.Zero) { try { CloseHandle(write); } catch { } }
            }
            return changed;
        }

        // EcoQoS NOT through Process.PriorityClass = via SetProcessInformation.
        private static bool SetEcoQoS(IntPtr write, bool enable)
        {
            // With enable, both masks carry the execution-speed flag, which turns throttling on.
            // With disable, both masks are 0, which hands the choice back to the system instead of
            // forcing throttling off.
            var st = new PROCESS_POWER_THROTTLING_STATE
            {
                Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION,
                ControlMask = enable ? PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0,
                StateMask = enable ? PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0,
            };
            return SetProcessInformation(write, ProcessPowerThrottling, ref st, Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>());
        }

        public List<ProcInfo> SnapshotTopProcesses(int top = 60)
        {
            var list = new List<ProcInfo>();
            try
            {
                // A failure at any level yields a partial or empty list instead of an exception.
                var procs = Process.GetProcesses();
                try
                {
                    foreach (var p in procs)
                    {
                        try
                        {
                            string prio;
                            // Reading PriorityClass can fail for processes that cannot be queried;
                            // those processes still appear, with "—".
                            try { prio = p.PriorityClass.ToString(); } catch { prio = "—"; }
                            // The working set is cut to whole MiB by integer division; for
                            // example, 1,572,864 bytes gives 1.
                            list.Add(new ProcInfo(p.Id, p.ProcessName, p.WorkingSet64 / (1024 * 1024), prio));
                        }
                        catch { }
                        finally { try { p.Dispose(); } catch { } }
                    }
                }
                catch { }
            }
            catch { }
            // Keeps one entry per name, case-insensitively: the instance with the largest working
            // set. Those entries are then sorted by size and cut to top; a top of zero or less
            // gives an empty list.
            return list
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(x => x.WorkingSetMb).First())
                .OrderByDescending(x => x.WorkingSetMb)
                .Take(top)
                .ToList();
        }

        /// <summary>
        /// With no subscriber, the call does nothing.
        /// </summary>
        private void Log(string m) => OnLog?.Invoke(m);
        public event Action<string>? OnLog;

        /// <summary>
        /// One row of SnapshotTopProcesses; Priority holds the enum name or "—".
        /// </summary>
        public record ProcInfo(int Pid, string Name, long WorkingSetMb, string Priority);
    }
}
