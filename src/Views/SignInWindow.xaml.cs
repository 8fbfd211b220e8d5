using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TelneVia.Services;

namespace TelneVia.Views
{
    /// <summary>
    /// Free sign-in for an unregistered start: bind this PC to a free key by email. Every build offers it, on both
    /// editions. "Continue without signing in" dismisses it for this session. After that it reappears on every
    /// ReminderEveryNLaunches-th start.
    ///
    /// Two steps in one dialog: enter the email → we send a 6-digit code → enter the code → bound. Skipping does NOT
    /// register the PC silently; the app keeps reminding.
    /// </summary>
    public partial class SignInWindow : Window
    {
        /// <summary>
        /// Reminder cadence for an unregistered machine that doesn't sign in: the window shows on the first recorded
        /// start and then once every this many app starts (the 1st, 10th, 20th, …). "Continue without signing in"
        /// still dismisses it for that session. This is a nudge, not a blocker: the app always launches (runs free).
        /// </summary>
        public const int ReminderEveryNLaunches = 10;
        // Starts recorded while this PC is unregistered; cleared once it signs in.
        private static readonly string _appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL");
        private static readonly string _skipFile = Path.Combine(_appDataDir, "reg_skips.txt");
        private readonly LicenseManager _mgr;
        private readonly string _machineId;
        private bool _codeSent;
        /// <summary>
        /// The id of an OLDER KEY on this PC, or null. Set only when sign-in is opened to move such a key here.
        /// Never persisted: it is sent with the verify call.
        /// </summary>
        private string? _movingKey;

        // What to say where the purchase facts are shown while an older key on this PC is being moved here.
        internal const string MovingOlderKeyTitle = "Sign in with this key's email to move it here";
        internal const string MovingOlderKeyDetail = "Moving it this way doesn't use one of your moves";
        internal const string MovingOlderKeyToolTip =
            "This key was registered by an older version of BRUTAL Optimizer. Sign in with the email on this key and it moves to this PC. That doesn't use one of your moves.";

        /// <summary>True once this PC is registered to a key.</summary>
        public bool SignedIn { get; private set; }
        /// <summary>True if the user chose to continue without signing in.</summary>
        public bool Skipped { get; private set; }

        private SignInWindow(LicenseManager mgr, string machineId)
        {
            // Must run before any named control is used.
            InitializeComponent();
            // On the Store edition a paid plan binds to the first PC; say so before the user signs in.
            if (AppEdition.IsStore)
            {
                // This Store notice is replaced by the moving-key text when ShowNow applies it
                // after construction.
                PaidBindingTitle.Text = "A paid plan binds to the first PC you sign in on";
                PaidBindingRow.ToolTip =
                    "Bought a paid plan? It binds to the first PC you sign in on. To move it, release it first: with " +
                    "Move to another PC in the app on the old PC, or at vendor.example/account (2 moves per " +
                    "90 days). Until you do, signing in on the new PC returns an error, not your license.";
            }
            _mgr = mgr;
            // A null machine id becomes empty, so TryGetRaw always gets a string.
            _machineId = machineId ?? "";
            // The skip link is collapsed in XAML and made visible here, so every dialog instance
            // can be dismissed.
            SkipLink.Visibility = Visibility.Visible;

            // Keep the dialog within the working area so its buttons stay reachable.
            MaxHeight = Math.Max(MinHeight, SystemParameters.WorkArea.Height - 24);

            // Focus is set after Loaded because the box cannot take focus before the window is
            // shown.
            Loaded += (_, _) => EmailBox.Focus();
        }

        /// <summary>True if this PC currently has a license registered. A missing manager counts as not signed in.</summary>
        public static bool IsSignedIn(LicenseManager mgr) => mgr != null && mgr.License?.IsRegistered == true;

        /// <summary>Start-time entry point: offers free sign-in on launch. Silent (--minimized) starts never show it;
        /// other starts show it on the first recorded start and every ReminderEveryNLaunches-th start after.</summary>
        public static void OfferSignIn(LicenseManager mgr, string machineId)
        {
            if (IsSignedIn(mgr)) return;
            if (IsSilentStart()) return;
            int launches = RecordUnregisteredLaunch();
            // Counts run 1, 2, 3, … so the window shows on starts 1, 10, 20, 30, …; start 2
            // through 9 return here. The count is recorded before this check, so every start is
            // counted, shown or not.
            if (launches != 1 && launches % ReminderEveryNLaunches != 0) return;

            var win = new SignInWindow(mgr, machineId);
            // ShowDialog blocks until the window closes, so SignedIn is final here. Clearing the
            // count restarts the reminder cycle at 1 if this PC is ever unregistered again.
            win.ShowDialog();
            if (win.SignedIn) ClearLaunchCount();
        }

