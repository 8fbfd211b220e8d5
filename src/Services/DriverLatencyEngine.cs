using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelneVia.Services
{
    // The runner. The recorder and the clock come in as factories, so the lifecycle can be driven
    // without a real kernel recorder running.
    internal sealed class DriverLatencyEngine
    {
        private readonly System.Func<IDriverLatencyTrace> _traceFactory;
        private readonly System.Func<IDriverLatencyClock> _clockFactory;
        private readonly System.Func<bool> _recoveryActive;
        private readonly System.Func<string, DriverFileFacts> _facts;
        private readonly System.TimeSpan _drainTimeout;

        private volatile bool _closing;
        private int _active;
        private volatile DriverLatencyStopSignal _currentStop;
        private readonly object _lifecycle = new object();
        private Task _currentRun = Task.CompletedTask;

        internal DriverLatencyEngine(System.Func<IDriverLatencyTrace> traceFactory,
            System.Func<IDriverLatencyClock> clockFactory, System.Func<bool> recoveryActive,
            System.Func<string, DriverFileFacts> facts, System.TimeSpan drainTimeout)
        {
            _traceFactory = traceFactory;
            _clockFactory = clockFactory;
            _recoveryActive = recoveryActive;
            _facts = facts;
            _drainTimeout = drainTimeout;
        }

        public bool IsRunning => Volatile.Read(ref _active) != 0;
        internal static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

        internal static readonly TimeSpan PlayInterval = TimeSpan.FromSeconds(1);

        // The task the page waits on instead of trusting its result timer. Completed rather
        // than null, so an idle window shutdown awaits at once.
        public Task CurrentRun => Volatile.Read(ref _currentRun);

        // Stop everything: the run in progress, or one entered later. Safe to call repeatedly and
        // from any thread.
        public void RequestClose()
        {
            // This is set before reading the stop, and pairs with the recheck inside Run so that a
            // run that is still starting also stops.
            _closing = true;
            _currentStop?.Request(DriverLatencyGaps.AppClosing);
        }

        public bool AcceptsStarts => !_closing;

        private bool Closing => _closing;

        // What the window waits on at shutdown. Stops the run and hands back the run itself, so
        // waiting on a signal that was never set cannot hold shutdown up.
        public Task ShutdownAsync()
        {
            RequestClose();
            return CurrentRun;
        }

        // Under the lifecycle lock, so a start landing between the check and the delete still sees
        // its own session there.
        public void StopOrphanIfIdle(System.Action stopOrphan)
        {
            lock (_lifecycle)
            {
                // The delete runs only while no run holds the slot, and the lock keeps a start
                // from claiming it in between.
                if (Volatile.Read(ref _active) == 0) stopOrphan();
            }
        }

        // Runs on a dedicated long-running thread. Starting is refused while closing or while a
        // run is in progress.
        public Task<DriverLatencyReport> RunAsync(TimeSpan duration, DriverLatencyStopSignal stop,
            IProgress<DriverLatencyProgress> progress, System.Func<DriverLatencyPlay> readPlay)
            => Task.Factory.StartNew(() => Run(duration, stop, progress, readPlay),
                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        // A play source that throws must never cost the measurement itself.
        private static DriverLatencyPlay SafeRead(System.Func<DriverLatencyPlay> readPlay)
        {
            try { return readPlay(); } catch { return DriverLatencyPlay.CouldNotTell; }
        }

        internal DriverLatencyReport Run(TimeSpan duration, DriverLatencyStopSignal stop,
            IProgress<DriverLatencyProgress> progress, System.Func<DriverLatencyPlay> readPlay)
        {
            double plannedSeconds = duration.TotalSeconds;
            DriverLatencyPlay play = SafeRead(readPlay);
            // Ticks are 100 ns each, so this converts the run length to nanoseconds. For 10 s that
            // is 100,000,000 ticks, or 10,000,000,000.
            var aggregator = new DriverLatencyAggregator(duration.Ticks * 100L);
            IDriverLatencyTrace trace = null;
            IDriverLatencyClock clock = null;
            TaskCompletionSource finished = null;
            bool claimed = false;
            try
            {
                lock (_lifecycle)
                {
                    var verdict = DriverLatencyCheck.Gate(Closing, _recoveryActive(),
                        Volatile.Read(ref _active) != 0, play);
                    if (verdict != DriverLatencyStartVerdict.Allowed)
                        return DriverLatencyReport.Refused(verdict, play, plannedSeconds);
                    // The claim is marked before anything below can throw, so the finally block
                    // always releases it and completes the run task.
                    Volatile.Write(ref _active, 1);
                    claimed = true;
                    // The stop is published before the close check below. Either RequestClose sees
                    // this stop, or this run sees _closing, so neither order loses a close.
                    _currentStop = stop;
                    // Created and published under the lifecycle lock, so the window waiting on it
                    // never catches the run before it was made available.
                    finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    Interlocked.Exchange(ref _currentRun, finished.Task);
                    trace = _traceFactory();
                    // Any leftover session of the same name is cleared first, because Start
                    // creates a session under that fixed name.
                    try { trace.StopOrphan(); trace.Start(aggregator); }
                    catch (Exception startEx)
                    {
                        // A session that half-started still owns the one system logger, so it is
                        // stopped and closed before the failure is reported.
                        try { trace.Stop(out _); } catch { }
                        try { trace.Close(); } catch { }
                        return DriverLatencyCheck.BuildReport(false,
                            DriverLatencyCheck.ClassifyStartFailure(startEx), CodeOf(startEx),
                            DriverLatencyStep.SessionEnded, DriverLatencyGaps.None, plannedSeconds, 0, 0, 0,
                            true, null, _facts, DateTime.UtcNow, DriverLatencyPlay.None);
                    }
                    // A close that arrived before we had a stop usable here still stops this run.
                    if (Closing) stop.Request(DriverLatencyGaps.AppClosing);
                }

                // The clock is made only after setup, so elapsed time excludes the start. A null
                // clock in the catch therefore means the failure happened during setup.
                clock = _clockFactory();
                var loss = SessionLoss.None;
                var nextPlayCheck = PlayInterval;
                DriverLatencyStep step;
                while (true)
                {
                    bool queried = false;
                    // After the reader thread has ended, the session is no longer queried. The
                    // last good loss counters are kept, and NextStep sees queried as false.
                    if (!trace.Ended && trace.Query(out var read)) { queried = true; loss = read; }
                    var elapsed = clock.Elapsed;
                    if (elapsed >= nextPlayCheck)
                    {
                        play = SafeRead(readPlay);
                        // The next check is counted from this poll, not the previous schedule, so
                        // a late poll does not cause back-to-back play reads.
                        nextPlayCheck = elapsed + PlayInterval;
                    }
                    // Closing adds flag 4 even when the stop signal itself never received the
                    // request.
                    var gaps = stop.Requested | (Closing ? DriverLatencyGaps.AppClosing : DriverLatencyGaps.None);
                    step = DriverLatencyCheck.NextStep(elapsed, duration, queried,
                        play != DriverLatencyPlay.None, gaps);
                    if (step != DriverLatencyStep.Continue) break;
                    // A page that fell behind must never be able to cost the measurement itself.
                    try { progress?.Report(new DriverLatencyProgress(elapsed.TotalSeconds, plannedSeconds, aggregator.TimedEvents)); }
                    catch { }
                    clock.Wait(PollInterval, stop);
                }

                // The tick is the planned length, not the poll that was already in flight.
                double wholeSeconds = step == DriverLatencyStep.Finish
                    ? plannedSeconds : Math.Min(clock.Elapsed.TotalSeconds, plannedSeconds);
                // The session is stopped first so its final counters are captured. Only then is
                // the reader waited on to drain.
                bool finalValid = trace.Stop(out var tail);
                bool drained = trace.WaitDrained(_drainTimeout);
                // This is read before Close, which disposes the source it comes from.
                long consumer = trace.ConsumerLost;
                trace.Close();

                var snapshot = aggregator.Freeze();
                var finalLoss = DriverLatencyCheck.FinalLoss(loss, finalValid, tail, consumer);
                var reportGaps = stop.Requested | (Closing ? DriverLatencyGaps.AppClosing : DriverLatencyGaps.None);
                return DriverLatencyCheck.BuildReport(true, DriverLatencyStartFailure.Unknown, 0,
                    step, reportGaps, plannedSeconds, wholeSeconds,
                    finalLoss.EventsLost, finalLoss.BuffersLost, drained,
                    snapshot, _facts, DateTime.UtcNow, play);
            }
            catch (Exception ex)
            {
                // Cleanup is best effort on each step, so a failing Stop still lets Close run.
                if (trace != null) { try { trace.Stop(out _); } catch { } try { trace.Close(); } catch { } }
                if (clock == null)
                {
                    // A run that died in setup still owes the page an answer of the right name.
                    return DriverLatencyCheck.BuildReport(false, DriverLatencyCheck.ClassifyStartFailure(ex),
                        CodeOf(ex), DriverLatencyStep.SessionEnded, DriverLatencyGaps.None, plannedSeconds,
                        0, 0, 0, true, null, _facts, DateTime.UtcNow, DriverLatencyPlay.None);
                }
                // The failure happened mid-run, so whatever was aggregated up to now is still
                // reported, with elapsed time capped at the planned length.
                return DriverLatencyCheck.BuildReport(true, DriverLatencyStartFailure.Unknown, 0,
                    DriverLatencyStep.SessionEnded, DriverLatencyGaps.None, plannedSeconds,
                    Math.Min(clock.Elapsed.TotalSeconds, plannedSeconds), 0, 0, false,
                    aggregator.Freeze(), _facts, DateTime.UtcNow, DriverLatencyPlay.None);
            }
            finally
            {
                if (claimed)
                {
                    // The stop is cleared and the slot freed before the task completes, so anyone
                    // woken by CurrentRun already sees the engine idle.
                    _currentStop = null;
                    Volatile.Write(ref _active, 0);
                    finished?.TrySetResult();
                }
            }
        }

        // A Win32 error carried by an exception, expressed as an HRESULT.
        internal static int CodeOf(Exception ex)
        {
            var win32 = ex as System.ComponentModel.Win32Exception;
            // With no Win32 code, the exception's own HResult is used as is.
            if (win32 == null || win32.NativeErrorCode == 0) return ex.HResult;
            // Only the low 16 bits are kept, under the Win32 facility. For example,
            // NativeErrorCode 5 gives 0x80070005.
            return unchecked((int)0x80070000) | (win32.NativeErrorCode & 0xffff);
        }
    }
}
