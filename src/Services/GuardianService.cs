using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Guardian: the background loop. Every three minutes one cycle looks for a PC game or an
/// Android emulator and, with Pro, tunes for it while it runs (emulator priority, listed apps
/// closed, services paused, background apps caged, the game's profile applied, process rules);
/// without Pro it only detects. When no game runs it keeps the PC in order: the daily Defender
/// check, driver check, persistence baseline, auto-clean and junk measure.
/// Everything it does is written to guardian_log.txt as one "[stamp] message" line, in the
/// forms SessionLogClassifier and the History and Home pages read.
/// </summary>
public sealed partial class GuardianService : IDisposable
{
    /// <summary>How often a cycle runs.</summary>
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(3);

    /// <summary>The first cycle waits this long after Start, so it does not land on startup work.</summary>
    internal static readonly TimeSpan FirstCycleDelay = TimeSpan.FromSeconds(10);

    internal const string FreeLine = "Free: detection only";

    private static readonly string DataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL");
    private static readonly string LogPath = Path.Combine(DataDir, "guardian_log.txt");
    private static readonly string AutoCleanPath = Path.Combine(DataDir, "auto_clean.txt");

    // The log is kept to about a megabyte: past LogCap the oldest half is dropped.
    private const long LogCap = 2L * 1024 * 1024;
    private const int ReadCap = 256 * 1024;

    /// <summary>
    /// The apps Guardian closes while an emulator game runs (the player's never-close list keeps
    /// any of them running; ProcessWatchdog refuses the protected ones).
    /// </summary>
    public static IReadOnlyList<string> BloatProcesses { get; } = new[]
    {
        "GameBarPresenceWriter", "Widgets", "WidgetService", "Cortana",
        "MicrosoftEdgeUpdate", "GoogleUpdate", "OneDrive", "Dropbox", "GoogleDriveFS",
    };

    /// <summary>The services Guardian pauses while a game runs and starts again after.</summary>
    public static IReadOnlyList<string> BloatServices { get; } = new[]
    {
        "DiagTrack", "dmwappushservice", "MapsBroker",
    };

    // The scheduled task and scripts an older build ran Guardian from.
    private const string LegacyTaskName = "TelneVia_Guardian";
    private static readonly string[] LegacyScripts = { "guardian.ps1", "guardian.vbs" };

