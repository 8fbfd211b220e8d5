using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// "How Windows counts time": a read-only look at three boot settings (useplatformclock,
/// useplatformtick, disabledynamictick). It never needs admin.
///
/// Module 12 can remove a forced boot clock (useplatformclock Yes), and its Undo puts that
/// back. An earlier BRUTAL version also set useplatformtick Yes and disabledynamictick Yes,
/// and module 12's Undo removes those. BCD alone can't tell "BRUTAL set it" from "it was
/// already there", so a setting is only flagged as BRUTAL's when the verified module 12
/// record (<see cref="ModuleBackup"/>) holds the matching Undo command. A backup that can't
/// be read and verified is treated as having no record.
/// </summary>
internal static class ClockSourceCheck
{
    internal const string PlatformClock = "useplatformclock";
    internal const string PlatformTick  = "useplatformtick";
    internal const string DynamicTickOff = "disabledynamictick";

    private const string Default = "Windows default";
    private const string CouldNotRead = "Couldn't read";

    internal sealed record Reading(RegistryOptimizer.BootBoolState Clock,
        RegistryOptimizer.BootBoolState Tick, RegistryOptimizer.BootBoolState DynamicTick,
        BrutalRecord Brutal);

    /// <summary>Which boot settings module 12's own Undo would remove (not read from BCD).</summary>
    internal sealed record BrutalRecord(bool RemovedForcedClock, bool SetPlatformTick,
        bool TurnedDynamicTickOff)
    {
        internal static readonly BrutalRecord None = new(false, false, false);
        internal bool Any => RemovedForcedClock || SetPlatformTick || TurnedDynamicTickOff;
    }

    // Parsed by RegistryOptimizer.ParseBootBool, so this screen reads the settings the same way.
    internal static Reading From(string? bcdeditOutput, int exitCode, BrutalRecord brutal)
        => new(RegistryOptimizer.ParseBootBool(bcdeditOutput, exitCode, PlatformClock),
               RegistryOptimizer.ParseBootBool(bcdeditOutput, exitCode, PlatformTick),
               RegistryOptimizer.ParseBootBool(bcdeditOutput, exitCode, DynamicTickOff),
               brutal);

    /// <summary>
    /// What module 12's record says its Undo would reverse, found by its reverse commands:
    /// putting back a forced clock it removed, or removing useplatformtick or
    /// disabledynamictick. No record (null commands) names nothing.
    /// </summary>
    internal static BrutalRecord FromModule12(IEnumerable<CommandBackupEntry>? commands)
    {
        // Null commands and an empty list both give BrutalRecord.None.
        if (commands == null) return BrutalRecord.None;
        // A null ReverseCommand becomes an empty string, and trimming lets commands saved with
        // stray spaces still match.
        var reverses = commands.Select(c => (c.ReverseCommand ?? "").Trim()).ToList();
        // The comparison ignores case but needs the whole command to match exactly, so extra
        // arguments or doubled spaces inside a command won't match.
        bool Has(string r) => reverses.Any(x => string.Equals(x, r, System.StringComparison.OrdinalIgnoreCase));
        return new BrutalRecord(
            RemovedForcedClock:    Has("bcdedit /set useplatformclock yes"),
            SetPlatformTick:       Has("bcdedit /deletevalue useplatformtick"),
            TurnedDynamicTickOff:  Has("bcdedit /deletevalue disabledynamictick"));
    }

    internal static string ClockText(RegistryOptimizer.BootBoolState s) => s switch
    {
        RegistryOptimizer.BootBoolState.Yes        => "Forced",
        RegistryOptimizer.BootBoolState.No         => "No (not forced)",
        RegistryOptimizer.BootBoolState.Absent     => Default,
        _                                          => CouldNotRead,
    };

    internal static string TickText(RegistryOptimizer.BootBoolState s) => s switch
    {
        RegistryOptimizer.BootBoolState.Yes        => "Forced",
        RegistryOptimizer.BootBoolState.No         => "No",
        RegistryOptimizer.BootBoolState.Absent     => Default,
        _                                          => CouldNotRead,
    };

    internal static string DynamicTickText(RegistryOptimizer.BootBoolState s) => s switch
    {
        RegistryOptimizer.BootBoolState.Yes        => "Off (disabledynamictick Yes)",
        RegistryOptimizer.BootBoolState.No         => "On (disabledynamictick No)",
        RegistryOptimizer.BootBoolState.Absent     => Default,
        _                                          => CouldNotRead,
    };

    private static string Module12 => Views.OptimizeView.ModuleDisplayName(12);

