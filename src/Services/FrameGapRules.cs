namespace TelneVia.Services;

/// <summary>
/// Pure rules for why a session has no frame measurement, so they can be tested
/// without a process.
/// </summary>
internal static class FrameGapRules
{
    /// <summary>
    /// Null when there is a measurement.
    /// </summary>
    public static FrameGap? Classify(
        bool measuredOnThisWindows,
        bool emulatorUnmeasured,
        bool detectionRunning,
        bool claimed,
        int sessionPid,
        int sensorFollowing,
        PresentReading r) => (measuredOnThisWindows, emulatorUnmeasured, detectionRunning, claimed, sessionPid, sensorFollowing, r) switch
    {
        (false, _, _, _, _, _, _)              => FrameGap.WindowsDisplayOnly,
        (_, true, _, _, _, _, _)               => FrameGap.EmulatorDisplayOnly,
        (_, _, false, _, _, _, _)              => FrameGap.DetectionOff,
        (_, _, _, false, _, _, _)              => FrameGap.SensorNotRunning,
        (_, _, _, _, _, _, { Source: FrameSource.Measured }) => null,
        (_, _, _, _, _, _, { Reason: FrameReason.SensorUnavailable }) => FrameGap.SensorOff,
        (_, _, _, _, var session, var following, _) when following > 0 && following != session
                                               => FrameGap.SensorOnAnotherGame,
        _ => r.Reason switch
        {
            FrameReason.SensorUnavailable        => FrameGap.SensorOff,
            FrameReason.NotMeasuredOnThisWindows => FrameGap.WindowsDisplayOnly,
            FrameReason.NotMeasuredForThisEmulator => FrameGap.EmulatorDisplayOnly,
            FrameReason.NotReachingScreen        => FrameGap.DisplayRateOnly,
            FrameReason.Minimised or FrameReason.Covered or FrameReason.OffScreen
            or FrameReason.NotComposed or FrameReason.NotInFront => FrameGap.NotOnScreen,
            FrameReason.NoFrames or FrameReason.PresenterNotFound or FrameReason.PresenterSilent
                                                 => FrameGap.NoFrames,
            FrameReason.WindowUnknown            => FrameGap.WindowUnknown,
            FrameReason.Measured or FrameReason.Measuring or FrameReason.NoDisplayReading
                                                 => FrameGap.StillMeasuring,
            _                                    => FrameGap.NotEstablished,
        },
    };

    /// <summary>
    /// Returns the gap with the most seconds. The result is NotEstablished when the dictionary is
    /// empty or every entry is NotEstablished or not positive.
    /// </summary>
    public static FrameGap Top(IReadOnlyDictionary<FrameGap, double> seconds)
    {
        // NotEstablished is the fallback result and also the starting point for the enum-order
        // tie-break.
        var top = FrameGap.NotEstablished;
        // Starting at 0 means a gap needs positive seconds to win.
        double best = 0;
        // NotEstablished is not a gap, so it can never win a comparison.
        // Enum order is the tie-break, so the tile never flaps on equal totals.
        foreach (var (reason, s) in seconds)
            if (reason != FrameGap.NotEstablished && s > 0 && (s > best || (s == best && reason < top)))
                (top, best) = (reason, s);
        return top;
    }
}
