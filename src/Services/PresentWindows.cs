using System.Linq;

namespace TelneVia.Services
{
    /// <summary>
    /// Per-window present accounting. Each window's present timestamps sit in
    /// their own ring, so one window's frames cannot evict another's, and a tick
    /// takes the window that presented most since the previous tick.
    /// </summary>
    internal sealed class PresentWindows
    {
        /// <summary>Number of windows tracked at once.</summary>
        internal const int Capacity = 4;

        /// <summary>Per-window ring depth of present timestamps.</summary>
        internal const int RingCapacity = 4096;

        /// <summary>
        /// Hwnd -1 marks a free slot. Each slot owns its own ring.
        /// </summary>
        private readonly Window[] _w = Enumerable.Range(0, Capacity).Select(_ => new Window()).ToArray();
        private long _progress;
        private long _prevProgress;

        /// <summary>Wipes all accounting and prior-tick snapshots.</summary>
        public void Reset()
        {
            // -1 frees every slot, so Evict fills them in order before comparing arrivals.
            foreach (var w in _w) w.Reset(-1);
            _progress = _prevProgress = 0;
        }

        /// <summary>Records a present in its window's ring, recycling the
        /// stalest slot if the window is new; <paramref name="arrival"/> stamps
        /// the slot.</summary>
        public void Present(long hwnd, double tMs, long arrival)
        {
            var w = Find(hwnd) ?? Evict(hwnd);
            w.Times[w.Head] = tMs;
            w.Head = (w.Head + 1) % w.Times.Length;
            // Count stops at the ring length. After that each present overwrites the oldest
            // timestamp.
            if (w.Count < w.Times.Length) w.Count++;
            w.Presents++;
            w.LastArrivalTicks = arrival;
        }

        /// <summary>Counts a blit for a tracked window; a blit from an untracked
        /// window counts as progress.</summary>
        public void Blit(long hwnd)
        {
            var w = Find(hwnd);
            // A blit from a window that is not tracked is counted as untied progress.
            if (w == null) _progress++;
            else w.Blits++;
        }

        /// <summary>Counts a cancel for a tracked window; untracked windows are
        /// ignored.</summary>
        public void Cancel(long hwnd)
        {
            var w = Find(hwnd);
            if (w != null) w.Cancels++;
        }

        /// <summary>Counts work that is not tied to any window.</summary>
        public void Progress() => _progress++;

        /// <summary>Takes a tick: picks the window with the most presents since
        /// the last take and returns its sorted frame times together with the
        /// tick's cancel delta and progress (which includes the chosen window's
        /// blit delta). Every window's snapshot is rolled forward so the next
        /// tick measures a clean delta. No tracked window returns a zero take.</summary>
        public Take TakeTick()
        {
            Window chosen = null;
            long best = -1;
            foreach (var w in _w)
            {
                if (w.Hwnd == -1) continue;
                long d = w.Presents - w.PrevPresents;
                // Strict greater-than keeps the earliest slot on a tie. Because best starts at -1,
                // a tracked window with no new presents can still be chosen.
                if (d > best) { best = d; chosen = w; }
            }

            long cancels = 0, chosenBlits = 0;
            foreach (var w in _w)
            {
                if (w.Hwnd == -1) continue;
                if (w == chosen)
                {
                    cancels = w.Cancels - w.PrevCancels;
                    chosenBlits = w.Blits - w.PrevBlits;
                }
                // Every tracked window rolls forward, not just the chosen one, so a window that
                // loses this tick starts its next delta from now.
                w.PrevPresents = w.Presents;
                w.PrevBlits = w.Blits;
                w.PrevCancels = w.Cancels;
            }
            // Only the chosen window's blit delta joins progress. Blit deltas of the other windows
            // are rolled forward below and never reported.
            long progress = _progress - _prevProgress + chosenBlits;
            _prevProgress = _progress;

            // With no tracked windows the take is zeroed, but the progress delta has already been
            // consumed and is still returned.
            if (chosen == null)
                return new Take(0, 0, 0, progress, System.Array.Empty<double>(), 0);

            // Chronological copy out of the ring.
            var times = new double[chosen.Count];
            // Oldest live slot: with Head 2 and Count 5 in a 4096 ring, start is (2 - 5 + 4096) %
            // 4096 = 4093, so the copy reads 4093..4095 and then 0..1.
            int start = (chosen.Head - chosen.Count + chosen.Times.Length) % chosen.Times.Length;
            for (int i = 0; i < chosen.Count; i++)
                times[i] = chosen.Times[(start + i) % chosen.Times.Length];
            System.Array.Sort(times);
            // Max clamps best to zero or more.
            return new Take(chosen.Hwnd, System.Math.Max(0, best), cancels, progress, times, chosen.LastArrivalTicks);
        }

        public string Describe() =>
            string.Join(" ", _w.Where(w => w.Hwnd != -1).Select(w =>
                $"[hwnd=0x{w.Hwnd:X} n={w.Presents} blit={w.Blits} cancel={w.Cancels}]")) +
            $" progress={_progress}";

        private Window Find(long hwnd)
        {
            foreach (var w in _w) if (w.Hwnd == hwnd) return w;
            return null;
        }

        /// <summary>Recycles a never-used slot for a new window if there is one,
        /// otherwise the least-recently-arrived slot.</summary>
        private Window Evict(long hwnd)
        {
            Window victim = null;
            foreach (var w in _w)
            {
                // A never-used slot wins at once, before any arrival stamps are compared.
                if (w.Hwnd == -1) { victim = w; break; }
                if (victim == null || w.LastArrivalTicks < victim.LastArrivalTicks) victim = w;
            }
            // Counters and Prev snapshots are zeroed, so the new window's first tick delta equals
            // all of its presents.
            victim.Reset(hwnd);
            return victim;
        }

        private sealed class Window
        {
            public readonly double[] Times = new double[RingCapacity];
            public long Hwnd = -1;
            public int Head, Count;
            public long Presents, Blits, Cancels, LastArrivalTicks;
            public long PrevPresents, PrevBlits, PrevCancels;

            public void Reset(long hwnd)
            {
                Hwnd = hwnd;
                Head = 0;
                Count = 0;
                Presents = Blits = Cancels = LastArrivalTicks = 0;
                PrevPresents = PrevBlits = PrevCancels = 0;
            }
        }

        /// <summary>One tick's accounting snapshot. <paramref name="Times"/> is
        /// sorted ascending; empty with zero presents means no traffic at all.</summary>
        internal readonly record struct Take(long Hwnd, long Presents, long Cancels,
            long Progress, double[] Times, long LastArrivalTicks);
    }
}
