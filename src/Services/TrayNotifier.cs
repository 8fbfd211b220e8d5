using System.Runtime.InteropServices;
using WF = System.Windows.Forms;
using System.Windows;

namespace TelneVia.Services;

/// <summary>
/// One notification request. Feature detectors go through the named entry points on
/// <see cref="TrayNotifier"/>, which enforces cadence, dedup and categories in one place.
/// </summary>
public sealed class TrayNotification
{
    public NotifyCategory Category;
    public NotifyPriority Priority;
    public string Title = "";
    public string Text = "";
    public string NavTarget = "";   // page id to jump to when the notification is clicked
    public string DedupKey = "";    // identical key inside its cooldown window is dropped
    /// <summary>Cue appended to <see cref="Text"/> only when a native balloon is shown —
    /// the in-window toast can't be clicked.</summary>
    public string ClickHint = "";
    /// <summary>Dedup window; <see cref="TimeSpan.MaxValue"/> = once per process for a given key.</summary>
    public TimeSpan Cooldown;
    /// <summary>Render as a neutral Info balloon instead of the default Warning icon
    /// (finished reports need no action).</summary>
    public bool InfoStyle;
}

/// <summary>
/// The one owner of tray notifications. Cadence: per-key cooldown, 6h per category,
/// 60s global floor; nothing is shown while a game is running.
/// </summary>
public sealed class TrayNotifier
{
    private static readonly TimeSpan CategoryFloor = TimeSpan.FromHours(6);
    private static readonly TimeSpan GlobalCap = TimeSpan.FromSeconds(60);

    /// <summary>Amounts below this are too small to be worth naming in a clean report.</summary>
    internal const long CleanNoiseFloorBytes = 32L * 1024 * 1024;

    private readonly object _gate = new();
    private readonly Dictionary<string, DateTime> _lastSentUtc = new(); // dedup key -> last send
    /// <summary>Last delivered notification per category — rate-limit bookkeeping, kept
    /// separate from <see cref="_lastSentUtc"/>.</summary>
    private readonly Dictionary<NotifyCategory, DateTime> _lastCategoryUtc = new();
    private DateTime _lastAnyUtc = DateTime.MinValue;
    private string _lastNavTarget = "";

    private readonly Func<WF.NotifyIcon?> _icon;
    private readonly Action<string> _navigate;
    private readonly Func<bool> _isForeground;
    private readonly Func<bool> _userIsLooking;
    private readonly Action _restoreWindow;
    private readonly Action<string, bool> _inWindowToast; // (text, warningStyle)
    private readonly Func<bool> _isGaming;
    private readonly Func<bool> _autoCleanRunning;

    // userIsLooking: whether the user can actually see BRUTAL right now (its window is the
    // focused app). Seam for tests.
    public TrayNotifier(Func<WF.NotifyIcon?> iconAccessor, Action<string> navigate,
        Func<bool> isForeground, Action restoreWindow, Action<string, bool> inWindowToast,
        Func<bool>? isGaming = null, Func<bool>? autoCleanRunning = null,
        Func<bool>? userIsLooking = null)
    {
        _icon = iconAccessor;
        _navigate = navigate;
        _isForeground = isForeground;
        _restoreWindow = restoreWindow;
        _inWindowToast = inWindowToast;
        _isGaming = isGaming ?? PlayerIsGaming;
        // The snapshot is warmed only when the built-in game probe is used; an injected probe
        // needs no warm-up.
        if (isGaming is null) LiveGameSignal.WarmSnapshot();
        _autoCleanRunning = autoCleanRunning ?? GuardianIsAutoCleaning;
        _userIsLooking = userIsLooking ?? UserIsLookingAtThisApp;
    }

