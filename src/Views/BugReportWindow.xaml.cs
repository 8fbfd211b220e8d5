/*
 * Collects a bug report from the form, can show it as indented JSON in a preview panel, and posts
 * it as JSON to a support endpoint. BuildPayload builds both the preview and the sent body, so the
 * two differ only in the auth_token field. System info and the two log tails are added only when
 * their checkboxes are ticked, and each passes through CrashReportScrubber.Scrub first.
 * _previewShown controls whether edits refresh the preview, and _submitted together with LockForm
 * stops a second send after a successful one.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using TelneVia.Services;

namespace TelneVia.Views
{
    /// <summary>
    /// Screenshot-free bug report, sent to the support submit endpoint. The user
    /// reviews exactly what will be sent (preview) and ticks which logs to include
    /// before submitting — nothing leaves the machine without that explicit action.
    /// </summary>
    public partial class BugReportWindow : Window
    {
        // One shared client for all reports.
        private static readonly HttpClient _http = SecurityHelper.CreateApiHttpClient(15, maxResponseBytes: 1L * 1024 * 1024);

        /// <summary>
        /// Folder under the local application data directory where LogTail looks for the log files.
        /// </summary>
        private static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL");

        /// <summary>
        /// True while the preview panel is open; RefreshPreview does nothing otherwise, so typing
        /// with the panel hidden never rebuilds the JSON.
        /// </summary>
        private bool _previewShown;
        /// <summary>
        /// Set only after the server answers with a success status; Submit_Click returns at once
        /// when it is true.
        /// </summary>
        private bool _submitted;

        public BugReportWindow()
        {
            InitializeComponent();
        }

        private void Text_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
            => RefreshPreview();

        private void Toggle_Changed(object sender, RoutedEventArgs e)
            => RefreshPreview();

        private void RefreshPreview()
        {
            // Skips change events raised before the window has loaded, such as those fired while
            // InitializeComponent sets initial values.
            if (!IsLoaded || !_previewShown) return;
            PreviewBox.Text = BuildPreviewJson();
        }

        private void Preview_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // The JSON is rebuilt only when the panel opens, so it reflects the form values at
            // that moment.
            _previewShown = !_previewShown;
            if (_previewShown) PreviewBox.Text = BuildPreviewJson();
            PreviewPanel.Visibility = _previewShown ? Visibility.Visible : Visibility.Collapsed;
            BtnPreview.Content = _previewShown ? "Hide preview" : "Preview what will be sent";
        }

        private System.Collections.Generic.Dictionary<string, object?> BuildPayload(string authToken)
        {
            // message is always present, even as an empty string; only Submit_Click rejects an
            // empty description, so the preview can show "".
            var payload = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["auth_token"] = authToken,
                ["kind"] = "bug",
                ["app_version"] = MainWindow.VERSION,
                ["message"] = DescBox.Text?.Trim() ?? "",
            };

            var email = EmailBox.Text?.Trim();
            // A blank or whitespace-only email leaves the key out entirely instead of sending an
            // empty value.
            if (!string.IsNullOrWhiteSpace(email)) payload["email"] = email;

            if (ChkSysInfo.IsChecked == true)
                payload["system"] = CrashReportScrubber.Scrub(SystemInfoLine());

            if (ChkCrashLog.IsChecked == true)
                payload["crash_log"] = CrashReportScrubber.Scrub(LogTail("crash_log.txt", 8192));

            if (ChkGuardianLog.IsChecked == true)
                payload["guardian_log"] = CrashReportScrubber.Scrub(LogTail("guardian_log.txt", 8192));

            return payload;
        }

        /// <summary>The exact payload that will be sent (scrubbed, token redacted) —
        /// what the Preview section shows. Same builder as Submit, so preview = sent.</summary>
        private string BuildPreviewJson()
        {
            // A readable placeholder stands in for the real token, so the preview never shows
            // MainWindow.AUTH_TOKEN.
            var preview = BuildPayload("(app token — identifies the app build, not you)");
            return "// This is what will be sent (formatted for readability):\n" +
                   JsonSerializer.Serialize(preview, new JsonSerializerOptions { WriteIndented = true });
        }

        private static string SystemInfoLine()
        {
            // Any exception while reading MainWindow.SysInfo gives an empty line instead of
            // failing the payload.
            try
            {
                var s = MainWindow.SysInfo;
                return $"{s.CpuName} ({s.CpuCores}C/{s.CpuLogical}T); GPU {s.GpuName} {s.GpuVramMB}MB; "
                     + $"RAM {s.TotalRamMB}MB; Windows {s.WindowsVersion} (Build {s.WindowsBuild}); Tier {s.TierLabel}";
            }
            catch { return ""; }
        }

        private static string LogTail(string fileName, int maxBytes)
        {
            try
            {
                var path = Path.Combine(DataDir, fileName);
                // A missing file returns "(not present)", while a read error falls to the catch
                // and returns "", so the two cases look different in the report.
                if (!File.Exists(path)) return "(not present)";
                var text = File.ReadAllText(path);
                // Keeps the end of the file. For example, a 10000-character log with maxBytes 8192
                // keeps its last 8192 characters with "…" in front.
                return text.Length <= maxBytes ? text : "…" + text[^maxBytes..];
            }
            catch { return ""; }
        }

        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _submitted) return;
            if (string.IsNullOrWhiteSpace(DescBox.Text?.Trim()))
            {
                StatusText.Text = "Please describe the problem before submitting.";
                DescBox.Focus();
                return;
            }

            // The button stays disabled while the request runs and is re-enabled on each failure
            // path, so the user can retry.
            BtnSubmit.IsEnabled = false;
            StatusText.Text = "Sending…";

            try
            {
                var json = JsonSerializer.Serialize(BuildPayload(MainWindow.AUTH_TOKEN));
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await _http.PostAsync("https://api.helpdesk.example/support/submit", content);

                // On a non-success status the form stays editable and _submitted stays false.
                if (!resp.IsSuccessStatusCode)
                {
                    StatusText.Text = $"Couldn't send the report (server returned {(int)resp.StatusCode}). " +
                                      "Please try again later, or email support@helpdesk.example.";
                    BtnSubmit.IsEnabled = true;
                    return;
                }

                // A body with no recognisable id gives null, and the plain thanks message is
                // shown.
                string? id = ExtractId(await resp.Content.ReadAsStringAsync());
                _submitted = true;
                StatusText.Text = id != null
                    ? $"Thanks — your report was received. Reference: {id} (quote it if you email us)."
                    : "Thanks — your report was received.";
                LockForm();
            }
            catch
            {
                // Reached for any exception in the try, including payload building, serialisation
                // and network errors.
                StatusText.Text = "Couldn't reach the server. Check your connection and try again, " +
                                  "or email support@helpdesk.example.";
                BtnSubmit.IsEnabled = true;
            }
        }

        /// <summary>Pull a ticket/reference id out of the response, whatever shape the
        /// server uses; falls back to null (the caller handles that case).</summary>
        private static string? ExtractId(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body, SecurityHelper.SafeJsonDocOptions);
                // A root that is not a JSON object, such as an array, gives no id.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                // Keys are tried in order, and the first one with a non-null value wins. For
                // example, {"ticket": 42} returns "42" from ToString because the value is a
                // number.
                foreach (var key in new[] { "id", "ticket", "ticket_id", "report_id", "reference", "ref" })
                {
                    if (doc.RootElement.TryGetProperty(key, out var el) && el.ValueKind != JsonValueKind.Null)
                        return el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
                }
            }
            catch { }
            // Reached when no key matched or when parsing threw.
            return null;
        }

        /// <summary>After a successful send, make the form read-only so the same report
        /// can't be sent twice by accident — close and start a new one instead.</summary>
        private void LockForm()
        {
            // Disabling the inputs fixes the sent content, and hiding BtnSubmit adds a second
            // guard alongside _submitted.
            DescBox.IsEnabled = false;
            EmailBox.IsEnabled = false;
            ChkCrashLog.IsEnabled = false;
            ChkGuardianLog.IsEnabled = false;
            ChkSysInfo.IsEnabled = false;
            BtnSubmit.Visibility = Visibility.Collapsed;
            BtnClose.Content = "Done";
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
