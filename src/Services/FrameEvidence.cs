using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// What one clock frame could say about the limits the GPU and CPU were under.
/// </summary>
internal readonly record struct FrameEvidence(
    bool Taken, bool GpuRead, GpuClockEventReasons GpuLimits, bool CpuRead, bool CpuLimited)
{
    public bool Read => GpuRead || CpuRead;
    public bool FullyRead => GpuRead && CpuRead;

    /// <summary>
    /// True when exactly one of GPU and CPU was read; a frame with both or neither read is not
    /// partly read.
    /// </summary>
    public bool PartlyRead => GpuRead != CpuRead;

    /// A stale frame is taken, though it carries nothing to read.
    public bool Unreadable => Taken && !Read;

    public static FrameEvidence From(ClockLimitReading? r)
    {
        // No live sensor, so nothing was taken. A stale frame is taken, though it carries
        // nothing to read.
        if (r?.Sampling != true) return default;
        if (r.IsStale) return new FrameEvidence(true, false, GpuClockEventReasons.None, false, false);

        var gpu = r.Gpu.Status == LimitStatus.Measured && r.Gpu.Reasons is not null;
        var cpu = r.Cpu.Status == LimitStatus.Measured && r.Cpu.IsClockLimited is not null;
        // Only the bits inside the 0x7FC mask are kept, and the limits stay None when the GPU was
        // not read, so an unmeasured GPU value never reaches a hitch count.
        var limits = (GpuClockEventReasons)(gpu ? (ulong)r.Gpu.Reasons!.Value & 0x7FC : 0UL);
        return new FrameEvidence(true, gpu, limits, cpu, cpu && r.Cpu.IsClockLimited!.Value);
    }
}
