/*
 * Builds a list of cleanup categories from Windows, browser, GPU, launcher and developer cache
 * locations, measures how many bytes each holds, and deletes their contents on request. ScanAsync
 * and ScanSafeAsync build fresh categories and measure them. CleanAsync deletes per category,
 * re-measures what is left, and compares free space on fixed drives before and after. It then
 * records the run in a JSON ledger and saves a measure file. The _isBusy flag lets only one scan
 * or clean run at a time, and measuring has its own flag. Folder deletions go through
 * ClearDirectoryContents or DeleteByPatterns, which check IsSafeToClear, skip reparse points and
 * .NET extraction folders, and honour an age cutoff. The class also runs DISM as a child process
 * to analyse and clean the component store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TelneVia.Models;
using Microsoft.Win32;

namespace TelneVia.Services
{
    /// <summary>
    /// Hunts the junk Windows, browsers and launchers accumulate — temp files,
    /// caches, dump files, shader caches — and reports the disk space it can
    /// reclaim.
    ///
    /// Safety model:
    ///  • Only <see cref="JunkRisk.Safe"/> categories are ticked by default.
    ///  • Files newer than a category's minimum age are left alone, and files
    ///    that can't be deleted are skipped. On top of that, every category gets
    ///    a final safety veto: <see cref="IsSafeToClear"/> refuses to touch the
    ///    drive root, network paths, the protected roots themselves (Windows,
    ///    Program Files, profile, Documents, Desktop, AppData roots) and any
    ///    location that isn't at least two levels down inside its drive —
    ///    so a bad path can never become a recursive delete.
    /// </summary>
    public class JunkCleanerService
    {
        /// <summary>
        /// 0 when idle, 1 while ScanAsync, ScanSafeAsync or CleanAsync runs. Each claims it with
        /// Interlocked.CompareExchange, so a second caller gets InvalidOperationException at once
        /// instead of waiting. Each releases it in its finally block.
        /// </summary>
        private int _isBusy;
        /// <summary>
        /// Separate 0/1 flag used only by MeasureSafeReclaimableAsync. A measure can therefore
        /// overlap a scan or clean, but not another measure.
        /// </summary>
        private int _isMeasuring;

        /// <summary>
        /// These three flags are OR-ed together in EmptyRecycleBin, so the shell empties the bin
        /// with no confirmation dialog, no progress window and no sound.
        /// </summary>
        private const uint SHERB_NOCONFIRMATION = 1u;
        private const uint SHERB_NOPROGRESSUI = 2u;
        private const uint SHERB_NOSOUND = 4u;

        /// <summary>
        /// Returns an HRESULT, and 0 (S_OK) means the struct was filled. RecycleBinSize passes a
        /// null root, which queries the Recycle Bins of all drives together.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBin", CharSet = CharSet.Unicode)]
        private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

        /// <summary>
        /// With a null root the shell empties the Recycle Bin on every drive. A zero window handle
        /// means the call has no owner window.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBin", CharSet = CharSet.Unicode)]
        private static extern int SHEmptyRecycleBin(nint hwnd, string? pszRootPath, uint dwFlags);

        /// <summary>
        /// Matches the field order of the native shell struct. cbSize must hold the struct's
        /// marshalled size before the call, and RecycleBinSize sets it.
        /// </summary>
        private struct SHQUERYRBINFO
        {
            public int cbSize;
            public long i64Size;
            public long i64NumItems;
        }

        /// <summary>
        /// Raised synchronously on whichever thread logs. During scans and cleans that is often a
        /// thread-pool thread inside Task.Run, so UI subscribers must marshal to their own thread.
        /// </summary>
        public event Action<string>? OnLog;
        private void Log(string m) => OnLog?.Invoke(m);

        /// <summary>
        /// Local time. Set after a full ScanAsync, and by CleanAsync when it copies results into
        /// Categories. ScanSafeAsync never sets it.
        /// </summary>
        public DateTime? LastScanTime { get; private set; }
        /// <summary>
        /// Recomputed on every read from the current Categories list, leaving out rows already
        /// marked Cleaned. It is 0 before the first full scan.
        /// </summary>
        public long TotalReclaimableBytes =>
            Categories.Where(c => !c.Cleaned).Sum(c => c.SizeBytes);

        /// <summary>
        /// Replaced as a whole only when ScanAsync finishes measuring. After a clean, Finish
        /// updates these rows in place.
        /// </summary>
        public List<JunkCategory> Categories { get; private set; } = new List<JunkCategory>();

        /// <summary>
        /// Free-space gain on fixed drives between the start and end of the last clean, floored at
        /// zero. Other programs writing or deleting at the same time also shift it.
        /// </summary>
        public long LastVerifiedFreedBytes { get; private set; }
        /// <summary>
        /// Sum of the per-category PendingReclaimBytes that Finish shared out from bytes removed
        /// but not yet visible as free space.
        /// </summary>
        public long LastPendingReclaimBytes { get; private set; }
        /// <summary>
        /// Sum of the bytes each cleaned category still measured afterwards, whatever held them.
        /// </summary>
        public long LastBlockedBytes { get; private set; }
        public DateTime? LastCleanUtc { get; private set; }
        /// <summary>
        /// Distinct BlockedBy strings from the last clean, for example "Chrome and Edge". It is
        /// empty when no browser was running.
        /// </summary>
        public string[] LastBlockedBy { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Files/folders modified within this window are left alone for the
        /// temp categories, even if they qualify as "safe" junk. This keeps the
        /// cleaner from racing an installer/updater or an in-progress download
        /// that's dropping temp files into the same folders right now.
        /// </summary>
        private static readonly TimeSpan TempMinAge = TimeSpan.FromHours(24);

        /// <summary>
        /// Verified free-space gain below this, while some removed bytes are
        /// still held by an open app, is reported as "not returned to the drive
        /// yet" rather than as a finished cleanup.
        /// </summary>
        private const long FreeSpaceNoiseFloorBytes = 32L * 1024 * 1024;

        /// <summary>
        /// Emulator processes that hold their own shader/graphics data open.
        /// While any of these is running, game-guarded categories are skipped.
        /// </summary>
        private static readonly string[] GameGuardProcesses = new[]
            { "GameLoop", "AndroidEmulatorEN", "HD-Player", "dnplayer", "Nox", "NoxVMHandle",
              "MEmu", "MEmuHeadless", "MuMuPlayer", "MuMuVMMHeadless", "LdVBoxHeadless" };

        /// <summary>
        /// Built once when the type initializes, in Norm form (full path, no trailing separator,
        /// lower case). IsSafeToClear rejects only exact matches, so folders below these roots are
        /// still allowed.
        /// </summary>
        private static readonly string[] ProtectedRoots = BuildProtectedRoots();
        /// <summary>
        /// Norm-form ".net" folders under the user and system temp roots. IsDotnetExtractDir
        /// prefix-matches them, so neither measuring nor cleaning descends into them.
        /// </summary>
        private static readonly string[] DotnetExtractRoots = BuildDotnetExtractRoots();

        /// <summary>
        /// Process names without ".exe", paired with display names for the post-clean log hint.
        /// Unlike the lock list it includes "browser" for Yandex, so a running Yandex shows in the
        /// log text but not in BlockedBy.
        /// </summary>
        private static readonly (string Process, string Name)[] BrowserHintProcesses = new[]
        {
            ("chrome", "Chrome"), ("msedge", "Edge"), ("brave", "Brave"), ("firefox", "Firefox"),
            ("opera", "Opera"), ("vivaldi", "Vivaldi"), ("browser", "Yandex")
        };

        /// <summary>
        /// Used by LockingAppNames to fill BlockedBy. Finish then uses BlockedBy to decide which
        /// categories may receive a share of the unreturned bytes.
        /// </summary>
        private static readonly (string Process, string Name)[] BrowserLockProcesses = new[]
        {
            ("chrome", "Chrome"), ("msedge", "Edge"), ("brave", "Brave"), ("firefox", "Firefox"),
            ("opera", "Opera"), ("vivaldi", "Vivaldi")
        };

        /// <summary>
        /// Creates new JunkCategory objects on every call, so a scan never shares row state with an
        /// earlier list. Folder paths are resolved for the current user at call time. The fixed
        /// categories may list folders that do not exist; those measure as zero and the cleaner
        /// returns at once. The launcher and developer categories are added only if at least one of
        /// their folders exists. The final loop preselects exactly the Safe-risk rows.
        /// </summary>
        private static List<JunkCategory> BuildCategories()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Path.GetTempPath ends with a separator. Norm trims it before any comparison, so the
            // trailing slash does not matter.
            string temp = Path.GetTempPath();

            var list = new List<JunkCategory>
            {
                new JunkCategory
                {
                    // MinAge is set only on the two temp categories. For them, measuring and
                    // cleaning both derive a cutoff and ignore files written after it.
                    Id = "usertemp", Name = "Temporary files (user)", Risk = JunkRisk.Safe, MinAge = TempMinAge,
                    Description = "Your %TEMP% folder — installers, app scratch files",
                    Aftermath = "Only files older than 24h are removed, so an in-progress install/update isn't disturbed.",
                    Paths = { temp }
                },
                new JunkCategory
                {
                    Id = "wintemp", Name = "Temporary files (system)", Risk = JunkRisk.Safe, MinAge = TempMinAge,
                    Description = "C:\\Windows\\Temp — system scratch files",
                    Aftermath = "Only files older than 24h are removed.",
                    Paths = { Path.Combine(windows, "Temp") }
                },
                new JunkCategory
                {
                    Id = "recyclebin", Name = "Recycle Bin", Risk = JunkRisk.Safe, IsRecycleBin = true,
                    Description = "Deleted files across all drives",
                    Aftermath = "Permanently empties the Recycle Bin on every drive. Anything in it is gone for good — including files Explorer never showed you, which Recover files lists and can still copy out. Look there first if you might want something back."
                },
                new JunkCategory
                {
                    Id = "thumbs", Name = "Thumbnail cache", Risk = JunkRisk.Safe,
                    Description = "Explorer thumbnail/icon cache (rebuilds automatically)",
                    Aftermath = "Explorer rebuilds these on demand; the first view of a folder may be slightly slower.",
                    Paths = { Path.Combine(local, "Microsoft\\Windows\\Explorer") },
                    FilePatterns = { "thumbcache_*.db", "iconcache_*.db" }
                },
                new JunkCategory
                {
                    Id = "crashdumps", Name = "Crash & memory dumps", Risk = JunkRisk.Safe,
                    Description = "App/system crash dumps incl. C:\\Windows\\MEMORY.DMP (a BSOD full dump can be several GB)",
                    Aftermath = "Diagnostic dumps only — safe to remove. A recurring MEMORY.DMP means the PC is BSODing (often a GPU driver/overclock): this frees space but doesn't fix the cause.",
                    Paths =
                    {
                        Path.Combine(local, "CrashDumps"),
                        Path.Combine(windows, "Minidump"),
                        Path.Combine(windows, "LiveKernelReports")
                    },
                    Files = { Path.Combine(windows, "MEMORY.DMP") }
                },
                new JunkCategory
                {
                    Id = "werreports", Name = "Windows error reports", Risk = JunkRisk.Safe,
                    Description = "Queued/archived crash reports (Watson) — can grow to GBs on an unstable PC",
                    Aftermath = "Removes local crash-report breadcrumbs queued for Microsoft; no user value and nothing to restore.",
                    Paths =
                    {
                        Path.Combine(common, "Microsoft\\Windows\\WER\\ReportQueue"),
                        Path.Combine(common, "Microsoft\\Windows\\WER\\ReportArchive"),
                        Path.Combine(local, "Microsoft\\Windows\\WER\\ReportQueue"),
                        Path.Combine(local, "Microsoft\\Windows\\WER\\ReportArchive")
                    }
                },
                new JunkCategory
                {
                    Id = "browsercache", Name = "Browser caches", Risk = JunkRisk.Safe,
                    Description = "Chrome / Edge / Brave / Firefox / Opera HTTP, script, GPU and WebGPU caches, including per-extension partitioned caches. Offline copies for installed web apps (Service Worker storage) are NOT included. Logins, history and cookies are NOT touched.",
                    Aftermath = "Sites reload a little slower once. Your logins, history and cookies are NOT touched. If the browser is open, the files are removed straight away but Windows only returns the disk space once you close it.",
                    Paths = BrowserCachePaths(local, roaming)
                },
                new JunkCategory
                {
                    Id = "inetcache", Name = "Legacy web cache (WinINet)", Risk = JunkRisk.Safe,
                    Description = "Internet Explorer / WinINet / Office web content cache",
                    Aftermath = "Cached web content only; cookies live in a separate folder and are NOT touched.",
                    Paths = { Path.Combine(local, "Microsoft\\Windows\\INetCache") }
                },
                new JunkCategory
                {
                    Id = "deliveryopt", Name = "Delivery Optimization files", Risk = JunkRisk.Safe,
                    Description = "Windows Update peer-to-peer cache",
                    Aftermath = "Windows re-downloads update pieces from peers/Microsoft if it needs them.",
                    Paths = { Path.Combine(windows, "SoftwareDistribution\\DeliveryOptimization") }
                },
                new JunkCategory
                {
                    Id = "winupdate", Name = "Windows Update cache", Risk = JunkRisk.Caution,
                    Description = "Downloaded update packages (re-downloaded if needed)",
                    Aftermath = "Re-downloaded automatically if an update needs them; close Windows Update first.",
                    Paths = { Path.Combine(windows, "SoftwareDistribution\\Download") }
                },
                new JunkCategory
                {
                    Id = "prefetch", Name = "Prefetch data", Risk = JunkRisk.Caution,
                    Description = "App pre-load data (rebuilds; brief first-launch slowdown)",
                    Aftermath = "Rebuilds over the next few launches; the first launch of some apps is briefly slower.",
                    Paths = { Path.Combine(windows, "Prefetch") }
                },
                new JunkCategory
                {
                    Id = "winlogs", Name = "Windows logs", Risk = JunkRisk.Caution,
                    Description = "CBS / setup / component logs",
                    Aftermath = "Component/setup logs used for troubleshooting; rarely needed once the PC is stable.",
                    Paths = { Path.Combine(windows, "Logs") }
                },
                new JunkCategory
                {
                    Id = "shadercache", Name = "GPU shader caches", Risk = JunkRisk.Caution, GameGuarded = true,
                    Description = "Compiled NVIDIA / AMD / Intel / DirectX / Steam shader caches (regenerate automatically)",
                    Aftermath = "Frees space but forces a one-time shader RECOMPILE — the first run of each game stutters until the cache rebuilds. Best done right AFTER a GPU driver update, never before a gaming session. Automatically skipped if a game/emulator is running.",
                    Paths = ShaderCachePaths(local)
                }
            };

            // Launcher and developer categories can be null when none of their folders exist, so
            // they are added only when present.
            JunkCategory? launchers = BuildLauncherCacheCategory(local, common);
            if (launchers != null) list.Add(launchers);

            JunkCategory? dev = BuildDevCacheCategory(local);
            if (dev != null) list.Add(dev);

            // Caution rows start unticked. The Recycle Bin row is Safe, so it is ticked too, even
            // though IsAutomationSafe excludes it.
            foreach (JunkCategory c in list)
                c.IsSelected = c.Risk == JunkRisk.Safe;

            return list;
        }

        /// <summary>
        /// Walks profile\Storage\ext\&lt;extension&gt;\&lt;partition&gt; and adds each cache
        /// subfolder that exists. An error inside one extension skips only that extension. An error
        /// at the ext root skips them all, and the profile's own caches stay in the list.
        /// </summary>
        private static void AddPartitionedExtensionCaches(string profile, string[] cacheSub, List<string> paths)
        {
            try
            {
                string extRoot = Path.Combine(profile, "Storage", "ext");
                if (!Directory.Exists(extRoot)) return;

                foreach (string ext in Directory.EnumerateDirectories(extRoot))
                {
                    try
                    {
                        foreach (string partition in Directory.EnumerateDirectories(ext))
                        {
                            foreach (string sub in cacheSub)
                            {
                                string p = Path.Combine(partition, sub);
                                if (Directory.Exists(p)) paths.Add(p);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// The fixed vendor folders are added even when missing, because missing folders measure as
        /// zero and are skipped when cleaning. Steam's folder is added only when the registry names
        /// one that exists.
        /// </summary>
        private static List<string> ShaderCachePaths(string local)
        {
            var list = new List<string>
            {
                Path.Combine(local, "NVIDIA\\DXCache"),
                Path.Combine(local, "NVIDIA\\GLCache"),
                Path.Combine(local, "NVIDIA Corporation\\NV_Cache"),
                Path.Combine(local, "AMD\\DxCache"),
                Path.Combine(local, "AMD\\GLCache"),
                Path.Combine(local, "Intel\\ShaderCache"),
                Path.Combine(local, "D3DSCache"),
                Path.Combine(local, "Microsoft\\D3DSCache")
            };
            string? steam = SteamShaderCachePath();
            if (steam != null) list.Add(steam);
            return list;
        }

        /// <summary>
        /// Reads SteamPath from the current user's Valve key. The value uses forward slashes, so
        /// they are swapped for the platform separator before combining. Returns null when the key
        /// or value is missing, the value is empty, the folder does not exist, or any step throws.
        /// </summary>
        private static string? SteamShaderCachePath()
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam");
                string? steamPath = key?.GetValue("SteamPath") as string;
                if (!string.IsNullOrEmpty(steamPath))
                {
                    steamPath = steamPath.Replace('/', Path.DirectorySeparatorChar);
                    string cache = Path.Combine(steamPath, "steamapps", "shadercache");
                    if (Directory.Exists(cache)) return cache;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Adds only folders that exist, and swallows per-path errors. With no hits it returns
        /// null, so the category is left out rather than shown at zero.
        /// </summary>
        private static JunkCategory? BuildLauncherCacheCategory(string local, string common)
        {
            var paths = new List<string>();
            void AddIfExists(string p)
            {
                try { if (Directory.Exists(p)) paths.Add(p); } catch { }
            }

            AddIfExists(Path.Combine(local, "Electronic Arts\\EA Desktop\\Cache"));
            AddIfExists(Path.Combine(common, "Battle.net\\Cache"));
            AddIfExists(Path.Combine(common, "Blizzard Entertainment\\Battle.net\\Cache"));
            AddIfExists(Path.Combine(local, "GOG.com\\Galaxy\\webcache"));

            if (paths.Count == 0) return null;

            return new JunkCategory
            {
                Id = "launchercaches", Name = "Game launcher caches", Risk = JunkRisk.Caution,
                Description = "EA / Battle.net / GOG launcher UI caches (no games or downloads removed)",
                Aftermath = "Launcher UI cache only — your installed games and downloads are NOT touched; rebuilt on next launch. Close the launcher first.",
                Paths = paths
            };
        }

        /// <summary>
        /// Same pattern as the launcher category: existing folders only, and null when none are
        /// found, so the row appears only on machines that have these caches.
        /// </summary>
        private static JunkCategory? BuildDevCacheCategory(string local)
        {
            var paths = new List<string>();
            void AddIfExists(string p)
            {
                try { if (Directory.Exists(p)) paths.Add(p); } catch { }
            }

            AddIfExists(Path.Combine(local, "npm-cache"));
            AddIfExists(Path.Combine(local, "pip\\Cache"));
            AddIfExists(Path.Combine(local, "Adobe\\Common\\Media Cache Files"));
            AddIfExists(Path.Combine(local, "Adobe\\Common\\Media Cache"));

            if (paths.Count == 0) return null;

            return new JunkCategory
            {
                Id = "devcaches", Name = "Developer & creator caches", Risk = JunkRisk.Caution,
                Description = "npm / pip / Adobe media caches (repopulate on next build / project open)",
                Aftermath = "No gaming impact. Your next build re-downloads packages and Adobe re-indexes media — slower once, then back to normal. (Package STORES like .nuget are never touched.)",
                Paths = paths
            };
        }

        /// <summary>
        /// Collects only folders that exist at build time, so browsers or profiles created later
        /// need a rescan. Chromium data lives in profile folders under User Data plus a few shader
        /// caches at the User Data root. Opera keeps its caches directly in the profile root.
        /// Firefox uses cache2 under the Local profiles folder. Nothing else inside a profile
        /// folder is added.
        /// </summary>
        private static List<string> BrowserCachePaths(string local, string appData)
        {
            var paths = new List<string>();
            // Per-profile Chromium cache folders. The same list is also applied to each extension
            // partition by AddPartitionedExtensionCaches.
            string[] profileSubs = { "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache" };
            // Caches that sit at the User Data root rather than inside a profile.
            string[] rootSubs = { "GrShaderCache", "GraphiteDawnCache", "ShaderCache", "GPUPersistentCache" };

            // A subfolder of User Data counts as a profile only if it has a "Preferences" file.
            // This keeps root-level folders such as the shader caches out of the profile walk. A
            // failure on one profile skips only that profile.
            void AddProfileCaches(string userDataRoot, string[] cacheSub)
            {
                try
                {
                    if (!Directory.Exists(userDataRoot)) return;
                    foreach (string profile in Directory.EnumerateDirectories(userDataRoot))
                    {
                        try
                        {
                            if (!File.Exists(Path.Combine(profile, "Preferences"))) continue;
                            foreach (string sub in cacheSub)
                            {
                                string p = Path.Combine(profile, sub);
                                if (Directory.Exists(p)) paths.Add(p);
                            }
                            AddPartitionedExtensionCaches(profile, cacheSub, paths);
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Profile caches first, then root caches. The root list is still checked when no
            // profile qualifies.
            void AddChromium(string userDataRoot)
            {
                AddProfileCaches(userDataRoot, profileSubs);
                try
                {
                    if (!Directory.Exists(userDataRoot)) return;
                    foreach (string sub in rootSubs)
                    {
                        string p = Path.Combine(userDataRoot, sub);
                        if (Directory.Exists(p)) paths.Add(p);
                    }
                }
                catch { }
            }

            // Opera has no profile subfolders, so only three cache names are checked in the root
            // it is given. Both Roaming and Local roots are tried for Opera and Opera GX.
            void AddOpera(string root)
            {
                foreach (string sub in new[] { "Cache", "Code Cache", "GPUCache" })
                {
                    try
                    {
                        string p = Path.Combine(root, sub);
                        if (Directory.Exists(p)) paths.Add(p);
                    }
                    catch { }
                }
            }

            AddChromium(Path.Combine(local, "Google\\Chrome\\User Data"));
            AddChromium(Path.Combine(local, "Microsoft\\Edge\\User Data"));
            AddChromium(Path.Combine(local, "BraveSoftware\\Brave-Browser\\User Data"));
            AddChromium(Path.Combine(local, "Vivaldi\\User Data"));
            AddChromium(Path.Combine(local, "Yandex\\YandexBrowser\\User Data"));
            AddOpera(Path.Combine(appData, "Opera Software\\Opera Stable"));
            AddOpera(Path.Combine(appData, "Opera Software\\Opera GX Stable"));
            AddOpera(Path.Combine(local, "Opera Software\\Opera Stable"));
            AddOpera(Path.Combine(local, "Opera Software\\Opera GX Stable"));

            // Only cache2 is taken from each Firefox profile folder under Local AppData. Any
            // failure while listing profiles drops every Firefox path.
            try
            {
                string ffProfiles = Path.Combine(local, "Mozilla\\Firefox\\Profiles");
                if (Directory.Exists(ffProfiles))
                {
                    foreach (string profile in Directory.EnumerateDirectories(ffProfiles))
                    {
                        string cache2 = Path.Combine(profile, "cache2");
                        if (Directory.Exists(cache2)) paths.Add(cache2);
                    }
                }
            }
            catch { }

            return paths;
        }

        /// <summary>
        /// Builds and measures every category on the thread pool. Only after all are measured does
        /// it publish them as Categories, persist the automation-safe total and hand it to
        /// PendingFindings. A cancelled or failed scan leaves the previous Categories and
        /// LastScanTime unchanged, and always releases _isBusy.
        /// </summary>
        public async Task<List<JunkCategory>> ScanAsync(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isBusy, 1, 0) != 0)
                throw new InvalidOperationException("Operation already in progress");
            try
            {
                List<JunkCategory> cats = await Task.Run(BuildCategories, ct);
                Log("Scanning for reclaimable junk...");
                await Task.Run(() =>
                {
                    foreach (JunkCategory c in cats)
                    {
                        // Cancellation is checked between categories, and MeasureDir also checks
                        // it between directories, so a large folder can still be stopped part-way.
                        ct.ThrowIfCancellationRequested();
                        var (size, count) = MeasureCategory(c, ct);
                        c.SizeBytes = size;
                        c.FileCount = count;
                        Log("  " + c.Name + ": " + c.SizeDisplay);
                    }
                }, ct);

                Categories = cats;
                LastScanTime = DateTime.Now;

                // Only Safe, non-Recycle-Bin bytes go into the saved measure. The log line below
                // reports the total of every category, including Caution rows and the bin.
                long safeBytes = cats.Where(c => IsAutomationSafe(c)).Sum(c => c.SizeBytes);
                SaveMeasure(safeBytes);
                PendingFindings.ReportJunk(safeBytes, DateTime.UtcNow);

                Log("Scan complete — ~" + FormatSize(cats.Sum(c => c.SizeBytes)) + " reclaimable.");
                return cats;
            }
            finally
            {
                Interlocked.Exchange(ref _isBusy, 0);
            }
        }

        /// <summary>
        /// The Recycle Bin is tagged Safe but excluded here. It is never counted in the saved safe
        /// total, and ScanSafeAsync and MeasureSafeReclaimableAsync never see it.
        /// </summary>
        public static bool IsAutomationSafe(JunkCategory c) =>
            c.Risk == JunkRisk.Safe && !c.IsRecycleBin;

        /// <summary>
        /// Each call builds the full list, including its directory probes, and then filters it.
        /// </summary>
        private static List<JunkCategory> BuildSafeCategories() =>
            BuildCategories().Where(IsAutomationSafe).ToList();

        /// <summary>
        /// Same scan restricted to automation-safe categories. It returns its own list and does not
        /// replace Categories or LastScanTime. Passing that list to CleanAsync takes Finish's by-Id
        /// copy path.
        /// </summary>
        public async Task<List<JunkCategory>> ScanSafeAsync(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isBusy, 1, 0) != 0)
                throw new InvalidOperationException("Operation already in progress");
            try
            {
                List<JunkCategory> cats = await Task.Run(BuildSafeCategories, ct);
                Log("Scanning for reclaimable junk (safe categories)...");
                await Task.Run(() =>
                {
                    foreach (JunkCategory c in cats)
                    {
                        ct.ThrowIfCancellationRequested();
                        var (size, count) = MeasureCategory(c, ct);
                        c.SizeBytes = size;
                        c.FileCount = count;
                        Log("  " + c.Name + ": " + c.SizeDisplay);
                    }
                }, ct);

                long safeBytes = cats.Sum(c => c.SizeBytes);
                SaveMeasure(safeBytes);
                PendingFindings.ReportJunk(safeBytes, DateTime.UtcNow);

                Log("Scan complete — ~" + FormatSize(safeBytes) + " safely reclaimable.");
                return cats;
            }
            finally
            {
                Interlocked.Exchange(ref _isBusy, 0);
            }
        }

        /// <summary>
        /// Deletes each selected category's junk. The return value is the sum of per-category drops
        /// in measured size between the last measurement and the re-measure after deleting. It is
        /// not the verified free-space gain, which goes to LastVerifiedFreedBytes. The trigger
        /// string is written to the ledger, with ":cancelled" appended if the run ends early.
        /// </summary>
        public async Task<long> CleanAsync(IEnumerable<JunkCategory> selected, CancellationToken ct = default, string trigger = "manual")
        {
            if (Interlocked.CompareExchange(ref _isBusy, 1, 0) != 0)
                throw new InvalidOperationException("Operation already in progress");

            long freed = 0;
            bool finalized = false;
            var cleanedNames = new List<string>();
            long freeBefore = 0;
            // Materialized once, because Finish enumerates the selection several more times and
            // the results must match the rows that were cleaned.
            IList<JunkCategory> items = selected as IList<JunkCategory> ?? selected.ToList();

            // Runs exactly once: on the normal path, or from finally when an exception or
            // cancellation escapes. The finalized flag stops a second run. On the exception path
            // the ledger trigger gets ":cancelled" whether or not the cause was cancellation.
            void Finish(bool cancelled = false)
            {
                finalized = true;
                // Clamped at zero because other programs can use up space during the clean.
                LastVerifiedFreedBytes = Math.Max(0L, SnapshotFreeSpace() - freeBefore);

                // Bytes removed but not yet returned to the drive are attributed
                // to the categories whose owning app still holds them open.
                long unreturned = freed - LastVerifiedFreedBytes;
                // Only categories that have a running browser recorded in BlockedBy and that
                // removed something can receive unreturned bytes.
                List<JunkCategory> held = items.Where(c => c.BlockedBy != null && c.PendingReclaimHint > 0).ToList();
                if (unreturned > 0 && held.Count > 0)
                {
                    long hintTotal = held.Sum(c => c.PendingReclaimHint);
                    foreach (JunkCategory c in held)
                    {
                        long hint = c.PendingReclaimHint;
                        // Shares are proportional to what each held category removed. Example: 600
                        // MB removed but only 100 MB verified gives 500 MB unreturned. With hints
                        // of 400 MB and 100 MB, the shares are 400 and 100. With only 50 MB
                        // unreturned, the shares are 40 and 10. The clamp stops a category being
                        // given more than it removed.
                        long share = hintTotal > 0 ? (long)((double)unreturned * hint / hintTotal) : unreturned / held.Count;
                        c.PendingReclaimBytes = Math.Clamp(share, 0L, hint);
                    }
                }

                LastPendingReclaimBytes = items.Sum(c => c.PendingReclaimBytes);
                LastBlockedBytes = items.Sum(c => c.BlockedBytes);
                // The strings are whole BlockedBy values, so "Chrome and Edge" and "Chrome" stay
                // separate entries.
                LastBlockedBy = items.Select(c => c.BlockedBy).Where(b => !string.IsNullOrEmpty(b)).Distinct().ToArray()!;

                // A pending-style message only when the verified gain is under 32 MB and some
                // bytes were attributed to an open app. Otherwise both the removed and verified
                // figures are logged.
                if (LastVerifiedFreedBytes < FreeSpaceNoiseFloorBytes && LastPendingReclaimBytes > 0)
                {
                    Log($"Done — removed ~{FormatSize(freed)}. The drive hasn't gained it yet: {FormatSize(LastPendingReclaimBytes)} frees up as soon as {(LastBlockedBy.Length != 0 ? string.Join(" / ", LastBlockedBy) : "the owning app")} closes.");
                }
                else
                {
                    Log($"Done — cleaned ~{FormatSize(freed)} (verified disk free space gained: {FormatSize(LastVerifiedFreedBytes)}).");
                }

                // The same UTC instant is stored in LastCleanUtc and in the ledger entry.
                DateTime stamp = DateTime.UtcNow;
                LastCleanUtc = stamp;
                AppendLedger(cancelled ? trigger + ":cancelled" : trigger, freed, LastVerifiedFreedBytes, cleanedNames, stamp);

                // Keeps the saved measure and the Categories rows in step with this clean. When
                // every item is already in Categories (using Contains and JunkCategory's
                // equality), the rows were updated during cleaning and the total is recomputed
                // from them. Otherwise the items came from another list, such as ScanSafeAsync's.
                // Their size and Cleaned flag are copied onto rows with the same Id, ignoring
                // case, and only the items' safe bytes are saved.
                try
                {
                    long safeBytes;
                    if (Categories.Count > 0 && items.All(c => Categories.Contains(c)))
                    {
                        safeBytes = Categories.Where(c => IsAutomationSafe(c)).Sum(c => c.SizeBytes);
                    }
                    else
                    {
                        safeBytes = items.Where(c => IsAutomationSafe(c)).Sum(c => c.SizeBytes);
                        if (Categories.Count > 0)
                        {
                            foreach (JunkCategory row in Categories)
                            {
                                JunkCategory? match = items.FirstOrDefault(c => string.Equals(c.Id, row.Id, StringComparison.OrdinalIgnoreCase));
                                if (match != null)
                                {
                                    row.SizeBytes = match.SizeBytes;
                                    row.Cleaned = match.Cleaned;
                                }
                            }
                            LastScanTime = DateTime.Now;
                        }
                    }
                    SaveMeasure(safeBytes);
                    PendingFindings.ReportJunk(safeBytes, DateTime.UtcNow);
                }
                catch { }
            }

            try
            {
                // Taken before any deletion, so Finish can compare against it even if the run
                // stops early.
                freeBefore = SnapshotFreeSpace();
                // Checked once for the whole run. A game started part-way through does not stop
                // later shader cleaning.
                bool gameRunning = IsGameOrEmulatorRunning();

                foreach (JunkCategory c in items)
                {
                    ct.ThrowIfCancellationRequested();
                    // Outcome fields are reset before the skip checks, so skipped or
                    // already-cleaned rows never carry figures from an earlier run into Finish's
                    // sums.
                    c.PendingReclaimHint = 0;
                    c.PendingReclaimBytes = 0;
                    c.BlockedBytes = 0;
                    c.BlockedBy = null;

                    // Cleaned is set only when a re-measure finds zero bytes, and a row stays
                    // skipped until a rescan rebuilds it.
                    if (c.Cleaned) continue;

                    if (c.GameGuarded && gameRunning)
                    {
                        Log("  " + c.Name + ": skipped — a game/emulator is running (would cause shader-recompile stutter).");
                        continue;
                    }

                    // Taken from the last measurement. If files appeared since the scan, they are
                    // not counted as removed, and a negative drop is clamped to zero below.
                    long before = c.SizeBytes;
                    // Computed once, so deleting and re-measuring use the same boundary. Example:
                    // MinAge 24 h at 10:00 UTC gives a cutoff of 10:00 UTC the day before. Files
                    // written after that are neither deleted nor counted as remaining.
                    DateTime? cutoff = c.MinAge.HasValue ? DateTime.UtcNow - c.MinAge.Value : null;

                    Log("Cleaning " + c.Name + "...");
                    // Folder clearing checks the token between entries. The Recycle Bin, pattern
                    // and single-file paths do not check it.
                    await Task.Run(() =>
                    {
                        if (c.IsRecycleBin)
                        {
                            // No age cutoff applies to the Recycle Bin. Whatever the shell call
                            // does is observed only through the re-measure below.
                            EmptyRecycleBin();
                            return;
                        }
                        foreach (string p in c.Paths)
                        {
                            // Pattern categories delete matching files at the top level of each
                            // folder only. All other categories clear whole folder trees.
                            if (c.FilePatterns.Count > 0)
                                DeleteByPatterns(p, c.FilePatterns, cutoff);
                            else
                                ClearDirectoryContents(p, ct, cutoff);
                        }
                        foreach (string f in c.Files)
                            DeleteFile(f, cutoff);
                    }, ct);

                    // Re-measured with the same cutoff, so young files skipped on purpose do not
                    // count as failures.
                    long remaining = await Task.Run(() => MeasureCategory(c, ct, cutoff).Item1, ct);
                    c.SizeBytes = remaining;
                    c.Cleaned = remaining == 0;

                    long removed = Math.Max(0L, before - remaining);
                    // What this category removed. Finish later turns part of it into
                    // PendingReclaimBytes if the drive did not gain that much.
                    c.PendingReclaimHint = removed;
                    freed += removed;
                    if (removed > 0) cleanedNames.Add(c.Name);

                    // Both are checked after deleting. Only browsercache can have lockers, so
                    // Windows Update gets a log hint but never a BlockedBy value.
                    string? hint = LockingAppHint(c);
                    string[] lockers = LockingAppNames(c);
                    c.BlockedBy = lockers.Length != 0 ? string.Join(" and ", lockers) : null;
                    // Everything still measured counts as blocked, whether it is locked or just
                    // undeletable.
                    c.BlockedBytes = remaining;
                    // Stays zero until Finish shares out the unreturned bytes.
                    c.PendingReclaimBytes = 0;

                    // Leftovers are logged only when a likely cause is known. Other categories
                    // keep their remainder silently in BlockedBytes.
                    if (remaining > 0 && hint != null)
                        Log($"  {c.Name}: {FormatSize(remaining)} couldn't be cleared — {hint}; close it and rescan.");
                }

                Finish(false);
                return freed;
            }
            finally
            {
                if (!finalized) Finish(true);
                Interlocked.Exchange(ref _isBusy, 0);
            }
        }

        /// <summary>
        /// Asks MainWindow.Guardian's IsGamingNow first, ignoring any exception from it, then
        /// checks each emulator process name. The first hit returns true.
        /// </summary>
        private static bool IsGameOrEmulatorRunning()
        {
            try
            {
                if (MainWindow.Guardian?.IsGamingNow ?? false) return true;
            }
            catch { }

            foreach (string g in GameGuardProcesses)
            {
                if (IsRunning(g)) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches by process name without extension. Every Process object returned is disposed,
        /// and any failure counts as not running.
        /// </summary>
        private static bool IsRunning(string processName)
        {
            Process[]? procs = null;
            try
            {
                procs = Process.GetProcessesByName(processName);
                return procs.Length != 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (procs != null)
                {
                    foreach (Process p in procs)
                    {
                        try { p.Dispose(); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the log hint. For browsers it names each distinct running one, joining several
        /// with "and", or returns null if none are open. It returns a fixed hint for Windows Update
        /// and null for all other categories.
        /// </summary>
        private static string? LockingAppHint(JunkCategory c)
        {
            if (c.Id == "browsercache")
            {
                List<string> open = BrowserHintProcesses.Where(b => IsRunning(b.Process)).Select(b => b.Name).Distinct().ToList();
                if (open.Count == 0) return null;
                if (open.Count != 1) return string.Join(" and ", open) + " are open";
                return open[0] + " is open";
            }
            if (c.Id == "winupdate")
                return "Windows Update may be running";
            return null;
        }

        /// <summary>
        /// Empty for every category except browsercache, where it lists the running browsers from
        /// the lock list.
        /// </summary>
        private static string[] LockingAppNames(JunkCategory c)
        {
            if (c.Id != "browsercache") return Array.Empty<string>();
            return BrowserLockProcesses.Where(b => IsRunning(b.Process)).Select(b => b.Name).Distinct().ToArray();
        }

        /// <summary>
        /// One ledger row per clean. TimestampUtc is a round-trip "o" string, and Categories lists
        /// only the names that removed more than zero bytes.
        /// </summary>
        public record LedgerEntry(string TimestampUtc, string Trigger, long CleanedBytes, long VerifiedBytes, string[] Categories);

        /// <summary>
        /// The persisted automation-safe total with its UTC round-trip timestamp.
        /// </summary>
        public record JunkMeasure(long SafeReclaimableBytes, string MeasuredUtc);

        private static string LedgerPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "cleaner_ledger.json");

        /// <summary>
        /// A missing file, unreadable JSON or any I/O error all give an empty list. The next
        /// AppendLedger then writes a new file containing only its own entry.
        /// </summary>
        public List<LedgerEntry> ReadLedger()
        {
            try
            {
                if (!File.Exists(LedgerPath)) return new List<LedgerEntry>();
                return JsonSerializer.Deserialize<List<LedgerEntry>>(File.ReadAllText(LedgerPath)) ?? new List<LedgerEntry>();
            }
            catch
            {
                return new List<LedgerEntry>();
            }
        }

        /// <summary>
        /// Read, add, trim, rewrite. Only the newest 500 entries are kept: at 501 entries,
        /// RemoveRange(0, 1) drops the oldest. Writing to a .tmp file and moving it over the target
        /// leaves the old ledger whole if the write fails. Every error is swallowed.
        /// </summary>
        private void AppendLedger(string trigger, long cleaned, long verified, List<string> categories, DateTime stampUtc)
        {
            try
            {
                List<LedgerEntry> ledger = ReadLedger();
                ledger.Add(new LedgerEntry(stampUtc.ToString("o"), trigger, cleaned, verified, categories.ToArray()));
                if (ledger.Count > 500) ledger.RemoveRange(0, ledger.Count - 500);

                string path = LedgerPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(ledger));
                File.Move(tmp, path, true);
            }
            catch { }
        }

        private static string MeasurePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "apps", "junk_measure.json");

        /// <summary>
        /// Returns null when the file is missing, too large for the 1 MB limit passed to
        /// SecurityHelper.ValidateJsonSize, unparsable, or unreadable.
        /// </summary>
        public JunkMeasure? LoadMeasure()
        {
            try
            {
                if (!File.Exists(MeasurePath)) return null;
                string json = File.ReadAllText(MeasurePath);
                SecurityHelper.ValidateJsonSize(json, 1024 * 1024);
                return JsonSerializer.Deserialize<JunkMeasure>(json, SecurityHelper.SafeJsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stamps the total with the current UTC time and uses the same .tmp-then-move write as the
        /// ledger. Called by both scans and by CleanAsync's Finish, and failures are swallowed.
        /// </summary>
        public void SaveMeasure(long safeBytes)
        {
            try
            {
                string path = MeasurePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string json = JsonSerializer.Serialize(new JunkMeasure(safeBytes, DateTime.UtcNow.ToString("o")));
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, path, true);
            }
            catch { }
        }

        /// <summary>
        /// RoundtripKind keeps the UTC kind from the "o" string. A missing, unreadable or
        /// unparsable measure gives null.
        /// </summary>
        public DateTime? GetLastMeasureTime()
        {
            JunkMeasure? m = LoadMeasure();
            if (m == null) return null;
            if (!DateTime.TryParse(m.MeasuredUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime t))
                return null;
            return t;
        }

        /// <summary>
        /// Measures the automation-safe categories on a fresh list. It changes no state, saves
        /// nothing and does not wait for _isBusy. The per-category catch also swallows an
        /// OperationCanceledException raised during a category, so cancellation takes effect at the
        /// next category's check.
        /// </summary>
        public async Task<long> MeasureSafeReclaimableAsync(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isMeasuring, 1, 0) != 0)
                throw new InvalidOperationException("Measure already in progress");
            try
            {
                return await Task.Run(() =>
                {
                    long total = 0;
                    foreach (JunkCategory c in BuildSafeCategories())
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            total += MeasureCategory(c, ct).Item1;
                        }
                        catch { }
                    }
                    return total;
                }, ct);
            }
            finally
            {
                Interlocked.Exchange(ref _isMeasuring, 0);
            }
        }

        /// <summary>
        /// Derives the cutoff from the current time. CleanAsync uses the other overload so one
        /// cutoff covers both deleting and re-measuring.
        /// </summary>
        private static (long Bytes, int Files) MeasureCategory(JunkCategory c, CancellationToken ct)
        {
            DateTime? cutoff = c.MinAge.HasValue ? DateTime.UtcNow - c.MinAge.Value : null;
            return MeasureCategory(c, ct, cutoff);
        }

        /// <summary>
        /// The Recycle Bin takes its size from the shell. Everything else is summed over the
        /// category's folders, by pattern or full tree, and then its single files.
        /// </summary>
        private static (long Bytes, int Files) MeasureCategory(JunkCategory c, CancellationToken ct, DateTime? cutoff)
        {
            if (c.IsRecycleBin) return RecycleBinSize();

            long size = 0;
            int count = 0;
            foreach (string p in c.Paths)
            {
                var (s, n) = c.FilePatterns.Count > 0
                    ? MeasureByPatterns(p, c.FilePatterns, cutoff)
                    : MeasureDir(p, ct, cutoff);
                size += s;
                count += n;
            }
            foreach (string f in c.Files)
            {
                var (s, n) = MeasureFile(f, cutoff);
                size += s;
                count += n;
            }
            return (size, count);
        }

        /// <summary>
        /// Adds AvailableFreeSpace, the space free to the current user, across ready fixed drives
        /// only. Removable and network drives, and drives that throw, add nothing.
        /// </summary>
        private static long SnapshotFreeSpace()
        {
            long total = 0;
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (d.IsReady && d.DriveType == DriveType.Fixed)
                            total += d.AvailableFreeSpace;
                    }
                    catch { }
                }
            }
            catch { }
            return total;
        }

        /// <summary>
        /// Uses the same reparse-point and cutoff checks as DeleteFile, so a measured file is
        /// exactly one the cleaner would try to delete.
        /// </summary>
        private static (long Bytes, int Files) MeasureFile(string path, DateTime? cutoffUtc)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return (0, 0);
                if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) return (0, 0);
                if (cutoffUtc.HasValue && fi.LastWriteTimeUtc > cutoffUtc.Value) return (0, 0);
                return (fi.Length, 1);
            }
            catch
            {
                return (0, 0);
            }
        }

        /// <summary>
        /// Normal attributes are set first because a read-only file cannot be deleted. Any failure
        /// leaves the file in place, and the next re-measure counts it as remaining.
        /// </summary>
        private static void DeleteFile(string path, DateTime? cutoffUtc)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return;
                if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) return;
                if (cutoffUtc.HasValue && fi.LastWriteTimeUtc > cutoffUtc.Value) return;
                fi.Attributes = FileAttributes.Normal;
                fi.Delete();
            }
            catch { }
        }

        /// <summary>
        /// Empties a folder but keeps the folder itself. With no cutoff it deletes top-level files,
        /// then removes each subfolder recursively. If that fails, for example because a file is
        /// locked, it recurses into the subfolder to delete what it can. With a cutoff it walks the
        /// tree, deletes only files at or before the cutoff, and then removes folders left empty.
        /// </summary>
        private static void ClearDirectoryContents(string dir, CancellationToken ct, DateTime? cutoffUtc = null)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            // Checked again on every recursive call, so a subfolder that fails the check is left
            // untouched.
            if (!IsSafeToClear(dir)) return;
            try
            {
                // A root that is itself a reparse point is never followed, and an unreadable root
                // is treated the same way.
                if ((new DirectoryInfo(dir).Attributes & FileAttributes.ReparsePoint) != 0) return;
            }
            catch
            {
                return;
            }

            if (!cutoffUtc.HasValue)
            {
                try
                {
                    foreach (string f in Directory.EnumerateFiles(dir))
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            // Clears read-only so File.Delete can succeed. Locked files fail and
                            // are skipped.
                            File.SetAttributes(f, FileAttributes.Normal);
                            File.Delete(f);
                        }
                        catch { }
                    }
                }
                catch { }

                try
                {
                    foreach (string sub in Directory.EnumerateDirectories(dir))
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            // Junctions and symlinks inside the tree are skipped rather than
                            // deleted through.
                            if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        }
                        catch
                        {
                            continue;
                        }
                        // .NET single-file extraction folders stay untouched in both modes.
                        if (IsDotnetExtractDir(sub)) continue;
                        try
                        {
                            Directory.Delete(sub, true);
                        }
                        catch
                        {
                            // This recursion keeps no cutoff, which matches the branch it runs in.
                            ClearDirectoryContents(sub, ct);
                        }
                    }
                }
                catch { }
                return;
            }

            // Depth-first walk with an explicit stack. visited records every folder reached, so
            // the empty-folder pass can run after all files are done.
            DateTime cutoff = cutoffUtc.Value;
            var visited = new List<string>();
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                string current = stack.Pop();
                visited.Add(current);

                try
                {
                    foreach (string f in Directory.EnumerateFiles(current))
                    {
                        try
                        {
                            var fi = new FileInfo(f);
                            // Strictly newer than the cutoff means too young. A file written
                            // exactly at the cutoff is deleted.
                            if (fi.LastWriteTimeUtc > cutoff) continue;
                            fi.Attributes = FileAttributes.Normal;
                            fi.Delete();
                        }
                        catch { }
                    }
                }
                catch { }

                try
                {
                    foreach (string sub in Directory.EnumerateDirectories(current))
                    {
                        try
                        {
                            if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        }
                        catch
                        {
                            continue;
                        }
                        // Reparse points and extraction folders are never pushed, so nothing below
                        // them is deleted or visited.
                        if (!IsDotnetExtractDir(sub)) stack.Push(sub);
                    }
                }
                catch { }
            }

            // Remove emptied folders deepest-first; the root itself stays.
            foreach (string d in visited
                .Where(x => !string.Equals(x, dir, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.Count(ch => ch == Path.DirectorySeparatorChar || ch == Path.AltDirectorySeparatorChar)))
            {
                try
                {
                    // Only an empty folder is removed, non-recursively. Any young or locked file
                    // keeps its folder and every folder above it. Ordering by separator count
                    // makes a\b\c go before a\b, so a\b can be empty by its turn.
                    if (!Directory.EnumerateFileSystemEntries(d).Any())
                        Directory.Delete(d, false);
                }
                catch { }
            }
        }

        /// <summary>
        /// Each lookup is guarded, and empty or failed paths are dropped. The result is normalized
        /// and has no duplicates.
        /// </summary>
        private static string[] BuildProtectedRoots()
        {
            var list = new List<string>();
            void Add(Environment.SpecialFolder sf)
            {
                try
                {
                    string p = Environment.GetFolderPath(sf);
                    if (!string.IsNullOrEmpty(p)) list.Add(Norm(p));
                }
                catch { }
            }

            Add(Environment.SpecialFolder.Windows);
            Add(Environment.SpecialFolder.System);
            Add(Environment.SpecialFolder.SystemX86);
            Add(Environment.SpecialFolder.ProgramFiles);
            Add(Environment.SpecialFolder.ProgramFilesX86);
            Add(Environment.SpecialFolder.UserProfile);
            Add(Environment.SpecialFolder.MyDocuments);
            Add(Environment.SpecialFolder.Desktop);
            Add(Environment.SpecialFolder.CommonApplicationData);
            Add(Environment.SpecialFolder.ApplicationData);
            Add(Environment.SpecialFolder.LocalApplicationData);

            return list.Where(s => s.Length > 0).Distinct().ToArray();
        }

        /// <summary>
        /// GetFullPath resolves relative paths and "..", the trailing separator is trimmed, and the
        /// result is lower-cased for case-insensitive comparison. Example: "C:\\Windows\\Temp\\"
        /// becomes "c:\\windows\\temp", and "C:\\" becomes "c:". Returns an empty string on
        /// failure, and every caller treats that as a rejection.
        /// </summary>
        private static string Norm(string p)
        {
            try
            {
                return Path.GetFullPath(p).TrimEnd('\\', '/').ToLowerInvariant();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The .NET single-file extraction folders under the temp roots; running
        /// apps load their assemblies from there, so they are never cleared.
        /// </summary>
        private static string[] BuildDotnetExtractRoots()
        {
            var list = new List<string>();
            void Add(string tempRoot)
            {
                try
                {
                    // The same Norm form as the paths it is compared with in IsDotnetExtractDir.
                    string p = Norm(Path.Combine(tempRoot, ".net"));
                    if (p.Length > 0) list.Add(p);
                }
                catch { }
            }

            Add(Path.GetTempPath());
            try
            {
                Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"));
            }
            catch { }

            return list.Distinct().ToArray();
        }

        /// <summary>
        /// Returns true, meaning skip, when the path cannot be normalized or checking throws, so
        /// such folders are never entered. The separator in the prefix test means a sibling such as
        /// "...\\temp\\.netfoo" is not matched, while "...\\temp\\.net\\app" is.
        /// </summary>
        private static bool IsDotnetExtractDir(string dir)
        {
            try
            {
                string n = Norm(dir);
                if (n.Length == 0) return true;
                foreach (string root in DotnetExtractRoots)
                {
                    if (n == root || n.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        return true;
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// The last check before any folder clearing. Example: "C:\\Windows\\Temp" normalizes to
        /// "c:\\windows\\temp", with drive root "c:". It is not a protected root, and the rest
        /// "\\windows\\temp" has two parts, so it passes. "C:\\Windows" fails as a protected root.
        /// "D:\\Cache" fails with one part. Any exception gives false.
        /// </summary>
        internal static bool IsSafeToClear(string dir)
        {
            try
            {
                string n = Norm(dir);
                if (string.IsNullOrWhiteSpace(n)) return false;
                // Rejects any path that begins with two backslashes after normalizing, which
                // covers UNC shares.
                if (n.StartsWith("\\\\")) return false;

                string root = (Path.GetPathRoot(n) ?? "").TrimEnd('\\', '/').ToLowerInvariant();
                if (root.Length == 0) return false;
                // Catches a bare drive: "C:\\" normalizes to "c:", which equals its trimmed root.
                if (n == root) return false;

                foreach (string p in ProtectedRoots)
                {
                    if (n == p) return false;
                }

                string rest = n.Length > root.Length ? n.Substring(root.Length) : "";
                return rest.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length >= 2;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Searches only the top level of the folder, with the same cutoff rule as deletion. Files
        /// that fail to read are skipped, and a failing pattern skips only that pattern.
        /// </summary>
        private static (long Bytes, int Files) MeasureByPatterns(string dir, List<string> patterns, DateTime? cutoffUtc = null)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return (0, 0);

            long size = 0;
            int count = 0;
            foreach (string pattern in patterns)
            {
                try
                {
                    foreach (string f in Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            var fi = new FileInfo(f);
                            if (cutoffUtc.HasValue && fi.LastWriteTimeUtc > cutoffUtc.Value) continue;
                            size += fi.Length;
                            count++;
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return (size, count);
        }

        /// <summary>
        /// Same enumeration and cutoff as MeasureByPatterns, but only after IsSafeToClear passes.
        /// Files held open by another program, such as Explorer's caches, fail silently and show up
        /// in the re-measure as remaining.
        /// </summary>
        private static void DeleteByPatterns(string dir, List<string> patterns, DateTime? cutoffUtc = null)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            if (!IsSafeToClear(dir)) return;

            foreach (string pattern in patterns)
            {
                try
                {
                    foreach (string f in Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            if (cutoffUtc.HasValue && new FileInfo(f).LastWriteTimeUtc > cutoffUtc.Value) continue;
                            File.SetAttributes(f, FileAttributes.Normal);
                            File.Delete(f);
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Iterative walk that skips reparse points and .NET extraction folders, just as the
        /// cleaner does. That keeps the measured scope equal to the deletable one.
        /// </summary>
        private static (long Bytes, int Files) MeasureDir(string root, CancellationToken ct, DateTime? cutoffUtc = null)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return (0, 0);

            long size = 0;
            int count = 0;
            int dirs = 0;
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                string current = stack.Pop();
                // Stops after 100,000 folders and returns the partial total, so a huge tree
                // measures low instead of stalling the scan.
                if (++dirs > 100000) break;

                try
                {
                    foreach (string f in Directory.EnumerateFiles(current))
                    {
                        try
                        {
                            var fi = new FileInfo(f);
                            if (cutoffUtc.HasValue && fi.LastWriteTimeUtc > cutoffUtc.Value) continue;
                            size += fi.Length;
                            count++;
                        }
                        catch { }
                        // Once more than 500,000 files are counted, it returns at once with the
                        // partial figures.
                        if (count > 500000) return (size, count);
                    }
                }
                catch { }

                try
                {
                    foreach (string sub in Directory.EnumerateDirectories(current))
                    {
                        try
                        {
                            if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        }
                        catch
                        {
                            continue;
                        }
                        if (!IsDotnetExtractDir(sub)) stack.Push(sub);
                    }
                }
                catch { }
            }
            return (size, count);
        }

        /// <summary>
        /// Covers all drives through a null root. A non-zero HRESULT or an exception gives (0, 0).
        /// The item count is clamped to int because the native field is 64-bit.
        /// </summary>
        private static (long Bytes, int Files) RecycleBinSize()
        {
            try
            {
                var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
                if (SHQueryRecycleBin(null, ref info) == 0)
                    return (info.i64Size, (int)Math.Min(info.i64NumItems, int.MaxValue));
            }
            catch { }
            return (0, 0);
        }

        /// <summary>
        /// The HRESULT is ignored. CleanAsync learns the outcome only from the Recycle Bin size it
        /// re-measures afterwards.
        /// </summary>
        private static void EmptyRecycleBin()
        {
            try
            {
                SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
            }
            catch { }
        }

        /// <summary>
        /// Uses binary units, with two decimals for GB and whole numbers below that. Example:
        /// 1,610,612,736 bytes gives "1.50 GB", 3,145,728 gives "3 MB", and 500 gives "500 B".
        /// </summary>
        private static string FormatSize(long b)
        {
            if (b >= 1024L * 1024 * 1024) return $"{b / (1024d * 1024 * 1024):F2} GB";
            if (b >= 1024L * 1024) return $"{b / (1024d * 1024):F0} MB";
            if (b >= 1024L) return $"{b / 1024d:F0} KB";
            return $"{b} B";
        }

        /// <summary>
        /// Runs DISM with /English so the text match below works on any display language. It waits
        /// at most 300,000 ms (five minutes). Only the captured text is used; the exit code is
        /// ignored. Does not take _isBusy.
        /// </summary>
        public async Task<(bool Recommended, string Summary)> AnalyzeComponentStoreAsync(CancellationToken ct = default)
        {
            Log("Analyzing Windows component store (WinSxS)...");
            string output = (await RunCaptureAsync(WindowsSecurity.SystemExecutable("dism.exe"),
                "/Online /English /Cleanup-Image /AnalyzeComponentStore", 300000, ct)).Output;
            bool recommended = output.IndexOf("Cleanup Recommended : Yes", StringComparison.OrdinalIgnoreCase) >= 0;
            string summary = ExtractDismSummary(output, recommended);
            Log("  " + summary);
            return (recommended, summary);
        }

        /// <summary>
        /// Tries to create a restore point first and continues whether or not that works. DISM runs
        /// with no timeout, until it exits or the token kills it. Output goes to the log callback
        /// passed in, not to OnLog. Returns true only for exit code 0.
        /// </summary>
        public async Task<bool> RunComponentCleanupAsync(Action<string> log, CancellationToken ct = default)
        {
            log("Creating a system restore point first...");
            bool restore = SystemRestoreHelper.TryCreateOncePerSession("Before BRUTAL deep Windows cleanup (DISM)");
            log(restore ? "  Restore point ready." : "  Restore point unavailable (System Restore may be off) — proceeding.");
            log("Running DISM component cleanup — this can take several minutes and cannot be undone...");
            int exit = await RunStreamedDism("/Online /English /Cleanup-Image /StartComponentCleanup", log, ct);
            log(exit == 0 ? "Deep Windows cleanup complete. A restart may be needed to finish servicing." : $"DISM finished (exit {exit}).");
            return exit == 0;
        }

        /// <summary>
        /// Uses the first line containing "Reclaimable Packages" and a colon, prefixed with the
        /// verdict. Example: "Number of Reclaimable Packages : 2" becomes "Cleanup recommended.
        /// Number of Reclaimable Packages : 2". With no such line it falls back to fixed text based
        /// on the verdict.
        /// </summary>
        private static string ExtractDismSummary(string output, bool recommended)
        {
            foreach (string line in output.Split('\n'))
            {
                string t = line.Trim();
                if (t.IndexOf("Reclaimable Packages", StringComparison.OrdinalIgnoreCase) >= 0 && t.Contains(':'))
                    return (recommended ? "Cleanup recommended. " : "Already optimized. ") + t;
            }
            if (!recommended)
                return "Component store is already optimized — no deep cleanup needed.";
            return "Cleanup recommended — reclaims superseded Windows update components.";
        }

        /// <summary>
        /// Starts reading both redirected streams before waiting, so the child cannot block on a
        /// full pipe. The wait runs on the thread pool. A timeout or cancellation kills the whole
        /// process tree. The exit code is -1 if the process has not exited. A failure to start
        /// returns -1 with the exception message as output.
        /// </summary>
        private static async Task<(int ExitCode, string Output)> RunCaptureAsync(string exe, string args, int timeoutMs, CancellationToken ct)
        {
            Process? p = null;
            try
            {
                var psi = new ProcessStartInfo(exe, args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                p = new Process { StartInfo = psi };
                p.Start();
                // A non-null local for the kill and wait lambdas to capture.
                Process localP = p;
                Task<string> stdoutTask = localP.StandardOutput.ReadToEndAsync();
                Task<string> stderrTask = localP.StandardError.ReadToEndAsync();

                // The registration is disposed once the wait ends, so a later cancellation cannot
                // kill anything.
                using (ct.Register(() => { try { localP.Kill(true); } catch { } }))
                {
                    await Task.Run(() =>
                    {
                        if (!localP.WaitForExit(timeoutMs))
                        {
                            try { localP.Kill(true); } catch { }
                        }
                    });
                }

                string stdout = "";
                string stderr = "";
                // After a kill the reads finish with whatever was written, and read errors leave
                // that stream empty.
                try { stdout = await stdoutTask; } catch { }
                try { stderr = await stderrTask; } catch { }

                int exit = -1;
                try
                {
                    if (localP.HasExited) exit = localP.ExitCode;
                }
                catch { }

                return (exit, stdout + "\n" + stderr);
            }
            catch (Exception ex)
            {
                return (-1, ex.Message);
            }
            finally
            {
                try { p?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Forwards each output and error line to log as it arrives, on event threads, without
        /// storing the output. Waits for DISM with no timeout until it exits or the token kills it.
        /// Returns the exit code, or -1 if it cannot be read or the process fails to start.
        /// </summary>
        private static async Task<int> RunStreamedDism(string args, Action<string> log, CancellationToken ct)
        {
            void Forward(string? data)
            {
                if (string.IsNullOrEmpty(data)) return;
                // NUL characters are removed and the line is trimmed. Lines that end up empty are
                // dropped.
                string line = data.Replace("\0", "").Trim();
                if (line.Length > 0) log("  " + line);
            }

            Process? p = null;
            try
            {
                var psi = new ProcessStartInfo(WindowsSecurity.SystemExecutable("dism.exe"), args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                p = new Process { StartInfo = psi };
                p.OutputDataReceived += (_, e) => Forward(e.Data);
                p.ErrorDataReceived += (_, e) => Forward(e.Data);
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                Process localP = p;

                using (ct.Register(() => { try { localP.Kill(true); } catch { } }))
                {
                    // The parameterless WaitForExit also waits for the asynchronous output
                    // handlers to finish, so every line is logged before the exit code is read.
                    await Task.Run(() => localP.WaitForExit());
                }

                try
                {
                    return localP.ExitCode;
                }
                catch
                {
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // A failure to start is reported through the same log callback as DISM's own
                // output.
                log("  dism error: " + ex.Message);
                return -1;
            }
            finally
            {
                try { p?.Dispose(); } catch { }
            }
        }
    }
}