    /// <summary>
    /// Each BRUTAL note is added only when the record names the change and the current state still
    /// matches it (Absent for the clock, Yes for tick and dynamic tick), so a value set again later
    /// by someone else is not credited to BRUTAL.
    /// </summary>
    internal static IReadOnlyList<VirtualizationCheck.Row> Rows(Reading r) => new[]
    {
        new VirtualizationCheck.Row("HPET as clock", ClockText(r.Clock),
            "Boot setting useplatformclock: whether HPET is forced as the clock Windows counts time with" +
            (r.Brutal.RemovedForcedClock && r.Clock == RegistryOptimizer.BootBoolState.Absent
                ? ". BRUTAL removed a forced one (" + Module12 + "); its Undo puts it back" : "")),
        new VirtualizationCheck.Row("Platform tick", TickText(r.Tick),
            "Boot setting useplatformtick: whether the timer tick is forced onto a platform timer" +
            (r.Brutal.SetPlatformTick && r.Tick == RegistryOptimizer.BootBoolState.Yes
                ? ". An earlier BRUTAL version set it; Undo for " + Module12 + " removes it" : "")),
        new VirtualizationCheck.Row("Tickless idle", DynamicTickText(r.DynamicTick),
            "Boot setting disabledynamictick: whether Windows may skip timer ticks while the CPU is idle" +
            (r.Brutal.TurnedDynamicTickOff && r.DynamicTick == RegistryOptimizer.BootBoolState.Yes
                ? ". An earlier BRUTAL version set it; Undo for " + Module12 + " removes it" : "")),
    };

    /// <summary>One sentence for the screen's note line.</summary>
    internal static string Summary(Reading r)
    {
        var states = new[] { r.Clock, r.Tick, r.DynamicTick };
        // When all three are Unreadable, usually because bcdedit failed or its output was null,
        // one generic line replaces the per-setting summaries.
        if (states.All(s => s == RegistryOptimizer.BootBoolState.Unreadable))
            return "We couldn't read the boot settings.";
        // This check runs before the unreadable and count checks, so one BRUTAL-set tick setting
        // outranks every other summary line, even when another setting couldn't be read.
        if ((r.Brutal.SetPlatformTick && r.Tick == RegistryOptimizer.BootBoolState.Yes)
            || (r.Brutal.TurnedDynamicTickOff && r.DynamicTick == RegistryOptimizer.BootBoolState.Yes))
            return "Set by an older BRUTAL; Undo for " + Module12 + " removes it.";
        // Both Yes and No count as set, because any explicit value differs from Windows' default
        // of leaving the setting absent; for example Clock No, Tick Absent, DynamicTick Yes gives
        // 2.
        int changed = states.Count(s => s == RegistryOptimizer.BootBoolState.Yes
                                     || s == RegistryOptimizer.BootBoolState.No);
        if (states.Any(s => s == RegistryOptimizer.BootBoolState.Unreadable))
            return changed == 0
                ? "Some of these boot settings couldn't be read."
                : "Some are set, and some couldn't be read.";
        // With nothing set, a recorded removal of a forced clock is the one BRUTAL change still
        // visible, so it is named in place of the plain default line.
        if (changed == 0)
            return r.Brutal.RemovedForcedClock
                ? "BRUTAL removed a forced HPET clock; Undo for module 12 puts it back."
                : "None is set, so Windows chooses its own clock and timer tick.";
        return changed == 1
            ? "One is set. Windows leaves these unset by default."
            : $"{changed} are set. Windows leaves these unset by default.";
    }

    /// <summary>Reads <c>bcdedit /enum {current}</c> and decodes it with ParseBootBool.</summary>
    internal static Reading Read()
    {
        string? output = null;
        int exit = -1;
        try
        {
            var psi = new ProcessStartInfo(WindowsSecurity.SystemExecutable("bcdedit.exe"), "/enum {current}")
            {
                CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true,
            };
            using var p = Process.Start(psi);
            if (p != null)
            {
                // Standard output is read to the end before waiting, so bcdedit can't block on a
                // full output pipe while this thread waits for it to exit.
                output = p.StandardOutput.ReadToEnd();
                // If bcdedit doesn't exit within 5 seconds, exit stays -1 and the output read so
                // far is still passed to the parser.
                if (p.WaitForExit(5000)) exit = p.ExitCode;
            }
        }
        catch { output = null; exit = -1; }

        var brutal = BrutalRecord.None;
        // A failure while loading the backup leaves brutal as None, so the screen still shows the
        // BCD readings without any BRUTAL notes.
        try
        {
            // Only a record that reads back as verified is used; anything else names nothing.
            if (MainWindow.RegOpt.ReadVerifiedRecord(12, out var backup) == RegistryOptimizer.RecordLoad.Ok)
                brutal = FromModule12(backup?.Commands);
        }
        catch { }
        return From(output, exit, brutal);
    }
}
