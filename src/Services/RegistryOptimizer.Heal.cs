using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using TelneVia.Models;
using Microsoft.Win32;

namespace TelneVia.Services
{
    public partial class RegistryOptimizer
    {
        // Values older builds wrote that harm a PC, and that Windows leaves unset.
        private static readonly (string SubPath, string Name, int Value, string What)[] HarmfulValues =
        {
            (@"SYSTEM\CurrentControlSet\Control\Power", "CsEnabled", 0, "Modern Standby switched off (sleep breaks on many laptops)"),
            (@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrLevel", 0, "GPU hang recovery switched off (a driver hang froze the PC)"),
        };

        // Undo commands that would put back a boot flag an older build had set.
        private static readonly string[] HarmfulReverses =
        {
            "bcdedit /set useplatformtick yes", "bcdedit /set disabledynamictick yes",
        };

        private const string IfeoKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";

        /// <summary>The repairs after the legacy one, each with its own done-marker.</summary>
        internal static readonly IReadOnlyList<HealArm> HealArms = new[]
        {
            new HealArm("records", "Undo records holding a harmful earlier value", HealRecords),
            new HealArm("ifeo", "Game priority an older build left on shared program names", HealIfeo),
            new HealArm("msi", "MSI mode an older build forced over a driver's opt-out", HealMsi),
        };

        /// <summary>
        /// Puts right what older builds wrote: power and graphics values, undo records whose
        /// earlier value was itself harmful, game priority on shared program names, and MSI mode
        /// forced where the driver opted out. Each repair is marked done once it has looked at
        /// everything, so it runs again until then.
        /// </summary>
        public void RepairHarmfulWritesFromOlderBuilds(Action<string> note)
        {
            // The guard sits above the work and its markers, so a recovery launch never retires
            // a repair the next normal launch still needs.
            if (RecoveryMode.Suppressed(RecoveryWriter.HarmfulWriteRepair)) return;
            lock (BackupGate) Heal(new LiveHealEnvironment(this), HealArms, note ?? (_ => { }));
        }

        internal static void Heal(IHealEnvironment env, IReadOnlyList<HealArm> arms, Action<string> note)
        {
            if (!env.LegacyArmsDone())
            {
                var repaired = new List<string>();
                bool looked = true;
                foreach (var (sub, name, value, what) in HarmfulValues)
                {
                    if (!env.TryRead(RegistryHive.LocalMachine, sub, name, out var now)) { looked = false; continue; }
                    if (now is int v && v == value)
                    {
                        if (env.DeleteValue(RegistryHive.LocalMachine, sub, name)) repaired.Add(what);
                        else looked = false;
                    }
                }
                foreach (var r in repaired) note("[repair] Put back what an older build changed: " + r);
                // A read or delete that failed leaves the marker unwritten, so it tries again.
                if (looked) env.MarkLegacyArmsDone(repaired);
            }

            foreach (var arm in arms)
            {
                if (env.ArmDone(arm.Id)) continue;
                var decided = new HashSet<string>(env.ArmDecided(arm.Id), StringComparer.OrdinalIgnoreCase);
                HealResult res;
                try { res = arm.Run(env, decided); }
                catch { res = HealResult.CouldNotLook; }
                string summary = $"{arm.What}: repaired {res.Repaired}, changed since {res.ChangedSince}, left {res.Left}, " +
                                 $"flagged {res.Flagged}, records corrected {res.RecordsCorrected}, " +
                                 $"records unverifiable {res.RecordsUnverifiable}, couldn't check {res.CouldNotCheck}";
                env.SaveArm(arm.Id, res.Complete, decided, summary);
                if (res.Repaired + res.RecordsCorrected + res.Flagged > 0) note("[repair] " + summary);
            }
        }

        // Undo records: an earlier value that was an older build's harmful write is corrected
        // to Windows' default (unset), and an Undo command that would set an older build's boot
        // flag again is taken off the record.
        private static HealResult HealRecords(IHealEnvironment env, ISet<string> decided)
        {
            int corrected = 0, flagged = 0, unverifiable = 0, couldNot = 0;
            for (int m = UndoRecordLog.FirstModule; m <= UndoRecordLog.LastModule; m++)
            {
                string id = m.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (decided.Contains(id)) continue;
                int c = 0, f = 0;
                var write = env.RewriteRecord(m, r =>
                {
                    foreach (var e in r.Entries.Where(e => e.Existed && HarmfulValues.Any(h =>
                                 string.Equals(e.Path, @"HKLM\" + h.SubPath, StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(e.Name, h.Name, StringComparison.OrdinalIgnoreCase) && e.IntValue == h.Value)))
                    {
                        e.Existed = false; e.Kind = null; e.IntValue = null; e.StringValue = null;
                        c++;
                    }
                    f = r.Commands.RemoveAll(x => HarmfulReverses.Contains((x.ReverseCommand ?? "").Trim(), StringComparer.OrdinalIgnoreCase));
                    return c + f;
                }, out _);
                switch (write)
                {
                    case RecordWrite.Ok: corrected += c; flagged += f; decided.Add(id); break;
                    case RecordWrite.Absent: decided.Add(id); break;
                    case RecordWrite.Unverifiable: unverifiable++; break;
                    default: couldNot++; break;
                }
            }
            return new HealResult
            {
                Proof = HealProof.Checked, RecordsCorrected = corrected, Flagged = flagged,
                RecordsUnverifiable = unverifiable, CouldNotCheck = couldNot,
            };
        }

        // Game priority (PerfOptions HIGH/HIGH, exactly what a game profile writes) on a program
        // name no applied profile owns: an older build wrote it on names other software shares.
        private static HealResult HealIfeo(IHealEnvironment env, ISet<string> decided)
        {
            var applied = env.AppliedProfileIds();
            if (applied == null) return HealResult.CouldNotLook;
            var seeds = PcGameProfile.BuiltInProfiles;
            var owned = new HashSet<string>(seeds.Where(p => applied.Contains(p.Id))
                .SelectMany(p => PcGameProfileManager.IfeoNamesOursToRemove(p, seeds)), StringComparer.OrdinalIgnoreCase);
            int repaired = 0, couldNot = 0;
            foreach (var name in seeds.SelectMany(p => p.ProcessNames).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (owned.Contains(name) || decided.Contains(name)) continue;
                var exe = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
                var sub = $@"{IfeoKey}\{exe}\PerfOptions";
                if (!env.TryRead(RegistryHive.LocalMachine, sub, "CpuPriorityClass", out var cpu)
                    || !env.TryRead(RegistryHive.LocalMachine, sub, "IoPriority", out var io)) { couldNot++; continue; }
                if (PcGameProfileManager.ShouldRemoveProfileIfeo(cpu, io))
                {
                    if (!env.DeleteValue(RegistryHive.LocalMachine, sub, "CpuPriorityClass")
                        || !env.DeleteValue(RegistryHive.LocalMachine, sub, "IoPriority")) { couldNot++; continue; }
                    repaired++;
                    // The key goes too when nothing else is left in it.
                    if (env.SubKeyNames(RegistryHive.LocalMachine, sub) is { Count: 0 }
                        && env.TryRead(RegistryHive.LocalMachine, sub, "PagePriority", out var page) && page == null)
                        env.DeleteKey(RegistryHive.LocalMachine, sub);
                }
                decided.Add(name);
            }
            return new HealResult { Proof = HealProof.Checked, Repaired = repaired, CouldNotCheck = couldNot };
        }

        // MSI mode: module 21's record shows the driver's own 0 before an older build wrote 1.
        private static HealResult HealMsi(IHealEnvironment env, ISet<string> decided)
        {
            var load = env.LoadRecord(21, out var record);
            if (load != RecordLoad.Ok) return HealResult.Of(load);
            int repaired = 0, changed = 0, couldNot = 0;
            foreach (var e in record.Entries.Where(e => e.Existed && e.IntValue == 0
                         && string.Equals(e.Name, "MSISupported", StringComparison.OrdinalIgnoreCase)
                         && e.Path.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase)))
            {
                if (decided.Contains(e.Path)) continue;
                var sub = e.Path.Substring(5);
                if (!env.TryRead(RegistryHive.LocalMachine, sub, e.Name, out var now)) { couldNot++; continue; }
                if (now is int v && v == 1)
                {
                    if (!env.WriteDword(RegistryHive.LocalMachine, sub, e.Name, 0)) { couldNot++; continue; }
                    repaired++;
                }
                else changed++;
                decided.Add(e.Path);
            }
            return new HealResult { Proof = HealProof.Checked, Repaired = repaired, ChangedSince = changed, CouldNotCheck = couldNot };
        }

        // Network services an older build's Boost could stop.
        private static readonly string[] NetworkServices = { "Dhcp", "Dnscache", "NlaSvc", "netprofm", "nsi", "iphlpsvc" };

        /// <summary>
        /// Starts the network services Windows runs automatically that an older build's Boost
        /// left stopped, so the run measures and tunes a whole network stack.
        /// </summary>
        public void RepairNetworkServicesStoppedByOlderBuilds()
        {
            foreach (var name in NetworkServices)
            {
                try
                {
                    using var sc = new ServiceController(name);
                    if (sc.StartType != ServiceStartMode.Automatic || sc.Status != ServiceControllerStatus.Stopped) continue;
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    Log($"  started {name}, which an older build had left stopped");
                }
                catch { /* not installed, or it won't start: nothing more to do here */ }
            }
        }
    }
}
