using System;
using System.Collections.Generic;
using System.Linq;
using TelneVia.Models;
using Microsoft.Win32;

namespace TelneVia.Services;

/// <summary>
/// Module 11's record reads: whether the backup record shows that the module
/// changed VBS/HVCI or turned the hypervisor off, how old the module's recorded
/// change is relative to this boot, and whether the module's values are still
/// set in the registry. Pure decision methods take already-read values so they
/// are testable without a registry; thin wrappers do the reads. Nothing here writes.
/// </summary>
internal static class Module11Record
{
    // The registry locations the module's edits name, as they appear in the
    // backup record ("HKLM\<subkey>").
    internal const string VbsKey = @"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard";
    internal const string HvciKey = @"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";
    internal const string SpectreKey = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    internal const string VbsValue = "EnableVirtualizationBasedSecurity";
    internal const string HvciValue = "Enabled";

    /// <summary>
    /// True IFF this is Module 11 and the backup record holds a VBS or HVCI
    /// capture that did not exist before or was not 0, or a recorded forward
    /// command that turned the hypervisor off. Pure: table-testable.
    /// </summary>
    internal static bool RunChangedVirtualization(int module,
        IEnumerable<BackupEntry> captured, IEnumerable<CommandBackupEntry> commands)
    {
        if (module != 11) return false;
        // A capture counts when the value was absent before the run or held anything other than 0;
        // a prior 0 that existed means the module left it unchanged.
        bool safetyRaisingCaptured = captured.Any(e =>
            (string.Equals(e.Path, VbsKey, StringComparison.OrdinalIgnoreCase)
             && string.Equals(e.Name, VbsValue, StringComparison.OrdinalIgnoreCase))
            || (string.Equals(e.Path, HvciKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Name, HvciValue, StringComparison.OrdinalIgnoreCase))
              ? !e.Existed || e.IntValue != 0   // not existed OR not 0 -> the module changed it
              : false);
        // Checking captures first means the command list is only enumerated when no VBS/HVCI
        // capture qualifies.
        if (safetyRaisingCaptured) return true;
        // No VBS/HVCI change captured: the hypervisor command may still have run.
        return commands.Any(IsHypervisorOff);
    }

