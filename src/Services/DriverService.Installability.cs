using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using TelneVia.Models;

namespace TelneVia.Services;

public partial class DriverService
{
    public int LastUnverifiedCount { get; private set; }
    /// <summary>The last driver batch bailed without attempting any driver. Reading
    /// <see cref="LastUnverifiedCount"/> in that case would wrongly report the drivers as unverified when
    /// they were never attempted.</summary>
    public bool LastInstallWasSkipped { get; private set; }

    /// <summary>
    /// Whether Windows Update driver searching/installing is disabled (Group Policy or a registry value that
    /// blocks WU driver servicing). When true the Windows Update driver install path cannot deliver, so the
    /// UI surfaces a one-click unblock (with an undo).
    /// </summary>
    public bool WuDriverSearchDisabled { get; private set; }

    /// <summary>True when the block is policy-owned (Group Policy) rather than a setting Windows chose on its
    /// own. Re-enabling it is then futile, so the UI offers no enable button and routes the user to IT.
    /// Only meaningful when <see cref="WuDriverSearchDisabled"/> is true.</summary>
    public bool WuDriverSearchBlockedByPolicy { get; private set; }

    /// <summary>True when a saved previous setting exists that <see cref="RevertWuDriverSearching"/> can restore.</summary>
    public bool CanRevertWuDriverSearching => File.Exists(WuSearchPriorFile);

    private string WuSearchPriorFile => Path.Combine(_dataDir, "wu_search_prior.json");

    /// <summary>Re-reads the registry and updates <see cref="WuDriverSearchDisabled"/>.</summary>
    public bool RefreshWuSearchState()
    {
        WuDriverSearchDisabled = IsWuDriverSearchingDisabled();
        return WuDriverSearchDisabled;
    }

    /// <summary>
    /// Detect every setting that stops Windows Update from searching for, or servicing, device drivers:
    /// <list type="bullet">
    ///   <item>Policy: WindowsUpdate → ExcludeWUDriversInQualityUpdate non-zero (policy-owned).</item>
    ///   <item>DriverSearching → SearchOrderConfig = 0.</item>
    ///   <item>Policy: DriverSearching → SearchOrderConfig = 0 (policy-owned).</item>
    ///   <item>WindowsUpdate\UX\Settings → ExcludeWUDriversInQualityUpdate non-zero.</item>
    /// </list>
    /// </summary>
    private bool IsWuDriverSearchingDisabled()
    {
        bool disabled = false;
        // The policy flag is cleared before every read, so a policy that has since been removed no
        // longer blocks the enable button.
        WuDriverSearchBlockedByPolicy = false;

        // The UX setting and the non-policy SearchOrderConfig mark search as disabled without
        // marking it as policy-owned, so the user can still re-enable it.
        if (ReadHklmDword(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "ExcludeWUDriversInQualityUpdate") is int excludePolicy
            && excludePolicy != 0)
        {
            WuDriverSearchBlockedByPolicy = true;
            disabled = true;
        }

        if (ReadHklmDword(@"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching", "SearchOrderConfig") == 0)
            disabled = true;

        if (ReadHklmDword(@"SOFTWARE\Policies\Microsoft\Windows\DriverSearching", "SearchOrderConfig") == 0)
        {
            WuDriverSearchBlockedByPolicy = true;
            disabled = true;
        }

        if (ReadHklmDword(@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "ExcludeWUDriversInQualityUpdate") is int excludeUx
            && excludeUx != 0)
            disabled = true;

        return disabled;
    }

