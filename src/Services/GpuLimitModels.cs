/*
 * Defines the GPU and CPU limit reader contracts, a query surface that returns int statuses with
 * out readings, the fixed 40-byte field record it fills, and the tones and hitch evidence kinds.
 */
using System;
using System.Runtime.InteropServices;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Readers are IDisposable, so whoever holds one must dispose it.
/// </summary>
internal interface IGpuLimitReader : IDisposable
{
    GpuClockLimits Read();
}

internal interface ICpuLimitReader : IDisposable
{
    CpuClockLimits Read();
}

internal interface INvmlLimitApi
{
    int CurrentEventReasons(out ulong reasons);
    int CurrentThrottleReasons(out ulong reasons);
    int SupportedEventReasons(out ulong reasons);
    int SupportedThrottleReasons(out ulong reasons);
    int FieldValues(NvmlFieldValue[] values);
    int TemperatureThreshold(int thresholdType, out uint tempC);
    int EnforcedPowerLimit(out uint milliwatts);
    int MaxClock(int clockType, out uint mhz);
}

/// <summary>
/// Explicit offsets and Size 40 pin each field's position and the element stride, so an
/// NvmlFieldValue array passed to FieldValues keeps a fixed byte layout when marshalled.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 40)]
internal struct NvmlFieldValue
{
    public const int TypeUnsignedInt = 1;
    public const int TypeUnsignedLong = 2;
    public const int TypeUnsignedLongLong = 3;
    public const int TypeSignedLongLong = 4;

    [FieldOffset(0)] public uint FieldId;
    [FieldOffset(4)] public uint ScopeId;
    [FieldOffset(8)] public long Timestamp;
    [FieldOffset(16)] public long LatencyUsec;
    /// <summary>
    /// ValueType is compared with the Type constants above to tell how the eight bytes of Value at
    /// offset 32 are to be read.
    /// </summary>
    [FieldOffset(24)] public int ValueType;
    [FieldOffset(28)] public int NvmlReturn;
    [FieldOffset(32)] public ulong Value;
}

public enum ClockLimitTone { State, Unconfirmed, Clear, Brief, Persistent }

internal enum HitchEvidenceKind
{
    None,
    GpuPowerCap,
    GpuHardwareSlowdown,
    GpuSyncBoost,
    GpuThermalSlowdown,
    GpuHardwareThermalSlowdown,
    GpuPowerBrake,
    GpuDisplayClock,
    GpuBoardLimit,
    GpuReliability,
    CpuClockLimited,
}
