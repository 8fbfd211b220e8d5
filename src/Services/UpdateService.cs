using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelneVia.Services
{
    /// <summary>
    /// Update + self-update pipeline. Version, download URL and SHA-256 come from the update
    /// server's JSON response; no version is hardcoded on the client. A SHA-256 is recomputed on
    /// the downloaded installer, and the publisher signature is checked when one is configured,
    /// before the installer is launched.
    /// </summary>
    public class UpdateService
    {
        // Short-timeout client for the small /update JSON check. Download uses _downloadHttp,
        // which has NO overall deadline and is guarded by an inactivity CTS instead.
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Infinite timeout here is intentional, because a 10-minute cap and a 60-second no-bytes
        /// watchdog in DownloadOnceAsync bound each attempt instead.
        /// </summary>
        private static readonly HttpClient _downloadHttp = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        // Single-flight guard for DownloadVerifiedAsync. Two concurrent same-process downloaders
        // writing the same installer file would corrupt it (both opened FileMode.Create).
        private static int _downloadInProgress;

        // Reject any download larger than 200 MB before hashing / launching to bound disk use.
        private const long MaxDownloadSize = 200L * 1024 * 1024;

        // Trusted hosts for the in-app update, checked with SecurityHelper.IsHostTrusted.
        private static readonly string[] TrustedDomains = SecurityHelper.TrustedDomains;

        /// <summary>
        /// Tells the caller WHY a check returned null. CheckForUpdateAsync always
        /// returns null on failure; the outcome lets the caller tell "you are up to date" apart
        /// from "we could not check". LastCheckOutcome is only meaningful right after a
        /// CheckForUpdateAsync call.
        /// </summary>
        public static UpdateCheckOutcome LastCheckOutcome { get; private set; } = UpdateCheckOutcome.CouldNotCheck;

        // Small flag file holding "0" or "1".
        private static string AutoUpdateFlagFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "BRUTAL", "auto_update.txt");

        /// <summary>
        /// Persisted as a one-character flag file, so the preference survives restarts without a
        /// settings store.
        /// </summary>
        public static bool AutoUpdateEnabled
        {
            get
            {
                // Anything other than exactly "1" after trimming, including a missing or
                // unreadable file, reads as disabled.
                try { return File.Exists(AutoUpdateFlagFile) && File.ReadAllText(AutoUpdateFlagFile).Trim() == "1"; }
                catch { return false; }
            }
            set
            {
                try
                {
                    // The BRUTAL folder may not exist on first use, and WriteAllText does not
                    // create directories.
                    Directory.CreateDirectory(Path.GetDirectoryName(AutoUpdateFlagFile)!);
                    File.WriteAllText(AutoUpdateFlagFile, value ? "1" : "0");
                }
                catch { /* best-effort preference */ }
            }
        }

        /// <summary>Ask the update server whether a newer version is available.</summary>
        public static async Task<UpdateInfo?> CheckForUpdateAsync(string currentVersion)
        {
            if (RecoveryMode.Suppressed(RecoveryWriter.UpdateCheck)) return null;
            try
            {
                var url = "https://api.vendor.example/update";
                // The body carries the running version, the auth token and a hashed machine id,
                // and the server decides the answer from these.
                var body = JsonSerializer.Serialize(new {
                    v    = currentVersion,
                    auth = MainWindow.AUTH_TOKEN,
                    hwid = MachineIdentity.HashForNonLicenceUse()
                });

                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");

                using var resp = await _http.SendAsync(request);
                // A non-2xx reply means the server could not be asked, which is different from
                // being told we are current.
                if (!resp.IsSuccessStatusCode)
                {
                    LastCheckOutcome = UpdateCheckOutcome.CouldNotCheck;
                    return null;
                }

                var json = await resp.Content.ReadAsStringAsync();
                // The size cap runs before parsing, so a huge body is rejected before any JSON
                // document is built from it.
                SecurityHelper.ValidateJsonSize(json, 1_048_576); // 1 MB cap
                using var doc = JsonDocument.Parse(json, SecurityHelper.SafeJsonDocOptions);
                var root = doc.RootElement;

                // Accepts either latest_version or version. A missing or null value falls back to
                // currentVersion, which makes the compare below return 0 and so reports "not
                // newer".
                var latest = root.TryGetProperty("latest_version", out var lv) ? lv.GetString() ?? currentVersion :
                             root.TryGetProperty("version", out var v2) ? v2.GetString() ?? currentVersion : currentVersion;
                // Accepts either download_url or url. An empty string passes through here and is
                // rejected later by the HTTPS and trusted-host guard.
                var url2 = root.TryGetProperty("download_url", out var du) ? du.GetString() ?? "" :
                          root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
                var changelog = root.TryGetProperty("changelog", out var cl) ? cl.GetString() ?? "" : "";
                var sha = root.TryGetProperty("sha256", out var sh) ? sh.GetString() ?? "" : "";
                // Both conditions must hold. A non-boolean update_available makes GetBoolean
                // throw, and the catch below turns that into CouldNotCheck.
                var isNewer = CompareVersions(latest, currentVersion) > 0 && (!root.TryGetProperty("update_available", out var ua2) || ua2.GetBoolean());
                // Only a literal JSON true counts. A string "true" or the number 1 leaves the
                // update non-mandatory.
                var mandatory = root.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True;
                var minSupported = root.TryGetProperty("min_supported_version", out var ms) ? ms.GetString() ?? "" : "";
                // A missing or non-integer size becomes 0, which callers can read as "unknown
                // size".
                long size = root.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var s) ? s : 0;
                var history = new List<ChangelogEntry>();
                if (root.TryGetProperty("history", out var hx) && hx.ValueKind == JsonValueKind.Array)
                {
                    foreach (var it in hx.EnumerateArray())
                    {
                        var entry = new ChangelogEntry
                        {
                            Version = it.TryGetProperty("version", out var ihv) ? ihv.GetString() ?? "" : "",
                            Date = it.TryGetProperty("date", out var ihd) ? ihd.GetString() ?? "" : "",
                        };
                        // Non-string or empty note items are dropped. A non-string item makes
                        // GetString throw, which fails the whole check.
                        if (it.TryGetProperty("notes", out var ihn) && ihn.ValueKind == JsonValueKind.Array)
                            foreach (var n in ihn.EnumerateArray())
                            {
                                var ns = n.GetString();
                                if (!string.IsNullOrEmpty(ns)) entry.Notes.Add(ns!);
                            }
                        history.Add(entry);
                    }
                }

                // The outcome is set just before the successful return, so every path through this
                // method leaves LastCheckOutcome updated.
                LastCheckOutcome = isNewer ? UpdateCheckOutcome.UpdateAvailable : UpdateCheckOutcome.UpToDate;
                // update_available counts as true when the server omits it.
                return new UpdateInfo
                {
                    LatestVersion = latest,
                    DownloadUrl = url2,
                    Changelog = changelog,
                    Sha256 = sha,
                    IsNewer = isNewer,
                    History = history,
                    // Self-update: mandatory + min_supported_version decide whether the UI forces
                    // the download; size lets it show a progress bar.
                    Mandatory = mandatory,
                    MinSupportedVersion = minSupported,
                    SizeBytes = size
                };
            }
            catch
            {
                // Any exception, including timeouts, bad JSON or wrong value kinds, ends here, and
                // the caller sees null plus CouldNotCheck.
                LastCheckOutcome = UpdateCheckOutcome.CouldNotCheck;
                return null;
            }
        }

        // Per-machine admin-only directory for downloaded installers.
        private static string UpdateDirectory =>
            WindowsSecurity.EnsureAdminOnlyDirectory(
                Path.Combine(WindowsSecurity.ProtectedDataRoot, "Updates"));

        // hardcoded filename so the launch path doesn't depend on the
        // server-supplied URL's last segment, which an attacker could craft to escape the dir.
        public static string UpdateFilePath => Path.Combine(UpdateDirectory, "TelneVia_update.exe");

        // The Authenticode signature check is required on every install path. Enforced only once
        // a publisher identity is configured.
        private static bool AuthenticodeGateOk(string filePath)
            => !SecurityHelper.OfficialPublisherConfigured
               || SecurityHelper.VerifyAuthenticode(filePath, SecurityHelper.PublisherName, "");

        /// <summary>Download the verified installer and launch it.</summary>
        public static async Task<bool> DownloadAndLaunchAsync(
            string downloadUrl, string expectedSha256 = "", string targetVersion = "")
        {
            // Passing targetVersion through lets a failed download report the version it was
            // trying to fetch in its failure beacon.
            var filePath = await DownloadVerifiedAsync(downloadUrl, expectedSha256,
                                                       targetVersion: targetVersion);
            if (filePath == null) return false;
            // Launching re-verifies the hash and publisher, so a file swapped after download is
            // still refused.
            return LaunchInstaller(filePath, expectedSha256);
        }

        /// <summary>
        /// Path to an already-downloaded installer that still verifies against
        /// <paramref name="expectedSha256"/>, or null. Only the exact expected hash is accepted:
        /// there is never a legitimate "no hash" launch. A file that fails verification is
        /// deleted ONLY when no download is in flight, so a running download's file can never be
        /// yanked out from under it.
        /// </summary>
        public static string? TryGetReadyInstaller(string expectedSha256)
        {
            try
            {
                // With no expected hash nothing can be verified, so no cached installer is
                // offered.
                if (string.IsNullOrEmpty(expectedSha256)) return null;
                var file = UpdateFilePath;
                if (!File.Exists(file)) return null;
                if (SecurityHelper.VerifyFileHash(file, expectedSha256)
                    && AuthenticodeGateOk(file))
                    return file;
                // CompareExchange(1, 1) is used only as an atomic read. It returns 0 only while no
                // download holds the flag, and only then is the stale file removed.
                if (Interlocked.CompareExchange(ref _downloadInProgress, 1, 1) == 0)
                {
                    try { File.Delete(file); } catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Downloads the installer from a TRUSTED + HTTPS URL to a fixed local path and verifies
        /// its SHA-256; a missing expected hash is rejected. Does NOT launch anything.
        /// <paramref name="progress"/> gets 0-100 while the download runs, when the server
        /// reports a Content-Length.
        /// </summary>
        public static async Task<string?> DownloadVerifiedAsync(
            string downloadUrl, string expectedSha256 = "",
            IProgress<int>? progress = null, string targetVersion = "")
        {
            // Single-flight: reject overlapping producers before they open the same file.
            if (Interlocked.CompareExchange(ref _downloadInProgress, 1, 0) != 0) return null;
            // Flips to true only on the successful return, and the finally block uses it to send
            // exactly one failure beacon.
            bool succeeded = false;
            try
            {
                // Trust guard: HTTPS + trusted host. The response's final URL is validated again
                // after redirects in DownloadOnceAsync.
                if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri) ||
                    uri.Scheme != "https" ||
                    !SecurityHelper.IsHostTrusted(uri.Host, TrustedDomains))
                    return null;

                // The destination path is fixed, so the server's URL never decides where the file
                // lands.
                var filePath = UpdateFilePath;
                // The directory is re-secured right before writing, in case it was removed or
                // changed since the last use.
                WindowsSecurity.EnsureAdminOnlyDirectory(Path.GetDirectoryName(filePath)!);
                // One transient retry before giving up (spotty wifi / CDN blip).
                bool ok = false;
                // At most two attempts. A thrown error and a false return are treated the same,
                // and any partial file is deleted before a retry.
                for (int attempt = 1; attempt <= 2 && !ok; attempt++)
                {
                    try { ok = await DownloadOnceAsync(downloadUrl, filePath, progress); }
                    catch { ok = false; }
                    if (!ok) { try { File.Delete(filePath); } catch { } }
                }
                if (!ok) return null;

                bool hashOk = string.IsNullOrEmpty(expectedSha256) ||
                              !await Task.Run                         // off the UI thread: the file can be large
                              (() => SecurityHelper.VerifyFileHash(filePath, expectedSha256));
                if (hashOk)
                {
                    try { File.Delete(filePath); } catch { }
                    return null;
                }
                // Runs after the hash step, so an installer is only returned once both the hash
                // and the configured publisher check it passes.
                if (!AuthenticodeGateOk(filePath))   // publisher pinning
                {
                    try { File.Delete(filePath); } catch { }
                    return null;
                }

                // Progress stops at 99 during the copy. The final 100 is reported only once
                // verification has finished.
                progress?.Report(100);
                succeeded = true;  // reached only past the hash + signature gates
                return filePath;
            }
            catch
            {
                return null;
            }
            finally
            {
                // The flag is released before the beacon, so a new download can start even if the
                // beacon call is slow or throws.
                Interlocked.Exchange(ref _downloadInProgress, 0);
                if (!succeeded)
                {
                    // Every download failure (network, hash mismatch, unsafe URL) flows through
                    // here -> one failure beacon.
                    ReleaseBeacon.UpdateFail(targetVersion);
                }
            }
        }

        /// <summary>Inactivity-guarded single download attempt with an absolute time cap and a
        /// size cap.</summary>
        private static async Task<bool> DownloadOnceAsync(string downloadUrl, string filePath, IProgress<int>? progress)
        {
            // The absolute cap bounds the whole attempt, even when bytes keep trickling in fast
            // enough to hold off the watchdog.
            using var totalCts    = new CancellationTokenSource(TimeSpan.FromMinutes(10)); // absolute cap
            // The watchdog starts counting during the header wait. Each CancelAfter call below
            // pushes its deadline forward by another 60 seconds.
            using var inactivityCts = new CancellationTokenSource(TimeSpan.FromSeconds(60)); // no-bytes watchdog
            using var linked      = CancellationTokenSource.CreateLinkedTokenSource(totalCts.Token, inactivityCts.Token);

            // ResponseHeadersRead lets status, final host and Content-Length be checked before the
            // body is streamed.
            using var response = await _downloadHttp.GetAsync(
                downloadUrl, HttpCompletionOption.ResponseHeadersRead, linked.Token);

            // A non-success status throws here, and the retry loop in the caller counts that as a
            // failed attempt.
            response.EnsureSuccessStatusCode();

            // Trust re-check after redirects (HttpClient follows 3xx itself): never trust the
            // initial URL alone.
            if (!SecurityHelper.IsHostTrusted(response.RequestMessage?.RequestUri?.Host, TrustedDomains))
                return false;

            // A missing Content-Length becomes 0. That skips the early size check and the
            // percentage reports, but the running byte count below still enforces the cap.
            long total = response.Content.Headers.ContentLength ?? 0;
            if (total > MaxDownloadSize)
                return false;

            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token);
            // FileMode.Create truncates any earlier partial file. FileShare.None keeps other
            // readers out while the file is being written.
            await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920]; // 80 KB
            long totalRead = 0;
            // Restarts the 60-second window after headers, so slow header handling does not eat
            // into the time allowed for the first body bytes.
            inactivityCts.CancelAfter(TimeSpan.FromSeconds(60)); // reset inactivity watchdog
            int read;
            while ((read = await stream.ReadAsync(buffer, linked.Token)) > 0)
            {
                inactivityCts.CancelAfter(TimeSpan.FromSeconds(60)); // bytes still coming
                totalRead += read;
                // The running total is needed because Content-Length can be absent or understate
                // the real body size.
                if (totalRead > MaxDownloadSize)
                {
                    try { fileStream.Close(); File.Delete(filePath); } catch { }
                    return false;
                }
                await fileStream.WriteAsync(buffer.AsMemory(0, read), linked.Token);
                // Capped at 99. Example: 150 MB read of a 150 MB total gives 100, which is clamped
                // to 99 until verification completes.
                if (total > 0)
                    progress?.Report((int)Math.Min(99, totalRead * 100 / total));
            }
            return true;
        }

        private static string AttemptFilePath => Path.Combine(UpdateDirectory, "update_attempt.json");

        /// <summary>
        /// Per-install text log for this attempt, under UpdateDirectory. The path travels in the
        /// attempt record so a later run can point at the installer's log after a failed update.
        /// </summary>
        private static string SetupLogPathFor(string version)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(version)) return "";
                // Only letters, digits and dots are kept, so the version cannot add path
                // separators or quotes to the log path or the /LOG argument. Example: "8.6.1-beta"
                // becomes "8.6.1beta".
                var safe = new string(version.Where(c => char.IsLetterOrDigit(c) || c == '.').ToArray());
                if (safe.Length == 0) return "";
                return Path.Combine(UpdateDirectory, "setup-" + safe + ".log");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Version the INSTALLER will put on disk, read from its embedded product-version
        /// resource. The attempt file must record what the install *will* produce, not
        /// what happens to be installed right now.
        /// </summary>
        internal static string ReadInstallerVersion(string filePath)
        {
            try
            {
                var v = FileVersionInfo.GetVersionInfo(filePath).ProductVersion ?? "";
                v = v.Trim();
                // Keep the first three version components.
                var parts = v.Split('.');
                return parts.Length >= 3 ? string.Join(".", parts.Take(3)) : v;
            }
            catch { return ""; }
        }

        private static string RunningVersion()
        {
            try
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // Revision is left out, to match the three-part strings written by
                // ReadInstallerVersion.
                if (v != null) return $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Record the install we are about to launch, so the NEXT startup can tell whether the
        /// installer succeeded. <paramref name="targetVersion"/> is the INSTALLER's embedded
        /// version.
        /// </summary>
        private static void RecordInstallAttempt(string targetVersion, string setupLogPath)
        {
            try
            {
                var record = new
                {
                    version = targetVersion ?? "",
                    from = RunningVersion(),
                    at = DateTime.UtcNow.ToString("o"),
                    log = setupLogPath ?? ""
                };
                // Writing to a temp file and then moving it means a crash never leaves a
                // half-written attempt record for the next startup to read.
                var tmp = AttemptFilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(record));
                File.Move(tmp, AttemptFilePath, overwrite: true);
            }
            catch { /* best-effort: failure here only disables the outcome check */ }
        }

        /// <summary>
        /// Pure verdict for an attempt record vs the running version: the install is judged a
        /// success iff the running version is not older than the attempted one.
        /// </summary>
        internal static SelfUpdateOutcome Judge(string attemptedVersion, string runningVersion)
        {
            // A blank version on either side gives no verdict, instead of comparing against an
            // all-zero version.
            if (string.IsNullOrWhiteSpace(attemptedVersion) ||
                string.IsNullOrWhiteSpace(runningVersion)) return SelfUpdateOutcome.Unknown;
            // An equal or newer running version counts as success, so a later manual upgrade is
            // not reported as a failure.
            return CompareVersions(runningVersion, attemptedVersion) < 0
                ? SelfUpdateOutcome.Failed
                : SelfUpdateOutcome.Succeeded;
        }

        /// <summary>
        /// Pending auto-update verdict, if any. The attempt record is consumed on the first
        /// startup that reads it, so the banner shows at most once; an unreadable/absent
        /// record leaves <see cref="SelfUpdateVerdict.Outcome"/> at Unknown.
        /// </summary>
        public static SelfUpdateVerdict TakeSelfUpdateOutcome(string runningVersion)
        {
            // Recovery mode can switch this banner off entirely, and in that case the record is
            // left on disk.
            if (RecoveryMode.Suppressed(RecoveryWriter.SelfUpdateVerdict)) return new SelfUpdateVerdict();
            try
            {
                string path = AttemptFilePath;
                if (!File.Exists(path)) return new SelfUpdateVerdict();

                string attempted = "", from = "", setupLog = "";
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    var r = doc.RootElement;
                    if (r.TryGetProperty("version", out var v)) attempted = v.GetString() ?? "";
                    if (r.TryGetProperty("from", out var f)) from = f.GetString() ?? "";
                    if (r.TryGetProperty("log", out var l)) setupLog = l.GetString() ?? "";
                }
                catch { /* corrupt record → treated as Unknown below, still consumed */ }
                // The record is deleted even when unreadable, so a corrupt file cannot bring the
                // banner back on every start.
                try { File.Delete(path); } catch { }

                var outcome = Judge(attempted, runningVersion);
                if (outcome == SelfUpdateOutcome.Unknown)
                    return new SelfUpdateVerdict { Outcome = outcome, AttemptedVersion = attempted, FromVersion = from };

                bool succeeded = outcome == SelfUpdateOutcome.Succeeded;
                return new SelfUpdateVerdict
                {
                    Outcome = outcome,
                    AttemptedVersion = attempted,
                    FromVersion = from,
                    // Failed-path only, and only when the installer's log file still exists.
                    SetupLogPath = !succeeded && setupLog.Length > 0 && File.Exists(setupLog)
                        ? setupLog : "",
                };
            }
            catch { return new SelfUpdateVerdict(); }
        }

        /// <summary>
        /// Launch the installer after verifying it: the path must live inside our updates dir,
        /// its SHA-256 must equal the expected hash, and it must pass the Authenticode publisher
        /// gate. Reports whether the gates refused (caller can fall back to a re-download
        /// without a false "could not be launched" message).
        /// </summary>
        public static bool LaunchInstaller(string filePath, string expectedSha256, out bool refused)
        {
            // Starting with refused = true means every early return reports a gate refusal. The
            // flag flips to false only once all checks pass.
            refused = true; // safe default: any early-exit below = refused
            try
            {
                // Hard path containment plus hash and publisher checks: a verified SHA-256 only
                // proves transport integrity; the publisher check is what proves the bytes are ours.
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)
                    || !WindowsSecurity.IsPathInside(filePath, UpdateDirectory)
                    || string.IsNullOrWhiteSpace(expectedSha256)
                    || !SecurityHelper.VerifyFileHash(filePath, expectedSha256)
                    || !AuthenticodeGateOk(filePath))
                    return false;
                // Past this point a false return means the launch itself failed, not that
                // verification refused it.
                refused = false;

                var setupArgs = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL";
                var targetVersion = ReadInstallerVersion(filePath);
                var setupLogPath = SetupLogPathFor(targetVersion);
                // The log path is quoted because the update directory may contain spaces.
                if (setupLogPath.Length > 0) setupArgs += " /LOG=\"" + setupLogPath + "\"";
                // UseShellExecute is required for the runas verb, which asks for elevation. A
                // declined prompt throws and the method returns false.
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    Arguments = setupArgs,
                    UseShellExecute = true,
                    Verb = "runas",
                });
                // The record is written only after Process.Start returns, so a declined or failed
                // launch leaves no attempt behind to judge on the next start.
                RecordInstallAttempt(targetVersion, setupLogPath);
                return true;
            }
            catch { return false; }
        }

        public static bool LaunchInstaller(string filePath, string expectedSha256)
        { bool _; return LaunchInstaller(filePath, expectedSha256, out _); }

        internal static int CompareVersions(string a, string b)
        {
            // A missing or non-numeric component counts as 0. Example: "8.6" equals "8.6.0", and
            // "8.6.x" equals "8.6.0".
            var ap = a.Split('.');
            var bp = b.Split('.');
            for (int i = 0; i < Math.Max(ap.Length, bp.Length); i++)
            {
                int av = i < ap.Length && int.TryParse(ap[i], out var x) ? x : 0;
                int bv = i < bp.Length && int.TryParse(bp[i], out var y) ? y : 0;
                // Only the sign of the result is meaningful. Example: "8.10" against "8.9" gives
                // 1, because components are compared as numbers, not text.
                if (av != bv) return av - bv;
            }
            return 0;
        }

        /// <summary>True if version a is older than version b.</summary>
        public static bool IsBelow(string a, string b)
        {
            // With no minimum supported version set, no running version counts as below it.
            if (string.IsNullOrWhiteSpace(b)) return false; // no lower bound -> nothing below it
            return CompareVersions(a, b) < 0;
        }
    }
}
