/*
 * Shows one crash report for consent. On load it fills the heading, explanation, list of included
 * items and privacy note from Describe, and renders the whole report as indented JSON that can be
 * toggled into view. One button sends the report once, one sets the reporting mode to always and
 * then sends, and one sets it to never and closes without sending. Sending goes through
 * SendAndClose, which sets DialogResult true, while declining sets it false. Each click handler
 * does nothing until the window has loaded.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>
/// Asks, after a problem in the last session, whether to send the crash report, and spells out exactly what would be
/// sent before anything moves.
/// </summary>
public partial class CrashConsentWindow : Window
{
    private readonly CrashReport _report;
    /// <summary>
    /// Whether the JSON panel is showing; it starts false and each click of the view button flips
    /// it.
    /// </summary>
    private bool _jsonShown;

    /// <summary>
    /// Shared by every window instance: indented output, and null properties left out so the shown
    /// JSON lists only the fields this report actually carries.
    /// </summary>
    private static readonly JsonSerializerOptions _display = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public CrashConsentWindow(CrashReport report)
    {
        InitializeComponent();
        _report = report;

        // Cap the height to the monitor's work area so a long report never pushes the buttons off the screen.
        MaxHeight = System.Math.Max(MinHeight, SystemParameters.WorkArea.Height - 24);
        Loaded += (_, _) => Populate();
    }

    private void Populate()
    {
        var (head, body, contains, never) = Describe(_report);
        HeadText.Text = head;
        BodyText.Text = body;
        ContainsList.ItemsSource = contains;
        NeverText.Text = never;
        ReportIdText.Text = $"Report ID {_report.ReportId} · your IP is never stored (discarded on receipt). " +
                            "To have this report deleted later, email legal@vendor.example and quote the ID.";

        // If serialization throws, a placeholder is shown so the dialog still opens and its
        // buttons still work.
        try { JsonBox.Text = JsonSerializer.Serialize(_report, _display); }
        catch { JsonBox.Text = "(could not render the report)"; }
    }

    /// <summary>
    /// Maps a report to display text without touching the window. Kind picks the heading, and any
    /// kind not matched, including null, falls to the crash wording.
    /// </summary>
    internal static (string head, string body, List<string> contains, string never) Describe(CrashReport report)
    {
        string head, body;
        switch (report.Kind)
        {
            case "unclean_exit":
                (head, body) = ("BRUTAL didn't shut down cleanly last session.", "It could be a crash, a force-close or a power cut — no error details were captured.");
                break;
            case "hang":
                (head, body) = ("BRUTAL stopped responding last session.", "The app froze. Below is what it recorded.");
                break;
            case "error":
                (head, body) = ("BRUTAL hit a problem last session and prepared a report.", "The app recorded an error it recovered from.");
                break;
            default:
                (head, body) = ("BRUTAL hit a problem last session and prepared a report.", "The app crashed, and Windows or the app’s crash log recorded it.");
                break;
        }

        // Only the app version and system summary are always listed. For example, an "error"
        // report with an exception but no breadcrumbs and no log tail yields three items: the
        // error, the version and the system summary.
        var contains = new List<string>();
        if (report.Kind == "unclean_exit") contains.Add("That the last session ended unexpectedly");
        if (report.Exception != null) contains.Add("What crashed — the error and where in the code");
        if (report.Dump != null) contains.Add("That Windows saved a crash dump — its details, never the file");
        contains.Add("The app version");
        contains.Add("Your Windows version and a hardware summary (tier, GPU maker, cores, RAM)");
        bool hasTrail = report.Breadcrumbs is { Count: > 0 };
        bool hasLog = !string.IsNullOrEmpty(report.LogTail);
        if (hasTrail) contains.Add("Your recent in-app actions");
        if (hasLog) contains.Add("The tail of the app’s own crash log");

        // The scrubbing sentence is added only when a log tail, breadcrumbs or an exception is
        // present.
        var never = hasLog || hasTrail || report.Exception != null
            ? "Built to contain nothing that identifies you — no account, no machine ID, no IP. File paths, usernames and machine names are scrubbed before it is built."
            : "Built to contain nothing that identifies you — no account, no machine ID, no IP.";
        return (head, body, contains, never);
    }

    private void ViewReport_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks that arrive before Loaded has fired.
        if (!IsLoaded) return;
        _jsonShown = !_jsonShown;
        JsonPanel.Visibility = _jsonShown ? Visibility.Visible : Visibility.Collapsed;
        BtnView.Content = _jsonShown ? "Hide the report" : "View the exact report";
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        SendAndClose();
    }

    private void AlwaysSend_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // The mode is changed first, and this report is still sent now.
        CrashReporter.SetMode(CrashReportMode.Always);
        SendAndClose();
    }

    private void Never_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        CrashReporter.SetMode(CrashReportMode.Never);
        // A false result tells the caller that this report was declined.
        DialogResult = false;
        Close();
    }

    private void SendAndClose()
    {
        // Sends only the report that was shown, then reports acceptance to the caller.
        CrashReporter.SendConsented(_report);
        DialogResult = true;
        Close();
    }
}
