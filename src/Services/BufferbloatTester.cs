using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace TelneVia.Services
{
    /// <summary>
    /// Native bufferbloat test — "the most important metric for gaming".
    ///
    /// Topline / idle ping never show the lag a gamer feels. Bufferbloat does: when
    /// your connection is saturated (your PC downloading/uploading), your router's
    /// over-sized buffers queue packets and idle latency spikes 10–300+ ms. This
    /// measures the ACTUAL thing Waveform/Cloudflare show:
    ///   1. Idle latency — median ping to a stable host at rest.
    ///   2. Loaded latency — the same pings WHILE saturating the connection with
    ///      parallel downloads and uploads (5-second cycles).
    /// Bufferbloat = (loaded − idle) per direction; graded A–F. High bufferbloat maps
    /// directly to gaming lag spikes — a real fix (SQM/Smart-Queue, fq_codel/CAKE on
    /// the router) none of the timer tweaks address.
    ///
    /// The download/upload are run CONCURRENTLY for the whole measurement window so the
    /// queue stays full — the standard loaded-latency methodology. Self-contained: no
    /// external binaries, only against Cloudflare's public HTTPS endpoints.
    /// </summary>
    public static class BufferbloatTester
    {
        private const string PingTarget = "1.1.1.1";   // stable anycast resolver
        private const string DownUrl = "https://speed.cloudflare.com/__down?bytes=200000000";
        private const string UpUrl = "https://speed.cloudflare.com/__up";

        public class Result
        {
            public double IdleMs;
            public double LoadedDownMs;   // median latency while downloading
            public double LoadedUpMs;     // median latency while uploading
            public bool Ok;
            // Set when the server didn't answer at idle — there is no baseline, so we
            // must NOT grade "A" (0 ms bloat is meaningless without a real baseline).
            public bool NoBaseline;

            /// <summary>Latency added while downloading (loaded − idle).</summary>
            public double DownBloatMs => Math.Max(0, LoadedDownMs - IdleMs);
            /// <summary>Latency added while uploading (loaded − idle).</summary>
            public double UpBloatMs => Math.Max(0, LoadedUpMs - IdleMs);
            /// <summary>Worst-case bufferbloat — what a gamer feels in the worst direction.</summary>
            public double WorstBloatMs => Math.Max(DownBloatMs, UpBloatMs);
            public string Grade = "?";
            public string Summary = "";
        }

        // Mark a result as unmeasurable.
        internal static void MarkNoBaseline(Result r)
        {
            // The flags are forced here so a caller never sees Ok with a default grade when no
            // idle reply arrived.
            r.Ok = false;
            r.NoBaseline = true;
            r.Grade = "?";
            r.Summary = "Couldn't measure: the test server didn't answer at idle, so there is no baseline to compare against.";
        }

        /// <summary>
        /// Runs the bufferbloat test. <paramref name="log"/> receives progress lines,
        /// <paramref name="progress"/> receives a 0-100 hint.
        /// </summary>
        public static async Task<Result> RunAsync(Action<string> log = null, Action<int> progress = null,
                                                  CancellationToken ct = default)
        {
            void Log(string m) { log?.Invoke(m); }
            void Pct(int p) { progress?.Invoke(p); }
            var res = new Result();

            // The 30 s timeout bounds each single request; a 200 MB download that is still
            // streaming when it expires throws, and the loader then retries after 100 ms.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
            { Timeout = TimeSpan.FromSeconds(30) };

            try
            {
                // 1. Idle baseline.
                Log("Measuring idle latency (baseline)...");
                Pct(5);
                res.IdleMs = await PingWindowMedian(4000, ct: ct);
                // The ping loop exits through a break rather than an exception, so cancellation
                // has to be checked here explicitly or it would be mistaken for a missing
                // baseline.
                if (ct.IsCancellationRequested) { Log("Bufferbloat test cancelled."); Pct(100); return res; }
                if (res.IdleMs < 0)
                {
                    // No baseline at all (the server never answered at idle). We can't
                    // measure bufferbloat meaningfully — must NOT grade "A" (0 ms).
                    MarkNoBaseline(res);
                    Log("  Idle: no reply — no baseline, so no grade.");
                    Pct(100);
                    return res;
                }
                Log($"  Idle: {res.IdleMs:F0} ms");

                // 2. Loaded download.
                Log("Saturating download — measuring latency under load...");
                Pct(35);
                int dlSent = 0, dlGot = 0;
                using (var dlCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Four parallel streams are used because a single HTTP stream may not fill a
                    // fast link; each loader runs until dlCts is cancelled.
                    var loaders = new[] { 0, 1, 2, 3 }.Select(_ => SaturateDownload(http, dlCts.Token)).ToArray();
                    try
                    {
                        // Cancellation during this wait throws into the finally, so the loaders
                        // are still cancelled and awaited before the outer catch logs the cancel.
                        await Task.Delay(900, ct);   // let the queue fill
                        res.LoadedDownMs = await PingWindowMedian(5000,
                            onSent: p => dlSent = p, onGot: g => dlGot = g, ct: ct);
                    }
                    finally
                    {
                        // The loaders must be stopped and awaited before leaving the using block,
                        // or they would keep reading on a disposed token source and keep the link
                        // busy during the next phase.
                        dlCts.Cancel();
                        // Loader failures are swallowed because only the ping window matters here;
                        // SaturateDownload already turns cancellation into a normal exit.
                        try { await Task.WhenAll(loaders); } catch { }
                    }
                }
                if (res.LoadedDownMs >= 0)
                    Log($"  Loaded (download): {res.LoadedDownMs:F0} ms  (+{res.DownBloatMs:F0} ms bloat)");
                else
                    Log($"  Loaded (download): pings DROPPED under load ({dlGot}/{dlSent} answered)"); // severe bufferbloat/loss
                Pct(65);
                if (ct.IsCancellationRequested) { Log("Bufferbloat test cancelled."); Pct(100); return res; }

                // 3. Loaded upload.
                Log("Saturating upload — measuring latency under load...");
                int ulSent = 0, ulGot = 0;
                using (var ulCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Four parallel 8 MB POST loops run on the same shared client as the download
                    // phase, which has already been fully stopped by this point.
                    var loaders = new[] { 0, 1, 2, 3 }.Select(_ => SaturateUpload(http, ulCts.Token)).ToArray();
                    try
                    {
                        await Task.Delay(900, ct);
                        res.LoadedUpMs = await PingWindowMedian(5000,
                            onSent: p => ulSent = p, onGot: g => ulGot = g, ct: ct);
                    }
                    finally
                    {
                        ulCts.Cancel();
                        try { await Task.WhenAll(loaders); } catch { }
                    }
                }
                if (res.LoadedUpMs >= 0)
                    Log($"  Loaded (upload): {res.LoadedUpMs:F0} ms  (+{res.UpBloatMs:F0} ms bloat)");
                else
                    Log($"  Loaded (upload): pings DROPPED under load ({ulGot}/{ulSent} answered)"); // severe bufferbloat/loss
                Pct(95);
                if (ct.IsCancellationRequested) { Log("Bufferbloat test cancelled."); Pct(100); return res; }

                // This is always true here, since a negative idle already returned above; the
                // grade stays "?" only on the cancellation paths.
                if (res.IdleMs >= 0)
                {
                    // Any direction that lost every ping is graded F outright, because Grade would
                    // read a -1 loaded value as zero bloat and could award an "A".
                    if (res.LoadedDownMs < 0 || res.LoadedUpMs < 0)
                    {
                        // Pings DROPPED under load: connection overwhelmed = severe bufferbloat / packet loss.
                        var sentL = res.LoadedDownMs < 0 ? dlSent : ulSent;
                        var gotL = res.LoadedDownMs < 0 ? dlGot : ulGot;
                        var dirL = res.LoadedDownMs < 0 ? "download" : "upload";
                        res.Grade = "F";
                        res.Summary = $"Pings dropped under load ({gotL}/{sentL} answered while saturating {dirL}) — "
                            + "severe bufferbloat / packet loss. Your link is so overloaded under traffic that real-time packets "
                            + "are lost. Enable SQM/Smart-Queue (fq_codel/CAKE) on your ROUTER — no PC tweak fixes this.";
                    }
                    else
                    {
                        Grade(res);
                    }
                }
                // Ok is set even for the dropped-ping F result, since an F there is a real
                // measurement; only MarkNoBaseline and the exception or cancel paths leave it
                // false.
                res.Ok = true;

                if (res.LoadedDownMs < 0 || res.LoadedUpMs < 0)
                    Log($"Bufferbloat grade: {res.Grade} — pings dropped under load (severe bufferbloat / packet loss)");
                else
                    Log($"Bufferbloat grade: {res.Grade} — +{res.WorstBloatMs:F0} ms added under load");
            }
            catch (OperationCanceledException) { Log("Bufferbloat test cancelled."); }
            catch (Exception e) { Log("Bufferbloat test error: " + e.Message); }

            Pct(100);
            return res;
        }

        /// <summary>
        /// Grade the worst-direction bufferbloat (+ms under load) on an A–F scale.
        /// </summary>
        private static void Grade(Result r)
        {
            // Loaded values below idle have already been clamped to 0 by the bloat properties, so
            // b is never negative.
            double b = r.WorstBloatMs;
            // The bands are half-open on the upper edge, so 30 ms is a B and 250 ms is an F; for
            // example idle 20, download 45, upload 130 gives a worst bloat of 110, which is a D.
            r.Grade = b < 30 ? "A" : b < 60 ? "B" : b < 100 ? "C" : b < 250 ? "D" : "F";
            r.Summary = r.Grade switch
            {
                "A" => "Excellent — your connection stays responsive under load. No bufferbloat.",
                "B" => "Good — minor latency increase under load; fine for most gaming.",
                "C" => "Moderate bufferbloat — you'll feel lag spikes when others stream/download.",
                "D" => "High bufferbloat — heavy lag under load. Enable SQM/Smart-Queue (fq_codel/CAKE) on your ROUTER.",
                _ => "Severe bufferbloat — gaming while anything else uses the link will be very laggy. SQM on the router is the real fix (no PC tweak removes this).",
            };
        }

        /// <summary>
        /// Pings the target continuously for <paramref name="durationMs"/> and returns
        /// the MEDIAN round-trip time (ms) of the successful replies. Median, not mean,
        /// so a single outlier can't skew it. Returns -1 if every ping failed.
        /// </summary>
        private static async Task<double> PingWindowMedian(int durationMs, Action<int> onSent = null,
                                                           Action<int> onGot = null,
                                                           CancellationToken ct = default)
        {
            var rtts = new List<double>();
            int sent = 0;
            using var ping = new Ping();
            var sw = Stopwatch.StartNew();
            // The deadline is only checked between pings, and each ping can take up to 1500 ms
            // plus the 40 ms pause, so a window can overrun durationMs by about 1.5 s.
            while (sw.ElapsedMilliseconds < durationMs && !ct.IsCancellationRequested)
            {
                // Counted before the send so that timeouts and thrown exceptions both show up as
                // sent but unanswered in the got/sent ratio.
                sent++;
                try
                {
                    var reply = await ping.SendPingAsync(PingTarget, 1500);
                    if (reply.Status == IPStatus.Success)
                        rtts.Add(reply.RoundtripTime);
                }
                catch { }
                if (ct.IsCancellationRequested) break;
                // Sequential pings (self-limiting) so reply timestamps stay honest.
                await Task.Delay(40);
            }
            // Report sent/received BEFORE the cancellation early-returns (cancellation
            // inside the ping loop ends it via break, not an exception).
            onSent?.Invoke(sent);
            onGot?.Invoke(rtts.Count);
            // -1 is the "no reply" sentinel that callers test with < 0, so a real 0 ms reply still
            // counts as a valid measurement.
            if (rtts.Count == 0) return -1;
            rtts.Sort();
            // With an even count this takes the upper of the two middle values rather than
            // averaging them; for sorted [10, 12, 20, 40] it returns 20, and for a single reply it
            // returns that reply.
            return rtts[rtts.Count / 2];   // upper-middle ~= median
        }

        /// <summary>
        /// Streams a large download in a loop until cancelled, keeping the downlink
        /// saturated so the router's buffer fills (the bufferbloat condition).
        /// </summary>
        private static async Task SaturateDownload(HttpClient http, CancellationToken ct)
        {
            var buf = new byte[64 * 1024];
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using var resp = await http.GetAsync(DownUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                    await using var stream = await resp.Content.ReadAsStreamAsync(ct);
                    // The bytes are discarded; reading them is only there to keep the downlink
                    // busy, and once the stream is drained a new request starts at the top of the
                    // loop.
                    while ((await stream.ReadAsync(buf, ct)) > 0) { /* drain */ }
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }   // client disposed during cancel
                catch { try { await Task.Delay(100, ct); } catch { break; } }
            }
        }

        /// <summary>
        /// Streams a large upload in a loop until cancelled, saturating the uplink.
        /// </summary>
        private static async Task SaturateUpload(HttpClient http, CancellationToken ct)
        {
            // One buffer is allocated and reused for every POST in this loader, so memory stays at
            // 8 MB per loader however long the phase runs.
            var payload = new byte[8 * 1024 * 1024];   // 8 MB per POST
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using var content = new ByteArrayContent(payload);
                    using var resp = await http.PostAsync(UpUrl, content, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }   // client disposed during cancel
                catch { try { await Task.Delay(100, ct); } catch { break; } }
            }
        }
    }
}
