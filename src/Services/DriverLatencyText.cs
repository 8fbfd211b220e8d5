/*
 * Turns the check's verdicts and finished reports into the sentences the page shows, keeping no
 * state of its own. Headline picks its sentence from the report's Outcome and, for a completed
 * run, asks DriverLatencyCheck whether anything crossed the guideline and who did. LossParts
 * builds the one list of losses that both LossSuffix and PartialReasons use, so a loss reads the
 * same under either headline. Duration, Seconds, Line and SubLine format the list entries, and
 * each method that takes a format provider falls back to the current culture when given none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TelneVia.Services
{
    /// <summary>
    /// Every user-visible sentence of the driver latency check, in one place. Pure:
    /// text in, text out, no I/O.
    /// </summary>
    public static class DriverLatencyText
    {
        public const string Title = "Driver latency check";
        /// <summary>
        /// The 60 s here is written out by hand, like DriverLatencyCheck.DefaultDuration, so
        /// changing one leaves the other as it stands.
        /// </summary>
        public const string Description =
            "Times each driver's DPC and interrupt routines for 60 s. It changes no " +
            "setting and won't run while BRUTAL detects a game, an emulator or a " +
            "full-screen app.";
        /// <summary>
        /// The 100 µs figure is also written as a literal in NothingAboveTheLine, the Completed
        /// headline and SubLine; none of these texts reads it from DriverLatencyGuideline.
        /// </summary>
        public const string GuidelineNote =
            "Microsoft's driver guidelines say a typical DPC should run for no more than " +
            "100 µs each time. The line here is drawn for DPCs only; interrupt routines are " +
            "listed with their times.";
        public const string RunFirst = "Run 60 s check";
        public const string RunAgain = "Run again";
        public const string Starting = "Starting…";

        /// <summary>The standing line about what the attribution does and does not show.</summary>
        public const string AttributionNote =
            "Time is shown against the file each routine lives in. Windows' own ndis.sys, " +
            "storport.sys and dxgkrnl.sys run these routines for network, storage and " +
            "graphics drivers, so their time can include that driver's work.";
        public const string UpdatesPointer =
            "Drivers can check Windows Update for newer versions of these drivers";
        public const string NothingAboveTheLine =
            "Nothing above the line: no DPC ran longer than Microsoft's 100 µs guideline.";
        /// <summary>
        /// Appended to the StoppedForGame and Partial headlines, whose numbers miss part of the
        /// window or part of the events.
        /// </summary>
        public const string LowerBoundSentence = "Every number here is a lower bound.";

        public static string Checked(DriverLatencyReport r, IFormatProvider fmt = null)
        {
            // A report without numbers gets an empty string, so no time is shown for a run that
            // recorded nothing.
            if (!r.HasNumbers) return "";
            // FinishedUtc is shifted to local time and printed in the culture's short time pattern
            // "t", so only the hour and minute appear.
            return "Checked " + r.FinishedUtc.ToLocalTime().ToString("t", fmt ?? CultureInfo.CurrentCulture);
        }

        /// <summary>Why a run is refused, from the verdict the gate gave.</summary>
        public static string RefusalLine(DriverLatencyStartVerdict v,
                                         DriverLatencyPlay play = DriverLatencyPlay.CouldNotTell)
        {
            // The play argument defaults to CouldNotTell, so a Playing verdict passed without a
            // play reads as "couldn't tell" rather than "nothing is being played". Allowed gives
            // an empty string, and any unlisted verdict gives a bare "Not started."
            switch (v)
            {
                case DriverLatencyStartVerdict.Playing:
                    return "Not started: " + PlayClause(play) + ". The check runs only when nothing is being played.";
                case DriverLatencyStartVerdict.RecoveryMode:
                    return "Not available in Recovery-Safe mode.";
                case DriverLatencyStartVerdict.AlreadyRunning:
                    return "A check is already running.";
                case DriverLatencyStartVerdict.Closing:
                    return "Not started: BRUTAL is closing.";
                case DriverLatencyStartVerdict.Allowed:
                    return "";
                default:
                    return "Not started.";
            }
        }

        /// <summary>What the play check found, said plainly.</summary>
        public static string PlayClause(DriverLatencyPlay play)
        {
            switch (play)
            {
                case DriverLatencyPlay.DetectedGame: return "BRUTAL detects a game running";
                case DriverLatencyPlay.Emulator: return "BRUTAL detects an Android emulator running";
                case DriverLatencyPlay.FullScreen: return "an app is running full-screen";
                case DriverLatencyPlay.None: return "nothing is being played";
                // Covers CouldNotTell and any value the cases above do not list.
                default: return "BRUTAL couldn't tell whether a game is running";
            }
        }

        /// <summary>Why the kernel trace would not start, named in plain terms.</summary>
        public static string StartFailureLine(DriverLatencyStartFailure f, int code)
        {
            switch (f)
            {
                case DriverLatencyStartFailure.AccessDenied:
                    return "Couldn't start the kernel trace: Windows denied access. It needs administrator rights.";
                case DriverLatencyStartFailure.SessionLimit:
                    return "Couldn't start the kernel trace: Windows has no free trace session. "
                           + "Other tracing tools may be holding them; close them and try again.";
                case DriverLatencyStartFailure.NameInUse:
                    return "Couldn't start the kernel trace: an earlier check's session is still open and could not be closed. "
                           + "Restarting Windows closes it.";
                case DriverLatencyStartFailure.Refused:
                    return $"Couldn't start the kernel trace: Windows refused it (0x{code:X8}).";
                // Only Refused and this fallback print the code, as eight hex digits in two's
                // complement, so -1 shows as 0xFFFFFFFF; the fallback leaves the code out when it
                // is 0.
                default:
                    return code != 0
                        ? $"Couldn't start the kernel trace (0x{code:X8})."
                        : "Couldn't start the kernel trace.";
            }
        }

        /// <summary>The one-line result, every limit said in words.</summary>
        public static string Headline(DriverLatencyReport r, IFormatProvider fmt = null)
        {
            fmt = fmt ?? CultureInfo.CurrentCulture;
            // Worked out once, so every branch quotes the same rounded seconds.
            var observed = Seconds(r.ObservedSeconds, fmt);
            switch (r.Outcome)
            {
                case DriverLatencyOutcome.CouldNotStart:
                    return StartFailureLine(r.StartFailure, r.StartFailureCode);
                case DriverLatencyOutcome.StoppedForGame:
                    // The window is named twice so the reader knows the numbers stop where the run
                    // stopped; losses follow through LossSuffix.
                    return $"Stopped after {observed}: {PlayClause(r.Play)}. The numbers cover those {observed} only. "
                           + LowerBoundSentence + LossSuffix(r, fmt);
                case DriverLatencyOutcome.NothingRecorded:
                    // Tells apart events that came without a usable duration from no events at
                    // all; exactly 1 takes the singular "event".
                    return r.UntimedEvents > 0
                        ? $"{r.UntimedEvents.ToString("N0", fmt)} DPC and interrupt event{(r.UntimedEvents == 1 ? "" : "s")} arrived in {observed}, but none carried a usable duration, so nothing was timed. Run the check again to get a reading."
                        : $"No DPC or interrupt events arrived in {observed}, so nothing was timed. Run the check again to get a reading.";
                case DriverLatencyOutcome.Partial:
                    return "Partial result: " + PartialReasons(r, fmt) + ". " + LowerBoundSentence;
                case DriverLatencyOutcome.Completed:
                    var measured = "Measured for " + observed + ", with every event recorded.";
                    // NothingAboveTheLine also requires at least one DPC event, so a completed run
                    // that timed only ISRs falls through to the count below.
                    if (DriverLatencyCheck.NothingAboveTheLine(r))
                        return measured + " " + NothingAboveTheLine;
                    var over = DriverLatencyCheck.DriversAboveGuideline(r);
                    var unattributedOver = DriverLatencyCheck.UnattributedAboveGuideline(r);
                    // The trailing comma in the mixed clauses sets the unattributed part off, e.g.
                    // over = 2 with unattributedOver reads "2 drivers, and routines no driver
                    // covered, ran a DPC longer…". With both zero the string is empty and only the
                    // measured sentence is returned.
                    var offenders = over == 0 && unattributedOver ? "Routines no driver covered"
                        : over == 0 ? ""
                        : over == 1 && !unattributedOver ? "1 driver"
                        : over == 1 ? "1 driver, and routines no driver covered,"
                        : !unattributedOver ? over.ToString("N0", fmt) + " drivers"
                        : over.ToString("N0", fmt) + " drivers, and routines no driver covered,";
                    return offenders.Length == 0
                        ? measured
                        : measured + " " + offenders + " ran a DPC longer than Microsoft's 100 µs guideline.";
                default:
                    // Reached for outcomes not listed above; a stored refusal other than the
                    // enum's default and Allowed is shown, otherwise the run counts as not yet
                    // run.
                    return r.Refusal != default && r.Refusal != DriverLatencyStartVerdict.Allowed
                        ? RefusalLine(r.Refusal, r.Play)
                        : "Not run yet.";
            }
        }

        private static string LossSuffix(DriverLatencyReport r, IFormatProvider fmt)
        {
            var parts = LossParts(r, fmt);
            // Empty when nothing was lost, otherwise e.g. " Also: Windows dropped 3 events it had
            // no room to record; 1 event carried no usable duration."
            return parts.Count == 0 ? "" : " Also: " + string.Join("; ", parts) + ".";
        }

        private static List<string> LossParts(DriverLatencyReport r, IFormatProvider fmt)
        {
            var parts = new List<string>();
            // The order is fixed: dropped events, dropped buffers, untimed events, then
            // undelivered events; counts use N0 so thousands get the culture's separator.
            if (r.EventsLost > 0)
                parts.Add($"Windows dropped {r.EventsLost.ToString("N0", fmt)} event{(r.EventsLost == 1 ? "" : "s")} it had no room to record");
            if (r.BuffersLost > 0)
                parts.Add($"Windows dropped {r.BuffersLost.ToString("N0", fmt)} buffer{(r.BuffersLost == 1 ? "" : "s")} of events");
            if (r.UntimedEvents > 0)
                parts.Add($"{r.UntimedEvents.ToString("N0", fmt)} event{(r.UntimedEvents == 1 ? "" : "s")} carried no usable duration");
            if ((r.Gaps & DriverLatencyGaps.NotAllDelivered) != 0)
                parts.Add("the last events had not arrived when the check stopped");
            return parts;
        }

        private static string PartialReasons(DriverLatencyReport r, IFormatProvider fmt)
        {
            var observed = Seconds(r.ObservedSeconds, fmt);
            var parts = new List<string>();
            // The stop reasons come before the losses, and each one repeats the observed seconds.
            if ((r.Gaps & DriverLatencyGaps.Cancelled) != 0)
                parts.Add("cancelled after " + observed);
            if ((r.Gaps & DriverLatencyGaps.PageClosed) != 0)
                parts.Add("stopped after " + observed + " when the page was left or hidden");
            if ((r.Gaps & DriverLatencyGaps.AppClosing) != 0)
                parts.Add("stopped after " + observed + " as BRUTAL closed");
            if ((r.Gaps & DriverLatencyGaps.SessionEndedEarly) != 0)
                parts.Add("the trace ended after " + observed);
            parts.AddRange(LossParts(r, fmt));
            // When neither a stop reason nor a loss is found, the line falls back to the plain
            // window, e.g. "Partial result: measured for 42 s."
            return parts.Count > 0 ? string.Join("; ", parts) : "measured for " + observed;
        }

        /// <summary>Whole seconds, the width the time is measured in.</summary>
        public static string Seconds(double seconds, IFormatProvider fmt = null)
        {
            // Math.Round uses banker's rounding, so 2.5 s prints "2 s" and 3.5 s prints "4 s"; a
            // negative value prints "0 s".
            var whole = Math.Max(0d, Math.Round(seconds));
            return whole.ToString("0", fmt ?? CultureInfo.CurrentCulture) + " s";
        }

        /// <summary>A duration in the unit a person reads it in.</summary>
        public static string Duration(long ns, IFormatProvider fmt = null)
        {
            fmt = fmt ?? CultureInfo.CurrentCulture;
            var us = ns / 1_000.0;
            // Below 10 µs one optional decimal is kept, e.g. 4,260 ns prints "4.3 µs" and 7,000 ns
            // prints "7 µs".
            if (us < 10)
                return us.ToString("0.#", fmt) + " µs";
            if (us < 1_000)
            {
                // One decimal keeps a breach just over 100 µs from reading as exactly at the line.
                var oneDecimal = ns > DriverLatencyGuideline.DpcLineNs && us < 100.5;
                return us.ToString(oneDecimal ? "0.0" : "0", fmt) + " µs";
            }
            // From 1,000 µs on the unit moves to ms with fewer decimals as the value grows, e.g.
            // 2,346,000 ns gives "2.35 ms" and 45,670,000 ns gives "45.7 ms".
            var ms = us / 1_000.0;
            if (ms < 1_000)
                return ms.ToString(ms < 10 ? "0.##" : ms < 100 ? "0.#" : "0", fmt) + " ms";
            // A second or more is printed in seconds, e.g. 1,500,000,000 ns gives "1.5 s".
            return (ms / 1_000.0).ToString("0.##", fmt) + " s";
        }

        /// <summary>A duration summed over a run's calls, called "time" in the list.</summary>
        public static string Total(long ns, IFormatProvider fmt = null) => Duration(ns, fmt);

        /// <summary>
        /// Any kind other than Dpc reads as ISR.
        /// </summary>
        public static string KindWord(LatencyKind k) => k == LatencyKind.Dpc ? "DPC" : "ISR";

        /// <summary>
        /// A row with no file name still gets a label instead of an empty name.
        /// </summary>
        public static string Name(DriverLatencyRow row) =>
            row.Unattributed ? "Unattributed" : (row.FileName ?? "Unknown file");

        /// <summary>What a file is: its own description and company, when it says one.</summary>
        public static string Detail(DriverLatencyRow row)
        {
            if (row.Unattributed)
                return "Routines at addresses no loaded driver covered during the check";
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(row.File?.Description)) parts.Add(row.File.Description.Trim());
            if (!string.IsNullOrWhiteSpace(row.File?.Company)) parts.Add(row.File.Company.Trim());
            // Empty when the facts are missing or both fields are blank; otherwise the trimmed
            // parts are joined with a middle dot.
            return string.Join(" · ", parts);
        }

        /// <summary>One list entry: the longest run first, the window and the total after.</summary>
        public static string Line(DriverLatencyEntry e, double observedSeconds, IFormatProvider fmt = null)
        {
            fmt = fmt ?? CultureInfo.CurrentCulture;
            var s = e.Stats;
            // E.g. "example.sys: longest DPC 120 µs; 3.4 ms in total over 60 s", where the window
            // is the whole run's and not the entry's own.
            return $"{Name(e.Row)}: longest {KindWord(e.Kind)} {Duration(s.MaxNs, fmt)}; " +
                   $"{Total(s.TotalNs, fmt)} in total over {Seconds(observedSeconds, fmt)}";
        }

        /// <summary>The quiet second line under an entry: the count, the guideline.</summary>
        public static string SubLine(DriverLatencyEntry e, IFormatProvider fmt = null)
        {
            fmt = fmt ?? CultureInfo.CurrentCulture;
            var s = e.Stats;
            // Count is every call the file's routines made, so it reconciles with the events timed.
            var runs = s.Count.ToString("N0", fmt) + " run" + (s.Count == 1 ? "" : "s");
            // The note depends on the entry's kind, so whether an ISR entry can carry it is up to
            // DriverLatencyGuideline.AboveGuideline.
            var over = DriverLatencyGuideline.AboveGuideline(e.Kind, s.MaxNs) ? " · above the 100 µs guideline" : "";
            return runs + over;
        }

        /// <summary>The progress line while the window runs, counted from zero.</summary>
        public static string Progress(double elapsedSeconds, double plannedSeconds, long events,
                                      IFormatProvider fmt = null)
        {
            fmt = fmt ?? CultureInfo.CurrentCulture;
            // Flooring makes the count go up in whole seconds, and clamping keeps it within 0 and
            // planned, e.g. 59.9 of 60 shows "59" and 61.2 shows "60".
            var elapsed = Math.Min(Math.Max(0d, Math.Floor(elapsedSeconds)), plannedSeconds);
            return $"Measuring… {elapsed.ToString("0", fmt)} of {plannedSeconds.ToString("0", fmt)} s · " +
                   $"{events.ToString("N0", fmt)} events";
        }
    }
}
