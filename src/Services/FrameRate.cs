using System;

namespace TelneVia.Services;

/// Decides whose FPS to present: the game's own frames when the sensor measures them, the display
/// counter's refresh reading otherwise, and never a number while neither has an answer.
///
/// Three estimators with three different physical meanings were shown as one number: a display
/// counter backed off to the game's focused monitor during the emulator's retarget gap (reporting
/// the monitor rate as the game), a stale measurement held for 8 s past a crash, and a display
/// reading labelled like a game rate. None of the reads here can be wildly wrong; the failures were
/// all provenance. So the presentation layer carries an explicit source and reason, reuses the last
/// measurement the moment its target is gone rather than holding it, and prints a typed dash when it
/// cannot answer. Read only: nothing here changes the mouse link, frame-time mode, or any setting.
public static class FrameRate
{
    /// PID the side counts frames of; 0 when there is nothing to count. The sensor runs exactly while
    /// this is nonzero, from the claim below, rather than as a side effect of reading it: the denied
    /// version made its one attempt on the first tick after the Guardian came up, before any game was
    /// detected, and never looked again.
    public static int TargetPid(GuardianService? g)
        => g == null ? 0 : TargetPid(g.IsRunning, g.LastGamePid, g.LastEmulatorPid, PresentGameDetector.DetectedPid);

    internal static int TargetPid(bool guardianRunning, int gamePid, int emulatorPid, int framePid)
    {
        // A stopped Guardian yields 0 even if stale game, emulator or frame PIDs remain, so Read
        // clears the display counter's target instead of counting a process nobody is watching.
        if (!guardianRunning) return 0;
        // Priority order is game, then emulator, then the frame-detected process; the first
        // positive PID wins, so a game and its emulator both known reads the game.
        if (gamePid > 0) return gamePid;
        if (emulatorPid > 0) return emulatorPid;
        // Negative frame PIDs collapse to 0, keeping the "0 means nothing to count" contract for
        // callers that only test for zero.
        return framePid > 0 ? framePid : 0;
    }

    /// Which process's frames to count: the watcher's chosen target when there is one, the frame
    /// sensor's own process while waiting and still playing, and 0 when there is nothing plausible to
    /// count. The probe is the reason a game that started after the Guardian's one-shot scan was
    /// still being folded over briefly and then left at zero: the count only ever resumed when some
    /// other surface happened to chart that process.
    internal static int SensorTargetPid(GuardianService? g)
    {
        int resolved = TargetPid(g);
        // The probe PID is used only while the Guardian runs and has no pick of its own; with the
        // Guardian stopped this stays 0 rather than counting a probe target.
        return resolved <= 0 && g != null && g.IsRunning ? PresentGameDetector.ProbePid : resolved;
    }

    /// The process being read, by its own name, for the dash lines to prefix. The side can be folding
    /// a process the game reported under AlternatePid, so the name is the game's, not the sensor's.
    public static string? TargetName(GuardianService? g)
    {
        // Null here lets the dash lines print without a process prefix.
        if (g == null || !g.IsRunning) return null;
        // Watcher-reported games are the full binary with extension (EnsureGameSensor washes its
        // <see cref="BackgroundFpsService.SensorKey"/> name through AppCore.AddExeExtension); only the
        // probe's exclusive-fullscreen outcome, between scans, can still hold a name without one. A
        // measured FPS still carries its line's " · game" onward, because the .exe(s) are what put the
        // total frame time across the emulator binary and plain-Present processes together.
        return g.LastGamePid > 0 || g.LastEmulatorPid > 0
            ? g.LastDetectedGame ?? g.LastActiveEmulator
            : PresentGameDetector.DetectedName;
    }

    /// The target was not the watcher's own pick but a process the side surfaced counting actual
    /// frames on a plausible fullscreen display: the manifestation path, whose trick-based
    /// classification is the only thing reachable when the watcher genuinely has no game. The marker
    /// for the tile's detail line, so the source can be stated rather than presented as authority.
    public static bool TargetFoundByFrames(GuardianService? g)
        => g != null && g.IsRunning && g.LastGamePid <= 0 && g.LastEmulatorPid <= 0 && PresentGameDetector.DetectedPid > 0;

