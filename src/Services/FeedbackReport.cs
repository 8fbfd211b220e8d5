using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Everything the user has typed into the “Send feedback” form, before any of it leaves the PC.
/// </summary>
internal sealed record FeedbackDraft(
    FeedbackKind Kind,
    string Description,
    string Steps,
    string Expected,
    string Actual,
    string Email,
    bool IncludeDiagnostics,
    bool IncludeCrashLog);

/// <summary>
/// The small, non-identifying picture of this PC that makes a report useful — which build it
/// came from, what Windows it is on, the hardware tier the optimizer detected, and which tier of
/// the licence is in use. Deliberately nothing about the machine itself (no name, serial, user or IP);
/// <see cref="Lines"/> is what the person reads before ticking the box to send it.
/// </summary>
internal sealed record FeedbackDiagnostics(
    string AppVersion,
    string Edition,
    string Windows,
    string HardwareTier,
    string LicenceTier)
{
    /// <summary>One line per fact, in the order the form shows them.</summary>
    public IReadOnlyList<string> Lines() =>
    [
        "App version: " + AppVersion,
        "Edition: " + Edition,
        "Windows: " + Windows,
        "Hardware tier: " + HardwareTier,
        "Plan: " + LicenceTier,
    ];

    /// <summary>The same facts as the server’s <c>diagnostics</c> object.</summary>
    public Dictionary<string, string> Wire() => new()
    {
        ["app_version"] = AppVersion,
        ["edition"] = Edition,
        ["windows"] = Windows,
        ["hardware_tier"] = HardwareTier,
        ["licence_tier"] = LicenceTier,
    };

    // ---- building one from the running app ---------------------------------------------------

    /// <summary>“Free”, “Pro” or “Ultra” — the plan this install is entitled to. Ultra needs the
    /// paid status AND the pack flag, and is never reported on the Store edition.</summary>
    internal static string PlanName(bool isPaid, bool hasUltra, bool isStore)
    {
        if (!isPaid)
        {
            return "Free";
        }
        // Paid but without the pack, or any Store install, reports "Pro".
        return hasUltra && !isStore ? "Ultra" : "Pro";
    }

    /// <summary>Present the Windows version and build number the way support would write it —
    /// “Windows 11 (build 26100)”.</summary>
    internal static string FormatWindows(string version, string build)
    {
        // Null and padded inputs are normalised first so the emptiness check below sees both as
        // blank.
        version = (version ?? "").Trim();
        build = (build ?? "").Trim();
        if (version.Length == 0 && build.Length == 0)
        {
            return "unknown";
        }

        // Builds from 22000 upward are Windows 11, anything below is taken as Windows 10,
        // so the family is derived from the build number.
        string? family = int.TryParse(new string(build.TakeWhile(char.IsDigit).ToArray()), out int buildNumber)
            ? buildNumber >= 22000 ? "Windows 11" : "Windows 10"
            : null;

        // A version string that already names Windows is kept as is; with no parsable build the
        // family is unknown, so the version stands alone.
        string badge = version.StartsWith("Windows", StringComparison.OrdinalIgnoreCase) || family == null
            ? version
            : (family + " " + version).Trim();
        // An empty version with a numeric build falls back to the family alone, e.g. "Windows 10
        // (build 19045)"; "Windows" covers an unparsable build.
        if (badge.Length == 0)
        {
            badge = family ?? "Windows";
        }

        // An empty build drops the parenthesis rather than printing "(build )".
        return build.Length == 0 ? badge : badge + " (build " + build + ")";
    }

    public static FeedbackDiagnostics Collect()
    {
        string windows = "unknown";
        string hardwareTier = "not detected yet";
        string licenceTier = "Free";
        // Each lookup is isolated so a failure in one leaves its default in place and never stops
        // the report from being built.
        try
        {
            SystemInfo info = MainWindow.SysInfo;
            windows = FormatWindows(info.WindowsVersion, info.WindowsBuild);
            // The tier is only meaningful once the app has sampled this PC; before that TotalRamMB is 0.
            if (info.TotalRamMB > 0)
            {
                hardwareTier = info.Tier.ToString();
            }
        }
        catch
        {
        }

        try
        {
            // With no licence manager or licence, both flags read false and the plan is "Free".
            LicenseInfo? license = MainWindow.LicMgr?.License;
            licenceTier = PlanName(license?.IsPro ?? false, license?.HasGpn ?? false, AppEdition.IsStore);
        }
        catch
        {
        }

        // The edition comes from the same Store flag that caps the plan at "Pro".
        return new FeedbackDiagnostics(MainWindow.VERSION, AppEdition.IsStore ? "Microsoft Store" : "Website", windows, hardwareTier, licenceTier);
    }
}

/// <summary>What came back from submitting a report.</summary>
internal sealed record SubmitResult(SendState State, string? Reference, string? StatusToken, string Message);

/// <summary>The status of one previously sent report.</summary>
internal sealed record ReportStatus(string Ref, bool Found, string Kind, string State, string Version, string Note);

internal sealed record StatusCheckResult(StatusCheckOutcome Outcome, IReadOnlyList<ReportStatus> Reports);
