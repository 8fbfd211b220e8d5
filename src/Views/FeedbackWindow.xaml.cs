using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using TelneVia.Models;
using System.Windows.Controls;
using TelneVia.Services;

namespace TelneVia.Views
{
    /// <summary>
    /// Lets the customer send a bug report, a feature request, feedback, or (on a paid
    /// plan) a support request, and shows the status of reports sent from this PC.
    /// The wire body and the rule that decides Sent / Not Sent / couldn't-confirm live
    /// in <see cref="FeedbackRules"/>.
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        private const string TokenPlaceholder = "(app token: identifies the app build, not you)";

        private static readonly string DataDir = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BRUTAL");

        private readonly bool _isPaid;
        private readonly FeedbackDiagnostics _diag;
        private readonly FeedbackReportStore _store;

        private bool _previewShown;
        private bool _sending;
        private bool _sent;
        private string? _crashTail;
        private IReadOnlyList<StoredReport> _reports = System.Array.Empty<StoredReport>();

        internal FeedbackWindow(FeedbackKind initial = FeedbackKind.Bug)
        {
            _store = FeedbackReportStore.Default;
            InitializeComponent();

            // Clamp the height to the primary work area so the action row stays
            // reachable and the form scrolls rather than being cut off.
            var min = MinHeight;
            var max = MaxHeight;
            var area = SystemParameters.WorkArea;
            // Math.Max keeps MaxHeight at least MinHeight, so on a small work area the MinHeight
            // of 520 still wins. For a 1040-pixel work area MaxHeight becomes 1016, provided
            // MaxHeight started above that.
            MaxHeight = System.Math.Max(min, System.Math.Min(max, area.Height - 24));

            LicenseInfo? license = null;
            // A missing or failing license source counts as unpaid, so the support option is
            // hidden rather than the window failing to open.
            try { license = MainWindow.LicMgr?.License; } catch { }
            _isPaid = FeedbackRules.CanRequestSupport(license?.IsPro ?? false);
            _diag = FeedbackDiagnostics.Collect();

            KindSupport.Visibility = _isPaid ? Visibility.Visible : Visibility.Collapsed;
            SupportNote.Visibility = _isPaid ? Visibility.Collapsed : Visibility.Visible;
            // A paid customer's support request gets a personal reply by email, so the
            // promise says that plainly. Appended to the existing sentence.
            if (_isPaid) PromiseBody.Text += " Support requests get a personal reply by email.";

            try { EmailBox.Text = (license?.RegisteredEmail ?? "").Trim(); } catch { }

            // Radio-group selection must be set after the controls and the logic exist.
            (initial switch
            {
                FeedbackKind.Feature => KindFeature,
                FeedbackKind.Feedback => KindFeedback,
                FeedbackKind.Support when _isPaid => KindSupport,
                _ => KindBug   // Bug is also the safe fallback for a mis-mapped trigger
            }).IsChecked = true;

            // Kind_Checked returns early until the window is loaded, so the IsChecked set above
            // doesn't apply the kind by itself; this call does it once.
            ApplyKind();

            // Past reports are loaded, and their status checked, once the window is open.
            Loaded += async (_, _) => await LoadReportsAsync(check: true);
        }

        public FeedbackWindow() : this(FeedbackKind.Bug)
        {
        }

        /// <summary>
        /// Support is reported only when _isPaid is true, so a checked but hidden support button
        /// can't turn a draft into a support request.
        /// </summary>
        private FeedbackKind Kind =>
            KindFeature.IsChecked == true ? FeedbackKind.Feature
            : KindFeedback.IsChecked == true ? FeedbackKind.Feedback
            : KindSupport.IsChecked == true && _isPaid ? FeedbackKind.Support
            : FeedbackKind.Bug;

