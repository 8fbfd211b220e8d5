using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace TelneVia.Services;

/// <summary>Batch G11 — verify and repair system file corruption.
/// Runs <c>DISM /Online /Cleanup-Image /RestoreHealth</c> first (repairs the underlying component
/// store) then <c>sfc /scannow</c> (verifies and fixes protected system files). Both are native
/// Windows Servicing tools; elevation is required and must already be in place.</summary>
public class SystemRepairService
{
    /// <summary>
    /// Holds 1 while a repair runs and 0 otherwise; it is only changed through Interlocked, so two
    /// callers can never both start DISM and SFC.
    /// </summary>
    private int _running;

    public async Task<string> RunRepairAsync(Action<string> log)
    {
        // Takes the flag atomically; a second caller gets a message back instead of waiting, and
        // the finally below clears the flag even if the core throws.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return "A system file repair is already running — wait for it to finish.";
        try { return await RunRepairCoreAsync(log); }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    public bool IsRunning => Volatile.Read(ref _running) != 0;

    private async Task<string> RunRepairCoreAsync(Action<string> log)
    {
        log("── DISM /RestoreHealth (repairs the component store — can take several minutes) ──");
        int dism = await RunStreamed(WindowsSecurity.SystemExecutable("DISM.exe"), "/Online /Cleanup-Image /RestoreHealth", log);
        log($"DISM finished (exit {dism}).");

        // Run SFC even if DISM reported a warning — it can still repair files from the
        // now-restored component store; stopping here would defeat the whole point of the fix.
        log("── SFC /scannow (verifies & repairs protected system files) ──");
        int sfc = await RunStreamed(WindowsSecurity.SystemExecutable("sfc.exe"), "/scannow", log);
        log($"SFC finished (exit {sfc}).");
        log("── Repair complete ──");
        // Only a zero exit from both tools counts as clean; a start failure returns -1 and so
        // lands in the warnings message.
        return (sfc == 0 && dism == 0)
            ? "Repair complete. If problems persist, restart and re-run."
            : "Repair finished with warnings — review the log; a restart may be required.";
    }

    private static async Task<int> RunStreamed(string exe, string args, Action<string> log)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = new Process { StartInfo = psi };
            // Both streams share this handler, so stdout and stderr lines reach the log
            // interleaved in arrival order, each indented by two spaces.
            void Handle(string? data)
            {
                if (string.IsNullOrEmpty(data)) return;
                // Strip stray null bytes from the tool output.
                string clean = data.Replace("\0", "").Trim();
                if (clean.Length > 0) log("  " + clean);
            }
            p.OutputDataReceived += (_, e) => Handle(e.Data);
            p.ErrorDataReceived += (_, e) => Handle(e.Data);
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // The blocking wait runs on the thread pool so the caller's thread stays free while
            // the tools run for minutes.
            await Task.Run(() => p.WaitForExit());
            return p.ExitCode;
        }
        catch (Exception ex) { log($"  {exe} error: {ex.Message}"); return -1; }
    }
}
