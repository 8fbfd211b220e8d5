using System;
using System.Collections.Generic;
using System.Linq;

namespace TelneVia.Services;

//
// A lever is the thing a test holds or puts back. Its switch is the only
// thing the sequence uses: a lever whose switch does not report it
// switched is a lever that must not be used.
//
internal readonly record struct LeverSwitch(bool Applied, string Note);

internal interface ILeverUnderTest
{
    string Key { get; }

    // Null when the lever may be used; a sentence to tell the person
    // otherwise. Called once, before the first baseline.
    string Begin();

    /// <summary>
    /// Applied reports whether the lever truly reached the requested state, not whether the call
    /// returned.
    /// </summary>
    LeverSwitch Set(bool on);

    // Whatever the lever holds is given back. Called in a finally: the test
    // returns the machine to where it was even when the test itself is
    // refused part of the way through.
    void End();
}

//
// The sham arm: the whole sequence runs and nothing is switched. What it
// must read is no measurable change at all.
//
internal sealed class ShamLever : ILeverUnderTest
{
    public string Key => "sham";
    public string Begin() => null;
    public LeverSwitch Set(bool on) =>
        new(true, on ? "sham on (nothing switched)" : "sham off (nothing switched)");
    public void End() { }
}

//
// The 0.5 ms timer request: on holds it, off releases it.
//
internal sealed class TimerLever : ILeverUnderTest
{
    private readonly NativeOptimizer _native;
    private bool _owned;

    internal TimerLever(NativeOptimizer native) { _native = native; }

    public string Key => LeverCatalog.Timer;

    public string Begin()
    {
        string refusal = _native.BeginTimerLeverTest();
        // End only releases what Begin obtained; a refused Begin leaves nothing to give back.
        _owned = refusal == null;
        return refusal;
    }

    public LeverSwitch Set(bool on)
    {
        bool held = _native.SetTimerForLeverTest(on);
        // For off, success means the request is no longer held, so Applied is the inverse of held.
        if (!on)
            return new LeverSwitch(!held,
                held ? "the timer request could not be released" : "no timer request");
        return new LeverSwitch(held,
            held ? "0.5 ms timer request held" : "Windows refused the 0.5 ms timer request");
    }

    public void End()
    {
        if (!_owned) return;
        // Cleared before the call, so a throwing or repeated End never releases twice.
        _owned = false;
        try { _native.EndTimerLeverTest(); } catch { /* nothing to do */ }
    }
}

//
// The background cage. While owned, the cage is handed over from BRUTAL's
// own background-cage guardian and each holding block is applied directly;
// on return it is handed back.
//
// Group isolation: a group lever holds only its own set; the whole-cage
// lever holds all of them.
//
internal sealed class LeverCage
{
    private readonly BackgroundCage _cage;
    private readonly Func<BackgroundCage.Result> _handOverFromGuardian;
    private readonly Action _handBackToGuardian;
    private readonly Func<IReadOnlyCollection<int>> _protectedPids;
    private readonly Func<string, bool> _hasUserRule;
    private bool _owned;
    private string _holding; // the lever key currently held for, or null
    private readonly object _lock = new();

    internal LeverCage(
        BackgroundCage cage,
        Func<BackgroundCage.Result> handOverFromGuardian,
        Action handBackToGuardian,
        Func<IReadOnlyCollection<int>> protectedPids,
        Func<string, bool> hasUserRule)
    {
        _cage = cage;
        _handOverFromGuardian = handOverFromGuardian;
        _handBackToGuardian = handBackToGuardian;
        _protectedPids = protectedPids;
        _hasUserRule = hasUserRule;
    }

    internal bool Owned { get { lock (_lock) return _owned; } }

    // Takes the cage through the global gate: a second taker is refused.
    // Returns null when taken; otherwise the sentence for the person.
    internal string Take()
    {
        lock (_lock)
        {
            // Taking twice within one test is a no-op success, and it does not take the global
            // gate a second time.
            if (_owned) return null;
            if (!LeverTestGate.TryTakeCage())
                return "another lever test already owns the background cage";
            _owned = true;
            // Ownership stands even if the guardian hand-over fails, so Return still runs and
            // gives the gate back.
            try { _handOverFromGuardian(); } catch { /* best effort */ }
            return null;
        }
    }

    // Holds only the lever's own scope. Moving between groups puts the
    // previous set back first.
    internal LeverSwitch Hold(string leverKey)
    {
        lock (_lock)
        {
            if (!_owned) return new LeverSwitch(false, "the cage is not owned by this test");
            // Holding the same key again re-applies it without releasing first; only a change of
            // key puts the previous set back.
            if (_holding != null && _holding != leverKey)
            {
                // Moving between groups: put the previous set back first.
                var put = Release();
                if (!put.Applied) return new LeverSwitch(false, "could not put the previous group back: " + put.Note);
            }
            var result = _cage.Hold(_protectedPids(), _hasUserRule, LeverCatalog.CageScope(leverKey));
            // Recorded before the result is checked, so a failed hold is still released by the
            // next Release or Return.
            _holding = leverKey;
            int lowered = result.Lowered + result.Holding;
            // Any of these conditions means the hold cannot be trusted, even when some apps were
            // lowered.
            if (result.StoodDown || result.CouldNotLook || result.CouldNotRead)
                return new LeverSwitch(false, LeverTestText.CageCounts(result, releasing: false));
            // Zero lowered counts as not applied: an arm with nothing running would otherwise
            // measure no switch at all.
            return new LeverSwitch(lowered > 0,
                lowered > 0 ? LeverTestText.CageCounts(result, releasing: false)
                            : "nothing in this group was running to lower (" +
                              LeverTestText.CageCounts(result, releasing: false) + ")");
        }
    }

    // Puts the cage down: every hold this test applied. Verified before it
    // counts as released.
    internal LeverSwitch Release()
    {
        lock (_lock)
        {
            // Not owned means nothing is held, so releasing reports success.
            if (!_owned) return new LeverSwitch(true, "the cage is not owned by this test");
            var result = _cage.Release(_hasUserRule);
            // Release only counts when nothing is left held and nothing was unreachable. Otherwise
            // _holding is kept, so a later Hold tries to put it back again.
            bool settled = !result.StoodDown && !result.CouldNotLook && !result.CouldNotRead
                           && result.Unreachable == 0 && _cage.Held.Count == 0;
            if (settled) _holding = null;
            return new LeverSwitch(settled,
                LeverTestText.CageCounts(result, releasing: true));
        }
    }

    // Whatever the cage holds, is given back, and the global gate is returned
    // so a later test may take it. Safe to call more than once.
    internal void Return()
    {
        lock (_lock)
        {
            if (!_owned) return;
            // Release comes before the hand-back, so the guardian gets a cage this test no longer
            // holds. Each step is tried separately, so the gate is always returned.
            try { _cage.Release(_hasUserRule); } catch { /* best effort */ }
            try { _handBackToGuardian(); } catch { /* best effort */ }
            _holding = null;
            _owned = false;
            LeverTestGate.ReturnCage();
        }
    }
}

// The whole cage and each group are the same lever with a different scope.
internal sealed class CageLever : ILeverUnderTest
{
    private readonly LeverCage _cage;

    internal CageLever(string key, LeverCage cage) { Key = key; _cage = cage; }

    public string Key { get; }
    public string Begin() => _cage.Take();
    /// <summary>
    /// Off releases everything this test holds, not just this key's scope.
    /// </summary>
    public LeverSwitch Set(bool on) => on ? _cage.Hold(Key) : _cage.Release();
    public void End()
    {
        try { _cage.Return(); } catch { /* best effort */ }
    }
}
