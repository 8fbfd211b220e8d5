/*
 * Finds where six known Android emulators are installed. Scan first reads the uninstall entries of
 * the machine and the current user into a map from short keys to install folders. For each
 * emulator it tries those keys, then falls back to probing fixed folder names under each fixed
 * drive's Program Files folders and two local app-data folders. A folder is accepted only after
 * VerifyExeExists finds one of that emulator's marker executables, where it has any. The out flag
 * turns false when a registry view or the drive list can not be read, so an emulator that is not
 * found may still be installed.
 */
using Microsoft.Win32;
using System.IO;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Holds no state between calls: each Scan builds its tables again and reads the registry and the
/// disk afresh.
/// </summary>
public static class EmulatorScanner
{
    /// <summary>
    /// The emulators the scanner knows about.
    /// </summary>
    public static readonly string[] SupportedNames =
    [
        "GameLoop", "BlueStacks 5", "LDPlayer", "Nox Player", "MEmu", "MuMu Player 12"
    ];

    /// <summary>
    /// Returns one entry for each emulator in the fixed order below, found or not, so callers must
    /// check IsDetected before they use Path.
    /// </summary>
    public static List<EmulatorInfo> Scan(out bool complete)
    {
        complete = true;
        // The hint tables below are keyed by these Name values. An emulator with no matching key
        // is skipped by the registry pass or the fallback. With no exeHints entry, any existing
        // folder is accepted.
        var results = new List<EmulatorInfo>
        {
            new() { Name = "GameLoop",       ProcessName = "AndroidEmulatorEn.exe" },
            new() { Name = "BlueStacks 5",   ProcessName = "HD-Player.exe" },
            new() { Name = "LDPlayer",       ProcessName = "dnplayer.exe" },
            new() { Name = "Nox Player",     ProcessName = "Nox.exe" },
            new() { Name = "MEmu",           ProcessName = "MEmu.exe" },
            new() { Name = "MuMu Player 12", ProcessName = "MuMuPlayer.exe" },
        };

        // Pass 1: Registry auto-detect
        var detectedPaths = GetInstalledEmulatorPaths(ref complete);

        // Pass 2: Filesystem scan
        // Build multi-directory search list: Program Files + AppData
        string[] drives;
        try
        {
            // Only fixed drives that report ready are searched, so removable and network drives
            // are left out.
            drives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Select(d => d.Name.TrimEnd('\\'))
                .ToArray();
        }
        catch
        {
            // With no drive list the Program Files probes are skipped, but the two app-data
            // folders below are still searched.
            drives = [];
            complete = false;
        }

        // Order matters because the first verified folder wins: drives in enumeration order, each
        // with Program Files before Program Files (x86), then Tencent, then Netease.
        var searchDirs = new List<string>();
        foreach (var drive in drives)
        {
            searchDirs.Add(Path.Combine(drive, "Program Files"));
            searchDirs.Add(Path.Combine(drive, "Program Files (x86)"));
        }
        // AppData paths (common for emulators that don't use Program Files)
        searchDirs.Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Tencent"));
        searchDirs.Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Netease"));

        // Folder names tried under each search folder, in order. A name with a backslash is a
        // nested folder combined onto the search folder as one relative path.
        var folderHints = new Dictionary<string, string[]>
        {
            ["GameLoop"]       = ["TxGameAssistant", "GameLoop", "Tencent\\GameLoop"],
            ["BlueStacks 5"]   = ["BlueStacks_nxt", "BlueStacks 5", "BlueStacks X"],
            ["LDPlayer"]       = ["LDPlayer", "LDPlayer9", "LDPlayer4", "leidian"],
            ["Nox Player"]     = ["Nox", "bignox", "Nox\\bin"],
            ["MEmu"]           = ["Microvirt", "MEmu", "Microvirt\\MEmu"],
            ["MuMu Player 12"] = ["MuMu Player 12", "MuMuPlayerGlobal-12.0", "Netease\\MuMu Player 12", "Netease\\MuMuPlayer",
                                  "Netease\\MuMuPlayerGlobal-12.0", "MuMuPlayer-12.0", "MuMu Player"],
        };
        // Marker files: any one of them, in the folder itself or in one of its direct subfolders,
        // confirms the folder.
        var exeHints = new Dictionary<string, string[]>
        {
            ["GameLoop"]       = ["AndroidEmulatorEn.exe", "AndroidEmulator.exe", "AppMarket.exe"],
            ["BlueStacks 5"]   = ["HD-Player.exe", "BlueStacks X.exe"],
            ["LDPlayer"]       = ["dnplayer.exe", "LDPlayer.exe"],
            ["Nox Player"]     = ["Nox.exe", "NoxPlayer.exe"],
            ["MEmu"]           = ["MEmu.exe", "MEmuConsole.exe"],
            ["MuMu Player 12"] = ["MuMuPlayer.exe", "MuMuManager.exe", "Nemumanager.exe"],
        };
        // Keys into the map from GetInstalledEmulatorPaths, tried in order. The map compares keys
        // ignoring case.
        var registryHints = new Dictionary<string, string[]>
        {
            ["GameLoop"]       = ["gameloop", "txgameassistant", "tencent gaming"],
            ["BlueStacks 5"]   = ["bluestacks", "bluestack"],
            ["LDPlayer"]       = ["ldplayer", "leidian"],
            ["Nox Player"]     = ["nox", "bignox"],
            ["MEmu"]           = ["memu", "microvirt"],
            ["MuMu Player 12"] = ["mumu", "netease", "nemumanager"],
        };

        foreach (var emu in results)
        {
            // Resolve from the registry-detected install root.
            // Detection is name-substring based, so every candidate is
            // verified by the marker-exe check before it is accepted.
            if (registryHints.TryGetValue(emu.Name, out var hints))
            {
                foreach (var hint in hints)
                {
                    // For example, for BlueStacks 5 the key "bluestacks" is present when any
                    // uninstall entry contains "bluestack", and its folder is accepted only if
                    // HD-Player.exe or BlueStacks X.exe sits in it or one level down.
                    if (detectedPaths.TryGetValue(hint, out var path)
                        && !string.IsNullOrEmpty(path)
                        && VerifyExeExists(path, exeHints.GetValueOrDefault(emu.Name)))
                    {
                        emu.IsDetected = true;
                        emu.Path = path;
                        // The first verified key wins; the keys after it are not checked.
                        break;
                    }
                }
            }

            // Fallback: filesystem scan across all common install drives + dirs
            if (!emu.IsDetected && folderHints.TryGetValue(emu.Name, out var folders))
            {
                // Runs only when the registry pass found nothing. Search folders are the outer
                // loop, so an earlier search folder beats a better folder name in a later one.
                foreach (var dir in searchDirs)
                {
                    try
                    {
                        // Absent search folders are common, for example Netease on most machines,
                        // and are passed over quietly.
                        if (!Directory.Exists(dir)) continue;
                        foreach (var folder in folders)
                        {
                            var full = Path.Combine(dir, folder);
                            if (Directory.Exists(full)
                                && VerifyExeExists(full, exeHints.GetValueOrDefault(emu.Name)))
                            {
                                emu.IsDetected = true;
                                emu.Path = full;
                                // This break leaves only the folder-name loop; the check after the
                                // try leaves the search-folder loop.
                                break;
                            }
                        }
                    }
                    catch
                    {
                        // A failure in one search folder moves on to the next and does not lower
                        // the out flag.
                        continue;
                    }
                    if (emu.IsDetected) break;
                }
            }
        }
        // Undetected entries keep their initial state from the list built at the top.
        return results;
    }

