using System.Collections.Generic;

namespace TelneVia.Models;

/// <summary>
/// One sampling pass of what the GPU currently reports it is limited by, read
/// from the vendor library rather than inferred from topology.
///
/// A clock can be legitimately low for several reasons that look identical in
/// a frame-time graph, and only the limit flags tell them apart.
/// </summary>
public sealed record GpuClockLimits
{
    /// <summary>
    /// Reasons that, by themselves, mean "the GPU is being throttled" rather
    /// than "the driver reports it is at rest".
    /// </summary>
    public const GpuClockEventReasons LimitingReasons =
        GpuClockEventReasons.SwPowerCap
        | GpuClockEventReasons.HwSlowdown
        | GpuClockEventReasons.SyncBoost
        | GpuClockEventReasons.SwThermalSlowdown
        | GpuClockEventReasons.HwThermalSlowdown
        | GpuClockEventReasons.HwPowerBrakeSlowdown
        | GpuClockEventReasons.DisplayClockSetting
        | GpuClockEventReasons.BoardLimit
        | GpuClockEventReasons.Reliability;

    /// <summary>
    /// The subset of <see cref="LimitingReasons"/> that must all be supported
    /// before <see cref="IsLimited"/> can answer "not limited".
    /// </summary>
    public const GpuClockEventReasons CoreLimitingReasons =
        GpuClockEventReasons.SwPowerCap
        | GpuClockEventReasons.HwSlowdown
        | GpuClockEventReasons.SwThermalSlowdown
        | GpuClockEventReasons.HwThermalSlowdown
        | GpuClockEventReasons.HwPowerBrakeSlowdown
        | GpuClockEventReasons.DisplayClockSetting;

    /// <summary>
    /// Thermal reasons only.
    /// </summary>
    public const GpuClockEventReasons ThermalReasons =
        GpuClockEventReasons.SwThermalSlowdown | GpuClockEventReasons.HwThermalSlowdown;

    /// <summary>
    /// Power-cap reasons only.
    /// </summary>
    public const GpuClockEventReasons PowerReasons =
        GpuClockEventReasons.SwPowerCap | GpuClockEventReasons.HwPowerBrakeSlowdown;

    /// <summary>
    /// Whether the GPU was measured, not yet measured, or could not be read.
    /// </summary>
    public LimitStatus Status { get; init; } = LimitStatus.NotMeasured;

    public string? GpuName { get; init; }

    /// <summary>Reasons NVML reports the clock as limited by right now.</summary>
    public GpuClockEventReasons? Reasons { get; init; }

    /// <summary>
    /// Reasons this GPU/driver can ever report.
    /// </summary>
    public GpuClockEventReasons? SupportedReasons { get; init; }

    public ulong? SwPowerCapNs { get; init; }
    public ulong? SyncBoostNs { get; init; }
    public ulong? SwThermalSlowdownNs { get; init; }
    public ulong? HwThermalSlowdownNs { get; init; }
    public ulong? HwPowerBrakeNs { get; init; }

    public uint? SlowdownTempC { get; init; }
    public uint? ShutdownTempC { get; init; }
    public uint? MaxOperatingTempC { get; init; }
    public uint? TargetTempC { get; init; }
    public double? EnforcedPowerLimitW { get; init; }
    public uint? MaxGraphicsClockMhz { get; init; }

    /// <summary>
    /// These shared instances stand in for the two non-measured states. Records use value equality,
    /// so any instance with the same fields compares equal to them.
    /// </summary>
    public static GpuClockLimits NotMeasured { get; } = new() { Status = LimitStatus.NotMeasured };
    public static GpuClockLimits Unreadable { get; } = new() { Status = LimitStatus.Unreadable };

    // Every projection below is null, not false, when the answer is unknown.

    /// <summary>
    /// Whether any of the given reasons is active.
    ///
    /// True when one of them is reported. HW_SLOWDOWN can stand in for the
    /// power and thermal limiters, so while it is active a request for any of
    /// those is answered with null. False only when every requested reason is
    /// supported and none is active; null otherwise.
    /// </summary>
    /// <param name="reasons">
    /// Must be nonzero: an empty request has no coverage to report and
    /// returns null.
    /// </param>
    public bool? AnyActive(GpuClockEventReasons reasons)
    {
        // An empty request would otherwise pass the supported-subset test trivially and give
        // false.
        if (reasons == GpuClockEventReasons.None)
        {
            return null;
        }
        // Reasons is read only on a Measured sample. NotMeasured and Unreadable both give null,
        // never false.
        if (Status != LimitStatus.Measured
            || Reasons is not { } active)
        {
            return null;
        }
        if ((active & reasons) != 0)
        {
            return true;
        }
        // HW_SLOWDOWN may hide the real cause, so an inactive thermal or power bit cannot be
        // trusted as a "no" while it is set.
        if ((active & GpuClockEventReasons.HwSlowdown) != 0
            && (reasons & (ThermalReasons | PowerReasons)) != 0)
        {
            return null;
        }

        // False needs every requested bit to be supported. With SwPowerCap|HwPowerBrakeSlowdown
        // requested and only SwPowerCap supported, an inactive result stays null because the
        // missing bit cannot be vouched for.
        return SupportedReasons is { } supported && (supported & reasons) == reasons ? false : null;
    }