    /// <summary>
    /// A record time is plausible iff it is not before the earliest plausible
    /// date and not too far in the future.
    /// </summary>
    internal static bool Plausible(DateTime utc, DateTime nowUtc)
        => utc >= EarliestPlausibleUtc && utc <= nowUtc + FutureSlack;
    /// <summary>
    /// Record times before this date or more than five minutes ahead of now are treated as corrupt
    /// or clock-skewed, giving Unknown.
    /// </summary>
    internal static readonly DateTime EarliestPlausibleUtc = new(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    internal static readonly TimeSpan FutureSlack = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Age of a stored record relative to this boot: ThisBoot when its change
    /// time is at/after boot; BeforeBoot when older; Unknown when it cannot be
    /// trusted either way (no record, another event, an implausible time).
    /// </summary>
    internal enum Age { Unknown, ThisBoot, BeforeBoot }

    internal static Age AgeOf(UndoRecordLog.Entry? entry, DateTime nowUtc, long msSinceBoot)
    {
        // Records of any event other than Saved are ignored, so a restored or cleared module
        // never yields an age.
        UndoRecordLog.Entry? e = entry is { Event: UndoRecordLog.Event.Saved } ? entry : null;
        if (e == null) return Age.Unknown;
        DateTime bootUtc = BootTime.Utc(nowUtc, msSinceBoot);
        if (e.ChangedUtc is DateTime changed)
        {
            if (!Plausible(changed, nowUtc)) return Age.Unknown;
            // A change exactly at boot time counts as this boot.
            return changed >= bootUtc ? Age.ThisBoot : Age.BeforeBoot;
        }
        // Without a change time, only a record written before this boot is trusted.
        return Plausible(e.Utc, nowUtc) && e.Utc < bootUtc ? Age.BeforeBoot : Age.Unknown;
    }

    /// <summary>
    /// True IFF the module's change record holds the forward command that
    /// turned the hypervisor off.
    /// </summary>
    internal static bool TurnedHypervisorOff(ModuleBackup record)
        => (record.Commands ?? []).Any(IsHypervisorOff);

    /// <summary>
    /// Plain substring match, case-insensitive; a null command counts as empty and never matches.
    /// </summary>
    private static bool IsHypervisorOff(CommandBackupEntry c)
        => (c.ForwardCommand ?? "").Contains("hypervisorlaunchtype off", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the module's values are still set: StillSet when any checked
    /// value (or the hypervisor launch type, if recorded) still holds the
    /// module's value; Unreadable when none does but a read failed; otherwise
    /// Reverted. Pure (testable): callers read via ReadConfig(record).
    /// </summary>
    internal enum Config
    {
        Unreadable,
        Reverted,
        StillSet
    }

    internal static Config ReadConfig(Func<string, string, RegRead> readReg,
        bool hypervisorRecorded, Func<RegistryOptimizer.BootFlagState> readLaunchType)
    {
        bool anyUncertain = false;

        // Safe holds the value the module writes, so a match means its change is still in effect.
        var checks = new (string Path, string Name, long Safe)[]
        {
            (VbsKey, VbsValue, 0),              // module's value: virtualization OFF
            (HvciKey, HvciValue, 0),            // module's value: HVCI OFF
            (SpectreKey, "FeatureSettingsOverride", 3) // module's value: Spectre mitigations off
        };
        foreach (var (path, name, safe) in checks)
        {
            RegRead read;
            // A throwing reader is treated the same as a failed read, keeping the result at
            // Unreadable rather than aborting.
            try { read = readReg(path, name); }
            catch { read = new RegRead(false, null); }

            if (!read.Ok) { anyUncertain = true; continue; }
            // One matching value is enough for StillSet, even if later reads would fail; a present
            // but unparseable value counts as not matching.
            if (read.Value != null && ToLong(read.Value) == safe) return Config.StillSet;
        }

        if (hypervisorRecorded)
        {
            RegistryOptimizer.BootFlagState bootState;
            try { bootState = readLaunchType(); }
            catch { bootState = RegistryOptimizer.BootFlagState.Unreadable; }
            // The launch type is checked only when the record holds the hypervisor command, so an
            // unrelated Off state never makes the result StillSet.
            if (bootState == RegistryOptimizer.BootFlagState.Off) return Config.StillSet;
            if (bootState == RegistryOptimizer.BootFlagState.Unreadable) anyUncertain = true;
        }

        // Reverted requires every read to succeed and none to match.
        return anyUncertain ? Config.Unreadable : Config.Reverted;
    }

    private static long? ToLong(object? v)
    {
        try
        {
            // Strings are parsed with invariant culture so registry text such as " 3 " parses the
            // same on any locale.
            return v is string s ? long.Parse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture) : Convert.ToInt64(v);
        }
        catch
        {
            return null;
        }
    }

    internal static Age ReadAge() => ReadAge(UndoRecordLog.Current);

    internal static Age ReadAge(UndoRecordLog log)
    {
        try
        {
            // Module 11's entry is looked up by number; a missing entry passes null and gives
            // Unknown.
            return AgeOf(log.Read().TryGetValue(11, out var entry) ? entry : null,
                DateTime.UtcNow, Environment.TickCount64);
        }
        catch
        {
            return Age.Unknown;
        }
    }

    internal static Config ReadConfig(ModuleBackup record)
        => ReadConfig(ReadReg, TurnedHypervisorOff(record), RegistryOptimizer.ReadHypervisorLaunchType);

    internal static RegRead ReadReg(string path, string name)
    {
        try
        {
            // Any path not starting with HKLM is read from HKCU.
            RegistryKey hive = path.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) ? Registry.LocalMachine : Registry.CurrentUser;
            // Drops the hive prefix, e.g. "HKLM\SYSTEM\..." becomes "SYSTEM\...".
            string subKey = path.Substring(path.IndexOf('\\') + 1);
            using var key = hive.OpenSubKey(subKey);
            // A missing key or value is still a successful read with a null value, which
            // ReadConfig counts as not set.
            return new RegRead(true, key?.GetValue(name));
        }
        catch
        {
            return new RegRead(false, null);
        }
    }

    internal readonly record struct RegRead(bool Ok, object? Value);
}
