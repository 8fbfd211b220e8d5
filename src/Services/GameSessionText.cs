using System;
using System.Collections.Generic;
using System.Linq;

namespace TelneVia.Services
{
    /// <summary>
    /// Every word that can appear on a game session record, and the pure decisions
    /// behind it. The dashboard card and the record panel both show what this hands
    /// back, so they cannot disagree about what a session was called or said.
    ///
    /// Pure, so it is tested without a window: give it a <see cref="GameSessionRecord"/>
    /// and it gives back the words. No UI reference and nothing asynchronous.
    /// </summary>
    internal static class GameSessionText
    {
        // The three labels that name a measurement. They are shared by identity
        // because nothing on screen may render one by any other spelling, and the
        // dock reads exactly these three to decide what stays visible.
        public const string FramesLabel = "Frames";
        public const string MeasuredLabel = "Measured";
        public const string ReasonLabel = "Reason";

        // The hitch row's label: frames that took more than 2.5 times the
        // session's average frame time. The row's value comes from HitchesRow.
        public const string HitchesLabel = "Hitches";

        // The sentences every surface must share, so no two spell them differently.
        public const string FramesRow = "Couldn't measure frames";
        public const string CauseNotIdentified = "cause not identified";
        public const string ShownNotScored = "Shown, not scored: these numbers describe this session, not what BRUTAL changed.";
        public const string NotAResult = "The record shows what BRUTAL did, not a result.";
        public const string SensorRunsWhen = "BRUTAL's frame sensor runs only while a game's frame rate is shown (the FPS overlay, the dashboard, Game mode or the Hardware Monitor), while BRUTAL checks a full-screen app in front, or during a receipt's frame capture.";
        public const string NotIdentified = "game not identified";
        public const string FoundByFramesSuffix = " · found by its frames";
        public const string FoundByFramesNote = "Found by its frames: it ran full screen in front at a game's frame rate. BRUTAL has no profile for it, so Guardian left it alone.";
        public const string FoundByFramesNoteShort = "Found by its frames: it ran full screen in front at a game's frame rate. BRUTAL has no profile for it.";
        public const string GuardianChangedNothing = "Guardian changed nothing";
        public const string GuardianOnlyWatched = "Guardian only watched";

        /// <summary>
        /// What the card says when there is nothing to show, and the reason it is
        /// waiting. An unreadable file must not pass for "no session yet": a person
        /// who had played would be told nothing happened. This only words a reason;
        /// it never decides one.
        /// </summary>
        public static (string Title, string Detail) EmptyState(GameSessionStore.LoadState state)
        {
            // Loaded reaches here only when the file read but held no session, so it shares
            // Absent's words.
            switch (state)
            {
                case GameSessionStore.LoadState.Absent:
                case GameSessionStore.LoadState.Loaded:
                    return ("No session recorded yet", "Sessions appear here when Guardian sees a game.");
                case GameSessionStore.LoadState.NewerSchema:
                    return ("Couldn't read saved sessions", "They were saved by a newer BRUTAL, so this version leaves them as they are.");
                case GameSessionStore.LoadState.Corrupt:
                    return ("Couldn't read saved sessions", "The saved file is damaged. It's kept aside when the next session is saved.");
                default:
                    return ("Couldn't read saved sessions", "The file is there but couldn't be opened just now.");
            }
        }

        public static (string Title, string Detail) Waiting(GameSessionRecord current)
            => ("Waiting for a game",
                current.Kind == SessionKind.Emulator
                    ? (string.IsNullOrWhiteSpace(current.Emulator) ? "An emulator" : current.Emulator) + " is open. No game confirmed yet."
                    : "No game confirmed yet.");

        /// <summary>
        /// One moment's answer to "what does the card show?": the status line, the
        /// heading, whether the session is live, and which record the window below
        /// should read. The dashboard and the record panel get the same card from
        /// the same inputs. Pure: every record is handed in, so nothing here reads
        /// a snapshot or the clock.
        /// </summary>
        public static SessionCard Card(GameSessionRecord? current, GameSessionRecord? lastClosed,
                                       GameSessionRecord? stored, GameSessionStore.LoadState storedState,
                                       Func<GameSessionRecord, bool> keep)
        {
            // An open record that `keep` rejects stops the card here with the waiting words and no
            // record, rather than falling back to the last closed or stored session. The game is
            // still running, so an older session would read as if it were the current one.
            if (current != null && current.EndUtc == null && !keep(current))
            {
                var (waitingTitle, waitingDetail) = Waiting(current);
                return new SessionCard(waitingTitle, waitingDetail, false, null);
            }

            // A current record that is not kept is not chosen: the card falls to the
            // next candidate instead.
            if (current != null && !keep(current))
                current = null;

            // A closed current record wins over lastClosed, and lastClosed wins over the stored
            // one. Only when all three are null does the stored load state get worded.
            var shown = current ?? lastClosed ?? stored;
            if (shown == null)
            {
                var (emptyTitle, emptyDetail) = EmptyState(storedState);
                return new SessionCard(emptyTitle, emptyDetail, false, null);
            }

            // Live needs both conditions: the chosen record is `current`, and it has no end time.
            // A closed current record takes the "finishing the record" status instead.
            var live = current != null && current.EndUtc == null;
            var status = !live
                ? (current == null
                    ? $"Last session · {shown.StartUtc.ToLocalTime():d MMM HH:mm}"
                    : $"Game closed {current.EndUtc!.Value.ToLocalTime():HH:mm} · finishing the record")
                : $"Recording · since {current!.StartUtc.ToLocalTime():HH:mm}";
            return new SessionCard(status, Heading(shown), live, shown);
        }

