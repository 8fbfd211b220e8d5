/*
 * Supplies the latency worker's clock, its event hooks and its step values.
 */
using System;

namespace TelneVia.Services;

internal interface IDriverLatencyClock
{
    TimeSpan Elapsed { get; }
    void Wait(TimeSpan timeout, DriverLatencyStopSignal stop);
}

internal interface IRoutineEvents
{
    /// <summary>
    /// Routine handlers are registered per event name and receive a ulong and a double.
    /// </summary>
    void OnRoutine(string eventName, Action<ulong, double> handler);
    void OnKernelImage(Action<ulong, long, string> handler);
}

internal enum DriverLatencyStep { SessionEnded, Continue, Finish, StopForGame, StopRequested }
