using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelneVia.Services;

/// <summary>
/// The rules behind the “Send feedback” window: who may ask for support, what a draft needs
/// before it is sent, the exact wire body, and how the server's answer (or a failed request)
/// becomes Sent, Not sent or couldn't-confirm. Nothing here touches the network.
/// </summary>
internal static class FeedbackRules
{
    private const string SupportAddress = "support@helpdesk.example";

    private const string UnconfirmedMessage =
        "We couldn't confirm this arrived. If you added an email and no acknowledgement reaches you, email " +
        SupportAddress + " — sending it again may file it twice.";

    private static readonly Regex EmailShape = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

    /// <summary>Personal support is part of a paid plan: only a Pro licence may ask for it.</summary>
    internal static bool CanRequestSupport(bool isPro) => isPro;

    /// <summary>Wire-format <c>kind</c> for a <see cref="FeedbackKind"/>.</summary>
    internal static string WireKind(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Feature => "feature",
        FeedbackKind.Feedback => "feedback",
        FeedbackKind.Support => "support",
        _ => "bug",
    };

    /// <summary>The words the form uses for a wire kind; an unknown kind reads “Report”.</summary>
    internal static string KindLabel(string wireKind) => (wireKind ?? "").Trim().ToLowerInvariant() switch
    {
        "bug" => "Bug report",
        "feature" => "Feature request",
        "feedback" => "Feedback",
        "support" => "Support request",
        _ => "Report",
    };

    /// <summary>Where a sent report stands, in the form's words. A state this build doesn't know
    /// is shown as a dash rather than guessed.</summary>
    internal static string StatusLabel(ReportStatus status)
    {
        if (!status.Found) return "Not found";
        string version = (status.Version ?? "").Trim();
        return (status.State ?? "").Trim().ToLowerInvariant() switch
        {
            "received" => "Received",
            "in_progress" => "Being looked at",
            "planned" => "Planned",
            "fixed" => version.Length > 0 ? "Fixed in version " + version : "Fixed",
            "not_planned" => "Not planned",
            "answered" => "Answered",
            "closed" => "Closed",
            _ => "—",
        };
    }

    /// <summary>
    /// Null when the draft may be sent, else the sentence that says what to change. A support
    /// request needs a paid plan and a reply address; any email given must look like one.
    /// </summary>
    internal static string? Validate(FeedbackDraft draft, bool isPaid)
    {
        if (draft.Kind == FeedbackKind.Support && !isPaid)
            return "Support requests are part of a paid plan. Send it as feedback, or see plans.";
        if ((draft.Description ?? "").Trim().Length == 0)
            return draft.Kind == FeedbackKind.Bug
                ? "Please describe what happened before sending."
                : "Please write a few words in the box above before sending.";
        string email = (draft.Email ?? "").Trim();
        if (draft.Kind == FeedbackKind.Support && email.Length == 0)
            return "Please add the email address we should reply to.";
        if (email.Length > 0 && !EmailShape.IsMatch(email))
            return "That email address doesn't look complete. Check it, or leave it blank.";
        return null;
    }

    /// <summary>
    /// The one body for both the preview and the send. The bug fields go only with a bug report
    /// and only when filled in; the email only when given; PC details and the (already scrubbed)
    /// crash-log tail only when their boxes are ticked.
    /// </summary>
    internal static Dictionary<string, object?> BuildPayload(
        FeedbackDraft draft, FeedbackDiagnostics diag, string? crashTail, string token, string version)
    {
        var payload = new Dictionary<string, object?>
        {
            ["auth_token"] = token,
            ["kind"] = WireKind(draft.Kind),
            ["app_version"] = version,
            ["description"] = (draft.Description ?? "").Trim(),
        };
        if (draft.Kind == FeedbackKind.Bug)
        {
            AddIfFilled(payload, "steps", draft.Steps);
            AddIfFilled(payload, "expected", draft.Expected);
            AddIfFilled(payload, "actual", draft.Actual);
        }
        AddIfFilled(payload, "email", draft.Email);
        if (draft.IncludeDiagnostics) payload["diagnostics"] = diag.Wire();
        if (draft.Kind == FeedbackKind.Bug && draft.IncludeCrashLog && crashTail != null)
            payload["crash_log"] = crashTail;
        return payload;
    }

    private static void AddIfFilled(Dictionary<string, object?> payload, string key, string? value)
    {
        var v = (value ?? "").Trim();
        if (v.Length > 0) payload[key] = v;
    }

    /// <summary>
    /// Reads the submit answer. A 2xx with <c>{"ok":true,"ref":…,"token":…}</c> is Sent; a 2xx
    /// that isn't our envelope, and a 500/502/504 (the server may have filed it before failing),
    /// can't be confirmed; every refusal is Not sent with a sentence saying why.
    /// </summary>
    internal static SubmitResult Interpret(int httpStatus, string body)
    {
        if (httpStatus is >= 200 and < 300)
        {
            try
            {
                SecurityHelper.ValidateJsonSize(body);
                using var doc = JsonDocument.Parse(body ?? "", SecurityHelper.SafeJsonDocOptions);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out var ok))
                {
                    if (ok.ValueKind == JsonValueKind.True)
                        return new SubmitResult(SendState.Sent, Text(root, "ref"), Text(root, "token"), "");
                    if (ok.ValueKind == JsonValueKind.False)
                        return NotSent("our server turned the report down. Try again later, or email " + SupportAddress + ".");
                }
            }
            catch { }
            return new SubmitResult(SendState.Unconfirmed, null, null, UnconfirmedMessage);
        }

        return httpStatus switch
        {
            400 or 422 => NotSent("our server found the report incomplete. Check the description and the email address, then send again."),
            413 => NotSent("the report is too large. Shorten it, or untick the crash log, then send again."),
            401 or 403 => NotSent("our server didn't accept this copy of the app. Updating it usually fixes this, or email " + SupportAddress + "."),
            429 => NotSent("this PC has sent several reports in a short time. Wait a few minutes, then send again."),
            503 => NotSent("our report inbox is paused for a moment, so nothing was filed. Try again later, or email " + SupportAddress + "."),
            500 or 502 or 504 => new SubmitResult(SendState.Unconfirmed, null, null, UnconfirmedMessage),
            _ => NotSent($"our server answered with an error (HTTP {httpStatus}). Try again later, or email " + SupportAddress + "."),
        };
    }

    /// <summary>
    /// A request that failed before the server could have read it (no name, no connection, no
    /// secure channel) is Not sent; a timeout or a reply cut short may have been filed, so it
    /// can't be confirmed.
    /// </summary>
    internal static SubmitResult FromException(Exception ex)
    {
        if (ex is HttpRequestException h && h.HttpRequestError is HttpRequestError.NameResolutionError
                or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError
                or HttpRequestError.ProxyTunnelError)
            return NotSent("we couldn't reach our server. Check your connection and try again, or email " + SupportAddress + ".");
        if (ex is HttpRequestException or OperationCanceledException)
            return new SubmitResult(SendState.Unconfirmed, null, null, UnconfirmedMessage);
        return NotSent(SecurityHelper.SanitizeError(ex) + ". Try again, or email " + SupportAddress + ".");
    }

    private static SubmitResult NotSent(string why) => new(SendState.NotSent, null, null, "Not sent: " + why);

    private static string? Text(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String) return null;
        var s = (p.GetString() ?? "").Trim();
        return s.Length > 0 ? s : null;
    }
}
