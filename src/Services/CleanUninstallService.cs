using TelneVia.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TelneVia.Services
{
    /// <summary>
    /// Clean Uninstall — hunts for the data apps leave behind after you
    /// remove them: folders in %APPDATA% / %LocalAppData% / ProgramData
    /// whose name matches no installed application.
    ///
    /// Two hard requirements it is built around, because a wrong call
    /// here deletes someone's profile:
    ///
    ///   1. The whitelist is BIGGER than "Programs and Features". Steam,
    ///      Discord, Spotify, browsers, anything won't appear there, so
    ///      a naive scan would treat all of them as leftovers. The
    ///      allow-list is the union of ARP + running processes + Program
    ///      Files + Start Menu.
    ///
    ///   2. What it reports is framed as "no longer associated with an
    ///      installed application", NEVER as "safe to delete". A folder
    ///      with no matching app can still belong to a library you
    ///      installed without an installer (FFmpeg, a portable runtime…).
    ///      Telling the user it is safe would hand them the same problem
    ///      we are supposed to be solving.
    ///
    /// Removal uses SHFileOperation FO_DELETE + FOF_ALLOWUNDO, so folders
    /// go to the Recycle Bin and are never permanently deleted.
    /// </summary>
    public class CleanUninstallService
    {
        /// <summary>
        /// This holds the index from the last scan that ran the Program Files sweep. It is null
        /// when that sweep was not requested.
        /// </summary>
        private InstallFootprintIndex _footprint;

        /// <summary>
        /// How much of the Program Files sweep the last scan actually
        /// covered. Read this rather than Items.Count — "nothing found
        /// because everything was provably alive" and "nothing found
        /// because it was never looked at" must not look identical.
        /// </summary>
        public enum ProgramFilesCoverage
        {
            NotRequested,
            Covered,
            Skipped
        }

        /// <summary>
        /// Sequential layout with Unicode strings matches the wide-character SHFILEOPSTRUCT that
        /// SHFileOperation receives under CharSet.Unicode. Field order and sizes must not change,
        /// or the shell reads the wrong fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public nint hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            /// <summary>
            /// The flags are a 16-bit field in the native struct, so this stays ushort even though
            /// the FOF_ constants are combined as ints.
            /// </summary>
            public ushort fFlags;
            public int fAnyOperationsAborted;
            public nint hNameMappings;
            public string lpszProgressTitle;
        }

        public event Action<string> OnLog;
        private void Log(string m) => OnLog?.Invoke(m);

        /// <summary>
        /// Each scan replaces this list with a new one rather than editing it, so references to an
        /// older list keep the old items.
        /// </summary>
        public List<LeftoverItem> Items { get; private set; } = new();
        private readonly InstalledAppInventory _inventory = new();
        private int _isScanning;
        public DateTime? LastScanTime { get; private set; }

        /// <summary>
        /// Scopes the user actually asked about on the LAST scan. Used by the
        /// no-results message so it doesn't claim to have checked the Program
        /// Files folders when the toggle was off — that would be a false
        /// negative, the opposite of what this tool is for.
        /// </summary>
        public string LastScanScopes { get; private set; } = "";

        /// <summary>
        /// Whether the LAST scan included the machine-wide ProgramData sweep.
        /// The UI judges empty results against the scan that PRODUCED them,
        /// not against the checkbox — toggling it afterwards would otherwise
        /// re-enable a removal button that wipes nothing.
        /// </summary>
        public bool LastScanIncludedProgramData { get; private set; }

        /// <summary>Program Files coverage of the LAST scan.</summary>
        public ProgramFilesCoverage LastScanProgramFiles { get; private set; }

        /// <summary>Total size of the items that are still waiting for removal.</summary>
        public long TotalReclaimableBytes => Items.Where(i => i.State == LeftoverState.Pending).Sum(i => i.SizeBytes);

        public CleanUninstallService()
        {
            // Inventory messages go through the same OnLog event, so subscribers see one combined
            // log.
            _inventory.OnLog += Log;
        }

        /// <summary>
        /// Candidate tokens that must never be reported, even when no installed app
        /// matches them. These names belong to the OS, security products and
        /// developer tooling — removing them would break the machine, not tidy it.
        /// </summary>
        private static readonly HashSet<string> DenyFolderTokens =
            new(StringComparer.OrdinalIgnoreCase)
        {
            // Windows / OS-owned
            "microsoft", "windows", "windowsapps", "packages", "temp", "tmp", "cache",
            "microsoftedge", "edgeupdate", "edgecore", "internetexplorer", "windowsdefender",
            "d3dscache", "iconcache", "comms", "connecteddevicesplatform", "crashdumps",
            "elevateddiagnostics", "diagnostics", "vfs", "powershell", "dotnet",
            "netframework", "windowsnt", "clr", "assembly", "fontcache",

            // Hardware / platform
            "nvidia", "nvidiacorporation", "amd", "ati", "intel", "realtek", "nvcontainer",

            // Browsers / cloud roots
            "google", "chromium", "mozilla", "mozillafirefox", "brave", "bravesoftware",
            "opera", "vivaldi", "operasoftware", "onedrive", "dropbox", "googledrive",
            "box", "icloud", "megasync", "sync",

            // Shared runtimes / package caches
            "packagecache", "package cache", "installer", "downloader", "brutal",
            "programs", "virtualstore", "isolatedstorage", "placeholdertilelogofolder",
            "crashreportclient", "squirreltemp", "peerdistrepub", "downloadedinstallations",
            "macromedia", "applicationdata", "history", "cookies", "ngc",

            // Credentials — deleting these causes data loss, not cleanup
            "ssh", "gnupg", "gpg", "keepass", "keepassxc", "bitwarden", "onepassword",
            "lastpass", "authy", "winauth", "wallet",

            // Crypto wallets
            "electrum", "exodus", "metamask", "ethereum", "bitcoin",

            // Developer tooling
            "aws", "azure", "kube", "gcloud", "docker", "gradle", "m2", "nuget",
            "vscode"
        };

        /// <summary>
        /// Path fragments that are never reported regardless of folder name.
        /// </summary>
        private static readonly string[] DenyPathSegments =
        {
            @"\Packages\", @"\Temp\", @"\Microsoft\", @"\Windows\", @"\WindowsApps\",
            @"\Package Cache\", @"\D3DSCache\", @"\CrashDumps\", @"\ConnectedDevicesPlatform\"
        };

        /// <summary>
        /// This overload always includes the Program Files sweep.
        /// </summary>
        public async Task<List<LeftoverItem>> ScanAsync(bool includeProgramData, CancellationToken ct = default)
            => await ScanAsync(includeProgramData, true, ct);

        /// <summary>
        /// Scans for leftover folders. The whitelist is the union of:
        /// the Uninstall registry entries + running processes +
        /// Program Files + Start Menu.
        /// Anything matching none of these is a leftover candidate.
        ///
        /// `includeProgramData` controls a separate sweep of
        /// C:\ProgramData\&lt;folder&gt;. Apps that never ran under the current
        /// user (installed system-wide, or by another account) keep their only
        /// data folder in ProgramData. ProgramData also holds real Windows
        /// infrastructure, so the string-rule exclusions still apply there.
        ///
        /// `includeProgramFiles` adds the Program Files sweep, which decides by
        /// what still points at each folder.
        /// </summary>
        public async Task<List<LeftoverItem>> ScanAsync(bool includeProgramData, bool includeProgramFiles, CancellationToken ct = default)
        {
            // This admits only one scan at a time: the flag goes from 0 to 1 atomically, and a
            // second caller gets an exception instead of interleaving writes to Items and the
            // LastScan properties.
            if (Interlocked.CompareExchange(ref _isScanning, 1, 0) != 0)
                throw new InvalidOperationException("Scan already in progress");

            try
            {
                Log("Building installed-application whitelist (ARP + processes + Program Files + Start Menu)...");
                await Task.Run(() => _inventory.EnumerateInstalledApps(), ct);

                var found = await Task.Run(() => ScanCandidates(includeProgramData, ct), ct);

                if (includeProgramFiles)
                {
                    Log("Checking what still points at each program folder (uninstall entries, processes, services, tasks, shortcuts)...");
                    // The index is kept on the instance and later copied into
                    // LastEvidenceFailedSources. WipeAsync builds its own rather than reusing this
                    // one.
                    _footprint = await Task.Run(() => InstallFootprintIndex.Build(), ct);
                    Log($"  {_footprint.ReferenceCount} live path reference(s) found.");
                    var programFolders = await Task.Run(() => ScanProgramFiles(_footprint, ct), ct);
                    found.AddRange(programFolders);
                }
                else
                {
                    _footprint = null;
                    // When the sweep is not requested, both the index and any earlier skip reason
                    // are cleared, so LastScanScopes and LastScanProgramFiles reflect only this
                    // scan.
                    ProgramFilesSkippedReason = null;
                }

                // High-confidence items come first, and within each group the largest come first.
                // Medium and Low are not ordered against each other; both fall back to size order.
                Items = found
                        .OrderByDescending(i => i.Confidence == LeftoverConfidence.High)
                        .ThenByDescending(i => i.SizeBytes)
                        .ToList();
                // Selection is cleared on every rescan, so nothing the user ticked in an earlier
                // result can be removed without being ticked again.
                foreach (var item in Items) item.IsSelected = false;
                LastScanTime = DateTime.Now;
                var scopes = new List<string> { "app data" };
                if (includeProgramData) scopes.Add("shared data");
                // Only claimed when the Program Files sweep actually ran.
                if (includeProgramFiles && ProgramFilesSkippedReason == null) scopes.Add("program folders");
                LastScanScopes = string.Join(", ", scopes);

                LastScanIncludedProgramData = includeProgramData;

                LastScanProgramFiles = includeProgramFiles
                    ? (ProgramFilesSkippedReason == null ? ProgramFilesCoverage.Covered : ProgramFilesCoverage.Skipped)
                    : ProgramFilesCoverage.NotRequested;
                // The failed-source list is copied, so later changes to the index do not change
                // what this scan reports. It is empty when the sweep was off.
                LastEvidenceFailedSources = _footprint?.FailedSources.ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();

                var totalBytes = Items.Sum(i => i.SizeBytes);
                Log($"Scan complete: {Items.Count} leftover candidate(s), ~{FormatSize(totalBytes)} total " +
                    $"({Items.Count(i => i.Confidence == LeftoverConfidence.High)} high-confidence).");

                return Items;
            }
            finally
            {
                // The flag is reset in finally, so a cancelled or failed scan does not block every
                // later one.
                Interlocked.Exchange(ref _isScanning, 0);
            }
        }

        private List<LeftoverItem> ScanCandidates(bool includeProgramData, CancellationToken ct)
        {
            var results = new List<LeftoverItem>();

            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var localLow = Path.Combine(
                Directory.GetParent(localAppData)?.FullName ?? localAppData, "LocalLow");

            // LocalLow is low-integrity data; its true path is a sibling of Local.
            var scanRoots = new List<(LeftoverScope Scope, string Path)>
            {
                (LeftoverScope.Roaming, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
                (LeftoverScope.Local, localAppData),
                (LeftoverScope.LocalLow, localLow),
            };

            // ProgramData is a machine-wide sweep, so it is opt-in.
            if (includeProgramData)
                scanRoots.Add((LeftoverScope.ProgramData, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)));

            foreach (var (scope, root) in scanRoots)
            {
                // A missing or blank root, for example an unset known folder, is skipped without
                // logging.
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;

                Log($"  Scanning {scope}...");
                IEnumerable<string> dirs;
                try { dirs = Directory.EnumerateDirectories(root); }
                catch { continue; }

                foreach (var dir in dirs)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        var item = Evaluate(scope, dir, ct);
                        if (item != null) results.Add(item);
                    }
                    catch { /* one unreadable folder never aborts the scan */ }
                }
            }

            return results;
        }

        private LeftoverItem Evaluate(LeftoverScope scope, string dir, CancellationToken ct)
        {
            // The trailing separator is trimmed first; otherwise GetFileName would return an empty
            // string and the entry would be dropped.
            var folderName = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(folderName)) return null;

            // Never descend into / reason about reparse points.
            try
            {
                var attrs = new DirectoryInfo(dir).Attributes;
                if ((attrs & FileAttributes.ReparsePoint) != 0) return null;
            }
            catch { return null; }

            // ── The rules that keep this from ever deleting Windows
            //    or an installed app's data. ──
            if (IsExcluded(dir, folderName)) return null;
            // This name match against the inventory is the only installed-app test app-data
            // folders get. Folders that pass it are then measured.
            if (_inventory.IsKnownInstalled(folderName)) return null;

            var (sizeBytes, lastModified) = MeasureFolder(dir, ct);

            // An empty or fully unreadable folder yields MinValue. That maps to age 0, which Score
            // treats as "recently modified" rather than as very old.
            var age = lastModified == DateTime.MinValue ? 0 : (int)(DateTime.UtcNow - lastModified).TotalDays;

            // High confidence = looks abandoned, not confidently-safe-to-delete.
            // See the class docstring: a folder matching no installed app
            // name may still belong to a library installed sans-installer.
            var (confidence, reason) = Score(sizeBytes, age);

            return new LeftoverItem
            {
                Path = dir,
                FolderName = folderName,
                InferredApp = folderName,
                Scope = scope,
                SizeBytes = sizeBytes,
                LastModifiedUtc = lastModified,
                Confidence = confidence,
                Reason = reason,
            };
        }

        private static (LeftoverConfidence, string) Score(long size, int ageDays)
        {
            // For example, 200 days and 6 MB gives High; 100 days and 1 MB gives Medium; 100 days
            // and 300 KB falls through to Low; 10 days gives the recently-modified Low. Both age
            // and size must exceed the threshold, and the comparisons are strict.
            if (ageDays > 180 && size > 5 * 1024 * 1024)
                return (LeftoverConfidence.High,
                    $"Newest file {ageDays} days old, {FormatSize(size)} — looks abandoned");
            if (ageDays > 90 && size > 512 * 1024)
                return (LeftoverConfidence.Medium,
                    $"Newest file {ageDays} days old, {FormatSize(size)}");
            if (ageDays > 30)
                return (LeftoverConfidence.Low,
                    $"Newest file {ageDays} days old, {FormatSize(size)} — review");
            return (LeftoverConfidence.Low, "Recently modified — likely still in use; review carefully");
        }

        /// <summary>
        /// String-based exclusion rule: reject any candidate whose normalized
        /// name is too short, appears in DenyFolderTokens (the static
        /// protected-folder list) or starts with one of its tokens, or whose
        /// path contains any segment from DenyPathSegments. OS folders,
        /// browser caches, and known-public infrastructure are never
        /// classified as orphans.
        /// </summary>
        private static bool IsExcluded(string fullPath, string folder)
        {
            var token = InstalledAppInventory.Normalize(folder);
            // Length is checked on the normalized token, so a name that only becomes short after
            // normalization is also excluded.
            if (token.Length < 3) return true; // too short to be meaningful

            if (DenyFolderTokens.Contains(token)) return true;
            // Token also matches its own prefix (e.g. "microsoftanything").
            if (DenyFolderTokens.Any(d => token.StartsWith(d, StringComparison.Ordinal))) return true;

            // The path-segment test is case-insensitive and needs the backslashes on both sides.
            // It therefore matches only a whole folder component, for example "\Temp\" but not
            // "\Temporary\".
            foreach (var seg in DenyPathSegments)
                if (fullPath.Contains(seg, StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        /// <summary>
        /// Size + newest-mtime. Capped so a pathological folder (deep node_modules)
        /// doesn't stall the scan forever — size past the cap is reported as a
        /// lower bound, which is still enough to rank it above genuinely empty ones.
        ///
        /// Explicit stack rather than recursion: leftovers (electron, squirrel,
        /// chromium) nest deep, and a stack overflow would take the process with
        /// it. Reports the NEWEST FILE mtime (not folder mtime).
        /// </summary>
        private static (long size, DateTime lastModified) MeasureFolder(string root, CancellationToken ct)
        {
            long size = 0;
            var last = DateTime.MinValue;
            // The caps bound the walk: at most 100,000 directories popped and 200,000 files
            // counted. Past either cap the size is a lower bound and the newest mtime covers only
            // what was read.
            const int maxEntries = 200_000;
            const int maxDirs = 100_000;
            int entries = 0, dirs = 0;

            var pending = new Stack<string>();
            pending.Push(root);

            while (pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var current = pending.Pop();
                // Directories are counted as they are popped, so the root counts as the first one.
                if (++dirs > maxDirs) break;

                try
                {
                    foreach (var f in Directory.EnumerateFiles(current))
                    {
                        try
                        {
                            var fi = new FileInfo(f);
                            size += fi.Length;
                            if (fi.LastWriteTimeUtc > last) last = fi.LastWriteTimeUtc;
                        }
                        catch { /* locked/denied file — skip, keep going */ }
                        // Hitting the file cap returns at once, even with directories still
                        // pending.
                        if (++entries > maxEntries) return (size, last);
                    }
                }
                catch { /* denied dir */ }

                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(current))
                    {
                        try
                        {
                            // Junctions and symlinks are never followed. Following them could loop
                            // or count another folder's or volume's contents as part of this one.
                            // An attribute read failure also skips the entry.
                            if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        }
                        catch { continue; }
                        pending.Push(sub);
                    }
                }
                catch { /* denied dir */ }
            }

            return (size, last);
        }

        /// <summary>
        /// Removes the selected folders.
        ///
        /// Uses FOF_ALLOWUNDO, so folders are sent to the Recycle Bin rather
        /// than deleted permanently — the worst case is a restore, which is
        /// what an optimizer promises.
        /// </summary>
        public async Task<(int wiped, int failed, long freedBytes)> WipeAsync(
            IEnumerable<LeftoverItem> selected, CancellationToken ct = default)
        {
            // The selection is materialized once, because it is enumerated twice: once in Any and
            // once in the loop.
            var items = selected as IList<LeftoverItem> ?? selected.ToList();
            int wiped = 0, failed = 0;
            long freed = 0;

            // Build a fresh footprint index only if we're removing Program
            // Files folders — a stale one would let a folder that just
            // gained a Start Menu shortcut slip through as still-orphaned.
            InstallFootprintIndex freshIndex = null;
            // The index is built only when a pending Program Files item exists. For any other
            // selection, freshIndex stays null.
            if (items.Any(i => i.IsProgramFolder && i.State == LeftoverState.Pending))
                freshIndex = await Task.Run(() => InstallFootprintIndex.Build(), ct);

            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                if (item.State != LeftoverState.Pending) continue;

                // The target is unsafe when it is a reparse point, or when its attributes cannot
                // be read. A folder that no longer exists is not flagged here; RecycleDirectory
                // returns false for it.
                bool unsafeTarget;
                try
                {
                    unsafeTarget =
                        (Directory.Exists(item.Path) && (new DirectoryInfo(item.Path).Attributes & FileAttributes.ReparsePoint) != 0);
                }
                catch
                {
                    unsafeTarget = true;
                }

                // Re-check right before removing — the user's list is only
                // as fresh as their last scan.
                bool excluded = item.IsProgramFolder
                    ? !IsProgramFolderStillOrphaned(item, freshIndex, ct)
                    : (IsExcluded(item.Path, item.FolderName) || _inventory.IsKnownInstalled(item.FolderName));

                if (unsafeTarget || excluded)
                {
                    // Items that fail the re-check are marked Failed, not reset to Pending, so a
                    // repeated WipeAsync on the same list does not retry them.
                    item.State = LeftoverState.Failed;
                    failed++;
                    Log($"  Skipped {item.FolderName} — now protected/installed");
                    continue;
                }

                item.State = LeftoverState.Wiping;
                // The freed total uses the scan-time size, not a fresh measurement, so it can
                // differ from what actually went to the Recycle Bin.
                var size = item.SizeBytes;
                Log("  Moving to Recycle Bin: " + item.Path);
                // The shell call blocks, so it runs off the calling thread. Cancellation is
                // checked only between items, never mid-recycle.
                if (await Task.Run(() => RecycleDirectory(item.Path), ct))
                {
                    item.State = LeftoverState.Wiped;
                    wiped++;
                    freed += size;
                }
                else
                {
                    item.State = LeftoverState.Failed;
                    failed++;
                    Log($"  ⚠ Could not remove {item.FolderName} (in use or protected)");
                }
            }

            Log($"Done: {wiped} removed, {failed} skipped, ~{FormatSize(freed)} reclaimable.");
            return (wiped, failed, freed);
        }

        /// <summary>
        /// Moves a folder to the Recycle Bin via SHFileOperation.
        /// Returns false (not throws) when Explorer / shell can't do it — the
        /// caller treats that as "skipped", never "deleted".
        /// </summary>
        private static bool RecycleDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path)) return false;

                var op = new SHFILEOPSTRUCT
                {
                    wFunc = FO_DELETE,
                    pFrom = path + "\0\0",
                    fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_WANTNUKEWARNING),
                };

                var rc = SHFileOperation(ref op);

                // fAnyOperationsAborted being set is the operation declining
                // or failing mid-way; treat it as failure, as is a folder that
                // is still there afterwards.
                return rc == 0 && op.fAnyOperationsAborted == 0 && !Directory.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        private static string FormatSize(long b)
        {
            // For example, 5,242,880 bytes gives "5 MB", and 3,221,225,472 gives "3.00 GB". Only
            // GB shows decimals.
            if (b >= 1024L * 1024 * 1024) return $"{b / (1024.0 * 1024 * 1024):F2} GB";
            if (b >= 1024L * 1024) return $"{b / (1024.0 * 1024):F0} MB";
            if (b >= 1024) return $"{b / 1024.0:F0} KB";
            return $"{b} B";
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        private const uint FO_DELETE = 0x0003;
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        private const ushort FOF_WANTNUKEWARNING = 0x4000;

        // ──────────────────────────────────────────────────────
        // Program Files sweep
        // ──────────────────────────────────────────────────────

        /// <summary>
        /// A program folder whose newest file is younger than this many days
        /// is never reported.
        /// </summary>
        private const int ProgramFilesStaleDays = 60;

        /// <summary>
        /// Program Files folders that are never reported: OS components,
        /// runtimes, drivers, security and VPN products, and this tool itself.
        /// </summary>
        private static readonly HashSet<string> ProgramFilesNeverTouch =
            new(StringComparer.OrdinalIgnoreCase)
        {
            "Windows Defender", "Windows Defender Advanced Threat Protection", "Windows Security", "Windows NT",
            "Windows Mail", "Windows Media Player", "Windows Photo Viewer", "Windows Portable Devices",
            "Windows Multimedia Platform", "Windows Sidebar", "WindowsPowerShell", "PowerShell", "Windows Journal",
            "Internet Explorer", "ModifiableWindowsApps", "WindowsApps", "Uninstall Information", "Common Files",
            "Microsoft Office", "Microsoft Office 15", "Microsoft Office 16", "OfficeSoftwareProtectionPlatform",
            "Microsoft Update Health Tools", "rempl", "RUXIM", "UNP", "DIFX", "Hyper-V", "Windows Kits",
            "Microsoft SDKs", "MSBuild", "Reference Assemblies", "Microsoft.NET", "Microsoft Analysis Services",
            "Microsoft SQL Server", "Microsoft Visual Studio", "Microsoft Silverlight", "Microsoft OneDrive",
            "OneDrive", "Microsoft Edge", "Microsoft", "Application Verifier",
            "Windows Firewall Configuration Provider", "dotnet", "Java", "Common Files (x86)", "IIS",
            "IIS Express", "WSL", "WindowsSubsystemForLinux",
            "NVIDIA Corporation", "NVIDIA", "AMD", "ATI Technologies", "Intel", "Realtek",
            "Git", "nodejs", "Python", "Python27", "Python38", "Python39", "Python310", "Python311", "Python312",
            "Python313", "PostgreSQL", "MySQL", "MongoDB", "Docker", "Redis",
            "Riot Games", "Epic Games",
            "Windows Defender Advanced Threat Protection", "ESET", "Kaspersky Lab", "Bitdefender", "Malwarebytes",
            "Norton", "NortonLifeLock", "McAfee", "AVAST Software", "AVG", "Sophos", "Trend Micro", "CrowdStrike",
            "SentinelOne", "Webroot", "F-Secure", "G DATA", "COMODO", "Panda Security", "Quick Heal", "Avira",
            "Emsisoft", "Dr.Web", "360",
            "CyberGhost 8", "NordVPN", "ExpressVPN", "Proton", "Proton Technologies", "WireGuard", "OpenVPN",
            "Tailscale", "Cloudflare", "Zscaler", "Netskope", "Fortinet", "Palo Alto Networks", "Cisco", "Npcap",
            "WinPcap",
            "Dell", "HP", "HPPrintScanDoctor", "Lenovo", "ASUS", "MSI", "Acer", "Gigabyte", "Synaptics", "Elan",
            "Logitech", "Razer", "Corsair", "SteelSeries", "Precision Biometric",
            "BRUTAL Optimizer", "TelneVia"
        };

        private static readonly string[] ProgramFilesNeverTouchPrefixes =
        {
            "Windows ", "Microsoft ", "Python3", "dotnet", "Java", "jdk", "jre"
        };

        internal static bool IsNeverTouchFolder(string folder)
        {
            if (ProgramFilesNeverTouch.Contains(folder)) return true;
            // Prefixes are matched case-insensitively against the raw folder name. For example
            // "Windows " (with the trailing space) covers "Windows Media Player" but not
            // "WindowsPowerShell", which is listed separately.
            foreach (var prefix in ProgramFilesNeverTouchPrefixes)
                if (folder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            // Anti-cheat products are protected by folder name alone, in addition to the fixed
            // list and the prefixes.
            return StartupManagerService.IsAntiCheatProduct(new[] { folder });
        }

        /// <summary>
        /// Why program folders were not scanned this pass, when that happened.
        /// Null means the sweep ran (or was not requested).
        ///
        /// The reason matters: "we did not look" and "we looked and found
        /// nothing" are different statements, so it has to be able to say
        /// which one happened rather than reporting a green tick either way.
        /// </summary>
        public string ProgramFilesSkippedReason { get; private set; }
        
        /// <summary>
        /// The evidence sources the last scan could not read, as the
        /// footprint index reported them (InstallFootprintIndex.FailedSources).
        ///
        /// IReadOnlyList rather than the raw list, so a caller cannot
        /// "clear the failures" by reaching for it.
        /// </summary>
        public IReadOnlyList<string> LastEvidenceFailedSources { get; private set; } = Array.Empty<string>();

        /// <summary>Sweeps the Program Files roots for folders nothing on the machine points at.</summary>
        private List<LeftoverItem> ScanProgramFiles(InstallFootprintIndex index, CancellationToken ct)
        {
            var results = new List<LeftoverItem>();

            // The whole Program Files sweep depends on every evidence source. One unreadable
            // source skips every folder instead of judging folders against partial evidence.
            if (!index.IsComplete)
            {
                // Not silently: with an incomplete footprint a live install
                // backed only by a missing source would look abandoned, and
                // reporting it would be confidently wrong.
                var srcs = index.FailedSources.Count;
                var reasons = string.Join("; ", index.FailedSources.Take(3));
                Log($"  Program Files: SKIPPED — {srcs} evidence source(s) could not be read " +
                    $"({reasons}). Without every source, a live install " +
                    $"backed only by the missing one would look abandoned. Nothing is reported rather than " +
                    $"reporting something we cannot stand behind.");
                ProgramFilesSkippedReason = "Some evidence sources could not be read, so program folders were not scanned.";
                return results;
            }
            // This is cleared on each successful pass, so a skip from an earlier scan does not
            // stay visible after a complete one.
            ProgramFilesSkippedReason = null;

            var roots = new List<(LeftoverScope, string)>();
            void AddRoot(LeftoverScope scope, Environment.SpecialFolder folder)
            {
                try
                {
                    var p = Environment.GetFolderPath(folder);
                    if (!string.IsNullOrEmpty(p) && Directory.Exists(p))
                        roots.Add((scope, p));
                }
                catch { }
            }
            AddRoot(LeftoverScope.ProgramFiles, Environment.SpecialFolder.ProgramFiles);
            AddRoot(LeftoverScope.ProgramFilesX86, Environment.SpecialFolder.ProgramFilesX86);

            foreach (var (scope, root) in roots)
            {
                Log($"  Scanning {scope}...");
                IEnumerable<string> dirs;
                try { dirs = Directory.EnumerateDirectories(root); }
                catch (Exception ex)
                {
                    Log("    could not list " + root + ": " + ex.Message);
                    continue;
                }

                foreach (var dir in dirs)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        var item = EvaluateProgramFolder(scope, dir, index, ct);
                        if (item != null) results.Add(item);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { /* one unreadable folder never aborts the scan */ }
                }
            }

            return results;
        }

        private LeftoverItem EvaluateProgramFolder(LeftoverScope scope, string dir, InstallFootprintIndex index, CancellationToken ct)
        {
            var folderName = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(folderName)) return null;

            try
            {
                if ((new DirectoryInfo(dir).Attributes & FileAttributes.ReparsePoint) != 0) return null;
            }
            catch { return null; }

            if (IsNeverTouchFolder(folderName)) return null;

            // The whole point of doing this differently from the app-data sweep:
            // this decides by what still POINTS AT the folder, not by whether an
            // installed application's display name appears in its path.
            if (index.IsReferenced(dir)) return null;

            // A second, independent check against the installed-application inventory.
            if (_inventory.IsKnownInstalledExcludingProgramFolders(folderName)) return null;

            var (sizeBytes, lastModified) = MeasureFolder(dir, ct);
            int age = lastModified == DateTime.MinValue ? 0 : (int)(DateTime.UtcNow - lastModified).TotalDays;

            // Fresh-file gate — a folder touched within the last
            // ProgramFilesStaleDays days may still be in use, so it is not reported.
            if (age < ProgramFilesStaleDays) return null;

            int exeCount = CountExecutables(dir);
            var (confidence, reason) = ScoreProgramFolder(sizeBytes, age, exeCount);

            var item = new LeftoverItem
            {
                Path = dir,
                FolderName = folderName,
                InferredApp = folderName,
                Scope = scope,
                SizeBytes = sizeBytes,
                LastModifiedUtc = lastModified,
                Confidence = confidence,
                Reason = reason,
                ExecutableCount = exeCount,
            };

            item.EvidenceSummary = "No uninstall entry, no running process, no service, no scheduled task, no shortcut " +
                                   $"and no App Paths registration points here. The newest file in it is {age} days old." +
                (exeCount > 0
                    ? $" It does still contain {exeCount} program file{(exeCount == 1 ? "" : "s")}, so check you don't launch it directly before removing it."
                    : " No program files were found in its top two levels.");

            return item;
        }

        /// <summary>
        /// Re-verifies one item right before removal.
        ///
        /// A program folder cannot pass the NAME check (IsExcluded +
        /// IsKnownInstalled) that the app-data items get, so the right check
        /// is the evidence one, taken again from scratch: did anything since
        /// the scan start pointing at this folder.
        /// </summary>
        private bool IsProgramFolderStillOrphaned(LeftoverItem item, InstallFootprintIndex fresh, CancellationToken ct)
        {
            try
            {
                // A null index means no Program Files item was pending when WipeAsync started.
                // Together with an incomplete index, this always refuses removal rather than
                // falling back to the scan-time evidence.
                if (fresh == null || !fresh.IsComplete) return false;    // unreadable → leave it
                if (!Directory.Exists(item.Path)) return false;          // already gone → nothing to do
                if (IsNeverTouchFolder(item.FolderName)) return false;
                if (fresh.IsReferenced(item.Path)) return false;
                if (_inventory.IsKnownInstalledExcludingProgramFolders(item.FolderName)) return false;

                // Re-check the age too — a folder that was 200 days cold at
                // scan time may have been opened since, and removing live
                // program data is the failure this tool is built to avoid.
                var (_, lastModified) = MeasureFolder(item.Path, ct);
                // When MinValue comes back, which happens when no file could be read, this check
                // does not reject the folder. Only a known-recent newest file blocks removal.
                if (lastModified != DateTime.MinValue && (DateTime.UtcNow - lastModified).TotalDays < ProgramFilesStaleDays)
                    return false;

                return true;
            }
            catch
            {
                // Unsure → do not delete. An error here must not turn into
                // permission to remove something.
                return false;
            }
        }

        /// <summary>
        /// Scores a Program Files folder that nothing on the machine points at.
        ///
        /// An empty folder in Program Files is the most clear-cut signal this
        /// whole feature produces — it is precisely the shape of an uninstaller
        /// that could not finish removing itself — so it is High without
        /// needing any further backing.
        ///
        /// A folder that still contains executables can never be High, because
        /// unlike an empty folder it could be something deliberately sitting
        /// unlaunched — the thing a portable-tools user keeps under
        /// Program Files on purpose. A large folder without executables is Low,
        /// since it may simply be an install that has not been opened lately.
        /// </summary>
        private static (LeftoverConfidence, string) ScoreProgramFolder(long size, int ageDays, int exeCount)
        {
            // For example, no executables and 300 KB gives High; 3 executables gives Medium at any
            // size; no executables and 50 MB gives Medium; no executables and 500 MB gives Low.
            if (exeCount == 0 && size < 1024 * 1024)
                return (LeftoverConfidence.High,
                    $"Empty program folder ({FormatSize(size)}, no programs found in it), newest file {ageDays} days old — " +
                    "the classic shape of a folder an uninstaller could not finish removing.");

            if (exeCount > 0)
                return (LeftoverConfidence.Medium,
                    $"{FormatSize(size)}, newest file {ageDays} days old, and nothing on this PC registers it — " +
                    $"but it still holds {exeCount} program file{(exeCount == 1 ? "" : "s")} you could run directly.");

            if (size < 200L * 1024 * 1024)
                return (LeftoverConfidence.Medium,
                    $"{FormatSize(size)} of leftover data, newest file {ageDays} days old, with nothing on this PC referring to it.");

            return (LeftoverConfidence.Low,
                $"{FormatSize(size)} — large enough that this may be something you installed and simply have not " +
                $"opened in {ageDays} days. Check before removing.");
        }

        /// <summary>
        /// Counts *.exe files directly in the folder and one level down.
        /// Capped, so a pathological folder can't stall the scan.
        /// </summary>
        private static int CountExecutables(string dir)
        {
            int count = 0;
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir, "*.exe"))
                    if (++count >= 50) return count;
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    try
                    {
                        // Reparse-point subfolders are not searched, so executables reached only
                        // through a link are not counted.
                        if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        foreach (var f in Directory.EnumerateFiles(sub, "*.exe"))
                            if (++count >= 50) return count;
                    }
                    catch { }
                }
            }
            catch { }
            return count;
        }
    }
}
