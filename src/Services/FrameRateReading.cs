namespace TelneVia.Services;

/// <summary>
/// What an FPS readout shows, as of now: the number (-1 for a dash), whose number it is, why, and
/// for a display reading whether it sits at the display's refresh cap and which one.
/// </summary>
public sealed record FrameRateReading(int Fps, FrameSource Source, FrameReason Reason, bool AtDisplayCap, int DisplayCapHz);
