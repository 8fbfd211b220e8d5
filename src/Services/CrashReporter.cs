using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TelneVia.Models;
using Microsoft.Win32;

namespace TelneVia.Services;

/// <summary>
/// Crash reporting. Builds a scrubbed diagnostic report, spools it on this
/// machine, and sends the spool according to the user's mode: "Always",
/// "Ask" (default), or "Never", which deletes the spool.
/// </summary>
public static class CrashReporter
{
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL");

    private static string ModeFile => Path.Combine(DataDir, "diag_mode.txt");
    private static string SpoolDir => Path.Combine(DataDir, "reports");
    private static string LedgerFile => Path.Combine(DataDir, "diag_ledger.json");
    private static string CrashLogFile => Path.Combine(DataDir, "crash_log.txt");

    /// <summary>
    /// The 1 MiB response cap bounds memory use however large the server's reply is.
    /// </summary>
    private static readonly HttpClient _http = SecurityHelper.CreateApiHttpClient(
        8, requireSessionHeader: false, maxResponseBytes: 1L << 20, followRedirects: true,
        identifiesAsBrowser: false);

    private static readonly JsonSerializerOptions _json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static readonly Regex FrameMethod = new(@"(TelneVia[^\s(]*)", RegexOptions.Compiled);
    /// <summary>
    /// Parses breadcrumb lines shaped like "12.5s ui: clicked"; group 1 is the seconds, group 2 the
    /// category, group 3 the message.
    /// </summary>
    private static readonly Regex CrumbLine = new(@"^\s*(-?\d+(?:\.\d+)?)s\s+([^:]+):\s?(.*)$", RegexOptions.Compiled);

    private static readonly object _ledgerLock = new();

    /// <summary>
    /// MaxSpool=10 means an eleventh spooled report evicts the oldest file.
    /// </summary>
    private const int MaxSpool = 10;               // newest reports kept in the spool
    private const int LedgerCap = 200;             // bounded sent-report record
    private const int LogTailBytes = 8 * 1024;     // 8 KiB tail of crash_log.txt, never load whole
    private const int MaxStackFrames = 80;         // per exception, in the report's stack array

    // --- mode ---

    /// <summary>
    /// The user's diagnostic telemetry choice (default Ask).
    /// </summary>
    public static CrashReportMode GetMode()
    {
        try
        {
            if (!File.Exists(ModeFile)) return CrashReportMode.Ask;
            // Any unrecognised or empty text falls back to Ask, the default that needs consent
            // before sending.
            return File.ReadAllText(ModeFile).Trim().ToLowerInvariant() switch
            {
                "always" => CrashReportMode.Always,
                "never" => CrashReportMode.Never,
                _ => CrashReportMode.Ask,
            };
        }
        catch { return CrashReportMode.Ask; }
    }