        public static string Heading(GameSessionRecord r)
        {
            var title = r.Title;
            if (string.IsNullOrEmpty(title))
                return r.Kind == SessionKind.Emulator
                    ? (string.IsNullOrWhiteSpace(r.Emulator) ? "Android emulator" : r.Emulator) + " · " + NotIdentified
                    : "PC game · " + NotIdentified;
            return r.Identity == IdentitySource.FramesDetected
                ? title + FoundByFramesSuffix
                : title;
        }

        /// <summary>
        /// True when the record ended because BRUTAL stopped while still holding this
        /// game: an unfinalised record under a different run id. The still-running case
        /// is the card's <c>live</c> path instead, so one answer serves every caller.
        /// </summary>
        public static bool EndedWithBrutal(GameSessionRecord r, string currentRunId)
            => r.EndUtc == null && !string.Equals(r.RunId, currentRunId, StringComparison.Ordinal);

        /// <summary>
        /// The session's length, computed every time rather than stored once. While the
        /// game is running that means "since it opened", and recomputing on each label
        /// refresh moves the number along without any storage tick.
        ///
        /// An unfinalised record must not be measured against this process's clock: its
        /// end time is the last moment a snapshot saved, and an ordinary BRUTAL restart
        /// would then read as hours of session. <see cref="EndedWithBrutal"/> tells a
        /// session the previous process was still running apart from the one this
        /// process is actively holding.
        /// </summary>
        public static TimeSpan Duration(GameSessionRecord r, DateTime nowUtc, string currentRunId)
        {
            // Example: started 20:00, last saved 21:10, BRUTAL restarted at 23:00 under a new run
            // id. The length is then 70 min, not 3 h. An open record of this run is measured to
            // `nowUtc` instead.
            var end = r.EndUtc ?? (EndedWithBrutal(r, currentRunId) ? r.LastUpdatedUtc : nowUtc);
            var d = end - r.StartUtc;
            // A start later than the chosen end, such as clock skew or an end saved before the
            // start, reads as zero rather than a negative length.
            return d < TimeSpan.Zero ? TimeSpan.Zero : d;
        }

        public static string FormatDuration(TimeSpan d)
        {
            // 59 s gives "under a minute", 59 min 59 s gives "59 min", and 26 h 5 min gives "26 h
            // 5 min". Hours are not rolled into days, and truncation means no figure ever rounds
            // up.
            if (d.TotalMinutes < 1) return "under a minute";
            if (d.TotalHours < 1) return $"{(int)d.TotalMinutes} min";
            return $"{(int)d.TotalHours} h {d.Minutes} min";
        }

        /// <summary>
        /// The detail rows of one recorded session, in display order. Every field has
        /// a row here, so the rows and <see cref="Summary"/> cannot go out of step:
        /// they are two views of the same record.
        ///
        /// A row only appears when there is something to say. A session where Guardian
        /// changed nothing shows that once, not four times.
        /// </summary>
        public static IReadOnlyList<SessionRow> Rows(GameSessionRecord r)
            => Rows(r, DateTime.UtcNow, GameSessionRecorder.RunId);

