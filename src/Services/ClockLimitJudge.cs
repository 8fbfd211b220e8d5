using System;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// The pure judgments behind the clock-limit data: what the NVML answers become, what a
/// vendor decides about the GPU half when no read happened, how an NVML field counter is
/// read, and how the PDH counter values are read back.
/// </summary>
/// <remarks>
/// Kept apart from the readers so the mapping is verifiable without NVML, without a GPU,
/// and without the app's layers in place.
/// </remarks>
internal static class ClockLimitJudge
{
    private const int NvmlValueUnsignedInt = 1;
    private const int NvmlValueUnsignedLong = 2;
    private const int NvmlValueUnsignedLongLong = 3;
    private const int NvmlValueSignedLongLong = 4;

    /// <summary>
    /// The GPU half when no NVML read happened, decided by what the device's vendor says:
    /// an NVIDIA device is <i>unreadable</i>, anything else is <i>not measured</i>.
    /// </summary>
    /// <remarks>
    /// Absent the vendor (no SysInfo yet, detection unresolved) the status is
    /// <i>not measured</i> - the same as not being NVIDIA.
    /// </remarks>
    public static GpuClockLimits GpuWithoutNvml(string? vendor)
        => ReadsGpu(vendor) ? GpuClockLimits.Unreadable : GpuClockLimits.NotMeasured;

    /// <summary>
    /// Whether the device's vendor name contains NVIDIA, case-insensitively.
    /// Empty / null / anything else: false.
    /// </summary>
    public static bool ReadsGpu(string? vendor)
        => vendor != null && vendor.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// The raw NVML answers, mapped to the GPU record - the part of a read that is pure.
    /// </summary>
    public static GpuClockLimits ComposeGpu(string? name, in NvmlLimitAnswers a)
    {
        return new GpuClockLimits
        {
            Status = a.Reasons.Value != null ? LimitStatus.Measured : LimitStatus.Unreadable,
            GpuName = string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
            Reasons = a.Reasons.Value is { } reasons ? (GpuClockEventReasons)reasons : null,
            SupportedReasons = a.Supported.Value is { } supported ? (GpuClockEventReasons)supported : null,
            // The violation counters pass through as read; null where the device did not
            // report them.
            SwPowerCapNs = a.SwPowerCapNs,
            SyncBoostNs = a.SyncBoostNs,
            SwThermalSlowdownNs = a.SwThermalSlowdownNs,
            HwThermalSlowdownNs = a.HwThermalSlowdownNs,
            HwPowerBrakeNs = a.HwPowerBrakeNs,
            // Zero is "not reported", not a measurement.
            SlowdownTempC = Positive(a.SlowdownTempC.Value),
            ShutdownTempC = Positive(a.ShutdownTempC.Value),
            MaxOperatingTempC = Positive(a.MaxOperatingTempC.Value),
            TargetTempC = Positive(a.TargetTempC.Value),
            // Zero milliwatts is not a limit; the rest becomes watts, one decimal.
            EnforcedPowerLimitW = Positive(a.EnforcedPowerLimitMw.Value) is { } mw ? Math.Round(mw / 1000.0, 1) : null,
            MaxGraphicsClockMhz = Positive(a.MaxGraphicsClockMhz.Value),
        };
    }

    /// <summary>
    /// Zero from NVML means not reported, so only values above zero survive.
    /// </summary>
    private static uint? Positive(uint? v) => v is > 0 and { } ok ? ok : null;

    /// <summary>
    /// An NVML field value read as a counter: null on a failed read, on an unknown value
    /// type, or on a negative signed value; 32-bit types keep their low 32 bits.
    /// </summary>
    public static ulong? FieldCounter(in NvmlFieldValue v)
    {
        // Any non-success return code makes the value meaningless, whatever its type.
        if (v.NvmlReturn != 0)
            return null;

        switch (v.ValueType)
        {
            case NvmlValueUnsignedLongLong:
                return v.Value;
            case NvmlValueUnsignedLong:
                // The 64-bit slot may carry bits above a 32-bit value; masking keeps only the
                // reported part, so 0x1_0000_0005 reads as 5.
                return v.Value & 0xFFFFFFFFUL;
            case NvmlValueUnsignedInt:
                return v.Value & 0xFFFFFFFFUL;
            case NvmlValueSignedLongLong:
                // A negative signed counter is not a duration, so it is dropped rather than
                // reinterpreted as a huge unsigned one.
                return (long)v.Value < 0 ? null : v.Value;
            default:
                return null;
        }
    }

