using System;
using System.Collections.Generic;
using System.IO;
using TelneVia.Models;
using Microsoft.Win32;
using System.Diagnostics;
using System.Linq;

namespace TelneVia.Services
{
    // Per-game PC optimization, all reversible via RemoveProfile:
    //   • IFEO PerfOptions: CPU priority HIGH + IO priority HIGH
    //   • Network QoS policy: DSCP=46 marking for the game's TCP/UDP ports
    //   • GPU High-Performance preference (DirectX UserGpuPreferences)
    //   • FSE (fullscreen optimizations disabled) via AppCompatFlags\Layers
    // Optimized game ids are saved to optimized.txt.
    public class PcGameProfileManager
    {
        private readonly object _lock = new object();
        private readonly HashSet<string> _optimizedGameIds = new(StringComparer.OrdinalIgnoreCase);

        // false when the per-game state file exists but could not be read (locked/denied)
        public bool OptimizedStateReadable { get; private set; } = true;

        public event Action<string>? OnLog;
        private void Log(string msg) => OnLog?.Invoke(msg);

        public bool IsOptimized(string gameId)
        {
            lock (_lock) return _optimizedGameIds.Contains(gameId);
        }

        // snapshot under lock: never hand out the live set
        public IReadOnlySet<string> OptimizedGameIds { get { lock (_lock) return new HashSet<string>(_optimizedGameIds, StringComparer.OrdinalIgnoreCase); } }

        public PcGameProfileManager() : this(Path.Combine(DataDir, "optimized.txt")) { }
        internal PcGameProfileManager(string stateFile)
        {
            // OptimizedStateReadable is false only when the file exists but could not be read. A
            // missing file reads as "nothing optimized" and counts as readable.
            lock (_lock) OptimizedStateReadable = TryReadOptimizedIds(stateFile, _optimizedGameIds);
        }