    /// Reads one value per tick: do the frames the per-game sensor measures, else the display
    /// counter, else nothing. The sensor alone can sit reporting zero over a lost or empty measuring
    /// window with no game named at all (confirmed live: zero over a full second with "No game"
    /// showing), and presenting that as the game's rate is exactly the estimator-without-provenance
    /// this file exists to replace; the display is not full-strength about what it says either, but
    /// it is never wildly wrong, and between the two is no answer at all rather than the worst one.
    public static FrameRateReading Read(int pid, GameFpsCounter display)
    {
        // Any non-positive PID is "no game", including a negative PID passed in directly.
        if (pid <= 0)
        {
            // Dropping the display counter's target keeps it from reading a process that is no
            // longer chosen. A throwing counter is swallowed so this tick still returns its NoGame
            // dash.
            try { if (display?.HasTarget == true) display.ClearTarget(); } catch { }
            return new FrameRateReading(-1, FrameSource.CouldNotMeasure, FrameReason.NoGame, false, 0);
        }

        // The display read is passed as a delegate and runs only when the sensor cannot answer
        // alone; a null counter means that route ends in the NoDisplayReading dash.
        return Combine(
            PresentEtwSource.ReadingFor(pid),
            display == null ? null : () => ReadDisplay(display, pid));
    }

    private static (int fps, bool atRefreshCap, int capHz) ReadDisplay(GameFpsCounter display, int pid)
    {
        // Retargeting happens before the read so the cap flags that follow describe this same
        // read.
        display.SetTargetProcess(pid);
        return (display.GetFps(), display.LastReadingAtRefreshCap, display.LastRefreshCapHz);
    }

    /// Which estimator the tile presents. Pure so the routing is testable without a window bound.
    internal enum Route { Dash, Measured, Display }

    internal static Route Decide(PresentReading r)
    {
        // A Measured source with 0 FPS is not trusted as the game's rate and falls through to the
        // dash, per the zero-over-an-empty-window case above.
        if (r.Source == FrameSource.Measured && r.Fps > 0) return Route.Measured;
        // A DisplayOnly source routes to the display even when its own Fps is 0, because the
        // number shown comes from the display counter, not from r.Fps.
        if (r.Source == FrameSource.DisplayOnly) return Route.Display;
        return Route.Dash;
    }

    /// The reason behind the fallback. The sensor's own readiness wins over any measuring-classified
    /// value, because that value is a pre-backoff hold (AdaptiveFrameReason only types a hold as
    /// Measuring after the estimator has backed off, and reaches a dash line without one).
    internal static FrameReason DashReason(PresentReading r)
        => r.Reason != FrameReason.Measured ? r.Reason : FrameReason.Measuring;

    /// Presents a measurement when there is one; otherwise the display reading, labelled as what it
    /// is; otherwise no number. The display read is lazy because it takes a process lock and reads
    /// counters, which is worth skipping on every tick the sensor alone can answer.
    internal static FrameRateReading Combine(PresentReading r, Func<(int fps, bool atRefreshCap, int capHz)>? readDisplay)
    {
        Route route = Decide(r);
        // Rounding is to the nearest whole frame, with .NET's default banker's rounding: 59.5
        // becomes 60 and 60.5 also becomes 60.
        if (route == Route.Measured)
            return new FrameRateReading((int)Math.Round(r.Fps), FrameSource.Measured, FrameReason.Measured, false, 0);

        if (route == Route.Dash)
            return new FrameRateReading(-1, FrameSource.CouldNotMeasure, DashReason(r), false, 0);

        // A null result, from no delegate, counts the same as a negative reading.
        var read = readDisplay?.Invoke();
        if (read is not { fps: >= 0 } display) // negative means its own dash, which the sensor's reason reports better
            return new FrameRateReading(-1, FrameSource.CouldNotMeasure, FrameReason.NoDisplayReading, false, 0);

        // The sensor's reason is kept so DisplayLine can tell "game sensor off" apart from a plain
        // display rate.
        return new FrameRateReading(display.fps, FrameSource.DisplayOnly, r.Reason, display.atRefreshCap, display.capHz);
    }

