#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TelneVia.Controls;
using TelneVia.Services;

namespace TelneVia.Views
{
    public partial class SettingsView : System.Windows.Controls.UserControl, IFixedCanvasPage, INavigationTarget
    {
        // Minimum height the Settings canvas is laid out at.
        internal const double CanvasFloor = 752;
        /// <summary>
        /// Exposed to the fixed-canvas host as this page's minimum height.
        /// </summary>
        public double MinCanvasHeight => CanvasFloor;

        // Licence card state: "Renew" swapped in when a held key is in trouble,
        // and the deliberate "Account & key" quiet path when it is fine.
        bool _licRenew;

        string? _readyInstaller; bool _probingInstaller;

        // ----- Update state -----
        bool _updateBusy;
        string? _readySha;            // SHA256 the cached installer was verified against
        TelneVia.Services.UpdateInfo? _manualResult;     // last MANUAL check result
        TelneVia.Services.UpdateInfo? _silentAtManual;   // what the silent check said at that moment
        bool _manualChecked;

        public SettingsView()
        {
            InitializeComponent();
            SyncThemeToggle(App.IsDarkTheme);
            SyncAccentChoice(App.Accent);
            // Disabled until the real OS task state is read: ticking the
            // untouched box would request an enable.
            ChkStartup.IsEnabled = false;
            // Fire-and-forget: the checkbox is enabled only when this finishes, so the page paints
            // without waiting on the OS query.
            _ = InitStartupToggleAsync();
            ChkAutoUpdate.IsChecked = TelneVia.Services.UpdateService.AutoUpdateEnabled;
            // BRUTAL Notifications settings (Windows toast switches).
            LoadNotificationToggles();
            // Diagnostics settings: crash-report mode (Ask / Always / Never) and
            // the beacon opt-out.
            LoadDiagnosticsToggles();
            // Installed version: the running build's own version string.
            VersionText.Text = MainWindow.VERSION;
            // Store edition only.
            EditionText.Visibility = TelneVia.Services.AppEdition.IsStore
                ? Visibility.Visible : Visibility.Collapsed;
            // Store edition: hide the website link.
            if (TelneVia.Services.AppEdition.IsStore)
            {
                WebsiteLinkSeparator.Visibility = Visibility.Collapsed;
                WebsiteLink.Visibility = Visibility.Collapsed;
            }
            // Label the update area's actual state from the start, so an empty
            // area never reads as something that failed to load.
            PaintUpdateState();
            // Licence card and pending update are painted once now and again on every reveal
            // below.
            RefreshLicenseCard();
            SurfacePendingUpdate();
            // Re-read on EVERY reveal, not just the first: the silent 6-hour
            // re-check can land while this page is hidden and had nowhere to
            // paint until the next visit.
            IsVisibleChanged += (_, e) =>
            {
                // Only the becoming-visible edge refreshes; hiding the page does no work.
                if (e.NewValue is not true) return;
                SurfacePendingUpdate();
                RefreshLicenseCard();
                PaintUpdateState();
                _ = LoadDiagLedgerAsync();
            };
            // And once the page is actually in the tree: the sent-reports
            // ledger only paints while the page is loaded.
            Loaded += (_, _) =>
            {
                _ = LoadDiagLedgerAsync();
            };
        }

