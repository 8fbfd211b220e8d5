/*
 * Builds the optimizer hub once the control is loaded, from a snapshot of module backup files,
 * pending scan findings, startup items and process rules. Rebuild paints the top-bar signals, then
 * turns each tool into a ToolState. A tool with a Reason becomes an attention row, and the rest
 * become ready chips. The verdict line and captions are derived from those two counts. Every row
 * and chip stores its navigation key in Tag, and a click hands that key to the owning MainWindow.
 * Failures while gathering data are swallowed so the hub still shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using TelneVia.Services;

namespace TelneVia.Views
{
    /// <summary>
    /// PC Optimizer — the hub behind one right-rail entry ("Tools" in zone 2).
    ///   1. live top-bar signals — applied modules, reclaimable junk, pending
    ///      updates, last tune-up;
    ///   2. zone 3 Status — ONLY what wants attention, severity-ranked;
    ///   3. zone 3 Utilities — a compact READY strip of the rest.
    /// </summary>
    public partial class PcOptimizerHubView : UserControl
    {
        /// <summary>
        /// Shared threshold in days. Scanner compares it with UTC check times, while the last
        /// tune-up brush compares it with local file times.
        /// </summary>
        private const int StaleDays = 7;

        public PcOptimizerHubView()
        {
            InitializeComponent();
            // Loaded can fire again when the control re-enters the visual tree, so Rebuild has to
            // cope with running more than once.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // An exception here stops the rebuild wherever it happened, which can leave some zones
            // painted from an earlier pass.
            try { Rebuild(); } catch { /* badge math only — never break the hub */ }
        }

        // ── Snapshot + zone rebuild ──────────────────────────────────────────

        private void Rebuild()
        {
            // lastTune is the newest backup write time in local time. It is null when no backups
            // exist or the directory can't be read.
            ReadAppliedModules(out int applied, out DateTime? lastTune);
            var junk = PendingFindings.Junk;
            var drivers = PendingFindings.Drivers;
            var apps = PendingFindings.Apps;

            // The signals use only junk and drivers. App findings appear only through their tool
            // row or chip.
            PaintSignals(applied, lastTune, junk, drivers);

            var tools = BuildTools(applied, junk, drivers, apps);
            // Clearing first keeps repeated Loaded events from stacking duplicate rows and chips.
            AttentionList.Children.Clear();
            ReadyList.Children.Clear();

            int attCount = 0;
            // The two-element array only fixes the pass order: urgent rows first, then the rest.
            // Within a pass, BuildTools order is kept. For example, Driver Updates with 2 pending
            // (urgent) lands above a never-scanned Disk Cleaner (not urgent).
            foreach (var (urgent, _) in new[] { (true, 0), (false, 0) })
            foreach (var t in tools)
                if (t.Reason != null && t.Urgent == urgent)
                {
                    AttentionList.Children.Add(BuildAttentionRow(t));
                    attCount++;
                }

            int readyCount = 0, readyMeasured = 0;
            // Measured chips come before unmeasured ones. readyMeasured counts only the measured
            // chips and feeds the verdict sub-line.
            foreach (var (measured, _) in new[] { (true, 0), (false, 0) })
            foreach (var t in tools)
                if (t.Reason == null && t.Measured == measured)
                {
                    ReadyList.Children.Add(BuildReadyChip(t));
                    readyCount++;
                    if (t.Measured) readyMeasured++;
                }

            // Captions switch between singular and plural, and they collapse when their list is
            // empty.
            AttentionCaption.Text = attCount == 1 ? "WANTS ATTENTION · 1 TOOL"
                                                  : $"WANTS ATTENTION · {attCount} TOOLS";
            AttentionCaption.Visibility = attCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            ReadyCaption.Text = readyCount == 1 ? "READY · 1 TOOL" : $"READY · {readyCount} TOOLS";
            ReadyCaption.Visibility = readyCount > 0 ? Visibility.Visible : Visibility.Collapsed;

            if (attCount == 0)
            {
                VerdictDot.SetResourceReference(Shape.FillProperty, "SuccessBrush");
                VerdictLine.Text = "Everything is in good shape";
                // With no attention rows and 3 measured chips, this reads "Nothing pending in the
                // 3 tools that report status".
                VerdictSub.Text = $"Nothing pending in the {readyMeasured} tools that report status. Boost anyway for a fresh tune-up.";
            }
            else
            {
                VerdictDot.SetResourceReference(Shape.FillProperty, "WarnBrush");
                VerdictLine.Text = attCount == 1 ? "1 tool wants a look" : $"{attCount} tools want a look";
                // The "other N" clause is dropped when no ready chip reports status, which avoids
                // printing "the other 0".
                VerdictSub.Text = readyMeasured > 0
                    ? $"Ranked below, most important first — the other {readyMeasured} report nothing pending."
                    : "Ranked below, most important first.";
            }
        }

        /// <summary>Applied modules = module_*.json backups present; lastWrite
        /// = newest of them. Read-only: no backup records are parsed here.</summary>
        private static void ReadAppliedModules(out int applied, out DateTime? lastWrite)
        {
            // Both outputs are set before any I/O, so every early return or exception leaves 0 and
            // null.
            applied = 0;
            lastWrite = null;
            try
            {
                // A null RegOpt or missing directory means nothing is counted as applied.
                string? dir = MainWindow.RegOpt?.BackupDirectory;
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                var files = new DirectoryInfo(dir).GetFiles("module_*.json");
                // The count is simply the number of matching files. A module with several backup
                // files would count more than once.
                applied = files.Length;
                foreach (var f in files)
                    try
                    {
                        DateTime t = f.LastWriteTime;
                        // Each file is compared on its own, so an unreadable timestamp skips just
                        // that file and still leaves it in the count.
                        if (lastWrite == null || t > lastWrite) lastWrite = t;
                    }
                    catch { /* one unreadable file must not spoil the badge */ }
            }
            catch { /* badge only */ }
        }

        private void PaintSignals(int applied, DateTime? lastTune,
                                  PendingFindings.Finding junk, PendingFindings.Finding drivers)
        {
            // The total of 22 is a fixed figure that also appears in BuildTools text, so both must
            // change together.
            SigModules.Text = $"{applied} of 22";
            SetBrush(SigModules, applied > 0 ? "GpuBrush" : "TextMutedBrush");
            SigModulesSub.Text = applied > 0 ? "reversible — per-module undo" : "nothing applied yet";

            // There are three states: never scanned (no timestamp), something to reclaim, and
            // scanned with zero bytes.
            if (junk.LastCheckedUtc == null)
            {
                SigJunk.Text = "Not scanned";
                SetBrush(SigJunk, "TextMutedBrush");
                SigJunkSub.Text = "size unknown";
            }
            else if (junk.Bytes > 0)
            {
                SigJunk.Text = FormatSize(junk.Bytes);
                // Reclaimable bytes turn warning-coloured only when the finding is marked
                // Actionable. Otherwise the plain text brush is used.
                SetBrush(SigJunk, junk.Actionable ? "WarnBrush" : "TextBrush");
                SigJunkSub.Text = "measured " + RelativeUtc(junk.LastCheckedUtc.Value);
            }
            else
            {
                SigJunk.Text = "Nothing to reclaim";
                SetBrush(SigJunk, "SuccessBrush");
                SigJunkSub.Text = "measured " + RelativeUtc(junk.LastCheckedUtc.Value);
            }

            PaintUpdateSignal(SigDrivers, SigDriversSub, drivers);

            if (lastTune != null)
            {
                SigLastTune.Text = RelativeLocal(lastTune.Value);
                // Example: a newest backup 3 days old gets SuccessBrush, and one 8 days old falls
                // back to TextBrush.
                SetBrush(SigLastTune, (DateTime.Now - lastTune.Value).TotalDays <= StaleDays
                    ? "SuccessBrush" : "TextBrush");
                SigLastTuneSub.Text = lastTune.Value.ToString("d MMM HH:mm");
            }
            else
            {
                SigLastTune.Text = "Never";
                SetBrush(SigLastTune, "TextMutedBrush");
                SigLastTuneSub.Text = "no modules applied";
            }
        }

        /// <summary>Pending-updates signal. Status only.</summary>
        private static void PaintUpdateSignal(TextBlock value, TextBlock sub, PendingFindings.Finding f)
        {
            // Here an unchecked finding wins over any count. Scanner tests Count first instead, so
            // the signal and the tool row can disagree.
            if (f.LastCheckedUtc == null)
            {
                value.Text = "Not scanned";
                SetBrush(value, "TextMutedBrush");
                sub.Text = "never checked";
            }
            else if (f.Count > 0)
            {
                value.Text = f.Count == 1 ? "1 update" : $"{f.Count} updates";
                SetBrush(value, "WarnBrush");
                sub.Text = "checked " + RelativeUtc(f.LastCheckedUtc.Value);
            }
            else
            {
                value.Text = "Up to date";
                SetBrush(value, "SuccessBrush");
                sub.Text = "checked " + RelativeUtc(f.LastCheckedUtc.Value);
            }
        }

        /// <summary>The tools this hub routes to. Measured flag is bookkeeping
        /// for the verdict sub-line only.</summary>
        private static List<ToolState> BuildTools(int applied, PendingFindings.Finding junk,
                                                  PendingFindings.Finding drivers, PendingFindings.Finding apps)
        {
            var tools = new List<ToolState>();

            // ── Scanner freshness ──
            tools.Add(Scanner("NavDrivers", "Driver Updates", drivers, "driver update"));
            // Both updaters share the same four-way rule in Scanner.
            tools.Add(Scanner("NavApps", "App Updates", apps, "app update"));

            // ── Reclaimable space: actionable junk means the scan says "clean up" ──
            var disk = new ToolState { Nav = "NavJunk", Name = "Disk Cleaner" };
            // A never-scanned disk goes to attention but stays non-urgent.
            if (junk.LastCheckedUtc == null)
            {
                disk.Reason = "Never scanned — reclaimable space unknown";
            }
            else if (junk.Bytes > 0)
            {
                disk.Reason = FormatSize(junk.Bytes) + " reclaimable, measured " + RelativeUtc(junk.LastCheckedUtc.Value);
                // Non-actionable reclaimable bytes still get an attention row, ranked below the
                // urgent ones.
                disk.Urgent = junk.Actionable;
            }
            else
            {
                // Only a zero-byte measured scan counts as Measured, which gives the chip a live
                // dot.
                disk.ChipSuffix = "nothing to reclaim";
                disk.Measured = true;
            }
            tools.Add(disk);

            // ── Tweaks in use ──
            var opt = new ToolState { Nav = "NavOptimize", Name = "Optimize" };
            // With no applied modules, Optimize always asks for attention, and that request is
            // never urgent.
            if (applied == 0)
            {
                opt.Reason = "No tweak modules applied yet — 22 available, every registry change undoable";
            }
            else
            {
                opt.ChipSuffix = $"{applied} of 22 applied";
                opt.Measured = true;
            }
            tools.Add(opt);

            // ── How many programs still launch at sign-in ──
            var startup = new ToolState { Nav = "NavStartup", Name = "Startup Manager" };
            try
            {
                // If Items is empty or throws, startup keeps no Reason and no Measured flag, so it
                // shows as a grey-dot ready chip.
                var items = MainWindow.StartupSvc.Items;
                if (items.Count > 0)
                {
                    int enabled = 0, total = 0, protectedOn = 0;
                    foreach (var si in items)
                    {
                        // Items that can't be toggled are left out of both counts. Enabled ones
                        // among them are only counted as protected.
                        if (!si.CanToggle) { if (si.Enabled) protectedOn++; continue; }
                        total++;
                        if (si.Enabled) enabled++;
                    }
                    // A partial scan marks both numbers with "+" to show they are lower bounds.
                    string plus = MainWindow.StartupSvc.PartialResult ? "+" : "";
                    // Example: 20 toggleable items enabled out of 25 on a partial scan gives "20+
                    // of 25+ programs…" as a non-urgent attention row. 12 of 25 with 2 protected
                    // gives the chip "12 of 25 enabled · 2 protected".
                    if (enabled > 18)
                    {
                        startup.Reason = $"{enabled}{plus} of {total}{plus} programs you can turn off launch at sign-in — trimming them shortens boot";
                    }
                    else
                    {
                        startup.ChipSuffix = $"{enabled}{plus} of {total}{plus} enabled"
                                             + (protectedOn > 0 ? $" · {protectedOn} protected" : "");
                        startup.Measured = true;
                    }
                }
            }
            catch { /* badge only */ }
            tools.Add(startup);

            // ── Automation in place ──
            var rules = new ToolState { Nav = "NavRules", Name = "Process Rules" };
            try
            {
                int n = MainWindow.ProcessRules.Rules.Count;
                // Rules count as Measured even at zero. The suffix is omitted for zero, so the
                // chip shows just the name. If reading the count throws, the chip stays
                // unmeasured.
                rules.Measured = true;
                if (n > 0) rules.ChipSuffix = n == 1 ? "1 rule" : $"{n} rules";
            }
            catch { /* badge only */ }
            tools.Add(rules);

            // ── No count signal exists for these — kept READY, never attention.
            tools.Add(new ToolState { Nav = "NavHealth", Name = "System Health" });
            tools.Add(new ToolState { Nav = "NavMonitor", Name = "Hardware Monitor" });
            tools.Add(new ToolState { Nav = "NavBenchmark", Name = "Benchmark" });
            tools.Add(new ToolState { Nav = "NavStorage", Name = "Drive Health" });
            tools.Add(new ToolState { Nav = "NavDiskAnalyzer", Name = "Disk Analyzer" });
            tools.Add(new ToolState { Nav = "NavClean", Name = "Install Residue" });
            tools.Add(new ToolState { Nav = "NavRestore", Name = "Restore Files" });
            return tools;
        }

        /// <summary>
        /// The checks run in order: pending count, then never checked, then stale, then up to date.
        /// Pending updates are therefore urgent even if the last check is old. Example: no updates
        /// and a check 8 days ago gives "Last checked 8d ago — worth a re-check".
        /// </summary>
        private static ToolState Scanner(string nav, string name, PendingFindings.Finding f, string noun)
        {
            var s = new ToolState { Nav = nav, Name = name };
            if (f.Count > 0)
            {
                s.Reason = f.Count == 1 ? $"1 {noun} waiting to install" : $"{f.Count} {noun}s waiting to install";
                s.Urgent = true;
            }
            else if (f.LastCheckedUtc == null)
            {
                s.Reason = "Never scanned — nothing checked yet";
            }
            else if ((DateTime.UtcNow - f.LastCheckedUtc.Value).TotalDays > StaleDays)
            {
                s.Reason = "Last checked " + RelativeUtc(f.LastCheckedUtc.Value) + " — worth a re-check";
            }
            else
            {
                s.ChipSuffix = "up to date";
                s.Measured = true;
            }
            return s;
        }

        /// <summary>
        /// Builds a three-column row: severity stripe, name over a wrapped reason, and an "Open ›"
        /// hint. The stripe uses the warning brush for urgent tools and GpuBrush otherwise.
        /// FindResource throws if the row style is not resolvable from this control.
        /// </summary>
        private Button BuildAttentionRow(ToolState t)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stripe = new Border { Margin = new Thickness(0, 0, 11, 0) };
            stripe.SetResourceReference(StyleProperty, "SeverityStripe");
            stripe.SetResourceReference(Border.BackgroundProperty, t.Urgent ? "WarnBrush" : "GpuBrush");
            Grid.SetColumn(stripe, 0);
            grid.Children.Add(stripe);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(MakeText(t.Name, 13, "TextBrightBrush", FontWeights.SemiBold));
            // The empty-string fallback only guards the type. Rows are built only for tools whose
            // Reason is set.
            var reason = MakeText(t.Reason ?? "", 11.5, "TextDimBrush");
            reason.TextWrapping = TextWrapping.Wrap;
            reason.Margin = new Thickness(0, 3, 12, 0);
            text.Children.Add(reason);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var arrow = MakeText("Open ›", 11.5, "TextMutedBrush");
            arrow.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(arrow, 2);
            grid.Children.Add(arrow);

            var btn = new Button { Content = grid, Tag = t.Nav,
                                   Style = (Style)FindResource("AttentionRowButton") };
            btn.Click += NavButton_Click;
            return btn;
        }

        /// <summary>
        /// The LiveDot style supplies the dot's look. Unmeasured tools get a local muted fill that
        /// overrides whatever fill the style sets.
        /// </summary>
        private Button BuildReadyChip(ToolState t)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var dot = new Ellipse { Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
            dot.SetResourceReference(StyleProperty, "LiveDot");
            if (!t.Measured) dot.SetResourceReference(Shape.FillProperty, "TextMutedBrush");
            sp.Children.Add(dot);
            sp.Children.Add(MakeText(t.Name, 12, "TextBrush", FontWeights.SemiBold));
            if (t.ChipSuffix != null)
            {
                var s = MakeText(" · " + t.ChipSuffix, 11, "TextMutedBrush");
                s.VerticalAlignment = VerticalAlignment.Center;
                sp.Children.Add(s);
            }
            var btn = new Button { Content = sp, Tag = t.Nav,
                                   Style = (Style)FindResource("ReadyChipButton") };
            btn.Click += NavButton_Click;
            return btn;
        }

        /// <summary>
        /// Every text is vertically centred, and its foreground is bound by resource key through
        /// SetBrush.
        /// </summary>
        private static TextBlock MakeText(string text, double size, string brushKey,
                                          FontWeight? weight = null)
        {
            var tb = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
            if (weight != null) tb.FontWeight = weight.Value;
            SetBrush(tb, brushKey);
            return tb;
        }

        /// <summary>
        /// A dynamic resource reference, so the colour follows later changes to the named brush
        /// rather than being copied once.
        /// </summary>
        private static void SetBrush(TextBlock tb, string brushKey)
            => tb.SetResourceReference(TextBlock.ForegroundProperty, brushKey);

        /// <summary>
        /// Truncates to whole units. For example, 90 minutes gives "1h ago" and 50 hours gives "2d
        /// ago". A time in the future gives a negative span and reads "just now".
        /// </summary>
        private static string RelativeUtc(DateTime utc)
        {
            TimeSpan ago = DateTime.UtcNow - utc;
            if (ago.TotalMinutes < 1) return "just now";
            if (ago.TotalMinutes < 60) return $"{(int)ago.TotalMinutes}m ago";
            if (ago.TotalHours < 24) return $"{(int)ago.TotalHours}h ago";
            return $"{(int)ago.TotalDays}d ago";
        }

        /// <summary>
        /// Same scheme as RelativeUtc but against local time with capitalised wording. After 30
        /// days it switches to a date such as "4 Mar".
        /// </summary>
        private static string RelativeLocal(DateTime when)
        {
            TimeSpan ago = DateTime.Now - when;
            if (ago.TotalMinutes < 1) return "Just now";
            if (ago.TotalHours < 1) return $"{(int)ago.TotalMinutes}m ago";
            if (ago.TotalDays < 1) return $"{(int)ago.TotalHours}h ago";
            if (ago.TotalDays < 30) return $"{(int)ago.TotalDays}d ago";
            return when.ToString("d MMM");
        }

        /// <summary>
        /// Uses binary units with one decimal only for gigabytes. For example, 1,610,612,736 bytes
        /// gives "1.5 GB" and 5,000,000 bytes gives "5 MB" after rounding 4.77.
        /// </summary>
        private static string FormatSize(long b)
        {
            if (b >= 1024L * 1024 * 1024) return $"{b / (double)(1024L * 1024 * 1024):F1} GB";
            if (b >= 1024L * 1024) return $"{b / (1024.0 * 1024):F0} MB";
            if (b >= 1024) return $"{b / 1024.0:F0} KB";
            return $"{b} B";
        }

        /// <summary>
        /// Does nothing unless the sender carries a string Tag and the hosting window is a
        /// MainWindow.
        /// </summary>
        private void Nav_Click(object sender, MouseButtonEventArgs e)
        {
            if (!IsLoaded) return;
            if ((sender as FrameworkElement)?.Tag is string nav)
                (Window.GetWindow(this) as MainWindow)?.NavigateTo(nav);
        }

        /// <summary>
        /// Shared click handler for every attention row and ready chip. The Tag set at build time
        /// is the navigation key.
        /// </summary>
        private void NavButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            if ((sender as FrameworkElement)?.Tag is string nav)
                (Window.GetWindow(this) as MainWindow)?.NavigateTo(nav);
        }

        /// <summary>
        /// Per-tool working state, rebuilt on every pass. Reason decides attention versus ready,
        /// Urgent ranks attention rows, and Measured ranks chips and sets their dot colour.
        /// </summary>
        private sealed class ToolState
        {
            public string Nav = "";
            public string Name = "";
            public string? Reason;        // non-null → zone 3 Status
            public bool Urgent;           // sort to the top of Status
            public string? ChipSuffix;    // Ready chip detail
            public bool Measured;         // reports status / is bookkeeping state
        }
    }
}
