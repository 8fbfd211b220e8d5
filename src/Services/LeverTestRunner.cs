/*
 * Reads a lever-test request once at startup and, when one is present, runs a single session on a
 * background task, wired to live levers and to a host that forwards to the guardian, the frame
 * sensor, the console and the report store. Detect must run before StartIfRequested, which reads
 * the stored request. StopAsync and EmergencyRevert use the cancellation source, task and session
 * that a start stores, so before any start they cancel nothing and return. The host makes no
 * decisions: it only supplies targets, readings, protected process ids, time, delays and output to
 * the session.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TelneVia.Services;

/// <summary>
/// 交互试验的进程级单例：在启动时解析 --lever-test 请求，
/// 请求存在时开跑唯一的一个会话，并在进程退出或紧急情况下让会话收尾、撤销改动。
/// </summary>
internal static class LeverTestRunner
{
    private static LeverTestRequest? _request;
    /// <summary>
    /// Stays 0 until the first StartIfRequested call that passes the request checks swaps it to 1,
    /// so concurrent or repeated callers cannot start a second session.
    /// </summary>
    private static int _started;
    private static CancellationTokenSource? _cts;
    private static Task? _task;
    /// <summary>
    /// Volatile so that EmergencyRevert, possibly on another thread, sees the session that
    /// StartIfRequested stored.
    /// </summary>
    private static volatile LeverTestSession? _session;

    /// <summary>启动时调用：解析命令行与环境变量里的试验请求。</summary>
    internal static void Detect(string[] args)
    {
        // Recovery mode and the Store edition are handed to the parser so it can refuse; the
        // problem is only printed, and whatever request the parser returned is stored anyway.
        var (r, problem) = LeverTestSwitch.Parse(
            args, Environment.GetEnvironmentVariable("BRUTAL_LEVER_TEST"), RecoveryMode.Active, AppEdition.IsStore);
        if (problem != null) LeverTestConsole.Write(problem);
        _request = r;
    }

    internal static bool Requested => _request != null;

    /// <summary>
    /// 有请求且不在恢复模式时开跑会话；同一进程里只开一次。
    /// </summary>
    internal static void StartIfRequested(GuardianService guardian, NativeOptimizer native, Func<string, bool> hasUserRule, string appVersion)
    {
        var r = _request;
        // Recovery mode is checked again here, so a request parsed earlier still does not start a
        // session once recovery is active.
        if (r == null || RecoveryMode.Active) return;
        if (Interlocked.Exchange(ref _started, 1) != 0) return;

        // The local is captured by the console callback, so the callback cancels the token this
        // session runs on.
        var cts = new CancellationTokenSource();
        _cts = cts;
        // 控制台的取消请求转交给会话。
        LeverTestConsole.OnCancel(() => { try { cts.Cancel(); } catch { } });

        // The report path is derived from the UTC time the session starts.
        var host = new LiveLeverTestHost(guardian, LeverTestReportStore.PathFor(DateTime.UtcNow));
        var session = new LeverTestSession(r, host, LiveLevers(guardian, native, hasUserRule, host), appVersion);
        _session = session;
        // Task.Run keeps the session off the caller's thread; StopAsync waits on this task and is
        // bounded by its timeout.
        _task = Task.Run(() => session.RunAsync(cts.Token));
    }

    private static Func<string, ILeverUnderTest> LiveLevers(GuardianService guardian, NativeOptimizer native, Func<string, bool> hasUserRule, ILeverTestHost host)
    {
        // The cage is built lazily on the first key other than "sham" or "timer", then shared by
        // every CageLever this factory returns, so all cage-backed levers use one BackgroundCage
        // and one handover with the guardian.
        LeverCage? cage = null;
        return key =>
        {
            if (key == "sham") return new ShamLever();
            if (key == "timer") return new TimerLever(native);
            cage ??= new LeverCage(
                BackgroundCage.CreateForLeverTest(), guardian.HandCageToLeverTest, guardian.TakeCageBackFromLeverTest,
                host.ProtectedPids, hasUserRule);
            return new CageLever(key, cage);
        };
    }

    /// <summary>进程退出前：让还在跑的会话收尾，最多等 10 秒。</summary>
    internal static async Task StopAsync()
    {
        try { _cts?.Cancel(); } catch { }
        // WhenAny against a 10 s delay caps the wait; a session that overruns is left running, and
        // its exception is not rethrown here.
        if (_task is { } t) await Task.WhenAny(t, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false);
    }

    /// <summary>需要立即撤销会话改动时调用，最多等 3 秒。</summary>
    internal static void EmergencyRevert()
    {
        try { _cts?.Cancel(); } catch { }
        var s = _session;
        if (s == null) return;
        // Wait with a timeout returns false instead of throwing when 3 s pass; an exception from
        // RevertNow arrives wrapped in an AggregateException and is swallowed.
        try { Task.Run(s.RevertNow).Wait(TimeSpan.FromSeconds(3)); } catch { }
    }
}

/// <summary>
/// <see cref="ILeverTestHost"/> 的生产实现。纯搬运，决策都在会话里。
/// </summary>
internal sealed class LiveLeverTestHost : ILeverTestHost
{
    private readonly GuardianService _guardian;
    private readonly FrameSensorClaim _claim = new();

    internal LiveLeverTestHost(GuardianService guardian, string reportPath)
    {
        _guardian = guardian;
        ReportPath = reportPath;
    }

    public string ReportPath { get; }

    public int TargetPid() => FrameRate.TargetPid(_guardian);
    public string TargetName() => FrameRate.TargetName(_guardian);

    public PresentReading Reading(int pid) => PresentEtwSource.ReadingFor(pid);

    /// <summary>
    /// 会话期间不得动的进程：模拟器、游戏、目标进程及其呈现进程。
    /// 哪一项读不到就跳过那一项。
    /// </summary>
    public IReadOnlyCollection<int> ProtectedPids()
    {
        var set = new HashSet<int>();
        try { if (_guardian.LastEmulatorPid > 0) set.Add(_guardian.LastEmulatorPid); } catch { }
        try { if (_guardian.LastGamePid > 0) set.Add(_guardian.LastGamePid); } catch { }
        try
        {
            // The target and its presenter share one try, so if TargetPid throws, neither is
            // added.
            var p = FrameRate.TargetPid(_guardian);
            if (p > 0) set.Add(p);
            var reading = PresentEtwSource.ReadingFor(p);
            if (reading.PresenterPid > 0) set.Add(reading.PresenterPid);
        }
        catch { }
        return set;
    }

    /// <summary>按需占用或释放帧率传感器。</summary>
    public void HoldSensor(bool want) => _claim.Sync(want);

    public DateTime UtcNow => DateTime.UtcNow;
    public Task Delay(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, ct);
    public void Write(string line) => LeverTestConsole.Write(line);
    public bool SaveReport(string json) => LeverTestReportStore.Save(ReportPath, json);
}