        public void OnNavigatedTo(object? arg)
        {
            // Opened from the top tiles' dropdown ("Start with Windows" entry):
            // land on the Windows-responsiveness area with the toggle under
            // the cursor, rather than at the page top.
            if (arg is not string section ||
                !string.Equals(section, "startup", StringComparison.OrdinalIgnoreCase))
                return;
            // Brighter for a moment: findable at a glance in a deep two-column
            // stack, then back to a transparent row.
            StartupRow.SetResourceReference(Border.BackgroundProperty, "SurfaceRaisedBrush");
            // Focus is deferred to Input priority so it lands after the navigation's own layout; a
            // toggle still disabled because the startup state read is pending gets no focus.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (IsLoaded && ChkStartup.IsEnabled) ChkStartup.Focus();
            });
            // A fresh timer per navigation; each stops itself after one tick, so the highlight
            // fades 1.8 seconds after the visit.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.8) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                StartupRow.Background = System.Windows.Media.Brushes.Transparent;
            };
            t.Start();
        }

        static void Toast(string message, MainWindow.ToastType type = MainWindow.ToastType.Info) =>
            MainWindow.Instance?.ShowToast(message, type);

        void RefreshLicenseCard()
        {
            var licence = MainWindow.LicMgr?.License;
            var now = DateTime.UtcNow;
            var heldKey = !string.IsNullOrWhiteSpace(licence?.SubscriptionId);
            LicenseView.PaintRing(licence, now, LicRing, LicRingNumber, LicRingLabel, LicRingCenter, LicFreeTile);
            LicenseView.PaintTierTags(licence, LicTierTag, LicFounderTag);
            LicHeadline.Text = LicenseView.TermHeadlineText(licence, now, true);
            LicHeadline.SetResourceReference(TextBlock.ForegroundProperty,
                (licence != null && (licence.IsInGrace ||
                    licence.Type == TelneVia.Models.LicenseType.Expired ||
                    licence.Type == TelneVia.Models.LicenseType.Offline))
                    ? "WarnTextBrush" : "TextBrightBrush");
            // The key chip, its text and its tooltip are all tied to a non-blank SubscriptionId;
            // the null-forgiving uses below rely on that.
            LicKeyChip.Visibility = heldKey ? Visibility.Visible : Visibility.Collapsed;
            LicKeyText.Text = heldKey ? LicenseView.MaskKey(licence!.SubscriptionId) : "";
            LicKeyChip.ToolTip = heldKey ? LicenseView.KeyChipToolTip(licence!.SubscriptionId) : null;
            LicenseView.PaintEngageChip(licence, LicEngageChip, LicEngageDot, LicEngageText);
            // Decides both the label and what LicAccount_Click opens, so the button text and its
            // action always agree.
            _licRenew = LicenseView.RenewSoon(licence, now);
            LicAccountText.Text = _licRenew ? "Renew" : "Account & key";
            BtnLicAccount.ToolTip = _licRenew
                ? "Opens the renewal page in your browser"
                : "vendor.example/account: sign in, copy your key, release this PC";
            BtnLicRemove.Visibility = heldKey ? Visibility.Visible : Visibility.Collapsed;
            BtnLicRemove.Content = LicenseView.MoveButtonLabel(licence);
            BtnLicRemove.ToolTip = LicenseView.MoveButtonToolTip(licence);
            var route = LicenseView.CancelRouteFor(licence);
            BtnLicCancel.Visibility = route == LicenseView.CancelRoute.None
                ? Visibility.Collapsed : Visibility.Visible;
            var stripe = route == LicenseView.CancelRoute.GooglePlay;
            BtnLicCancel.Content = stripe ? "Cancel in Play" : "Cancel by email";
            BtnLicCancel.ToolTip = stripe
                ? "Cancel in Google Play: a Play subscription is cancelled there"
                : "Opens an email to support@vendor.example";
            // The dot separator is shown only when something sits on both sides of it.
            LicLinkSeparator.Visibility = heldKey && route != LicenseView.CancelRoute.None
                ? Visibility.Visible : Visibility.Collapsed;
        }

        void PlansAndKeys_Click(object sender, RoutedEventArgs e)
        {
            if (IsLoaded) MainWindow.Instance?.NavigateTo("NavLicense");
        }

        void LicAccount_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            if (_licRenew) LicenseView.OpenRenewForHeldKey();
            else LicenseView.OpenUrl("https://www.vendor.example/account");
        }

        void LicKeyChip_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            LicenseView.CopyHeldKey();
        }

        async void LicRemove_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            await LicenseView.MoveLicenseToAnotherPcAsync(Window.GetWindow(this), BtnLicRemove);
            // The card is repainted after the move so a released key disappears from it.
            if (IsLoaded) RefreshLicenseCard();
        }

        void LicCancel_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            LicenseView.OpenCancel(MainWindow.LicMgr?.License);
        }

        // The update the card shows — fed by the 6-hour auto-check and by a
        // manual check. This view only READS the silent result (PickUpdate).
        // After a MANUAL check the silent path stops driving the card: the
        // manual results stand, so "up to date" stops reverting to
        // "v2.0.2 available" on a card that never got a reply. A version
        // shipped WHILE the page is open (the service updating its cached
        // result) is the one exception — it replaces the latest the manual
        // said was current, and the card must say so.
        TelneVia.Services.UpdateInfo? CurrentUpdate =>
            PickUpdate(_manualChecked, _manualResult, _silentAtManual, MainWindow.LatestUpdate);

        /// <summary>
        /// Pure and static so the manual-versus-silent precedence can be exercised without a view;
        /// silentAtManual is the silent result captured at the moment the manual check returned.
        /// </summary>
        internal static TelneVia.Services.UpdateInfo? PickUpdate(
            bool manualChecked, TelneVia.Services.UpdateInfo? manual,
            TelneVia.Services.UpdateInfo? silentAtManual, TelneVia.Services.UpdateInfo? silentNow)
        {
            // Before any manual check the card simply follows the silent result, including null
            // when no silent check has finished yet.
            if (!manualChecked) return silentNow;
            // A silent result that appeared after the manual one and names a
            // newer version supersedes it; anything else (older, equal, or
            // the same object the manual check saw) leaves the manual results
            // standing.
            if (silentNow is { IsNewer: true } && !ReferenceEquals(silentNow, silentAtManual))
                return silentNow;
            // May be null when the manual check has not produced a result; a null manual result is
            // never stored, because CheckUpdate_Click records only non-null replies.
            return manual;
        }

        // Verified install is possible for CurrentUpdate only while the exact
        // cached file is still validated for that installer hash.
        bool IsReadyFor(TelneVia.Services.UpdateInfo? info) =>
            info != null && _readyInstaller != null &&
            !string.IsNullOrEmpty(info.Sha256) &&
            string.Equals(_readySha, info.Sha256, StringComparison.OrdinalIgnoreCase);

        // Label the states "Check for updates" otherwise leaves blank:
        // Up to date / Couldn't check / New version available or ready / Not checked yet.
        // "Couldn't check" owns the warn-circle mark, "Up to date" a check, an
        // available version the download arrow.
        void PaintUpdateState()
        {
            // While a check, download or install runs, the status line carries progress text;
            // repainting here would overwrite it.
            if (_updateBusy) return;
            var info = CurrentUpdate;
            var newer = info?.IsNewer ?? false;
            // A newer CurrentUpdate always wins over the service's last outcome, so a failed later
            // check never hides a version already known to be available.
            switch (newer
                ? TelneVia.Services.UpdateCheckOutcome.UpdateAvailable
                : TelneVia.Services.UpdateService.LastCheckOutcome)
            {
                case TelneVia.Services.UpdateCheckOutcome.UpToDate:
                    SetUpdateLine("Up to date", "SuccessBrush",
                        "M 5 12 l 5 5 9 -10");
                    break;
                case TelneVia.Services.UpdateCheckOutcome.CouldNotCheck:
                    SetUpdateLine("Couldn't check", "WarnTextBrush",
                        "M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 Z M 12 8 v 4 M 12 16 h 0.01");
                    break;
                case TelneVia.Services.UpdateCheckOutcome.UpdateAvailable:
                    // Reached without a newer version only when LastCheckOutcome itself says
                    // UpdateAvailable; that case is split by whether any result is held.
                    if (newer)
                    {
                        // 1048576 is bytes per MiB; e.g. 52428800 bytes reads " · 50 MB". A zero
                        // or negative size shows no size at all.
                        var size = info!.SizeBytes > 0 ? $" · {info.SizeBytes / 1048576.0:n0} MB" : "";
                        SetUpdateLine(IsReadyFor(info) ? $"{info.LatestVersion} ready to install" : $"{info.LatestVersion} available{size}", "AccentTextBrush",
                            // Download: arrow down onto a tray.
                            "M 12 3 v 12 M 7 10 l 5 5 5 -5 M 5 21 h 14");
                    }
                    else if (info != null)
                        SetUpdateLine("Up to date", "SuccessBrush",
                            "M 5 12 l 5 5 9 -10");
                    else
                        SetUpdateLine("Check again for details", "TextMutedBrush", null);
                    break;
                default: // NotChecked
                    SetUpdateLine("Not checked yet", "TextMutedBrush", null);
                    break;
            }
            // Buttons follow the painted state so the visible action always matches the line above
            // it.
            SyncUpdatePrimary();
        }

        void SetUpdateLine(string text, string brushKey, string? icon)
        {
            UpdateStatus.Text = text;
            UpdateStatus.ToolTip = text;
            UpdateStatus.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            UpdateStateIcon.Visibility = icon == null ? Visibility.Collapsed : Visibility.Visible;
            if (icon != null)
            {
                UpdateStateIcon.Data = Geometry.Parse(icon);
                UpdateStateIcon.SetResourceReference(Icon.ForegroundProperty, brushKey);
            }
        }

        void SetUpdateStatus(string text, string brushKey = "TextDimBrush",
                             bool toast = false, MainWindow.ToastType type = MainWindow.ToastType.Info)
        {
            SetUpdateLine(text, brushKey, null);
            if (toast) Toast(text, type);
        }

        void SyncUpdatePrimary()
        {
            var info = CurrentUpdate;
            var newer = info?.IsNewer ?? false;
            var readyForInfo = newer && IsReadyFor(info);
            // "Update now" only when a newer version exists AND we actually have
            // a download URL — never offer a button that can't do anything.
            // "Install now" only surfaces once a verified installer is in the cache.
            var offerUpdateNow = newer && !readyForInfo
                                 && !string.IsNullOrEmpty(info!.DownloadUrl);
            BtnInstallNow.Visibility = readyForInfo ? Visibility.Visible : Visibility.Collapsed;
            BtnUpdateNow.Visibility = offerUpdateNow ? Visibility.Visible : Visibility.Collapsed;
            // Exactly one of "Check for updates" and "Check again" is visible; the latter moves to
            // the header whenever a primary update action occupies the button row.
            BtnCheckUpdate.Visibility = (readyForInfo || offerUpdateNow) ? Visibility.Collapsed : Visibility.Visible;
            BtnCheckAgain.Visibility = (readyForInfo || offerUpdateNow) ? Visibility.Visible : Visibility.Collapsed;
        }

        void SetUpdateActionsEnabled(bool enabled)
        {
            BtnCheckUpdate.IsEnabled = enabled;
            BtnCheckAgain.IsEnabled = enabled;
            BtnUpdateNow.IsEnabled = enabled;
            BtnInstallNow.IsEnabled = enabled;
        }

        // When a version is already known to be newer on page load (the background
        // check ran), probe the cache and surface "Install now" IMMEDIATELY when a
        // verified installer is already there. Non-destructive: only reads the
        // cached installer.

        async void SurfacePendingUpdate()
        {
            try
            {
                var info = CurrentUpdate;
                if (info == null || !info.IsNewer) return;
                PaintUpdateState();
                // Only one probe at a time, and never while an update run is in progress; the
                // early paint above still happens so the card shows the newer version even when
                // the probe is skipped.
                if (_probingInstaller || _updateBusy) return;   // card or download owns UI
                _probingInstaller = true;
                string? ready;
                try
                {
                    // Hashing the cached installer is file IO, so it runs off the UI thread; a
                    // null result means no cached file matches info.Sha256.
                    ready = await Task.Run(() => TelneVia.Services.UpdateService.TryGetReadyInstaller(info.Sha256));
                }
                finally
                {
                    _probingInstaller = false;
                }
                // A download or install that started during the probe owns _readyInstaller now, so
                // its state must not be overwritten by the probe's older answer.
                if (!IsLoaded || _updateBusy) return;                // page left: discard result
                // The probe ran against the hash captured before the await; if CurrentUpdate now
                // names a different installer (a newer silent or manual result landed meanwhile),
                // this stale answer is dropped instead of marking the wrong file ready.
                if (!string.Equals(CurrentUpdate?.Sha256, info.Sha256, StringComparison.OrdinalIgnoreCase)) return; // older result after a newer probe
                _readyInstaller = ready;                             // null = not ready
                // The hash is kept with the path so IsReadyFor can later reject the file once
                // CurrentUpdate moves to a different installer hash.
                _readySha = ready != null ? info.Sha256 : null;
                PaintUpdateState();
            }
            catch { /* best-effort pre-probe */ }
        }

        async void UpdateNow_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            await RunUpdateAsync();
        }

        async Task RunUpdateAsync()
        {
            // Guards against a second run started from another button while one is downloading or
            // installing.
            if (_updateBusy) return;
            var info = CurrentUpdate;
            // Re-checked here because CurrentUpdate can change between the button being shown and
            // being pressed.
            if (info == null || !info.IsNewer || string.IsNullOrEmpty(info.DownloadUrl)) return;
            SetUpdateActionsEnabled(false);
            // Buttons are disabled before the flag is set; both are restored in finally unless the
            // installer launched and the app is closing.
            _updateBusy = true;
            bool launched = false;
            try
            {
                // 1. Already downloaded and verified? Skip straight to install.
                SetUpdateStatus("Checking for a downloaded update…", "TextDimBrush",
                    false, MainWindow.ToastType.Info);
                var cached = await Task.Run(() => TelneVia.Services.UpdateService.TryGetReadyInstaller(info.Sha256));
                // Leaving the page abandons the run before any download starts; finally still
                // re-enables the buttons and clears the flag.
                if (!IsLoaded) return;

                if (cached == null)
                {
                    // 2. Download and verify.
                    SetUpdateStatus("Downloading… 0%", "TextDimBrush",
                        false, MainWindow.ToastType.Info);
                    // Progress<T> posts each report back to the UI thread that created it, so the
                    // status line can be set directly.
                    var progress = new Progress<int>(p =>
                    {
                        try { SetUpdateStatus($"Downloading… {p}%", "TextDimBrush",
                            false, MainWindow.ToastType.Info); }
                        catch { /* page gone — download still completes and caches */ }
                    });
                    // Returns null when the download or hash verification fails; the path is only
                    // used after it matched info.Sha256.
                    cached = await TelneVia.Services.UpdateService.DownloadVerifiedAsync(
                        info.DownloadUrl, info.Sha256, progress, info.LatestVersion);
                    if (cached is null)
                    {
                        _updateBusy = false;
                        SetUpdateStatus("Download failed", "WarnTextBrush",
                            false, MainWindow.ToastType.Info);
                        Toast(DownloadFailedText(TelneVia.Services.AppEdition.IsStore),
                            MainWindow.ToastType.Warning);
                        return;
                    }
                }

                // 3. Install
                _readyInstaller = cached; _readySha = info.Sha256;
                SetUpdateStatus("Verified · approve the Windows prompt", "TextDimBrush",
                    false, MainWindow.ToastType.Info);
                // The hash is passed again so the file is verified at launch time, not only when
                // it was downloaded.
                if (TelneVia.Services.UpdateService.LaunchInstaller(cached, info.Sha256, out var refused))
                {
                    launched = true;
                    SetUpdateStatus("Installer launched · closing to update", "TextDimBrush",
                        true, MainWindow.ToastType.Info);
                    // launched stays true so finally never clears _updateBusy; the card stays
                    // locked while the app shuts down.
                    ShutdownForUpdate();
                }
                else
                {
                    var reason = InstallerNotStartedText(refused, CurrentPublisherName(),
                        TelneVia.Services.AppEdition.IsStore);
                    // A refused file failed verification and must not be offered again through
                    // "Install now"; a merely unapproved launch keeps the file ready.
                    if (refused) { _readyInstaller = null; _readySha = null; }
                    _updateBusy = false;
                    SetUpdateStatus(reason, "WarnTextBrush", true, MainWindow.ToastType.Warning);
                    SyncUpdatePrimary();
                }
            }
            finally
            {
                SetUpdateActionsEnabled(true);
                // The busy flag is cleared on every path except a successful launch, including an
                // exception from any awaited step.
                if (!launched) _updateBusy = false;
            }
        }

        // The Authenticode publisher name, or nothing when no official publisher is
        // configured — so the message never names a publisher it can't actually back.
        static string CurrentPublisherName()
            => TelneVia.Services.SecurityHelper.OfficialPublisherConfigured
                ? TelneVia.Services.SecurityHelper.PublisherName : "";

        // The reason line when the installer did not start: a failed verification
        // or a pending Windows approval.
        internal static string InstallerNotStartedText(bool refused, string publisher, bool storeEdition)
        {
            if (refused)
                return "The downloaded update didn't pass verification, so it wasn't started. "
                     + (storeEdition
                         ? "Download it again."
                         : "Download it again, or get the installer from vendor.example/download.");
            return "Almost done — Windows needs your approval. Click “Install now” and choose Yes"
                 + (!string.IsNullOrWhiteSpace(publisher)
                     ? " (the prompt shows the verified publisher, " + publisher.Trim() + ")." : ".");
        }

        // Download-failed text for the installed edition — Store builds never
        // name the website.
        internal static string DownloadFailedText(bool storeEdition)
            => storeEdition ? "Download failed. Try again."
                            : "Download failed. Try again, or download manually from vendor.example.";

        /// <summary>
        /// Unlike RunUpdateAsync, this path never downloads: it only launches an installer already
        /// in the cache for the current hash.
        /// </summary>
        async void InstallNow_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _updateBusy) return;
            var info = CurrentUpdate;
            if (info == null || !info.IsNewer) return;
            _updateBusy = true;
            SetUpdateActionsEnabled(false);
            SetUpdateStatus("Verifying update…", "TextDimBrush", false, MainWindow.ToastType.Info);

            // Yield so the card can paint "Verifying…" BEFORE the SHA-256 of the
            // cached installer runs on this thread.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            if (!IsLoaded)
            {
                _updateBusy = false;
                SetUpdateActionsEnabled(true);
                return;
            }

            // Runs on the UI thread by design here, after the yield above; the view is frozen for
            // the duration of the hash.
            var existing = TelneVia.Services.UpdateService.TryGetReadyInstaller(info.Sha256);
            if (existing is null)
            {
                // The cache no longer holds a verified file, so the ready state is dropped and
                // "Update now" comes back.
                _readyInstaller = null; _readySha = null;
                _updateBusy = false;
                SetUpdateActionsEnabled(true);
                SetUpdateStatus("No verified installer found", "WarnTextBrush",
                    false, MainWindow.ToastType.Info);
                Toast("No verified installer found — press Update now to download it again.",
                    MainWindow.ToastType.Warning);
                SyncUpdatePrimary();
                return;
            }

            if (TelneVia.Services.UpdateService.LaunchInstaller(existing, info.Sha256, out var refused))
            {
                SetUpdateStatus("Installer launched · closing to update", "TextDimBrush",
                    true, MainWindow.ToastType.Info);
                ShutdownForUpdate();
            }
            else
            {
                var reason = InstallerNotStartedText(refused, CurrentPublisherName(),
                    TelneVia.Services.AppEdition.IsStore);
                if (refused) { _readyInstaller = null; _readySha = null; }
                _updateBusy = false;
                SetUpdateActionsEnabled(true);
                SetUpdateStatus(reason, "WarnTextBrush", true, MainWindow.ToastType.Warning);
                SyncUpdatePrimary();
            }
        }

        void ShutdownForUpdate()
        {
            if (Application.Current.MainWindow is MainWindow mw)
                mw.ShutdownForUpdate();
            else
                Application.Current.Shutdown();
        }

        async void CheckUpdate_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded || _updateBusy) return;
            SetUpdateActionsEnabled(false);
            _updateBusy = true;
            SetUpdateStatus("Checking…", "TextDimBrush", false, MainWindow.ToastType.Info);
            try
            {
                // A null reply means the server could not be reached; only a real reply replaces
                // the manual result.
                var r = await TelneVia.Services.UpdateService.CheckForUpdateAsync(MainWindow.VERSION);
                if (r != null)
                {
                    _manualResult = r;
                    // The silent result seen at this moment is remembered so PickUpdate can tell a
                    // later silent result from this one.
                    _silentAtManual = MainWindow.LatestUpdate;
                    _manualChecked = true;
                }
                // Cleared before the IsLoaded check so the repaints below are not skipped by
                // PaintUpdateState's busy guard.
                _updateBusy = false;
                if (!IsLoaded) return;
                if (r == null)
                {
                    // Keep the card's current verdict standing when one exists;
                    // only an empty card is labelled "Couldn't check".
                    if (CurrentUpdate?.IsNewer ?? false)
                        PaintUpdateState();
                    else
                    {
                        SetUpdateLine("Couldn't check", "WarnTextBrush",
                            "M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 Z M 12 8 v 4 M 12 16 h 0.01");
                        SyncUpdatePrimary();
                    }
                    Toast("Couldn't reach the update server. Check your connection and try again.",
                        MainWindow.ToastType.Warning);
                    return;
                }
                PaintUpdateState();
                // A manual check may reveal a newer version: surface it, and probe
                // the cache for an installer that is already verified.
                SurfacePendingUpdate();
            }
            finally
            {
                _updateBusy = false;
                SetUpdateActionsEnabled(true);
            }
        }

        void ReleaseNotes_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            LicenseView.OpenUrl("https://www.vendor.example/changelog");
        }

        void AutoUpdate_Changed(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            TelneVia.Services.UpdateService.AutoUpdateEnabled = ChkAutoUpdate.IsChecked ?? false;
        }

        void Theme_Changed(object _, RoutedEventArgs e)
        {
            if (!IsLoaded || _suppressThemeEvent) return;
            var dark = ThemeDark.IsChecked ?? false;
            MainWindow.Instance?.ApplyTheme(dark);
            PaintThemeTiles(dark);
        }

        bool _suppressThemeEvent;
        // The two sun/moon radios double as the theme TILES: one tap applies the
        // theme, repaints each preview card in ITS OWN palette, and dims the
        // unselected one.
        public void SyncThemeToggle(bool dark)
        {
            // Setting IsChecked raises Checked; the flag stops Theme_Changed from re-applying the
            // theme that triggered this sync.
            _suppressThemeEvent = true;
            try
            {
                if (dark) ThemeDark.IsChecked = true;
                else ThemeLight.IsChecked = true;
            }
            finally { _suppressThemeEvent = false; }
            // Tiles are repainted even when the radio was already checked, because the theme may
            // have changed elsewhere.
            PaintThemeTiles(dark);
        }

        void Accent_Changed(object _, RoutedEventArgs e)
        {
            if (!IsLoaded || _suppressThemeEvent) return;
            // Any state other than Gold checked selects Volt.
            var p = AccentGold.IsChecked == true
                ? TelneVia.Services.AccentPalette.Gold
                : TelneVia.Services.AccentPalette.Volt;
            MainWindow.Instance?.ApplyAccent(p);
        }

        public void SyncAccentChoice(TelneVia.Services.AccentPalette accent)
        {
            // Shares the theme flag: Accent_Changed checks the same field, so programmatic syncs
            // never re-apply an accent.
            _suppressThemeEvent = true;
            try
            {
                if (accent == TelneVia.Services.AccentPalette.Gold) AccentGold.IsChecked = true;
                else AccentVolt.IsChecked = true;
            }
            finally { _suppressThemeEvent = false; }
        }

        void PaintThemeTiles(bool dark)
        {
            // Ground / card / rail pulled from each theme's dictionary by key
            // name. Built ONCE per key set and frozen, so all later repaints
            // are assignments only.
            var dB = PreviewBrushes("Themes/DarkTheme.xaml", "BgBrush", "BorderBrush");
            PaintPreview(dB, DarkPreview, DarkPreviewRail, DarkPreviewBar,
                DarkPreviewPanelA, DarkPreviewPanelB);
            var lB = PreviewBrushes("Themes/LightTheme.xaml", "BgBrush", "BorderBrush");
            PaintPreview(lB, LightPreview, LightPreviewRail, LightPreviewBar,
                LightPreviewPanelA, LightPreviewPanelB);
            // The unselected dark tile stays at 0.8 opacity but the unselected light tile drops to
            // 0.45; the two previews are dimmed by different amounts.
            DarkPreview.Opacity = dark ? 1.0 : 0.8;
            LightPreview.Opacity = dark ? 0.45 : 1.0;
            PaintTileLabel(DarkLabel, DarkLabelIcon, dark);
            PaintTileLabel(LightLabel, LightLabelIcon, !dark);
            // Accent swatches take each palette's AccentBrush from the variant
            // matching the theme.
            var v = dark ? "Dark" : "Light";
            // Swatches are looked up for the current theme variant, so the accent radios show the
            // accent as it would appear.
            AccentGold.Tag = AccentSwatch($"Themes/Accent/Gold{v}.xaml");
            AccentVolt.Tag = AccentSwatch($"Themes/Accent/Volt{v}.xaml");
        }

        sealed record TileBrushes(
            System.Windows.Media.Brush Ground, System.Windows.Media.Brush Edge,
            System.Windows.Media.Brush Rail, System.Windows.Media.Brush Card);
        /// <summary>
        /// Static caches, shared across every SettingsView instance and written only from the UI
        /// thread here.
        /// </summary>
        static readonly Dictionary<string, TileBrushes?> _tileCache = new();
        static readonly Dictionary<string, System.Windows.Media.Brush?> _swatchCache = new();

        static void PaintPreview(TileBrushes? b, Border ground, Border rail, Border bar,
            Border panelA, Border panelB)
        {
            if (b == null) return; // resource missing: keep the XAML's standing fills
            ground.Background = b.Ground;
            ground.BorderBrush = b.Edge;
            rail.Background = b.Rail;
            bar.Background = b.Card;
            panelA.Background = b.Card;
            panelB.Background = b.Card;
        }

        // The selected tile's label and icon take the bright ink and a medium
        // weight; the other tile's go dim.
        static void PaintTileLabel(TextBlock label, Icon icon, bool selected)
        {
            var key = selected ? "TextBrightBrush" : "TextDimBrush";
            label.SetResourceReference(TextBlock.ForegroundProperty, key);
            icon.SetResourceReference(Icon.ForegroundProperty, key);
            label.FontWeight = selected ? FontWeights.Medium : FontWeights.Normal;
        }

        static TileBrushes? PreviewBrushes(string theme, string ground, string rail)
        {
            // The key joins theme path and both brush keys with "|", so the same theme file with
            // different keys is cached separately.
            var cacheKey = theme + "|" + ground + "|" + rail;
            if (_tileCache.TryGetValue(cacheKey, out var cached)) return cached;
            var d = LoadDictionary(theme);
            var v = d == null ? null
                : new TileBrushes(Frozen(d[ground])!, Frozen(d["DividerBrush"])!,
                    Frozen(d[rail])!, Frozen(d["CardBrush"])!);
            // A null entry means the dictionary failed to load; later calls return that null
            // without retrying.
            _tileCache[cacheKey] = v; // cache a negative result too — no re-read
            return v;
        }

        static System.Windows.Media.Brush? AccentSwatch(string overlay)
        {
            if (_swatchCache.TryGetValue(overlay, out var cached)) return cached;
            var d = LoadDictionary(overlay);
            var v = d == null ? null : Frozen(d["AccentBrush"]);
            _swatchCache[overlay] = v; // frozen inside Frozen(); cache a negative too
            return v;
        }

        static System.Windows.Media.Brush? Frozen(object? resource)
        {
            if (resource is not System.Windows.Media.Brush b) return null;
            if (b.IsFrozen) return b;
            // A shared unfrozen brush from a dictionary is cloned before freezing, so the
            // dictionary's own brush is left untouched.
            var clone = b.Clone();
            clone.Freeze();
            return clone;
        }

        // Pack-URI load sidesteps xaml-path drift between Debug/Release OutputPaths.
        static ResourceDictionary? LoadDictionary(string relative)
        {
            // Any load failure yields null, which PaintPreview and the swatch Tag treat as "keep
            // the XAML fills".
            try { return new ResourceDictionary { Source = new Uri("pack://application:,,,/TelneVia;component/" + relative) }; }
            catch { return null; }
        }

        async Task InitStartupToggleAsync()
        {
            // The OS task query can be slow, so it runs off the UI thread; the event is suppressed
            // so setting the box does not request a change.
            var on = await Task.Run(TelneVia.Services.StartupTaskService.IsEnabled);
            _suppressStartupEvent = true;
            ChkStartup.IsChecked = on;
            _suppressStartupEvent = false;
            ChkStartup.IsEnabled = true;
        }

        bool _suppressStartupEvent;
        async void Startup_Changed(object _, RoutedEventArgs e)
        {
            if (!IsLoaded || _suppressStartupEvent) return;
            var enable = ChkStartup.IsChecked ?? false;
            // Isolation: the task creation/removal runs on a thread-pool thread, so a
            // slow task change never stalls the settings page mid-click.
            ChkStartup.IsEnabled = false;
            StartupTaskResult result;
            try
            {
                // Disable reports only success or not; a false result is reported as Unconfirmed
                // rather than Failed.
                result = await Task.Run(() => enable
                    ? TelneVia.Services.StartupTaskService.Enable()
                    : new StartupTaskResult(TelneVia.Services.StartupTaskService.Disable()
                        ? StartupTaskOutcome.Done : StartupTaskOutcome.Unconfirmed));
            }
            catch
            {
                // A thrown exception is mapped to Failed so the revert and explanation below still
                // run.
                result = new StartupTaskResult(StartupTaskOutcome.Failed);
            }
            ChkStartup.IsEnabled = true;
            // On success the box already shows the requested state, so nothing more is done.
            if (result.Ok) return;
            // The box must never show a state that didn't happen. The cause is
            // logged to the guardian console too.
            _suppressStartupEvent = true;
            // Reverting the tick must not fire Startup_Changed again, or it would request the
            // opposite change.
            ChkStartup.IsChecked = !enable;
            _suppressStartupEvent = false;
            // The note is best-effort: a failure to log must not stop the user being told.
            try { MainWindow.Guardian?.NoteAppEvent($"Start with Windows not {(enable ? "enabled" : "disabled")}: {result.Outcome}"); }
            catch { }
            // Which cause, said in the window the user is looking at, or as a
            // toast when the page is gone.
            var explanation = TelneVia.Services.StartupTaskService.Explain(result, enable);
            if (IsLoaded)
                MessageBox.Show(explanation, "BRUTAL Optimizer", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                Toast(explanation, MainWindow.ToastType.Warning);
        }

        // ----- BRUTAL Notifications + Diagnostics toggles (settings) -----

        bool _suppressNotify;

        void LoadNotificationToggles()
        {
            _suppressNotify = true;
            try
            {
                ChkNotifyEnabled.IsChecked = TelneVia.Services.NotificationSettings.Enabled;
                ChkNotifySelf.IsChecked    = TelneVia.Services.NotificationSettings.SelfUpdate;
                ChkNotifyApps.IsChecked    = TelneVia.Services.NotificationSettings.AppUpdates;
                ChkNotifyDrivers.IsChecked = TelneVia.Services.NotificationSettings.DriverUpdates;
                ChkNotifyLicense.IsChecked = TelneVia.Services.NotificationSettings.License;
                ChkNotifyJunk.IsChecked    = TelneVia.Services.NotificationSettings.Junk;
                // The category panel's enabled state is set from the stored master switch, not the
                // box, during load.
                PaintNotifyCategories(TelneVia.Services.NotificationSettings.Enabled);
            }
            finally { _suppressNotify = false; }
        }

        void Notify_Changed(object _, RoutedEventArgs e)
        {
            if (!IsLoaded || _suppressNotify) return;
            TelneVia.Services.NotificationSettings.Enabled       = ChkNotifyEnabled.IsChecked ?? false;
            TelneVia.Services.NotificationSettings.SelfUpdate    = ChkNotifySelf.IsChecked ?? false;
            TelneVia.Services.NotificationSettings.AppUpdates    = ChkNotifyApps.IsChecked ?? false;
            TelneVia.Services.NotificationSettings.DriverUpdates = ChkNotifyDrivers.IsChecked ?? false;
            TelneVia.Services.NotificationSettings.License       = ChkNotifyLicense.IsChecked ?? false;
            TelneVia.Services.NotificationSettings.Junk          = ChkNotifyJunk.IsChecked ?? false;
            // Every switch is written back on each change, then saved together, so one toggle
            // persists the whole set.
            TelneVia.Services.NotificationSettings.Save();
            PaintNotifyCategories(TelneVia.Services.NotificationSettings.Enabled);
        }

        // The sub-category switches mean "notify me about X", which is moot when BRUTAL
        // Notifications is off — so they are disabled then, and the section label is dimmed.
        void PaintNotifyCategories(bool enabled)
        {
            NotifyCategoryPanel.IsEnabled = enabled;
            NotifyAboutLabel.Opacity = enabled ? 1d : 0.45d;
        }

        bool _suppressCrashMode, _suppressBeacon;

        void LoadDiagnosticsToggles()
        {
            _suppressCrashMode = true;
            try
            {
                switch (TelneVia.Services.CrashReporter.GetMode())
                {
                    case TelneVia.Services.CrashReportMode.Always: RbCrashAlways.IsChecked = true; break;
                    case TelneVia.Services.CrashReportMode.Never:  RbCrashNever.IsChecked  = true; break;
                    // Any mode other than Always or Never shows Ask.
                    default: RbCrashAsk.IsChecked = true; break;
                }
            }
            finally { _suppressCrashMode = false; }
            _suppressBeacon = true;
            try
            {
                // The displayed state mirrors the opt-out: the beacon is on
                // unless the user opted out.
                ChkBeacon.IsChecked = !MainWindow.BeaconOptedOut;
            }
            finally { _suppressBeacon = false; }
        }

        void CrashMode_Changed(object _, RoutedEventArgs e)
        {
            if (!IsLoaded || _suppressCrashMode) return;
            // Ask is the fallback when neither Always nor Never is checked.
            TelneVia.Services.CrashReporter.SetMode(
                RbCrashAlways.IsChecked == true ? TelneVia.Services.CrashReportMode.Always
                : RbCrashNever.IsChecked == true ? TelneVia.Services.CrashReportMode.Never
                : TelneVia.Services.CrashReportMode.Ask);
        }

        // The Diagnostics report ledger: this PC's own record of sent reports — when,
        // what kind (crash / hang / app event), and a truncated report id. The read
        // runs off the UI thread; at most LedgerRowsShown rows render, newest first,
        // and the count reads "200+" once the ledger reaches LedgerKeepsNewest.
        internal const int LedgerKeepsNewest = 200;
        internal const int LedgerRowsShown = 10;

        List<LedgerRow> _ledgerRows = new();

        // Header count for a bounded read: the exact total under the ceiling, the
        // ceiling itself plus "+" at or above it.
        internal static string SentReportsCountText(int total) =>
            total >= LedgerKeepsNewest
                ? LedgerKeepsNewest.ToString(System.Globalization.CultureInfo.InvariantCulture) + "+"
                : total.ToString(System.Globalization.CultureInfo.InvariantCulture);

        internal sealed record LedgerRow(string Id, string When, string Kind);

        internal static List<LedgerRow> FormatLedger(List<TelneVia.Services.CrashReporter.Entry> entries)
        {
            var rows = new List<LedgerRow>();
            // Walks from the end, so the last entries in the ledger list are taken as newest;
            // stops after LedgerRowsShown rows, and an empty list gives no rows.
            for (int i = entries.Count - 1; i >= 0 && rows.Count < LedgerRowsShown; i--)
            {
                var entry = entries[i];
                var id = entry.ReportId ?? "";
                // Ids of 12 or more characters keep the first 12 plus an ellipsis, so a
                // 12-character id still gets the ellipsis; e.g. a 36-character id shows 12
                // characters and "…".
                var trunc = id.Length >= 12 ? id.Substring(0, 12) + "…" : id;
                string when;
                // Unparseable timestamps are shown raw rather than dropped, and a null timestamp
                // shows empty.
                if (DateTimeOffset.TryParse(entry.Utc, out var at))
                    when = at.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
                else
                    when = entry.Utc ?? "";
                rows.Add(new LedgerRow(trunc, when, entry.Kind ?? ""));
            }
            return rows;
        }

        // Opens the popup on the rows from the last read.
        void SentReports_Click(object _, RoutedEventArgs e)
        {
            // Nothing to show for an empty or unreadable ledger, which also leaves the button
            // disabled.
            if (!IsLoaded || _ledgerRows.Count == 0) return;
            LedgerList.ItemsSource = _ledgerRows;
            LedgerPopup.IsOpen = true;
        }

        // The header count exists ONLY once a read succeeds. The failure branch says
        // so rather than claiming a verdict it did not earn.
        async System.Threading.Tasks.Task LoadDiagLedgerAsync()
        {
            List<TelneVia.Services.CrashReporter.Entry>? all;
            // A thrown read and a null read both mean "couldn't read", never "none sent".
            try { all = await System.Threading.Tasks.Task.Run(TelneVia.Services.CrashReporter.TryReadLedger); }
            catch { all = null; }
            // The page may have unloaded during the read; its controls are then left untouched.
            if (!IsLoaded) return;
            if (all is null)
            {
                // "Can't know what the ledger holds" is this string, and it must never
                // be reachable through the "None sent" verdict below.
                _ledgerRows = new List<LedgerRow>();
                SentReportsCount.Text    = "Couldn't read";
                SentReportsCount.FontSize = 12;
                SentReportsCount.SetResourceReference(TextBlock.ForegroundProperty, "WarnTextBrush");
                SentReportsChevron.Visibility = Visibility.Collapsed;
                BtnSentReports.IsEnabled = false;
                BtnSentReports.Cursor    = System.Windows.Input.Cursors.Arrow;
                BtnSentReports.ToolTip   = "This PC's record of sent reports exists but could not be read";
                return;
            }
            _ledgerRows = FormatLedger(all);
            var total   = all.Count;
            bool any    = total > 0;
            // Back to the muted default for the message states below: the error
            // state's own WarnTextBrush assertion must not outlive the failure.
            SentReportsCount.ClearValue(TextBlock.ForegroundProperty);
            BtnSentReports.ToolTip   = null;
            SentReportsCount.Text    = any ? SentReportsCountText(total) : "None sent";
            SentReportsCount.FontSize = any ? 14 : 12;
            SentReportsChevron.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            BtnSentReports.IsEnabled = any;
            BtnSentReports.Cursor    = any ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
            // e.g. 57 entries show "NEWEST 10 OF 57"; 8 entries show every row and the plain
            // heading.
            LedgerHeading.Text       = total > _ledgerRows.Count
                ? $"SENT FROM THIS PC · NEWEST {_ledgerRows.Count} OF {SentReportsCountText(total)}"
                : "SENT FROM THIS PC · NEWEST FIRST";
        }

        void Beacon_Changed(object _, RoutedEventArgs e)
        {
            if (!IsLoaded || _suppressBeacon) return;
            // Inverted back to the opt-out form on the way out.
            MainWindow.SetBeaconOptOut(!(ChkBeacon.IsChecked ?? false));
        }

        void ViewCrashLog_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "crash_log.txt");
                // No file means nothing has been logged, which is reported as information rather
                // than an error.
                if (!File.Exists(path)) { Toast("No crash log yet — nothing has been recorded.", MainWindow.ToastType.Info); return; }
                // Shell execute opens the log in the user's default handler for .txt files.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex) { Toast("Couldn't open the crash log: " + SecurityHelper.SanitizeError(ex), MainWindow.ToastType.Warning); }
        }

        void ReportProblem_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            try { new FeedbackWindow { Owner = Window.GetWindow(this) }.ShowDialog(); }
            catch (Exception ex) { Toast("Couldn't open Feedback & support: " + SecurityHelper.SanitizeError(ex), MainWindow.ToastType.Warning); }
        }

        // ----- Settings export / import -----

        async void Export_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            try
            {
                var svc = new TelneVia.Services.ExportImportService();
                string json;
                BtnExport.IsEnabled = false;
                // The export is built off the UI thread, and the button is re-enabled even if it
                // throws.
                try { json = await Task.Run(() => svc.ExportToJson()); }
                finally { BtnExport.IsEnabled = true; }
                // The save dialog is only shown while the page is still loaded.
                if (!IsLoaded) return;
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export BRUTAL Settings",
                    Filter = "JSON files (*.json)|*.json",
                    FileName = $"brutal_config_{DateTime.Now:yyyyMMdd}.json"
                };
                if (dlg.ShowDialog() == true)
                {
                    var file = dlg.FileName;
                    await Task.Run(() => File.WriteAllText(file, json));
                    Toast("Exported to " + Path.GetFileName(file), MainWindow.ToastType.Success);
                }
            }
            catch (Exception ex) { Toast("Export failed: " + SecurityHelper.SanitizeError(ex), MainWindow.ToastType.Error); }
        }

        async void Import_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Import BRUTAL Settings", Filter = "JSON files (*.json)|*.json" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var file = dlg.FileName;
                var svc = new TelneVia.Services.ExportImportService();
                // Reading and parsing run off the UI thread; a null result means the file did not
                // parse as a config.
                var data = await Task.Run(() => svc.ImportFromJson(File.ReadAllText(file)));
                if (!IsLoaded) return;
                if (data == null) { Toast("Import failed: invalid config file", MainWindow.ToastType.Error); return; }
                // Named caveats for what this import would apply that the current
                // licence skips — confirmation belongs in the confirm dialog,
                // a skip after it is surprising.
                var caveats = new List<string>();
                // Mirrors the apply gate: Module 11 is skipped on the free tier.
                if (data.AppliedModules.Contains(11) && MainWindow.LicMgr?.License?.IsPro == true)
                {
                    caveats.Add("•  Module 11 disables VBS/HVCI and the Spectre/Meltdown mitigations — this removes the overhead those protections add, but it LOWERS Windows security until you undo it.");
                    var line = TelneVia.Services.Module11Consent.VanguardSentence(
                        TelneVia.Services.Module11Consent.ReadVanguard());
                    // A null sentence adds no line.
                    if (line != null) caveats.Add("•  " + line);
                }
                else if (data.AppliedModules.Contains(11))
                    caveats.Add("•  Module 11 (VBS/HVCI + Spectre) is Pro and is skipped on your licence, so Windows security mitigations are not touched.");
                // HPET and timer resolution are boot-applied, so an imported config
                // that ran Module 12 takes effect after a restart, not live.
                if (data.AppliedModules.Contains(12))
                    caveats.Add("•  Module 12 changes boot configuration (HPET / timer resolution) and needs a RESTART to take effect.");
                // Module 19 applies for a Pro owner and is skipped on Free.
                if (data.AppliedModules.Contains(19)) caveats.Add(MainWindow.LicMgr?.License?.IsPro == true
                    ? "•  Pins the network adapter's interrupts to one CPU core (module 19, Interrupt Affinity) — takes effect after a restart; Undo puts it back."
                    : "•  Module 19 (Interrupt Affinity) is Pro and is skipped on your licence.");
                // The other Pro modules are held back on Free by the same apply gate.
                var otherPro = data.AppliedModules.Where(m => m is not (11 or 19))
                    .Except(TelneVia.Services.ExportImportService.ModulesToApply(data.AppliedModules, MainWindow.LicMgr?.License?.IsPro == true)).ToList();
                if (otherPro.Count > 0) caveats.Add($"•  Module(s) {string.Join(", ", otherPro)} are Pro and are skipped on your licence.");
                var msg = $"Import config from v{data.AppVersion}?\n\n" +
                          $"Source: {data.SystemInfo.CpuName}, {data.SystemInfo.GpuName}\n" +
                          $"Modules: [{string.Join(", ", data.AppliedModules)}]\n" +
                          $"Game Profile: {data.ActiveGameProfile ?? "None"}\n\n" +
                          (caveats.Count > 0 ? "This config includes Advanced modules that the automatic modes deliberately skip:\n\n"
                                              + string.Join("\n", caveats) + "\n\n" : "") +
                          "This will apply the imported optimization modules.";
                // Anything but Yes cancels with nothing applied.
                if (MessageBox.Show(msg, "Confirm Import", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                BtnImport.IsEnabled = false;
                Toast("Importing…", MainWindow.ToastType.Info);
                // The button is re-enabled even if applying throws; the outer catch then reports
                // the failure.
                try { await Task.Run(() => svc.ApplyImportedModules(data)); }
                finally { BtnImport.IsEnabled = true; }
                if (!IsLoaded) return;
                Toast("Import complete. Restart your PC for full effect.", MainWindow.ToastType.Success);
            }
            catch (Exception ex) { Toast("Import failed: " + SecurityHelper.SanitizeError(ex), MainWindow.ToastType.Error); }
        }

        void OpenHistory_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            MainWindow.Instance?.NavigateTo("NavHistory");
        }

        void RecoveryMode_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            MainWindow.Instance?.RestartInRecoveryMode();
        }

        // ----- Auto Overlay preference -----
        static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "app_settings.json");

        // Overlay at launch: off unless the settings file explicitly says true.
        public static bool IsAutoOverlayEnabled()
        {
            return ParseAutoOverlayAtStartup(SafeReadSettings());
        }

        /// <summary>
        /// Game detection enabled by the auto_overlay setting? Default true when the key
        /// is absent, so an upgrader keeps detection across an update. Distinct from
        /// <see cref="IsAutoOverlayEnabled"/> (overlay at launch).
        /// </summary>
        public static bool IsAutoOverlayEnabledForGameDetect()
        {
            return ParseAutoOverlay(SafeReadSettings());
        }

        /// <summary>
        /// Pure parse for the overlay-at-launch setting: an explicit true starts the
        /// overlay with the app; anything else (absent, false, unreadable) defaults off,
        /// so the overlay never starts unasked.
        /// </summary>
        internal static bool ParseAutoOverlayAtStartup(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return false;
            // A text match rather than a JSON parse, so the key is found anywhere in the file,
            // including inside nested objects.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"overlay_at_launch\"\\s*:\\s*(true|false)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Only an explicit true, in any letter case, turns the overlay on; absent, false,
            // blank or unreadable settings all give false.
            return m.Success && m.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        static string? SafeReadSettings()
        {
            // A missing or unreadable file yields null, which each parser maps to its own default.
            try { return File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile) : null; }
            catch { return null; }
        }

        /// <summary>
        /// Pure parse for the auto_overlay key's game-detect meaning: default enabled (true)
        /// when the key is absent or unreadable, so an upgrader keeps the behaviour they had;
        /// OFF only on an explicit false.
        /// </summary>
        internal static bool ParseAutoOverlay(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return true;
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"auto_overlay\"\\s*:\\s*(true|false)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The inverse default of the launch setting: only an explicit false, in any case,
            // disables detection.
            return !m.Success || !m.Groups[1].Value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        void Website_Click(object _, RoutedEventArgs e)
        {
            // Also refused in code for the Store edition, where the link is hidden.
            if (!IsLoaded || AppEdition.IsStore) return;
            LicenseView.OpenUrl("https://www.vendor.example");
        }

        void HelpCenter_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            LicenseView.OpenUrl("https://www.vendor.example/support");
        }

        // Social rail in the support block's tail.
        void YouTube_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            LicenseView.OpenUrl(YouTubeUrl);
        }

        void Instagram_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            LicenseView.OpenUrl(InstagramUrl);
        }

        void Facebook_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            LicenseView.OpenUrl(FacebookUrl);
        }

        internal const string YouTubeUrl = "https://www.youtube.com/@vendorchannel";
        internal const string InstagramUrl = "https://www.instagram.com/vendorchannel/";
        internal const string FacebookUrl = "https://www.facebook.com/vendorchannel/";

        void BoostQuestions_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            try { new SetupWindow { Owner = Window.GetWindow(this) }.ShowDialog(); }
            catch (Exception ex) { Toast("Couldn't open Boost preferences: " + SecurityHelper.SanitizeError(ex), MainWindow.ToastType.Warning); }
        }

        void HelpSearch_Click(object _, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            try { new HelpSearchWindow { Owner = Window.GetWindow(this) }.ShowDialog(); }
            catch (Exception ex) { Toast("Couldn't open search: " + SecurityHelper.SanitizeError(ex) + " The Help Center link still works.", MainWindow.ToastType.Warning); }
        }
    }
}
