namespace TelneVia.Services;

/// <summary>The result of <c>GameDetector.DetectFullscreenApp</c> — information,
/// not a decision: the caller decides what to do with the name or the
/// uncertainty.</summary>
/// <param name="Name">Executable name without ".exe", or null when nothing
/// is detected.</param>
/// <param name="Assumed">TRUE when no decisive signal was found and an
/// assumption was made. FALSE when the detection rests on a positive
/// signal.</param>
public sealed record GameDetection(string Name, bool Assumed)
{
    /// <summary>
    /// Shared "nothing detected" value: no name, and not flagged as assumed, since no assumption
    /// was made either.
    /// </summary>
    public static readonly GameDetection None = new(null, false);
}
