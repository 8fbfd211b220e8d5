/*
 * Shows this PC's antivirus protection state as a WPF control. On load it reads a DefenderStatus
 * off the UI thread, then Paint fills a hero verdict, three explanatory lines, a row for the app's
 * own heuristic scan, Defender rows for real-time, signatures, quick scan and tamper protection,
 * and a Windows Security tile. A status that is missing or unread gives muted rows and a neutral
 * verdict, never a protected or unprotected claim. SetRow, Relative and DaysAgo format the rows
 * and ages, and Nav_Click forwards clicks to MainWindow.NavigateTo, using the clicked element's
 * Tag as the path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views
{
    public partial class SecurityHubView : UserControl
    {
        public SecurityHubView()
        {
            InitializeComponent();
            // The status read and the resource lookups in Paint wait for Loaded, when the control
            // is in a visual tree, rather than running in the constructor.
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            DefenderStatus? s = null;
            // GetStatus runs on a thread-pool thread so the UI stays responsive. A null Defender
            // or any exception leaves s null, which Paint renders as the unknown state.
            try { s = await System.Threading.Tasks.Task.Run(() => MainWindow.Defender?.GetStatus()); }
            catch { }
            // The control may have been unloaded while the read was pending, so a late result is
            // dropped instead of painted.
            if (!IsLoaded) return;
            // readAt is taken once, right after the read, and shared by every row that shows it.
            Paint(s, DateTime.Now);
        }

        private void Paint(DefenderStatus? s, DateTime readAt)
        {
            // These four brushes are the only states the dots, bar and labels below use, so every
            // row must map its condition onto one of them.
            var ok     = (Brush)FindResource("SuccessBrush");
            var warn   = (Brush)FindResource("WarnBrush");
            var danger = (Brush)FindResource("DangerBrush");
            var muted  = (Brush)FindResource("TextMutedBrush");

            // ---------------------------------------------------- third signal — our own scan
            try
            {
                // A null ThreatScan yields a null last time and zero findings, so it falls into
                // the never-run branch below.
                var last  = MainWindow.ThreatScan?.LastScanTime;
                int found = MainWindow.ThreatScan?.Findings.Count ?? 0;
                if (last != null)
                {
                    // Age comes from Relative: a scan 150 minutes ago reads "2h ago".
                    RowAuditWhen.Text         = Relative(DateTime.Now - last.Value);
                    RowAuditWhen.Visibility   = Visibility.Visible;
                    RowAuditAction.Visibility = Visibility.Collapsed;
                    // Any finding at all turns the dot to warn; for example, found 3 gives the
                    // note "3 findings to review" and found 1 gives "1 finding to review".
                    RowAuditDot.Fill          = found == 0 ? ok : warn;
                    RowAuditNote.Text = found == 0
                        ? "no suspicious autoruns, persistence or hijacks found"
                        : found + (found == 1 ? " finding to review" : " findings to review");
                }
                else
                {
                    RowAuditWhen.Visibility   = Visibility.Collapsed;
                    // With no scan yet, the action element takes the place of the timestamp.
                    RowAuditAction.Visibility = Visibility.Visible;
                    RowAuditDot.Fill          = muted;
                    RowAuditNote.Text = "never run in this session — a read-only heuristic check of autoruns, persistence and hijacks";
                }

                // ------------------------------------------------ Defender unreachable
                // Never a green "protected" when the status can't be read, and never a red
                // "unprotected" either — unreadable is not grounds for accusation.
                if (s == null || !s.ReadSucceeded)
                {
                    HeroVerdict.Text        = "Protection state unknown";
                    HeroVerdict.Foreground  = (Brush)FindResource("TextBrightBrush");
                    HeroBar.Background      = muted;
                    HeroDot.Fill            = muted;
                    ProvLine1.Text          = "Windows Security didn't answer, so we won't claim this PC is protected — or that it isn't.";
                    // s may be null here; IsNullOrWhiteSpace treats that null as empty, so
                    // s.VerdictDetail is only read when s exists and has text.
                    ProvLine2.Text          = string.IsNullOrWhiteSpace(s?.VerdictDetail)
                        ? "Open Windows Security to check it directly."
                        : s.VerdictDetail;
                    ProvLine3.Text          = "BRUTAL ships no antivirus engine of its own — it verifies protection, it never replaces it.";

                    SetRow(RowRtDot, RowRtNote, RowRtWhen, muted, "couldn't read the real-time protection state", "—");
                    SetRow(RowDefsDot, RowDefsNote, RowDefsWhen, muted, "couldn't read the signature date", "—");
                    // The scan row's timestamp is forced visible so its "—" placeholder shows
                    // instead of the action element.
                    RowScanWhen.Visibility   = Visibility.Visible;
                    RowScanAction.Visibility = Visibility.Collapsed;
                    SetRow(RowScanDot, RowScanNote, RowScanWhen, muted, "couldn't read the last scan date", "—");
                    SetRow(RowTamperDot, RowTamperNote, RowTamperWhen, muted, "couldn't read tamper protection", "—");

                    SecCenterStatus.Text       = "Open";
                    SecCenterStatus.Foreground = (Brush)FindResource("TextDimBrush");
                    SecCenterDot.Fill          = muted;
                    // The early return skips every Defender-based section below; the audit row
                    // above is already painted, so it appears in both states.
                    return;
                }

                bool rt           = s.RealTimeProtectionEnabled;
                string av         = s.ThirdPartyAvName;
                bool thirdParty   = s.Verdict == DefenderVerdict.ProtectedByThirdParty;
                // An unreported running mode is taken as "passive" and lowercased so it fits into
                // mid-sentence text.
                string mode       = string.IsNullOrWhiteSpace(s.AmRunningMode)
                    ? "passive"
                    : s.AmRunningMode.ToLowerInvariant();
                // Drops a trailing " mode" so "Passive Mode" becomes "passive" and the sentences
                // below don't read "passive mode mode".
                if (mode.EndsWith(" mode", StringComparison.Ordinal)) mode = mode[..^5];
                // Computed once, used by every row below.
                string checkedAt  = Relative(DateTime.Now - readAt);

                // Danger only when neither Defender real-time nor a third-party engine is active;
                // otherwise an AttentionNeeded verdict gives warn, and anything else gives ok. For
                // example, rt false with a third-party verdict yields ok.
                var heroBrush     = !rt && !thirdParty ? danger
                                  : s.Verdict == DefenderVerdict.AttentionNeeded ? warn
                                  : ok;
                HeroBar.Background = heroBrush;
                HeroDot.Fill       = heroBrush;

                // Third party is tested before rt, so a third-party verdict decides the wording
                // even when Defender's real-time flag is also set.
                if (thirdParty)
                {
                    HeroVerdict.Text       = "Protected by " + av;
                    HeroVerdict.Foreground = heroBrush;
                    ProvLine1.Text = av + " owns real-time protection on this PC. BRUTAL ships no " +
                                     "antivirus engine of its own — it reads that status and verifies it.";
                    ProvLine2.Text = "Microsoft Defender is in " + mode + " mode. That is correct " +
                                     "behaviour, not a fault: Windows steps back so two real-time " +
                                     "engines never fight over the same file.";
                }
                else if (rt)
                {
                    HeroVerdict.Text       = "Protected by Microsoft Defender";
                    HeroVerdict.Foreground = heroBrush;
                    ProvLine1.Text = "The in-box Microsoft Defender owns real-time protection. BRUTAL ships " +
                                     "no antivirus engine of its own — it reads Defender's status and " +
                                     "verifies it.";
                    ProvLine2.Text = string.IsNullOrWhiteSpace(av)
                        ? "No third-party engine is registered with Windows Security, so Defender is running actively."
                        : av + " is registered with Windows Security but is not the active real-time engine.";
                }
                else
                {
                    HeroVerdict.Text       = "No real-time protection";
                    // Uses danger directly; this branch is only reached when both rt and
                    // thirdParty are false, where heroBrush is also danger.
                    HeroVerdict.Foreground = danger;
                    ProvLine1.Text = "Nothing is guarding this PC in real time — not Defender, and no " +
                                     "third-party engine that Windows can see.";
                    ProvLine2.Text = "BRUTAL ships no antivirus engine, so it cannot cover this gap. " +
                                     "Turn Defender back on in Windows Security.";
                }
                // The unknown branch returned early, so this line only appears once a status was
                // actually read.
                ProvLine3.Text = "Everything below is read from the live Windows Security status — verified, not assumed.";

                // ------------------------------------------------------------ real-time row
                // Said in a way that fits any engine — never hardcodes "Defender is ON".
                if (thirdParty)
                    SetRow(RowRtDot, RowRtNote, RowRtWhen, ok,
                        av + " is the active engine · Defender is " + mode,
                        checkedAt);
                else if (rt)
                    SetRow(RowRtDot, RowRtNote, RowRtWhen, ok,
                        string.IsNullOrWhiteSpace(av)
                            ? "Microsoft Defender is the active engine"
                            : "Microsoft Defender is the active engine, alongside " + av,
                        checkedAt);
                else
                    SetRow(RowRtDot, RowRtNote, RowRtWhen, danger,
                        "nothing is watching this PC in real time", checkedAt);

                // ------------------------------------------------------------ Defender signatures
                int signatures = s.SignatureAgeDays;
                // A negative age stands for "not reported" and gets the muted placeholder row.
                if (signatures >= 0)
                {
                    // Seven days or less counts as fresh: 7 is fresh, 8 is stale. Stale signatures
                    // are muted rather than warn when another engine owns protection, since a
                    // passive Defender is then expected to lag.
                    bool fresh = signatures <= 7;
                    SetRow(RowDefsDot, RowDefsNote, RowDefsWhen,
                        fresh ? ok : thirdParty ? muted : warn,
                        thirdParty && !fresh
                            ? $"Defender is {mode}, so its signatures lag — {av} keeps its own"
                            : string.IsNullOrWhiteSpace(s.SignatureVersion)
                                ? (fresh ? "Defender signatures are current" : "Defender signatures are older than a week")
                                : "Defender signature " + s.SignatureVersion,
                        DaysAgo(signatures));
                }
                else
                {
                    SetRow(RowDefsDot, RowDefsNote, RowDefsWhen, muted,
                        "Defender didn't report a signature date", "—");
                }

                // ------------------------------------- Defender's own scan — a log, not controls
                int scan = s.QuickScanAgeDays;
                // A negative quick-scan age means Defender has no recorded scan, so the action
                // element replaces the timestamp.
                if (scan >= 0)
                {
                    RowScanWhen.Visibility   = Visibility.Visible;
                    RowScanAction.Visibility = Visibility.Collapsed;
                    // With a third-party engine any scan age is muted; otherwise more than seven
                    // days turns the row to warn and marks it overdue.
                    SetRow(RowScanDot, RowScanNote, RowScanWhen,
                        thirdParty ? muted : (scan <= 7 ? ok : warn),
                        thirdParty
                            ? $"Defender is {mode} — {av} runs the scans now"
                            : scan <= 7 ? "Defender's own quick scan" : "Defender's own quick scan — overdue",
                        DaysAgo(scan));
                }
                else
                {
                    RowScanWhen.Visibility   = Visibility.Collapsed;
                    RowScanAction.Visibility = Visibility.Visible;
                    RowScanDot.Fill          = muted;
                    RowScanNote.Text = thirdParty
                        ? "never run — " + av + " owns scanning on this PC"
                        : "never run on this PC";
                }

                // Tamper protection only ever shows ok or warn, never danger, and is stamped with
                // the read time.
                SetRow(RowTamperDot, RowTamperNote, RowTamperWhen,
                    s.IsTamperProtected ? ok : warn,
                    s.IsTamperProtected
                        ? "on — Defender's settings are locked against silent changes"
                        : "off — any admin process can change Defender's settings",
                    checkedAt);

                // The tile reports on when either real-time Defender or a third-party engine is
                // active, and danger only when neither is.
                SecCenterStatus.Text       = thirdParty ? av + " On" : (rt ? "Real-time On" : "Real-time Off");
                SecCenterStatus.Foreground = (rt || thirdParty) ? ok : danger;
                SecCenterDot.Fill          = (rt || thirdParty) ? ok : danger;
            }
            catch { }
        }

        /// <summary>
        /// Writes the dot colour, note and timestamp of one status row together, so callers can't
        /// leave a row half-updated.
        /// </summary>
        private static void SetRow(System.Windows.Shapes.Ellipse dot, TextBlock note, TextBlock when,
                                   Brush state, string noteText, string whenText)
        {
            dot.Fill   = state;
            note.Text  = noteText;
            when.Text  = whenText;
        }

        /// <summary>
        /// Truncates to whole units: 89 seconds is "just now", 90 seconds is "1m ago", 59.9 minutes
        /// is "59m ago", and 25 hours is "1d ago". A negative span, as from a clock change, also
        /// gives "just now".
        /// </summary>
        private static string Relative(TimeSpan ago)
        {
            if (ago.TotalSeconds < 90)  return "just now";
            if (ago.TotalMinutes < 60)  return (int)ago.TotalMinutes + "m ago";
            if (ago.TotalHours < 24)    return (int)ago.TotalHours + "h ago";
            return (int)ago.TotalDays + "d ago";
        }

        // --------------------------------------------------------------- date vocabulary
        // Built from Defender's own relative ages in days, not from the read time.
        private static string DaysAgo(int days) =>
            days <= 0 ? "today" : days == 1 ? "yesterday" : days + "d ago";

        // Path navigation — no fixed HubTab indexes.
        // allow-direct-navigation: sub-nav — SecurityHub path landing
        private void Nav_Click(object sender, MouseButtonEventArgs e)
        {
            // Ignores clicks that arrive after the control has left the visual tree.
            if (!IsLoaded) return;
            // Only elements whose Tag is a string path navigate, and only inside a MainWindow; any
            // other click does nothing.
            if (sender is FrameworkElement fe && fe.Tag is string path)
                (Window.GetWindow(this) as MainWindow)?.NavigateTo(path);
        }
    }
}
