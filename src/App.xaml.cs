using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using TelneVia.Services;

namespace TelneVia
{
    public partial class App : System.Windows.Application
    {
        /// <summary>True once shutdown has begun. Faults that still surface
        /// during teardown are logged but never block the exit with a
        /// dialog.</summary>
        internal static volatile bool _isShuttingDown;

        private static System.Threading.Mutex? _singleInstanceMutex;

        /// <summary>
        /// The server and client must share this exact pipe name.
        /// </summary>
        private const string ActivationPipe = "BRUTAL_Optimizer_Activation";

        // Cap on the carried key length, so an over-long brutal:// link
        // can't push an oversized value into the Uri/pipe/settings paths.
        internal const int MaxLicenseKeyLength = 64;

        [DllImport("shell32.dll", SetLastError = true)]
        private static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string appId);

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // The flag is set first so that the pipe loop stops re-arming and the crash handlers
            // skip dialogs during the teardown below.
            _isShuttingDown = true;
            // Clean exit — drop the session marker first so the next
            // launch never reads a deliberate close as a crash.
            try { CrashDiagnostics.ClearSessionMarker(); } catch { }
            // Stop the tracing sessions so none survives the process.
            try { PresentEtwSource.EmergencyStop(); } catch { }
            // Each step has its own try, so one failure cannot stop the later steps from running.
            try { DriverLatencyMonitor.EmergencyStop(); } catch { }
            try { EtwUdpFlowMonitor.EmergencyStop(); } catch { }
            try { LeverTestRunner.EmergencyRevert(); } catch { }
            // Remove the tray icon before the rest of the teardown.
            try { (System.Windows.Application.Current?.MainWindow as TelneVia.MainWindow)?.DisposeTray(); } catch { }
            try { TelneVia.MainWindow.Guardian?.Stop(); } catch { }
            try { WireGuardController.EmergencyTeardown(); } catch { }
            // The base call runs last, after every teardown step has been attempted.
            base.OnExit(e);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The base call runs first. Resources and windows are then set up by the steps that
            // follow.
            base.OnStartup(e);

            // Pull the hardware-list fetch forward so it overlaps the rest
            // of startup.
            GameProfileData.Prewarm();

            // Load the saved appearance BEFORE the first window
            // constructs, so the theme and accent dictionaries are merged
            // when the first window resolves its resources.
            AppearanceSettings.Load();
            // The first window needs these dictionaries merged before it resolves resources.
            // StartupUri only creates it after OnStartup returns.
            ApplyAppearance(AppearanceSettings.DarkTheme, AppearanceSettings.Accent);

            ScrollWheelFix.Install();

