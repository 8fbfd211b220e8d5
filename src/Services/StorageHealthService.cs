using System.Diagnostics;
using System.Text.Json;
using System.IO;

namespace TelneVia.Services;

/// <summary>
/// Detects storage media and health, and optimizes it the way the media actually wants.
///
/// <para>The whole point of the media type is what it tells us <i>not</i> to do. A spinning HDD is
/// the only thing in a computer that benefits from defragmentation — on flash it provides no
/// performance benefit and only adds unnecessary write cycles, so we never defragment anything
/// marked SSD or NVMe. Flash wants ReTrim (TRIM) instead: it lets the drive's controller know which
/// blocks are free so it can do its own wear-levelling.</para>
///
/// <para>Detection is read-only and comes from <c>MSFT_PhysicalDisk</c>, the same authoritative
/// source Windows uses for storage tiering. A partition table letter is mapped to its physical disk
/// through <c>MSFT_Partition</c>.</para>
/// </summary>
public class StorageHealthService
{
    public enum Media { Unknown, HDD, SSD, NVMe, SCM, Removable }

    public class DriveHealth
    {
        public string DriveLetter = "";        // "C:"
        public string VolumeLabel = "";
        public string DriveFormat = "";        // NTFS / exFAT / ReFS…
        public int DiskNumber = -1;

        public Media MediaType = Media.Unknown;
        public bool IsExternalOrRemovable;     // USB / removable — never aggressive-optimized
        public bool IsStorageSpaceOrRaid;      // Storage Spaces / RAID — defrag not appropriate
        public bool IsInternalBus;             // SATA / SAS / ATA / SCSI onboard

        public string Model = "";
        public string BusType = "";            // NVMe / SATA / USB / RAID…
        public string HealthStatus = "";
        public long SizeBytes;
        public long FreeBytes;
        public int? SpindleSpeedRpm;           // informational only — NOT read from SMART
        public bool? TrimEnabled;              // fsutil DisableDeleteNotify: TRIM on (true) / off (false)
        public int? TemperatureC;
        public int? WearPercent;              // 0-100 used
        public long? PowerOnHours;
        public long? ReadErrorsTotal;
        public long? WriteErrorsTotal;
        public long? StartStopCycles;
        public double? FragmentationPercent;
        public string? FragmentationNote;

        /// <summary>True only for internal, non-flash, non-removable, single-disk HDDs — the only
        /// safe target for defragmentation. Everything else gets a TRIM (SSD) or nothing at all.</summary>
        public bool CanDefrag =>
            MediaType == Media.HDD && IsInternalBus && !IsExternalOrRemovable
            && !IsStorageSpaceOrRaid && DiskNumber >= 0;

        /// <summary>SSDs need ReTrim to stay healthy; this is what the optimize action does instead
        /// of a full defragmentation. NVMe included — it's flash and wants the same maintenance.</summary>
        public bool IsFlash => MediaType is Media.SSD or Media.NVMe or Media.SCM;

        public string MediaLabel => MediaType switch
        {
            Media.NVMe => "NVMe SSD",
            Media.SSD => "SSD",
            Media.HDD => SpindleSpeedRpm is > 0 ? $"HDD · {SpindleSpeedRpm} RPM" : "HDD",
            Media.SCM => "Persistent Memory",
            Media.Removable => "Removable",
            _ => "Unknown",
        };

        /// <summary>Short summary of what "Optimize" will actually do, shown before the user runs it.</summary>
        public string OptimizeVerb => CanDefrag
            ? "Defragment" : IsFlash ? "ReTrim (TRIM)" : "Optimize";

        /// <summary>This instance's half of the rule; see <see cref="StorageHealthService.CanRestoreAcross"/>
        /// for why it's judged on the physical disk.</summary>
        public bool CanReceiveRestoreFromDisk(int sourceDiskNumber) => StorageHealthService.CanRestoreAcross(sourceDiskNumber, DiskNumber);

        private bool IsTrimmingFilesystem => DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase)
                                          || DriveFormat.Equals("ReFS", StringComparison.OrdinalIgnoreCase);
        private bool IsKnownNonTrimmingFilesystem => DriveFormat.Equals("exFAT", StringComparison.OrdinalIgnoreCase)
                                                  || DriveFormat.StartsWith("FAT", StringComparison.OrdinalIgnoreCase);

