namespace TelneVia.Services;

// One planned block: which lever is taken over in this block, whether it is on,
// and where in the schedule it falls (which round, and whether it is the pair's
// first block).
internal readonly record struct PlannedBlock(int Index, int Round, string Lever, bool On, bool FirstOfPair);

// What one block came to: its placement, whether the lever was on, the measured
// window when there was one, and whether its pair was discarded.
internal sealed record BlockRecord(int Index, int Round, string Lever, bool On, BlockMetrics? Metrics, bool PairDiscarded);
