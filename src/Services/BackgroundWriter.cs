namespace TelneVia.Services;

/// <summary>
/// Bytes are a lower bound when LowerBound is set.
/// </summary>
internal sealed class BackgroundWriteResult
{
    public BackgroundWriter Source { get; init; }
    public BackgroundWriteVerdict Verdict { get; init; }
    public long Bytes { get; init; }
    public bool LowerBound { get; init; }
}

/// <summary>One process read: its PID, creation time and write bytes (null when the read failed).</summary>
internal readonly record struct ProcessRead(int Pid, long CreateTime, ulong? WriteBytes);

/// <summary>
/// Presence is carried alongside the list, so an empty list alone does not settle whether the
/// source was there.
/// </summary>
internal readonly record struct SourceSweep(
    BackgroundWriter Source,
    SourcePresence Presence,
    IReadOnlyList<ProcessRead> Processes);

/// <summary>
/// Hosts are keyed by PID and creation time, so a reused PID does not match an earlier process.
/// </summary>
internal readonly record struct HostCache(
    SourcePresence Presence,
    int Pid,
    long CreateTime,
    DateTime AtUtc,
    IReadOnlyCollection<(int Pid, long CreateTime)> Hosts);