        /// <summary>What this drive suggests about recovering files deleted from it — a ladder, from
        /// "recovery is genuinely plausible" at the absolute top down to "we cannot tell you anything,
        /// so we won't". The bottom rung is the important one: pretending to know what the PC didn't
        /// tell us would be worse than saying nothing.</summary>
        public RecoveryOutlook DeletedFileOutlook => JudgeRecovery().Outlook;

        /// <summary>One line summing up the recovery outlook.</summary>
        public string RecoveryHeadline => DeletedFileOutlook switch
        {
            RecoveryOutlook.Plausible   => "Deleted files here may still be recoverable",
            RecoveryOutlook.VeryUnlikely => "Deleted files here are very unlikely to be recoverable",
            _                           => "We can't tell you either way yet",
        };

        /// <summary>The reasoning behind it, said out loud with its limits.</summary>
        public string RecoveryDetail => JudgeRecovery().Reason;

        /// <summary>How to check the claim for yourself rather than taking it on trust. More useful than
        /// the answer itself for anyone who doesn't fully believe it — reading the TRIM setting is easy,
        /// and so is doubting the result.</summary>
        public string RecoveryVerifyIt =>
            "See it yourself: run  fsutil behavior query DisableDeleteNotify  in an elevated Command Prompt — "
          + "0 means TRIM is on. It reports NTFS and ReFS only, which is exactly why the filesystem matters here.";

