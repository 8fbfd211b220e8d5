/*
 * Runs one unattended driver update pass. A flag swapped with Interlocked keeps passes from
 * overlapping, a scan picks the drivers eligible under AutoUpdateScope, and each is installed
 * singly after a restore point attempt. A gate checked before every install can end the pass early
 * and leave the rest for a later window. Each attempt is written to a ledger, and the notifier is
 * called when anything was verified or left unverified.
 */
using System.Collections.Concurrent;
using System.Management;
using System.ServiceProcess;
using System.Text.Json;
using TelneVia.Models;
using Microsoft.Win32;

namespace TelneVia.Services;

public partial class DriverService
{

    /// <summary>
    /// Scans for updates and installs, one at a time, the drivers that are
    /// eligible for an unattended install under the current scope.
    /// Returns the installed and failed counts and whether a reboot is needed.
    /// </summary>
    public async Task<(int Installed, int Failed, bool RebootRequired)> RunAutoUpdateAsync(CancellationToken ct = default)
    {
        // The flag moves from 0 to 1 here. A second caller that finds it already 1 gets zeros at
        // once rather than waiting.
        if (Interlocked.CompareExchange(ref _isAutoUpdating, 1, 0) != 0)
            return (0, 0, false);

        try
        {
            DriverScanResult scan;
            // A scan that throws InvalidOperationException ends the pass with zeros. Other
            // exceptions propagate, and the finally block still clears the flag.
            try
            {
                scan = await ScanForUpdatesAsync(ct);
            }
            catch (InvalidOperationException)
            {
                return (0, 0, false);
            }

            var eligible = scan.AvailableUpdates
                .Where(d => IsEligibleForUnattendedInstall(d, AutoUpdateScope) && d.WuUpdateObject != null)
                .ToList();

            if (eligible.Count == 0)
            {
                Log("Auto-update: nothing eligible to install unattended");
                return (0, 0, false);
            }

            Log($"Auto-update: {eligible.Count} driver(s) eligible (scope: {AutoUpdateScope})");

            // A failed or throttled restore point does not stop the pass. Its result is kept in
            // LastRestorePointCreated and written into every ledger entry.
            bool restorePoint = await Task.Run(() => CreateRestorePoint(), ct);
            LastRestorePointCreated = restorePoint;
            Log(restorePoint
                ? "  Restore point created"
                : "  No restore point (System Restore is off or throttled) — recorded, continuing");

            int installed = 0;
            int failed = 0;
            int leftOver = 0;
            int unverified = 0;
            bool rebootRequired = false;
            var verifiedNames = new List<string>();

            foreach (var driver in eligible)
            {
                ct.ThrowIfCancellationRequested();

                if (!AppAutoUpdateGate.IsSafeToInstallNow(out var reason))
                {
                    Log($"  Standing down before {driver.DeviceName}: {reason}");
                    // The count assumes one installed or failed result per driver handled so far.
                    // For example, with 5 eligible, 2 installed and 1 failed, leftOver is 5 - 3 =
                    // 2.
                    leftOver = eligible.Count - (installed + failed);
                    break;
                }

                var versionBefore = driver.CurrentVersion;
                var (ok, bad, reboot) = await InstallUpdatesAsync(new List<DriverInfo> { driver }, null, ct, true);
                installed += ok;
                failed += bad;
                rebootRequired |= reboot;

                var versionAfter = driver.CurrentVersion;
                // LastUnverifiedCount is read right after each single-driver install, so it has to
                // describe that call alone. A driver counts as verified only when it installed and
                // nothing was left unverified.
                bool verified = ok > 0 && LastUnverifiedCount == 0;
                if (verified)
                    verifiedNames.Add(driver.DeviceName);
                else if (LastUnverifiedCount > 0)
                    unverified++;

                if (LastInstallWasSkipped)
                {
                    // A deferred install is logged with the old version on both sides and with no
                    // success, verification or reboot.
                    AppendAutoUpdateLedger(driver, versionBefore, versionBefore, false, false, restorePoint, false, "deferred");
                    Log($"  {driver.DeviceName}: deferred — another install was running.");
                }
                else
                {
                    AppendAutoUpdateLedger(driver, versionBefore, versionAfter, ok > 0, verified, restorePoint, reboot, null);
                }
            }

            if (leftOver > 0)
                Log($"Auto-update: {leftOver} driver(s) left for the next idle window");

            Log($"Auto-update complete: {installed} installed, {failed} failed"
                + (unverified > 0 ? $", {unverified} unverified" : "")
                + (rebootRequired ? " (REBOOT REQUIRED)" : ""));

            if (verifiedNames.Count > 0 || unverified > 0)
            {
                try
                {
                    // Exceptions from the notifier are swallowed, so a failed notification never
                    // changes the counts returned.
                    MainWindow.Notifier?.DriversUpdated(verifiedNames.Count, rebootRequired, unverified > 0);
                }
                catch
                {
                }
            }

            return (installed, failed, rebootRequired);
        }
        finally
        {
            // Clearing the flag in finally lets the next pass run even after a cancellation or an
            // exception.
            Interlocked.Exchange(ref _isAutoUpdating, 0);
        }
    }

    /// <summary>
    /// Sorts the drivers in a re-arm attempt into three lists. Ok is true whenever FailureReason is
    /// null.
    /// </summary>
    public sealed class ReArmResult
    {
        /// <summary>Restored and offered — the copy installs without a scan.</summary>
        public List<DriverInfo> Ready { get; init; } = [];

        /// <summary>No longer offered.</summary>
        public List<DriverInfo> NoLongerOffered { get; init; } = [];

        /// <summary>Not in the Microsoft catalog at all.</summary>
        public List<DriverInfo> NeedsOtherRoute { get; init; } = [];

        /// <summary>Why the WU agent could not be re-armed, or null when
        /// nothing failed.</summary>
        public string? FailureReason { get; init; }

        public bool Ok => FailureReason == null;
    }

    /// <summary>
    /// The value held in AutoUpdateScope is passed to IsEligibleForUnattendedInstall and shown in
    /// the run's log line.
    /// </summary>
    public enum DriverAutoScope
    {
        GamingOnly,
        AllSafe
    }
}
