using System;
using System.Collections.Generic;
using System.Linq;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// One optimizer run's record of a game session, folded from the two places that know
/// something — the log lines the engine already prints and the Guardian's own last look at
/// the box. Pure: every input is passed in, every verdict is a value, nothing here reads a
/// file.
/// </summary>
internal sealed class GameSessionTracker
{
    /// <summary>Consecutive polls that must agree on another game before the open record
    /// gives way to it.</summary>
    public const int OtherGamePolls = 2;

    /// <summary>
    /// Past this, an ended run is a new situation (a second play is its own record): the
    /// window an ended record waits for its restore lines.
    /// </summary>
    public static readonly TimeSpan RestoreWindow = TimeSpan.FromMinutes(4);

    /// <summary>
    /// Past this, a line will not CONFIRM a game from a snapshot older than it.
    /// </summary>
    public static readonly TimeSpan ConfirmWindow = TimeSpan.FromSeconds(10);

    /// <summary>How long an emulator may visibly show no game before its record ends.</summary>
    public static readonly TimeSpan EvidenceGrace = TimeSpan.FromMinutes(6);

    /// <summary>The most one frame-gap note may add to a gap's tally.</summary>
    internal static readonly TimeSpan MaxGapStep = TimeSpan.FromSeconds(10);

    // ---------------------------------------------------------------- state

    private GameSessionRecord _open;
    private SessionProcess _tracked;        // the process the session is about, as first seen
    private DateTime? _endedUtc;            // set when the session ended; null while open
    private bool _cycleStartedAfterEnd;     // a fresh CYCLE = a new game, so it owns the step
    private bool _dirty;
    private SessionSnapshot? _lastSnap;     // the Guardian's most recent look — Line reads it
    private DateTime _lastSnapUtc;

    /// <summary>What the 4-minute window is FOR depends on why it started: a process that is
    /// gone is a game's exit; a game that merely stopped visibly answering is not — a reopen
    /// then needs evidence of a game.</summary>
    private EndReason _endReason;
    private DateTime? _evidenceMissingSinceUtc;

    /// <summary>The OTHER game evidence currently names, and how many consecutive polls agreed
    /// on it; two close the open record and open the other.</summary>
    private string? _otherGame;
    private int _otherGamePolls;

    /// <summary>The clock evidence each measured frame batch is settled against; cleared at
    /// Open and Close.</summary>
    private readonly ClockEvidenceRing _clock = new();

    /// <summary>Seconds spent in each kind of frame gap this session; the largest names the
    /// record's FramesGap.</summary>
    private readonly Dictionary<FrameGap, double> _gapSeconds = new();

    // Foreground frame measurement. Separate from the detector-cycle attribution so one tick can
    // end an emulator timing cycle without erasing a later frames-only PC session.
    private SessionFrameAccumulator? _frames;
    private SessionFrameStats? _frameStats;
    private int _framePid;
    private string? _frameEmulator;
    private string? _frameImage;
    private DateTime? _lastGapUtc;

    /// <summary>
    /// Reset only at a cycle boundary and at Open, so the skips of one detector pass add up and
    /// never carry into the next pass.
    /// </summary>
    private int _cycleSkips;    // the current CYCLE's own scope-guard refusals — its peak owns the tallies

    public GameSessionTracker(string runId, IReadOnlyList<GameProfile> profiles, IReadOnlyList<PcGameProfile> pcProfiles = null)
    {
        _runId = runId;
        _profiles = profiles;
        _pcProfiles = pcProfiles ?? PcGameProfile.BuiltInProfiles;
    }

    private readonly string _runId;
    private readonly IReadOnlyList<GameProfile> _profiles;
    private readonly IReadOnlyList<PcGameProfile> _pcProfiles;

    /// <summary>The open record as a reader should see it: a CLONE, since the tracker's own
    /// object keeps being written. Null when nothing is recorded.</summary>
    public GameSessionRecord Current => _open?.Clone();