        // ── Kind changes which fields show ───────────────────────
        private void Kind_Checked(object sender, RoutedEventArgs e)
        {
            // Checked fires while the XAML is being built, before other named controls exist; the
            // IsLoaded guard keeps ApplyKind from touching them then.
            if (!IsLoaded) return;
            ApplyKind();
        }

        private void ApplyKind()
        {
            var k = Kind;
            bool isBug = k == FeedbackKind.Bug;
            bool isSupport = k == FeedbackKind.Support;

            DescLabel.Text = k switch
            {
                FeedbackKind.Bug => "WHAT HAPPENED?",
                FeedbackKind.Feature => "WHAT WOULD YOU LIKE BRUTAL OPTIMIZER TO DO?",
                FeedbackKind.Feedback => "YOUR FEEDBACK",
                _ => "HOW CAN WE HELP?",
            };

            BugFields.Visibility = isBug ? Visibility.Visible : Visibility.Collapsed;
            ChkCrashLog.Visibility = isBug ? Visibility.Visible : Visibility.Collapsed;

            // The email stays within reach whatever kind was picked; it is only
            // required for a support request.
            EmailLabel.Text = isSupport ? "REPLY EMAIL" : "REPLY EMAIL · OPTIONAL";
            EmailHint.Text = isSupport
                ? "We reply to this address."
                : "Only if you'd like us to be able to write back. Leave it blank to send without one.";

            BtnSubmit.Content = isSupport ? "Send request" : "Send";

            RefreshDiagText();
            RefreshPreview();
        }

        /// <summary>
        /// No IsLoaded check is needed here because RefreshPreview checks it itself.
        /// </summary>
        private void Text_Changed(object sender, TextChangedEventArgs e) => RefreshPreview();

