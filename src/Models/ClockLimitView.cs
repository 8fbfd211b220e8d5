namespace TelneVia.Models;

/// <summary>
/// How far a clock limit could be confirmed by measurement.
/// </summary>
public enum ClockLimitView
{
    /// <summary>
    /// Four levels of how far the clock limit was confirmed.
    /// </summary>
    NotMeasured,
    NoDetectedGame,
    CouldNotRead,
    Measured,
}