    /// Unit under the value, under the source's own claim: the game's frames are FPS and may divide
    /// into the frame time; the display's refresh rate is a display rate and never does.
    public static string Unit(FrameSource s) => s == FrameSource.DisplayOnly ? "Display" : "FPS";

    /// The short line under the tile's value on a fallback, for when nothing better can be said.
    /// The cap case reads as a ceiling rather than as the game's rate: the RTSS probe days gave a
    /// bare "Display rate" that a reader could easily take for the game's own number.
    public static string DisplayLine(FrameReason reason, bool atCap, int capHz)
    {
        // Sensor-off outranks the cap wording, so a capped display reading with the sensor off
        // never mentions its cap.
        if (reason == FrameReason.SensorUnavailable) return "Display rate · game sensor off";
        if (!atCap) return "Display rate";
        return capHz > 0 ? $"Display rate · at {capHz} Hz cap" : "Display rate · at refresh cap";
    }

    /// The tile's value-column prefix: only a real measurement is an FPS and may divide the frame
    /// time; a display rate is not one and never gets the prefix.
    public static string TilePrefix(FrameSource s) => s == FrameSource.DisplayOnly ? "" : "FPS · ";

    /// The tile's detail label, as of now. Both fallbacks name themselves differently: a display
    /// rate is a display rate, not a stutter call, and a dash names its reason.
    public static string TileLabel(FrameRateReading r) => TileLabel(r, null);

    /// <summary>
    /// Arm order matters: a measured rate under 30 reads "Low" before stutter is checked, and
    /// stutter is checked before the 55 FPS Smooth cut-off. For example, 40 FPS with noticeable
    /// stutter shows the stutter text, not "Acceptable".
    /// </summary>
    internal static string TileLabel(FrameRateReading r, SessionFrameStats? session)
        => r.Source switch
        {
            FrameSource.DisplayOnly => DisplayLine(r.Reason, r.AtDisplayCap, r.DisplayCapHz),
            FrameSource.Measured when r.Fps < 30 => "Low",
            // Caught up above the 30 cut-off but still under the stutter rate: the tile would state
            // "Smooth" while the levels line under it shows seconds of dropped frames. The wording
            // lives in SessionFrameText so the realtime tile, the session summary and the sample
            // panel cannot each grow their own rule.
            FrameSource.Measured when SessionFrameRules.NoticeableStutter(session)
                => SessionFrameText.TileStutter(session!.StutterPercent!.Value),
            FrameSource.Measured => r.Fps < 55 ? "Acceptable" : "Smooth",
            _ => FrameReasonText.Long(r.Reason)
        };

    /// The round-image overlay's small caption, as of now.
    public static string HudLabel(FrameRateReading r)
        => r.Source switch
        {
            FrameSource.Measured => "FPS",
            FrameSource.DisplayOnly => r.AtDisplayCap ? "DISPLAY CAP" : "DISPLAY",
            _ => FrameReasonText.Short(r.Reason)
        };

    /// The tile's value text: the number when there is one, a dash line when there is not. Streams
    /// and the HUD take the same readout, so "appears sporadically" diagnoses identically everywhere.
    public static string Value(FrameRateReading r)
        => r.Source != FrameSource.CouldNotMeasure && r.Fps >= 0 ? r.Fps.ToString() : "—";

    /// Maps the background side's snapshot into the same presentation type the controls use.
    /// Source/Reason cross over verbatim; an unmeasured snapshot becomes a dash with its own reason,
    /// a leftover Measured reason reading as Measuring.
    public static FrameRateReading FromSnapshot(FrameStatsService.Snapshot s)
        => s.Source != FrameSource.CouldNotMeasure && s.Fps > 0
            ? new FrameRateReading((int)Math.Round(s.Fps), s.Source, s.Reason,
                s.Source == FrameSource.DisplayOnly && s.AtRefreshCap, s.RefreshCapHz)
            : new FrameRateReading(-1, FrameSource.CouldNotMeasure,
                s.Reason == FrameReason.Measured ? FrameReason.Measuring : s.Reason, false, 0);

