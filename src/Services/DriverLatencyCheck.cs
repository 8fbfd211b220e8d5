using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace TelneVia.Services
{
    /// <summary>
    /// The decisions of the driver latency check: whether a run may start, how one
    /// second of it goes on, what it lost, and which driver each recorded routine
    /// belongs to.
    /// </summary>
    public static class DriverLatencyCheck
    {
        /// <summary>
        /// The planned window when the caller names none; the description and button text say 60 s,
        /// so a change here has to be matched there.
        /// </summary>
        public static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Win32 error codes matched by ClassifyStartCode; each names one start failure the user is
        /// told about.
        /// </summary>
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_ALREADY_EXISTS = 183;
        private const int ERROR_NO_SYSTEM_RESOURCES = 1450;

        /// <summary>
        /// The shortest queried properties block that still holds the loss counters.
        /// </summary>
        internal const int PropertiesSize = 120;
        /// <summary>EventsLost and the two buffer counters, offsets 88, 96 and 100.</summary>
        internal const int OffsetEventsLost = 88;
        /// <summary>
        /// Both buffer counters are summed into one buffers-lost figure by ParseLoss.
        /// </summary>
        internal const int OffsetLogBuffersLost = 96;
        internal const int OffsetRealTimeBuffersLost = 100;

        // === The gate and the stop. ===

        /// <summary>Whether a run may start now, one answer the button and the caller share.</summary>
        public static DriverLatencyStartVerdict Gate(
            bool closing, bool recoveryActive, bool alreadyRunning, DriverLatencyPlay play)
        {
            // Checked in this order, so a closing app is reported as closing even when it is also
            // running or playing.
            if (closing) return DriverLatencyStartVerdict.Closing;
            if (recoveryActive) return DriverLatencyStartVerdict.RecoveryMode;
            if (alreadyRunning) return DriverLatencyStartVerdict.AlreadyRunning;
            if (play != DriverLatencyPlay.None) return DriverLatencyStartVerdict.Playing;
            return DriverLatencyStartVerdict.Allowed;
        }

        /// <summary>
        /// The live answer's decision, leaving none of it to the caller's arithmetic.
        /// </summary>
        public static DriverLatencyPlay JudgePlay(bool guardianSeesGame, bool? emulatorRunning,
                                                  bool? profiledPcGameRunning,
                                                  AppAutoUpdateGate.QUNS displayState)
        {
            // A definite yes from either game source wins over everything, even when another
            // source could not answer.
            if (guardianSeesGame || profiledPcGameRunning == true)
                return DriverLatencyPlay.DetectedGame;
            if (emulatorRunning == true)
                return DriverLatencyPlay.Emulator;
            // Any source that could not answer refuses the run instead of being read as nothing
            // played.
            if (emulatorRunning == null || profiledPcGameRunning == null
                || displayState == AppAutoUpdateGate.QUNS.UNKNOWN)
                return DriverLatencyPlay.CouldNotTell;
            // A full-screen reading is judged by the one rule every gate takes, so an
            // unrecognised state refuses rather than being counted as exclusive.
            var reading = new AppAutoUpdateGate.GateReading { DisplayState = displayState };
            return reading.DisplayOk ? DriverLatencyPlay.None : DriverLatencyPlay.FullScreen;
        }

        /// <summary>
        /// What one second of the run does next: the trace ending, a game appearing, the
        /// stop being asked for, and the time being up. The end comes first because a
        /// stop condition must never be taken while the session is gone.
        /// </summary>
        internal static DriverLatencyStep NextStep(TimeSpan elapsed, TimeSpan planned,
                                                   bool sessionAlive, bool playing,
                                                   DriverLatencyGaps stopRequested)
        {
            // Checked first: once the session is gone, a game or a stop request must not relabel
            // how the run ended.
            if (!sessionAlive) return DriverLatencyStep.SessionEnded;
            if (playing) return DriverLatencyStep.StopForGame;
            if (stopRequested != DriverLatencyGaps.None) return DriverLatencyStep.StopRequested;
            // Reaching the planned time exactly counts as finished, so a 60 s plan ends on the
            // sixtieth second.
            return elapsed >= planned ? DriverLatencyStep.Finish : DriverLatencyStep.Continue;
        }

        /// <summary>
        /// The limits a run has to say about itself.
        /// </summary>
        internal static DriverLatencyGaps GapsFor(DriverLatencyStep endedBy,
                                                  DriverLatencyGaps stopRequested,
                                                  long eventsLost, long buffersLost,
                                                  long untimed, bool drained)
        {
            // Only the three stop reasons are taken from the request; any other bit in it is
            // ignored.
            var gaps = DriverLatencyGaps.None;
            if (endedBy == DriverLatencyStep.SessionEnded || endedBy == DriverLatencyStep.StopRequested)
                gaps |= stopRequested & (DriverLatencyGaps.Cancelled
                                         | DriverLatencyGaps.PageClosed
                                         | DriverLatencyGaps.AppClosing);
            // An ended session is early only when nobody asked for the stop; a cancel that races
            // the session ending is reported as the cancel.
            if (endedBy == DriverLatencyStep.SessionEnded
                && (stopRequested & (DriverLatencyGaps.Cancelled | DriverLatencyGaps.PageClosed
                                     | DriverLatencyGaps.AppClosing)) == 0)
                gaps |= DriverLatencyGaps.SessionEndedEarly;
            if (eventsLost > 0) gaps |= DriverLatencyGaps.EventsLost;
            if (buffersLost > 0) gaps |= DriverLatencyGaps.BuffersLost;
            if (untimed > 0) gaps |= DriverLatencyGaps.Untimed;
            // Events still in flight when the check stopped leave the result partial even with no
            // counted loss.
            if (!drained) gaps |= DriverLatencyGaps.NotAllDelivered;
            return gaps;
        }

        /// <summary>The line the check's limits are stated on.</summary>
        public static DriverLatencyOutcome Decide(bool started, bool stoppedForGame,
                                                  long timedEvents, DriverLatencyGaps gaps)
        {
            // Order matters: a game stop is reported as such even with no timings, and any gap
            // turns an otherwise full run partial.
            if (!started) return DriverLatencyOutcome.CouldNotStart;
            if (stoppedForGame) return DriverLatencyOutcome.StoppedForGame;
            if (timedEvents <= 0) return DriverLatencyOutcome.NothingRecorded;
            return gaps == DriverLatencyGaps.None
                ? DriverLatencyOutcome.Completed
                : DriverLatencyOutcome.Partial;
        }

        /// <summary>
        /// Whether the check found nothing above Microsoft's guideline to name in
        /// words: the full window, every event received, and no DPC on any driver or
        /// unattributed time longer than 100 µs.
        /// </summary>
        public static bool NothingAboveTheLine(DriverLatencyReport r)
        {
            // Needs at least one DPC, so a run that timed only interrupts never claims nothing
            // above the line; 100_000 ns is the 100 µs line, and exactly 100 µs is still within
            // it.
            return r.Outcome == DriverLatencyOutcome.Completed && r.Gaps == DriverLatencyGaps.None
                   && r.EventsLost == 0 && r.BuffersLost == 0 && r.UntimedEvents == 0
                   && r.DpcEvents > 0
                   && r.LongestDpcNs <= DriverLatencyGuideline.DpcLineNs;
        }

        // === Starting the kernel trace, which names what Windows refused. ===

        /// <summary>
        /// Names why the kernel trace would not start. The first matching rule wins;
        /// the number is carried along verbatim for a diagnosis.
        /// </summary>
        public static DriverLatencyStartFailure ClassifyStartFailure(Exception ex)
        {
            // Checked before the type tests, so a missing exception reads as unknown rather than
            // as a refusal.
            if (ex == null) return DriverLatencyStartFailure.Unknown;
            if (ex is UnauthorizedAccessException) return DriverLatencyStartFailure.AccessDenied;
            if (ex is Win32Exception win32) return ClassifyStartCode(win32.NativeErrorCode);

            var code = ex.HResult;
            // A failed Win32 call comes through as an HRESULT that wraps the code; the
            // bare code arrives from places that return one. Both must classify.
            var facility = (code & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000);
            var classified = ClassifyStartCode(facility ? code & 0xFFFF : code);
            // A nonzero code on an exception that is not an ExternalException is more likely an
            // HResult set by .NET than a Windows refusal, so it stays unknown.
            if (classified == DriverLatencyStartFailure.Refused && !(ex is ExternalException))
                return DriverLatencyStartFailure.Unknown;
            return classified;
        }

        public static DriverLatencyStartFailure ClassifyStartCode(int win32)
        {
            switch (win32)
            {
                // Zero carries no reason, so it is not called a refusal.
                case 0: return DriverLatencyStartFailure.Unknown;
                case ERROR_ACCESS_DENIED: return DriverLatencyStartFailure.AccessDenied;
                case ERROR_NO_SYSTEM_RESOURCES: return DriverLatencyStartFailure.SessionLimit;
                case ERROR_ALREADY_EXISTS: return DriverLatencyStartFailure.NameInUse;
                default: return DriverLatencyStartFailure.Refused;
            }
        }

        // === Reading the session's own counters. ===

        /// <summary>
        /// Reads the session's loss counters off a queried properties block. A block too
        /// short to hold them reads as no loss.
        /// </summary>
        public static SessionLoss ParseLoss(ReadOnlySpan<byte> properties)
        {
            // Checked before slicing, since every counter read below would throw on a shorter
            // block.
            if (properties.Length < PropertiesSize) return SessionLoss.None;
            long events = BinaryPrimitives.ReadUInt32LittleEndian(properties.Slice(OffsetEventsLost, 4));
            // Both counters are widened to long before adding, so two large unsigned values cannot
            // wrap.
            long buffers = (long)BinaryPrimitives.ReadUInt32LittleEndian(properties.Slice(OffsetLogBuffersLost, 4))
                           + BinaryPrimitives.ReadUInt32LittleEndian(properties.Slice(OffsetRealTimeBuffersLost, 4));
            return new SessionLoss(events, buffers);
        }

        /// <summary>
        /// What a finished run says it lost: the higher of the last query and the stop's
        /// counters when this run stopped the session, otherwise the last query, and
        /// never fewer events than the consumer itself lost.
        /// </summary>
        public static SessionLoss FinalLoss(SessionLoss lastQuery, bool stoppedByUs,
                                            SessionLoss stopStats, long consumerLost)
        {
            // Counters only grow during a session, so the higher of the two readings is the later
            // one.
            SessionLoss fromSession = stoppedByUs ? SessionLoss.Max(lastQuery, stopStats) : lastQuery;
            // A negative consumer count is read as zero so it can never lower the session's
            // figure.
            return new SessionLoss(Math.Max(fromSession.EventsLost, Math.Max(0, consumerLost)),
                                   fromSession.BuffersLost);
        }

        // === Naming a driver. ===

        /// <summary>
        /// Maps the driver paths trace events carry onto Win32 paths. The caller hands
        /// over the windows directory off the running Windows.
        /// </summary>
        public static string ToWin32Path(string kernelPath, string windowsDirectory)
        {
            if (string.IsNullOrEmpty(kernelPath)) return kernelPath;
            const string systemRoot = "\\SystemRoot\\";
            // Case is ignored for the root prefix; the remaining path is joined under the given
            // windows directory.
            if (kernelPath.StartsWith(systemRoot, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(windowsDirectory, kernelPath.Substring(systemRoot.Length));
            const string dosDevices = "\\??\\";
            // This prefix is matched case-sensitively and simply stripped, leaving a drive path
            // such as C:\x.sys.
            if (kernelPath.StartsWith(dosDevices, StringComparison.Ordinal))
                return kernelPath.Substring(dosDevices.Length);
            return kernelPath;
        }

        /// <summary>
        /// Joins the recorded routines to their drivers. Routines no loaded driver
        /// covers keep their own row instead of taking the nearest driver's name,
        /// because a wrong name is worse here than none.
        /// </summary>
        internal static IReadOnlyList<DriverLatencyRow> BuildRows(DriverLatencySnapshot s,
                                                                  Func<string, DriverFileFacts> facts)
        {
            // Keys compare without case so two spellings of one driver path share a row.
            var byFile = new Dictionary<string, (RoutineStats Dpc, RoutineStats Isr)>(StringComparer.OrdinalIgnoreCase);
            var unattributed = (Dpc: RoutineStats.Empty, Isr: RoutineStats.Empty);
            foreach (var r in s.Routines)
            {
                // Routines that recorded no time get no row and no count.
                if (r.TotalNs <= 0) continue;
                var file = s.Modules.Resolve(r.Routine);
                if (file == null)
                {
                    if (r.Kind == LatencyKind.Dpc)
                        unattributed.Dpc = unattributed.Dpc.Plus(r.TotalNs, r.MaxNs, r.Count);
                    else
                        unattributed.Isr = unattributed.Isr.Plus(r.TotalNs, r.MaxNs, r.Count);
                    continue;
                }
                // A missing key leaves default stats, which the Plus calls then build on.
                byFile.TryGetValue(file, out var stats);
                if (r.Kind == LatencyKind.Dpc)
                    stats.Dpc = stats.Dpc.Plus(r.TotalNs, r.MaxNs, r.Count);
                else
                    stats.Isr = stats.Isr.Plus(r.TotalNs, r.MaxNs, r.Count);
                byFile[file] = stats;
            }
            // Overflow time joins the unattributed row, since it cannot be tied to any one file.
            if (s.DpcOverflow.TotalNs > 0)
                unattributed.Dpc = unattributed.Dpc.Plus(s.DpcOverflow.TotalNs, s.DpcOverflow.MaxNs, s.DpcOverflow.Count);
            if (s.IsrOverflow.TotalNs > 0)
                unattributed.Isr = unattributed.Isr.Plus(s.IsrOverflow.TotalNs, s.IsrOverflow.MaxNs, s.IsrOverflow.Count);

            var rows = new List<DriverLatencyRow>(byFile.Count + 1);
            foreach (var kv in byFile)
            {
                DriverFileFacts fileFacts = null;
                // A failing facts lookup must not lose the timings; the row is kept without file
                // details.
                try { fileFacts = facts(kv.Key); } catch { }
                rows.Add(new DriverLatencyRow
                {
                    FileName = Path.GetFileName(kv.Key),
                    Path = kv.Key,
                    File = fileFacts,
                    Dpc = kv.Value.Dpc,
                    Isr = kv.Value.Isr,
                });
            }
            // At most one unattributed row, added only when it holds any time.
            if (unattributed.Dpc.Any || unattributed.Isr.Any)
                rows.Add(new DriverLatencyRow { Unattributed = true, Dpc = unattributed.Dpc, Isr = unattributed.Isr });
            return rows;
        }

        internal static DriverLatencyReport BuildReport(bool started, DriverLatencyStartFailure failure,
                                                        int failureCode, DriverLatencyStep endedBy,
                                                        DriverLatencyGaps stopRequested,
                                                        double plannedSeconds, double observedSeconds,
                                                        long eventsLost, long buffersLost, bool drained,
                                                        DriverLatencySnapshot snapshot,
                                                        Func<string, DriverFileFacts> facts, DateTime nowUtc,
                                                        DriverLatencyPlay stopPlay = DriverLatencyPlay.None)
        {
            // A run with no snapshot is reported as not started, whatever the started flag says.
            if (!started || snapshot == null)
            {
                return new DriverLatencyReport
                {
                    Outcome = DriverLatencyOutcome.CouldNotStart,
                    StartFailure = failure,
                    StartFailureCode = failureCode,
                    PlannedSeconds = plannedSeconds,
                    FinishedUtc = nowUtc,
                };
            }
            var gaps = GapsFor(endedBy, stopRequested, eventsLost, buffersLost, snapshot.Untimed, drained);
            var timed = snapshot.DpcEvents + snapshot.IsrEvents;
            return new DriverLatencyReport
            {
                Outcome = Decide(true, endedBy == DriverLatencyStep.StopForGame, timed, gaps),
                Gaps = gaps,
                PlannedSeconds = plannedSeconds,
                ObservedSeconds = observedSeconds,
                EventsLost = Math.Max(0, eventsLost),
                BuffersLost = Math.Max(0, buffersLost),
                UntimedEvents = snapshot.Untimed,
                DpcEvents = snapshot.DpcEvents,
                IsrEvents = snapshot.IsrEvents,
                Rows = BuildRows(snapshot, facts),
                FinishedUtc = nowUtc,
                Play = endedBy == DriverLatencyStep.StopForGame ? stopPlay : DriverLatencyPlay.None,
            };
        }

        // === The three lists the finished panel shows. ===

        /// <summary>The three lists one finished run leaves to show.</summary>
        public static IReadOnlyList<(string Header, IReadOnlyList<DriverLatencyEntry> Entries)> Panels(
            DriverLatencyReport r, int take)
        {
            // A report with no numbers shows no lists at all rather than three empty ones.
            if (!r.HasNumbers)
                return Array.Empty<(string, IReadOnlyList<DriverLatencyEntry>)>();
            return new[]
            {
                ("LatencyLongestList", Longest(r, take)),
                ("LatencyTotalList", MostTime(r, take)),
                ("LatencyUnattributedList", UnattributedEntries(r)),
            };
        }

        /// <summary>Every recorded routine as one entry, DPC beside ISR.</summary>
        private static IEnumerable<DriverLatencyEntry> Entries(DriverLatencyReport r)
        {
            foreach (var row in r.Rows)
            {
                if (row.Dpc.Any) yield return new DriverLatencyEntry(row, LatencyKind.Dpc);
                if (row.Isr.Any) yield return new DriverLatencyEntry(row, LatencyKind.Isr);
            }
        }

        /// <summary>The run of longest timings, each driver standing on its longest.</summary>
        public static IReadOnlyList<DriverLatencyEntry> Longest(DriverLatencyReport r, int take)
        {
            // Ties on the longest call go to the larger total, so the order is steady between
            // runs.
            return Entries(r).OrderByDescending(e => e.Stats.MaxNs).ThenByDescending(e => e.Stats.TotalNs)
                             .Take(take).ToList();
        }

        public static IReadOnlyList<DriverLatencyEntry> MostTime(DriverLatencyReport r, int take)
        {
            return Entries(r).OrderByDescending(e => e.Stats.TotalNs).ThenByDescending(e => e.Stats.MaxNs)
                             .Take(take).ToList();
        }

        /// <summary>The time no driver's file covered, each routine on its own line.</summary>
        public static IReadOnlyList<DriverLatencyEntry> UnattributedEntries(DriverLatencyReport r)
        {
            // Not limited by take, so every routine no file covered is listed.
            return Entries(r).Where(e => e.Row.Unattributed).ToList();
        }

        /// <summary>How many driver files ran a DPC longer than the guideline.</summary>
        public static int DriversAboveGuideline(DriverLatencyReport r)
        {
            // Only DPC maxima are compared; interrupt times never count toward the guideline.
            return r.Rows.Count(row => !row.Unattributed
                && DriverLatencyGuideline.AboveGuideline(LatencyKind.Dpc, row.Dpc.MaxNs));
        }

        /// <summary>Whether any unattributed routine ran a DPC longer than the guideline.</summary>
        public static bool UnattributedAboveGuideline(DriverLatencyReport r)
        {
            return r.Rows.Any(row => row.Unattributed
                && DriverLatencyGuideline.AboveGuideline(LatencyKind.Dpc, row.Dpc.MaxNs));
        }
    }
}
