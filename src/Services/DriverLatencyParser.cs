using System.Runtime.InteropServices;

namespace TelneVia.Services
{
    /// <summary>
    /// Loss reported for the kernel logger session. Zero on every field means the
    /// session was clean — events cannot be lost without one of these going up.
    /// </summary>
    public readonly record struct SessionLoss(long EventsLost, long BuffersLost)
    {
        public static readonly SessionLoss None = new(0, 0);
        /// <summary>
        /// Either counter alone marks the session as lossy.
        /// </summary>
        public bool Any => EventsLost > 0 || BuffersLost > 0;
        /// <summary>
        /// Takes each field's maximum separately. Both counters only go up within a session, so the
        /// larger reading is the later one.
        /// </summary>
        public static SessionLoss Max(SessionLoss a, SessionLoss b) =>
            new(Math.Max(a.EventsLost, b.EventsLost), Math.Max(a.BuffersLost, b.BuffersLost));
    }

    /// <summary>
    /// One driver row seen through one kind of routine: <see cref="LatencyKind"/>
    /// picks which of the row's two histograms <see cref="Stats"/> returns.
    /// </summary>
    public readonly record struct DriverLatencyEntry(DriverLatencyRow Row, LatencyKind Kind)
    {
        public RoutineStats Stats => Row.StatsFor(Kind);
    }

    /// <summary>
    /// Kernel images reported for the trace. Needed because DPC/ISR events carry
    /// only an instruction pointer and no module identity. Kernel space starts at
    /// 0xFFFF_8000_0000_0000; images below it are never added.
    /// </summary>
    internal sealed class KernelModuleTable
    {
        internal const ulong KernelSpaceStart = 0xFFFF_8000_0000_0000UL;

        private readonly List<(ulong Base, ulong End, string Path)> _images = new();

        public int Count => _images.Count;

