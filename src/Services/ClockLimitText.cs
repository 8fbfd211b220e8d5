namespace TelneVia.Services;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TelneVia.Models;

/// <summary>
/// What the live readout says about clock limits. A limit has to show on several of the recent
/// readings before it is flagged, so a brief load transition or a momentary reading can't flash
/// up as a warning. GPU and CPU each keep their own window, and a limit a driver doesn't report
/// is never assumed away.
/// </summary>
internal sealed class ClockLimitText
{
    /// <summary>How many recent readings the result is judged from.</summary>
    public const int WindowReadings = 5;

    /// <summary>How many of those readings must carry a limit before it is flagged.</summary>
    public const int PersistReadings = 3;

    /// <summary>The updates that go by before a missing reading is shown as such.</summary>
    public const int WarmUpTicks = 3;

    /// <summary>The placeholder shown while the first readings aren't in yet.</summary>
    public const string ReadingWords = "reading…";

    public const string GpuNotLimited = "not limited";

    public const string GpuNoneReported = "no limit reported";

    public const string CpuNotLimited = "not clock limited";

    private static readonly ClockLimitLine NotHeld =
        new(ClockLimitReading.WordsFor(ClockLimitView.NotMeasured), null, ClockLimitTone.State);

    /// <summary>The current GPU verdict.</summary>
    public ClockLimitLine Gpu { get; private set; } = NotHeld;

    /// <summary>The current CPU verdict.</summary>
    public ClockLimitLine Cpu { get; private set; } = NotHeld;

    private readonly List<GpuClockLimits> _gpu = new();
    private readonly List<CpuClockLimits> _cpu = new();

    // What each window's newest reading was taken at, so the same reading passing through once
    // per tick isn't counted as several readings.
    private DateTime? _gpuTaken;
    private DateTime? _cpuTaken;

    // Updates since the monitor started holding the link. During the first few, a view that
    // isn't measured goes out as reading… rather than as a missing reading.
    private int _heldTicks;

    /// <summary>
    /// Refreshes both lines from the latest reading. <paramref name="held"/> is false when the
    /// monitor isn't running, in which case both lines are reset.
    /// </summary>
    public void Update(ClockLimitReading reading, bool held)
    {
        if (!held)
        {
            Reset();
            return;
        }

        // Capped so a monitor that runs for a very long time can't wrap the counter to negative
        // and re-enter warm-up.
        if (_heldTicks < int.MaxValue) _heldTicks++;
        // Updates 1 to 3 count as warm-up. From the fourth update on, a missing reading is
        // reported as missing.
        bool warmingUp = _heldTicks <= WarmUpTicks;

        // A view that isn't measured clears its window, so limits left in it from before can't
        // leak back in when readings are measured again.
        switch (reading.GpuView)
        {
            case ClockLimitView.Measured:
                Push(_gpu, reading.Gpu, ref _gpuTaken, reading.TakenUtc);
                Gpu = GpuLine(_gpu);
                break;
            default:
                // The warm-up count is left alone here, so a view that drops out briefly doesn't
                // restart the "reading…" period.
                Forget(_gpu, ref _gpuTaken);
                Gpu = StateLine(reading.GpuView, gpu: true, reading, warmingUp);
                break;
        }

        switch (reading.CpuView)
        {
            case ClockLimitView.Measured:
                Push(_cpu, reading.Cpu, ref _cpuTaken, reading.TakenUtc);
                Cpu = CpuLine(_cpu);
                break;
            default:
                Forget(_cpu, ref _cpuTaken);
                Cpu = StateLine(reading.CpuView, gpu: false, reading, warmingUp);
                break;
        }
    }

    /// <summary>
    /// Called when the monitor stops holding the link. The next held update starts warm-up again
    /// from its first tick.
    /// </summary>
    public void Reset()
    {
        Forget(_gpu, ref _gpuTaken);
        Forget(_cpu, ref _cpuTaken);
        _heldTicks = 0;
        Gpu = NotHeld;
        Cpu = NotHeld;
    }

    // -- the windows

    private static void Push<T>(List<T> window, T value, ref DateTime? lastTaken, DateTime? taken)
    {
        // The same reading can come through on more than one update; counting it again would
        // let a single reading fill the window on its own.
        if (taken is { } t && t == lastTaken && window.Count > 0)
            return;

        // A reading with no timestamp is always added, because it can't be matched to the previous
        // one.
        lastTaken = taken;
        window.Add(value);
        // Drops the oldest first, so the list never holds more than the last 5 readings in order,
        // with the newest last.
        while (window.Count > WindowReadings)
            window.RemoveAt(0);
    }

    private static void Forget<T>(List<T> window, ref DateTime? lastTaken)
    {
        window.Clear();
        lastTaken = null;
    }

