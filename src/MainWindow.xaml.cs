/*
 * Hosts the app's main shell window and holds every app-wide service as a static property that
 * pages reach through MainWindow. It shows one page at a time in a content area: pages are created
 * lazily, grouped into rail sections and tracked by a back history. The window's size and minimums
 * are refitted to the monitor it sits on as it is dragged, maximized, re-scaled or the displays
 * change. Closing only minimizes to the tray; ExitApplication is the single real shutdown path.
 * Startup runs in two phases: MainWindow_Loaded handles terms, license, hardware and the first
 * page, then FinishStartupAsync seeds pending counts, starts Guardian and begins update,
 * announcement and crash-report checks. Self-update runs CheckForUpdateSilentAsync, then
 * TryAutoUpdateAsync, and waits through SelfUpdateWait and a retry timer while a game is live.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;
using TelneVia.Views;

namespace TelneVia
{
    public partial class MainWindow : Window
    {
        // Version resolves from the assembly so the window title and tray text can never
        // drift from the real release.
        public static readonly string VERSION = ResolveVersion();

        static string ResolveVersion()
        {
            try
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                if (v != null) return $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { }
            return "5.2.0"; // fallback
        }
        public const string API_URL = "https://api.tuneup.example";
        public const string RAZORPAY_URL = "https://rzp.io/i/YOUR_RAZORPAY_LINK"; // Replace with your Razorpay link

        /// <summary>True only when a real checkout link is configured.</summary>
        public static bool CheckoutConfigured => !RAZORPAY_URL.Contains("YOUR_RAZORPAY");
        /// <summary>Checkout URL, or the marketing pricing page when checkout isn't live yet.</summary>
        public static string PurchaseUrl => CheckoutConfigured ? RAZORPAY_URL : "https://tuneup.example/renew";
        public static string AUTH_TOKEN => SecurityHelper.DeobfuscateToken(_obfuscatedToken);
        // Obfuscated client token - recovered at runtime.
        private static readonly byte[] _obfuscatedToken = new byte[64]; // placeholder: supply the obfuscated client token

        private static readonly string _beaconOptOutFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "beacon_optout.txt");

        /// <summary>
        /// Opted out only when the file exists and its trimmed text is exactly "1". A missing file,
        /// "0", any other text or a read error all count as not opted out.
        /// </summary>
        private static bool LoadBeaconOptOut()
        {
            try { return File.Exists(_beaconOptOutFile) && File.ReadAllText(_beaconOptOutFile).Trim() == "1"; }
            catch { return false; }
        }
        /// <summary>
        /// Read once when the type initializes. After that it changes only through SetBeaconOptOut.
        /// </summary>
        public static bool BeaconOptedOut { get; private set; } = LoadBeaconOptOut();

        /// <summary>
        /// The in-memory flag is set before anything touches the disk, so this session honours the
        /// choice even if persisting it fails.
        /// </summary>
        public static void SetBeaconOptOut(bool optedOut)
        {
            BeaconOptedOut = optedOut;
            try
            {
                // The flag folder may not exist on first use. CreateDirectory is a no-op when it
                // already does.
                Directory.CreateDirectory(Path.GetDirectoryName(_beaconOptOutFile)!);
                // .tmp -> rename, never the final file directly.
                var tmp = _beaconOptOutFile + ".tmp";
                // Writing to a side file and then moving it over the target with overwrite means a
                // reader sees either the old content or the new, never a half-written file.
                File.WriteAllText(tmp, optedOut ? "1" : "0");
                File.Move(tmp, _beaconOptOutFile, true);
            }
            catch { /* unreadable flag file is treated as not-opted-out anyway */ }
        }
        /// <summary>
        /// Set in the constructor, so it is null only before the first window exists.
        /// </summary>
        public static MainWindow Instance { get; private set; }
        /// <summary>
        /// Stays null until SetupTrayIcon runs, which is why every caller uses the null-conditional
        /// operator.
        /// </summary>
        public static TrayNotifier Notifier { get; private set; }
        /// <summary>
        /// Starts as an empty default and is replaced in MainWindow_Loaded once hardware detection
        /// finishes or fails. Code that needs the machine id must run after that point.
        /// </summary>
        public static SystemInfo SysInfo { get; private set; } = new();
        /// <summary>
        /// Built in the constructor, not at type initialization, because it needs the API endpoint
        /// and the token.
        /// </summary>
        public static Services.LicenseManager LicMgr { get; private set; } = null;   // created in the constructor
        /// <summary>
        /// These services are constructed when the type initializes, before any window exists.
        /// Their constructors therefore run on whatever thread first touches MainWindow.
        /// </summary>
        public static RegistryOptimizer RegOpt { get; private set; } = new();
        public static GuardianService Guardian { get; private set; } = new();
        public static GameProfileManager ProfileMgr { get; private set; } = new();
        public static FpsOverlayService Overlay { get; private set; } = new();
        public static DriverService DriverSvc { get; private set; } = new();
        public static NvidiaDriverService NvidiaSvc { get; private set; } = new();
        public static CatalogDriverService CatalogSvc { get; private set; } = new();
        public static NativeOptimizer NativeOpt { get; private set; } = new();
        public static PcGameScanner PcScanner { get; private set; } = new();
        public static PcGameProfileManager PcGameMgr { get; private set; } = new();
        public static AppUpdateService AppUpdateSvc { get; private set; } = new();
        public static CleanUninstallService CleanSvc { get; private set; } = new();
        public static JunkCleanerService JunkSvc { get; private set; } = new();
        public static StartupManagerService StartupSvc { get; private set; } = new();
        public static PrivacyService PrivacySvc { get; private set; } = new();
        public static ProcessRulesService ProcessRules { get; private set; } = new();
        public static DiskAnalyzerService DiskAnalyzer { get; private set; } = new();
        public static DriverBackupService DriverBackup { get; private set; } = new();
        public static SystemRepairService SystemRepair { get; private set; } = new();
        public static GpuTuningService GpuTuning { get; private set; } = new();
        public static StorageHealthService StorageHealth { get; private set; } = new();
        public static RecycleBinIndexService RestoreSvc { get; private set; } = new();
        public static OneClickOptimizer OneClick { get; private set; } = new();
        public static DefenderService Defender { get; private set; } = new();
        public static ThreatScanService ThreatScan { get; private set; } = new();
        public static HostsBlockService HostsSvc { get; private set; } = new();
        public static DohService DohSvc { get; private set; } = new();
        public static PermissionAuditService PermAuditSvc { get; private set; } = new();
        public static GameCatalog GameCat { get; private set; } = new();
        public static GpnService Gpn { get; private set; } = new();

        /// <summary>
        /// Holds the last server answer that reported a newer version. The required-update banner,
        /// the deferred-retry path and the Settings page all read it.
        /// </summary>
        public static UpdateInfo LatestUpdate { get; private set; }

        /// <summary>
        /// Stores the version string last run. ShowWhatsNewIfUpgraded compares it with VERSION to
        /// decide whether release notes are due.
        /// </summary>
        private static readonly string _lastSeenVersionFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "last_seen_version.txt");

        /// <summary>
        /// Renewal links are opened only when their host passes the check against this list. Any
        /// other link is replaced by PurchaseUrl in OpenRenewUrl.
        /// </summary>
        private static readonly string[] RenewCtaHosts = { "tuneup.example", "razorpay.com", "rzp.io" };

        /// <summary>
        /// Labels for the back button. TitleOf falls back to "the previous page" for any key
        /// missing here.
        /// </summary>
        private static readonly Dictionary<string, string> PageTitles = new()
        {
            ["NavHome"] = "Home", ["NavBoost"] = "Boost", ["NavOptimize"] = "Choose modules",
            ["NavGameMode"] = "Game mode", ["NavGameLibrary"] = "Game library", ["NavProfiles"] = "Game profiles",
            ["NavOverlay"] = "Overlay appearance", ["NavGpn"] = "Smart Route", ["NavRoute"] = "Connection tests",
            ["NavMaintain"] = "Maintain", ["NavUpdates"] = "Updates", ["NavApps"] = "Apps",
            ["NavDrivers"] = "Drivers", ["NavJunk"] = "Disk cleaner", ["NavStorage"] = "Drive health",
            ["NavStartup"] = "Startup", ["NavMonitor"] = "Hardware monitor", ["NavRules"] = "Process rules",
            ["NavClean"] = "Install residue", ["NavDiskAnalyzer"] = "Disk analyzer", ["NavProtect"] = "Protect",
            ["NavPrivacy"] = "Privacy center", ["NavThreat"] = "Integrity audit", ["NavRestore"] = "Recover files",
            ["NavGuardian"] = "Guardian", ["NavHistory"] = "History & restore", ["NavBenchmark"] = "Optimization receipt",
            ["NavSettings"] = "Settings", ["NavLicense"] = "License & plans",
        };

        /// <summary>
        /// Every page key NavigateTo accepts must appear here, because a key without a section is
        /// refused. A new page needs an entry here and a case in GetOrCreateView. The distinct
        /// values are also the rail sections that recovery mode hides.
        /// </summary>
        private static readonly Dictionary<string, string> SectionOfNav = new()
        {
            ["NavHome"] = "Home", ["NavBoost"] = "Boost", ["NavOptimize"] = "Boost",
            ["NavGameMode"] = "Games", ["NavGameLibrary"] = "Games", ["NavProfiles"] = "Games", ["NavOverlay"] = "Games",
            ["NavGpn"] = "Network", ["NavRoute"] = "Network",
            ["NavMaintain"] = "Maintain", ["NavUpdates"] = "Maintain", ["NavApps"] = "Maintain", ["NavDrivers"] = "Maintain",
            ["NavJunk"] = "Maintain", ["NavStorage"] = "Maintain", ["NavStartup"] = "Maintain", ["NavMonitor"] = "Maintain",
            ["NavRules"] = "Maintain", ["NavClean"] = "Maintain", ["NavDiskAnalyzer"] = "Maintain",
            ["NavProtect"] = "Protect", ["NavPrivacy"] = "Protect", ["NavThreat"] = "Protect",
            ["NavRestore"] = "Recover", ["NavGuardian"] = "Guardian",
            ["NavHistory"] = "History", ["NavBenchmark"] = "History",
            ["NavSettings"] = "Settings", ["NavLicense"] = "Settings",
        };

        /// <summary>
        /// The page a section opens on when no peer page is remembered for it.
        /// </summary>
        private static readonly Dictionary<string, string> SectionLanding = new()
        {
            ["Home"] = "NavHome", ["Boost"] = "NavBoost", ["Games"] = "NavGameMode", ["Network"] = "NavGpn",
            ["Maintain"] = "NavMaintain", ["Protect"] = "NavProtect", ["Recover"] = "NavRestore",
            ["Guardian"] = "NavGuardian", ["History"] = "NavHistory", ["Settings"] = "NavSettings",
        };

        /// <summary>
        /// Only these two sections remember their last visited page, and only among the listed
        /// peers. Visiting NavProfiles or NavOverlay does not change what Games reopens to.
        /// </summary>
        private static readonly Dictionary<string, string[]> SectionPeers = new()
        {
            ["Games"] = new[] { "NavGameMode", "NavGameLibrary" },
            ["Network"] = new[] { "NavGpn", "NavRoute" },
        };

        /// <summary>
        /// Old page keys still navigate, for example "NavPing" opens NavRoute. Aliases are resolved
        /// after the recovery-mode gate, so in recovery an alias is refused even if its target is
        /// allowed.
        /// </summary>
        private static readonly Dictionary<string, string> NavAliases = new()
        {
            ["NavOptimizerHub"] = "NavMaintain", ["NavHealth"] = "NavMaintain",
            ["NavGamingHub"] = "NavGameMode", ["NavEmulator"] = "NavGameMode", ["NavPcGames"] = "NavGameMode",
            ["NavPing"] = "NavRoute", ["NavSecurityHub"] = "NavProtect", ["NavSecurity"] = "NavProtect",
        };

        /// <summary>
        /// In recovery mode NavigateTo refuses every page key not in this list.
        /// </summary>
        private static readonly string[] RecoveryAllowedNavs = { "NavRestore" };

        /// <summary>
        /// Window messages watched by MonitorFitHook: the start and end of a user drag or resize,
        /// and any completed position change.
        /// </summary>
        private const int WM_ENTERSIZEMOVE = 0x0231;
        private const int WM_EXITSIZEMOVE = 0x0232;
        private const int WM_WINDOWPOSCHANGED = 0x0047;
        /// <summary>
        /// MonitorFromPoint with DEFAULTTONULL returns zero when the point lies on no monitor.
        /// DEFAULTTONEAREST always yields a monitor.
        /// </summary>
        private const uint MONITOR_DEFAULTTONULL = 0;
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        /// <summary>
        /// Rail tooltip texts set by RefreshSectionSignals. A null tip clears the section's
        /// tooltip.
        /// </summary>
        private const string TipPending = "Things need your attention";
        private const string TipGaming = "A game is running";
        private const string TipGuardianOn = "Running";
        private const string TipAtRisk = "Protection needs attention";
        private const string TipProtected = "Protection is on";

        private HomeView _homeView;
        private OptimizeView _optimizeView;
        private GuardianView _guardianView;
        private GpnView _gpnView;
        private SettingsView _settingsView;
        private LicenseView _licenseView;
        private GameProfileView _profileView;
        private BenchmarkView _benchmarkView;
        private RouteAnalyzerView _routeView;
        private OverlayView _overlayView;
        private DriverUpdateView _driverView;
        private AppUpdateView _appUpdateView;
        private CleanUninstallView _cleanView;
        private JunkCleanerView _junkView;
        private StartupManagerView _startupView;
        private PrivacyCenterView _privacyView;
        private ThreatScanView _threatScanView;
        private ProcessRulesView _rulesView;
        private DiskAnalyzerView _diskAnalyzerView;
        private DriveHealthView _driveHealthView;
        private RestoreFilesView _restoreView;
        private MonitoringView _monitorView;
        private GameLibraryView _gameLibraryView;
        private BoostView _boostView;
        private HistoryView _historyView;
        private GameModeView _gameModeView;
        private MaintainView _maintainView;
        private UpdatesView _updatesView;
        private ProtectView _protectView;

        /// <summary>
        /// Created once by SetupTrayIcon. It is visible only while the window is hidden, and
        /// DisposeTray clears it.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _trayIcon;
        /// <summary>
        /// Set before any deliberate shutdown so OnClosing lets the window close and monitor refits
        /// stop.
        /// </summary>
        private bool _isExiting;
        /// <summary>
        /// Result of a one-off Defender read at startup. It is used only until Guardian supplies
        /// its own LastDefenderStatus.
        /// </summary>
        private DefenderStatus _defenderSignalStatus;
        /// <summary>
        /// Volatile because TrayNotifier reads it through a delegate that may run off the UI
        /// thread.
        /// </summary>
        private volatile bool _isForegroundFlag;

        /// <summary>
        /// The XAML minimum size, captured before any fitting lowers MinWidth and MinHeight. Every
        /// refit is computed from this value, so the minimums can grow back on a larger monitor.
        /// </summary>
        private Size _designMinSize;
        /// <summary>
        /// Monitor handle used by the last completed fit. Unforced refits stop when the window is
        /// still on it. Zero means the next refit must recompute.
        /// </summary>
        private nint _fitMonitor;
        /// <summary>
        /// True between WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE, so the window is not resized under
        /// the user's drag.
        /// </summary>
        private bool _inSizeMove;
        /// <summary>
        /// Tells the next refit that the user just finished a drag or resize, so their new bounds
        /// are folded into the fit memory.
        /// </summary>
        private bool _sizeMoveEnded;
        /// <summary>
        /// Set while this code writes Left, Top, Width or Height. The resulting LocationChanged
        /// events must not start another refit.
        /// </summary>
        private bool _writingFitBounds;
        /// <summary>
        /// Size memory managed by ShellMetrics, used to bring back a larger size after a smaller
        /// monitor forced the window down.
        /// </summary>
        private FitMemory? _fitMemory;

        /// <summary>
        /// Makes CheckSessionDeathReport run at most once per session.
        /// </summary>
        private bool _sessionDeathReportChecked;
        // The game the overlay was last offered for, so each detected game shows it once.
        private int _overlayGamePid;
        /// <summary>
        /// Prevents two auto-update attempts from running at once, for example the silent check and
        /// a retry tick.
        /// </summary>
        private bool _autoUpdating;
        /// <summary>
        /// Static, so a version handed to the installer is not auto-installed again during this
        /// process even if launching it failed.
        /// </summary>
        private static string _autoTriedVersion;
        /// <summary>
        /// The one pending deferred-update retry. A tick from any timer that is no longer this one
        /// is treated as stale.
        /// </summary>
        private DispatcherTimer _selfUpdateRetryTimer;
        private bool _updateBannerBusy;
        /// <summary>
        /// The announcement currently on screen. The dismiss and call-to-action handlers act on its
        /// Id.
        /// </summary>
        private AnnouncementInfo _announce;
        /// <summary>
        /// Hides the license banner for this session only. Nothing persists it.
        /// </summary>
        private bool _bannerDismissed;
        /// <summary>
        /// License notices wait for this flag, so a cached license does not trigger them before the
        /// server has been asked.
        /// </summary>
        private bool _licVerifyAttempted;
        /// <summary>
        /// Short lower-case self-update status, or null for none. It appears in the brand tooltip
        /// and as a dot on the Settings section.
        /// </summary>
        private string _selfUpdateNote;
        private bool _suppressThemeEvent;
        /// <summary>
        /// Only one toast timer exists at a time. A new toast stops the previous timer, so the
        /// latest message gets the full four seconds.
        /// </summary>
        private DispatcherTimer _toastTimer;

        /// <summary>
        /// Tracks deferrals and retry budget for a self-update that is waiting on a live game.
        /// </summary>
        private readonly SelfUpdateWait _selfUpdateWait = new SelfUpdateWait();
        private string _activeSection = "Home";
        private string _currentNav = "NavHome";
        /// <summary>
        /// Every page that NavigateTo has shown, kept so ExitApplication can call Cleanup on each.
        /// </summary>
        private readonly List<UserControl> _pages = new List<UserControl>();
        /// <summary>
        /// Last visited peer page per section, filled only for sections listed in SectionPeers.
        /// </summary>
        private readonly Dictionary<string, string> _lastPagePerSection = new Dictionary<string, string>();
        /// <summary>
        /// Back history of page keys and scroll offsets, capped at 30 entries.
        /// </summary>
        private readonly NavigationHistory _history = new NavigationHistory(30);

        public enum ToastType
        {
            Success = 0,
            Error = 1,
            Info = 2,
            Warning = 3,
        }

        private delegate bool MonitorEnumProc(nint monitor, nint hdc, nint clip, nint data);

        /// <summary>
        /// Mirrors the Win32 MONITORINFO layout, so field order must not change. Size must hold the
        /// struct size before GetMonitorInfo is called. Monitor is the full display and Work
        /// excludes taskbars.
        /// </summary>
        private struct MonitorInfo
        {
            public int Size;
            public Win32Rect Monitor;
            public Win32Rect Work;
            public uint Flags;
        }

        private struct Win32Point
        {
            public int X;
            public int Y;
        }

        private struct Win32Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern nint MonitorFromPoint(Win32Point pt, uint flags);
        [DllImport("user32.dll")]
        private static extern nint MonitorFromWindow(nint hwnd, uint flags);
        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
        [DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint hWnd, out Win32Rect rect);
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(nint hWnd, out Win32Rect rect);

        /// <summary>
        /// The order matters: named elements, then the design minimum, then a first fit, then the
        /// license manager and the event wiring.
        /// </summary>
        public MainWindow()
        {
            // Must run first so Rail, PageScroll and ContentArea exist before handlers are
            // attached to them.
            InitializeComponent();
            Instance = this;
            // Read before FitToWorkArea can lower MinWidth and MinHeight, so the real design
            // minimum is kept.
            _designMinSize = new Size(MinWidth, MinHeight);
            // A first fit against the primary work area, made while no window handle exists yet.
            // The per-monitor fit starts later from SourceInitialized.
            FitToWorkArea();
            LicMgr = new Services.LicenseManager(API_URL, AUTH_TOKEN);
            Loaded += MainWindow_Loaded;
            // SourceInitialized is the first point where the window handle exists, which both
            // frame measurement and the message hook need.
            SourceInitialized += (_, _) =>
            {
                SizeClientToDesign();
                WatchMonitorFit();
            };
            Rail.SectionSelected += Rail_SectionSelected;
            Rail.SectionReselected += Rail_SectionReselected;
            // The rail's back button counts as a deliberate back, which LeaveGuard may treat
            // differently from a key or mouse button.
            Rail.BackRequested += () => GoBack(true);
            // Preview events catch back keys and mouse buttons before the page under the pointer
            // can consume them.
            PreviewKeyDown += Shell_PreviewKeyDown;
            PreviewMouseDown += Shell_PreviewMouseDown;
            // Pages are sized from the scroll viewer's height, so they are re-sized whenever it
            // changes.
            PageScroll.SizeChanged += (_, _) => ApplyPageHeight(ContentArea.Content as FrameworkElement);
            // Hosts repair runs off the UI thread and its errors are swallowed, so it never delays
            // or breaks startup.
            Task.Run(() =>
            {
                try { HostsSvc.RepairHostsFile(); } catch { }
            });
            // With --minimized the window starts hidden in the tray. The tray icon is created
            // here, and the extra Loaded handler hides the window and shows the icon once loading
            // completes.
            if (Array.Exists(Environment.GetCommandLineArgs(), a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase)))
            {
                WindowState = WindowState.Minimized;
                ShowInTaskbar = false;
                Loaded += (_, _) =>
                {
                    Hide();
                    if (_trayIcon != null) _trayIcon.Visible = true;
                };
                SetupTrayIcon();
            }
        }

        /// <summary>
        /// Uses the primary screen's work area. ShellMetrics.FitFloor turns each design minimum and
        /// the work-area extent into the minimum actually applied. A window taller than the work
        /// area is clamped to it, but never below MinHeight: with a requested height of 900 and a
        /// work height of 820, Height becomes max(MinHeight, 820).
        /// </summary>
        private void FitToWorkArea()
        {
            try
            {
                Rect work = SystemParameters.WorkArea;
                MinHeight = ShellMetrics.FitFloor(_designMinSize.Height, work.Height);
                MinWidth = ShellMetrics.FitFloor(_designMinSize.Width, work.Width);
                // A zero work-area size is skipped, so a bad reading cannot shrink the window.
                if (work.Height > 0 && Height > work.Height) Height = Math.Max(MinHeight, work.Height);
                if (work.Width > 0 && Width > work.Width) Width = Math.Max(MinWidth, work.Width);
            }
            catch { }
        }

        /// <summary>
        /// The hook tracks drags. Plain location changes refit only outside a drag. DPI,
        /// display-setting and work-area changes force a refit even on the same monitor. The two
        /// static subscriptions are removed in OnClosed so they do not keep the window alive.
        /// </summary>
        private void WatchMonitorFit()
        {
            try
            {
                HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(MonitorFitHook);
            }
            catch { }
            LocationChanged += (_, _) =>
            {
                if (!_inSizeMove) RefitToMonitor(false);
            };
            DpiChanged += (_, _) => QueueMonitorRefit(true);
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
        }

        /// <summary>
        /// Never marks a message handled and always returns zero, so WPF still processes every
        /// message normally.
        /// </summary>
        private nint MonitorFitHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == WM_ENTERSIZEMOVE)
            {
                _inSizeMove = true;
            }
            else if (msg == WM_EXITSIZEMOVE)
            {
                _inSizeMove = false;
                // Flags the finished drag so RefitToMonitor records the user's new bounds before
                // it plans.
                _sizeMoveEnded = true;
                QueueMonitorRefit(false);
            }
            else if (msg == WM_WINDOWPOSCHANGED && !_inSizeMove && WindowState == WindowState.Maximized)
            {
                QueueMonitorRefit(false);
            }
            return IntPtr.Zero;
        }

        private void OnDisplaySettingsChanged(object sender, EventArgs e) => QueueMonitorRefit(true);

        private void OnSystemParametersChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "WorkArea") QueueMonitorRefit(true);
        }

        /// <summary>
        /// Posting at Background priority lets pending layout and state changes settle first. With
        /// force false, a refit on an unchanged monitor returns early.
        /// </summary>
        private void QueueMonitorRefit(bool force = true)
        {
            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => RefitToMonitor(force)));
            }
            catch { }
        }

        /// <summary>
        /// Works out the current monitor's work area in DIPs and lets ShellMetrics.PlanRefit
        /// compute new minimums and bounds. It applies them fully only in Normal state. When
        /// maximized it updates the minimums and may re-maximize, and in any other state it does
        /// nothing. Every failure is swallowed so a fitting error never reaches the UI.
        /// </summary>
        private void RefitToMonitor(bool force)
        {
            try
            {
                // Returns while exiting, and while this code is writing bounds, whose
                // LocationChanged would otherwise re-enter here.
                if (_isExiting || _writingFitBounds) return;
                if (_inSizeMove)
                {
                    // Forgetting the monitor during a drag guarantees that the end-of-drag refit
                    // recomputes even if the window stayed on the same display.
                    _fitMonitor = IntPtr.Zero;
                    return;
                }
                // A hidden or minimized window has no meaningful monitor. Clearing the handle
                // makes the fit run again once the window is shown.
                if (!IsVisible || WindowState == WindowState.Minimized)
                {
                    _fitMonitor = IntPtr.Zero;
                    return;
                }
                if (_sizeMoveEnded)
                {
                    _sizeMoveEnded = false;
                    var minSize = new Size(MinWidth, MinHeight);
                    // When maximized, the live bounds are the whole monitor, so RestoreBounds is
                    // what the user actually sized.
                    _fitMemory = WindowState == WindowState.Maximized
                        ? ShellMetrics.AfterUserSizeMove(_fitMemory, RestoreBounds, minSize)
                        : ShellMetrics.AfterUserSizeMove(_fitMemory, WindowBounds(), minSize);
                }

                nint hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                nint monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                // An unforced refit on the monitor that was already fitted ends here, which keeps
                // ordinary moves within one display cheap.
                if (monitor == IntPtr.Zero || (!force && monitor == _fitMonitor)) return;

                // GetMonitorInfo requires Size to be set to the struct size first.
                var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                if (!GetMonitorInfo(monitor, ref info)) return;

                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                // Converts the monitor's work-area pixels to DIPs using this window's current DPI
                // scale.
                Rect workArea = ShellMetrics.WorkAreaInDips(info.Work.Left, info.Work.Top, info.Work.Right, info.Work.Bottom, dpi.DpiScaleX, dpi.DpiScaleY);
                if (workArea.IsEmpty) return;

                _fitMonitor = monitor;
                Rect bounds = WindowBounds();
                // Null when any monitor could not be read. PlanRefit then has no full monitor list
                // to work with.
                List<Rect> monitors = ReadLiveMonitors(dpi);
                bool isNormal = WindowState == WindowState.Normal;
                // Fit memory is passed only in Normal state, because maximized bounds say nothing
                // about the size the user chose.
                WindowRefit plan = ShellMetrics.PlanRefit(_designMinSize, bounds, workArea, monitors, isNormal ? _fitMemory : null);
                WindowFit fit = plan.Fit;
                // The half-DIP tolerance ignores rounding noise: MinWidth 1200 against a planned
                // 1199.8 does not count as shrinking, while 1100 does.
                bool minShrank = fit.MinWidth < MinWidth - 0.5 || fit.MinHeight < MinHeight - 0.5;
                MinWidth = fit.MinWidth;
                MinHeight = fit.MinHeight;

                if (WindowState == WindowState.Maximized)
                {
                    // Minimums are updated while maximized, but the bounds are not. Re-maximizing
                    // is queued only when a minimum got smaller.
                    if (minShrank) QueueRemaximize(workArea);
                    return;
                }
                if (WindowState != WindowState.Normal) return;

                // Memory is stored only when the plan is applied, so it always matches what the
                // window shows.
                _fitMemory = plan.Memory;
                _writingFitBounds = true;
                try
                {
                    // Only changed values are written, since each write can raise layout and
                    // LocationChanged work.
                    if (fit.Width != bounds.Width) Width = fit.Width;
                    if (fit.Height != bounds.Height) Height = fit.Height;
                    if (fit.Left != bounds.Left) Left = fit.Left;
                    if (fit.Top != bounds.Top) Top = fit.Top;
                }
                finally
                {
                    _writingFitBounds = false;
                }
                // After a remembered size is restored, the window may now sit on another monitor.
                // An unforced refit runs again and stops early if it has not moved.
                if (plan.Restored) QueueMonitorRefit(false);
            }
            catch { }
        }

        /// <summary>
        /// Before the first layout, ActualWidth and ActualHeight are zero, so the requested Width
        /// and Height stand in.
        /// </summary>
        private Rect WindowBounds()
        {
            return new Rect(Left, Top,
                ActualWidth > 0 ? ActualWidth : Width,
                ActualHeight > 0 ? ActualHeight : Height);
        }

        /// <summary>
        /// Collects every display's full bounds in DIPs, converted with this window's DPI for all
        /// of them. It returns null when enumeration fails, any monitor cannot be read or none are
        /// found, so callers never get a partial list.
        /// </summary>
        private static List<Rect> ReadLiveMonitors(DpiScale dpi)
        {
            try
            {
                var areas = new List<Rect>();
                bool complete = true;
                bool enumerated = EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
                {
                    var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                    Rect area = GetMonitorInfo(monitor, ref info)
                        ? ShellMetrics.WorkAreaInDips(info.Monitor.Left, info.Monitor.Top, info.Monitor.Right, info.Monitor.Bottom, dpi.DpiScaleX, dpi.DpiScaleY)
                        : Rect.Empty;
                    if (area.IsEmpty) complete = false;
                    else areas.Add(area);
                    // Returning true keeps the enumeration going over the remaining monitors.
                    return true;
                }, IntPtr.Zero);
                return enumerated && complete && areas.Count > 0 ? areas : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs at Background priority and re-checks its preconditions when it runs, because the
        /// window may have been restored, hidden or closed in the meantime.
        /// </summary>
        private void QueueRemaximize(Rect workArea)
        {
            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        if (_isExiting || !IsVisible || WindowState != WindowState.Maximized) return;
                        Rect restore = RestoreBounds;
                        if (restore.IsEmpty) return;
                        // The centre of the restore rectangle decides which monitor the restored
                        // window belongs to.
                        var centre = new Point(restore.Left + restore.Width / 2, restore.Top + restore.Height / 2);
                        bool onThisMonitor = workArea.Contains(centre);
                        // When the restore rectangle belongs to another live monitor, toggling
                        // state would move the window there, so it is left alone.
                        if (!onThisMonitor && RestoreCentreOnAnotherMonitor(centre)) return;

                        // Going to Normal and back to Maximized makes the maximized frame take on
                        // the lowered minimums.
                        WindowState = WindowState.Normal;
                        // The restore rectangle lies on no known monitor, so it is pinned to this
                        // work area's top-left and clipped to its size. For example, 1600x1000 on
                        // a 1366x728 work area becomes 1366x728 at the work area's origin. The old
                        // size is kept in fit memory so it can return later.
                        if (!onThisMonitor)
                        {
                            var placed = new Rect(workArea.Left, workArea.Top,
                                Math.Min(restore.Width, workArea.Width), Math.Min(restore.Height, workArea.Height));
                            _fitMemory = ShellMetrics.Remember(_fitMemory, restore, placed, new Size(MinWidth, MinHeight));
                            _writingFitBounds = true;
                            try
                            {
                                Width = placed.Width;
                                Height = placed.Height;
                                Left = placed.Left;
                                Top = placed.Top;
                            }
                            finally
                            {
                                _writingFitBounds = false;
                            }
                        }
                        WindowState = WindowState.Maximized;
                    }
                    catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Converts the DIP point to pixels with this window's DPI before asking the system. It is
        /// true only when the point lies on some monitor other than the window's current one, and a
        /// point on no monitor yields false. Any exception yields true, so QueueRemaximize leaves
        /// the window alone.
        /// </summary>
        private bool RestoreCentreOnAnotherMonitor(Point centreDip)
        {
            try
            {
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                nint hwnd = new WindowInteropHelper(this).Handle;
                nint target = MonitorFromPoint(new Win32Point
                {
                    X = (int)(centreDip.X * dpi.DpiScaleX),
                    Y = (int)(centreDip.Y * dpi.DpiScaleY)
                }, MONITOR_DEFAULTTONULL);
                return target != IntPtr.Zero && target != MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Removes the static event handlers attached in WatchMonitorFit. Static events would
        /// otherwise hold this window after it closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
            base.OnClosed(e);
        }

        /// <summary>
        /// Builds the tray icon and menu, then the TrayNotifier that routes notices through it. It
        /// is idempotent, because both the --minimized path and MainWindow_Loaded call it.
        /// </summary>
        private void SetupTrayIcon()
        {
            if (_trayIcon != null) return;

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Open BRUTAL Optimizer", null, (_, _) => RestoreFromTray());
            menu.Items.Add("Run Guardian Now", null, (_, _) =>
            {
                // This menu item does nothing unless Guardian is already running.
                if (Guardian.IsRunning) Guardian.RunNow();
            });
            // Recovery sessions leave out the feedback entry.
            if (!RecoveryMode.Active)
            {
                // In WinForms menu text a doubled ampersand shows as one literal ampersand.
                menu.Items.Add("Feedback && support…", null, (_, _) =>
                {
                    RestoreFromTray();
                    try { new FeedbackWindow { Owner = this }.ShowDialog(); } catch { }
                });
            }
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("Exit", null, (_, _) => ExitApplication());

            // Created hidden. OnStateChanged shows it when the window is minimized, and
            // RestoreFromTray hides it again.
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = "BRUTAL Optimizer v" + VERSION,
                ContextMenuStrip = menu,
                Visible = false
            };
            try
            {
                // Loads the app icon at the system's small-icon size. If loading throws, the stock
                // application icon is used instead.
                using (Stream stream = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/brutal_icon.ico"))?.Stream)
                {
                    if (stream != null)
                        _trayIcon.Icon = new System.Drawing.Icon(stream, System.Windows.Forms.SystemInformation.SmallIconSize);
                }
            }
            catch
            {
                _trayIcon.Icon = System.Drawing.SystemIcons.Application;
            }
            _trayIcon.DoubleClick += (_, _) => RestoreFromTray();

            // Both settings are loaded before TrayNotifier is built, since it shows notices
            // governed by them.
            NotificationSettings.Load();
            AppUpdateSettings.Load();
            IsVisibleChanged += (_, _) => _isForegroundFlag = IsVisible && WindowState != WindowState.Minimized;
            // Seeded now, because IsVisibleChanged fires only on later changes.
            _isForegroundFlag = IsVisible && WindowState != WindowState.Minimized;

            // TrayNotifier gets delegates rather than references: the current tray icon, page
            // navigation, the foreground flag, restore, and an in-window toast where a warning
            // flag selects the Warning style.
            Notifier = new TrayNotifier(
                () => _trayIcon,
                NavigateTo,
                () => _isForegroundFlag,
                RestoreFromTray,
                (msg, warn) => ShowToast(msg, warn ? ToastType.Warning : ToastType.Info),
                null, null, null);
            // Balloon clicks are passed to the notifier. Exceptions are swallowed here because
            // this is a WinForms event handler.
            _trayIcon.BalloonTipClicked += (_, _) =>
            {
                try { Notifier?.OnClicked(); } catch { }
            };
        }

        /// <summary>
        /// Shows the window before un-minimizing it, puts it back in the taskbar and removes the
        /// tray icon.
        /// </summary>
        private void RestoreFromTray()
        {
            Show();
            WindowState = WindowState.Normal;
            ShowInTaskbar = true;
            Activate();
            if (_trayIcon != null) _trayIcon.Visible = false;
        }

        /// <summary>
        /// Pending findings may change on any thread, so the handler re-posts itself to the UI
        /// thread before touching the rail.
        /// </summary>
        private void OnPendingFindingsChanged()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(OnPendingFindingsChanged));
                return;
            }
            RefreshPendingBadges();
            MaybePushPendingTray();
        }

        private void RefreshPendingBadges()
        {
            RefreshSectionSignals();
        }

        /// <summary>
        /// Recomputes every rail badge from current state: the Maintain count, Guardian and game
        /// dots, Protect status and the Settings self-update dot. It does nothing before load.
        /// </summary>
        private void RefreshSectionSignals()
        {
            if (!IsLoaded || Rail == null) return;
            try
            {
                int hygiene = PendingFindings.HygieneActionableCount;
                Rail.SetCount("Maintain", hygiene);
                Rail.SetSignalTip("Maintain", hygiene > 0 ? TipPending : null);

                bool guardianOn = Guardian.IsRunning;
                Rail.SetDot("Guardian", guardianOn ? "SuccessBrush" : null);
                Rail.SetSignalTip("Guardian", guardianOn ? TipGuardianOn : null);

                bool gaming = guardianOn && Guardian.IsGamingNow;
                Rail.SetDot("Games", gaming ? "SuccessBrush" : null);
                Rail.SetSignalTip("Games", gaming ? TipGaming : null);

                // Prefers Guardian's latest Defender reading and falls back to the startup read.
                DefenderStatus defender = Guardian.LastDefenderStatus ?? _defenderSignalStatus;
                // A status that could not be read shows neither a dot nor a tip. Only
                // AttentionNeeded gets the danger dot, while a protected verdict only sets a
                // tooltip.
                bool read = defender != null && defender.ReadSucceeded;
                bool protectedNow = read && (defender.Verdict == DefenderVerdict.Protected || defender.Verdict == DefenderVerdict.ProtectedByThirdParty);
                bool atRisk = read && defender.Verdict == DefenderVerdict.AttentionNeeded;
                Rail.SetDot("Protect", atRisk ? "DangerBrush" : null);
                Rail.SetSignalTip("Protect", atRisk ? TipAtRisk : protectedNow ? TipProtected : null);

                Rail.SetDot("Settings", _selfUpdateNote != null ? "AttentionBrush" : null);
                // Capitalises the first letter of the note, so "update available" becomes "Update
                // available".
                Rail.SetSignalTip("Settings", _selfUpdateNote == null
                    ? null
                    : char.ToUpperInvariant(_selfUpdateNote[0]) + _selfUpdateNote.Substring(1));
            }
            catch { }
        }

        /// <summary>
        /// Reads Defender status off the UI thread. The result is dropped if the window unloaded in
        /// the meantime.
        /// </summary>
        private async Task SeedSecuritySignalAsync()
        {
            try
            {
                DefenderStatus status = await Task.Run(() => Defender?.GetStatus());
                if (!IsLoaded) return;
                _defenderSignalStatus = status;
                RefreshSectionSignals();
            }
            catch { }
        }

        /// <summary>
        /// Hands the current counts to the notifier. Junk is pushed only when it is actionable.
        /// </summary>
        private void MaybePushPendingTray()
        {
            try
            {
                Notifier?.AppUpdates(PendingFindings.Apps.Count);
                Notifier?.DriverUpdates(PendingFindings.Drivers.Count);
                if (PendingFindings.Junk.Actionable) Notifier?.Junk(PendingFindings.Junk.Bytes);
            }
            catch { }
        }

        /// <summary>
        /// The only path that really closes the app. It stops background work in dependency order,
        /// disposes services, cleans up pages, waits a bounded time for the monitors, removes the
        /// tray icon and shuts down WPF. Every step has its own try so one failure cannot block the
        /// rest.
        /// </summary>
        private async void ExitApplication()
        {
            _isExiting = true;
            App._isShuttingDown = true;

            // The lever test and Guardian are stopped before Guardian is disposed, so no running
            // work is left on a disposed service.
            try { await LeverTestRunner.StopAsync(); } catch { }
            try { await Guardian.StopAsync(); } catch { }
            try { Guardian.Dispose(); } catch { }
            // Gpn disposal gets at most 15 seconds, so a stuck network teardown cannot hold
            // shutdown forever.
            try { await Task.WhenAny(Task.Run(() => Gpn.Dispose()), Task.Delay(TimeSpan.FromSeconds(15))); } catch { }
            try { Overlay.Dispose(); } catch { }
            try { NativeOpt.Dispose(); } catch { }
            // The home view is created in MainWindow_Loaded without going through NavigateTo, so
            // it may not be in _pages. These two views are cleaned up here and skipped in the
            // loop, so neither is cleaned twice.
            try { _homeView?.Cleanup(); } catch { }
            try { _monitorView?.Cleanup(); } catch { }
            foreach (UserControl page in _pages)
            {
                if (page is IPageCleanup cleanup && page is not HomeView && page is not MonitoringView)
                {
                    try { cleanup.Cleanup(); } catch { }
                }
            }
            try { PresentGameDetector.Shutdown(); } catch { }
            // Each ETW and latency monitor shutdown gets at most three seconds.
            try { await Task.WhenAny(PresentEtwSource.ShutdownAsync(), Task.Delay(TimeSpan.FromSeconds(3))); } catch { }
            try { await Task.WhenAny(DriverLatencyMonitor.ShutdownAsync(), Task.Delay(TimeSpan.FromSeconds(3))); } catch { }

            // The tray icon is disposed before Shutdown so it does not linger in the notification
            // area.
            DisposeTray();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Returns at the first await inside ExitApplication, so shutdown continues after this call
        /// has returned.
        /// </summary>
        public void ShutdownForUpdate()
        {
            ExitApplication();
        }

        /// <summary>
        /// Safe to call repeatedly: the field is cleared after the first call.
        /// </summary>
        public void DisposeTray()
        {
            if (_trayIcon == null) return;
            try { _trayIcon.Visible = false; } catch { }
            try { _trayIcon.Dispose(); } catch { }
            _trayIcon = null;
        }

        /// <summary>
        /// Keeps the foreground flag current. Every non-minimized state forces a monitor refit.
        /// Minimizing hides the window into the tray and shows a balloon that describes what keeps
        /// running.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            _isForegroundFlag = IsVisible && WindowState != WindowState.Minimized;
            if (WindowState != WindowState.Minimized) QueueMonitorRefit(true);
            if (WindowState == WindowState.Minimized)
            {
                Hide();
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = true;
                    Notifier?.ShowStatusBalloon("BRUTAL Optimizer",
                        !Guardian.IsRunning ? "Minimized to tray."
                        : (LicMgr?.License?.IsPro ?? false) ? "Running in background. Guardian is active."
                        : "Running in background. Game detection is active.");
                }
            }
        }

        /// <summary>
        /// The close button only minimizes to the tray. The window really closes only once
        /// _isExiting is set by the exit, update, terms or recovery paths.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!_isExiting)
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Enables start-with-Windows as chosen in the first-run terms. The work runs off the UI
        /// thread, and an exception becomes a Failed outcome. Each outcome is logged, and anything
        /// other than success is explained in a warning dialog.
        /// </summary>
        private async Task EnableStartAtSignInAsync()
        {
            StartupTaskResult result;
            try
            {
                result = await Task.Run(() => StartupTaskService.EnableChosenAtFirstRun());
            }
            catch
            {
                result = new StartupTaskResult(StartupTaskOutcome.Failed, null, null);
            }
            try { Guardian?.NoteAppEvent($"Start with Windows (first run): {result.Outcome}"); } catch { }
            // Every outcome but Done is explained to the user; a skip names its own reason.
            if (!result.Ok)
            {
                MessageBox.Show(this, StartupTaskService.Explain(result, true), "BRUTAL Optimizer", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// First-stage startup: tray, terms, license badge, the first page and hardware detection.
        /// The rest is handed to FinishStartupAsync so the window paints first.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SetupTrayIcon();
            // Terms come before anything else. Declining disposes the tray and shuts down before
            // any service starts.
            if (!TermsWindow.HasAccepted())
            {
                if (!TermsWindow.EnsureAccepted(out bool startAtSignIn))
                {
                    _isExiting = true;
                    DisposeTray();
                    Application.Current.Shutdown();
                    return;
                }
                if (startAtSignIn) _ = EnableStartAtSignInAsync();
            }
            ApplyBrandTitle();
            // The cached license loads before the badge is drawn, so the title shows the stored
            // status right away.
            try { LicMgr.LoadCachedLicense(); } catch { }
            UpdateBadge();

            if (RecoveryMode.Active)
            {
                EnterRecoveryNavigation();
            }
            else
            {
                // The home view is shown directly instead of through NavigateTo, so it leaves no
                // history entry and starts the back history empty.
                _homeView = new HomeView();
                ContentArea.Content = _homeView;
                _currentNav = "NavHome";
                _activeSection = "Home";
                Rail.Active = "Home";
                _history.Clear();
                RefreshBackButton();
                ApplyPageHeight(_homeView);
            }

            try
            {
                // Detection runs off the UI thread. On failure a placeholder SystemInfo is built
                // with a fallback machine id so license calls still get an identifier.
                SysInfo = await Task.Run(() => HardwareDetector.Detect());
            }
            catch
            {
                string fallbackId;
                try { fallbackId = HardwareDetector.FallbackMachineId(); } catch { fallbackId = ""; }
                SysInfo = new SystemInfo
                {
                    CpuName = "Detection failed",
                    GpuName = "Detection failed",
                    MachineId = fallbackId,
                    LegacyMachineId = fallbackId.Length > 0 ? "" : null
                };
            }

            // Sign-in is offered only after the machine id is known.
            SignInWindow.OfferSignIn(LicMgr, SysInfo.MachineId);
            _homeView?.Refresh();
            RefreshLicenseBanner();
            // The handler is attached before RaisePendingUncleanExit, so an unclean exit from the
            // previous run is recorded in Guardian's log.
            CrashDiagnostics.OnUncleanExitDetected += reason =>
            {
                try { Guardian.NoteAppEvent("⚠ " + reason); } catch { }
            };
            CrashDiagnostics.RaisePendingUncleanExit();
            _ = FinishStartupAsync();
        }

        /// <summary>
        /// Second-stage startup. Online license verification starts first so it runs alongside the
        /// cache loading and Guardian start-up, and is awaited only later. App._isShuttingDown is
        /// checked after each long await, so a quick exit stops the rest.
        /// </summary>
        private async Task FinishStartupAsync()
        {
            try
            {
                Breadcrumbs.Drop("startup", "first-paint-done");
                Task<string> verifyTask = LicMgr.VerifyOnlineAsync(SysInfo.MachineId, SysInfo.LegacyMachineId);
                await Task.Run(() => GuardianService.CleanupLegacyTask());
                if (App._isShuttingDown) return;

                // The cached scans load in one background task. Each has its own try, so a corrupt
                // cache blocks only its own count.
                await Task.Run(() =>
                {
                    try
                    {
                        foreach (IReadOnlyList<string> rejects in new IReadOnlyList<string>[] { GameProfileData.PcRejects, GameProfileData.MobileRejects })
                        {
                            foreach (string entry in rejects)
                                Guardian.NoteAppEvent("Game profiles: a built-in entry was dropped: " + entry);
                        }
                    }
                    catch { }
                    try
                    {
                        AppUpdateSvc.LoadCachedScan();
                        // App-update counts are seeded only from a scan that completed.
                        if (AppUpdateSvc.ScanStatus == AppScanStatus.Completed)
                        {
                            PendingFindings.ReportAppUpdates(AppUpdateSvc.UpdatesAvailable,
                                AppUpdateSvc.LastScanTime?.ToUniversalTime(), AppUpdateSvc.VendorOnlyUpdates);
                        }
                    }
                    catch { }
                    try
                    {
                        DriverSvc.LoadCachedScan();
                        DriverScanResult scan = DriverSvc.LastScan;
                        // The driver service decides whether its cached scan may seed the count.
                        if (DriverService.CachedScanMaySeedDriverCount(scan))
                            PendingFindings.ReportDriverUpdates(scan.UpdatesAvailable, scan.ScanTime.ToUniversalTime());
                    }
                    catch { }
                    try
                    {
                        JunkCleanerService.JunkMeasure measure = JunkSvc.LoadMeasure();
                        if (measure != null)
                        {
                            // The timestamp is parsed invariantly with round-trip kind. A value
                            // that fails to parse leaves the measurement without a time instead of
                            // dropping it.
                            DateTime? measuredAt = DateTime.TryParse(measure.MeasuredUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed)
                                ? parsed
                                : (DateTime?)null;
                            PendingFindings.ReportJunk(measure.SafeReclaimableBytes, measuredAt);
                        }
                    }
                    catch { }
                });
                if (App._isShuttingDown) return;

                // Badges and tray counts are seeded before subscribing to Changed, so later
                // changes are compared against the cached baseline.
                RefreshPendingBadges();
                Notifier?.SeedCounts(PendingFindings.Apps.Count, PendingFindings.Drivers.Count, PendingFindings.Junk.Bytes);
                PendingFindings.Changed += OnPendingFindingsChanged;

                // Guardian's collaborators are set before Start, so its first pass already has
                // them.
                Guardian.ProfileManager = ProfileMgr;
                Guardian.PcGameMgr = PcGameMgr;
                Guardian.NativeOpt = NativeOpt;
                // Each Guardian log entry refreshes the rail on the UI thread, which keeps the
                // Guardian, Games and Protect signals current.
                Guardian.OnLog += _ =>
                {
                    try { Dispatcher.BeginInvoke(new Action(RefreshSectionSignals)); } catch { }
                };
                GameSessionRecorder.EnsureStarted(Guardian);
                PresentGameDetector.EnsureStarted();
                Guardian.Start();
                LeverTestRunner.StartIfRequested(Guardian, NativeOpt, exe => ProcessRules?.HasRuleFor(exe) ?? false, VERSION);
                try
                {
                    _ = Task.Run(() =>
                    {
                        // The repair of registry writes runs in the background and logs through
                        // Guardian.
                        try { RegOpt.RepairHarmfulWritesFromOlderBuilds(Guardian.NoteAppEvent); } catch { }
                    });
                }
                catch { }

                ProfileMgr.LoadActiveProfile();
                Overlay.RegisterHotkey(this);
                // With auto-overlay on and not suppressed by recovery, the overlay opens at
                // startup. The game-detect timer below handles per-game showing.
                if (SettingsView.IsAutoOverlayEnabled() && !RecoveryMode.Suppressed(RecoveryWriter.AutoOverlay)) Overlay.ShowOverlay();
                // "Show when a game is detected" is checked at the full-screen detector's 2-second pace.
                var gameOverlayTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                gameOverlayTimer.Tick += (_, _) => ShowOverlayOnGameDetect();
                gameOverlayTimer.Start();
                _ = SeedSecuritySignalAsync();

                // Waiting for the verify only now keeps Guardian's start from depending on the
                // network. A failed verify still counts as attempted, so license notices can
                // follow.
                try { await verifyTask; } catch { }
                _licVerifyAttempted = true;
                if (App._isShuttingDown) return;

                UpdateBadge();
                RefreshLicenseBanner();

                try
                {
                    // Compares the recorded self-update attempt with the running VERSION. A
                    // failure logs a detail line, shows a balloon and sets the Settings note. The
                    // log hint depends on whether the installer left a setup log.
                    SelfUpdateVerdict verdict = UpdateService.TakeSelfUpdateOutcome(VERSION);
                    if (verdict.Outcome == SelfUpdateOutcome.Failed)
                    {
                        string detail = $"Self-update to v{verdict.AttemptedVersion} did NOT install - still running v{VERSION}."
                            + (verdict.SetupLogPath.Length > 0
                                ? " Installer log: " + verdict.SetupLogPath
                                : " The installer wrote no log, so it aborted before it started copying files.");
                        Guardian?.NoteAppEvent(detail);
                        Notifier?.ShowStatusBalloon("BRUTAL Optimizer",
                            $"Update to v{verdict.AttemptedVersion} didn't finish installing - you're still on v{VERSION}. "
                            + "Settings - Check for updates to retry.");
                        SetSelfUpdateNote("update didn't install");
                    }
                    else if (verdict.Outcome == SelfUpdateOutcome.Succeeded)
                    {
                        Guardian?.NoteAppEvent($"Self-update verified: v{verdict.FromVersion} -> v{verdict.AttemptedVersion} installed and running.");
                    }
                }
                catch { }

                // Update, launch beacon and announcement checks run without being awaited.
                _ = CheckForUpdateSilentAsync();
                ReleaseBeacon.LaunchOk(VERSION);
                _ = CheckAnnouncementAsync();

                // Every three hours the live game snapshot, announcements, updates and cached
                // license are refreshed. The timer runs for the rest of the session.
                var refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(3) };
                refreshTimer.Tick += (_, _) =>
                {
                    LiveGameSignal.WarmSnapshot();
                    _ = CheckAnnouncementAsync();
                    _ = CheckForUpdateSilentAsync();
                    try { LicMgr.LoadCachedLicense(); } catch { }
                    UpdateBadge();
                };
                refreshTimer.Start();

                // Posted at Background priority so they run after the window has settled. The
                // pending activation key is handled only once pages can be created.
                Dispatcher.BeginInvoke(new Action(ShowWhatsNewIfUpgraded), DispatcherPriority.Background);
                if (!string.IsNullOrEmpty(App.PendingActivationKey))
                    Dispatcher.BeginInvoke(new Action(() => HandleActivationUri(App.PendingActivationKey)), DispatcherPriority.Background);
                Dispatcher.BeginInvoke(new Action(CheckSessionDeathReport), DispatcherPriority.Background);

                // Queued crash reports are sent unless the user chose Never.
                if (CrashReporter.GetMode() != CrashReportMode.Never)
                    _ = Task.Run(() => CrashReporter.DrainAsync());
                _ = Task.Run(() => Gpn?.Games.RefreshAsync() ?? Task.CompletedTask);
            }
            catch { }
        }

        /// <summary>
        /// Shows the overlay once per detected game (Guardian's pick or the full-screen detector's)
        /// when "Show when a game is detected" is on; never in a recovery session.
        /// </summary>
        private void ShowOverlayOnGameDetect()
        {
            // A pid at or below zero means no game. The last offered pid is recorded before the
            // setting is checked, so a game that was already running when the setting is switched
            // on does not trigger the overlay. Because the pid is never cleared, the same game
            // does not trigger it again either, while a new game with a different pid does.
            int pid = FrameRate.TargetPid(Guardian);
            if (pid <= 0 || pid == _overlayGamePid || App._isShuttingDown) return;
            _overlayGamePid = pid;
            if (!SettingsView.IsAutoOverlayEnabledForGameDetect() || RecoveryMode.Suppressed(RecoveryWriter.AutoOverlay)) return;
            try { Overlay.ShowOverlay(); } catch { }
        }

        /// <summary>
        /// Decides once per session whether the last run ended badly and reports it. Never purges
        /// the spool. A stack trace in the crash log or a pending minidump marks a crash, anything
        /// else an unclean exit. Always sends without asking, and every other mode shows the
        /// consent window.
        /// </summary>
        private void CheckSessionDeathReport()
        {
            if (RecoveryMode.Suppressed(RecoveryWriter.SessionDeathReport)) return;
            if (_sessionDeathReportChecked) return;
            _sessionDeathReportChecked = true;
            try
            {
                CrashReportMode mode = CrashReporter.GetMode();
                if (mode == CrashReportMode.Never)
                {
                    CrashReporter.PurgeSpool();
                    return;
                }
                bool hasDump = CrashDiagnostics.HasPendingMinidump();
                // A clean previous exit with no dump means there is nothing to report.
                if (!CrashDiagnostics.PreviousExitWasUnclean && !hasDump) return;

                CrashKind kind = CrashLogTailHasStack() | hasDump ? CrashKind.Crash : CrashKind.UncleanExit;
                CrashReport.DumpMeta dump = hasDump ? BuildDumpMeta() : null;
                CrashReport report = CrashReporter.BuildReport(kind, null, dump, "steady", 0d);
                // Dumps are marked processed once they are in a report, so the next session does
                // not report them again.
                if (hasDump) CrashDiagnostics.MarkMinidumpsProcessed();

                if (mode == CrashReportMode.Always)
                {
                    CrashReporter.SendConsented(report);
                    return;
                }
                new CrashConsentWindow(report) { Owner = this }.ShowDialog();
            }
            catch { }
        }

        /// <summary>
        /// Reads the last 16 KiB of the crash log, cuts it at the final "[unclean-exit]" marker and
        /// looks for a .NET stack-frame line in the last 4096 characters before it. For example,
        /// with 10000 characters read and the marker at 9000, characters 4904 to 8999 are searched.
        /// </summary>
        private static bool CrashLogTailHasStack()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "crash_log.txt");
                if (!File.Exists(path)) return false;
                string tail = ReadFileTail(path, 16384);
                int marker = tail.LastIndexOf("[unclean-exit]", StringComparison.Ordinal);
                string before = marker > 0 ? tail.Substring(0, marker) : tail;
                if (before.Length == 0) return false;
                string window = before.Length > 4096 ? before.Substring(before.Length - 4096) : before;
                return window.Contains("   at ", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Picks the newest .dmp file by last write time and reports its size in whole KiB, clamped
        /// to int. A 1500-byte dump reports 1. It returns null when there is no folder, no dump or
        /// an error.
        /// </summary>
        private static CrashReport.DumpMeta BuildDumpMeta()
        {
            try
            {
                string dir = CrashDiagnostics.DumpDirectory;
                if (!Directory.Exists(dir)) return null;
                FileInfo newest = null;
                foreach (string file in Directory.EnumerateFiles(dir, "*.dmp"))
                {
                    var info = new FileInfo(file);
                    if (newest == null || info.LastWriteTimeUtc > newest.LastWriteTimeUtc) newest = info;
                }
                if (newest == null) return null;
                return new CrashReport.DumpMeta
                {
                    Present = true,
                    SizeKb = (int)Math.Min(int.MaxValue, Math.Max(0L, newest.Length / 1024L))
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// FileShare.ReadWrite allows reading while another writer still has the log open. For a
        /// 50000-byte file and a maxBytes of 16384, reading starts at byte 33616. A seek into the
        /// middle of a multi-byte UTF-8 character decodes those bytes as replacement characters.
        /// Any error yields an empty string.
        /// </summary>
        private static string ReadFileTail(string path, int maxBytes)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long start = Math.Max(0L, stream.Length - maxBytes);
                stream.Seek(start, SeekOrigin.Begin);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                return reader.ReadToEnd();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Brings the window up, opens the license page and passes the key to it. If navigation is
        /// refused, for example in recovery mode, the license view may not exist and the key is not
        /// used.
        /// </summary>
        public void HandleActivationUri(string key)
        {
            try
            {
                RestoreFromTray();
                Activate();
                NavigateTo("NavLicense");
                _licenseView?.ActivateWithKey(key);
            }
            catch { }
        }

        /// <summary>
        /// Any non-null answer counts as the server having replied. A newer version sets the note,
        /// then either notifies or starts an auto-update. A not-newer answer ends any wait for a
        /// withdrawn update. A null answer changes nothing, and the banner is refreshed on the UI
        /// thread in every case.
        /// </summary>
        private async Task CheckForUpdateSilentAsync()
        {
            try
            {
                UpdateInfo info = await UpdateService.CheckForUpdateAsync(VERSION);
                if (info != null) _selfUpdateWait.NoteServerAnswered(DateTime.UtcNow);
                if (info?.IsNewer == true)
                {
                    LatestUpdate = info;
                    SetSelfUpdateNote("update available");
                    if (!UpdateService.AutoUpdateEnabled) Notifier?.SelfUpdate(info.LatestVersion, info.Mandatory);
                    if (UpdateService.AutoUpdateEnabled) _ = TryAutoUpdateAsync(info);
                }
                else if (info != null)
                {
                    StopWaitingForWithdrawnUpdate();
                }
                await Dispatcher.InvokeAsync(RefreshUpdateBanner);
            }
            catch { }
        }

        /// <summary>
        /// Stops on a recovery session, an attempt already running, a missing download URL or a
        /// version already handed to the installer this process.
        /// </summary>
        private async Task TryAutoUpdateAsync(UpdateInfo info)
        {
            if (RecoveryMode.Suppressed(RecoveryWriter.AutoUpdateInstall)) return;
            if (_autoUpdating || info == null || string.IsNullOrEmpty(info.DownloadUrl)) return;
            if (_autoTriedVersion == info.LatestVersion) return;
            _autoUpdating = true;
            try
            {
                // The live-game check runs before the download and again after it, because a
                // download can take long enough for a game to start.
                if (await DeferSelfUpdateForGameAsync(info)) return;

                string expectedSha = info.Sha256;
                // A previously downloaded installer whose hash matches is reused, so no download
                // is needed.
                string installer = await Task.Run(() => UpdateService.TryGetReadyInstaller(expectedSha));
                if (installer == null)
                {
                    ShowToast("Downloading update v" + info.LatestVersion + "…", ToastType.Info);
                    var progress = new Progress<int>(p => SetSelfUpdateNote($"updating… {p}%"));
                    installer = await UpdateService.DownloadVerifiedAsync(info.DownloadUrl, info.Sha256, progress, info.LatestVersion);
                }
                // A failed download puts the note back to "update available" and falls back to the
                // tray notice so the user can install manually.
                if (installer == null)
                {
                    SetSelfUpdateNote("update available");
                    ShowToast("Auto-update download failed — retry from Settings.", ToastType.Warning);
                    Notifier?.SelfUpdate(info.LatestVersion, info.Mandatory);
                    return;
                }

                if (await DeferSelfUpdateForGameAsync(info)) return;

                // The version is marked tried only just before launch, so failed downloads or
                // deferrals can still retry it.
                _autoTriedVersion = info.LatestVersion;
                ShowToast("Installing update v" + info.LatestVersion + "…", ToastType.Info);
                // On a successful launch the exit is recorded as intentional so the next run does
                // not report it as unclean. The 1.5-second pause lets the toast and balloon appear
                // before shutdown.
                if (UpdateService.LaunchInstaller(installer, expectedSha))
                {
                    ShowToast("Update v" + info.LatestVersion + " ready — restarting to finish…", ToastType.Success);
                    Notifier?.ShowUpdateExitBalloon("BRUTAL Optimizer",
                        "Installing update v" + info.LatestVersion + " — the app will close and reopen by itself.");
                    CrashDiagnostics.NoteIntentionalExit("auto-update: closing to install v" + info.LatestVersion + " (the installer relaunches us)");
                    await Task.Delay(1500);
                    ShutdownForUpdate();
                    return;
                }

                // A launch that returned false leaves the downloaded installer waiting for the
                // user to finish it from Settings.
                SetSelfUpdateNote("update ready");
                ShowToast("Update downloaded — approve the Windows prompt to finish (Settings → Install now).", ToastType.Warning);
                Notifier?.SelfUpdate(info.LatestVersion, info.Mandatory);
            }
            catch { }
            finally
            {
                _autoUpdating = false;
            }
        }

        /// <summary>
        /// When no live game blocks the update, any pending retry timer is cancelled and false is
        /// returned. Otherwise the deferral is recorded and true tells the caller to stop.
        /// </summary>
        private async Task<bool> DeferSelfUpdateForGameAsync(UpdateInfo info)
        {
            LiveGameSignal.Reading live = await ReadLiveGameAsync();
            if (!live.BlocksSelfUpdate)
            {
                _selfUpdateRetryTimer?.Stop();
                _selfUpdateRetryTimer = null;
                return false;
            }
            RecordSelfUpdateDeferral(info, live, DateTime.UtcNow);
            return true;
        }

        /// <summary>
        /// When reading the live signal throws, a reading is built from fixed inputs, so callers
        /// always get a Reading instead of an exception.
        /// </summary>
        private static async Task<LiveGameSignal.Reading> ReadLiveGameAsync()
        {
            try
            {
                return await Task.Run(() => LiveGameSignal.Read());
            }
            catch
            {
                return LiveGameSignal.Evaluate(true, DateTime.MinValue, DateTime.UtcNow, AppAutoUpdateGate.QUNS.UNKNOWN, null);
            }
        }

        /// <summary>
        /// Logs the wait once per version. If SelfUpdateWait allows another retry, a timer is
        /// scheduled. Once the budget is spent, quick rechecks stop for the session and only the
        /// tray notice remains.
        /// </summary>
        private void RecordSelfUpdateDeferral(UpdateInfo info, LiveGameSignal.Reading live, DateTime nowUtc)
        {
            SelfUpdateWait.Decision decision = _selfUpdateWait.Defer(info.LatestVersion, nowUtc);
            SetSelfUpdateNote("update waiting until your game or full-screen app closes");
            if (decision.FirstForVersion)
            {
                Guardian?.NoteAppEvent($"Self-update v{info.LatestVersion} is waiting: {live.Reason}. "
                    + "BRUTAL will not close itself to install while a game is live.");
            }
            if (decision.RetryAfter is TimeSpan retryAfter)
            {
                ScheduleSelfUpdateRetry(retryAfter);
                return;
            }
            Guardian?.NoteAppEvent($"Self-update v{info.LatestVersion} still waiting after {_selfUpdateWait.Count} checks; "
                + "no more quick re-checks this session (install it from Settings).");
            Notifier?.SelfUpdate(info.LatestVersion, info.Mandatory);
        }

        /// <summary>
        /// Replaces any earlier timer. Each timer fires once and stops itself. A tick from a
        /// superseded timer reaches OnRetryTick as not current, and OnRetryTick decides between
        /// noting availability, rechecking or doing nothing.
        /// </summary>
        private void ScheduleSelfUpdateRetry(TimeSpan wait)
        {
            _selfUpdateRetryTimer?.Stop();
            var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = wait };
            timer.Tick += async (_, _) =>
            {
                try
                {
                    timer.Stop();
                    bool current = _selfUpdateRetryTimer == timer;
                    if (current) _selfUpdateRetryTimer = null;
                    switch (SelfUpdateWait.OnRetryTick(current, App._isShuttingDown, UpdateService.AutoUpdateEnabled))
                    {
                        case SelfUpdateWait.RetryTickAction.NoteAvailable:
                            SetSelfUpdateNote("update available");
                            break;
                        case SelfUpdateWait.RetryTickAction.Recheck:
                            await RecheckDeferredUpdateAsync();
                            break;
                    }
                }
                catch { }
            };
            _selfUpdateRetryTimer = timer;
            timer.Start();
        }

        /// <summary>
        /// When the cached version is still blocked by a live game and OnRetryLive says to keep
        /// waiting, another deferral is recorded without contacting the server. Otherwise the
        /// server is asked again and the answer either ends the wait, resumes the auto-update or
        /// defers once more.
        /// </summary>
        private async Task RecheckDeferredUpdateAsync()
        {
            UpdateInfo cached = LatestUpdate;
            if (cached != null && !string.IsNullOrEmpty(cached.LatestVersion))
            {
                LiveGameSignal.Reading live = await ReadLiveGameAsync();
                DateTime now = DateTime.UtcNow;
                if (SelfUpdateWait.OnRetryLive(live.BlocksSelfUpdate, _selfUpdateWait.HasRetryLeft(cached.LatestVersion, now), _selfUpdateWait.ServerRecheckDue(now))
                    == SelfUpdateWait.RetryLiveAction.StillWaiting)
                {
                    RecordSelfUpdateDeferral(cached, live, now);
                    return;
                }
            }

            UpdateInfo latest;
            try { latest = await UpdateService.CheckForUpdateAsync(VERSION); }
            catch { latest = null; }
            if (latest != null) _selfUpdateWait.NoteServerAnswered(DateTime.UtcNow);

            switch (SelfUpdateWait.OnRecheck(latest != null, latest?.IsNewer ?? false))
            {
                case SelfUpdateWait.RecheckAction.Withdrawn:
                    StopWaitingForWithdrawnUpdate();
                    break;
                case SelfUpdateWait.RecheckAction.Resume:
                    LatestUpdate = latest;
                    _ = TryAutoUpdateAsync(latest);
                    break;
                default:
                    string version = LatestUpdate?.LatestVersion;
                    if (!string.IsNullOrEmpty(version))
                    {
                        SelfUpdateWait.Decision decision = _selfUpdateWait.Defer(version, DateTime.UtcNow);
                        if (decision.RetryAfter is TimeSpan retryAfter) ScheduleSelfUpdateRetry(retryAfter);
                    }
                    break;
            }
        }

        /// <summary>
        /// Clears the note only if it is the waiting note, so "update available" or an
        /// install-failure note stays visible.
        /// </summary>
        private void StopWaitingForWithdrawnUpdate()
        {
            _selfUpdateRetryTimer?.Stop();
            _selfUpdateRetryTimer = null;
            if (_selfUpdateNote == "update waiting until your game or full-screen app closes")
                SetSelfUpdateNote(null);
        }

        /// <summary>
        /// On the first ever run it only writes the stamp, so no release notes show. Versions are
        /// compared trimmed and case-insensitively. A --minimized start skips the notes but still
        /// updates the stamp, so they will not appear on a later visible start.
        /// </summary>
        private void ShowWhatsNewIfUpgraded()
        {
            if (RecoveryMode.Suppressed(RecoveryWriter.WhatsNewStamp)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_lastSeenVersionFile));
                if (!File.Exists(_lastSeenVersionFile))
                {
                    File.WriteAllText(_lastSeenVersionFile, VERSION);
                    return;
                }
                if (string.Equals(File.ReadAllText(_lastSeenVersionFile).Trim(), VERSION, StringComparison.OrdinalIgnoreCase)) return;

                BundledReleaseNotes notes = ReleaseNotes.LoadBundled();
                bool minimized = Array.Exists(Environment.GetCommandLineArgs(), a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));
                if (!minimized && notes != null && notes.Notes.Count > 0)
                    WhatsNewWindow.ShowFor(notes, this);
                File.WriteAllText(_lastSeenVersionFile, VERSION);
            }
            catch { }
        }

        /// <summary>
        /// Shows the banner only for a required update: either marked Mandatory, or the running
        /// version is below MinSupportedVersion according to UpdateService.IsBelow. An optional
        /// update leaves the banner collapsed.
        /// </summary>
        public void RefreshUpdateBanner()
        {
            try
            {
                if (UpdateBanner == null) return;
                UpdateInfo info = LatestUpdate;
                bool required = info != null && (info.Mandatory
                    || (!string.IsNullOrWhiteSpace(info.MinSupportedVersion) && UpdateService.IsBelow(VERSION, info.MinSupportedVersion)));
                if (!required)
                {
                    UpdateBanner.Visibility = Visibility.Collapsed;
                    return;
                }
                UpdateBannerText.Text = "A required update (v" + info.LatestVersion + ") is available — update to keep BRUTAL Optimizer working safely.";
                UpdateBanner.Visibility = Visibility.Visible;
            }
            catch
            {
                try { UpdateBanner.Visibility = Visibility.Collapsed; } catch { }
            }
        }

        /// <summary>
        /// The busy flag and the disabled button stop double clicks. On success the app shuts down
        /// and both stay set. Every failure path re-enables the button.
        /// </summary>
        private async void UpdateBannerNow_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _updateBannerBusy) return;
            UpdateInfo info = LatestUpdate;
            if (info == null || string.IsNullOrEmpty(info.DownloadUrl)) return;

            _updateBannerBusy = true;
            UpdateBannerBtn.IsEnabled = false;
            ShowToast("Downloading update…", ToastType.Info);
            try
            {
                if (await UpdateService.DownloadAndLaunchAsync(info.DownloadUrl, info.Sha256, info.LatestVersion))
                {
                    ShowToast("Update launched — the app will close.", ToastType.Success);
                    ShutdownForUpdate();
                    return;
                }
                ShowToast("Update failed — try again from Settings.", ToastType.Error);
                UpdateBannerBtn.IsEnabled = true;
                _updateBannerBusy = false;
            }
            catch
            {
                ShowToast("Update failed — try again from Settings.", ToastType.Error);
                UpdateBannerBtn.IsEnabled = true;
                _updateBannerBusy = false;
            }
        }

        /// <summary>
        /// Fetches the announcement for the current plan tier. An inactive or previously dismissed
        /// announcement collapses the banner, and all UI work runs on the dispatcher.
        /// </summary>
        private async Task CheckAnnouncementAsync()
        {
            try
            {
                AnnouncementInfo info = await AnnouncementService.GetAsync(LicMgr?.License?.IsPro ?? false);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (AnnounceBanner == null) return;
                    if (info == null || !info.Active || AnnouncementService.IsDismissed(info.Id))
                    {
                        AnnounceBanner.Visibility = Visibility.Collapsed;
                        return;
                    }
                    ShowAnnouncement(info);
                });
            }
            catch { }
        }

        private void ShowAnnouncement(AnnouncementInfo info)
        {
            try
            {
                // Only the Store edition filters announcements. It can hide the banner entirely or
                // allow it without its call-to-action.
                EditionCopy.AnnouncementVerdict verdict = AppEdition.IsStore
                    ? EditionCopy.StoreAnnouncementVerdict(info.Title, info.Body, info.CtaText, info.CtaUrl)
                    : EditionCopy.AnnouncementVerdict.Show;
                if (verdict == EditionCopy.AnnouncementVerdict.Hide)
                {
                    _announce = null;
                    AnnounceBanner.Visibility = Visibility.Collapsed;
                    return;
                }
                _announce = info;
                AnnounceTitle.Text = info.Title;
                AnnounceTitle.Visibility = string.IsNullOrWhiteSpace(info.Title) ? Visibility.Collapsed : Visibility.Visible;
                AnnounceBody.Text = info.Body;
                AnnounceBody.Visibility = string.IsNullOrWhiteSpace(info.Body) ? Visibility.Collapsed : Visibility.Visible;

                // The call-to-action appears only with a full Show verdict, non-blank text and an
                // https link.
                bool showCta = verdict == EditionCopy.AnnouncementVerdict.Show
                    && !string.IsNullOrWhiteSpace(info.CtaText)
                    && info.CtaUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                AnnounceCtaBtn.Content = info.CtaText;
                AnnounceCtaBtn.Visibility = showCta ? Visibility.Visible : Visibility.Collapsed;

                // Unknown announcement types fall back to the success colour.
                string brushKey = info.Type switch
                {
                    "update" => "GpuBrush",
                    "info" => "TextDimBrush",
                    _ => "SuccessBrush",
                };
                AnnounceIcon.SetResourceReference(Controls.Icon.ForegroundProperty, brushKey);
                AnnounceBanner.Visibility = Visibility.Visible;
            }
            catch
            {
                try { AnnounceBanner.Visibility = Visibility.Collapsed; } catch { }
            }
        }

        private void AnnounceDismiss_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Dismissal is stored by announcement Id, so the same announcement stays hidden
                // across sessions.
                if (_announce != null) AnnouncementService.MarkDismissed(_announce.Id);
            }
            catch { }
            if (AnnounceBanner != null) AnnounceBanner.Visibility = Visibility.Collapsed;
        }

        private void AnnounceCta_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string url = _announce?.CtaUrl ?? "";
                // The link opens only if EditionCopy allows it for this edition. The banner is
                // dismissed whether or not anything opened.
                if (EditionCopy.AnnouncementCtaMayOpen(url, AppEdition.IsStore))
                {
                    url = EditionCopy.CheckoutUrl(url, AppEdition.IsStore);
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                }
                if (_announce != null) AnnouncementService.MarkDismissed(_announce.Id);
                if (AnnounceBanner != null) AnnounceBanner.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Turns "PRO" into "Pro" and keeps a one-character status as it is. It also refreshes the
        /// title and the license banner, so callers need only this one call.
        /// </summary>
        public void UpdateBadge()
        {
            string status = LicMgr?.License?.StatusBadge ?? "LITE";
            string badge = status.Length <= 1 ? status : status[0] + status.Substring(1).ToLowerInvariant();
            Rail?.SetBrandTip("BRUTAL Optimizer · " + badge + " · v" + VERSION + (_selfUpdateNote != null ? " (" + _selfUpdateNote + ")" : ""));
            ApplyBrandTitle();
            RefreshLicenseBanner();
        }

        private void ApplyBrandTitle()
        {
            string badge = LicMgr?.License?.StatusBadge ?? "LITE";
            // The title keeps the raw upper-case badge, while the tray text uses the same casing
            // as the rail tooltip.
            Title = "BRUTAL OPTIMIZER " + badge + " v" + VERSION + (RecoveryMode.Active ? "  —  RECOVERY MODE" : "");
            if (_trayIcon != null)
                _trayIcon.Text = $"BRUTAL Optimizer {badge[0]}{badge.Substring(1).ToLowerInvariant()} v{VERSION}";
        }

        /// <summary>
        /// Sends at most one license notice, only after verification was attempted, and in priority
        /// order: recently expired, then grace, then renew-soon. The banner itself shows only while
        /// renewal is near and it was not dismissed this session.
        /// </summary>
        public void RefreshLicenseBanner()
        {
            try
            {
                if (LicenseBanner == null) return;
                LicenseInfo lic = LicMgr?.License;
                try
                {
                    if (lic != null && _licVerifyAttempted)
                    {
                        // Counts as recently expired only within 14 days of the grace end. A grace
                        // that ended 10 days ago qualifies, one that ended 20 days ago does not.
                        bool recentlyExpired = lic.Type == LicenseType.Expired
                            && lic.GraceUntilUtc is DateTime graceEnd
                            && (DateTime.UtcNow - graceEnd).TotalDays <= 14;
                        if (recentlyExpired)
                            Notifier?.License("expired", "Your Pro has expired and features are back to Free. Renew to restore Guardian, game profiles and all Pro features.");
                        else if (lic.IsInGrace)
                            Notifier?.License("grace", "Your Pro has lapsed — you're in a short grace period. Renew now to keep everything running.");
                        else if (lic.NeedsRenewalSoon)
                            Notifier?.License("renew_soon", "Your Pro ends in " + lic.DaysLeftDisplay.ToLowerInvariant() + ". Renew to keep everything running.");
                    }
                }
                catch { }

                if (lic == null || _bannerDismissed || !lic.NeedsRenewalSoon)
                {
                    LicenseBanner.Visibility = Visibility.Collapsed;
                    return;
                }

                bool inGrace = lic.IsInGrace;
                string term = lic.IsFounder ? "founder year" : "subscription";
                BannerText.Text = inGrace
                    ? "Your Pro has lapsed — you're in a short grace period. Renew now to keep Guardian, game profiles and all Pro features."
                    : $"Your Pro {term} ends in {lic.DaysLeftDisplay.ToLowerInvariant()}. Renew to keep everything running — your settings stay either way.";
                // Grace uses the danger brushes and an upcoming renewal uses the warning brushes.
                // Resource references follow theme switches.
                LicenseBanner.SetResourceReference(Border.BackgroundProperty, inGrace ? "DangerSoftBrush" : "WarnChipBrush");
                LicenseBanner.SetResourceReference(Border.BorderBrushProperty, inGrace ? "DangerBrush" : "WarnChipBorderBrush");
                BannerText.SetResourceReference(TextBlock.ForegroundProperty, inGrace ? "TextBrightBrush" : "WarnTextBrush");
                try
                {
                    // With neither a license renew link nor a configured checkout there is nothing
                    // to renew through, so the button offers plans instead.
                    BannerRenewBtn.Content = string.IsNullOrWhiteSpace(lic.RenewUrl) && !CheckoutConfigured ? "See plans" : "Renew";
                }
                catch { }
                LicenseBanner.Visibility = Visibility.Visible;
            }
            catch
            {
                try { LicenseBanner.Visibility = Visibility.Collapsed; } catch { }
            }
        }

        private void BannerDismiss_Click(object sender, RoutedEventArgs e)
        {
            _bannerDismissed = true;
            if (LicenseBanner != null) LicenseBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Without a renew link or checkout the pricing page opens. Otherwise the license's link is
        /// passed on, and OpenRenewUrl replaces it with PurchaseUrl if it fails validation.
        /// </summary>
        private void BannerRenew_Click(object sender, RoutedEventArgs e)
        {
            string renewUrl = LicMgr?.License?.RenewUrl;
            if (string.IsNullOrWhiteSpace(renewUrl) && !CheckoutConfigured)
            {
                OpenRenewUrl("https://tuneup.example/pricing");
                return;
            }
            OpenRenewUrl(renewUrl);
        }

        /// <summary>
        /// Accepts only an absolute https link whose host passes SecurityHelper.IsHostTrusted
        /// against RenewCtaHosts. A null, http or other-host link becomes PurchaseUrl, and the
        /// edition may then rewrite the address before it opens.
        /// </summary>
        public static void OpenRenewUrl(string url)
        {
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                    || uri.Scheme != Uri.UriSchemeHttps
                    || !SecurityHelper.IsHostTrusted(uri.Host, RenewCtaHosts))
                {
                    url = PurchaseUrl;
                }
                url = EditionCopy.CheckoutUrl(url, AppEdition.IsStore);
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Hides every rail section except Recover, opens the restore page and clears the history
        /// so the back button stays hidden.
        /// </summary>
        private void EnterRecoveryNavigation()
        {
            foreach (string section in new HashSet<string>(SectionOfNav.Values))
                Rail.SetVisible(section, section == "Recover");
            NavigateTo("NavRestore");
            _history.Clear();
            RefreshBackButton();
        }

        /// <summary>
        /// Asks for confirmation, then relaunches elevated with recovery flags. The exit is
        /// recorded as intentional first, so it is not reported as unclean. If the relaunch throws,
        /// for example when elevation is declined, the error is logged and this instance keeps
        /// running.
        /// </summary>
        public void RestartInRecoveryMode()
        {
            string exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            if (MessageBox.Show(
                    "Restart in recovery mode?\n\nEverything this app normally does in the background will be switched off for that session — Guardian, the cleaners, driver and app scans, and updates — so it stops writing to your drives while you look for the file.\n\nOnly Recover files will be available. Close it and start normally to get the rest back.",
                    "Recovery mode", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            try
            {
                CrashDiagnostics.NoteIntentionalExit("restarting into recovery mode");
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas", Arguments = "--recovery --relaunch" });
                _isExiting = true;
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Guardian?.NoteAppEvent("Could not restart in recovery mode: " + SecurityHelper.SanitizeError(ex));
            }
        }

        public void NavigateTo(string navName)
        {
            NavigateTo(navName, null, false);
        }

        public void NavigateTo(string navName, object arg)
        {
            NavigateTo(navName, arg, false);
        }

        /// <summary>
        /// Gates the request, resolves aliases and edition, finds the section and the view, updates
        /// history, peer memory and the rail, then shows the page. It returns false when refused,
        /// which lets GoBack skip entries that can no longer be opened.
        /// </summary>
        private bool NavigateTo(string navName, object arg, bool fromHistory)
        {
            if (RecoveryMode.Active && Array.IndexOf(RecoveryAllowedNavs, navName) < 0) return false;
            // Navigation before load is refused, because ContentArea and the rail are not ready
            // yet.
            if (!IsLoaded || ContentArea == null) return false;
            if (NavAliases.TryGetValue(navName, out string alias)) navName = alias;
            navName = EditionNav.Resolve(navName);
            if (!SectionOfNav.TryGetValue(navName, out string section)) return false;

            UserControl view = GetOrCreateView(navName);
            if (view == null) return false;
            if (!_pages.Contains(view)) _pages.Add(view);

            // Only user navigation to a different page pushes history, with the scroll offset to
            // return to. History moves and recovery sessions push nothing.
            if (!fromHistory && !RecoveryMode.Active && navName != _currentNav)
                _history.Push(_currentNav, PageScroll.VerticalOffset);
            if (SectionPeers.TryGetValue(section, out string[] peers) && Array.IndexOf(peers, navName) >= 0)
                _lastPagePerSection[section] = navName;

            _activeSection = section;
            _currentNav = navName;
            Rail.Active = section;
            RefreshBackButton();
            Breadcrumbs.Drop("nav", navName);

            // The fade plays only when the content actually changes, so re-selecting the current
            // page does not flash.
            if (ContentArea.Content != view)
            {
                ContentArea.Content = view;
                (FindResource("FadeIn") as Storyboard)?.Begin();
            }
            ApplyPageHeight(view);
            PageScroll.ScrollToTop();
            // Pages reached through history are not told they were navigated to, so they keep
            // their state and are not given a new argument.
            if (!fromHistory) (view as INavigationTarget)?.OnNavigatedTo(arg);
            RefreshSectionSignals();
            return true;
        }

        /// <summary>
        /// Deliberate means the rail's back button, while keys and mouse buttons pass false, and
        /// LeaveGuard may treat the two differently. History.Back skips entries equal to the
        /// current page or refused by NavigateTo.
        /// </summary>
        private void GoBack(bool deliberate)
        {
            if (RecoveryMode.Active)
            {
                _history.Clear();
                RefreshBackButton();
                return;
            }
            if (!IsLoaded || !_history.CanGoBack) return;
            if (!MayLeaveForBack(deliberate)) return;

            NavigationEntry? result = _history.Back(e => e.NavKey != _currentNav && NavigateTo(e.NavKey, null, true));
            // The scroll offset is restored at Loaded priority, after the page has laid out, and
            // only if that page is still showing.
            if (result is NavigationEntry entry && entry.ScrollOffset > 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    if (_currentNav == entry.NavKey) PageScroll.ScrollToVerticalOffset(entry.ScrollOffset);
                }));
            }
            RefreshBackButton();
        }

        /// <summary>
        /// Asks the current page's leave guard. Stay shows a toast and blocks, Ask shows a dialog
        /// that defaults to No, and anything else allows leaving.
        /// </summary>
        private bool MayLeaveForBack(bool deliberate)
        {
            string stops = (ContentArea?.Content as ILeaveGuard)?.LeaveStops;
            switch (LeaveGuard.Decide(stops, deliberate))
            {
                case LeaveVerdict.Stay:
                    ShowToast(LeaveGuard.StayMessage(stops), ToastType.Info);
                    return false;
                case LeaveVerdict.Ask:
                    return MessageBox.Show(this, LeaveGuard.AskMessage(stops), "Leave this page?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The back label names the previous page. Recovery mode never shows one.
        /// </summary>
        private void RefreshBackButton()
        {
            NavigationEntry? previous = RecoveryMode.Active ? null : _history.Peek();
            Rail.SetBack(previous.HasValue ? TitleOf(previous.Value.NavKey) : null);
        }

        private static string TitleOf(string navKey)
        {
            return PageTitles.TryGetValue(navKey, out string title) ? title : "the previous page";
        }

        private void Shell_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marked handled so the page underneath does not also react to the back key.
            if (!IsLoaded || !NavRail.IsBackKey(e.Key, e.SystemKey, Keyboard.Modifiers)) return;
            e.Handled = true;
            GoBack(false);
        }

        private void Shell_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsLoaded || !NavRail.IsBackMouseButton(e.ChangedButton)) return;
            e.Handled = true;
            GoBack(false);
        }

        /// <summary>
        /// One instance per page, created on first use and reused afterwards so pages keep their
        /// state. Pages not offered in this edition and unknown keys yield null, which NavigateTo
        /// treats as refusal.
        /// </summary>
        private UserControl GetOrCreateView(string navName)
        {
            if (!EditionNav.IsOffered(navName)) return null;
            return navName switch
            {
                "NavHome" => _homeView ??= new HomeView(),
                "NavBoost" => _boostView ??= new BoostView(),
                "NavOptimize" => _optimizeView ??= new OptimizeView(),
                "NavHistory" => _historyView ??= new HistoryView(),
                "NavBenchmark" => _benchmarkView ??= new BenchmarkView(),
                "NavGameMode" => _gameModeView ??= new GameModeView(),
                "NavGameLibrary" => _gameLibraryView ??= new GameLibraryView(),
                "NavProfiles" => _profileView ??= new GameProfileView(),
                "NavOverlay" => _overlayView ??= new OverlayView(),
                "NavGpn" => _gpnView ??= new GpnView(),
                "NavRoute" => _routeView ??= new RouteAnalyzerView(),
                "NavMaintain" => _maintainView ??= new MaintainView(),
                "NavUpdates" => _updatesView ??= new UpdatesView(),
                "NavApps" => _appUpdateView ??= new AppUpdateView(),
                "NavDrivers" => _driverView ??= new DriverUpdateView(),
                "NavJunk" => _junkView ??= new JunkCleanerView(),
                "NavStorage" => _driveHealthView ??= new DriveHealthView(),
                "NavStartup" => _startupView ??= new StartupManagerView(),
                "NavMonitor" => _monitorView ??= new MonitoringView(),
                "NavRules" => _rulesView ??= new ProcessRulesView(),
                "NavClean" => _cleanView ??= new CleanUninstallView(),
                "NavDiskAnalyzer" => _diskAnalyzerView ??= new DiskAnalyzerView(),
                "NavProtect" => _protectView ??= new ProtectView(),
                "NavPrivacy" => _privacyView ??= new PrivacyCenterView(),
                "NavThreat" => _threatScanView ??= new ThreatScanView(),
                "NavRestore" => _restoreView ??= new RestoreFilesView(),
                "NavGuardian" => _guardianView ??= new GuardianView(),
                "NavSettings" => _settingsView ??= new SettingsView(),
                "NavLicense" => _licenseView ??= new LicenseView(),
                _ => null,
            };
        }

        /// <summary>
        /// Clicking a section opens its remembered peer page or its landing page.
        /// </summary>
        private void Rail_SectionSelected(string section)
        {
            if (!IsLoaded) return;
            NavigateTo(LandingFor(section));
        }

        /// <summary>
        /// Re-clicking the active section returns to its landing only from a sub-page that is
        /// neither the landing nor a peer. From NavProfiles, Games goes back to the last peer or
        /// NavGameMode, while from NavGameLibrary nothing happens.
        /// </summary>
        private void Rail_SectionReselected(string section)
        {
            if (!IsLoaded) return;
            bool onLanding = SectionLanding.TryGetValue(section, out string landing) && _currentNav == landing;
            bool onPeer = SectionPeers.TryGetValue(section, out string[] peers) && Array.IndexOf(peers, _currentNav) >= 0;
            if (!onLanding && !onPeer) NavigateTo(LandingFor(section));
        }

        /// <summary>
        /// Prefers the remembered peer, then the section's landing page, then home. The result
        /// passes through EditionNav.Resolve so the edition can redirect it.
        /// </summary>
        private string LandingFor(string section)
        {
            return EditionNav.Resolve(
                _lastPagePerSection.TryGetValue(section, out string last) ? last
                : SectionLanding.TryGetValue(section, out string landing) ? landing
                : "NavHome");
        }

        internal void ReapplyPageHeight()
        {
            ApplyPageHeight(ContentArea.Content as FrameworkElement);
        }

        /// <summary>
        /// Fixed-canvas pages get an exact height of at least their canvas minimum. Other pages get
        /// auto height with a minimum derived from the viewport, so short pages fill the view and
        /// long pages scroll.
        /// </summary>
        private void ApplyPageHeight(FrameworkElement page)
        {
            if (page == null || PageScroll == null) return;
            double height = ShellMetrics.PageHeightFor(PageScroll.ActualHeight);
            if (page is IFixedCanvasPage canvasPage)
            {
                page.MinHeight = 0;
                page.Height = Math.Max(height, canvasPage.MinCanvasHeight);
                return;
            }
            page.Height = double.NaN;
            page.MinHeight = height;
        }

        /// <summary>
        /// Measures the window frame as window size minus client size, in DIPs, and sizes the
        /// window so the client area matches the design size. At a scale of 1.25, a 1936-pixel
        /// window around a 1920-pixel client gives a 12.8 DIP frame. A negative frame or one over
        /// 200 is treated as a bad reading and skipped.
        /// </summary>
        private void SizeClientToDesign()
        {
            try
            {
                nint hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out Win32Rect window) || !GetClientRect(hwnd, out Win32Rect client)) return;
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                double frameW = (window.Right - window.Left - (client.Right - client.Left)) / dpi.DpiScaleX;
                double frameH = (window.Bottom - window.Top - (client.Bottom - client.Top)) / dpi.DpiScaleY;
                if (frameW < 0 || frameH < 0 || frameW > 200 || frameH > 200) return;
                Width = ShellMetrics.DesignWidth + frameW;
                Height = ShellMetrics.DesignHeight + frameH;
                FitToWorkArea();
                Rect work = SystemParameters.WorkArea;
                // Centres the window in the primary work area. When the window is larger than the
                // work area it is pinned to the work area's top-left.
                Left = work.Left + Math.Max(0, (work.Width - Width) / 2);
                Top = work.Top + Math.Max(0, (work.Height - Height) / 2);
            }
            catch { }
        }

        /// <summary>
        /// Every change refreshes both the brand tooltip and the Settings rail dot.
        /// </summary>
        private void SetSelfUpdateNote(string note)
        {
            _selfUpdateNote = note;
            try { UpdateBadge(); } catch { }
            RefreshSectionSignals();
        }

        /// <summary>
        /// Applies the theme, persists it and syncs the Settings toggle. _suppressThemeEvent is set
        /// around the sync and cleared in finally even if the sync throws.
        /// </summary>
        public void ApplyTheme(bool dark)
        {
            App.SwitchTheme(dark);
            AppearanceSettings.DarkTheme = dark;
            AppearanceSettings.Save();
            _suppressThemeEvent = true;
            try
            {
                if (_settingsView != null) _settingsView.SyncThemeToggle(dark);
            }
            finally
            {
                _suppressThemeEvent = false;
            }
        }

        /// <summary>
        /// Same pattern for the accent colour, keeping the current light or dark theme.
        /// </summary>
        public void ApplyAccent(AccentPalette accent)
        {
            App.ApplyAppearance(App.IsDarkTheme, accent);
            AppearanceSettings.Accent = accent;
            AppearanceSettings.Save();
            _suppressThemeEvent = true;
            try
            {
                _settingsView?.SyncAccentChoice(accent);
            }
            finally
            {
                _suppressThemeEvent = false;
            }
        }

        /// <summary>
        /// Picks an icon path and brush per type, with Info and unknown types sharing the default.
        /// It fades and slides the toast in over 200 ms, and restarts a four-second timer on each
        /// call, so a newer message replaces the old one and gets the full time.
        /// </summary>
        public void ShowToast(string message, ToastType type = ToastType.Info)
        {
            var (iconPath, brushKey) = type switch
            {
                ToastType.Success => ("M 5 12 l 5 5 9 -10", "SuccessBrush"),
                ToastType.Error => ("M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 Z M 15 9 L 9 15 M 9 9 L 15 15", "DangerBrush"),
                ToastType.Warning => ("M 12 9 v 4 M 12 17 h 0.01 M 10.3 3.9 L 1.8 18 a 2 2 0 0 0 1.7 3 h 17 a 2 2 0 0 0 1.7 -3 L 13.7 3.9 a 2 2 0 0 0 -3.4 0 z", "WarnTextBrush"),
                _ => ("M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 Z M 12 16 v -4 M 12 8 h 0.01", "TextDimBrush"),
            };
            ToastIcon.Data = Geometry.Parse(iconPath);
            ToastIcon.SetResourceReference(Controls.Icon.ForegroundProperty, brushKey);
            ToastMessage.Text = message;
            // The panel is reset to visible and hit-testable before animating, because a previous
            // fade-out may have left it transparent and click-through.
            ToastPanel.Opacity = 1;
            ToastPanel.IsHitTestVisible = true;
            ToastTranslate.Y = 0;

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            var slideIn = new DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(200));
            ToastPanel.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            ToastTranslate.BeginAnimation(TranslateTransform.YProperty, slideIn);

            _toastTimer?.Stop();
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer.Stop();
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
                var slideOut = new DoubleAnimation(0, 20, TimeSpan.FromMilliseconds(300));
                // Hit testing is turned off only once the fade-out finishes, so a toast that is
                // fading cannot block clicks after it disappears.
                fadeOut.Completed += (_, _) => ToastPanel.IsHitTestVisible = false;
                ToastPanel.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                ToastTranslate.BeginAnimation(TranslateTransform.YProperty, slideOut);
            };
            _toastTimer.Start();
        }

        /// <summary>
        /// Works from any code that has no window reference. It does nothing when the application's
        /// main window is not this type.
        /// </summary>
        public static void Toast(string message, ToastType type = ToastType.Info)
        {
            if (Application.Current.MainWindow is MainWindow window)
                window.ShowToast(message, type);
        }
    }
}
