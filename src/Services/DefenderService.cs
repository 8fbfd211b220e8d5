/*
 * Reads Microsoft Defender's state (status, hardening preferences, threat history, quarantine) by
 * launching powershell.exe or MpCmdRun.exe and parsing their JSON or text output, and drives
 * scans, signature updates, hardening changes, quarantine restores and threat removal the same
 * way. Status and hardening preferences each sit in a short-lived cache with its own lock and a
 * generation counter, so an invalidation during a query keeps that query's now-stale result out of
 * the cache. A hardening change goes in a fixed order: record the live value first, then write
 * with Set-MpPreference, then re-read to judge the outcome. Revert restores only values on record
 * and then drops those entries. Every access to the record file goes through one static lock, and
 * log text leaves through OnLog.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text.Json;
using TelneVia.Models;

namespace TelneVia.Services
{
    // ─────────── Microsoft Defender (reader + limited control) ───────────
    // Not an antivirus engine of its own: Microsoft Defender knows Defender's state, so we ask it.
    public class DefenderService
    {
        /// <summary>
        /// Guards _statusCache, _statusCacheAtUtc, _statusInFlight and _statusGen together. It is
        /// held only for short bookkeeping and never across an await.
        /// </summary>
        private readonly object _statusGate = new();
        /// <summary>
        /// The same role as _statusGate, for _prefCache, _prefCacheAtUtc, _prefInFlight and
        /// _prefGen.
        /// </summary>
        private readonly object _prefGate = new();

        /// <summary>
        /// A Defender list read (quarantine, threat history) together with whether it actually
        /// came back, so a failed read is not mistaken for an empty list.
        /// </summary>
        public sealed record ListRead<T>(List<T> Items, bool ReadSucceeded);

        /// <summary>
        /// Fires for every log message, including each line of output a streamed PowerShell
        /// command produces.
        /// </summary>
        public event Action<string>? OnLog;

        /// <summary>One pending scan request from a UI tap.</summary>
        public (DefenderScanType Type, string? Path)? PendingScanRequest { get; private set; }

        /// <summary>
        /// These three only store or clear the request; nothing in this class starts a scan from
        /// it. A second request replaces the first rather than queueing behind it.
        /// </summary>
        public void RequestQuickScan() => PendingScanRequest = (DefenderScanType.Quick, null);
        public void RequestCustomScan(string path) => PendingScanRequest = (DefenderScanType.Custom, path);
        public void ClearPendingScan() => PendingScanRequest = null;

        /// <summary>
        /// Subscriber exceptions are swallowed so that a failing log handler cannot abort a scan,
        /// status read or hardening write partway through.
        /// </summary>
        private void Log(string m) { try { OnLog?.Invoke(m); } catch { } }

        /// <summary>
        /// Per-user folder holding the auto-maintenance flag and the hardening record. The
        /// AutoMaintenanceEnabled setter and SaveHardeningDict create it on first write; nothing
        /// creates it up front.
        /// </summary>
        private static readonly string DataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "defender");

        /// <summary>
        /// Holds "1" when auto maintenance is on. Any other content, a missing file, or a read
        /// error reads as off.
        /// </summary>
        private static string AutoMaintainPath => Path.Combine(DataDir, "auto_maintain.txt");
        /// <summary>
        /// A flat JSON object mapping an option Id (such as "pua") to the digit string observed
        /// before that option's first Apply.
        /// </summary>
        private static string HardeningBackupPath => Path.Combine(DataDir, "hardening_backup.json");

        /// <summary>
        /// Defender preferences are cached for a short time; every write invalidates the cache.
        /// </summary>
        private static readonly TimeSpan HardeningCacheTtl = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Set only when a read returned at least one preference. A failed, empty read is therefore
        /// retried on the next call instead of being served for 30 s.
        /// </summary>
        private Dictionary<string, string>? _prefCache;
        /// <summary>
        /// MinValue makes the age check fail until the first successful read has stored a time.
        /// </summary>
        private DateTime _prefCacheAtUtc = DateTime.MinValue;

        /// <summary>In-flight dedup for GetHardeningPrefsAsync, mirroring _statusInFlight.</summary>
        private Task<Dictionary<string, string>>? _prefInFlight;

        /// <summary>
        /// Bumped on every cache invalidation. An in-flight prefs query only writes its result
        /// (in its own finally) when its captured generation still matches — otherwise an
        /// invalidation that landed mid-query would have the cache clobbered with a
        /// now-superseded snapshot.
        /// </summary>
        private int _prefGen;

        /// <summary>The Defender preferences the hardening panel reads in one round-trip.</summary>
        private static readonly string[] HardeningPrefNames = new[]
        {
            "MAPSReporting","SubmitSamplesConsent","PUAProtection",
            "EnableControlledFolderAccess","EnableNetworkProtection",
        };

        /// <summary>True while a known game or Android emulator process is running.</summary>
        public bool IsGameOrEmulatorRunning()
        {
            // Returns at the first name with any running match. GetProcessesByName takes process
            // names without the ".exe" extension.
            foreach (var name in _gameEmuProcs)
            {
                // Starts empty so that the finally block can dispose safely even when
                // GetProcessesByName throws. Each returned Process is disposed whether or not it
                // matched.
                Process[] procs = Array.Empty<Process>();
                try
                {
                    procs = Process.GetProcessesByName(name);
                    if (procs.Length > 0) return true;
                }
                catch { }
                finally { foreach (var p in procs) { try { p.Dispose(); } catch { } } }
            }
            // A name whose query threw is treated as not running, so lookup errors never block a
            // full scan.
            return false;
        }

        /// <summary>
        /// Only RunFullScanAsync consults this list, through IsGameOrEmulatorRunning; quick and
        /// custom scans ignore it.
        /// </summary>
        private static readonly string[] _gameEmuProcs =
        {
            "AndroidEmulatorEn", "aow_exe", "HD-Player", "dnplayer", "Nox", "NoxVMHandle",
            "MEmu", "MEmuHeadless", "LdVBoxHeadless", "MuMuPlayer", "MuMuVMMHeadless",
        };

        /// <summary>
        /// Every type other than Quick and Full, including Custom, reads as "folder scan" in
        /// progress messages.
        /// </summary>
        private static string Friendly(DefenderScanType t) => t switch
        {
            DefenderScanType.Quick => "quick scan",
            DefenderScanType.Full => "full scan",
            _ => "folder scan",
        };

        // ─────────── Hardening baselines (captured-originals model) ───────────
        //
        // The FIRST time a hardening option is applied, the user's actual current value of that
        // Defender preference is recorded in a JSON file under %LOCALAPPDATA%\BRUTAL\defender\.
        // Revert restores that captured value and then removes it from the record, so what
        // BRUTAL captured becomes what it restores. A damaged record file is set aside rather
        // than overwritten, because it holds the only revert baseline.

        private static readonly TimeSpan StatusCacheTtl = TimeSpan.FromSeconds(45);
        /// <summary>
        /// A failed read is kept for only 5 s, so repeated refreshes do not launch PowerShell on
        /// every call, yet a retry comes soon.
        /// </summary>
        private static readonly TimeSpan StatusFailTtl = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The last finished result, successful or not. Its ReadSucceeded flag picks which TTL
        /// GetStatusAsync applies.
        /// </summary>
        private DefenderStatus? _statusCache;
        private DateTime _statusCacheAtUtc = DateTime.MinValue;

        /// <summary>
        /// The query now running. Callers that arrive meanwhile receive this same task. It is
        /// cleared by the query's own finally block or by InvalidateStatusCache.
        /// </summary>
        private Task<DefenderStatus>? _statusInFlight;

        /// <summary>
        /// Incremented by InvalidateStatusCache. Each query captures it at start and writes the
        /// cache only if it is unchanged when the query ends.
        /// </summary>
        private int _statusGen;

        /// <summary>
        /// A Security Center entry whose instanceGuid equals this string is taken as Defender
        /// itself and left out of the third-party list.
        /// </summary>
        private const string DefenderSecurityCenterGuid = "{D68DDC3A-831F-4fae-9E44-DA132C1ACF46}";

        /// <summary>
        /// Static, so every DefenderService instance in the process serializes its reads and writes
        /// of the record file. It does not coordinate with other processes.
        /// </summary>
        private static readonly object CaptureFileGate = new();

        /// <summary>
        /// Persisted as a file, so the setting survives restarts. Neither the getter nor the setter
        /// ever throws.
        /// </summary>
        public bool AutoMaintenanceEnabled
        {
            get
            {
                // Trim accepts a trailing newline; only exactly "1" means on.
                try { return File.Exists(AutoMaintainPath) && File.ReadAllText(AutoMaintainPath).Trim() == "1"; }
                catch { return false; }
            }
            set
            {
                try
                {
                    // The write is best-effort. A failed write is dropped silently, and the getter
                    // keeps reporting the old value.
                    Directory.CreateDirectory(DataDir);
                    File.WriteAllText(AutoMaintainPath, value ? "1" : "0");
                }
                catch { }
            }
        }

        // ─────────── Defender status (read-only) ───────────

        /// <summary>
        /// Defender status, cached for StatusCacheTtl (45 s after a successful read, 5 s after a
        /// failed one); concurrent callers share one in-flight query.
        /// </summary>
        public Task<DefenderStatus> GetStatusAsync()
        {
            // Serves a fresh cache first, then joins or starts one query. Example: after a
            // successful read, calls within the next 45 s get the cached object; after a failed
            // read, only calls within 5 s do.
            lock (_statusGate)
            {
                if (_statusCache != null
                    && DateTime.UtcNow - _statusCacheAtUtc < (_statusCache.ReadSucceeded ? StatusCacheTtl : StatusFailTtl))
                    return Task.FromResult(_statusCache);
                if (_statusInFlight == null)
                {
                    // The generation is captured under the lock so it belongs to the task being
                    // registered. Task.Run moves the PowerShell launch off the caller's thread.
                    int gen = _statusGen;
                    _statusInFlight = Task.Run(() => QueryStatusUncachedAsync(gen));
                }
                // The task can be shared, so concurrent callers receive the very same
                // DefenderStatus instance.
                return _statusInFlight;
            }
        }

        private void InvalidateStatusCache()
        {
            lock (_statusGate)
            {
                // Bumping the generation first makes any running query's finally block skip its
                // write. A read that started before a scan therefore cannot overwrite the
                // post-scan state.
                _statusGen++;
                _statusCache = null;
                // Dropping the task makes the next caller start a fresh query instead of joining
                // the stale one. Callers already awaiting the old task still receive its result.
                _statusInFlight = null;
            }
        }

        /// <summary>
        /// Runs in two independent phases: Defender's own status, then the third-party list. A
        /// failure in the first does not stop the second, and ComputeVerdict runs on whatever was
        /// gathered. ReadSucceeded stays false unless the status JSON parsed as an object.
        /// </summary>
        private async Task<DefenderStatus> QueryStatusUncachedAsync(int gen)
        {
            var status = new DefenderStatus();
            try
            {
                try
                {
                    // The signature timestamp is formatted inside PowerShell, so C# receives a
                    // plain "yyyy-MM-dd HH:mm" string, or "" when Defender reports no last-update
                    // time.
                    const string ps = "Get-MpComputerStatus | Select-Object AMRunningMode,RealTimeProtectionEnabled,AntivirusEnabled,AntispywareEnabled,BehaviorMonitorEnabled,NISEnabled,IsTamperProtected,AntivirusSignatureVersion,AntivirusSignatureAge,AMEngineVersion,AMProductVersion,QuickScanAge,FullScanAge,@{n='SigLastUpdated';e={if($_.AntivirusSignatureLastUpdated){$_.AntivirusSignatureLastUpdated.ToString('yyyy-MM-dd HH:mm')}else{''}}} | ConvertTo-Json -Compress";
                    // On a timeout or launch failure RunPsCaptureAsync returns exit -1, and this
                    // block leaves every field at its default.
                    var (exit, output) = await RunPsCaptureAsync(ps, 20000).ConfigureAwait(false);
                    if (exit == 0 && !string.IsNullOrWhiteSpace(output))
                    {
                        using var doc = JsonDocument.Parse(output);
                        var root = doc.RootElement;
                        // Get-MpComputerStatus yields one object. An array or scalar here leaves
                        // ReadSucceeded false.
                        if (root.ValueKind == JsonValueKind.Object)
                        {
                            status.AmRunningMode = GetStr(root, "AMRunningMode");
                            status.RealTimeProtectionEnabled = GetBool(root, "RealTimeProtectionEnabled");
                            status.AntivirusEnabled = GetBool(root, "AntivirusEnabled");
                            status.AntispywareEnabled = GetBool(root, "AntispywareEnabled");
                            status.BehaviorMonitorEnabled = GetBool(root, "BehaviorMonitorEnabled");
                            status.NisEnabled = GetBool(root, "NISEnabled");
                            status.IsTamperProtected = GetBool(root, "IsTamperProtected");
                            status.SignatureVersion = GetStr(root, "AntivirusSignatureVersion");
                            // GetInt turns a missing or non-numeric age into -1, which keeps "not
                            // reported" distinct from 0 days.
                            status.SignatureAgeDays = GetInt(root, "AntivirusSignatureAge");
                            status.EngineVersion = GetStr(root, "AMEngineVersion");
                            status.ProductVersion = GetStr(root, "AMProductVersion");
                            status.QuickScanAgeDays = GetInt(root, "QuickScanAge");
                            status.FullScanAgeDays = GetInt(root, "FullScanAge");
                            status.SignatureLastUpdated = GetStr(root, "SigLastUpdated");
                            // Set only after every field was assigned, and only on this path.
                            // Every other outcome leads ComputeVerdict to report Unknown.
                            status.ReadSucceeded = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("Defender status read failed: " + ex.Message);
                }

                try
                {
                    // Runs whether or not the first phase succeeded, so the product list is stored
                    // even when the verdict ends up Unknown.
                    var (products, readOk) = await ReadThirdPartyAvAsync().ConfigureAwait(false);
                    status.ThirdPartyProducts = products;
                    status.ThirdPartyQueryFailed = !readOk;
                }
                catch
                {
                    // An exception counts the same as a failed PowerShell run: the list is
                    // unknown, not empty. ComputeVerdict then says Unconfirmed rather than Needs
                    // attention.
                    status.ThirdPartyQueryFailed = true;
                }
                // The first product reporting itself on, in the order the query returned them. It
                // is null when none is on, which is what ComputeVerdict tests.
                status.ThirdPartyAvName = status.ThirdPartyProducts.FirstOrDefault(a => a.IsEnabled)?.Name;
                ComputeVerdict(status);
            }
            finally
            {
                lock (_statusGate)
                {
                    // If an invalidation happened since this query started, neither the cache nor
                    // _statusInFlight is touched, because the in-flight slot now belongs to a
                    // newer query or is empty.
                    if (gen == _statusGen)
                    {
                        _statusCache = status;
                        _statusCacheAtUtc = DateTime.UtcNow;
                        _statusInFlight = null;
                    }
                }
            }
            // This query's awaiters still get its result even when the cache rejected it.
            return status;
        }

        /// <summary>Synchronous Defender status read straight from WMI.</summary>
        public DefenderStatus GetStatus()
        {
            // The WMI route, without PowerShell. It blocks the caller and neither reads nor fills
            // the status cache. SignatureLastUpdated is not filled here, unlike the PowerShell
            // route.
            var status = new DefenderStatus();
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    new ManagementScope(@"\\.\root\Microsoft\Windows\Defender"),
                    new ObjectQuery("SELECT * FROM MSFT_MpComputerStatus")))
                {
                    // Only the first MSFT_MpComputerStatus instance is used; the break leaves the
                    // loop once it is read.
                    foreach (ManagementBaseObject mo in searcher.Get())
                    {
                        using (mo)
                        {
                            status.RealTimeProtectionEnabled = ToBool(mo["RealTimeProtectionEnabled"]);
                            status.AntivirusEnabled = ToBool(mo["AntivirusEnabled"]);
                            status.AntispywareEnabled = ToBool(mo["AntispywareEnabled"]);
                            status.BehaviorMonitorEnabled = ToBool(mo["BehaviorMonitorEnabled"]);
                            status.NisEnabled = ToBool(mo["NISEnabled"]);
                            status.IsTamperProtected = ToBool(mo["IsTamperProtected"]);
                            // Null WMI values become "", so these string fields never hold null.
                            status.AmRunningMode = mo["AMRunningMode"]?.ToString() ?? "";
                            status.SignatureVersion = mo["AntivirusSignatureVersion"]?.ToString() ?? "";
                            status.SignatureAgeDays = ToInt(mo["AntivirusSignatureAge"]);
                            status.EngineVersion = mo["AMEngineVersion"]?.ToString() ?? "";
                            status.ProductVersion = mo["AMProductVersion"]?.ToString() ?? "";
                            status.QuickScanAgeDays = ToInt(mo["QuickScanAge"]);
                            status.FullScanAgeDays = ToInt(mo["FullScanAge"]);
                            status.ReadSucceeded = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Defender WMI status read failed: " + ex.Message);
            }

            try
            {
                // The same Security Center AntiVirusProduct class that ReadThirdPartyAvAsync
                // queries through PowerShell.
                using (var searcher = new ManagementObjectSearcher(
                    new ManagementScope(@"\\.\root\SecurityCenter2"),
                    new ObjectQuery("SELECT displayName,instanceGuid,productState FROM AntiVirusProduct")))
                {
                    foreach (ManagementBaseObject mo in searcher.Get())
                    {
                        using (mo)
                        {
                            // A missing productState becomes -1 from ToInt, which casts to
                            // 0xFFFFFFFF. That decodes to scanner byte 0xFF (not enabled) and
                            // definitions byte 0xFF (not up to date).
                            var entry = OtherAntivirusEntry(
                                mo["displayName"]?.ToString() ?? "",
                                mo["instanceGuid"]?.ToString(),
                                (uint)ToInt(mo["productState"]));
                            if (entry != null)
                                status.ThirdPartyProducts.Add(entry);
                        }
                    }
                }
            }
            catch
            {
                // Marks the list as unknown. Entries added before the failure stay in
                // ThirdPartyProducts.
                status.ThirdPartyQueryFailed = true;
            }
            status.ThirdPartyAvName = status.ThirdPartyProducts.FirstOrDefault(a => a.IsEnabled)?.Name;
            ComputeVerdict(status);
            return status;
        }

        /// <summary>
        /// Accepts a real bool or text that parses as one, such as "True". Null or anything else
        /// gives false.
        /// </summary>
        private static bool ToBool(object? o) =>
            o is bool b ? b : o != null && bool.TryParse(o.ToString(), out var parsed) && parsed;

        /// <summary>
        /// -1 stands for absent or unreadable. Convert.ToInt32 handles boxed numbers, and the
        /// fallback parses text. A value beyond Int32's range fails both and also becomes -1.
        /// </summary>
        private static int ToInt(object? o)
        {
            if (o == null) return -1;
            try { return Convert.ToInt32(o); }
            catch { return int.TryParse(o.ToString(), out var n) ? n : -1; }
        }

        /// <summary>
        /// Three outcomes: (empty, false) when PowerShell failed or the output didn't parse;
        /// (empty, true) when nothing is registered; otherwise the non-Defender products with true.
        /// </summary>
        private async Task<(List<ThirdPartyAv> Products, bool ReadOk)> ReadThirdPartyAvAsync()
        {
            var list = new List<ThirdPartyAv>();
            // The script's catch turns a CIM error into exit 3, so a failed query stays distinct
            // from an empty result, which prints nothing and exits 0.
            const string ps = "try { Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct -ErrorAction Stop | Select-Object displayName,instanceGuid,productState | ConvertTo-Json -Compress } catch { exit 3 }";
            var (exit, output) = await RunPsCaptureAsync(ps, 12000).ConfigureAwait(false);
            if (exit != 0)
                return (list, false);
            if (string.IsNullOrWhiteSpace(output))
                return (list, true);
            try
            {
                using var doc = JsonDocument.Parse(output);
                var root = doc.RootElement;
                if (root.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                    return (list, true);
                // ConvertTo-Json emits a bare object for one product and an array for several, so
                // a single object is wrapped to share one loop.
                foreach (var el in root.ValueKind == JsonValueKind.Array ? root.EnumerateArray() : (IEnumerable<JsonElement>)new[] { root })
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    // GetInt gives -1 for a missing productState, which decodes exactly as in
                    // GetStatus: scanner and definitions bytes both 0xFF.
                    var entry = OtherAntivirusEntry(GetStr(el, "displayName"), GetStr(el, "instanceGuid"), (uint)GetInt(el, "productState"));
                    if (entry != null) list.Add(entry);
                }
            }
            catch
            {
                return (list, false);
            }
            return (list, true);
        }

        /// <summary>
        /// A Security Center antivirus entry that is not Defender itself, decoded from its
        /// productState (scanner byte 0x10/0x11 = on, definitions byte 0 = up to date).
        /// </summary>
        internal static ThirdPartyAv? OtherAntivirusEntry(string displayName, string? instanceGuid, uint productState)
        {
            string name = (displayName ?? "").Trim();
            // A blank or whitespace-only name is dropped before any other check.
            if (name.Length == 0) return null;
            // Defender is recognised by its Security Center GUID or by any of three display names,
            // so it never counts as another antivirus.
            if (string.Equals(instanceGuid?.Trim(), DefenderSecurityCenterGuid, StringComparison.OrdinalIgnoreCase))
                return null;
            if (name.Equals("Windows Defender", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Microsoft Defender Antivirus", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Microsoft Defender", StringComparison.OrdinalIgnoreCase))
                return null;
            // Worked example: productState 0x061100 gives scanner (0x061100 >> 8) & 0xFF = 0x11,
            // which is enabled, and definitions 0x00, which is up to date. 0x060110 gives scanner
            // 0x01, off, and definitions 0x10, not up to date.
            int scanner = (int)((productState >> 8) & 0xFF);
            int definitions = (int)(productState & 0xFF);
            return new ThirdPartyAv
            {
                Name = name,
                RawProductState = productState,
                IsEnabled = scanner == 0x10 || scanner == 0x11,
                IsUpToDate = definitions == 0,
            };
        }

        /// <summary>
        /// A case-insensitive substring match, so any running-mode text containing "passive"
        /// counts.
        /// </summary>
        internal static bool IsPassive(DefenderStatus s) =>
            s.AmRunningMode.IndexOf("passive", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Builds the clause that ComputeVerdict appends to its messages. There it is reached only
        /// when no product reports itself on, so every listed product is off.
        /// </summary>
        internal static string OtherAntivirusFact(DefenderStatus s)
        {
            if (s.ThirdPartyQueryFailed)
                return "Windows Security's list of other antivirus products couldn't be read";
            // Example: two registered products, both off, give "2 other antivirus products are
            // registered with Windows Security, none reporting itself on".
            var off = s.ThirdPartyProducts.Where(a => !a.IsEnabled).Select(a => a.Name).ToList();
            return off.Count switch
            {
                0 => "no other antivirus is registered with Windows Security",
                1 => off[0] + " is registered with Windows Security but reports itself off",
                _ => $"{off.Count} other antivirus products are registered with Windows Security, none reporting itself on",
            };
        }

        /// <summary>
        /// A failed read is reported as Unknown, never as "Protected".
        /// </summary>
        internal static void ComputeVerdict(DefenderStatus s)
        {
            if (!s.ReadSucceeded)
            {
                s.Verdict = DefenderVerdict.Unknown;
                s.VerdictHeadline = "Status unavailable";
                s.VerdictDetail = "Couldn't read Defender status on this PC. Open Windows Security to check.";
                return;
            }
            // Checks run in a fixed order: read failed gives Unknown; real-time on and not passive
            // gives Protected; another product on gives ProtectedByThirdParty; product list
            // unreadable gives Unconfirmed; otherwise AttentionNeeded. Example: real-time on but
            // mode passive, no product on, list read fine → AttentionNeeded with "passive mode" in
            // the detail.
            bool passive = IsPassive(s);
            if (s.RealTimeProtectionEnabled && !passive)
            {
                s.Verdict = DefenderVerdict.Protected;
                s.VerdictHeadline = "Protected";
                s.VerdictDetail = s.ThirdPartyAvName != null
                    ? "Microsoft Defender real-time protection is on. " + s.ThirdPartyAvName + " is also installed."
                    : "Microsoft Defender real-time protection is on.";
                return;
            }
            // Reached when Defender is off or passive. A product reporting itself on accounts for
            // that, so both headlines read "Protected".
            if (s.ThirdPartyAvName != null)
            {
                s.Verdict = DefenderVerdict.ProtectedByThirdParty;
                s.VerdictHeadline = "Protected";
                s.VerdictDetail = passive
                    ? "Protected by " + s.ThirdPartyAvName + " — Microsoft Defender is in passive mode, which is correct."
                    : "Protected by " + s.ThirdPartyAvName + " — Microsoft Defender's real-time protection is off, which is expected while another antivirus is on.";
                return;
            }
            string defenderState = passive
                ? "Microsoft Defender is in passive mode"
                : "Microsoft Defender real-time protection is off";
            // With no product on and the list itself unknown, the code cannot tell whether the PC
            // is covered, so it neither claims Protected nor Needs attention.
            if (s.ThirdPartyQueryFailed)
            {
                s.Verdict = DefenderVerdict.Unconfirmed;
                s.VerdictHeadline = "Couldn't confirm";
                s.VerdictDetail = defenderState + ", and " + OtherAntivirusFact(s)
                    + ", so it is not known whether another antivirus is protecting this PC. Open Windows Security to check.";
                return;
            }
            s.Verdict = DefenderVerdict.AttentionNeeded;
            s.VerdictHeadline = "Needs attention";
            s.VerdictDetail = defenderState + ", and " + OtherAntivirusFact(s)
                + ". Open Windows Security to turn real-time protection back on.";
        }

        // ─────────── Scanning & definitions ───────────

        public Task<bool> RunQuickScanAsync(IProgress<string>? progress, CancellationToken ct) =>
            RunScanAsync(DefenderScanType.Quick, null, progress, ct);

        /// <summary>
        /// The path is not checked here. RunScanAsync escapes it into a single-quoted PowerShell
        /// string.
        /// </summary>
        public Task<bool> RunCustomScanAsync(string path, IProgress<string>? progress, CancellationToken ct) =>
            RunScanAsync(DefenderScanType.Custom, path, progress, ct);

        /// <summary>
        /// Only full scans are held back while a game or emulator runs. A call refused here reports
        /// a message and returns false without launching anything.
        /// </summary>
        public async Task<bool> RunFullScanAsync(IProgress<string>? progress, CancellationToken ct)
        {
            if (IsGameOrEmulatorRunning())
            {
                progress?.Report("Full scan paused — a game or emulator is running. Run it when you're done playing.");
                return false;
            }
            return await RunScanAsync(DefenderScanType.Full, null, progress, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true only for exit code 0 without cancellation. Every failure is reported
        /// through progress rather than thrown.
        /// </summary>
        private async Task<bool> RunScanAsync(DefenderScanType type, string? path, IProgress<string>? progress, CancellationToken ct)
        {
            string scanType = type switch
            {
                DefenderScanType.Quick => "QuickScan",
                DefenderScanType.Full => "FullScan",
                _ => "CustomScan",
            };
            // Example: the path C:\it's becomes -ScanPath 'C:\it''s'. The whole command is then
            // placed in the double-quoted -Command argument by RunPsStreamAsync.
            string cmd = type == DefenderScanType.Custom
                ? "Start-MpScan -ScanType CustomScan -ScanPath '" + EscapePs(path ?? "") + "'"
                : "Start-MpScan -ScanType " + scanType;
            progress?.Report("Starting " + Friendly(type) + "… this can take a few minutes.");
            try
            {
                // 60 minutes for a full scan, 15 minutes otherwise. On timeout RunPsStreamAsync
                // kills PowerShell and returns its exit code or -1.
                int timeoutMs = type == DefenderScanType.Full ? 3600000 : 900000;
                int exit = await RunPsStreamAsync(cmd, progress, ct, timeoutMs).ConfigureAwait(false);
                // Invalidated even on failure or cancellation, since a partial scan can still
                // change scan ages and detections.
                InvalidateStatusCache();
                // Checked after the run because cancellation kills the process instead of
                // throwing. The killed process's exit code is thus reported as "cancelled", not as
                // a failure code.
                if (ct.IsCancellationRequested)
                {
                    progress?.Report("Scan cancelled.");
                    return false;
                }
                bool ok = exit == 0;
                progress?.Report(ok ? Friendly(type) + " complete." : $"{Friendly(type)} finished (code {exit}).");
                return ok;
            }
            catch (OperationCanceledException)
            {
                progress?.Report("Scan cancelled.");
                return false;
            }
            catch (Exception ex)
            {
                progress?.Report("Scan error: " + ex.Message);
                return false;
            }
        }

        public async Task<bool> UpdateSignaturesAsync(IProgress<string>? progress, CancellationToken ct)
        {
            progress?.Report("Updating Defender definitions…");
            try
            {
                // A 5-minute timeout, followed by the same order of steps as a scan: invalidate
                // the status cache, check cancellation, then judge the exit code.
                int exit = await RunPsStreamAsync("Update-MpSignature", progress, ct, 300000).ConfigureAwait(false);
                InvalidateStatusCache();
                if (ct.IsCancellationRequested)
                {
                    progress?.Report("Update cancelled.");
                    return false;
                }
                bool ok = exit == 0;
                progress?.Report(ok ? "Definitions updated." : $"Definition update finished (code {exit}).");
                return ok;
            }
            catch (OperationCanceledException)
            {
                progress?.Report("Update cancelled.");
                return false;
            }
            catch (Exception ex)
            {
                progress?.Report("Update error: " + ex.Message);
                return false;
            }
        }

        // ─────────── Hardening options ───────────

        public async Task<List<DefenderHardeningOption>> BuildHardeningOptionsAsync(bool includeAppliedState = true) =>
            (await ReadHardeningOptionsAsync(includeAppliedState).ConfigureAwait(false)).Items;

        /// <summary>
        /// Combines two reads: the record file, for which options have a captured original, and the
        /// live preferences, for which options are on. With includeAppliedState false, Applied
        /// keeps its default and ReadSucceeded is false, since no live state was read.
        /// </summary>
        public async Task<ListRead<DefenderHardeningOption>> ReadHardeningOptionsAsync(bool includeAppliedState = true)
        {
            var options = NewHardeningList();
            // LoadHardeningDict turns an unreadable or damaged record into an empty dictionary, so
            // every option then shows no captured original.
            Hydrate(options, LoadHardeningDict());
            if (!includeAppliedState)
                return new ListRead<DefenderHardeningOption>(options, false);
            var prefs = await GetHardeningPrefsAsync().ConfigureAwait(false);
            foreach (var o in options)
            {
                // An option whose preference is absent from the map keeps its Applied default.
                if (prefs.TryGetValue(o.MpPreferenceName, out var cur))
                    o.Applied = IsAtLeastHardened(o, cur);
            }
            // Counts as read only when at least one preference came back. A failed PowerShell read
            // yields an empty map and so false.
            return new ListRead<DefenderHardeningOption>(options, prefs.Count > 0);
        }

        /// <summary>
        /// Builds new instances on every call, so one list's hydration and Applied flags never leak
        /// into another. Id keys the record file. MpPreferenceName is both the Set-MpPreference
        /// parameter and the Get-MpPreference property. HardenedValue is what Apply writes.
        /// </summary>
        internal static List<DefenderHardeningOption> NewHardeningList() => new()
        {
            new DefenderHardeningOption
            {
                Id = "maps", Name = "Cloud-delivered protection", MpPreferenceName = "MAPSReporting", HardenedValue = "2",
                Description = "Lets Defender check suspicious files against Microsoft's cloud for faster detection.",
            },
            new DefenderHardeningOption
            {
                Id = "sample", Name = "Automatic sample submission", MpPreferenceName = "SubmitSamplesConsent", HardenedValue = "1",
                Description = "Sends safe samples automatically so new threats are caught sooner.",
            },
            new DefenderHardeningOption
            {
                Id = "pua", Name = "Block potentially unwanted apps (PUA)", MpPreferenceName = "PUAProtection", HardenedValue = "1",
                Description = "Blocks bundleware, ad-injectors and low-reputation installers.",
            },
            new DefenderHardeningOption
            {
                Id = "cfa", Name = "Controlled Folder Access (Audit)", MpPreferenceName = "EnableControlledFolderAccess", HardenedValue = "2",
                Caution = true,
                Description = "Ransomware guard for your documents. Starts in Audit mode — logs only, blocks nothing.",
            },
            new DefenderHardeningOption
            {
                Id = "netprot", Name = "Network protection (Audit)", MpPreferenceName = "EnableNetworkProtection", HardenedValue = "2",
                Caution = true,
                Description = "Blocks connections to known-malicious domains. Starts in Audit mode — logs only, blocks nothing.",
            },
        };

        /// <summary>
        /// Whether a recorded value is usable as an original: one to three ASCII digits, the
        /// shape every hardening preference value takes.
        /// </summary>
        internal static bool HasOriginal(string? v) =>
            !string.IsNullOrWhiteSpace(v) && v.Length <= 3 && v.All(char.IsAsciiDigit);

        /// <summary>
        /// An Id missing from the record, or holding a malformed value, leaves that option
        /// untouched rather than clearing it.
        /// </summary>
        internal static void Hydrate(List<DefenderHardeningOption> list, Dictionary<string, string> dict)
        {
            foreach (var o in list)
            {
                if (dict.TryGetValue(o.Id, out var original) && HasOriginal(original))
                {
                    o.DefaultValue = original;
                    o.BeforeStateCaptured = true;
                }
            }
        }

        /// <summary>
        /// Is a Defender preference actually ON, judged against its live value? "On" is the value
        /// this build hardens to, or something at least as strict: Controlled Folder Access and
        /// Network protection also count at 1 (Block, beyond Audit), and sample submission also
        /// counts at 3 (send all samples).
        /// </summary>
        internal static bool IsAtLeastHardened(DefenderHardeningOption o, string cur)
            => cur != null
               && (cur == o.HardenedValue
                   || (o.Id is "cfa" or "netprot" && cur == "1")
                   || (o.Id == "sample" && cur == "3"));

        public async Task<HardeningResult> SetHardeningAsync(
            DefenderHardeningOption opt, bool apply, CancellationToken ct)
        {
            // Apply reads the live value, stops if it is already at least hardened, records it as
            // the original (the first recorded value wins), and writes HardenedValue. Revert
            // writes the recorded original. Both then re-read, judge the outcome, and tidy the
            // record.
            try
            {
                // True only when this call created the record entry. That decides whether a
                // refused Apply must remove it again.
                bool recordedNow = false;
                string? value;
                if (apply)
                {
                    // Read directly, bypassing the 30 s cache, so the capture uses the value as it
                    // is right now.
                    string? observed = await ReadHardeningValueAsync(opt).ConfigureAwait(false);
                    if (observed == null)
                    {
                        Log($"{opt.Name}: couldn't read its current value, so it was left unchanged.");
                        return HardeningResult.NotWritten;
                    }
                    // Already on: nothing is recorded and nothing is written, so this Apply adds
                    // no entry for a later revert to act on.
                    if (IsAtLeastHardened(opt, observed))
                    {
                        opt.Applied = true;
                        return HardeningResult.Done;
                    }
                    // RecordCapture keeps the first value it ever sees, so a later change leaves
                    // the original intact.
                    if (!HasOriginal(observed))
                    {
                        Log($"{opt.Name}: its current value ('{observed}') isn't one BRUTAL can record, so it was left unchanged.");
                        return HardeningResult.NotWritten;
                    }
                    // If an original is already on file, RecordCapture returns that one instead of
                    // observed, with Added false. Example: the record holds pua = "0" and the live
                    // value reads "2", so DefaultValue becomes "0".
                    var captured = RecordCapture(HardeningBackupPath, opt.Id, observed);
                    // A null Original means the record was unreadable, damaged (and moved aside),
                    // or couldn't be saved. In every such case Defender is left unwritten.
                    if (captured.Original is not { } capturedOriginal)
                        return NothingChanged(opt, apply, captured.Read, captured.SetAside);
                    opt.DefaultValue = capturedOriginal;
                    opt.BeforeStateCaptured = true;
                    recordedNow = captured.Added;
                    value = opt.HardenedValue;
                }
                else
                {
                    // Restore exactly what BRUTAL recorded before — or refuse while there is
                    // nothing on record. No hand-written default is ever used.
                    var captured = ReadOriginal(HardeningBackupPath, opt.Id, setAsideIfDamaged: true);
                    // Revert refuses when there is nothing on record. setAsideIfDamaged is true
                    // here, so a damaged record is moved out of the way.
                    if (captured.Original is not { } capturedOriginal)
                        return NothingChanged(opt, apply, captured.Read, captured.SetAside);
                    opt.DefaultValue = capturedOriginal;
                    opt.BeforeStateCaptured = true;
                    // Revert writes the captured original exactly, for example "0" for
                    // PUAProtection.
                    value = capturedOriginal;
                }

                // -ErrorAction Stop so a Tamper Protection / policy refusal shows as a non-zero
                // exit rather than as a silent success.
                int exit = await RunPsStreamAsync(
                    $"Set-MpPreference -{opt.MpPreferenceName} {value} -ErrorAction Stop",
                    progress: null, ct: ct, timeoutMs: 25000).ConfigureAwait(false);

                // Done even if the write failed, so the next ReadHardeningOptionsAsync sees live
                // state rather than a snapshot up to 30 s old.
                InvalidateHardeningPrefCache();

                // The re-read, not the exit code alone, decides the result. A null re-read leaves
                // Applied as it was.
                var now = await ReadHardeningValueAsync(opt).ConfigureAwait(false);
                if (now != null)
                    opt.Applied = IsAtLeastHardened(opt, now);

                // Example: Apply of cfa with the re-read at "1" gives Done, because Block counts
                // as hardened. A revert that asked for "0" but reads "2" gives NotApplied when the
                // exit was 0, and WriteFailed otherwise.
                var result = JudgeReadBack(opt, apply, value, now, exit);

                // A line whose change was put fully back hands its record over.
                if (!apply && result == HardeningResult.Done)
                {
                    // Scoped to the change that has just been undone: a record entry written or
                    // changed in the meantime is not this round-trip's.
                    if (!ForgetOriginals(HardeningBackupPath, new Dictionary<string, string> { [opt.Id] = value }))
                        Log($"{opt.Name}: put back, but the record of its earlier value couldn't be updated.");
                    // After a full revert the option shows no captured original, in line with the
                    // record entry just forgotten.
                    opt.DefaultValue = null;
                    opt.BeforeStateCaptured = false;
                }
                else if (ApplyChangedNothing(apply, result, exit, recordedNow))
                {
                    // The Apply was refused and the record it just created has no change to
                    // undo — left in place it would decide what the next Revert writes.
                    ForgetOriginals(HardeningBackupPath, new Dictionary<string, string> { [opt.Id] = opt.DefaultValue! });
                    // DefaultValue is exactly the value this call recorded, so ForgetOriginals
                    // removes only that entry. The in-memory option is then cleared to match.
                    opt.DefaultValue = null;
                    opt.BeforeStateCaptured = false;
                }

                // Done needs no message. The three outcomes listed here each get a reason line;
                // earlier exits have already logged theirs.
                switch (result)
                {
                    case HardeningResult.Unconfirmed:
                        Log($"{opt.Name}: couldn't read the setting back to confirm the change.");
                        break;
                    case HardeningResult.NotApplied:
                        Log($"{opt.Name}: Windows kept its current value (Tamper Protection?).");
                        break;
                    case HardeningResult.WriteFailed:
                        Log($"{opt.Name}: the change didn't complete (exit {exit}), so the setting was left as Windows reports it.");
                        break;
                }

                return result;
            }
            catch (Exception ex)
            {
                // The state around a failed write is not ours to trust — re-read next time.
                InvalidateHardeningPrefCache();
                Log($"Hardening '{opt.Name}' failed: {ex.Message}");
                // Reported as Unconfirmed rather than as a failure, since the write may or may not
                // have taken effect before the exception.
                return HardeningResult.Unconfirmed;
            }
        }

        /// <summary>
        /// Logs why nothing was changed, and hands the UI the outcome: no record could be
        /// written or found, a damaged record was set aside, or the record could not be read.
        /// </summary>
        private HardeningResult NothingChanged(DefenderHardeningOption opt, bool apply,
            RecordRead read, string? setAside)
        {
            // The log text depends on the result and on direction. NotWritten reads differently
            // for Apply (couldn't record first) and Revert (nothing on record).
            var result = NothingChangedResult(read, setAside);
            Log(result switch
            {
                HardeningResult.NotWritten => apply
                    ? $"{opt.Name}: couldn't record its current value first, so it was left unchanged."
                    : $"{opt.Name}: no earlier value on record — left as it is (BRUTAL never guesses a default).",
                HardeningResult.RecordSetAside =>
                    $"{opt.Name}: the record of earlier Defender values couldn't be read, so it " +
                    $"was set aside as {Path.GetFileName(setAside)} and nothing was changed.",
                _ => $"{opt.Name}: the record of earlier Defender values couldn't be read just now, so nothing was changed.",
            });
            return result;
        }

        /// <summary>
        /// Why nothing was changed, held apart from the logging so the three causes stay
        /// distinct — each has a different remedy.
        /// </summary>
        internal static HardeningResult NothingChangedResult(RecordRead read, string? setAside) =>
            read == RecordRead.Damaged && setAside != null
                ? HardeningResult.RecordSetAside
                : read != RecordRead.Ok
                    ? HardeningResult.RecordUnreadable
                    : HardeningResult.NotWritten;

        /// <summary>
        /// An Apply that was refused after it created a new record entry changed nothing, so
        /// that entry has no change to undo and must be forgotten.
        /// </summary>
        internal static bool ApplyChangedNothing(bool apply, HardeningResult result, int exit,
            bool recordedNow) =>
            apply && recordedNow
            && (result == HardeningResult.NotApplied
                || (result == HardeningResult.WriteFailed && exit > 0));

        /// <summary>
        /// The re-read settles the outcome: the value reached means Done; otherwise a zero exit
        /// means Windows kept its value and a non-zero exit means the write failed. When the
        /// re-read fails too, the change is Unconfirmed.
        /// </summary>
        internal static HardeningResult JudgeReadBack(DefenderHardeningOption opt, bool apply,
            string? asked, string? now, int exit)
        {
            // A failed re-read gives Unconfirmed whatever the exit code, because the outcome
            // cannot be told without the live value.
            if (now != null)
                return (apply ? IsAtLeastHardened(opt, now) : now == asked)
                    ? HardeningResult.Done
                    : exit == 0
                        ? HardeningResult.NotApplied
                        : HardeningResult.WriteFailed;
            return HardeningResult.Unconfirmed;
        }

        /// <summary>
        /// Records a value BRUTAL observed as that setting's state BEFORE it touched anything —
        /// and only while no usable original is already on file. A damaged record is set aside
        /// and nothing is recorded; an unreadable one records nothing.
        /// </summary>
        internal static CaptureOutcome RecordCapture(string path, string id,
            string observed, Func<string, (RecordRead Read, Dictionary<string, string> Dict)>? load = null)
        {
            // The lock spans load, check and save, so two captures for the same Id cannot both
            // find no entry and overwrite each other.
            lock (CaptureFileGate)
            {
                // The load delegate lets a caller substitute the loader; by default the file at
                // path is read.
                var (read, dict) = (load ?? LoadRecordTuple)(path);
                if (read == RecordRead.Damaged)
                {
                    return new(read, null, SetAside: SetAside(path));
                }
                if (read != RecordRead.Ok)
                    return new(read, null);
                // The first recorded value wins: a usable original already on file is returned,
                // and observed is discarded. An entry with a malformed value is overwritten.
                if (dict.TryGetValue(id, out var prior) && HasOriginal(prior))
                    return new(read, prior);
                dict[id] = observed;
                // A save failure returns a null Original, so SetHardeningAsync stops before
                // writing Defender.
                return SaveHardeningDict(path, dict)
                    ? new(read, observed, Added: true)
                    : new(read, null);
            }
        }

        /// <summary>
        /// What a revert may restore — exactly what BRUTAL observed before its Apply, never a
        /// hand-written fallback.
        /// </summary>
        internal static CaptureOutcome ReadOriginal(string path, string id,
            bool setAsideIfDamaged,
            Func<string, (RecordRead Read, Dictionary<string, string> Dict)>? load = null)
        {
            lock (CaptureFileGate)
            {
                // Reads under the same lock as RecordCapture, so a revert never sees a
                // half-finished capture from this process.
                var (read, dict) = (load ?? LoadRecordTuple)(path);
                if (read == RecordRead.Damaged)
                {
                    // PeekHardeningOriginal passes false here, so a damaged file is reported but
                    // left where it is.
                    return new(read, null,
                        SetAside: setAsideIfDamaged ? SetAside(path) : null);
                }
                if (read != RecordRead.Ok)
                    return new(read, null);
                return new(
                    read,
                    dict.TryGetValue(id, out var original) && HasOriginal(original)
                        ? original : null);
            }
        }

        /// <summary>
        /// The captured original for any hardening option, without moving a damaged record
        /// aside, so a caller that is changing nothing leaves the record untouched.
        /// </summary>
        internal CaptureOutcome PeekHardeningOriginal(string id) =>
            ReadOriginal(HardeningBackupPath, id, setAsideIfDamaged: false);

        /// <summary>
        /// Forgets the record entries whose value still equals the captured original that just
        /// got restored — comparing both id and value, so an entry re-captured in the meantime
        /// survives — together with any entry that holds no usable original. An unreadable or
        /// damaged file is never deleted.
        /// </summary>
        internal static bool ForgetOriginals(string path,
            IReadOnlyDictionary<string, string> restored,
            Func<string, (RecordRead Read, Dictionary<string, string> Dict)>? load = null)
        {
            lock (CaptureFileGate)
            {
                // No file means nothing to forget, which counts as success; the loader is not
                // called.
                if (!File.Exists(path))
                    return true;
                var (read, dict) = (load ?? LoadRecordTuple)(path);
                // An unreadable or damaged file is left alone and reported as a failed update.
                if (read != RecordRead.Ok)
                    return false;
                int before = dict.Count;
                // The key list is copied first because entries are removed while looping.
                foreach (var id in dict.Keys.ToList())
                {
                    var current = dict[id];
                    // An entry is kept only when it holds a usable original and either isn't in
                    // restored or differs from the restored value. Example: record {pua:"0",
                    // cfa:"x"} with restored {pua:"0"} removes both entries; with restored
                    // {pua:"1"}, pua stays.
                    if (HasOriginal(current)
                        && (!restored.TryGetValue(id, out var expected) || current != expected))
                        continue;
                    dict.Remove(id);
                }
                // An emptied record is deleted rather than saved as {}, so HardeningCaptureOnDisk
                // turns false.
                if (dict.Count == 0)
                {
                    try { File.Delete(path); return true; }
                    catch { return false; }
                }
                // Rewrites the file only if something was removed.
                return dict.Count == before || SaveHardeningDict(path, dict);
            }
        }

        /// <summary>
        /// Set aside rather than delete, so the damaged record stays available. The timestamp
        /// keeps a second damaged record from overwriting the first.
        /// </summary>
        private static string? SetAside(string path)
        {
            try
            {
                // The destination sits next to the record, named like
                // hardening_backup.unreadable-<UTC stamp to the millisecond>.json.
                var dest = Path.Combine(Path.GetDirectoryName(path)!,
                    Path.GetFileNameWithoutExtension(path) + ".unreadable-"
                    + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", System.Globalization.CultureInfo.InvariantCulture) + ".json");
                // File.Move without overwrite throws if the destination exists. The method then
                // returns null, which callers treat as not set aside.
                File.Move(path, dest);
                return dest;
            }
            catch { return null; }
        }

        /// <summary>True while the captured-original file is still on disk.</summary>
        public bool HardeningCaptureOnDisk => File.Exists(HardeningBackupPath);

        /// <summary>Revert every captured hardening option back to BRUTAL's recorded original value.</summary>
        public async Task<DefenderRevertResult> RevertAllHardeningAsync()
        {
            try
            {
                // No record file means nothing was ever captured; the default result carries all
                // zeros and false flags.
                if (!File.Exists(HardeningBackupPath))
                    return default;
                RecordRead read;
                Dictionary<string, string> startedFrom;
                string? setAside = null;
                // The lock covers only the load and the set-aside. It is released before the
                // awaits below, since a lock cannot be held across await.
                lock (CaptureFileGate)
                {
                    read = LoadRecord(HardeningBackupPath, out startedFrom);
                    // Unreadable is not damaged: the file is still there and worth reading, so
                    // only a damaged one is set aside.
                    if (read == RecordRead.Damaged) setAside = SetAside(HardeningBackupPath);
                }
                // An unreadable file is kept for a later attempt. A damaged one has already been
                // moved aside when SetAside succeeded.
                if (read != RecordRead.Ok)
                {
                    if (setAside != null)
                    {
                        Log("Defender hardening: the record of earlier values couldn't be read, so nothing was reverted. It was set aside as "
                            + Path.GetFileName(setAside) + ".");
                        return new DefenderRevertResult(0, 0, 0, 0, RecordUnreadable: false, Interrupted: false, RecordSetAside: true);
                    }
                    Log("Defender hardening: the record of earlier values couldn't be read, so nothing was reverted and the record was kept.");
                    return new DefenderRevertResult(0, 0, 0, 0, RecordUnreadable: true, Interrupted: false, RecordSetAside: false);
                }
                var options = NewHardeningList();
                Hydrate(options, startedFrom);
                // Only options whose record entry holds a usable original take part. Entries for
                // Ids not in NewHardeningList are never reverted here.
                var captured = options.Where(o => o.BeforeStateCaptured && HasOriginal(o.DefaultValue)).ToList();
                if (captured.Count == 0)
                {
                    // The record exists but holds nothing usable. An empty restored map makes
                    // ForgetOriginals drop every malformed entry and delete the file if nothing
                    // remains.
                    ForgetOriginals(HardeningBackupPath, new Dictionary<string, string>());
                    Log("Defender hardening: no captured value is on record, so nothing was reverted.");
                    return default;
                }

                // A snapshot of the originals, because SetHardeningAsync clears DefaultValue after
                // a successful revert and the values are still needed for dropFromRecord.
                var startedFromById = captured.ToDictionary(o => o.Id, o => o.DefaultValue!);
                // Remove only what actually got restored, so a line whose put-back failed stays
                // on record.
                var dropFromRecord = new Dictionary<string, string>();
                // One 2-minute budget is shared by every write in the loop, not given to each
                // option. Once it expires, each later write's PowerShell is killed as soon as it
                // starts.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                var notBack = new List<DefenderHardeningOption>();
                // A line where the setting now reads something else is a change to respect,
                // not one to undo.
                int theirs = 0;
                foreach (var o in captured)
                {
                    string? cur = null;
                    // An unreadable setting is never written blind; it stays on record.
                    try { cur = await ReadHardeningValueAsync(o).ConfigureAwait(false); } catch { }
                    // Both the read and the write are awaited one option at a time, so the options
                    // are reverted in NewHardeningList order.
                    if (cur == null) { notBack.Add(o); continue; }
                    // A live value other than exactly HardenedValue counts as the user's own
                    // choice. It is dropped from the record without writing. Example: cfa hardened
                    // to "2" but now reading "1" (Block) lands here.
                    if (cur != o.HardenedValue) { theirs++; dropFromRecord[o.Id] = startedFromById[o.Id]; continue; }
                    bool back = false;
                    try
                    {
                        // On Done, SetHardeningAsync already forgets this entry itself. The batch
                        // ForgetOriginals below then finds no matching entry for it and leaves the
                        // rest as they are.
                        var r = await SetHardeningAsync(o, apply: false, ct: cts.Token).ConfigureAwait(false);
                        back = r == HardeningResult.Done;
                    }
                    catch { }
                    if (back) dropFromRecord[o.Id] = startedFromById[o.Id];
                    else notBack.Add(o);
                }
                // Example: 5 captured, 1 unreadable or failed, 1 changed by the user → 3 reverted.
                int reverted = captured.Count - notBack.Count - theirs;
                if (!ForgetOriginals(HardeningBackupPath, dropFromRecord))
                    Log("Defender hardening: the record of earlier values couldn't be updated, so it was left as it is.");
                Log($"Reverted {reverted} of {captured.Count} Defender hardening setting(s) to captured defaults" +
                    (notBack.Count > 0 ? $"; {notBack.Count} could not be confirmed and stay on record." : "."));
                return new DefenderRevertResult(captured.Count, reverted, notBack.Count, theirs, RecordUnreadable: false, Interrupted: false, RecordSetAside: false);
            }
            catch (Exception ex)
            {
                Log($"Revert hardening failed: {ex.Message}");
                // Interrupted marks a run that stopped on an exception, which leaves the counts
                // unknown.
                return new DefenderRevertResult(0, 0, 0, 0, RecordUnreadable: false, Interrupted: true, RecordSetAside: false);
            }
        }

        /// <summary>
        /// Reads one live value, bypassing the cache, and normalizes it (for example "Enabled" →
        /// "1"). A non-zero exit or blank output returns null.
        /// </summary>
        private async Task<string?> ReadHardeningValueAsync(DefenderHardeningOption opt)
        {
            var (exit, output) = await RunPsCaptureAsync(
                $"(Get-MpPreference).{opt.MpPreferenceName}", 12000).ConfigureAwait(false);
            return exit == 0 && !string.IsNullOrWhiteSpace(output) ? NormalizePref(output) : null;
        }

        /// <summary>
        /// Read every hardening preference in ONE round-trip and cache the result for
        /// HardeningCacheTtl; concurrent callers share one in-flight read.
        /// </summary>
        private Task<Dictionary<string, string>> GetHardeningPrefsAsync()
        {
            // The same join-or-start scheme as GetStatusAsync, but with a single 30 s TTL. A
            // failed read is never cached.
            lock (_prefGate)
            {
                if (_prefCache != null && DateTime.UtcNow - _prefCacheAtUtc < HardeningCacheTtl)
                    return Task.FromResult(_prefCache);
                if (_prefInFlight == null)
                {
                    int gen = _prefGen;
                    _prefInFlight = Task.Run(() => ReadHardeningPrefsUncachedAsync(gen));
                }
                return _prefInFlight;
            }
        }

        /// <summary>
        /// Mirrors InvalidateStatusCache: bump the generation, drop the cache, and release the
        /// in-flight slot so the next caller starts afresh.
        /// </summary>
        private void InvalidateHardeningPrefCache()
        {
            lock (_prefGate)
            {
                _prefGen++;
                _prefCache = null;
                _prefInFlight = null;
            }
        }

        private async Task<Dictionary<string, string>> ReadHardeningPrefsUncachedAsync(int gen)
        {
            // Case-insensitive keys, so a lookup by MpPreferenceName matches regardless of how the
            // name is cased.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var (exit, output) = await RunPsCaptureAsync(
                    "Get-MpPreference | Select-Object " + string.Join(",", HardeningPrefNames) + " | ConvertTo-Json -Compress",
                    20000).ConfigureAwait(false);
                if (exit == 0 && !string.IsNullOrWhiteSpace(output))
                {
                    using var doc = JsonDocument.Parse(output);
                    var root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var name in HardeningPrefNames)
                        {
                            if (root.TryGetProperty(name, out var el) && el.ValueKind != JsonValueKind.Null)
                            {
                                // A string value is taken as is; any other kind uses its raw JSON
                                // text, so the number 2 becomes "2".
                                string raw = el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : el.ToString();
                                map[name] = NormalizePref(raw);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Defender hardening state read failed: " + ex.Message);
            }
            finally
            {
                lock (_prefGate)
                {
                    if (gen == _prefGen)
                    {
                        // Only a non-empty map is cached. An empty one still clears _prefInFlight
                        // so the next caller retries.
                        if (map.Count > 0)
                        {
                            _prefCache = map;
                            _prefCacheAtUtc = DateTime.UtcNow;
                        }
                        _prefInFlight = null;
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Turns enum names that Get-MpPreference can print into the digit strings the options use.
        /// "AuditMode" and "Advanced" both become "2"; anything else, such as "1", passes through
        /// trimmed.
        /// </summary>
        private static string NormalizePref(string? raw)
        {
            string v = (raw ?? "").Trim();
            return v switch
            {
                "Disabled" => "0",
                "Enabled" => "1",
                "AuditMode" => "2",
                "Advanced" => "2",
                _ => v,
            };
        }

        // ─────────── Threat history (read-only inventory) ───────────

        public async Task<List<ThreatItem>> GetThreatHistoryAsync() =>
            (await ReadThreatHistoryAsync().ConfigureAwait(false)).Items;

        public async Task<DefenderService.ListRead<ThreatItem>> ReadThreatHistoryAsync()
        {
            var results = new List<ThreatItem>();
            try
            {
                // The detection time is formatted in PowerShell, so C# gets a plain string, or ""
                // when there is none.
                const string ps = "Get-MpThreat | Select-Object ThreatID,ThreatName,SeverityID,IsActive,@{n='Detected';e={if($_.InitialDetectionTime){$_.InitialDetectionTime.ToString('yyyy-MM-dd HH:mm')}else{''}}} | ConvertTo-Json -Compress";
                var (exit, output) = await RunPsCaptureAsync(ps, 20000).ConfigureAwait(false);
                // A non-zero exit means the history is unknown, not empty, so the read is marked
                // failed.
                if (exit != 0)
                    return new DefenderService.ListRead<ThreatItem>(results, false);
                if (string.IsNullOrWhiteSpace(output))
                    return new DefenderService.ListRead<ThreatItem>(results, true);
                using var doc = JsonDocument.Parse(output);
                var root = doc.RootElement;
                if (root.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                    return new DefenderService.ListRead<ThreatItem>(results, true);
                foreach (var el in root.ValueKind == JsonValueKind.Array ? root.EnumerateArray() : (IEnumerable<JsonElement>)new[] { root })
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    string name = GetStr(el, "ThreatName");
                    // Entries without a name are skipped rather than shown blank.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // GetInt gives -1 for a missing SeverityID, and SeverityName maps that to "".
                    int sev = GetInt(el, "SeverityID");
                    results.Add(new ThreatItem
                    {
                        ThreatName = name,
                        Severity = SeverityName(sev),
                        IsActive = GetBool(el, "IsActive"),
                        DetectedDisplay = GetStr(el, "Detected"),
                        ThreatId = GetLong(el, "ThreatID"),
                    });
                }
            }
            catch (Exception ex)
            {
                Log($"Threat history read failed: {ex.Message}");
                // A JSON parse failure lands here too; entries gathered before it are returned
                // with the read marked failed.
                return new DefenderService.ListRead<ThreatItem>(results, false);
            }
            return new DefenderService.ListRead<ThreatItem>(results, true);
        }

        // ─────────── Quarantine ───────────

        public async Task<List<QuarantineItem>> GetQuarantineAsync() =>
            (await ReadQuarantineAsync().ConfigureAwait(false)).Items;

        /// <summary>
        /// What Windows Defender has quarantined — backed by MpCmdRun.exe -Restore -ListAll.
        /// </summary>
        public async Task<DefenderService.ListRead<QuarantineItem>> ReadQuarantineAsync()
        {
            var results = new List<QuarantineItem>();
            string exe = ResolveMpCmdRun();
            // Without MpCmdRun.exe the quarantine cannot be listed, so the read is marked failed.
            if (string.IsNullOrEmpty(exe))
                return new DefenderService.ListRead<QuarantineItem>(results, false);
            int exit;
            try
            {
                (exit, var output) = await RunExeCaptureAsync(exe, "-Restore -ListAll", 30000).ConfigureAwait(false);
                // Blank output counts as an empty but successful read only when the exit code was
                // 0.
                if (string.IsNullOrWhiteSpace(output))
                    return new DefenderService.ListRead<QuarantineItem>(results, exit == 0);
                QuarantineItem? current = null;
                using var reader = new StringReader(output);
                string? l;
                // Each line starting with "ThreatName" opens a new item. Later "file:" or
                // "Resources" lines set its Name, with the last one winning, and lines before the
                // first ThreatName are ignored. Example: "ThreatName = X" followed by
                // "file:C:\a.exe" gives ThreatName "X" and Name "C:\a.exe".
                while ((l = reader.ReadLine()) != null)
                {
                    string t = l.Trim();
                    if (t.Length == 0) continue;
                    if (t.StartsWith("ThreatName", StringComparison.OrdinalIgnoreCase))
                    {
                        if (current != null) results.Add(current);
                        current = new QuarantineItem { ThreatName = AfterEquals(t), RawLine = t };
                    }
                    else if (current != null)
                    {
                        if (t.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
                            t.StartsWith("Resources", StringComparison.OrdinalIgnoreCase))
                        {
                            current.Name = AfterColon(t);
                        }
                    }
                }
                // Adds the last item, which no following ThreatName line closed.
                if (current != null) results.Add(current);
            }
            catch (Exception ex)
            {
                Log($"Quarantine list failed: {ex.Message}");
                return new DefenderService.ListRead<QuarantineItem>(results, false);
            }
            // A failed run still counts as read when it listed items.
            return new DefenderService.ListRead<QuarantineItem>(results, exit == 0 || results.Count > 0);
        }

        public async Task<bool> RestoreQuarantineAsync(QuarantineItem item, CancellationToken ct)
        {
            string exe = ResolveMpCmdRun();
            // Refuses when MpCmdRun.exe can't be found or the item carries no threat name.
            if (string.IsNullOrEmpty(exe) || string.IsNullOrWhiteSpace(item.ThreatName)) return false;
            // A quote would end the quoted argument and let the rest reach MpCmdRun as options.
            if (item.ThreatName.Contains('"'))
            {
                Log("Quarantine restore skipped: the threat name can't be passed safely.");
                return false;
            }
            try
            {
                // Passes the threat name as one double-quoted argument with a 60 s timeout; only
                // exit code 0 counts as restored.
                var (exit, _) = await RunExeCaptureAsync(
                    exe, $"-Restore -Name \"{item.ThreatName}\"", 60000).ConfigureAwait(false);
                return exit == 0;
            }
            catch (Exception ex)
            {
                Log($"Quarantine restore failed: {ex.Message}");
                return false;
            }
        }

        // ─────────── Per-threat removal ───────────

        /// <summary>
        /// Remove a single threat via PowerShell Remove-MpThreat -ThreatID.
        /// </summary>
        public async Task<bool> RemoveThreatAsync(ThreatItem item, CancellationToken ct)
        {
            // A ThreatId of 0 or below means none was read from the history, so there is no
            // specific threat to name.
            if (item.ThreatId <= 0)
            {
                Log("Remove threat skipped: no specific threat id.");
                return false;
            }
            try
            {
                // SilentlyContinue suppresses the cmdlet's error output; the result rests on
                // PowerShell's exit code.
                string cmd = $"Remove-MpThreat -ThreatID {item.ThreatId} -ErrorAction SilentlyContinue";
                int exit = await RunPsStreamAsync(cmd, progress: null, ct: ct, timeoutMs: 60000).ConfigureAwait(false);
                return exit == 0;
            }
            catch (Exception ex)
            {
                Log($"Remove threat failed: {ex.Message}");
                return false;
            }
        }

        // ─────────── Captured-original record file ───────────

        /// <summary>
        /// The record as a dictionary for restoring and display; anything but a clean read is
        /// an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> LoadHardeningDict() =>
            LoadRecord(HardeningBackupPath, out var dict) != RecordRead.Ok
                ? new Dictionary<string, string>()
                : dict;

        /// <summary>
        /// Whether a record file is readable as a mapping at all. A missing file is an empty,
        /// usable record; a file that can't be opened is Unreadable; one that doesn't parse is
        /// Damaged.
        /// </summary>
        internal static RecordRead LoadRecord(string path, out Dictionary<string, string> dict)
        {
            // Starts empty, so the out value is never null even when the read fails.
            dict = new Dictionary<string, string>();
            string text;
            try
            {
                // A missing file is an empty, usable record rather than an error.
                if (!File.Exists(path))
                    return RecordRead.Ok;
                text = File.ReadAllText(path);
            }
            catch
            {
                return RecordRead.Unreadable;
            }
            try
            {
                var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(text);
                // A file holding the JSON literal null is Damaged. So is one whose values aren't
                // strings, since deserialising into Dictionary<string,string> throws on them.
                if (parsed == null)
                    return RecordRead.Damaged;
                dict = parsed;
                return RecordRead.Ok;
            }
            catch
            {
                return RecordRead.Damaged;
            }
        }

        /// <summary>
        /// Adapts LoadRecord to the delegate shape that RecordCapture, ReadOriginal and
        /// ForgetOriginals accept.
        /// </summary>
        private static (RecordRead Read, Dictionary<string, string> Dict) LoadRecordTuple(string path)
        {
            var read = LoadRecord(path, out var dict);
            return (read, dict);
        }

        /// <summary>
        /// True for a missing file as well, which yields an empty dictionary.
        /// </summary>
        internal static bool TryLoadHardeningDict(string path, out Dictionary<string, string> dict) =>
            LoadRecord(path, out dict) == RecordRead.Ok;

        /// <summary>Writes the record through a temporary file, so a failed write never leaves half a record.</summary>
        private static bool SaveHardeningDict(string path, Dictionary<string, string> dict)
        {
            string? tmp = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // A unique temp name in the record's own folder, so concurrent saves never share a
                // temp file and the final rename stays on one volume.
                tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(dict));
                // Overwriting rename: the old record is replaced in one step, so readers see
                // either the old record or the new one.
                File.Move(tmp, path, true);
                return true;
            }
            catch
            {
                // A temp file left by a failed write is removed on a best-effort basis.
                if (tmp != null)
                {
                    try { File.Delete(tmp); } catch { }
                }
                return false;
            }
        }

        // ─────────── Helpers ───────────

        private static string AfterColon(string line)
        {
            // Splits at the first colon, so "file:C:\a.exe" yields "C:\a.exe". A line with no
            // colon, or nothing after it, yields "".
            int i = line.IndexOf(':');
            if (i < 0 || i + 1 >= line.Length) return "";
            return line.Substring(i + 1).Trim();
        }

        private static string AfterEquals(string l)
        {
            // Splits at the first "=", so "ThreatName = Foo" yields "Foo".
            int i = l.IndexOf("=");
            if (i < 0 || i + 1 >= l.Length) return "";
            return l.Substring(i + 1).Trim();
        }

        /// <summary>
        /// The newest MpCmdRun.exe under Defender's platform folder, else the one under
        /// Program Files; "" when neither exists.
        /// </summary>
        private static string ResolveMpCmdRun()
        {
            try
            {
                string platform = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Microsoft", "Windows Defender", "Platform");
                if (Directory.Exists(platform))
                {
                    // Folders are ordered as versions, not as text, so "10.2" beats "9.5". Names
                    // that aren't versions sort as 0.0.
                    string? newest = Directory.GetDirectories(platform)
                        .OrderByDescending(d => Version.TryParse(Path.GetFileName(d), out var v) ? v : new Version(0, 0))
                        .FirstOrDefault();
                    // If the newest folder lacks the exe, the method falls straight to Program
                    // Files without trying older folders.
                    if (newest != null)
                    {
                        string candidate = Path.Combine(newest, "MpCmdRun.exe");
                        if (File.Exists(candidate))
                            return candidate;
                    }
                }
                string fallback = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Windows Defender", "MpCmdRun.exe");
                return File.Exists(fallback) ? fallback : "";
            }
            catch
            {
                return "";
            }
        }

        private static async Task<(int ExitCode, string Output)> RunExeCaptureAsync(string exe, string args, int timeoutMs)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = new Process { StartInfo = psi };
            try { proc.Start(); }
            catch { return (-1, ""); }
            // Both streams are drained at once so a full stderr pipe cannot stall the process.
            // stderr is read but discarded.
            var outTask = proc.StandardOutput.ReadToEndAsync();
            var errTask = proc.StandardError.ReadToEndAsync();
            // WaitForExit blocks, so it runs on a pool thread to keep the caller's thread free.
            bool exited = await Task.Run(() => proc.WaitForExit(timeoutMs)).ConfigureAwait(false);
            if (!exited)
            {
                // On timeout the whole process tree is killed, and the call reports -1 with empty
                // output.
                try { proc.Kill(true); } catch { }
                return (-1, "");
            }
            string output = "";
            try
            {
                output = await outTask.ConfigureAwait(false);
                await errTask.ConfigureAwait(false);
            }
            catch { }
            // Read only after the process has exited. Output that failed to read comes back as "".
            return (proc.ExitCode, output);
        }

        /// <summary>
        /// Any id not listed, including 3, gives an empty string.
        /// </summary>
        private static string SeverityName(int sev) => sev switch
        {
            5 => "Severe",
            4 => "High",
            2 => "Moderate",
            1 => "Low",
            0 => "Low",
            _ => "",
        };

        /// <summary>
        /// Doubles single quotes for a PowerShell single-quoted string, so a path such as it's
        /// becomes it''s inside '…'. PowerShell also ends such a string at the typographic
        /// single quotes (U+2018 to U+201B), so each of those is doubled the same way.
        /// </summary>
        internal static string EscapePs(string s) => System.Text.RegularExpressions.Regex.Replace(s, "['\u2018\u2019\u201A\u201B]", "$0$0");

        /// <summary>
        /// A missing or null property gives "". Any non-string value gives its raw JSON text, so 5
        /// becomes "5".
        /// </summary>
        private static string GetStr(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var v)) return "";
            if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
            return v.ValueKind == JsonValueKind.Null ? "" : v.ToString();
        }

        /// <summary>
        /// True only for JSON true or text parsing as true. A missing property, null or a number
        /// all give false.
        /// </summary>
        private static bool GetBool(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var v)) return false;
            if (v.ValueKind == JsonValueKind.True) return true;
            return v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b) && b;
        }

        /// <summary>
        /// -1 marks missing or unreadable, including numbers outside Int32's range.
        /// </summary>
        private static int GetInt(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var v)) return -1;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s)) return s;
            return -1;
        }

        /// <summary>
        /// 0 marks missing or unreadable, and RemoveThreatAsync treats that as no id.
        /// </summary>
        private static long GetLong(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var v)) return 0;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
            if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s)) return s;
            return 0;
        }

        private static async Task<(int ExitCode, string Output)> RunPsCaptureAsync(string command, int timeoutMs)
        {
            // PowerShell is started from the system directory by full path, so PATH plays no part.
            // The command sits inside one double-quoted -Command argument, which is why every
            // command in this class uses only single quotes.
            var psi = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + command + "\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            WindowsSecurity.ConfinePowerShellModulePath(psi);
            using var proc = new Process { StartInfo = psi };
            try { proc.Start(); }
            catch { return (-1, ""); }
            var outTask = proc.StandardOutput.ReadToEndAsync();
            var errTask = proc.StandardError.ReadToEndAsync();
            // Same timeout handling as RunExeCaptureAsync: a blocking wait on a pool thread, then
            // a tree kill and -1 on timeout.
            bool exited = await Task.Run(() => proc.WaitForExit(timeoutMs)).ConfigureAwait(false);
            if (!exited)
            {
                try { proc.Kill(true); } catch { }
                return (-1, "");
            }
            string output = "";
            try
            {
                output = await outTask.ConfigureAwait(false);
                await errTask.ConfigureAwait(false);
            }
            catch { }
            return (proc.ExitCode, output);
        }

        /// <summary>
        /// Runs a PowerShell command and streams each output line to the progress sink (and the
        /// log), killing it on cancellation or timeout. Returns the exit code, or -1.
        /// </summary>
        private async Task<int> RunPsStreamAsync(string command, IProgress<string>? progress, CancellationToken ct, int timeoutMs)
        {
            var psi = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + command + "\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            WindowsSecurity.ConfinePowerShellModulePath(psi);
            using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Each non-blank stdout line goes both to progress and to the log.
            proc.OutputDataReceived += (_, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                progress?.Report(e.Data);
                Log(e.Data);
            };
            // stderr lines reach progress only, not the log.
            proc.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                    progress?.Report(e.Data);
            };
            try
            {
                proc.Start();
            }
            catch (Exception ex)
            {
                progress?.Report("Couldn't launch PowerShell: " + ex.Message);
                return -1;
            }
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // Cancellation kills the process tree. The registration is disposed before the
            // process, so a late cancel never touches a disposed Process.
            using var registration = ct.Register(() =>
            {
                try { if (!proc.HasExited) proc.Kill(true); } catch { }
            });

            var exitTask = proc.WaitForExitAsync();
            // Races the exit against the timeout. Only a still-running process is killed and
            // reported as timed out.
            var finished = await Task.WhenAny(exitTask, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (finished != exitTask && !proc.HasExited)
            {
                try { proc.Kill(true); } catch { }
                progress?.Report("Timed out.");
            }
            // Awaits the exit so that redirected output has been delivered to the handlers before
            // returning.
            try { await exitTask.ConfigureAwait(false); } catch { }
            // -1 if the process is still running because the kill failed.
            return proc.HasExited ? proc.ExitCode : -1;
        }

        /// <summary>The outcome of reading or writing one entry of the captured-original record.</summary>
        internal readonly record struct CaptureOutcome(RecordRead Read, string? Original, bool Added = false, string? SetAside = null);

        /// <summary>
        /// Whether a record file is readable as a mapping at all — usable, unreadable, or damaged.
        /// A record that cannot be read must refuse a capture, never quietly turn every value
        /// already on file into an overwritable one.
        /// </summary>
        internal enum RecordRead { Unreadable, Ok, Damaged }
    }
}
