using System;
using System.Threading;

namespace TelneVia.Services
{
    /// <summary>
    /// Carries an asked-for stop out of the event thread, which must not block, and
    /// wakes the waiting pass at once rather than letting it notice on its own.
    /// </summary>
    public sealed class DriverLatencyStopSignal
    {
        /// <summary>
        /// Only set, never reset, so after one request every later wait returns at once.
        /// </summary>
        private readonly ManualResetEventSlim _wake = new ManualResetEventSlim(false);
        private int _reason;

        public void Request(DriverLatencyGaps reason)
        {
            if (reason == DriverLatencyGaps.None) return;
            // The first reason asked for is kept; later requests still wake the waiter but cannot
            // replace it.
            Interlocked.CompareExchange(ref _reason, (int)reason, 0);
            // A request arriving after disposal is dropped quietly, since the event thread must
            // not throw.
            try { _wake.Set(); }
            catch (ObjectDisposedException) { }
        }

        public DriverLatencyGaps Requested =>
            (DriverLatencyGaps)Volatile.Read(ref _reason);
        internal void Wait(TimeSpan timeout)
        {
            // A waiter on a disposed event returns as if it had been woken.
            try { _wake.Wait(timeout); }
            catch (ObjectDisposedException) { }
        }
    }
}