        public void ApplyProfile(PcGameProfile profile)
        {
            lock (_lock)
            {
            ReloadUnreadableState();
            Log($"▸ Applying PC game profile: {profile.Name}");
            int changes = 0;

            // IFEO uses global process names. A shared/common executable name is refused rather than
            // applying priority to unrelated generic software. Network QoS can be scoped to THIS exact
            // game binary (InstallPath + process), so a shared alias there is no reason to refuse it.
            var plan = PlanPriority(profile, PcGameProfile.BuiltInProfiles,
                () => { bool ok = GameProcessPolicy.MayWriteTitle(profile.Id, out string skip, profile.AntiCheat); return (ok, skip); });
            foreach (var line in plan.logs) Log(line);
            if (plan.apply)
            {
                int applied = 0;
                foreach (var name in plan.names)
                {
                    // IFEO keys are named with the .exe suffix, so a process name without it has
                    // it appended.
                    var exeName = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
                    try
                    {
                        using var key = Registry.LocalMachine.CreateSubKey(
                            $@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\{exeName}\PerfOptions");
                        if (key is null) continue;
                        key.SetValue("CpuPriorityClass", 3, RegistryValueKind.DWord); // HIGH
                        key.SetValue("IoPriority", 3, RegistryValueKind.DWord);        // HIGH
                        changes += 2;
                        applied++;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        Log($"  IFEO: access denied for {exeName} (run as admin)");
                    }
                    catch { }
                }
                // The total counts all of the profile's process names, including ones refused by
                // the plan.
                Log($"  IFEO priority set for {applied} of {profile.ProcessNames.Length} process(es)");
            }

            // 2. Network QoS policy — DSCP=46 marking on game UDP + TCP ports.
            // Skipped for a program whose name is shared, unless the game's own copy is found by full path.
            int qosApplied = 0;
            if (profile.UdpPorts.Length > 0 || profile.TcpPorts.Length > 0)
            {
                try
                {
                    foreach (var name in profile.ProcessNames)
                    {
                        var exeName = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
                        // LinkFreePath rejects a found path that runs through a link or junction,
                        // so the policy cannot be aimed at a file outside the real install.
                        var appName = QosApplicationName(profile, exeName,
                            (_, exe) => LinkFreePath(FindGameExe(profile, exe)));
                        if (appName is null)
                        {
                            Log(SharedNameQosSkippedLine(exeName));
                            continue;
                        }

                        // Every process name gets the full set of rules. For example, 2 TCP and 1
                        // UDP port across 2 processes gives 6 keys.
                        var policies = QosPolicies(profile);
                        for (int i = 0; i < policies.Count; i++)
                        {
                            var (protocol, remote) = policies[i];
                            // The name has the form BRUTAL_PC_{Id}_{name}_{i}. It must keep the
                            // prefix that IsProfileQosKey matches, or RemoveProfile will not find
                            // the key. The index i keeps each port rule of one process in its own
                            // key.
                            var subkey = $@"SOFTWARE\Policies\Microsoft\Windows\QoS\BRUTAL_PC_{profile.Id}_{name}_{i}";
                            using var key = Registry.LocalMachine.CreateSubKey(subkey);
                            if (key is null) continue;
                            // For a gated profile this is the full path of the game's own copy;
                            // otherwise it is the bare exe name, which matches any program of that
                            // name.
                            key.SetValue("Application Name", appName, RegistryValueKind.String);
                            key.SetValue("DSCP Value", "46", RegistryValueKind.String);
                            key.SetValue("Throttle Rate", "-1", RegistryValueKind.String);
                            key.SetValue("Protocol", protocol, RegistryValueKind.String);
                            key.SetValue("Local Port", "*", RegistryValueKind.String);
                            key.SetValue("Local IP", "*", RegistryValueKind.String);
                            key.SetValue("Local IP Prefix Length", "*", RegistryValueKind.String);
                            key.SetValue("Remote Port", remote, RegistryValueKind.String);
                            key.SetValue("Remote IP", "*", RegistryValueKind.String);
                            key.SetValue("Remote IP Prefix Length", "*", RegistryValueKind.String);
                            key.SetValue("Version", "1.0", RegistryValueKind.String);
                            changes++;
                            qosApplied++;
                        }
                    }
                }
                catch { }
                // Gated profiles log only when at least one path-scoped policy was actually
                // written. The skipped names were already logged above.
                if (!IsGated(profile, PcGameProfile.BuiltInProfiles))
                    Log($"  QoS DSCP=46 policy created (TCP: {string.Join(",", profile.TcpPorts)} | UDP: {string.Join(",", profile.UdpPorts)})");
                else if (qosApplied > 0)
                    Log($"  QoS DSCP=46 policy created for the game's own program, by its full path (TCP: {string.Join(",", profile.TcpPorts)} | UDP: {string.Join(",", profile.UdpPorts)})");
            }

            // 3. GPU preference — High-Performance GPU for the game exe
            int gpuSet = 0, gpuMissing = 0;
            bool installKnown = !string.IsNullOrEmpty(profile.InstallPath);
            foreach (var name in profile.ProcessNames)
            {
                var exeName = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
                try
                {
                    // Only prefer the GPU for an exe on disk: a preference pointing at a path that
                    // doesn't exist is just a dead entry nothing uses — skip it rather than write it.
                    var gpuPath = installKnown ? FindGameExe(profile, exeName) : null;
                    // This also counts the profile's programs when the install is unknown, which
                    // is what PcGpuLine's "missing == programs" test relies on.
                    if (gpuPath is null) { gpuMissing++; continue; } // no game found — leave Windows in charge

                    using var gpuKey = Registry.CurrentUser.CreateSubKey(
                        @"Software\Microsoft\DirectX\UserGpuPreferences");
                    if (gpuKey is null) continue;
                    var existing = gpuKey.GetValue(gpuPath);
                    // An existing entry that is not a string is left untouched, rather than
                    // replaced with one that would lose its data.
                    if (existing != null && existing is not string) continue;
                    // Other settings in the existing string are kept; only the GpuPreference part
                    // is set, to 2.
                    gpuKey.SetValue(gpuPath, GpuPreferenceString.WithGpuPreference(existing as string, 2), RegistryValueKind.String);
                    changes++;
                    gpuSet++;
                }
                catch { }
            }
            Log(PcGpuLine(installKnown, profile.ProcessNames.Length, gpuSet, gpuMissing));

            // 4. FSE — disable fullscreen optimizations per-game via AppCompatFlags\Layers (user hive)
            foreach (var name in profile.ProcessNames)
            {
                var exeName = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
                try
                {
                    using var layers = Registry.CurrentUser.CreateSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
                    if (!string.IsNullOrEmpty(profile.InstallPath))
                    {
                        var gamePath = FindGameExe(profile, exeName);
                        if (gamePath != null)
                        {
                            // Keyed by the full path, so other copies of the same exe name are not
                            // affected.
                            layers?.SetValue(gamePath, "~ DISABLEDXMAXIMIZEDWINDOWEDMODE", RegistryValueKind.String);
                            changes++;
                        }
                    }
                }
                catch { }
            }

            // The game is marked optimized even if some or all writes above failed or were
            // skipped.
            _optimizedGameIds.Add(profile.Id);
            profile.IsOptimized = true;
            SaveOptimizedState();
            Log($"  Profile applied: {profile.Name} — {changes} tweaks");
            }
        }

        public void RemoveProfile(PcGameProfile profile)
        {
            lock (_lock)
            {
            ReloadUnreadableState();
            Log($"▸ Removing PC game profile: {profile.Name}");

            // 1. Remove IFEO PerfOptions
            foreach (var name in IfeoNamesOursToRemove(profile, PcGameProfile.BuiltInProfiles))
            {
                var exeName = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
                var subkeyPath = $@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\{exeName}\PerfOptions";
                try
                {
                    bool empty;
                    using (var key = Registry.LocalMachine.OpenSubKey(subkeyPath, writable: true))
                    {
                        if (key is null) continue;
                        // Remove only ours: any other value is kept, and the subkey is deleted only
                        // once it is left empty.
                        if (ShouldRemoveProfileIfeo(key.GetValue("CpuPriorityClass"), key.GetValue("IoPriority")))
                        {
                            key.DeleteValue("CpuPriorityClass", throwOnMissingValue: false);
                            key.DeleteValue("IoPriority", throwOnMissingValue: false);
                        }
                        // The emptiness is captured while the key is open, and the subkey is
                        // deleted only after the using block has closed the handle.
                        empty = key.ValueCount == 0 && key.SubKeyCount == 0;
                    }
                    // Other PerfOptions values or child keys keep the subkey alive.
                    if (empty) Registry.LocalMachine.DeleteSubKey(subkeyPath, throwOnMissingSubKey: false);
                }
                catch { }
            }

            // 2. Delete QoS policies — enumerate the live keys carrying this profile's prefix.
            try
            {
                using var qosRoot = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\QoS", writable: true);
                if (qosRoot != null)
                    foreach (var keyName in qosRoot.GetSubKeyNames())
                        if (IsProfileQosKey(keyName, profile.Id))
                            try { qosRoot.DeleteSubKeyTree(keyName, false); } catch { }
            }
            catch { }

            // 3. Remove GPU preferences. Remove only the GpuPreference part: other settings in the
            // entry survive, and the entry is deleted only when it is left empty.
            foreach (var name in profile.ProcessNames)
            {
                var exeName = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
                // Try both the bare exe name and the game's own path.
                var paths = new List<string> { exeName };
                try { var gamePath = FindGameExe(profile, exeName); if (gamePath != null) paths.Add(gamePath); } catch { }
                foreach (var gpuPath in paths)
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences", writable: true);
                    if (key?.GetValue(gpuPath) is not string cur) continue;
                    // A null result means nothing else remained in the entry, so the whole value
                    // is deleted rather than left empty.
                    var roundTrip = GpuPreferenceString.Without(cur, "GpuPreference");
                    if (roundTrip is null) key.DeleteValue(gpuPath, throwOnMissingValue: false);
                    else key.SetValue(gpuPath, roundTrip, RegistryValueKind.String);
                }
                catch { }
            }

            // 4. Remove FSE layer
            foreach (var name in profile.ProcessNames)
            {
                var exeName = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
                try
                {
                    using var layers = Registry.CurrentUser.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", writable: true);
                    if (layers != null && !string.IsNullOrEmpty(profile.InstallPath))
                    {
                        var gamePath = FindGameExe(profile, exeName);
                        if (gamePath != null)
                            layers.DeleteValue(gamePath, throwOnMissingValue: false);
                    }
                }
                catch { }
            }

            _optimizedGameIds.Remove(profile.Id);
            profile.IsOptimized = false;
            SaveOptimizedState();
            Log($"  Profile removed: {profile.Name}");
            }
        }

