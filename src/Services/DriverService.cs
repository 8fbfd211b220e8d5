using TelneVia.Models;
using System.IO;
using System.Management;
using System.Text.Json;
using System.Threading;

namespace TelneVia.Services;

/// <summary>
/// Driver update management: enumerates installed drivers via WMI,
/// checks for updates via Windows Update API, and installs updates.
/// Gaming-focused: prioritizes GPU, network (competitive latency), and audio drivers.
/// </summary>
public partial class DriverService
{
    private int _isScanning;
    public event Action<string>? OnLog;
    public event Action<int, int>? OnScanProgress;

    /// <summary>
    /// True while a driver scan holds the process-wide scan lock.
    /// </summary>
    public bool IsScanning => Volatile.Read(ref _isScanning) != 0;

    // Persisted automatic driver-check settings.
    public bool AutoCheckEnabled { get; set; }
    public bool AutoUpdateEnabled { get; set; }
    public DriverService.DriverAutoScope AutoUpdateScope { get; set; }

    public DriverScanResult? LastScan { get; private set; }
    public int PendingGamingUpdates { get; private set; }

    /// <summary>
    /// Set when a Windows Update probe specifically reports the local agent is unavailable.
    /// Timeout/error paths are deliberately separate.
    /// </summary>
    private bool _wuAgentUnavailable;

    internal const string WuTimedOutReason = "Windows Update timed out";
    internal const string WuErrorReason = "Windows Update error";
    internal const string WuAgentUnavailableReason = "Windows Update agent unavailable";
    internal const string WuSearchBlockedByPolicyReason = "Group Policy blocks Windows Update driver delivery on this PC";
    internal const string WuSearchOffReason = "This PC is set not to search Windows Update for drivers";

