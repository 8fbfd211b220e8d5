using System.Threading;

namespace TelneVia.Services;

//
// The cage is the one lever that moves a shared global other code reads:
// only one test may own it. An interrupted sequence cannot wedge it
// forever: the gate is advisory and the process's own exit is the limit.
//
internal static class LeverTestGate
{
    private static int _cage;

    /// <summary>
    /// Only a flag for other readers: it says whether a test owns the cage and does not itself
    /// block anything.
    /// </summary>
    internal static bool CageUnderTest => Volatile.Read(ref _cage) != 0;

    // False when the cage is already owned by a concurrent test.
    internal static bool TryTakeCage() =>
        Interlocked.CompareExchange(ref _cage, 1, 0) == 0;

    /// <summary>
    /// This is unconditional, so it must only be called by the holder; LeverCage only calls it when
    /// its own _owned flag is set.
    /// </summary>
    internal static void ReturnCage() => Interlocked.Exchange(ref _cage, 0);
}
