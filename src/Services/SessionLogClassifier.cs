/*
 * Turns one guardian action log line into a SessionFact by stripping a leading bracketed stamp,
 * matching the message against fixed ordinal prefixes in a set order, and pulling counts out with
 * small regexes. Each prefix branch picks a SessionFactKind and fills A, B, C, Timer, Skipped or
 * Service from the text, and a count whose pattern is absent reads as 0. Lines that match no
 * branch, or whose content a branch rejects, yield the default fact.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TelneVia.Services;

/// <summary>
/// One guardian action log line reduced to a fact the session rollup can count.
/// Classification is pure string matching over text the guardian already writes.
/// </summary>
internal readonly record struct SessionFact(SessionFactKind Kind, int A = 0, int B = 0,
    int C = 0, bool Timer = false, int Skipped = 0, string? Service = null);

/// <summary>
/// Nothing is kept between calls beyond the compiled stamp pattern, so each line is classified on
/// its own.
/// </summary>
internal static class SessionLogClassifier
{
    /// <summary>The service names a "stopped service" line may name.</summary>
    internal static IReadOnlyList<string> KnownServices => GuardianService.BloatServices;

    /// <summary>
    /// <paramref name="line"/> is one <c>[timestamp] message</c>; the stamp is stripped
    /// before the message prefixes are matched.
    /// </summary>
    public static SessionFact Classify(string line)
    {
        if (string.IsNullOrEmpty(line)) return default;
        // Only the first stamp match is removed, and the pattern is anchored, so a bracketed run
        // later in the message stays; "[x] ── Guardian cycle complete" becomes "── Guardian cycle
        // complete", with TrimStart removing any spaces the pattern left.
        var m = Stamp.Replace(line, "", 1).TrimStart();

        // ── cycle heartbeat ──────────────────────────────────────────────────────
        if (m.StartsWith("── Guardian cycle started", StringComparison.Ordinal))
            return new(m.Contains("Free: detection only", StringComparison.Ordinal)
                ? SessionFactKind.CycleStartedDetectionOnly : SessionFactKind.CycleStarted);
        if (m.StartsWith("── Guardian cycle complete", StringComparison.Ordinal))
            return new(SessionFactKind.CycleComplete);

        // ── EmulatorManager ──────────────────────────────────────────────────────
        if (m.StartsWith("③④ Emulator priority: ", StringComparison.Ordinal))
        {
            // Each of the three counts is searched for separately in the remainder, so any may be
            // missing: "elevated 2 to High, 1 already High" gives A=2, B=1, C=0.
            var r = m["③④ Emulator priority: ".Length..];
            return new(SessionFactKind.EmulatorPriority,
                A: Num(r, @"elevated (\d+) to High"),
                B: Num(r, @"(\d+) already High"),
                C: Num(r, @"(\d+) refused by Windows"));
        }
        if (m.StartsWith("③④ Reverted ", StringComparison.Ordinal))
            return new(SessionFactKind.EmulatorReverted, A: Num(m, @"Reverted (\d+) emulator"));

        // ── NativeOptimizer ──────────────────────────────────────────────────────
        if (m.StartsWith("Native: ", StringComparison.Ordinal))
        {
            var r = m["Native: ".Length..];
            // Skipped and refused are read once here and shared by the applied and maintained
            // branches; Regex.Escape keeps the phrase's colon and spaces literal.
            var skipped = Num(r, @"(\d+) " + Regex.Escape("skipped: protected title"));
            var refused = Num(r, @"refused by Windows for (\d+)");
            if (r.StartsWith("Native optimizations applied: ", StringComparison.Ordinal))
                return new(SessionFactKind.NativeApplied,
                    A: Num(r, @"io_high=(\d+)"), B: Num(r, @"unthrottled=(\d+)"),
                    C: refused, Timer: r.Contains("timer=0.5ms", StringComparison.Ordinal),
                    Skipped: skipped);
            if (r.StartsWith("Native optimizations: maintained", StringComparison.Ordinal))
                return new(SessionFactKind.NativeMaintained, C: refused, Skipped: skipped);
            if (r.StartsWith("Native optimizations reverted", StringComparison.Ordinal))
                return new(SessionFactKind.NativeReverted, A: Num(r, @"(\d+) bloatware process"),
                    Timer: r.Contains("timer kept", StringComparison.Ordinal));
            // A "Native: " line with any other sub-prefix ends here with the default fact instead
            // of reaching the later branches.
            return default;
        }

        // ── Closer ───────────────────────────────────────────────────────────────
        if (m.StartsWith("⑥ Killed ", StringComparison.Ordinal))
            return new(SessionFactKind.BloatClosed, A: Num(m, @"Killed (\d+) bloatware"));
        // Killed lines and listed-apps lines both report BloatClosed, so the rollup counts them as
        // one kind; only the count pattern differs.
        if (m.StartsWith("⑥ Listed apps: ", StringComparison.Ordinal))
            return new(SessionFactKind.BloatClosed, A: Num(m, @"Listed apps: closed (\d+)"));

        // ── GuardianService ──────────────────────────────────────────────────────
        if (m.StartsWith("⑨ Stopped service: ", StringComparison.Ordinal))
        {
            var name = m["⑨ Stopped service: ".Length..].Trim();
            // Only services from the known list are counted.
            var hit = KnownServices.FirstOrDefault(s => s.Equals(name, StringComparison.OrdinalIgnoreCase));
            // The fact carries the service name as spelled in the known list, not the log's
            // casing; a name outside the list gives the default fact.
            return hit != null ? new(SessionFactKind.ServiceStopped, Service: hit) : default;
        }
        if (m.StartsWith("⑨ Restarted ", StringComparison.Ordinal)
            && m.Contains("gaming ended", StringComparison.Ordinal))
            return new(SessionFactKind.ServicesRestarted,
                A: Num(m, @"Restarted (\d+) service"));

        // ── ProcessRuleEngine ────────────────────────────────────────────────────
        if (m.StartsWith("⑫ App priority: demoted ", StringComparison.Ordinal))
            return new(SessionFactKind.AppsDemoted, A: Num(m, @"demoted (\d+) background"));
        if (m.StartsWith("⑫ App priority: restored ", StringComparison.Ordinal))
            return new(SessionFactKind.AppsRestored, A: Num(m, @"restored (\d+) background"));
        // Lowered and holding counts are added together, so "lowered 3, holding 2" gives A=5; \b
        // stops either word matching inside a longer word.
        if (m.StartsWith("⑫ Background apps: ", StringComparison.Ordinal))
            return new(SessionFactKind.AppsDemoted,
                A: Num(m, @"\blowered (\d+)") + Num(m, @"\bholding (\d+)"));
        // This prefix differs from the one above only in the character after "apps", so the two
        // branches never both match.
        if (m.StartsWith("⑫ Background apps (", StringComparison.Ordinal))
            return new(SessionFactKind.AppsPutBack, A: Num(m, @"\bput back (\d+)"));

        if (m.StartsWith("⑭ Process rules applied to ", StringComparison.Ordinal))
            return new(SessionFactKind.RulesApplied, A: Num(m, @"applied to (\d+) process"));
        // Each such line stands for a single refused rule, hence Skipped=1 with no count parsed.
        if (m.StartsWith("⑭ Process rule for ", StringComparison.Ordinal)
            && m.Contains("skipped: protected title", StringComparison.Ordinal))
            return new(SessionFactKind.RuleRefused, Skipped: 1);

        // ── AutoUpdater ──────────────────────────────────────────────────────────
        if (m.StartsWith("⑳ Auto-update: waiting", StringComparison.Ordinal)
            || m.StartsWith("⑳ Auto-update: holding off", StringComparison.Ordinal))
            return new(SessionFactKind.UpdateWaited);

        return default;
    }

    private static int Num(string s, string pattern)
    {
        var m = Regex.Match(s, pattern);
        // Only group 1 of the first match is read; a failed match, or a digit run the parse
        // rejects, such as one too large for int, yields 0.
        return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None,
            CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>
    /// A leading "[...]" holding no closing bracket, plus at most one following whitespace
    /// character.
    /// </summary>
    private static readonly Regex Stamp = new(@"^\[[^\]]*\]\s?", RegexOptions.Compiled);
}
