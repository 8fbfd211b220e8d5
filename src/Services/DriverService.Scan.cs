using System.Management;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Driver scanning: installed drivers, Windows Update and NVIDIA update checks.
/// </summary>
public partial class DriverService
{
    /// <summary>
    /// Enumerates installed drivers AND checks for available updates.
    /// Two-phase: 1) enumerate PnP devices, 2) query Windows Update + driver download sites.
    /// </summary>
    public async Task<DriverScanResult> ScanForUpdatesAsync(CancellationToken ct = default)
    {
        // Reject a concurrent scan outright rather than running two Windows Update queries in parallel.
        if (Interlocked.CompareExchange(ref _isScanning, 1, 0) != 0)
            throw new InvalidOperationException("Scan already in progress");
        try
        {
        Log("Starting driver update scan...");
        OnScanProgress?.Invoke(1, 3);

        // Phase 1: Enumerate installed drivers
        var installedDrivers = await Task.Run(() => EnumerateInstalledDrivers(), ct);

        OnScanProgress?.Invoke(2, 3);

        // Phase 2: Query Windows Update for driver updates. HARD timeout 75s: the Windows Update search can't be
        // cancelled, so the scan proceeds with what it has when the search outlives the budget.
        Log("Querying Windows Update for driver updates...");
        bool checkIncomplete = false;
        string? incompleteReason = null;
        // True means Windows Update gave no usable answer this scan. The result carries it so the
        // last verified snapshot is kept rather than replaced by an empty list.
        bool wuUnanswered = false;   // WU freshly unanswered — hold the last verified snapshot instead
        // QueryWindowsUpdate can set this flag during the query. Clearing it first keeps a
        // previous scan's agent outage from marking this scan incomplete.
        _wuAgentUnavailable = false; // re-armed per scan
        List<DriverInfo> wuUpdates;
        try
        {
            // Bump the scan generation BEFORE the query starts: an abandoned timed-out search captured the
            // old generation and must not act on WU's COM collection once it drains later.
            Interlocked.Increment(ref _scanGeneration);
            // Run WU search on its own thread and wait for it at most the timeout budget.
            var wuTask = Task.Run(() => QueryWindowsUpdate(ct), ct);
            // Task.Delay gets the token too, so cancelling during the wait ends the WhenAny early.
            // WhenAny does not throw for the cancelled delay, so the check after it turns a cancel
            // into OperationCanceledException, which is rethrown below rather than being reported
            // as a Windows Update timeout or error.
            var soFar = await Task.WhenAny(wuTask, Task.Delay(TimeSpan.FromSeconds(75), ct));
            ct.ThrowIfCancellationRequested();
            if (ReferenceEquals(soFar, wuTask))
            {
                wuUpdates = await wuTask; // already done — surfaces any exception below
            }
            else
            {
                Log("  Windows Update search is taking too long — couldn't verify via Windows Update (still checking NVIDIA).");
                wuUpdates = new List<DriverInfo>();
                checkIncomplete = true;
                incompleteReason = WuTimedOutReason;
                wuUnanswered = true;
                // Observe a fault from the abandoned task so it doesn't surface as an unobserved exception.
                _ = wuTask.ContinueWith(t => { _ = t.Exception; }, TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception wuEx)
        {
            Log($"  Windows Update check failed: {wuEx.Message} — couldn't verify via Windows Update (still checking NVIDIA).");
            wuUpdates = new List<DriverInfo>(); // WU errored — DON'T assume up-to-date; still check NVIDIA direct below
            checkIncomplete = true;
            incompleteReason = WuErrorReason;
            wuUnanswered = true;
        }
        // Only record agent unavailability as the reason when no other reason is set yet.
        if (_wuAgentUnavailable)
        {
            checkIncomplete = true;
            incompleteReason ??= WuAgentUnavailableReason;
            wuUnanswered = true; // WU told us nothing — hold the last verified snapshot, don't clear it
        }

        // Merge WU results into installed drivers.
        var installable = 0;          // drivers we will install on Apply
        var manual = 0;               // browse-only: open the manufacturer site
        var vendorSwaps = 0;          // generic driver → official vendor driver
        foreach (var update in wuUpdates)
        {
            // An update with no hardware ID can never match a device. It falls through and is
            // listed on its own when installable, or dropped when browse-only.
            var match = !string.IsNullOrEmpty(update.WuDriverHardwareId)
                ? installedDrivers.FirstOrDefault(d => HardwareIdMatches(d.HardwareIds, update.WuDriverHardwareId))
                : null;

            // Browse-only builds only relabel a device that is currently UpToDate. Otherwise they
            // are skipped, so they never add an installable row or raise the installable count.
            if (update.IsBrowseOnly)
            {
                // The build can't be installed directly — surface it on an up-to-date device as a manual download.
                if (match != null && match.Status == DriverUpdateStatus.UpToDate)
                {
                    match.Status = DriverUpdateStatus.Outdated;
                    match.IsBrowseOnly = true;
                    match.NewVersion = update.NewVersion;
                    match.UpdateTitle = update.UpdateTitle + " — download from manufacturer";
                    match.UpdateSizeBytes = update.UpdateSizeBytes;
                    manual++; // counted as a manual download (its own count), NEVER installed
                }
                continue;
            }

            // The WU entry itself becomes the listed row, so TotalDrivers grows by one for every
            // unmatched update.
            if (match == null)
            {
                // No installed device matched — list the WU entry itself as an update.
                update.Status = DriverUpdateStatus.UpdateAvailable;
                installedDrivers.Add(update);
                installable++;
            }
            else if (match.Status != DriverUpdateStatus.UpdateAvailable &&
                     match.Status != DriverUpdateStatus.VendorDriverAvailable)
            {
                // This is reached only when the device isn't already UpdateAvailable or
                // VendorDriverAvailable. When two WU entries share a device, the first one wins
                // and later ones are ignored.
                match.NewVersion = update.NewVersion;
                match.NewDriverDate = update.NewDriverDate;
                match.UpdateTitle = update.UpdateTitle;
                match.UpdateSizeBytes = update.UpdateSizeBytes;
                match.WuUpdateObject = update.WuUpdateObject;
                if (match.IsProviderSwap)
                {
                    // Generic Microsoft driver while a vendor one exists → vendor swap.
                    match.Status = DriverUpdateStatus.VendorDriverAvailable;
                    vendorSwaps++;
                }
                else
                {
                    match.Status = DriverUpdateStatus.UpdateAvailable;
                    installable++;
                }
            }
        }

        // NVIDIA GPU driver back-check: ask NVIDIA's driver API directly whether a newer
        // driver exists. A newer driver is reported (with where to get it), never installed.
        // The GPU is matched by hardware-ID prefix VEN_10DE or by the system's GPU name.
        var nvGpu = installedDrivers.FirstOrDefault(d =>
            d.Category == DriverCategory.Display &&
            d.HardwareIds.Any(h => h.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase)) &&
            !d.DeviceName.Contains("Audio", StringComparison.OrdinalIgnoreCase)); // exclude GPU HD audio (its own driver)
        // An empty GPU name (SysInfo not set) makes the name test false. Detection then depends
        // only on the VEN_10DE hardware-ID match.
        var systemGpuName = MainWindow.SysInfo?.GpuName ?? "";
        var isNvidia = nvGpu != null || systemGpuName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);
        // Expose the NVIDIA check outcome and installed version on the scan result.
        string? nvOutcomeStamp = null;
        string? nvInstalledVersionStamp = null;
        try
        {
            if (isNvidia)
            {
                Log("Checking NVIDIA driver API directly...");
                // The system GPU name is preferred for the API lookup. The device name is used
                // only when no system name is available.
                var name = string.IsNullOrEmpty(systemGpuName) ? (nvGpu?.DeviceName ?? "") : systemGpuName;
                var nvc = await MainWindow.NvidiaSvc.CheckGpuDriverAsync(name, ct);
                nvOutcomeStamp = nvc.Outcome.ToString();
                nvInstalledVersionStamp = nvc.InstalledVersion;
                var installedNvidia = nvGpu
                    ?? installedDrivers.FirstOrDefault(d =>
                        d.Category == DriverCategory.Display &&
                        d.DeviceName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) &&
                        !d.DeviceName.Contains("Audio", StringComparison.OrdinalIgnoreCase));
                // A device already UpdateAvailable or Outdated, from WU or a browse-only entry,
                // keeps its existing title and version. The NVIDIA result then does not overwrite
                // it.
                if (nvc.Outcome == NvidiaDriverService.NvCheckOutcome.UpdateAvailable
                    && nvc.Update != null
                    && installedNvidia != null &&
                    installedNvidia.Status != DriverUpdateStatus.UpdateAvailable &&
                    installedNvidia.Status != DriverUpdateStatus.Outdated)
                {
                    installedNvidia.NewVersion = nvc.Update.Version;
                    var sys = DetectOemSystem();
                    installedNvidia.Status = DriverUpdateStatus.Outdated;
                    // Both install flags are cleared, so the row is a notice that points elsewhere
                    // and Apply has nothing to install.
                    installedNvidia.IsNvidiaDirectUpdate = false; // manufacturer redirect — NEVER a download-and-install
                    installedNvidia.IsBrowseOnly = false;
                    if (sys.IsLaptop)
                    {
                        installedNvidia.UpdateTitle = $"NVIDIA v{nvc.Update.Version} available — but on laptops prefer your manufacturer's validated driver" +
                                                      (string.IsNullOrEmpty(sys.Manufacturer) ? "" : $" ({sys.Manufacturer})");
                        // An unrecognised or empty manufacturer falls back to the NVIDIA download
                        // page (see OemSupportUrl).
                        installedNvidia.ManufacturerUrlOverride = OemSupportUrl(sys.Manufacturer);
                        Log($"  NVIDIA v{nvc.Update.Version} available, but OEM laptop ({sys.Manufacturer}) — flagged manufacturer-check.");
                    }
                    else
                    {
                        installedNvidia.UpdateTitle = $"NVIDIA {nvc.Update.Name} v{nvc.Update.Version} ({nvc.Update.FileSize}) — WHQL. " +
                            "Install it from the NVIDIA App or nvidia.com/drivers.";
                        Log($"  NVIDIA GPU update: v{nvc.InstalledVersion} → v{nvc.Update.Version} — reported, not installed.");
                    }
                }
                else if (nvc.Outcome == NvidiaDriverService.NvCheckOutcome.CouldNotDetermine)
                {
                    // Reachable but version not comparable — never present as up to date.
                    checkIncomplete = true;
                    incompleteReason ??= "NVIDIA driver version couldn't be verified";
                    Log("  NVIDIA driver version couldn't be verified — not assuming up to date.");
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { Log($"  NVIDIA API check error: {ex.Message}"); if (isNvidia) { checkIncomplete = true; incompleteReason ??= "NVIDIA check failed"; nvOutcomeStamp = NvidiaDriverService.NvCheckOutcome.CouldNotDetermine.ToString(); } }

        // AMD / Intel GPU driver back-check (no public version API):
        // for a non-NVIDIA GPU reported up to date, tell the user we couldn't verify rather than
        // silently reporting the device as up to date.
        if (!isNvidia)
        {
            foreach (var d in installedDrivers.Where(d =>
                d.Category == DriverCategory.Display && d.Status == DriverUpdateStatus.UpToDate))
            {
                bool isAmd = d.HardwareIds.Any(h => h.Contains("VEN_1002", StringComparison.OrdinalIgnoreCase));
                bool isIntel = d.HardwareIds.Any(h => h.Contains("VEN_8086", StringComparison.OrdinalIgnoreCase));
                // Display devices from other vendors are skipped. Without a version check this
                // branch can't say anything about them.
                if (!(isAmd || isIntel)) continue;
                checkIncomplete = true;
                // ??= keeps the first reason that was set. With several AMD/Intel adapters, only
                // the first one's message survives.
                incompleteReason ??= isAmd
                    ? "AMD GPU driver version couldn't be verified (no public API) — check amd.com"
                    : "Intel GPU driver version couldn't be verified (no public API) — check intel.com";
                Log($"  {d.DeviceName}: no public version API — couldn't verify; recommend checking the manufacturer.");
            }
        }

        // Phase 3: Find devices with NO driver and devices Windows flags as broken — both are
        // actionable.
        try
        {
            foreach (var problem in EnumerateProblemDevices())
            {
                // Problem devices already in the list by DeviceId are skipped so they aren't
                // counted twice. Entries with an empty DeviceId are always added.
                if (!string.IsNullOrEmpty(problem.DeviceId) &&
                    installedDrivers.Any(d => string.Equals(d.DeviceId, problem.DeviceId, StringComparison.OrdinalIgnoreCase))) continue;
                installedDrivers.Add(problem);
            }
        }
        catch { checkIncomplete = true; incompleteReason ??= "Couldn't check for devices with missing drivers"; }

        // Surface WHY an update list may be incomplete ("Provide drivers from Microsoft Update"
        // turned off or blocked by policy) instead of silently reporting an empty list as "up to date".
        if (WuDriverSearchDisabled)
        {
            checkIncomplete = true;
            incompleteReason ??= WuDriverSearchBlockedByPolicy
                ? WuSearchBlockedByPolicyReason
                : WuSearchOffReason;
            // Only treat WU as unanswered when it returned nothing.
            if (wuUpdates.Count == 0) wuUnanswered = true;
        }

        // AvailableUpdates follows IsCountableUpdate, not the installable, manual and vendor-swap
        // tallies above. Those tallies only feed the log line.
        var availableUpdates = installedDrivers.Where(d => d.IsCountableUpdate).ToList();
        var result = new DriverScanResult
        {
            InstalledDrivers = installedDrivers,
            AvailableUpdates = availableUpdates,
            ScanTime = DateTime.Now,
            TotalDrivers = installedDrivers.Count,
            UpdatesAvailable = availableUpdates.Count,
            VendorDriversAvailable = installedDrivers.Count(d => d.Status == DriverUpdateStatus.VendorDriverAvailable),
            MissingDrivers = installedDrivers.Count(d => d.Status == DriverUpdateStatus.DriverMissing),
            ProblemDevices = installedDrivers.Count(d => d.Status == DriverUpdateStatus.DeviceProblem),
            CheckIncomplete = checkIncomplete,
            CheckIncompleteReason = incompleteReason,
            WindowsUpdateUnanswered = wuUnanswered,
            NvidiaOutcome = nvOutcomeStamp,
            NvidiaInstalledVersion = nvInstalledVersionStamp
        };

        PendingGamingUpdates = availableUpdates.Count(d => d.IsGamingRelevant && d.Status == DriverUpdateStatus.UpdateAvailable);

        LastScan = result;
        // LastScan is assigned before saving, so SaveScanResult persists this result.
        SaveScanResult();
        // Hand the driver count + scan time to the pending findings.
        PendingFindings.ReportDriverUpdates(result.UpdatesAvailable, result.ScanTime.ToUniversalTime());
        OnScanProgress?.Invoke(3, 3);

        Log($"  Scan complete: {result.TotalDrivers} drivers, {installable} installable" +
            $", {manual} manual download" +
            (vendorSwaps > 0 ? $", {vendorSwaps} vendor driver(s) for generic devices" : "") +
            (result.MissingDrivers > 0 ? $", {result.MissingDrivers} device(s) with NO driver" : "") +
            (result.ProblemDevices > 0 ? $", {result.ProblemDevices} device(s) flagged by Windows" : "") +
            (PendingGamingUpdates > 0 ? $" ({PendingGamingUpdates} gaming-relevant)" : ""));

        return result;
        }
        finally
        {
            // The flag is released on every exit path, including a cancel or exception, so a
            // failed scan never blocks later ones.
            Interlocked.Exchange(ref _isScanning, 0);
        }
    }

    /// <summary>
    /// Manufacturer and Model are never null when built by DetectOemSystem. Both default to empty
    /// strings.
    /// </summary>
    private struct OemSystemInfo
    {
        public bool IsLaptop;
        public string Manufacturer;
        public string Model;
        public OemSystemInfo(bool isLaptop, string manufacturer, string model) { IsLaptop = isLaptop; Manufacturer = manufacturer; Model = model; }
    }

    /// <summary>
    /// Best-effort detection. Each WMI query swallows its own failure, so the worst case is a
    /// desktop verdict with an empty manufacturer and model.
    /// </summary>
    private static OemSystemInfo DetectOemSystem()
    {
        string mfr = "", model = "";
        bool isLaptop = false;
        try
        {
            using (var s = new System.Management.ManagementObjectSearcher("SELECT Manufacturer, Model, PCSystemType FROM Win32_ComputerSystem"))
            foreach (System.Management.ManagementObject o in s.Get())
            {
                using (o) {
                    mfr = o["Manufacturer"]?.ToString()?.Trim() ?? "";
                    model = o["Model"]?.ToString()?.Trim() ?? "";
                    var pcst = o["PCSystemType"];
                    // PCSystemType 2 is the WMI "Mobile" value.
                    if (pcst != null && ushort.TryParse(pcst.ToString(), out var v) && v == 2) isLaptop = true; // 2 = mobile
                }
            }
        }
        catch { }
        try
        {
            // These SMBIOS chassis-type codes count as laptop-class enclosures. Any one match sets
            // isLaptop, and neither query ever sets it back to false.
            var laptopChassis = new HashSet<int> { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 };
            using (var s = new System.Management.ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure"))
            foreach (System.Management.ManagementObject o in s.Get())
            {
                using (o) {
                    if (o["ChassisTypes"] is System.Collections.IEnumerable arr)
                        foreach (var c in arr) if (int.TryParse(c?.ToString(), out var ct) && laptopChassis.Contains(ct)) isLaptop = true;
                }
            }
        }
        catch { }
        return new OemSystemInfo(isLaptop, mfr, model);
    }

    private static string OemSupportUrl(string manufacturer)
    {
        // Matching is case-insensitive substring. "hp" also matches any name containing those two
        // letters, so the order of the tests matters.
        var m = (manufacturer ?? "").ToLowerInvariant();
        if (m.Contains("dell")) return "https://www.dell.com/support/home";
        if (m.Contains("hp") || m.Contains("hewlett")) return "https://support.hp.com/us-en/drivers";
        if (m.Contains("lenovo")) return "https://support.lenovo.com";
        if (m.Contains("asus")) return "https://www.asus.com/support/";
        if (m.Contains("acer")) return "https://www.acer.com/us-en/support";
        if (m.Contains("msi") || m.Contains("micro-star")) return "https://www.msi.com/support";
        if (m.Contains("razer")) return "https://mysupport.razer.com";
        if (m.Contains("samsung")) return "https://www.samsung.com/us/support/";
        return "https://www.nvidia.com/Download/index.aspx";
    }
}