    /// Value, unit, prefix and label for the FPS tile. Unit carries the source's claim (FPS vs
    /// Display) so the tile cannot present a page-flip rate as the game's FPS; the prefix mirrors it
    /// in the detail line, bare for the display rate.
    /// What the tile and monitor help read out, as of now.
    public readonly record struct TileText(string Value, string Unit, string Prefix, string Label);

    public static TileText Tile(FrameRateReading r) => Tile(r, null);

    internal static TileText Tile(FrameRateReading r, SessionFrameStats? session)
        => new(Value(r), Unit(r.Source), TilePrefix(r.Source), TileLabel(r, session));

    /// What the monitor's device-class tooltips say about each class's number right now; the class decides
    /// which spec it is judged against, so the two wordings stay apart.
    /// Every route's tip names where its number comes from, so the reader can tell the game's own count
    /// from a display reading without opening anything.
    public readonly record struct LabelText(string Text, string? Tip);

    /// <summary>
    /// sensorError is appended only for the SensorUnavailable display case; every other route
    /// ignores it.
    /// </summary>
    public static LabelText MonitorLabel(FrameRateReading r, string? sensorError)
    {
        switch (r.Source)
        {
            case FrameSource.Measured:
                return new LabelText("FPS", "The game's own frames, counted from Windows' graphics events for its window");
            case FrameSource.DisplayOnly:
            {
                // Three different facts were all shown as "Display rate" before: a real reading of the
                // display, the RTSS-at-the-refresh-cap proxy (which cannot even number a two-monitor
                // setup - see PresentEtwSource), and an arbitrary display's rate picked for a target
                // that has no windows (PresentWindows.FindTarget's no-window fallback). This site kept
                // reading as a second, contradicting FPS label and a false dash; its honest label now
                // comes from the reason rather than from the source alone.
                string tip = r.AtDisplayCap
                    ? (r.DisplayCapHz > 0
                        ? $"The main display's rate, at its {r.DisplayCapHz} Hz refresh cap"
                        : "The main display's rate, at its refresh cap")
                      + ": the ceiling the display counter can read, not the game's own rate"
                    : "The main display's rate, read from Windows' display counter: close to the game's own only for a fullscreen game on that display";
                // The sensor error is appended after the cap or counter sentence, so the tip first
                // says what the number is, then why the game's own count is missing.
                if (r.Reason == FrameReason.SensorUnavailable)
                    tip += ". The per-game sensor is off" + (sensorError == null ? "" : ": " + sensorError);
                return new LabelText(DisplayLine(r.Reason, r.AtDisplayCap, r.DisplayCapHz), tip);
            }
            default:
                return new LabelText("FPS", null); // no dash line here: the tile text already names the reason
        }
    }

    /// Whether the Fps General tile's frame-time detail line is the game's own, and the detail rows get
    /// a number: a measurement, or the counter's reading where there is one to show - at the refresh cap
    /// that reading is the ceiling, not the game, and is dashed out.
    public static bool ShowsFrameDetail(FrameRateReading r)
        => r.Source == FrameSource.Measured
           || (r.Source == FrameSource.DisplayOnly && !r.AtDisplayCap);

    /// The two detail rows under Frametimes General: "1% Low FPS" and "Frame time", each with its own
    /// guard. A game handed off mid-life measures again while the grace has rolled its peak twins and
    /// Last straight out of the snapshot, so twinless rows are withheld rather than printed as zero.
    public static (string LowText, string TimeText) DetailText(
        FrameRateReading r, FrameStatsService.Snapshot s, string dash)
    {
        // Both rows are withheld at the refresh cap too, since a ceiling reading has no game frame
        // time to divide. Each row still needs its own positive value, so a zero low or frame time
        // prints the dash.
        bool measured = ShowsFrameDetail(r);
        return (measured && s.OnePercentLowFps > 0 ? $"{s.OnePercentLowFps:0}" : dash,
                measured && s.FrametimeMs > 0 ? $"{s.FrametimeMs:0.0}" : dash);
    }
}