    /// <summary>True when BRUTAL's own window is the focused foreground window and the user
    /// gave input within the last minute.</summary>
    private static bool UserIsLookingAtThisApp()
    {
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return false;
            GetWindowThreadProcessId(hwnd, out uint pid);
            // The window must belong to this process and the idle time must round to zero minutes;
            // either check alone is not enough.
            return (int)pid == Environment.ProcessId && AppAutoUpdateGate.UserIdleMinutes() == 0;
        }
        catch { return false; }
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    private static bool PlayerIsGaming() => LiveGameSignal.GameOrEmulatorRunning();

    /// <summary>While an automatic clean is running, the junk notice stays quiet.</summary>
    private static bool GuardianIsAutoCleaning()
    {
        try { return MainWindow.Guardian?.AutoCleanInProgress ?? false; }
        catch { return false; }
    }

    /// <summary>Status balloon that bypasses dedup and cadence; held back while gaming.</summary>
    public void ShowStatusBalloon(string title, string text) => ShowStatus(title, text, respectGaming: true);

    /// <summary>Status balloon shown as BRUTAL exits for an update; not held back while gaming.</summary>
    public void ShowUpdateExitBalloon(string title, string text) => ShowStatus(title, text, respectGaming: false);

    /// <summary>Test seam: whether a status balloon may show. A failing game probe does not block it.</summary>
    internal bool StatusBalloonAllowed(bool respectGaming)
    {
        if (!NotificationSettings.Enabled) return false;
        if (!respectGaming) return true;
        try { return !_isGaming(); }
        catch { return true; }
    }

    private void ShowStatus(string title, string text, bool respectGaming)
    {
        try
        {
            if (!StatusBalloonAllowed(respectGaming)) return;
            // Clearing the target stops a click on this status balloon from opening the page of an
            // earlier notice.
            lock (_gate) _lastNavTarget = ""; // status toast replaces any prior click target
            var icon = _icon();
            // Status balloons never un-hide the icon, unlike high-priority notices.
            if (icon?.Visible != true) return; // no visible tray icon — nowhere to show it
            icon.BalloonTipTitle = title;
            icon.BalloonTipText = text;
            icon.BalloonTipIcon = WF.ToolTipIcon.Info;
            icon.ShowBalloonTip(2000);
        }
        catch { }
    }

    /// <summary>Where a notification is allowed to appear.</summary>
    internal enum Surface { None, Balloon, InWindow, BalloonOnHiddenIcon }

    /// <summary>Visible tray icon → balloon; user looking at the window → in-window toast;
    /// otherwise only high-priority notices show, as a balloon on the un-hidden icon.</summary>
    internal static Surface ChooseSurface(bool iconVisible, bool windowShown, bool userLooking, NotifyPriority priority)
    {
        if (iconVisible) return Surface.Balloon;
        // The in-window toast needs both a shown window and an active user; a shown but unattended
        // window gets nothing.
        if (windowShown && userLooking) return Surface.InWindow;
        // Only high-priority notices force the hidden icon visible, so normal notices are dropped
        // rather than changing tray state.
        if (priority == NotifyPriority.High) return Surface.BalloonOnHiddenIcon;
        return Surface.None;
    }

    internal Surface SurfaceFor(TrayNotification n)
    {
        bool iconVisible = false, windowShown = false, looking = false;
        // Each probe fails closed to false, so one broken probe only narrows the choice toward
        // None.
        try { iconVisible = _icon()?.Visible == true; } catch { }
        try { windowShown = _isForeground(); } catch { }
        try { looking = windowShown && _userIsLooking(); } catch { }
        return ChooseSurface(iconVisible, windowShown, looking, n.Priority);
    }