        // Check if game process is running (best-effort)
        public static bool IsGameRunning(PcGameProfile profile)
        {
            foreach (var proc in profile.ProcessNames)
            {
                Process[] procs = Array.Empty<Process>();
                try
                {
                    procs = System.Diagnostics.Process.GetProcessesByName(proc);
                    // The pid lookup lets Owner resolve an image path only for processes from this
                    // snapshot; any other pid yields null.
                    var byPid = procs.ToDictionary(p => p.Id);
                    // "its own process", not "a process with its name": a stray copy in another folder
                    // does not make this game appear as a running title.
                    var seeds = PcGameProfile.BuiltInProfiles;
                    // Owner decides which catalog game a running process belongs to by its image
                    // path. A same-named exe elsewhere matches a different profile or none.
                    if (procs.Any(p => string.Equals(
                            PcGameMatcher.Owner(seeds, proc, p.Id,
                                pid => byPid.TryGetValue(pid, out var q) ? GuardianService.TryGetProcessImagePath(q) : null,
                                PcInstallIndex.InstallPathOf)?.Id,
                            profile.Id, StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
                catch { continue; }
                finally { foreach (var p in procs) try { p.Dispose(); } catch { } }
            }
            return false;
        }

        internal static bool TryReadOptimizedIds(string stateFile, System.Collections.Generic.ISet<string> into)
        {
            try
            {
                // A first run has no state file, and that is a valid empty state rather than an
                // error.
                if (!File.Exists(stateFile)) return true; // no state is a valid state (nothing optimized)
                foreach (var line in File.ReadAllLines(stateFile))
                {
                    var id = line.Trim();
                    if (id.Length > 0) into.Add(id);
                }
                return true;
            }
            catch (FileNotFoundException) { return true; }
            catch (DirectoryNotFoundException) { return true; }
            catch { return false; } // present but unreadable — do NOT equate this with "none optimized"
        }

        private void SaveOptimizedState()
        {
            try
            {
                // The list on disk was never read, so writing now would drop the ids it holds.
                if (!OptimizedStateReadable) return;
                Directory.CreateDirectory(DataDir);
                var dest = Path.Combine(DataDir, "optimized.txt");
                var tmp = dest + ".tmp";
                // ApplyProfile and RemoveProfile call this while already holding _lock. Monitor
                // locks are re-entrant, so taking it again here does not deadlock, and the copy
                // also covers callers that don't hold it.
                string[] snapshot; lock (_lock) snapshot = _optimizedGameIds.ToArray();
                // Writes to a .tmp file and then moves it over optimized.txt, so a write that
                // fails partway leaves the previous list intact. Any failure is swallowed, which
                // leaves the in-memory set and the file out of step.
                File.WriteAllLines(tmp, snapshot);
                File.Move(tmp, dest, overwrite: true);
            }
            catch { }
        }

        // Retries reading the state file when it could not be read earlier, merging its ids in.
        private void ReloadUnreadableState()
        {
            if (OptimizedStateReadable) return;
            OptimizedStateReadable = TryReadOptimizedIds(Path.Combine(DataDir, "optimized.txt"), _optimizedGameIds);
        }

        // WHY an IFEO PerfOptions write for this profile's process name must be refused, or null if
        // it's safe. IFEO is keyed purely by the exe's bare name, so a name that another catalog game
        // also runs is refused.
        internal static string? IfeoNameRefusal(PcGameProfile profile, string procName,
            IEnumerable<PcGameProfile> seeds)
        {
            // This runs before the per-catalog comparison. A gated name is refused even when no
            // listed game shares it.
            if (IsGated(profile, seeds))
                return "its program name is shared with other software, and this setting applies to every program of that name";

            var bare = GameProcessPolicy.BareName(procName);
            foreach (var other in seeds)
            {
                if (string.Equals(other.Id, profile.Id, StringComparison.OrdinalIgnoreCase)) continue;
                if (other.ProcessNames.Any(n => string.Equals(GameProcessPolicy.BareName(n), bare, StringComparison.OrdinalIgnoreCase)))
                    return $"another game ({other.Name}) runs under the same program name";
            }
            return null;
        }

        // The network port rules one profile creates: one per TCP and UDP port (or range).
        internal static List<(string protocol, string remote)> QosPolicies(PcGameProfile profile)
        {
            var rules = new List<(string protocol, string remote)>();
            foreach (var p in profile.TcpPorts) rules.Add(("TCP", QosRemotePort(p)));
            foreach (var p in profile.UdpPorts) rules.Add(("UDP", QosRemotePort(p)));
            // With no ports, a single wildcard rule still marks all of the executable's traffic.
            if (rules.Count == 0) rules.Add(("*", "*")); // no published ports -> still mark the executable
            return rules;
        }

        // QoS policies write a port range as "low:high".
        internal static string QosRemotePort(string port) => port.Replace('-', ':');

        // Our `BRUTAL_PC_{profile.Id}_*` policy keys.
        internal static bool IsProfileQosKey(string keyName, string profileId)
        {
          return keyName.StartsWith($"BRUTAL_PC_{profileId}_", StringComparison.OrdinalIgnoreCase);
        }

        // The line logged when QoS is skipped for a program whose name is shared (see QosApplicationName).
        internal static string SharedNameQosSkippedLine(string exeName) =>
            "  Network marking (QoS) skipped for " + exeName +
            ": its program name is shared with other software, and the scan didn't find this game's " +
            "own copy to name by its full path";

        // What ApplyProfile may write as IFEO priority for a profile:
        //   apply  — false withholds ALL IFEO PerfOptions writes (shared program name, or the
        //            title check refused).
        //   names  — the process names that may take PerfOptions when apply is true.
        //   logs   — the lines explaining what was skipped.
        internal static (bool apply, List<string> names, List<string> logs) PlanPriority(
            PcGameProfile profile, IEnumerable<PcGameProfile> seeds, Func<(bool mayWrite, string reason)> titleGate)
        {
            var names = new List<string>();
            var logs = new List<string>();
            var seedList = seeds.ToList();
            // A gated profile withholds every IFEO name, even names no other catalog game shares,
            // because IFEO is global per bare name.
            if (IsGated(profile, seedList))
            {
                logs.Add(SharedNamePrioritySkipped);
                return (false, names, logs);
            }
            (bool ok, string reason) t;
            // A title check that throws counts as a refusal, so priority is never written when the
            // check cannot run.
            try { t = titleGate(); } catch { t = (false, "could not check"); }
            if (!t.ok)
            {
                logs.Add($"  CPU & I/O priority skipped: protected title ({t.reason})");
                return (false, names, logs);
            }
            foreach (var name in profile.ProcessNames)
            {
                var refusal = IfeoNameRefusal(profile, name, seedList);
                if (refusal != null)
                    logs.Add($"  CPU & I/O priority skipped for {(name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe")}: {refusal}");
                else
                    names.Add(name);
            }
            return (true, names, logs);
        }

        // What ApplyProfile may use as the QoS `Application Name`: the bare exe name when the name
        // isn't shared; otherwise the game's own copy by its full path, or null when that isn't found.
        internal static string? QosApplicationName(PcGameProfile profile, string exeName,
            Func<string, string, string?> findExe, IEnumerable<PcGameProfile>? seeds = null)
        {
            // Omitting seeds falls back to the built-in catalog.
            if (!IsGated(profile, seeds ?? PcGameProfile.BuiltInProfiles)) return exeName;
            // A gated profile without a known install has no full path to scope the policy to, so
            // it returns null and QoS is skipped.
            if (string.IsNullOrWhiteSpace(profile.InstallPath)) return null;
            try
            {
                var found = findExe(profile.InstallPath, exeName);
                return string.IsNullOrWhiteSpace(found) ? null : found;
            }
            catch { return null; }
        }

        // The path itself, or null when it or any folder above it is a reparse point (link/junction).
        internal static string? LinkFreePath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                // Walks from the full path up toward the root. One reparse point anywhere in the
                // chain rejects the path.
                for (string? current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                {
                    // The drive root itself is not checked, so "C:\" stops the walk.
                    if (Path.GetPathRoot(current) == current) break;
                    if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint)) return null;
                }
                return path;
            }
            catch { return null; }
        }

