/*
 * Enumerates why frames could not be measured, whether they were measured, which frame metric
 * applies, the public frame reasons and the frame source.
 */
namespace TelneVia.Services;

/// <summary>
/// FrameGap and FrameReason both start at NotEstablished, so an unset value of either reads as not
/// established.
/// </summary>
internal enum FrameGap
{
    NotEstablished,
    SensorNotRunning,
    WindowsDisplayOnly,
    EmulatorDisplayOnly,
    DisplayRateOnly,
    SensorOff,
    NotOnScreen,
    NoFrames,
    WindowUnknown,
    StillMeasuring,
    DetectionOff,
    SensorOnAnotherGame,
}

internal enum FrameMeasurement { CouldNotMeasure, Measured }

internal enum FrameMetric { MeanFrameTime, SlowestOnePercent }

public enum FrameReason
{
    NotEstablished,
    Measured,
    Measuring,
    NoGame,
    NoFrames,
    Minimised,
    NotReachingScreen,
    Covered,
    PresenterNotFound,
    NotMeasuredForThisEmulator,
    SensorUnavailable,
    NoDisplayReading,
    PresenterSilent,
    OffScreen,
    WindowUnknown,
    NotComposed,
    NotMeasuredOnThisWindows,
    NotInFront,
}

public enum FrameSource { CouldNotMeasure, DisplayOnly, Measured }
