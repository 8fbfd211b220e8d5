using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// What was learned about the game's engine from one install folder.
/// </summary>
/// <param name="Engine">The detected engine.</param>
/// <param name="Version">The engine version as read.</param>
/// <param name="Outcome">How the read came out.</param>
public sealed record EngineDetection(GameEngine Engine, string Version, EngineReadOutcome Outcome)
{
    /// <summary>The read succeeded and the engine is known.</summary>
    public bool IsFound => Outcome == EngineReadOutcome.Found && Engine != GameEngine.Unknown;
    /// <summary>No reading at all.</summary>
    public static readonly EngineDetection NotRead =
        new(GameEngine.Unknown, "", EngineReadOutcome.NotRead);
}
/// <summary>
///     One scan result together with its evidence and whether the walk completed.
/// </summary>
internal sealed record EngineScan(EngineDetection Detection, string Evidence, bool WalkComplete,
    DateTime? EvidenceWriteUtc = null);
/// <summary>
///     One detection result together with the install path it belongs to.
/// </summary>
public sealed record EngineAt(string InstallPath, EngineDetection Detection);
/// <summary>
///     A cached detection with its evidence, the evidence's write time and when it was read.
/// </summary>
internal sealed record CachedEngine(EngineDetection Detection, string Evidence,
    DateTime EvidenceWriteUtc, DateTime ReadUtc);
