namespace TelneVia.Services;

/// <summary>
/// The decision table, applied once per sweep, for one session.
/// Episode rules:
///  - first look after the session start and early: baseline = first reading per instance;
///  - first look later than that: the climb already went by, the source counts lowerbound;
///  - later looks: per-instance cumulative climb, a pre-existing instance first read after
///    looking began counts headlost lowerbound, restarts -> wentbackwards lowerbound,
///    missing tail afterwards -> tailunread lowerbound, gone -> its last reading closes it;
///  - never looked = nocheck; could not look at all = couldnotcheck; shared host = sharedhost.
/// </summary>
internal sealed class BackgroundWriteMeter
{
    /// <summary>How many recent answers are kept.</summary>
    public const int Recent = 256;

    public BackgroundWriteMeter(string recordId, DateTime startUtc)
    {
        RecordId = recordId;
        // An unspecified kind is taken as UTC, not local, so the start isn't shifted by the
        // time-zone offset.
        StartUtc = startUtc.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(startUtc, DateTimeKind.Utc)
            : startUtc.ToUniversalTime();
        // Process create times come as FILETIME ticks, so the start is kept in the same unit for
        // the in-session compare.
        _startFileTime = StartUtc.ToFileTimeUtc();
    }

    private readonly long _startFileTime;

    /// <summary>The ID of the record this meter belongs to.</summary>
    public string RecordId { get; }

    /// <summary>The session start (UTC).</summary>
    public DateTime StartUtc { get; }

    /// <summary>When the first look happened (UTC), or null while nothing has been looked at.</summary>
    public DateTime? FirstLookUtc { get; private set; }

    /// <summary>The latest look (UTC).</summary>
    public DateTime? LastLookUtc { get; private set; }

    private bool _lateStart;
    private readonly Dictionary<BackgroundWriter, Track> _tracks = new();
    private readonly LinkedList<(DateTime AtUtc, List<BackgroundWriteResult> Answers)> _recent = new();

    /// <summary>
    /// Feeds one attempt. An instant earlier than the latest look is refused.
    /// </summary>
    public void Add(DateTime atUtc, IReadOnlyList<SourceSweep> sweep)
    {
        // A null LastLookUtc makes this compare false, so the first look is always accepted.
        if (atUtc < LastLookUtc) return;
        // Only the first look can set the late flag. Once set, every measured or not-running
        // result is a lower bound for the rest of the session.
        if (FirstLookUtc == null && atUtc - StartUtc > BackgroundWriteRules.LateFirstLook)
            _lateStart = true;
        foreach (var s in sweep) Apply(s);
        FirstLookUtc ??= atUtc;
        LastLookUtc = atUtc;
        // Each look stores its own snapshot of results so Summarize can pick the answer as of the
        // session end.
        _recent.AddLast((atUtc, Results()));
        while (_recent.Count > Recent) _recent.RemoveFirst();
    }

    /// <summary>The attempt at the session end, or the newest look while still open.</summary>
    public List<BackgroundWriteResult>? Summarize(DateTime? endUtc)
    {
        if (_recent.Count == 0) return null;
        if (endUtc is not {} end) return new(_recent.Last!.Value.Answers);
        // A session ending before any look has no answer, and it gets none rather than a later
        // reading.
        if (FirstLookUtc is {} first && end < first) return null;
        for (var n = _recent.Last; n != null; n = n.Previous)
            if (n.Value.AtUtc <= end) return new(n.Value.Answers);
        // When every kept answer is newer than the end, for example after older ones were trimmed
        // past Recent, the oldest kept one is used.
        return new(_recent.First!.Value.Answers);
    }