        /// <summary>
        /// Opens sign-in on request. If this PC already holds a key, confirmReplaceHeldKey is asked first; without it,
        /// or if it declines or fails, nothing is shown. movingKey names an older key on this PC that sign-in moves here.
        /// Returns whether this PC is signed in afterwards.
        /// </summary>
        public static bool ShowNow(LicenseManager mgr, string machineId, Func<string, bool>? confirmReplaceHeldKey,
                                   Window? owner = null, string? movingKey = null)
        {
            // Only a non-blank subscription id counts as a held key; whitespace-only ids are
            // treated as none.
            var held = mgr.License?.SubscriptionId?.Trim() ?? "";
            if (held.Length > 0)
            {
                // This PC is already registered: confirm before discarding a working registration; "No" leaves it untouched.
                bool ok;
                // A missing callback or one that throws counts as "No", so a held key is never
                // replaced without an explicit yes.
                try { ok = confirmReplaceHeldKey != null && confirmReplaceHeldKey(held); } catch { ok = false; }
                if (!ok) return false;
            }

            var win = new SignInWindow(mgr, machineId);
            if (movingKey != null)
            {
                // Set before ShowDialog so the verify call carries it; it is never written to
                // disk.
                win._movingKey = movingKey;
                win.ApplyMovingOlderKeyCopy();
            }
            if (owner != null)
            {
                win.Owner = owner;
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            win.ShowDialog();
            if (win.SignedIn) ClearLaunchCount();
            return win.SignedIn;
        }

        void ApplyMovingOlderKeyCopy()
        {
            PaidBindingTitle.Text = MovingOlderKeyTitle;
            PaidBindingDetail.Text = MovingOlderKeyDetail;
            PaidBindingRow.ToolTip = MovingOlderKeyToolTip;
        }

        /// <summary>
        /// Whether this process is a silent start — launched with --minimized (the boot/startup task). Silent starts
        /// never show the sign-in offer.
        /// </summary>
        private static bool IsSilentStart()
        {
            // A failure reading the command line counts as an interactive start, so the offer can
            // still appear.
            try { return Array.Exists(Environment.GetCommandLineArgs(), a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase)); }
            catch { return false; }
        }

        // Number of starts recorded while this PC is unregistered.
        private static int UnregisteredLaunches()
        {
            // The file holds only the decimal count; any read or parse failure yields 0 rather
            // than blocking startup.
            try { return File.Exists(_skipFile) && int.TryParse(File.ReadAllText(_skipFile).Trim(), out var n) ? n : 0; }
            catch { return 0; }
        }
        private static int RecordUnregisteredLaunch()
        {
            // A missing, unreadable or non-numeric file reads as 0, so the next start is treated
            // as the first and shows the window. If the write fails, the count stays at 1 on every
            // start and the window shows each time.
            var n = UnregisteredLaunches() + 1;
            try { Directory.CreateDirectory(_appDataDir); File.WriteAllText(_skipFile, n.ToString()); } catch { }
            return n;
        }
        private static void ClearLaunchCount()
        {
            try { if (File.Exists(_skipFile)) File.Delete(_skipFile); } catch { }
        }

        // ── controls ──
        void SetBusy(bool busy)
        {
            BtnSendCode.IsEnabled = !busy;
            BtnContinue.IsEnabled = !busy;
            EmailBox.IsEnabled = !busy;
            CodeBox.IsEnabled = !busy;
            Cursor = busy ? Cursors.Wait : Cursors.Arrow;
        }

        void Status(string msg, bool error = false)
        {
            StatusText.Text = msg;
            // An empty message collapses the line so it takes no space.
            StatusText.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
            // A resource reference is used so the colour follows theme changes while the text is
            // shown.
            StatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, error ? "DangerBrush" : "TextDimBrush");
        }

        // ── step 1: email → send code ──
        async void SendCode_Click(object sender, RoutedEventArgs e) { if (!IsLoaded) return; await SendCodeAsync(); }
        /// <summary>
        /// The send task is discarded; errors are reported through Status inside SendCodeAsync.
        /// </summary>
        void EmailBox_KeyDown(object sender, KeyEventArgs e) { if (!IsLoaded) return; if (e.Key == Key.Enter) _ = SendCodeAsync(); }

        async Task SendCodeAsync()
        {
            string email = (EmailBox.Text ?? "").Trim();
            if (!IsEmail(email)) { Status("Please enter a valid email address.", true); EmailBox.Focus(); return; }

            SetBusy(true);
            Status("Sending your code…");
            var (ok, msg) = await _mgr.StartAuthAsync(email);
            // Closing marks the window Skipped (see OnClosing), so after the await this drops the
            // result instead of touching controls of a closed dialog.
            if (!IsLoaded || Skipped) return;               // window closed while we waited
            SetBusy(false);

            if (ok) ShowCodeStep(email); else Status(msg, error: true);
        }

