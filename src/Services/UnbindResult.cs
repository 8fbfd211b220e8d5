namespace TelneVia.Services;

/// <summary>
/// What the licence server answered to a move (unbind) request. <paramref name="Remaining"/> and
/// <paramref name="Charged"/> come only with Released, <paramref name="NextAvailableUtc"/> only
/// with LimitReached; each stays null when the server did not send it.
/// </summary>
/// <param name="Remaining">Moves left in the current window.</param>
/// <param name="Charged">false when this move did not use up one of the allowed moves.</param>
/// <param name="NextAvailableUtc">When the next move is allowed, in UTC.</param>
public sealed record UnbindResult(UnbindOutcome Outcome, int? Remaining = null, bool? Charged = null,
    DateTime? NextAvailableUtc = null);
