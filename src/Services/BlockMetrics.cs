namespace TelneVia.Services;

/// <summary>
/// Frame-time measurements of one block: the number of frames, the mean
/// frame time and the slowest 1% of frame times.
/// </summary>
internal readonly record struct BlockMetrics(int Frames, double MeanFrameTimeMs, double SlowestOnePercentMs)
{
    /// <summary>Lower is better for both metrics this reports.</summary>
    internal double Get(FrameMetric m) => m == FrameMetric.MeanFrameTime
        ? MeanFrameTimeMs : SlowestOnePercentMs;
}