    private static int? ReadHklmDword(string keyPath, string valueName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath, false);
            // A value that is missing, not a DWORD, or unreadable all come back as null. Null
            // never equals 0, so a missing SearchOrderConfig does not count as a block.
            return key?.GetValue(valueName) is int value ? value : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the Windows Update driver-search settings to their enabled values, saving the previous values
    /// so <see cref="RevertWuDriverSearching"/> can undo the change.
    /// </summary>
    public (bool Success, string Message) EnableWuDriverSearching()
    {
        // The policy flag comes from the last registry read, so RefreshWuSearchState must run
        // before this call for the check to reflect the current policy.
        if (WuDriverSearchBlockedByPolicy)
            return (false, "This is set by Group Policy on a managed PC. Only your IT administrator can change it.");

        var prior = new Dictionary<string, int?>();
        bool changed = false;
        try
        {
            Directory.CreateDirectory(_dataDir);
            foreach (var (keyPath, valueName, desired) in WuSearchSettings)
            {
                using var key = Registry.LocalMachine.OpenSubKey(keyPath, true);
                // Keys that do not exist are skipped, not created. Their settings are left
                // unchanged and are not recorded in the undo file.
                if (key == null)
                    continue;

                object? current = key.GetValue(valueName);
                // Before any write, a key that is present but holds no DWORD value is recorded as
                // null. On undo, null means delete the value rather than restore a number.
                prior[keyPath + "|" + valueName] = current is int previous ? previous : null;

                if (current is int existing && existing == desired)
                    continue;

                key.SetValue(valueName, desired, RegistryValueKind.DWord);
                changed = true;
            }

            // The undo file is written only when something actually changed. If every value was
            // already at its desired setting, any earlier undo file is kept as it is.
            if (changed)
            {
                File.WriteAllText(WuSearchPriorFile, JsonSerializer.Serialize(prior));
                // The disabled flag is cleared directly instead of the registry being read again.
                // A block from the UX setting, which is not in this write list, is not reflected
                // here.
                WuDriverSearchDisabled = false;
                Log("  Windows Update driver searching enabled (previous settings saved for undo)");
                return (true, "Windows Update driver searching is now on. You can undo this from this page.");
            }

            return (true, "Windows Update driver searching was already on.");
        }
        catch (Exception ex)
        {
            Log("  Could not enable WU driver searching: " + SecurityHelper.SanitizeError(ex));
            return (false, "Windows refused the change. This usually means Group Policy or security software is holding the setting.");
        }
    }

    /// <summary>Restores the driver-search settings saved by <see cref="EnableWuDriverSearching"/>.</summary>
    public (bool Success, string Message) RevertWuDriverSearching()
    {
        try
        {
            if (!File.Exists(WuSearchPriorFile))
                return (false, "We have no saved previous setting to restore.");

            var prior = JsonSerializer.Deserialize<Dictionary<string, int?>>(File.ReadAllText(WuSearchPriorFile));
            if (prior == null)
                return (false, "The saved setting could not be read.");

            foreach (var entry in prior)
            {
                // Each saved key has the form "keyPath|valueName". Entries that do not split into
                // exactly two parts are ignored rather than failing the whole restore.
                string[] parts = entry.Key.Split('|');
                if (parts.Length != 2)
                    continue;

                using var key = Registry.LocalMachine.OpenSubKey(parts[0], true);
                if (key == null)
                    continue;

                if (entry.Value.HasValue)
                {
                    key.SetValue(parts[1], entry.Value.Value, RegistryValueKind.DWord);
                }
                else
                {
                    try { key.DeleteValue(parts[1], false); } catch { }
                }
            }

            // The undo file is deleted only after every entry has been applied. If a write throws,
            // control goes to the catch below and the file stays, so the undo can be tried again.
            try { File.Delete(WuSearchPriorFile); } catch { }

            // The state is read again from the registry here, because the restored values may
            // bring back either kind of block, policy-owned or not.
            WuDriverSearchDisabled = IsWuDriverSearchingDisabled();
            Log("  Windows Update driver-search settings restored");
            return (true, "Your previous Windows Update driver setting has been restored.");
        }
        catch (Exception ex)
        {
            Log("  Could not revert WU driver searching: " + SecurityHelper.SanitizeError(ex));
            return (false, "We could not restore the previous setting.");
        }
    }