    /// <summary>True once if the open record changed since the last call — tells the host to
    /// persist without rewriting the file on every poll.</summary>
    public bool TakeDirty()
    {
        // Read and clear together, so each change is reported once. A second call with nothing new
        // returns false.
        var d = _dirty;
        _dirty = false;
        return d;
    }

    /// <summary>
    /// Whether the look in hand confirms this observation: a frames-only observation by its
    /// frame process, a PC game by a process its profile names, an emulator by a live
    /// emulator process. What is not on the box is simply not evidence.
    /// </summary>
    internal bool Confirms(GuardianObservation g, SessionSnapshot snap)
    {
        // A Frames-open is bound to its frame pid and name even while nothing is displaying
        // frames, and it ends when that process exits or is replaced.
        if (g.FramesOnly)
        {
            // A frames-only observation needs its pid and its name to match. A reused pid under
            // another image is a different process and confirms nothing.
            return snap.ByPid.TryGetValue(g.FramePid, out var fp) &&
                   string.Equals(fp.Name, g.FrameName, StringComparison.OrdinalIgnoreCase);
        }

        // Nothing is confirmed unless the guardian reports a game running right now.
        if (!g.Running || !g.GamingNow) return false;

        // An observation that names its own process leaves nothing to guess: either a process
        // its profile names is on the box under that pid or it is not.
        if (g.GamePid > 0)
        {
            // The pid must belong to a process whose name the detected game's profile lists. A
            // live pid with any other name does not confirm it.
            var profileNames = SessionIdentity.PcProcessNames(g.DetectedGame, _pcProfiles);
            return snap.ByPid.TryGetValue(g.GamePid, out var gp) &&
                   profileNames.Any(n => string.Equals(n, gp.Name, StringComparison.OrdinalIgnoreCase));
        }

        // Only the emulator pid itself counts, and that process must still be an emulator. An
        // emulator under some other pid does not confirm it.
        return g.EmulatorPid > 0 && snap.ByPid.TryGetValue(g.EmulatorPid, out var live) &&
               LiveGameSignal.AnyEmulator(new[] { live.Name });
    }