    // -- the lines

    internal static ClockLimitLine GpuLine(IReadOnlyList<GpuClockLimits> window)
    {
        // Only reached with an empty window if a caller passes one in, because Update always
        // pushes before building the line.
        if (window.Count == 0) return NotHeld;

        // A reading whose IsLimited is null (unknown) counts neither as limited nor as clear.
        int limited = window.Count(g => g.IsLimited == true);
        // The newest reading supplies the numbers in the advice, such as the power cap and
        // temperatures, even when a reason came from an older reading.
        var latest = window[window.Count - 1];

        if (limited > 0)
        {
            // The union of what was measured across the window, so the names and the
            // explanations come from one set.
            var active = GpuClockEventReasons.None;
            foreach (var r in window)
                if (r.Status == LimitStatus.Measured && r.Reasons is { } reasons)
                    active |= reasons;

            // Only the reasons that have an explanation below are kept.
            active &= GpuClockEventReasons.SwPowerCap | GpuClockEventReasons.HwSlowdown |
                      GpuClockEventReasons.SyncBoost | GpuClockEventReasons.SwThermalSlowdown |
                      GpuClockEventReasons.HwThermalSlowdown |
                      GpuClockEventReasons.HwPowerBrakeSlowdown |
                      GpuClockEventReasons.DisplayClockSetting |
                      GpuClockEventReasons.BoardLimit | GpuClockEventReasons.Reliability;

            // A throwaway record holding the filtered union, so the labels are built by the same
            // code as for a single reading.
            var names = new GpuClockLimits { Status = LimitStatus.Measured, Reasons = active }
                .ActiveLimitLabels;

            var advice = new List<string>
            {
                $"NVIDIA's driver reported the GPU held below its clocks {On(limited, window.Count)}:",
            };
            // Walks each single-bit flag from the lowest upward, so the advice lines come out in
            // bit order. The shift reaches 0 after the top bit, which ends the loop instead of
            // wrapping round.
            for (ulong bit = 1; bit != 0 && bit <= (ulong)active; bit <<= 1)
            {
                var reason = (GpuClockEventReasons)bit;
                if ((active & reason) != GpuClockEventReasons.None && Explain(reason, latest) is { } line)
                    advice.Add(line);
            }

            // With a window of 5 and a threshold of 3, a limit seen on 2 readings is still named,
            // but only as information. A third sighting turns it into a warning.
            bool flagged = limited >= PersistReadings;
            if (!flagged)
                advice.Add(NotFlagged(window.Count));

            return new ClockLimitLine(
                string.Join(" · ", names),
                string.Join("\n", advice),
                flagged ? ClockLimitTone.Persistent : ClockLimitTone.Brief);
        }

        // IsLimited is false only when the driver reports every main limit reason; otherwise
        // nothing being active can't be claimed as "not limited".
        if (window.All(g => g.IsLimited == false))
            return new ClockLimitLine(GpuNotLimited,
                "NVIDIA's driver reports every main limit reason for this GPU, and none was " +
                $"active on {Readings(window.Count)}",
                ClockLimitTone.Clear);
        // When readings mix "not limited" with unknown ones, the GPU can't be called clear, so it
        // is shown as unconfirmed.
        return new ClockLimitLine(GpuNoneReported,
            "Nothing was reported active, but this GPU's driver doesn't report every limit " +
            "reason, so it can't be confirmed as not limited",
            ClockLimitTone.Unconfirmed);
    }

    private static string? Explain(GpuClockEventReasons reason, GpuClockLimits g) => reason switch
    {
        GpuClockEventReasons.SwPowerCap =>
            "• Power cap: clocks held down to stay under the GPU's power limit" +
            (g.EnforcedPowerLimitW is { } cap && cap > 0
                ? $" ({cap.ToString("0", CultureInfo.CurrentCulture)} W)" : ""),
        GpuClockEventReasons.HwSlowdown =>
            "• Hardware slowdown: clocks cut by half or more. The driver gives several causes " +
            "(heat, a power brake, a power-protection cut or a brief clock change) and doesn't " +
            "say which",
        GpuClockEventReasons.SyncBoost =>
            "• Sync boost: clocks matched to the slowest GPU in its group",
        GpuClockEventReasons.SwThermalSlowdown =>
            "• Thermal slowdown: clocks held down to keep the GPU under its temperature limit" +
            (g.MaxOperatingTempC is { } max && max > 0 ? $" ({max} °C)" : ""),
        GpuClockEventReasons.HwThermalSlowdown =>
            "• Hardware thermal slowdown: the GPU is too hot" +
            (g.SlowdownTempC is { } slow && slow > 0 ? $" (it slows down at {slow} °C)" : ""),
        GpuClockEventReasons.HwPowerBrakeSlowdown =>
            "• Power brake: an external power-brake signal is asserted",
        GpuClockEventReasons.DisplayClockSetting =>
            "• Display clock setting: clocks limited by the current display clock",
        GpuClockEventReasons.BoardLimit => "• Board limit: the board's limit policy is holding clocks down",
        GpuClockEventReasons.Reliability => "• Reliability limit: the reliability policy is holding clocks down",
        _ => null,
    };

