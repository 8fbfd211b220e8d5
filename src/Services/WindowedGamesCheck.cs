using Microsoft.Win32;

namespace TelneVia.Services;

/// <summary>
/// The read-only Game Mode card for windowed games: Windows' own graphics settings for games in a
/// window or borderless (optimizations for windowed games, variable refresh and Auto HDR), as the
/// current user has them in <c>DirectXUserGlobalSettings</c>. Nothing here changes any of them.
/// </summary>
internal static class WindowedGamesCheck
{
    internal enum Setting { Unreadable, WindowsDefault, Off, On }

    /// <summary>The three switches, each as DirectX's settings string holds it.</summary>
    internal sealed record Reading(Setting Optimizations, Setting VariableRefresh, Setting AutoHdr);

    /// <summary>
    /// What the settings string says. A value that is not a string, or a key that cannot be
    /// read, reads as unreadable; a missing value leaves every switch at Windows' default.
    /// </summary>
    internal static Reading From(bool read, object? value)
    {
        // DirectX writes a string; anything else is not a list this card can read.
        if (!read || value is not (null or string))
            return new(Setting.Unreadable, Setting.Unreadable, Setting.Unreadable);
        var global = value as string;
        return new(SettingFrom(global, GpuPreferenceString.WindowedGamesKey),
                   SettingFrom(global, GpuPreferenceString.VrrKey),
                   SettingFrom(global, GpuPreferenceString.AutoHdrKey));
    }

    /// <summary>
    /// One "Key=value" entry: 1 is on and 0 is off. An absent entry is Windows' default, since
    /// DirectX removes an entry rather than storing the default; any other value is unreadable.
    /// </summary>
    internal static Setting SettingFrom(string? global, string key) => GpuPreferenceString.Get(global, key) switch
    {
        null => Setting.WindowsDefault,
        "1" => Setting.On,
        "0" => Setting.Off,
        _ => Setting.Unreadable,
    };

    internal static string SettingText(Setting s) => s switch
    {
        Setting.On => "On",
        Setting.Off => "Off",
        Setting.WindowsDefault => "Windows default",
        _ => "Couldn't read",
    };

    /// <summary>The card's rows, in the order Windows' Graphics settings page lists them.</summary>
    internal static IReadOnlyList<VirtualizationCheck.Row> Rows(Reading r) => new[]
    {
        new VirtualizationCheck.Row("Optimizations", SettingText(r.Optimizations),
            "Optimizations for windowed games, in Settings › System › Display › Graphics: lets DirectX 10 and 11 " +
            "games in a window or borderless present the way full-screen games do"),
        new VirtualizationCheck.Row("Variable refresh", SettingText(r.VariableRefresh),
            "Variable refresh rate, in Settings › System › Display › Graphics: lets games that don't support it " +
            "themselves use the display's variable refresh"),
        new VirtualizationCheck.Row("Auto HDR", SettingText(r.AutoHdr),
            "Auto HDR, in Settings › System › Display › Graphics: shows supported SDR games in HDR on an HDR display"),
    };

    /// <summary>The card's one-line summary, by the windowed games switch.</summary>
    internal static string Summary(Reading r) => r.Optimizations switch
    {
        Setting.On => "Windows' optimizations for windowed games are on.",
        Setting.Off => "Windows' optimizations for windowed games are off.",
        Setting.WindowsDefault => "Not set, so Windows uses its own default for windowed games.",
        _ => "We couldn't read Windows' graphics settings.",
    };

    /// <summary>
    /// Reads the current user's DirectX settings string and changes nothing. A missing key reads
    /// as Windows' default; only an exception reads as unreadable.
    /// </summary>
    internal static Reading Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GpuPreferenceString.KeyPath);
            return From(true, key?.GetValue(GpuPreferenceString.GlobalValueName));
        }
        catch { return From(false, null); }
    }
}
