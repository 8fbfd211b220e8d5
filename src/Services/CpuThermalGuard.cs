/*
 * Judges whether ACPI-style thermal zone samples, in tenths of a kelvin, hold a real CPU
 * temperature. The result is converted to Celsius with a status. CpuThermalJudge.Judge filters
 * each zone through IsReading. When a CpuThermalTracker is passed in, it also asks the tracker's
 * ThermalStuckGuard whether a zone's value has stayed frozen through idle and then load. It
 * remembers which zone it picked so later calls report that same zone. NoteLoad must be fed
 * CPU-load samples for stuck detection to progress.
 */
using TelneVia.Models;

namespace TelneVia.Services;

public readonly record struct ThermalZoneSample(
    string Instance,
    uint? CurrentTenthsK,
    uint? PassiveTripTenthsK,
    uint? CriticalTripTenthsK);

public static class CpuThermalJudge
{
    /// <summary>
    /// A nonzero trip below 3132 (about 40 °C) is treated as implausible; a null or zero trip is
    /// not.
    /// </summary>
    public const uint MinPlausibleTripTenthsK = 3132;

    private static bool IsImplausibleTrip(uint? trip) =>
        trip is > 0 and < MinPlausibleTripTenthsK;

    /// <summary>
    /// A stuck value still counts when it equals a passive or critical trip that is plausible.
    /// </summary>
    public static bool AtPlausibleTrip(ThermalZoneSample z) =>
        z.CurrentTenthsK is { } c &&
        ((z.PassiveTripTenthsK == c && !IsImplausibleTrip(z.PassiveTripTenthsK)) ||
         (z.CriticalTripTenthsK == c && !IsImplausibleTrip(z.CriticalTripTenthsK)));

    private const uint MinTenthsK = 2732;
    private const uint MaxTenthsK = 4232;

    /// <summary>
    /// Accepts only values from 2732 to 4232 (about 0 to 150 °C) that don't equal an implausible
    /// trip point.
    /// </summary>
    public static bool IsReading(ThermalZoneSample z)
    {
        if (z.CurrentTenthsK is not { } c) return false;
        if (c is < MinTenthsK or > MaxTenthsK) return false;
        if (z.PassiveTripTenthsK == c && IsImplausibleTrip(z.PassiveTripTenthsK)) return false;
        if (z.CriticalTripTenthsK == c && IsImplausibleTrip(z.CriticalTripTenthsK)) return false;
        return true;
    }

    public static double ToCelsius(uint tenthsK) => Math.Round(tenthsK / 10.0 - 273.15, 1);

    /// <summary>
    /// A null list means NotRead and an empty list means NoSensor, which keeps "not asked" apart
    /// from "no zones exist".
    /// </summary>
    public static (double? Celsius, CpuTempStatus Status) Judge(IReadOnlyList<ThermalZoneSample>? zones, CpuThermalTracker? tracker)
    {
        if (zones is null)
            return (null, CpuTempStatus.NotRead);
        if (zones.Count == 0)
            return (null, CpuTempStatus.NoSensor);

        var judged = new List<(ThermalZoneSample Z, bool Reading)>(zones.Count);
        foreach (var z in zones)
        {
            var reading = IsReading(z);
            // A frozen value survives only if it sits at a plausible trip.
            if (reading && tracker is not null && tracker.Stuck.IsStuck(z.Instance, z.CurrentTenthsK!.Value))
                reading = AtPlausibleTrip(z);
            judged.Add((z, reading));
        }

        var selected = tracker?.Selected;
        // Once a zone is selected, only that zone is reported. If its instance is absent from this
        // sample, the result is NotRead rather than a switch to another zone.
        if (selected is not null)
        {
            foreach (var (z, reading) in judged)
            {
                if (!string.Equals(z.Instance, selected, StringComparison.Ordinal))
                    continue;
                return reading
                    ? (ToCelsius(z.CurrentTenthsK!.Value), CpuTempStatus.Measured)
                    : (null, CpuTempStatus.NotCpuTemperature);
            }
            return (null, CpuTempStatus.NotRead);
        }

        foreach (var (z, reading) in judged)
        {
            if (!reading) continue;
            // The first zone holding a reading becomes the tracker's sticky selection.
            if (tracker is not null) tracker.Selected = z.Instance;
            return (ToCelsius(z.CurrentTenthsK!.Value), CpuTempStatus.Measured);
        }
        return (null, CpuTempStatus.NotCpuTemperature);
    }
}

public sealed class CpuThermalTracker
{
    public string? Selected { get; set; }
    public ThermalStuckGuard Stuck { get; } = new();

    public void Reset()
    {
        Stuck.Reset();
        Selected = null;
    }
}

public sealed class ThermalStuckGuard
{
    public static readonly TimeSpan IdleNeeded = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan LoadNeeded = TimeSpan.FromSeconds(90);
    public const double IdlePercent = 30;
    public const double LoadPercent = 75;
    private static readonly TimeSpan MaxStep = TimeSpan.FromSeconds(5);

    private sealed class Track
    {
        public uint Value;
        public TimeSpan Idle;
        public bool Settled;
        public TimeSpan Loaded;
    }

    private readonly Dictionary<string, Track> _zones = new(StringComparer.Ordinal);
    private readonly object _lock = new();
    private DateTime _lastLoadUtc;

    /// <summary>
    /// The first call only records the timestamp. A negative percent or a non-advancing clock still
    /// moves the timestamp but adds no time.
    /// </summary>
    public void NoteLoad(double cpuPercent, DateTime nowUtc)
    {
        lock (_lock)
        {
            if (_lastLoadUtc != default && cpuPercent >= 0)
            {
                var dt = nowUtc - _lastLoadUtc;
                if (dt > TimeSpan.Zero)
                {
                    // Capping each step at 5 s stops a long gap between samples from counting as
                    // one long stretch of idle or load.
                    if (dt > MaxStep) dt = MaxStep;
                    foreach (var t in _zones.Values)
                    {
                        if (!t.Settled)
                        {
                            // Idle time must be continuous. For example, twelve 5 s steps at 30%
                            // or below settle a zone, but one step above 30% restarts the count.
                            // Loaded time is never reset.
                            t.Idle = cpuPercent <= IdlePercent ? t.Idle + dt : TimeSpan.Zero;
                            if (t.Idle >= IdleNeeded) t.Settled = true;
                        }
                        else if (cpuPercent >= LoadPercent)
                        {
                            t.Loaded += dt;
                        }
                    }
                }
            }
            _lastLoadUtc = nowUtc;
        }
    }

    /// <summary>
    /// Any change in a zone's value replaces its track and clears Settled and Loaded. A value is
    /// stuck only after it stays unchanged through 60 s idle plus 90 s at 75% or more.
    /// </summary>
    public bool IsStuck(string instance, uint tenthsK)
    {
        lock (_lock)
        {
            if (!_zones.TryGetValue(instance, out var t) || t.Value != tenthsK)
            {
                _zones[instance] = new Track { Value = tenthsK };
                return false;
            }
            return t.Settled && t.Loaded >= LoadNeeded;
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _zones.Clear();
            _lastLoadUtc = default;
        }
    }
}