    private void Apply(SourceSweep s)
    {
        if (!BackgroundWriteRules.Sources.Contains(s.Source)) return;
        if (!_tracks.TryGetValue(s.Source, out var t)) _tracks[s.Source] = t = new();
        t.Attempts++;
        switch (s.Presence)
        {
            case SourcePresence.CouldNotLook:
                // A failed look can't say which instances are still alive, so every live
                // instance's tail counts as unread.
                t.LookFailed = true;
                foreach (var i in t.Instances.Values)
                    if (!i.Gone) i.TailUnread = true;
                return;
            case SourcePresence.SharedHost:
                t.Looked = true;
                t.Shared = true;
                return;
            case SourcePresence.NotRunning:
                t.Looked = true;
                // Instances are kept and marked gone, so their last reading still counts toward
                // the total.
                foreach (var i in t.Instances.Values) i.Gone = true;
                return;
        }
        t.Looked = true;
        var seen = new HashSet<(int, long)>();
        foreach (var p in s.Processes ?? Array.Empty<ProcessRead>())
        {
            var key = (p.Pid, p.CreateTime);
            seen.Add(key);
            if (!t.Instances.TryGetValue(key, out var i))
                t.Instances[key] = i = new()
                {
                    CreatedInSession = p.CreateTime != 0 && p.CreateTime >= _startFileTime,
                };
            i.Gone = false;
            // An unreadable counter keeps the instance alive but makes its tail unread; earlier
            // readings stay.
            if (p.WriteBytes is not {} w) { i.TailUnread = true; continue; }
            // A smaller counter for the same pid and create time means the reading went back. The
            // last value is kept, so the climb up to it still counts.
            if (i.Last is {} last && w < last) { i.WentBackwards = true; continue; }
            // An instance already running before the session that shows up only after the first
            // attempt may have written before it was read; e.g. first read on attempt 2 at 50 MB,
            // where some of that may fall inside the session.
            if (i.First == null && !i.CreatedInSession && t.Attempts > 1)
                i.HeadLost = true;
            i.First ??= w;
            i.Last = w;
            i.TailUnread = false;
        }
        // Instances missing from this look have ended, and their last reading is kept.
        foreach (var (key, i) in t.Instances)
            if (!seen.Contains(key)) i.Gone = true;
    }

    private sealed class Track
    {
        public int Attempts;
        public bool Looked;
        public bool Shared;
        public bool LookFailed;
        public readonly Dictionary<(int Pid, long Create), Instance> Instances = new();
    }

    private sealed class Instance
    {
        public bool CreatedInSession;
        public bool HeadLost;
        public ulong? First;
        public ulong? Last;
        public bool Gone;
        public bool TailUnread;
        public bool WentBackwards;
    }

    private List<BackgroundWriteResult> Results()
    {
        var list = new List<BackgroundWriteResult>();
        foreach (var src in BackgroundWriteRules.Sources)
        {
            if (!_tracks.TryGetValue(src, out var t) || t.Attempts == 0)
            {
                list.Add(Of(src, BackgroundWriteVerdict.NotChecked));
                continue;
            }
            if (!t.Looked)
            {
                list.Add(Of(src, BackgroundWriteVerdict.CouldNotCheck));
                continue;
            }
            if (t.Shared)
            {
                list.Add(Of(src, BackgroundWriteVerdict.SharedHost));
                continue;
            }
            // A failed look or a late first look leaves earlier writes unseen, so every result
            // from here on is a lower bound.
            bool lowerBound = t.LookFailed || _lateStart;
            var measurable = t.Instances.Values.Where(i => i.First != null).ToList();
            if (measurable.Count == 0)
            {
                list.Add(t.Instances.Count > 0
                    ? Of(src, BackgroundWriteVerdict.CouldNotRead)
                    : new BackgroundWriteResult { Source = src, Verdict = BackgroundWriteVerdict.NotRunning, LowerBound = lowerBound });
                continue;
            }
            ulong sum = 0;
            foreach (var i in measurable)
            {
                // An instance created in the session started from zero, so its whole counter
                // counts; e.g. created at 0 and read 120 MB gives 120 MB. An older instance counts
                // only its climb, e.g. 300 MB to 420 MB gives 120 MB.
                ulong delta = i.CreatedInSession ? i.Last!.Value : i.Last!.Value - i.First!.Value;
                // The sum saturates at ulong.MaxValue instead of wrapping, and it is then capped
                // again to long.MaxValue.
                sum = ulong.MaxValue - sum < delta ? ulong.MaxValue : sum + delta;
            }
            bool bound = lowerBound || measurable.Any(i => i.HeadLost || i.Gone || i.TailUnread || i.WentBackwards)
                || t.Instances.Values.Any(i => i.First == null);
            list.Add(new BackgroundWriteResult
            {
                Source = src,
                Verdict = BackgroundWriteVerdict.Measured,
                Bytes = sum > long.MaxValue ? long.MaxValue : (long)sum,
                LowerBound = bound,
            });
        }
        return list;
    }

    private static BackgroundWriteResult Of(BackgroundWriter src, BackgroundWriteVerdict v) =>
        new() { Source = src, Verdict = v };
}