        /// <summary>Pure reading of the facts already in here — nothing probed, so it costs nothing to ask.
        /// An HDD is checked before anything else, and the reasoning runs from a drive's own nature down
        /// to setting-dependent readings.</summary>
        private (RecoveryOutlook Outlook, string Reason) JudgeRecovery()
        {
            // Order matters: media facts (HDD, Removable, Unknown) come before bus and filesystem
            // checks, so a USB HDD is judged as an HDD and a removable-type drive is never sent on
            // to the TRIM checks.
            if (MediaType == Media.HDD)
                return (RecoveryOutlook.Plausible,
                    "Nothing erases a deleted file on a spinning disk. Windows unlinks it and the sectors keep "
                  + "their contents until something writes over them, so an undelete tool has a real chance "
                  + "until then — and so would anyone else holding the drive.");

            if (MediaType == Media.Removable)
                return (RecoveryOutlook.Plausible,
                    "Windows doesn't send TRIM to a removable drive, so a deleted file's blocks are never "
                  + "handed back to be erased. Their contents stay until the drive reuses them.");

            if (MediaType == Media.Unknown)
                return (RecoveryOutlook.Undetermined,
                    "Windows didn't report what kind of media " + DriveLetter + " is, and the answer is "
                  + "completely different for flash than for a spinning disk. We'd rather say nothing than pick one.");

            // Reached only by flash on a USB bus or a removable DriveType; the host's TRIM setting
            // is not trusted for these.
            if (IsExternalOrRemovable)
                return (RecoveryOutlook.Plausible,
                    "Many USB and removable attachments don't pass TRIM through to the drive — some do, and we "
                  + "can't tell from here which yours is, because the setting we read is this PC's and not the "
                  + "enclosure's. So a deleted file's blocks may never have been handed back to be erased. We "
                  + "assume the recoverable case here on purpose: that's the assumption that doesn't talk you out "
                  + "of trying.");

            // Checked before the NTFS/ReFS test, so FAT32, exFAT and any "FAT…" name count as
            // known non-TRIM rather than unreadable.
            if (IsKnownNonTrimmingFilesystem)
                return (RecoveryOutlook.Plausible,
                    "TRIM is a feature of the NTFS and ReFS drivers and this volume is " + DriveFormat
                  + ", so Windows sends no TRIM here even though the drive is flash. Deleted blocks keep their "
                  + "contents until they're reused.");

            // An empty DriveFormat, or one we couldn't read, lands here as Undetermined and not as
            // a TRIM reading.
            if (!IsTrimmingFilesystem)
                return (RecoveryOutlook.Undetermined,
                    "We couldn't read what filesystem " + DriveLetter + " uses, and TRIM only applies to NTFS and "
                  + "ReFS — so the delete-notify setting we read may not describe this volume at all.");

            if (TrimEnabled == true)
                return (RecoveryOutlook.VeryUnlikely,
                    "TRIM is on and this is flash: Windows tells the drive which blocks a deleted file freed, "
                  + "and the controller erases them on its own schedule. Undelete tools usually find nothing "
                  + "afterwards — though only the drive knows when it actually erased a given block, so this is "
                  + "a strong expectation and not a guarantee.");

            if (TrimEnabled == false)
                return (RecoveryOutlook.Plausible,
                    "Delete-notify (TRIM) is switched off on this PC, so Windows never tells the drive which "
                  + "blocks a deleted file freed, and the flash keeps their contents until it reuses them. "
                  + "That isn't a misconfiguration on your part — it's simply the state we measured.");

            // Reached when TrimEnabled is null: fsutil couldn't be run or parsed.
            return (RecoveryOutlook.Undetermined,
                "We couldn't read whether delete-notify (TRIM) is on, and on internal flash that single setting "
              + "decides the answer. Guessing either way would be worse than saying nothing.");
        }
    }

    public enum RecoveryOutlook { Undetermined, Plausible, VeryUnlikely }

    /// <summary>A REVERSIBLE backup may be restored onto a drive only when it provably is not the
    /// one the backup was taken from. Restoring across the same disk is circular — it rewrites the
    /// source with a copy of itself, destroying the one thing a backup exists to protect, and if a
    /// file was already lost it bakes that loss into the backup permanently.
    ///
    /// <para>Judged on the physical DISK, never the drive letter: letters move (every external
    /// enclosure appears as E:, the same as a USB stick), so two different letters can be the very
    /// same physical drive. And an unknown disk number (-1) can match nothing — identity that can't
    /// be established has to read as unsafe, never as permission.</para>
    ///
    /// <para>This is the whole of that judgment, so the rule stands in one place rather than being
    /// re-typed at each call site.</para></summary>
    public static bool CanRestoreAcross(int sourceDiskNumber, int destinationDiskNumber)
        => sourceDiskNumber >= 0 && destinationDiskNumber >= 0 && sourceDiskNumber != destinationDiskNumber;

    public event Action<string>? OnLog;
    private void Log(string m) => OnLog?.Invoke(m);

    // ── MSFT_PhysicalDisk enumerations (Microsoft Storage namespace, read-only) ──
    // MediaType: 3 = HDD, 4 = SSD (flash). BusType: 17 = NVMe, 11 = SATA, 7 = USB, 8 = RAID, 16 = SpacesPool.
    // HealthStatus: 0 Healthy, 1 Warning, 2 Unhealthy.
    private const ushort MEDIA_UNSPECIFIED = 0, MEDIA_HDD = 3, MEDIA_SSD = 4, MEDIA_SCM = 5;
    private struct PhysicalDisk
    {
        public int DeviceId; public string FriendlyName;
        public ushort MediaType, BusType, HealthStatus;
        public uint? SpindleSpeed; public ulong Size;
    }

    /// <summary>Probe read of <c>fsutil behavior query DisableDeleteNotify</c>. TRIM (delete notify) is
    /// enabled when every value line that appears reads 0; a single 1 means it is disabled. (The odd
    /// "0 means enabled" convention is fsutil's, and the same for both filesystems, so don't "fix" it.)
    /// Indentation-independent — the qualifier lines are matched wherever they appear. Local and read-only.</summary>
    private bool? QueryTrimEnabled()
    {
        try
        {
            var (code, output) = RunCaptureAsync(WindowsSecurity.SystemExecutable("fsutil.exe"), "behavior query DisableDeleteNotify", 15000).GetAwaiter().GetResult();
            // A nonzero exit code still gets parsed when there is output; only a failed run with
            // nothing printed is treated as unknown.
            if (code != 0 && string.IsNullOrWhiteSpace(output)) return null;
            bool sawNtfs = false, disable = false;
            foreach (var line in output.Split('\n'))
            {
                int eq = line.IndexOf('=');
                // Lines lacking either an '=' or the DisableDeleteNotify name are skipped, so
                // headers and blank lines never count as a reading.
                if (eq < 0 || line.IndexOf("DisableDeleteNotify", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var v = line.Substring(eq + 1).Trim();
                // Any line whose value starts with 1 disables TRIM for the whole result, even if
                // another line reads 0; only lines reading 0 or 1 count as seen.
                if (v.StartsWith("1")) { sawNtfs = true; disable = true; } else if (v.StartsWith("0")) { sawNtfs = true; }
            }
            // Null when no DisableDeleteNotify value line parsed, so an unreadable output reads as
            // "unknown" and never as TRIM off or on.
            return sawNtfs ? !disable : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Scan makes blocking WMI and fsutil calls, so it runs on the thread pool to keep the caller
    /// free.
    /// </summary>
    public Task<List<DriveHealth>> ScanAsync() => Task.Run(Scan);

    // MediaType may come back as a UInt16 or an Int32 depending on the provider/WMI — a direct
    // (ushort) cast would throw on the Int32 form, so convert tolerantly and fall back to a default.
    private static ushort ToU16(object? o, ushort dflt = 0)
    {
        // A null value and a failed conversion (too big, negative, odd type) both yield the
        // default instead of throwing.
        try { return o is null ? dflt : Convert.ToUInt16(o); } catch { return dflt; }
    }

    // Drive letter → disk number, built from MSFT_Partition. Empty if the storage WMI class is unavailable.
    internal Dictionary<char, int> MapLettersToDisks()
    {
        var map = new Dictionary<char, int>();
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage", "SELECT DriveLetter, DiskNumber FROM MSFT_Partition");
            using var rc = s.Get();
            foreach (System.Management.ManagementObject mo in rc)
            {
                using (mo)
                {
                    char letter = '\0';
                    var lp = mo["DriveLetter"];
                    // DriveLetter may arrive as a char or as something convertible to a
                    // one-character string; both are handled.
                    if (lp is char c) letter = c;
                    else if (lp != null && char.TryParse(lp.ToString(), out var c2)) letter = c2;
                    // Partitions with no letter are skipped.
                    if (letter == '\0') continue;
                    int disk = -1; try { disk = Convert.ToInt32(mo["DiskNumber"]); } catch { }
                    // Later partitions of the same letter overwrite earlier ones; negative or
                    // unreadable disk numbers are never stored.
                    if (disk >= 0) map[char.ToUpperInvariant(letter)] = disk;
                }
            }
        }
        catch (Exception ex) { Log("Partition map unavailable: " + ex.Message); }
        return map;
    }

    private Dictionary<int, PhysicalDisk> ReadPhysicalDisks()
    {
        var disks = new Dictionary<int, PhysicalDisk>();
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage",
                "SELECT DeviceId, FriendlyName, MediaType, BusType, HealthStatus, SpindleSpeed, Size FROM MSFT_PhysicalDisk");
            using var rc = s.Get();
            foreach (System.Management.ManagementObject mo in rc)
            {
                using (mo)
                {
                    int id = -1;
                    // Rows whose DeviceId isn't an integer are dropped, because the id is the only
                    // key that joins them to a drive letter.
                    if (!int.TryParse(Convert.ToString(mo["DeviceId"]), out id)) continue;
                    var d = new PhysicalDisk
                    {
                        DeviceId = id,
                        FriendlyName = (Convert.ToString(mo["FriendlyName"]) ?? "").Trim(),
                        MediaType = ToU16(mo["MediaType"]),
                        BusType = ToU16(mo["BusType"]),
                        HealthStatus = ToU16(mo["HealthStatus"], 5),
                    };
                    try { if (mo["SpindleSpeed"] != null) d.SpindleSpeed = Convert.ToUInt32(mo["SpindleSpeed"]); } catch { }
                    try { if (mo["Size"] != null) d.Size = Convert.ToUInt64(mo["Size"]); } catch { }
                    disks[id] = d;
                }
            }
        }
        catch (Exception ex) { Log("PhysicalDisk query unavailable: " + ex.Message); }
        return disks;
    }

    private static string BusName(ushort bus) => bus switch
    {
        1 => "SCSI", 2 => "ATAPI", 3 => "ATA", 4 => "1394", 5 => "SSA", 6 => "Fibre",
        7 => "USB", 8 => "RAID", 9 => "iSCSI", 10 => "SAS", 11 => "SATA", 12 => "SD", 13 => "MMC",
        14 => "Virtual", 15 => "File-Backed Virtual", 16 => "Storage Spaces", 17 => "NVMe", _ => "Unknown",
    };

    private static string HealthName(ushort h) => h switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "Unknown" };

    private List<DriveHealth> Scan()
    {
        var result = new List<DriveHealth>();
        try
        {
            var letterToDisk = MapLettersToDisks();
            var disks = ReadPhysicalDisks();
            foreach (var di in SafeGetFixedDrives())
            {
                var d = new DriveHealth { DriveLetter = di.Name.TrimEnd('\\') };
                try { d.VolumeLabel = di.VolumeLabel ?? ""; } catch { }
                try { d.DriveFormat = di.DriveFormat ?? ""; } catch { }
                try { d.SizeBytes = di.TotalSize; d.FreeBytes = di.AvailableFreeSpace; } catch { }

                // Upper-cased to match the keys MapLettersToDisks stores; an empty name gives
                // '\0', which is never a key.
                char letter = d.DriveLetter.Length > 0 ? char.ToUpperInvariant(d.DriveLetter[0]) : '\0';
                // A letter with no partition mapping keeps DiskNumber -1, which makes CanDefrag
                // false and CanRestoreAcross refuse the drive.
                if (letterToDisk.TryGetValue(letter, out int disk))
                {
                    d.DiskNumber = disk;
                    // A disk number without a matching MSFT_PhysicalDisk row leaves media as
                    // Unknown, and the recovery outlook then reads as Undetermined.
                    if (disks.TryGetValue(disk, out var pd))
                        ApplyDisk(d, pd);
                }

                // Runs after ApplyDisk so a removable drive keeps whatever media type the physical
                // disk reported and only falls back to Removable when that was Unknown.
                if (di.DriveType == DriveType.Removable)
                {
                    d.IsExternalOrRemovable = true;
                    if (d.MediaType == Media.Unknown) d.MediaType = Media.Removable;
                }

                result.Add(d);
            }

            // TRIM is a single machine-wide policy, so read it once and stamp each flash volume — SSD
            // or NVMe — with it rather than shelling fsutil per drive. It's left unset on everything else.
            var trim = QueryTrimEnabled();
            // Only flash volumes get the TRIM reading; on HDD, removable and unknown media
            // TrimEnabled stays null, and JudgeRecovery answers those before it looks at TRIM.
            foreach (var d in result)
                if (d.IsFlash) d.TrimEnabled = trim;
        }
        catch (Exception ex) { Log("Scan error: " + ex.Message); }
        return result;
    }

    /// <summary>
    /// Every fixed/removable volume, each probed in its own guard. One volume that cannot even be
    /// named — a torn-down reparse point, an ejected card, a hub that vanished mid-scan — is a fact
    /// about that volume and must not become a fact about all the others.
    /// </summary>
    private static IEnumerable<DriveInfo> SafeGetFixedDrives()
    {
        DriveInfo[] all;
        try { all = DriveInfo.GetDrives(); }
        catch { yield break; }
        foreach (var di in all)
        {
            bool ok = false;
            try { ok = di.IsReady && (di.DriveType == DriveType.Fixed || di.DriveType == DriveType.Removable); }
            catch { }
            if (ok) yield return di;
        }
    }

    private void ApplyDisk(DriveHealth d, PhysicalDisk pd)
    {
        d.Model = pd.FriendlyName;
        d.BusType = BusName(pd.BusType);
        d.HealthStatus = HealthName(pd.HealthStatus);
        // 0 and uint.MaxValue are treated as "not reported" and leave the RPM unset; e.g. 7200
        // shows as "HDD · 7200 RPM".
        if (pd.SpindleSpeed is { } s && s > 0 && s != uint.MaxValue)
            d.SpindleSpeedRpm = (int)s;

        // MediaType and BusType cascade into internal-vs-external. Marking a USB or RAID disk as
        // internal is the dangerous error here: it would let us consider RAID / USB for defrag.
        d.MediaType = pd.MediaType switch
        {
            MEDIA_HDD => Media.HDD,
            MEDIA_SSD => pd.BusType == 17 ? Media.NVMe : Media.SSD,
            MEDIA_SCM => Media.SCM,
            _ => pd.BusType == 17 ? Media.NVMe : Media.Unknown,
        };

        // USB sets the flag only; CanDefrag also needs IsInternalBus, which bus 7 never sets, so a
        // USB HDD can't be defragmented either way.
        if (pd.BusType == 7) d.IsExternalOrRemovable = true;       // USB
        // Storage Spaces, RAID and virtual disks are excluded from defrag, because the letter does
        // not map to a single spindle.
        if (pd.BusType is 8 or 16 or 14) d.IsStorageSpaceOrRaid = true; // RAID / SpacesPool / Virtual

        // Only SATA, ATA, SAS and SCSI count as internal; NVMe, USB, RAID and unknown buses leave
        // this false, which keeps CanDefrag off.
        d.IsInternalBus = pd.BusType is 11 or 3 or 10 or 1;        // SATA / ATA / SAS / SCSI
    }

    // ── Reliability counters (one read-only PowerShell query) ──
    // TemperatureC / WearPercent / power-on hours are the leading indicators of imminent drive failure.
    // A failing SSD is often still readable (data saves) before it dies — so it can safely be flagged to
    // replace. All read-only `Get-*` cmdlets. Internet never involved.
    /// <summary>One parsed reliability row. A null value means "unknown".</summary>
    private struct Rel
    {
        public int DeviceId;
        public int? Temperature; public int? Wear;
        public long? PowerOnHours; public long? ReadErrors, WriteErrors, StartStop;
    }

    public async Task EnrichReliabilityAsync(List<DriveHealth> drives)
    {
        if (drives.Count == 0) return;
        try
        {
            // 30s: this query round-trips every physical disk through a module import.
            // One read-only Get-StorageReliabilityCounter dump per physical disk, as a single JSON array.
            var (_, o) = await RunCaptureAsync(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" +
                "$ErrorActionPreference='SilentlyContinue';" +
                "$o=@(Get-PhysicalDisk | ForEach-Object { $r=$_ | Get-StorageReliabilityCounter; " +
                "[PSCustomObject]@{DeviceId=$_.DeviceId;Temperature=$r.Temperature;Wear=$r.Wear;PowerOnHours=$r.PowerOnHours;" +
                "ReadErrorsTotal=$r.ReadErrorsTotal;WriteErrorsTotal=$r.WriteErrorsTotal;StartStopCycles=$r.StartStopCycleCount} });" +
                "$o | ConvertTo-Json -Compress -Depth 3\"",
                30000);
            // No output leaves every drive's reliability fields untouched.
            if (string.IsNullOrWhiteSpace(o)) return;
            var map = ParseReliabilityJson(o);
            foreach (var d in drives)
            {
                // Drives with no disk number, or with no matching row, keep their counters null
                // ("unknown").
                if (d.DiskNumber >= 0 && map.TryGetValue(d.DiskNumber, out var r))
                {
                    d.TemperatureC = r.Temperature; d.WearPercent = r.Wear; d.PowerOnHours = r.PowerOnHours;
                    d.ReadErrorsTotal = r.ReadErrors; d.WriteErrorsTotal = r.WriteErrors; d.StartStopCycles = r.StartStop;
                }
            }
        }
        catch (Exception ex) { Log("Reliability counters unavailable: " + ex.Message); }
    }

    /// <summary>Parse the ConvertTo-Json payload of the reliability query into rows keyed
    /// by DeviceId (= DiskNumber). Tolerant by design: ConvertTo-Json emits a bare object instead of a
    /// one-element array when there is exactly one disk, and PowerShell sometimes serializes numeric
    /// Management properties as strings — both shapes are accepted. An empty map means the drives
    /// keep their unset values.</summary>
    private static Dictionary<int, Rel> ParseReliabilityJson(string json)
    {
        var map = new Dictionary<int, Rel>();
        try
        {
            json = json.Trim();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
                foreach (var el in root.EnumerateArray()) Add(map, el);
            else if (root.ValueKind == JsonValueKind.Object)
                Add(map, root);

            static void Add(Dictionary<int, Rel> m, JsonElement el)
            {
                // A row without a usable DeviceId is discarded, since nothing could attach it to a
                // drive.
                if (!TryInt(el, "DeviceId", out int devId)) return;
                var r = new Rel { DeviceId = devId };
                // 0 °C is a probe miss (no thermal sensor exposed), not a reading.
                if (TryInt(el, "Temperature", out int t) && t > 0) r.Temperature = t;
                // Wear is a used-percentage; negative values mean "unsupported".
                if (TryInt(el, "Wear", out int w) && w >= 0) r.Wear = w;
                // Zero power-on hours and zero start/stop cycles are taken as unreported, whereas
                // error counts keep 0 as a real reading.
                if (TryLong(el, "PowerOnHours", out long poh) && poh > 0) r.PowerOnHours = poh;
                if (TryLong(el, "ReadErrorsTotal", out long re) && re >= 0) r.ReadErrors = re;
                if (TryLong(el, "WriteErrorsTotal", out long we) && we >= 0) r.WriteErrors = we;
                if (TryLong(el, "StartStopCycles", out long ss) && ss > 0) r.StartStop = ss;
                // A repeated DeviceId overwrites the earlier row.
                m[devId] = r;
            }
        }
        catch { /* malformed JSON → empty map; caller keeps its defaults */ }
        return map;
    }

    private static bool TryInt(JsonElement el, string name, out int val)
    {
        val = 0;
        if (!el.TryGetProperty(name, out var p)) return false;
        // Out-of-range numbers are clamped instead of rejected; e.g. 5,000,000,000 becomes
        // int.MaxValue.
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out long l)) { val = (int)Math.Clamp(l, int.MinValue, int.MaxValue); return true; }
        if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out int v)) { val = v; return true; }
        return false;
    }

    private static bool TryLong(JsonElement el, string name, out long val)
    {
        val = 0;
        if (!el.TryGetProperty(name, out var p)) return false;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out long l)) { val = l; return true; }
        if (p.ValueKind == JsonValueKind.String && long.TryParse(p.GetString(), out long v)) { val = v; return true; }
        return false;
    }

    // ── Fragmentation analysis (read-only) ──
    // `defrag /A /V` only ANALYZES — it never moves a block. The percentage Windows reports is a GOOD
    // live indicator on a mechanical HDD (it's the literal scattered-extent measure Windows uses).
    // We SHOW it so the tool is seen working; we never defragment flash.
    public async Task AnalyzeFragmentationAsync(DriveHealth d, Action<string>? log = null, System.Threading.CancellationToken ct = default)
    {
        void Out(string m) { log?.Invoke(m); Log(m); }
        try
        {
            // Trims to the bare letter so the ":" added back gives "C:" whether the name was "C:"
            // or "C:\\".
            var letter = d.DriveLetter.TrimEnd(':', '\\');
            Out("Analyzing fragmentation on " + d.DriveLetter + " (read-only)…");
            // 300000 ms = 5 minutes; on timeout the child is killed and whatever output there was
            // still gets parsed.
            var (_, o) = await RunCaptureAsync(WindowsSecurity.SystemExecutable("defrag.exe"), letter + ": /A /V", 300000, ct);
            // May be null, for instance on non-English output; SummarizeDefrag then falls back to
            // defrag's own verdict line.
            d.FragmentationPercent = ExtractFragPercent(o);
            d.FragmentationNote = SummarizeDefrag(o, d);
            if (d.FragmentationPercent is double fp) Out($"  Fragmented: {fp:F0}%");
            Out("  " + d.FragmentationNote);
        }
        catch (Exception ex) { d.FragmentationNote = "Analysis failed."; Out("  Analyze error: " + ex.Message); }
    }

    /// <summary>Pull Windows' "total fragmented" percentage out of `defrag /A /V` output. On English Windows:
    /// "Total fragmented space = 7%". Returns null when it can't be determined. Invariant culture, 0-100 clamp.</summary>
    private static double? ExtractFragPercent(string output)
    {
        try
        {
            foreach (var raw in output.Split('\n'))
            {
                var line = raw.Trim();
                if (line.IndexOf("fragment", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (line.IndexOf('=') < 0) continue;
                int pct = line.IndexOf('%');
                // A '%' at position 0 has no digits before it to read.
                if (pct <= 0) continue;
                int s = pct - 1; string digits = "";
                // Walks left from '%' over digits and dots; "Total fragmented space = 7%" yields
                // "7".
                while (s >= 0 && (char.IsDigit(line[s]) || line[s] == '.')) { digits = line[s] + digits; s--; }
                // A value outside 0–100, or one with no digits at all, moves on to the next line
                // instead of returning.
                if (double.TryParse(digits, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double v) && v >= 0 && v <= 100)
                    return v;
            }
        }
        catch { }
        return null;
    }

    private static string SummarizeDefrag(string output, DriveHealth d)
    {
        // Flash gets this note regardless of what the analysis printed.
        if (d.IsFlash) return "Flash media — fragmentation is irrelevant; ReTrim keeps it fast.";
        if (d.FragmentationPercent is double p)
            return p < 5 ? "Low fragmentation — no defragmentation needed."
                 : p < 10 ? "Moderate fragmentation — defragmenting may help on a spinning disk."
                 : "High fragmentation — defragmenting is recommended for this HDD.";
        // fallback: Windows' own one-line verdict, if the percentage couldn't be parsed
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.IndexOf("You should", StringComparison.OrdinalIgnoreCase) >= 0
             || line.IndexOf("do not need", StringComparison.OrdinalIgnoreCase) >= 0)
                return line;
        }
        return "Analysis complete.";
    }

    /// <summary>Runs the maintenance the media actually wants: ReTrim on flash, a defragmentation on an
    /// internal HDD, and nothing at all on anything else. Returns true when the tool exited cleanly.</summary>
    public async Task<bool> OptimizeAsync(DriveHealth d, Action<string> log, System.Threading.CancellationToken ct = default)
    {
        var letter = d.DriveLetter.TrimEnd(':', '\\');
        // Flash is checked first, so ReTrim runs even on external or RAID-backed flash, which
        // CanDefrag would have refused.
        if (d.IsFlash)
        {
            log("ReTrim on " + d.DriveLetter + " — telling the SSD which blocks are free (the real SSD maintenance).");
            int code = await RunStreamed(WindowsSecurity.SystemExecutable("defrag.exe"), letter + ": /L /U /V", log, ct);
            log(code == 0 ? "ReTrim complete." : $"ReTrim finished (exit {code}).");
            return code == 0;
        }
        if (d.CanDefrag)
        {
            log("Defragmenting " + d.DriveLetter + " — consolidating files on this spinning HDD. This can take a while.");
            int code = await RunStreamed(WindowsSecurity.SystemExecutable("defrag.exe"), letter + ": /D /U /V", log, ct);
            log(code == 0 ? "Defragmentation complete." : $"Defrag finished (exit {code}).");
            return code == 0;
        }
        log("Skipped: " + d.DriveLetter + " is " + d.MediaLabel
            + (d.IsExternalOrRemovable ? " (external/removable)" : d.IsStorageSpaceOrRaid ? " (RAID/Storage Spaces)" : "")
            + " — defragmentation is not appropriate and could only cause wear with no benefit.");
        // A skip returns false, the same as a failed run, so callers can't tell "nothing done"
        // from "tool failed" by the result alone.
        return false;
    }

    // Runs a tool hidden and returns its exit code with stdout and stderr joined. The cancellation
    // registration kills the child, so a blocking wait parked in the thread pool doesn't outlive a cancel.
    private static async Task<(int code, string output)> RunCaptureAsync(string exe, string args, int timeoutMs,
        System.Threading.CancellationToken ct = default)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            WindowsSecurity.ConfinePowerShellModulePath(psi);
            using var p = new Process { StartInfo = psi };
            p.Start();
            // Drain both pipes ASYNCHRONOUSLY — draining is what prevents a full pipe buffer from wedging
            // a chatty child into the timeout.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            // Cancelling kills the whole process tree, which lets the blocked WaitForExit below
            // return.
            using (ct.Register(() => { try { p.Kill(true); } catch { } }))
            {
                await Task.Run(() =>
                {
                    // On timeout the tree is killed; HasExited may then still be false, and the
                    // code stays -1.
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } }
                });
            }
            string so = ""; string se = "";
            try { so = await stdout; } catch { }
            // Guarded separately, so a failed read of one stream cannot forfeit what was read from the other.
            try { se = await stderr; } catch { }

            int code = -1;
            // -1 means the exit code wasn't available: a timeout that hadn't finished dying, or a
            // start failure.
            try { if (p.HasExited) code = p.ExitCode; } catch { }
            // Stdout and stderr are joined with a newline so the line-based parsers see both.
            return (code, so + "\n" + se);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }

    private static async Task<int> RunStreamed(string exe, string args, Action<string> log, System.Threading.CancellationToken ct = default)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            WindowsSecurity.ConfinePowerShellModulePath(psi);
            using var p = new Process { StartInfo = psi };
            void Send(string? data)
            {
                if (string.IsNullOrEmpty(data)) return;
                // NUL characters are stripped before trimming, so a line with only NULs or spaces
                // is not logged.
                var t = data.Replace("\0", "").Trim();
                if (t.Length > 0) log("  " + t);
            }
            p.OutputDataReceived += (_, e) => Send(e.Data);
            p.ErrorDataReceived += (_, e) => Send(e.Data);
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Proper wait — no arbitrary timeout (ReTrim/defrag legitimately take minutes), but
            // tied to the run's CancellationToken so "Stop Everything" aborts it instead of freezing.
            // ct may be non-cancellable (CancellationToken.None) on non-cancellable callers — fine.
            using (ct.Register(() => { try { p.Kill(true); } catch { } }))
            {
                // There is no timeout here; only ct or the child exiting ends the wait.
                await Task.Run(() => p.WaitForExit());
            }
            // ExitCode can throw if the process never started properly; that case is reported as
            // -1.
            try { return p.ExitCode; } catch { return -1; }
        }
        catch (Exception ex)
        {
            log($"  {exe} error: {ex.Message}");
            return -1;
        }
    }

    public static string FormatSize(long b) => b switch
    {
        >= 1099511627776L => $"{b / 1099511627776.0:F2} TB",
        >= 1073741824L => $"{b / 1073741824.0:F1} GB",
        >= 1048576L => $"{b / 1048576.0:F0} MB",
        >= 1024L => $"{b / 1024.0:F0} KB",
        _ => $"{b} B",
    };
}