        /// <summary>
        /// <paramref name="currentRunId"/> says whether the measured length is still
        /// running in this process: a record left unfinalised by another run was ended
        /// by that run stopping, so its length is the saved stretch, measured against
        /// <see cref="GameSessionRecord.LastUpdatedUtc"/>.
        /// </summary>
        public static IReadOnlyList<SessionRow> Rows(GameSessionRecord r, DateTime nowUtc, string currentRunId)
        {
            var rows = new List<SessionRow>();

            // HitchesRow returns null without a measurement or with no hitches, so the row is
            // simply left out.
            if (HitchesRow(r) is { } hitches)
                rows.Add(new SessionRow(HitchesLabel, hitches));

            // The hitch row leads; the frames and their measured-or-reason row close the list.
            if (r.Kind == SessionKind.Emulator)
                rows.Add(new SessionRow("Emulator", EmulatorRow(r)));
            rows.Add(new SessionRow("Background apps", BackgroundRow(r)));

            var refused = RefusedRow(r);
            if (refused != null) rows.Add(new SessionRow("Skipped", refused));

            // The primary background writes sit among Guardian's own changes. The rest are added
            // after Updates by the second call, so the same list is split across two places.
            BackgroundWriteText.AddTo(rows, r.BackgroundWrites, early: true);

            if (r.ServicesStopped.Count > 0)
                rows.Add(new SessionRow("Services", ServicesRow(r)));
            if (r.RulesAppliedPeak > 0)
                rows.Add(new SessionRow("Process rules",
                    r.RulesAppliedPeak == 1 ? "Applied to 1 process" : $"Applied to {r.RulesAppliedPeak} processes"));

            rows.Add(new SessionRow("Updates",
                r.UpdateWaits > 0 ? "An app update waited while you played" : "None recorded waiting"));

            BackgroundWriteText.AddTo(rows, r.BackgroundWrites, early: false);

            // These two rows always close the list, whether frames were measured or not. IsDocked
            // relies on finding them.
            rows.Add(new SessionRow(FramesLabel, FramesValue(r)));
            rows.Add(FramesDetailRow(r, nowUtc, currentRunId));
            return rows;
        }

        /// <summary>
        /// The frames, measured value, or reason rows inside the record panel,
        /// which must stay shown whenever the window below the cards is open.
        /// Every other row collapses together with that window.
        /// </summary>
        public static bool IsDocked(SessionRow row)
        {
            var label = row.Label;
            // These are ordinal matches against the shared constants, so a row labelled with any
            // other spelling collapses with the window.
            return label == FramesLabel || label == MeasuredLabel || label == ReasonLabel;
        }

        // ---------------------------------------------------------------------
        // The frames: a measurement or the reason for the measurement being absent.
        //
        // "Measured" names ground BRUTAL's frame sensor actually covered;
        // "reason" names why it could not.
        // ---------------------------------------------------------------------

        /// <summary>
        /// Whether this session holds a usable measurement.
        /// </summary>
        public static bool HasMeasuredFrames(GameSessionRecord r)
            => r.Frames == FrameMeasurement.Measured
            && r.FrameCount > 0
            && r.MeasuredSeconds > 0
            && (r.AvgFps ?? 0) > 0;

        /// <summary>
        /// The recorded avg, with the 1% low after it when it was actually measured.
        /// </summary>
        public static string FramesValue(GameSessionRecord r)
        {
            if (!HasMeasuredFrames(r))
                return FramesRow;

            var value = Fps(r.AvgFps!.Value) + " fps avg";
            // A 1% low of zero or below is left off, not shown as "1% low 0".
            if (r.OnePercentLowFps is { } one and > 0)
                value += " · 1% low " + Fps(one);
            return value;
        }

        /// <summary>
        /// The Measured or Reason row, whichever explains this session's frames.
        /// No measurement means <see cref="ReasonLabel"/>, a measurement means
        /// <see cref="MeasuredLabel"/>, so the reason can never wear a measurement's label.
        /// </summary>
        public static SessionRow FramesDetailRow(GameSessionRecord r, DateTime nowUtc, string currentRunId)
        {
            if (!HasMeasuredFrames(r))
                return new SessionRow(ReasonLabel, GapShort(r));

            // Example: 720 s measured in a 60 min session gives "12 of 60 min", followed by " ·
            // stutter …" when stutter was recorded.
            var value = Coverage(r.MeasuredSeconds, Duration(r, nowUtc, currentRunId));
            if (r.StutterPercent is { } stutter)
                value += " · stutter " + SessionFrameText.Percent(stutter);
            return new SessionRow(MeasuredLabel, value);
        }

        /// <summary>
        /// "12 of 60 min": the stretch the recorded avg was measured over, against
        /// the session's whole length. Whole units both ways so the figures stay
        /// steady while they are read.
        /// </summary>
        public static string Coverage(double measuredSeconds, TimeSpan session)
        {
            var whole = Math.Max(0, session.TotalSeconds);
            // NaN or an infinite value counts as zero. Measured time is clamped to the session
            // length, so coverage never exceeds the whole. For example, 4000 s over 3600 s gives
            // "60 of 60 min".
            var measured = double.IsFinite(measuredSeconds) ? Math.Clamp(measuredSeconds, 0, whole) : 0;
            // 45 s of 50 s gives "45 of 50 s". 50 s of 600 s gives "50 s of 10 min", which avoids
            // printing "0 of 10 min".
            if (whole < 60)
                return $"{(int)measured} of {(int)whole} s";
            if (measured < 60)
                return $"{(int)measured} s of {(int)(whole / 60)} min";
            return $"{(int)(measured / 60)} of {(int)(whole / 60)} min";
        }

