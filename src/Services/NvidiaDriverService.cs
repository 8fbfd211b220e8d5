using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelneVia.Services
{
    // Checks NVIDIA for a newer GeForce GPU driver and reports it; it does not download or run installers.
    // GPU name -> pfid map, the AjaxDriverService API + version comparison,
    // NVML / WMI to read the installed driver.
    public class NvidiaDriverService
    {
        // All NVIDIA driver/API traffic goes through SecurityHelper's shared HttpClient.
        private static readonly HttpClient _http =
            SecurityHelper.CreateApiHttpClient(timeoutSeconds: 30, requireSessionHeader: false, maxResponseBytes: 1024 * 1024L);

        // NVML constants
        private const int NVML_SYSTEM_DRIVER_VERSION_BUFFER_SIZE = 80;
        private const int NVML_SUCCESS = 0;

        [System.Runtime.InteropServices.DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")]
        private static extern int NvmlInit();

        [System.Runtime.InteropServices.DllImport("nvml.dll", EntryPoint = "nvmlShutdown")]
        private static extern int NvmlShutdown();

        [System.Runtime.InteropServices.DllImport("nvml.dll", EntryPoint = "nvmlSystemGetDriverVersion",
            CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern int NvmlSystemGetDriverVersion(byte[] version, uint length);

        public readonly record struct NvCheckResult(
            NvCheckOutcome Outcome,
            NvidiaUpdateInfo Update,
            string InstalledVersion);

        public enum NvCheckOutcome
        {
            UpdateAvailable = 0,
            UpToDate = 1,
            CouldNotDetermine = 2,
        }

        private const string API_URL = "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php";
        private readonly string _dataDir;

        public event Action<string> OnLog;

        public NvidiaDriverService()
        {
            _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "drivers");
            // Recovery mode can suppress this — directory just won't be created.
            if (RecoveryMode.Suppressed(RecoveryWriter.NvidiaCacheDirInit)) { return; }
            try { Directory.CreateDirectory(_dataDir); } catch { }
        }

        private void Log(string msg) => OnLog?.Invoke(msg);

        // ========== GPU NAME -> PFID MAPPING ==========
        // Static map of GeForce GPUs (RTX 50 / 40 / 30 / 20, GTX 16 / 10 / 900 and GT 1030).
        // Matched longest-key first, so "RTX 4070 Ti" can never resolve as its "RTX 4070" prefix and
        // "RTX 2060 SUPER" never as a plain "RTX 2060".
        private static readonly (string Key, int Pfid)[] GpuPfidMap =
        {
            // RTX 50 series (Blackwell)
            ("RTX 5090", 1066), ("RTX 5080", 1065), ("RTX 5070 Ti", 1068), ("RTX 5070", 1070),
            ("RTX 5060 Ti", 1076), ("RTX 5060", 1078),
            // RTX 40 series (Ada)
            ("RTX 4090", 995), ("RTX 4080 SUPER", 1041), ("RTX 4080", 999), ("RTX 4070 Ti SUPER", 1040),
            ("RTX 4070 Ti", 1001), ("RTX 4070 SUPER", 1039), ("RTX 4070", 1015), ("RTX 4060 Ti", 1022),
            ("RTX 4060", 1023),
            // RTX 30 series (Ampere)
            ("RTX 3090 Ti", 985), ("RTX 3090", 930), ("RTX 3080 Ti", 964), ("RTX 3080", 929),
            ("RTX 3070 Ti", 965), ("RTX 3070", 933), ("RTX 3060 Ti", 934), ("RTX 3060", 942), ("RTX 3050", 975),
            // RTX 20 series (Turing)
            ("RTX 2080 Ti", 877), ("RTX 2080 SUPER", 904), ("RTX 2080", 879), ("RTX 2070 SUPER", 903),
            ("RTX 2070", 880), ("RTX 2060 SUPER", 902), ("RTX 2060", 887),
            // GTX 16 series (Turing)
            ("GTX 1660 SUPER", 910), ("GTX 1650 SUPER", 911), ("GTX 1660 Ti", 892), ("GTX 1660", 895),
            ("GTX 1650", 897), ("GTX 1630", 993),
            // GTX 10 series (Pascal)
            ("GTX 1080 Ti", 845), ("GTX 1080", 815), ("GTX 1070 Ti", 859), ("GTX 1070", 816),
            ("GTX 1060", 817), ("GTX 1050 Ti", 825), ("GTX 1050", 826), ("GT 1030", 852),
            // GTX 900 series (Maxwell)
            ("GTX 980 Ti", 778), ("GTX 980", 755), ("GTX 970", 756), ("GTX 960", 764), ("GTX 950", 782),
        };

        public static int GetPfid(string gpuName)
        {
            // -1 is the "no pfid" sentinel that CheckGpuDriverAsync tests with pfid < 0.
            if (string.IsNullOrEmpty(gpuName)) return -1;
            // Normalize away vendor boilerplate so e.g. "NVIDIA GeForce RTX 3080 Ti" matches the "RTX 3080 Ti" key.
            var clean = gpuName
                .Replace("NVIDIA GeForce ", "", StringComparison.OrdinalIgnoreCase)
                .Replace("NVIDIA ", "", StringComparison.OrdinalIgnoreCase)
                .Trim();
            // Keys are tried longest first. "RTX 4070 Ti SUPER" is tested before "RTX 4070 Ti" and
            // "RTX 4070", so a substring hit on a shorter prefix can't win. Contains also lets
            // names with extra trailing words, such as a "Laptop GPU" suffix, still match.
            foreach (var (key, pfid) in System.Linq.Enumerable.OrderByDescending(GpuPfidMap, x => x.Key.Length))
                if (clean.Contains(key, StringComparison.OrdinalIgnoreCase))
                    return pfid;
            return -1;
        }

        // Resolves a pfid from NVIDIA's live product catalog -- used as a fallback when GetPfid()'s
        // static map has no entry for the installed GPU. Returns -1 on no match or any fetch/parse error.
        public static async Task<int> ResolvePfidFromApiAsync(string gpuName, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(gpuName)) return -1;
            try
            {
                const string url = "https://www.nvidia.com/Download/API/lookupValueSearch.aspx?TypeID=3";
                var body = await _http.GetStringAsync(url, ct);
                SecurityHelper.ValidateJsonSize(body, maxBytes: 1048576); // 1MB cap, same as CheckForUpdateAsync's API fetch
                var doc = System.Xml.Linq.XDocument.Parse(body);
                var normalized = NormalizeGpuName(gpuName);
                // A name that is only vendor words normalizes to empty, and an empty name must not
                // equal anything, so it returns early.
                if (normalized.Length == 0) return -1;

                // Catalog entries are tried longest normalized name first; the first one that equals the
                // normalized installed GPU name (case-insensitive) wins. No fuzzy scoring: if nothing
                // normalizes to the exact same string, return -1 and let the caller fall through.
                return System.Linq.Enumerable.OrderByDescending(
                        from e in doc.Descendants("LookupValue")
                        let name = NormalizeGpuName((string?)e.Attribute("Name") ?? "")
                        let valAttr = (string?)e.Attribute("Value")
                        where name.Length > 0 && int.TryParse(valAttr, out _)
                        select (name, pfidStr: valAttr!),
                        x => x.name.Length)
                    .Where(x => normalized.Equals(x.name, StringComparison.OrdinalIgnoreCase))
                    .Select(x => (int?)int.Parse(x.pfidStr))
                    .FirstOrDefault() ?? -1;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch
            {
                // Any network, size or XML failure is reported only as -1. The caller can't tell
                // it apart from "not in catalog".
                return -1;
            }
        }

        // Strip vendor boilerplate and collapse whitespace so an installed GPU name and a catalog name
        // compare on equal footing (e.g. "NVIDIA GeForce RTX 3080" vs "GeForce RTX 3080", or an extra
        // space in the middle).
        internal static string NormalizeGpuName(string s)
        {
            // Both words are removed wherever they appear, not just as a prefix. The doubled
            // spaces this leaves are collapsed by the regex below.
            var x = s.Replace("NVIDIA", "", StringComparison.OrdinalIgnoreCase)
                     .Replace("GeForce", "", StringComparison.OrdinalIgnoreCase);
            return System.Text.RegularExpressions.Regex.Replace(x, @"\s+", " ").Trim();
        }

        // ========== WINDOWS VERSION ==========
        public static int GetOsId()
        {
            // Builds 22000 and later send osID 135, and all earlier builds send 57.
            return Environment.OSVersion.Version.Build >= 22000 ? 135 : 57;
        }

        // ========== DCH DETECTION ==========
        // DCH when the nvlddmkm service key carries DCHUVen; otherwise assumed on Windows 10 build 17134+.
        public static bool IsDch()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\nvlddmkm"))
                {
                    if (key?.GetValue("DCHUVen") != null) return true;
                }
            }
            catch { }
            // Reached both when the key or value is missing and when the registry read throws. On
            // builds 17134 and later this still reports DCH.
            return Environment.OSVersion.Version.Build >= 17134;
        }

        // ========== INSTALLED DRIVER VERSION ==========
        // Primary: NVML via nvml.dll (direct C API, no PowerShell needed).
        // Fallback: WMI VideoController.
        public static string? GetDriverVersionViaNvml()
        {
            try
            {
                // When init fails, Shutdown is not called; it is paired only with a successful
                // init in the finally below.
                if (NvmlInit() != NVML_SUCCESS) return null;
                try
                {
                    var buf = new byte[NVML_SYSTEM_DRIVER_VERSION_BUFFER_SIZE];
                    // The buffer size is passed in so the native call writes at most 80 bytes into
                    // the managed array.
                    int ret = NvmlSystemGetDriverVersion(buf, (uint)buf.Length);
                    if (ret != NVML_SUCCESS) return null;
                    // Decode as ASCII, stop at first null byte
                    int nullIdx = Array.IndexOf(buf, (byte)0);
                    // If no terminator is found, the whole buffer is decoded rather than failing.
                    var raw = System.Text.Encoding.ASCII.GetString(buf, 0, nullIdx < 0 ? buf.Length : nullIdx).Trim();
                    return string.IsNullOrWhiteSpace(raw) ? null : raw;
                }
                finally
                {
                    try { NvmlShutdown(); } catch { }
                }
            }
            catch { return null; }
        }

        public static string GetInstalledVersion()
        {
            // NVML first
            var nvml = GetDriverVersionViaNvml();
            // NVML is preferred because it returns the short form directly. WMI is asked only when
            // NVML gives nothing.
            if (!string.IsNullOrWhiteSpace(nvml)) return nvml;
            // WMI fallback (format e.g. "32.0.15.5612", shortened to "556.12")
            return GetInstalledVersionViaWmi();
        }

        private static string? GetInstalledVersionViaWmi()
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT DriverVersion FROM Win32_VideoController WHERE Name LIKE '%NVIDIA%'");
                using var results = searcher.Get();
                foreach (System.Management.ManagementObject obj in results)
                {
                    // Each ManagementObject is disposed as it is visited, whether or not it yields
                    // a version.
                    using (obj)
                    {
                        var fullVer = obj["DriverVersion"]?.ToString();
                        if (string.IsNullOrEmpty(fullVer)) continue;
                        // Dots are dropped and the last five digits are kept as 3 + 2. For
                        // example, "32.0.15.5612" becomes "3201555612", then "55612", then
                        // "556.12", which matches the dotted form the online catalog's Version is
                        // compared against.
                        var noDots = fullVer.Replace(".", "");
                        // Shorter strings can't fill the 3 + 2 shape, so that adapter is skipped
                        // and the next NVIDIA controller is tried.
                        if (noDots.Length >= 5)
                        {
                            var last5 = noDots.Substring(noDots.Length - 5);
                            return last5.Substring(0, 3) + "." + last5.Substring(3);
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        // ========== ONLINE CHECK ==========
        public async Task<NvidiaUpdateInfo?> CheckForUpdateAsync(int pfid, CancellationToken ct = default)
        {
            // The DCH flag and OS id are read fresh on each call, so the catalog query follows the
            // current machine state.
            var dch = IsDch() ? 1 : 0;
            var url = $"{API_URL}?func=DriverManualLookup&pfid={pfid}&osID={GetOsId()}&dch={dch}";
            try
            {
                Log("Checking NVIDIA driver API...");
                var body = await _http.GetStringAsync(url, ct);
                SecurityHelper.ValidateJsonSize(body, maxBytes: 1048576); // 1MB cap
                using var doc = JsonDocument.Parse(body, SecurityHelper.SafeJsonDocOptions);
                var root = doc.RootElement;
                // Each Success flag is a string "1", not a bool. Any other value, a missing
                // property (which throws), or an empty IDS list all lead to null.
                if (root.GetProperty("Success").GetString() != "1") return null;
                var ids = root.GetProperty("IDS");
                if (ids.GetArrayLength() == 0) return null;
                // Only the first IDS entry is used.
                var di = ids[0].GetProperty("downloadInfo");
                if (di.GetProperty("Success").GetString() != "1") return null;
                var update = new NvidiaUpdateInfo
                {
                    Version = di.GetProperty("Version").GetString() ?? "",
                    DownloadUrl = di.GetProperty("DownloadURL").GetString() ?? "",
                    FileSize = di.GetProperty("DownloadURLFileSize").GetString() ?? "",
                    ReleaseDate = di.GetProperty("ReleaseDateTime").GetString() ?? "",
                    Name = Uri.UnescapeDataString(di.GetProperty("Name").GetString() ?? ""),
                    IsWhql = di.GetProperty("IsWHQL").GetString() == "1"
                };
                Log($"  Latest NVIDIA driver: v{update.Version} ({update.FileSize}) — {update.ReleaseDate}");
                return update;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { Log("  NVIDIA API error: " + ex.Message); return null; }
        }

        // ========== CHECK (GPU-specific) ==========
        public async Task<NvCheckResult> CheckGpuDriverAsync(string gpuName, CancellationToken ct = default)
        {
            // The static map is tried first so the usual GPUs need no network call. The live
            // catalog is asked only when the map misses.
            var pfid = GetPfid(gpuName);
            if (pfid < 0)
                pfid = await ResolvePfidFromApiAsync(gpuName, ct);
            if (pfid < 0)
            {
                Log("  Couldn't resolve this GPU to an NVIDIA pfid — NVIDIA driver version not verified");
                return new NvCheckResult(NvCheckOutcome.CouldNotDetermine, null, "unknown");
            }
            // The installed version is read before the online check so it is logged even when the
            // API fails.
            var installed = GetInstalledVersion();
            Log($"  Installed NVIDIA driver: v{installed ?? "unknown"}");
            var update = await CheckForUpdateAsync(pfid, ct);
            // A failed lookup keeps whatever installed version was read, so the result still shows
            // it.
            if (update == null)
                return new NvCheckResult(NvCheckOutcome.CouldNotDetermine, null, installed ?? "unknown");
            if (string.IsNullOrEmpty(installed))
            {
                Log("  Couldn't read the installed NVIDIA version — NVIDIA check inconclusive");
                // The update is still returned so callers can show the latest version even though
                // no comparison was possible.
                return new NvCheckResult(NvCheckOutcome.CouldNotDetermine, update, "unknown");
            }
            if (IsNewer(update.Version, installed))
            {
                Log($"  NVIDIA update available: v{installed} → v{update.Version}");
                return new NvCheckResult(NvCheckOutcome.UpdateAvailable, update, installed);
            }
            Log($"  NVIDIA GPU driver is up to date");
            return new NvCheckResult(NvCheckOutcome.UpToDate, update, installed);
        }

        // ========== UPDATE ==========
        // Only checks and logs the manual install step; never downloads or runs an installer.
        public async Task<(bool Success, string Message, bool RebootNeeded)> UpdateGpuDriverAsync(
            string gpuName, IProgress<(string Message, int Percent)>? progress = null, CancellationToken ct = default)
        {
            // The 2% progress report is the only one this method makes.
            progress?.Report(("Checking NVIDIA for latest driver...", 2));
            var result = await CheckGpuDriverAsync(gpuName, ct);
            if (result.Outcome == NvCheckOutcome.UpdateAvailable && result.Update != null)
                Log($"  NVIDIA {result.Update.Version} is available. Install it from the NVIDIA App or nvidia.com/drivers — this app no longer downloads and runs driver installers.");
            // Success and RebootNeeded are always false here. The message is the latest version,
            // or empty when none was found.
            return (false, result.Update?.Version ?? "", false);
        }

        // ========== VERSION COMPARISON ==========
        public static bool IsNewer(string available, string installed)
        {
            // With no installed version, any available version counts as newer.
            // CheckGpuDriverAsync returns before this point when installed is empty, so that case
            // is not reached from there.
            if (string.IsNullOrEmpty(installed)) return true;
            if (string.IsNullOrEmpty(available)) return false;
            try
            {
                // Any part that isn't an integer throws and ends up as "not newer", so a version
                // string with a suffix never reports an update.
                var a = available.Split('.').Select(int.Parse).ToArray();
                var i = installed.Split('.').Select(int.Parse).ToArray();
                for (int j = 0; j < Math.Max(a.Length, i.Length); j++)
                {
                    // A missing trailing part counts as 0, so "556" vs "556.0" compare equal and
                    // return false. For "556.12" vs "552.44", 556 > 552 decides it on the first
                    // part.
                    int av = j < a.Length ? a[j] : 0, iv = j < i.Length ? i[j] : 0;
                    if (av > iv) return true;
                    if (av < iv) return false;
                }
            }
            catch { return false; }
            return false;
        }
    }

    /// <summary>
    /// These are plain strings copied from the catalog JSON. FileSize and ReleaseDate are kept as
    /// the API formats them and are not parsed.
    /// </summary>
    public class NvidiaUpdateInfo
    {
        public string Version { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string FileSize { get; set; } = "";
        public string ReleaseDate { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsWhql { get; set; }
    }
}
