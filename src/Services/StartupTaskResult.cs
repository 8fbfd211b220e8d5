namespace TelneVia.Services;

/// <summary>
/// Structured outcome of a startup task, with an optional location and detail.
/// </summary>
public readonly record struct StartupTaskResult(
    StartupTaskOutcome Outcome,
    string? Location = null,
    string? Detail = null)
{
    /// <summary>
    /// <c>true</c> when the task reached a healthy terminal state
    /// (<see cref="StartupTaskOutcome.Done"/>), <c>false</c> for the warn and
    /// error cases.
    /// </summary>
    public bool Ok => Outcome == StartupTaskOutcome.Done;
}
