using System; using System.Collections.Generic; using System.Linq; using System.Text;
using System.Globalization;
using TelneVia.Models;

namespace TelneVia.Services
{
    /// <summary>
    /// What each finding says, for the Last Gaming Session card and the optimizer window. The wording
    /// lives here once, so a sentence can't drift between the two windows or from what the classifier
    /// read.
    /// </summary>
    internal static class BackgroundWriteText
    {
        /// <summary>The label of the session row.</summary>
        public const string Label = "Background writes";

        /// <summary>The reporting threshold, as shown.</summary>
        public const string ThresholdText = "100 MB";

        /// <summary>What is counted, and what isn't.</summary>
        public const string Method = "What Steam, the Epic Games Launcher and Windows Delivery " +
            "Optimization wrote while the game ran, by Windows' own count for their processes: the data " +
            "each one passed to ordinary write calls, mostly to files. It isn't a network count and " +
            "doesn't cover every kind of write, so a download or an update is the usual reason for a " +
            "large figure, not the only one. BRUTAL only reads these counts and changes nothing.";

        /// <summary>
        /// The tip's explanation of its own lower-bound word, shown beside every "at least" figure.
        /// </summary>
        public const string LowerBoundNote = "\"At least\": part of its writes couldn't be counted, " +
            "because one of its processes closed or restarted during the game, its count couldn't be " +
            "read for a while, or BRUTAL couldn't look for part of the game.";

        /// <summary>What to change in Steam, when the game was started by Steam.</summary>
        public const string SteamSettingSteamGame =
            "If that was a download: during a game Steam started, Steam keeps downloading only while " +
            "\"Allow Downloads During Gameplay\" is ticked in Steam > Settings > Downloads, and a " +
            "game's Properties page can override it.";

        /// <summary>What to change in Steam, when the game wasn't started by Steam.</summary>
        public const string SteamSettingOther =
            "If that was a download: Steam can cap its download speed in Steam > Settings > Downloads, " +
            "under Limit Download Speed. Its \"Allow Downloads During Gameplay\" switch only applies " +
            "while a game Steam started is running.";

        /// <summary>What to change in the Epic Games Launcher.</summary>
        public const string EpicSetting =
            "If that was a download: the Epic Games Launcher can cap its download speed in its " +
            "Settings, under Download Settings > Limit Download Speeds.";

        /// <summary>Where Delivery Optimization's bandwidth cap is on Windows 11.</summary>
        public const string WindowsSetting11 =
            "If that was an update: Windows can cap the bandwidth Delivery Optimization uses in the " +
            "background, in Settings > Windows Update > Advanced options > Delivery Optimization > " +
            "Advanced options.";

        /// <summary>Where Delivery Optimization's bandwidth cap is on Windows 10.</summary>
        public const string WindowsSetting10 =
            "If that was an update: Windows can cap the bandwidth Delivery Optimization uses in the " +
            "background, in Settings > Update & security > Delivery Optimization > Advanced options.";

        /// <summary>The display name of a source, or empty for an unknown one.</summary>
        public static string Name(BackgroundWriter w)
            => w switch
            {
                BackgroundWriter.Steam => "Steam",
                BackgroundWriter.Epic => "Epic Games Launcher",
                BackgroundWriter.DeliveryOptimization => "Windows Delivery Optimization",
                _ => "",
            };

        /// <summary>How a source's result is to be worded.</summary>
        internal enum Reading
        {
            /// <summary>No line for this source.</summary>
            Silent,

            /// <summary>A count at or over the reporting threshold.</summary>
            Figure,

            /// <summary>Under the threshold, with every write counted.</summary>
            Under,

            /// <summary>Under the threshold but not all of its writes were counted, so it isn't a total.</summary>
            PartialUnder,

            /// <summary>Running, but its count couldn't be read.</summary>
            Unreadable,

            /// <summary>BRUTAL couldn't check whether it was running.</summary>
            NotLooked,

            /// <summary>Shares a service host with other services, so its writes can't be told apart.</summary>
            Shared,

            /// <summary>Not running.</summary>
            NotRunning,

            /// <summary>Not seen running, but part of the game couldn't be looked at.</summary>
            NotSeenRunning,
        }

