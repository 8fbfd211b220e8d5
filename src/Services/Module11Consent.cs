using System;
using Microsoft.Win32;

namespace TelneVia.Services;

/// <summary>
/// Module 11's Riot Vanguard note: Vanguard can refuse to start its games while
/// Memory Integrity (VBS/HVCI) is off. This class reads whether Vanguard's kernel
/// driver service is installed and supplies the sentence shown for that state.
/// The decision logic (ReadVanguard(func), VanguardSentence) is testable; the
/// default overload reads the registry.
/// </summary>
internal static class Module11Consent
{
    /// <summary>
    /// Path relative to HKLM, unlike the "HKLM\"-prefixed paths in the backup record.
    /// </summary>
    internal const string VgkServiceKey = @"SYSTEM\CurrentControlSet\Services\vgk"; // Vanguard's kernel driver service

    /// <summary>
    /// Unreadable is the default value, so an unset result reads as unknown, never as absent.
    /// </summary>
    internal enum Vanguard { Unreadable, Absent, Present }

    /// Honest about failure: when the key can't be read, return Unreadable
    /// rather than asserting Absent.
    internal static Vanguard ReadVanguard(Func<bool> keyExists)
    {
        // Any exception from the probe, such as denied access, maps to Unreadable so the caller
        // never hears Absent without a successful read.
        try { return keyExists() ? Vanguard.Present : Vanguard.Absent; }
        catch { return Vanguard.Unreadable; }
    }

    internal static Vanguard ReadVanguard() => ReadVanguard(() =>
    {
        // Only the key's existence is checked; its values are not read, and a missing key returns
        // null rather than throwing.
        using var k = Registry.LocalMachine.OpenSubKey(VgkServiceKey);
        return k != null;
    });

    /// The Vanguard sentence: stated plainly when Vanguard is installed, stated
    /// conditionally when the read failed, none when Vanguard is absent.
    internal static string? VanguardSentence(Vanguard v) => v switch
    {
        Vanguard.Present => "Riot Vanguard is installed on this PC. Vanguard can refuse to start " +
                            "Valorant and League of Legends while Memory Integrity (VBS/HVCI) is " +
                            "off (Riot error VAN: RESTRICTION 5), so those games may not start " +
                            "until you undo VBS/HVCI + Spectre Disable in History.",
        Vanguard.Unreadable => "If Riot Vanguard is installed (Valorant, League of Legends), it can refuse " +
                               "to start those games while Memory Integrity (VBS/HVCI) is off (Riot error " +
                               "VAN: RESTRICTION 5), so they may not start until you undo VBS/HVCI + " +
                               "Spectre Disable in History.",
        _ => null
    };
}
