/*
 * Shared types for the registry optimizer: plan and result records for module 1, heal arms and
 * their results, a live heal environment, a file-based marker store, a PCI registry reader, and
 * MSI plan and tally records. A heal arm's Run receives an IHealEnvironment, which
 * LiveHealEnvironment provides by forwarding record calls to the optimizer's verified-record
 * methods, registry calls to raw helpers on HKCU or HKLM, and progress calls to a HealMarkerStore.
 * That store keeps state between runs as text files in the backup directory: a finished arm leaves
 * a marker file, and an unfinished one leaves a .partial checkpoint of its decided items.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.ServiceProcess;
using TelneVia.Models;
using Microsoft.Win32;

namespace TelneVia.Services
{
    public partial class RegistryOptimizer
    {
        // --- Module 1's per-run decisions as DATA ---
        // process targets · service targets · excluded process count · Game Bar components KEPT
        internal sealed partial record Module1Plan
        {
            public int ExcludedProcesses { get; init; }

            /// <summary>
            /// Names of the Game Bar components that were kept, as opposed to the processes and
            /// services that are targeted.
            /// </summary>
            public string[] GameBarKept { get; init; }

            /// <summary>
            /// Out parameters in this order let a caller write var (processes, services, excluded,
            /// kept) = plan; reordering them would silently swap the two string arrays at call
            /// sites.
            /// </summary>
            public void Deconstruct(out string[] Processes, out string[] Services, out int ExcludedProcesses, out string[] GameBarKept)
            {
                Processes = this.Processes;
                Services = this.Services;
                ExcludedProcesses = this.ExcludedProcesses;
                GameBarKept = this.GameBarKept;
            }
        }

        internal sealed class Module1KillResult
        {
            /// <summary>
            /// Killed is settable, but InUse and Unchecked are get-only lists, so callers fill them
            /// by appending rather than by replacing them.
            /// </summary>
            public int Killed
            {
                get;
                set;
            }

            /// <summary>
            /// Each entry pairs an executable name with a MediaInUse.Device and an Owned flag.
            /// </summary>
            public List<(string Exe, MediaInUse.Device Device, bool Owned)> InUse { get; } = new List<(string, MediaInUse.Device, bool)>();

            public List<string> Unchecked { get; } = new List<string>();
        }

        internal sealed record HealArm(string Id, string What, Func<IHealEnvironment, ISet<string>, HealResult> Run);

        internal readonly record struct HealResult
        {
            public HealProof Proof { get; init; }

            public int Repaired { get; init; }

            public int ChangedSince { get; init; }

            public int Left { get; init; }

            public int Flagged { get; init; }

            public int RecordsCorrected { get; init; }

            public int RecordsUnverifiable { get; init; }

            public int CouldNotCheck { get; init; }

            /// <summary>
            /// The default Proof means no proof, so CouldNotLook, which is default(HealResult), is
            /// never Complete; any nonzero CouldNotCheck also blocks completion.
            /// </summary>
            public bool Complete => Proof != default(HealProof) && CouldNotCheck == 0;

            internal static HealResult CouldNotLook => default(HealResult);

            internal static HealResult NoRecord => new HealResult { Proof = HealProof.NoRecord };

            internal static HealResult Unverifiable => new HealResult { Proof = HealProof.RecordUnverifiable };

            /// <summary>
            /// Maps the two load failures with their own proof to results; every other RecordLoad
            /// value falls through to CouldNotLook.
            /// </summary>
            internal static HealResult Of(RecordLoad load)
            {
                switch (load)
                {
                    case RecordLoad.Absent:
                        return NoRecord;
                    case RecordLoad.Unverifiable:
                        return Unverifiable;
                    default:
                        return CouldNotLook;
                }
            }
        }

        /// <summary>
        /// Each member forwards to the optimizer, a raw registry helper or the marker store, so it
        /// holds no state beyond those two references.
        /// </summary>
        private sealed class LiveHealEnvironment : IHealEnvironment
        {
            private readonly RegistryOptimizer _o;
            private readonly HealMarkerStore _markers;

            internal LiveHealEnvironment(RegistryOptimizer o)
            {
                _o = o;
                // The store is rooted at the optimizer's backup directory; a null or empty
                // directory turns every marker read into "absent" and every write into a no-op.
                _markers = new HealMarkerStore(o._backupDir);
            }

            /// <summary>
            /// Only HKCU and HKLM are mapped. Another hive throws before the helper is reached, so
            /// TryRead, WriteDword and DeleteValue pass the exception on, while SubKeyNames and
            /// DeleteKey catch it.
            /// </summary>
            private static RegistryKey Root(RegistryHive hive)
            {
                switch (hive)
                {
                    case RegistryHive.CurrentUser:
                        return Registry.CurrentUser;
                    case RegistryHive.LocalMachine:
                        return Registry.LocalMachine;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(hive));
                }
            }

            public RecordLoad LoadRecord(int module, out ModuleBackup @record)
            {
                return _o.ReadVerifiedRecord(module, out @record);
            }

            public RecordWrite RewriteRecord(int module, Func<ModuleBackup, int> edit, out int changed)
            {
                return _o.RewriteVerifiedRecord(module, edit, out changed);
            }

            public bool TryRead(RegistryHive hive, string subPath, string name, out object value)
            {
                return TryReadValue(Root(hive), subPath, name, out value);
            }

            public bool WriteDword(RegistryHive hive, string subPath, string name, int value)
            {
                return WriteDwordRaw(Root(hive), subPath, name, value);
            }

            public bool DeleteValue(RegistryHive hive, string subPath, string name)
            {
                return DeleteValueRaw(Root(hive), subPath, name);
            }

            /// <summary>
            /// A missing key gives an empty list, but any exception gives null, so a caller can
            /// tell "no subkeys" from "could not read".
            /// </summary>
            public IReadOnlyList<string> SubKeyNames(RegistryHive hive, string subPath)
            {
                try
                {
                    using (RegistryKey key = Root(hive).OpenSubKey(subPath))
                    {
                        return key?.GetSubKeyNames() ?? Array.Empty<string>();
                    }
                }
                catch
                {
                    return null;
                }
            }

            public bool DeleteKey(RegistryHive hive, string subPath)
            {
                try
                {
                    // With throwOnMissingSubKey set to false, a key that is already gone still
                    // counts as a successful delete.
                    Root(hive).DeleteSubKeyTree(subPath, false);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Null on any failure keeps "could not read the applied profiles" distinct from an
            /// empty collection.
            /// </summary>
            public IReadOnlyCollection<string> AppliedProfileIds()
            {
                try
                {
                    return AppliedIdsOf(MainWindow.PcGameMgr);
                }
                catch
                {
                    return null;
                }
            }

            public bool LegacyArmsDone()
            {
                return _markers.LegacyArmsDone();
            }

            public void MarkLegacyArmsDone(IReadOnlyList<string> repaired)
            {
                _markers.MarkLegacyArmsDone(repaired);
            }

            public bool ArmDone(string armId)
            {
                return _markers.ArmDone(armId);
            }

            public IReadOnlyCollection<string> ArmDecided(string armId)
            {
                return _markers.ArmDecided(armId);
            }

            public void SaveArm(string armId, bool done, IReadOnlyCollection<string> decided, string summary)
            {
                _markers.SaveArm(armId, done, decided, summary);
            }
        }

        /// <summary>
        /// A marker's existence is what counts as "done"; its contents are only a human-readable
        /// summary.
        /// </summary>
        internal sealed class HealMarkerStore
        {
            private readonly string _dir;

            internal HealMarkerStore(string dir)
            {
                // Normalising the empty string to null gives FileOf and TryWrite a single check
                // for "no directory".
                _dir = string.IsNullOrEmpty(dir) ? null : dir;
            }
            private string FileOf(string name)
            {
                if (_dir == null)
                {
                    return null;
                }
                return Path.Combine(_dir, name);
            }

            private static bool Exists(string path)
            {
                return path != null && File.Exists(path);
            }

            private bool TryWrite(string path, string text)
            {
                if (path == null || _dir == null)
                {
                    return false;
                }
                try
                {
                    // The directory is created on every write because the backup directory may not
                    // exist yet on a first run.
                    Directory.CreateDirectory(_dir);
                    File.WriteAllText(path, text);
                    return true;
                }
                catch
                {
                    // Best-effort cache: without a marker the arm simply repairs again next run.
                    return false;
                }
            }

            public bool LegacyArmsDone()
            {
                return Exists(FileOf(LegacyHealMarker));
            }

            public void MarkLegacyArmsDone(IReadOnlyList<string> repaired)
            {
                // Placeholder text is written when nothing was repaired, so the file still exists
                // and LegacyArmsDone reports true.
                TryWrite(FileOf(LegacyHealMarker), repaired.Count == 0 ? "nothing to repair" : string.Join(Environment.NewLine, repaired));
            }

            public bool ArmDone(string armId)
            {
                return Exists(FileOf(ArmMarkerPrefix + armId));
            }

            /// <summary>
            /// Reads the checkpoint one item per line and skips blank lines; an unreadable file
            /// yields an empty list, so the arm decides everything again.
            /// </summary>
            public IReadOnlyCollection<string> ArmDecided(string armId)
            {
                try
                {
                    var partial = FileOf(ArmMarkerPrefix + armId + ".partial");
                    return Exists(partial) ? File.ReadAllLines(partial).Where(l => l.Length > 0).ToArray() : Array.Empty<string>();
                }
                catch
                {
                    return Array.Empty<string>();
                }
            }

            /// <summary>
            /// When the arm is not done and nothing was decided, nothing is written, and any
            /// existing .partial file stays as it is.
            /// </summary>
            public void SaveArm(string armId, bool done, IReadOnlyCollection<string> decided, string summary)
            {
                var partial = FileOf(ArmMarkerPrefix + armId + ".partial");
                if (done)
                {
                    // Done outranks partial: the .partial file holds a stale checkpoint and must not win
                    // over this, so it is removed whenever this write succeeded.
                    if (TryWrite(FileOf(ArmMarkerPrefix + armId), summary.Trim()) && partial != null)
                    {
                        // A failed delete is ignored because ArmDone checks only the done marker,
                        // which was already written.
                        try { File.Delete(partial); } catch { }
                    }
                }
                else if (decided.Count > 0)
                {
                    // Each save rewrites the whole checkpoint with the full decided list rather
                    // than appending to it.
                    TryWrite(partial, string.Join(Environment.NewLine, decided));
                }
            }
        }

        // The live reader behind the PCI enumeration.
        private sealed class LivePciDeviceReader : IPciDeviceReader
        {
            /// <summary>
            /// The reader holds no state, so one shared instance serves every caller.
            /// </summary>
            internal static readonly LivePciDeviceReader Instance = new LivePciDeviceReader();

            public IReadOnlyList<string> DeviceIds()
            {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(PciEnumKey))
                {
                    // Null when the PCI enum key is missing, which differs from an empty list of
                    // devices.
                    return root?.GetSubKeyNames();
                }
            }

            public IReadOnlyList<string> InstanceIds(string deviceId)
            {
                // A device returned by DeviceIds can disappear before this call, and that case
                // throws instead of returning an empty list.
                using (RegistryKey device = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\PCI\\" + deviceId) ?? throw new IOException("PCI device key vanished while it was being read"))
                {
                    return device.GetSubKeyNames();
                }
            }

            public string InstanceClassGuid(string deviceId, string instanceId)
            {
                using (RegistryKey inst = Registry.LocalMachine.OpenSubKey($"{PciEnumKey}\\{deviceId}\\{instanceId}"))
                {
                    // Null when either the instance key or its ClassGUID value is absent.
                    return inst?.GetValue("ClassGUID")?.ToString();
                }
            }

            public object MsiSupported(string deviceId, string instanceId)
            {
                using (RegistryKey msi = Registry.LocalMachine.OpenSubKey($"{PciEnumKey}\\{deviceId}\\{instanceId}\\{MsiSubKey}"))
                {
                    // Returns the raw registry value without conversion, so the caller can check
                    // its type; null means the MSI subkey or the value is absent.
                    return msi?.GetValue("MSISupported");
                }
            }
        }

        /// <summary>
        /// The plan for the MSI arm: ToWrite = the instances to write, plus the counts
        /// of those already on, opted out by the driver or unreadable, and whether the
        /// read was incomplete.
        /// </summary>
        internal sealed record MsiPlan(IReadOnlyList<(string DeviceId, string InstanceId)> ToWrite, int AlreadyOn, int DriverOptedOut, int Unreadable, bool Incomplete);

        /// <summary>
        /// MSI tally — written / already on / driver opted out /
        /// unreadable / write-failed + Incomplete.
        /// </summary>
        internal readonly partial record struct MsiTally(int Written, int AlreadyOn, int DriverOptedOut, int Unreadable, bool Incomplete = false, int WriteFailed = 0);
    }
}