            // Frameless caption on every window, whatever creates it.
            EventManager.RegisterClassHandler(typeof(System.Windows.Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) => WindowCaption.Apply(s as System.Windows.Window)));

            // Manual uninstaller / desktop restore — runs in the requested
            // mode and exits before the GUI ever starts.
            if (UninstallCleanup.IsRequested(e.Args))
            {
                int code = UninstallCleanup.Run(UninstallCleanup.RestoreRequested(e.Args));
                Environment.Exit(code);
                return;
            }

            // Prevent multiple instances — but hand a license-activation link
            // off to the running one first, so clicking brutal://activate
            // while the app is already open activates it instead of being
            // swallowed by a bare "already running" exit.
            try
            {
                // "Local\\" scopes the mutex to the current sign-in session, so another user's
                // copy does not count. Asking for initial ownership means createdNew == false
                // leaves this process without ownership.
                _singleInstanceMutex = new System.Threading.Mutex(true, "Local\\BRUTAL_Optimizer_SingleInstance", out bool createdNew);
                if (!createdNew)
                {
                    // A `--relaunch` handoff arrives while the previous
                    // instance may still be tearing down; wait for it to
                    // release the mutex instead of exiting at once. Other
                    // launches keep the fast exit.
                    if (e.Args.Any(a => string.Equals(a, "--relaunch", StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            // A successful wait takes ownership of the mutex the earlier instance
                            // held, so this launch proceeds as the primary copy. If the wait times
                            // out, createdNew stays false and the exit path below runs.
                            if (_singleInstanceMutex.WaitOne(TimeSpan.FromSeconds(30)))
                                createdNew = true;
                        }
                        catch (AbandonedMutexException)
                        {
                            // The old instance is gone either way.
                            createdNew = true;
                        }
                    }
                }
                // This check runs again after the relaunch wait, because that wait may have turned
                // a second launch into the primary one.
                if (!createdNew)
                {
                    var activationKey = ExtractActivationKey(e.Args);
                    if (activationKey != null)
                        TrySendActivationToRunningInstance(activationKey);
                    if (LeverTestSwitch.IsRequested(e.Args))
                        LeverTestConsole.Write("Lever test not started: BRUTAL Optimizer is already running. " +
                            "Exit it from the tray, then run the lever test again.");
                    // The handle is released before Environment.Exit so this secondary process
                    // holds no reference to the primary's mutex.
                    _singleInstanceMutex.Dispose();
                    _singleInstanceMutex = null;
                    Environment.Exit(0);
                }
            }
            catch { }

            // Set explicit AppUserModelID so Windows taskbar icon/grouping works
            // properly when running as a portable exe or from Downloads
            try { SetCurrentProcessExplicitAppUserModelID("BRUTAL.Optimizer.Pro"); } catch { }

            // Dirty-shutdown recovery: detect whether the previous run died
            // before it could revert.
            RecoveryMode.Detect(e.Args);

            // Resolve the build edition before any first-run / licence logic runs.
            AppEdition.Detect();

            LeverTestRunner.Detect(e.Args);

            // Arm the crash sentinel before the crash handlers and window
            // constructors below run.
            try {
                // The marker is cleared on a clean exit or session end. If it is still present at
                // the next launch, the earlier run ended abnormally.
                CrashDiagnostics.MarkSessionStart(TelneVia.MainWindow.VERSION);
            } catch { }

            // Windows session ending (shutdown, restart, sign-out): release
            // the tracers here so the next session never inherits an orphan.
            Current.SessionEnding += (_, _) =>
            {
                // The session may end without OnExit running, so the intentional exit is noted and
                // the marker and tracers are cleared here as well.
                try { TelneVia.Services.CrashDiagnostics.NoteIntentionalExit(
                    "windows session ending (shutdown/restart/logoff)"); } catch { }
                try { CrashDiagnostics.ClearSessionMarker(); } catch { }
                try { PresentEtwSource.EmergencyStop(); } catch { }
                try { DriverLatencyMonitor.EmergencyStop(); } catch { }
                try { EtwUdpFlowMonitor.EmergencyStop(); } catch { }
            };

            // These run on pool threads so they do not delay startup, and each swallows its own
            // failure.
            System.Threading.Tasks.Task.Run(() =>
            {
                try { CrashDiagnostics.RepairErrorReporting(); } catch { }
            });

            System.Threading.Tasks.Task.Run(() =>
            {
                try { CrashDiagnostics.RegisterLocalDumps(); } catch { }
            });

            // Register brutal:// URI scheme handler (activation links),
            // listen for handoffs from later launches, and keep a key
            // passed on the launch command line.
            RegisterUriScheme();
            // Only the primary instance reaches this point, so only it listens on the activation
            // pipe.
            StartActivationPipeServer();
            PendingActivationKey = ExtractActivationKey(e.Args);

            // Self-healing of the sign-in startup task, off the UI thread.
            System.Threading.Tasks.Task.Run(StartupTaskService.SelfHeal);

            // Sweep tracing sessions left behind by earlier instances.
            try { PresentEtwSource.CleanupOrphanAtStartup(); } catch { }
            try { DriverLatencyMonitor.CleanupOrphanAtStartup(); } catch { }
            try { EtwUdpFlowMonitor.CleanupOrphanAtStartup(); } catch { }
            try { TraceSessionOrphans.CleanupOtherSessionsAtStartup(); } catch { }

            // The warning is only shown here, and startup continues afterwards.
            if (SecurityHelper.IsDebuggerDetected())
            {
                System.Windows.MessageBox.Show(
                    "A debugger has been detected. Pro features will be disabled for security.",
                    "BRUTAL Optimizer",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }

            // Global crash handler — log and show, but NEVER exit
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // The process is terminating, so the tracers are stopped before anything else that
                // might fail.
                PresentEtwSource.EmergencyStop();
                DriverLatencyMonitor.EmergencyStop();
                EtwUdpFlowMonitor.EmergencyStop();
                var ex = args.ExceptionObject as Exception;
                // A non-Exception throw object is wrapped so that logging always has an Exception
                // to work with.
                if (ex == null) ex = new Exception("Non-CLS exception: " + args.ExceptionObject?.ToString());
                // Always log — a crash during shutdown is still a crash.
                // The message box is the only thing we skip once shutdown
                // has begun (nobody to show it to).
                LogCrash(ex, _isShuttingDown
                    ? "FATAL during shutdown (process terminating)"
                    : "FATAL on a background thread (process terminating)");
                if (!_isShuttingDown)
                {
                    var friendly = SecurityHelper.SanitizeError(ex.InnerException ?? ex);
                    System.Windows.MessageBox.Show($"An unexpected error occurred: {friendly}", "BRUTAL Optimizer Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            };

            DispatcherUnhandledException += (s, args) =>
            {
                LogCrash(args.Exception, _isShuttingDown
                    ? "UI-thread exception during shutdown (handled)"
                    : "UI-thread exception (handled)");
                // During shutdown the exception is logged and marked handled without a dialog.
                if (_isShuttingDown) { args.Handled = true; return; }
                var friendly = SecurityHelper.SanitizeError(args.Exception.InnerException ?? args.Exception);
                System.Windows.MessageBox.Show($"An unexpected error occurred: {friendly}", "BRUTAL Optimizer Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                args.Handled = true;
            };

            TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                // Flatten is applied and its first inner exception is logged. If the task
                // exception is null, a placeholder is used instead.
                var ex = args.Exception?.Flatten().InnerException ?? args.Exception ?? new Exception("unobserved task fault");
                LogCrash(ex, "unobserved-task fault (non-fatal, process continues)");
                args.SetObserved(); // Mark as observed so it doesn't crash
            };
        }

        /// <summary>Active license key relayed from a brutal:// URI, parsed
        /// from the command line at startup.</summary>
        public static string? PendingActivationKey { get; private set; }

        /// <summary>First brutal:// activation link in the argument list, or
        /// null. Accepts only well-shaped license keys (a known prefix,
        /// ≤ 64 chars, [A-Za-z0-9] after the underscore).</summary>
        internal static string? ExtractActivationKey(string[]? args)
        {
            if (args == null) return null;
            try
            {
                foreach (var arg in args)
                {
                    // The cheap prefix test runs before the Uri parse. Null and non-brutal
                    // arguments are skipped.
                    if (arg == null || !arg.StartsWith("brutal://", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!Uri.TryCreate(arg, UriKind.Absolute, out var uri)) continue;
                    foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var kv = pair.Split('=', 2);
                        if (kv.Length == 2 && kv[0].Equals("key", StringComparison.OrdinalIgnoreCase))
                        {
                            // The value is percent-decoded before trimming. For example,
                            // "free_Ab12%20" becomes "free_Ab12".
                            var candidate = Uri.UnescapeDataString(kv[1]).Trim();
                            return IsValidActivationKey(candidate) ? candidate : null;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// \z in the shape regex anchors at the true end of the string, so a trailing newline fails
        /// the match where $ would accept it.
        /// </summary>
        internal static bool IsValidActivationKey(string? key) =>
            !string.IsNullOrEmpty(key) && key.Length <= MaxLicenseKeyLength &&
            LicenseKeyShape.IsMatch(key);

        /// <summary>True if the key starts with one of the issued license
        /// key prefixes.</summary>
        internal static bool HasKnownLicenseKeyPrefix(string key) =>
            key != null && LicenseKeyPrefixes.Any(p => key.StartsWith(p + "_", StringComparison.Ordinal));

        /// <summary>List phrasing of <see cref="LicenseKeyPrefixes"/> for the
        /// invalid-key dialog ("free_, sub_, gift_ or found_") — derived, so
        /// they can never drift apart.</summary>
        internal static string LicenseKeyPrefixList =>
            string.Join(", ", LicenseKeyPrefixes.Take(LicenseKeyPrefixes.Count - 1).Select(p => p + "_")) +
            " or " + LicenseKeyPrefixes[^1] + "_";

        private static void RegisterUriScheme()
        {
            // A recovery run can suppress the registration step.
            if (RecoveryMode.Suppressed(RecoveryWriter.UriSchemeRegister)) return;
            try
            {
                var exePath = Environment.ProcessPath;
                // Without a real executable path, the handler command would point at nothing, so
                // registration is skipped.
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return;
                using (var scheme = Registry.CurrentUser.CreateSubKey("Software\\Classes\\brutal"))
                {
                    scheme.SetValue("", "URL:BRUTAL Optimizer Protocol");
                    scheme.SetValue("URL Protocol", "");
                }
                using var command = Registry.CurrentUser.CreateSubKey("Software\\Classes\\brutal\\shell\\open\\command");
                // "%1" is quoted so a link containing spaces arrives as a single argument.
                command.SetValue("", "\"" + exePath + "\" \"%1\"");
            }
            catch { }
        }

        private static void StartActivationPipeServer()
        {
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                while (!_isShuttingDown)
                {
                    try
                    {
                        // The pipe allows one server instance, so each pass builds a fresh pipe,
                        // serves a single client, disposes it, and loops back to accept the next
                        // launch.
                        using var server = CreateActivationPipe();
                        await server.WaitForConnectionAsync();
                        using var reader = new StreamReader(server);
                        // At most 128 characters are read per connection. ReadBlockAsync returns
                        // when the buffer fills or the client closes. Anything longer than 64 is
                        // then rejected by IsValidActivationKey.
                        var buf = new char[128];
                        int read = await reader.ReadBlockAsync(buf, 0, buf.Length);
                        var key = new string(buf, 0, read).Trim();
                        if (IsValidActivationKey(key))
                            DispatchActivation(key);
                    }
                    catch { await System.Threading.Tasks.Task.Delay(500); }
                }
            });
        }

        /// <summary>Activation pipe restricted to the current user, falling
        /// back to a default pipe if the ACL can't be applied.</summary>
        private static System.IO.Pipes.NamedPipeServerStream CreateActivationPipe()
        {
            try
            {
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                // When the token has no user SID, the rule falls back to the world SID rather than
                // failing.
                var sid = identity.User ?? new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.WorldSid, null);
                var security = new System.IO.Pipes.PipeSecurity();
                security.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
                    sid, System.IO.Pipes.PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
                // The pipe is in-only and single-instance. Its zero buffer sizes leave the sizing
                // to the system.
                return System.IO.Pipes.NamedPipeServerStreamAcl.Create(
                    ActivationPipe, System.IO.Pipes.PipeDirection.In, 1,
                    System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous,
                    0, 0, security, System.IO.HandleInheritability.None, 0);
            }
            catch
            {
                return new System.IO.Pipes.NamedPipeServerStream(
                    ActivationPipe, System.IO.Pipes.PipeDirection.In, 1,
                    System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
            }
        }

        /// <summary>Returns true if the key was delivered to a running instance.</summary>
        private static bool TrySendActivationToRunningInstance(string key)
        {
            try
            {
                using var client = new System.IO.Pipes.NamedPipeClientStream(".", ActivationPipe, System.IO.Pipes.PipeDirection.Out);
                // The connect times out after 2 s. A false return means the key was dropped and
                // this launch exits anyway.
                client.Connect(2000);
                using var writer = new StreamWriter(client) { AutoFlush = true };
                writer.Write(key);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void DispatchActivation(string key)
        {
            // The pipe loop runs on a pool thread, so the window call is marshalled to the UI
            // dispatcher. Nothing is dispatched when there is no application or main window.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (System.Windows.Application.Current?.MainWindow is TelneVia.MainWindow window)
                    window.HandleActivationUri(key);
            }));
        }

        private static void LogCrash(Exception ex, string? phase = null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_crashLogPath)!);
                try
                {
                    // Keep the log bounded: past 256 KB only the last 64 KB survive.
                    var info = new FileInfo(_crashLogPath);
                    // The size is measured in bytes but the tail is cut in characters. For
                    // example, a 300 KB log is rewritten as the marker followed by its last 65,536
                    // characters.
                    if (info.Exists && info.Length > 256 * 1024)
                    {
                        var text = File.ReadAllText(_crashLogPath);
                        var tail = text.Length > 64 * 1024 ? text.Substring(text.Length - 64 * 1024) : text;
                        File.WriteAllText(_crashLogPath, "[log trimmed]\n" + tail);
                    }
                }
                catch
                {
                    // If trimming fails, the whole log is deleted so that the append below still
                    // starts a bounded file.
                    try { File.Delete(_crashLogPath); } catch { }
                }
                var prefix = phase == null ? "" : "[" + phase + "] ";
                var crumbs = Breadcrumbs.Snapshot();
                var crumbBlock = crumbs.Length == 0 ? "" : "  breadcrumbs (newest last):\n" + crumbs;
                var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {prefix}{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n{crumbBlock}\n";
                File.AppendAllText(_crashLogPath, entry);
            }
            catch { }
        }

        /// <summary>
        /// Only the theme changes here. The current accent is kept.
        /// </summary>
        public static void SwitchTheme(bool dark) => ApplyAppearance(dark, Accent);

        /// <summary>Swaps the merged theme and accent dictionaries for the
        /// requested combination and refreshes every open window's caption.</summary>
        public static void ApplyAppearance(bool dark, AccentPalette accent)
        {
            IsDarkTheme = dark;
            Accent = accent;
            var theme = new ResourceDictionary
            {
                Source = new Uri(dark ? "Themes/DarkTheme.xaml" : "Themes/LightTheme.xaml", UriKind.Relative)
            };
            // Any accent other than Gold maps to Volt. For example, Gold with dark gives
            // "GoldDark" and Volt with light gives "VoltLight".
            var accentName = (accent == AccentPalette.Gold ? "Gold" : "Volt") + (dark ? "Dark" : "Light");
            var accentDictionary = new ResourceDictionary
            {
                Source = new Uri("Themes/Accent/" + accentName + ".xaml", UriKind.Relative)
            };
            var merged = System.Windows.Application.Current.Resources.MergedDictionaries;
            // Old dictionaries are matched by their Source substring, so added dictionaries must
            // keep these names to be swapped out. ToList snapshots the matches so they can be
            // removed while iterating.
            foreach (var old in merged.Where(d => d.Source != null &&
                         (d.Source.OriginalString.Contains("Theme.xaml") ||
                          d.Source.OriginalString.Contains("Themes/Accent/"))).ToList())
                merged.Remove(old);
            // The accent dictionary is added after the theme, so its keys win wherever both define
            // the same resource.
            merged.Add(theme);
            merged.Add(accentDictionary);
            WindowCaption.ApplyToAllOpenWindows();
        }

        /// <summary>
        /// These defaults hold until the startup ApplyAppearance call overwrites them.
        /// </summary>
        public static bool IsDarkTheme { get; private set; } = true;

        private static readonly string _crashLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "crash_log.txt");

        /// <summary>
        /// The order of this list sets the order of the dialog phrase, and the last entry is the
        /// one joined with "or".
        /// </summary>
        internal static readonly IReadOnlyList<string> LicenseKeyPrefixes = new[] { "free", "sub", "gift", "found" };

        /// <summary>
        /// The pattern is built from LicenseKeyPrefixes, so adding a prefix there widens both
        /// validation and the dialog wording. Prefixes are inserted unescaped and must stay plain
        /// letters.
        /// </summary>
        private static readonly Regex LicenseKeyShape =
            new Regex("^(" + string.Join("|", LicenseKeyPrefixes) + ")_[a-zA-Z0-9]+\\z");

        /// <summary>
        /// Gold is the accent until ApplyAppearance runs.
        /// </summary>
        public static AccentPalette Accent { get; private set; } = AccentPalette.Gold;
    }
}