        public bool Add(ulong imageBase, long size, string path)
        {
            if (imageBase < KernelSpaceStart || size <= 0 || string.IsNullOrWhiteSpace(path))
                return false;
            // The length is added in unsigned space. A base of 0xFFFF_FFFF_FFFF_F000 with size
            // 0x2000 wraps to 0x1000, and the next check rejects it.
            ulong end = imageBase + (ulong)size;
            if (end <= imageBase)
                return false;
            // Only an exact repeat of base, end and path is dropped. A differing entry that
            // overlaps is kept, and Resolve then refuses the ambiguous addresses.
            foreach (var existing in _images)
            {
                if (existing.Base == imageBase && existing.End == end
                    && string.Equals(existing.Path, path, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            _images.Add((imageBase, end, path));
            return true;
        }

        /// <summary>
        /// The image <paramref name="address"/> falls inside, or null when none
        /// does — or when two overlap, since attributing it to either would be a
        /// guess.
        /// </summary>
        public string? Resolve(ulong address)
        {
            string? found = null;
            foreach (var image in _images)
            {
                // End is exclusive: an address equal to Base + size belongs to the next image.
                if (address < image.Base || address >= image.End)
                    continue;
                if (found is null)
                    found = image.Path;
                else if (!string.Equals(found, image.Path, StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            return found;
        }
    }

    internal sealed class DriverLatencyAggregator
    {
        // Per-routine state is created on first sight of the event — the session
        // has no other bound — so an adversarial event source reporting
        // ever-increasing addresses would grow the dictionaries without limit.
        // Past this many distinct routines new ones stop earning state; the
        // overflow row keeps their time and count so the printed totals still
        // reconcile with the stream.
        internal const int MaxRoutinesPerKind = 65_536;

        private readonly object _gate = new();
        private readonly Dictionary<ulong, Acc> _dpc = new();
        private readonly Dictionary<ulong, Acc> _isr = new();
        private Acc _dpcOverflow, _isrOverflow;
        private readonly KernelModuleTable _modules = new();
        private readonly long _maxRunNs;
        private long _untimed;
        private long _dpcEvents;
        private long _isrEvents;
        private bool _frozen; // set by Freeze: events still racing in after the session stops are ignored

        public DriverLatencyAggregator(long maxRunNs) => _maxRunNs = maxRunNs;

        /// <summary>Events folded so far — the worker polls this to stop at the line.</summary>
        public long TimedEvents { get { lock (_gate) return _dpcEvents + _isrEvents; } }

        public void Record(LatencyKind kind, ulong routine, double elapsedMs)
        {
            // Converted outside the lock. It reads only the argument and a readonly field.
            long ns = ToNanoseconds(elapsedMs, _maxRunNs);
            lock (_gate)
            {
                if (_frozen)
                    return;
                // A rejected time is counted as untimed. It never enters TimedEvents or any
                // routine's stats.
                if (ns < 0)
                {
                    _untimed++;
                    return;
                }
                // Counted before the cap check, so overflowed events still appear in the per-kind
                // totals.
                if (kind == LatencyKind.Dpc) _dpcEvents++; else _isrEvents++;
                var map = kind == LatencyKind.Dpc ? _dpc : _isr;
                // A routine already tracked keeps accumulating after the cap is reached; only
                // unseen addresses go to the overflow row.
                if (map.Count >= MaxRoutinesPerKind && !map.ContainsKey(routine))
                {
                    if (kind == LatencyKind.Dpc) Add(ref _dpcOverflow, ns);
                    else Add(ref _isrOverflow, ns);
                    return;
                }
                // Adds a zeroed Acc on first sight and updates it in place through the reference,
                // with a single lookup.
                Add(ref CollectionsMarshal.GetValueRefOrAddDefault(map, routine, out _), ns);
            }
        }

        private static void Add(ref Acc acc, long ns)
        {
            acc.Count++;
            acc.TotalNs += ns;
            if (ns > acc.MaxNs)
                acc.MaxNs = ns;
        }

        // An elapsed time longer than the run cannot be a real event.
        // A negative value cannot occur, but rejecting it keeps the aggregator
        // from inventing one.
        internal static long ToNanoseconds(double elapsedMs, long maxNs)
        {
            // NaN fails every comparison, so it must be tested explicitly or it would slip past
            // the bounds check below.
            if (double.IsNaN(elapsedMs) || elapsedMs < 0)
                return -1;
            double ns = elapsedMs * 1e6;
            // This also catches +Infinity before the cast to long. For example, 0.25 ms becomes
            // 250000 ns.
            if (ns > maxNs)
                return -1;
            // Rounds to the nearest nanosecond. 0.0000004 ms becomes 0 ns and still counts as a
            // timed event.
            return (long)Math.Round(ns);
        }

        public void AddModule(ulong imageBase, long size, string path)
        {
            lock (_gate)
            {
                // Once frozen, the table handed to the snapshot is no longer modified.
                if (!_frozen)
                    _modules.Add(imageBase, size, path);
            }
        }

        /// <summary>
        /// Ends aggregation and hands over every routine together with the
        /// module table for resolution.
        /// </summary>
        public DriverLatencySnapshot Freeze()
        {
            lock (_gate)
            {
                // Set under the same lock as Record, so no event can be folded in after the
                // routines are copied.
                _frozen = true;
                // Overflow accumulators are not listed as routines. They travel separately because
                // they have no address to resolve.
                var routines = new List<(LatencyKind, ulong, long Count, long TotalNs, long MaxNs)>(_dpc.Count + _isr.Count);
                foreach (var (addr, acc) in _dpc)
                    routines.Add((LatencyKind.Dpc, addr, acc.Count, acc.TotalNs, acc.MaxNs));
                foreach (var (addr, acc) in _isr)
                    routines.Add((LatencyKind.Isr, addr, acc.Count, acc.TotalNs, acc.MaxNs));
                // The module table is passed by reference, not copied. Freezing is what keeps it
                // stable for the reader.
                return new DriverLatencySnapshot(routines, _modules,
                    (_dpcOverflow.Count, _dpcOverflow.TotalNs, _dpcOverflow.MaxNs),
                    (_isrOverflow.Count, _isrOverflow.TotalNs, _isrOverflow.MaxNs),
                    _untimed, _dpcEvents, _isrEvents);
            }
        }

        private struct Acc { public long Count, TotalNs, MaxNs; }
    }

    internal sealed record DriverLatencySnapshot(
        IReadOnlyList<(LatencyKind Kind, ulong Routine, long Count, long TotalNs, long MaxNs)> Routines,
        KernelModuleTable Modules,
        (long Count, long TotalNs, long MaxNs) DpcOverflow,
        (long Count, long TotalNs, long MaxNs) IsrOverflow,
        long Untimed,
        long DpcEvents,
        long IsrEvents);
}