        /// <summary>
        /// The short reason for a session with no frames. A session recorded by a
        /// build before frames were tracked says so rather than vanishing: records
        /// are never rewritten, and silence would read as if nothing happened.
        /// </summary>
        public static string GapShort(GameSessionRecord r)
        {
            // The older-build case is checked before FramesGap, whose value means nothing on a
            // record that never tracked frames.
            if (!r.FramesTracked)
                return "Saved by an older BRUTAL";

            // Any gap without its own arm, including none on an unmeasured record, falls to the
            // generic wording. Keep this switch and GapLong's arm for arm.
            return r.FramesGap switch
            {
                FrameGap.SensorNotRunning => "No FPS view was open",
                FrameGap.WindowsDisplayOnly => "Windows 10: display rate only",
                FrameGap.EmulatorDisplayOnly => "Emulator: display rate only",
                FrameGap.DisplayRateOnly => "Only the display's rate",
                FrameGap.SensorOff => "Frame sensor was off",
                FrameGap.NotOnScreen => "Game wasn't on screen",
                FrameGap.NoFrames => "No frames from the game",
                FrameGap.WindowUnknown => "Couldn't find its window",
                FrameGap.StillMeasuring => "Too few frames to measure",
                FrameGap.DetectionOff => "Game detection was off",
                FrameGap.SensorOnAnotherGame => "Sensor was on another game",
                _ => "No frame reading",
            };
        }

        /// <summary>
        /// The full sentence for a session with no frames, one per reason.
        /// </summary>
        public static string GapLong(GameSessionRecord r)
        {
            if (!r.FramesTracked)
                return "This session was recorded by a BRUTAL version that didn't keep frame numbers.";

            return r.FramesGap switch
            {
                FrameGap.SensorNotRunning => SensorRunsWhen + " None of those was happening, so this game's frames weren't counted.",
                FrameGap.WindowsDisplayOnly => "On Windows 10, BRUTAL reads only the display's rate, which is not the game's own frames, so the record keeps none.",
                FrameGap.EmulatorDisplayOnly => "For this emulator, BRUTAL reads only the display's rate, which is not the game's own frames, so the record keeps none.",
                FrameGap.DisplayRateOnly => "The game's frames reached the screen by a path BRUTAL's frame sensor doesn't count, so only the display's rate was available, and the record keeps none.",
                FrameGap.SensorOff => "BRUTAL's frame sensor couldn't start, so only the display's rate was available, and the record keeps none.",
                FrameGap.NotOnScreen => "The game was minimised, hidden, covered or not in front while BRUTAL's frame sensor was running, so its frames weren't counted.",
                FrameGap.NoFrames => "No frames came from the game's process while BRUTAL's frame sensor was running.",
                FrameGap.WindowUnknown => "BRUTAL couldn't find or read the game's window, so it couldn't tell whether its frames reached the screen.",
                FrameGap.StillMeasuring => "BRUTAL's frame sensor was still starting, or the game drew too few frames a second to give a rate, so its frames weren't counted.",
                FrameGap.DetectionOff => "Guardian was stopped, and it is what tells BRUTAL's frame sensor which game to follow, so this game's frames weren't counted.",
                FrameGap.SensorOnAnotherGame => "BRUTAL's frame sensor follows one game at a time, and it was following another one (a PC game Guardian detects comes before an emulator), so this game's frames weren't counted.",
                _ => "BRUTAL has no frame reading for this session.",
            };
        }

