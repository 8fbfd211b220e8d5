/*
 * Decides, once per measurement window, whether to stay Single or move to the Dup2 tier, with
 * hysteresis so the choice doesn't flap. Update folds each window's loss and jitter into
 * exponentially weighted averages, seeded from the first sample. From Single it escalates only
 * when a smoothed metric reaches the eagerness threshold, the cause is confirmed and not
 * correlated, and the budget allows. From Dup2 it drops back at once on correlated loss, or after
 * consecutive clean raw windows.
 */
using System;

namespace TelneVia.Services
{
    /// <summary>
    /// Reason is a short tag for the branch that chose the tier, such as "gated-budget" or
    /// "revert-clean".
    /// </summary>
    public readonly struct RedundancyDecision
    {
        public readonly RedundancyTier Tier;
        public readonly string Reason;

        public RedundancyDecision(RedundancyTier tier, string reason)
        {
            Tier = tier;
            Reason = reason;
        }

        public bool Engaged => Tier != RedundancyTier.Single;
    }

    public sealed class RedundancyGate
    {
        private readonly double _alpha;
        /// <summary>
        /// Alpha is the weight of the newest sample: with 0.4, a smoothed loss of 1.0 and a new
        /// window of 5 gives 0.4*5 + 0.6*1.0 = 2.6.
        /// </summary>
        public RedundancyGate(double alpha = 0.4) => _alpha = alpha;

        public RedundancyTier Tier => _tier;
        public double EwmaLossPct => _ewmaLoss;
        public double EwmaJitterMs => _ewmaJitter;

        // Smoothed loss (%) and jitter (ms) needed before duplication is considered.
        private static (double minEwmaLossPct, double minEwmaJitterMs) NeedFor(Eagerness e) => e switch
        {
            Eagerness.Conservative => (2.5, 9), // only under clear pain
            Eagerness.Aggressive => (0.8, 4), // spend a little earlier than balanced
            _ => (1.5, 6),
        };

        private RedundancyTier _tier = RedundancyTier.Single;
        private const double RevertLossPct = 0.5;
        private const double RevertJitterMs = 3;
        private const int RevertWindows = 2;
        double _ewmaLoss = 0, _ewmaJitter = 0;
        int _cleanStreak = 0;
        /// <summary>
        /// Until primed, there is no average yet, so the first sample is copied straight in instead
        /// of being blended toward zero.
        /// </summary>
        bool _primed = false;

        /// <summary>Clears all state; call when the link, target or path changes.</summary>
        public void Reset()
        {
            _tier = RedundancyTier.Single; _ewmaLoss = 0; _ewmaJitter = 0; _cleanStreak = 0; _primed = false;
        }

        public RedundancyDecision Update(double lossPct, double jitterMs,
            bool causalConfirmed, bool correlated, bool budgetOkay, bool masterEnabled,
            Eagerness eager = Eagerness.Balanced)
        {
            if (!masterEnabled)
            {
                _tier = RedundancyTier.Single; _cleanStreak = 0;
                return new RedundancyDecision(RedundancyTier.Single, "off");
            }

            // A NaN/Infinity input would otherwise poison the smoothing below
            // ( _alpha*NaN + (1-_alpha)*_ewmaLoss = NaN forever, since nothing ever
            // un-NaNs it), freezing the tier at whatever it was.
            var loss = double.IsFinite(lossPct) ? Math.Max(0, lossPct) : 0;
            var jit = double.IsFinite(jitterMs) ? Math.Max(0, jitterMs) : 0;
            if (!_primed)
            {
                _ewmaLoss = loss; _ewmaJitter = jit; _primed = true;
            }
            else
            {
                _ewmaLoss = _alpha * loss + (1 - _alpha) * _ewmaLoss;
                _ewmaJitter = _alpha * jit + (1 - _alpha) * _ewmaJitter;
            }

            if (_tier == RedundancyTier.Dup2)
            {
                if (correlated)
                {
                    _tier = RedundancyTier.Single; _cleanStreak = 0;
                    return new RedundancyDecision(RedundancyTier.Single, "revert-correlated");
                }
                // Reverting tests the raw window values, not the averages, so a clean window
                // counts even while the smoothed loss is still above the entry threshold.
                if (loss < RevertLossPct && jit < RevertJitterMs)
                {
                    _cleanStreak++;
                    // Two clean windows in a row are needed; any window that isn't clean resets
                    // the streak to zero.
                    if (_cleanStreak >= RevertWindows) { _tier = RedundancyTier.Single; _cleanStreak = 0;
                        return new RedundancyDecision(RedundancyTier.Single, "revert-clean"); }
                }
                else _cleanStreak = 0;
                return new RedundancyDecision(RedundancyTier.Dup2, "hold");
            }
            // single currently
            _cleanStreak = 0;
            var (needLoss, needJitter) = NeedFor(eager);
            bool loadedLoss = _ewmaLoss >= needLoss;
            bool loadedJitter = _ewmaJitter >= needJitter;
            // Either metric alone is enough: under Balanced, a smoothed loss of 1.6 with jitter 2
            // passes here and is reported as "need-loss".
            if (!loadedLoss && !loadedJitter)
                return new RedundancyDecision(RedundancyTier.Single, "gated-need");
            // The gates run in this order, so a window failing several of them reports the first
            // one that fails.
            if (correlated || !causalConfirmed)
                return new RedundancyDecision(RedundancyTier.Single, "gated-causal");
            if (!budgetOkay)
                return new RedundancyDecision(RedundancyTier.Single, "gated-budget");
            _tier = RedundancyTier.Dup2;
            return new RedundancyDecision(RedundancyTier.Dup2, loadedLoss ? "need-loss" : "need-jitter");
        }
    }
}
