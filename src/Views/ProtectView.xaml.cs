/*
 * Runs the Microsoft Defender page: it shows protection posture, starts user scans, lists
 * Defender's threat history and quarantine, switches attack-surface hardening settings and runs
 * the startup integrity audit. On each load it first repaints the audit, Guardian and persistence
 * strips from state already held in MainWindow. It then runs four reads at once (posture, threats,
 * quarantine, hardening) and consumes any scan request left by the dashboard, exactly once. Every
 * scan goes through RunScan, which owns _busy, _cts and _scanLog, sends progress lines to
 * AppendLog and re-reads posture, threats and quarantine when it ends. Hardening clicks commit one
 * switch at a time, each locked by its Id, and keep a per-switch result line until the next
 * attempt. The audit has its own cancellation source; unloading cancels both it and any scan, and
 * LeaveStops names whichever would be stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>
/// The "Protect this PC" page — Microsoft Defender: posture, user-triggered scans, Defender's threat
/// history and quarantine, the attack-surface hardening switches with their recorded earlier values,
/// and the integrity audit of what starts with Windows.
///
/// Progress lines stay one click away in the scan log popup; nothing that edits Defender settings
/// runs without an explicit click, and audit-mode switches ask first.
/// Malware removal is deliberately NOT here — Defender and Windows Security own that.
/// </summary>
public partial class ProtectView : UserControl, IFixedCanvasPage, ILeaveGuard
{
    /// <summary>
    /// Reported through IFixedCanvasPage: the page asks for at least 700 units of canvas height.
    /// </summary>
    public double MinCanvasHeight => 700;

    // Shield paths — parsed and frozen once, shared by every repaint.
    private static Geometry Frozen(string data)
    {
        var g = Geometry.Parse(data);
        // Freezing makes the geometry read-only, so the one static instance can be assigned to
        // HeroShield.Data on every repaint without change tracking, from any thread.
        g.Freeze();
        return g;
    }

    /// <summary>
    /// The three shapes share one outline. PaintPosture uses ShieldCheck for the Protected and
    /// ProtectedByThirdParty verdicts and ShieldAlert for every other successful read. ShieldPlain
    /// is used only when the status read failed.
    /// </summary>
    private static readonly Geometry ShieldCheck = Frozen("M 12 3 l 8 3 v 6 c 0 5 -3.5 8 -8 9 -4.5 -1 -8 -4 -8 -9 V 6 z M 9 12 l 2 2 4 -4");
    private static readonly Geometry ShieldAlert = Frozen("M 12 3 l 8 3 v 6 c 0 5 -3.5 8 -8 9 -4.5 -1 -8 -4 -8 -9 V 6 z M 12 8 v 4 M 12 16 h 0.01");
    private static readonly Geometry ShieldPlain = Frozen("M 12 3 l 8 3 v 6 c 0 5 -3.5 8 -8 9 -4.5 -1 -8 -4 -8 -9 V 6 z");

    /// <summary>
    /// Default status line, shown on load only when no scan is running and the scan log is empty.
    /// </summary>
    private const string FullScanHelper = "Full scan won't start while a game is detected";

    /// <summary>
    /// True from the start of RunScan until its finally block. It hides the scan buttons, locks the
    /// hardening toggles, blocks new scans and hides the Details link.
    /// </summary>
    private bool _busy;
    private int _loadActive;               // Interlocked: OnLoaded's load chain may not enter while one is running
    /// <summary>
    /// A new source is made for each scan. The scan lambdas read _cts!.Token only when RunScan
    /// invokes them, which happens after this field has been set.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Looked up on the first SetBusy call and reused after that.
    /// </summary>
    private Storyboard? _sweep;
    /// <summary>
    /// Set only by OnUnloaded, and only while a scan is running and not yet cancelled. RunScan
    /// clears it at both the start and the end of each scan.
    /// </summary>
    private bool _leftDuringScan;          // a Cancel/Interrupted line means "you left", not "the user cancelled"
    /// <summary>
    /// Holds the lines of the latest scan. It is cleared when a scan starts and when a full scan is
    /// refused for a game. While it is non-empty and no scan runs, the Details link is shown.
    /// </summary>
    private readonly StringBuilder _scanLog = new();

    // Attack-surface hardening.
    private List<DefenderHardeningOption> _hardening = new();
    /// <summary>
    /// Stays false until the first hardening read returns. Until then PaintHardening draws nothing,
    /// so no "0 of 0" count can appear.
    /// </summary>
    private bool _hardeningLoaded;
    /// <summary>
    /// When false, each row shows a dash instead of a toggle, because the option values are not a
    /// reading.
    /// </summary>
    private bool _hardeningReadOk;
    /// <summary>
    /// Keyed by option Id. An entry is removed when a click attempt starts and is set from
    /// HardeningResultLine. Entries survive repaints, so the remark stays under its row until the
    /// next attempt on that switch.
    /// </summary>
    private readonly Dictionary<string, (string Title, string Detail, bool Warn)> _hardeningErrors = new();
    /// <summary>
    /// Holds the Ids whose change is between the click and the end of its commit. BuildHardeningRow
    /// disables those toggles, and Hardening_Click rejects a second click on them.
    /// </summary>
    private readonly HashSet<string> _hardeningInFlight = new();

    // Threats & quarantine.
    private List<QuarantineItem> _quarantine = new();
    /// <summary>
    /// Decides whether the quarantine button opens the list popup or sends the user straight to
    /// Windows Security.
    /// </summary>
    private bool _quarantineReadOk;

    /// <summary>
    /// Where the persistence strip navigates. PaintPersistence resets it to Guardian on every paint
    /// and switches it to the Threat page only when new items are pending.
    /// </summary>
    private string _persistenceTarget = "NavGuardian";

    // Privacy & telemetry badge — how many of the recommended settings are on.
    private async Task RefreshPrivacyCountAsync()
    {
        string count;
        try
        {
            // The count runs on the thread pool. Any failure turns the badge into a dash instead
            // of a number.
            var (on, total) = await Task.Run(() => MainWindow.PrivacySvc.CountRecommended());
            count = $"{on} of {total} on";
        }
        catch { count = "—"; }
        // The page may have been left during the await, so the result is dropped once the page is
        // unloaded.
        if (!IsLoaded) return;
        PrivacyText.Text = count;
    }

    // Guardian / persistence strip — Guardian's own daily Defender check and the baseline check are
    // two different things, and the line says which was run and whether anything new appeared.
    private void PaintGuardianChip()
    {
        // Four cases: no Guardian hides the chip, Guardian stopped shows a muted "Guardian off",
        // Guardian running but never checked hides the chip, otherwise the chip shows the time of
        // the last check.
        var g = MainWindow.Guardian;
        if (g == null) { BtnGuardianCheck.Visibility = Visibility.Collapsed; return; }
        if (!g.IsRunning)
        {
            GuardianCheckText.Text = "Guardian off";
            GuardianCheckDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "TextMutedBrush");
            BtnGuardianCheck.ToolTip = "Guardian isn't running, so its daily Defender check isn't either";
            BtnGuardianCheck.Visibility = Visibility.Visible;
            return;
        }
        var at = g.LastDefenderCheck;
        if (at == null) { BtnGuardianCheck.Visibility = Visibility.Collapsed; return; }
        // A check made today shows its time, such as "Guardian check 14:05". An older check shows
        // the abbreviated month and day number instead.
        GuardianCheckText.Text = "Guardian check " +
            (at.Value.Date == DateTime.Today ? at.Value.ToString("HH:mm", CultureInfo.InvariantCulture)
                                             : at.Value.ToString("MMM d", CultureInfo.InvariantCulture));
        GuardianCheckDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "SuccessBrush");
        BtnGuardianCheck.ToolTip = "Guardian's daily Defender check";
        BtnGuardianCheck.Visibility = Visibility.Visible;
    }

    private void GuardianCheck_Click(object? sender, RoutedEventArgs e)
    {
        // Click handlers do nothing once the page has unloaded.
        if (!IsLoaded) return;
        MainWindow.Instance?.NavigateTo("NavGuardian");
    }

    private void PaintPersistence()
    {
        // Any null along the licence chain counts as not Pro.
        var pro = MainWindow.LicMgr?.License?.IsPro == true;
        var g = MainWindow.Guardian;
        // Target, tooltip and colour are reset on every paint, so a warning from an earlier paint
        // cannot carry over to a clean result.
        _persistenceTarget = "NavGuardian";
        PersistenceText.ToolTip = null;
        PersistenceText.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
        if (!pro)
        {
            PersistenceText.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
            PersistenceText.Text = "Daily check with Pro";
            return;
        }
        // Pro, but Guardian has not run a baseline check since the app started.
        if (g?.LastBaselineCheckUtc == null)
        {
            PersistenceText.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
            PersistenceText.Text = "Not checked this session";
            return;
        }
        var pending = g.PendingPersistenceAlerts;
        PersistenceText.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
        // The text comes from the static PersistenceLine; this method only adds fonts, colours and
        // the click target around it.
        var (line, tip) = PersistenceLine(pending, g.LastBaselineWasCreation,
                                          g.LastBaselineCheckUtc.Value, g.LastBaselineReviewedAtUtc);
        PersistenceText.Text = line;
        PersistenceText.ToolTip = tip;
        // Pending items turn the line amber and send its click to the Threat page, where the new
        // items can be reviewed.
        if (pending > 0)
        {
            PersistenceText.SetResourceReference(TextBlock.ForegroundProperty, "WarnTextBrush");
            _persistenceTarget = "NavThreat";
        }
    }

    // The strip line as three cases, each saying exactly what was checked.
    internal static (string Line, string Tip) PersistenceLine(
        int pending, bool created, DateTime checkAtUtc, DateTime? reviewedAtUtc)
    {
        // Only the time of day is shown, converted to local time.
        var at = checkAtUtc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        // The order of the checks decides the line: pending items win over everything else, then a
        // review made after the check, then a fresh baseline, then "Nothing new". For example, 2
        // pending gives "2 new · 09:30" even if a review came later.
        if (pending > 0)
            return ($"{pending} new · {at}", "New startup or persistence items since the baseline — review them in the integrity audit");
        // The review counts only if it is strictly later than the check, and the two are compared
        // as passed in, before any local conversion. A review before the check falls through to
        // the baseline or "Nothing new" case.
        if (reviewedAtUtc is DateTime reviewed && reviewed > checkAtUtc)
            return ($"Reviewed · {reviewed.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)}",
                    $"You completed the integrity audit after Guardian's {at} check, so what starts with Windows now is the new baseline. The next daily check compares against it.");
        if (created)
            return ($"Baseline set · {at}", "Guardian recorded what starts with Windows today. From the next daily check, anything new shows here.");
        return ($"Nothing new · {at}", "Guardian's daily check found nothing suspicious added since the baseline.");
    }

    private void Persistence_Click(object? sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Goes to the page that PaintPersistence chose: Guardian normally, the Threat page when
        // items are pending.
        MainWindow.Instance?.NavigateTo(_persistenceTarget);
    }

    private void Privacy_Click(object? sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        MainWindow.Instance?.NavigateTo("NavPrivacy");
    }

    public ProtectView()
    {
        InitializeComponent();
        // Loaded and Unloaded fire again on each visit to the page, so OnLoaded and OnUnloaded
        // each run once per visit.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // What leaving the page would stop: a running scan or a running audit.
    public string? LeaveStops => _busy && _cts is { IsCancellationRequested: false } ? "the scan"
                               : _auditBusy && _auditCts is { IsCancellationRequested: false } ? "the audit"
                               : null;

    /// <summary>
    /// Runs on every visit. The synchronous repaints come first, using state already held, and the
    /// slower Defender reads follow.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        if (MainWindow.ThreatScan != null)
        {
            // Removing before adding keeps exactly one subscription, however many times the page
            // loads.
            MainWindow.ThreatScan.OnLog -= OnAuditLog;
            MainWindow.ThreatScan.OnLog += OnAuditLog;
        }
        PaintAudit();
        PaintGuardianChip();
        PaintPersistence();
        // Shows on only when the licence is Pro and the service flag is set; without a Defender
        // service it shows off.
        ChkAutoMaintain.IsChecked =
            MainWindow.LicMgr?.License?.IsPro == true && (MainWindow.Defender?.AutoMaintenanceEnabled ?? false);
        // An idle page with no log gets the helper text. Otherwise the last status stays and only
        // the Details link is re-evaluated.
        if (!_busy && _scanLog.Length == 0) SetStatus(FullScanHelper);
        else UpdateDetailsLink();

        // Not awaited; the method catches its own errors and checks IsLoaded before painting.
        _ = RefreshPrivacyCountAsync();   // own catch inside

        // Sets the flag only if it was 0. A second load while the first chain is still awaiting
        // returns here, after the repaints above, so it starts no second set of reads and no
        // second pending scan.
        if (Interlocked.CompareExchange(ref _loadActive, 1, 0) != 0) return;
        try
        {
            // The four reads run at the same time. Each one catches its own service call, checks
            // IsLoaded and paints its own section.
            await Task.WhenAll(RefreshPostureAsync(), LoadThreatsAsync(), LoadQuarantineAsync(), BuildHardeningRowsAsync());
            if (!IsLoaded) return;

            // A dashboard click can ask this page to run a scan. Consumed once here, so revisiting
            // Protect later does not start it again.
            var pending = MainWindow.Defender?.PendingScanRequest;
            if (pending is null) return;
            // Cleared before the scan is awaited, so a later visit cannot start the same scan
            // again.
            MainWindow.Defender?.ClearPendingScan();
            var (type, path) = pending.Value;

            // A folder request without a folder runs a quick scan instead.
            if (type == DefenderScanType.Custom && !string.IsNullOrEmpty(path))
                await RunScan(() => MainWindow.Defender!.RunCustomScanAsync(path!, NewProgress(), _cts!.Token), "Folder scan");
            else
                await RunScan(() => MainWindow.Defender!.RunQuickScanAsync(NewProgress(), _cts!.Token), "Quick scan");
        }
        finally { Interlocked.Exchange(ref _loadActive, 0); }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Detaches the audit log handler so lines arriving after the page has left are not
        // delivered to it.
        if (MainWindow.ThreatScan != null) MainWindow.ThreatScan.OnLog -= OnAuditLog;
        // Marked only while a scan is still uncancelled. If the user pressed Cancel and then left,
        // the scan is still reported as a user cancel.
        if (_busy && _cts is { IsCancellationRequested: false }) _leftDuringScan = true;
        // Leaving cancels a running scan or audit: LeaveStops asked first, and a half-finished
        // audit would paint a misleading result.
        try { _cts?.Cancel(); } catch { }
        try { _auditCts?.Cancel(); } catch { }
        LogPopup.IsOpen = false;
        QuarantinePopup.IsOpen = false;
    }

    // ── Posture ───────────────────────────────────────────────────────

    private Style S(string key) => (Style)FindResource(key);

    /// <summary>
    /// A failed or thrown read paints a new DefenderStatus. Its ReadSucceeded value then decides
    /// whether the "state unknown" branch shows.
    /// </summary>
    private async Task RefreshPostureAsync()
    {
        var svc = MainWindow.Defender;
        if (svc is null) return;
        DefenderStatus? s = null;
        try { s = await svc.GetStatusAsync(); } catch { }
        // Left during the await: nothing is painted.
        if (!IsLoaded) return;
        PaintPosture(s ?? new DefenderStatus());
    }

    // The verdict plus the measurements that made it — one chip each. Amber means "can't say",
    // distinct from a red "off" or a green "on".
    private void PaintPosture(DefenderStatus s)
    {
        // Chips, detail line and tamper note are rebuilt from scratch, so nothing from an earlier
        // status remains.
        PostureChips.Children.Clear();
        PostureDetail.Visibility = Visibility.Collapsed;     // shown only for the hero's "couldn't tell" case
        TamperInfo.Visibility = Visibility.Collapsed;
        HeroTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextBrightBrush");
        HeroTitle.ToolTip = string.IsNullOrWhiteSpace(s.VerdictDetail) ? null : s.VerdictDetail;

        // Read failed: a plain shield, one muted chip with the probe's reason, and the quick scan
        // stays the primary action.
        if (!s.ReadSucceeded)
        {
            HeroEyebrow.Text = "Microsoft Defender";
            HeroTitle.Text = "Protection state unknown";
            HeroShield.SetResourceReference(Icon.ForegroundProperty, "TextMutedBrush");
            HeroShield.Data = ShieldPlain;

            // Say WHY we can't tell, straight from the probe.
            PostureChips.Children.Add(MakeChip("Couldn't read Windows Security", "TextMutedBrush", tip: s.VerdictDetail));
            PostureDetail.Text = string.IsNullOrWhiteSpace(s.VerdictDetail) ? "Open Windows Security to check it directly." : s.VerdictDetail;
            PostureDetail.Visibility = Visibility.Visible;
            SetPrimarySwap(false);
            return;
        }

        var enabled = s.RealTimeProtectionEnabled;
        var thirdParty = s.ThirdPartyAvName;
        var delegated = s.Verdict == DefenderVerdict.ProtectedByThirdParty;   // only a CONFIRMED health report
        var protectionUnknown = s.Verdict == DefenderVerdict.Unconfirmed;  // Defender quiet + third-party genuinely unknown
        var engineMode = ModeWord(s.AmRunningMode);
        // Checks in order: unconfirmed is amber; then off and not handed to another antivirus is
        // red; then AttentionNeeded is amber; anything else is green. For example, real-time off
        // with a confirmed third-party verdict skips red and paints green.
        var heroColor = protectionUnknown ? "WarnTextBrush"
                      : !enabled && !delegated ? "DangerBrush"
                      : s.Verdict == DefenderVerdict.AttentionNeeded ? "WarnTextBrush" : "SuccessBrush";
        HeroShield.SetResourceReference(Icon.ForegroundProperty, heroColor);
        HeroShield.Data = s.Verdict is DefenderVerdict.Protected or DefenderVerdict.ProtectedByThirdParty
            ? ShieldCheck : ShieldAlert;
        // With another antivirus the eyebrow names it and calls Defender "passive" when no mode is
        // reported. Otherwise a mode such as "Normal" gives "Microsoft Defender · Normal mode",
        // and an empty mode gives just "Microsoft Defender".
        HeroEyebrow.Text = delegated
            ? thirdParty + " · Defender " + (engineMode.Length == 0 ? "passive" : engineMode)
            : engineMode.Length == 0 ? "Microsoft Defender" : "Microsoft Defender · " + Capitalise(engineMode) + " mode";
        // AttentionNeeded also paints the title red, whatever colour the shield got.
        if (delegated)
            HeroTitle.Text = "Protected by " + thirdParty;
        else if (s.Verdict == DefenderVerdict.AttentionNeeded)
        {
            HeroTitle.Text = "No real-time protection";
            HeroTitle.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        }
        else if (protectionUnknown)
            HeroTitle.Text = "Protection unconfirmed";
        else HeroTitle.Text = "Protected";

        var behavior = "Behaviour monitoring " + (s.BehaviorMonitorEnabled ? "on" : "off");
        // One real-time chip. The last branch covers real-time enabled under a verdict other than
        // Protected, AttentionNeeded, Unconfirmed or third-party, which is shown as "Defender
        // passive".
        if (delegated)
            PostureChips.Children.Add(MakeChip(thirdParty + " real-time", "SuccessBrush", tip: behavior));
        else if (s.Verdict == DefenderVerdict.Protected)
            PostureChips.Children.Add(MakeChip("Real-time on", "SuccessBrush", tip: behavior));
        else if (protectionUnknown)
            PostureChips.Children.Add(MakeChip("Couldn't read other antivirus", "WarnTextBrush", warn: true, tip: s.VerdictDetail));
        else if (!enabled)
            PostureChips.Children.Add(MakeChip("Real-time off", "DangerBrush", "DangerBrush", tip: behavior));
        else PostureChips.Children.Add(MakeChip("Defender passive", "WarnTextBrush", warn: true, tip: s.VerdictDetail));

        // A negative age means the age was not reported, and the chip shows a dash.
        var age = s.SignatureAgeDays;
        var defsReason = string.IsNullOrWhiteSpace(s.SignatureVersion)
            ? "Definition version not reported" : "Definitions " + s.SignatureVersion;
        if (age < 0) PostureChips.Children.Add(MakeChip("Definitions —", "TextMutedBrush", tip: defsReason));
        else
        {
            // For example, 0 gives "Definitions today", 1 gives "Definitions yesterday" and 12
            // gives "Definitions 12d old".
            var label = age == 0 ? "Definitions today" : age == 1 ? "Definitions yesterday" : $"Definitions {age}d old";
            // Definitions older than seven days turn amber only when Defender is the protection in
            // charge; with another antivirus, or with protection unconfirmed, they stay muted.
            if (age > 7 && (delegated || protectionUnknown))          // we don't maintain this machine — not BRUTAL's alarm
                PostureChips.Children.Add(MakeChip(label, "TextMutedBrush", tip: defsReason));
            else if (age > 7) PostureChips.Children.Add(MakeChip(label, "WarnTextBrush", warn: true, tip: defsReason));
            else PostureChips.Children.Add(MakeChip(label, "SuccessBrush", tip: defsReason));
        }

        var qAge = s.QuickScanAgeDays;
        var fAge = s.FullScanAgeDays;
        // The tooltip reports the full scan age, while the chip itself reports the quick scan age.
        var scanTip = fAge >= 0 ? (fAge == 0 ? "Last full scan today" : $"Last full scan {fAge}d ago")
                                : "No full scan on record";
        if (qAge < 0) PostureChips.Children.Add(MakeChip("No quick scan yet", "TextMutedBrush", tip: scanTip));
        else
        {
            var label = qAge == 0 ? "Quick scan today" : qAge == 1 ? "Quick scan yesterday" : $"Quick scan {qAge}d ago";
            // Here the quick scan chip is muted at any age. The seven-day amber only applies when
            // Defender is in charge.
            if (delegated || protectionUnknown)                       // another antivirus maintains this machine — not BRUTAL's alarm
                PostureChips.Children.Add(MakeChip(label, "TextMutedBrush", tip: scanTip));
            else if (qAge > 7) PostureChips.Children.Add(MakeChip(label, "WarnTextBrush", warn: true, tip: scanTip));
            else PostureChips.Children.Add(MakeChip(label, "SuccessBrush", tip: scanTip));
        }

        if (s.IsTamperProtected) PostureChips.Children.Add(MakeChip("Tamper protection on", "SuccessBrush"));
        else PostureChips.Children.Add(MakeChip("Tamper protection off", "WarnTextBrush", warn: true,
            tip: "Any administrator process can change Defender's settings"));
        // The tamper note sits beside the chips and appears only when tamper protection is on.
        TamperInfo.Visibility = s.IsTamperProtected ? Visibility.Visible : Visibility.Collapsed;

        // Protection off or unconfirmed: BRUTAL must not dress a scan button as a fix.
        SetPrimarySwap(s.Verdict is DefenderVerdict.AttentionNeeded or DefenderVerdict.Unconfirmed);
    }

    // ── User-triggered scans ──────────────────────────────────────────

    // With protection off or unconfirmed, Windows Security becomes the primary action and the quick
    // scan moves beside the full scan.
    private void SetPrimarySwap(bool openWinSec)
    {
        // true: the Windows Security button takes the primary slot, the quick scan moves to a
        // second column beside the full scan, and the full-scan and folder icons are hidden to
        // make room. false reverses all of these.
        BtnOpenWinSecHero.Visibility = openWinSec ? Visibility.Visible : Visibility.Collapsed;
        BtnQuickScan.Visibility = openWinSec ? Visibility.Collapsed : Visibility.Visible;
        BtnQuickScanAlt.Visibility = openWinSec ? Visibility.Visible : Visibility.Collapsed;
        // The extra column and its 10-unit gap are collapsed to zero width when not in use, so the
        // remaining buttons take the full row.
        QuickAltCol.Width = openWinSec ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        QuickAltGap.Width = new GridLength(openWinSec ? 10 : 0);
        IcoFullScan.Visibility = IcoScanFolder.Visibility = openWinSec ? Visibility.Collapsed : Visibility.Visible;
    }

    // The engine's mode word for display: "Passive Mode" → "passive".
    private static string ModeWord(string amRunningMode)
    {
        // null becomes empty. " Normal " becomes "normal".
        var mode = (amRunningMode ?? "").Trim().ToLowerInvariant();
        // Drops the five characters " mode", so "passive mode" becomes "passive".
        if (mode.EndsWith(" mode", StringComparison.Ordinal)) mode = mode[..^5];
        return mode;
    }

    /// <summary>
    /// An empty string is returned as it is; otherwise only the first character is upper-cased.
    /// </summary>
    private static string Capitalise(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Builds one chip: a coloured dot and a label. An explicit text brush wins; otherwise warn
    /// chips keep their style's foreground and the rest use the bright text brush.
    /// </summary>
    private ContentControl MakeChip(string text, string dotBrush, string? textBrush = null, bool warn = false, string? tip = null)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        if (dotBrush != null)
        {
            var dot = new System.Windows.Shapes.Ellipse { Style = S("DsDot") };
            dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, dotBrush);
            content.Children.Add(dot);
        }
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        if (textBrush != null) label.SetResourceReference(TextBlock.ForegroundProperty, textBrush);
        else if (!warn) label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrightBrush");
        content.Children.Add(label);
        // warn selects the amber chip style.
        var chip = new ContentControl { Style = S(warn ? "DsChipWarn" : "DsChip"), Content = content,
                                        Margin = new Thickness(0, 0, 8, 6) };
        // A blank tip leaves the chip with no tooltip.
        if (!string.IsNullOrWhiteSpace(tip)) chip.ToolTip = tip;
        return chip;
    }

    // ── Threats: Defender's threat history ────────────────────────────

    // Loads once at entry; repainted after each scan finishes. Nothing here removes a threat — Defender
    // owns that.
    private async Task LoadThreatsAsync()
    {
        // A thrown read becomes an empty list marked as unread, so the history shows "unknown" and
        // not "no threats".
        var svc = MainWindow.Defender;
        if (svc is null) return;
        DefenderService.ListRead<ThreatItem> read;
        try { read = await svc.ReadThreatHistoryAsync(); }
        catch { read = new DefenderService.ListRead<ThreatItem>(new List<ThreatItem>(), false); }
        if (!IsLoaded) return;
        PaintThreats(read.Items, read.ReadSucceeded);
    }

    // readOk false = Defender couldn't be read: the zero history is "unknown", never "clean".
    private void PaintThreats(List<ThreatItem> items, bool readOk)
    {
        // Both the list and the empty-state line are reset before either state is painted.
        ThreatsPanel.Children.Clear();
        ThreatsEmpty.Visibility = Visibility.Collapsed;

        if (!readOk)
        {
            ThreatsCountText.Text = "—";
            ActiveRun.Text = "—";
            ActiveRun.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            ActiveUnit.Text = " couldn't read";
            ThreatsEmpty.Text = "Couldn't read Defender's history";
            ThreatsEmpty.Visibility = Visibility.Visible;
            return;
        }

        // An ordinal compare sorts correctly because the date format is fixed-width yyyy-MM-dd.
        var sorted = items.OrderByDescending(t => t.DetectedDisplay, StringComparer.Ordinal).ToList();

        ThreatsCountText.Text = $"{sorted.Count} in history";
        // The number is red when any threat is still active and green when none is.
        var activeCount = sorted.Count(t => t.IsActive);
        ActiveRun.Text = activeCount.ToString(CultureInfo.InvariantCulture);
        ActiveRun.SetResourceReference(TextBlock.ForegroundProperty, activeCount == 0 ? "SuccessBrush" : "DangerBrush");
        ActiveUnit.Text = " active";

        // A successful read with no entries is the only case that says the history is empty.
        if (sorted.Count == 0)
        {
            ThreatsEmpty.Text = "No threats in Defender's history";
            ThreatsEmpty.Visibility = Visibility.Visible;
            return;
        }

        foreach (var t in sorted)
            ThreatsPanel.Children.Add(BuildThreatRow(t));
    }

    private Border BuildThreatRow(ThreatItem t)
    {
        // Children docked right stack inward in the order they are added: bars at the far edge,
        // then the date, then the ACTIVE tag. The name, added last, fills the rest of the row.
        var border = new Border { Style = S("DsRow"), MinHeight = 48 };
        var g = new DockPanel { LastChildFill = true };

        // Severity as four small bars (Low/Moderate/High/Severe), the unlit ones muted.
        var level = SeverityLevel(t.Severity);
        var bars = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        for (int i = 0; i < 4; i++)
        {
            var bar = new System.Windows.Shapes.Rectangle { Width = 3, Height = 10, RadiusX = 1, RadiusY = 1,
                                                            Margin = new Thickness(i == 0 ? 0 : 2, 0, 0, 0) };
            bar.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, i < level ? "TextBrightBrush" : "TextMutedBrush");
            bars.Children.Add(bar);
        }
        // Empty severity is shown as "not reported"; otherwise it is shown in lower case.
        var sevText = string.IsNullOrEmpty(t.Severity) ? "not reported" : t.Severity.ToLowerInvariant();
        bars.ToolTip = "Severity: " + sevText;
        // A real (transparent) background so the gaps between bars hit-test and the tooltip shows.
        bars.Background = Brushes.Transparent;
        // Screen readers get the same severity text as the tooltip.
        AutomationProperties.SetName(bars, "Severity: " + sevText);
        DockPanel.SetDock(bars, Dock.Right);
        g.Children.Add(bars);

        // The row shows a short date, and the full timestamp goes in the tooltip when it is
        // present.
        var det = new TextBlock { Style = S("DsMonoSmall"), Text = ShortDate(t.DetectedDisplay), Margin = new Thickness(14, 0, 0, 0) };
        if (!string.IsNullOrEmpty(t.DetectedDisplay)) det.ToolTip = "Detected " + t.DetectedDisplay;
        DockPanel.SetDock(det, Dock.Right);
        g.Children.Add(det);

        // The tag appears only for threats Defender still reports as active.
        if (t.IsActive)
        {
            var tag = new ContentControl { Style = S("DsTagNeutral"), Content = "ACTIVE", Margin = new Thickness(8, 0, 0, 0),
                                           ToolTip = "Defender still reports this as active — open Windows Security" };
            tag.SetResourceReference(Control.ForegroundProperty, "DangerBrush");
            DockPanel.SetDock(tag, Dock.Right);
            g.Children.Add(tag);
        }

        // Added last, so LastChildFill gives the name all the space left in the row.
        g.Children.Add(new TextBlock { Style = S("DsBody"), Text = t.ThreatName, ToolTip = t.ThreatName });

        border.Child = g;
        return border;
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "severe" in lower case gives 0.
    /// </summary>
    private static int SeverityLevel(string severity) => severity switch
    {
        "Severe" => 4,
        "High" => 3,
        "Moderate" => 2,
        "Low" => 1,
        _ => 0,           // "Unknown" or not reported
    };

    // "2026-05-07 09:14" → "May 07" in the current year, "May 2025" otherwise.
    private static string ShortDate(string detected)
    {
        // Only the exact "yyyy-MM-dd HH:mm" form parses. Empty or differently shaped text gives
        // "—". The year is compared with the local clock.
        if (!DateTime.TryParseExact(detected, "yyyy-MM-dd HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return "—";
        return dt.Year == DateTime.Now.Year
            ? dt.ToString("MMM dd", CultureInfo.InvariantCulture)
            : dt.ToString("MMM yyyy", CultureInfo.InvariantCulture);
    }

    // ── Quarantine: Defender's own vault — listed here, managed in Windows Security ──
    // Nothing here deletes or restores anything: Windows Security is the single place that acts on it.

    private async Task LoadQuarantineAsync()
    {
        // A thrown read is treated as an unread, empty vault.
        var svc = MainWindow.Defender;
        if (svc is null) return;
        DefenderService.ListRead<QuarantineItem> read;
        try { read = await svc.ReadQuarantineAsync(); } catch { read = new DefenderService.ListRead<QuarantineItem>(new(), false); }
        if (!IsLoaded) return;
        _quarantine = read.Items;
        _quarantineReadOk = read.ReadSucceeded;
        // An unread vault keeps the button visible, so the user still has a route to Windows
        // Security.
        if (!read.ReadSucceeded)
        {
            QuarantineText.Text = "Quarantine —";
            BtnQuarantine.ToolTip = "Couldn't read Defender's quarantine — open Windows Security";
            BtnQuarantine.Visibility = Visibility.Visible;
            return;
        }
        // A successfully read but empty vault hides the button.
        if (_quarantine.Count == 0) { BtnQuarantine.Visibility = Visibility.Collapsed; return; }
        QuarantineText.Text = $"{_quarantine.Count} in quarantine";
        BtnQuarantine.ToolTip = "What Defender quarantined";
        BtnQuarantine.Visibility = Visibility.Visible;
    }

    private void Quarantine_Click(object? sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        if (!_quarantineReadOk) { OpenWinSec_Click(sender, e); return; }   // don't open an empty popup after a failed read
        if (_quarantine.Count == 0) return;
        // The list is rebuilt on each click from the last read, so it matches the count on the
        // button.
        QuarantineList.Children.Clear();
        foreach (var q in _quarantine)
        {
            var border = new Border { Style = S("DsRow"), MinHeight = 40 };
            var g = new DockPanel();
            var state = new TextBlock { Style = S("DsMuted"), Text = "in Windows Security", Margin = new Thickness(10, 0, 0, 0) };
            DockPanel.SetDock(state, Dock.Right);
            g.Children.Add(state);
            // The threat name is shown when present, otherwise the item name. The tooltip shows
            // the item name unless it is empty.
            var name = string.IsNullOrEmpty(q.ThreatName) ? q.Name : q.ThreatName;
            g.Children.Add(new TextBlock { Style = S("DsSecondary"), Text = name, ToolTip = string.IsNullOrEmpty(q.Name) ? name : q.Name });
            border.Child = g;
            QuarantineList.Children.Add(border);
        }
        QuarantinePopup.IsOpen = true;
    }

    private void OpenWinSec_Click(object? sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // The popup is closed first, because this handler is also reached from the popup and from
        // the failed-read path.
        QuarantinePopup.IsOpen = false;
        // The shell opens the "windowsdefender:" URI with Windows Security. If the launch fails,
        // nothing happens.
        try { Process.Start(new ProcessStartInfo("windowsdefender:") { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// A Progress made on the UI thread posts each report back to that thread, so AppendLog can
    /// touch controls. RunScan invokes the scan lambdas on the UI thread.
    /// </summary>
    private IProgress<string> NewProgress() => new Progress<string>(AppendLog);

    private async void QuickScan_Click(object? sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Quick scan has no busy check of its own; RunScan turns away a second scan.
        await RunScan(() => MainWindow.Defender!.RunQuickScanAsync(NewProgress(), _cts!.Token), "Quick scan");
    }

    private async void FullScan_Click(object? sender, RoutedEventArgs e)
    {
        // Checked again after the await, because a click or an unload can happen while the game
        // check runs.
        if (!IsLoaded || _busy) return;
        // The live-game check runs off the UI thread.
        bool gameRunning;
        // Any failure of the game check counts as no game running, so the full scan can start.
        try { gameRunning = await Task.Run(LiveGameSignal.GameOrEmulatorRunning); }
        catch { gameRunning = false; }
        if (!IsLoaded || _busy) return;
        if (gameRunning)
        {
            // The full scan simply doesn't start while a game runs.
            _scanLog.Clear();
            SetStatus("Full scan not started — a game is running");
            return;
        }
        await RunScan(() => MainWindow.Defender!.RunFullScanAsync(NewProgress(), _cts!.Token), "Full scan");
    }

    private async void ScanFolder_Click(object? sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _busy) return;
        using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Choose a folder to scan with Microsoft Defender" };
        // A cancelled dialog or an empty selection starts nothing.
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath)) return;
        var path = dlg.SelectedPath;
        await RunScan(() => MainWindow.Defender!.RunCustomScanAsync(path, NewProgress(), _cts!.Token), "Folder scan");
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // Only asks the scan to stop. RunScan's finally block reports the outcome and re-enables
        // the buttons.
        try { _cts?.Cancel(); } catch { }
    }

    private void Details_Click(object? sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _scanLog.Length == 0) return;
        // TrimEnd drops the newline that AppendLine leaves after the last line.
        LogText.Text = _scanLog.ToString().TrimEnd();
        LogPopup.IsOpen = true;
        LogScroll.ScrollToEnd();
    }

    private async Task RunScan(Func<Task<bool>> action, string label)
    {
        // A second scan cannot start while one runs.
        if (_busy) return;
        _busy = true;
        _leftDuringScan = false;
        // Set before the action runs, since the scan lambdas read _cts when they are invoked.
        _cts = new CancellationTokenSource();
        _scanLog.Clear();
        SetBusy(true);
        SetStatus(label + " running…");
        // Any exception the scan throws becomes an "Error:" line in the log and the status.
        try { await action(); }
        catch (Exception ex) { AppendLog("Error: " + ex.Message); }
        finally
        {
            _busy = false;
            SetBusy(false);
            // Leaving the page cancelled the scan: say so, rather than reporting a user cancel.
            if (_cts.IsCancellationRequested && _leftDuringScan)
            {
                _scanLog.AppendLine($"{label} interrupted — you left Protect");
                SetStatus(label + " interrupted — you left Protect", "Leaving Protect cancels a scan started here. The status chips show when Defender last finished one.");
            }
            else UpdateDetailsLink();
            // Reset so the next scan starts unmarked.
            _leftDuringScan = false;
            // After the scan, posture, threat history and quarantine are re-read one after
            // another, but only while the page is still loaded.
            if (IsLoaded) { await RefreshPostureAsync(); await LoadThreatsAsync(); await LoadQuarantineAsync(); }
        }
    }

    /// <summary>
    /// Swaps the scan button row for the busy row and back again.
    /// </summary>
    private void SetBusy(bool busy)
    {
        ScanButtons.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        BusyButtons.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        BtnQuickScan.IsEnabled = !busy;     // stays in the tab order, announced as disabled
        // Hidden, not collapsed, so the layout keeps its place for the bar.
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
        try
        {
            // The storyboard is looked up once; a failed lookup or start is ignored so the scan
            // still runs.
            _sweep ??= (Storyboard)FindResource("BusySweep");
            // Beginning it as controllable is what allows Stop(this) to stop it later.
            if (busy) _sweep.Begin(this, true); else _sweep.Stop(this);
        }
        catch { }
        // Hardening switches lock while a scan runs.
        if (_hardeningLoaded) PaintHardening();
    }

    /// <summary>
    /// Each progress line is logged and also becomes the status. The popup text updates live only
    /// while the popup is open.
    /// </summary>
    private void AppendLog(string line)
    {
        _scanLog.AppendLine(line);
        SetStatus(line);
        if (IsLoaded && LogPopup.IsOpen)
        {
            LogText.Text = _scanLog.ToString().TrimEnd();
            LogScroll.ScrollToEnd();
        }
    }

    // Status strip: the latest line, trimmed to fit; the full text (or a longer note) in the tooltip.
    private void SetStatus(string text, string? tip = null)
    {
        ScanStatus.Text = text;
        // With no separate note, the tooltip repeats the text, so a line cut off by the strip can
        // still be read in full.
        ScanStatus.ToolTip = tip ?? text;
        UpdateDetailsLink();
    }

    private void UpdateDetailsLink()
    {
        // Shown only when a log exists and no scan is running.
        BtnDetails.Visibility = _scanLog.Length > 0 && !_busy ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Attack-surface hardening ──────────────────────────────────────

    private async Task BuildHardeningRowsAsync()
    {
        var svc = MainWindow.Defender;
        if (svc is null) return;
        DefenderService.ListRead<DefenderHardeningOption> read;
        // The read is started on the thread pool, and its result is awaited back on the UI thread.
        // A thrown read becomes an empty list marked as unread.
        try { read = await Task.Run(() => svc.ReadHardeningOptionsAsync(true)); }
        catch { read = new DefenderService.ListRead<DefenderHardeningOption>(new(), false); }
        if (!IsLoaded) return;
        _hardening = read.Items;
        _hardeningReadOk = read.ReadSucceeded;
        _hardeningLoaded = true;                    // set last: the unread state paints ONCE, never twice
        PaintHardening();
    }

    private void PaintHardening()
    {
        // The panel is cleared even before the first read.
        HardeningPanel.Children.Clear();
        if (!_hardeningLoaded) return;              // before the first read an empty count would be wrong
        if (!_hardeningReadOk)
        {
            HardeningRun.Text = "—";
            HardeningRun.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            HardeningUnit.Text = " couldn't read";
        }
        else
        {
            // For example, 3 applied out of 8 shows "3" followed by " of 8 on".
            HardeningRun.Text = _hardening.Count(h => h.Applied).ToString(CultureInfo.InvariantCulture);
            HardeningRun.SetResourceReference(TextBlock.ForegroundProperty, "TextBrightBrush");
            HardeningUnit.Text = $" of {_hardening.Count} on";
        }
        // Rows are drawn even after a failed read; BuildHardeningRow then gives them a dash
        // instead of a toggle.
        foreach (var h in _hardening)
            HardeningPanel.Children.Add(BuildHardeningRow(h));
    }

    private Border BuildHardeningRow(DefenderHardeningOption opt)
    {
        var border = new Border { Style = S("DsRow"), MinHeight = 48 };
        var g = new DockPanel();
        if (_hardeningReadOk)
        {
            // Tag carries the option, so Hardening_Click knows which switch was clicked.
            var toggle = new CheckBox { Style = S("DsToggle"), IsChecked = opt.Applied, Tag = opt, Margin = new Thickness(14, 0, 0, 0),
                                        // Locked while a scan runs or while this switch's change is in flight.
                                        IsEnabled = !_busy && !_hardeningInFlight.Contains(opt.Id) };
            // Screen readers hear the short name and, for caution switches, "audit mode".
            AutomationProperties.SetName(toggle, ShortName(opt) + (opt.Caution ? ", audit mode" : ""));
            toggle.Click += Hardening_Click;
            DockPanel.SetDock(toggle, Dock.Right);
            g.Children.Add(toggle);
        }
        else
        {
            // The model is a DEFAULT, not a reading — with the read failed it cannot drive a control that
            // says Off or On.
            var mark = new TextBlock { Style = S("DsMuted"), Text = "—", Margin = new Thickness(14, 0, 4, 0) };
            DockPanel.SetDock(mark, Dock.Right);
            g.Children.Add(mark);
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
        nameRow.Children.Add(new TextBlock { Style = S("DsBody"), Text = ShortName(opt) });
        if (opt.Caution)
            nameRow.Children.Add(new ContentControl { Style = S("DsTagNeutral"), Content = "AUDIT",
                                                      Margin = new Thickness(8, 0, 0, 0), ToolTip = "Audit mode: logs only, blocks nothing" });
        text.Children.Add(nameRow);
        // The switch's last remark, if any. Amber when it reports a problem, small and plain when
        // it is only a note.
        if (_hardeningErrors.TryGetValue(opt.Id, out var err))
            text.Children.Add(new TextBlock { Style = S(err.Warn ? "DsWarnText" : "DsSmall"), Text = err.Title, ToolTip = err.Detail });
        g.Children.Add(text);

        // Already on before BRUTAL changed it: Off would put that back, so say where to turn it off.
        var tip = opt.Description;
        // Extra tooltip line when the switch is on, an earlier value is on record, and the service
        // judges that stored value as hardened. In that case Off would leave it on.
        if (opt.Applied && opt.BeforeStateCaptured && DefenderService.IsAtLeastHardened(opt, opt.DefaultValue))
            tip += "\nOn before BRUTAL — change it in Windows Security.";
        border.ToolTip = tip;
        border.Child = g;
        return border;
    }

    // The name without its parenthesised detail.
    private static string ShortName(DefenderHardeningOption opt)
    {
        // "Name (detail)" becomes "Name". Because the index must be above 0, a name that starts
        // with " (" is kept whole.
        var n = opt.Name;
        var i = n.IndexOf(" (", StringComparison.Ordinal);
        return i > 0 ? n[..i] : n;
    }

    /// <summary>
    /// A CheckBox has already flipped IsChecked when Click fires, so apply is the state the user
    /// asked for.
    /// </summary>
    private async void Hardening_Click(object? sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        if (sender is not CheckBox cb || cb.Tag is not DefenderHardeningOption opt) return;
        var apply = cb.IsChecked == true;
        // Locked while a scan runs or a commit for the same switch is in flight.
        if (_busy || _hardeningInFlight.Contains(opt.Id))
        {
            // A rejected click puts the box back to the engine's value.
            cb.IsChecked = opt.Applied;
            return;
        }
        _hardeningInFlight.Add(opt.Id);
        // The box stays locked through the prompt and the commit; the final PaintHardening builds
        // a new, enabled toggle.
        cb.IsEnabled = false;   // locked through the prompt + the commit; PaintHardening re-enables
        // Only turning on a caution switch asks first; turning one off commits at once.
        if (apply && opt.Caution && !await ConfirmAuditModeAsync(opt))
        {
            _hardeningInFlight.Remove(opt.Id);
            cb.IsChecked = opt.Applied;         // declined: back to the engine's value
            PaintHardening();
            return;
        }

        // A click is an attempt: clear this switch's earlier remark BEFORE committing, so a stale
        // line never stands beside the new outcome.
        _hardeningErrors.Remove(opt.Id);
        HardeningResult result;
        try
        {
            // The commit gets 40 seconds before its token is cancelled.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            result = await MainWindow.Defender!.SetHardeningAsync(opt, apply, cts.Token);
        }
        catch { result = HardeningResult.Unconfirmed; }
        finally { _hardeningInFlight.Remove(opt.Id); }
        // The row list may hold another instance for this switch: carry over what the commit updated.
        var fresh = _hardening.FirstOrDefault(h => h.Id == opt.Id);
        // Only needed when the list holds a different instance; when it is the same object the
        // commit's changes are already visible.
        if (fresh != null && !ReferenceEquals(fresh, opt))
        {
            fresh.Applied = opt.Applied;
            fresh.DefaultValue = opt.DefaultValue;
            fresh.BeforeStateCaptured = opt.BeforeStateCaptured;
        }

        // A null line leaves the switch with no remark, since its old remark was already removed.
        var line = HardeningResultLine(opt, apply, result);
        if (line is { } l) _hardeningErrors[opt.Id] = l;

        // The rows are rebuilt from _hardening, so the clicked CheckBox is replaced, not reused.
        PaintHardening();
    }

    // The audit-mode prompt. The recorded original is read off the UI thread before the prompt opens.
    private async Task<bool> ConfirmAuditModeAsync(DefenderHardeningOption opt)
    {
        var svc = MainWindow.Defender;
        DefenderService.CaptureOutcome captured;
        // With no service, or a failed peek, a default outcome is passed on. OffRestoresClause
        // picks its sentence from the outcome's Read field.
        try { captured = svc == null ? default : await Task.Run(() => svc.PeekHardeningOriginal(opt.Id)); }
        catch { captured = default; }
        // The page left while the record was read: treated as a decline.
        if (!IsLoaded) return false;
        var revert = OffRestoresClause(opt, captured.Read, captured.Original);
        // Only OK confirms; Cancel or closing the box declines.
        return MessageBox.Show(
            $"{ShortName(opt)} (audit mode)\n\n{opt.Description}\n\nApply it now? {revert}",
            "Strengthen Defender", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
    }

    // The Off-restores sentence for THIS switch: the recorded value when it could be read, otherwise
    // the general promise.
    internal static string OffRestoresClause(DefenderHardeningOption opt, DefenderService.RecordRead read, string? original)
    {
        // Three sentences. A readable record with a value names that value; a readable record with
        // none says the present value comes back; an unreadable record gives the general promise.
        // For example, "cfa" with a recorded "1" ends "(block mode)."
        if (read == DefenderService.RecordRead.Ok)
        {
            if (original == null)
                return "Switching it off puts back the value it has now.";
            return "Switching it off puts back the earlier value BRUTAL recorded (" +
                DescribeValue(opt, original) + ").";
        }
        return "Switching it off puts back the value BRUTAL recorded before it first changed this setting.";
    }

    // Controlled folder access and network protection store a mode; the rest are on or off.
    internal static string DescribeValue(DefenderHardeningOption opt, string value)
    {
        // Mode-storing switches map their number to words, and an unknown number is shown as it
        // is. Every other switch is described as on or off through the service's hardened test.
        if (opt.Id is "cfa" or "netprot")
            return value switch
            {
                "0" => "off",
                "1" => "block mode",
                "2" => "audit mode",
                "3" => "block disk changes only",
                "4" => "audit disk changes only",
                _ => value,
            };
        return DefenderService.IsAtLeastHardened(opt, value) ? "on" : "off";
    }

    // One plain-language result line per hardening switch, or null when the commit's outcome needs no remark.
    // Warn carries the colour, so a line that announces a problem never paints as if it had passed.
    internal static (string Title, string Detail, bool Warn)? HardeningResultLine(DefenderHardeningOption opt, bool apply, HardeningResult result)
    {
        // Done needs a remark only when Off left the switch still on: the recorded earlier value
        // was on, so a non-warning note explains it. Done while turning on, or Off that really
        // turned it off, gives null.
        switch (result)
        {
            case HardeningResult.Done:
                // Off put back an original that was already on.
                if (apply || !opt.Applied) return null;
                return ("Was on before BRUTAL", "Off put back the value this had before BRUTAL changed it, which was on. To turn it off, change it in Windows Security.", false);
            case HardeningResult.NotApplied:
                // The title changes with the direction of the attempt; the detail is the same for
                // both.
                return (apply ? "Windows didn't apply that (Tamper Protection?)" : "Windows didn't restore that (Tamper Protection?)",
                        "Windows kept its current value. The switch shows what Windows reports now.", true);
            case HardeningResult.WriteFailed:
                // The detail for Off adds that the earlier value is still on record.
                return apply
                    ? ("Couldn't make that change", "BRUTAL's request didn't complete, so the setting stays as Windows reports it now. The switch shows that value.", true)
                    : ("Couldn't put that back", "BRUTAL's request didn't complete, so the setting stays as Windows reports it now. Its earlier value is still on record.", true);
            case HardeningResult.NotWritten:
                // Turning on without being able to record the current value changes nothing.
                // Turning off with no recorded value will not guess a default.
                return apply
                    ? ("Couldn't record its current value, so nothing changed", "BRUTAL records each setting before it changes it, so Off can put it back. That record couldn't be made just now, so the setting was left as it is. Try again in a moment.", true)
                    : ("No earlier value on record — change it in Windows Security", "BRUTAL only puts back a value it recorded before changing it, and never guesses a default.", true);
            case HardeningResult.RecordUnreadable:
                return apply
                    ? ("Couldn't read BRUTAL's record of earlier values, so nothing changed", "BRUTAL changes a setting only when it can record the value to put back. The record is on disk but couldn't be opened just now. Try again in a moment.", true)
                    : ("Couldn't read BRUTAL's record of the earlier value, so nothing changed", "The record is still on disk; BRUTAL left the setting as it is rather than guess. Try again in a moment.", true);
            case HardeningResult.RecordSetAside:
                return apply
                    ? ("BRUTAL's record of earlier values couldn't be read, so nothing changed", "BRUTAL set that record aside (kept, not deleted) and starts a new one with your next change.", true)
                    : ("BRUTAL's record of the earlier value couldn't be read — change it in Windows Security", "BRUTAL set that record aside (kept, not deleted). It never guesses an earlier value.", true);
            // Covers Unconfirmed, which also results from a thrown commit, and any other result
            // value.
            default:
                return ("Couldn't confirm that change", "Windows didn't answer when BRUTAL read the setting back, so the switch shows the last value Windows reported. Windows Security shows the current one.", true);
        }
    }

    // ── Integrity audit ───────────────────────────────────────────────

    private static readonly (FindingCategory Category, string Label, string Key)[] Checks =
    {
        (FindingCategory.WmiPersistence, "WMI persistence", "WMI persistence"),
        (FindingCategory.Autorun, "Autoruns", "Autoruns"),
        (FindingCategory.ScheduledTask, "Scheduled tasks", "Scheduled tasks"),
        (FindingCategory.ImageHijack, "Image hijacks", "Image hijacks"),
        (FindingCategory.HostsHijack, "Hosts file", "Hosts file"),
        (FindingCategory.NetworkHijack, "Network proxy", "Network / proxy"),
        (FindingCategory.BrowserHijack, "Browser policies", "Browser policies"),
        (FindingCategory.RootCertificate, "Root certificates", "Root certificates"),
        (FindingCategory.ServiceTamper, "Service tamper", "Service tamper"),
        (FindingCategory.ProcessMasquerade, "Process masquerade", "Process masquerade"),
    };

    /// <summary>
    /// True from the start of Audit_Click's run until its finally block. It keeps the button as
    /// "Cancel audit" and lets progress lines reach the status.
    /// </summary>
    private bool _auditBusy;
    /// <summary>
    /// A new source for each audit, cancelled by a second click or by unloading.
    /// </summary>
    private CancellationTokenSource? _auditCts;

    // Progress lines from the audit, shown while it runs.
    private void OnAuditLog(string line)
    {
        try
        {
            // The audit may raise lines from any thread, so the update is posted to the UI thread.
            // Lines that arrive after the audit ends, or after the page leaves, are dropped.
            Dispatcher.BeginInvoke(() =>
            {
                if (IsLoaded && _auditBusy) AuditStatus.Text = line.Trim();
            });
        }
        catch { }
    }

    /// <summary>
    /// Paints from ThreatScan's last results; it performs no scan itself.
    /// </summary>
    private void PaintAudit()
    {
        var scan = MainWindow.ThreatScan;
        var when = scan?.LastScanTime;
        ChecksPanel.Children.Clear();
        // Never run this session: every check chip shows neutral with no count.
        if (scan is null || when is null)
        {
            AuditWhen.Text = "Not run this session";
            FindingsRun.Text = "—";
            FindingsRun.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            FindingsUnit.Text = " findings";
            FailedChecksRun.Text = "";
            foreach (var (_, label, _) in Checks)
                ChecksPanel.Children.Add(CheckChip(label, 0, false));
            // While an audit runs the button keeps "Cancel audit".
            if (!_auditBusy) BtnAuditText.Text = "Run audit";
            return;
        }
        var findings = scan.Findings;
        var failed = scan.FailedChecks;
        // For example, 5 findings with 2 fixed show "5 findings · 2 fixed" in amber, because 3
        // remain.
        int fixedCount = findings.Count(f => f.Fixed), remaining = findings.Count - fixedCount;
        AuditWhen.Text = "ran " + Relative(DateTime.Now - when.Value);
        FindingsRun.Text = findings.Count.ToString(CultureInfo.InvariantCulture);
        FindingsRun.SetResourceReference(TextBlock.ForegroundProperty, remaining > 0 ? "WarnTextBrush" : "TextBrightBrush");
        FindingsUnit.Text = (findings.Count == 1 ? " finding" : " findings") + (fixedCount > 0 ? $" · {fixedCount} fixed" : "");
        // Shown only when at least one check failed, e.g. " · 2 couldn't run".
        FailedChecksRun.Text = failed.Count == 0 ? "" : $" · {failed.Count} couldn't run";
        foreach (var (cat, label, key) in Checks)
        {
            // Each check chip counts only the unfixed findings in its category.
            int unfixed = findings.Count(f => f.Category == cat && !f.Fixed);
            // Failed checks are matched by Key, not Label; the network check's key is "Network /
            // proxy" while its label is "Network proxy".
            bool broke = failed.Contains(key);
            ChecksPanel.Children.Add(CheckChip(label, unfixed, broke));
        }
        // With findings the button offers a review, e.g. "Review 1 finding →" or "Review 3
        // findings →"; with none it offers a new run.
        if (!_auditBusy)
            BtnAuditText.Text = findings.Count > 0
                ? $"Review {findings.Count} finding{(findings.Count == 1 ? "" : "s")} →"
                : "Run audit";
    }

    private ContentControl CheckChip(string label, int findings, bool failed)
    {
        // A count outranks a failure: a check that both failed and found something shows as amber
        // with its count.
        if (findings > 0)
            return new ContentControl { Style = S("DsChipWarn"), Content = $"{label} · {findings}", Margin = new Thickness(0, 0, 8, 8) };
        if (failed)
        {
            var c = new ContentControl { Style = S("DsChipOff"), Content = label, Margin = new Thickness(0, 0, 8, 8), ToolTip = "This check couldn't run" };
            c.SetResourceReference(Control.ForegroundProperty, "WarnTextBrush");
            return c;
        }
        var ok = new ContentControl { Style = S("DsChip"), Content = label, Margin = new Thickness(0, 0, 8, 8) };
        ok.SetResourceReference(Control.ForegroundProperty, "TextDimBrush");
        return ok;
    }

    /// <summary>
    /// The one button has three roles: cancel a running audit, review existing findings on the
    /// Threat page, or start a new audit.
    /// </summary>
    private async void Audit_Click(object? sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        var scan = MainWindow.ThreatScan;
        if (scan is null) return;
        // A click during a run only cancels; the running call's own finally block tidies up.
        if (_auditBusy) { try { _auditCts?.Cancel(); } catch { } return; }
        // With findings on record the button reviews them on the Threat page instead of re-running.
        if (scan.LastScanTime != null && scan.Findings.Count > 0)
        {
            MainWindow.Instance?.NavigateTo("NavThreat");
            return;
        }

        _auditBusy = true;
        _auditCts = new CancellationTokenSource();
        // The button and the status line change before the await, so the user sees at once that
        // the audit started.
        BtnAuditText.Text = "Cancel audit";
        AuditStatus.Text = "Running audit…";
        AuditStatus.Visibility = Visibility.Visible;

        var completed = false;
        try
        {
            // completed is set only when the audit returns without throwing.
            await scan.ScanAsync(_auditCts.Token);
            completed = true;
        }
        catch (OperationCanceledException) { AuditStatus.Text = "Audit cancelled."; }
        catch (Exception ex) { AuditStatus.Text = "Audit error: " + ex.Message; }
        finally
        {
            _auditBusy = false;
            // A completed audit makes what starts with Windows now Guardian's persistence baseline — Pro only.
            if (completed && MainWindow.LicMgr?.License?.IsPro == true)
                _ = Task.Run(() =>
                {
                    try { MainWindow.Guardian?.AcknowledgePersistenceBaseline(); } catch { }
                });
        }

        // Left during the audit: nothing is repainted.
        if (!IsLoaded) return;
        // A cancel or error line stays visible; a completed audit speaks through the repaint.
        if (completed) AuditStatus.Visibility = Visibility.Collapsed;
        // Both the audit strip and the persistence line are repainted, since a completed audit can
        // change both.
        PaintAudit();
        PaintPersistence();
    }

    private static string Relative(TimeSpan ago)
    {
        // Values are cut down, not rounded: 89 seconds is "just now", 59.9 minutes is "59 min
        // ago", and 30 hours is "1 d ago".
        if (ago.TotalSeconds < 90) return "just now";
        if (ago.TotalMinutes < 60) return (int)ago.TotalMinutes + " min ago";
        if (ago.TotalHours < 24) return (int)ago.TotalHours + " h ago";
        return (int)ago.TotalDays + " d ago";
    }

    // ── Auto-maintain (Pro) ───────────────────────────────────────────

    private void AutoMaintain_Click(object? sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        var on = ChkAutoMaintain.IsChecked == true;
        // Without Pro, turning on is reverted and explained. Turning off is always allowed.
        if (on && MainWindow.LicMgr?.License?.IsPro != true)
        {
            ChkAutoMaintain.IsChecked = false;
            MessageBox.Show(
                "Auto-maintain is a Pro feature.\n\nWhen Defender's definitions are more than 7 days old, Guardian runs a quick scan (updating them first) — never while a game is detected. Upgrade on the License page to turn it on.",
                "Pro feature", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The choice is stored on the Defender service; with no service the checkbox changes only
        // on screen.
        if (MainWindow.Defender != null) MainWindow.Defender.AutoMaintenanceEnabled = on;
    }
}