    internal static ClockLimitLine CpuLine(IReadOnlyList<CpuClockLimits> window)
    {
        if (window.Count == 0) return NotHeld;

        int capped = window.Count(c => c.IsClockLimited == true);

        if (capped > 0)
        {
            // Reaching this line requires at least one reading with IsClockLimited true, so Min
            // never runs on an empty set. The code assumes every such reading also carries a
            // PerformanceLimitPercent. Floor rounds down, so 87.9 shows as "87 %", and the label
            // never claims more headroom than was measured.
            string pct = Math.Floor(window
                    .Where(c => c.IsClockLimited == true)
                    .Min(c => c.PerformanceLimitPercent!.Value))
                .ToString("0", CultureInfo.CurrentCulture);

            bool flagged = capped >= PersistReadings;
            string advice =
                $"Windows reported the CPU's performance capped below its maximum " +
                $"{On(capped, window.Count)}, down to {pct} %. A power plan, a platform power " +
                "limit or heat can each cause it, and Windows doesn't say which";
            if (!flagged)
                advice += "\n" + NotFlagged(window.Count);

            return new ClockLimitLine(
                $"clock limited to {pct} %",
                advice,
                flagged ? ClockLimitTone.Persistent : ClockLimitTone.Brief);
        }

        if (window.All(c => c.IsClockLimited == false))
            return new ClockLimitLine(CpuNotLimited,
                "Windows reported the CPU's performance limit at 100 % on " +
                $"{Readings(window.Count)}",
                ClockLimitTone.Clear);

        // Nothing capped and not every reading reported as uncapped means some readings give no
        // answer. The line then falls back to the not-measured wording instead of claiming the CPU
        // is clear.
        return NotHeld;
    }

    // -- states

    /// <summary>
    /// The line for a reading that isn't measured. <paramref name="warmingUp"/> is true for the
    /// first few updates after the monitor starts holding the link; a reading that simply isn't
    /// in yet then goes out as "reading…".
    /// </summary>
    internal static ClockLimitLine StateLine(ClockLimitView view, bool gpu, ClockLimitReading reading,
        bool warmingUp)
    {
        // Sampling and NoGameDetected each have their own wording. Only a reading missing for
        // neither reason is treated as one that hasn't arrived yet.
        bool transient = !reading.Sampling && !reading.NoGameDetected;
        // The placeholder is limited to NotMeasured during warm-up. A CouldNotRead or
        // NoDetectedGame view is shown as soon as it happens.
        if (view == ClockLimitView.NotMeasured && transient && warmingUp)
            return new ClockLimitLine(ReadingWords, null, ClockLimitTone.State);

        // Falls back to the not-measured words when a view has none of its own, so the line is
        // never blank.
        string words = ClockLimitReading.WordsFor(view)
                    ?? ClockLimitReading.WordsFor(ClockLimitView.NotMeasured)!;
        string? advice = view switch
        {
            ClockLimitView.NoDetectedGame => "No game is detected right now",
            ClockLimitView.CouldNotRead => reading.IsStale
                ? "The last reading is too old to show"
                : gpu
                    ? "NVIDIA's driver didn't answer this time"
                    : "Windows' performance-limit counter didn't answer this time",
            _ => gpu && (reading.Sampling || reading.GpuNotRead)
                ? "BRUTAL reads GPU clock limits through NVIDIA's driver library"
                : "No reading was taken",
        };
        return new ClockLimitLine(words, advice, ClockLimitTone.State);
    }

    private static string Readings(int n) =>
        n == 1 ? "the last reading" : $"the last {n} readings";

    /// <summary>
    /// Until the window is full, the message avoids naming 5 readings, since fewer have been taken.
    /// </summary>
    internal static string NotFlagged(int windowCount) =>
        windowCount >= WindowReadings
            ? $"Not flagged: seen on fewer than {PersistReadings} of the last {WindowReadings} readings."
            : $"Not flagged yet: seen on fewer than {PersistReadings} readings so far.";

    /// <summary>
    /// With one reading the count is left out, because "1 of the last 1" reads oddly.
    /// </summary>
    private static string On(int count, int total) =>
        total == 1 ? "on the last reading" : $"on {count} of the last {total} readings";
}
