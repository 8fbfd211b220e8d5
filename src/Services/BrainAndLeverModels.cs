/*
 * Enumerates rejection reasons, pain terms and measured outcomes, and BrainRejection's zero
 * default is Unusable, not None.
 */
namespace TelneVia.Services;

public enum BrainRejection
{
    Unusable,
    None,
    MedianRegressionCap,
    JitterRegressionCap,
    UnderMargin,
}

public enum PainTerm { None, Median, Loss, Jitter, Tail }

public enum MeasuredOutcome { NotComparable, Improved, NoMeasurableChange, Regressed }
