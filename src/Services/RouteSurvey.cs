using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// One relay's reading of a target, as the survey endpoint reports it. <see cref="State"/> says
/// what the reading means; the median and loss are set only when it is measured, and a no-reply
/// reading carries 100% loss.
/// </summary>
internal readonly record struct SurveyRelay(SurveyState State, double? MedianMs, double? LossPct);

/// <summary>What the survey endpoint said about one target, dated by the endpoint's own age.</summary>
internal sealed class SurveyResult
{
    /// <summary>
    /// The probe count defaults to the survey default when the read body gave no valid count.
    /// </summary>
    internal SurveyResult(string serverIp, DateTime measuredUtc, IReadOnlyDictionary<string, SurveyRelay> relays, int probes = RouteSurvey.Probes)
    {
        ServerIp = serverIp;
        MeasuredUtc = measuredUtc;
        Relays = relays;
        Probes = probes;
    }

    internal string ServerIp { get; }
    internal DateTime MeasuredUtc { get; }
    internal IReadOnlyDictionary<string, SurveyRelay> Relays { get; }
    internal int Probes { get; }

    internal int Asked => Relays.Count;
    internal int Measured => Relays.Values.Count(r => r.State == SurveyState.Measured);
    internal int NoReply => Relays.Values.Count(r => r.State == SurveyState.NoReply);
    internal int Answered => Measured + NoReply;
    /// <summary>Asked but neither measured nor a no-reply.</summary>
    internal int Pending => Asked - Answered;
}

/// <summary>
/// The route survey: relays measure a target server from their side. This holds the wire
/// contract (request bodies, ticket and result parsing, status mapping and rate-limit holds),
/// attaching a result to the relays' survey legs, reading those legs back with freshness rules,
/// and the labels that describe the readings.
/// </summary>
internal static class RouteSurvey
{
    /// <summary>Default probes per target.</summary>
    internal const int Probes = 8;
    /// <summary>Largest relay median accepted as a reading.</summary>
    internal const double MaxMs = 2000.0;

    /// <summary>The failure line shown when the survey could not be asked.</summary>
    internal const string FailureLine = "Couldn't ask the relays to measure this server right now — relays are ranked on their older readings.";

    /// <summary>A ticket is exactly this many lowercase hex characters.</summary>
    internal const int TicketHexLength = 88;
    internal const string NoReplyNote = "got no echo back when it was asked to measure this server, so it's ranked last";
    internal const string NoReplyAllNote = "no relay got an echo back when asked to measure this server, so they are ranked on older readings";
    /// <summary>Nobody answered inside the bounded wait.</summary>
    internal const string NoAnswerLine = "Route survey: no relay had answered in time, so the ranking stands on the relays' older readings.";

    /// <summary>
    /// A leg older than this is not used as evidence. ParseResult also rejects a reported age
    /// beyond this plus 60 seconds.
    /// </summary>
    internal static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan RequestInterval = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan BackgroundBudget = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan RunBudget = TimeSpan.FromSeconds(8);
    /// <summary>How often the bounded wait polls.</summary>
    internal static readonly TimeSpan PollEvery = TimeSpan.FromMilliseconds(800);
    /// <summary>How long a server is not re-asked after a definitive dark answer.</summary>
    internal static readonly TimeSpan DarkBackoff = TimeSpan.FromHours(6);
    /// <summary>The floor of a rate-limit hold; <see cref="LimitedHold"/> never returns less.</summary>
    internal static readonly TimeSpan LimitedBackoff = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan DailyLimitedBackoff = TimeSpan.FromHours(1);
    internal static readonly TimeSpan MaxLimitedBackoff = TimeSpan.FromHours(24);
    /// <summary>Tolerance for a slightly-fast local clock; a reading further in the future than
    /// this, or older than <see cref="MaxAge"/>, is treated as no evidence.</summary>
    internal static readonly TimeSpan ClockSkewAllowance = TimeSpan.FromSeconds(30);

