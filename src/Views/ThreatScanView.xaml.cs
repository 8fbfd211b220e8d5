using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views
{
    /// <summary>
    /// Threat Scan page — code-behind. The window hosts this inside its
    /// RootGrid so the floating nav dock stays available.
    /// </summary>
    public partial class ThreatScanView : UserControl, IFixedCanvasPage, ILeaveGuard
    {
        private bool _busy;
        // Non-null while Cancel is still available for the current scan.
        private CancellationTokenSource? _cts;

        // True while an audit is open.
        private bool _auditing;

        // Kept alive while the sweep runs so the beam keeps animating.
        private Storyboard? _sweep;

        /// <summary>
        /// Pages below this canvas height are laid out at 700 so the header, status line and list
        /// still fit.
        /// </summary>
        public double MinCanvasHeight => 700;

        public ThreatScanView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be queued and fire after the page has already gone; nothing is subscribed
            // in that case.
            if (!IsLoaded) return;
            if (MainWindow.ThreatScan != null)
            {
                // Removing before adding keeps exactly one subscription when the page is loaded
                // again without an Unloaded in between; a second handler would write every log
                // line twice.
                MainWindow.ThreatScan.OnLog -= OnSvcLog;
                MainWindow.ThreatScan.OnLog += OnSvcLog;
            }
            RenderResults();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (MainWindow.ThreatScan != null) MainWindow.ThreatScan.OnLog -= OnSvcLog;
            // Leaving the page cancels the running audit; Scan_Click then sees
            // OperationCanceledException and its IsLoaded check stops it from touching controls.
            try { _cts?.Cancel(); } catch { }
        }

        private void OnSvcLog(string line)
        {
            try
            {
                // Log and HUD are the same one-line signal.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Log lines arriving after the scan ends, or after the page is gone, are
                    // dropped so they can't overwrite the final summary.
                    if (IsLoaded && _busy) StatusText.Text = line.Trim();
                }));
            }
            catch { }
        }

        private Style S(string key) => (Style)FindResource(key);

        // ---------------------------------------------------------------
        // Scan
        // ---------------------------------------------------------------

        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second scan starting while an audit or a fix is in progress; _busy
            // is shared by both.
            if (!IsLoaded || _busy) return;
            _busy = true;
            _auditing = true;
            _cts = new CancellationTokenSource();
            SetBusy(true);

            StatusText.Text = "Running audit…";
            StatusText.ToolTip = null;
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
            StatusText.Visibility = Visibility.Visible;

            bool completed = false;
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which the status
                // and render code below depend on.
                await MainWindow.ThreatScan!.ScanAsync(_cts.Token).ConfigureAwait(true);
                completed = true;
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "Audit cancelled."; // last kept findings stay rendered
            }
            catch (Exception ex)
            {
                StatusText.Text = "Audit error: " + ex.Message;
            }
            finally
            {
                // Cleared before SetBusy(false) so LeaveStops reports nothing to stop as soon as
                // the controls go idle.
                _auditing = false;
                SetBusy(false);
                _busy = false;
                // Only a whole completed audit on a Pro license re-baselines persistence.
                if (completed && MainWindow.LicMgr?.License?.IsPro == true)
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        // Runs off the UI thread and swallows errors: the baseline is best-effort
                        // and must not fail or stall the finished audit.
                        try { MainWindow.Guardian?.AcknowledgePersistenceBaseline(); } catch { }
                    });
            }

            // The page can be left while a scan is in flight. Nothing below may
            // then touch its controls.
            if (!IsLoaded) return;

            // A cancelled scan keeps the last findings on screen.
            RenderResults(keepStatus: !completed);
        }

        /// <summary>
        /// Asks Windows Defender for a quick scan and opens the protection page.
        /// </summary>
        private void RescanDefender_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            try { MainWindow.Defender?.RequestQuickScan(); } catch { }
            MainWindow.Instance?.NavigateTo("NavProtect");
        }

        // Null once the audit has finished or been cancelled — there is nothing
        // left running to stop.
        public string? LeaveStops => _auditing && _cts is { IsCancellationRequested: false }
            ? "the audit" : null;

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // A second click after the scan has already finished lands here too.
            try { _cts?.Cancel(); } catch { }
        }

        private async void Fix_Click(object sender, RoutedEventArgs e)
        {
            // _busy also covers a running audit, so a fix can't run against a findings list the
            // scan is rebuilding.
            if (!IsLoaded || _busy) return;
            // Rows without a remediation never get this handler, but the Tag is checked again so a
            // stray click with no Finding attached is a no-op.
            if (sender is not Button b || b.Tag is not Finding f || f.Remediation == null) return;

            // Only applying a fix asks for confirmation; both directions run off
            // the UI thread.
            if (!f.Fixed
                && MessageBox.Show(
                    f.Remediation.Description + "\n\nApply this fix? You can Undo it here.",
                    "Apply fix", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            _busy = true;
            b.IsEnabled = false;
            // Captured before the await because the service flips f.Fixed; the failure message
            // must name the direction that was attempted, not the state after.
            bool wasFixed = f.Fixed;
            bool ok = await Task.Run(() => wasFixed
                ? MainWindow.ThreatScan!.RevertRemediation(f)
                : MainWindow.ThreatScan!.ApplyRemediation(f)).ConfigureAwait(true);
            // _busy is cleared before the IsLoaded check so that leaving the page mid-fix never
            // leaves the view locked if it is loaded again later.
            _busy = false;
            // Left while it was in flight: the handler is void, so throwing here
            // would surface out of WPF's dispatcher after the page is gone.
            if (!IsLoaded) return;
            // A failed fix keeps the status line so the error written just below is not replaced
            // by the scan summary; the rows are still rebuilt so the button reflects f.Fixed as
            // the service left it.
            RenderResults(keepStatus: !ok); // keep the report honest if the fix didn't take
            if (!ok)
            {
                StatusText.Text = wasFixed ? "Couldn't undo that fix." : "Couldn't apply that fix.";
                StatusText.Visibility = Visibility.Visible;
            }
        }

        private void SetBusy(bool busy)
        {
            // Hidden rather than Collapsed keeps the progress row's height, so the list below
            // doesn't jump when a scan starts or ends.
            ScanProgress.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
            BtnCancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            BtnScan.IsEnabled = !busy;
            BtnRescanDefender.IsEnabled = !busy;

            // Lifetime is tied to the busy state — never dangles.
            try
            {
                // Looked up once and reused so Stop acts on the same instance Begin started;
                // isControllable is what lets Stop(this) halt it.
                _sweep ??= (Storyboard)FindResource("Sweep");
                if (busy) _sweep.Begin(this, isControllable: true);
                else _sweep.Stop(this);
            }
            catch { /* cosmetic */ }
        }

        // ---------------------------------------------------------------
        // Results rendering
        // ---------------------------------------------------------------

        // Parsed and frozen once, since the rows and the empty state are rebuilt
        // on every render.
        private static Geometry Frozen(string data)
        {
            // Frozen geometry can be shared by every row and the empty state without being copied
            // per element.
            var g = Geometry.Parse(data);
            g.Freeze();
            return g;
        }

        private static readonly Geometry ShieldCheck =
            Frozen("M 12 3 l 8 3 v 6 c 0 5 -3.5 8 -8 9 -4.5 -1 -8 -4 -8 -9 V 6 z M 9 12 l 2 2 4 -4");

        // Shown when some checks couldn't run, so an empty list isn't presented
        // as an all-clear.
        private static readonly Geometry ShieldAlert =
            Frozen("M 12 3 l 8 3 v 6 c 0 5 -3.5 8 -8 9 -4.5 -1 -8 -4 -8 -9 V 6 z M 12 8 v 4 M 12 16 h 0.01");

        // keepStatus: leaves the current status line in place instead of
        // replacing it with the last scan's summary.
        private void RenderResults(bool keepStatus = false)
        {
            FindingList.Children.Clear();
            var svc = MainWindow.ThreatScan;
            var findings = svc?.Findings ?? new List<Finding>();
            var failed = svc?.FailedChecks ?? Array.Empty<string>();

            // No LastScanTime means no audit has finished yet, including when the service itself
            // is null; the idle card is shown instead of a zero count.
            if (svc is not { LastScanTime: not null })
            {
                CountRun.Text = "—";
                CountRun.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
                CountUnit.Text = " findings";
                // keepStatus keeps a cancel or error message visible even though no results exist
                // yet.
                if (!keepStatus) StatusText.Visibility = Visibility.Collapsed;
                FindingsCard.Style = S("DsIdleCard");
                IdleState.Visibility = Visibility.Visible;
                EmptyState.Visibility = Visibility.Collapsed;
                BtnScanText.Text = "Run audit";
                return;
            }

            FindingsCard.Style = S("FindingsCardSolid");
            IdleState.Visibility = Visibility.Collapsed;
            StatusText.Visibility = Visibility.Visible;
            BtnScanText.Text = "Run again";
            int fixedN = findings.Count(f => f.Fixed);
            CountRun.Text = findings.Count.ToString(CultureInfo.InvariantCulture);
            CountRun.SetResourceReference(TextElement.ForegroundProperty,
                findings.Count - fixedN > 0 ? "WarnTextBrush" : "TextBrightBrush");
            // E.g. 3 findings with 1 fixed reads "3 findings · 1 fixed"; exactly one finding uses
            // the singular.
            CountUnit.Text = (findings.Count == 1 ? " finding" : " findings")
                + (fixedN > 0 ? $" · {fixedN} fixed" : "");
            // The line is rebuilt from the last scan's timestamp.
            if (!keepStatus)
            {
                // Invariant culture keeps the time as 24-hour HH:mm whatever the user's locale.
                var ended = "Ran " + svc.LastScanTime.Value.ToString("HH:mm", CultureInfo.InvariantCulture);
                // A check that didn't run looks exactly like one that ran and
                // found nothing — say so instead of printing a clean bill.
                StatusText.Text = failed.Count == 0
                    ? ended + " · every check ran"
                    : ended + $" · {failed.Count} couldn't run: " + string.Join(", ", failed);
                StatusText.SetResourceReference(
                    TextBlock.ForegroundProperty,
                    failed.Count == 0 ? "TextDimBrush" : "WarnTextBrush");
                // The status line is trimmed with an ellipsis, so the full list of failed checks
                // lives in the tooltip.
                StatusText.ToolTip = StatusText.Text;
            }

            if (findings.Count == 0)
            {
                EmptyTitle.Text = failed.Count == 0
                    ? "No integrity indicators found"
                    : "Nothing found by the checks that ran";
                EmptyIcon.SetResourceReference(Icon.ForegroundProperty,
                    failed.Count == 0 ? "SuccessBrush" : "WarnTextBrush");
                EmptyIcon.Data = failed.Count == 0 ? ShieldCheck : ShieldAlert;
                EmptyState.Visibility = Visibility.Visible;
                return;
            }
            EmptyState.Visibility = Visibility.Collapsed;

            // Grouped by category.
            bool first = true;
            // Groups keep the order in which each category first appears in Findings; there is no
            // sort here.
            foreach (var g in findings.GroupBy(f => f.Category))
            {
                FindingList.Children.Add(new TextBlock
                {
                    Style = S("DsMicro"),
                    Text = CategoryLabel(g.Key) + $"  ({g.Count()})",
                    Margin = new Thickness(0, first ? 0 : 18, 0, 8),
                });
                first = false;

                foreach (var f in g)
                    FindingList.Children.Add(BuildRow(f));
            }
        }

        private Border BuildRow(Finding f)
        {
            // A default Confidence marks a pattern match rather than a detection. High severity
            // always shows as HIGH even then, so the strongest signal is never softened to
            // UNUSUAL.
            bool unusual = f.Confidence == default && f.Severity != FindingSeverity.High;
            // A pattern match below High severity is labelled UNUSUAL in a neutral
            // colour instead of showing its severity.
            var verdictColor = unusual ? "TextDimBrush" : f.Severity switch
            {
                FindingSeverity.Medium => "WarnTextBrush",
                FindingSeverity.High => "DangerBrush",
                _ => "TextDimBrush",
            };

            var row = new Border { Style = S("DsRow"), Padding = new Thickness(0, 14, 0, 14) };
            // A fixed finding stays on screen (dimmed) so it can be undone.
            row.Opacity = f.Fixed ? 0.6 : 1;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 3px severity bar — the one color cue on the row
            var bar = new Border { CornerRadius = new CornerRadius(1.5), Margin = new Thickness(0, 2, 0, 2) };
            bar.SetResourceReference(Border.BackgroundProperty, verdictColor);
            grid.Children.Add(bar);

            // Content: tag + title, then a tinted evidence inset, then prose.
            var content = new StackPanel { Margin = new Thickness(14, 0, 16, 0) };
            Grid.SetColumn(content, 1);

            var tagRow = new StackPanel { Orientation = Orientation.Horizontal };
            var tag = new ContentControl
            {
                Style = S("DsTagNeutral"),
                Content = unusual ? "UNUSUAL" : f.Severity.ToString().ToUpperInvariant(),
                Margin = new Thickness(0, 0, 10, 0),
            };
            tag.SetResourceReference(Control.ForegroundProperty, verdictColor);
            tagRow.Children.Add(tag);
            tagRow.Children.Add(new TextBlock
            {
                Style = S("DsBody"),
                FontWeight = FontWeights.Medium,
                Text = f.Title, ToolTip = f.Title,
            });
            content.Children.Add(tagRow);

            // Evidence inset. Drops out entirely when there is no path, name,
            // value or file of its own.
            var evidence = new StringBuilder();
            // Each piece is optional; empty pieces add no blank lines, and TrimEnd below removes
            // the final line break.
            if (!string.IsNullOrEmpty(f.EvidencePath)) evidence.AppendLine(f.EvidencePath);
            if (!string.IsNullOrEmpty(f.EvidenceName)) evidence.AppendLine("Name: " + f.EvidenceName);
            if (!string.IsNullOrEmpty(f.EvidenceValue)) evidence.AppendLine(f.EvidenceValue);
            if (!string.IsNullOrEmpty(f.Publisher))
                evidence.AppendLine($"File: {f.Publisher}  ·  Signature: {f.Signature}");
            var text = evidence.ToString().TrimEnd();
            if (text.Length > 0)
            {
                var inset = new Border { Style = S("DsInset"), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 8, 0, 0) };
                inset.Child = new TextBlock { Style = S("DsMonoSmall"), Text = text, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None };
                content.Children.Add(inset);
            }

            content.Children.Add(new TextBlock
            {
                Style = S("DsSmall"), Text = f.Explanation,
                TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None,
                Margin = new Thickness(0, 8, 0, 0),
            });
            if (unusual)
                content.Children.Add(new TextBlock
                {
                    Style = S("DsMuted"),
                    Text = "A pattern match, not a detection — legitimate software lands here too. "
                         + "Check what it is before removing it.",
                    FontStyle = FontStyles.Italic,
                    TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None,
                    Margin = new Thickness(0, 4, 0, 0),
                });
            // Shown once the finding has been fixed.
            if (f.Fixed)
            {
                var stamp = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 6, 0, 0),
                };
                var mark = new Icon { Size = 13, StrokeWidth = 2.4,
                    Data = Geometry.Parse("M 5 12 l 5 5 9 -10"),
                    Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                mark.SetResourceReference(Icon.ForegroundProperty, "SuccessBrush");
                stamp.Children.Add(mark);
                stamp.Children.Add(new TextBlock { Style = S("DsGoodText"), Text = "Fixed" });
                content.Children.Add(stamp);
            }
            grid.Children.Add(content);

            // Fix action
            bool canFix = f.Remediation != null && f.IsReversible
                && f.Remediation.Kind is RemediationKind.RegistryRestore
                    or RemediationKind.RegistryDelete or RemediationKind.RegistryDeleteAllValues
                    or RemediationKind.FileRewrite;
            if (canFix)
            {
                var btn = new Button
                {
                    Content = f.Fixed ? "Undo" : "Fix",
                    Style = S(f.Fixed ? "DsButton" : "DsSoftButton"),
                    MinWidth = 72,
                    VerticalAlignment = VerticalAlignment.Top,
                    Tag = f,
                };
                btn.Click += Fix_Click;
                Grid.SetColumn(btn, 2);
                grid.Children.Add(btn);
            }
            else
            {
                var auto = new TextBlock
                {
                    Style = S("DsSmall"), Text = "Manual review",
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 0, 0),
                };
                Grid.SetColumn(auto, 2);
                grid.Children.Add(auto);
            }

            row.Child = grid;
            return row;
        }

        private static string CategoryLabel(FindingCategory c) => c switch
        {
            FindingCategory.WmiPersistence => "WMI PERSISTENCE",
            FindingCategory.Autorun => "STARTUP / AUTORUN",
            FindingCategory.ScheduledTask => "SCHEDULED TASKS",
            FindingCategory.ImageHijack => "IMAGE HIJACKS",
            FindingCategory.HostsHijack => "HOSTS FILE",
            FindingCategory.NetworkHijack => "NETWORK / PROXY",
            FindingCategory.BrowserHijack => "BROWSER POLICIES",
            FindingCategory.RootCertificate => "ROOT CERTIFICATES",
            FindingCategory.ServiceTamper => "SERVICES",
            FindingCategory.ProcessMasquerade => "PROCESSES",
            _ => "OTHER",
        };
    }
}