    private readonly object _gate = new();
    private readonly object _logGate = new();
    private readonly SemaphoreSlim _cycleGate = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0, 1);
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private Task? _upkeep;
    private bool _disposed;
    private DateTime _quietUntilUtc = DateTime.MinValue;
    private bool _autoClean;

    public GuardianService()
    {
        try { _autoClean = File.Exists(AutoCleanPath) && File.ReadAllText(AutoCleanPath).Trim() == "1"; }
        catch { _autoClean = false; }
    }

    /// <summary>Raised with every stamped log line, on Guardian's own thread.</summary>
    public event Action<string>? OnLog;

    public bool IsRunning { get; private set; }
    public bool IsGamingNow { get; private set; }
    public int LastGamePid { get; private set; }
    public int LastEmulatorPid { get; private set; }
    public DateTime LastGameSeenUtc { get; private set; } = DateTime.MinValue;
    public string? LastActiveEmulator { get; private set; }
    public string? LastDetectedGame { get; private set; }
    public GameDetection Detection { get; private set; } = GameDetection.None;

    /// <summary>Local time the last cycle finished; null before the first.</summary>
    public DateTime? LastCycleTime { get; private set; }

    public NativeOptimizer? NativeOpt { get; set; }
    public PcGameProfileManager? PcGameMgr { get; set; }
    public GameProfileManager? ProfileManager { get; set; }

    /// <summary>
    /// The daily safe-junk clean. Stored at once; a setting that cannot be stored throws and
    /// stays as it was.
    /// </summary>
    public bool AutoCleanEnabled
    {
        get => _autoClean;
        set
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(AutoCleanPath, value ? "1" : "0");
            _autoClean = value;
        }
    }

    public bool AutoCleanInProgress { get; private set; }

    /// <summary>
    /// Starts the loop. A recovery session never starts it. Safe to call while running.
    /// </summary>
    public void Start()
    {
        if (RecoveryMode.Suppressed(RecoveryWriter.GuardianStart)) return;
        lock (_gate)
        {
            if (IsRunning || _disposed) return;
            _cts = new CancellationTokenSource();
            IsRunning = true;
            var ct = _cts.Token;
            _loop = Task.Run(() => LoopAsync(ct));
        }
        Log("Guardian started · a cycle every " + (int)Interval.TotalMinutes + " min");
    }

    /// <summary>Ends the loop and puts back what the in-game engines changed.</summary>
    public void Stop()
    {
        // Off the caller's thread, so a UI caller cannot hold up its own continuations.
        try { Task.Run(StopAsync).Wait(TimeSpan.FromSeconds(15)); } catch { }
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cts;
        Task? loop, upkeep;
        lock (_gate)
        {
            if (!IsRunning) return;
            IsRunning = false;
            cts = _cts;
            _cts = null;
            loop = _loop;
            upkeep = _upkeep;
        }
        try { cts?.Cancel(); } catch { }
        Log("Guardian stopped");
        var running = new[] { loop, upkeep }.Where(t => t != null).Cast<Task>().ToArray();
        try { await Task.WhenAny(Task.WhenAll(running), Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false); }
        catch { }
        // A cycle still running past the wait keeps its own holds; the next start puts them back.
        if (await _cycleGate.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false))
        {
            try { StandDown("Guardian stopped"); }
            catch { }
            finally { _cycleGate.Release(); }
        }
    }

    /// <summary>Runs a cycle now instead of at the next interval.</summary>
    public void RunNow()
    {
        if (!IsRunning) return;
        try { if (_wake.CurrentCount == 0) _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Holds Guardian's own trimming and clean-ups off for <paramref name="span"/>, for a PC that
    /// was just tuned.
    /// </summary>
    public void SetQuietWindow(TimeSpan span)
    {
        var until = DateTime.UtcNow + span;
        lock (_gate)
        {
            if (until > _quietUntilUtc) _quietUntilUtc = until;
        }
    }

    private bool InQuietWindow
    {
        get { lock (_gate) return DateTime.UtcNow < _quietUntilUtc; }
    }

    public void Dispose()
    {
        Stop();
        lock (_gate) _disposed = true;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try { await Task.Delay(FirstCycleDelay, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            // One cycle at a time: a RunNow or a restart never overlaps a cycle in flight.
            try { await _cycleGate.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            try { RunCycle(ct); }
            catch (Exception ex) { Log("⚠ Guardian cycle failed: " + SecurityHelper.SanitizeError(ex)); }
            finally { _cycleGate.Release(); }
            try { await _wake.WaitAsync(Interval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    // ── log ─────────────────────────────────────────────────────────────────────

    /// <summary>An app event (startup repair, update outcome, a crash found) for the log.</summary>
    public void NoteAppEvent(string text) => Log(text);

    private void Log(string message)
    {
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        // A recovery session writes nothing; its lines still reach the page.
        if (!RecoveryMode.Active)
        {
            lock (_logGate)
            {
                try
                {
                    Directory.CreateDirectory(DataDir);
                    File.AppendAllText(LogPath, line + "\n");
                }
                catch { }
            }
        }
        try { OnLog?.Invoke(line); } catch { }
    }

    /// <summary>The newest part of the log (at most 256 KB), whole lines only; empty when there is none.</summary>
    public string ReadLog()
    {
        try
        {
            // Shared so the writer is never blocked by a reader.
            using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            bool cut = stream.Length > ReadCap;
            if (cut) stream.Seek(-ReadCap, SeekOrigin.End);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string text = reader.ReadToEnd();
            int firstBreak = text.IndexOf('\n');
            return cut && firstBreak >= 0 ? text[(firstBreak + 1)..] : text;
        }
        catch { return ""; }
    }

    // Keeps the newest half once the log passes LogCap.
    private void TrimLog()
    {
        if (RecoveryMode.Active) return;
        lock (_logGate)
        {
            try
            {
                var info = new FileInfo(LogPath);
                if (!info.Exists || info.Length <= LogCap) return;
                string text = File.ReadAllText(LogPath);
                int from = text.IndexOf('\n', text.Length / 2);
                string tmp = LogPath + ".tmp";
                File.WriteAllText(tmp, from >= 0 ? text[(from + 1)..] : "");
                File.Move(tmp, LogPath, true);
            }
            catch { }
        }
    }

    // ── statics ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Removes the scheduled task and the scripts an older build ran Guardian from. Guardian runs
    /// inside the app now.
    /// </summary>
    public static void CleanupLegacyTask()
    {
        if (RecoveryMode.Suppressed(RecoveryWriter.LegacyGuardianTaskCleanup)) return;
        object? service = null, folder = null;
        try
        {
            Type? type = WindowsSecurity.ComTypeFromProgId("Schedule.Service");
            if (type != null)
            {
                service = Activator.CreateInstance(type);
                ((dynamic)service!).Connect();
                folder = ((dynamic)service).GetFolder(@"\");
                // A task that is not there throws; there is then nothing to remove.
                try { ((dynamic)folder!).DeleteTask(LegacyTaskName, 0); } catch { }
            }
        }
        catch { }
        finally
        {
            try { if (folder != null) Marshal.FinalReleaseComObject(folder); } catch { }
            try { if (service != null) Marshal.FinalReleaseComObject(service); } catch { }
        }
        foreach (string script in LegacyScripts)
        {
            try { File.Delete(Path.Combine(DataDir, script)); } catch { }
        }
    }

    /// <summary>
    /// The full path of the process's image, read with limited query access so it also works for
    /// elevated and protected processes; null when it cannot be read.
    /// </summary>
    public static string? TryGetProcessImagePath(Process p)
    {
        try { return EmulatorExePaths.ImagePath(p.Id); }
        catch { return null; }
    }
}