    /// <summary>Accepted — a ticket; Dark — no verified relay here (404); Limited — rate limited
    /// (429, see <see cref="LimitedHold"/>); Failed — anything else.</summary>
    internal enum RequestOutcome { Failed, Accepted, Dark, Limited }

    /// <summary>Whether this target may be surveyed: the same rule as reporting route data.</summary>
    internal static bool MaySurvey(bool ultraEntitled, bool shareRouteIntel, string? ip, int port)
        => RouteEdges.MayReport(ultraEntitled, shareRouteIntel, ip, port);

    /// <summary>The ask's body: the auth token, this machine's id, and the target IP.</summary>
    internal static string RequestBody(string authToken, string machineId, string ip)
        => JsonSerializer.Serialize(new { auth_token = authToken, machine_id = machineId, ip });

    /// <summary>Maps the status code: 2xx → accepted; 404 → dark; 429 → limited; everything else
    /// (5xx, no status) → failed.</summary>
    internal static RequestOutcome OutcomeOf(int? status)
    {
        if (status is >= 200 and <= 299) return RequestOutcome.Accepted;
        return status switch
        {
            404 => RequestOutcome.Dark,
            429 => RequestOutcome.Limited,
            _ => RequestOutcome.Failed
        };
    }

    /// <summary>
    /// The length is checked first, so null and strings of the wrong length fail before any
    /// character scan. Uppercase hex is not accepted.
    /// </summary>
    internal static bool IsTicket(string? s)
        => s is { Length: TicketHexLength } && s.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9');

    /// <summary>
    /// Reads <c>{ "ticket": ..., "cached": true|false }</c>. Only a well-formed ticket is
    /// returned; anything else reads as no answer.
    /// </summary>
    internal static bool TryParseTicket(string? json, out string ticket, out bool cached)
    {
        ticket = ""; cached = false;
        try
        {
            // Null parses as an empty string, which throws and is caught below, so it returns
            // false.
            using var doc = JsonDocument.Parse(json ?? "");
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (!root.TryGetProperty("ticket", out var t) || t.ValueKind != JsonValueKind.String) return false;
            var value = t.GetString();
            if (!IsTicket(value)) return false;
            ticket = value!;
            // Only a literal true counts as cached. A string "true" or the number 1 reads as not
            // cached.
            cached = root.TryGetProperty("cached", out var c) && c.ValueKind == JsonValueKind.True;
            return true;
        }
        catch { return false; }
    }

    /// <summary>The read request's body: the auth token and the ticket.</summary>
    internal static string ReadBody(string authToken, string ticket)
        => JsonSerializer.Serialize(new { auth_token = authToken, ticket });

    /// <summary>
    /// How long a 429 means to back off: the body's <c>retry_after_s</c>, else the
    /// <c>Retry-After</c> header, else a floor by <c>reason</c> (<c>daily</c> gets the longer one).
    /// A hint is capped at <see cref="MaxLimitedBackoff"/> and never below <see cref="LimitedBackoff"/>.
    /// </summary>
    internal static TimeSpan LimitedHold(string? json, string? retryAfterHeader = null)
    {
        string reason = "";
        double? seconds = null;
        try
        {
            // An empty body parses as an empty object, so the header and the floor still apply.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String)
                    reason = r.GetString() ?? "";
                if (root.TryGetProperty("retry_after_s", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetDouble(out var d))
                    seconds = d;
            }
        }
        catch { /* a malformed body still backs off by header/floor */ }
        // The header is read only as an integer number of seconds. An HTTP-date form fails to
        // parse and falls through to the floor.
        if (!seconds.HasValue && double.TryParse(retryAfterHeader, NumberStyles.Integer, CultureInfo.InvariantCulture, out var h))
            seconds = h;
        // Zero, negative, NaN and infinite hints are treated as if no hint was given, so the
        // reason-based floor applies.
        if (seconds is not (> 0) || !double.IsFinite(seconds.Value))
            return reason == "daily" ? DailyLimitedBackoff : LimitedBackoff;
        // The hint is capped before conversion so a huge value cannot overflow TimeSpan. Example:
        // 200000 s becomes 24 h, and 5 s is raised to 60 s.
        var hold = TimeSpan.FromSeconds(Math.Min(seconds.Value, MaxLimitedBackoff.TotalSeconds));
        return hold < LimitedBackoff ? LimitedBackoff : hold;
    }

