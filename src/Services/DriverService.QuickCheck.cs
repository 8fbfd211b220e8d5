/*
 * Records driver auto-update outcomes, creates a System Restore point, and counts pending driver
 * updates from Windows Update. The quick check runs the COM search on a worker thread and gives up
 * after 75 seconds with -1, storing a count of graphics and network titles in PendingGamingUpdates
 * as a side effect. ScanAndAutoInstallAsync chains a time-limited scan into a time-limited install
 * and turns every exception into a zero result. A plain-text timestamp file and a JSON ledger
 * under the data directory hold state between runs.
 */
using TelneVia.Models;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelneVia.Services;

public partial class DriverService
{
    private void AppendAutoUpdateLedger(DriverInfo driver, string before, string after,
        bool reportedOk, bool versionMoved, bool restorePoint, bool rebootRequired, string? outcomeOverride = null)
    {
        try
        {
            // The data directory may not exist on first use, and both the read and the write below
            // need it.
            Directory.CreateDirectory(_dataDir);
            var entries = new List<Dictionary<string, object?>>();
            if (File.Exists(AutoUpdateLedgerFile))
            {
                // An unreadable or corrupt ledger is replaced by an empty list, so earlier entries
                // are lost rather than blocking the new record.
                try { entries = JsonSerializer.Deserialize<List<Dictionary<string, object?>>>(File.ReadAllText(AutoUpdateLedgerFile)) ?? new(); }
                catch { entries = new(); }
            }
            // The outcome is derived in order. An override wins, then a failed report gives
            // "failed", then a moved version gives "installed". Example: reportedOk true with
            // versionMoved false gives "unverified".
            entries.Add(new Dictionary<string, object?>
            {
                ["utc"] = DateTime.UtcNow.ToString("o"),
                ["device"] = driver.DeviceName,
                ["deviceId"] = driver.DeviceId,
                ["category"] = driver.Category.ToString(),
                ["offered"] = driver.UpdateTitle,
                ["versionBefore"] = before,
                ["versionAfter"] = after,
                ["wuReportedSuccess"] = reportedOk,
                ["outcome"] = outcomeOverride ?? (!reportedOk ? "failed" : versionMoved ? "installed" : "unverified"),
                ["restorePointCreated"] = restorePoint,
                ["rebootRequired"] = rebootRequired,
                ["scope"] = AutoUpdateScope.ToString()
            });
            // The file is capped at the newest 500 entries. Example: 501 entries skip 1 and keep
            // the last 500.
            if (entries.Count > 500)
                entries = entries.Skip(entries.Count - 500).ToList();
            // The ledger is written to a temporary file first and then moved over the real one, so
            // a crash mid-write leaves the old ledger whole.
            var tmp = AutoUpdateLedgerFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, AutoUpdateLedgerFile, overwrite: true);
        }
        catch (Exception ex) { Log("  Could not write the driver update ledger: " + ex.Message); }
    }

    /// <summary>
    /// Only this class can set this flag. It is not touched here.
    /// </summary>
    public bool LastRestorePointCreated { get; private set; }

    private bool CreateRestorePoint()
    {
        try
        {
            // This uses the WMI SystemRestore class in root\default on the local machine.
            using var restoreClass = new ManagementClass(@"\\localhost\root\default", "SystemRestore", new ObjectGetOptions());
            using var inParams = restoreClass.GetMethodParameters("CreateRestorePoint");
            inParams["Description"] = "BRUTAL Optimizer — Before Driver Update";
            inParams["RestorePointType"] = 10; // APPLICATION_INSTALL
            inParams["EventType"] = 100;       // BEGIN_SYSTEM_CHANGE
            using var outParams = restoreClass.InvokeMethod("CreateRestorePoint", inParams, null);
            // A ReturnValue of 0 is the only result treated as success. Any other value returns
            // false without a log line.
            return Convert.ToInt32(outParams["ReturnValue"]) == 0;
        }
        catch (Exception ex)
        {
            Log("  Restore point error: " + ex.Message);
            return false;
        }
    }

    public int QuickCheckForUpdates()
    {
        // The WUA search COM call can stall for a minute or more on a broken/offline
        // Windows Update — return a sentinel instead of hanging the caller past its timeout.
        try
        {
            // The core runs on the thread pool so the wait below can time out. The task is not
            // cancelled, so it keeps running after the wait stops.
            var task = Task.Run(QuickCheckForUpdatesCore);
            if (task.Wait(TimeSpan.FromSeconds(75))) return task.Result;
            Log("  Windows Update quick-check is taking too long — couldn't verify driver state.");
            return -1;
        }
        catch { return -1; }
    }

    private int QuickCheckForUpdatesCore()
    {
        // These are declared outside the try so the finally block can release whichever COM
        // objects were created before a failure.
        dynamic? session = null, searcher = null, searchResult = null, updates = null;
        try
        {
            var type = WindowsSecurity.ComTypeFromProgId("Microsoft.Update.Session");
            if (type == null) return -1;
            session = Activator.CreateInstance(type)!;
            searcher = session.CreateUpdateSearcher();
            // Failures to set search options are ignored so the search still runs with the
            // defaults.
            try { searcher.Online = true; } catch { }
            // The first server selection also needs a service ID. If either assignment throws, the
            // catch falls back to a different selection value alone.
            try { searcher.ServerSelection = 3; searcher.ServiceID = "7971f918-a847-4430-9279-4a52d1efe18d"; }
            catch { try { searcher.ServerSelection = 2; } catch { } }
            // The criteria ask for driver updates that are not installed yet.
            searchResult = searcher.Search("IsInstalled=0 AND Type='Driver'");
            updates = searchResult.Updates;
            int count = (int)updates.Count;
            int actionable = 0;
            int gamingRelated = 0;
            for (int i = 0; i < count; i++)
            {
                dynamic? update = null;
                try
                {
                    update = updates.Item(i);
                    // Some "drivers" WU offers are informational-only ("BrowseOnly") and Windows
                    // won't actually install them — counting those inflates the number.
                    try { if ((bool)update.BrowseOnly) continue; } catch { }
                    actionable++;

                    // The title is lowercased so the substring checks below ignore case. A missing
                    // title becomes empty and matches nothing.
                    string title = update.Title?.ToString()?.ToLowerInvariant() ?? "";
                    // These are plain substring tests. A title containing "network" in any
                    // position counts, and the same update is counted in both totals.
                    if (title.Contains("display") || title.Contains("graphics") || title.Contains("nvidia") ||
                        title.Contains("amd") || title.Contains("radeon") || title.Contains("network") ||
                        title.Contains("ethernet") || title.Contains("wifi"))
                        gamingRelated++;
                }
                catch { }
                finally { ReleaseCom(update); }
            }
            // This is set only when the whole search succeeds. On the -1 paths the property keeps
            // its previous value.
            PendingGamingUpdates = gamingRelated;
            return actionable;
        }
        catch { return -1; }
        finally
        {
            // Objects are released in the reverse order of creation. Each item was already
            // released inside the loop.
            ReleaseCom(updates);
            ReleaseCom(searchResult);
            ReleaseCom(searcher);
            ReleaseCom(session);
        }
    }

    private static void ReleaseCom(object? comObj)
    {
        // FinalReleaseComObject is called only on real COM wrappers. Errors are swallowed because
        // this runs in finally blocks.
        try { if (comObj != null && System.Runtime.InteropServices.Marshal.IsComObject(comObj)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(comObj); }
        catch { }
    }

    private string LastCheckFile => Path.Combine(_dataDir, "last_check.txt");

    public DateTime? GetLastCheckTime()
    {
        try
        {
            // A missing file or unparseable text returns null, which reads as "never checked".
            if (File.Exists(LastCheckFile))
            {
                var txt = File.ReadAllText(LastCheckFile).Trim();
                // RoundtripKind keeps the offset written by SaveLastCheckTime's "o" format, so the
                // value comes back as local time.
                if (DateTime.TryParse(txt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                    return parsed;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Scans for driver updates and automatically installs all available ones.
    /// Called during silent/automated runs. Returns (updatesInstalled, updatesFailed, rebootRequired).
    /// </summary>
    public async Task<(int installed, int failed, bool rebootRequired)> ScanAndAutoInstallAsync()
    {
        Log("Auto-update: scanning for driver updates...");

        try
        {
            // The scan has its own 5-minute limit. A timeout surfaces as an exception and falls
            // into the catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var result = await ScanForUpdatesAsync(cts.Token);

            if (result.UpdatesAvailable == 0)
            {
                Log("Auto-update: all drivers up to date");
                return (0, 0, false);
            }

            // Auto-install every driver update that Windows Update can install
            var toInstall = result.AvailableUpdates.Where(d => d.WuUpdateObject != null).ToList();
            // Updates can be listed yet lack a Windows Update object, and those cannot be
            // installed here.
            if (toInstall.Count == 0)
            {
                Log("Auto-update: no installable updates found");
                return (0, 0, false);
            }

            Log($"Auto-update: installing {toInstall.Count} driver update(s)...");

            // Make sure all are selected for install
            foreach (var d in toInstall)
                d.IsSelected = true;

            // Install gets a separate 15-minute limit, so a slow scan does not shorten it.
            using var installCts = new CancellationTokenSource(TimeSpan.FromMinutes(15));
            return await InstallUpdatesAsync(toInstall, ct: installCts.Token);
        }
        catch (Exception ex)
        {
            // The exception goes through SanitizeError before logging, and the caller sees the
            // same (0, 0, false) as "nothing to do".
            Log($"Auto-update error: {SecurityHelper.SanitizeError(ex)}");
            return (0, 0, false);
        }
    }

    public void SaveLastCheckTime()
    {
        try
        {
            Directory.CreateDirectory(_dataDir);
            // Local time is written with its offset, which lets GetLastCheckTime parse it back.
            File.WriteAllText(LastCheckFile, DateTime.Now.ToString("o"));
        }
        catch { }
    }

    /// <summary>
    /// Device class names map case-insensitively to categories. Several classes share one category;
    /// for example, Mouse, Keyboard, HIDClass and USB all become USB.
    /// </summary>
    private static readonly Dictionary<string, DriverCategory> ClassMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Display", DriverCategory.Display },
        { "Net", DriverCategory.Network },
        { "Media", DriverCategory.Audio },
        { "AudioEndpoint", DriverCategory.Audio },
        { "USB", DriverCategory.USB },
        { "HIDClass", DriverCategory.USB },
        { "DiskDrive", DriverCategory.Storage },
        { "SCSIAdapter", DriverCategory.Storage },
        { "HDC", DriverCategory.Storage },
        { "Bluetooth", DriverCategory.Bluetooth },
        { "System", DriverCategory.System },
        { "Processor", DriverCategory.System },
        { "Mouse", DriverCategory.USB },
        { "Keyboard", DriverCategory.USB },
        { "Firmware", DriverCategory.Firmware }
    };

    // Categories that should never be auto-installed unattended regardless of scope.
    // A bad storage/BIOS/firmware driver can leave the PC unbootable.
    public static readonly DriverCategory[] NeverUnattendedCategories = { DriverCategory.Firmware, DriverCategory.Storage };

    // Device Manager problem codes that mean "this driver is genuinely missing/unusable".
    private static readonly HashSet<uint> MissingDriverCodes = new() { 18, 28, 39 };

    // Plain-English meaning of each Device Manager error code.
    private static readonly Dictionary<uint, string> ProblemCodeText = new()
    {
        [1]  = "Windows says this device isn't configured correctly.",
        [3]  = "Windows says the driver for this device may be corrupted, or the system is low on resources.",
        [10] = "Windows says this device cannot start.",
        [12] = "Windows says this device can't find enough free resources to use.",
        [14] = "Windows says this device needs a restart to work properly.",
        [19] = "Windows says this device's configuration information is incomplete or damaged.",
        [21] = "Windows is removing this device.",
        [22] = "This device is disabled.",
        [24] = "Windows says this device isn't present, isn't working properly, or doesn't have all its drivers.",
        [31] = "Windows says it can't load the drivers this device needs.",
        [33] = "Windows says it can't determine which resources this device needs.",
        [43] = "Windows stopped this device because it reported problems.",
        [45] = "This device isn't connected to the PC."
    };

    /// <summary>
    /// Policy knobs that control how stock Windows Update handles drivers.
    /// SearchOrderConfig=1 : search Microsoft updates AND Windows Update when looking for device drivers
    /// ExcludeWUDriversInQualityUpdate=0 : do NOT hide optional driver updates from Quality updates
    /// </summary>
    public static readonly (string sub, string val, int want)[] WuSearchSettings =
    {
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching", "SearchOrderConfig", 1),
        (@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "ExcludeWUDriversInQualityUpdate", 0)
    };

    /// <summary>
    /// A driver qualifies only if the unattended-install rules for the current scope allow it and
    /// it carries a Windows Update object to install with.
    /// </summary>
    private bool IsEligibleForScan(DriverInfo d) => IsEligibleForUnattendedInstall(d, AutoUpdateScope) && d.WuUpdateObject != null;

    /// <summary>
    /// This wraps CreateRestorePoint one-to-one, so callers get the same false on any error.
    /// </summary>
    private bool TryCreateRestorePoint() => CreateRestorePoint();
}