        // The log line for the GPU preference step.
        internal static string PcGpuLine(bool installKnown, int programs, int set, int missing)
        {
            if (!installKnown)
                return "  The scan didn't find the game's install, so its GPU preference was left as Windows decides";
            if (set > 0)
                return $"  High-performance GPU set for {set} of {programs} program(s)";
            // Only when every program was missing does this report "not found"; a partial miss
            // with no writes reports a failure.
            return missing == programs
                ? "  The game's programs weren't found in its install folder, so its GPU preference was left as it was"
                : "  Couldn't set the GPU preference for this game's programs";
        }

        // Profiles that require a known install path: their program name is shared with other software.
        internal static bool IsGated(PcGameProfile profile, IEnumerable<PcGameProfile> seeds) =>
            profile.RequireInstallPath ||
            seeds.Any(s => s.RequireInstallPath && string.Equals(s.Id, profile.Id, StringComparison.OrdinalIgnoreCase));

        // Effective exclusions for a profile: its own entries plus those of catalog seeds with the same id.
        internal static string[] ExclusionsOf(PcGameProfile profile, IEnumerable<PcGameProfile> seeds) =>
            profile.ExcludePaths
                .Concat(seeds.Where(s => string.Equals(s.Id, profile.Id, StringComparison.OrdinalIgnoreCase))
                             .SelectMany(s => s.ExcludePaths))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        // Which exe names this profile may REMOVE from the shared PerfOptions keys. Gated profiles own
        // nothing; a shared name another game also runs is that game's.
        internal static IEnumerable<string> IfeoNamesOursToRemove(PcGameProfile profile,
            IEnumerable<PcGameProfile> seeds)
        {
            // Materialised once, because the same list is scanned for every process name.
            var seedList = seeds.ToList();
            // Legacy PC ids own all their process names.
            if (GameProfileData.LegacyPcIds.Contains(profile.Id))
                return profile.ProcessNames;
            // A gated profile never took PerfOptions (IsGated withholds the write).
            if (IsGated(profile, seedList))
                return Array.Empty<string>();

            // This uses the same refusal rule as PlanPriority, so Remove only deletes names that
            // Apply could have written.
            return profile.ProcessNames.Where(n => IfeoNameRefusal(profile, n, seedList) == null).ToArray();
        }