        /// <summary>
        /// The card's own words for the same fact <see cref="Rows"/> shows in the
        /// panel: where the frames came from, the stretch they were measured over,
        /// the avg and its lows, or the sentence that nothing was measured.
        /// </summary>
        public static string FramesTip(GameSessionRecord r, DateTime nowUtc, string currentRunId)
        {
            if (!HasMeasuredFrames(r))
                return GapLong(r) + " " + NotAResult;

            var avgLine = new List<string> { "Average " + Fps(r.AvgFps!.Value) + " fps" };
            // Here only null counts as missing. The bounds of 100 and 1,000 frames are stated in
            // the text and are not checked in this code.
            avgLine.Add(r.OnePercentLowFps is { } one
                ? "1% low " + Fps(one) + " fps"
                : "1% low needs 100 frames");
            avgLine.Add(r.PointOneLowFps is { } tenth
                ? "0.1% low " + Fps(tenth) + " fps"
                : "0.1% low needs 1,000 frames");

            var lines = new List<string>
            {
                "The game's own frames, counted from Windows' graphics events while BRUTAL's frame sensor was running.",
                "Measured for " + Coverage(r.MeasuredSeconds, Duration(r, nowUtc, currentRunId)) + ".",
                string.Join(" · ", avgLine) + ".",
            };

            if (r.StutterPercent is { } stutter)
                lines.Add("Stutter: " + SessionFrameText.Percent(stutter)
                    + " of the measured time went to frames that took more than 2.5 times the average frame time, freezes included while BRUTAL kept measuring the game.");

            // A session can be mostly measured and still have ground the sensor
            // missed before or after. Name that rather than letting the covered
            // figures stand alone.
            if (r.FramesGap is not (null or FrameGap.NotEstablished))
                lines.Add("For the rest of the session: " + GapLong(r));
            lines.Add(ShownNotScored);
            return string.Join("\n", lines);
        }

        // ---------------------------------------------------------------------
        // Hitches: no hitches, no row. A hitch is a frame strictly slower than
        // 2.5 times the session's average frame time, and the evidence counts
        // draw only on what BRUTAL actually read while those frames were on
        // screen.
        // ---------------------------------------------------------------------

        /// <summary>
        /// The hitch row's value: name what BRUTAL read while the slow frames were
        /// happening, or say plainly that it named no cause.
        /// </summary>
        public static string? HitchesRow(GameSessionRecord r)
        {
            if (!HasMeasuredFrames(r) || r.Hitches <= 0)
                return null;

            // Example: 3 of 10 hitches read with a power cap gives "The GPU reported a power cap
            // during 3 of 10". Capitalised lifts the phrase's lower-case start.
            var top = TopEvidence(r);
            return top == null
                ? Count(r.Hitches) + " · " + CauseNotIdentified
                : Capitalised($"{EvidencePhrase(top.Kind)} during {Count(top.Count)} of {Count(r.Hitches)}");
        }

        /// <summary>
        /// The evidence with the largest count, the lower kind first on a tie.
        /// Counts that cannot be true (over the slow frames read) are dropped
        /// rather than clamped, so the headline never names a count that was
        /// never measured.
        /// </summary>
        internal static HitchEvidenceCount? TopEvidence(GameSessionRecord r)
        {
            // Without any read hitches there is nothing evidence could belong to, so it is ignored
            // even if present.
            if (r.HitchesRead <= 0 || r.HitchEvidence == null)
                return null;
            // Example: power cap 4 and CPU clock 4 tie, and the lower enum value is named. A count
            // of 7 with only 5 hitches read is discarded, not shown as 5.
            return r.HitchEvidence
                .Where(e => e != null && e.Kind != HitchEvidenceKind.None
                    && e.Count > 0 && e.Count <= r.HitchesRead)
                .OrderByDescending(e => e.Count)
                .ThenBy(e => (int)e.Kind)
                .FirstOrDefault();
        }

        public static string EvidencePhrase(HitchEvidenceKind k) => k switch
        {
            HitchEvidenceKind.GpuPowerCap => "the GPU reported a power cap",
            HitchEvidenceKind.GpuHardwareSlowdown => "the GPU reported a hardware slowdown",
            HitchEvidenceKind.GpuSyncBoost => "the GPU reported a sync boost limit",
            HitchEvidenceKind.GpuThermalSlowdown => "the GPU reported a thermal slowdown",
            HitchEvidenceKind.GpuHardwareThermalSlowdown => "the GPU reported a hardware thermal slowdown",
            HitchEvidenceKind.GpuPowerBrake => "the GPU reported a power brake",
            HitchEvidenceKind.GpuDisplayClock => "the GPU reported a display clock limit",
            HitchEvidenceKind.GpuBoardLimit => "the GPU reported a board limit",
            HitchEvidenceKind.GpuReliability => "the GPU reported a reliability limit",
            HitchEvidenceKind.CpuClockLimited => "Windows reported the CPU clock limited",
            _ => "nothing was reported",
        };