        internal static Reading Read(BackgroundWriteResult r)
        {
            // A source with no display name stays Silent whatever its verdict. This keeps an empty
            // name out of both the row and the tip.
            if (Name(r.Source).Length == 0) return Reading.Silent;

            // A measured count at or over the threshold is a Figure even when it's only a lower
            // bound. The "at least" wording carries that case. LowerBound only splits the readings
            // that fall under the threshold and the not-running ones. Any verdict this switch
            // doesn't know is Silent.
            return r.Verdict switch
            {
                BackgroundWriteVerdict.Measured => BackgroundWriteRules.IsReported(r.Bytes)
                    ? Reading.Figure
                    : (r.LowerBound ? Reading.PartialUnder : Reading.Under),
                BackgroundWriteVerdict.NotRunning => r.LowerBound ? Reading.NotSeenRunning : Reading.NotRunning,
                BackgroundWriteVerdict.CouldNotRead => Reading.Unreadable,
                BackgroundWriteVerdict.CouldNotCheck => Reading.NotLooked,
                BackgroundWriteVerdict.SharedHost => Reading.Shared,
                _ => Reading.Silent,
            };
        }

        /// <summary>
        /// The cut-over sits at 999.5 MB rather than 1024 MB because anything from 999.5 MB up
        /// would round to "1000 MB". For example, 1,048,051,712 bytes divides to 0.976 GB and
        /// prints "1.0 GB". MB values round half away from zero, so 524,288 bytes (0.5 MB) shows "1
        /// MB" and 0 bytes shows "0 MB". GB values use the "0.0" format, so 1,610,612,736 bytes
        /// shows "1.5 GB". Invariant culture keeps the decimal point a dot in every locale.
        /// </summary>
        public static string Size(long bytes) =>
            bytes >= 1_048_051_712d               // 999.5 * 1024 * 1024, so this reads 1.0 GB and never 1000 MB
                     ? (bytes / 1_073_741_824d).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
                     : Math.Round(bytes / 1_048_576d, MidpointRounding.AwayFromZero)
                           .ToString("0", CultureInfo.InvariantCulture) + " MB";

        /// <summary>
        /// The name comes from Name, so this is only meaningful for a known source. Read never
        /// returns Figure for an unknown one.
        /// </summary>
        public static string Figure(BackgroundWriteResult r)
            => $"{Name(r.Source)} wrote {(r.LowerBound ? "at least " : "")}{Size(r.Bytes)}";

        /// <summary>
        /// A null list has no figure, so its row, if any, goes in the late place.
        /// </summary>
        public static bool HasFigure(IReadOnlyList<BackgroundWriteResult> list)
            => list != null && list.Any(r => Read(r) == Reading.Figure);