        // Whether Remove may delete this profile's IFEO CpuPriorityClass/IoPriority values. Ours =
        // BOTH present and each exactly dword 3 — the only value ApplyProfile writes there.
        internal static bool ShouldRemoveProfileIfeo(object? cpuPriority, object? ioPriority) =>
            cpuPriority is int c && c == 3 && ioPriority is int i && i == 3;

        // Depth-limited search for the exe under basePath, skipping excluded folders.
        private static string? FindExeInPath(string basePath, string exeName, int depth, Func<string, bool> skip)
        {
            // Depth starts at 0 and stops above 3, so the exe may sit at most three folders below
            // the install root.
            if (depth > 3 || !Directory.Exists(basePath) || skip(basePath)) return null;
            try
            {
                var direct = Path.Combine(basePath, exeName);
                if (File.Exists(direct)) return direct;

                foreach (var dir in Directory.GetDirectories(basePath))
                {
                    // Never FOLLOW a link while searching the tree for the game's own binary.
                    try { if (File.GetAttributes(dir).HasFlag(FileAttributes.ReparsePoint)) continue; } catch { continue; }
                    var found = FindExeInPath(dir, exeName, depth + 1, skip);
                    if (found != null) return found;
                }
            }
            catch (UnauthorizedAccessException) { } catch { }
            return null;
        }

