using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Threading;
using TelneVia.Models;
using TelneVia.Services;
using Path = System.IO.Path;

namespace TelneVia.Views
{
    public partial class MaintainView : UserControl, Controls.IFixedCanvasPage, Controls.IPageCleanup
    {
        // ---------- thresholds visible in the UI ----------

        /// <summary>Age after which a driver check that found nothing asks for a re-check.</summary>
        internal const int StaleDays = 7;
        /// <summary>"Worth a clean" floor.</summary>
        internal const long JunkNudgeFloorBytes = 1L << 30;

        // The junk bar is full at 1.5 times the floor, so the floor tick sits two-thirds along.
        private const double JunkBarScale = 1.5; // 1610612736 / 1073741824
        private const int RebuildEveryTicks = 12; // one minute at the 5 s cadence

        // ---------- timer: the only periodic work on this page ----------

        private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        private int _tick;
        private bool? _lastPro;
        private bool _consentOpen; // a MessageBox is up; don't let a refresh fight it
        private bool _subscribed;
        private int _bgBusy; // 0/1 via Interlocked — filesystem reads, never inside a tick's sync section
        private static int _repairRunning;
        private readonly StringBuilder _repairLog = new();
        private string _repairStep = "";
        private readonly double _updValueCapXaml;

        public double MinCanvasHeight => 742d;

        // ---------- construction / lifetime ----------

        public MaintainView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            _refreshTimer.Tick += RefreshTimer_Tick;
            // Centre the floor label on its tick.
            JunkTickLabel.SizeChanged += (_, e) =>
                JunkTickLabel.RenderTransform = new TranslateTransform(-e.NewSize.Width / 2, 0);
            // The XAML MaxWidth is captured once here as the upper clamp, before the size handler
            // starts narrowing it.
            _updValueCapXaml = UpdAppValue.MaxWidth;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded is queued on the dispatcher. If Cleanup already ran and the page left the
            // tree, starting the timer here would leave it ticking on a detached page.
            if (!IsLoaded) return; // Loaded is queued: a fast Cleanup() + re-entry delivers a stale instance
            if (!_subscribed)
            {
                // The handler is removed before it is added. A stale subscription left over from
                // an earlier load can therefore never fire twice.
                PendingFindings.Changed -= OnFindingsChanged;
                PendingFindings.Changed += OnFindingsChanged;
                _subscribed = true;
            }
            try { SyncToggles(); Rebuild(); } catch { }
            KickBackgroundReads(includeDrives: true);
            // The tick counter restarts with each load, so the first timer-driven Rebuild comes a
            // full minute after the one done here.
            _tick = 0;
            _refreshTimer.Start();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e) => Release();

        /// <summary>IPageCleanup — MainWindow calls this on every navigation away.</summary>
        public void Cleanup() => Release();

        private void Release()
        {
            try { _refreshTimer.Stop(); } catch { }
            try { RepairLogPopup.IsOpen = false; } catch { }
            // The one handler the page installs on a long-lived service.
            PendingFindings.Changed -= OnFindingsChanged;
            _subscribed = false;
        }