        private void Toggle_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            RefreshDiagText();
            RefreshPreview();
        }

        /// <summary>
        /// The listing is only of what the form actually sends, so it follows the
        /// "Send my PC details" box — except the note that nothing is sent.
        /// </summary>
        private void RefreshDiagText()
        {
            DiagText.Text = ChkDiagnostics.IsChecked == true
                ? string.Join(System.Environment.NewLine, _diag.Lines())
                : "Off — nothing about this PC is sent.";
        }

        private FeedbackDraft Draft() => new(
            Kind,
            DescBox.Text ?? "",
            StepsBox.Text ?? "",
            ExpectedBox.Text ?? "",
            ActualBox.Text ?? "",
            EmailBox.Text ?? "",
            ChkDiagnostics.IsChecked == true,
            ChkCrashLog.IsChecked == true);

        private Dictionary<string, object?> Payload(string token)
        {
            var draft = Draft();
            // The crash log is read once, the first time a payload needs it.
            if (draft.Kind == FeedbackKind.Bug && draft.IncludeCrashLog && _crashTail == null)
                _crashTail = CrashLogTail();
            // The version and the diagnostics collected when the window opened go into every
            // payload, so PC details reflect the moment the window was opened, not the send.
            return FeedbackRules.BuildPayload(
                draft, _diag, _crashTail, token, MainWindow.VERSION);
        }

        private void RefreshPreview()
        {
            if (!IsLoaded || !_previewShown) return;
            PreviewBox.Text = PreviewJson();
        }

        /// <summary>
        /// The preview serializes with a placeholder in place of the real token, so the window
        /// never shows the token; the sent payload differs from the preview only in that field and
        /// in indentation.
        /// </summary>
        private string PreviewJson() =>
            "// This is what will be sent (formatted for readability):\n" +
            JsonSerializer.Serialize(Payload(TokenPlaceholder),
                new JsonSerializerOptions { WriteIndented = true });

        private void Preview_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            _previewShown = !_previewShown;
            if (_previewShown) PreviewBox.Text = PreviewJson();
            PreviewPanel.Visibility = _previewShown ? Visibility.Visible : Visibility.Collapsed;
            BtnPreview.Content = _previewShown ? "Hide preview" : "Preview what will be sent";
        }

        /// <summary>
        /// Reads only the last 8 KB of the crash log, through a stream shared with any
        /// writer, and scrubs it before it is sent.
        /// </summary>
        private static string CrashLogTail()
        {
            try
            {
                var path = Path.Combine(DataDir, "crash_log.txt");
                if (!File.Exists(path)) return "(no crash log on this PC)";

                // FileShare.ReadWrite | FileShare.Delete lets the app keep writing to or rotating
                // the log while the tail is read; without it the open can fail on a file another
                // handle holds.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // When the file is longer than 8192 bytes only the last 8192 are read: a
                // 20,000-byte log is read from offset 11,808. The seek can land inside a
                // multi-byte UTF-8 character, and the reader then yields a replacement character
                // at the start of the tail.
                if (fs.Length > 8192) fs.Seek(-8192, SeekOrigin.End);
                using var reader = new StreamReader(fs, Encoding.UTF8);
                var tail = reader.ReadToEnd();
                // fs.Length is the file length, not the stream position, so the ellipsis marks a
                // truncated log even after the reader has reached the end. The scrub runs on the
                // final text, ellipsis included, so nothing leaves unscrubbed.
                return CrashReportScrubber.Scrub(fs.Length > 8192 ? "…" + tail : tail);
            }
            catch
            {
                // Not worth stopping a report that is otherwise good.
                return "";
            }
        }

        // ── Send ─────────────────────────────────────────────────
        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            // _sending blocks a second click while a request is in flight, and _sent blocks any
            // send after a confirmed one, so one form files at most one report per confirmed send.
            if (!IsLoaded || _sending || _sent) return;

            var draft = Draft();
            var problem = FeedbackRules.Validate(draft, _isPaid);
            // The chosen control gets focus so the user lands on the field named in the message.
            if (problem != null)
            {
                // A support request without an email puts the focus on the email box;
                // every other problem is with the description.
                StatusText.Text = problem;
                (draft.Kind == FeedbackKind.Support && (draft.Email ?? "").Trim().Length == 0
                    ? (Control)EmailBox
                    : DescBox).Focus();
                return;
            }

            // Controls are disabled before the await so the draft can't be edited while it is
            // being sent.
            _sending = true;
            StatusText.Text = "";
            ResultPanel.Visibility = Visibility.Collapsed;
            SetFormEnabled(false);
            BtnSubmit.Content = "Sending…";

            SubmitResult result;
            try
            {
                // Payload is built here with the real token from the same draft fields, so what is
                // sent matches the last preview apart from the token.
                result = await FeedbackService.SubmitAsync(Payload(MainWindow.AUTH_TOKEN));
            }
            catch (System.Exception ex)
            {
                result = FeedbackRules.FromException(ex);
            }

            // _sending is cleared before the IsLoaded check, so the flag is reset even when the
            // window closed during the send.
            _sending = false;
            // If the window closed while awaiting, nothing is touched and a confirmed reference is
            // never stored, so that report won't be listed on this PC.
            if (!IsLoaded) return;

            switch (result.State)
            {
                case SendState.Sent:
                    _sent = true;
                    ShowResult(sent: true,
                        result.Reference != null
                            ? "Sent — reference " + result.Reference
                            : "Sent",
                        SentBody(draft, result));
                    LockForm();
                    // A report is stored only when both a reference and a status token came back;
                    // without the token the status can never be asked for, so storing the
                    // reference alone would only show a dash forever.
                    if (result.Reference != null && result.StatusToken != null)
                    {
                        var stored = new StoredReport(
                            result.Reference, result.StatusToken,
                            FeedbackRules.WireKind(draft.Kind), System.DateTime.UtcNow);
                        // Keeping the token is the only way this PC can ask about the
                        // report afterwards.
                        await Task.Run(() => _store.Add(stored));
                        await LoadReportsAsync(check: false);
                    }
                    break;

                // The form is left editable with the same text so the user can choose to send
                // again, knowing it may be a duplicate.
                case SendState.Unconfirmed:
                    // Not phrased as a failure: the report may well have arrived, and a
                    // retry might file it twice.
                    ShowResult(sent: false, "We couldn't confirm it arrived", result.Message);
                    SetFormEnabled(true);
                    BtnSubmit.Content = "Send again";
                    break;

                default:
                    ShowResult(sent: false, "Not sent", result.Message);
                    SetFormEnabled(true);
                    // ApplyKind restores the Send label that was replaced by "Sending…", and
                    // resets the other kind-dependent fields.
                    ApplyKind();
                    break;
            }
        }

        /// <summary>
        /// Only ever called once the backend has confirmed receipt. A paid user's copy
        /// promises a reply by email, and anyone else is told an acknowledgement is on
        /// its way whenever they did give an address.
        /// </summary>
        private static string SentBody(FeedbackDraft d, SubmitResult r)
        {
            var email = (d.Email ?? "").Trim();
            // A support draft only passes validation with an email, so this sentence always has an
            // address in it.
            string body = d.Kind == FeedbackKind.Support
                ? "We'll reply to " + email + "."
                : d.Kind == FeedbackKind.Feedback
                    ? "A person on our team reads every message."
                    : "A person on our team reads it, and we try our best to act on it as soon as we can.";
            if (d.Kind != FeedbackKind.Support && email.Length > 0)
                body += " An acknowledgement is on its way to " + email + ".";
            if (r.Reference != null && r.StatusToken != null)
                body += " It's listed under Your reports below.";
            return body;
        }

        private void ShowResult(bool sent, string title, string body)
        {
            ResultTitle.Text = title;
            // A message may repeat the title before its body ("Not sent: …"). The title
            // is already shown bold beside it, so strip that duplicate from the body.
            if (body.StartsWith(title + ":", System.StringComparison.Ordinal))
            {
                body = body.Substring(title.Length + 1).TrimStart();
                // A message that was only the prefix leaves an empty body, which is why the length
                // is checked before upper-casing.
                if (body.Length > 0)
                    body = char.ToUpperInvariant(body[0]) + body.Substring(1);
            }
            ResultBody.Text = body;
            // Resource references rather than fixed brushes let the colours follow a theme switch
            // while the panel is shown.
            ResultPanel.SetResourceReference(Border.BackgroundProperty,
                sent ? "AccentSoftBrush" : "WarnChipBrush");
            ResultPanel.SetResourceReference(Border.BorderBrushProperty,
                sent ? "AccentBrush" : "WarnChipBorderBrush");
            ResultTitle.SetResourceReference(TextBlock.ForegroundProperty,
                sent ? "TextBrightBrush" : "WarnTextBrush");
            FallbackActions.Visibility = sent ? Visibility.Collapsed : Visibility.Visible;
            ResultPanel.Visibility = Visibility.Visible;
            ResultPanel.BringIntoView();
        }

        private void SetFormEnabled(bool on)
        {
            foreach (Control c in new Control[]
            {
                KindBug, KindFeature, KindFeedback, KindSupport, DescBox, StepsBox,
                ExpectedBox, ActualBox, EmailBox, ChkDiagnostics, ChkCrashLog, BtnSubmit
            })
                c.IsEnabled = on;
        }

        /// <summary>
        /// After a confirmed send the form is pointless to touch again. Cancel becomes
        /// the way out — labelled "Done".
        /// </summary>
        private void LockForm()
        {
            SetFormEnabled(false);
            BtnSubmit.Visibility = Visibility.Collapsed;
            // FindResource throws if DsPrimaryButton is not defined, unlike the DynamicResource
            // used for BtnSubmit in XAML.
            BtnClose.Style = (Style)FindResource("DsPrimaryButton");
            // Clearing the fixed height of 32 lets the primary style size the button the same as
            // the Send button it replaces.
            BtnClose.ClearValue(FrameworkElement.HeightProperty);
            BtnClose.Content = "Done";
        }

        private void CopyMessage_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            var d = Draft();
            var sb = new StringBuilder();
            sb.AppendLine($"{FeedbackRules.KindLabel(FeedbackRules.WireKind(d.Kind))} — BRUTAL Optimizer {MainWindow.VERSION}");
            sb.AppendLine();
            sb.AppendLine(d.Description.Trim());
            if (d.Kind == FeedbackKind.Bug)
            {
                // Blank bug fields are left out of the copied text so the message has no empty
                // headings.
                if (d.Steps.Trim().Length > 0) { sb.AppendLine(); sb.AppendLine("Steps to reproduce:"); sb.AppendLine(d.Steps.Trim()); }
                if (d.Expected.Trim().Length > 0) { sb.AppendLine(); sb.AppendLine("Expected: " + d.Expected.Trim()); }
                if (d.Actual.Trim().Length > 0) sb.AppendLine("What happened instead: " + d.Actual.Trim());
            }
            if (d.IncludeDiagnostics)
            {
                sb.AppendLine();
                foreach (var line in _diag.Lines()) sb.AppendLine(line);
            }
            try
            {
                Clipboard.SetText(sb.ToString());
                StatusText.Text = "Copied — paste it into an email to support@helpdesk.example.";
            }
            catch { StatusText.Text = "Couldn't copy to the clipboard."; }
        }

        private void EmailUs_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // The subject is escaped because the label and version contain spaces and a dash that
            // a mailto URI must carry encoded.
            var subject = System.Uri.EscapeDataString(
                FeedbackRules.KindLabel(FeedbackRules.WireKind(Kind)) + " — BRUTAL Optimizer " + MainWindow.VERSION);
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "mailto:support@helpdesk.example?subject=" + subject,
                    UseShellExecute = true
                });
            }
            catch
            {
                StatusText.Text = "Couldn't open your email app. The address is support@helpdesk.example.";
            }
        }

        /// <summary>
        /// Only ever shown to users without a paid plan. Points at the one place the
        /// upgrade lives rather than building a checkout of its own.
        /// </summary>
        private void SeePlans_Click(object sender, RoutedEventArgs e)
        {
            // The window closes before navigating, so the license page isn't left behind a modal
            // dialog.
            Close();
            try { MainWindow.Instance?.NavigateTo("NavLicense"); } catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        // ── Your reports ─────────────────────────────────────────

        private async Task LoadReportsAsync(bool check)
        {
            // The file read happens off the UI thread.
            _reports = await Task.Run(() => _store.Load());
            if (!IsLoaded) return;

            ReportsCard.Visibility = _reports.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (_reports.Count == 0) return;

            ReportsList.ItemsSource = _reports.Select(r => new ReportRow(
                r.Ref,
                FeedbackRules.KindLabel(r.Kind),
                check ? "Checking…" : "Received",
                "")).ToList();

            if (check) await CheckReportsAsync();
        }

        private async Task CheckReportsAsync()
        {
            BtnRefreshReports.IsEnabled = false;
            ReportsState.Text = "";
            // The service is asked about every stored report in one call; any outcome but Checked
            // leaves every row as a dash.
            var result = await FeedbackService.CheckStatusAsync(_reports, MainWindow.AUTH_TOKEN);
            if (!IsLoaded) return;
            // The button is re-enabled only if the window is still open; a closed window needs no
            // further updates.
            BtnRefreshReports.IsEnabled = true;

            if (result.Outcome != StatusCheckOutcome.Checked)
            {
                // A state that could not be checked is shown as a dash rather than guessed.
                ReportsState.Text = "We couldn't check where these stand right now. Try again later.";
                ReportsList.ItemsSource = _reports.Select(r => new ReportRow(
                    r.Ref, FeedbackRules.KindLabel(r.Kind), "—", "")).ToList();
                return;
            }

            // ToDictionary throws if the service returns the same reference twice, differing only
            // in case. Matching ignores case, so "brut-1042" finds the stored "BRUT-1042".
            var byRef = result.Reports.ToDictionary(s => s.Ref, System.StringComparer.OrdinalIgnoreCase);
            ReportsList.ItemsSource = _reports.Select(r =>
            {
                if (!byRef.TryGetValue(r.Ref, out var status))
                    return new ReportRow(r.Ref, FeedbackRules.KindLabel(r.Kind), "—", "");
                return new ReportRow(r.Ref,
                    FeedbackRules.KindLabel(status.Kind ?? r.Kind),
                    FeedbackRules.StatusLabel(status),
                    status.Note ?? "");
            }).ToList();
        }

        /// <summary>
        /// Shows one known state on an open window so the result row and the reports
        /// card can be captured without sending anything. Local only — it touches nothing
        /// but this window's own controls.
        /// </summary>
        internal void ShowStateForRender(string state)
        {
            DescBox.Text = "Boost froze at module 7 and the window stopped responding for about a minute.";
            StepsBox.Text = "1. Open Boost\n2. Choose Aggressive\n3. Press Run";
            ExpectedBox.Text = "All modules finish";
            ActualBox.Text = "It froze at module 7";
            ChkDiagnostics.IsChecked = true;
            var draft = Draft();
            switch (state)
            {
                case "sent":
                    ShowResult(sent: true, "Sent — reference BRUT-1042",
                        SentBody(draft, new SubmitResult(SendState.Sent, "BRUT-1042", new string('a', 64), "")));
                    LockForm();
                    ShowShowcaseReports();
                    break;
                case "notsent":
                    ShowResult(sent: false, "Not sent",
                        FeedbackRules.Interpret(
                            503,
                            "{\"ok\":false,\"code\":\"intake_unavailable\"}").Message);
                    break;
                case "unconfirmed":
                    ShowResult(sent: false, "We couldn't confirm it arrived",
                        "We couldn't confirm this arrived. If you added an email and no acknowledgement reaches you, email support@helpdesk.example — sending it again may file it twice.");
                    BtnSubmit.Content = "Send again";
                    break;
                case "reports":
                    ShowShowcaseReports();
                    break;
            }
        }

        private void ShowShowcaseReports()
        {
            ReportsCard.Visibility = Visibility.Visible;
            ReportsList.ItemsSource = new[]
            {
                new ReportRow("BRUT-1042", "Bug report", "Received", ""),
                new ReportRow("BRUT-977", "Bug report", "Fixed in version 8.6.0", ""),
                new ReportRow("BRUT-951", "Feature request", "Not planned",
                    "It would need a kernel driver, which BRUTAL Optimizer will not install."),
            };
            // The bottom of the window, rather than the receipt buried mid-card.
            Dispatcher.BeginInvoke(new System.Action(() => BodyScroll.ScrollToEnd()),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private async void RefreshReports_Click(object sender, RoutedEventArgs e)
        {
            // With no stored reports the card is hidden, so there is nothing to refresh.
            if (!IsLoaded || _reports.Count == 0) return;
            ReportsList.ItemsSource = _reports.Select(r => new ReportRow(
                r.Ref, FeedbackRules.KindLabel(r.Kind), "Checking…", ""))
                .ToList();
            await CheckReportsAsync();
        }

        /// <summary>A past report as it appears on screen.</summary>
        /// <param name="NoteText">Shown only when it is not blank.</param>
        public sealed record ReportRow(string Ref, string KindText, string StateText, string NoteText)
        {
            public Visibility NoteVisibility =>
                string.IsNullOrWhiteSpace(NoteText) ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void ReloadReports_Click(object sender, RoutedEventArgs e)
        {
            await LoadReportsAsync(check: true);
        }
    }
}
