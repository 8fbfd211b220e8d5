using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TelneVia.Services;

/// <summary>
/// Talks to the support server for the “Send feedback” window: files one report, and asks where
/// earlier reports from this PC stand. What the answers mean is decided in
/// <see cref="FeedbackRules"/>; this class only carries the requests.
/// </summary>
internal static class FeedbackService
{
    private const string SubmitUrl = "https://api.helpdesk.example/support/submit";
    private const string StatusUrl = "https://api.helpdesk.example/support/status";

    // One shared client; the 1 MiB cap bounds memory however large the reply is.
    private static readonly HttpClient _http = SecurityHelper.CreateApiHttpClient(15, maxResponseBytes: 1L << 20);

    /// <summary>Posts the payload as JSON. Never throws: a failed request becomes a result.</summary>
    internal static async Task<SubmitResult> SubmitAsync(Dictionary<string, object?> payload)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(SubmitUrl, content).ConfigureAwait(false);
            string body = "";
            // A body that can't be read leaves a 2xx unconfirmed rather than failing the send.
            try { body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { }
            return FeedbackRules.Interpret((int)resp.StatusCode, body);
        }
        catch (Exception ex)
        {
            return FeedbackRules.FromException(ex);
        }
    }

    /// <summary>
    /// Asks about every stored report in one request, each with the status token that proves
    /// this PC sent it. Anything short of a well-formed answer is CouldNotCheck; only the
    /// references that were asked about come back, each once.
    /// </summary>
    internal static async Task<StatusCheckResult> CheckStatusAsync(IReadOnlyList<StoredReport> reports, string token)
    {
        var none = new StatusCheckResult(StatusCheckOutcome.CouldNotCheck, Array.Empty<ReportStatus>());
        if (reports.Count == 0) return new StatusCheckResult(StatusCheckOutcome.Checked, Array.Empty<ReportStatus>());
        try
        {
            var request = new Dictionary<string, object>
            {
                ["auth_token"] = token,
                ["reports"] = reports.Select(r => new Dictionary<string, string> { ["ref"] = r.Ref, ["token"] = r.Token }).ToList(),
            };
            using var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(StatusUrl, content).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return none;
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            SecurityHelper.ValidateJsonSize(body);
            using var doc = JsonDocument.Parse(body, SecurityHelper.SafeJsonDocOptions);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True
                || !root.TryGetProperty("reports", out var list) || list.ValueKind != JsonValueKind.Array)
                return none;

            var asked = reports.GroupBy(r => r.Ref, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<ReportStatus>();
            foreach (var el in list.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                var reference = Text(el, "ref");
                if (!asked.TryGetValue(reference, out var stored) || !seen.Add(reference)) continue;
                bool found = el.TryGetProperty("found", out var f) && f.ValueKind == JsonValueKind.True;
                // A reply without a kind keeps the kind this PC stored when it sent the report.
                var kind = Text(el, "kind");
                result.Add(new ReportStatus(reference, found, kind.Length > 0 ? kind : stored.Kind, Text(el, "state"),
                    Text(el, "version"), Text(el, "note")));
            }
            return new StatusCheckResult(StatusCheckOutcome.Checked, result);
        }
        catch
        {
            return none;
        }
    }

    private static string Text(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "").Trim() : "";
}
