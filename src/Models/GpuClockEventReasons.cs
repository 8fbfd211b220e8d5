using System;

namespace TelneVia.Models;

/// <summary>
/// Why the GPU clock was brought down, as the driver reported it. A bit per reason.
/// </summary>
[Flags]
public enum GpuClockEventReasons : ulong
{
    None = 0,

    /// <summary>
    /// Each reason takes its own bit of a ulong, so a reading can carry several reasons at once;
    /// None (0) means no reason was reported.
    /// </summary>
    GpuIdle = 1UL << 0,

    ApplicationsClocksSetting = 1UL << 1,

    /// <summary>
    /// Bit 2 has the value 4; a reading of 0x24 (36) carries SwPowerCap and SwThermalSlowdown
    /// together.
    /// </summary>
    SwPowerCap = 1UL << 2,

    HwSlowdown = 1UL << 3,

    SyncBoost = 1UL << 4,

    SwThermalSlowdown = 1UL << 5,

    HwThermalSlowdown = 1UL << 6,

    HwPowerBrakeSlowdown = 1UL << 7,

    DisplayClockSetting = 1UL << 8,

    BoardLimit = 1UL << 9,

    Reliability = 1UL << 10,
}
