/*
 * Plans and tracks an interleaved on/off test session across a set of levers plus a sham control
 * that is always included. Next hands out one block at a time, and Record must be called with that
 * same block before Next yields a new one. The two blocks of a lever's pair are handed out back to
 * back. Completed pairs build up per lever, and discards count against it. At the design's look
 * points LeverTestStatistics re-evaluates the whole family to stop decided levers or end the
 * session, and Finish freezes the state and computes the final Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelneVia.Services;

/// <summary>
/// 交互试验的收集逻辑，纯计算。什么时候该停、为什么停、继续跑怎么排，全在这里。
///
/// 每一圈把仍在收集的杠杆（含对照 sham）随机排序，每个杠杆的开/关两块相邻，
/// 先后随机。每凑满一个配对记一次结果；到了预定的查看点重新评估，
/// 有定论的杠杆停止收集，sham 越线则整个会话以 ShamMoved 结束。
/// </summary>
internal sealed class LeverTestPlan
{
    internal const string ShamKey = "sham";

    /// <summary>
    /// 一个杠杆被丢弃（读数不完整）的次数超过这么多，该杠杆就不再收集。
    /// </summary>
    internal const int MaxDiscardedPairsPerLever = 20;

    private readonly LeverTestDesign _design;
    private readonly Random _rng;
    private readonly List<Lever> _levers;

    /// <summary>
    /// The block Next handed out that has not been recorded yet; while it is set, Next keeps
    /// returning it.
    /// </summary>
    private PlannedBlock? _pending;
    /// <summary>
    /// The recorded first half of an open pair, with its metrics; it is null when the next block
    /// starts a new pair.
    /// </summary>
    private (PlannedBlock Block, BlockMetrics? Metrics)? _firstOfPair;
    private int _round;
    private int _index;

    /// <summary>
    /// Blocks still to hand out in the current round, with two adjacent entries per lever.
    /// </summary>
    private readonly Queue<(string Key, bool On)> _queue = new();
    private readonly List<BlockRecord> _blocks = new();

    /// <summary>重复的 key 只留一个，sham 会自动补进来。</summary>
    internal LeverTestPlan(IReadOnlyList<string> levers, LeverTestDesign design, int seed)
    {
        var problem = design.Problem();
        if (problem != null) throw new ArgumentException($"lever test design: {problem}");

        _design = design;
        _rng = new Random(seed);

        // Ordinal Distinct keeps first-occurrence order, so ["a","a","b"] becomes a, b, sham.
        var keys = levers.Distinct(StringComparer.Ordinal).ToList();
        if (!keys.Contains(ShamKey)) keys.Add(ShamKey);
        _levers = keys.Select(k => new Lever { Key = k, IsSham = k == ShamKey }).ToList();

        // Gives Result a value before any pair exists.
        Result = Evaluate();
    }

    internal LeverTestDesign Design => _design;
    internal LeverTestEnd Ended { get; private set; }
    internal FamilyResult Result { get; private set; }
    internal IReadOnlyList<BlockRecord> Blocks => _blocks;
    internal IReadOnlyList<string> Keys => _levers.Select(l => l.Key).ToList();

    internal int PairsOf(string key) => Find(key)?.Pairs.Count ?? 0;
    internal int DiscardedOf(string key) => Find(key)?.Discarded ?? 0;
    internal LeverStop StopOf(string key) => Find(key)?.Stop ?? LeverStop.Collecting;
    internal IReadOnlyList<PairResult> PairResultsOf(string key) => Find(key)?.Pairs ?? new List<PairResult>();

    /// <summary>
    /// 下一块。已有下达但未登记的块时原样返回它；会话已结束时返回 null。
    /// </summary>
    internal PlannedBlock? Next()
    {
        // The default LeverTestEnd value marks a session that is still running.
        if (Ended != default) return null;
        if (_pending is { } p) return p;

        // 不在配对中途时，队首配对所属的杠杆若已停止收集，整对跳过。
        while (_firstOfPair == null && _queue.Count >= 2 && Find(_queue.Peek().Key) is { Collecting: false })
        {
            // Dequeuing twice drops both halves of that lever's pair. This only runs between
            // pairs, so a pair that has started is never split.
            _queue.Dequeue();
            _queue.Dequeue();
        }

        // 轮完一圈：没人等了就正常结束，否则接着排。
        if (_queue.Count == 0)
        {
            // If real levers exist and none is still collecting, the session ends even when the
            // sham is still collecting.
            if (_levers.Any(l => !l.IsSham) && !OthersCollecting)
            {
                Finish(LeverTestEnd.AllDecided);
                return null;
            }
            // Only collecting levers, the sham included, join the new round. With no real levers,
            // the sham alone keeps the rounds going until it stops.
            var keys = _levers.Where(l => l.Collecting).ToList();
            if (keys.Count == 0) { Finish(LeverTestEnd.AllDecided); return null; }

            _round++;

            // 随机一圈，两个方块相邻排、打乱谁先谁后。
            for (var i = keys.Count - 1; i > 0; i--)
            {
                // Fisher–Yates shuffle: each position i swaps with a random index from 0 to i.
                var j = _rng.Next(i + 1);
                (keys[i], keys[j]) = (keys[j], keys[i]);
            }
            foreach (var lever in keys)
            {
                // For example, first == false enqueues (key, off) and then (key, on).
                var first = _rng.Next(2) == 0;
                _queue.Enqueue((lever.Key, first));
                _queue.Enqueue((lever.Key, !first));
            }
        }

        var startsPair = _firstOfPair is null;
        var (key, on) = _queue.Dequeue();
        _pending = new PlannedBlock(_index++, _round, key, on, startsPair);
        return _pending;
    }

    /// <summary>
    /// 把下达出去的那块登记下来。metrics 传 null 表示没能测量：丢弃，不影响结论。
    /// 传入的不是当前下达的那一块时抛异常。
    /// </summary>
    internal void Record(PlannedBlock block, BlockMetrics? metrics)
    {
        // When the session has ended, _pending is null, so recording any block throws.
        if (_pending != block) throw new InvalidOperationException("record the block that was handed out");
        _pending = null;
        var lever = Find(block.Lever)!;

        if (block.FirstOfPair)
        {
            if (metrics is null)
            {
                // 前半块没测到：记为丢弃。
                _blocks.Add(new BlockRecord(block.Index, block.Round, block.Lever, block.On, null, true));
                // The other half of the pair is at the head of the queue because both entries were
                // enqueued together, so this removes exactly that half.
                if (_queue.Count > 0) _queue.Dequeue(); // 同轮已排的另一面不能照做。
                Discard(lever);
            }
            else
            {
                _blocks.Add(new BlockRecord(block.Index, block.Round, block.Lever, block.On, metrics, false));
                _firstOfPair = (block, metrics);
            }
            return;
        }

        // This is non-null because a second half is only handed out after its first half was
        // recorded with metrics.
        var first = _firstOfPair!.Value;
        _firstOfPair = null;

        if (metrics is null)
        {
            // 后半块没测到：前半块也作废，两块一起丢，保证开/关总是同时成对。
            _blocks.Add(new BlockRecord(block.Index, block.Round, block.Lever, block.On, null, true));
            // Marks the earlier first-half record so that both blocks of the pair read as
            // discarded.
            var i = _blocks.FindLastIndex(b => b.Index == first.Block.Index);
            if (i >= 0) _blocks[i] = _blocks[i] with { PairDiscarded = true };
            Discard(lever);
            return;
        }

        _blocks.Add(new BlockRecord(block.Index, block.Round, block.Lever, block.On, metrics, false));
        // Pairs are normalized to (on, off) regardless of order, with the actual order passed
        // along; e.g. first block On means the first metrics are the "on" side.
        var on = first.Block.On ? first.Metrics!.Value : metrics.Value;
        var off = first.Block.On ? metrics.Value : first.Metrics!.Value;
        lever.Pairs.Add(PairResult.Of(on, off, first.Block.On));

        // 配对数到了预定的查看点就重新评估。
        if (_design.Looks.Contains(lever.Pairs.Count)) Reevaluate();

        // This check runs after Reevaluate, so a lever decided at the same count keeps Decided.
        // With CapPairs 10, the tenth pair stops a lever that is still collecting as CapReached.
        if (lever.Collecting && lever.Pairs.Count >= _design.CapPairs)
            lever.Stop = LeverStop.CapReached;
    }

    /// <summary>下一块是不是一个新配对的第一块。</summary>
    internal bool NextStartsAPair => _firstOfPair is null;

    /// <summary>
    /// 从外部结束会话；已经结束时不做任何事。
    /// </summary>
    internal void End(LeverTestEnd reason)
    {
        if (Ended != default) return;
        Finish(reason);
    }

    private void Discard(Lever lever)
    {
        lever.Discarded++;
        // The comparison is strictly greater, so the 21st discard stops the lever. Each discard
        // counts once, whether it lost one block or two.
        if (lever.Collecting && lever.Discarded > MaxDiscardedPairsPerLever)
            lever.Stop = LeverStop.TooManyUnusable;
    }

    private void Reevaluate()
    {
        Result = Evaluate();

        // 真杠杆一旦有定论就停止收集。
        foreach (var r in Result.Levers.Where(r => !r.IsSham))
        {
            var l = Find(r.Key)!;
            // Only levers that are still collecting change; a stop reason that was already set is
            // kept.
            if (l.Collecting && LeverTestStatistics.IsDecided(r)) l.Stop = LeverStop.Decided;
        }

        // 其余杠杆都不再收集、sham 也有定论时，sham 停止收集。
        var sham = Find(ShamKey)!;
        // The sham stops only after every real lever has stopped and its own result is decided.
        if (sham.Collecting && !OthersCollecting
            && LeverTestStatistics.IsDecided(Result.Levers.Single(x => x.IsSham)))
            sham.Stop = LeverStop.Decided;

        // A sham that moved ends the whole session right away, after the stops above have been
        // applied.
        if (Result.ShamMoved) Finish(LeverTestEnd.ShamMoved);
    }

    private bool OthersCollecting => _levers.Any(l => !l.IsSham && l.Collecting);

    private void Finish(LeverTestEnd reason)
    {
        // A second end request is ignored, so the first reason is kept.
        if (Ended != default) return;
        // Every reason other than TimeUp, including ShamMoved and AllDecided, marks remaining
        // collectors as RunEnded.
        var stop = reason == LeverTestEnd.TimeUp ? LeverStop.TimeUp : LeverStop.RunEnded;
        foreach (var l in _levers)
            if (l.Collecting) l.Stop = stop;
        // Once pending and open-pair state are cleared, a block that was handed out but not
        // recorded can no longer be recorded.
        _pending = null;
        _firstOfPair = null;
        _queue.Clear();
        Ended = reason;
        // The final evaluation covers every pair collected so far, including those added since the
        // last look point.
        Result = Evaluate();
    }

    private FamilyResult Evaluate()
        => LeverTestStatistics.Evaluate(_levers.Select(l => new LeverInput(l.Key, l.IsSham, l.Pairs.ToList())).ToList(), _design);

    /// <summary>
    /// Returns null for unknown keys, which the accessors above turn into zero, an empty list or
    /// Collecting.
    /// </summary>
    private Lever? Find(string key) => _levers.FirstOrDefault(l => l.Key == key);

    /// <summary>
    /// Mutable per-lever state: key, sham flag, collected pairs, discard count and stop reason.
    /// </summary>
    private sealed class Lever
    {
        public string Key = "";
        public bool IsSham;
        public readonly List<PairResult> Pairs = new();
        public int Discarded;
        public LeverStop Stop;

        public bool Collecting => Stop == LeverStop.Collecting;
    }
}