    /// <summary>Unified notify. Returns true if it passed the gates and was dispatched
    /// (so the caller can decide whether to consume a one-shot request).</summary>
    public bool Notify(TrayNotification n, Action? onSent = null)
    {
        try
        {
            bool gaming = false;
            // A failing game probe counts as not gaming, so notices are not blocked by a broken
            // probe.
            try { gaming = _isGaming(); } catch { }
            lock (_gate)
            {
                if (!ShouldSend(n, gaming)) return false;
                var stamp = DateTime.UtcNow;
                // Stamps are taken inside the lock together with the gate check, so two concurrent
                // calls cannot both pass the same cooldown.
                _lastSentUtc[n.DedupKey] = stamp;
                _lastCategoryUtc[n.Category] = stamp;
                _lastAnyUtc = stamp;
                _lastNavTarget = n.NavTarget;
            }
            // Commit the caller's bookkeeping now, before the surface is resolved.
            try { onSent?.Invoke(); } catch { }

            var app = System.Windows.Application.Current;
            // Without a WPF application there is nowhere to render, yet the notice still counts as
            // sent and its cooldowns stand.
            if (app is null) return true;
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                var surface = SurfaceFor(n);
                if (surface == Surface.None) return;
                // A balloon that fails or has no icon falls through to the in-window toast below
                // rather than being lost.
                if (surface is Surface.Balloon or Surface.BalloonOnHiddenIcon)
                {
                    try
                    {
                        var icon = _icon();
                        if (icon != null)
                        {
                            // Un-hiding the icon here is deliberate and stays in effect after the
                            // balloon closes.
                            if (surface == Surface.BalloonOnHiddenIcon) icon.Visible = true;
                            icon.BalloonTipTitle = n.Title;
                            icon.BalloonTipText = BalloonText(n);
                            icon.BalloonTipIcon = IsWarningStyle(n) ? WF.ToolTipIcon.Warning : WF.ToolTipIcon.Info;
                            icon.ShowBalloonTip(8000);
                            return;
                        }
                    }
                    catch { }
                }
                // No balloon shown: fall back to the in-window toast while the window is up.
                try { if (_isForeground()) _inWindowToast(InWindowText(n), IsWarningStyle(n)); } catch { }
            }));
            // True means accepted and stamped, not that anything was shown: the surface is
            // resolved later and may be None.
            return true;
        }
        catch { return false; }
    }

    /// <summary>Text rendered into the native balloon.</summary>
    internal static string BalloonText(TrayNotification n)
        => string.IsNullOrEmpty(n.ClickHint) ? n.Text : n.Text + " " + n.ClickHint;

    /// <summary>Text rendered into the in-window toast, which has no click target.</summary>
    internal static string InWindowText(TrayNotification n)
        => n.Title + " \u2014 " + n.Text;

    /// <summary>Finished reports: never held back by the category and global floors.</summary>
    internal static bool IsCompletionReport(NotifyCategory c)
        => c is NotifyCategory.Applied or NotifyCategory.Cleaned;

    /// <summary>Whether a notification with this dedup key was already delivered.</summary>
    internal bool WasSent(string dedupKey)
    {
        lock (_gate) return _lastSentUtc.ContainsKey(dedupKey);
    }

    /// <summary>Warning icon for pending-action notifications; neutral Info for finished
    /// reports.</summary>
    internal static bool IsWarningStyle(TrayNotification n)
        => n.Priority == NotifyPriority.High && !n.InfoStyle;

    private bool ShouldSend(TrayNotification n, bool gaming)
    {
        if (!NotificationSettings.Enabled) return false;

        // Per-category toggles; Applied reports share the app-update toggle, Cleaned is never gated.
        bool allowed = n.Category switch
        {
            NotifyCategory.SelfUpdate => NotificationSettings.SelfUpdate,
            NotifyCategory.AppUpdates => NotificationSettings.AppUpdates,
            NotifyCategory.DriverUpdates => NotificationSettings.DriverUpdates,
            NotifyCategory.License => NotificationSettings.License,
            NotifyCategory.Junk => NotificationSettings.Junk,
            NotifyCategory.Applied => NotificationSettings.AppUpdates,
            NotifyCategory.Cleaned => true,
            _ => true,
        };
        if (!allowed) return false;

        // A running game suppresses every notification.
        if (gaming) return false;

        if (n.Priority == NotifyPriority.Normal)
        {
            // Normal-priority notices are withheld while the window is in front; a failing probe
            // lets them through.
            try { if (_isForeground()) return false; } catch { }
        }

        // Dedup window for this key; MaxValue means "once per process".
        if (_lastSentUtc.TryGetValue(n.DedupKey, out var prev))
        {
            // MaxValue is checked first because subtracting it is never needed; a previous send
            // alone blocks the key for good.
            if (n.Cooldown == TimeSpan.MaxValue) return false;
            if (DateTime.UtcNow - prev < n.Cooldown) return false;
        }

        // Completion reports skip the 6h category and 60s global floors but still obey toggles,
        // gaming, and their own dedup key.
        if (IsCompletionReport(n.Category)) return true;

        // Per-category 6h floor.
        if (_lastCategoryUtc.TryGetValue(n.Category, out var cat) && DateTime.UtcNow - cat < CategoryFloor)
            return false;

        // Global 60s floor.
        if (DateTime.UtcNow - _lastAnyUtc < GlobalCap) return false;

        return true;
    }

    /// <summary>Native balloon click handler.</summary>
    public void OnClicked()
    {
        try
        {
            _restoreWindow();
            string target;
            // The target is consumed atomically, so a second click on the same balloon does not
            // navigate again.
            lock (_gate) { target = _lastNavTarget; _lastNavTarget = ""; }
            if (!string.IsNullOrEmpty(target)) _navigate(target);
        }
        catch { }
    }

    // ---------------------------------------------------------------- named entry points

    private static string NotifiedUpdateFile => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "last_notified_update.txt");

    private int _lastAppCount = -1, _lastDriverCount = -1;
    private long _lastJunkGb = -1;

    /// <summary>Seed counts so the watchers only notify on increases, not on first scan.</summary>
    public void SeedCounts(int appUpdates, int driverUpdates, long junkBytes)
    {
        // Junk is tracked in whole GB; 1.9 GB seeds as 1, so a later 2.0 GB reading counts as a
        // rise.
        lock (_gate) { _lastAppCount = appUpdates; _lastDriverCount = driverUpdates; _lastJunkGb = junkBytes / (1024L * 1024 * 1024); }
    }

    /// <summary>App-update notice, only when the count rises above the last known one.</summary>
    public void AppUpdates(int count)
    {
        lock (_gate)
        {
            if (count <= 0) { _lastAppCount = 0; return; }
            // A falling count is recorded without a notice, so a later rise from the lower value
            // notifies again.
            if (_lastAppCount >= 0 && count <= _lastAppCount) { _lastAppCount = count; return; }
        }
        Notify(new TrayNotification
        {
            Category = NotifyCategory.AppUpdates, Title = "App updates available",
            Text = (count == 1 ? "1 app update is" : $"{count} app updates are") + " ready to install.",
            ClickHint = "Click to review.",
            NavTarget = "NavUpdates", DedupKey = $"apps:{count}", Cooldown = TimeSpan.FromDays(7),
        }, () => { lock (_gate) _lastAppCount = count; });
    }

    /// <summary>Report of apps updated in the background.</summary>
    public void AppsUpdated(int count, string names, bool restartRecommended)
    {
        if (count <= 0) return;
        var text = count == 1 ? names + " was updated in the background." : $"{count} apps were updated in the background: {names}.";
        if (restartRecommended) text += " One of them needs a restart to finish.";
        Notify(new TrayNotification { Category = NotifyCategory.Applied, Priority = NotifyPriority.High,
            Title = count == 1 ? "An app was updated" : $"{count} apps were updated", Text = text, ClickHint = "Click to see what changed.",
            NavTarget = "NavUpdates", DedupKey = $"applied:{DateTime.UtcNow:yyyyMMddHHmm}:{count}", Cooldown = TimeSpan.FromMinutes(1) });
    }

    /// <summary>Driver counterpart of <see cref="AppsUpdated"/>.</summary>
    public void DriversUpdated(int count, bool rebootRequired, bool anyUnverified)
    {
        // With count 0 and unverified drivers the text still reads "0 drivers were updated."
        if (count <= 0 && !anyUnverified) return;
        var text = count == 1 ? "1 driver was updated." : $"{count} drivers were updated.";
        if (anyUnverified) text += " Some couldn't be confirmed.";
        if (rebootRequired) text += " Restart when convenient.";
        Notify(new TrayNotification { Category = NotifyCategory.Applied, Priority = NotifyPriority.High,
            Title = count == 1 ? "A driver was updated" : "Drivers were updated", Text = text, ClickHint = "Click to see what changed.",
            NavTarget = "NavUpdates", DedupKey = $"driversapplied:{DateTime.UtcNow:yyyyMMddHHmm}:{count}", Cooldown = TimeSpan.FromMinutes(1) });
    }

    /// <summary>Automatic-clean completion report. Returns true when the report needs no
    /// further delivery attempt: nothing worth saying, already delivered, or delivered now.</summary>
    public bool AutoCleaned(CleanReport report)
    {
        var notice = CleanNotice(report);
        if (notice is null) return true;
        lock (_gate)
        {
            // Checked before Notify so an already delivered report answers true and the outbox
            // stops retrying it.
            if (_lastSentUtc.ContainsKey(notice.DedupKey)) return true;
        }
        return Notify(notice);
    }

    /// <summary>The notification for a clean report, or null when nothing was removed.</summary>
    internal static TrayNotification? CleanNotice(CleanReport report)
    {
        var text = AutoCleanedText(report.RemovedBytes, report.VerifiedBytes, report.PendingBytes, report.HeldBy);
        if (text is null) return null;
        return new TrayNotification { Category = NotifyCategory.Cleaned, Priority = NotifyPriority.High, InfoStyle = true,
            Title = "Daily clean finished", Text = text, ClickHint = "Click to see what was cleared.", NavTarget = "NavJunk",
            DedupKey = CleanReportKey(report), Cooldown = TimeSpan.MaxValue };
    }

    /// <summary>
    /// Round-trip "o" format keeps full precision, so two cleans at different instants never share
    /// a key.
    /// </summary>
    internal static string CleanReportKey(CleanReport report) => $"autoclean:{report.CleanedUtc:o}";

    /// <summary>Clean report wording: verified bytes when they clear the noise floor,
    /// otherwise the removed total; bytes still held by open apps are named separately.</summary>
    internal static string? AutoCleanedText(long removedBytes, long verifiedBytes, long pendingBytes, IReadOnlyList<string> heldBy)
    {
        static string Size(long bytes) => DiskAnalyzerService.FormatSize(bytes);

        if (removedBytes <= 0) return null;
        // Verified and pending are clamped into 0..removed so the remainder computed below cannot
        // go negative from bad input.
        var verified = Math.Clamp(verifiedBytes, 0L, removedBytes);
        pendingBytes = Math.Clamp(pendingBytes, 0L, removedBytes);
        var holders = heldBy.Count > 0 ? string.Join(" / ", heldBy) : "an app";
        bool verifiedCounts = verified >= CleanNoiseFloorBytes;
        var text = verifiedCounts ? "Freed " + Size(verified) + " of safe junk." : "Removed " + Size(removedBytes) + " of safe junk.";
        if (pendingBytes > 0)
            text += verifiedCounts ? $" {Size(pendingBytes)} more frees up when {holders} closes." : $" {Size(pendingBytes)} of it frees up when {holders} closes.";
        // Example: removed 500 MB, verified 300 MB, pending 100 MB leaves 100 MB, above the 32 MB
        // floor, so the total is named too.
        if (verifiedCounts && removedBytes - verified - pendingBytes >= CleanNoiseFloorBytes)
            text = text + " " + Size(removedBytes) + " removed in all.";
        return text;
    }

    /// <summary>Driver-update notice, only when the count rises above the last known one.</summary>
    public void DriverUpdates(int count)
    {
        lock (_gate)
        {
            if (count <= 0) { _lastDriverCount = 0; return; }
            if (_lastDriverCount >= 0 && count <= _lastDriverCount) { _lastDriverCount = count; return; }
        }
        Notify(new TrayNotification
        {
            Category = NotifyCategory.DriverUpdates, Title = "Driver updates found",
            Text = (count == 1 ? "1 driver update is" : $"{count} driver updates are") + " available from Windows Update.",
            ClickHint = "Click to review.",
            NavTarget = "NavUpdates", DedupKey = $"drivers:{count}", Cooldown = TimeSpan.FromDays(7),
        }, () => { lock (_gate) _lastDriverCount = count; });
    }

    /// <summary>Reclaimable-junk notice, in whole GB, only when the amount rises.</summary>
    public void Junk(long bytes)
    {
        long gb = bytes / (1024L * 1024 * 1024);
        lock (_gate)
        {
            if (gb <= 0) { _lastJunkGb = 0; return; }
            if (_lastJunkGb >= 0 && gb <= _lastJunkGb) { _lastJunkGb = gb; return; }
        }
        // Checked outside the lock and after the count test, so a skipped notice during a clean
        // leaves the last GB unchanged.
        if (_autoCleanRunning()) return;
        Notify(new TrayNotification
        {
            Category = NotifyCategory.Junk, Title = "Disk space to reclaim",
            Text = $"About {gb} GB of safe junk can be cleared.",
            ClickHint = "Click to review.",
            NavTarget = "NavJunk", DedupKey = $"junk:{gb}", Cooldown = TimeSpan.FromHours(72),
        }, () => { lock (_gate) _lastJunkGb = gb; });
    }

    /// <summary>Self-update notice. Optional updates are announced once per version (the
    /// announced version is remembered on disk); required ones repeat daily.</summary>
    public void SelfUpdate(string version, bool mandatory)
    {
        if (string.IsNullOrWhiteSpace(version)) return;
        if (!mandatory)
        {
            try
            {
                // A read failure falls through to notifying, so a broken file can repeat the
                // notice but never hides it.
                if (System.IO.File.Exists(NotifiedUpdateFile) && System.IO.File.ReadAllText(NotifiedUpdateFile).Trim() == version) return;
            }
            catch { }
        }
        Notify(new TrayNotification
        {
            Category = NotifyCategory.SelfUpdate, Priority = mandatory ? NotifyPriority.High : NotifyPriority.Normal,
            Title = mandatory ? "Important update required" : "BRUTAL update available",
            Text = mandatory ? "Version " + version + " is a required update." : "Version " + version + " is ready.",
            ClickHint = mandatory ? "Click to install from Settings." : "Click to update from Settings.",
            NavTarget = "NavSettings", DedupKey = "selfupdate:" + version,
            Cooldown = mandatory ? TimeSpan.FromHours(24) : TimeSpan.MaxValue,
        }, () =>
        {
            // Required updates are not remembered on disk so they can repeat after the 24h
            // cooldown and across restarts.
            if (mandatory) return;
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(NotifiedUpdateFile)!);
                System.IO.File.WriteAllText(NotifiedUpdateFile, version);
            }
            catch { }
        });
    }

    /// <summary>Licence notice; grace, expired and degraded states are high priority.</summary>
    public void License(string state, string message)
    {
        // Any other state string is treated as a normal-priority renewal reminder.
        bool urgent = state == "grace" || state == "expired" || state == "degraded";
        Notify(new TrayNotification
        {
            Category = NotifyCategory.License, Priority = urgent ? NotifyPriority.High : NotifyPriority.Normal,
            Title = urgent ? "Your Pro needs attention" : "Pro renewal coming up",
            Text = message, NavTarget = "NavLicense", DedupKey = "license:" + state,
            Cooldown = state == "expired" ? TimeSpan.MaxValue : TimeSpan.FromHours(24),
        });
    }
}
