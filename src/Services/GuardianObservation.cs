namespace TelneVia.Services;

/// <summary>
/// What the recorder saw in one guardian cycle.
/// </summary>
internal readonly record struct GuardianObservation(
    bool Running,
    bool GamingNow,
    int EmulatorPid,          // 0 = no confirmed emulator this cycle
    int GamePid,              // 0 = no confirmed game process this cycle
    string? Emulator,         // human name
    string? DetectedGame,     // the guardian's own wording
    int FramePid = 0,
    string? FrameName = null
)
{
    /// <summary>True when neither a game nor an emulator process was confirmed this cycle,
    /// but a frame owner and its name were.</summary>
    public bool FramesOnly => Running && GamePid <= 0 && EmulatorPid <= 0
        && FramePid > 0 && !string.IsNullOrWhiteSpace(FrameName);
}
