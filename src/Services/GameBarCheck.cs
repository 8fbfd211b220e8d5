using Microsoft.Win32;
using TelneVia.Models;
using TelneVia.Views;

namespace TelneVia.Services;

/// <summary>
/// The read-only Vitals card for Game Bar. It shows the CPU's class, the recording policy,
/// Game Mode, and what BRUTAL does about Game Bar on this PC. Nothing here changes any of them.
/// </summary>
internal static class GameBarCheck
{
    internal const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\GameDVR";
    internal const string PolicyValue = "AllowGameDVR";
    internal const string GameModeKey = @"Software\Microsoft\GameBar";
    internal const string GameModeValue = "AutoGameModeEnabled";

    internal enum Policy { Unreadable, NotSet, Off, Allowed }
    internal enum GameMode { Unreadable, WindowsDefault, Off, On }

    /// <summary>
    /// The modules that can turn the recording policy off.
    /// </summary>
    internal static readonly int[] PolicyModules = { 6, 9 };

    /// <summary>
    /// What is in the policy key itself. 1 reads as allowed and 0 as off. A missing value reads
    /// as not set. Anything else, or a key that cannot be read, reads as unreadable.
    /// </summary>
    internal static Policy PolicyFrom(bool read, object? value)
    {
        // A key that could not be opened is Unreadable whatever value came with it, so a failed
        // read is never shown as "Windows default".
        if (!read) return Policy.Unreadable;
        if (value is null) return Policy.NotSet;

        // ToLong gives null for a value that will not convert, and null falls to the last arm. A
        // DWORD of 2 and a non-numeric string both read as Unreadable. The string "1" converts and
        // reads as Allowed.
        return ToLong(value) switch
        {
            1 => Policy.Allowed,
            0 => Policy.Off,
            _ => Policy.Unreadable,
        };
    }

    /// <summary>
    /// Windows' own value, per user. 1 is on and 0 is off. A value that was never written is
    /// Windows' default.
    /// </summary>
    internal static GameMode GameModeFrom(bool read, object? value)
    {
        // As with the policy, a failed read wins over the value, so a never-written value shows as
        // Windows default only when the key was actually opened.
        if (!read) return GameMode.Unreadable;
        if (value is null) return GameMode.WindowsDefault;

        return ToLong(value) switch
        {
            1 => GameMode.On,
            0 => GameMode.Off,
            _ => GameMode.Unreadable,
        };
    }

