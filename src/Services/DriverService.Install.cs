using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services
{
    public partial class DriverService
    {
        /// <summary>
        /// Install selected driver updates via the Windows Update API, with an optional
        /// restore point and per-update result handling.
        /// </summary>
        public async Task<(int succeeded, int failed, bool rebootRequired)> InstallUpdatesAsync(
            List<DriverInfo> selectedDrivers,
            IProgress<(string status, int percent)>? progress = null,
            CancellationToken ct = default,
            bool skipRestorePoint = false)
        {
            // An empty selection returns before the guard is taken, so it leaves
            // LastInstallWasSkipped and _isInstalling untouched.
            if (selectedDrivers.Count == 0) return (0, 0, false);

            // Reentrancy guard: only one driver install may run at a time.
            if (Interlocked.CompareExchange(ref _isInstalling, 1, 0) != 0)
            {
                // Both a skipped call and an empty selection return (0, 0, false). This flag is
                // how a caller tells them apart.
                LastInstallWasSkipped = true;
                Log("  A driver install is already in progress — leaving this one for later.");
                return (0, 0, false);
            }
            LastInstallWasSkipped = false;

            try
            {
            Log($"Installing {selectedDrivers.Count} driver update(s)...");
            // The snapshot is cleared on every run, so verification compares only against versions
            // captured for this call's selection.
            _versionBeforeInstall.Clear();
            foreach (var d in selectedDrivers)
            {
                if (!string.IsNullOrEmpty(d.DeviceId))
                    _versionBeforeInstall[d.DeviceId] = d.CurrentVersion;
            }
            if (!skipRestorePoint)
            {
                Log("  Creating system restore point...");
                progress?.Report(("Creating system restore point...", 0));
                // A failed restore point only logs a warning and does not stop the install. If ct
                // is already cancelled, Task.Run throws before the restore point is attempted.
                bool restoreOk = await Task.Run(() => CreateRestorePoint(), ct);
                LastRestorePointCreated = restoreOk;
                if (!restoreOk)
                {
                    Log("  Warning: Could not create restore point — proceeding with caution");
                }
                else
                {
                    Log("  Restore point created successfully");
                }
            }

            int succeeded = 0, failed = 0;
            bool rebootRequired = false;

            // Run the Windows Update COM calls on a background thread, catching any
            // exception and releasing every COM object on the way out.
            await Task.Run(() =>
            {
                // Track COM objects so we can release them deterministically in finally
                object? session = null, updatesColl = null, downloader = null,
                        installer = null, downloaded = null, installed = null;
                try
                {
                    var sessionType = WindowsSecurity.ComTypeFromProgId("Microsoft.Update.Session");
                    if (sessionType == null)
                    {
                        Log("  Windows Update API not available");
                        // Without the session type nothing can be installed, so every selected
                        // driver counts as failed. Their Status values are left as they were.
                        failed = selectedDrivers.Count;
                        return;
                    }

                    session = Activator.CreateInstance(sessionType);
                    // Create a new UpdateColl for each install operation
                    updatesColl = Activator.CreateInstance(WindowsSecurity.ComTypeFromProgId("Microsoft.Update.UpdateColl")!);

                    // Track which updates were successfully added to the collection
                    var addedDrivers = new List<DriverInfo>();
                    foreach (var driver in selectedDrivers)
                    {
                        if (driver.WuUpdateObject != null)
                        {
                            try
                            {
                                dynamic update = driver.WuUpdateObject;
                                // The EULA is accepted on the update object before it goes into
                                // the collection. An exception from either step marks only that
                                // driver as failed.
                                if (!update.EulaAccepted)
                                    update.AcceptEula();
                                dynamic coll = updatesColl!;
                                coll.Add(update);
                                addedDrivers.Add(driver);
                            }
                            catch
                            {
                                driver.Status = DriverUpdateStatus.Failed;
                                failed++;
                            }
                        }
                        else
                        {
                            driver.Status = DriverUpdateStatus.Failed;
                            failed++;
                        }
                    }

                    // Verify at least one valid update was added before proceeding
                    dynamic uc = updatesColl!;
                    if (uc.Count == 0)
                    {
                        Log("  No valid WU update objects to install");
                        // Every selected driver has already been marked Failed and counted by the
                        // loop above, so the counts are complete.
                        return;
                    }

                    // Download updates
                    Log($"  Downloading {uc.Count} update(s)...");
                    foreach (var d in addedDrivers)
                        d.Status = DriverUpdateStatus.Downloading;
                    progress?.Report(("Downloading updates...", 20));

                    object dlObj = ((dynamic)session!).CreateUpdateDownloader();
                    downloader = dlObj;
                    ((dynamic)dlObj).Updates = updatesColl;
                    downloaded = ((dynamic)dlObj).Download();

                    progress?.Report(("Download complete. Installing...", 50));
                    Log("  Download complete");

                    foreach (var d in addedDrivers)
                        d.Status = DriverUpdateStatus.Installing;

                    // Install the updates
                    object inObj = ((dynamic)session!).CreateUpdateInstaller();
                    installer = inObj;
                    ((dynamic)inObj).Updates = updatesColl;
                    object instResult = ((dynamic)inObj).Install();
                    installed = instResult;

                    progress?.Report(("Processing results...", 90));

                    // Process per-update results.
                    // NOTE: a success ResultCode (2 = Succeeded, 3 = SucceededWithErrors)
                    // does NOT prove the driver changed, so the installed version is read
                    // back afterward and checked against what the device was running
                    // before (see the verification loop below).
                    int updateCount = addedDrivers.Count;
                    // Index i into GetUpdateResult matches addedDrivers[i] because drivers are
                    // appended to addedDrivers in the same order, and only after their Add to the
                    // collection succeeded.
                    for (int i = 0; i < updateCount; i++)
                    {
                        object? resultObj = null;
                        try
                        {
                            object iResult = ((dynamic)instResult!).GetUpdateResult(i);
                            resultObj = iResult;
                            int inner = (int)((dynamic)iResult).ResultCode;
                            if (inner == 2 || inner == 3)
                            {
                                addedDrivers[i].Status = DriverUpdateStatus.Updated;
                                succeeded++;
                            }
                            else
                            {
                                addedDrivers[i].Status = DriverUpdateStatus.Failed;
                                failed++;
                            }
                        }
                        catch
                        {
                            addedDrivers[i].Status = DriverUpdateStatus.Failed;
                            failed++;
                        }
                        finally
                        {
                            ReleaseCom(resultObj);
                        }
                    }

                    // RebootRequired is read once for the whole install result, after all
                    // per-update results are processed.
                    rebootRequired = ((dynamic)instResult!).RebootRequired;
                }
                catch (Exception ex)
                {
                    Log("  Install error: " + ex.Message);
                    // Mark drivers still downloading or installing as failed
                    foreach (var d in selectedDrivers.Where(d => d.Status == DriverUpdateStatus.Installing || d.Status == DriverUpdateStatus.Downloading))
                    {
                        d.Status = DriverUpdateStatus.Failed;
                        failed++;
                    }
                }
                finally
                {
                    // Release the result objects and their producers before the
                    // collection and the session they derive from.
                    ReleaseCom(downloaded);
                    ReleaseCom(installed);
                    ReleaseCom(downloader);
                    ReleaseCom(installer);
                    ReleaseCom(updatesColl);
                    ReleaseCom(session);
                }
            }, ct);

            // Second pass: confirm against the driver's installed version before
            // believing a success result. Only drivers whose version moved really
            // changed something.
            int unverified = 0;
            foreach (var d in selectedDrivers)
            {
                // Only drivers that Windows Update reported as Updated are checked. Failed drivers
                // keep their status and count.
                if (d.Status != DriverUpdateStatus.Updated) continue;

                // Drivers without a DeviceId have no snapshot entry, so their pre-install
                // CurrentVersion is used instead. The empty-string key only stands in for a null
                // id in the lookup.
                string before = _versionBeforeInstall.TryGetValue(d.DeviceId ?? "", out var pre) ? pre : d.CurrentVersion;
                string? after = ReadBackInstalledVersion(d);

                // A read-back that returns null or empty counts as unverified, the same as an
                // unchanged version. The comparison ignores case.
                if (string.IsNullOrEmpty(after) || string.Equals(after, before, StringComparison.OrdinalIgnoreCase))
                {
                    unverified++;
                    // The clamp keeps the count from going below zero. Each driver reaching here
                    // was counted once in succeeded, so one is taken back per unverified driver.
                    succeeded = Math.Max(0, succeeded - 1);
                    // An unverified driver goes back to UpdateAvailable rather than Failed. It is
                    // counted in neither succeeded nor failed, only in unverified.
                    d.Status = DriverUpdateStatus.UpdateAvailable;
                    Log($"  {d.DeviceName}: Windows Update reported success but the installed version "
                        + $"did not change ({before ?? "unknown"}) — recorded as unverified, not installed.");
                }
                else
                {
                    // Storing the read-back version means a later call compares against what is
                    // now installed.
                    d.CurrentVersion = after;
                }
            }

            LastUnverifiedCount = unverified;

            progress?.Report(("Complete", 100));
            Log($"  Results: {succeeded} succeeded, {failed} failed"
                + (unverified > 0 ? $", {unverified} unverified" : "")
                + (rebootRequired ? " (REBOOT REQUIRED)" : ""));
            return (succeeded, failed, rebootRequired);
            }
            finally
            {
                // Always release the guard — success, exception, or cancellation.
                System.Threading.Interlocked.Exchange(ref _isInstalling, 0);
            }
        }

        private string AutoUpdateLedgerFile => Path.Combine(_dataDir, "driver_auto_update_ledger.json");

        /// <summary>The installs the last <see cref="AutoUpdateDriversAsync"/> run verified: the
        /// version read back after the install differs from the one before it.</summary>
        public List<VerifiedDriverInstall> LastAutoUpdateVerified { get; set; } = new();

        /// <summary>Writes each verified install into the auto-update ledger as "installed".</summary>
        private void RecordVerifiedAutoInstalls(List<VerifiedDriverInstall> verified)
        {
            foreach (var v in verified)
                AppendAutoUpdateLedger(v.Driver, v.FromVersion, v.ToVersion, true, true, LastRestorePointCreated, false);
        }

        /// <summary>
        /// Automatically install all available driver updates via Windows Update.
        /// </summary>
        public async Task<(int succeeded, int failed, bool rebootRequired)> AutoUpdateDriversAsync(
            CancellationToken ct = default)
        {
            Log("Auto-updating drivers via Windows Update...");

            // Drivers that were already current before this run. Compared, after
            // verification, against the drivers actually verified installed below,
            // so a later failure can't be mistaken for this run having been a no-op.
            var startingCurrent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var drivers = (await ScanForUpdatesAsync(ct)).InstalledDrivers;

                if (drivers.Count == 0)
                {
                    Log("  No driver updates found");
                    LastAutoUpdateVerified.Clear();
                    return (0, 0, false);
                }

                // Installing alleged updates would baseline the caller's intent on
                // false data — e.g. a 2010 Dell battery driver over a current one.
                var dubious = DriverVersionSanity.FilterDubious(drivers);
                if (dubious.Count > 0)
                {
                    Log($"  Skipping {dubious.Count} driver update(s) with versions below the "
                        + $"{DriverVersionSanity.SanityFloorYear}.x sanity floor: "
                        + string.Join(", ", dubious.Select(d => d.DeviceName)));
                    // Reference equality against the dubious list removes exactly the filtered
                    // entries.
                    drivers = drivers.Where(d => !dubious.Contains(d)).ToList();
                }

                // Keys come from ToJsonKey, and empty keys are dropped. If scanning throws, this
                // set stays empty when the finally block runs.
                startingCurrent = new HashSet<string>(drivers
                    .Where(d => d.Status == DriverUpdateStatus.UpToDate
                             || d.Status == DriverUpdateStatus.DriverMissing)
                    .Select(d => d.ToJsonKey())
                    .Where(k => k.Length > 0), StringComparer.OrdinalIgnoreCase);

                // Filter for recommended/critical updates only
                var keyDrivers = drivers.Where(d =>
                    d.Status == DriverUpdateStatus.UpdateAvailable ||
                    d.Status == DriverUpdateStatus.DriverMissing).ToList();

                if (keyDrivers.Count == 0)
                {
                    Log("  All drivers are up to date");
                    LastAutoUpdateVerified.Clear();
                    return (0, 0, false);
                }

                Log($"  Found {keyDrivers.Count} driver update(s), installing...");
                // Taken back in the finally below, to verify what this run really moved.
                SteadyStateCleaner.NoteAttempted(keyDrivers);
                // The default skipRestorePoint is false, so an auto-update always tries to create
                // a restore point first.
                return await InstallUpdatesAsync(keyDrivers, null, ct);
            }
            catch (Exception ex)
            {
                Log("  Auto-update error: " + ex.Message);
                // A scan or install exception yields zero counts. The finally block still records
                // any drivers that were attempted.
                return (0, 0, false);
            }
            finally
            {
                // This runs on every exit, including the early returns and the catch path. It
                // therefore replaces the list cleared in those branches with the attempted
                // drivers, partitioned against startingCurrent.
                LastAutoUpdateVerified = DriverVerification.PartitionAttempted(
                    SteadyStateCleaner.TakeAttemptedDrivers(), startingCurrent);

                if (LastAutoUpdateVerified.Count > 0)
                {
                    Log($"  Verified {LastAutoUpdateVerified.Count} driver install(s): "
                        + string.Join("; ", LastAutoUpdateVerified.Select(d =>
                            string.IsNullOrEmpty(d.FromVersion)
                                ? d.Name
                                : $"{d.Name} {d.FromVersion} -> {d.ToVersion}")));
                    RecordVerifiedAutoInstalls(LastAutoUpdateVerified);
                }
            }
        }

        /// <summary>
        /// Wrapper for gaming profile driver fixes.
        /// </summary>
        public Task<(int succeeded, int failed, bool rebootRequired)> AutoUpdateGamingDriversAsync(
            CancellationToken ct = default)
        {
            // This goes through the same scan, sanity filter and verified install path as the
            // general auto-update.
            return AutoUpdateDriversAsync(ct);
        }

        /// <summary>
        /// Reads an installed device's version from WMI. Used to confirm that what
        /// Windows Update just reported as a success actually moved the driver to a
        /// different revision. When the device can't be identified or read, null is
        /// returned and the caller treats the install as unverified.
        /// </summary>
        private string? ReadBackInstalledVersion(DriverInfo driver)
        {
            // Without a DeviceId the device can't be looked up, so the result is null and the
            // caller treats the install as unverified.
            if (string.IsNullOrEmpty(driver.DeviceId)) return null;
            try
            {
                // Win32_PnPSignedDriver carries the installed version as text.
                string escaped = driver.DeviceId.Replace("\\", "\\\\").Replace("\"", "\\\"");
                using var searcher = new ManagementObjectSearcher(
                    "SELECT DriverVersion FROM Win32_PnPSignedDriver WHERE DeviceID = \"" + escaped + "\"");
                using var coll = searcher.Get();
                // Only the first matching row is used. The method returns from inside the loop.
                foreach (ManagementObject obj in coll)
                {
                    using (obj)
                        return obj["DriverVersion"]?.ToString()?.Trim();
                }
            }
            catch (Exception ex)
            {
                // A WMI failure is logged and falls through to null, so it is never treated as a
                // version change.
                Log("  Could not read back " + driver.DeviceName + "'s version: " + ex.Message);
            }
            return null;
        }
    }
}