        /// <summary>
        /// A service posts on its own thread. Marshal, and re-check IsLoaded: a findings
        /// post can still be queued behind BeginInvoke after the page has navigated away.
        /// </summary>
        private void OnFindingsChanged()
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!IsLoaded) return;
                    try { Rebuild(); } catch { }
                }));
            }
            catch { }
        }

        // ---------- the 5-second tick: in-memory reads ONLY ----------

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            if (!IsLoaded) return;
            // A licence tier change is checked every 5 s even between rebuilds, so the Pro-gated
            // toggles follow an activation within one tick. This is skipped while a consent box is
            // open so the user's pending choice isn't overwritten.
            if (!_consentOpen && IsPro != _lastPro)
            {
                try { SyncToggles(); RenderRules(); } catch { }
            }
            // A full Rebuild happens every 12th tick. At the 5 s interval that is once a minute.
            if (++_tick % RebuildEveryTicks != 0) return;
            try { Rebuild(); } catch { }
            KickBackgroundReads(includeDrives: false);
        }

        // ---------- the one rebuild (events + redraw) ----------

        private void Rebuild()
        {
            RenderGuardianChip();
            var apps = PendingFindings.Apps;
            var drivers = PendingFindings.Drivers;
            var junk = PendingFindings.Junk;

            // The incomplete-scan adjustment is applied before counting. Otherwise a zero driver
            // count from a partial scan would count as a checked side and could produce a bright
            // "0 to update".
            var headlineDrivers = HeadlineDrivers(drivers, MainWindow.DriverSvc.LastScan?.CheckIncomplete == true);
            int? updates = CountUpdates(apps, headlineDrivers);

            RenderUpdates(apps, drivers, headlineDrivers, updates);
            RenderJunk(junk);
            RenderStartup();
            RenderResidue();
            RenderRules();
            ApplyPrimary(updates, junk);
        }

        private static bool IsPro => MainWindow.LicMgr?.License?.IsPro == true;

        // ---------- Guardian chip ----------

        private void RenderGuardianChip()
        {
            var g = MainWindow.Guardian;
            var last = g.LastCycleTime;
            if (!g.IsRunning)
            {
                GuardianText.Text = "Guardian off";
                GuardianDot.SetResourceReference(Shape.FillProperty, "TextMutedBrush");
                GuardianChip.ToolTip = "Background checks are not running";
                return;
            }
            if (last == null)
            {
                GuardianText.Text = "Guardian starting";
                GuardianDot.SetResourceReference(Shape.FillProperty, "TextMutedBrush");
                GuardianChip.ToolTip = null;
                return;
            }
            GuardianText.Text = "Last cycle " + last.Value.ToString("HH:mm", CultureInfo.CurrentCulture);
            bool fresh = (DateTime.Now - last.Value).TotalMinutes < 10;
            GuardianDot.SetResourceReference(Shape.FillProperty, fresh ? "SuccessBrush" : "TextMutedBrush");
            GuardianChip.ToolTip = "Guardian's last background cycle";
        }

        // ---------- count + headline tile ----------

        /// <summary>
        /// Apps and drivers each carry their OWN freshness stamp; a side counts only
        /// once it has been checked. Null when neither has been checked.
        /// </summary>
        internal static int? CountUpdates(PendingFindings.Finding apps, PendingFindings.Finding drivers)
        {
            bool appsVouch = apps.LastCheckedUtc != null;
            bool driversVouch = drivers.LastCheckedUtc != null;
            // Neither side checked gives null ("not checked"), not zero. One unchecked side
            // contributes 0 and is flagged through UpdateCountScope instead.
            if (!appsVouch && !driversVouch) return null;
            return (appsVouch ? apps.Count : 0) + (driversVouch ? drivers.Count : 0);
        }

        /// <summary>
        /// Whether the count spans both tiles. Appended as a separate run so the
        /// count itself stays on the readout font, not the text font.
        /// </summary>
        internal static string UpdateCountScope(PendingFindings.Finding apps, PendingFindings.Finding drivers)
        {
            bool appsVouch = apps.LastCheckedUtc != null;
            bool driversVouch = drivers.LastCheckedUtc != null;
            // When both sides or neither side vouch, the suffix is empty. The neither case never
            // shows, because CountUpdates returns null for it.
            return appsVouch && driversVouch ? "" : appsVouch ? " · apps only" : driversVouch ? " · drivers only" : "";
        }

        /// <summary>
        /// What the page may claim about driver updates. After a scan that said some
        /// driver categories could not be asked, claiming "nothing offered" contradicts
        /// the warning on the same page, so a zero count loses its check stamp — only
        /// Kind and Count are kept from the real finding.
        /// </summary>
        internal static PendingFindings.Finding HeadlineDrivers(PendingFindings.Finding drivers, bool scanIncomplete)
            => scanIncomplete && drivers.Count == 0
                ? new PendingFindings.Finding { Kind = drivers.Kind, Count = 0, LastCheckedUtc = null }
                : drivers;

        private void RenderUpdates(PendingFindings.Finding apps, PendingFindings.Finding drivers,
                                   PendingFindings.Finding headlineDrivers, int? updates)
        {
            var svc = MainWindow.AppUpdateSvc;

            // Header line: how winget is doing + when APPS were last asked.
            UpdAge.Text = svc.ScanStatus == AppScanStatus.WingetUnavailable ? "winget missing"
                        : svc.ScanStatus == AppScanStatus.CheckFailed       ? "apps: couldn't check"
                        : apps.LastCheckedUtc != null ? "apps " + RelativeUtc(apps.LastCheckedUtc.Value)
                        : "apps not checked";
            SetFg(UpdAge, svc.ScanStatus == AppScanStatus.CheckFailed ? "WarnTextBrush" : "TextDimBrush");

            if (updates == null)
            {
                UpdCountValue.Text = "—";
                UpdCountUnit.Text = "not checked";
                UpdCountValue.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
            }
            else
            {
                string scope = UpdateCountScope(apps, headlineDrivers);
                // Partial coverage never reads as a bright zero.
                bool partial = scope.Length > 0 || svc.ScanStatus == AppScanStatus.CheckFailed;
                UpdCountValue.Text = updates.Value.ToString(CultureInfo.CurrentCulture);
                UpdCountUnit.Text = "to update" + scope;
                UpdCountValue.SetResourceReference(TextElement.ForegroundProperty, UpdateCountBrush(updates.Value, partial, apps.VendorOnly));
            }

            RenderTopApp(svc);
            RenderDriversRow(drivers);
        }

        /// <summary>
        /// Bright only for a clean zero: nothing to do, full coverage and no vendor-only
        /// update waiting. A zero that isn't the whole story is dim; anything to do warns.
        /// </summary>
        internal static string UpdateCountBrush(int updates, bool partial, int vendorOnly)
            => updates <= 0 ? (partial || vendorOnly > 0 ? "TextDimBrush" : "TextBrightBrush") : "WarnTextBrush";

        /// <summary>
        /// The "an app winget will not install" signpost shown in the top app row.
        /// Null unless the apps were checked outright, nothing else is outstanding, and
        /// at least one vendor-only update is waiting.
        /// </summary>
        /// <param name="Name">First affected app's name.</param>
        /// <param name="NameTip">Full list when several are held.</param>
        /// <param name="More">"+N" when several are held, else null.</param>
        /// <param name="MoreTip">The rest of the affected list, else null.</param>
        internal readonly record struct VendorLine(string Name, string NameTip, string Value, string ValueTip,
                                                   string? More, string? MoreTip);

        internal static VendorLine? DescribeVendorOnly(AppScanStatus status, IReadOnlyList<Models.AppInfo> apps)
        {
            // This line replaces "none found" only after a completed app check, and only when
            // nothing winget itself can install is still outstanding.
            if (status != AppScanStatus.Completed || apps.Any(AppUpdateService.IsOutstanding))
                return null;
            var vendor = apps.Where(AppUpdateService.IsVendorOnly).ToList();
            if (vendor.Count == 0)
                return null;
            var full = vendor.Select(a => a.Name).ToList();
            return new VendorLine(
                Name: vendor[0].Name,
                NameTip: vendor.Count > 1 ? string.Join(", ", full) : vendor[0].Name,
                Value: "update from vendor",
                ValueTip: vendor[0].BlockReason
                          ?? "winget won't install the newer version over the copy on this PC. Update it from the vendor.",
                More: vendor.Count > 1 ? $"+{vendor.Count - 1}" : null,
                MoreTip: vendor.Count > 1 ? $"{vendor.Count - 1} more: " + string.Join(", ", full.Skip(1)) : null);
        }

        private void RenderTopApp(AppUpdateService svc)
        {
            // The app service's own outstanding list.
            List<Models.AppInfo> outstanding;
            // Both the outstanding list and the vendor list take a snapshot with ToList, so later
            // reads aren't disturbed if the service's list changes. A failure to read counts as an
            // empty list.
            try { outstanding = svc.Apps.Where(AppUpdateService.IsOutstanding).ToList(); }
            catch { outstanding = new List<Models.AppInfo>(); }

            // The tooltip and the "+N" are reset on every pass. Each branch below only sets what
            // it needs, so values from the previous render must not linger.
            UpdAppValue.ToolTip = null;
            UpdAppMore.Visibility = Visibility.Collapsed;
            VendorLine? vendor;

            // "+N" counts the rest of the outstanding list.
            if (svc.ScanStatus == AppScanStatus.Completed && outstanding.Count > 0)
            {
                var first = outstanding[0];
                UpdAppName.Text = first.Name;
                UpdAppName.ToolTip = outstanding.Count > 1
                    ? string.Join(", ", outstanding.Select(a => a.Name))
                    : first.Name;
                if (outstanding.Count > 1)
                {
                    // "+N" counts everything after the first app, e.g. 4 outstanding shows the
                    // first name and "+3".
                    UpdAppMore.Text = $"+{outstanding.Count - 1}";
                    UpdAppMore.ToolTip = $"{outstanding.Count - 1} more: "
                        + string.Join(", ", outstanding.Skip(1).Select(a => a.Name));
                    UpdAppMore.Visibility = Visibility.Visible;
                }

                if (first.State == Models.AppUpdateState.Failed)
                {
                    // A failed install: no version pair to show, and a muted dot.
                    UpdAppValue.Text = "update failed";
                    UpdAppValue.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
                    SetFg(UpdAppValue, "TextMutedBrush");
                    UpdAppDot.SetResourceReference(Shape.FillProperty, "TextMutedBrush");
                    return;
                }

                // No target version: say an update is offered. Otherwise the version pair,
                // or just "→ available" when the pair won't fit, with the full pair on the tooltip.
                bool versioned = !string.IsNullOrEmpty(first.AvailableVersion);
                // The fit is computed from the slot's current width, so a narrow row gets "→
                // available" with the full pair on the tooltip.
                var (updateText, pairTip) = versioned
                    ? VersionReadout(first.InstalledVersion, first.AvailableVersion, VersionCharsThatFit())
                    : ("update offered", null);
                UpdAppValue.Text = updateText;
                // Only set when the pair was shortened.
                UpdAppValue.ToolTip = pairTip;
                UpdAppValue.SetResourceReference(TextBlock.FontFamilyProperty, versioned ? "MonoFont" : "MainFont");
                SetFg(UpdAppValue, "TextBrush");
                UpdAppDot.SetResourceReference(Shape.FillProperty, "AccentBrush");
            }
            // Nothing outstanding: the dot stops claiming there is an update.
            else
            {
                UpdAppValue.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
                UpdAppDot.SetResourceReference(Shape.FillProperty, "TextMutedBrush");
                SetFg(UpdAppValue, "TextDimBrush");

                // A completed check whose only updates are vendor-only says so
                // instead of "none found".
                try { vendor = DescribeVendorOnly(svc.ScanStatus, svc.Apps.ToList()); }
                catch { vendor = null; }

                if (vendor is { } v)
                {
                    UpdAppName.Text = v.Name;
                    UpdAppName.ToolTip = v.NameTip;
                    UpdAppValue.Text = v.Value;
                    UpdAppValue.ToolTip = v.ValueTip;
                    if (v.More is { } more)
                    {
                        UpdAppMore.Text = more;
                        UpdAppMore.ToolTip = v.MoreTip;
                        UpdAppMore.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    UpdAppName.Text = "Apps";
                    UpdAppName.ToolTip = null;
                    UpdAppValue.Text = svc.ScanStatus switch
                    {
                        AppScanStatus.Completed          => "none found",
                        AppScanStatus.CheckFailed        => "couldn't check",
                        AppScanStatus.WingetUnavailable  => "winget missing",
                        _                                => "not checked"
                    };
                    if (svc.ScanStatus == AppScanStatus.CheckFailed)
                        SetFg(UpdAppValue, "WarnTextBrush");
                    if (svc.ScanStatus == AppScanStatus.Completed)
                        UpdAppValue.ToolTip = "winget found nothing newer for the apps it knows";
                }
            }
        }

        /// <summary>
        /// Longest "installed → available" pair shown whole; a longer pair, or one wider
        /// than the slot, shows only "→ available".
        /// </summary>
        internal const int MaxVersionPairChars = 17;

        /// <summary>The version pair for the top app row, and the full pair as a tooltip when it had to be shortened.</summary>
        internal static (string Text, string? Tip) VersionReadout(string installed, string available, int maxChars = MaxVersionPairChars)
        {
            string pair = (string.IsNullOrEmpty(installed) ? "—" : installed) + " → " + available;
            // The tighter of the two limits wins. For example "1.2.3 → 1.2.4" is 13 characters and
            // shows whole under the 17 cap, while "10.0.19045 → 10.0.22631" is 23 and shows only
            // "→ 10.0.22631".
            return pair.Length > Math.Min(MaxVersionPairChars, maxChars)
                ? ("→ " + available, pair)
                : (pair, null);
        }

        /// <summary>
        /// How many monospace characters fit the value slot: its MaxWidth over one
        /// measured glyph. Falls back to the static cap when the font can't be measured.
        /// </summary>
        private int VersionCharsThatFit()
        {
            try
            {
                // The glyph width is measured once and cached. A failed lookup leaves it at 0, so
                // the next call tries again.
                if (_monoCharWidth <= 0)
                    if (TryFindResource("MonoFont") is FontFamily mono)
                        _monoCharWidth = new FormattedText("0", System.Globalization.CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight, new Typeface(mono, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                            UpdAppValue.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;
                if (_monoCharWidth > 0)
                    return (int)Math.Floor(UpdAppValue.MaxWidth / _monoCharWidth);
            }
            catch { }
            return MaxVersionPairChars;
        }

        /// <summary>
        /// Keeps the value slot inside its row: the row width less the dot column, the
        /// name column's minimum and the slot's margin, clamped between 40 and the cap
        /// set in XAML. A real change re-renders the row so the version pair refits.
        /// </summary>
        private void UpdAppRow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.WidthChanged) return;
            var cols = UpdAppRow.ColumnDefinitions;
            // For example a 300 px row gives 300 − 14 − 64 − 10 = 212, clamped to the 200 cap from
            // XAML. A 100 px row clamps up to 40.
            double max = Math.Clamp(e.NewSize.Width - cols[0].Width.Value - cols[1].MinWidth
                                    - UpdAppValue.Margin.Left, 40, _updValueCapXaml);
            // Changes under half a pixel are ignored. Setting MaxWidth and re-rendering on every
            // tiny change could feed back into further SizeChanged events.
            if (Math.Abs(max - UpdAppValue.MaxWidth) < .5) return;
            UpdAppValue.MaxWidth = max;
            if (IsLoaded) try { RenderTopApp(MainWindow.AppUpdateSvc); } catch { }
        }

        private double _monoCharWidth;

        private void RenderDriversRow(PendingFindings.Finding drivers)
        {
            var scan = MainWindow.DriverSvc.LastScan;

            // Reset both affordances every pass; the incomplete branch below re-adds
            // the tooltip that carries the full reason text.
            UpdDriversValue.ToolTip = null;
            SetFg(UpdDriversValue, "TextDimBrush");

            // The scan ran but could not check everything: say so instead of "nothing offered".
            if (scan != null && scan.CheckIncomplete)
            {
                UpdDriversValue.Text = "couldn't fully check";
                UpdDriversValue.ToolTip = scan.CheckIncompleteReason;
                SetFg(UpdDriversValue, "WarnTextBrush");
                return;
            }

            if (drivers.LastCheckedUtc == null)
            {
                UpdDriversValue.Text = "not checked";
                return;
            }

            var when = drivers.LastCheckedUtc.Value;
            if (drivers.Count > 0)
            {
                UpdDriversValue.Text = drivers.Count == 1 ? "1 update" : $"{drivers.Count} updates";
                SetFg(UpdDriversValue, "WarnTextBrush");
            }
            else if ((DateTime.UtcNow - when).TotalDays > StaleDays)
            {
                UpdDriversValue.Text = RelativeUtc(when) + " · re-check";
            }
            else
            {
                UpdDriversValue.Text = "nothing offered · " + RelativeUtc(when);
                UpdDriversValue.ToolTip = "Windows Update offered no driver updates";
            }
        }

        // ---------- junk: measure + the "worth a clean" cutoff ----------

        private void RenderJunk(PendingFindings.Finding junk)
        {
            JunkTickLabel.Text = FormatFloor(JunkNudgeFloorBytes);

            if (junk.LastCheckedUtc == null)
            {
                JunkAge.Text = "not measured";
                JunkValue.Text = "—";
                JunkValue.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
                JunkUnit.Text = "junk";
                JunkNote.Text = "";
                SetBar(JunkFillCol, JunkRestCol, 0);
                JunkLine.Text = "Not measured yet";
                SetFg(JunkLine, "TextDimBrush");
                return;
            }

            JunkAge.Text = RelativeUtc(junk.LastCheckedUtc.Value);
            var (value, unit) = SplitSize(junk.Bytes);
            JunkValue.Text = value;
            JunkValue.SetResourceReference(TextElement.ForegroundProperty, "TextBrightBrush");
            JunkUnit.Text = unit + " junk";
            JunkNote.Text = " · safe items only";

            // The bar is full at 1.5 GB, so the 1 GB floor tick sits two-thirds along.
            double frac = Math.Clamp(junk.Bytes / (JunkNudgeFloorBytes * JunkBarScale), 0, 1);
            SetBar(JunkFillCol, JunkRestCol, frac);
            // Accent only once the reminder is armed.
            JunkFill.SetResourceReference(Border.BackgroundProperty,
                junk.Actionable ? "AccentBrush" : "TextBrush");

            string floor = FormatFloor(JunkNudgeFloorBytes);
            JunkLine.Text = junk.Actionable ? "Over " + floor + " · worth a clean" : "Under " + floor + " · no reminder";
            SetFg(JunkLine, junk.Actionable ? "WarnTextBrush" : "TextDimBrush");
        }

        // ---------- startup: count only ----------

        /// <summary>
        /// Count and on/off breakdown from the startup service's in-memory list.
        /// A partial read marks the numbers with "+" and says why on the tooltip.
        /// </summary>
        private void RenderStartup()
        {
            List<Models.StartupItem> snapshot;
            bool partial;
            try { snapshot = MainWindow.StartupSvc.Items.ToList(); partial = MainWindow.StartupSvc.PartialResult; }
            catch { snapshot = new List<Models.StartupItem>(); partial = false; }

            if (snapshot.Count == 0)
            {
                // Not enumerated yet (or nothing here). Never a healthy-looking state.
                StAge.Text = partial ? "couldn't read" : "not listed yet";
                SetFg(StAge, partial ? "WarnTextBrush" : "TextDimBrush");
                StCount.Text = "—";
                StCount.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
                StUnit.Text = "startup items";
                SetStartupBar(0, 0);
                StLine.Visibility = Visibility.Hidden;
                return;
            }

            // Counting is left to StartupCounts; this method only formats the counts. The partial
            // flag marks the totals with "+".
            var c = StartupCounts.From(snapshot, partial);
            // A partial read may have missed items.
            string incomplete = partial ? "+" : "";
            StAge.Text = "this session";
            SetFg(StAge, "TextDimBrush");
            StCount.Text = c.On.ToString(CultureInfo.CurrentCulture) + incomplete;
            StCount.SetResourceReference(TextElement.ForegroundProperty, "TextBrightBrush");
            StUnit.Text = $"of {c.Total}{incomplete} on";
            SetStartupBar(c.On, c.Off);
            StLineText.Text = $"{c.On} on · {c.Off} off" + (c.Protected > 0 ? " ·" : "");
            StProtected.Visibility = c.Protected > 0 ? Visibility.Visible : Visibility.Collapsed;
            StProtectedText.Text = c.Protected.ToString(CultureInfo.CurrentCulture);
            StProtected.ToolTip = $"{c.Protected} protected, can't be switched off";
            StLine.Visibility = Visibility.Visible;
            StLine.ToolTip = partial
                ? "Some startup locations couldn't be read · the list may be incomplete"
                : null;
        }

        /// <summary>The enabled-share bar: on fills, off ghosts, nothing enabled reads as nothing enabled.</summary>
        private void SetStartupBar(int on, int off)
        {
            // With nothing on or off, the bar goes back to a single ghost segment and the gap is
            // dropped, so no sliver of "on" appears.
            if (on + off == 0)
            {
                StOnCol.Width = new GridLength(0, GridUnitType.Star);
                StGapCol.Width = new GridLength(0);
                StOffCol.Width = new GridLength(1, GridUnitType.Star);
                StOffBar.CornerRadius = new CornerRadius(4);
                StOffBar.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
                return;
            }
            StOffBar.SetResourceReference(Border.BackgroundProperty, "ControlBorderBrush");
            StOnCol.Width = new GridLength(on, GridUnitType.Star);
            StOffCol.Width = new GridLength(off, GridUnitType.Star);
            bool both = on > 0 && off > 0;
            // The 2 px gap only appears between two non-empty segments. The inner corners are
            // squared only when a neighbour exists.
            StGapCol.Width = new GridLength(both ? 2 : 0);
            StOnBar.CornerRadius = off > 0 ? new CornerRadius(4, 0, 0, 4) : new CornerRadius(4);
            StOffBar.CornerRadius = on > 0 ? new CornerRadius(0, 4, 4, 0) : new CornerRadius(4);
        }

        /// <summary>
        /// Counts only pending leftovers, so rows already removed don't inflate the
        /// readout of the page it navigates to.
        /// </summary>
        private void RenderResidue()
        {
            try
            {
                var svc = MainWindow.CleanSvc;
                ResidueReadout.ToolTip = null;
                if (svc.LastScanTime == null)
                {
                    // Couldn't scan this machine is not the same statement as found nothing.
                    SetReadout(ResidueReadout, "not scanned", false, "TextDimBrush");
                    ResidueButton.Content = "Open";
                    return;
                }

                // Only Pending rows are counted, so leftovers already handled don't inflate the
                // readout.
                int outstanding = svc.Items.Count(i => i.State == LeftoverState.Pending);
                string? skipped  = svc.ProgramFilesSkippedReason;

                if (outstanding == 0)
                {
                    // A skipped Program Files scan means this is not the whole machine.
                    SetReadout(ResidueReadout, skipped == null ? "none found" : "none found · partial", false, "TextDimBrush");
                }
                else
                {
                    SetReadout(ResidueReadout,
                        $"{outstanding} found · {FormatSize(svc.TotalReclaimableBytes)}",
                        true, "TextBrush");
                }

                ResidueReadout.ToolTip = skipped;
                ResidueButton.Content = outstanding > 0 ? "Review…" : "Open";
            }
            catch { ResidueReadout.Text = ""; }
        }

        /// <summary>Rule count, marked "needs Pro" without a Pro licence.</summary>
        private void RenderRules()
        {
            int n;
            try { n = MainWindow.ProcessRules.Rules.Count; }
            catch { RulesReadout.Text = ""; RulesButton.Content = "Open"; return; }

            if (n == 0)
            {
                SetReadout(RulesReadout, "no rules", false, "TextDimBrush");
                RulesButton.Content = "Add…";
                return;
            }
            SetReadout(RulesReadout,
                (n == 1 ? "1 rule" : $"{n} rules") + (IsPro ? "" : " · needs Pro"),
                true, "TextBrush");
            RulesButton.Content = "Open";
        }

        // ---------- header primary: the ONE thing the page wants you to do ----------

        /// <summary>
        /// Updates to review take the primary button; junk over the floor takes it only
        /// when there are none. The junk tile's rows tighten when its button shows, and
        /// the card holding the primary action gets the warn-chip border.
        /// </summary>
        private void ApplyPrimary(int? updates, PendingFindings.Finding junk)
        {
            // With a null count, the lifted comparison is false, so "not checked" never takes the
            // primary button.
            bool applyUpdates = updates > 0;
            // Junk takes the primary only when it has been measured, is over the floor, and there
            // are no updates to review. At most one card gets the warn border.
            bool takeJunk = !applyUpdates && junk.LastCheckedUtc != null && junk.Actionable;

            // Update state gets the real button chrome; junk-borrowed state keeps the
            // quiet outline.
            UpdPrimary.Visibility = takeJunk ? Visibility.Collapsed : Visibility.Visible;
            UpdOutline.Visibility = takeJunk ? Visibility.Visible : Visibility.Collapsed;
            UpdPrimaryText.Text = applyUpdates
                ? (updates == 1 ? "Review update" : $"Review {updates} updates")
                : "Open updates";

            JunkPrimary.Visibility = takeJunk ? Visibility.Visible  : Visibility.Collapsed;
            JunkLink.Visibility    = takeJunk ? Visibility.Collapsed : Visibility.Visible;
            // The junk rows shrink when its button shows, so the taller button fits without the
            // card growing past its neighbour.
            JunkBarRow.Height = new GridLength(takeJunk ? 34 : 44);
            JunkGapRow.Height = new GridLength(takeJunk ? 6 : 12);
            JunkSpacerRow.MinHeight = takeJunk ? 6 : 12;

            UpdCard.SetResourceReference(Border.BorderBrushProperty,
                applyUpdates ? "WarnChipBorderBrush" : "BorderBrush");
            JunkCard.SetResourceReference(Border.BorderBrushProperty,
                takeJunk ? "WarnChipBorderBrush" : "BorderBrush");
        }

        // ---------- background reads (filesystem, never inside a tick's sync section) ----------

        /// <summary>
        /// One Task, one outstanding read set (Interlocked busy flag), IsLoaded
        /// re-checked before applying. Covers the slow reads: drives, the latest
        /// benchmark, the auto-update gate and the activity ledgers.
        /// </summary>
        private void KickBackgroundReads(bool includeDrives)
        {
            // Only one background read set runs at a time. A tick or a toggle that arrives while
            // one is in flight is simply skipped, and the next one picks up fresh values.
            if (Interlocked.CompareExchange(ref _bgBusy, 1, 0) != 0) return;
            _ = Task.Run(() =>
            {
                try
                {
                    // Drives are only read on load. The minute tick passes false, so r.Drives
                    // stays null and ApplyBackground keeps the chips it already drew.
                    var drives = includeDrives ? ReadDrives() : null;
                    var bench = ReadLatestBenchmark();
                    var waiting = ReadAutoUpdateWaiting();
                    var activity = ReadActivity();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The read ran off the UI thread and the page may have been navigated away
                        // meanwhile, so a stale result is dropped here rather than drawn onto an
                        // unloaded view.
                        if (!IsLoaded) return;
                        try { ApplyBackground(new BgResult(drives, bench, waiting, activity)); }
                        catch { }
                    }));
                }
                catch { }
                finally { Interlocked.Exchange(ref _bgBusy, 0); }
            });
        }

        private sealed record DriveChip(string Letter, string Tip, int? FreePercent);
        private sealed record BgResult(List<DriveChip>? Drives, DateTime? LastBenchmark,
                                       ActivityLine? Waiting, List<ActivityLine> Activity);

        internal sealed record ActivityLine(DateTime? WhenLocal, string Text, bool Warn, string? Tip = null);

        /// <summary>What the drive tile's age slot says: this page doesn't read drive health.</summary>
        internal const string NotCheckedDriveHealth = "not checked yet";

        private static List<DriveChip> ReadDrives()
        {
            var list = new List<DriveChip>();
            try
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (d.DriveType is not DriveType.Fixed and not DriveType.Removable || !d.IsReady) continue;
                        long total = d.TotalSize, free = d.AvailableFreeSpace;
                        // Free share as a whole percent, e.g. 50 GB free of 500 GB gives 10. A
                        // zero-size drive gets null, so it is never flagged as low and the
                        // division by zero never runs.
                        var freePercent = total > 0 ? (int?)Math.Round(free * 100.0 / total) : null;
                        string name = d.Name.TrimEnd('\\');
                        list.Add(new DriveChip(name, $"{name} · {FormatSize(free)} free of {FormatSize(total)}", freePercent));
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        /// <summary>Time of the latest benchmark_*.json result; null when there is none.</summary>
        internal static DateTime? ReadLatestBenchmark(string? dir = null)
        {
            try
            {
                dir ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     "BRUTAL", "benchmarks");
                if (!Directory.Exists(dir)) return null;
                // The files are ordered by LocalStamp.Dated, which the code takes as newest first.
                var stamped = Services.LocalStamp.Dated(Directory.EnumerateFiles(dir, "benchmark_*.json"), "benchmark_");
                return stamped.Count > 0 ? stamped[0].At : null;
            }
            catch { return null; }
        }

        // ---------- auto-update gating: why updates are/are not running silently ----------

        /// <summary>
        /// The gate line: why automatic app updates are not running right now. Null when
        /// auto-update is off, the last check isn't a complete one from the past day,
        /// nothing is waiting, or nothing holds the run back.
        /// </summary>
        private static ActivityLine? ReadAutoUpdateWaiting()
        {
            try
            {
                if (!AppUpdateSettings.AutoUpdateEnabled) return null;
                var svc = MainWindow.AppUpdateSvc;
                // Only a completed check from the last day is worth a line.
                if (svc.ScanStatus != AppScanStatus.Completed) return null;
                // A check more than 24 h old, or one with no time, gives no line. A stale
                // candidate list would otherwise read as current.
                if (svc.LastScanTime is not { } scanned || (DateTime.Now - scanned).TotalHours > 24) return null;

                var candidates = svc.GetAutoUpdateCandidates();
                if (candidates.Count == 0) return null;

                // Words for the updates being held off, if any.
                string? held = AppUpdateService.AllHeldOffWords(svc.LastHeldOff, candidates, DateTime.UtcNow);

                var line = AutoUpdateWaitingLine(
                    AppUpdateSettings.LastRunUtc,
                    AppUpdateSettings.MinIntervalHours,
                    () => AppAutoUpdateGate.IsSafeToInstallNow(out var r) ? (true, r) : (false, r),
                    DateTime.UtcNow,
                    held);
                return line is { } l
                    ? new ActivityLine(null, l.Text, l.Warn,
                        held is not null && l.Text.EndsWith(held, StringComparison.Ordinal)
                            ? "Updates wait until the app is closed. If the installer said "
                              + "to come back later, it is tried again within the hour."
                            : $"Runs at most once every {AppUpdateSettings.MinIntervalHours} hours, only while the PC is idle")
                    : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Between runs: when the next run is due (plain). Due but gated: the gate's own
        /// reason (warn tone). Due with updates held off: which (plain). Otherwise null.
        /// </summary>
        internal static (string Text, bool Warn)? AutoUpdateWaitingLine(DateTime? lastRunUtc, int minIntervalHours,
                                                                         Func<(bool Ok, string Reason)> gate, DateTime nowUtc,
                                                                         string? heldOff = null)
        {
            if (lastRunUtc is { } last)
            {
                // For example, with a 6 h interval and 4.2 h since the last run, 1.8 h remain and
                // the line shows "~2h". Once that reaches zero, the gate is asked instead.
                double hoursLeft = minIntervalHours - (nowUtc - last).TotalHours;
                if (hoursLeft > 0)
                    return ("Auto-update · next run in ~" + Math.Ceiling(hoursLeft).ToString(CultureInfo.CurrentCulture) + "h", false);
            }
            // The gate is only called when a run is due, so its check is skipped between runs.
            var (ok, reason) = gate();
            if (!ok)
                return ("Auto-update waiting · " + reason, true);
            if (heldOff is not null)
                return ("Auto-update waiting · " + heldOff, false);
            return null;
        }

        private static List<ActivityLine> ReadActivity()
        {
            var lines = new List<ActivityLine>();

            // Driver installs: read from the driver installer's own ledger.
            try { lines.AddRange(ReadDriverAutoInstalls()); } catch { }

            // Automatic runs only — a manual batch is something the operator just did,
            // and labelling it auto would overstate what has happened without them.
            try
            {
                foreach (var r in MainWindow.AppUpdateSvc.ReadAutoUpdateLedger())
                {
                    // Manual batches are skipped so the list shows only automatic work.
                    if (AppUpdateService.IsManualRun(r)) continue;
                    // The finish time is preferred and the start time is used when it is missing.
                    // Runs with neither, or without results, are dropped.
                    var when = ParseUtcToLocal(r.FinishedUtc) ?? ParseUtcToLocal(r.StartedUtc);
                    if (when == null || r.Results is null) continue;
                    foreach (var u in r.Results)
                    {
                        string? text = ActivityForAutoUpdate(u);
                        if (text is not null) lines.Add(new(when, text, Warn: false));
                    }
                }
            }
            catch { }

            // The latest junk measure, so the list shows work done even on days with
            // nothing to clean.
            try
            {
                var m = MainWindow.JunkSvc.LoadMeasure();
                var when = m == null ? null : ParseUtcToLocal(m.MeasuredUtc);
                if (m != null && when is not null)
                    lines.Add(new(when, "Junk measured · " + FormatSize(m.SafeReclaimableBytes),
                                  Warn: false,
                                  Tip: "Latest measure of safe junk · by Guardian's daily check or a Disk cleaner scan"));
            }
            catch { }

            try
            {
                foreach (var e in MainWindow.JunkSvc.ReadLedger())
                {
                    // Only ledger rows with the trigger "auto" (case-insensitive) are listed;
                    // manual cleans are left out.
                    if (!string.Equals(e.Trigger, "auto", StringComparison.OrdinalIgnoreCase)) continue;
                    var when = ParseUtcToLocal(e.TimestampUtc);
                    if (when != null)
                        lines.Add(new(when, "Daily clean · " + FormatSize(e.CleanedBytes) + " removed", Warn: false));
                }
            }
            catch { }

            // Newest first. Lines with no time, like the waiting line, would sort last, but that
            // line is kept apart and put at the top in RenderActivity.
            return lines.OrderByDescending(l => l.WhenLocal).ToList();
        }

        /// <summary>One activity line per automatic app update result; null for outcomes the list doesn't show.</summary>
        internal static string? ActivityForAutoUpdate(AutoUpdateResult r) => r.Outcome switch
        {
            AutoUpdateOutcome.Installed           => $"{r.Name} → {r.ToVersion} · verified",
            AutoUpdateOutcome.InstalledNeedsRestart => $"{r.Name} → {r.ToVersion} · verified · restart",
            AutoUpdateOutcome.Unverified          => $"{r.Name} → {r.ToVersion}? · unconfirmed",
            AutoUpdateOutcome.Failed              => $"{r.Name} update · failed",
            _ => null
        };

        /// <summary>The driver installer's own ledger of automatic installs.</summary>
        internal static string DriverAutoLedgerPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRUTAL", "drivers", "driver_auto_update_ledger.json");

        /// <summary>Activity lines from the driver ledger; rows that aren't objects or lack a time or outcome are skipped.</summary>
        internal static List<ActivityLine> ReadDriverAutoInstalls(string? path = null)
        {
            var lines = new List<ActivityLine>();
            path ??= DriverAutoLedgerPath;
            if (!File.Exists(path)) return lines;
            // A parse error throws out of here. ReadActivity catches it, so a corrupt ledger drops
            // only the driver lines.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return lines;
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                // A row without a parseable time, or with an outcome outside the three known ones,
                // is skipped.
                var when = ParseUtcToLocal(ReadString(row, "utc"));
                bool reboot = row.TryGetProperty("rebootRequired", out var rr)
                    && rr.ValueKind == JsonValueKind.True;
                string? text = ActivityForDriverInstall(ReadString(row, "device"), ReadString(row, "outcome"),
                    ReadString(row, "versionAfter"), reboot);
                if (when is not null && text is not null)
                    lines.Add(new(when, text, Warn: false));
            }
            return lines;
        }

        internal static string? ActivityForDriverInstall(string? device, string? outcome, string? versionAfter, bool restart)
        {
            // A blank device name reads "A driver". The "installed" text falls back to "<dev>
            // driver" when there is no version after.
            string dev = string.IsNullOrWhiteSpace(device) ? "A driver" : device.Trim();
            return outcome switch
            {
                "installed" => (string.IsNullOrEmpty(versionAfter) ? $"{dev} driver" : $"{dev} → {versionAfter}")
                               + " · verified" + (restart ? " · restart" : ""),
                "unverified" => $"{dev} driver · unconfirmed",
                "failed"     => $"{dev} driver · failed",
                _ => null
            };
        }

        private void ApplyBackground(BgResult r)
        {
            if (r.Drives is not null) RenderDrives(r.Drives);
            RenderBenchmark(r.LastBenchmark);
            RenderActivity(r.Waiting, r.Activity);
        }

        private void RenderDrives(List<DriveChip> drives)
        {
            DrvChips.Children.Clear();
            if (drives.Count == 0)
            {
                DrvCount.Text = "—";
                DrvCount.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
                DrvUnit.Text = "drives";
                DrvNote.Visibility = Visibility.Collapsed;
                return;
            }
            DrvCount.Text = drives.Count.ToString(CultureInfo.CurrentCulture);
            DrvCount.SetResourceReference(TextElement.ForegroundProperty, "TextBrightBrush");
            DrvUnit.Text = drives.Count == 1 ? "drive" : "drives";

            DrvAge.Text = NotCheckedDriveHealth;
            DrvAge.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            foreach (var d in drives.Take(3))
                DrvChips.Children.Add(BuildDriveChip(d.Letter, d.Tip));
            if (drives.Count > 3)
                DrvChips.Children.Add(BuildDriveChip($"+{drives.Count - 3}", null, dot: false));

            // Only a drive under 10% free is flagged, and the emptiest one wins. A null
            // FreePercent fails the "is < 10" pattern, so an unsized drive is never picked.
            var low = drives.Where(d => d.FreePercent is < 10).OrderBy(d => d.FreePercent).FirstOrDefault();
            if (low != null)
            {
                DrvNoteLetter.Text = low.Letter;
                DrvNoteText.Text = $" {low.FreePercent}% free";
                DrvNote.ToolTip = low.Tip;
                DrvNote.Visibility = Visibility.Visible;
            }
            else
            {
                DrvNote.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>Glance strip-chip convention: a small ellipse then the mono text.</summary>
        private ContentControl BuildDriveChip(string text, string? tip, bool dot = true)
        {
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            if (dot)
            {
                var e = new Ellipse();
                e.SetResourceReference(FrameworkElement.StyleProperty, "MtChipDot");
                inner.Children.Add(e);
            }
            var l = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            l.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
            inner.Children.Add(l);
            var cc = new ContentControl { Content = inner, Margin = new Thickness(0, 0, 8, 0), ToolTip = tip };
            cc.SetResourceReference(FrameworkElement.StyleProperty, "DsChip");
            return cc;
        }

        private void RenderBenchmark(DateTime? last)
        {
            if (last == null)
            {
                BenchLabel.Text = "never run";
                BenchReadout.Text = "";
                return;
            }
            BenchLabel.Text = "last ";
            BenchReadout.Text = last.Value.Date == DateTime.Today
                ? last.Value.ToString("HH:mm", CultureInfo.CurrentCulture)
                : last.Value.ToString("MMM d", CultureInfo.CurrentCulture);
        }

        private void RenderActivity(ActivityLine? waiting, List<ActivityLine> history)
        {
            var lines = new List<ActivityLine>();
            if (waiting != null) lines.Add(waiting);
            // At most three rows. The waiting line, when present, takes one of them, leaving two
            // for history.
            lines.AddRange(history.Take(3 - lines.Count));

            ActivityList.Children.Clear();
            if (lines.Count == 0)
            {
                ActivityList.Children.Add(BuildActivityRow(null, EmptyActivityText, false));
                return;
            }
            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                // A line with no time is the live gate line and shows "now". Today's lines show
                // the clock time and older ones show the date.
                string when = l.WhenLocal == null ? "now"
                    : l.WhenLocal.Value.Date == DateTime.Today
                        ? l.WhenLocal.Value.ToString("HH:mm", CultureInfo.CurrentCulture)
                        : l.WhenLocal.Value.ToString("MMM d", CultureInfo.CurrentCulture);
                var row = BuildActivityRow(when, l.Text, l.Warn, l.Tip);
                if (i > 0) row.Margin = new Thickness(0, 8, 0, 0);
                ActivityList.Children.Add(row);
            }
        }

        /// <summary>Shown when there is no activity to list.</summary>
        internal const string EmptyActivityText = "No automatic updates or cleans yet";

        private static DockPanel BuildActivityRow(string? when, string text, bool warn, string? tip = null)
        {
            var row = new DockPanel();
            if (when != null)
            {
                var ts = new TextBlock
                {
                    Text = when, Width = 48, Margin = new Thickness(0, 0, 10, 0), FontSize = 12
                };
                ts.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
                ts.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
                DockPanel.SetDock(ts, Dock.Left);
                row.Children.Add(ts);
            }
            var tl = new TextBlock
            {
                Text = text, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = tip ?? text
            };
            tl.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
            tl.SetResourceReference(TextBlock.ForegroundProperty, warn ? "WarnTextBrush" : "TextDimBrush");
            row.Children.Add(tl);
            return row;
        }

        // ---------- toggles ----------

        /// <summary>
        /// Sets the toggles from the stored settings and remembers the tier the
        /// tick compares against.
        /// </summary>
        private void SyncToggles()
        {
            var svc = MainWindow.DriverSvc;
            bool pro = IsPro;
            _lastPro = pro;
            // The app auto-update is free.
            ChkAppAuto.IsChecked = AppUpdateSettings.AutoUpdateEnabled;
            // Driver updates are Pro: without Pro the row shows off and disabled.
            ChkDrvCheck.IsEnabled = pro;
            ChkDrvInstall.IsEnabled = pro;
            // Without Pro, both driver boxes show unchecked and disabled whatever is stored.
            // Install shows on only when both install and check are enabled.
            ChkDrvCheck.IsChecked = pro && svc.AutoCheckEnabled;
            ChkDrvInstall.IsChecked = pro && DriverAutoInstallInEffect(svc);
            // Why the row is off.
            string proWhy = "Pro feature · Guardian runs driver checks on Pro";
            ChkDrvCheck.ToolTip = pro ? null : proWhy;
            ChkDrvInstall.ToolTip = pro
                ? (svc.AutoUpdateScope == DriverService.DriverAutoScope.AllSafe
                    ? "Covers every driver Windows Update can install safely · change the scope in Updates"
                    : "Covers graphics, network and input drivers · change the scope in Updates")
                : proWhy;
            // A disabled control needs this or the Pro tooltip never appears.
            ToolTipService.SetShowOnDisabled(ChkDrvCheck, true);   // WPF hides tooltips on disabled controls by default
            ToolTipService.SetShowOnDisabled(ChkDrvInstall, true);
            try { ChkAutoClean.IsChecked = MainWindow.Guardian.AutoCleanEnabled; } catch { }
        }

        private void AppAuto_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            bool want = ChkAppAuto.IsChecked == true;
            // The flag holds back the tick's toggle resync while any consent dialog inside the
            // writer is open.
            _consentOpen = true;
            // The box is set to what is actually in effect, so declining the consent leaves it
            // unchecked.
            try { ChkAppAuto.IsChecked = TrySetAppAutoUpdate(want); }
            finally { _consentOpen = false; }
            KickBackgroundReads(false);
        }

        /// <summary>
        /// Writes the app auto-update setting through the Updates page's own writer,
        /// so the two pages cannot drift. Returns the value now in effect.
        /// </summary>
        internal static bool TrySetAppAutoUpdate(bool want) => AppUpdateView.TrySetAutoUpdate(want);

        internal static string AppAutoUpdateConsentText() => AppUpdateView.AppAutoUpdateConsentText();

        internal static string DriverAutoInstallConsentText(DriverService.DriverAutoScope scope)
            => DriverUpdateView.DriverAutoInstallConsentText(scope);

        private void DrvCheck_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            var svc = MainWindow.DriverSvc;
            if (ChkDrvCheck.IsChecked == true && !IsPro)
            {
                ChkDrvCheck.IsChecked = false;
                ShowProRequired("Daily driver checks");
                return;
            }
            DriverUpdateView.SetAutoCheck(ChkDrvCheck.IsChecked == true);
            // Turning checks off also ends automatic install in effect, so the install box is
            // recomputed.
            ChkDrvInstall.IsChecked = DriverAutoInstallInEffect(svc);
        }

        /// <summary>
        /// Writes the automatic driver install setting: Pro only, and turning it on
        /// first shows the same consent dialog the Drivers page shows and switches
        /// automatic checks on too. Returns the value now in effect.
        /// </summary>
        internal static bool TrySetDriverAutoInstall(bool enable)
        {
            var svc = MainWindow.DriverSvc;
            // Without Pro, a request to enable changes nothing and returns the stored value.
            if (enable && !IsPro) return svc.AutoUpdateEnabled;
            // Turning it on asks first.
            if (enable && !DriverAutoInstallInEffect(svc))
            {
                if (MessageBox.Show(DriverAutoInstallConsentText(svc.AutoUpdateScope),
                        "Automatic driver updates", MessageBoxButton.YesNo, MessageBoxImage.Question)
                    != MessageBoxResult.Yes)
                    return svc.AutoUpdateEnabled; // not enabled — untouched
                // Accepting the install is what switches automatic checking on — leaving
                // it off would store an install setting Guardian can never act on.
                svc.AutoCheckEnabled = true;
                svc.AutoUpdateEnabled = true;
                svc.SaveSettings();
                return true;
            }
            if (svc.AutoUpdateEnabled != enable)
            {
                svc.AutoUpdateEnabled = enable;
                svc.SaveSettings();
            }
            return svc.AutoUpdateEnabled;
        }

        /// <summary>Automatic installs only run behind automatic checks.</summary>
        internal static bool DriverAutoInstallInEffect(DriverService svc)
            => svc.AutoUpdateEnabled && svc.AutoCheckEnabled;

        private void DrvInstall_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            bool want = ChkDrvInstall.IsChecked == true;
            if (want && !IsPro)
            {
                ChkDrvInstall.IsChecked = false;
                ShowProRequired("Automatic driver installation");
                return;
            }
            _consentOpen = true;
            try { TrySetDriverAutoInstall(want); }
            finally { _consentOpen = false; }
            var svc = MainWindow.DriverSvc;
            ChkDrvInstall.IsChecked = DriverAutoInstallInEffect(svc);
            // Accepting the install also turns on automatic checks, so the check box is refreshed
            // to match.
            ChkDrvCheck.IsChecked = svc.AutoCheckEnabled;
        }

        private static void ShowProRequired(string what)
            => MessageBox.Show(what + " is a Pro feature. Activate your licence first.",
                               "Pro required", MessageBoxButton.OK, MessageBoxImage.Information);

        private void AutoClean_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            bool want = ChkAutoClean.IsChecked == true;
            // The box is reverted only when the setter throws, so it never shows a value that
            // wasn't stored.
            try { MainWindow.Guardian.AutoCleanEnabled = want; }
            catch
            {
                // The setting didn't take; don't leave the box claiming it did.
                ChkAutoClean.IsChecked = !want;
            }
        }

        // ---------- system file repair ----------

        private async void Repair_Click(object sender, RoutedEventArgs e)
        {
            // This is a quick pre-check before asking for consent. The atomic claim below still
            // settles any race between two clicks.
            if (!IsLoaded || Volatile.Read(ref _repairRunning) != 0) return;
            // No Cancel button: a cutoff mid-run can leave the component store half-settled.
            if (MessageBox.Show("Run a full system file repair (DISM, then SFC)?\n\n"
                    + "It can take several minutes and can't be cancelled once it starts — "
                    + "stopping it part-way can leave Windows' component store inconsistent. "
                    + "A restart may be needed afterwards.",
                    "System file repair", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // _repairRunning is static, so only one repair runs across all instances of the page.
            if (Interlocked.CompareExchange(ref _repairRunning, 1, 0) != 0) return;
            _repairLog.Clear();
            RepairLogText.Text = "";
            _repairStep = "";
            BtnRepair.IsEnabled = false;
            BtnRepair.Content = "Running";
            RepairStatusLink.Visibility = Visibility.Visible;
            RepairStatusLink.ToolTip = "Show the live output";
            SetReadout(RepairStatus, "starting", false, "TextBrush");

            string? summary = null;
            bool threw = false;
            try
            {
                summary = await MainWindow.SystemRepair.RunRepairAsync(
                    msg => Dispatcher.BeginInvoke(() => OnRepairLine(msg)));
                // No dialog is shown once the user has navigated away. The status readout is still
                // updated in finally.
                if (IsLoaded) MessageBox.Show(summary, "System file repair", MessageBoxButton.OK,
                    RepairWasClean(summary) ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // SanitizeError keeps user paths out of the message.
                threw = true;
                summary = "Repair error: " + Services.SecurityHelper.SanitizeError(ex);
                if (IsLoaded) MessageBox.Show(summary, "System file repair", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The running flag is cleared before the final readout. Lines still queued after
                // that go to the log but can no longer overwrite the result.
                Interlocked.Exchange(ref _repairRunning, 0);
                BtnRepair.IsEnabled = true;
                BtnRepair.Content = "Run…";
                // With a throw, summary is the error text. Otherwise it is checked for the "Repair
                // complete" prefix.
                var (text, key) = RepairResultReadout(summary, threw, DateTime.Now);
                SetReadout(RepairStatus, text, false, key);
                RepairStatusLink.ToolTip = (summary ?? text) + "\nClick for the full output";
            }
        }

        /// <summary>A clean run's summary begins "Repair complete".</summary>
        internal static bool RepairWasClean(string? summary)
            => summary != null && summary.StartsWith("Repair complete", StringComparison.Ordinal);

        /// <summary>The run's end as the readout says it — <see cref="RepairWasClean"/>'s verdict or the throw.</summary>
        internal static (string Text, string Key) RepairResultReadout(string? summary, bool threw, DateTime finishedLocal)
            => threw ? ("couldn't finish", "WarnTextBrush")
                : !RepairWasClean(summary) ? ("finished · warnings", "WarnTextBrush")
                : ("finished " + finishedLocal.ToString("HH:mm", CultureInfo.CurrentCulture), "TextDimBrush");

        /// <summary>
        /// Tracks which tool is running from its command line, and picks a percentage
        /// (0–100) out of the line when it carries one.
        /// </summary>
        internal static (string Step, int? Percent) ParseRepairProgress(string line, string currentStep)
        {
            string step = currentStep;
            // The step only changes on the tool's own command line. Every other line inherits the
            // current step.
            if (line.Contains("DISM /RestoreHealth", StringComparison.OrdinalIgnoreCase)) step = "DISM";
            else if (line.Contains("SFC /scannow", StringComparison.OrdinalIgnoreCase)) step = "SFC";

            var m = PercentRx.Match(line);
            // Only 0–100 is accepted, and the fraction is dropped, e.g. "62.5 %" gives 62. A line
            // without a percent keeps the current step.
            int? percent = m.Success && int.TryParse(m.Groups[1].Value, out var v) && v <= 100 ? v : (int?)null;
            return (step, percent);
        }

        /// <summary>
        /// Appends a line to the live log (trimmed once it passes 8000 characters) and,
        /// while a repair runs, shows its step and percentage on the tile.
        /// </summary>
        private void OnRepairLine(string line)
        {
            _repairLog.AppendLine(line);
            // Past 8000 characters, the oldest text is cut so that 6000 remain. Cutting back
            // further than the limit means the cut doesn't happen on every line.
            if (_repairLog.Length > 8000)
                _repairLog.Remove(0, _repairLog.Length - 6000);
            RepairLogText.Text = _repairLog.ToString();
            if (RepairLogPopup.IsOpen) RepairLogScroller.ScrollToEnd();
            // Only a running repair moves the tile; late lines don't overwrite the result.
            if (Volatile.Read(ref _repairRunning) == 0) return;
            var (step, percent) = ParseRepairProgress(line, _repairStep);
            _repairStep = step;
            // Lines before the first command line carry no step and don't change the tile.
            if (step.Length == 0) return;
            if (percent is int p)
                SetReadout(RepairStatus, $"{step} {p}%", true, "TextBrush");
            else if (!RepairStatus.Text.StartsWith(step, StringComparison.Ordinal))
                SetReadout(RepairStatus, $"{step}…", true, "TextBrush");
        }

        private void RepairLog_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            RepairLogPopup.IsOpen = true;
            RepairLogScroller.ScrollToEnd();
        }

        // ---------- navigation ----------

        /// <summary>Every navigating control on the page routes through here; its Tag names the target.</summary>
        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // The Tag carries the navigation target. A control without a string Tag does nothing.
            if (sender is FrameworkElement fe && fe.Tag is string tag)
                MainWindow.Instance?.NavigateTo(tag);
        }

        private void GuardianLog_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            MainWindow.Instance?.NavigateTo("NavGuardian", "log");
        }

        private void WontDo_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            MessageBox.Show(
                "No registry cleaning. It does not make a PC faster and it can break things.\n\n" +
                "No invented numbers. No issues-found counter and no promised frame rates; " +
                "when a run changes nothing measurable, the receipt says so.\n\n" +
                "No kernel driver, and nothing injected into your games. For per-core " +
                "temperatures and voltages use HWiNFO64 — it is free.\n\n" +
                "Not an antivirus. Protect drives the Microsoft Defender already in Windows. " +
                "Threat scan checks the places persistence hides; it is not a malware scanner.\n\n" +
                "It does not uninstall programs. Install residue finds what an uninstaller left " +
                "behind; to remove software use Windows Settings or the free Bulk Crap Uninstaller.\n\n" +
                "The FPS number is a live readout, not a benchmark. For frame-by-frame benchmark " +
                "captures use PresentMon, CapFrameX or RTSS, all free.\n\n" +
                "Some of this, Windows already does. Storage Sense, Optimize Drives and Windows " +
                "Update; where we duplicate them we are a convenience, not an improvement.",
                "What we won't do", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ---------- small helpers ----------

        private static void SetFg(TextBlock tb, string brushKey)
            => tb.SetResourceReference(TextBlock.ForegroundProperty, brushKey);

        private static void SetReadout(TextBlock tb, string text, bool mono, string brushKey)
        {
            tb.Text = text;
            tb.SetResourceReference(TextBlock.FontFamilyProperty, mono ? "MonoFont" : "MainFont");
            SetFg(tb, brushKey);
        }

        private static void SetBar(ColumnDefinition fill, ColumnDefinition rest, double frac)
        {
            fill.Width = new GridLength(frac, GridUnitType.Star);
            // The two star widths always sum to 1, so frac is exactly the filled share of the bar.
            rest.Width = new GridLength(1 - frac, GridUnitType.Star);
        }

        /// <summary>Short age of a UTC time: just now, minutes, hours or days.</summary>
        internal static string RelativeUtc(DateTime utc)
        {
            var age = DateTime.UtcNow - utc;
            // The age is truncated, e.g. 90 minutes gives "1h ago" and 47 hours gives "1d ago". A
            // future time falls under "just now".
            if (age.TotalMinutes < 1) return "just now";
            if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes}m ago";
            if (age.TotalHours < 24) return $"{(int)age.TotalHours}h ago";
            return $"{(int)age.TotalDays}d ago";
        }

        internal static DateTime? ParseUtcToLocal(string? s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // A value without a zone is taken as UTC, then converted to local. An unparseable or
            // empty string gives null, and the caller skips that entry.
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                return null;
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime();
        }

        internal static string FormatSize(long b)
        {
            // Boundaries are binary, e.g. 1536 MiB gives "1.5 GB" and 1023 bytes gives "1023 B".
            if (b >= 1 << 30) return $"{b / (double)(1 << 30):F1} GB";
            if (b >= 1 << 20) return $"{b / (double)(1 << 20):F0} MB";
            if (b >= 1 << 10) return $"{b / (double)(1 << 10):F0} KB";
            return $"{b} B";
        }

        /// <summary>
        /// Number and unit apart: whole MB below 100 MB, GB with one decimal from there.
        /// </summary>
        internal static (string Text, string Unit) SplitSize(long b)
        {
            // The switch happens at 100 MB, e.g. 99 MB shows "99 MB" but 150 MB shows "0.1 GB".
            if (b < 100L << 20)
                return ((b / (double)(1 << 20)).ToString("F0", CultureInfo.CurrentCulture), "MB");
            return ((b / (double)(1 << 30)).ToString("F1", CultureInfo.CurrentCulture), "GB");
        }

        private static string FormatFloor(long b)
        {
            // The floor is 2^30, so this prints "1 GB" rather than FormatSize's "1.0 GB".
            if (b % JunkNudgeFloorBytes != 0) return FormatSize(b);   // not a whole number of GB
            return $"{b / JunkNudgeFloorBytes} GB";
        }

        private static readonly Regex PercentRx = new(@"(\d{1,3})(?:\.\d+)?\s*%", RegexOptions.Compiled);
        
        /// <summary>
        /// A missing or non-string property gives null, so the callers treat it as absent.
        /// </summary>
        internal static string? ReadString(JsonElement row, string name)
            => row.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