        /// <summary>
        /// The expanded record's counting and reading lines: what counts as a
        /// hitch, what was read during those frames, what could not be read,
        /// and the sentence that the cause is not identified. Empty when there
        /// is nothing to count.
        /// </summary>
        public static IReadOnlyList<string> HitchDetail(GameSessionRecord r)
        {
            var lines = new List<string>();
            if (!HasMeasuredFrames(r) || r.Hitches <= 0)
                return lines;

            // A frame exactly 2.5x the average is not a hitch, and this line must not say one.
            lines.Add(r.Hitches == 1
                ? "Hitches: 1 frame took more than 2.5 times the session's average frame time."
                : "Hitches: " + Count(r.Hitches) + " frames took more than 2.5 times the session's average frame time.");

            // Outcomes partition the hitches. Evidence belongs to the read side
            // only, and no evidence count may exceed the read total.
            var (read, partlyRead, unreadable, unread) = HitchReadStates(r);

            // Evidence rows, largest count first, each naming its count over the
            // same read total.
            var evidenced = (r.HitchEvidence ?? new())
                .Where(e => e != null && e.Kind != HitchEvidenceKind.None && e.Count > 0 && e.Count <= read)
                .OrderByDescending(e => e.Count)
                .ThenBy(e => (int)e.Kind)
                .ToList();
            // There are three wordings. "none was reported" is used only when both sides were read
            // for every read hitch. Otherwise it is limited to the sides that could be read.
            if (read > 0 && evidenced.Count > 0)
                lines.Add("Clock limits were read within a second of " + Count(read) + " of them: "
                    + string.Join("; ", evidenced.Select(e => EvidencePhrase(e.Kind) + " during " + Count(e.Count)))
                    + ". That is what was read at the same time, not a cause.");
            else if (read > 0 && partlyRead == 0)
                lines.Add("Clock limits were read within a second of " + Count(read)
                    + " of them and none was reported.");
            else if (read > 0)
                lines.Add("Clock limits were read within a second of " + Count(read)
                    + " of them and nothing was reported on the sides that could be read.");

            if (partlyRead > 0)
                lines.Add("For " + Count(partlyRead) + " of those, only one of the GPU and the CPU could be read.");
            if (unreadable > 0)
                lines.Add("For " + Count(unreadable) + " of them a clock-limit reading was being taken but couldn't be read.");
            if (unread > 0)
                lines.Add(unread == r.Hitches
                    ? "No clock-limit reading was being taken during them (the Hardware Monitor takes them while it shows a game)."
                    : "For " + Count(unread) + " of them no clock-limit reading was being taken (the Hardware Monitor takes them while it shows a game).");

            // Ends with the cause, so it is never buried in the counts.
            lines.Add("The cause is not identified.");
            return lines;
        }

        /// <summary>
        /// The hitch outcomes partitioning <c>Hitches</c>: read, partly read (GPU or
        /// CPU alone, a part of read), unreadable (read failed) and unread (never
        /// read). A record that contradicts itself is clamped into range, so no line
        /// can count past the hitches.
        /// </summary>
        internal static (int read, int partlyRead, int unreadable, int unread) HitchReadStates(GameSessionRecord r)
        {
            // Example: Hitches 10, HitchesRead 4, PartlyRead 6 and Unreadable 9 give read 4,
            // partly 4, unreadable 6 and unread 0. The four always sum back to the hitches, with
            // partly read counted inside read.
            var hitches = Math.Max(0, r.Hitches);
            var read = Math.Clamp(r.HitchesRead, 0, hitches);
            var partlyRead = Math.Clamp(r.HitchesPartlyRead, 0, read);
            var unreadable = Math.Clamp(r.HitchesUnreadable, 0, hitches - read);
            // This cannot go negative, because unreadable is clamped to what read left over.
            var unread = hitches - read - unreadable;
            return (read, partlyRead, unreadable, unread);
        }

        /// <summary>A key that is the same for a game's sessions but not across games.</summary>
        public static string? GameKey(GameSessionRecord r)
        {
            // An unnamed or unidentified session gets no key, so it is never grouped with other
            // sessions.
            if (string.IsNullOrWhiteSpace(r.Title) || r.Identity == IdentitySource.NotIdentified
                // Frames named it, so whether it counts is up to BRUTAL having a profile for
                // it. Believing its name would start a profile BRUTAL never promised.
                || r.Identity == IdentitySource.FramesDetected) return null;
            var where = r.Kind switch
            {
                // A null emulator name still gives a key, "emulator:|title", so emulator sessions
                // with no name share one bucket per title.
                SessionKind.Emulator => "emulator:" + (r.Emulator ?? "").Trim(),
                SessionKind.PcGame => "pc",
                _ => null,
            };
            // Trimming and invariant lower-casing make "My Game " and "my game" one key. The
            // emulator name is lowered too.
            return where == null ? null : (where + "|" + r.Title.Trim()).ToLowerInvariant();
        }

        // ---------------------------------------------------------------------
        // Formatting.
        //
        // Whole numbers only and invariant culture, so the figures stay
        // fixed-format while they are on screen.
        // ---------------------------------------------------------------------

