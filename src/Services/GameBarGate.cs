using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TelneVia.Services;

/// <summary>
/// Decides whether Game Bar is ours to close. On a two-CCD Ryzen X3D, AMD's driver uses
/// Game Bar to keep a game on its V-Cache cores, so Game Bar is left alone there. It is also
/// left alone when the CPU's name cannot be read.
/// </summary>
internal static class GameBarGate
{
    internal enum Cpu { Unknown, Other, DualCcdX3D }

    internal const string ProcessorKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
    internal const string ProcessorValue = "ProcessorNameString";

    // "Ryzen 9" plus an X3D model number
    private static readonly Regex Ryzen9 = new(@"\bRyzen\s+9\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Four digits, an optional H, then X3D and optional digits. "7950X3D" and "7945HX3D" match.
    /// "5800X3D" also matches, but a Ryzen 7 fails the Ryzen 9 test and becomes Other.
    /// </summary>
    private static readonly Regex X3DModel = new(@"\b\d{4}H?X3D\d*\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Pure classification. An empty or placeholder name is Unknown. A Ryzen 9 with an X3D
    /// model number is DualCcdX3D. Every other name is Other.
    /// </summary>
    internal static Cpu Classify(string? processorName)
    {
        var name = (processorName ?? "").Trim();
        // These placeholder strings are treated like an empty name. Matching them as Other would
        // let Game Bar be closed on a CPU that was never identified.
        if (name.Length == 0 || name.Equals("Detecting...", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Detection failed", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Unknown CPU", StringComparison.OrdinalIgnoreCase))
            return Cpu.Unknown;

        // Both patterns must match. Either one alone classes the CPU as Other.
        if (!Ryzen9.IsMatch(name) || !X3DModel.IsMatch(name))
            return Cpu.Other;

        return Cpu.DualCcdX3D;
    }

    /// <summary>
    /// Whether BRUTAL leaves Game Bar alone. That is the case on a dual-CCD X3D and on a CPU
    /// whose name could not be read. Only a CPU classed as Other lets Game Bar be closed.
    /// </summary>
    internal static bool LeavesGameBarAlone(Cpu cpu) => cpu != Cpu.Other;

    /// <summary>
    /// This overload uses the cached or test-overridden class, never a fresh read.
    /// </summary>
    internal static bool LeavesGameBarAlone() => LeavesGameBarAlone(Current);

    /// <summary>
    /// True for the Game Bar background processes, which are the ones whose names start with
    /// "GameBar".
    /// </summary>
    internal static bool IsGameBarProcess(string? name)
        => (name ?? "").Trim().StartsWith("GameBar", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Anything other than DualCcdX3D gets the "couldn't read" wording, so callers pass only
    /// classes that leave Game Bar alone.
    /// </summary>
    internal static string Reason(Cpu cpu) => cpu == Cpu.DualCcdX3D
        ? "Xbox Game Bar, which AMD's driver uses on this two-CCD Ryzen X3D to keep a game on its V-Cache cores"
        : "Xbox Game Bar (we couldn't read this CPU's name to rule out a two-CCD Ryzen X3D)";

    /// <summary>
    /// When this is set, Current returns it without touching the registry or the Lazy.
    /// </summary>
    internal static Cpu? MachineOverrideForTests { get; set; }

    /// <summary>
    /// The name is read and classified at most once per process. A failed first read stays Unknown
    /// until the app restarts.
    /// </summary>
    private static readonly Lazy<Cpu> _current = new(() => Classify(ReadProcessorName()));

    /// <summary>
    /// This machine's CPU class, read once. Tests can override it.
    /// </summary>
    internal static Cpu Current => MachineOverrideForTests ?? _current.Value;

    /// <returns>null when the value cannot be read.</returns>
    internal static string? ReadProcessorName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ProcessorKey);
            // A value that is not a string gives null, which Classify turns into Unknown.
            return key?.GetValue(ProcessorValue) as string;
        }
        catch { return null; }
    }
}