    /// <summary>
    /// Re-checks the user's picks against a fresh Windows Update scan before installing, so picks made from a
    /// cached or older scan are bound to live update objects again.
    /// </summary>
    public async Task<ReArmResult> EnsureInstallableAsync(IEnumerable<DriverInfo> wanted, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var picks = wanted?.ToList() ?? new List<DriverInfo>();
        if (picks.Count == 0)
            return new ReArmResult();

        // Picks that carry no live update object must be bound again from a fresh scan.
        // Browse-only and NVIDIA direct picks never need an update object, so they are kept out of
        // this list.
        var needsHandle = picks.Where(d => !d.IsBrowseOnly && !d.IsNvidiaDirectUpdate && d.WuUpdateObject == null).ToList();
        var otherRoute = picks.Where(d => d.IsBrowseOnly || d.IsNvidiaDirectUpdate).ToList();
        bool fromCache = LastScan?.IsHydratedFromCache ?? false;

        // The fresh scan is skipped only when every pick already holds an update object and the
        // last scan was not loaded from cache. Handles that came from a cached scan may be stale,
        // so a cached scan always forces a re-check, even when nothing looks missing.
        if (needsHandle.Count == 0 && !fromCache)
        {
            return new ReArmResult
            {
                Ready = picks.Where(d => d.WuUpdateObject != null).ToList(),
                NeedsOtherRoute = otherRoute,
            };
        }

        progress?.Report("Re-checking with Windows Update…");

        DriverScanResult fresh;
        try
        {
            fresh = await ScanForUpdatesAsync(ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidOperationException)
        {
            return new ReArmResult { FailureReason = "A driver scan is already running. Try again once it finishes." };
        }
        catch (Exception ex)
        {
            Log("  Re-check failed: " + SecurityHelper.SanitizeError(ex));
            return new ReArmResult { FailureReason = "We couldn't reach Windows Update to confirm these drivers." };
        }

        var result = new ReArmResult();

        // A pick that needed a manual download may now come back from Windows Update as a live
        // update. In that case it moves to Ready. It only goes to NoLongerOffered when the fresh
        // scan has no usable entry for it at all.
        foreach (var pick in otherRoute)
        {
            var match = MatchAcrossScans(pick, fresh);
            if (match != null && (match.IsBrowseOnly || match.IsNvidiaDirectUpdate))
            {
                // The matched entry from the fresh scan is returned, not the original pick. It is
                // marked selected so the install flow acts on the live object.
                match.IsSelected = true;
                result.NeedsOtherRoute.Add(match);
                continue;
            }

            if (match?.WuUpdateObject != null)
            {
                match.IsSelected = true;
                result.Ready.Add(match);
            }
            else
            {
                // The original pick is stored here because the fresh scan has no entry for it.
                result.NoLongerOffered.Add(pick);
            }
        }

        foreach (var pick in needsHandle)
        {
            var match = MatchAcrossScans(pick, fresh);
            if (match?.WuUpdateObject != null)
            {
                match.IsSelected = true;
                result.Ready.Add(match);
            }
            else if (match != null && (match.IsBrowseOnly || match.IsNvidiaDirectUpdate))
            {
                // In this branch the match is not marked selected, unlike the other branches that
                // return a fresh entry.
                result.NeedsOtherRoute.Add(match);
            }
            else
            {
                result.NoLongerOffered.Add(pick);
            }
        }

        Log($"  Re-check: {result.Ready.Count} ready to install"
            + (result.NoLongerOffered.Count > 0 ? $", {result.NoLongerOffered.Count} no longer offered" : "")
            + (result.NeedsOtherRoute.Count > 0 ? $", {result.NeedsOtherRoute.Count} need a manual download" : ""));
        return result;
    }

    /// <summary>
    /// Finds the entry in a fresh scan that corresponds to <paramref name="target"/>: by device id, then by any
    /// shared hardware id, then by the WU driver hardware id, and finally by a unique device name.
    /// </summary>
    private static DriverInfo? MatchAcrossScans(DriverInfo target, DriverScanResult fresh)
    {
        if (!string.IsNullOrEmpty(target.DeviceId))
        {
            var byDeviceId = fresh.InstalledDrivers.FirstOrDefault(d =>
                string.Equals(d.DeviceId, target.DeviceId, StringComparison.OrdinalIgnoreCase));
            if (byDeviceId != null)
                return byDeviceId;
        }

        // Any single hardware id in common counts as a match. The first installed driver in the
        // fresh scan that shares one wins.
        if (target.HardwareIds.Length != 0)
        {
            var byHardwareId = fresh.InstalledDrivers.FirstOrDefault(d =>
                d.HardwareIds.Any(h => target.HardwareIds.Contains(h, StringComparer.OrdinalIgnoreCase)));
            if (byHardwareId != null)
                return byHardwareId;
        }

        if (!string.IsNullOrEmpty(target.WuDriverHardwareId))
        {
            var byWuHardwareId = fresh.InstalledDrivers.FirstOrDefault(d =>
                string.Equals(d.WuDriverHardwareId, target.WuDriverHardwareId, StringComparison.OrdinalIgnoreCase));
            if (byWuHardwareId != null)
                return byWuHardwareId;
        }

        var byName = fresh.InstalledDrivers
            .Where(d => string.Equals(d.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Matching by name is the weakest test, so it is accepted only when exactly one device has
        // that name. Zero or several devices with the same name give null.
        return byName.Count == 1 ? byName[0] : null;
    }

    /// <summary>
    /// Whether a hardware id offered by Windows Update matches one of the device's installed hardware ids,
    /// either exactly or, for device-specific ids, as a more or less specific form of the same id.
    /// </summary>
    private static bool HardwareIdMatches(string[] installedHwids, string wuHwid)
    {
        if (installedHwids == null || installedHwids.Length == 0 || string.IsNullOrWhiteSpace(wuHwid))
            return false;

        wuHwid = wuHwid.Trim();
        // Only ids that name a device, vendor or product may match by prefix. A generic class id
        // must match exactly, or it would pull in unrelated hardware.
        bool isDeviceSpecific = wuHwid.Contains("DEV_", StringComparison.OrdinalIgnoreCase)
            || wuHwid.Contains("VID_", StringComparison.OrdinalIgnoreCase)
            || wuHwid.Contains("PID_", StringComparison.OrdinalIgnoreCase);

        foreach (var raw in installedHwids)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            string hwid = raw.Trim();
            if (hwid.Equals(wuHwid, StringComparison.OrdinalIgnoreCase))
                return true;

            // A prefix match in either direction requires an "&" right after the shorter id, so
            // only a whole segment can match. For example, "PCI\VEN_1&DEV_2" matches
            // "PCI\VEN_1&DEV_2&SUBSYS_3", but "PCI\VEN_1&DEV_2" does not match "PCI\VEN_1&DEV_23".
            if (isDeviceSpecific
                && (hwid.StartsWith(wuHwid + "&", StringComparison.OrdinalIgnoreCase)
                    || wuHwid.StartsWith(hwid + "&", StringComparison.OrdinalIgnoreCase)))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Whether a driver may be installed without the user picking it: it must have an update available through
    /// Windows Update, must not be an NVIDIA GPU driver or a provider swap, must not be in
    /// <see cref="NeverUnattendedCategories"/>, and with <see cref="DriverAutoScope.GamingOnly"/> must be
    /// gaming-relevant.
    /// </summary>
    public static bool IsEligibleForUnattendedInstall(DriverInfo d, DriverAutoScope scope)
    {
        if (d.Status != DriverUpdateStatus.UpdateAvailable)
            return false;
        if (d.IsBrowseOnly || d.IsNvidiaDirectUpdate)
            return false;
        if (d.IsNvidiaGpuDriver)
            return false;
        if (d.IsProviderSwap)
            return false;
        if (NeverUnattendedCategories.Contains(d.Category))
            return false;
        if (scope == DriverAutoScope.GamingOnly && !d.IsGamingRelevant)
            return false;
        return true;
    }
}