    /// <summary>
    /// True when a record holds the policy value and that value was either absent before or
    /// was not 0 before. In both cases BRUTAL is what turned it off.
    /// </summary>
    internal static bool RecordChangedPolicy(IEnumerable<BackupEntry>? entries)
        => entries is not null && entries.Any(e =>
            string.Equals(e.Path, @"HKLM\" + PolicyKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(e.Name, PolicyValue, StringComparison.OrdinalIgnoreCase)
            && (!e.Existed || e.IntValue != 0));

    /// <summary>
    /// Which of <see cref="PolicyModules"/> have a verified record that changed the policy, in
    /// <see cref="PolicyModules"/> order. Only <c>RecordLoad.Ok</c> records are counted.
    /// </summary>
    internal static IReadOnlyList<int> ChangedBy(Func<int, (RegistryOptimizer.RecordLoad load, ModuleBackup? backup)> read)
    {
        // The modules are added in PolicyModules order, so the card's "6 or 9" wording keeps that
        // order no matter how the reads go.
        var list = new List<int>();
        foreach (int module in PolicyModules)
        {
            // The try is inside the loop, so one module's failing read does not hide the other
            // module's result.
            try
            {
                (RegistryOptimizer.RecordLoad load, ModuleBackup? backup) = read(module);
                // A missing backup gives null Entries, and RecordChangedPolicy treats that as no
                // change.
                if (load == RegistryOptimizer.RecordLoad.Ok && RecordChangedPolicy(backup?.Entries))
                    list.Add(module);
            }
            catch
            {
                // A record that cannot be read counts as not having changed the policy.
            }
        }
        return list;
    }

    private static long? ToLong(object? v)
    {
        // Convert.ToInt64 throws on strings that are not numbers, on types it cannot convert and
        // on out-of-range values. All of these come back as null rather than escaping.
        try { return v is null ? null : Convert.ToInt64(v); }
        catch { return null; }
    }

    // ---- the card's wording ----
    internal static string CpuText(GameBarGate.Cpu cpu) => cpu switch
    {
        GameBarGate.Cpu.DualCcdX3D => "Yes",
        GameBarGate.Cpu.Other => "No",
        _ => "Couldn't tell",
    };

    /// <summary>
    /// The discard arm covers Unreadable and any value added later, so every Policy gets a label.
    /// </summary>
    internal static string PolicyText(Policy p) => p switch
    {
        Policy.Off => "Off by policy",
        Policy.Allowed => "Allowed by policy",
        Policy.NotSet => "Windows default",
        _ => "Couldn't read",
    };

    /// <summary>
    /// The discard arm covers Unreadable, so every GameMode gets a label.
    /// </summary>
    internal static string GameModeText(GameMode m) => m switch
    {
        GameMode.On => "On",
        GameMode.Off => "Off",
        GameMode.WindowsDefault => "Windows default",
        _ => "Couldn't read",
    };

    /// <summary>
    /// The wording follows LeavesGameBarAlone, so an Unknown CPU reads the same as a two-CCD X3D.
    /// </summary>
    internal static string BrutalText(GameBarGate.Cpu cpu)
        => GameBarGate.LeavesGameBarAlone(cpu) ? "Leaves Game Bar running" : "May close its helper";

    private static string Name(int module) => OptimizeView.ModuleDisplayName(module);

    /// <summary>
    /// What the card shows. PolicyChangedBy names the modules whose records show that they
    /// changed the policy.
    /// </summary>
    internal sealed record Reading(
        GameBarGate.Cpu Cpu,
        string? CpuName,
        Policy RecordingPolicy,
        GameMode Mode,
        IReadOnlyList<int> PolicyChangedBy);

    /// <summary>
    /// The card's rows, with BRUTAL's row last.
    /// </summary>
    internal static IReadOnlyList<VirtualizationCheck.Row> Rows(Reading r) => new[]
    {
        new VirtualizationCheck.Row("Processor",
            string.IsNullOrWhiteSpace(r.CpuName) ? "Couldn't read" : r.CpuName.Trim(), null),
        new VirtualizationCheck.Row("Two-CCD X3D", CpuText(r.Cpu),
            "A Ryzen 9 X3D: two CCDs, one with AMD's 3D V-Cache. Read from the CPU's name"),
        new VirtualizationCheck.Row("Recording policy", PolicyText(r.RecordingPolicy),
            @"AllowGameDVR, Microsoft's policy for Windows game recording and broadcasting"
            + (r.RecordingPolicy == Policy.Off && r.PolicyChangedBy.Count > 0
                ? ". BRUTAL changed it; Undo for "
                  + string.Join(" or ", r.PolicyChangedBy.Select(Name))
                  + " puts back what was there"
                : "")),
        new VirtualizationCheck.Row("Game Mode", GameModeText(r.Mode),
            "Windows Game Mode, in Settings › Gaming"),
        new VirtualizationCheck.Row("BRUTAL here", BrutalText(r.Cpu),
            GameBarGate.LeavesGameBarAlone(r.Cpu)
            ? $"Boost, Guardian, {Name(6)} and {Name(9)} leave Game Bar's processes and the recording policy alone on this PC"
            : $"Boost and Guardian may close GameBarPresenceWriter, Game Bar's background helper, while you play; " +
              $"{Name(6)} and {Name(9)} turn the recording policy off. Game Bar itself is not closed"),
    };

    /// <summary>
    /// The card's one-line summary, by CPU class.
    /// </summary>
    internal static string Summary(Reading r) => r.Cpu switch
    {
        GameBarGate.Cpu.DualCcdX3D => "AMD's driver uses Game Bar on this CPU, so BRUTAL leaves Game Bar running.",
        GameBarGate.Cpu.Other => "Game Bar and Game Mode as Windows has them now.",
        _ => "We couldn't read this CPU's name, so BRUTAL leaves Game Bar running.",
    };

    /// <summary>
    /// Reads the Windows values above and changes none of them. A value that cannot be read
    /// comes back as Unreadable. The modules that changed the policy are taken from this
    /// machine's verified records.
    /// </summary>
    internal static Reading Read()
    {
        Policy policy;
        try
        {
            // A missing key gives a null key and a null value, which reads as NotSet. Only an
            // exception reads as Unreadable.
            using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
            policy = PolicyFrom(true, key?.GetValue(PolicyValue));
        }
        catch { policy = Policy.Unreadable; }

        GameMode mode;
        try
        {
            // This is the current user's hive, so the reading belongs to whoever runs the app.
            using var key = Registry.CurrentUser.OpenSubKey(GameModeKey);
            mode = GameModeFrom(true, key?.GetValue(GameModeValue));
        }
        catch { mode = GameMode.Unreadable; }

        // Only records that load as Ok count. The out value is paired with the load result for
        // ChangedBy.
        var changedBy = ChangedBy(m => (MainWindow.RegOpt.ReadVerifiedRecord(m, out var mb), mb));
        // Current is evaluated twice, but it is cached, so both uses see the same class. NameFor
        // skips the registry read when the class is Unknown.
        return new Reading(GameBarGate.Current, NameFor(GameBarGate.Current, GameBarGate.ReadProcessorName), policy, mode, changedBy);
    }

    /// <summary>
    /// The CPU name is read only when the CPU's class is known.
    /// </summary>
    internal static string? NameFor(GameBarGate.Cpu cpu, Func<string?> read) => cpu != GameBarGate.Cpu.Unknown ? read() : null;
}