    private readonly string _dataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "drivers");
    private readonly string _lastScanFile;
    private readonly string _settingsFile;
    private object? _retainedWuSession;
    private List<DriverInfo>? _handlesOwnedByRetainedSession;

    // Scan generation token — lets a reset supersede an in-flight scan
    // so its completion handler can't clobber the reset's start block.
    private long _scanGeneration;
    private int _isInstalling;
    private int _isAutoUpdating;

    private readonly object _wuSessionGate = new();

    // Per-device driver version recorded before each install, so we can verify after
    // the scan that the installed version actually changed.
    private readonly Dictionary<string, string> _versionBeforeInstall = new(StringComparer.OrdinalIgnoreCase);

    // ---- Init ----

    public DriverService()
    {
        _lastScanFile = Path.Combine(_dataDir, "last_scan.json");
        _settingsFile = Path.Combine(_dataDir, "driver_settings.json");
        LoadSettings();
    }

    private void Log(string msg) => OnLog?.Invoke(msg);

    // ---- Settings Persistence ----

    private void LoadSettings()
    {
        try
        {
            if (!File.Exists(_settingsFile)) return;
            // Any missing key keeps the property's current value, and a parse or type error is
            // swallowed, so a corrupt settings file leaves defaults in place.
            using var doc = JsonDocument.Parse(File.ReadAllText(_settingsFile), SecurityHelper.SafeJsonDocOptions);
            var root = doc.RootElement;

            if (root.TryGetProperty("auto_check", out var ac))
                AutoCheckEnabled = ac.GetBoolean();
            if (root.TryGetProperty("auto_update", out var au))
                AutoUpdateEnabled = au.GetBoolean();
            // An unrecognized scope string is ignored rather than resetting the scope.
            if (root.TryGetProperty("auto_update_scope", out var scope)
                && Enum.TryParse<DriverAutoScope>(scope.GetString(), out var parsedScope))
                AutoUpdateScope = parsedScope;
        }
        catch { }
    }

    public void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(_dataDir);
            var data = new
            {
                auto_check = AutoCheckEnabled,
                auto_update = AutoUpdateEnabled,
                auto_update_scope = AutoUpdateScope.ToString(),
            };
            // Scope is saved as its enum name so LoadSettings can parse it back with
            // Enum.TryParse; renaming an enum member silently drops a saved scope.
            string json = JsonSerializer.Serialize(data);
            File.WriteAllText(_settingsFile, json);
        }
        catch { }
    }

    // ---- Cached Scan ----

    public void LoadCachedScan()
    {
        try
        {
            if (!File.Exists(_lastScanFile)) return;
            string json = File.ReadAllText(_lastScanFile);
            // Rejects oversized cache files (1048576 chars, i.e. 1 MiB) before deserializing; the
            // exception is swallowed below, leaving LastScan unchanged.
            SecurityHelper.ValidateJsonSize(json, 1048576);
            LastScan = JsonSerializer.Deserialize<DriverScanResult>(json, SecurityHelper.SafeJsonOptions);
            if (LastScan != null)
            {
                LastScan.IsHydratedFromCache = true;
                // Rebuild AvailableUpdates from all installed drivers (not from deserialized JSON)
                // Use IsCountableUpdate: a real pending install only.
                LastScan.AvailableUpdates = LastScan.InstalledDrivers.Where(d => d.IsCountableUpdate).ToList();
                // Runtime-only: cached NVIDIA direct updates are demoted to Outdated.
                foreach (var nv in LastScan.AvailableUpdates)
                    if (nv.IsNvidiaDirectUpdate)
                    {
                        nv.IsNvidiaDirectUpdate = false;
                        nv.Status = DriverUpdateStatus.Outdated;
                    }
                // A NewVersion that is not version-shaped is a date: move it into
                // NewDriverDate (if that slot is empty) and blank NewVersion.
                foreach (var d in LastScan.InstalledDrivers)
                {
                    if (!string.IsNullOrWhiteSpace(d.NewVersion)
                        && !DriverInfo.LooksLikeVersion(d.NewVersion!))
                    {
                        // An existing NewDriverDate is kept; the date-shaped NewVersion is still
                        // cleared even if it can't be parsed or the slot is full, so NewVersion
                        // only ever holds version-shaped text afterwards.
                        if (!d.NewDriverDate.HasValue
                            && DateTime.TryParse(d.NewVersion, System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.None, out var dv))
                            d.NewDriverDate = dv;
                        d.NewVersion = null;
                    }
                }
                // Runtime-only: a provider swap is shown as a vendor driver, not a plain update.
                foreach (var d in LastScan.InstalledDrivers)
                    if (d.Status == DriverUpdateStatus.UpdateAvailable && d.IsProviderSwap)
                        d.Status = DriverUpdateStatus.VendorDriverAvailable;

                // This must run before the unanswered check below: it turns a legacy complete
                // cache into an incomplete one with a search-off reason, which the unanswered
                // check then reads. Reversing the order would let such a cache render as up to
                // date.
                ReadLegacyCompleteCacheAsSearchOff(
                    LastScan,
                    RefreshWuSearchState,
                    () => WuDriverSearchBlockedByPolicy);

                // Runtime-only: a cache that shows Windows Update never answered
                // must not render as "up to date".
                if (CacheShowsWindowsUpdateUnanswered(
                        LastScan, RefreshWuSearchState))
                    LastScan.WindowsUpdateUnanswered = true;

                // Recount from rebuilt lists
                LastScan.AvailableUpdates = LastScan.InstalledDrivers.Where(d => d.IsCountableUpdate).ToList();
                LastScan.UpdatesAvailable = LastScan.AvailableUpdates.Count;
                LastScan.VendorDriversAvailable = LastScan.InstalledDrivers.Count(d => d.Status == DriverUpdateStatus.VendorDriverAvailable);
                LastScan.MissingDrivers = LastScan.InstalledDrivers.Count(d => d.Status == DriverUpdateStatus.DriverMissing);
                LastScan.ProblemDevices = LastScan.InstalledDrivers.Count(d => d.Status == DriverUpdateStatus.DeviceProblem);

                // Counted only among UpdateAvailable entries, so vendor-driver and demoted
                // Outdated entries never raise the gaming badge.
                PendingGamingUpdates = LastScan.AvailableUpdates.Count(d =>
                    d.IsGamingRelevant && d.Status == DriverUpdateStatus.UpdateAvailable);
            }
        }
        catch { }
    }

    /// <summary>
    /// A Windows Update FAILURE reason — the only kind of incompleteness that means
    /// "we never saw WU's answer", as opposed to "we knew where to look and found
    /// nothing".
    /// </summary>
    internal static bool IsWindowsUpdateFailureReason(string? reason)
        => reason == WuTimedOutReason
        || reason == WuErrorReason
        || reason == WuAgentUnavailableReason;

    internal static bool IsDriverSearchOffReason(string? reason)
        => reason == WuSearchBlockedByPolicyReason || reason == WuSearchOffReason;

    /// <summary>
    /// True iff this cached scan shows the Windows Update driver search was NOT
    /// answered. A recorded flag means the scan itself decided, so this returns
    /// false; a complete scan is never unanswered; a failure reason always is.
    /// Any update, vendor driver or browse-only Outdated entry means an answer
    /// came from somewhere. Otherwise the search must be off, by the recorded
    /// reason or by the live state.
    /// </summary>
    internal static bool CacheShowsWindowsUpdateUnanswered(
        DriverScanResult scan, Func<bool> driverSearchOffNow)
    {
        // An explicitly recorded flag wins over every inference below, so a cache written by a
        // newer scan is never reinterpreted; the remaining checks only apply to older caches.
        if (scan.WindowsUpdateUnansweredRecorded != null)
            return false; // the completing backend's flag is the truth
        if (!scan.CheckIncomplete)
            return false;
        // Only a timeout, error or missing agent means the answer was never seen; search-off
        // reasons are handled after the news check, since a search that is off still leaves vendor
        // and browse-only results meaningful.
        if (IsWindowsUpdateFailureReason(scan.CheckIncompleteReason))
            return true;
        // A pass that already surfaced real update news counts as answered.
        if (Enumerable.Any(scan.InstalledDrivers, d =>
                d.Status == DriverUpdateStatus.UpdateAvailable
                    || d.Status == DriverUpdateStatus.VendorDriverAvailable
                    || (d.Status == DriverUpdateStatus.Outdated && d.IsBrowseOnly)))
            return false;
        // Everything else needs the search off: the recorded reason or the live state.
        return IsDriverSearchOffReason(scan.CheckIncompleteReason)
            || driverSearchOffNow();
    }

    /// <summary>
    /// Runtime sanitizer for complete caches written before
    /// <c>DriverScanResult.WindowsUpdateUnansweredRecorded</c> existed. If the
    /// driver search is off right now, the old cache is marked incomplete with
    /// the matching search-off reason until a real scan writes the new flag.
    /// </summary>
    internal static bool ReadLegacyCompleteCacheAsSearchOff(
        DriverScanResult scan,
        Func<bool> driverSearchOffNow,
        Func<bool> blockedByPolicyNow)
    {
        // A cache with a recorded flag, or one already marked incomplete, is left alone so its own
        // reason is never overwritten.
        if (scan.WindowsUpdateUnansweredRecorded != null
            || scan.CheckIncomplete)
            return false;

        if (!driverSearchOffNow())
            return false;

        scan.CheckIncomplete = true;
        // Policy is checked second, after search-off is confirmed, so the more specific policy
        // reason wins when both hold.
        scan.CheckIncompleteReason = blockedByPolicyNow()
            ? WuSearchBlockedByPolicyReason
            : WuSearchOffReason;
        return true;
    }

    /// <summary>
    /// Device counting must not be seeded from an incomplete cache that adds
    /// zero updates.
    /// </summary>
    internal static bool CachedScanMaySeedDriverCount(DriverScanResult? scan)
        => scan != null && (!scan.CheckIncomplete || scan.UpdatesAvailable > 0);

    private void SaveScanResult()
    {
        try
        {
            Directory.CreateDirectory(_dataDir);
            string json = JsonSerializer.Serialize(LastScan, new JsonSerializerOptions { WriteIndented = true });
            // Writing to a temp file and then moving it over the target means a crash mid-write
            // leaves the previous last_scan.json intact instead of a truncated file.
            string tmpPath = _lastScanFile + ".tmp";
            File.WriteAllText(tmpPath, json);
            File.Move(tmpPath, _lastScanFile, true);
        }
        catch { }
    }

    // ---- WMI Installed Driver Enumeration ----

    /// <summary>
    /// Enumerates all installed signed drivers via WMI Win32_PnPSignedDriver.
    /// Returns drivers that have known versions, each starting as UpToDate,
    /// sorted gaming-relevant first, then by category and name.
    /// </summary>
    public List<DriverInfo> EnumerateInstalledDrivers()
    {
        var drivers = new List<DriverInfo>();
        Log("Enumerating installed drivers via WMI...");

        // DeviceID → hardware IDs, joined onto the signed-driver rows below.
        var hardwareIdsByDevice = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var idSearcher = new ManagementObjectSearcher("SELECT DeviceID, HardwareID FROM Win32_PnPEntity");
            using var idResults = idSearcher.Get();
            foreach (ManagementObject obj in idResults)
            {
                using var guard = obj;
                string? deviceId = guard["DeviceID"]?.ToString();
                string[]? ids = guard["HardwareID"] as string[];
                // Devices with no hardware IDs are skipped so TryGetValue later falls back to an
                // empty array instead of storing null.
                if (!string.IsNullOrEmpty(deviceId) && ids != null && ids.Length != 0)
                    hardwareIdsByDevice[deviceId] = ids;
            }
        }
        catch (Exception ex)
        {
            Log("  Hardware ID lookup warning: " + ex.Message);
        }

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceName, DriverVersion, DriverDate, Manufacturer, DeviceClass, InfName, DeviceID, DriverProviderName "
                + "FROM Win32_PnPSignedDriver WHERE DriverVersion IS NOT NULL");
            using var results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                using var guard = obj;
                string? name = guard["DeviceName"]?.ToString()?.Trim();
                string? version = guard["DriverVersion"]?.ToString()?.Trim();
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(version)) continue;

                string deviceClass = guard["DeviceClass"]?.ToString()?.Trim() ?? "";
                var category = ClassifyDriver(deviceClass);
                // Virtual-name filtering only applies to uncategorized devices, so a GPU or
                // network adapter whose name contains "virtual" or "composite" is still listed.
                if (category == DriverCategory.Other && IsVirtualDevice(name)) continue;

                DateTime? driverDate = null;
                try
                {
                    string? rawDate = guard["DriverDate"]?.ToString();
                    // WMI CIM datetimes are at least 8 characters (yyyymmdd); shorter or malformed
                    // values leave the date null rather than failing the whole row.
                    if (!string.IsNullOrEmpty(rawDate) && rawDate.Length >= 8)
                        driverDate = ManagementDateTimeConverter.ToDateTime(rawDate);
                }
                catch { }

                string deviceId = guard["DeviceID"]?.ToString() ?? "";
                hardwareIdsByDevice.TryGetValue(deviceId, out var hardwareIds);

                drivers.Add(new DriverInfo
                {
                    DeviceName = name,
                    DeviceId = deviceId,
                    Manufacturer = guard["Manufacturer"]?.ToString()?.Trim() ?? "Unknown",
                    DriverProviderName = guard["DriverProviderName"]?.ToString()?.Trim() ?? "",
                    CurrentVersion = version,
                    CurrentDate = driverDate,
                    InfName = guard["InfName"]?.ToString() ?? "",
                    DeviceClass = deviceClass,
                    Category = category,
                    HardwareIds = hardwareIds ?? Array.Empty<string>(),
                    Status = DriverUpdateStatus.UpToDate,
                });
            }
        }
        catch (Exception ex)
        {
            Log("  WMI enumeration error: " + ex.Message);
        }

        // Sorts gaming-relevant first (true compares greater, so b before a), then by category
        // enum order, then by name ignoring case.
        drivers.Sort((a, b) =>
        {
            int byGaming = b.IsGamingRelevant.CompareTo(a.IsGamingRelevant);
            if (byGaming != 0) return byGaming;
            int byCategory = a.Category.CompareTo(b.Category);
            if (byCategory != 0) return byCategory;
            return string.Compare(a.DeviceName, b.DeviceName, StringComparison.OrdinalIgnoreCase);
        });

        Log($"  Found {drivers.Count} signed drivers ({hardwareIdsByDevice.Count} with hardware IDs)");
        return drivers;
    }

    public List<DriverInfo> EnumerateProblemDevices()
    {
        var problemDevices = new List<DriverInfo>();
        try
        {
            // ConfigManagerErrorCode <> 0 = Device Manager shows a yellow "!" /
            // red "X" on this device. Win32_PnPSignedDriver simply omits these
            // "unbound" devices, so the main enumeration never sees them — but
            // code 28 ("no drivers installed") is among the most common Windows
            // driver failures.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, DeviceID, HardwareID, PNPClass, Manufacturer, "
                + "ConfigManagerErrorCode, Status FROM Win32_PnPEntity "
                + "WHERE ConfigManagerErrorCode <> 0");
            using var results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                using var guard = obj;
                uint errCode;
                // A code that can't be converted skips just that device rather than aborting the
                // whole query.
                try { errCode = Convert.ToUInt32(guard["ConfigManagerErrorCode"] ?? 0u); }
                catch { continue; }
                if (errCode == 0) continue; // defensive: filtered in the query

                // Codes in MissingDriverCodes become DriverMissing; every other nonzero code
                // becomes the general DeviceProblem status.
                bool missing = MissingDriverCodes.Contains(errCode);
                string? name = guard["Name"]?.ToString()?.Trim();
                if (string.IsNullOrEmpty(name)) name = "Unknown device";
                string pnpClass = guard["PNPClass"]?.ToString()?.Trim() ?? "";
                string[] hardwareIds = guard["HardwareID"] as string[] ?? Array.Empty<string>();

                problemDevices.Add(new DriverInfo
                {
                    DeviceName = name,
                    DeviceId = guard["DeviceID"]?.ToString() ?? "",
                    Manufacturer = guard["Manufacturer"]?.ToString()?.Trim() ?? "Unknown",
                    CurrentVersion = "",
                    CurrentDate = null,
                    DeviceClass = pnpClass,
                    Category = ClassifyDriver(pnpClass),
                    HardwareIds = hardwareIds,
                    DeviceProblemCode = errCode,
                    DeviceProblemText = ProblemCodeText.TryGetValue(errCode, out var t) ? t : "",
                    Status = missing ? DriverUpdateStatus.DriverMissing : DriverUpdateStatus.DeviceProblem,
                });
            }
        }
        catch (Exception ex)
        {
            Log("  Problem-device query failed: " + ex.Message);
            // Unlike the signed-driver enumeration, this rethrows so a failed problem-device check
            // is not mistaken for "no problem devices".
            throw; // the caller counts failed checks toward the fail-safe
        }

        if (problemDevices.Count > 0)
        {
            int missingCount = problemDevices.Count(d => d.Status == DriverUpdateStatus.DriverMissing);
            Log($"  {problemDevices.Count} device(s) flagged by Windows"
                + (missingCount > 0 ? $" — {missingCount} with no driver installed" : ""));
        }
        return problemDevices;
    }

    /// <summary>Maps a PnP device class to a driver category; unknown or empty
    /// classes map to Other.</summary>
    private static DriverCategory ClassifyDriver(string deviceClass)
    {
        if (string.IsNullOrEmpty(deviceClass)) return DriverCategory.Other;
        if (ClassMap.TryGetValue(deviceClass, out var cat)) return cat;
        return DriverCategory.Other;
    }

    /// <summary>Returns true for virtual/generic devices that should be excluded.</summary>
    private static bool IsVirtualDevice(string name)
    {
        string lower = name.ToLowerInvariant();
        return lower.Contains("virtual") || lower.Contains("root ")
            || lower.Contains("software device") || lower.Contains("composite");
    }
}