        void ShowCodeStep(string email)
        {
            _codeSent = true;
            CodePanel.Visibility = Visibility.Visible;
            BtnContinue.Visibility = Visibility.Visible;
            // The send button becomes "Resend" in the large style.
            BtnSendCode.Style = (Style)FindResource("DsButtonLarge");
            // Height is set after the style because an explicit local value overrides the style's
            // height; ShowKeyMismatch clears it again.
            BtnSendCode.Height = 44;
            BtnSendCode.Content = "Resend";
            Status($"We emailed a 6-digit code to {email}. Enter it below — it expires in 10 minutes.");
            CodeBox.Focus();
        }

        // ── step 2: code → verify → register ──
        async void Continue_Click(object sender, RoutedEventArgs e) { if (!IsLoaded) return; await VerifyAsync(); }
        void CodeBox_KeyDown(object sender, KeyEventArgs e) { if (!IsLoaded) return; if (e.Key == Key.Enter) _ = VerifyAsync(); }

        async Task VerifyAsync()
        {
            // Normally unreachable: Continue and the code box are shown only after a code was
            // sent.
            if (!_codeSent) { await SendCodeAsync(); return; }   // defensive

            string email = (EmailBox.Text ?? "").Trim();
            string code = (CodeBox.Text ?? "").Trim();
            // Matches the 6-digit code the server emails; AllDigits accepts only ASCII 0-9, not
            // other Unicode digits.
            if (code.Length != 6 || !AllDigits(code)) { Status("Enter the 6-digit code from your email.", true); CodeBox.Focus(); return; }

            SetBusy(true);
            // First run can race the async machine-ID seed (there is no overlay to sit behind).
            if (!MachineIdentity.TryGetRaw(_machineId, out string? raw))
            {
                Status("Identifying this PC…");
                raw = await MachineIdentity.WaitForRawAsync();
                // Same rule as after the network calls: a window closed during the wait must not
                // update its controls.
                if (!IsLoaded || Skipped) return;
                // Busy is released only on paths where the window is still open; the closed-window
                // returns leave it as is.
                if (raw == null) { SetBusy(false); Status("Still identifying this PC — try again in a moment.", true); return; }
            }
            Status("Verifying…");
            var r = await _mgr.SignInAsync(email, code, raw, _movingKey);
            if (!IsLoaded || Skipped) return;                    // closed while the request was in flight
            // SignedIn is set before Close so OnClosing sees it and does not mark the window
            // Skipped.
            if (r.Ok) { SignedIn = true; DialogResult = true; Close(); return; }

            SetBusy(false);
            // A key mismatch sends the user back to the email step because the code is tied to
            // that email; any other failure keeps the code step and selects the code for retyping.
            if (string.Equals(r.Code, "KEY_MISMATCH", StringComparison.Ordinal)) { ShowKeyMismatch(r.Message); return; }
            Status(r.Message, true);
            CodeBox.SelectAll(); CodeBox.Focus();
        }

        /// <summary>
        /// This PC is already registered to a different key. Shows the server's message and returns to the email step
        /// (another email might be the right one).
        /// </summary>
        void ShowKeyMismatch(string message)
        {
            _codeSent = false;
            CodeBox.Text = "";
            CodePanel.Visibility = Visibility.Collapsed;
            BtnContinue.Visibility = Visibility.Collapsed;
            BtnSendCode.Style = (Style)FindResource("DsPrimaryButton");
            // Clearing the local height lets the primary style's height apply again.
            BtnSendCode.ClearValue(FrameworkElement.HeightProperty);
            BtnSendCode.Content = "Send code";
            Status(message, error: true);
            EmailBox.SelectAll(); EmailBox.Focus();
        }

        // ── skip: dismiss for now; the app re-offers it on later starts until this PC is registered ──
        void Skip_Click(object sender, RoutedEventArgs e) { if (!IsLoaded) return; Dismiss(); }

        void Dismiss()
        {
            Skipped = true;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// X / alt-F4 / programmatic close all route here. Closing without signing in is a session dismissal, not a
        /// permanent opt-out: it marks the window as skipped. If sign-in already succeeded the result is left as is.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Any close path other than a successful verify counts as a skip for this session
            // only; the launch count file is left in place, so the reminder cadence continues.
            if (SignedIn) return;   // verified + registered
            Skipped = true;         // never a permanent global opt-out
            // DialogResult is true for both skip and sign-in, so callers must read SignedIn or
            // Skipped, not the dialog result.
            DialogResult = true;
        }

        /// <summary>
        /// Only a shape check: one @, no whitespace, and a dot after the @. 254 characters is the
        /// usual upper bound for an address; the server decides whether it is real.
        /// </summary>
        static bool IsEmail(string s) => !string.IsNullOrEmpty(s) && s.Length <= 254 && Regex.IsMatch(s, @"^[^\s@]+@[^\s@]+\.[^\s@]+$");
        static bool AllDigits(string s) { foreach (char c in s) if (c < '0' || c > '9') return false; return true; }
    }
}