    /// <summary>Feed the Guardian's own observation of the truth. The ONLY place a record can
    /// begin from a glance alone — a log line never starts one without it (see Line).</summary>
    public GameSessionRecord Observe(GuardianObservation g, SessionSnapshot snap, DateTime nowUtc)
    {
        // `snap` null = the reading itself failed this poll — not "nothing is running": keep the
        // picture already in hand rather than wipe it to a box that has nothing in it
        if (snap != null) { _lastSnap = snap; _lastSnapUtc = nowUtc; }

        // An emulator or another game appearing where a frames-open sits is a different kind
        // of session. Hand over a CONFIRMED crossing: close the frames record and open the new one.
        if (snap != null && FramesSessionGivesWayTo(g) && Confirms(g, snap))
        {
            // The frames record is closed before the new one opens, because Open overwrites every
            // piece of per-session state.
            var bridged = CloseForGuardian(nowUtc);
            Open(g, snap, nowUtc);
            return bridged;
        }

        // An ended record waits out RestoreWindow for its restore lines; a confirmed game inside
        // it (with evidence of a game when the end was evidence-gone) closes it and opens anew.
        if (_open != null && _endedUtc != null)
        {
            // If the record ended because evidence was gone, a confirmation alone does not reopen
            // it. The snapshot must also show a game by name or title, or the same idle emulator
            // would reopen it at once.
            var reopens = snap != null && Confirms(g, snap) &&
                          (_endReason != EndReason.EvidenceGone || EvidenceOfAGame(snap));
            // Past RestoreWindow the ended record is closed with nothing new opened, unless a game
            // is also confirmed. For example, a record that ended at 12:00 closes on the first
            // poll at or after 12:04.
            if (nowUtc - _endedUtc.Value >= RestoreWindow || reopens)
            {
                var closed = Close();
                if (reopens) Open(g, snap, nowUtc);
                return closed;
            }
            // Inside the window nothing opens, so later restore lines still land on the ended
            // record.
            return null;   // restore lines keep extending the ended record (Line appends)
        }

        if (_open == null)
        {
            // Opening takes a readable snapshot. A failed read never starts a record.
            if (snap != null && Confirms(g, snap)) Open(g, snap, nowUtc);
            return null;
        }

        // With no reading this poll, liveness cannot be judged. Ending here would close a live
        // session on a read failure.
        if (snap == null) return null;

        // Liveness first — PLURAL, per kind: an emulator record lives while any emulator runs;
        // a PC record while its own game process does.
        if (!IsAlive(snap)) { EndAt(nowUtc, nowUtc, EndReason.ProcessGone); return null; }

        // Title evidence exists only on the emulator's identity axis: WHICH game is the
        // emulator showing NOW.
        if (_open.Kind == SessionKind.Emulator && _open.Title != null)
        {
            var emulatorNames = snap.ByPid.Values.Select(x => x.Name);
            var now = SessionIdentity.Evidenced(emulatorNames, snap.EmulatorWindowTitles, _profiles).Title;
            if (now == _open.Title)
            { _evidenceMissingSinceUtc = null; _otherGame = null; _otherGamePolls = 0; }
            else if (now != null)
            {
                // The count grows only while consecutive polls name the same other title. A
                // different title starts again at 1, so two games flickering never reach the
                // threshold.
                _otherGamePolls = now == _otherGame ? _otherGamePolls + 1 : 1;
                _otherGame = now;

                // The threshold is written as 2 here and as OtherGamePolls in its declaration, so
                // both must change together.
                if (_otherGamePolls >= 2)
                {
                    // the game genuinely changed — close this record and open the other
                    _open.EndUtc = nowUtc;
                    _open.LastUpdatedUtc = nowUtc;
                    var closed = Close();
                    Open(g, snap, nowUtc);
                    // Open may find no title of its own. In that case the title the two polls
                    // agreed on is filled in with its evidence source.
                    if (_open != null && _open.Title == null) { _open.Title = now; _open.Identity = SessionIdentity.Evidenced(emulatorNames, snap.EmulatorWindowTitles, _profiles).Source; }
                    return closed;
                }
            }
            else if (snap.TitlesKnown)
            {
                // the emulator is live but its GAME visibly is no longer
                _otherGame = null; _otherGamePolls = 0;
                // ??= keeps the first poll at which the game vanished. Later polls do not push the
                // start of the grace forward.
                _evidenceMissingSinceUtc ??= nowUtc;
                // For example, a game gone at 12:00 ends its record on the first readable poll at
                // or after 12:06, stamped 12:00.
                if (nowUtc - _evidenceMissingSinceUtc.Value >= EvidenceGrace)
                {
                    // timestamped at when it began, not when noticed — the record never runs
                    // longer than on another machine that polled less often
                    EndAt(_evidenceMissingSinceUtc.Value, nowUtc, EndReason.EvidenceGone);
                    return null;
                }
            }
            // titles UNKNOWN this poll: neither evidence of loss nor of stability — hold, and let
            // the next readable poll give the same grace its recovery
        }

        // An emulator session's frame pid may follow a different process of the SAME emulator
        // while the game keeps running — only when SameEmulator agrees.
        if (_open.Kind == SessionKind.Emulator && g.EmulatorPid > 0 && g.EmulatorPid != _framePid &&
            SameEmulator(_frameEmulator, _frameImage, g.Emulator,
                         snap.ByPid.TryGetValue(g.EmulatorPid, out var fe) ? fe.Name : null))
            _framePid = g.EmulatorPid;

        // Then identity, while the title is still blank (or only frame-derived).
        Identify(g, snap);
        return null;
    }

    /// <summary>The frame sample's pid: the open session's crossing process VERBATIM — nothing
    /// else is followed. Once the session has ended there is nothing to measure.</summary>
    public int FramePid => _open == null || _endedUtc.HasValue || _open.EndUtc != null ? 0 : _framePid;

    /// <summary>The frame picture for the window's pid — null when nothing measured (a flag
    /// absent is a fact, never a zero).</summary>
    public SessionFrameStats? FramesFor(int pid) =>
        pid > 0 && FramePid == pid ? _frameStats is { Frames: > 0 } fs ? fs : null : null;

