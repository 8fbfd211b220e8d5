/*
 * Declares lever test verdicts, end reasons, stop states, order checks and the host interface that
 * a test run uses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TelneVia.Services;

internal enum LeverVerdict { NotMeasured, Inconclusive, Improved, Worse, NoMeasurableChange }
internal enum LeverTestEnd
{
    NotEnded, AllDecided, ShamMoved, TimeUp, Cancelled, GameGone, GameChanged, NoGame, NothingToTest
}

internal enum LeverStop { Collecting, Decided, CapReached, TooManyUnusable, RunEnded, TimeUp }

internal enum OrderState { NotChecked, Consistent, OrderEffect, TooFewPerOrder }

internal interface ILeverTestHost
{
    int TargetPid();
    string TargetName();
    PresentReading Reading(int pid);
    IReadOnlyCollection<int> ProtectedPids();
    void HoldSensor(bool want);
    /// <summary>
    /// Time reaches a run only through UtcNow and the cancellable Delay, so its timing follows the
    /// supplied host.
    /// </summary>
    DateTime UtcNow { get; }
    Task Delay(TimeSpan delay, CancellationToken ct);
    void Write(string line);
    bool SaveReport(string json);
    string ReportPath { get; }
}