    /// <summary>
    /// Whether any limiting reason is active. False only when all of
    /// <see cref="CoreLimitingReasons"/> are supported and none is active.
    /// </summary>
    public bool? IsLimited
    {
        get
        {
            if (Status != LimitStatus.Measured || Reasons is not { } active)
            {
                return null;
            }
            // Any bit in LimitingReasons counts here, including SyncBoost, BoardLimit and
            // Reliability. That wider set is the one that can report true.
            if ((active & LimitingReasons) != 0)
            {
                return true;
            }

            // Only CoreLimitingReasons must be supported to answer false. A driver without
            // SyncBoost, BoardLimit or Reliability can therefore still report "not limited".
            return SupportedReasons is { } supported
                && (supported & CoreLimitingReasons) == CoreLimitingReasons ? false : null;
        }
    }

    /// <summary>Thermal throttling specifically.</summary>
    public bool? IsThermalLimited => AnyActive(ThermalReasons);

    /// <summary>
    /// Power capping.
    /// </summary>
    public bool? IsPowerLimited => AnyActive(PowerReasons);

    /// <summary>Hardware slowdown specifically.</summary>
    public bool? IsHardwareSlowdown => AnyActive(GpuClockEventReasons.HwSlowdown);

    /// <summary>
    /// Readable label for a single limiting reason, or null for anything else.
    /// </summary>
    public static string? LabelOf(GpuClockEventReasons reason) => reason switch
    {
        GpuClockEventReasons.SwPowerCap => "power cap",
        GpuClockEventReasons.HwSlowdown => "hardware slowdown",
        GpuClockEventReasons.SyncBoost => "sync boost",
        GpuClockEventReasons.SwThermalSlowdown => "thermal slowdown",
        GpuClockEventReasons.HwThermalSlowdown => "hardware thermal slowdown",
        GpuClockEventReasons.HwPowerBrakeSlowdown => "power brake",
        GpuClockEventReasons.DisplayClockSetting => "display clock setting",
        GpuClockEventReasons.BoardLimit => "board limit",
        GpuClockEventReasons.Reliability => "reliability limit",
        _ => null,
    };

    /// <summary>
    /// Active limiting reasons, as readable labels.
    ///
    /// Only bits within <see cref="LimitingReasons"/> that have a label are
    /// listed, so nothing that cannot be rendered as a word ends up here.
    /// </summary>
    public IReadOnlyList<string> ActiveLimitLabels
    {
        get
        {
            var labels = new List<string>();
            if (Status != LimitStatus.Measured || Reasons is not { } active)
            {
                // Unmeasured or unreadable samples give an empty list, not null, so callers can
                // join or count it directly.
                return labels;
            }

            // The walk goes one bit at a time from SwPowerCap up to the numeric value of
            // LimitingReasons. The bit != 0 check ends the loop if the shift runs past bit 63.
            // Labels come out in ascending bit order.
            for (ulong bit = (ulong)GpuClockEventReasons.SwPowerCap;
                 bit != 0 && bit <= (ulong)LimitingReasons;
                 bit <<= 1)
            {
                var reason = (GpuClockEventReasons)bit;
                // Masking with LimitingReasons drops active bits outside the limiting set, and
                // LabelOf drops any bit without a label.
                if (((ulong)active & (ulong)reason & (ulong)LimitingReasons) != 0
                    && LabelOf(reason) is { } label)
                {
                    labels.Add(label);
                }
            }

            return labels;
        }
    }
}

/// <summary>
/// The CPU's own performance-limit percentage.
/// </summary>
public sealed record CpuClockLimits
{
    /// <summary>Readable label for a limited CPU clock.</summary>
    public const string LimitedLabel = "clock limited";

    public LimitStatus Status { get; init; } = LimitStatus.NotMeasured;

    /// <summary>
    /// Processor performance limit percentage, 0..100. Null when not read.
    /// </summary>
    public double? PerformanceLimitPercent { get; init; }

    /// <summary>Raw performance-limit reason flags.</summary>
    public uint? PerformanceLimitFlags { get; init; }

    public static CpuClockLimits NotMeasured { get; } = new() { Status = LimitStatus.NotMeasured };
    public static CpuClockLimits Unreadable { get; } = new() { Status = LimitStatus.Unreadable };

    /// <summary>
    /// Only exactly 100 counts as unlimited. For example 99.5 is limited, and anything not measured
    /// gives null.
    /// </summary>
    public bool? IsClockLimited => Status != LimitStatus.Measured || PerformanceLimitPercent is not { } percent
        ? null
        : percent < 100.0;
}