    /// <summary>
    /// One decimal of a performance counter's formatted percentage, with the counter's own
    /// invalid answers - NaN, infinities, nonpositive - as a quiet miss rather than a failed
    /// read or a garbage number.
    /// </summary>
    public static double? PerformancePercent(double? raw)
        => raw is { } r && double.IsFinite(r) && r > 0 ? Math.Round(r, 1) : null;

    /// <summary>
    /// The CPU record from the two PDH counter values: a positive, finite performance limit,
    /// clamped to 100, and the limit flags when finite and within the 32-bit range.
    /// Anything else is a quiet miss.
    /// </summary>
    public static CpuClockLimits ComposeCpu(double? performanceLimit, double? limitFlags)
    {
        // A value above 100 is clamped, so 104.2 reads as 100; zero, negative, NaN or infinite
        // leave the percent null and the status Unreadable.
        var percent = Finite(performanceLimit) is > 0 and var p ? Math.Min(p, 100.0) : (double?)null;
        // Flags outside 0 to uint.MaxValue are dropped rather than wrapped by the cast; a
        // fractional value truncates, so 3.7 becomes 3.
        var flags = Finite(limitFlags) is >= 0 and <= uint.MaxValue and var f ? (uint)f : (uint?)null;
        return new CpuClockLimits
        {
            Status = percent is null ? LimitStatus.Unreadable : LimitStatus.Measured,
            PerformanceLimitPercent = percent,
            PerformanceLimitFlags = flags,
        };
    }

    private static double? Finite(double? v) => v is { } ok && double.IsFinite(ok) ? ok : null;
}

/// <summary>
/// One NVML answer: the return code, and the raw value the query filled - which counts
/// only on success.
/// </summary>
internal readonly struct NvmlAnswer<T> where T : struct
{
    public NvmlAnswer(int ret, T value)
    {
        Ret = ret;
        RawValue = value;
    }

    public int Ret { get; }

    public T RawValue { get; }

    /// <summary>
    /// Null unless the call succeeded, so a partly filled buffer from a failed query is never read
    /// as data.
    /// </summary>
    public T? Value => Ret == Success ? RawValue : null;

    /// <summary>
    /// The call, with a missing entry point and every other fault caught.
    /// </summary>
    public static NvmlAnswer<T> Of(Func<(int Ret, T Raw)> call)
    {
        try
        {
            var (ret, raw) = call();
            return new(ret, raw);
        }
        catch (EntryPointNotFoundException)
        {
            // An older driver library without the export reads as FunctionNotFound, kept apart
            // from other faults.
            return new(FunctionNotFound, default);
        }
        catch
        {
            // Faulted is negative so it cannot collide with a code NVML itself returns.
            return new(Faulted, default);
        }
    }

    /// <summary>NVML's own return codes, as the sampler distinguishes them.</summary>
    public const int Success = 0;
    public const int NotSupported = 3;
    public const int FunctionNotFound = 13;
    public const int Faulted = -1;
}

/// <summary>
/// NVML's answers for one device, per limit kind, in one batch: the bitmasks plus the
/// counters and thresholds this device can report.
/// </summary>
internal readonly record struct NvmlLimitAnswers(
    NvmlAnswer<ulong> Reasons,
    NvmlAnswer<ulong> Supported,
    ulong? SwPowerCapNs,
    ulong? SyncBoostNs,
    ulong? SwThermalSlowdownNs,
    ulong? HwThermalSlowdownNs,
    ulong? HwPowerBrakeNs,
    NvmlAnswer<uint> SlowdownTempC,
    NvmlAnswer<uint> ShutdownTempC,
    NvmlAnswer<uint> MaxOperatingTempC,
    NvmlAnswer<uint> TargetTempC,
    NvmlAnswer<uint> EnforcedPowerLimitMw,
    NvmlAnswer<uint> MaxGraphicsClockMhz);