    /// <summary>The pid crossing's rule, written once: true only when at least one identity
    /// (emulator name or image name) is usable and every usable one still agrees.</summary>
    internal static bool SameEmulator(string openedAs, string openedImage, string nowAs, string nowImage)
    {
        var nameUsable = !string.IsNullOrWhiteSpace(openedAs) && !string.IsNullOrWhiteSpace(nowAs);
        var imageUsable = !string.IsNullOrWhiteSpace(openedImage) && !string.IsNullOrWhiteSpace(nowImage);
        // With no usable identity on either axis, nothing proves it is the same emulator, so the
        // frame pid stays where it is.
        if (!nameUsable && !imageUsable) return false;
        if (nameUsable && !string.Equals(openedAs.Trim(), nowAs.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        // If only the names are usable, they decide alone. If the images are usable, they must
        // also match exactly, ignoring case.
        return !imageUsable || string.Equals(openedImage, nowImage, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Frames are accepted only from a measured batch targeted at the open session's exact pid.
    /// </summary>
    internal static bool AcceptsFrames(FrameSource source, int batchPid, int sessionPid)
    {
        // target continuity by pid, not name matching
        return source == FrameSource.Measured && sessionPid > 0 && batchPid == sessionPid;
    }

    /// <summary>True iff the record's frame measurement changed.</summary>
    public bool AddFrames(SettledFrames batch, ClockLimitReading clock, DateTime nowUtc)
    {
        if (FramePid <= 0 || _frames == null) return false;
        // The clock reading is noted before the pid check, so clock evidence still builds up from
        // batches aimed at another process.
        _clock.Note(clock, nowUtc);
        if (!AcceptsFrames(batch.Source, batch.TargetPid, _framePid)) return false;   // one choke point
        var intervals = batch.IntervalsMs ?? Array.Empty<double>();
        var ends = batch.EndsUtc ?? Array.Empty<DateTime>();
        var added = 0;

        for (var i = 0; i < intervals.Length; i++)
        {
            // A frame with no matching end time is added with default as its time.
            if (_frames.Add(intervals[i], i < ends.Length ? _clock.At(ends[i]) : default))
                added++;
        }

        // A batch where no frame was accepted leaves the stats and the record alone, and reports
        // no change.
        if (added == 0) return false;

        _frameStats = _frames.Compute();
        ApplyFrames(_open, _frameStats);
        return true;
    }

    internal static void ApplyFrames(GameSessionRecord r, SessionFrameStats s)
    {
        r.Frames = s.Frames > 0 ? FrameMeasurement.Measured : FrameMeasurement.CouldNotMeasure;
        r.FrameCount = s.Frames;
        r.MeasuredSeconds = s.MeasuredSeconds;
        r.AvgFps = s.Frames > 0 ? s.AvgFps : null;
        r.OnePercentLowFps = s.OnePercentLowFps;
        r.PointOneLowFps = s.PointOneLowFps;
        r.StutterPercent = s.StutterPercent;
        r.Hitches = s.Hitches;
        r.HitchesRead = s.HitchesRead;
        r.HitchesPartlyRead = s.HitchesPartlyRead;
        r.HitchesUnreadable = s.HitchesUnreadable;
        r.HitchEvidence = s.Evidence.Select(e => new HitchEvidenceCount { Kind = e.Kind, Count = e.Count }).ToList();
    }

    public void NoteFrameGap(FrameGap? gap, DateTime nowUtc)
    {
        // With nothing being measured, the last-gap time is dropped, so the next session's first
        // gap is not timed against this one.
        if (FramePid <= 0) { _lastGapUtc = null; return; }
        var prev = _lastGapUtc;
        _lastGapUtc = nowUtc;
        // The timestamp moves on even for a poll with no gap. The next gap then counts only from
        // this poll.
        if (gap is not { } g || g == FrameGap.NotEstablished) return;

        // One step is capped at MaxGapStep. For example, notes 30 s apart add 10 s, not 30 s. The
        // first note, or a clock that went backwards, adds one PollInterval.
        var secs = prev is { } p && nowUtc > p
            ? Math.Min((nowUtc - p).TotalSeconds, MaxGapStep.TotalSeconds)
            : GameSessionRecorder.PollInterval.TotalSeconds;
        _gapSeconds[g] = _gapSeconds.GetValueOrDefault(g) + secs;

        var top = FrameGapRules.Top(_gapSeconds);
        if (_open.FramesGap != top) { _open.FramesGap = top; _dirty = true; }
    }

    /// <summary>Marks the open record ended at <paramref name="endUtc"/>; the restore window
    /// runs from <paramref name="nowUtc"/>, and a later cycle must begin before one may close it.</summary>
    private void EndAt(DateTime endUtc, DateTime nowUtc, EndReason why)
    {
        _open.EndUtc = endUtc;
        _open.LastUpdatedUtc = nowUtc;
        _endedUtc = nowUtc;
        _endReason = why;
        // A cycle that was already running when the game ended must not close the record. Only a
        // cycle that starts after this point may.
        _cycleStartedAfterEnd = false;
        _dirty = true;
    }

    // ---------------------------------------------------------------- the log

    /// <summary>
    /// One of the run's own lines. A line never opens a record alone — only together with a
    /// guardian observation the freshest look confirms, and never a cycle boundary line.
    /// A vouched observation may first close a frames-only record it replaces, or an ended
    /// record when a game-time change line shows the game moved on.
    /// Returns a record this line closed, if any.
    /// </summary>
    public GameSessionRecord Line(string line, DateTime nowUtc, GuardianObservation? g = default)
    {
        var fact = SessionLogClassifier.Classify(line);
        if (fact.Kind == SessionFactKind.None) return null;

        // cycle boundaries only bound a record — they never open one
        var cycleLine = fact.Kind is SessionFactKind.CycleStarted or
                        SessionFactKind.CycleStartedDetectionOnly or
                        SessionFactKind.CycleComplete;

        GameSessionRecord preBridged = null;
        // The frames hand-over runs first and excludes the game-time close, so one line closes at
        // most one record.
        if (g is { } gv && FramesSessionGivesWayTo(gv) && Vouched(gv, nowUtc))
            preBridged = CloseForGuardian(nowUtc);
        // A confirmed game-time change bounds an ENDED record: the game has moved on.
        else if (_open != null && _endedUtc != null && IsGameTimeChange(fact.Kind) &&
                 g is { } gg && Vouched(gg, nowUtc) &&
                 (_endReason != EndReason.EvidenceGone || EvidenceOfAGame(_lastSnap)))
            preBridged = Close();

        if (_open == null)
        {
            // If a vouched line closed the record just before this point, it is still returned
            // even when no new record opens.
            if (cycleLine || !g.HasValue || !Vouched(g.Value, nowUtc)) return preBridged;
            Open(g.Value, _lastSnap, nowUtc);
        }

        // Apply returns a record only when a cycle completes. Otherwise any record closed earlier
        // in this line is passed up.
        return Apply(fact, line, nowUtc, g) ?? preBridged;
    }

    /// <summary>Confirmed game-time CHANGE lines — work the optimizer does for a live game.</summary>
    private static bool IsGameTimeChange(SessionFactKind k) => k is
        SessionFactKind.EmulatorPriority or
        SessionFactKind.NativeApplied or
        SessionFactKind.BloatClosed or
        SessionFactKind.ServiceStopped or
        SessionFactKind.AppsDemoted;

    private bool EvidenceOfAGame(SessionSnapshot s) =>
        SessionIdentity.Evidenced(s.ByPid.Values.Select(x => x.Name), s.EmulatorWindowTitles, _profiles).Title != null;

    private enum EndReason { None, ProcessGone, EvidenceGone }

    /// <summary>The verdict for a guardian-carried line: the same observation, confirmed by the
    /// freshest look, which must be no older than ConfirmWindow.</summary>
    private bool Vouched(GuardianObservation g, DateTime nowUtc)
    {
        // A snapshot stamped in the future counts as stale, just like one older than
        // ConfirmWindow.
        if (_lastSnap == null || nowUtc < _lastSnapUtc || nowUtc - _lastSnapUtc > ConfirmWindow)
            return false;
        return Confirms(g, _lastSnap);
    }

    private GameSessionRecord Apply(SessionFact f, string line, DateTime nowUtc, GuardianObservation? g)
    {
        var r = _open;
        // The ended flag is read once, so every branch below sees the same state for this line.
        var closed = _endedUtc != null;

        // A CYCLE is one detector pass, and it owns the skip tallies: its peaks RESET here and
        // never cross a boundary. A cycle that begins after the session ended owns the step,
        // and its completion closes the record.
        if (f.Kind is SessionFactKind.CycleStarted or SessionFactKind.CycleStartedDetectionOnly)
        {
            _cycleSkips = 0;   // the CYCLE boundary: peaks belong to the cycle that wrote them
            if (closed) _cycleStartedAfterEnd = true;   // the game is moving on: a fresh cycle owns the step
            else if (f.Kind == SessionFactKind.CycleStartedDetectionOnly) { r!.DetectionOnly = true; _dirty = true; }
            return null;
        }
        // A completion closes an ended record only when its cycle began after the end, so the
        // restore lines from that pass have already landed.
        if (f.Kind == SessionFactKind.CycleComplete) return closed && _cycleStartedAfterEnd ? Close() : null;

        // Restore lines land on the record even after it ended — they describe its own undoing.
        if (f.Kind == SessionFactKind.EmulatorReverted)
        {
            r!.EmulatorReverted += f.A;
            return Touched(r, nowUtc);
        }
        if (f.Kind == SessionFactKind.NativeReverted)
        {
            r!.NativeReverted = true;
            r.TimerKept |= f.Timer;
            r.BloatRestored += f.A;
            return Touched(r, nowUtc);
        }
        if (f.Kind == SessionFactKind.ServicesRestarted)
        {
            r!.ServicesRestarted += f.A;
            return Touched(r, nowUtc);
        }

        // Apps put back where they were.
        if (f.Kind == SessionFactKind.AppsPutBack)
        {
            r!.AppsRestored += f.A;
            return Touched(r, nowUtc);
        }

        if (f.Kind == SessionFactKind.AppsRestored)
        {
            // A confirmed live pid says THIS game is running right now — a restore line
            // in the same minute is not this session's end.
            if (!closed && g is { GamePid: > 0 }) return null;
            r!.AppsRestored += f.A;
            return Touched(r, nowUtc);
        }

        // Live tallies land only on a record still open.
        if (closed) return null;

        if (f.Kind == SessionFactKind.EmulatorPriority)
        {
            // Running maxima: a later pass that reports fewer never lowers a peak already seen.
            r!.EmulatorRaised = Math.Max(r.EmulatorRaised, f.A);
            r.EmulatorRefusedPeak = Math.Max(r.EmulatorRefusedPeak, f.C);
        }
        else if (f.Kind == SessionFactKind.NativeApplied)
        {
            r!.TimerHeld |= f.Timer;
            r.IoRaisedPeak = Math.Max(r.IoRaisedPeak, f.A);
            r.UnthrottledPeak = Math.Max(r.UnthrottledPeak, f.B);
            r.IoRefusedPeak = Math.Max(r.IoRefusedPeak, f.C);
            r.BloatDemotedPeak = Math.Max(r.BloatDemotedPeak, NumIn(line, @"\bdemoted=(\d+)"));
            // The working-set count adds up across lines, not kept as a peak. A line without the
            // field adds 0.
            r.WorkingSetLocked += NumIn(line, @"\bws_locked=(\d+)");
            AddSkips(r, f.Skipped);
        }
        else if (f.Kind == SessionFactKind.NativeMaintained)
        {
            r!.IoRefusedPeak = Math.Max(r.IoRefusedPeak, f.C);
            AddSkips(r, f.Skipped);
        }
        else if (f.Kind == SessionFactKind.BloatClosed)
        {
            r!.BloatClosed += f.A;
        }
        else if (f.Kind == SessionFactKind.ServiceStopped)
        {
            // Each stopped service is listed once. Repeated stop lines for the same name add
            // nothing.
            if (f.Service != null && !r!.ServicesStopped.Contains(f.Service)) r.ServicesStopped.Add(f.Service);
        }
        else if (f.Kind == SessionFactKind.AppsDemoted)
        {
            r!.AppsDemotedPeak = Math.Max(r.AppsDemotedPeak, f.A);
        }
        else if (f.Kind == SessionFactKind.RulesApplied)
        {
            r!.RulesAppliedPeak = Math.Max(r.RulesAppliedPeak, f.A);
        }
        else if (f.Kind == SessionFactKind.RuleRefused)
        {
            AddSkips(r, f.Skipped);
        }
        else if (f.Kind == SessionFactKind.UpdateWaited)
        {
            r!.UpdateWaits = r.UpdateWaits + 1;
        }
        else return null;

        return Touched(r, nowUtc);
    }

    /// <summary>
    /// A landed tally: stamp the record and mark it for persisting. Closes nothing.
    /// </summary>
    private GameSessionRecord Touched(GameSessionRecord r, DateTime nowUtc)
    {
        r.LastUpdatedUtc = nowUtc;
        _dirty = true;
        return null;
    }

    /// <summary>The run is gone mid-session (the app closed): close the record as it stands
    /// and hand it back for the final tally.</summary>
    public GameSessionRecord CloseNow(DateTime nowUtc)
    {
        if (_open == null) return null;
        _open.LastUpdatedUtc = nowUtc;
        return Close();
    }

    /// <summary>
    /// One CYCLE's skip scope: the cycle's own refusals sum, and the record keeps the
    /// largest cycle total — never let a later cycle's zero reset a known refusal.
    /// </summary>
    private void AddSkips(GameSessionRecord r, int n)
    {
        // Zero or negative counts are ignored, so they can never reduce the running cycle total.
        if (n <= 0) return;
        _cycleSkips += n;
        r.ProtectedSkipsPeak = Math.Max(r.ProtectedSkipsPeak, _cycleSkips);
    }

    private static int NumIn(string s, string pattern)
    {
        var m = System.Text.RegularExpressions.Regex.Match(s, pattern);
        // NumberStyles.None accepts digits only, and a value that overflows int fails the parse.
        // Either way the result is 0.
        return m.Success && int.TryParse(m.Groups[1].Value,
               System.Globalization.NumberStyles.None,
               System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    // ---------------------------------------------------------------- open

    private void Open(GuardianObservation g, SessionSnapshot snap, DateTime nowUtc)
    {
        // PC takes precedence ON the observation itself — an emulator present beside a
        // detected game is never mis-sessioned as an emulator.
        var frames = g.FramesOnly;
        var pcOpen = g.GamePid > 0 || frames;
        var openPid = frames ? g.FramePid : g.GamePid;

        _open = new GameSessionRecord
        {
            RunId = _runId,
            StartUtc = nowUtc,
            LastUpdatedUtc = nowUtc,
            Kind = pcOpen ? SessionKind.PcGame : SessionKind.Emulator,
            Emulator = pcOpen ? null : g.Emulator,
            FramesTracked = true,
        };
        // If the pid is gone from the snapshot, _tracked stays default with pid 0. The record then
        // fails liveness on the next poll.
        _tracked = pcOpen && snap.ByPid.TryGetValue(openPid, out var tp) ? tp : default;
        // Negative emulator pids become 0, so FramePid reports nothing to measure.
        _framePid = pcOpen ? _tracked.Pid : Math.Max(0, g.EmulatorPid);
        _frameEmulator = pcOpen ? null : g.Emulator;
        _frameImage = !pcOpen && snap.ByPid.TryGetValue(g.EmulatorPid, out var fe) ? fe.Name : null;
        _frames = new SessionFrameAccumulator();
        _frameStats = null;
        _clock.Clear();
        _gapSeconds.Clear();
        _lastGapUtc = null;
        _endedUtc = null;
        _endReason = EndReason.None;
        _evidenceMissingSinceUtc = null;
        _otherGame = null; _otherGamePolls = 0;
        _cycleStartedAfterEnd = false;
        _cycleSkips = 0;
        _dirty = true;

        // A frames open is named from its process image. Guardian identity may later upgrade that
        // name through Identify.
        if (frames && _tracked.Pid > 0)
        {
            _open.Title = PresentGameDetector.BareName(_tracked.Name);
            _open.Identity = IdentitySource.FramesDetected;
            return;
        }

        Identify(g, snap);
    }

    /// <summary>Identity may arrive after open. Upgrades a frames open's frame-derived title
    /// once the guardian names the same process.</summary>
    private void Identify(GuardianObservation g, SessionSnapshot snap)
    {
        if (_open == null) return;
        var isFramesOpen = _open.Identity == IdentitySource.FramesDetected;
        // An existing title stays unless it came from frames and the guardian now names the same
        // tracked pid.
        if (_open.Title != null && (!isFramesOpen || g.GamePid <= 0 || g.GamePid != _tracked.Pid)) return;

        var pc = _open.Kind == SessionKind.PcGame;
        if (pc && g.GamePid != _tracked.Pid) return;

        var v = SessionIdentity.Resolve(
            g.DetectedGame,
            pc && g.GamePid > 0,
            snap.ByPid.Values.Select(x => x.Name),
            snap.EmulatorWindowTitles,
            _profiles);

        if (v.Title == null) return;

        _open.Title = v.Title;
        _open.Identity = v.Source;
        _dirty = true;
    }

    // ---------------------------------------------------------------- close

    /// <summary>Liveness is per KIND: an emulator record lives while ANY emulator process is
    /// left; a PC game's record watches its own game process. That pid must be THE SAME
    /// process — same name, and the same create time when both sides know it (zero is an
    /// unknown, binding on no one).</summary>
    private bool IsAlive(SessionSnapshot snap)
    {
        if (_open!.Kind != SessionKind.PcGame) return snap.AnyEmulator;
        // A pid reused by another process fails the test, either through a different name or
        // through a known creation time that differs.
        return _tracked.Pid > 0 && snap.ByPid.TryGetValue(_tracked.Pid, out var live) &&
               string.Equals(live.Name, _tracked.Name, StringComparison.OrdinalIgnoreCase) &&
               (live.CreateTime == 0 || _tracked.CreateTime == 0 || live.CreateTime == _tracked.CreateTime);
    }

    /// <summary>A frames-only record gives way when the guardian reports a running emulator or
    /// a game process other than the one it tracks.</summary>
    private bool FramesSessionGivesWayTo(GuardianObservation g) =>
        _open != null && _open.Identity == IdentitySource.FramesDetected &&
        g.Running && !g.FramesOnly && (g.EmulatorPid > 0 || g.GamePid > 0 && g.GamePid != _tracked.Pid);

    /// <summary>Closes the open record, stamping its end now unless it already ended.</summary>
    private GameSessionRecord CloseForGuardian(DateTime nowUtc)
    {
        var record = _open!;
        // An end already stamped is kept, so the closed record keeps the moment it really ended.
        var stamp = record.EndUtc ?? nowUtc;
        record.EndUtc = stamp;
        record.LastUpdatedUtc = nowUtc;
        return Close();
    }

    private GameSessionRecord Close()
    {
        var r = _open!;
        _open = null;
        _endedUtc = null;
        _tracked = default;
        // Dirty is cleared because the record is handed back to the caller. The tracker no longer
        // holds anything to persist.
        _dirty = false;
        _frames = null;
        _framePid = 0;
        _frameEmulator = null;
        _frameImage = null;
        _clock.Clear();
        _gapSeconds.Clear();
        _lastGapUtc = null;
        _frameStats = null;
        return r;
    }
}