        // The game's exe inside its install folder, outside the profile's exclusions and proven to
        // belong to that install, or null when it isn't there.
        internal static string? FindGameExe(PcGameProfile profile, string exeName,
            IEnumerable<PcGameProfile>? seeds = null)
        {
            var install = profile.InstallPath;
            // Returns null unless the install folder is one that PcInstallIndex accepts as proving
            // ownership.
            if (!PcInstallIndex.IsProvingFolder(install))
                return null;

            // The probe carries only the id and the merged exclusions. Matching therefore uses the
            // catalog's exclusions, not just the profile's own.
            var probe = new PcGameProfile
            {
                Id = profile.Id,
                ExcludePaths = ExclusionsOf(profile, seeds ?? PcGameProfile.BuiltInProfiles)
            };
            var hit = FindExeInPath(install, exeName, 0,
                dir => PcGameMatcher.IsExcluded(probe, dir.TrimEnd('\\', '/') + "\\"));
            // A file with the right name is still rejected unless it is proven to belong to this
            // install.
            if (hit is null || !PcGameMatcher.IsProven(probe, hit, _ => install))
                return null;
            return hit;
        }

        private static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRUTAL", "pcgames");

            internal const string SharedNamePrioritySkipped =
                "  CPU & I/O priority skipped for this game: its program name is shared with "
                + "other software, and Windows applies that setting to every program with the same name";
    }
}
