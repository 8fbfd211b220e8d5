using System.Net.Http;
using TelneVia.Models;
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class CrashReportScrubberTests
{
    [Fact]
    public void ScrubTakesOutKeysEmailsUserPathsTokensAndAddressesAndKeepsTheRest()
    {
        // The machine name is read at run time, so the check that it is removed holds on whatever
        // host runs the test.
        string pc = Environment.MachineName;
        string raw = @"System.IO.IOException: Access denied to C:\Users\Jane.Doe\AppData\Local\x.json on " + pc + "\n" +
                     "key free_Ab12Cd34 from jane.doe@example.com at 192.168.1.20 and fe80::1c2d:3e4f:5a6b:7c8d\n" +
                     "Authorization: Bearer abcDEF123456789xyz; api_key=sk_live_123456; {\"token\":\"deadbeefcafe\"}\n" +
                     "at TelneVia.Services.RegistryOptimizer.PowerIndex(sub_processor) Version=4.0.0.0 12:30:45";

        string s = CrashReportScrubber.Scrub(raw);

        foreach (var secret in new[] { "Jane.Doe", "Ab12Cd34", "jane.doe@", "192.168.1.20", "fe80::", "abcDEF123456789xyz", "sk_live", "deadbeefcafe", pc })
            Assert.DoesNotContain(secret, s);
        // Only the user folder name becomes an ellipsis, so the rest of the path still shows where
        // the failure was.
        Assert.Contains(@"C:\Users\…\AppData", s);
        // The prefix before the underscore stays; only the part after it is replaced.
        Assert.Contains("free_[licence key]", s);
        Assert.Contains("[email]", s);
        // What says what went wrong stays.
        foreach (var kept in new[] { "System.IO.IOException", "sub_processor", "Version=4.0.0.0", "12:30:45" })
            Assert.Contains(kept, s);
    }
}

public class FeedbackRulesTests
{
    /// <summary>
    /// Defaults give no email, an empty expected field, diagnostics off and crash log on.
    /// </summary>
    private static FeedbackDraft Draft(FeedbackKind kind, string desc = "Boost froze", string email = "") =>
        new(kind, desc, "1. Open Boost", "", "It froze", email, IncludeDiagnostics: false, IncludeCrashLog: true);

    [Fact]
    public void SupportNeedsAPaidPlanAndAReplyAddressAndEveryDraftNeedsWords()
    {
        Assert.False(FeedbackRules.CanRequestSupport(false));
        Assert.True(FeedbackRules.CanRequestSupport(true));
        Assert.Contains("paid plan", FeedbackRules.Validate(Draft(FeedbackKind.Support, email: "a@b.co"), isPaid: false));
        Assert.Contains("email", FeedbackRules.Validate(Draft(FeedbackKind.Support), isPaid: true));
        Assert.Null(FeedbackRules.Validate(Draft(FeedbackKind.Support, email: "a@b.co"), isPaid: true));
        // A description of only whitespace counts as empty.
        Assert.NotNull(FeedbackRules.Validate(Draft(FeedbackKind.Feature, desc: "  "), isPaid: true));
        // Email is optional for a bug, but a malformed address is still refused.
        Assert.NotNull(FeedbackRules.Validate(Draft(FeedbackKind.Bug, email: "not-an-address"), isPaid: false));
        Assert.Null(FeedbackRules.Validate(Draft(FeedbackKind.Bug), isPaid: false));
    }

    [Fact]
    public void PayloadCarriesOnlyWhatTheFormSends()
    {
        var diag = new FeedbackDiagnostics("8.6.0", "Website", "Windows 11 (build 26100)", "HIGH", "Free");
        // A bug draft with a blank email and diagnostics off leaves those keys out, and the empty
        // expected field is dropped too.
        var bug = FeedbackRules.BuildPayload(Draft(FeedbackKind.Bug), diag, "tail", "tok", "8.6.0");
        Assert.Equal("bug", bug["kind"]);
        Assert.Equal("It froze", bug["actual"]);
        Assert.Equal("tail", bug["crash_log"]);
        Assert.False(bug.ContainsKey("expected") || bug.ContainsKey("email") || bug.ContainsKey("diagnostics"));

        // The email is trimmed. A feature omits steps and crash log even though the draft has
        // steps and IncludeCrashLog is true.
        var feature = FeedbackRules.BuildPayload(Draft(FeedbackKind.Feature, email: " a@b.co ") with { IncludeDiagnostics = true },
            diag, "tail", "tok", "8.6.0");
        Assert.Equal("a@b.co", feature["email"]);
        Assert.NotNull(feature["diagnostics"]);
        Assert.False(feature.ContainsKey("steps") || feature.ContainsKey("crash_log"));
    }

