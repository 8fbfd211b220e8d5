using TelneVia.Models;
using Microsoft.Win32;
using System.IO;
using System.Management;
using System.Security.Cryptography;

namespace TelneVia.Services;

public static class HardwareDetector
{
    // Accepts a saved six-digit pool id or a 16-hex-digit random per-install id.
    internal const string SavedFallbackPattern = @"^UNKNOWN-(\d{6}|[0-9a-f]{16})$";

    /// <summary>
    /// One enumerated video adapter, holding the fields used to pick the reported GPU.
    /// </summary>
    private sealed class GpuCandidate
    {
        public string Name = "";
        public int VramMB;
        public bool HasDisplay;
        public string Vendor = "UNKNOWN";
    }

    /// <summary>
    /// Selects which per-install source ResolveFallbackMachineId consults first.
    /// </summary>
    internal enum FallbackOrder
    {
        SavedFileFirst = 0,
        MachineGuidFirst = 1,
    }

    /// <summary>
    /// Each probe has its own try block, so one failing WMI or registry read leaves only its own
    /// fields at their SystemInfo defaults. The tier is computed last, from whatever was filled in.
    /// </summary>
    public static SystemInfo Detect()
    {
        var info = new SystemInfo();
        string? cpuIdRaw = null;

        // CPU
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, ProcessorId FROM Win32_Processor");
            using var results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                using (obj)
                {
                    // A processor row with no ProcessorId gives "UNKNOWN", not null. cpuIdRaw
                    // stays null only when the query throws or returns no rows, and only null
                    // sends ResolveMachineId straight to the per-install fallback.
                    cpuIdRaw = obj["ProcessorId"]?.ToString() ?? "UNKNOWN";
                    info.CpuName = obj["Name"]?.ToString()?.Trim() ?? "Unknown CPU";
                    info.CpuCores = Convert.ToInt32(obj["NumberOfCores"]);
                    info.CpuLogical = Convert.ToInt32(obj["NumberOfLogicalProcessors"]);
                    // Only the first processor row is used, so on multi-socket machines the core
                    // counts are those of one package.
                    break; // first only
                }
            }
        }
        catch { info.CpuName = "Detection Failed"; }

        // GPU: AdapterRAM int32 overflows above 4 GB (e.g. 13.6 GB reports as 4224 MB).
        // Enumerate ALL adapters and pick a reliable VRAM source.
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, AdapterRAM, CurrentHorizontalResolution, CurrentRefreshRate FROM Win32_VideoController");
            using var results = searcher.Get();
            var candidates = new List<GpuCandidate>();
            var adapterIndex = 0;
            // The refresh rate is checked before the name filter below, so even an adapter with no
            // name can supply it.
            var rateCaptured = false; // capture refresh rate from the first active display adapter

            foreach (ManagementObject obj in results)
            {
                using (obj)
                {
                    // Capture the first active refresh rate — what the user's monitor is
                    // actually running at right now.
                    if (!rateCaptured)
                    {
                        try
                        {
                            var rr = Convert.ToInt32(obj["CurrentRefreshRate"]);
                            // A rate outside 1..499 is ignored and the next adapter gets a chance
                            // to supply one.
                            if (rr > 0 && rr < 500) // sanity bounds — 0 = not reported, 500 is absurd
                            {
                                info.MonitorRefreshRate = rr;
                                rateCaptured = true;
                            }
                        }
                        catch { /* refresh rate not reported — leave at 0 */ }
                    }

                    var name = obj["Name"]?.ToString()?.Trim();
                    // The index still advances for skipped adapters, so it keeps tracking the WMI
                    // enumeration position that GetAccurateVramMB uses for its "000N" lookup.
                    if (string.IsNullOrEmpty(name)) { adapterIndex++; continue; }

                    var ramBytes = obj["AdapterRAM"];
                    // AdapterRAM is in bytes. For example, 2147483648 becomes 2048 MB.
                    var ramMB = ramBytes != null ? (int)(Convert.ToInt64(ramBytes) / (1024 * 1024)) : 0;

                    var wmiHasDisplay = obj["CurrentHorizontalResolution"] != null;

                    // A registry result of 0 means nothing usable was found, so the WMI figure is
                    // used instead.
                    var registryMB = GetAccurateVramMB(adapterIndex, name);
                    var vram = registryMB > 0 ? registryMB : ramMB;

                    candidates.Add(new GpuCandidate
                    {
                        Name = name,
                        VramMB = vram,
                        HasDisplay = wmiHasDisplay,
                        Vendor = DetectVendor(name),
                    });
                    adapterIndex++;
                }
            }

            if (candidates.Count > 0)
            {
                // Vendor priority sorts first, then VRAM, then whether the adapter drives a
                // display. With no candidates, the GPU fields keep their defaults.
                var master = candidates
                    .OrderByDescending(a => VendorPriority(a))
                    .ThenByDescending(a => a.VramMB)
                    .ThenByDescending(a => a.HasDisplay)
                    .First();
                info.GpuName = master.Name;
                info.GpuVramMB = master.VramMB;
                info.GpuVendor = master.Vendor;
            }
        }
        catch { info.GpuName = "Detection Failed"; }

        // RAM
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem");
            using var results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                using (obj)
                {
                    // TotalVisibleMemorySize is in KB. For example, 16777216 KB becomes 16384 MB.
                    info.TotalRamMB = (int)(Convert.ToInt64(obj["TotalVisibleMemorySize"]) / 1024);
                    break;
                }
            }
        }
        catch { }

        // Resolution — guard PresentationCore access since Detect() may be
        // invoked before WPF app resources are initialized (e.g., from tray/auto-optimize path).
        try
        {
            // The values are device-independent pixels, and the cast truncates any fraction.
            info.ScreenWidth = (int)System.Windows.SystemParameters.PrimaryScreenWidth;
            info.ScreenHeight = (int)System.Windows.SystemParameters.PrimaryScreenHeight;
        }
        catch { /* WPF not ready — screen metrics remain at SystemInfo() default */ }

        // Windows version
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A missing key or value leaves an empty string rather than null.
            info.WindowsVersion = key?.GetValue("DisplayVersion")?.ToString() ?? "";
            info.WindowsBuild = key?.GetValue("CurrentBuildNumber")?.ToString() ?? "";
        }
        catch { }

        // Machine ID: CPU raw ID + Motherboard Serial. Firmware placeholder compositions
        // are kept only as LegacyMachineId; MachineId then falls back to a stable
        // per-install id.
        var (machineRaw, legacyRaw) = ResolveMachineId(
            cpuIdRaw,
            ReadBaseboardSerial,
            GetOrCreateFallbackMachineId);
        info.MachineId = machineRaw;
        info.LegacyMachineId = legacyRaw;

        // Laptop / Desktop detection. Two independent signals:
        //   Win32_SystemEnclosure.ChassisTypes — authoritative per SMBIOS spec
        //   Win32_Battery presence             — fallback for non-compliant firmware
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure");
            using var results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                using (obj)
                {
                    // SMBIOS chassis type codes (https://www.dmtf.org/standards/smbios)
                    // 8-12, 14, 18, 21, 30-32 = portable/laptop form factors
                    var chassis = obj["ChassisTypes"] as ushort[];
                    if (chassis != null)
                    {
                        foreach (var c in chassis)
                        {
                            switch (c)
                            {
                                case 8:  // Portable
                                case 9:  // Laptop
                                case 10: // Notebook
                                case 11: // Hand Held
                                case 12: // Docking Station
                                case 14: // Sub-Notebook
                                case 18: // Expansion Chassis
                                case 21: // Peripheral Chassis
                                case 30: // Tablet
                                case 31: // Convertible
                                case 32: // Detachable
                                    info.IsLaptop = true;
                                    break;
                            }
                            // Stops at the first portable chassis code. The outer check at the end
                            // of the loop also stops after the first enclosure that matched.
                            if (info.IsLaptop) break;
                        }
                    }
                }
                if (info.IsLaptop) break;
            }

            // Fallback: if chassis query didn't fire, check for Win32_Battery.
            if (!info.IsLaptop)
            {
                // Runs only when no chassis code marked a laptop. Any Win32_Battery row at all
                // counts as a laptop.
                using var battSearcher = new ManagementObjectSearcher("SELECT BatteryStatus FROM Win32_Battery");
                using var battResults = battSearcher.Get();
                foreach (ManagementObject obj in battResults)
                {
                    using (obj)
                    {
                        info.IsLaptop = true;
                        break;
                    }
                }
            }
        }
        catch { }

        info.Tier = ClassifyTier(info);
        return info;
    }

    // ── MachineId composition ───────────────────────────────────────────
    // A composition that matches a known firmware placeholder would reproduce on a whole
    // fleet, so it is RECORDED as LegacyMachineId only and MachineId is left null.
    internal static (string? MachineId, string? LegacyMachineId) ComposeMachineId(
        string cpuIdRaw, string? baseboardSerial)
    {
        // A null serial is written as "Default", so CPU id "ABC" with no serial composes to
        // "ABC-Default". The match against the placeholder list is exact and case-sensitive.
        var composed = $"{cpuIdRaw}-{baseboardSerial ?? "Default"}";
        var isPlaceholder = MachineIdentity.PlaceholderRawIds
            .Contains(composed, StringComparer.Ordinal);
        // A placeholder yields (null, composed). Any other composition is returned as both ids.
        return isPlaceholder ? (null, composed) : (composed, composed);
    }

    private static string? ReadBaseboardSerial()
    {
        using var baseboardSearcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
        using var baseboardResults = baseboardSearcher.Get();
        foreach (ManagementObject obj in baseboardResults)
        {
            using (obj)
            {
                // Only the first baseboard row is read. A row without a SerialNumber gives null,
                // which ComposeMachineId turns into "Default".
                return obj["SerialNumber"]?.ToString();
            }
        }
        return null;
    }

    // A missing CPU id or an unreadable baseboard serial falls back to the per-install id
    // (saved file first); a placeholder composition prefers the MachineGuid.
    internal static (string? MachineId, string? LegacyMachineId) ResolveMachineId(
        string? cpuIdRaw,
        Func<string?> readBaseboardSerial,
        Func<FallbackOrder, string> fallback)
    {
        // Without a CPU id there is no composition, so LegacyMachineId is null and the saved file
        // is preferred.
        if (cpuIdRaw == null) return (fallback(FallbackOrder.SavedFileFirst), null);
        string? serial;
        // An exception while reading the serial is treated like a missing CPU id. A serial that is
        // merely null still goes on to compose.
        try { serial = readBaseboardSerial(); } catch { return (fallback(FallbackOrder.SavedFileFirst), null); }
        var (machineRaw, legacyRaw) = ComposeMachineId(cpuIdRaw, serial);
        // Only the placeholder case carries a LegacyMachineId out, and it prefers the MachineGuid
        // over a saved random id.
        return machineRaw != null
            ? (machineRaw, null)
            : (fallback(FallbackOrder.MachineGuidFirst), legacyRaw);
    }

    // Test seam.
    internal static string FallbackMachineId() => GetOrCreateFallbackMachineId(FallbackOrder.SavedFileFirst);

    private static string GetOrCreateFallbackMachineId(FallbackOrder order) =>
        ResolveFallbackMachineId(FallbackIdFile(), ReadMachineGuid, PersistFallbackMachineId,
            RecoveryMode.Active, order);

    // Fallback chain, individually testable with injected collaborators:
    //   1. a valid saved fallback id (only when the order is SavedFileFirst);
    //   2. HKLM MachineGuid becomes its own stable raw id;
    //   3. a valid saved fallback id;
    //   4. else a new random id, persisted and returned;
    //   5. if it cannot be persisted: the random id when recovery is inactive, else "".
    internal static string ResolveFallbackMachineId(
        string file,
        Func<string?> readMachineGuid,
        Func<string, string, bool> persist,
        bool recoveryActive,
        FallbackOrder order)
    {
        string? saved = null;
        try
        {
            if (File.Exists(file))
            {
                var text = File.ReadAllText(file).Trim();
                // Saved content that does not fully match the pattern, after trimming, is treated
                // as no saved id.
                if (System.Text.RegularExpressions.Regex.IsMatch(text, SavedFallbackPattern))
                    saved = text;
            }
        }
        catch
        {
            // corrupt/unreadable saved id — treated as absent, never crashes.
        }

        // MachineGuidFirst lets a durable MachineGuid win over a saved random id.
        if (order == FallbackOrder.SavedFileFirst && saved != null)
            return saved;
        string? guid;
        try { guid = readMachineGuid(); } catch { guid = null; }
        var guidId = MachineGuidRawId(guid);
        if (guidId != null)
            return guidId;
        if (saved != null) return saved;
        // Eight random bytes give 16 lowercase hex digits, which is the form SavedFallbackPattern
        // accepts on the next read.
        var random = "UNKNOWN-" + Convert.ToHexString(
            RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        // An id that could not be saved is returned only when recovery is inactive. Otherwise the
        // result is "", so no unsaved random id is handed out as if it were stable.
        return persist(file, random) ? random : (recoveryActive ? "" : random);
    }

    // A registry value is an identity only when it is a valid, non-empty GUID string;
    // the raw id uses the canonical lowercase D form behind a namespace prefix.
    internal static string? MachineGuidRawId(string? value)
    {
        // Surrounding whitespace is trimmed. Unparsable text and the all-zero GUID both give null,
        // so they fall through to the saved or random id.
        if (!Guid.TryParse(value?.Trim(), out var guid) || guid == Guid.Empty) return null;
        // For example, "{AB12...}" becomes "MG-ab12..." in lowercase, with no braces.
        return "MG-" + guid.ToString("D").ToLowerInvariant();
    }

    private static string? ReadMachineGuid()
    {
        // HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, read from the 64-bit view.
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A value of any non-string registry type reads as null.
            return key?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }

    private static string FallbackIdFile() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BRUTAL", "machine_fallback.txt");

    // Explicit recovery suppression gates the write; false routes the caller to the
    // in-memory guard.
    private static bool PersistFallbackMachineId(string file, string id)
    {
        // A suppressed writer returns false without touching the disk.
        if (RecoveryMode.Suppressed(RecoveryWriter.MachineFallbackPersist)) return false;
        try
        {
            // The folder under LocalApplicationData may not exist yet on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, id);
            return true;
        }
        catch { return false; }
    }

    private static string DetectVendor(string name)
    {
        if (string.IsNullOrEmpty(name)) return "UNKNOWN";
        if (name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) return "NVIDIA";
        if (name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Radeon", StringComparison.OrdinalIgnoreCase)) return "AMD";
        if (name.Contains("Intel", StringComparison.OrdinalIgnoreCase)) return "Intel";
        return "UNKNOWN";
    }

    // Vendor priority is primary so discrete GPUs outrank integrated graphics even
    // if the iGPU reports higher VRAM (iGPU pulls 16 GB shared — would dominate).
    // Secondary = VRAM, tertiary = HasDisplay.
    private static int VendorPriority(GpuCandidate g) => g.Vendor switch
    {
        "NVIDIA" => 3,
        "AMD" => IsAmdIntegrated(g.Name) ? 1 : 3,
        "Intel" => g.Name.Contains("Arc", StringComparison.OrdinalIgnoreCase) ? 3 : 1,
        _ => 0,
    };

    // Heuristic: iGPU names carry "Graphics" or "Vega" in the name.
    // dGPU names embed "RX" or "FirePro" or "Radeon Pro".
    private static bool IsAmdIntegrated(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Discrete markers are checked first, so a name containing both "RX" and "Vega" counts as
        // discrete. A name with no marker also counts as discrete.
        if (name.Contains("RX", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("FirePro", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Radeon Pro", StringComparison.OrdinalIgnoreCase)) return false; // discrete
        if (name.Contains("Vega", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Graphics", StringComparison.OrdinalIgnoreCase)) return true; // iGPU
        return false;
    }

    /// <summary>
    /// Reads real GPU VRAM from registry HardwareInformation.qwMemorySize (qword bytes).
    /// Primary: match this adapter by DriverDesc/AdapterString against WMI Name (case-insensitive,
    /// punctuation-stripped) — avoids the trap where registry 00N key shifts after driver reinstall.
    /// Fallback: direct 00N lookup, then iterate all subkeys. Qword-first, dword fallback.
    /// </summary>
    private static int GetAccurateVramMB(int adapterIndex, string gpuName)
    {
        try
        {
            using var hklm = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (hklm == null) return 0;

            // Subkey names are zero-padded 4-digit: "0000", "0001", ...
            var subkeys = new List<string>();
            foreach (var name in hklm.GetSubKeyNames())
            {
                // Only numeric subkey names are kept. Non-numeric entries under the class key are
                // not adapter instances.
                if (int.TryParse(name, out _)) subkeys.Add(name);
            }

            // Pass 1: match by driver name (stable across driver reinstalls).
            var target = NormalizeName(gpuName);
            // An empty target would match every key through Contains(""), so pass 1 is skipped
            // when the name normalizes to nothing.
            if (target.Length > 0)
            {
                foreach (var sk in subkeys)
                {
                    try
                    {
                        using var mon = hklm.OpenSubKey(sk);
                        if (mon == null) continue;
                        var driverDesc = mon.GetValue("DriverDesc") as string
                            ?? mon.GetValue("HardwareInformation.AdapterString") as string
                            ?? "";
                        var normalized = NormalizeName(driverDesc);
                        // Skipped for the same reason: an empty description would be contained in
                        // any target.
                        if (normalized.Length == 0) continue;
                        // Substring match either direction — WMI Name may append a codename
                        // that's not in DriverDesc (e.g., "NVIDIA GeForce RTX 5090 FE" vs DriverDesc "NVIDIA GeForce RTX 5090")
                        if (normalized == target || normalized.Contains(target) || target.Contains(normalized))
                        {
                            var vramMB = ReadVramFromKey(mon);
                            // A matching key with no VRAM value does not end the search. Later
                            // matches and the other passes still run.
                            if (vramMB > 0) return vramMB;
                        }
                    }
                    catch { }
                }
            }

            // Pass 2: direct 00N index (fragile after reinstalls but fine as backup)
            if (adapterIndex >= 0 && adapterIndex <= 9)
            {
                try
                {
                    using var primary = hklm.OpenSubKey(adapterIndex.ToString("D4"));
                    if (primary != null)
                    {
                        var vramMB = ReadVramFromKey(primary);
                        if (vramMB > 0) return vramMB;
                    }
                }
                catch { }
            }

            // Pass 3: scan ALL subkeys, return first with reasonable VRAM
            foreach (var sk in subkeys)
            {
                try
                {
                    using var mon = hklm.OpenSubKey(sk);
                    if (mon == null) continue;
                    var vramMB = ReadVramFromKey(mon);
                    if (vramMB > 0) return vramMB;
                }
                catch { }
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Reads VRAM from a pre-opened registry key. Prefers HardwareInformation.qwMemorySize
    /// (qword, supports >4 GB). Falls back to HardwareInformation.MemorySize (binary dword or qword).
    /// </summary>
    private static int ReadVramFromKey(Microsoft.Win32.RegistryKey adapterKey)
    {
        var qwVal = adapterKey.GetValue("HardwareInformation.qwMemorySize");
        // The result is in whole MB. For example, 17179869184 bytes becomes 16384.
        if (qwVal is long qw && qw > 0)
            return (int)(qw / (1024 * 1024));

        // Some drivers (AMD) store qwMemorySize as REG_BINARY (byte[]) instead of REG_QWORD.
        if (qwVal is byte[] qwBytes && qwBytes.Length >= 8)
        {
            // The first eight bytes are read in machine byte order, and any trailing bytes are
            // ignored.
            long qwFromBytes = BitConverter.ToInt64(qwBytes, 0);
            if (qwFromBytes > 0)
                return (int)(qwFromBytes / (1024 * 1024));
        }

        var dwVal = adapterKey.GetValue("HardwareInformation.MemorySize");
        if (dwVal is byte[] bb && bb.Length >= 4)
        {
            // Handle both dword (4 bytes) and qword-as-bytes (8 bytes) cases
            long val = (bb.Length >= 8) ? BitConverter.ToInt64(bb, 0) : BitConverter.ToUInt32(bb, 0);
            if (val > 0)
                return (int)(val / (1024 * 1024));
        }
        return 0;
    }

    // Strip punctuation and casing for fuzzy match between WMI Name and DriverDesc.
    // "NVIDIA GeForce RTX 5090" == "NVIDIA GeForce RTX 5090 FE" variants.
    private static string NormalizeName(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s)
        {
            // Only letters and digits survive, in lowercase. For example, "GeForce RTX-4070"
            // becomes "geforcertx4070".
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// A tier needs all three thresholds met at once. For example, 12288 MB VRAM, 32768 MB RAM and
    /// 6 cores fails ULTRA on cores and lands in HIGH. Failed detections leave zeros, which give
    /// LOW.
    /// </summary>
    private static HardwareTier ClassifyTier(SystemInfo info)
    {
        if (info.GpuVramMB >= 10240 && info.TotalRamMB >= 32768 && info.CpuCores >= 8) return HardwareTier.ULTRA;
        if (info.GpuVramMB >= 6144 && info.TotalRamMB >= 16384 && info.CpuCores >= 6) return HardwareTier.HIGH;
        if (info.GpuVramMB >= 2048 && info.TotalRamMB >= 8192 && info.CpuCores >= 4) return HardwareTier.MID;
        return HardwareTier.LOW;
    }
}
