/*
 * Finds which catalog games are installed on a Windows PC by reading launcher data and the
 * registry, then marks each matching profile with its folder and source. ScanInstalledGames clones
 * the built-in catalog and builds lookup tables from four launcher sources plus the registry
 * uninstall list. It then matches profiles in two passes: launcher stores first, then a name-based
 * uninstall fallback that may not take any folder a launcher match already holds. The static
 * matching helpers change the profile passed in and can also be called directly through
 * MatchInstall. Progress and per-source counts go out through OnLog, and the result is handed to
 * PcInstallIndex.Publish before it is returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TelneVia.Services
{
    public class PcGameScanner
    {
        /// <summary>
        /// Raised on the scanning thread for each progress or failure message; with no subscriber,
        /// Log does nothing.
        /// </summary>
        public event Action<string>? OnLog;
        private void Log(string msg) => OnLog?.Invoke(msg);

        public List<Models.PcGameProfile> ScanInstalledGames()
        {
            // Fresh catalog snapshot every rescan — otherwise a second scan on the
            // same session sees the previous results and marks everything installed.
            var profiles = Models.PcGameProfile.BuiltInProfiles.Select(p => p.CloneDefinition()).ToList();
            // Each scanner catches its own failures and returns whatever it gathered, possibly
            // nothing, so one broken source does not stop the others from being read.
            var steamApps = ScanSteam();
            var epicApps = ScanEpic();
            var gogApps = ScanGog();
            // OfType drops profiles whose RiotKey is null, so only keys the catalog declares are
            // probed on disk.
            var riotApps = ScanRiot(profiles.Select(p => p.RiotKey).OfType<string>());
            var uninstallApps = ScanUninstallRegistry();

            // Two passes, authoritative launcher stores first: a fallback must never
            // steal a folder that another catalog profile legitimately owns (Warzone's
            // "Call of Duty" name would otherwise match the Modern Warfare II folder).
            var found = 0;
            // Install paths of launcher-store matches; the fallback pass treats any uninstall
            // entry overlapping one of these as already taken.
            var launcherFolders = new List<string>();
            foreach (var profile in profiles)
            {
                if (MatchAuthoritative(profile, steamApps, epicApps, gogApps, riotApps))
                {
                    found++;
                    launcherFolders.Add(profile.InstallPath);
                }
            }
            // Only profiles the first pass left uninstalled get the fallback. Folders won in this
            // pass are not added to launcherFolders, so two fallback profiles can both match the
            // same uninstall entry.
            foreach (var profile in profiles.Where(p => !p.IsInstalled))
            {
                if (MatchUninstall(profile, uninstallApps, launcherFolders))
                    found++;
            }

            // found counts matches from both passes; a profile matched in the first pass is
            // filtered out of the second, so it is never counted twice.
            Log($"Scan complete: {found} of {profiles.Count} games found installed");
            // Publish the shared install index on every scan, success or not, so a
            // failed launcher discovery can't leave the UI on a stale index.
            PcInstallIndex.Publish(profiles, DateTime.UtcNow);
            return profiles;
        }

        /// <summary>Launcher stores first, then the registry-uninstall fallback.</summary>
        internal static bool MatchInstall(Models.PcGameProfile profile,
            IReadOnlyDictionary<int, string> steamApps,
            IReadOnlyDictionary<string, string> epicApps,
            IReadOnlyDictionary<string, string> gogApps,
            IReadOnlyDictionary<string, string> riotApps,
            IEnumerable<(string Name, string Path)> uninstallApps,
            IReadOnlyCollection<string>? claimedElsewhere = null)
        {
            // A null claimedElsewhere becomes an empty list, so a direct single-profile call gets
            // fallback matching with no folder treated as taken.
            if (MatchAuthoritative(profile, steamApps, epicApps, gogApps, riotApps))
                return true;
            return MatchUninstall(profile, uninstallApps, claimedElsewhere ?? Array.Empty<string>());
        }

        /// <summary>Launcher-store discovery (Steam/Epic/GOG/Riot) — authoritative.</summary>
        internal static bool MatchAuthoritative(Models.PcGameProfile profile,
            IReadOnlyDictionary<int, string> steamApps,
            IReadOnlyDictionary<string, string> epicApps,
            IReadOnlyDictionary<string, string> gogApps,
            IReadOnlyDictionary<string, string> riotApps)
        {
            // Steam is tried for any profile with a positive app id, whatever its Launcher,
            // because the id is an exact key; when both would match, it also wins over the
            // profile's own launcher.
            if (profile.SteamAppId > 0 && steamApps.TryGetValue(profile.SteamAppId, out var steamDir))
            {
                profile.IsInstalled = true;
                profile.InstallPath = steamDir;
                profile.FoundVia = Models.GameLauncher.Steam;
                return true;
            }
            // Launcher stores are matched against the profile's OWN launcher only:
            // libraries are portable across stores, so a Steam-only game's name can
            // equal an Epic/GOG entry whose game is NOT installed.
            if (profile.Launcher == Models.GameLauncher.Epic
                && LookupByName(epicApps, profile) is { } epicDir)
            {
                profile.IsInstalled = true;
                profile.InstallPath = epicDir;
                profile.FoundVia = Models.GameLauncher.Epic;
                return true;
            }
            if (profile.Launcher == Models.GameLauncher.GOG
                && LookupByName(gogApps, profile) is { } gogDir)
            {
                profile.IsInstalled = true;
                profile.InstallPath = gogDir;
                profile.FoundVia = Models.GameLauncher.GOG;
                return true;
            }
            // Riot is matched by key rather than by name; ScanRiot builds riotApps with a
            // case-insensitive comparer, so key case does not matter.
            if (profile.Launcher == Models.GameLauncher.Riot && !string.IsNullOrEmpty(profile.RiotKey)
                && riotApps.TryGetValue(profile.RiotKey, out var riotDir))
            {
                profile.IsInstalled = true;
                profile.InstallPath = riotDir;
                profile.FoundVia = Models.GameLauncher.Riot;
                return true;
            }
            return false;
        }

        /// <summary>Registry-uninstall fallback (Xbox / standalone installers), gated.</summary>
        internal static bool MatchUninstall(Models.PcGameProfile profile,
            IEnumerable<(string Name, string Path)> uninstallApps,
            IReadOnlyCollection<string> claimedElsewhere)
        {
            // The first qualifying entry in list order wins; when the list comes from
            // ScanUninstallRegistry, native uninstall entries come before Wow6432Node ones. Unlike
            // the launcher matches, FoundVia is not set here.
            foreach (var (uninstallName, installLocation) in uninstallApps)
            {
                if (!UninstallNameMatches(uninstallName, profile))
                    continue;
                // Never steal a folder another profile already owns (Warzone vs MW2).
                if (claimedElsewhere.Any(other => FoldersOverlap(installLocation, other)))
                    continue;
                profile.IsInstalled = true;
                profile.InstallPath = installLocation;
                return true;
            }
            return false;
        }

        /// <summary>True when the two paths are the same folder, or one contains the other.</summary>
        internal static bool FoldersOverlap(string? a, string? b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                return false;
            var fa = NormalizeFolder(a);
            var fb = NormalizeFolder(b);
            if (fa is null || fb is null)
                return true; // unparseable path — claim it, never leave the fallback open
            // The appended backslash keeps sibling prefixes apart: C:\Games\Sim and C:\Games\Sim2
            // do not overlap, while C:\Games\Sim\Data lies inside C:\Games\Sim and does.
            return fa.Equals(fb, StringComparison.OrdinalIgnoreCase)
                || fa.StartsWith(fb + @"\", StringComparison.OrdinalIgnoreCase)
                || fb.StartsWith(fa + @"\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Canonical form (resolved + trimmed); <c>null</c> when unparseable.</summary>
        internal static string? NormalizeFolder(string p)
        {
            // GetFullPath resolves relative segments, and resolves relative paths against the
            // current directory. Trailing separators are trimmed, so C:\Games\ and C:\Games
            // compare equal. A drive root becomes C:, which then overlaps every path on that drive
            // because C:\ prefixes them.
            try { return Path.GetFullPath(p.Trim()).Replace('/', '\\').TrimEnd('\\'); }
            catch { return null; }
        }

        private static string? LookupByName(IReadOnlyDictionary<string, string> apps, Models.PcGameProfile profile)
        {
            // Tries the catalog name, then each alternative name in order. The Epic and GOG tables
            // compare case-insensitively, so a difference in case still hits but any other
            // spelling difference misses.
            if (apps.TryGetValue(profile.Name, out var path))
                return path;
            foreach (var alt in profile.AltNames)
            {
                if (apps.TryGetValue(alt, out path))
                    return path;
            }

            return null;
        }

        private static bool UninstallNameMatches(string displayName, Models.PcGameProfile profile)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                return false;

            // Folder-gated profiles ("Xbox Game Bar") define the name EXACTLY — word
            // containment would re-claim "Game Bar Gaming Overlay", re-opening the
            // managed screenshot folder even when Game Bar isn't installed.
            if (profile.RequireInstallPath)
            {
                // Exact match only, ignoring case and surrounding whitespace, against the catalog
                // name or any alternative name.
                return new[] { profile.Name }.Concat(profile.AltNames)
                    .Any(n => string.Equals(n.Trim(), displayName.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            foreach (var name in new[] { profile.Name }.Concat(profile.AltNames))
            {
                // Containment runs both ways: a catalog name inside a longer entry (Space Sim 2
                // inside Space Sim 2 Deluxe Edition), or a shorter entry inside a catalog name.
                // Each side must be at least four characters before it is searched for, so tiny
                // strings cannot match widely.
                if (name.Length >= 4 && ContainsWord(displayName, name))
                    return true;
                if (displayName.Length >= 4 && ContainsWord(name, displayName))
                    return true;
            }

            foreach (var process in profile.ProcessNames)
            {
                // Strips a trailing .exe, so racer.exe is tested as racer; the five-character
                // minimum keeps short executable stems from matching unrelated entries.
                var proc = process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? process[..^4]
                    : process;
                if (proc.Length >= 5 && ContainsWord(displayName, proc))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Boundary-aware containment: the match must not be immediately surrounded
        /// by letters/digits. This blocks the classic false positives — "gta"
        /// inside "Montagta", "ow2" inside "show2", "rdr2" inside "xrdr2x".
        /// </summary>
        internal static bool ContainsWord(string haystack, string needle)
        {
            // An empty needle would be found at index 0 and could pass both boundary checks, so it
            // is rejected outright.
            if (needle.Length == 0) return false;
            // Restarting at i + 1 examines every occurrence, so a bad first hit does not hide a
            // good later one. In xsim sim with needle sim, index 1 fails the left bound, while
            // index 5 has a space before it and the string end after it, so it matches.
            for (int i = haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase); i >= 0;
                 i = haystack.IndexOf(needle, i + 1, StringComparison.OrdinalIgnoreCase))
            {
                int end = i + needle.Length;
                bool leftBound = i == 0 || !char.IsLetterOrDigit(haystack[i - 1]);
                bool rightBound = end >= haystack.Length || !char.IsLetterOrDigit(haystack[end]);
                if (leftBound && rightBound) return true;
            }
            return false;
        }

        /// <summary>
        /// Maps app id to full install folder for each Steam app manifest whose folder exists,
        /// across every library folder found.
        /// </summary>
        private Dictionary<int, string> ScanSteam()
        {
            var games = new Dictionary<int, string>();
            try
            {
                string? steamPath = null;
                // The Wow6432Node key is checked first, then the native one; an empty or missing
                // InstallPath ends the scan with no games.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Valve\Steam"))
                    steamPath = key?.GetValue("InstallPath") as string;
                if (steamPath == null)
                {
                    using var key2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam");
                    steamPath = key2?.GetValue("InstallPath") as string;
                }
                if (string.IsNullOrEmpty(steamPath)) return games;

                // Find library folders
                var libraryFile = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                if (!File.Exists(libraryFile)) return games;

                // The main installation's own steamapps folder is always searched, even when the
                // library file does not list it.
                var libraryPaths = new List<string> { Path.Combine(steamPath, "steamapps") };
                string vdfContent;
                try { vdfContent = File.ReadAllText(libraryFile); }
                catch { return games; }
                // The library file stores backslashes doubled, so C:\\Games becomes C:\Games
                // before steamapps is appended; only library folders that exist are kept.
                var pathMatches = Regex.Matches(vdfContent, @"""path""\s+""([^""]+)""");
                foreach (Match pm in pathMatches)
                {
                    var libPath = Path.Combine(pm.Groups[1].Value.Replace(@"\\", @"\"), "steamapps");
                    if (Directory.Exists(libPath))
                        libraryPaths.Add(libPath);
                }

                // Parse app manifests
                foreach (var lib in libraryPaths.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        foreach (var manifestFile in Directory.GetFiles(lib, "appmanifest_*.acf"))
                        {
                            // The per-manifest catch, and the per-library catch around it, skip
                            // one malformed manifest or unreadable folder without losing the rest;
                            // an appid too large for int.Parse also ends up here.
                            try
                            {
                                var content = File.ReadAllText(manifestFile);
                                var appIdMatch = Regex.Match(content, @"""appid""\s+""(\d+)""");
                                var installDirMatch = Regex.Match(content, @"""installdir""\s+""([^""]+)""");
                                if (appIdMatch.Success && installDirMatch.Success)
                                {
                                    var appId = int.Parse(appIdMatch.Groups[1].Value);
                                    var installDir = installDirMatch.Groups[1].Value;
                                    // installdir must name a single folder under common. Names
                                    // containing .. or invalid file-name characters are dropped,
                                    // and the resolved path must still start with the common root,
                                    // including its trailing separator.
                                    if (installDir.Contains("..") || installDir.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                                        continue;
                                    var commonRoot = Path.GetFullPath(Path.Combine(lib, "common")) + Path.DirectorySeparatorChar;
                                    var fullPath = Path.GetFullPath(Path.Combine(commonRoot, installDir));
                                    if (!fullPath.StartsWith(commonRoot, StringComparison.OrdinalIgnoreCase))
                                        continue;
                                    // Only folders present on disk count, and a later manifest
                                    // with the same app id overwrites an earlier one.
                                    if (Directory.Exists(fullPath))
                                        games[appId] = fullPath;
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                Log($"Steam: found {games.Count} installed games");
            }
            catch (Exception ex)
            {
                Log("Steam scan failed: " + ex.Message);
            }

            return games;
        }

        /// <summary>
        /// Maps display name to install location from the launcher's .item JSON manifests in the
        /// common application data folder.
        /// </summary>
        private Dictionary<string, string> ScanEpic()
        {
            var games = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var manifestDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Epic", "EpicGamesLauncher", "Data", "Manifests");
                if (!Directory.Exists(manifestDir)) return games;

                foreach (var file in Directory.GetFiles(manifestDir, "*.item"))
                {
                    try
                    {
                        var json = File.ReadAllText(file);
                        using var doc = JsonDocument.Parse(json);
                        var root = doc.RootElement;
                        var displayName = root.TryGetProperty("DisplayName", out var dn) ? dn.GetString() : null;
                        var installLocation = root.TryGetProperty("InstallLocation", out var il) ? il.GetString() : null;
                        // A missing flag counts as complete; a present but non-boolean value makes
                        // GetBoolean throw, and the per-file catch skips that manifest.
                        var isIncomplete = root.TryGetProperty("bIsIncompleteInstall", out var ii) && ii.GetBoolean();

                        // Incomplete installs are left out. The install location is not checked on
                        // disk, and when two manifests share a display name the one read later
                        // wins.
                        if (!string.IsNullOrEmpty(displayName) && !string.IsNullOrEmpty(installLocation) && !isIncomplete)
                            games[displayName] = installLocation;
                    }
                    catch { }
                }

                Log($"Epic: found {games.Count} installed games");
            }
            catch (Exception ex)
            {
                Log("Epic scan failed: " + ex.Message);
            }

            return games;
        }

        private Dictionary<string, string> ScanGog()
        {
            var games = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Only the Wow6432Node view is read. Each game subkey with both a gameName and a
                // path adds one entry, and that path is not checked on disk.
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\GOG.com\Games");
                if (key == null) return games;

                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    try
                    {
                        using var sub = key.OpenSubKey(subKeyName);
                        var gameName = sub?.GetValue("gameName") as string;
                        var path = sub?.GetValue("path") as string;
                        if (!string.IsNullOrEmpty(gameName) && !string.IsNullOrEmpty(path))
                            games[gameName] = path;
                    }
                    catch { }
                }

                Log($"GOG: found {games.Count} installed games");
            }
            catch (Exception ex)
            {
                Log("GOG scan failed: " + ex.Message);
            }

            return games;
        }

        private Dictionary<string, string> ScanRiot(IEnumerable<string> riotKeys)
        {
            var games = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var metadataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Riot Games", "Metadata");
                if (!Directory.Exists(metadataDir)) return games;

                // Only the keys the profiles actually declare — no hardcoded table.
                var keys = riotKeys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var riotKey in keys)
                {
                    // Each distinct key is probed at <key>.live\<key>.live.product_settings.yaml.
                    // An exception while reading one file reaches the outer catch, which returns
                    // what was found so far and skips the default-folder fallback below.
                    var settingsPath = Path.Combine(metadataDir, $"{riotKey}.live", $"{riotKey}.live.product_settings.yaml");
                    if (File.Exists(settingsPath))
                    {
                        var content = File.ReadAllText(settingsPath);
                        // Multiline mode lets $ match at each line end, so the value is read from
                        // the product_install_full_path line alone, with optional surrounding
                        // quotes; Trim and TrimEnd then clear leftover whitespace or a closing
                        // quote.
                        var pathMatch = Regex.Match(content, @"product_install_full_path:\s*""?(.+?)""?\s*$", RegexOptions.Multiline);
                        if (pathMatch.Success)
                        {
                            var installPath = pathMatch.Groups[1].Value.Trim().TrimEnd('"');
                            // A path from the settings file counts only if that folder exists.
                            if (Directory.Exists(installPath))
                                games[riotKey] = installPath;
                        }
                    }
                }

                // Fallback: verified default install folders covering the standard
                // setups (some launcher versions have no metadata/product_settings).
                foreach (var riotKey in keys)
                {
                    // Only keys that no settings file resolved fall back, and only when the
                    // default folder actually exists.
                    if (!games.ContainsKey(riotKey) && RiotDefaultFolders.TryGetValue(riotKey, out var defaultDir)
                        && Directory.Exists(defaultDir))
                        games[riotKey] = defaultDir;
                }

                Log($"Riot: found {games.Count} installed games");
            }
            catch (Exception ex)
            {
                Log("Riot scan failed: " + ex.Message);
            }

            return games;
        }

        /// <summary>
        /// Keys missing from this table get no default-folder fallback; lookups ignore case,
        /// matching the keys collected in ScanRiot.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, string> RiotDefaultFolders =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["valorant"] = @"C:\Riot Games\VALORANT",
                ["league_of_legends"] = @"C:\Riot Games\League of Legends",
            };

        private List<(string Name, string Path)> ScanUninstallRegistry()
        {
            var apps = new List<(string, string)>();
            // Unlike the launcher scanners, a failure here is swallowed without a log message, and
            // the entries gathered before it are returned.
            try
            {
                // Both the native and the Wow6432Node uninstall keys are read, native first;
                // duplicates across the two are kept.
                string[] regPaths = {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                };
                foreach (var regPath in regPaths)
                {
                    using var key = Registry.LocalMachine.OpenSubKey(regPath);
                    if (key == null) continue;
                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        try
                        {
                            using var sub = key.OpenSubKey(subKeyName);
                            var displayName = sub?.GetValue("DisplayName") as string;
                            var installLocation = sub?.GetValue("InstallLocation") as string;
                            // Entries without both a display name and an install location are
                            // dropped, because a fallback match needs a folder to assign.
                            if (!string.IsNullOrEmpty(displayName) && !string.IsNullOrEmpty(installLocation))
                                apps.Add((displayName, installLocation));
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return apps;
        }
    }
}