    // Verify the folder actually contains the emulator executable. Prevents
    // false positives where a keyword (e.g. "Nox") matches an unrelated folder.
    private static bool VerifyExeExists(string directory, string[]? exeNames)
    {
        try
        {
            if (!Directory.Exists(directory)) return false;
            // No marker list means the folder's existence alone is enough.
            if (exeNames == null || exeNames.Length == 0) return true;
            // Only the folder and its direct subfolders are checked, not deeper ones. Any
            // exception, such as a denied subfolder listing, ends in false.
            foreach (var exe in exeNames)
                if (File.Exists(Path.Combine(directory, exe))) return true;
            // The exe may also sit one level deeper.
            foreach (var sub in Directory.GetDirectories(directory))
                foreach (var exe in exeNames)
                    if (File.Exists(Path.Combine(sub, exe))) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Reads every uninstall entry once and resolves all emulators in a
    /// single pass. Returns a dictionary from hint key (lowercased) to the
    /// install directory.
    /// </summary>
    private static Dictionary<string, string> GetInstalledEmulatorPaths(ref bool complete)
    {
        // Keys are the six short names written below. Lookups from Scan ignore case.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The 64-bit view is read before the WOW6432Node view. Because TryAdd keeps the first
        // value, its entries win.
        foreach (var uninstallKey in new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",           // HKLM (x64)
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" // HKLM (x86 view)
        })
        {
            try
            {
                using var parent = Registry.LocalMachine.OpenSubKey(uninstallKey);
                // A missing key is skipped without lowering the out flag, since there is simply
                // nothing installed there.
                if (parent == null) continue;
                foreach (var subName in parent.GetSubKeyNames())
                {
                    try
                    {
                        using var item = parent.OpenSubKey(subName);
                        if (item == null) continue;
                        var displayName = item.GetValue("DisplayName")?.ToString() ?? "";
                        var installLoc  = item.GetValue("InstallLocation")?.ToString() ?? "";
                        var displayIcon = item.GetValue("DisplayIcon")?.ToString() ?? "";
                        // Entries without a DisplayName are never matched.
                        if (string.IsNullOrEmpty(displayName)) continue;
                        // If InstallLocation is empty, try to derive it from DisplayIcon
                        // e.g. "X:\Tencent\GameLoop\appmarket\AppMarket.exe" → "X:\Tencent\GameLoop\appmarket"
                        string? installDir;
                        // InstallLocation is preferred. Otherwise the folder of DisplayIcon is
                        // used once quotes are trimmed, for example
                        // "\"D:\\Emu\\Nox\\bin\\Nox.exe\"" gives "D:\\Emu\\Nox\\bin".
                        if (string.IsNullOrEmpty(installLoc))
                        {
                            if (string.IsNullOrEmpty(displayIcon))
                                installDir = "";
                            else
                                installDir = System.IO.Path.GetDirectoryName(displayIcon.Trim('"')) ?? "";
                        }
                        else
                        {
                            installDir = installLoc;
                        }
                        // An entry with no derivable folder is dropped even when its name matches.
                        if (string.IsNullOrEmpty(installDir)) continue;

                        // Both the display name and the subkey name are matched, so a product
                        // whose display name is localised can still match by its key name.
                        var lowerDn = displayName.ToLowerInvariant();
                        var lowerSn = subName.ToLowerInvariant();

                        // The first entry that matches a hint key keeps it.
                        foreach (var s in new[] { lowerDn, lowerSn })
                        {
                            // A single entry can fill several keys if its name holds several
                            // markers. Which entry fills a key depends on subkey enumeration
                            // order.
                            if (s.Contains("gameloop") || s.Contains("txgame"))
                                result.TryAdd("gameloop", installDir);
                            if (s.Contains("bluestack"))
                                result.TryAdd("bluestacks", installDir);
                            if (s.Contains("ldplayer") || s.Contains("leidian"))
                                result.TryAdd("ldplayer", installDir);
                            // Nox needs "player" or "app" as well: "Nox App Player" matches, while
                            // a name that only contains "nox" does not.
                            if (s.Contains("nox") && (s.Contains("player") || s.Contains("app")))
                                result.TryAdd("nox", installDir);
                            if (s.Contains("memu") || s.Contains("microvirt"))
                                result.TryAdd("memu", installDir);
                            if (s.Contains("mumu") || s.Contains("nemu"))
                                result.TryAdd("mumu", installDir);
                        }
                    }
                    catch
                    {
                        // this subkey failed; the ones after it are still read.
                    }
                }
            }
            catch
            {
                // The whole view is unreadable.
                complete = false;
            }
        }

        // Also scan HKCU (per-user installs)
        try
        {
            // Per-user entries come last, so machine-wide entries win any shared key.
            using var userKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (userKey != null)
                foreach (var sub in userKey.GetSubKeyNames())
                    try
                    {
                        using var item = userKey.OpenSubKey(sub);
                        var displayName = item?.GetValue("DisplayName")?.ToString() ?? "";
                        var installLoc  = item?.GetValue("InstallLocation")?.ToString() ?? "";
                        // Unlike the machine pass, this one uses no DisplayIcon fallback and
                        // ignores subkey names.
                        if (string.IsNullOrEmpty(displayName) || string.IsNullOrEmpty(installLoc)) continue;
                        var lowerDn = displayName.ToLowerInvariant();
                        if (lowerDn.Contains("mumu") || lowerDn.Contains("nemu")) { result.TryAdd("mumu", installLoc); }
                        if (lowerDn.Contains("gameloop")) { result.TryAdd("gameloop", installLoc); }
                        if (lowerDn.Contains("bluestack")) { result.TryAdd("bluestacks", installLoc); }
                        if (lowerDn.Contains("ldplayer")) { result.TryAdd("ldplayer", installLoc); }
                        // Here "nox" alone is enough, with no "player" or "app" check. GameLoop
                        // needs "gameloop" but not "txgame".
                        if (lowerDn.Contains("nox")) { result.TryAdd("nox", installLoc); }
                        if (lowerDn.Contains("memu")) { result.TryAdd("memu", installLoc); }
                    }
                    catch { }
        }
        catch
        {
            // The current user's uninstall key could not be read, so a
            // per-user install may have been missed.
            complete = false;
        }

        // A key is absent when no readable entry matched it; Scan then relies on the folder
        // fallback.
        return result;
    }
}