    /// <summary>Parses a read body: <c>{ age_s, probes, relays: [{ relay_id, state, loss,
    /// median_ms }] }</c>. Garbage → <c>null</c>; a relay with an unrecognised reading is kept
    /// as unanswered.
    /// </summary>
    internal static SurveyResult? ParseResult(string? json, string serverIp, DateTime receivedUtc)
    {
        try
        {
            using var doc = JsonDocument.Parse(json ?? "");
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("age_s", out var age) || age.ValueKind != JsonValueKind.Number) return null;
            var ageS = age.GetDouble();
            // The extra 60 seconds lets an answer that is just older than MaxAge through. Anything
            // beyond that is treated as garbage.
            if (!double.IsFinite(ageS) || ageS < 0 || ageS > MaxAge.TotalSeconds + 60) return null;
            var probes = Probes;
            if (root.TryGetProperty("probes", out var p) && p.ValueKind == JsonValueKind.Number
                && p.TryGetInt32(out var pv) && pv > 0 && pv <= 64) probes = pv;
            if (!root.TryGetProperty("relays", out var arr) || arr.ValueKind != JsonValueKind.Array) return null;
            var relays = new Dictionary<string, SurveyRelay>(StringComparer.Ordinal);
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                if (!item.TryGetProperty("relay_id", out var id) || id.ValueKind != JsonValueKind.String) continue;
                var relayId = id.GetString() ?? "";
                // The first entry for a relay id wins; later duplicates and empty ids are skipped.
                if (relayId.Length == 0 || relays.ContainsKey(relayId)) continue;
                relays[relayId] = ParseRelay(item);
            }
            // The measured time is the receive time minus the reported age.
            return new SurveyResult(serverIp, receivedUtc - TimeSpan.FromSeconds(ageS), relays, probes);
        }
        catch { return null; }
    }

    private static SurveyRelay ParseRelay(JsonElement r)
    {
        var state = r.TryGetProperty("state", out var st) && st.ValueKind == JsonValueKind.String ? st.GetString() ?? "" : "";
        double? loss = r.TryGetProperty("loss", out var l) && l.ValueKind == JsonValueKind.Number ? l.GetDouble() : null;
        // An explicit JSON null counts as absent, which the no-reply rule requires.
        var medianAbsent = !r.TryGetProperty("median_ms", out var m) || m.ValueKind == JsonValueKind.Null;
        double? median = medianAbsent || m.ValueKind != JsonValueKind.Number ? null : m.GetDouble();
        // A measured reading needs a finite median from 0 to MaxMs and a loss under 100. A loss of
        // 100 is possible only as a no-reply.
        if (state == "measured" && median is { } mv && double.IsFinite(mv) && mv >= 0 && mv <= MaxMs
            && loss is { } lv && double.IsFinite(lv) && lv >= 0 && lv < 100)
            return new SurveyRelay(SurveyState.Measured, mv, lv);
        // A no-reply relay has no median and 100% loss.
        if (state == "no_reply" && medianAbsent && loss == 100)
            return new SurveyRelay(SurveyState.NoReply, null, 100);
        // Any other combination counts as not yet answered, which counts toward Pending.
        return new SurveyRelay(SurveyState.Pending, null, null);
    }

    /// <summary>True when every relay asked has answered (measured or no-reply).</summary>
    internal static bool Complete(SurveyResult? r) => r != null && r.Asked > 0 && r.Answered >= r.Asked;

    /// <summary>True when <paramref name="next"/> carries more than <paramref name="current"/>:
    /// a newer measured time (by more than a second) or more answers.</summary>
    internal static bool Improves(SurveyResult? current, SurveyResult next)
        => current == null
           || next.MeasuredUtc > current.MeasuredUtc + TimeSpan.FromSeconds(1)
           || next.Answered > current.Answered;

    /// <summary>
    /// Writes a result onto the relays' survey legs for the result's server. A measured answer
    /// becomes a leg with its median and loss; a no-reply answer becomes a NaN leg with 100% loss.
    /// Relays without an answer keep the legs they had. Returns how many relays were measured.
    /// </summary>
    internal static int Attach(IEnumerable<RelayInfo>? relays, SurveyResult? survey)
    {
        if (relays == null || survey == null || string.IsNullOrEmpty(survey.ServerIp)) return 0;
        int measured = 0;
        foreach (var ri in relays)
        {
            // An id with no answer, or an Unknown answer, leaves the relay's existing leg for this
            // server untouched.
            if (ri == null || !survey.Relays.TryGetValue(ri.Id, out var s)) continue;
            SurveyLeg? leg = s.State == SurveyState.Measured && s.MedianMs is { } ms && s.LossPct is { } loss
                ? new SurveyLeg(ms, loss, survey.MeasuredUtc, survey.Probes)
                : s.State == SurveyState.NoReply
                    ? new SurveyLeg(double.NaN, 100, survey.MeasuredUtc, survey.Probes)
                    : null;
            if (leg is not { } l) continue;
            // A new dictionary replaces the old one rather than mutating it, so anyone holding the
            // previous map keeps seeing it unchanged. Legs for other servers are carried over.
            ri.SurveyLegs = new Dictionary<string, SurveyLeg>(ri.SurveyLegs ?? new(), StringComparer.Ordinal)
            {
                [survey.ServerIp] = l
            };
            if (s.State == SurveyState.Measured) measured++;
        }
        return measured;
    }

    /// <summary>
    /// A relay's stored survey leg for <paramref name="serverIp"/> as a
    /// <see cref="RouteEdges.Reading"/>, or <c>null</c> when there is none, when it is a no-reply
    /// leg or out of range, or when it is older than <see cref="MaxAge"/> or too far in the future.
    /// </summary>
    internal static RouteEdges.Reading? For(RelayInfo? relay, string serverIp, DateTime nowUtc)
    {
        if (relay?.SurveyLegs == null || string.IsNullOrEmpty(serverIp)) return null;
        if (!relay.SurveyLegs.TryGetValue(serverIp, out var l)
            || !double.IsFinite(l.Ms) || l.Ms < 0 || l.Ms > MaxMs) return null;
        var age = nowUtc - l.MeasuredUtc;
        // Future readings within the clock-skew allowance are accepted, and their age is clamped
        // to zero below.
        if (age < -ClockSkewAllowance || age > MaxAge) return null;
        return new RouteEdges.Reading(l.Ms, GpnService.PathEvidence.SurveyFresh,
            age < TimeSpan.Zero ? TimeSpan.Zero : age, RouteStat.Median, l.LossPct);
    }

    /// <summary>True while the relay has a fresh no-reply leg for <paramref name="serverIp"/>.
    /// Same clock rules as <see cref="For"/>.</summary>
    internal static bool NoReplyFresh(RelayInfo? relay, string serverIp, DateTime nowUtc)
    {
        if (relay?.SurveyLegs == null || string.IsNullOrEmpty(serverIp)) return false;
        if (!relay.SurveyLegs.TryGetValue(serverIp, out var l)) return false;
        // A no-reply leg is recognised by its NaN median together with exactly 100% loss, the
        // shape Attach writes.
        if (!double.IsNaN(l.Ms) || l.LossPct != 100) return false;
        var age = nowUtc - l.MeasuredUtc;
        return age >= -ClockSkewAllowance && age <= MaxAge;
    }

    /// <summary>
    /// Whether a reported loss counts as evidence: it must be above 0%, and after rounding to
    /// whole probes (AwayFromZero) the brain's evidenced loss must still be above zero.
    /// </summary>
    internal static bool LossIsEvidence(double? lossPct, int probes = RouteSurvey.Probes)
        => lossPct is { } p && double.IsFinite(p) && p > 0 && probes > 0
           && ConnectionBrain.EvidencedLossPercent(new LatencyStats
           {
               Reachable = true,
               Sent = probes,
               Received = Math.Max(0, probes - (int)Math.Round(p / 100.0 * probes, MidpointRounding.AwayFromZero)),
               LossPercent = p
           }) > 0;

    /// <summary>
    /// Waits for the task at most <paramref name="budget"/>: returns its result, or <c>null</c> when
    /// the budget elapses or the task did not run to completion.
    /// </summary>
    internal static async Task<T?> AwaitBounded<T>(Task<T?> task, TimeSpan budget) where T : class
    {
        if (task == null) return null;
        if (!task.IsCompleted)
        {
            if (budget <= TimeSpan.Zero) return null;
            // WhenAny does not throw for a faulted task. The status check below turns faults and
            // cancellations into null.
            try { await Task.WhenAny(task, Task.Delay(budget)).ConfigureAwait(false); }
            catch { return null; }
        }
        // The task's Result is read only after RanToCompletion, so it cannot block or throw here.
        return task.Status == TaskStatus.RanToCompletion ? task.Result : null;
    }

    /// <summary>"2 min ago" / "37 s ago" — the label's freshness phrase.</summary>
    internal static string AgeWords(TimeSpan age)
    {
        var s = Math.Max(0.0, age.TotalSeconds);
        // Under 2 minutes the age is shown in seconds, so 119 s reads "119 s ago" and 120 s reads
        // "2 min ago". Both are floored.
        return s < 120 ? $"{(int)Math.Floor(s)} s ago" : $"{(int)Math.Floor(s / 60)} min ago";
    }

    /// <summary>
    /// Invariant culture keeps the decimal point fixed across locales. Example: 12.5 shows as
    /// "12.5" and 3.0 as "3".
    /// </summary>
    private static string Pct(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>The relay-measured segment's label: "measured by the relay, 2 min ago, median of 8,
    /// 0% loss". The age and loss parts are left out when not given; a demoted relay gets a note
    /// that it is ranked after relays that didn't lose echoes.
    /// </summary>
    internal static string Label(TimeSpan? age, double? lossPct, bool lossDemoted = false, int probes = Probes)
    {
        var whenPart = age is { } a ? " " + AgeWords(a) : "";
        var lossPart = lossPct is { } lp && double.IsFinite(lp) ? $", {Pct(lp)}% loss" : "";
        var demote = lossDemoted ? ", so it's ranked after relays that didn't lose echoes" : "";
        return $"measured by the relay{whenPart}, median of {probes}{lossPart}{demote}";
    }

    /// <summary>One-line route-survey status: how many relays measured the server, when, how many
    /// got no echo or hadn't answered, and what the ranking stands on.</summary>
    internal static string SummaryLine(SurveyResult r, DateTime nowUtc)
    {
        var age = AgeWords(nowUtc - r.MeasuredUtc);
        var grid = $"(ICMP, median of {r.Probes})";
        var s = new StringBuilder();
        // With nothing measured, the age is left out because no relay measured anything at that
        // time.
        if (r.Measured == 0)
            s.Append($"Route survey: none of the {r.Asked} relays asked had measured {r.ServerIp} {grid} when this run ranked them");
        else
            s.Append($"Route survey: {r.Measured} of {r.Asked} relays measured {r.ServerIp} from their side {age} {grid}");
        s.Append('.');
        if (r.NoReply > 0)
            s.Append(r.NoReply == 1 ? " 1 got no echo back from it." : $" {r.NoReply} got no echo back from it.");
        if (r.Pending > 0)
            s.Append(r.Pending == 1 ? " 1 hadn't answered yet." : $" {r.Pending} hadn't answered yet.");
        // Pending and no-reply relays both fall back to older readings, so this fires whenever any
        // relay asked was not measured.
        if (r.Measured < r.Asked)
            s.Append(r.Measured == 0 ? " The ranking stands on the relays' older readings." : " Partial: those are ranked on their older readings.");
        return s.ToString();
    }
}