    public static void SetMode(CrashReportMode mode)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            var tmp = ModeFile + ".tmp";
            File.WriteAllText(tmp, mode.ToString().ToLowerInvariant());
            File.Move(tmp, ModeFile, overwrite: true);
        }
        catch { /* best effort — failure just leaves the old/default mode in place */ }
        // The purge runs even when the mode write failed, so choosing Never always clears queued
        // reports.
        if (mode == CrashReportMode.Never) PurgeSpool();
    }

    // --- build ---

    /// <summary>
    /// Builds a scrubbed report for a crash of the given kind, with optional
    /// exception, dump metadata, startup phase and uptime.
    /// </summary>
    public static CrashReport BuildReport(CrashKind kind, Exception? ex = null,
        CrashReport.DumpMeta? dumpMeta = null,
        string startupPhase = "steady", double? uptimeSeconds = null)
    {
        var r = new CrashReport
        {
            Kind = CrashReport.WireKind(kind),
            ReportId = Guid.NewGuid().ToString("N"),
            Dump = dumpMeta,
            App = new CrashReport.AppBlock
            {
                Version = SafeVersion(),
                StartupPhase = string.IsNullOrWhiteSpace(startupPhase) ? "steady" : startupPhase,
                // An unclean exit belongs to an earlier process, so its uptime
                // is unknown and reported as 0.
                UptimeS = (long)Math.Max(0.0, uptimeSeconds
                    ?? (kind == CrashKind.UncleanExit ? 0.0 : ProcessUptimeSeconds())),
            },
            Os = ReadOsBlock(),
            Hw = ReadHwBlock(),
            Breadcrumbs = SnapshotStructuredBreadcrumbs(),
        };

        // An exception is not attached to an unclean exit, since it cannot belong to the earlier
        // process.
        if (ex != null && kind != CrashKind.UncleanExit)
        {
            var chain = BuildExceptionChain(ex);
            if (chain.Count > 0) r.Exception = new CrashReport.ExceptionBlock { Chain = chain };
        }

        // The log tail is bounded by LogTailBytes and scrubbed.
        r.LogTail = CrashReportScrubber.Scrub(ReadLogTail());

        r.Fingerprint = ComputeFingerprint(kind, ex, r.App.Version);
        return r;
    }

    private static List<CrashReport.ExceptionEntry> BuildExceptionChain(Exception ex)
    {
        var chain = new List<CrashReport.ExceptionEntry>();
        try
        {
            Exception? cur = ex;
            var depth = 0;
            // At most 6 levels of InnerException are followed, which bounds both report size and
            // the loop on deep chains.
            while (cur != null && depth++ < 6)
            {
                chain.Add(new CrashReport.ExceptionEntry
                {
                    Type = SafeTypeName(cur),
                    Message = CrashReportScrubber.Scrub(cur.Message ?? ""),
                    Stack = ScrubStack(cur.StackTrace),
                });
                cur = cur.InnerException;
            }
        }
        catch { /* ignore */ }
        return chain;
    }

    private static List<string> ScrubStack(string? stackText)
    {
        var frames = new List<string>();
        if (string.IsNullOrEmpty(stackText)) return frames;
        try
        {
            foreach (var raw in stackText.Split('\n'))
            {
                // Splitting on '\n' leaves a '\r' on CRLF stacks, which is trimmed here along with
                // blanks.
                var t = raw.Trim(new[] { '\r', ' ', '\t' });
                if (t.Length == 0) continue;
                frames.Add(CrashReportScrubber.Scrub(t));
                if (frames.Count >= MaxStackFrames) break;
            }
        }
        catch { /* ignore */ }
        return frames;
    }

    // --- fingerprint ---

    private static string ComputeFingerprint(CrashKind kind, Exception? ex, string version)
    {
        try
        {
            // Every unclean exit within one version shares a single fingerprint, grouping them
            // server-side.
            if (kind == CrashKind.UncleanExit || ex == null)
                return Sha256Hex("unclean_exit:" + version);

            var funcs = new List<string>();
            var st = ex.StackTrace;
            if (!string.IsNullOrEmpty(st))
            {
                foreach (var raw in st.Split('\n'))
                {
                    var m = FrameMethod.Match(raw);
                    if (!m.Success) continue;
                    funcs.Add(m.Groups[1].Value);
                    // Only the first three app frames are hashed, so deeper call paths do not
                    // split the same crash into separate groups.
                    if (funcs.Count >= 3) break;
                }
            }

            // No "TelneVia*" frame — fall back to the first up-to-3
            // frames without their argument lists rather than fingerprinting "".
            if (funcs.Count == 0)
            {
                if (!string.IsNullOrEmpty(st))
                {
                    foreach (var raw in st.Split('\n'))
                    {
                        var t = raw.Trim();
                        if (!t.StartsWith("at ", StringComparison.Ordinal)) continue;
                        var par = t.IndexOf('(');
                        // The argument list is cut at '(' so that, for the same crash, the hash
                        // does not depend on file paths or line numbers.
                        funcs.Add(par > 0 ? t.Substring(0, par) : t);
                        if (funcs.Count >= 3) break;
                    }
                }
            }

            // Example payload:
            // "System.NullReferenceException|TelneVia.A.B;TelneVia.C.D".
            var payload = SafeTypeName(ex) + "|" + string.Join(";", funcs);
            return Sha256Hex(payload);
        }
        catch
        {
            // Even a failure still yields a per-version hash rather than throwing out of
            // BuildReport.
            return Sha256Hex("fingerprint-error:" + version);
        }
    }

    private static List<CrashReport.Breadcrumb> SnapshotStructuredBreadcrumbs()
    {
        var crumbs = new List<CrashReport.Breadcrumb>();
        try
        {
            var raw = Breadcrumbs.Snapshot();
            if (string.IsNullOrEmpty(raw)) return crumbs;
            foreach (var line in raw.Split('\n'))
            {
                var m = CrumbLine.Match(line);
                if (!m.Success) continue;
                // An unparsable time leaves t at 0 instead of dropping the crumb; InvariantCulture
                // keeps "1.5" readable under a comma-decimal locale.
                _ = double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var t);
                crumbs.Add(new CrashReport.Breadcrumb
                {
                    T = t,
                    Cat = CrashReportScrubber.Scrub(m.Groups[2].Value.Trim()),
                    Msg = CrashReportScrubber.Scrub(m.Groups[3].Value.Trim()),
                });
            }
        }
        catch { /* ignore */ }
        return crumbs;
    }

    private static CrashReport.OsBlock ReadOsBlock()
    {
        var os = new CrashReport.OsBlock();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            os.Build = key?.GetValue("CurrentBuildNumber")?.ToString() ?? "";
            os.DisplayVersion = key?.GetValue("DisplayVersion")?.ToString() ?? "";
        }
        catch { /* ignore */ }
        try
        {
            // The SysInfo fallback is used only when the registry gave nothing.
            if (string.IsNullOrEmpty(os.Build)) os.Build = MainWindow.SysInfo?.WindowsBuild ?? "";
            if (string.IsNullOrEmpty(os.DisplayVersion)) os.DisplayVersion = MainWindow.SysInfo?.WindowsVersion ?? "";
        }
        catch { /* ignore */ }
        return os;
    }

    private static CrashReport.HwBlock ReadHwBlock()
    {
        var hw = new CrashReport.HwBlock();
        try
        {
            var si = MainWindow.SysInfo;
            if (si != null)
            {
                hw.Tier = si.Tier.ToString();
                hw.GpuVendor = si.GpuVendor ?? "";
                hw.CpuCores = si.CpuCores;
                // Example: a TotalRamMB of 16300 gives 16300/1024 = 15.9, which rounds to 16 GB.
                hw.RamGb = si.TotalRamMB > 0 ? (int)Math.Round(si.TotalRamMB / 1024.0) : 0;
            }
        }
        catch { /* ignore */ }
        return hw;
    }

    private static string SafeVersion()
    {
        try { return MainWindow.VERSION ?? ""; } catch { return ""; }
    }

    /// <summary>Age of this process in seconds; 0.0 when its start time is
    /// unreadable.</summary>
    private static double ProcessUptimeSeconds()
    {
        try
        {
            using var p = Process.GetCurrentProcess();
            var up = (DateTime.Now - p.StartTime).TotalSeconds;
            return up > 0 ? up : 0.0;
        }
        catch { return 0.0; }
    }

    private static string ReadLogTail()
    {
        try
        {
            if (!File.Exists(CrashLogFile)) return "";
            // FileShare.ReadWrite lets the tail be read while the log is still open for appending
            // elsewhere.
            using var fs = new FileStream(CrashLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Example: for a 20000-byte log, reading starts at 20000 - 8192 = 11808; the seek may
            // split a multi-byte UTF-8 character at that point.
            var start = Math.Max(0, fs.Length - LogTailBytes);
            fs.Seek(start, SeekOrigin.Begin);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            return sr.ReadToEnd();
        }
        catch { return ""; }
    }

    private static string SafeTypeName(Exception ex)
    {
        try { return ex.GetType().FullName ?? ex.GetType().Name; } catch { return "Exception"; }
    }

    private static string Sha256Hex(string s)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    }

    // --- spool ---

    /// <summary>
    /// Writes the report as one JSON file into the spool (named by UTC time so
    /// the files sort oldest first), then trims the spool to MaxSpool files.
    /// </summary>
    public static void Enqueue(CrashReport report)
    {
        try
        {
            if (report == null) return;
            Directory.CreateDirectory(SpoolDir);
            // The 17-digit UTC timestamp prefix makes ordinal name order the same as age order for
            // both TrimSpool and DrainAsync.
            var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{report.ReportId}.json";
            var path = Path.Combine(SpoolDir, name);
            var tmp = path + ".tmp";
            // The temp file ends in ".json.tmp", so the "*.json" enumerations never pick up a
            // half-written report.
            File.WriteAllText(tmp, JsonSerializer.Serialize(report, _json));
            File.Move(tmp, path, overwrite: true);
            TrimSpool();
        }
        catch { /* ignore */ }
    }

    private static void TrimSpool()
    {
        try
        {
            var files = Directory.GetFiles(SpoolDir, "*.json")
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
            while (files.Count > MaxSpool)
            {
                // The entry is dropped from the list even when the delete fails, so the loop
                // always ends.
                try { File.Delete(files[0]); } catch { /* ignore */ }
                files.RemoveAt(0);
            }
        }
        catch { /* ignore */ }
    }

    // --- drain ---

    /// <summary>Sends spooled reports oldest first. A sent or permanently
    /// rejected report is deleted; a transient failure stops the drain and
    /// keeps the rest for a later attempt.</summary>
    public static async
        System.Threading.Tasks.Task DrainAsync()
    {
        if (RecoveryMode.Suppressed(RecoveryWriter.CrashReportDrain)) return;
        try
        {
            if (!Directory.Exists(SpoolDir)) return;
            var files = Directory.GetFiles(SpoolDir, "*.json")
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
            foreach (var file in files)
            {
                // The mode is checked again before every send, so switching to Never mid-drain
                // stops further uploads and empties the spool.
                if (GetMode() == CrashReportMode.Never) { PurgeSpool(); return; }

                string json;
                try { json = File.ReadAllText(file); }
                catch { continue; }

                CrashReport? report;
                try { report = JsonSerializer.Deserialize<CrashReport>(json, _json); }
                catch { report = null; }
                if (report == null)
                {
                    // A file that does not deserialize will never send, so it is deleted rather
                    // than retried forever.
                    try { File.Delete(file); } catch { /* ignore */ }
                    continue;
                }

                // The original JSON text is sent, not a re-serialised copy, so the upload is
                // exactly what was spooled.
                var (sent, permanent) = await PostAsync(json).ConfigureAwait(false);
                if (sent)
                {
                    try { File.Delete(file); } catch { /* ignore */ }
                    AppendLedger(report);
                }
                else if (permanent)
                {
                    try { File.Delete(file); } catch { /* ignore */ }
                }
                else
                {
                    // A transient failure stops the whole drain, keeping order and avoiding
                    // repeated failing requests; later files wait for the next drain.
                    return;
                }
            }
        }
        catch { /* ignore */ }
    }

    private static async
        System.Threading.Tasks.Task<(bool sent, bool permanent)> PostAsync(
        string json)
    {
        try
        {
            byte[] gz;
            using (var ms = new MemoryStream())
            {
                // The GZip stream must be disposed before ToArray so its final block is flushed;
                // leaveOpen keeps ms usable for that call.
                using (var gzip = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                {
                    var raw = Encoding.UTF8.GetBytes(json);
                    gzip.Write(raw, 0, raw.Length);
                }
                gz = ms.ToArray();
            }
            {
                using var content = new ByteArrayContent(gz);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using var resp = await _http.PostAsync(
                    "https://api.crashdesk.example/telemetry/crash", content).ConfigureAwait(false);
                // 4xx = the server rejected the report as malformed/over-cap — permanent, drop it
                // rather than retrying forever. 429 (rate limited) and any 5xx are transient.
                if (resp.IsSuccessStatusCode) return (true, false);
                var code = (int)resp.StatusCode;
                var permanent = code >= 400 && code < 500 && resp.StatusCode != HttpStatusCode.TooManyRequests;
                return (false, permanent);
            }
        }
        catch
        {
            // A network error or timeout is treated as transient, so the report stays spooled.
            return (false, false);
        }
    }

    public static void PurgeSpool()
    {
        try
        {
            if (Directory.Exists(SpoolDir)) Directory.Delete(SpoolDir, true);
        }
        catch { /* ignore */ }
    }

    // --- ledger ---

    /// <summary>Reads the sent-report ledger (newest appended last), capped at
    /// LedgerCap. Returns an empty list — never throws — on a missing or
    /// corrupt file.</summary>
    public static List<Entry> ReadLedger() => TryReadLedger() ?? new List<Entry>();

    /// <summary>Like <see cref="ReadLedger"/>, but returns null instead of an
    /// empty list when the ledger is malformed, oversized, or unreadable.</summary>
    public static List<Entry>? TryReadLedger()
    {
        try
        {
            // A missing ledger is a valid empty list; only a bad or oversized one returns null.
            if (!File.Exists(LedgerFile)) return new List<Entry>();
            string json = File.ReadAllText(LedgerFile);
            SecurityHelper.ValidateJsonSize(json, 1 << 20);
            return JsonSerializer.Deserialize<List<Entry>>(
                json, SecurityHelper.SafeJsonOptions)
                ?? new List<Entry>();
        }
        catch { return null; }
    }

    /// <summary>Appends a ledger row for a shared crash. The ledger is local provenance,
    /// not a copy of the report's diagnostic contents.</summary>
    private static void AppendLedger(CrashReport report)
    {
        // The lock serialises the read-modify-write between concurrent background drains inside
        // this process.
        lock (_ledgerLock)
        {
            try
            {
                // A corrupt ledger reads as empty here and is overwritten, losing its old rows.
                var entries = ReadLedger();
                entries.Add(new Entry
                {
                    ReportId = report.ReportId,
                    Utc = DateTime.UtcNow.ToString("o"),
                    Kind = report.Kind,
                    Mode = GetMode().ToString().ToLowerInvariant(),
                });
                // Example: with 201 entries, the oldest one is removed so that 200 remain.
                if (entries.Count > LedgerCap) entries.RemoveRange(0, entries.Count - LedgerCap);

                Directory.CreateDirectory(DataDir);
                var tmp = LedgerFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(entries, _json));
                File.Move(tmp, LedgerFile, overwrite: true);
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Fire-and-forget send of a report the user chose to share: spools it and
    /// drains the spool in the background, unless reporting is set to Never.
    /// </summary>
    public static void SendConsented(CrashReport report)
    {
        if (report == null) return;
        // The caller never waits on this, and every failure inside is swallowed.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // Checking the mode before enqueueing means a Never choice never writes the report
                // to disk at all.
                if (GetMode() == CrashReportMode.Never) { PurgeSpool(); return; }
                Enqueue(report);
                await DrainAsync().ConfigureAwait(false);
            }
            catch { /* ignore */ }
        });
    }

    /// <summary>One row of the sent-report ledger.</summary>
    public sealed class Entry
    {
        [JsonPropertyName("report_id")]
        public string ReportId { get; set; } = "";

        [JsonPropertyName("utc")]
        public string Utc { get; set; } = "";

        [JsonPropertyName("kind")]
        public string Kind { get; set; } = "";

        [JsonPropertyName("mode")]
        public string Mode { get; set; } = "";
    }
}