    [Fact]
    public void ServerAnswersAndFailuresBecomeSentNotSentOrUnconfirmed()
    {
        // Only a 2xx carrying a JSON envelope with ok true counts as Sent; the ref and token are
        // taken from that envelope.
        var ok = FeedbackRules.Interpret(200, "{\"ok\":true,\"ref\":\"BRUT-1042\",\"token\":\"abc\"}");
        Assert.Equal((SendState.Sent, "BRUT-1042", "abc"), (ok.State, ok.Reference, ok.StatusToken));
        // A 2xx that isn't our envelope (a captive portal page) can't be confirmed.
        Assert.Equal(SendState.Unconfirmed, FeedbackRules.Interpret(200, "<html>").State);
        Assert.Equal(SendState.NotSent, FeedbackRules.Interpret(200, "{\"ok\":false}").State);
        var paused = FeedbackRules.Interpret(503, "{\"ok\":false,\"code\":\"intake_unavailable\"}");
        Assert.Equal(SendState.NotSent, paused.State);
        Assert.StartsWith("Not sent:", paused.Message);
        Assert.Contains("several reports", FeedbackRules.Interpret(429, "").Message);
        // A bare 502 is not read as a refusal, since the report may still have arrived.
        Assert.Equal(SendState.Unconfirmed, FeedbackRules.Interpret(502, "").State);

        // A connection error means nothing was sent, so NotSent; a cancellation may come after the
        // body left, so it stays Unconfirmed.
        Assert.Equal(SendState.NotSent, FeedbackRules.FromException(
            new HttpRequestException(HttpRequestError.ConnectionError, "refused")).State);
        Assert.Equal(SendState.Unconfirmed, FeedbackRules.FromException(new TaskCanceledException()).State);
    }

    [Fact]
    public void LabelsFollowTheWireKindAndTheReportState()
    {
        Assert.Equal("Support request", FeedbackRules.KindLabel(FeedbackRules.WireKind(FeedbackKind.Support)));
        Assert.Equal("Fixed in version 8.6.0", FeedbackRules.StatusLabel(new ReportStatus("R", true, "bug", "fixed", "8.6.0", "")));
        Assert.Equal("Not planned", FeedbackRules.StatusLabel(new ReportStatus("R", true, "feature", "not_planned", "", "")));
        // An unknown status maps to a dash rather than failing.
        Assert.Equal("—", FeedbackRules.StatusLabel(new ReportStatus("R", true, "bug", "something_new", "", "")));
    }
}

public class ExportImportTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so parallel tests never share module files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "export-import-" + Guid.NewGuid().ToString("N"));

    public ExportImportTests() => Directory.CreateDirectory(_dir);
    /// <summary>
    /// Cleanup errors are swallowed so a locked file cannot fail a passing test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    [Fact]
    public void ExportThenImportCarriesTheAppliedModulesAndFreeSkipsTheProOnes()
    {
        // A record on disk is what makes a module applied; these hold no signed record, so no
        // setting is read back.
        foreach (int m in new[] { 5, 11, 19 }) File.WriteAllText(Path.Combine(_dir, $"module_{m}.json"), "{}");
        // MachineId is set only to prove the export leaves it out.
        var sys = new SystemInfo { CpuName = "Ryzen 7", GpuName = "RTX 4070", Tier = HardwareTier.HIGH, MachineId = "secret-id" };
        var svc = new ExportImportService(new RegistryOptimizer(_dir), sys, "8.6.0", "valorant");

        string json = svc.ExportToJson();
        Assert.DoesNotContain("secret-id", json);
        var data = svc.ImportFromJson(json);

        Assert.NotNull(data);
        Assert.Equal(new[] { 5, 11, 19 }, data!.AppliedModules);
        Assert.Equal(("8.6.0", "valorant", "Ryzen 7", "HIGH"), (data.AppVersion, data.ActiveGameProfile, data.SystemInfo.CpuName, data.HardwareTier));
        // With isPro false only module 5 survives, so 11 and 19 count as Pro-only here.
        Assert.Equal(new[] { 5 }, ExportImportService.ModulesToApply(data.AppliedModules, isPro: false));
        Assert.Equal(new[] { 5, 11, 19 }, ExportImportService.ModulesToApply(data.AppliedModules, isPro: true));
    }

    [Fact]
    public void ImportRefusesAnotherAppsFileAnUnknownModuleAndAnOversizedFile()
    {
        var svc = new ExportImportService(new RegistryOptimizer(_dir), new SystemInfo(), "8.6.0", null);
        Assert.Null(svc.ImportFromJson("{\"name\":\"other app\",\"settings\":{}}"));
        Assert.Null(svc.ImportFromJson("not json"));
        // One unknown module id rejects the whole file instead of being skipped.
        Assert.Null(svc.ImportFromJson("{\"AppVersion\":\"8.6.0\",\"ExportedAt\":\"2025-01-01T00:00:00Z\",\"AppliedModules\":[5,99]}"));
        Assert.NotNull(svc.ImportFromJson("{\"AppVersion\":\"8.6.0\",\"ExportedAt\":\"2025-01-01T00:00:00Z\",\"AppliedModules\":[5]}"));
        // Two MiB of spaces hits the size limit, which throws rather than returning null as
        // malformed content does.
        Assert.Throws<InvalidDataException>(() => svc.ImportFromJson(new string(' ', 2 * 1024 * 1024)));
    }
}
