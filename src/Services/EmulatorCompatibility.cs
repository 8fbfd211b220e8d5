namespace TelneVia.Services;

// Whether the Android emulators on our page run with Windows virtualization turned on.
// Hand-kept: each row is a vendor statement, giving the page's title, its address and
// the date it carries.
internal static class EmulatorCompatibility
{
    /// <summary>
    /// The day the vendor pages backing every row below were checked. Bump it only when
    /// the rows are re-checked.
    /// </summary>
    public static readonly DateTime CheckedOn = new(2026, 10, 21);

    /// <summary>
    /// Declaration order is not a ranking; StanceText maps any value other than the two named ones
    /// to the "disagree" wording, so a new member needs its own case there.
    /// </summary>
    internal enum Stance { VendorPagesDisagree, AsksForItOff, RunsWithItOn }

    /// <summary>
    /// The default arm also catches VendorPagesDisagree and any out-of-range cast value, so every
    /// Stance yields display text.
    /// </summary>
    internal static string StanceText(Stance s) => s switch
    {
        Stance.AsksForItOff => "Asks for it off",
        Stance.RunsWithItOn => "Runs with it on",
        _                   => "Vendor pages disagree",
    };

    /// <summary>
    /// One emulator, one source. <paramref name="Says"/> paraphrases; <paramref name="SourceTitle"/>
    /// names the page, <paramref name="SourceDated"/> dates it, <paramref name="SourceUrl"/> opens it.
    /// </summary>
    internal sealed record Row(
        string Emulator, Stance Stance, string Says,
        string SourceTitle, string SourceUrl, string SourceDated,
        string? AlsoTitle = null, string? AlsoUrl = null, string? AlsoDated = null);

    /// <summary>
    /// The rows, in reading order.
    /// </summary>
    public static readonly IReadOnlyList<Row> Rows = new Row[]
    {
        new(
            Emulator:   "GameLoop",
            Stance:     Stance.AsksForItOff,
            Says:       "Asks you to turn off Hyper-V, Virtual Machine Platform and Windows Hypervisor Platform",
            SourceTitle: "GameLoop: Fix Incompatible Hyper-V Detection",
            SourceUrl:  "https://www.gameloop.com/blog/faqs/fix-incompatible-hyperv-detection",
            SourceDated: "11 Apr 2023"),

        new(
            Emulator:   "BlueStacks 5",
            Stance:     Stance.RunsWithItOn,
            Says:       "Runs with Hyper-V on from version 5.20; its Hyper-V builds install automatically",
            SourceTitle: "BlueStacks: System requirements for BlueStacks 5 on Hyper-V enabled Windows 10 and 11",
            SourceUrl:  "https://support.bluestacks.com/hc/en-us/articles/4415238471053",
            SourceDated: "updated 25 Sep 2026"),

        new(
            Emulator:   "LDPlayer 9",
            Stance:     Stance.VendorPagesDisagree,
            Says:       "LDPlayer's pages disagree: a 2022 note says LDPlayer 9 works with Hyper-V; a March 2026 article announces a new Hyper-V-compatible version",
            SourceTitle: "LDPlayer: Hyper-V compatible version",
            SourceUrl:  "https://www.ldplayer.net/support/ldplayer-hyper-v-compatible-version.html",
            SourceDated: "12 Mar 2026",
            AlsoTitle:  "LDPlayer: version history and release notes (the LDPlayer 9 launch note)",
            AlsoUrl:    "https://www.ldplayer.net/other/version-history-and-release-notes.html",
            AlsoDated:  "20 Jul 2022"),

        new(
            Emulator:   "MuMu Player 12",
            Stance:     Stance.VendorPagesDisagree,
            Says:       "MuMu's pages disagree: its help page says turn off Hyper-V and Memory Integrity; a 2022 release note says it runs with Hyper-V on",
            SourceTitle: "MuMu: Disable Hyper-V and turn off core isolation",
            SourceUrl:  "https://www.mumuplayer.com/help/win/disable-hyper-v-core-isolation.html",
            SourceDated: "7 Jul 2025",
            AlsoTitle:  "MuMu: release notes (MuMu Player X V12.0.0.111, \"run when Hyper-V is activated\")",
            AlsoUrl:    "https://www.mumuplayer.com/update/android11/index_4.html",
            AlsoDated:  "13 Jul 2022"),
    };

    // Only these hosts, over HTTPS, may be opened from the emulator rows.
    internal static readonly IReadOnlyList<string> VendorHosts = new[]
    {
        "www.gameloop.com", "support.bluestacks.com", "www.ldplayer.net", "www.mumuplayer.com",
    };

    internal static bool MayOpen(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && VendorHosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase);
}
