namespace TelneVia.Services;

/// <summary>
/// How much the tail, the jitter and failed attempts weigh in how a connection feels,
/// by the kind of play.
/// </summary>
public sealed class ConnectionWeights
{
    public double Tail;
    public double Jitter;
    public double Loss;
    public double LossKnee;

    /// <summary>
    /// Competitive weighs the tail, the jitter and failed attempts fully; a casual title gets
    /// half the tail, half the jitter and half the loss.
    /// </summary>
    public static readonly ConnectionWeights Competitive =
        new() { Tail = 1.2, Jitter = 2.0, Loss = 7.0, LossKnee = 1.0 };

    public static readonly ConnectionWeights Casual =
        new() { Tail = 0.6, Jitter = 1.0, Loss = 3.5, LossKnee = 1.0 };

    /// <summary>
    /// Only "casual" and "singleplayeraaa" get the casual weights; null, empty or any other genre
    /// falls back to Competitive.
    /// </summary>
    public static ConnectionWeights ForGenre(string? genre)
    {
        // Compared in a trimmed, lower-cased form so casing or whitespace does not change
        // which weight set is used.
        string genreKey = (genre ?? "").Trim().ToLowerInvariant();
        return genreKey is "casual" or "singleplayeraaa" ? Casual : Competitive;
    }
}

/// <summary>One capture's pain, with each term left visible, in milliseconds.</summary>
public readonly struct PainTerms
{
    public readonly double MedianMs, LossMs, JitterMs, TailMs;

    public PainTerms(double medianMs, double lossMs, double jitterMs, double tailMs)
    {
        MedianMs = medianMs; LossMs = lossMs; JitterMs = jitterMs; TailMs = tailMs;
    }

    /// <summary>What the judgment credited: the improving terms, in milliseconds.</summary>
    public double ImprovementMs => Math.Max(0, MedianMs) + Math.Max(0, LossMs)
        + Math.Max(0, JitterMs) + Math.Max(0, TailMs);

    /// <summary>What it charged: the worsening terms, in milliseconds, already negative.</summary>
    public double PenaltyMs => Math.Min(0, MedianMs) + Math.Min(0, LossMs)
        + Math.Min(0, JitterMs) + Math.Min(0, TailMs);
}

/// <summary>
/// The comparator's answer for one candidate, with the reason, the terms and the margin it
/// was judged against.
/// </summary>
public readonly struct BrainVerdict
{
    public readonly bool Wins;
    public readonly string Reason;
    public readonly double GainMs;
    public readonly BrainRejection Rejection;
    public readonly PainTerm DominantPenalty;
    public readonly PainTerms Terms;
    public readonly double MarginMs;

    public BrainVerdict(bool wins, string reason, double gainMs,
        BrainRejection rejection, PainTerm dominantPenalty, PainTerms terms, double marginMs)
    {
        Wins = wins; Reason = reason; GainMs = gainMs;
        Rejection = rejection; DominantPenalty = dominantPenalty;
        Terms = terms; MarginMs = marginMs;
    }

    /// <summary>
    /// Produces a verdict that loses, with the reason left empty, zero gain and default terms,
    /// while keeping the margin it would have been judged against.
    /// </summary>
    public static BrainVerdict NoComparison(double marginMs) =>
        new(false, "", 0, BrainRejection.Unusable, PainTerm.None, default, marginMs);
}