        private static string Fps(double v) => Math.Round(v).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Example: 12345 gives "12,345" whatever the user's culture.
        /// </summary>
        private static string Count(long n) => n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The empty string is returned as is, since s[0] would throw.
        /// </summary>
        private static string Capitalised(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

        // ---------------------------------------------------------------------
        // The sentences.
        // ---------------------------------------------------------------------

        /// <summary>
        /// What Guardian did for an emulator, as plain words. A session with nothing
        /// raised reads as nothing done rather than an empty row.
        /// </summary>
        internal static string EmulatorRow(GameSessionRecord r)
        {
            var parts = new List<string>();
            if (r.EmulatorRaised > 0)
                parts.Add(r.EmulatorRaised == 1
                    ? "1 process at High priority"
                    : $"{r.EmulatorRaised} processes at High priority");
            if (r.TimerHeld) parts.Add("0.5 ms timer");
            if (r.UnthrottledPeak > 0) parts.Add("EcoQoS off");
            if (r.IoRaisedPeak > 0) parts.Add("High I/O priority");

            // The watch-only wording takes precedence only when nothing at all was changed.
            if (parts.Count == 0)
                return r.DetectionOnly ? GuardianOnlyWatched : GuardianChangedNothing;

            // A timer kept for the Extreme session is not put back: say so rather
            // than implying a restore.
            if (r.TimerHeld && r.TimerKept)
                parts[parts.IndexOf("0.5 ms timer")] = "0.5 ms timer kept for the Extreme session";

            var row = string.Join(" · ", parts);
            // When the timer was kept, "the rest" keeps the restore from appearing to cover the
            // timer.
            if (r.EmulatorReverted > 0 || r.NativeReverted)
                row += r.TimerHeld && r.TimerKept
                    ? " · the rest put back after"
                    : " · put back after";
            return row;
        }

        /// <summary>
        /// What Guardian did to background processes: how many were given lower
        /// priority, how many of those were restored, and how many were closed.
        /// </summary>
        internal static string BackgroundRow(GameSessionRecord r)
        {
            var demoted = r.AppsDemotedPeak + r.BloatDemotedPeak;
            // Never more restored than found this session: requests can spill over from before.
            var restored = Math.Min(r.AppsRestored + r.BloatRestored, demoted);
            var parts = new List<string>();
            if (demoted > 0)
            {
                var row = (demoted == 1 ? "1 process" : $"{demoted} processes") + " given lower priority";
                if (restored > 0) row += $" · {restored} restored after";
                parts.Add(row);
            }
            if (r.BloatClosed > 0)
                parts.Add(r.BloatClosed == 1 ? "1 process closed" : $"{r.BloatClosed} processes closed");
            // This says "none" where EmulatorRow says "nothing", and the wording differs on
            // purpose from the shared constants.
            return parts.Count == 0 ? "Guardian changed none" : string.Join(" · ", parts);
        }

        internal static string ServicesRow(GameSessionRecord r)
        {
            var stopped = string.Join(", ", r.ServicesStopped);
            return $"Paused {stopped}" + (r.ServicesRestarted > 0 ? " · restarted after" : "");
        }

        /// <summary>
        /// What Guardian skipped for a protected title, and what Windows refused,
        /// counted once per change.
        /// </summary>
        internal static string? RefusedRow(GameSessionRecord r)
        {
            var parts = new List<string>();
            if (r.ProtectedSkipsPeak > 0)
                parts.Add(r.ProtectedSkipsPeak == 1
                    ? "1 change skipped: protected title"
                    : $"{r.ProtectedSkipsPeak} changes skipped: protected title");
            // The larger of the two counters is used rather than their sum, so one refused change
            // seen by both is not counted twice.
            var refused = Math.Max(r.EmulatorRefusedPeak, r.IoRefusedPeak);
            if (refused > 0)
                parts.Add(refused == 1
                    ? "Windows refused 1 change"
                    : $"Windows refused {refused} changes");
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }

        /// <summary>
        /// The one line for a session: how long it ran and what changed. Leads with
        /// how long the session ran.
        /// </summary>
        public static string Summary(GameSessionRecord r, DateTime nowUtc, string currentRunId)
        {
            var parts = new List<string> { FormatDuration(Duration(r, nowUtc, currentRunId)) };
            // This compares against the shared constants, so changing EmulatorRow's empty wording
            // without them would mark every emulator session as tuned.
            if (r.Kind == SessionKind.Emulator
                && EmulatorRow(r) is not (GuardianChangedNothing or GuardianOnlyWatched))
                parts.Add("emulator tuned");
            if (r.AppsDemotedPeak + r.BloatDemotedPeak > 0 || r.BloatClosed > 0)
                parts.Add("background apps changed");
            // Whether anything changed is read from ChangedAnything, a stored flag, not from the
            // counters above.
            if (!r.ChangedAnything)
                parts.Add(r.DetectionOnly ? GuardianOnlyWatched : GuardianChangedNothing);
            if (r.ProtectedSkipsPeak > 0) parts.Add("protected title skipped");
            if (r.UpdateWaits > 0) parts.Add("an update waited");
            // The same Duration is computed a second time for coverage. Both calls see the same
            // nowUtc, so the two figures agree.
            parts.Add(HasMeasuredFrames(r)
                ? Fps(r.AvgFps!.Value) + " fps average, measured " + Coverage(r.MeasuredSeconds, Duration(r, nowUtc, currentRunId))
                : "frames not measured");
            // A record still open under another run ended because BRUTAL stopped.
            if (EndedWithBrutal(r, currentRunId)) parts.Add("BRUTAL stopped first");
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Which Guardian engines a session's changes came from. Read from the same
        /// counters the rows above use, so the line can never name an engine those
        /// numbers say did nothing.
        /// </summary>
        public static IReadOnlyList<string> EnginesThatActed(GameSessionRecord r)
        {
            var engines = new List<string>();
            // Reverting alone counts as acting, since something had to be raised before it could
            // be put back.
            if (r.EmulatorRaised > 0 || r.EmulatorReverted > 0) engines.Add("3 (emulator priority)");
            if (r.TimerHeld || r.IoRaisedPeak > 0 || r.UnthrottledPeak > 0
                || r.WorkingSetLocked > 0 || r.BloatDemotedPeak > 0
                || r.NativeReverted) engines.Add("native tuning");
            if (r.BloatClosed > 0) engines.Add("6 (background processes)");
            if (r.ServicesStopped.Count > 0) engines.Add("9 (services)");
            if (r.AppsDemotedPeak > 0 || r.AppsRestored > 0) engines.Add("12 (app priority)");
            if (r.RulesAppliedPeak > 0) engines.Add("14 (process rules)");
            if (r.UpdateWaits > 0) engines.Add("20 (app updates)");
            return engines;
        }

        /// <summary>The same facts as the rows, as a paragraph for the tooltip.</summary>
        public static string Detail(GameSessionRecord r, DateTime nowUtc, string currentRunId)
        {
            var lines = new List<string>();
            var start = r.StartUtc.ToLocalTime();
            if (r.EndUtc is { } end)
                lines.Add($"{start:d MMM HH:mm}–{end.ToLocalTime():HH:mm} ({FormatDuration(Duration(r, nowUtc, currentRunId))})");
            else if (EndedWithBrutal(r, currentRunId))
                // Not live, and the record is still open because BRUTAL stopped.
                lines.Add($"From {start:d MMM HH:mm} until at least {r.LastUpdatedUtc.ToLocalTime():HH:mm}, when BRUTAL stopped recording");
            else
                lines.Add($"Since {start:HH:mm}");

            // Guardian's poll can notice a game minutes late, which would otherwise read
            // as a short session, so this line says when the times were taken.
            lines.Add(r.Identity == IdentitySource.FramesDetected
                ? "Times are when BRUTAL saw the game's frames, which can be a little after it started."
                : "Times are when Guardian saw the game, which can be a few minutes after it started.");

            // The rows are listed as "Label: value", so the tooltip and the panel stay in step.
            foreach (var row in Rows(r, nowUtc, currentRunId)) lines.Add($"{row.Label}: {row.Value}");

            // The hitch lines sit next to the measurement they explain, before the
            // closing caveat.
            lines.AddRange(HitchDetail(r));
            // The caveat follows the hitch lines only when there was a measurement to caveat.
            if (HasMeasuredFrames(r)) lines.Add(ShownNotScored);

            var engines = EnginesThatActed(r);
            if (engines.Count > 0)
                lines.Add("Guardian engines that acted: " + string.Join(", ", engines));
            // Only a null title gets the unfiled sentence, while an empty title falls through to
            // neither branch.
            if (r.Title == null)
                lines.Add("The game wasn't identified, so this session isn't filed under a game.");
            else if (r.Identity == IdentitySource.FramesDetected)
                // Named, but not one a rule applies to: Guardian left it alone.
                lines.Add(engines.Count == 0
                    ? FoundByFramesNoteShort.Replace("has no profile for it.", "has no profile for it, so Guardian left it alone.")
                    : FoundByFramesNoteShort);

            return string.Join("\n", lines);
        }

        /// <summary>
        /// The record is null whenever the card shows the waiting or empty words, and the window
        /// below then has nothing to read.
        /// </summary>
        internal readonly record struct SessionCard(string Status, string Heading, bool Live, GameSessionRecord? Shown);
    }
}