        public static string Row(IReadOnlyList<BackgroundWriteResult> list)
        {
            if (list == null) return null;

            // The source travels with its reading so each group below can name it. Within one
            // group the sources keep the list's order.
            var reads = list.Select(r => (r, Read(r))).Where(x => x.Item2 != Reading.Silent).ToList();
            if (reads.Count == 0) return null;

            // The groups are added in a fixed order: figures first, then the readings that
            // couldn't be counted or checked, then the counts under the threshold. NotRunning is
            // left out of this order because it is only said when there is nothing else.
            var parts = new List<string>();
            parts.AddRange(reads.Where(x => x.Item2 == Reading.Figure).Select(x => Figure(x.Item1)));
            parts.AddRange(reads.Where(x => x.Item2 == Reading.Unreadable)
                                .Select(x => "couldn't read " + Name(x.Item1.Source) + "'s write count"));
            parts.AddRange(reads.Where(x => x.Item2 == Reading.NotLooked)
                                .Select(x => "couldn't check " + Name(x.Item1.Source)));
            parts.AddRange(reads.Where(x => x.Item2 == Reading.NotSeenRunning)
                                .Select(x => "couldn't check " + Name(x.Item1.Source)
                                             + " for all of the game"));
            parts.AddRange(reads.Where(x => x.Item2 == Reading.PartialUnder)
                                .Select(x => $"couldn't count all of {Name(x.Item1.Source)}'s writes " +
                                             $"(under {ThresholdText} counted)"));
            parts.AddRange(reads.Where(x => x.Item2 == Reading.Shared)
                                .Select(x => "couldn't separate " + Name(x.Item1.Source)
                                             + " from other Windows services"));

            var under = reads.Where(x => x.Item2 == Reading.Under).Select(x => Name(x.Item1.Source)).ToList();
            // Sources under the threshold share one clause. For example, Steam and Epic give "no
            // count over 100 MB from Steam or Epic Games Launcher".
            if (under.Count > 0) parts.Add("no count over " + ThresholdText + " from " + Join(under, "or"));

            // parts can only be empty when every remaining reading is NotRunning. Each other
            // non-Silent reading adds a part above. So off has at least one name, and the
            // "wasn't/weren't running" sentence appears only when nothing else is worth saying.
            if (parts.Count == 0)
            {
                var off = reads.Where(x => x.Item2 == Reading.NotRunning).Select(x => Name(x.Item1.Source)).ToList();
                parts.Add(Join(off, "and") + (off.Count == 1 ? " wasn't running" : " weren't running"));
            }

            var s = string.Join(" · ", parts);
            // s is never empty here. reads holds at least one non-Silent entry, and the block
            // above always adds a part when nothing else did, so s[0] exists. Only the first
            // letter is raised, so a part that starts with a source name keeps its own casing.
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Build 22000 is the first Windows 11 build, so any lower build gets the Windows 10
        /// settings path. Whether a game counts as a Steam game picks which Steam setting is
        /// suggested.
        /// </summary>
        public static string Tip(GameSessionRecord r)
            => Tip(r.BackgroundWrites, Environment.OSVersion.Version.Build >= 22000,
                   BackgroundWriteRules.IsSteamTitle(r, PcGameProfile.BuiltInProfiles));

        /// <summary>
        /// The full explanation: what is counted, then one line per source. Null when there's no row.
        /// </summary>
        internal static string Tip(IReadOnlyList<BackgroundWriteResult> list, bool windows11, bool steamTitle)
        {
            // Tip is null exactly when Row is null. That covers a null list and a list whose
            // sources are all Silent, and it lets the loop below assume list isn't null.
            if (Row(list) == null) return null;

            var lines = new List<string> { Method };
            foreach (var r in list)
            {
                var name = Name(r.Source);
                // Silent sources have no case, so they add no line. Every other reading adds
                // exactly one line, in the list's order.
                switch (Read(r))
                {
                    case Reading.Figure:
                        var line = Figure(r) + ".";
                        // Only a figure of at least the threshold is flagged as a lower bound
                        // here. A partial count under the threshold gets its own PartialUnder
                        // wording instead.
                        if (r.LowerBound) line += " " + LowerBoundNote;
                        // Only figures get a setting. A source with no figure has nothing for the
                        // user to cap.
                        line += " " + Setting(r.Source, windows11, steamTitle);
                        lines.Add(line);
                        break;

                    case Reading.Under:
                        lines.Add(name + "'s count stayed under " +
                                  ThresholdText + ", which isn't reported.");
                        break;

                    case Reading.PartialUnder:
                        lines.Add(name + ": under " + ThresholdText + " counted, and part " +
                                             "of its writes couldn't be counted, so that isn't a total.");
                        break;

                    case Reading.Unreadable:
                        lines.Add(name + " was running, but Windows wouldn't give BRUTAL its write count.");
                        break;

                    case Reading.NotLooked:
                        lines.Add("BRUTAL couldn't check whether " + name + " was running.");
                        break;

                    case Reading.NotSeenRunning:
                        lines.Add("BRUTAL didn't see " + name + " running, but " +
                                  "couldn't look for part of the game.");
                        break;

                    case Reading.Shared:
                        lines.Add(name + " shares a service host with other Windows " +
                                  "services on this PC, so its writes can't be told apart and aren't counted.");
                        break;

                    case Reading.NotRunning:
                        lines.Add(name + " wasn't running.");
                        break;
                }
            }
            return string.Join("\n", lines);
        }

        /// <summary>The setting that can cap a source's downloads.</summary>
        internal static string Setting(BackgroundWriter w, bool windows11, bool steamTitle)
            => w switch
            {
                BackgroundWriter.Steam => steamTitle ? SteamSettingSteamGame : SteamSettingOther,
                BackgroundWriter.Epic => EpicSetting,
                BackgroundWriter.DeliveryOptimization => windows11 ? WindowsSetting11 : WindowsSetting10,
                _ => ""
            };

        /// <summary>Adds the row in the early place when a source has a figure, otherwise in the late one.</summary>
        public static void AddTo(List<SessionRow> rows, IReadOnlyList<BackgroundWriteResult> list, bool early)
        {
            var row = Row(list);
            // Callers make one call with early true and one with early false. HasFigure gives the
            // same answer both times, so the row is added in exactly one of the two places, or in
            // neither when Row is null.
            if (row != null && HasFigure(list) == early) rows.Add(new SessionRow(Label, row));
        }

        /// <summary>
        /// The list is joined without a comma before the conjunction. For example, three names with
        /// "or" give "A, B or C", and two give "A or B". An empty list gives "", which Row never
        /// passes in.
        /// </summary>
        private static string Join(IReadOnlyList<string> names, string conj)
            => names.Count switch
            {
                0 => "",
                1 => names[0],
                2 => names[0] + " " + conj + " " + names[1],
                _ => string.Join(", ", names.Take(names.Count - 1)) + " " + conj + " " + names[names.Count - 1]
            };
    }
}
