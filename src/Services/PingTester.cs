using System.Net.Sockets;
using TelneVia.Models;

namespace TelneVia.Services;

public static class PingTester
{
    /// <summary>Regional AWS endpoints to test — representative servers per region.</summary>
    public static List<PingResult> GetServerList() => new()
    {
        // ── Asia ──
        new() { Region = "India — Mumbai",      Host = "dynamodb.ap-south-1.amazonaws.com",     Category = "ASIA" },
        new() { Region = "India — Hyderabad",   Host = "dynamodb.ap-south-2.amazonaws.com",     Category = "ASIA" },
        new() { Region = "Singapore",           Host = "dynamodb.ap-southeast-1.amazonaws.com", Category = "ASIA" },
        new() { Region = "Japan — Tokyo",       Host = "dynamodb.ap-northeast-1.amazonaws.com", Category = "ASIA" },
        new() { Region = "South Korea — Seoul", Host = "dynamodb.ap-northeast-2.amazonaws.com", Category = "ASIA" },
        new() { Region = "Bahrain — Middle East", Host = "dynamodb.me-south-1.amazonaws.com",   Category = "ASIA" },
        new() { Region = "Hong Kong",           Host = "dynamodb.ap-east-1.amazonaws.com",      Category = "ASIA" },

        // ── Europe ──
        new() { Region = "Germany — Frankfurt", Host = "dynamodb.eu-central-1.amazonaws.com",  Category = "EUROPE" },
        new() { Region = "Ireland — Dublin",    Host = "dynamodb.eu-west-1.amazonaws.com",     Category = "EUROPE" },
        new() { Region = "UK — London",         Host = "dynamodb.eu-west-2.amazonaws.com",     Category = "EUROPE" },
        new() { Region = "Sweden — Stockholm",  Host = "dynamodb.eu-north-1.amazonaws.com",    Category = "EUROPE" },

        // ── Americas ──
        new() { Region = "US East — Virginia",  Host = "dynamodb.us-east-1.amazonaws.com",     Category = "AMERICAS" },
        new() { Region = "US West — Oregon",    Host = "dynamodb.us-west-2.amazonaws.com",     Category = "AMERICAS" },
        new() { Region = "Brazil — São Paulo",  Host = "dynamodb.sa-east-1.amazonaws.com",     Category = "AMERICAS" },

        // ── Oceania ──
        new() { Region = "Australia — Sydney",  Host = "dynamodb.ap-southeast-2.amazonaws.com", Category = "OCEANIA" },
    };

    /// <summary>TCP connect RTT (port 443). Returns -1 on failure/timeout.</summary>
    public static async Task<int> TestLatencyAsync(string host, int port = 443, int timeoutMs = 3000)
    {
        // The linked token is cancelled on every exit path (timeout, success or exception) so the
        // pending delay never outlives the call.
        using var cts = new CancellationTokenSource();
        try
        {
            using var tcp = new TcpClient();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // ConnectAsync returns a ValueTask; converting it to a Task lets it take part in
            // WhenAny and be awaited again below.
            var connectTask = tcp.ConnectAsync(host, port, cts.Token).AsTask();
            var timeoutTask = Task.Delay(timeoutMs, cts.Token);
            var done = await Task.WhenAny(connectTask, timeoutTask);
            if (done == connectTask)
            {
                // Awaiting the finished task rethrows a refused or unresolved connect, which the
                // catch turns into -1.
                await connectTask; // propagate failures
                sw.Stop();
                // The figure covers DNS resolution as well as the TCP handshake, so a first probe
                // to a host can read higher than later ones.
                return tcp.Connected ? (int)sw.ElapsedMilliseconds : -1;
            }
            cts.Cancel();
            // Drain the unawaited connect so a late socket error doesn't surface as an
            // unobserved task exception after we've already returned.
            _ = connectTask.ContinueWith(t => _ = t.Exception, TaskScheduler.Default);
            // A timeout is reported the same way as a failure; callers cannot tell the two apart
            // from -1.
            return -1;
        }
        catch { return -1; }
        finally { cts.Cancel(); }
    }

    public static async Task TestAllAsync(
        List<PingResult> servers,
        Action<PingResult>? onResult = null,
        CancellationToken ct = default)
    {
        // Cap at four probes in flight rather than all at once.
        using var gate = new SemaphoreSlim(4);
        // Probes start in list order but finish in any order, so onResult may fire for servers out
        // of sequence and from pool threads.
        await Task.WhenAll(servers.Select(async server =>
        {
            // Acquire OUTSIDE the try/finally — if cancelled while waiting for the
            // gate, we never took a permit, and releasing one here would leak it
            // (raising the cap for every probe still running after this one, not
            // just the cancelled one).
            try { await gate.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            try
            {
                // Cancellation seen after taking a permit skips the probe; the finally still
                // returns the permit.
                if (ct.IsCancellationRequested) return;
                server.IsTesting = true;
                onResult?.Invoke(server);
                server.LatencyMs = await TestLatencyAsync(server.Host).ConfigureAwait(false);
                // onResult fires twice per server, once before the probe with IsTesting set and
                // once after with the latency filled in.
                server.IsTesting = false;
                onResult?.Invoke(server);
            }
            finally { gate.Release(); }
        }));
    }
}
