using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// The last few clock frames, kept so a slow frame can be attributed to the clock limits
/// read around it after the fact.
/// </summary>
internal sealed class ClockEvidenceRing
{
    /// <summary>How many frames are kept; the oldest is dropped first.</summary>
    public const int Capacity = 12;

    /// <summary>How far a frame may lie from the instant asked about and still describe it.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(1);

    private readonly List<(DateTime Taken, FrameEvidence Evidence)> _readings = [];

    /// <summary>A taken frame's instant is the collector's own capture stamp. Stale frames
    /// (and readings that carry no stamp) keep the read's instant.</summary>
    public void Note(ClockLimitReading? r, DateTime nowUtc)
    {
        var evidence = FrameEvidence.From(r);
        // Frames with no live sensor are never kept, so At can only return taken frames.
        if (!evidence.Taken) return;
        var instant = r is { IsStale: false, TakenUtc: { } taken } ? taken : nowUtc;

        // Strictly increasing: a frame no newer than the last one kept is ignored.
        if (_readings.Count > 0 && _readings[^1].Taken >= instant) return;
        _readings.Add((instant, evidence));
        // The list holds at most Capacity entries; RemoveAt(0) shifts it, which stays cheap at
        // this size.
        if (_readings.Count > Capacity) _readings.RemoveAt(0);
    }

    /// <summary>The nearest frame within <see cref="Window"/>, or nothing.</summary>
    public FrameEvidence At(DateTime utc)
    {
        // The default value has Taken false, so when no frame is in reach the caller sees no frame
        // taken rather than an unreadable one.
        FrameEvidence best = default;
        var bestDistance = TimeSpan.MaxValue;
        foreach (var (taken, evidence) in _readings)
        {
            var distance = (taken - utc).Duration();
            // A frame exactly Window away still counts. On equal distances the earlier frame wins,
            // because an equal distance is skipped.
            if (distance > Window || distance >= bestDistance) continue;
            best = evidence;
            bestDistance = distance;
        }
        return best;
    }

    public void Clear() => _readings.Clear();
}
