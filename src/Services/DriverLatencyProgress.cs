using System;
using System.Diagnostics;

namespace TelneVia.Services
{
    // Progress shape. ElapsedSeconds counts only the real-time wait after a run is accepted; setup
    // gaps never appear here. Events counts the timed interrupt/routine samples taken so far.
    public readonly record struct DriverLatencyProgress(double ElapsedSeconds, double PlannedSeconds, long Events);

    // A monotonic clock. Wait blocks on the stop signal, so a stop interrupts instantly.
    internal sealed class StopwatchClock : IDriverLatencyClock
    {
        /// <summary>
        /// The stopwatch starts at construction, which happens only once the run is accepted.
        /// </summary>
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        public TimeSpan Elapsed => _sw.Elapsed;
        public void Wait(TimeSpan timeout, DriverLatencyStopSignal stop) => stop.Wait(timeout);
    }
}
